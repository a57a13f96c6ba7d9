using KydlCore.Common;
using KydlCore.Core;

namespace CargoToGo.Features.Gravestone.Infrastructure
{
  /// <summary>
  /// Gravestone diagnosis (deaths): logs the cargo counted before the death against the cargo found in the gravestone.
  /// </summary>
  internal sealed class GravestoneFeature : IFeature
  {
    internal const string FeatureId = "gravestone";
    /// <summary>
    /// Running only records Start and Stop; GravestoneTracker uses its own Active flag and does not
    /// read this.
    /// </summary>
    internal static bool Running { get; private set; }

    public string Id => FeatureId;
    public bool IsEnabled() => true; // always on, no setting

    public bool Start()
    {
      Running = true;
      ModLog.Verbose("GravestoneFeature: started");
      return Running;
    }

    public bool Stop()
    {
      Running = false;
      ModLog.Verbose("GravestoneFeature: stopped");
      return !Running;
    }
  }
}
