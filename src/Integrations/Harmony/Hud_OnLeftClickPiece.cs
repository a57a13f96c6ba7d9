/*
 * Runs after the game handles a left-click on a piece and hands the local player's selected piece
 * to Packer.TryPack, but only when the mod is on, PackInWorld is set and Packer.PackChord holds.
 * Any exception is logged instead of reaching the game.
 */
using CargoToGo.Configuration;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;

namespace CargoToGo.Integrations.Harmony
{
    [HarmonyPatch(typeof(Hud), nameof(Hud.OnLeftClickPiece))]
    internal static class Hud_OnLeftClickPiece
    {
        internal static void Postfix()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || !ModSettings.On || !ModSettings.PackInWorld.Value || !Packer.PackChord)
                {
                    if (Core.RuleLog.IsOn())
                    {
                        KydlCore.Common.ModLog.Every(nameof(Hud_OnLeftClickPiece) + ".Postfix:113", Core.RuleLog.StatusSeconds, $"{nameof(Hud_OnLeftClickPiece)}.Postfix: no pack (player {p != null}, EnableMod {ModSettings.On}, PackInWorld {ModSettings.PackInWorld.Value}, chord {Packer.PackChord})");
                    }
                    return;
                }
                Piece? piece = p.GetSelectedPiece();
                // GetSelectedPiece can give null, for example when nothing is selected, and then
                // nothing is packed.
                if (piece != null) Packer.TryPack(p, piece);
            }
            catch (System.Exception ex) { KydlCore.Common.ModLog.Error("Hud.OnLeftClickPiece hook failed | " + ex); }
        }
    }
}
