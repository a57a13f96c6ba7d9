/*
 * Turns a placed piece into one cargo item in the player's inventory, and answers the eligibility
 * and input questions the patches ask around that. TryPack wraps PackGuarded, which builds a
 * PackJob and runs HasPrefab, HasSlot, HasMaterials, AddCargo and Withdraw in turn. Each step runs
 * only if the earlier ones returned true, and each stores on the job what later steps need. The
 * cargo is added before any material is taken, and a shortfall during withdrawal removes that
 * cargo and returns everything taken so far through RollBack. The only state kept across calls is
 * the timestamp behind the repeat guard.
 */
using System;
using System.Collections.Generic;
using CargoToGo.Configuration;
using CargoToGo.Core;
using CargoToGo.Features.Packing.Domain;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Features.Packing.Infrastructure;

/// <summary>Packs a piece into its cargo form, or unpacks cargo back into the piece it came from.</summary>
internal static class Packer
{
    /// <summary>ZNetView key marking a piece as built from cargo.</summary>
    internal const string BuiltFromCargoKey = "CC_FromCargo";
    /// <summary>The minimum gap between two successful packs, which swallows duplicate events fired alongside a
    /// single click without eating two deliberate presses.</summary>
    private const float RepeatGuardSeconds = 0.35f;
    /// <summary>How often a swallowed-pack warning may repeat: a player holding the key rather than pressing it
    /// would otherwise flood the log at hover rate, and one per window already shows the guard is doing its job.</summary>
    private const float RepeatLogSeconds = 2f;
    /// <summary>
    /// This is the Time.time of the last attempt that passed the null and repeat checks. Example:
    /// attempts at 10.00 s and 10.20 s are 0.20 s apart, which is below 0.35, so the second is
    /// ignored. An attempt at 10.40 s goes through, because the ignored one did not move the
    /// timestamp and 10.40 minus 10.00 is 0.40.
    /// </summary>
    private static float _lastPack;

    /// <summary>Current state of any Alt key.</summary>
    internal static bool Alt => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt) || ModSettings.AltPad.Held();

    /// <summary>Current state of any Ctrl key.</summary>
    internal static bool Ctrl => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);

    /// <summary>True only while the full pack chord is held: both modifiers together.</summary>
    internal static bool PackChord => (Alt && Ctrl) || ModSettings.PackPad.Held();

    /// <summary>Shows a transient notification to the player.</summary>
    internal static void Say(Player p, string text)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(Say)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(Say)}(p={p}, text={text})");
        }
        p.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>Display name of a player, or "?" when there is no player.</summary>
    internal static string PName(Player p)
    {
        // Null-safe so log messages built in TryPack's catch and in IsRepeat still format when the
        // player is null.
        var result = p != null ? p.GetPlayerName() : "?";
        if (RuleLog.IsOn())
        {
            RuleLog.Every($"{nameof(Packer)}.{nameof(PName)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(PName)}: " + result);
        }
        return result;
    }

    /// <summary>Prefab name of an item's drop object, used to match resources and cargos independent of display name.</summary>
    internal static string PrefabOf(ItemDrop r)
    {
        var result = Utils.GetPrefabName(r.gameObject);
        if (RuleLog.IsOn())
        {
            RuleLog.Every($"{nameof(Packer)}.{nameof(PrefabOf)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(PrefabOf)}: " + result);
        }
        return result;
    } //PrefabOf

    /// <summary>True when the world's free-build key covers the piece, as vanilla Player.NoPlacementCost decides.</summary>
    internal static bool FreeKeyActive(Piece piece)
    {
        var zones = ZoneSystem.instance;
        // False when no ZoneSystem exists yet or no piece is given. Otherwise the world's global
        // key named by the piece's free-build key decides.
        var result = zones != null && piece != null && zones.GetGlobalKey(piece.FreeBuildKey());
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(FreeKeyActive)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(FreeKeyActive)}: returns {result} - piece={piece}");
        }
        return result;
    } //FreeKeyActive

    /// <summary>True when this build places without any material asking, by the cheat toggle or the world key.
    /// Packing must agree with placement, or building by key-free spent nothing but packing it back demanded wood.</summary>
    internal static bool BuildIsFree(Player p, Piece piece)
    {
        // Either condition alone is enough. The cheat is checked only for a non-null player, while
        // the world key is checked even when the player is null.
        var result = (p != null && p.NoCostCheat()) || FreeKeyActive(piece);
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(BuildIsFree)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(BuildIsFree)}: returns {result} - p={p}, piece={piece}");
        }
        return result;
    } //BuildIsFree

    /// <summary>Tooltip and key-gate eligibility: a cargo exists for this piece and either the build is free or
    /// every resource is available from the carried inventory and every host-allowed external source. This is the
    /// same assessment as <see cref="TryPack"/>, so the tooltip can never promise a pack the key would refuse.</summary>
    internal static bool CanPack(Player p, Piece piece)
    {
        // A piece with no resources never counts as free here. It falls through to CheckResources,
        // which reports "nothing to pack" and returns false, so such a piece is never offered for
        // packing.
        var hasMaterials = piece != null && piece.m_resources != null && piece.m_resources.Length > 0;
        // The source list is the same per-frame list HasMaterials receives, so within one frame
        // the tooltip and the key press see the same chests.
        var result = (hasMaterials && BuildIsFree(p, piece))
            || CheckResources(piece, PackSources.Sources(p), out _);
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(CanPack)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(CanPack)}: returns {result} - p={p}, piece={piece}, hasMaterials={hasMaterials}");
        }
        return result;
    } //CanPack

    /// <summary>Availability of one material in each source, in source order.</summary>
    private static int[] CountsOf(List<Source> sources, string name, string prefab)
    {
        // Entry i is the count in sources[i], so the array stays index-aligned with the source
        // list that PackPlan and TakeFromSources walk.
        var counts = new int[sources.Count];
        for (var i = 0; i < counts.Length; i++) { counts[i] = sources[i].Count(name, prefab); }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(CountsOf)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(CountsOf)}: {counts.Length} sources - name={name}, prefab={prefab}");
        }
        return counts;
    } //CountsOf

    /// <summary>True when every resource of the piece is available; <paramref name="missing"/> names the first shortfall.</summary>
    private static bool CheckResources(Piece piece, List<Source> sources, out string missing)
    {
        var hasMaterials = piece != null && piece.m_resources != null && piece.m_resources.Length > 0;
        // The missing value doubles as the failure reason. It is "nothing to pack" when the piece
        // has no resources, otherwise the shared item name of the first uncovered requirement, or
        // null when all are covered.
        missing = hasMaterials ? FirstMissing(piece.m_resources, sources) : "nothing to pack";
        var result = missing == null;
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(CheckResources)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(CheckResources)}: returns {result} - piece={piece}, sources={sources.Count}, "
                + "missing=" + (missing ?? "<none>"));
        }
        return result;
    } //CheckResources

    /// <summary>Display name of the first resource the sources cannot cover, or null when all are covered.</summary>
    private static string? FirstMissing(Piece.Requirement[] resources, List<Source> sources)
    {
        string? missing = null;
        foreach (var r in resources)
        {
            // Requirements with no item, or with an amount of zero or less, are skipped exactly as
            // Withdraw skips them, so they never block a pack.
            var name = r.m_resItem != null && r.m_amount > 0 ? r.m_resItem.m_itemData.m_shared.m_name : null;
            // Counts are re-read from every source for each requirement. The loop stops at the
            // first requirement PackPlan.Covers rejects, so only one missing material is ever
            // named.
            if (name != null && !PackPlan.Covers(CountsOf(sources, name, PrefabOf(r.m_resItem!)), r.m_amount))
            {
                missing = name;
                break;
            }
        }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(FirstMissing)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(FirstMissing)}: returns {missing ?? "<none>"} - materials={resources.Length}");
        }
        return missing;
    } //FirstMissing

    /// <summary>Entry point from patches: catches everything so a failure never leaves a half-packed piece.</summary>
    internal static bool TryPack(Player p, Piece piece)
    {
        bool result;
        // Any exception from the pack steps is logged with the player and piece and turned into
        // false, so the calling patch never sees it.
        try { result = PackGuarded(p, piece); }
        catch (Exception exc)
        {
            ModLog.Error("TryPack threw for player " + PName(p)
                + " - type=" + exc.GetType().FullName + ", message=" + exc.Message + ", "
                + $"piece={piece}; no cargo was made | {exc}");
            result = false;
        }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(TryPack)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(TryPack)}: returns {result} - p={p}, piece={piece}");
        }
        return result;
    } //TryPack

    /// <summary>True when a pack already happened inside the guard window. Logged at most once per log window while
    /// it stays true, so a held key does not bury the log.</summary>
    private static bool IsRepeat(Player p, Piece piece)
    {
        // Compares game time with the last accepted attempt. With RepeatGuardSeconds at 0.35, a
        // call 0.2 s after an accepted one returns true.
        var repeat = Time.time - _lastPack < RepeatGuardSeconds;
        if (repeat)
        {
            // This warning is rate-limited by RepeatLogSeconds, unlike the verbose line below,
            // which is written on every call.
            ModLog.Every($"{nameof(Packer)}.RepeatGuard", RepeatLogSeconds, "Pack ignored for '"
                + (piece != null ? piece.name : "<none>") + "' by " + PName(p)
                + ": second pack within " + RepeatGuardSeconds + " s (one click = one cargo).");
        }
        ModLog.Verbose($"{nameof(Packer)}.{nameof(IsRepeat)}: returns {repeat} - since last pack={Time.time - _lastPack}");
        return repeat;
    } //IsRepeat

    /// <summary>Packs one piece into its cargo: guards, eligibility, withdrawal, insertion in that order, so no
    /// failure mode inverts the economy (wood gone, no cargo) or strands materials in a vanished container.</summary>
    private static bool PackGuarded(Player p, Piece piece)
    {
        var repeat = IsRepeat(p, piece);
        var ok = false;
        // A repeat leaves _lastPack untouched, so holding the key does not keep extending the
        // window.
        if (p != null && piece != null && !repeat)
        {
            // Stamped before any eligibility step runs, so a refused attempt still blocks another
            // attempt within the window.
            _lastPack = Time.time;
            var job = new PackJob(p, piece);
            // The && chain short-circuits, so each step runs only if every step before it returned
            // true. AddCargo precedes Withdraw so a failed insert has taken nothing. A Withdraw
            // that returns false has already removed the cargo and returned the taken materials
            // through RollBack.
            ok = HasPrefab(job) && HasSlot(job) && HasMaterials(job) && AddCargo(job) && Withdraw(job);
            if (ok)
            {
                // Reached only once the cargo is in the inventory and every material is settled.
                Finish(job);
            }
        }
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(PackGuarded)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(PackGuarded)}: returns {ok} - p={p}, piece={piece}, repeat guard={repeat}");
        }
        return ok;
    } //PackGuarded

    // Progressive checks of one pack: later steps assume the earlier ones passed, and the withdrawal runs last so a
    // refusal anywhere leaves every material exactly where it was.

    private static bool HasPrefab(PackJob job)
    {
        // Null when CargoLookup has no cargo for this piece. HasSlot and AddCargo both use Prefab,
        // so this check has to come first.
        var ok = job.Prefab != null;
        if (!ok)
        {
            Say(job.Player, Loc.T("cg_cant_pack"));
            ModLog.Warn("Pack refused for '" + job.PieceName + "' by " + PName(job.Player) + ": no cargo prefab registered for this piece.");
        }
        ModLog.Verbose($"{nameof(Packer)}.{nameof(HasPrefab)}: returns {ok} - piece={job.PieceName}");
        return ok;
    } //HasPrefab

    private static bool HasSlot(PackJob job)
    {
        // Checked before anything changes, so a full inventory refuses the pack with materials and
        // inventory untouched.
        var ok = CargoSlots.HasRoomFor(job.Inventory, job.Prefab);
        if (!ok)
        {
            Say(job.Player, Loc.T("cg_no_slot"));
            ModLog.Info("Pack refused for '" + job.PieceName + "' by " + PName(job.Player)
                + ": no free slot and no stack of this cargo with room.");
        }
        ModLog.Verbose($"{nameof(Packer)}.{nameof(HasSlot)}: returns {ok} - piece={job.PieceName}");
        return ok;
    } //HasSlot

    /// <summary>Resource check across every host-allowed source; uses the vanilla key-free rule when the world's
    /// building key makes the build free regardless of stock in any of them.</summary>
    private static bool HasMaterials(PackJob job)
    {
        // Sources, KeyFree and Free are stored on the job because WithdrawOne reuses them. The
        // source list is the same per-frame list CanPack received in this frame.
        job.Sources = PackSources.Sources(job.Player);
        job.KeyFree = FreeKeyActive(job.Piece);
        // KeyFree and Free differ. With the world key nothing is taken at all. With only the
        // no-cost cheat, WithdrawOne still takes what the sources hold and lets the rest go free.
        job.Free = job.KeyFree || job.Player.NoCostCheat();
        string? missing = null;
        // When the build is free, CheckResources is skipped and missing stays null.
        var ok = job.Free || CheckResources(job.Piece, job.Sources, out missing);
        if (!ok)
        {
            Say(job.Player, Loc.T("cg_missing") + " " + Localization.instance.Localize(missing));
            ModLog.Info("Pack refused for '" + job.PieceName + "' by " + PName(job.Player) + ": missing material " + missing + ".");
        }
        ModLog.Verbose($"{nameof(Packer)}.{nameof(HasMaterials)}: returns {ok} - piece={job.PieceName}, keyFree={job.KeyFree}, "
            + $"free={job.Free}, sources={job.Sources.Count}");
        return ok;
    } //HasMaterials

    /// <summary>Adds one cargo item cloned from the prefab, carrying its cost list so unpacking can restore exactly.</summary>
    private static bool AddCargo(PackJob job)
    {
        // Stack and quality are forced to 1 so each pack adds exactly one cargo unit, and
        // m_dropPrefab points the item back at the cargo prefab.
        var data = job.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = job.Prefab;
        data.m_stack = 1;
        data.m_quality = 1;
        var added = job.Inventory.AddItem(data);
        // Cargo is set only on success. RollBack relies on it being set, which holds because
        // RollBack runs only after this step has passed.
        if (added) { job.Cargo = data; }
        else
        {
            Say(job.Player, Loc.T("cg_no_slot"));
            ModLog.Warn("Pack failed for '" + job.PieceName + "' by " + PName(job.Player)
                + ": AddItem(cargo) returned false although a free slot was reported.");
        }
        ModLog.Verbose($"{nameof(Packer)}.{nameof(AddCargo)}: returns {added} - piece={job.PieceName}");
        return added;
    } //AddCargo

    /// <summary>Takes every resource of the piece from the host-allowed chests/vehicles then the carried inventory
    /// (or key-free), recording what came from where so a bounced take can be given back.</summary>
    private static bool Withdraw(PackJob job)
    {
        var ok = true;
        // Requirements are taken in the piece's order and the loop stops at the first failed one.
        // Materials of earlier requirements are already in job.Taken, and the failing
        // WithdrawOne's rollback returns them.
        foreach (var r in job.Piece.m_resources)
        {
            if (r.m_resItem != null && r.m_amount > 0 && !WithdrawOne(job, r))
            {
                ok = false;
                break;
            }
        }
        ModLog.Verbose($"{nameof(Packer)}.{nameof(Withdraw)}: returns {ok} - piece={job.PieceName}, materials taken={job.Taken.Count}");
        return ok;
    } //Withdraw

    /// <summary>Withdraws one resource requirement, appending to the report; false when a non-free build fell short,
    /// in which case everything withdrawn for this piece is rolled back before the failure is reported.</summary>
    private static bool WithdrawOne(PackJob job, Piece.Requirement r)
    {
        var name = r.m_resItem.m_itemData.m_shared.m_name;
        var prefab = PrefabOf(r.m_resItem);
        var failed = false;
        // With the world key nothing is withdrawn and nothing is added to Taken; only a report
        // entry is written.
        if (job.KeyFree)
        {
            //vanilla: with the world's free-build key the build places without materials, so packing cannot demand them back
            job.Report.Append(prefab).Append(" x").Append(r.m_amount).Append(" (free-build world key, nothing consumed); ");
        }
        else
        {
            var w = TakeFromSources(job.Sources, name, prefab, r.m_amount);
            // Recorded before the shortfall check, so a rollback also returns the partial amount
            // of this requirement. Example: 10 wood needed and 7 taken leaves Left at 3, so Taken
            // gets wood 7 and all 7 are given back.
            job.Taken.Add(new TakenMaterial(r.m_resItem, w.Total));
            // With only the no-cost cheat, a shortfall is not a failure. Example: 10 needed and 4
            // available takes the 4, and the report shows "free (nocost) 6".
            failed = w.Left > 0 && !job.Free;
            if (failed) { RollBack(job, w.Left, prefab, name); }
            else
            {
                job.Report.Append(prefab).Append(" x").Append(r.m_amount).Append(" (chests ").Append(w.FromChests)
                    .Append(", azu ").Append(w.FromAzu).Append(", inventory ").Append(w.FromInventory)
                    .Append(w.Left > 0 ? ", free (nocost) " + w.Left : "").Append("); ");
            }
        }
        ModLog.Verbose($"{nameof(Packer)}.{nameof(WithdrawOne)}: returns {!failed} - material={prefab}, amount={r.m_amount}, "
            + $"keyFree={job.KeyFree}");
        return !failed;
    } //WithdrawOne

    /// <summary>Takes one amount from the sources: every source Allocate reserves for is asked, so a planning slip
    /// surfaces as a shortfall bounced by rollback rather than materials quietly left in a chest.</summary>
    private static MaterialWithdrawal TakeFromSources(List<Source> sources, string name, string prefab, int amount)
    {
        // PackPlan.Allocate receives the per-source counts and the amount, and its result is read
        // index by index against the source list.
        var plan = PackPlan.Allocate(CountsOf(sources, name, prefab), amount);
        var taken = new int[sources.Count];
        var w = new MaterialWithdrawal();
        for (var i = 0; i < sources.Count; i++)
        {
            // Only sources with a positive planned share are asked.
            if (plan[i] > 0)
            {
                taken[i] = sources[i].Take(name, prefab, plan[i]);
                // The tally clamps a negative Take result to zero, while the raw taken array goes
                // to PackPlan.Shortfall unchanged.
                w.Add(sources[i].Kind, Math.Max(0, taken[i]));
            }
        }
        // Left is what Shortfall computes from the requested amount and what each source actually
        // returned. WithdrawOne treats any positive value as a shortfall.
        w.Left = PackPlan.Shortfall(amount, taken);
        ModLog.Verbose($"{nameof(Packer)}.{nameof(TakeFromSources)}: returns took={w.Total}, left={w.Left} - material={prefab}, "
            + $"amount={amount}, sources={sources.Count}");
        return w;
    } //TakeFromSources

    /// <summary>Gives back everything the job took before the failure and removes the cargo that was already added.</summary>
    private static void RollBack(PackJob job, int left, string itemPrefab, string name)
    {
        ModLog.Error("Pack of '" + job.PieceName + "': " + left + " of " + itemPrefab
            + " could not be removed after the availability check passed; pack rolled back.");
        // The cargo is removed by its shared name, one unit. job.Cargo is non-null here because
        // AddCargo succeeded before Withdraw ran.
        CargoSlots.RemoveOne(job.Inventory, job.Cargo!.m_shared.m_name);
        // Returns every TakenMaterial recorded so far, including the partial amount of the
        // requirement that fell short.
        CargoUnpacker.GiveBack(job.Player, job.Taken);
        Say(job.Player, Loc.T("cg_missing") + " " + Localization.instance.Localize(name));
    } //RollBack

    /// <summary>Effects, confirmation, and the one log line per pack.</summary>
    private static void Finish(PackJob job)
    {
        // PackEffects contains its own failures, so a failed effect still lets the confirmation
        // and the log line follow.
        if (ModSettings.PackEffects.Value) { PackEffects.Play(job.Player, job.Piece); }
        Say(job.Player, Loc.T("cg_packed") + " " + Localization.instance.Localize(job.Piece.m_name));
        // Each report entry ends in "; ", so TrimEnd only drops the last trailing space.
        ModLog.Info("Cargo created for '" + job.PieceName + "' by " + PName(job.Player) + " -> "
            + job.Report.ToString().TrimEnd());
    } //Finish

    /// <summary>True if the placed object carries the built-from-cargo mark.</summary>
    internal static bool IsBuiltFromCargo(Piece piece)
    {
        var view = piece != null ? piece.GetComponent<ZNetView>() : null;
        // False when the piece is null, has no ZNetView, or has an invalid view. Otherwise the
        // bool stored under BuiltFromCargoKey decides.
        var result = view != null && view.IsValid() && view.GetZDO().GetBool(BuiltFromCargoKey);
        if (RuleLog.IsOn())
        {
            ModLog.Every($"{nameof(Packer)}.{nameof(IsBuiltFromCargo)}", RuleLog.StatusSeconds, $"{nameof(Packer)}.{nameof(IsBuiltFromCargo)}: returns {result} - piece={piece}");
        }
        return result;
    } //IsBuiltFromCargo
}//Packer
