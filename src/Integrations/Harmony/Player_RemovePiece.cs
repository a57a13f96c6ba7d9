/*
 * Arms a repack while the game removes a piece. Before the removal, the prefix checks that the
 * local player holds ALT with repack on, that the hovered piece qualifies and has a cargo prefab,
 * and that the backpack has room. A qualifying piece is stored in Pending together with the
 * current time, and Piece_DropResources consumes it when that piece drops its resources. A lack of
 * room cancels the removal outright. The postfix clears Pending when the game reports that nothing
 * was removed.
 */
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Integrations.Harmony
{
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class Player_RemovePiece
    {
        /// <summary>The piece the local player is ALT-destroying, for <see cref="Piece_DropResources" />.</summary>
        internal static Piece? Pending { get; set; }

        /// <summary>
        /// Game time (<c>Time.time</c>) at which <see cref="Pending" /> was armed. <see
        /// cref="Piece_DropResources" /> repacks only while the removal is still recent.
        /// </summary>
        internal static float PendingTime { get; set; }

        /// <summary>
        /// Runs before vanilla acts. When ALT is held on a cargo piece, the repack is armed if its
        /// cargo fits back into the backpack; if it does not fit, the removal is refused.
        /// </summary>
        internal static bool Prefix(Player __instance)
        {
            // Pending is cleared first so that a piece armed by an earlier removal never carries
            // into this one. Only TryArm sets it again.
            Pending = null;
            bool allowRemoval = true;
            try
            {
                Piece? repack = RepackCandidate(__instance);
                // With no candidate, this is an ordinary removal and goes on. With a candidate,
                // the removal goes on only if TryArm finds room. For example, ALT on a cargo piece
                // with a full backpack makes TryArm return false, so the game's removal is
                // skipped.
                allowRemoval = repack == null || TryArm(__instance, repack);
            }
            catch (System.Exception ex)
            {
                ModLog.Error("RemovePiece hook failed | " + ex);
                // An exception leaves allowRemoval at its initial true, so a failure falls back to
                // a normal destroy without a repack.
                Pending = null;
            }
            if (Core.RuleLog.IsOn()) Core.RuleLog.Every("RemovePiece.Prefix:end", Core.RuleLog.StatusSeconds, $"RemovePiece prefix: removal goes on {allowRemoval}, pending repack " + (Pending != null ? Pending.name : "-"));
            return allowRemoval;
        }

        /// <summary>
        /// The checks are chained. The hovered piece is read only when a repack is wanted, and the
        /// piece is returned only if it is allowed and has a cargo prefab. Otherwise the result is
        /// null.
        /// </summary>
        private static Piece? RepackCandidate(Player player)
        {
            bool wanted = RepackWanted(player);
            Piece? hovered = wanted ? player.GetHoveringPiece() : null;
            bool allowed = RepackAllowed(hovered);
            // Here allowed already implies that hovered is non-null, because RepackAllowed returns
            // false for a null piece.
            bool payable = allowed && CargoLookup.GetCargoPrefab(hovered!) != null;
            if (allowed && !payable) ModLog.Warn($"ALT-destroy of '{Utils.GetPrefabName(hovered!.gameObject)}': no cargo prefab exists, using normal destroy.");
            Piece? candidate = payable ? hovered : null;
            if (Core.RuleLog.IsOn()) ModLog.Every("Player_RemovePiece.RepackCandidate", Core.RuleLog.StatusSeconds, $"Player_RemovePiece.RepackCandidate: wanted {wanted}, hovered {(hovered != null ? hovered.name : "<none>")}, allowed {allowed}, cargo prefab {payable}");
            return candidate;
        }

        /// <summary>Repack mode is on, the player is the local one, and ALT is held.</summary>
        private static bool RepackWanted(Player player)
        {
            bool on = ModSettings.On && ModSettings.Repack.Value;
            // Only the local player qualifies, so removals by any other Player instance pass
            // through unarmed.
            bool wanted = on && player == Player.m_localPlayer && Packer.Alt;
            if (Core.RuleLog.IsOn()) ModLog.Every("Player_RemovePiece.RepackWanted", Core.RuleLog.StatusSeconds, $"Player_RemovePiece.RepackWanted: returns {wanted} - switched on {on}, player {player}");
            return wanted;
        }

        private static bool RepackAllowed(Piece? piece)
        {
            // With AltDestroyAnyPiece, ALT applies to any piece, not only those built from cargo.
            bool allowed = piece != null && (Packer.IsBuiltFromCargo(piece) || ModSettings.AltDestroyAnyPiece.Value);
            if (Core.RuleLog.IsOn()) ModLog.Every("Player_RemovePiece.RepackAllowed", Core.RuleLog.StatusSeconds, $"Player_RemovePiece.RepackAllowed: returns {allowed} - piece {piece}");
            return allowed;
        }

        /// <summary>
        /// Check the slot, then claim ownership and arm. Returns whether the removal may proceed:
        /// false refuses ALT-destroy when the cargo has nowhere to go (player informed); true lets
        /// the removal through, armed when the piece has a valid network view.
        /// </summary>
        private static bool TryArm(Player player, Piece piece)
        {
            GameObject? cargoPrefab = CargoLookup.GetCargoPrefab(piece);
            // The room check uses the cargo prefab, which RepackCandidate has already confirmed is
            // non-null for this piece.
            bool fits = CargoSlots.HasRoomFor(player.GetInventory(), cargoPrefab);
            ZNetView? nview = piece.GetComponent<ZNetView>();
            bool valid = nview != null && nview.IsValid();
            // With no room, Pending keeps the null set at the start of Prefix, and the player gets
            // a centre-screen message.
            if (!fits)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("cg_no_slot"));
                ModLog.Info($"ALT-destroy of '{Utils.GetPrefabName(piece.gameObject)}' blocked for {Packer.PName(player)}: no free inventory slot.");
            }
            else if (valid)
            {
                // Armed ALT-destroy. Claim ownership while the piece still exists.
                nview!.ClaimOwnership();
                Pending = piece;
                PendingTime = Time.time;
            }
            else
            {
                // A piece without a valid network view is still removed but is not armed, so its
                // drop gives the normal materials.
                Pending = null;
            }
            if (Core.RuleLog.IsOn()) ModLog.Every("Player_RemovePiece.TryArm", Core.RuleLog.StatusSeconds, $"Player_RemovePiece.TryArm: piece {piece.name}, slot free {fits}, network view valid {valid}, armed {Pending != null}");
            // The return value depends only on room, not on arming. A piece that fits but has no
            // valid view is still removed.
            return fits;
        }

        internal static void Postfix(bool __result)
        {
            // A false result means nothing was removed, so any armed piece is dropped from
            // Pending. When the prefix refused the removal, Pending is already null.
            if (!__result) Pending = null;
            if (Core.RuleLog.IsOn()) Core.RuleLog.Every("RemovePiece.Postfix", Core.RuleLog.StatusSeconds, $"RemovePiece postfix: removed {__result}, pending repack {(Pending != null ? Pending.name : "-")}");
        }
    }
}
