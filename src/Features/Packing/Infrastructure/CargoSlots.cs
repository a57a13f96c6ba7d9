/*
 * Inventory checks and removals for cargo items, matched by their shared display name. HasRoomFor
 * decides whether one more cargo fits, either in an empty slot or as spare room in existing stacks
 * of the same cargo. RemoveOne takes a single item off the first matching stack.
 */
using CargoToGo.Core;
using CargoToGo.Features.Packing.Domain;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure
{
    internal static class CargoSlots
    {
        /// <summary>
        /// inv must be non-null. Spare room is summed over every stack with the cargo's shared
        /// name, each adding what StackRules.FreeIn reports for its count against the cargo's
        /// maximum; with no ItemDrop on the prefab, only the empty-slot test counts.
        /// </summary>
        internal static bool HasRoomFor(Inventory inv, GameObject cargoPrefab)
        {
            var empty = inv.HaveEmptySlot();

            var freeInStacks = 0;
            var drop = cargoPrefab != null ? cargoPrefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                var sharedName = drop.m_itemData.m_shared.m_name;
                var maxStack = drop.m_itemData.m_shared.m_maxStackSize;

                foreach (var existing in inv.GetAllItems())
                {
                    if (existing.m_shared.m_name == sharedName)
                    {
                        freeInStacks += StackRules.FreeIn(existing.m_stack, maxStack);
                    }
                }
            }

            var room = StackRules.HasRoom(empty, freeInStacks);

            ModLog.Verbose(
                $"CargoSlots.HasRoomFor: returns {room} - cargo={cargoPrefab}, emptySlot={empty}, " +
                $"free in matching stacks={freeInStacks}");

            return room;
        }

        internal static bool RemoveOne(Inventory inv, string sharedName)
        {
            ItemDrop.ItemData it = null;
            foreach (var existing in inv.GetAllItems())
            {
                if (existing.m_shared.m_name == sharedName)
                {
                    it = existing;

                    break;
                }
            }

            var removed = it != null && inv.RemoveOneItem(it);

            ModLog.Verbose($"CargoSlots.RemoveOne: returns {removed} - cargo={sharedName}, found={it != null}");

            return removed;
        }
    }
}
