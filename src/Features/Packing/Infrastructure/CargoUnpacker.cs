/*
 * Turns a cargo item in the player's inventory back into materials. Unpack guards the work against
 * exceptions. The checked path resolves the piece first, removes one cargo, and then returns the
 * piece's materials in stack-sized portions, dropping whatever doesn't fit in front of the player.
 * When the free-build key applies, it returns nothing instead. The public list overload of
 * GiveBack uses the same route to roll back materials already taken.
 */
using System;
using System.Text;
using CargoToGo.Core;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure
{
    internal static class CargoUnpacker
    {
        /// <summary>
        /// Materials that don't fit land this far ahead of the player and one unit above.
        /// </summary>
        private const float DropDistance = 1.5f;

        /// <summary>
        /// Any exception is logged and reported as false instead of escaping to the caller.
        /// </summary>
        internal static bool Unpack(Player p, ItemDrop.ItemData cargo)
        {
            bool ok;
            try
            {
                ok = UnpackChecked(p, cargo);
            }
            catch (Exception ex)
            {
                ModLog.Error("Unpack threw for player " + Packer.PName(p) + " - type=" + ex.GetType().FullName + ", " +
                             $"message={ex.Message}, cargo={cargo}; the cargo is kept where it was | {ex}");
                ok = false;
            }

            ModLog.Verbose($"CargoUnpacker.Unpack: returns {ok} - p={Packer.PName(p)}, cargo={cargo}");

            return ok;
        }

        private static bool UnpackChecked(Player p, ItemDrop.ItemData cargo)
        {
            var piece = CargoLookup.PrefabPieceOf(cargo);
            var pieceName = CargoLookup.PieceNameOf(cargo);

            // The piece is resolved before anything is removed, so cargo whose piece can't be
            // found stays in the inventory.
            if (piece == null || piece.m_resources == null)
            {
                Packer.Say(p, Loc.T("cg_unread"));
                ModLog.Error("Unpack aborted by " + Packer.PName(p) + ": piece prefab '" + pieceName + "' not found, cargo kept.");

                return false;
            }

            var cargoSharedName = cargo.m_shared.m_name;
            var cargosBefore = p.GetInventory().CountItems(cargoSharedName);

            // The cargo leaves the inventory before any material is handed out, so a failed
            // removal returns nothing.
            if (!p.GetInventory().RemoveOneItem(cargo))
            {
                ModLog.Warn("Unpack aborted by " + Packer.PName(p) + ": cargo for '" + pieceName + "' could not be removed from the inventory.");

                return false;
            }

            var free = Packer.FreeKeyActive(piece);
            if (free)
            {
                ReportFree(p, pieceName);
            }
            else
            {
                ReturnMaterials(p, piece, pieceName);
            }

            // Success means the count of this cargo fell by exactly one: 3 before must become 2.
            var ok = p.GetInventory().CountItems(cargoSharedName) == cargosBefore - 1;

            ModLog.Verbose(
                $"CargoUnpacker.UnpackChecked: returns {ok} - piece={pieceName}, free={free}, " +
                $"cargos before={cargosBefore}");

            return ok;
        }

        private static void ReportFree(Player p, string pieceName)
        {
            Packer.Say(p, Loc.T("cg_unpacked_free"));
            ModLog.Info("Cargo destroyed for '" + pieceName + "' by " + Packer.PName(p) + " -> no materials returned (free-build world key is active).");
        }

        private static void ReturnMaterials(Player p, Piece piece, string pieceName)
        {
            var returnedText = new StringBuilder();
            bool dropped = false;

            foreach (var req in piece.m_resources)
            {
                if (req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }

                int gotIn, gotDropped;
                GiveBack(p, req.m_resItem, req.m_amount, out gotIn, out gotDropped);
                dropped |= gotDropped > 0;

                returnedText.Append(Packer.PrefabOf(req.m_resItem)).Append(" x").Append(req.m_amount)
                    .Append(" (to inventory ").Append(gotIn).Append(", dropped ").Append(gotDropped).Append("); ");
            }

            Packer.Say(p, Loc.T(dropped ? "cg_unpacked_drop" : "cg_unpacked"));
            ModLog.Info("Cargo destroyed for '" + pieceName + "' by " + Packer.PName(p) + " -> materials returned: " + returnedText.ToString().TrimEnd());
        }

        /// <summary>
        /// Rollback path that returns each listed material with a positive amount through the same
        /// inventory-or-floor route. The logged total sums amounts, while items.Count counts
        /// entries, including skipped ones.
        /// </summary>
        internal static void GiveBack(Player p, System.Collections.Generic.List<TakenMaterial> items)
        {
            var taken = 0;
            foreach (var t in items)
            {
                if (t.Amount <= 0)
                {
                    continue;
                }

                int gotIn, gotDropped;
                GiveBack(p, t.Item, t.Amount, out gotIn, out gotDropped);
                taken += t.Amount;
            }

            ModLog.Verbose($"CargoUnpacker.GiveBack: rollback gave back {taken} items of {items.Count} materials - " +
                           "p=" + Packer.PName(p));
        }

        // ---- materials back: inventory first, the floor for whatever doesn't fit ----

        private static void GiveBack(Player p, ItemDrop res, int amount, out int returned, out int dropped)
        {
            var inv = p.GetInventory();
            var dropAt = p.transform.position + p.transform.forward * DropDistance + Vector3.up;
            // Clamped to at least 1 so a zero stack size can't stall the loop below.
            var maxStack = Mathf.Max(1, res.m_itemData.m_shared.m_maxStackSize);

            int left = amount;
            returned = 0;
            dropped = 0;

            // Splits the amount into portions of at most one stack: 75 with a stack size of 30
            // goes out as 30, 30 and 15, and each portion goes to the inventory or the floor on
            // its own.
            while (left > 0)
            {
                var part = Mathf.Min(left, maxStack);
                // Each portion is a fresh clone of the material's item data, reset to quality 1
                // and the current world level.
                var data = res.m_itemData.Clone();
                data.m_dropPrefab = res.gameObject;
                data.m_stack = part;
                data.m_quality = 1;
                data.m_worldLevel = Game.m_worldLevel;

                // CanAddItem is checked first so AddItem is only tried for a portion that fits;
                // otherwise the portion is dropped.
                if (inv.CanAddItem(data, part) && inv.AddItem(data))
                {
                    returned += part;
                }
                else
                {
                    ItemDrop.DropItem(data, part, dropAt, Quaternion.identity);
                    dropped += part;
                }

                left -= part;
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoUnpacker.GiveBack",
                    RuleLog.StatusSeconds,
                    $"CargoUnpacker.GiveBack: res={res}, amount={amount}, returned={returned}, dropped={dropped}");
            }
        }
    }
}
