/*
 * Maps between cargo items, their prefab names and the build pieces they stand for. Cargo is
 * recognised only by its drop prefab's name, so each lookup rebuilds or parses the name
 * CargoFactory gave the clone. Pieces are resolved from ZNetScene first and otherwise by searching
 * the piece tables of ObjectDB items, with successful table hits cached by name.
 */
using System.Collections.Generic;
using CargoToGo.Core;
using CargoToGo.Features.Packing.Domain;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure
{
    internal static class CargoLookup
    {
        /// <summary>
        /// Cache for pieces found only through piece tables; misses are not stored, so an unknown
        /// name is searched again on every call.
        /// </summary>
        private static readonly Dictionary<string, Piece> TablePieces = new Dictionary<string, Piece>();

        internal static bool IsCargo(ItemDrop.ItemData item)
        {
            // False for null items and for items with no drop prefab; otherwise the name test is
            // left to CargoNames.
            var cargo = item != null && item.m_dropPrefab != null && CargoNames.IsCargo(item.m_dropPrefab.name);

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.IsCargo",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.IsCargo: returns {cargo} - item={item}");
            }

            return cargo;
        }

        internal static string PieceNameOf(ItemDrop.ItemData item)
        {
            var name = item != null && item.m_dropPrefab != null ? CargoNames.PieceOf(item.m_dropPrefab.name) : null;

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.PieceNameOf",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.PieceNameOf: returns {name ?? "<none>"} - item={item}");
            }

            return name;
        }

        /// <summary>
        /// Rebuilds the cargo name from the piece's prefab name, so a piece prefab named piece_x
        /// maps to CC_Cargo_piece_x, and asks ObjectDB for it; null when the piece or ObjectDB is
        /// missing.
        /// </summary>
        internal static GameObject GetCargoPrefab(Piece piece)
        {
            var result = piece != null && ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(CargoFactory.PrefabPrefix + Utils.GetPrefabName(piece.gameObject))
                : null;

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.GetCargoPrefab",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.GetCargoPrefab: returns {result} - piece={piece}, " +
                    $"objectDb={ObjectDB.instance != null}");
            }

            return result;
        }

        /// <summary>
        /// Matches on drop prefab name, not display name, and returns the first matching item or
        /// null.
        /// </summary>
        internal static ItemDrop.ItemData FindCargoFor(Inventory inv, Piece piece)
        {
            ItemDrop.ItemData found = null;
            if (inv != null && piece != null)
            {
                var want = CargoFactory.PrefabPrefix + Utils.GetPrefabName(piece.gameObject);
                found = inv.GetAllItems().Find(it => it.m_dropPrefab != null && it.m_dropPrefab.name == want);
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.FindCargoFor",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.FindCargoFor: returns {found} - inv={inv}, piece={piece}");
            }

            return found;
        }

        /// <summary>
        /// Resolves through ZNetScene first; a piece not found there, or any lookup made while
        /// ZNetScene is absent, falls back to the piece-table search.
        /// </summary>
        internal static Piece PrefabPieceOf(ItemDrop.ItemData cargo)
        {
            var pieceName = PieceNameOf(cargo);
            var prefab = pieceName != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pieceName) : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null && pieceName != null)
            {
                piece = PieceFromTables(pieceName);
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.PrefabPieceOf",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.PrefabPieceOf: returns {piece} - cargo={cargo}, name={pieceName ?? "<none>"}, " +
                    $"inZNetScene={prefab != null}");
            }

            return piece;
        }

        internal static Piece PieceFromTables(string pieceName)
        {
            Piece piece;
            // The piece != null check also treats a cached piece that Unity has since destroyed as
            // a miss, so it is searched for and cached again.
            var fromCache = TablePieces.TryGetValue(pieceName, out piece) && piece != null;
            if (!fromCache)
            {
                piece = SearchTables(pieceName);
                if (piece != null)
                {
                    TablePieces[pieceName] = piece;
                }
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.PieceFromTables",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.PieceFromTables: returns {piece} - pieceName={pieceName}, cached={fromCache}");
            }

            return piece;
        }

        /// <summary>
        /// Returns the build piece table an item opens, or null when the item has no ItemDrop, no
        /// table, or a table without a piece list; CargoFactory uses it to find every piece to
        /// register.
        /// </summary>
        internal static PieceTable TableOf(GameObject item)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            var table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            var pieceTable = table != null && table.m_pieces != null ? table : null;

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.TableOf",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.TableOf: returns {pieceTable} - item={item}");
            }

            return pieceTable;
        }

        /// <summary>
        /// Linear walk over all ObjectDB items; the first table containing the name wins, so a
        /// piece listed in several tables resolves to the first table's instance.
        /// </summary>
        private static Piece SearchTables(string pieceName)
        {
            var db = ObjectDB.instance;
            Piece found = null;

            if (db != null && db.m_items != null)
            {
                foreach (var it in db.m_items)
                {
                    found = FindInTable(TableOf(it), pieceName);
                    if (found != null)
                    {
                        break;
                    }
                }
            }

            ModLog.Verbose($"CargoLookup.SearchTables: returns {found} - pieceName={pieceName}, " +
                           $"objectDb={db != null}");

            return found;
        }

        private static Piece FindInTable(PieceTable table, string pieceName)
        {
            Piece found = null;
            if (table != null)
            {
                foreach (var pgo in table.m_pieces)
                {
                    // Compares prefab names, the same form that is embedded in a cargo's name.
                    found = pgo != null && Utils.GetPrefabName(pgo) == pieceName ? pgo.GetComponent<Piece>() : null;
                    if (found != null)
                    {
                        break;
                    }
                }
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoLookup.FindInTable",
                    RuleLog.StatusSeconds,
                    $"CargoLookup.FindInTable: returns {found} - table={table}, pieceName={pieceName}");
            }

            return found;
        }
    }
}
