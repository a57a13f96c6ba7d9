/*
 * Builds one cargo item prefab per packable build piece and appends it to the game's ObjectDB.
 * Ensure scans the database once. It picks a crate item as the clone base, or a stone item if
 * there is none, and notes the names already present. Then it walks every item that carries a
 * piece table. Each new name gets a hidden clone, while cargo that already existed only has its
 * portal flag recomputed. Weight, description, stack size and the portal flag come from the
 * piece's material list, and each clone's drop prefab points back at itself so CargoLookup can
 * recognise it by name.
 */
using System;
using System.Collections.Generic;
using CargoToGo.Core;
using CargoToGo.Features.Packing.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using static CargoToGo.Configuration.ModSettings;

namespace CargoToGo.Features.Packing.Infrastructure
{
    internal static class CargoFactory
    {
        /// <summary>
        /// Results of one pass over ObjectDB: the clone base, every item name seen (new cargo names
        /// are added as they are claimed), and the cargo prefabs that were already registered
        /// before the pass.
        /// </summary>
        private sealed class CargoScan
        {
            internal GameObject BasePrefab { get; set; }
            internal HashSet<string> Existing { get; } = new HashSet<string>();
            internal Dictionary<string, GameObject> ExistingCargo { get; } = new Dictionary<string, GameObject>();
        }

        /// <summary>
        /// A cargo prefab is named with this prefix plus the piece's prefab name; CargoLookup
        /// rebuilds the same string to find it, so both sides must stay in step.
        /// </summary>
        internal const string PrefabPrefix = "CC_Cargo_";
        internal const string NamePrefix = "Cargo: ";
        private const string CrateName = "CargoCrate";
        private const string StoneName = "Stone";

        /// <summary>
        /// Lazily created parent for all cloned prefabs; kept inactive so the clones never become
        /// live objects in the scene.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Counts portal-restricted cargo made during the current Ensure call; reset at its start
        /// and only read by the summary log.
        /// </summary>
        private static int RestrictedCount;

        /// <summary>
        /// Returns the shared parent, recreating it when it is missing or when Unity reports it
        /// destroyed, since a destroyed object compares equal to null.
        /// </summary>
        private static GameObject Holder()
        {
            var fresh = _holder == null;
            if (fresh)
            {
                _holder = new GameObject("CargoToGoPrefabs");
                // Children instantiated under an inactive parent stay inactive, so cloned item
                // prefabs don't run or show up in the world.
                _holder.SetActive(false);

                // Keeps the holder, and with it every cloned prefab, alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.Holder",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.Holder: returns {_holder} - newly made={fresh}");
            }

            return _holder;
        }

        /// <summary>
        /// Registers cargo for every packable piece found in any piece table reachable from
        /// ObjectDB items. It can run again on the same database: names already present are not
        /// cloned twice, and cargo that already existed only gets its portal flag refreshed.
        /// </summary>
        internal static void Ensure(ObjectDB db)
        {
            // Returns early while the database is missing or still empty, before any scan.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                ModLog.Verbose($"CargoFactory.Ensure: nothing to do, the ObjectDB has no items yet - db={db}");

                return;
            }

            var scan = Scan(db);

            // Without a crate or stone to clone there is nothing to build on, so nothing is
            // registered.
            if (scan.BasePrefab == null)
            {
                ModLog.Error("CargoFactory.Ensure: neither '" + CrateName + "' nor '" + StoneName + "' found in the ObjectDB - " +
                             $"cargos seen={scan.ExistingCargo.Count}; no cargo items were registered.");

                return;
            }

            RestrictedCount = 0;

            var added = 0;
            // Iterates over a copy because Create appends new cargo to db.m_items inside this
            // loop; enumerating the live list while it grows would throw.
            foreach (var prefabGo in db.m_items.ToArray())
            {
                var table = CargoLookup.TableOf(prefabGo);
                if (table != null)
                {
                    added += RegisterTable(db, table, scan);
                }
            }

            FinishRegistration(db, added, scan.BasePrefab.name);
        }

        /// <summary>
        /// Single pass collecting names and the two base candidates; null entries are skipped.
        /// </summary>
        private static CargoScan Scan(ObjectDB db)
        {
            var scan = new CargoScan();
            GameObject crateBase = null, stoneBase = null;

            foreach (var it in db.m_items)
            {
                if (it == null)
                {
                    continue;
                }

                scan.Existing.Add(it.name);

                switch (it.name)
                {
                    case CrateName:
                        crateBase = it;

                        break;
                    case StoneName:
                        stoneBase = it;

                        break;
                    default:
                        if (CargoNames.IsCargo(it.name))
                        {
                            // Keyed by name, so a duplicate name keeps the last prefab seen.
                            scan.ExistingCargo[it.name] = it;
                        }

                        break;
                }
            }

            // Prefers the crate over the stone when both exist.
            scan.BasePrefab = crateBase ?? stoneBase;

            ModLog.Verbose($"CargoFactory.Scan: base={scan.BasePrefab}, items={scan.Existing.Count}, " +
                           $"earlier cargos={scan.ExistingCargo.Count}, crate item found={crateBase != null}");

            return scan;
        }

        /// <summary>
        /// Returns how many pieces in this table got a new cargo item; a piece that also appears in
        /// an earlier table is not counted again because its name is already claimed.
        /// </summary>
        private static int RegisterTable(ObjectDB db, PieceTable table, CargoScan scan)
        {
            var added = 0;

            foreach (var pg in table.m_pieces)
            {
                if (RegisterPiece(db, pg, scan))
                {
                    added++;
                }
            }

            ModLog.Verbose($"CargoFactory.RegisterTable: returns {added} new cargos - table={table}, " +
                           $"pieces={table.m_pieces.Count}");

            return added;
        }

        /// <summary>
        /// Returns true only when a new cargo prefab was created and added. Existing.Add both tests
        /// and claims the name, so a piece met again later in the pass, or already in the database,
        /// goes to RefreshKnown instead. A name whose creation fails stays claimed and is not
        /// retried in this pass.
        /// </summary>
        private static bool RegisterPiece(ObjectDB db, GameObject pg, CargoScan scan)
        {
            var piece = pg != null ? pg.GetComponent<Piece>() : null;
            var packable = Packable(piece);
            var cname = packable ? PrefabPrefix + Utils.GetPrefabName(pg) : null;
            var isNew = packable && scan.Existing.Add(cname);

            if (packable && !isNew)
            {
                RefreshKnown(scan, cname, piece);
            }

            var created = isNew && TryCreate(db, scan.BasePrefab, cname, piece);

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.RegisterPiece",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.RegisterPiece: returns {created} - piece={pg}, packable={packable}, new={isNew}");
            }

            return created;
        }

        /// <summary>
        /// A piece qualifies only with an icon, which becomes the cargo icon, and at least one
        /// material entry.
        /// </summary>
        private static bool Packable(Piece piece)
        {
            var packable = piece != null && piece.m_icon != null && piece.m_resources is { Length: > 0 };

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.Packable",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.Packable: returns {packable} - piece={piece}");
            }

            return packable;
        }

        /// <summary>
        /// Recomputes the portal flag of a cargo prefab that existed before this pass; names
        /// claimed earlier in the same pass are not in ExistingCargo and are left alone.
        /// </summary>
        private static void RefreshKnown(CargoScan scan, string cname, Piece piece)
        {
            var existing = scan.ExistingCargo.TryGetValue(cname, out var g) && g != null ? g.GetComponent<ItemDrop>() : null;
            if (existing != null)
            {
                existing.m_itemData.m_shared.m_teleportable = ContentsTeleportable(piece, out _);
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.RefreshKnown",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.RefreshKnown: cname={cname}, known item={existing != null}, " +
                    $"teleportable={existing != null && existing.m_itemData.m_shared.m_teleportable}");
            }
        }

        /// <summary>
        /// Wraps Create so one failing piece is logged and skipped without aborting the whole
        /// registration loop.
        /// </summary>
        private static bool TryCreate(ObjectDB db, GameObject basePrefab, string cname, Piece piece)
        {
            bool created;
            try
            {
                created = Create(db, basePrefab, cname, piece);
            }
            catch (Exception ex)
            {
                ModLog.Error("CargoFactory.TryCreate: failed to create cargo - cname=" + cname + ", " +
                             $"type={ex.GetType().FullName}, message={ex.Message}; this piece gets no cargo | {ex}");
                created = false;
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.TryCreate",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.TryCreate: returns {created} - cname={cname}");
            }

            return created;
        }

        /// <summary>
        /// Stops when no cargo was added. Otherwise it invokes ObjectDB's non-public
        /// UpdateRegisters through Harmony reflection, since the new prefabs were appended straight
        /// to m_items; if that method can't be found, only an error is logged.
        /// </summary>
        private static void FinishRegistration(ObjectDB db, int added, string baseName)
        {
            if (added == 0)
            {
                ModLog.Verbose("CargoFactory.Ensure: no new cargo items - base=" + baseName);

                return;
            }

            var update = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (update == null)
            {
                ModLog.Error("ObjectDB.UpdateRegisters not found; " + added + " new cargo items may not be resolvable.");
            }
            else
            {
                update.Invoke(db, null);
            }

            ModLog.Info("Registered " + added + " new cargo items in ObjectDB (cloned from '" + baseName + "'); " +
                        RestrictedCount + " of them contain materials that can't pass through portals.");
        }

        /// <summary>
        /// Clones the base under the hidden holder and rewrites its shared item data to describe
        /// the piece's materials. Returns false and destroys the clone when the base has no
        /// ItemDrop; otherwise returns whether the clone is now in db.m_items.
        /// </summary>
        private static bool Create(ObjectDB db, GameObject basePrefab, string cname, Piece piece)
        {
            var go = UnityEngine.Object.Instantiate(basePrefab, Holder().transform);
            go.name = cname;

            var drop = go.GetComponent<ItemDrop>();
            if (drop == null)
            {
                ModLog.Warn("Base prefab has no ItemDrop; skipped '" + cname + "'");
                UnityEngine.Object.Destroy(go);

                if (RuleLog.IsOn())
                {
                    RuleLog.Every(
                        "CargoFactory.Create:noItemDrop",
                        RuleLog.StatusSeconds,
                        $"CargoFactory.Create: '{cname}' not made, base prefab {basePrefab?.name} has no ItemDrop");
                }

                return false;
            }

            var it = drop.m_itemData.m_shared;
            var desc = new System.Text.StringBuilder(
                "Sealed materials for building this piece. They can only be used for that.\n" +
                "Ctrl+Alt+Right-click destroys the cargo and returns the materials.\n");
            // Weight sums amount times unit weight over valid entries and is then scaled by
            // WeightMultiplier. Example: 4 of a weight-2 material plus 2 of a weight-1 material
            // gives 10; with a multiplier of 0.5 the cargo weighs 5.
            float weight = 0f;
            foreach (var req in piece.m_resources)
            {
                // Entries without an item or with a non-positive amount add neither weight nor a
                // description line.
                if (req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }

                weight += req.m_amount * req.m_resItem.m_itemData.m_shared.m_weight;
                desc.Append('\n').Append(req.m_amount).Append("x ").Append(req.m_resItem.m_itemData.m_shared.m_name);
            }

            var teleportable = ContentsTeleportable(piece, out var blocker);
            if (!teleportable)
            {
                desc.Append("\n\nContains materials that can't pass through portals (unless the world's portal rules allow everything).");
                // Counted here only for the summary in FinishRegistration.
                RestrictedCount++;
                ModLog.Verbose("Cargo '" + cname + "' is portal-restricted: contains '" + blocker + "'.");
            }

            it.m_name = NamePrefix + piece.m_name;
            it.m_description = desc.ToString();
            it.m_itemType = ItemDrop.ItemData.ItemType.Material;
            it.m_icons = new[] { piece.m_icon };
            it.m_variants = 0;
            // Stack size comes from the CargoStackSize setting through StackRules.
            it.m_maxStackSize = StackRules.StackSize(CargoStackSize.Value);
            it.m_autoStack = false;
            it.m_maxQuality = 1;
            it.m_weight = weight * WeightMultiplier.Value;
            it.m_teleportable = teleportable;
            it.m_questItem = false;
            it.m_dlc = "";
            it.m_value = 0;
            it.m_equipStatusEffect = null;
            it.m_movementModifier = 0f;
            it.m_useDurability = false;
            it.m_canBeReparied = false;

            // Points the item data at its own prefab; CargoLookup reads m_dropPrefab.name to
            // decide whether an item is cargo and which piece it holds.
            drop.m_itemData.m_dropPrefab = go;

            db.m_items.Add(go);
            var added = db.m_items.Contains(go);

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.Create",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.Create: returns {added} - cname={cname}, piece={piece}, weight={it.m_weight}, " +
                    $"teleportable={teleportable}");
            }

            return added;
        }

        // ---- teleportable flag ----

        internal static bool ContentsTeleportable(Piece piece, out string blocker)
        {
            // A null piece or material list yields a non-null placeholder blocker, so unknown
            // contents count as unable to pass portals. Otherwise the blocker is the first
            // blocking material's name, and the result is true only when there is none.
            blocker = piece == null || piece.m_resources == null ? "(unknown contents)" : FirstNonTeleportable(piece.m_resources);
            var ok = blocker == null;

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.ContentsTeleportable",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.ContentsTeleportable: returns {ok} - piece={piece}, " +
                    "blocker=" + (blocker ?? "<none>"));
            }

            return ok;
        }

        /// <summary>
        /// Returns the display name of the first material, in list order, that can't pass portals,
        /// or null. Entries with no item or a non-positive amount are ignored.
        /// </summary>
        private static string FirstNonTeleportable(Piece.Requirement[] resources)
        {
            string blocker = null;
            foreach (var req in resources)
            {
                var res = req.m_resItem != null && req.m_amount > 0 ? req.m_resItem.m_itemData.m_shared : null;
                if (res != null && !res.m_teleportable)
                {
                    blocker = res.m_name;

                    break;
                }
            }

            if (RuleLog.IsOn())
            {
                ModLog.Every(
                    "CargoFactory.FirstNonTeleportable",
                    RuleLog.StatusSeconds,
                    $"CargoFactory.FirstNonTeleportable: returns {blocker ?? "<none>"} - materials={resources.Length}");
            }

            return blocker;
        }

        /// <summary>
        /// Recomputes the flag on a live cargo item from its piece, resolved through CargoLookup;
        /// if the piece can't be resolved, the cargo is marked not teleportable. Expects a non-null
        /// cargo.
        /// </summary>
        internal static void RefreshTeleportable(ItemDrop.ItemData cargo)
        {
            var teleportable = ContentsTeleportable(CargoLookup.PrefabPieceOf(cargo), out var blocker);
            if (cargo.m_shared.m_teleportable != teleportable)
            {
                ModLog.Verbose("Cargo '" + cargo.m_dropPrefab.name + "' teleportable " + cargo.m_shared.m_teleportable + " -> " + teleportable +
                               (teleportable ? "" : " (contains '" + blocker + "')"));
            }

            // Assigned every time; the comparison above only decides whether to log the change.
            cargo.m_shared.m_teleportable = teleportable;
        }
    }
}
