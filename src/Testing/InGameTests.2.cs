using System;
using System.Collections.Generic;
using System.Text;
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Domain;
using CargoToGo.Features.Packing.Infrastructure;
using CargoToGo.Shared;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Testing
{
    /// <summary>
    /// In-game assertions run by the self-test hook (see TestHooks.cs). One static method
    /// per scenario.
    /// </summary>
    internal static class InGameTests
    {
        #region Checks that need no world

        /// <summary>
        /// Null entries mean ModSettings.Bind has not run. The PASS text echoes the live range and
        /// multiplier so they show up in the test log.
        /// </summary>
        private static string Startup_ConfigBound()
        {
            if (ModSettings.ContainerRange == null || ModSettings.PullFromContainers == null ||
                ModSettings.WeightMultiplier == null)
            {
                return "FAIL: the config entries are not bound";
            }
            return "PASS: config bound (ContainerRange " + ModSettings.ContainerRange.Value + " m, weight x" +
                   ModSettings.WeightMultiplier.Value + ")";
        }

        private static string Startup_ConfigRules()
        {
            if (ModSettings.EnableMod == null || ModSettings.DebugLog == null)
            {
                return "FAIL: ModSettings.Bind did not run (EnableMod / DebugLog null)";
            }
            // A mod switched off in the config reports SKIP rather than FAIL, so a disabled
            // install does not read as broken.
            if (!ModSettings.On)
            {
                return "SKIP: EnableMod is off in the config";
            }
            return "PASS: EnableMod on, debug log " + ModSettings.DebugLog.Value;
        }

        private static string Startup_CoreLoaded()
        {
            // The check uses the plugin GUID key in Chainloader.PluginInfos. Loc, ModLog and the
            // test hook attribute come from that plugin.
            bool loaded = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.velvemex.KydlCore");
            ModLog.Verbose("InGameTests: Startup_CoreLoaded " + loaded);
            if (!loaded)
            {
                return "FAIL: com.velvemex.KydlCore is not loaded (this mod requires it)";
            }
            return "PASS: com.velvemex.KydlCore is loaded";
        }

        private static string Startup_TextsRegistered()
        {
            List<string> missed = new List<string>();
            foreach (KeyValuePair<string, string> pair in CgText.En)
            {
                string translated = Loc.T(pair.Key);
                // A lookup that comes back empty, or returns its own key, counts as untranslated.
                // Every missed key is listed at once rather than stopping at the first.
                if (string.IsNullOrEmpty(translated) || translated == pair.Key) { missed.Add(pair.Key); }
            }
            if (missed.Count != 0) { return "FAIL: not translated: " + String.Join(", ", missed.ToArray()); }
            return "PASS: " + CgText.En.Count + " texts registered";
        }
        #endregion

        #region Checks that need a world

        private static string World_CargoItemsExist()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) { return "FAIL: no ObjectDB in a loaded world"; }
            int count = 0;
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab != null && CargoNames.IsCargo(prefab.name)) { count++; }
            }
            ModLog.Verbose("InGameTests: World_CargoItemsExist " + count);
            if (count <= 0) { return "FAIL: no CC_Cargo_* item in the ObjectDB"; }
            return "PASS: " + count + " cargo item(s) in the ObjectDB";
        }

        private static string World_CargoContentsConsistent()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null) { return "SKIP: no world"; }
            int count = 0;
            StringBuilder problems = new StringBuilder();
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null || !CargoNames.IsCargo(prefab.name)) { continue; }
                count++;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                // The piece name is derived from the cargo prefab name, so a renamed piece leaves
                // its cargo without a match here.
                Piece piece = CargoFactory.PieceFromTables(CargoNames.PieceOf(prefab.name));
                GameObject pieceObj = piece != null ? piece.gameObject : null;
                // The first structural problem ends the checks for that cargo. The other cargos
                // are still checked.
                if (drop == null) { problems.Append(prefab.name).Append(": no ItemDrop; "); continue; }
                if (pieceObj == null) { problems.Append(prefab.name).Append(": piece prefab not in ZNetScene; "); continue; }
                if (piece == null) { problems.Append(prefab.name).Append(": prefab has no Piece; "); continue; }
                if (piece.m_resources == null || piece.m_resources.Length == 0)
                {
                    problems.Append(prefab.name).Append(": piece has no materials (")
                        .Append(piece.m_resources == null ? "null" : "0").Append("); ");
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Requirements with no item or a non-positive amount add nothing. For example, 4
                // of an item weighing 2.0 plus 2 of one weighing 5.0 gives 18.0; with a multiplier
                // of 0.5, the expected weight is 9.0.
                float expectWeight = 0f;
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req.m_resItem != null && req.m_amount > 0)
                    {
                        expectWeight += req.m_amount * req.m_resItem.m_itemData.m_shared.m_weight;
                    }
                }
                expectWeight *= ModSettings.WeightMultiplier.Value;
                // The tolerance absorbs float rounding between this sum and the one stored on the
                // cargo.
                if (Math.Abs(shared.m_weight - expectWeight) > 0.01f)
                {
                    problems.Append(prefab.name).Append(": weight ").Append(shared.m_weight)
                        .Append(" != ").Append(expectWeight).Append("; ");
                }
                string reason;
                bool expectTele = CargoFactory.ContentsTeleportable(piece, out reason);
                if (shared.m_teleportable != expectTele)
                {
                    problems.Append(prefab.name).Append(": teleportable flag wrong; ");
                }
                // A cargo must stay a single, non-stacking item.
                if (shared.m_maxStackSize != 1 || shared.m_autoStack)
                {
                    problems.Append(prefab.name).Append(": stacks; ");
                }
                if (!shared.m_name.StartsWith("Cargo: ")) { problems.Append(prefab.name).Append(": name without prefix; "); }
            }
            // Having no cargo at all in a loaded world is a FAIL, not a SKIP.
            if (count == 0) { return "FAIL: no cargo to check"; }
            if (problems.Length != 0) { return "FAIL: " + problems.ToString(); }
            return "PASS: " + count + " cargo(s) match their pieces";
        }
        #endregion
    }
}
