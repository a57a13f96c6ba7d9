/*
 * Registers and removes this mod's settings tab in the KydlCore Hub under the plugin id
 * com.velvemex.CargoToGo. Each method returns whether the Hub ended up in the expected state.
 */
using BepInEx.Configuration;
using CargoToGo.Core;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace CargoToGo.Presentation.Hub.Registration
{
    // Registers this mod's Hub page: its settings tab. Called at startup once
    // the config is bound.
    internal static class HubTabs
    {
        /// <summary>
        /// Tab id shared by registering, removing and the HasTab check.
        /// </summary>
        internal const string SettingsId = "settings";

        // Registers the settings tab with the config file.
        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle("com.velvemex.CargoToGo", "Cargo To Go", (Sprite)null);
            // The lambda gives the config's entries to the Hub when the Hub calls it, not at
            // registration.
            KyTab settings = KyHub.AddTab("com.velvemex.CargoToGo", SettingsId, "Settings",
                () => KyHub.ConfigEntries(config), 0);
            ModLog.Verbose("HubTabs: settings tab " + (settings != null ? "registered" : "FAILED"));
            return settings != null;
        }

        // Takes the settings tab away again.
        internal static bool UnregisterModPage()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.UnregisterModPage: removing tab " + SettingsId +
                " of com.velvemex.CargoToGo");
            KyHub.RemoveTab("com.velvemex.CargoToGo", SettingsId);
            // Success is read back from the Hub after removal rather than assumed.
            bool gone = !KyHub.HasTab("com.velvemex.CargoToGo", SettingsId);
            if (RuleLog.IsOn()) ModLog.Verbose("HubTabs.UnregisterModPage: returns " + gone + " (line 25)");
            return gone;
        }
    }
}
