/*
 * Registers the gravestone handling as a feature: its gate always returns true, and Start and Stop
 * only set the static Running flag.
 */
using CargoToGo.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace CargoToGo.Features.Gravestone.Infrastructure
{
    // The gravestone feature: always enabled; Running tells whether it has been started.
    internal sealed class GravestoneFeature : IFeature
    {
        internal const string FeatureId = "gravestone";

        public string Id => FeatureId;

        // Always on: the gravestone rules protect cargos.
        public bool IsEnabled()
        {
            if (RuleLog.IsOn())
                RuleLog.Every(nameof(GravestoneFeature) + "." + nameof(IsEnabled), RuleLog.StatusSeconds,
                    nameof(GravestoneFeature) + "." + nameof(IsEnabled) + ": " + true +
                    " (always on: the gravestone rules protect cargos)");
            return true;
        }

        internal static bool Running { get; private set; }

        public bool Start()
        {
            // Start and Stop both always return true and may be called repeatedly.
            Running = true;
            ModLog.Verbose("GravestoneFeature: started (running " + Running + ", gate " + IsEnabled() +
                           ")");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("GravestoneFeature: stopped (running " + Running + ", gate " + IsEnabled() +
                           ")");
            return !Running;
        }
    }
}
