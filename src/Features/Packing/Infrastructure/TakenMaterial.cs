/*
 * Pairs a requirement's material with the units actually withdrawn for it. The amount is the
 * withdrawal total, which can be less than required, so a rollback returns only what was really
 * taken.
 */
using CargoToGo.Core;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>One resource requirement of a packed piece and how much was actually removed for it, so the cost can be
/// returned exactly if the pack is undone.</summary>
internal sealed class TakenMaterial
{
    internal TakenMaterial(ItemDrop item, int amount)
    {
        Item = item;
        Amount = amount;
        if (RuleLog.IsOn())
        {
            RuleLog.Every(nameof(TakenMaterial), RuleLog.StatusSeconds, $"{nameof(TakenMaterial)}: item={item}, amount={amount}");
        }
    } //ctor

    /// <summary>The material item of the requirement.</summary>
    internal ItemDrop Item { get; }

    /// <summary>Units removed from whatever source provided them.</summary>
    internal int Amount { get; }
}//TakenMaterial
