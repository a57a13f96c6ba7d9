/*
 * Implements the packing feature's lifecycle hooks. IsEnabled reports whether the main toggle and
 * the pack-in-world setting are both on, and Id returns the constant feature id. Start and Stop
 * flip the static Running flag that other code reads. Nothing is registered or released here, so
 * Running is the only state these calls change.
 */
using CargoToGo.Configuration;
using CargoToGo.Core;
using KydlCore.Common;
using KydlCore.Core;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>The pack-in-world feature. Runs only while the main Enable toggle and the pack-in-world setting are both on.</summary>
internal sealed class PackingFeature : IFeature
{
    /// <summary>Feature id shared with the keys panel and log prefix.</summary>
    internal const string FeatureId = "packing";
    /// <summary>True while the feature is running; secondary paths read this and the main toggle to stand down.</summary>
    internal static bool Running { get; private set; }

    public string Id => FeatureId;

    /// <summary>Gate for entering: main toggle plus the per-feature flag.</summary>
    public bool IsEnabled()
    {
        var on = ModSettings.On && ModSettings.PackInWorld.Value;
        if (RuleLog.IsOn())
        {
            RuleLog.Every($"{nameof(PackingFeature)}.{nameof(IsEnabled)}", RuleLog.StatusSeconds, $"{nameof(PackingFeature)}.{nameof(IsEnabled)}: {on} (Enable Mod {ModSettings.On})");
        }
        return on;
    } //IsEnabled

    /// <summary>Marks the feature running.</summary>
    public bool Start()
    {
        Running = true;
        ModLog.Verbose($"{nameof(PackingFeature)}: started (running {Running}, gate {IsEnabled()})");
        // Returns true once running, just as Stop returns true once stopped.
        return Running;
    } //Start

    /// <summary>Marks the feature stopped; secondary paths then stand down without a restart.</summary>
    public bool Stop()
    {
        Running = false;
        ModLog.Verbose($"{nameof(PackingFeature)}: stopped (running {Running}, gate {IsEnabled()})");
        return !Running;
    } //Stop
}//PackingFeature
