/*
 * Prefix on Player.TryPlacePiece that acts only for the local player. With the mod on, in-world
 * packing enabled and the pack chord held, it packs the piece instead of placing it. Otherwise it
 * stores the piece and a matching inventory cargo in PlaceState, so that later hooks can use up
 * that cargo instead of building materials.
 */
using System;
using HarmonyLib;
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Infrastructure;
using KydlCore.Common;

// Places a cargo-built piece (consuming its cargo) or packs the selected piece.
namespace CargoToGo.Integrations.Harmony;

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class Player_TryPlacePiece
{
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        try
        {
            // Cleared first so a cargo from an earlier attempt never carries into this one.
            PlaceState.Clear();
            if (__instance != Player.m_localPlayer || piece == null) return true;

            if (ModSettings.On && ModSettings.PackInWorld.Value && Packer.PackChord)
            {
                Packer.TryPack(__instance, piece);
                __result = false;
                return false;
            }

            // With the no-cost cheat on, no cargo is recorded, so nothing gets used up.
            if (!ModSettings.On || __instance.NoCostCheat()) return true;
            var cargo = CargoFactory.FindCargoFor(__instance.GetInventory(), piece);
            if (cargo != null)
            {
                PlaceState.Piece = piece;
                PlaceState.Cargo = cargo;
                ModLog.Verbose("Placing '" + Utils.GetPrefabName(piece.gameObject) + "' with a cargo.");
            }
        }
        catch (Exception e)
        {
            ModLog.Error("TryPlacePiece hook failed | " + e);
        }
        return true;
    }
}
