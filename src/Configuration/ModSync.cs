/*
 * Joins the mod to the shared server-sync channel and marks settings whose value the server
 * decides. Sync is created when ModSync is first used. Start only logs. Share and ShareAdminOnly
 * pass entries to the sync library and return what it reports. ShareAdminOnly is meant to run
 * once, after ModSettings.Bind has created every entry.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.ServerSync;

namespace CargoToGo.Configuration
{
    // Server / client configuration sync. When the server is running CargoToGo,
    // config decided on the server overrides everyone's local values, so the client
    // always matches the server.
    internal static class ModSync
    {
        /// <summary>
        /// Being static readonly, registration runs once, when the type is first touched.
        /// </summary>
        internal static readonly ConfigSync Sync = KyNetwork.Register("com.velvemex.CargoToGo", "CargoToGo", "2.0.3");

        internal static void Start()
        {
            ModLog.Verbose("ModSync.Start: network check active for " + Sync.Name + " " + Sync.CurrentVersion + " (required on every player: " + Sync.ModRequired + ")");
        }

        // Marks a setting as decided by the server. Use for any setting that must be
        // identical server-wide, e.g. weights, limits, enable switches.
        internal static ConfigEntry<T> Share<T>(ConfigEntry<T> entry)
        {
            // Hands back whatever the library returns for the entry.
            ConfigEntry<T> result = KyNetwork.Share(Sync, entry);
            ModLog.Verbose("ModSync.Share: [" + entry.Definition.Section + "] " + entry.Definition.Key + " is decided by the server (mod version " + "2.0.3" + ")");
            return result;
        }

        // Marks the configuration's admin-only settings as server decided.
        // Returns how many were marked. Called once, after every setting is bound.
        internal static int ShareAdminOnly(BepInEx.Configuration.ConfigFile config)
        {
            int shared = KyNetwork.ShareAdminOnly(Sync, config);
            ModLog.Verbose("ModSync.ShareAdminOnly: " + shared + " admin-only setting(s) decided by the server");
            return shared;
        }
    }
}
