/*
 * Supplies the Cargos build tab's pieces. Each request reads the local player's inventory, stores
 * the signature of the held cargo piece names, and lists the piece table's available pieces whose
 * prefab names are held. The tab has no tags, so every tag member returns a fixed empty value.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using CargoToGo.Core;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.CargoTab.Infrastructure
{
    /// <summary>
    ///     The IPieceList of the Cargos tab: the build pieces of the cargos in the local player's
    ///     inventory, without tags. Listing records the signature of the held cargo names in
    ///     CargoTab.LastSignature.
    /// </summary>
    internal sealed class CargoPieceList : IPieceList
    {
        /// <summary>
        /// The tab has no tags, so this value is returned both as the tag id and as the separator
        /// index.
        /// </summary>
        private const int NoTag = -1;

        public string DisplayName => CargoTab.TabLabel;
        public bool ShowTags => false;
        public bool CanCustomizeTags => false;
        public int TagCount => 0;

        public string GetTagDisplayName(int index)
        {
            if (RuleLog.IsOn())
                RuleLog.Every(nameof(CargoPieceList) + "." + nameof(GetTagDisplayName), RuleLog.StatusSeconds,
                    nameof(CargoPieceList) + "." + nameof(GetTagDisplayName) + "(index=" + index +
                    "): \"\" (the Cargos tab has no tags)");
            return "";
        }

        public int GetTagIdByIndex(int index)
        {
            if (RuleLog.IsOn())
                RuleLog.Every(nameof(CargoPieceList) + "." + nameof(GetTagIdByIndex), RuleLog.StatusSeconds,
                    nameof(CargoPieceList) + "." + nameof(GetTagIdByIndex) + "(index=" + index +
                    "): " + NoTag + " (the Cargos tab has no tags)");
            return NoTag;
        }

        public int TagSeparatorIndex => NoTag;

        public void UpdateAvailableTags(PieceTable pieceTable)
        {
            if (RuleLog.IsOn())
                RuleLog.Every(nameof(CargoPieceList) + "." + nameof(UpdateAvailableTags), RuleLog.StatusSeconds,
                    nameof(CargoPieceList) + "." + nameof(UpdateAvailableTags) + "(pieceTable=" +
                    pieceTable?.name + "): nothing to do (no tags)");
        }

        public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable,
            IList<Piece> resultOut)
        {
            // Failures are logged, not thrown; resultOut then keeps whatever had been added before
            // the error.
            try
            {
                var player = Player.m_localPlayer;
                var names = CargoTab.CargoPieceNames(player != null ? player.GetInventory() : null);
                // The signature is stored before the table check, so it follows the inventory even
                // when nothing can be listed.
                CargoTab.LastSignature = CargoTab.Signature(names);

                // Both lists must exist before AddHeldPieces iterates them. tagId plays no part in
                // what is listed.
                var tableReady = pieceTable != null && pieceTable.m_pieces != null &&
                                 pieceTable.m_availablePieces != null;
                // With no held names or an unready table, resultOut is left as it was passed in.
                if (names.Count > 0 && tableReady) AddHeldPieces(pieceTable, names, resultOut);
                ModLog.Verbose("Cargos tab: " + resultOut.Count + " piece(s) listed for " + names.Count +
                               " distinct cargo type(s) " +
                               "in the inventory (tag " + tagId + ", table ready " + tableReady +
                               ").");
            }
            catch (Exception ex)
            {
                ModLog.Error("CargoPieceList.GetAvailablePiecesWithTag failed | " + ex);
            }
        }

        // Each piece of the table whose prefab name is among the held cargo names; membership in
        // m_availablePieces keeps the piece table's own filters in charge of what the tab shows.
        private static void AddHeldPieces(PieceTable pieceTable, List<string> names,
            IList<Piece> resultOut)
        {
            // Pieces come out in the table's order, not the inventory's. Null entries and objects
            // without a Piece are skipped.
            foreach (var pieceGameObject in pieceTable.m_pieces)
            {
                var piece = pieceGameObject != null ? pieceGameObject.GetComponent<Piece>() : null;
                // A held cargo is not shown when the table does not currently offer its piece.
                if (piece != null && pieceTable.m_availablePieces.Contains(piece) &&
                    names.Contains(Utils.GetPrefabName(pieceGameObject)))
                    resultOut.Add(piece);
            }

            if (RuleLog.IsOn())
                ModLog.Verbose(nameof(CargoPieceList) + "." + nameof(AddHeldPieces) + ": " +
                               resultOut.Count + " of " + pieceTable.m_pieces.Count + " " +
                               "table piece(s) listed for " + names.Count + " cargo name(s)");
        }
    }
}
