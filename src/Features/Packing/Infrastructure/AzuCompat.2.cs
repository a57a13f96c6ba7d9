using BepInEx.Bootstrap;
using CargoToGo.Configuration;

// Detects AzuCraftyBoxes and exposes its live setting.
namespace CargoToGo.Features.Packing.Infrastructure;

internal static class AzuCompat
{
    public const string Guid = "Azumatt.AzuCraftyBoxes";

    private static bool? _installed;

    /// <summary>
    /// The plugin lookup runs once and is cached, so a plugin loaded afterwards is not seen.
    /// </summary>
    public static bool Installed => _installed ?? (_installed = Chainloader.PluginInfos.ContainsKey(Guid)) == true;

    // Follows the config live: disabling the setting turns the integration off.
    public static bool Active => Installed && ModSettings.UseAzuCraftyBoxes.Value;
}
