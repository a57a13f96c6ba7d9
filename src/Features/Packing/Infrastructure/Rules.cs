/*
 * Decides whether a cargo item may be moved into an inventory and shows refusal messages.
 * AllowDepth is a counter that suspends the check while it is above zero.
 */
using CargoToGo.Configuration;
using CargoToGo.Core;
using KydlCore.Common;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>Runtime switches and predicates shared by every access path.</summary>
internal static class Rules
{
    /// <summary>Depth counter raised while a legitimate move is in progress and lowered when it ends.</summary>
    internal static int AllowDepth { get; set; }

    /// <summary>
    /// True if moving <paramref name="item"/> into <paramref name="target"/> must be refused.
    /// </summary>
    internal static bool Blocked(Inventory target, ItemDrop.ItemData item)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"{nameof(Rules)}.{nameof(Blocked)}(target={target}, item={item})");
        }
        // Any positive depth lets every move through, so each raise must be matched by a lowering
        // or blocking stays off.
        if (AllowDepth > 0)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"{nameof(Rules)}.{nameof(Blocked)}: returns false (line 17) - inputs (target={target}, item={item})");
            }
            return false;
        }
        // Non-cargo items pass without looking at the target or the player.
        if (!CargoLookup.IsCargo(item))
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose($"{nameof(Rules)}.{nameof(Blocked)}: returns false (line 18) - inputs (target={target}, item={item})");
            }
            return false;
        }
        var p = Player.m_localPlayer;
        // A cargo item is refused for any inventory other than the local player's own. With no
        // local player, nothing is blocked.
        var result = p != null && target != p.GetInventory();
        if (RuleLog.IsOn())
        {
            ModLog.Verbose($"{nameof(Rules)}.{nameof(Blocked)}: returns {result} (line 20)");
        }
        return result;
    } //Blocked

    /// <summary>Shows a transient notification to the local player and records it in the log.</summary>
    internal static void Warn(string text)
    {
        if (Player.m_localPlayer != null)
        {
            // Shown only when a local player exists, while the log line is written either way.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
        ModLog.Verbose("Blocked action: " + text);
    } //Warn
}//Rules
