using CargoToGo.Configuration;
using KydlCore.Common;
using KydlCore.Core;

// The repack mechanic itself lives in Packing.Infrastructure.Packer; this feature tracks
// the setting and mirrors the repack state.
namespace CargoToGo.Features.Repack.Infrastructure;

/// <summary>
/// Start and Stop only flip Running, and each returns true when the new state has taken hold.
/// </summary>
internal sealed class RepackFeature : IFeature
{
    internal const string FeatureId = "repack";

    public string Id => FeatureId;
    internal static bool Running { get; private set; }

    public bool IsEnabled() => ModSettings.On && ModSettings.Repack.Value;

    public bool Start()
    {
        Running = true;
        ModLog.Verbose(nameof(RepackFeature) + ": started");
        return Running;
    }

    public bool Stop()
    {
        Running = false;
        ModLog.Verbose(nameof(RepackFeature) + ": stopped");
        return !Running;
    }
}
