/*
 * Gates the admin view on the mod's main switch alone and tracks it with a static Running flag;
 * Stop also removes the players' cargos page and logs whether one was removed.
 */
using CargoToGo.Core;
using CargoToGo.Features.AdminView.Domain;
using KydlCore.Common;

namespace CargoToGo.Features.AdminView.Infrastructure
{
    // Lifecycle scope for the admin view
    internal sealed class AdminViewFeature : KydlCore.Core.IFeature
    {
        internal const string FeatureId = "admin-view";

        public string Id => FeatureId;
        public bool IsEnabled()
        {
            // Unlike the cargo tab, this feature has no separate setting of its own.
            bool on = CargoToGo.Configuration.ModSettings.On;
            if (RuleLog.IsOn())
                RuleLog.Every("AdminViewFeature.IsEnabled", RuleLog.StatusSeconds,
                    $"AdminViewFeature.IsEnabled: {on} " +
                    $"(Enable Mod {CargoToGo.Configuration.ModSettings.On})");
            return on;
        }
        internal static bool Running { get; private set; }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose("AdminViewFeature: started (running " + Running + ", gate " +
                           IsEnabled() + ")");
            return Running;
        }

        public bool Stop()
        {
            Running = false;

            // Removes the players' cargos page
            bool removed = PlayerCargosPage.Remove();
            ModLog.Verbose("AdminViewFeature: stopped (running " + Running +
                           ", tab gone " + removed + ")");

            // Returns true once Running is cleared, whatever the page removal returned.
            return !Running;
        }
    }
}
