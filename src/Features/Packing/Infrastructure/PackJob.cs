/*
 * Holds the state one pack attempt passes from step to step in Packer. The constructor resolves
 * the prefab name, the cargo prefab and the player's inventory. HasMaterials later sets Sources,
 * KeyFree and Free, AddCargo sets Cargo, and WithdrawOne appends to Taken and Report.
 */
using System.Collections.Generic;
using System.Text;
using CargoToGo.Core;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>Everything one pack attempt carries between its steps, filled in as the steps run so each later step runs
/// only if the earlier ones passed and a failure at any point has everything it needs to be discarded.</summary>
internal sealed class PackJob
{
    internal PackJob(Player player, Piece piece)
    {
        Player = player;
        Piece = piece;
        // Player and piece must be non-null. PackGuarded builds a job only after checking both.
        PieceName = Utils.GetPrefabName(piece.gameObject);
        Prefab = CargoLookup.GetCargoPrefab(piece);
        Inventory = player.GetInventory();
        if (RuleLog.IsOn())
        {
            ModLog.Every(nameof(PackJob), RuleLog.StatusSeconds, $"{nameof(PackJob)}: player={player}, piece={PieceName}, "
                + $"cargo prefab={Prefab}, inventory={Inventory != null}");
        }
    } //PackJob

    internal Player Player { get; }
    internal Piece Piece { get; }
    internal string PieceName { get; }
    internal GameObject? Prefab { get; }
    internal Inventory Inventory { get; }
    /// <summary>
    /// Null until HasMaterials assigns it, so steps before that must not read it.
    /// </summary>
    internal List<Source> Sources { get; set; } = null!;
    internal bool KeyFree { get; set; }
    internal bool Free { get; set; }
    internal ItemDrop.ItemData? Cargo { get; set; }
    /// <summary>What each resource withdrawal returned, so a failed take can describe the partial take to roll back.</summary>
    internal List<TakenMaterial> Taken { get; } = new();
    /// <summary>Where each resource withdrawal came from, for the pack report line.</summary>
    internal StringBuilder Report { get; } = new();
}//PackJob
