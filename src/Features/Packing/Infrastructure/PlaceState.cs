/*
 * Static holder for the cargo piece and item data between selecting a cargo and activating it.
 * Clear resets both to null together, logging their names first when rule logging is on.
 */
using CargoToGo.Core;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>The one place a cargo item is remembered across the selection-to-activation window.</summary>
internal static class PlaceState
{
    /// <summary>Piece of the cargo item the cursor is holding or has just activated; null when none.</summary>
    internal static Piece? Piece { get; set; }

    /// <summary>Item data of the held cargo; null when none.</summary>
    internal static ItemDrop.ItemData? Cargo { get; set; }

    /// <summary>Forgets the remembered cargo.</summary>
    internal static void Clear()
    {
        if (RuleLog.IsOn())
        {
            RuleLog.Every($"{nameof(PlaceState)}.{nameof(Clear)}", RuleLog.StatusSeconds, $"{nameof(PlaceState)}.{nameof(Clear)}: piece {Piece?.name ?? "-"}, "
                + $"cargo {Cargo?.m_shared?.m_name ?? "-"} forgotten");
        }
        Piece = null;
        Cargo = null;
    } //Clear
}//PlaceState
