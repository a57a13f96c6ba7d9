/*
 * Moves building materials between storage and cargo items. TryPack takes a piece's materials from
 * an ordered list of sources and puts that piece's cargo into the player's inventory; Unpack
 * removes a cargo and hands the materials back. Sources are the player's inventory, nearby
 * containers found by a physics overlap and filtered by the game's access rule, and extra storages
 * from the Azu bridge; both the container list and the source list are reused within one frame.
 * Coverage, allocation and shortfall are delegated to PackPlan over per-source counts kept in
 * source order. GiveBack returns materials stack by stack, dropping what doesn't fit.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using CargoToGo.Features.Packing.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using static CargoToGo.Configuration.ModSettings;

namespace CargoToGo.Features.Packing.Infrastructure
{
    /// <summary>
    /// Source of materials for a pack.
    /// </summary>
    internal abstract class Source
    {
        /// <summary>
        /// Amount of one material held; both names are passed so a source can match by either.
        /// </summary>
        public abstract int Count(string sharedName, string itemPrefab);

        /// <summary>
        /// Removes up to amount and returns how much was actually removed.
        /// </summary>
        public abstract int Take(string sharedName, string itemPrefab, int amount);

        /// <summary>
        /// Used by TryPack to split the amounts it logs into chests, Azu storages and inventory.
        /// </summary>
        public abstract SourceKind Kind { get; }
    }

    /// <summary>
    /// The player's own Inventory or a nearby container's chest.
    /// </summary>
    internal sealed class InventorySource : Source
    {
        private readonly Inventory _inv;
        /// <summary>
        /// Null for the player's own inventory; when set, it marks a chest source and is used to
        /// claim ownership before taking.
        /// </summary>
        private readonly Container _cont;

        public InventorySource(Inventory inv, Container cont)
        {
            _inv = inv;
            _cont = cont;
        }

        public override SourceKind Kind => _cont != null ? SourceKind.Chest : SourceKind.Inventory;

        public override int Count(string sharedName, string itemPrefab)
        {
            // Counts by the shared name; this source doesn't use the prefab name.
            return _inv.CountItems(sharedName);
        }

        public override int Take(string sharedName, string itemPrefab, int amount)
        {
            // Clamps the request to what is present, so asking for 10 with 6 present removes and
            // reports 6.
            int taken = Mathf.Min(amount, _inv.CountItems(sharedName));

            if (taken <= 0)
            {
                return 0;
            }

            if (_cont != null)
            {
                // Claims the container's network object for this client before its inventory
                // changes.
                _cont.GetComponent<ZNetView>().ClaimOwnership();
            }

            _inv.RemoveItem(sharedName, taken);
            return taken;
        }
    }

    /// <summary>
    /// Packs a piece's building materials into that piece's cargo item and unpacks it back.
    /// </summary>
    internal static class Packer
    {
        /// <summary>
        /// ZDO key marking a piece as built from a cargo item.
        /// </summary>
        public const string BuiltFromCargoKey = "CC_FromCargo";

        /// <summary>
        /// Resolved once by reflection; NearbyContainers calls it with the player ID to apply the
        /// game's own container access rule.
        /// </summary>
        private static readonly MethodInfo CheckAccess = AccessTools.Method(
            typeof(Container),
            "CheckAccess"
        );
        /// <summary>
        /// Time of the last TryPack call that passed the null check, used for its 0.35-second
        /// guard.
        /// </summary>
        private static float _lastPack;

        public static bool Alt =>
            ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);

        public static bool Ctrl =>
            ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);

        /// <summary>
        /// True while Ctrl and Alt are both held, on either side of the keyboard.
        /// </summary>
        public static bool PackChord => Alt && Ctrl;

        /// <summary>
        /// Sends a message line to the player.
        /// </summary>
        public static void Say(Player p, string text)
        {
            p.Message(MessageHud.MessageType.Center, text);
        }

        public static string PName(Player p)
        {
            return (p != null) ? p.GetPlayerName() : "?";
        }

        public static string PrefabOf(ItemDrop r)
        {
            return Utils.GetPrefabName(r.gameObject);
        }

        /// <summary>
        /// Starts at -1 so the first call rebuilds the list.
        /// </summary>
        private static int _cacheFrame = -1;
        private static List<Container> _cache = new List<Container>();

        // Rebuilt at most once per frame.
        private static int _sourcesFrame = -1;
        /// <summary>
        /// The ordered list from Sources; CanPack and TryPack in the same frame get the same
        /// instances.
        /// </summary>
        private static List<Source> _sourcesCache = new List<Source>();

        /// <summary>
        /// Containers within the configured range that the player may open, skipping tombstones,
        /// containers in use and containers the player has no access to.
        /// </summary>
        public static List<Container> NearbyContainers(Player p)
        {
            // Recounted at most once per frame.
            if (_cacheFrame == Time.frameCount)
            {
                // The list from an earlier call in this frame is returned as is, even when it is
                // empty.
                return _cache;
            }

            _cacheFrame = Time.frameCount;
            // A new list on each rebuild, so a list returned in an earlier frame isn't changed
            // afterwards.
            _cache = new List<Container>();

            // With pulling disabled or a range of zero or less the result is empty, and only the
            // player's inventory remains as a source besides any Azu storages.
            if (!PullFromContainers.Value)
            {
                return _cache;
            }

            float range = ContainerRange.Value;

            if (range <= 0f)
            {
                return _cache;
            }

            HashSet<Container> seen = new HashSet<Container>();

            foreach (Collider col in Physics.OverlapSphere(p.transform.position, range))
            {
                // A container may own several colliders, some on child objects;
                // GetComponentInParent plus the seen set reduce them to one entry per container.
                Container cont = col.GetComponentInParent<Container>();

                if (cont == null || !seen.Add(cont))
                {
                    continue;
                }

                if (cont.GetComponent<TombStone>() != null)
                {
                    continue; // That is a corpse, taking from it is theft.
                }

                ZNetView nv = cont.GetComponent<ZNetView>();

                // Containers without a valid network object or inventory, and ones someone has
                // open, are left out.
                if (nv == null || !nv.IsValid() || cont.GetInventory() == null || cont.IsInUse())
                {
                    continue;
                }

                // The game's own per container access rule.
                if (CheckAccess != null && !(bool)CheckAccess.Invoke(cont, new object[] { p.GetPlayerID() }))
                {
                    continue;
                }

                _cache.Add(cont);
            }

            return _cache;
        }

        private static List<Source> Sources(Player p)
        {
            // Rebuilt at most once per frame.
            if (_sourcesFrame == Time.frameCount)
            {
                return _sourcesCache;
            }

            _sourcesFrame = Time.frameCount;

            // Order in this list is the order in which TryPack later takes from the sources.
            List<Source> containers = new List<Source>();
            // Handed to the Azu bridge so it can skip storages whose inventory is already listed
            // as a nearby container.
            HashSet<Inventory> containerInventories = new HashSet<Inventory>();

            // The nearby containers first, then the extra storages, skipping the inventories
            // already listed.
            foreach (Container cont in NearbyContainers(p))
            {
                Inventory inv = cont.GetInventory();
                containerInventories.Add(inv);
                containers.Add(new InventorySource(inv, cont));
            }

            // Extra storages are added only when container pulling is on and the Azu compatibility
            // is active.
            if (PullFromContainers.Value && AzuCompat.Active)
            {
                containers.AddRange(AzuBridge.Collect(p, containerInventories));
            }

            List<Source> result = new List<Source>();
            // The player's inventory is one source, with no container, so it counts as Inventory.
            Source player = new InventorySource(p.GetInventory(), null);

            // By default the player's bag goes ahead of the containers.
            if (!ContainersFirst.Value)
            {
                // With ContainersFirst off the order is player, nearby containers, then Azu
                // storages; with it on, the player moves to the end.
                result.Add(player);
            }

            result.AddRange(containers);

            if (ContainersFirst.Value)
            {
                result.Add(player);
            }

            // The combined result, not the container list, is what later calls in this frame get.
            _sourcesCache = result;
            return result;
        }

        /// <summary>
        /// Whether the world key that makes this piece free to build is set.
        /// </summary>
        public static bool FreeKeyActive(Piece piece)
        {
            // False when there is no ZoneSystem or no piece; otherwise true when the global key
            // named by the piece's FreeBuildKey is set.
            return ZoneSystem.instance != null
                && piece != null
                && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }

        /// <summary>
        /// Whether building this piece costs nothing, through the player's no-cost cheat or the
        /// free-build world key.
        /// </summary>
        public static bool BuildIsFree(Player p, Piece piece)
        {
            return (p != null && p.NoCostCheat()) || FreeKeyActive(piece);
        }

        public static bool CanPack(Player p, Piece piece)
        {
            // A free build counts as packable without looking at any source, but only if the piece
            // has material rows; a piece with none falls through and CheckResources rejects it.
            if (
                piece != null
                && piece.m_resources != null
                && piece.m_resources.Length > 0
                && BuildIsFree(p, piece)
            )
            {
                return true; // No cost build, nothing has to be gathered.
            }

            return CheckResources(p, piece, Sources(p), out string _);
        }

        /// <summary>
        /// Amounts of one requirement row in every given source, in the same order.
        /// </summary>
        private static int[] CountsOf(List<Source> sources, string name, string prefab)
        {
            // Index i holds the count for sources[i], so the array lines up with the source list
            // for PackPlan.
            int[] result = new int[sources.Count];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = sources[i].Count(name, prefab);
            }

            return result;
        }

        private static bool CheckResources(
            Player p,
            Piece piece,
            List<Source> sources,
            out string missing
        )
        {
            missing = null;

            // A piece without rows is reported as not packable, with a reason.
            if (piece == null || piece.m_resources == null || piece.m_resources.Length == 0)
            {
                missing = "nothing to pack";
                return false;
            }

            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }

                string name = req.m_resItem.m_itemData.m_shared.m_name;
                string prefab = PrefabOf(req.m_resItem);

                // Each valid row is checked on its own against the per-source counts; the first
                // row that isn't covered sets missing to its shared name.
                if (!PackPlan.Covers(CountsOf(sources, name, prefab), req.m_amount))
                {
                    missing = name;
                    return false;
                }
            }

            return true;
        }

        public static bool TryPack(Player p, Piece piece)
        {
            try
            {
                if (p == null || piece == null)
                {
                    return false;
                }

                // A second call within 0.35 seconds is refused; the timestamp is set before the
                // other checks, so a refused attempt also starts the window.
                if (Time.time - _lastPack < 0.35f)
                {
                    return false; // Two handlers eating the same click.
                }

                _lastPack = Time.time;

                string pieceName = Utils.GetPrefabName(piece.gameObject);
                GameObject cargoPrefab = CargoFactory.GetCargoPrefab(piece);

                if (cargoPrefab == null)
                {
                    Say(p, Loc.T("cg_cant_pack"));
                    ModLog.Warn(
                        "Pack refused for '" + pieceName
                            + "' by " + PName(p)
                            + ": no cargo prefab registered for this piece."
                    );
                    return false;
                }

                Inventory playerInv = p.GetInventory();

                // The free slot is checked before anything is taken, so a full inventory costs
                // nothing.
                if (!playerInv.HaveEmptySlot())
                {
                    Say(p, Loc.T("cg_no_slot"));
                    ModLog.Info("Pack refused for '" + pieceName + "' by " + PName(p) + ": inventory has no free slot.");
                    return false;
                }

                // Within one frame this is the same list CanPack used, so counts and takes refer
                // to the same sources.
                List<Source> sources = Sources(p);

                // No cost build has to work with zero materials nearby.
                bool globalKeyFree = FreeKeyActive(piece);
                // Under the world key nothing is consumed; the no-cost cheat alone skips the
                // availability check but still takes whatever the sources hold.
                bool free = globalKeyFree || p.NoCostCheat();

                if (!free && !CheckResources(p, piece, sources, out string missing))
                {
                    Say(p, Loc.T("cg_missing") + " " + Localization.instance.Localize(missing));
                    ModLog.Info("Pack refused for '" + pieceName + "' by " + PName(p) + ": missing material " + missing + ".");
                    return false;
                }

                // A fresh copy of the cargo prefab's item data, set to one item at quality 1.
                ItemDrop.ItemData cargo = cargoPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                cargo.m_dropPrefab = cargoPrefab;
                cargo.m_stack = 1;
                cargo.m_quality = 1;

                // The cargo is added before any material is removed, so a failed add leaves all
                // sources untouched.
                if (!playerInv.AddItem(cargo))
                {
                    Say(p, Loc.T("cg_no_slot"));
                    ModLog.Warn(
                        "Pack failed for '" + pieceName
                            + "' by " + PName(p)
                            + ": AddItem(cargo) returned false although a free slot was reported."
                    );
                    return false;
                }

                StringBuilder detail = new StringBuilder();

                // Everything already taken, for handing back on an unexpected shortfall below.
                List<KeyValuePair<ItemDrop, int>> refund = new List<KeyValuePair<ItemDrop, int>>();

                // Requirements are taken row by row; on failure, refund holds only the rows
                // already reached.
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req.m_resItem == null || req.m_amount <= 0)
                    {
                        continue;
                    }

                    string itemName = req.m_resItem.m_itemData.m_shared.m_name;

                    // Under the world key each row is only logged, and the refund list stays
                    // empty.
                    if (globalKeyFree)
                    {
                        detail.Append(PrefabOf(req.m_resItem))
                            .Append(" x")
                            .Append(req.m_amount)
                            .Append(" (free-build world key, nothing consumed); ");
                        continue;
                    }

                    string itemPrefab = PrefabOf(req.m_resItem);

                    // Split the required amount across the sources, then take from each.
                    int[] counts = CountsOf(sources, itemName, itemPrefab);
                    // Allocate returns one amount per source in the same order; sources planned at
                    // zero are not touched.
                    int[] plan = PackPlan.Allocate(counts, req.m_amount);
                    int[] takenBySource = new int[sources.Count];
                    int fromChests = 0;
                    int fromAzu = 0;
                    int fromInventory = 0;

                    for (int i = 0; i < sources.Count; i++)
                    {
                        if (plan[i] <= 0)
                        {
                            continue;
                        }

                        // Take may return less than planned, so the actual amounts are kept per
                        // source.
                        int got = sources[i].Take(itemName, itemPrefab, plan[i]);
                        takenBySource[i] = got;

                        if (got > 0)
                        {
                            if (sources[i].Kind == SourceKind.Chest)
                            {
                                fromChests += got;
                            }
                            else if (sources[i].Kind == SourceKind.Azu)
                            {
                                fromAzu += got;
                            }
                            else
                            {
                                // Any kind other than Chest or Azu is logged as inventory.
                                fromInventory += got;
                            }
                        }
                    }

                    // Recorded before the shortfall check so that a rollback also returns what
                    // this row already took.
                    refund.Add(new KeyValuePair<ItemDrop, int>(req.m_resItem, fromChests + fromAzu + fromInventory));

                    // PackPlan works out how much of the row is still missing from the required
                    // amount and what each source actually gave.
                    int shortfall = PackPlan.Shortfall(req.m_amount, takenBySource);

                    // Under the no-cost cheat a shortfall is accepted and logged as free;
                    // otherwise sources gave less than the availability check counted, and the
                    // pack is undone.
                    if (shortfall > 0 && !free)
                    {
                        // The availability check said enough: hand back what was taken and abort.
                        ModLog.Error(
                            "Pack of '" + pieceName + "': "
                                + shortfall + " of " + itemPrefab
                                + " could not be removed after the availability check passed; pack rolled back."
                        );
                        // The cargo is removed first, then every material taken so far goes back
                        // through GiveBack, into the inventory or onto the ground.
                        playerInv.RemoveItem(cargo);
                        GiveBack(p, refund);
                        Say(p, Loc.T("cg_missing") + " " + Localization.instance.Localize(itemName));
                        return false;
                    }

                    detail.Append(PrefabOf(req.m_resItem))
                        .Append(" x")
                        .Append(req.m_amount)
                        .Append(" (chests ")
                        .Append(fromChests)
                        .Append(", azu ")
                        .Append(fromAzu)
                        .Append(", inventory ")
                        .Append(fromInventory)
                        .Append((shortfall > 0) ? ", free (nocost) " + shortfall : "")
                        .Append("); ");
                }

                // Effects run only after the cargo is in the inventory and all materials are
                // taken; a failure inside them only logs a warning.
                if (PackEffects.Value)
                {
                    PlayPackEffects(p, piece);
                }

                Say(p, Loc.T("cg_packed") + " " + Localization.instance.Localize(piece.m_name));
                ModLog.Info("Cargo created for '"
                     + pieceName + "' by " + PName(p) + " -> " + detail.ToString().TrimEnd());
                return true;
            }
            catch (System.Exception e)
            {
                ModLog.Error("TryPack threw for player " + PName(p) + " | " + e);
                return false;
            }
        }

        /// <summary>
        /// Plays the piece's place and destroy effects at the player's placement ghost, or in
        /// front of the player when there is none.
        /// </summary>
        private static void PlayPackEffects(Player p, Piece piece)
        {
            try
            {
                // Fallback spot two units ahead of the player, with the player's rotation.
                Vector3 point = p.transform.position + p.transform.forward * 2f;
                Quaternion rotation = p.transform.rotation;

                // The private placement ghost is read through Harmony's Traverse and used only
                // when it exists and is active.
                GameObject ghost = Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>();
                if (ghost != null && ghost.activeInHierarchy)
                {
                    point = ghost.transform.position;
                    rotation = ghost.transform.rotation;
                }

                // Counts the effect lists played, for the verbose log only.
                int lists = 0;

                if (piece.m_placeEffect != null)
                {
                    piece.m_placeEffect.Create(point, rotation);
                    lists++;
                }

                // The effect the piece plays when destroyed.
                WearNTear wnt = piece.GetComponent<WearNTear>();
                if (wnt != null && wnt.m_destroyedEffect != null)
                {
                    wnt.m_destroyedEffect.Create(point, rotation);
                    lists++;
                }

                ModLog.Verbose("Played " + lists + " pack effect lists at " + point);
            }
            catch (System.Exception e)
            {
                ModLog.Warn(
                    "Pack effects failed (cargo was still created): "
                        + e.GetType().Name
                        + ": "
                        + e.Message
                );
            }
        }

        public static bool Unpack(Player p, ItemDrop.ItemData cargo)
        {
            try
            {
                // The piece is resolved before anything is removed, so a cargo whose piece can't
                // be found stays in the inventory.
                Piece piece = CargoFactory.PrefabPieceOf(cargo);
                string pieceName = CargoFactory.PieceNameOf(cargo);

                if (piece == null || piece.m_resources == null)
                {
                    Say(p, Loc.T("cg_unread"));
                    ModLog.Error(
                        "Unpack aborted by " + PName(p)
                            + ": piece prefab '" + pieceName
                            + "' not found, cargo kept."
                    );
                    return false;
                }

                // The cargo is removed before any material is given, so a failed removal returns
                // nothing.
                if (!p.GetInventory().RemoveItem(cargo))
                {
                    ModLog.Warn(
                        "Unpack aborted by " + PName(p)
                            + ": cargo for '" + pieceName
                            + "' could not be removed from the inventory."
                    );
                    return false;
                }

                // As in TryPack, nothing is consumed under the world key, so nothing is returned.
                if (FreeKeyActive(piece))
                {
                    Say(p, Loc.T("cg_unpacked_free"));
                    ModLog.Info(
                        "Cargo destroyed for '"
                            + pieceName + "' by " + PName(p) + " -> no materials returned (free-build world key is active)."
                    );
                    return true;
                }

                StringBuilder detail = new StringBuilder();
                bool dropped = false;

                // Materials come from the piece's current requirement rows, skipping the same
                // invalid rows TryPack skips.
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req.m_resItem == null || req.m_amount <= 0)
                    {
                        continue;
                    }

                    GiveBack(p, req.m_resItem, req.m_amount, out int returned, out int spilled);
                    // Any spilled stack switches the final message to the dropped variant.
                    dropped |= spilled > 0;
                    detail.Append(PrefabOf(req.m_resItem))
                        .Append(" x")
                        .Append(req.m_amount)
                        .Append(" (to inventory ")
                        .Append(returned)
                        .Append(", dropped ")
                        .Append(spilled)
                        .Append("); ");
                }

                Say(p, Loc.T(dropped ? "cg_unpacked_drop" : "cg_unpacked"));
                ModLog.Info("Cargo destroyed for '"
                     + pieceName
                     + "' by " + PName(p) + " -> materials returned: " + detail.ToString().TrimEnd());
                return true;
            }
            catch (System.Exception e)
            {
                ModLog.Error("Unpack threw for player " + PName(p) + " | " + e);
                return false;
            }
        }

        /// <summary>
        /// Gives back the materials recorded by TryPack.
        /// </summary>
        private static void GiveBack(Player p, List<KeyValuePair<ItemDrop, int>> items)
        {
            foreach (KeyValuePair<ItemDrop, int> entry in items)
            {
                // Rows with nothing taken are skipped.
                if (entry.Value > 0)
                {
                    GiveBack(p, entry.Key, entry.Value, out _, out _);
                }
            }
        }

        /// <summary>
        /// Gives a material back split into stacks: inventory first, the rest dropped in front of
        /// the player. <paramref name="returned"/> counts what reached the inventory,
        /// <paramref name="dropped"/> what was dropped.
        /// </summary>
        private static void GiveBack(Player p, ItemDrop res, int amount, out int returned, out int dropped)
        {
            Inventory inv = p.GetInventory();
            // One and a half units ahead of the player and one unit up.
            Vector3 dropPoint = p.transform.position + p.transform.forward * 1.5f + Vector3.up;
            // At least 1, so a zero or negative max stack size can't stall the loop.
            int maxStack = Mathf.Max(1, res.m_itemData.m_shared.m_maxStackSize);
            int left = amount;
            returned = 0;
            dropped = 0;

            while (left > 0)
            {
                // Splits the amount into full stacks plus a remainder; for example, 130 with a max
                // stack of 50 gives 50, 50 and 30.
                int part = Mathf.Min(left, maxStack);
                ItemDrop.ItemData copy = res.m_itemData.Clone();
                copy.m_dropPrefab = res.gameObject;
                copy.m_stack = part;
                copy.m_quality = 1; // Materials come back at quality 1.
                copy.m_worldLevel = Game.m_worldLevel;

                // A stack goes to the inventory only if it fits whole; otherwise the whole stack
                // is dropped, so each stack lands in one place.
                if (inv.CanAddItem(copy, part) && inv.AddItem(copy))
                {
                    returned += part;
                }
                else
                {
                    ItemDrop.DropItem(copy, part, dropPoint, Quaternion.identity);
                    dropped += part;
                }

                // left shrinks by at most maxStack on each pass and the loop ends at zero, so
                // returned plus dropped equals amount.
                left -= part;
            }
        }

        /// <summary>
        /// True for pieces whose ZDO carries the built-from-cargo marker.
        /// </summary>
        public static bool IsBuiltFromCargo(Piece piece)
        {
            ZNetView nv = (piece != null) ? piece.GetComponent<ZNetView>() : null;
            // False for a missing piece or a missing or invalid network object; otherwise the ZDO
            // flag, which defaults to false.
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(BuiltFromCargoKey, false);
        }
    }
}
