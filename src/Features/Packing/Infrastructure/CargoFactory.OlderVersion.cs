/*
 * Clones a base item prefab into a one-slot cargo item for each buildable piece that has
 * materials, and registers each clone in ObjectDB; the cargo's weight, description and portal flag
 * come from the piece's material list. Ensure scans ObjectDB for the base prefab and for the
 * PieceTables carried by items. It calls Create for each piece without a cargo, then has ObjectDB
 * rebuild its lookups through reflection. The clones live under one inactive holder object kept
 * across scene loads. The lookup methods map a cargo item back to its piece by prefab name, trying
 * ZNetScene before the PieceTables and caching PieceTables hits.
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
    /// Builds one cargo item per buildable piece that has materials, cloned from the
    /// CargoCrate prefab (or Stone when CargoCrate is missing) and registered in ObjectDB.
    /// </summary>
    internal static class CargoFactory
    {
        /// <summary>
        /// Cargo prefab prefix.
        /// </summary>
        public const string PrefabPrefix = "CC_Cargo_";

        /// <summary>
        /// Display name prefix.
        /// </summary>
        public const string NamePrefix = "Cargo: ";

        /// <summary>
        /// Created lazily by Holder and kept for the session; every clone made by Create is
        /// parented to it.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Reset at the start of each Ensure run and raised by Create for each new cargo with a
        /// material that can't go through portals; it is only read for the summary log line.
        /// </summary>
        private static int RestrictedCount;

        /// <summary>
        /// Cache for PieceFromTables, keyed by piece prefab name; it only stores hits, so a name
        /// that wasn't found is searched again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Piece> TablePieces = new Dictionary<string, Piece>();

        /// <summary>
        /// Returns the holder object that keeps cloned cargo prefabs alive and inactive.
        /// </summary>
        private static GameObject Holder()
        {
            // Unity's overloaded null check also catches a holder whose object has been destroyed,
            // and a new one is made.
            if (_holder == null)
            {
                _holder = new GameObject("CargoToGoPrefabs");
                // Clones parented to an inactive object stay inactive in the hierarchy, so they
                // don't act as live objects in the scene while they serve as prefabs.
                _holder.SetActive(false);
                // Keeps the holder, and every cloned prefab under it, alive across scene loads.
                Object.DontDestroyOnLoad(_holder);
            }

            return _holder;
        }

        /// <summary>
        /// Creates the cargo item for every piece in every PieceTable that does not have one yet.
        /// Reruns refresh the portal flag of cargo items already registered.
        /// </summary>
        public static void Ensure(ObjectDB db)
        {
            // Before ObjectDB has items this just returns, so an early call does nothing and
            // Ensure can be called again later.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }

            // Holds every item name already in ObjectDB plus each cargo name claimed during this
            // run; Add returning false below is how an existing cargo is detected.
            HashSet<string> names = new HashSet<string>();
            // Cargo prefabs already registered, by name, so a rerun can update them in place
            // instead of cloning again.
            Dictionary<string, GameObject> existing = new Dictionary<string, GameObject>();

            GameObject basePrefab = null;
            GameObject stoneBase = null; // Fallback if CargoCrate is absent.

            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }

                names.Add(prefab.name);

                if (prefab.name == "CargoCrate")
                {
                    basePrefab = prefab;
                }
                else if (prefab.name == "Stone")
                {
                    stoneBase = prefab;
                }
                else if (CargoNames.IsCargo(prefab.name))
                {
                    existing[prefab.name] = prefab;
                }
            }

            // CargoCrate is used whenever it is present, whatever its position in the list
            // relative to Stone.
            if (basePrefab == null)
            {
                basePrefab = stoneBase;
            }

            if (basePrefab == null)
            {
                ModLog.Error(
                    "Neither 'CargoCrate' nor 'Stone' found in ObjectDB; no cargo items were registered."
                );
                return;
            }

            if (basePrefab.name != "CargoCrate")
            {
                ModLog.Warn(
                    "Prefab 'CargoCrate' not found, using '"
                        + basePrefab.name
                        + "' as the cargo base."
                );
            }

            // Counts only the cargo items that Create reports as made in this run; the
            // UpdateRegisters call and the summary log depend on it being above zero.
            int total = 0;
            RestrictedCount = 0;

            // Iterate over a copy: Create adds the new cargo prefabs to db.m_items.
            foreach (GameObject piecePrefab in db.m_items.ToArray())
            {
                // Only items whose shared data carries a PieceTable contribute pieces.
                ItemDrop itemDrop = (piecePrefab != null) ? piecePrefab.GetComponent<ItemDrop>() : null;
                PieceTable buildPieces =
                    (itemDrop != null) ? itemDrop.m_itemData.m_shared.m_buildPieces : null;

                if (buildPieces == null || buildPieces.m_pieces == null)
                {
                    continue;
                }

                foreach (GameObject pieceGo in buildPieces.m_pieces)
                {
                    Piece pieceComp =
                        (pieceGo != null) ? pieceGo.GetComponent<Piece>() : null;

                    // Pieces without an icon or with no material rows get no cargo; the icon
                    // becomes the cargo's only icon in Create.
                    if (
                        pieceComp == null
                        || pieceComp.m_icon == null
                        || pieceComp.m_resources == null
                        || pieceComp.m_resources.Length == 0
                    )
                    {
                        continue;
                    }

                    // The cargo name is the prefix plus the piece's prefab name, the same rule
                    // GetCargoPrefab and FindCargoFor use to find it later.
                    string pieceName = Utils.GetPrefabName(pieceGo);
                    string cargoName = PrefabPrefix + pieceName;

                    // Add fails both for a cargo already in ObjectDB and for a piece listed in a
                    // second PieceTable during this run; only the first kind is in existing, so
                    // the second is skipped and each piece gets one cargo.
                    if (!names.Add(cargoName))
                    {
                        // Already registered: keep the portal flag aligned with the current materials.
                        if (existing.TryGetValue(cargoName, out GameObject hosted))
                        {
                            ItemDrop cargoDrop = hosted.GetComponent<ItemDrop>();
                            if (cargoDrop != null)
                            {
                                cargoDrop.m_itemData.m_shared.m_teleportable = ContentsTeleportable(
                                    pieceComp,
                                    out _
                                );
                            }
                        }

                        continue;
                    }

                    // A failure on one piece is logged, and the loop moves on to the next piece.
                    try
                    {
                        if (Create(db, basePrefab, cargoName, pieceComp))
                        {
                            total++;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ModLog.Error("Failed to create cargo '" + cargoName + "' | " + ex);
                    }
                }
            }

            if (total > 0)
            {
                // Looked up by name through Harmony's AccessTools and invoked by reflection, so
                // that ObjectDB rebuilds its lookups and GetItemPrefab can resolve the newly added
                // prefabs.
                MethodInfo updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

                if (updateRegisters == null)
                {
                    ModLog.Error("ObjectDB.UpdateRegisters not found; new cargo items may not be resolvable.");
                }
                else
                {
                    updateRegisters.Invoke(db, null);
                }

                ModLog.Info(
                    "Registered " + total.ToString() + " new cargo items in ObjectDB (cloned from '"
                        + basePrefab.name + "'); " + RestrictedCount.ToString()
                        + " of them contain materials that can't pass through portals."
                );
            }
        }

        /// <summary>
        /// Clones the base prefab into the cargo item for one piece and adds it to ObjectDB.
        /// </summary>
        private static bool Create(ObjectDB db, GameObject basePrefab, string cname, Piece piece)
        {
            // The clone is parented under the inactive holder and renamed; its name is what the
            // lookups elsewhere match on.
            GameObject cargoPrefab = Object.Instantiate(basePrefab, Holder().transform);
            cargoPrefab.name = cname;

            ItemDrop cargoDrop = cargoPrefab.GetComponent<ItemDrop>();
            if (cargoDrop == null)
            {
                ModLog.Warn("Base prefab has no ItemDrop; skipped '" + cname + "'");
                // A base without ItemDrop can't carry item data, so the clone is discarded and
                // returning false keeps it out of Ensure's count.
                Object.Destroy(cargoPrefab);
                return false;
            }

            // Fields of this shared data are overwritten below to turn the clone into a cargo
            // item.
            ItemDrop.ItemData.SharedData shared = cargoDrop.m_itemData.m_shared;
            StringBuilder description = new StringBuilder(
                "Sealed materials for building this piece. They can only be used for that.\n"
                    + "Ctrl+Alt+Right-click destroys the cargo and returns the materials.\n"
            );
            // Sum of amount times unit weight over the valid rows; for example, 10 of a material
            // weighing 0.5 plus 2 of one weighing 1.0 gives 7, which becomes 3.5 below with a
            // WeightMultiplier of 0.5.
            float weight = 0f;

            foreach (Piece.Requirement req in piece.m_resources)
            {
                // Rows with no item or a non-positive amount add neither weight nor a description
                // line; these are the same rows ContentsTeleportable skips.
                if (req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }

                weight += req.m_amount * req.m_resItem.m_itemData.m_shared.m_weight;
                description.Append("\n")
                    .Append(req.m_amount)
                    .Append("x ")
                    .Append(req.m_resItem.m_itemData.m_shared.m_name);
            }

            bool teleportable = ContentsTeleportable(piece, out string blocker);
            if (!teleportable)
            {
                description.Append(
                    "\n\nContains materials that can't pass through portals (unless the world's portal rules allow everything)."
                );
                // Feeds the count in Ensure's summary log.
                RestrictedCount++;
                ModLog.Verbose("Cargo '" + cname + "' is portal-restricted: contains '" + blocker + "'.");
            }

            shared.m_name = NamePrefix + piece.m_name;
            shared.m_description = description.ToString();
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_icons = new Sprite[] { piece.m_icon };
            shared.m_variants = 0;
            // Each cargo holds exactly one piece's worth of materials, so it doesn't stack and has
            // a single quality level.
            shared.m_maxStackSize = 1;
            shared.m_autoStack = false;
            shared.m_maxQuality = 1;
            // The multiplier is applied only here when the cargo is created; Ensure's rerun path
            // updates only the portal flag.
            shared.m_weight = weight * WeightMultiplier.Value;
            shared.m_teleportable = teleportable;
            shared.m_questItem = false;
            shared.m_dlc = "";
            shared.m_value = 0;
            shared.m_equipStatusEffect = null;
            shared.m_movementModifier = 0f;
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            // Pointing the drop prefab at the clone itself lets a dropped cargo spawn as this
            // cargo; IsCargo and PieceNameOf also read this prefab's name.
            cargoDrop.m_itemData.m_dropPrefab = cargoPrefab;

            // Only added to ObjectDB's list here; Ensure rebuilds the lookups once after all
            // pieces are processed.
            db.m_items.Add(cargoPrefab);
            return true;
        }

        /// <summary>
        /// Whether every material of the piece may pass through portals; <paramref name="blocker"/>
        /// names the first one that may not.
        /// </summary>
        public static bool ContentsTeleportable(Piece piece, out string blocker)
        {
            // Stays null when the result is true.
            blocker = null;

            // Unknown contents count as restricted, with a placeholder blocker name for the log.
            if (piece == null || piece.m_resources == null)
            {
                blocker = "(unknown contents)";
                return false;
            }

            // Rows that can't be packed are ignored, so a piece with no valid rows counts as
            // teleportable.
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
                if (!shared.m_teleportable)
                {
                    blocker = shared.m_name;
                    // Stops at the first restricted material in row order, so only that material
                    // is named.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Recomputes the portal flag of a cargo item from its piece's current materials.
        /// </summary>
        public static void RefreshTeleportable(ItemDrop.ItemData cargo)
        {
            // The flag follows the piece's current material list; if the piece can't be found,
            // PrefabPieceOf returns null and the cargo becomes restricted.
            bool teleportable = ContentsTeleportable(PrefabPieceOf(cargo), out string blocker);

            // The change is logged only when the flag flips, but the flag is written either way.
            if (cargo.m_shared.m_teleportable != teleportable)
            {
                ModLog.Verbose(
                    "Cargo '" + cargo.m_dropPrefab.name + "' teleportable "
                        + cargo.m_shared.m_teleportable.ToString() + " -> " + teleportable.ToString()
                        + (teleportable ? "" : " (contains '" + blocker + "')")
                );
            }

            cargo.m_shared.m_teleportable = teleportable;
        }

        public static bool IsCargo(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_dropPrefab != null
                && CargoNames.IsCargo(item.m_dropPrefab.name);
        }

        public static string PieceNameOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return null;
            }

            return CargoNames.PieceOf(item.m_dropPrefab.name);
        }

        /// <summary>
        /// Returns null until ObjectDB exists and holds the cargo; the name is built the same way
        /// Ensure builds it.
        /// </summary>
        public static GameObject GetCargoPrefab(Piece piece)
        {
            if (piece == null || ObjectDB.instance == null)
            {
                return null;
            }

            return ObjectDB.instance.GetItemPrefab(PrefabPrefix + Utils.GetPrefabName(piece.gameObject));
        }

        /// <summary>
        /// Matches by drop prefab name and returns the first such stack in inventory order, or null
        /// when there is none or either argument is null.
        /// </summary>
        public static ItemDrop.ItemData FindCargoFor(Inventory inv, Piece piece)
        {
            if (inv == null || piece == null)
            {
                return null;
            }

            string cargoName = PrefabPrefix + Utils.GetPrefabName(piece.gameObject);

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == cargoName)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// The piece a cargo item was made for: from ZNetScene, else from the PieceTables.
        /// </summary>
        public static Piece PrefabPieceOf(ItemDrop.ItemData cargo)
        {
            // A null name means the item has no drop prefab or doesn't map to a piece, and no
            // lookup is made.
            string pieceName = PieceNameOf(cargo);
            if (pieceName == null)
            {
                return null;
            }

            // ZNetScene is tried first; the PieceTables scan is the fallback when ZNetScene isn't
            // set or its prefab has no Piece.
            GameObject prefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(pieceName) : null;
            Piece piece = (prefab != null) ? prefab.GetComponent<Piece>() : null;

            if (piece == null)
            {
                return PieceFromTables(pieceName);
            }

            return piece;
        }

        /// <summary>
        /// Looks a piece up by prefab name in every PieceTable of ObjectDB, caching hits.
        /// </summary>
        public static Piece PieceFromTables(string pieceName)
        {
            // A cached Piece whose object has been destroyed compares equal to null under Unity,
            // so it falls through to a fresh search that overwrites the entry.
            if (TablePieces.TryGetValue(pieceName, out Piece cached) && cached != null)
            {
                return cached;
            }

            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return null;
            }

            // Same walk as Ensure: every ObjectDB item with a PieceTable, with each piece matched
            // by prefab name.
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop itemDrop = (prefab != null) ? prefab.GetComponent<ItemDrop>() : null;
                PieceTable table = (itemDrop != null) ? itemDrop.m_itemData.m_shared.m_buildPieces : null;

                if (table == null || table.m_pieces == null)
                {
                    continue;
                }

                foreach (GameObject pieceGo in table.m_pieces)
                {
                    if (pieceGo == null || Utils.GetPrefabName(pieceGo) != pieceName)
                    {
                        continue;
                    }

                    Piece piece = pieceGo.GetComponent<Piece>();
                    if (piece != null)
                    {
                        // The first match in ObjectDB order is cached and returned.
                        TablePieces[pieceName] = piece;
                        return piece;
                    }
                }
            }

            return null;
        }
    }
}
