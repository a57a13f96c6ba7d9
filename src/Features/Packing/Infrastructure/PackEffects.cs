/*
 * Plays the packed piece's own placement and destruction effect lists at the spot it is packed
 * from, purely for show. Packer.Finish calls Play after the cargo was added and the materials
 * withdrawn, and only when the PackEffects setting is on. Any exception is caught and logged as a
 * warning, so effects cannot undo or block a completed pack.
 */
using System;
using CargoToGo.Configuration;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>Runs the placement's own visual effects at pack time for flavour only. Cosmetic: never creates pieces,
/// cargo, or state, and every failure is contained inside this class.</summary>
internal static class PackEffects
{
    /// <summary>Distance in front of the player, so build and wear particles appear where the piece was standing.</summary>
    private const float EffectDistance = 2f;

    /// <summary>Plays build and destroy particles at the spot the piece is being packed from.</summary>
    internal static void Play(Player p, Piece piece)
    {
        try
        {
            var where = p.transform.position + (p.transform.forward * EffectDistance);
            var rot = p.transform.rotation;
            // The placement ghost is read from a non-public field. When it exists and is active,
            // its position and rotation replace the default spot two metres in front of the
            // player.
            var ghost = Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>();
            if (ghost != null && ghost.activeInHierarchy)
            {
                where = ghost.transform.position;
                rot = ghost.transform.rotation;
            }
            int played = 0;
            if (piece.m_placeEffect != null)
            {
                piece.m_placeEffect.Create(where, rot, null, 1f, -1, default);
                played++;
            }
            var wear = piece.GetComponent<WearNTear>();
            if (wear != null && wear.m_destroyedEffect != null)
            {
                wear.m_destroyedEffect.Create(where, rot, null, 1f, -1, default);
                played++;
            }
            ModLog.Verbose($"Played {played} pack effect lists at " + where);
        }
        catch (Exception exc)
        {
            ModLog.Warn("Pack effects failed (cargo was still created): " + exc.GetType().Name + ": " + exc.Message);
        }
    } //Play
}//PackEffects
