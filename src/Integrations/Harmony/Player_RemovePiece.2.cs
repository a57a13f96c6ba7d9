using System;
using HarmonyLib;
using UnityEngine;
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Infrastructure;
using KydlCore.Common;

// Repacks (or, with the extra setting, destroys) hovered pieces via ALT + hammer secondary.
namespace CargoToGo.Integrations.Harmony;

[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
internal static class Player_RemovePiece
{
    /// <summary>
    /// Marks the hovered piece as Pending so the DropResources prefix can swap its material drops
    /// for a cargo.
    /// </summary>
    private static bool Prefix(Player __instance)
    {
        // Reset on every call so an earlier removal never leaves a piece marked.
        Pending = null;
        try
        {
            if (!ModSettings.On || !ModSettings.Repack.Value || __instance != Player.m_localPlayer || !Packer.Alt) return true;
            var piece = __instance.GetHoveringPiece();
            if (piece == null) return true;

            // Unless AltDestroyAnyPiece is on, only pieces built from cargo are repacked.
            if (!Packer.IsBuiltFromCargo(piece) && !ModSettings.AltDestroyAnyPiece.Value) return true;

            if (CargoFactory.GetCargoPrefab(piece) == null)
            {
                ModLog.Warn("ALT-destroy of '" + Utils.GetPrefabName(piece.gameObject) + "': no cargo prefab exists, using normal destroy.");
                return true;
            }
            // With no free slot the removal is blocked outright rather than letting it fall back
            // to normal drops.
            if (!__instance.GetInventory().HaveEmptySlot())
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("cg_no_slot"), 0, null);
                ModLog.Info("ALT-destroy of '" + Utils.GetPrefabName(piece.gameObject) + "' blocked for " + Packer.PName(__instance) + ": no free inventory slot.");
                return false;
            }

            var nView = piece.GetComponent<ZNetView>();
            // Without a valid network view nothing is marked and vanilla removal runs unchanged.
            if (nView == null || !nView.IsValid()) return true;
            nView.ClaimOwnership();
            Pending = piece;
            PendingTime = Time.time;
        }
        catch (Exception e)
        {
            ModLog.Error("RemovePiece hook failed | " + e);
            Pending = null;
        }
        return true;
    }

    private static void Postfix(bool __result)
    {
        // A removal that vanilla rejected leaves nothing pending.
        if (!__result) Pending = null;
    }

    public static Piece Pending;
    public static float PendingTime;
}

[HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
internal static class Piece_DropResources
{
    private static bool Prefix(Piece __instance)
    {
        try
        {
            var pending = Player_RemovePiece.Pending;
            // Only the exact piece marked by the RemovePiece prefix is repacked. The mark is
            // cleared at once so it is used only once.
            if (pending == null || !ReferenceEquals(pending, __instance)) return true;
            Player_RemovePiece.Pending = null;

            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // With the free-build key active, vanilla drops nothing, so no cargo is handed out
            // either.
            if (Packer.FreeKeyActive(__instance))
            {
                ModLog.Verbose("Repack of '" + prefab + "' skipped: free-build world key is active, vanilla drops nothing.");
                return true;
            }
            // A mark older than 1.5 s counts as stale. For example, marked at t=10.0 and dropping
            // at t=11.6 gives normal drops.
            if (Time.time - Player_RemovePiece.PendingTime > 1.5f)
            {
                ModLog.Warn("Repack of '" + prefab + "' timed out (removal took >1.5s); normal drops used.");
                return true;
            }
            var player = Player.m_localPlayer;
            var cargoPrefab = CargoFactory.GetCargoPrefab(__instance);
            if (player == null || cargoPrefab == null) return true;

            // Cloned so the prefab's own item data stays untouched, then forced to a single cargo
            // of quality 1.
            var data = cargoPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = cargoPrefab;
            data.m_stack = 1;
            data.m_quality = 1;
            // Vanilla drops are skipped only once the cargo is actually in the inventory, so a
            // failed add still returns the materials.
            if (!player.GetInventory().AddItem(data))
            {
                ModLog.Warn("Repack of '" + prefab + "' by " + Packer.PName(player) + ": AddItem failed, normal material drops used.");
                return true;
            }
            player.Message(MessageHud.MessageType.Center, Loc.T("cg_repacked") + " " + Localization.instance.Localize(__instance.m_name), 0, null);
            ModLog.Info("Cargo repacked from piece '" + prefab + "' by " + Packer.PName(player) + " (normal drops skipped).");
            return false;
        }
        catch (Exception e)
        {
            ModLog.Error("Piece.DropResources hook failed | " + e);
            return true;
        }
    }
}
