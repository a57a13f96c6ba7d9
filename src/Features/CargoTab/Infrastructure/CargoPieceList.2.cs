using System;
using System.Collections.Generic;
using KydlCore.Common;

namespace CargoToGo.Features.CargoTab.Infrastructure
{
  /// <summary>
  /// Custom build menu tab: the available pieces for which the local player carries cargo.
  /// </summary>
  internal sealed class CargoPieceList : IPieceList
  {
    public string DisplayName => "Cargos";

    // no tag bar
    public bool ShowTags => false;
    public bool CanCustomizeTags => false;
    /// <summary>
    /// An empty tag bar: index lookups return an empty name or -1.
    /// </summary>
    public int TagCount => 0;
    public string GetTagDisplayName(int index) => "";
    public int GetTagIdByIndex(int index) => -1;
    public int TagSeparatorIndex => -1;

    public void UpdateAvailableTags(PieceTable pieceTable) { /* nothing to update */ }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
      try
      {
        var player = Player.m_localPlayer;
        var names = CargoTab.CargoPieceNames(player != null ? player.GetInventory() : null);
        // The signature is recorded even when nothing is listed, so it always matches the
        // inventory this list was built from.
        CargoTab.LastSignature = CargoTab.Signature(names);
        // With no cargo carried or an incomplete piece table, the result stays empty.
        if (names.Count == 0 || pieceTable == null || pieceTable.m_pieces == null || pieceTable.m_availablePieces == null) return;

        // in the piece table's order; only pieces currently available are listed
        foreach (var go in pieceTable.m_pieces)
        {
          if (go == null) continue;
          var piece = go.GetComponent<Piece>();
          // A piece that is not currently available is skipped even when its cargo is carried.
          if (piece == null || !pieceTable.m_availablePieces.Contains(piece)) continue;
          // Matched by prefab name, so a piece is listed once per piece table entry however many
          // of its cargos are carried.
          if (names.Contains(Utils.GetPrefabName(go))) resultOut.Add(piece);
        }

        ModLog.Verbose("Cargos tab: " + resultOut.Count + " piece(s) listed for " + names.Count + " distinct cargo type(s) in the inventory.");
      }
      catch (Exception e) { ModLog.Error("CargoPieceList.GetAvailablePiecesWithTag failed | " + e); }
    }
  }
}
