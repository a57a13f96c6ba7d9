/*
 * Harmony hooks that let a carried cargo stand in for a piece's materials and let a key chord pack
 * a piece instead of placing it. TryPlacePiece either packs the piece or records, in the shared
 * PlaceState, which cargo will pay for it. ConsumeResources then removes that cargo instead of the
 * materials, SetCreator marks the new piece's ZDO as built from cargo, and the UpdatePlacement
 * postfix clears PlaceState. HaveRequirements is widened so a piece with a matching cargo, or one
 * that can be packed, counts as buildable.
 */
using System;
using CargoToGo.Configuration;
using CargoToGo.Core;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace CargoToGo.Integrations.Harmony
{
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Player_TryPlacePiece
    {
        internal static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            bool vanilla = true;
            try
            {
                // State from an earlier attempt is dropped first, so a cargo remembered for
                // another piece cannot pay for this one.
                PlaceState.Clear();
                bool localPlacement = __instance == Player.m_localPlayer && piece != null;
                // Packing needs the local player, a non-null piece, the mod on, PackInWorld on and
                // the pack chord held. The piece is then packed through Packer.TryPack, and
                // placement is skipped with __result false.
                bool packing = localPlacement && ModSettings.On && ModSettings.PackInWorld.Value && Packer.PackChord;
                if (packing)
                {
                    Packer.TryPack(__instance, piece);
                    __result = false;
                    vanilla = false;
                }
                else if (localPlacement)
                {
                    RememberCargo(__instance, piece);
                }
                else
                {
                    vanilla = true; // not local player / no piece
                }
                if (RuleLog.IsOn())
                    ModLog.Every("Player_TryPlacePiece.Prefix:result", RuleLog.StatusSeconds, $"Player_TryPlacePiece.Prefix: local {localPlacement}, packing {packing}, placing goes on {vanilla} - " +
                        $"piece {piece}");
                return vanilla;
            }
            catch (Exception error)
            {
                ModLog.Error("TryPlacePiece hook failed | " + error);
                // If an exception is thrown before vanilla is set to false, the game's placement
                // still runs.
                return vanilla;
            }
        }

        /// <summary>
        /// With the mod off or the no-cost cheat on, nothing is remembered, so placement uses the
        /// game's normal cost handling and no cargo is taken.
        /// </summary>
        private static void RememberCargo(Player player, Piece piece)
        {
            bool costs = ModSettings.On && !player.NoCostCheat();
            // A null result means no cargo pays for this piece, so PlaceState stays cleared.
            ItemDrop.ItemData carrying = costs ? CargoLookup.FindCargoFor(player.GetInventory(), piece) : null;
            if (carrying != null)
            {
                PlaceState.Piece = piece;
                PlaceState.Cargo = carrying;
            }
            ModLog.Verbose($"Player_TryPlacePiece.RememberCargo: '{Utils.GetPrefabName(piece.gameObject)}' - placing costs materials {costs}, placed with a cargo {carrying != null}");
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class Player_UpdatePlacement
    {
        internal static void Postfix()
        {
            if (RuleLog.IsOn())
                RuleLog.Every("PlaceState.ClearPostfix", RuleLog.StatusSeconds, "placement postfix: placement state cleared (piece " + (PlaceState.Piece?.name ?? "-") + ")");
            // Clearing after every UpdatePlacement stops a cargo remembered during that call from
            // paying for a ConsumeResources or SetCreator call made later.
            PlaceState.Clear();
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class Player_ConsumeResources
    {
        internal static bool Prefix(Player __instance, Piece.Requirement[] requirements)
        {
            try
            {
                if (PlaceState.Cargo == null || PlaceState.Piece == null)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Player_ConsumeResources.Prefix:50", RuleLog.StatusSeconds, $"Player_ConsumeResources.Prefix: returns true (line 50) - inputs (__instance={__instance}, " +
                            $"requirements={requirements})");
                    return true;
                }
                // This is a reference comparison: only the remembered piece's own requirement
                // array counts. Resource use for anything else keeps paying with materials.
                if (requirements != PlaceState.Piece.m_resources)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Player_ConsumeResources.Prefix:51", RuleLog.StatusSeconds, $"Player_ConsumeResources.Prefix: returns true (line 51) - inputs (__instance={__instance}, " +
                            $"requirements={requirements})");
                    return true; // not the build being confirmed
                }

                ItemDrop.ItemData cargo = PlaceState.Cargo;
                // The cargo is forgotten before it is removed, so a second ConsumeResources for
                // the same placement pays with materials rather than taking another cargo.
                PlaceState.Cargo = null;
                bool removed = __instance.GetInventory().RemoveOneItem(cargo);
                if (removed)
                    ModLog.Info("Cargo used: '" + Utils.GetPrefabName(PlaceState.Piece.gameObject) +
                        "' built from a cargo by " + Packer.PName(__instance) + ".");
                else
                    ModLog.Warn("Cargo for '" + Utils.GetPrefabName(PlaceState.Piece.gameObject) +
                        "' could not be removed from the inventory; falling back to normal material use.");
                // Material use is skipped only when the cargo was actually removed. If
                // RemoveOneItem fails, the original runs and takes the materials.
                return !removed;
            }
            catch (Exception error)
            {
                ModLog.Error("ConsumeResources hook failed | " + error);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class Piece_SetCreator
    {
        internal static void Postfix(Piece __instance)
        {
            try
            {
                if (PlaceState.Cargo == null || PlaceState.Piece == null)
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Piece_SetCreator.Postfix:71", RuleLog.StatusSeconds, $"Piece_SetCreator.Postfix: returns (line 71) - inputs (__instance={__instance})");
                    return;
                }
                // The comparison uses prefab names rather than objects, so the placed instance
                // matches the remembered piece. Any other piece created meanwhile stays untagged.
                if (Utils.GetPrefabName(__instance.gameObject) != Utils.GetPrefabName(PlaceState.Piece.gameObject))
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("Piece_SetCreator.Postfix:72", RuleLog.StatusSeconds, $"Piece_SetCreator.Postfix: returns (line 72) - inputs (__instance={__instance})");
                    return;
                }
                ZNetView net = __instance.GetComponent<ZNetView>();
                if (net != null && net.IsValid())
                {
                    // The flag is written to the piece's networked ZDO under CC_FromCargo, and
                    // only when the ZNetView exists and is valid.
                    net.GetZDO().Set(Packer.BuiltFromCargoKey, true);
                    ModLog.Verbose("Tagged placed '" + __instance.name + "' as built from cargo.");
                }
            }
            catch (Exception error)
            {
                ModLog.Error("SetCreator hook failed | " + error);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class Player_HaveRequirements
    {
        // This postfix only ever turns a false answer into true. NotOurs returns early when
        // vanilla already allowed the piece, so a true result is never lowered.
        internal static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            try
            {
                if (NotOurs(__instance, piece, mode, __result)) return;
                bool buildable = CargoOrPackCovers(__instance, piece);
                // Example: a piece that needs a workbench, with a matching cargo in the inventory
                // but no workbench in range, gives buildable true and actionable false, so it
                // stays unbuildable.
                bool actionable = buildable && StationAndDlcAllow(__instance, piece);
                __result = actionable;
                if (RuleLog.IsOn())
                    ModLog.Every("Player_HaveRequirements.Postfix:result", RuleLog.StatusSeconds, $"Player_HaveRequirements.Postfix: piece {piece.name}, mode {mode} - cargo or pack covers " +
                        $"{buildable}, can build {actionable}");
            }
            catch (Exception error)
            {
                ModLog.Error("HaveRequirements hook failed | " + error);
            }
        }

        // Vanilla stays untouched when it already allows, when the mod is off,
        // for known-checks, for other players, and for null pieces.
        private static bool NotOurs(Player player, Piece piece, Player.RequirementMode mode, bool vanilla)
        {
            // IsKnown checks are left alone, so holding a cargo does not change which pieces count
            // as known.
            bool skip = vanilla || !ModSettings.On || mode == Player.RequirementMode.IsKnown
                || piece == null || player != Player.m_localPlayer;
            if (skip && RuleLog.IsOn())
                ModLog.Every("Player_HaveRequirements.NotOurs", RuleLog.StatusSeconds, $"Player_HaveRequirements.NotOurs: vanilla answer stands - vanilla {vanilla}, EnableMod " +
                    $"{ModSettings.On}, mode {mode}, piece {piece}, local {player == Player.m_localPlayer}");
            return skip;
        }

        private static bool CargoOrPackCovers(Player player, Piece piece)
        {
            bool haveCargo = CargoLookup.FindCargoFor(player.GetInventory(), piece) != null;
            // Packing covers a piece only when it is the currently selected piece, the pack chord
            // is held and PackInWorld is on. Even then, Packer.CanPack must agree.
            bool packing = ModSettings.PackInWorld.Value && Packer.PackChord
                && piece == player.GetSelectedPiece();
            bool covered = haveCargo || (packing && Packer.CanPack(player, piece));
            if (RuleLog.IsOn())
                ModLog.Every("Player_HaveRequirements.CargoOrPackCovers", RuleLog.StatusSeconds, $"Player_HaveRequirements.CargoOrPackCovers: piece {piece.name} - cargo {haveCargo}, packing " +
                    $"{packing}, covers {covered}");
            return covered;
        }

        // The parts of vanilla HaveRequirements besides the materials.
        private static bool StationAndDlcAllow(Player player, Piece piece)
        {
            // A piece without a crafting station needs none; otherwise a build station with that
            // name must be in range of the player. A piece with an empty DLC field needs no DLC.
            bool stationOk = piece.m_craftingStation == null
                || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position);
            bool dlcOk = string.IsNullOrEmpty(piece.m_dlc) || DLCMan.instance.IsDLCInstalled(piece.m_dlc);
            bool actionable = stationOk && dlcOk;
            if (RuleLog.IsOn())
                ModLog.Every("Player_HaveRequirements.StationAndDlcAllow", RuleLog.StatusSeconds, $"Player_HaveRequirements.StationAndDlcAllow: piece {piece.name} - station {stationOk}, dlc {dlcOk}");
            return actionable;
        }
    }

}
