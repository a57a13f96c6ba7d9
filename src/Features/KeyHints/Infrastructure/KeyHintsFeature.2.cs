using CargoToGo.Configuration;
using KydlCore.Common;
using KydlCore.Core;

namespace CargoToGo.Features.KeyHints.Infrastructure
{
  /// <summary>
  /// The Pack and Repack hints next to the build-menu key hints.
  /// </summary>
  internal sealed class KeyHintsFeature : IFeature
  {
    internal const string FeatureId = "key-hints";
    /// <summary>
    /// Running only records Start and Stop; KeyHintUi.Tick reads the settings itself.
    /// </summary>
    internal static bool Running { get; private set; }

    public string Id => FeatureId;
    /// <summary>
    /// Both the master switch and the key hint setting must be on.
    /// </summary>
    public bool IsEnabled() => ModSettings.On && ModSettings.ShowKeyHints.Value;

    public bool Start()
    {
      Running = true;
      ModLog.Verbose("KeyHintsFeature: started");
      return Running;
    }

    public bool Stop()
    {
      Running = false;
      ModLog.Verbose("KeyHintsFeature: stopped");
      return !Running;
    }
  }
}
