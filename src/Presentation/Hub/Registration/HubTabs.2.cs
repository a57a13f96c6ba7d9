using BepInEx.Configuration;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Common;

namespace CargoToGo.Presentation.Hub.Registration
{
    /// <summary>
    /// The mod's KyHub page: id "com.velvemex.CargoToGo", display "Cargo To Go", and one
    /// settings tab.
    /// </summary>
    internal static class HubTabs
    {
        internal const string SettingsId = "settings";

        internal static bool RegisterModPage(ConfigFile config)
        {
            // The mod id here must match the one passed to AddTab, RemoveTab and HasTab.
            KyHub.SetModTitle("com.velvemex.CargoToGo", "Cargo To Go", null);
            KyTab settings = KyHub.AddTab("com.velvemex.CargoToGo", SettingsId, "Settings",
                () => KyHub.ConfigEntries(config), 0);
            ModLog.Verbose("HubTabs: settings tab " + (settings != null ? "registered" : "FAILED"));
            return settings != null;
        }

        internal static bool UnregisterModPage()
        {
            KyHub.RemoveTab("com.velvemex.CargoToGo", SettingsId);
            // Success is judged by the tab being gone, not by RemoveTab itself.
            return !KyHub.HasTab("com.velvemex.CargoToGo", SettingsId);
        }
    }
}
