/*
 * Exposes the key-hints feature switch under a fixed id and records whether it has been started.
 * IsEnabled reads the settings fresh on each call. Running is a static flag set by Start and Stop
 * alone, so it does not follow the settings by itself.
 */
using global::CargoToGo.Configuration;
using global::CargoToGo.Core;
using global::KydlCore.Common;
using global::KydlCore.Core;

namespace CargoToGo.Features.KeyHints.Infrastructure {
    // The setting for the key hints: on only while the mod is enabled and key hints are
    // switched on.
    internal sealed class KeyHintsFeature : IFeature {
        internal const string FeatureId = "key-hints";

        // Whether the feature has been started.
        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled() {
            bool result = ModSettings.On && ModSettings.ShowKeyHints.Value;
            if (RuleLog.IsOn()) RuleLog.Every("KeyHintsFeature.IsEnabled", RuleLog.StatusSeconds, "KeyHintsFeature.IsEnabled: " + result + " (Enable Mod " + ModSettings.On + ")");
            return result;
        }

        public bool Start() {
            // Start and Stop do not consult IsEnabled; they only flip the static flag. Each
            // returns true once the new state is set.
            Running = true;
            KydlCore.Common.ModLog.Verbose("KeyHintsFeature: started (running " + Running + ", gate " + IsEnabled() + ")");
            return Running;
        }

        public bool Stop() {
            Running = false;
            KydlCore.Common.ModLog.Verbose("KeyHintsFeature: stopped (running " + Running + ", gate " + IsEnabled() + ")");
            return !Running;
        }
    }
}
