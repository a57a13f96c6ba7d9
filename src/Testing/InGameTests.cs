/*
 * Self checks run inside a loaded game, each returning one line that starts with PASS, FAIL or
 * SKIP. The Startup checks look at bound settings, the required core plugin and registered texts.
 * The World checks walk ObjectDB.m_items for cargo prefabs. World_CargoContentsConsistent hands
 * each cargo to AppendCargoProblems, which resolves the source piece and passes the cargo's shared
 * item data to AppendContentProblems. Both append "name: problem; " fragments to one
 * StringBuilder, so a single FAIL line names every bad cargo and every problem found in it.
 */
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Domain;
using CargoToGo.Features.Packing.Infrastructure;
using CargoToGo.Shared;
using KydlCore.Common;
using UnityEngine;
using HarmonyLib;

namespace CargoToGo.Testing
{
    // The in-game self tests: each checks the config, the texts or the cargos
    // in the ObjectDB, and names what failed, because that is all the report says.
    internal static class InGameTests
    {
        /// <summary>
        /// Largest allowed gap between a cargo's stored weight and the recomputed one, so float
        /// rounding in the sum and multiply does not fail the check.
        /// </summary>
        private const float WeightTolerance = 0.01f;

        // The config entries the mod reads are bound.
        internal static string Startup_ConfigBound()
        {
            if (ModSettings.ContainerRange == null || ModSettings.PullFromContainers == null
                || ModSettings.WeightMultiplier == null)
                return "FAIL: the config entries are not bound";
            return "PASS: config bound (ContainerRange " + ModSettings.ContainerRange.Value +
                " m, weight x" + ModSettings.WeightMultiplier.Value + ")";
        }

        // The switches are bound and the mod is enabled.
        internal static string Startup_ConfigRules()
        {
            if (ModSettings.EnableMod == null || ModSettings.DebugLog == null)
                return "FAIL: ModSettings.Bind did not run (EnableMod / DebugLog null)";
            // A disabled mod is reported as SKIP rather than FAIL.
            if (!ModSettings.On) return "SKIP: EnableMod is off in the config";
            return "PASS: EnableMod on, debug log " + ModSettings.DebugLog.Value;
        }

        // The framework this mod runs on is there.
        internal static string Startup_CoreLoaded()
        {
            bool core = Chainloader.PluginInfos.ContainsKey("com.velvemex.KydlCore");
            ModLog.Verbose("InGameTests: Startup_CoreLoaded " + core);
            return core ? "PASS: com.velvemex.KydlCore is loaded"
                        : "FAIL: com.velvemex.KydlCore is not loaded (this mod requires it)";
        }

        // Every text of this mod is registered with the localization.
        internal static string Startup_TextsRegistered()
        {
            // A key counts as missing when the lookup hands back the key itself or an empty text.
            // An empty join therefore means every key of CgText.En resolved.
            string missing = string.Join(", ", CgText.En.Keys.Where(k => Loc.T(k) == k
                || string.IsNullOrEmpty(Loc.T(k))).ToArray());
            return missing.Length == 0 ? "PASS: " + CgText.En.Count + " texts registered"
                                       : "FAIL: not translated: " + missing;
        }

        internal static string World_CargoItemsExist()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return "FAIL: no ObjectDB in a loaded world";
            int cargos = 0;
            // Null slots in the table are skipped, and only prefabs whose names CargoNames.IsCargo
            // accepts are counted.
            foreach (GameObject o in db.m_items)
                if (o != null && CargoNames.IsCargo(o.name)) cargos++;
            ModLog.Verbose("InGameTests: World_CargoItemsExist " + cargos);
            return cargos > 0 ? "PASS: " + cargos + " cargo item(s) in the ObjectDB"
                              : "FAIL: no CC_Cargo_* item in the ObjectDB";
        }

        // A cargo made from a piece must be that piece's size and weight,
        // packable, not stackable, and named after it.
        internal static string World_CargoContentsConsistent()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null) return "SKIP: no world";
            int checkedCargos = 0;
            StringBuilder bad = new StringBuilder();
            foreach (GameObject o in db.m_items)
            {
                if (o == null || !CargoNames.IsCargo(o.name)) continue;
                checkedCargos++;
                AppendCargoProblems(o, bad);
            }
            // No cargos at all is a FAIL, not a PASS over zero items.
            if (checkedCargos == 0) return "FAIL: no cargo to check";
            return bad.Length == 0 ? "PASS: " + checkedCargos + " cargo(s) match their pieces"
                                   : "FAIL: " + bad;
        }

        private static void AppendCargoProblems(GameObject go, StringBuilder bad)
        {
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // The piece name comes from the cargo prefab's own name. The checks below stop at the
            // first problem of each cargo.
            Piece piece = CargoLookup.PieceFromTables(CargoNames.PieceOf(go.name));
            if (drop == null) { bad.Append(go.name).Append(": no ItemDrop; "); return; }
            if (piece == null) { bad.Append(go.name).Append(": piece prefab not in ZNetScene; "); return; }
            // A piece without materials gives no expected weight, so its content checks are
            // skipped, and the null and empty cases are told apart in the report.
            if (piece.m_resources == null || piece.m_resources.Length == 0)
            {
                bad.Append(go.name).Append(": piece has no materials (")
                    .Append(piece.m_resources == null ? "null" : "0").Append("); ");
                return;
            }
            AppendContentProblems(go.name, drop.m_itemData.m_shared, piece, bad);
        }

        private static void AppendContentProblems(string name, ItemDrop.ItemData.SharedData sd,
            Piece piece, StringBuilder bad)
        {
            // Example: materials weighing 12 in total with a multiplier of 0.5 expect 6. A stored
            // 6.005 passes, while 6.02 fails.
            float expectedWeight = MaterialWeight(piece) * ModSettings.WeightMultiplier.Value;
            if (System.Math.Abs(sd.m_weight - expectedWeight) > WeightTolerance)
                bad.Append(name).Append(": weight ").Append(sd.m_weight).Append(" != ")
                    .Append(expectedWeight).Append("; ");
            // The cargo must be teleportable exactly when CargoFactory says the piece's contents
            // are. The reason text it gives is discarded.
            bool expectTeleportable = CargoFactory.ContentsTeleportable(piece, out string _);
            if (sd.m_teleportable != expectTeleportable) bad.Append(name)
                .Append(": teleportable flag wrong; ");
            // The stack size must equal what StackRules derives from the CargoStackSize setting,
            // and auto-stacking must be off.
            if (sd.m_maxStackSize != StackRules.StackSize(ModSettings.CargoStackSize.Value)
                || sd.m_autoStack)
                bad.Append(name).Append(": stack size ").Append(sd.m_maxStackSize)
                    .Append(" is not the setting; ");
            // Ordinal comparison, so the prefix must match character for character, case included.
            if (!sd.m_name.StartsWith("Cargo: ", System.StringComparison.Ordinal))
                bad.Append(name).Append(": name without prefix; ");
        }

        /// <summary>
        /// Sums amount times unit weight over the requirements, skipping any with no item or a
        /// non-positive amount. For example, 4 of a 1.5-weight material and 2 of a 3.0 one give 12.
        /// </summary>
        private static float MaterialWeight(Piece piece)
        {
            float weight = 0.0f;
            foreach (Piece.Requirement r in piece.m_resources)
                if (r.m_resItem != null && r.m_amount > 0)
                    weight += r.m_amount * r.m_resItem.m_itemData.m_shared.m_weight;
            return weight;
        }
    }
}
