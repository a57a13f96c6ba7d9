/*
 * Tallies, by source kind, how many units of one material a single withdrawal pulled, plus how
 * many are still owed. Packer.TakeFromSources creates one per requirement, calls Add once per
 * source it asks, then sets Left. WithdrawOne reads Total for the give-back record, Left to decide
 * on a rollback, and the per-kind amounts for the report.
 */
using CargoToGo.Core;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>Running tally of where one piece's resource withdrawal came from, for the pack report and the bounced
/// partial-take roll-back. Mutable on purpose: it is filled piece by piece while a pack is assembled.</summary>
internal sealed class MaterialWithdrawal
{
    /// <summary>Amount taken from placed chests.</summary>
    internal int FromChests { get; private set; }
    internal int FromAzu { get; private set; }
    internal int FromInventory { get; private set; }
    /// <summary>Amount still unsatisfied after every source was asked. Zero means the take succeeded.</summary>
    internal int Left { get; set; }

    internal int Total => FromChests + FromAzu + FromInventory;

    internal void Add(SourceKind kind, int took)
    {
        switch (kind)
        {
            case SourceKind.Chest: FromChests += took; break;
            case SourceKind.Azu: FromAzu += took; break;
            // Any kind other than Chest or Azu is counted as inventory.
            default: FromInventory += took; break;
        }
        if (RuleLog.IsOn())
        {
            RuleLog.Every($"{nameof(MaterialWithdrawal)}.{nameof(Add)}", RuleLog.StatusSeconds, $"{nameof(MaterialWithdrawal)}.{nameof(Add)}: kind={kind}, took={took}, total={Total}");
        }
    } //Add
}//MaterialWithdrawal
