/*
 * Reports whether the storage add-on is loaded and switched on. Presence is looked up once in the
 * BepInEx chainloader's plugin table and cached. Active reads the setting again on every call, so
 * changing the setting takes effect at once.
 */
using BepInEx.Bootstrap;
using CargoToGo.Configuration;

namespace CargoToGo.Features.Packing.Infrastructure
{
    /// <summary>
    /// Availability of the optional <c>AzuCraftyBoxes</c> integration. Detection matches the
    /// plugin GUID <c>Azumatt.AzuCraftyBoxes</c> in the chainloader's plugin list.
    /// </summary>
    internal static class AzuCompat
    {
        internal const string Guid = "Azumatt.AzuCraftyBoxes";

        /// <summary>
        /// This is null until Installed is first read, and then keeps that answer for the rest of
        /// the session.
        /// </summary>
        private static bool? _installed;

        /// <summary>Azu is installed (checked once, cached).</summary>
        internal static bool Installed => _installed ?? (_installed = Chainloader.PluginInfos.ContainsKey(Guid)).Value;

        /// <summary>Installed <em>and</em> the "Use Azu Crafty Boxes" switch is on.</summary>
        internal static bool Active => Installed && ModSettings.UseAzuCraftyBoxes.Value;
    }
}
