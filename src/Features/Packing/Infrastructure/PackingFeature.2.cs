using CargoToGo.Configuration;
using KydlCore.Common;
using KydlCore.Core;

namespace CargoToGo.Features.Packing.Infrastructure
{
  /// <summary>
  /// Feature switch for packing pieces into cargo in the world.
  /// </summary>
  internal sealed class PackingFeature : IFeature
  {
    /// <summary>
    /// Running only records Start and Stop; it does not reread the settings that IsEnabled checks.
    /// </summary>
    internal const string FeatureId = "packing";
    internal static bool Running { get; private set; }

    public string Id => FeatureId;
    /// <summary>
    /// Both the master switch and the in-world packing setting must be on.
    /// </summary>
    public bool IsEnabled() => ModSettings.On && ModSettings.PackInWorld.Value;

    public bool Start()
    {
      Running = true;
      ModLog.Verbose("PackingFeature: started");
      return Running;
    }

    public bool Stop()
    {
      Running = false;
      ModLog.Verbose("PackingFeature: stopped");
      return !Running;
    }
  }
}
