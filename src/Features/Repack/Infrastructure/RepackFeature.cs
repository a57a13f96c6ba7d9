/*
 * Registers repack as a switchable feature with the id "repack". IsEnabled reports whether the mod
 * and its Repack setting are both on. Start and Stop only set the static Running flag and log, and
 * each returns true once its change is made. The hooks in Player_RemovePiece check the same
 * settings directly rather than Running.
 */
using CargoToGo.Configuration;
using KydlCore.Core;
using KydlCore.Common;

namespace CargoToGo.Features.Repack.Infrastructure
{
    internal sealed class RepackFeature : IFeature
    {
        internal const string FeatureId = "repack";
        internal static bool Running { get; private set; }
        public string Id => FeatureId;

        public bool IsEnabled()
        {
            bool gate = ModSettings.On && ModSettings.Repack.Value;
            if (CargoToGo.Core.RuleLog.IsOn()) CargoToGo.Core.RuleLog.Every("RepackFeature.IsEnabled", CargoToGo.Core.RuleLog.StatusSeconds, $"RepackFeature.IsEnabled: {gate} (Enable Mod {ModSettings.On})");
            return gate;
        }

        public bool Start()
        {
            Running = true;
            ModLog.Verbose($"{nameof(RepackFeature)}: started (running {Running}, gate {IsEnabled()})");
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            ModLog.Verbose($"{nameof(RepackFeature)}: stopped (running {Running}, gate {IsEnabled()})");
            return !Running;
        }
    }
}
