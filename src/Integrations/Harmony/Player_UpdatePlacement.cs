/*
 * Hooks that carry out a cargo placement recorded in PlaceState. ConsumeResources removes the
 * recorded cargo instead of the materials. SetCreator tags the new object as cargo-built, but only
 * while Cargo is still set, so it tags only if it runs before ConsumeResources clears it.
 * UpdatePlacement resets the state after each update. HaveRequirements reports requirements as met
 * when a cargo exists or packing applies. A left click in the piece HUD also triggers packing.
 */
using System;
using HarmonyLib;
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Infrastructure;
using KydlCore.Common;

// Clears cargo-consumption state once per frame of the placement loop.
namespace CargoToGo.Integrations.Harmony;

[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
internal static class Player_UpdatePlacement
{
    private static void Postfix()
    {
        // Resetting after every placement update keeps a stale cargo from affecting a later,
        // unrelated ConsumeResources or SetCreator call.
        PlaceState.Clear();
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
internal static class Player_ConsumeResources
{
    private static bool Prefix(Player __instance, Piece.Requirement[] requirements)
    {
        try
        {
            if (PlaceState.Cargo == null || PlaceState.Piece == null) return true;
            // A reference check, so only the recorded piece's own requirement array triggers cargo
            // use; a different array with equal contents passes through to vanilla.
            if (!ReferenceEquals(requirements, PlaceState.Piece.m_resources)) return true;

            var cargo = PlaceState.Cargo;
            // Nulled before removal so the cargo is used at most once per placement, whether or
            // not removal succeeds.
            PlaceState.Cargo = null;
            bool removed = __instance.GetInventory().RemoveItem(cargo);
            if (removed) ModLog.Info("Cargo used: '" + Utils.GetPrefabName(PlaceState.Piece.gameObject)
                                                      + "' built from a cargo by " + Packer.PName(__instance) + ".");
            else ModLog.Warn("Cargo for '" + Utils.GetPrefabName(PlaceState.Piece.gameObject)
                             + "' could not be removed from the inventory; falling back to normal material use.");
            // When the cargo was removed, the vanilla method is skipped and no materials are
            // taken; when removal failed, vanilla runs and takes materials as usual.
            return !removed;
        }
        catch (Exception e)
        {
            ModLog.Error("ConsumeResources hook failed | " + e);
            return true;
        }
    }
}

[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class Piece_SetCreator
{
    private static void Postfix(Piece __instance)
    {
        try
        {
            if (PlaceState.Cargo == null || PlaceState.Piece == null) return;
            // Matched by prefab name, not by reference, so any newly created instance of the
            // recorded piece's prefab qualifies.
            if (Utils.GetPrefabName(__instance.gameObject) != Utils.GetPrefabName(PlaceState.Piece.gameObject)) return;
            var nView = __instance.GetComponent<ZNetView>();
            if (nView != null && nView.IsValid())
            {
                // Stored on the object's ZDO under CC_FromCargo so other code can tell that this
                // piece was built from a cargo.
                nView.GetZDO().Set("CC_FromCargo", true);
                ModLog.Verbose("Tagged placed '" + __instance.name + "' as built from cargo.");
            }
        }
        catch (Exception e)
        {
            ModLog.Error("SetCreator hook failed | " + e);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
internal static class Player_HaveRequirements
{
    private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        try
        {
            // This only ever turns a failed check into a pass; IsKnown mode is left alone, so a
            // cargo never makes an unknown piece show as known.
            if (__result || !ModSettings.On || mode == Player.RequirementMode.IsKnown
                || piece == null || __instance != Player.m_localPlayer) return;

            bool cargoPath = CargoFactory.FindCargoFor(__instance.GetInventory(), piece) != null;
            // The packing path counts only for the currently selected piece while the chord is
            // held.
            if (!cargoPath && ModSettings.PackInWorld.Value && Packer.PackChord && piece == __instance.GetSelectedPiece())
                cargoPath = Packer.CanPack(__instance, piece);
            if (!cargoPath) return;

            // Keep the vanilla station / DLC gates.
            if (piece.m_craftingStation != null
                && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position))
                return;
            if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
                return;

            // Example: with no wood but a matching cargo and the needed station in range, the
            // result becomes true; with the station out of range, false stays.
            __result = true;
        }
        catch (Exception e)
        {
            ModLog.Error("HaveRequirements hook failed | " + e);
        }
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.OnLeftClickPiece))]
internal static class Hud_OnLeftClickPiece
{
    private static void Postfix()
    {
        try
        {
            var player = Player.m_localPlayer;
            if (player == null || !ModSettings.On || !ModSettings.PackInWorld.Value || !Packer.PackChord) return;
            var piece = player.GetSelectedPiece();
            // Packing is triggered here as well, by a left click on a piece in the HUD while the
            // chord is held.
            if (piece != null) Packer.TryPack(player, piece);
        }
        catch (Exception e)
        {
            ModLog.Error("Hud.OnLeftClickPiece hook failed | " + e);
        }
    }
}
