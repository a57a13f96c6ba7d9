/*
 * Adapts an inventory, optionally one belonging to a container, to the Source interface. Count
 * reports how many items with the shared name are held. Take removes at most what is there and
 * reports the amount actually removed.
 */
using CargoToGo.Core;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure
{
    internal sealed class InventorySource : Source
    {
        /// <summary>
        /// Non-null when the inventory belongs to a chest; it decides Kind and whether Take claims
        /// ownership.
        /// </summary>
        private readonly Container _cont;
        private readonly Inventory _inv;

        internal InventorySource(Inventory inv, Container cont)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "InventorySource.InventorySource",
                    RuleLog.StatusSeconds,
                    $"InventorySource.InventorySource(inv={inv}, cont={cont})");
            }

            _inv = inv;
            _cont = cont;
        }

        internal override SourceKind Kind => _cont != null ? SourceKind.Chest : SourceKind.Inventory;

        internal override int Count(string sharedName, string itemPrefab)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "InventorySource.Count",
                    RuleLog.StatusSeconds,
                    "InventorySource.Count(sharedName=" + sharedName + ", itemPrefab=" + itemPrefab + ")");
            }

            var count = _inv.CountItems(sharedName, -1);
            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "InventorySource.Count:43",
                    RuleLog.StatusSeconds,
                    $"InventorySource.Count: returns {count} (line 43)");
            }

            return count;
        }

        internal override int Take(string sharedName, string itemPrefab, int amount)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "InventorySource.Take",
                    RuleLog.StatusSeconds,
                    $"InventorySource.Take(sharedName={sharedName}, itemPrefab={itemPrefab}, amount={amount})");
            }

            // Clamps the request to what is held: asking for 10 with 6 present takes 6 and returns
            // 6, while nothing present returns 0 without touching the container.
            int take = Mathf.Min(amount, _inv.CountItems(sharedName));
            if (take <= 0)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every(
                        "InventorySource.Take:50",
                        RuleLog.StatusSeconds,
                        "InventorySource.Take: returns 0 (line 50) - inputs (sharedName=" + sharedName + ", " +
                        $"itemPrefab={itemPrefab}, amount={amount})");
                }

                return 0;
            }

            // For a chest, ownership is claimed through its PackSources view before any item
            // leaves it.
            if (_cont != null)
            {
                PackSources.ViewOf(_cont).ClaimOwnership();
            }

            _inv.RemoveItem(sharedName, take);
            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "InventorySource.Take:53",
                    RuleLog.StatusSeconds,
                    $"InventorySource.Take: returns {take} (line 53)");
            }

            return take;
        }
    }
}
