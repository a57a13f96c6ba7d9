/*
 * Completes the repack armed by Player_RemovePiece. When the armed piece drops its resources, one
 * cargo item is added to the local player's inventory and the normal material drop is skipped. The
 * arm is used up on its first match, whether or not the repack succeeds. A repack is refused while
 * the free-build world key is active or once the arming is older than RepackTimeoutSeconds. A
 * failed AddItem also falls back to the normal drops.
 */
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Integrations.Harmony
{
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class Piece_DropResources
    {
        /// <summary>
        /// Longest time between arming and the drop for which the repack still happens. Past this
        /// the operation is stale and the piece drops vanilla-style.
        /// </summary>
        private const float RepackTimeoutSeconds = 1.5f;

        internal static bool Prefix(Piece __instance)
        {
            bool allowVanillaDrops = true;
            try
            {
                Piece? target = Player_RemovePiece.Pending;
                // Reference equality ties the repack to exactly the armed piece. Other pieces that
                // drop resources in the meantime leave Pending untouched.
                if (target != null && ReferenceEquals(target, __instance))
                {
                    // Pending is cleared before Repack runs, so the arm is used once. A later drop
                    // from the same piece goes the normal way.
                    Player_RemovePiece.Pending = null;
                    // The normal drops run only when no cargo item was added, so the player gets
                    // either the cargo or the materials.
                    allowVanillaDrops = !Repack(__instance);
                }
            }
            catch (System.Exception ex) { ModLog.Error("Piece.DropResources hook failed | " + ex); }
            if (Core.RuleLog.IsOn()) ModLog.Every("Piece_DropResources.Prefix", Core.RuleLog.StatusSeconds, $"Piece_DropResources.Prefix: normal drops {allowVanillaDrops} - piece {__instance}");
            // An exception leaves allowVanillaDrops at true, so the materials drop as usual.
            return allowVanillaDrops;
        }

        /// <summary>
        /// Return the cargo to the local player's inventory unless <see cref="RepackBlocker" />
        /// forbids it; returns whether it was added.
        /// </summary>
        private static bool Repack(Piece piece)
        {
            string pieceName = Utils.GetPrefabName(piece.gameObject);
            string? blocker = RepackBlocker(piece, pieceName);

            Player? p = Player.m_localPlayer;
            // When a blocker exists, the prefab lookup is skipped and cargoPrefab stays null, so
            // nothing is added and Repack returns false.
            GameObject? cargoPrefab = blocker == null ? CargoLookup.GetCargoPrefab(piece) : null;
            bool added = false;
            if (p != null && cargoPrefab != null)
            {
                ItemDrop.ItemData itemData = cargoPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                itemData.m_dropPrefab = cargoPrefab;
                // Stack and quality are forced to 1, so exactly one cargo item at quality 1 comes
                // back, whatever the prefab's item data holds.
                itemData.m_stack = 1;
                itemData.m_quality = 1;

                // When AddItem returns false, Repack returns false and the caller lets the normal
                // drops happen.
                added = p.GetInventory().AddItem(itemData);
                ReportRepack(piece, pieceName, p, added);
            }
            if (Core.RuleLog.IsOn()) ModLog.Every("Piece_DropResources.Repack", Core.RuleLog.StatusSeconds, $"Piece_DropResources.Repack: piece {pieceName}, blocker {blocker ?? "<none>"}, player {p != null}, cargo prefab {cargoPrefab != null}, added {added}");
            return added;
        }

        /// <summary>
        /// Why the cargo must not be returned (null if it may). While the free-build world key is
        /// active vanilla drops nothing, so a repack would duplicate the cargo; and a drop that
        /// comes after the timeout is not repacked.
        /// </summary>
        private static string? RepackBlocker(Piece piece, string pieceName)
        {
            // The free-build key is checked first. Otherwise the age of the arm decides. For
            // example, armed at Time.time 10.0 and dropped at 11.2 gives 1.2 ≤ 1.5, so the repack
            // goes ahead; dropped at 11.6 gives 1.6 > 1.5, so it is blocked.
            string? blocker;
            if (Packer.FreeKeyActive(piece))
            {
                blocker = "free-build world key";
                ModLog.Verbose($"Repack of '{pieceName}' skipped: free-build world key is active, vanilla drops nothing.");
            }
            else if (Time.time - Player_RemovePiece.PendingTime > RepackTimeoutSeconds)
            {
                blocker = "timed out";
                ModLog.Warn($"Repack of '{pieceName}' timed out (removal took >{RepackTimeoutSeconds}s); normal drops used.");
            }
            else blocker = null;
            if (Core.RuleLog.IsOn()) ModLog.Every("Piece_DropResources.RepackBlocker", Core.RuleLog.StatusSeconds, $"Piece_DropResources.RepackBlocker: piece {pieceName} - " + (blocker ?? "<none>"));
            return blocker;
        }

        /// <summary>Inform the player and log a completed repack, or warn on a full inventory.</summary>
        private static void ReportRepack(Piece piece, string pieceName, Player p, bool added)
        {
            if (added)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("cg_repacked") + " " + Localization.instance.Localize(piece.m_name));
                ModLog.Info($"Cargo repacked from piece '{pieceName}' by {Packer.PName(p)} (normal drops skipped).");
            }
            else ModLog.Warn($"Repack of '{pieceName}' by {Packer.PName(p)}: AddItem failed, normal material drops used.");
        }
    }
}
