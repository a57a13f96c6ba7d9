/*
 * Named hooks the test harness calls by id to set up scenes and read back results in a running
 * game. They hand out materials, pack and unpack through Packer and CargoUnpacker, move cargos
 * into chests and graves, and count what each inventory then holds. Private helpers resolve
 * pieces, find the nearest grave and count cargos by piece name. Hooks that touch the player read
 * Player.m_localPlayer at call time. Item additions go through Inventory.AddItem, which the prefix
 * in GameHooks can refuse, so a false or short result reflects the mod's own rules. Most counting
 * hooks return -1 when a player, prefab or container is absent, so a missing subject is not
 * mistaken for zero.
 */
using System.Collections.Generic;
using CargoToGo.Features.Packing.Infrastructure;
using CargoToGo.Shared;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace CargoToGo.Testing.TestHooks
{
    // The hooks CgTest calls. They use the player's own methods, so the in game
    // tests can check the mod, not simulate it.
    internal static class TestHooks
    {
        /// <summary>
        /// Tombstones farther than this many metres from the player survive ClearGraves. The check
        /// compares squared distances, so 50 becomes 2500.
        /// </summary>
        private const float GraveClearRadius = 50f;

        // --- the lab panel ---

        // Moves the player to the test arena.
        [TestHook("CargoToGo.arena")]
        private static string Arena() { return TestArena.MovePlayer(); }

        // Whether the installer runs a feature.
        [TestHook("CargoToGo.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            var inst = Bootstrap.ModInstaller.Current;
            // With no current installer the answer is false rather than an exception.
            return inst != null && inst.Features.IsRunning(id);
        }

        // --- self test hooks ---

        // Runs this mod's in-game tests; returns the report lines.
        [TestHook("CargoToGo.selftest")]
        private static string SelfTest() { return TestLabSupport.RunInGameTests(typeof(InGameTests), true); }

        // How many cargo items are in the ObjectDB. Reads the ObjectDB.
        [TestHook("CargoToGo.cargoItems")]
        private static int CargoItems()
        {
            ObjectDB db = ObjectDB.instance;
            // -1 means no ObjectDB, kept apart from a real count of zero.
            if (db == null) return -1;
            int n = 0;
            foreach (GameObject o in db.m_items)
                if (o != null && o.name.StartsWith("CC_Cargo_")) n++;
            return n;
        }

        // --- helpers shared by the hooks below ---

        // Asks the ZNetScene for the piece; falls back to the item tables when
        // the scene has none.
        private static Piece PieceByName(string name)
        {
            var scenePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Piece p = scenePrefab != null ? scenePrefab.GetComponent<Piece>() : null;
            // Piece is a Unity object, so this null test uses Unity's equality, and a destroyed
            // component also falls back to the tables.
            return p != null ? p : CargoLookup.PieceFromTables(name);
        }

        // The cargo for a piece in an inventory, or null; with no piece name,
        // the first cargo of any piece. Reads the inventory and resolves the piece.
        private static ItemDrop.ItemData FirstCargo(Inventory inv, string pieceName)
        {
            if (inv == null) return null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (CargoLookup.IsCargo(item) && (string.IsNullOrEmpty(pieceName)
                    || CargoLookup.PieceNameOf(item) == pieceName)) return item;
            return null;
        }

        // How many cargos an inventory carries. Reads the inventory; resolves
        // pieces for each item.
        private static int CargosIn(Inventory inv, string pieceName)
        {
            int n = 0;
            if (inv == null) return 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (CargoLookup.IsCargo(item) && (string.IsNullOrEmpty(pieceName)
                    || CargoLookup.PieceNameOf(item) == pieceName)) n += item.m_stack;
            return n;
        }

        // The nearest grave container to the player. Reads the scene's tombstones;
        // collaborates with the local player's position.
        private static Container NearestGrave()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return null;
            Container best = null;
            // Comparisons use squared distance. The 1e9 start accepts any grave closer than about
            // 31.6 km, and on a tie the earlier grave in instance-id order is kept.
            float bestDist = 1e9f;
            foreach (TombStone t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.InstanceID))
            {
                Container c = t.GetComponent<Container>();
                if (c == null) continue;
                float d = (t.transform.position - me.transform.position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        // Give the player a piece's materials. Reads the pieces and the ObjectDB;
        // mutates the local player's inventory.
        [TestHook("CargoToGo.giveMaterials")]
        private static string GiveMaterials(string piece)
        {
            Player me = Player.m_localPlayer;
            Piece p = PieceByName(piece);
            if (me == null || p == null || p.m_resources == null) return "no player / piece " + piece;
            int given = 0;
            foreach (Piece.Requirement r in p.m_resources)
            {
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                // Clone the item and point its drop prefab at the material's prefab.
                ItemDrop.ItemData d = r.m_resItem.m_itemData.Clone();
                d.m_dropPrefab = r.m_resItem.gameObject;
                // One stack per requirement, sized to exactly what the piece needs, at quality 1.
                d.m_stack = r.m_amount;
                d.m_quality = 1;
                // A stack the inventory refuses is not counted, so the result is the number of
                // stacks that landed, not the number of items.
                if (me.GetInventory().AddItem(d)) given++;
            }
            return "gave " + given + " stack(s)";
        }

        // Put a piece's materials straight into a named storage container, the
        // way a player stacks them by hand. Reads the pieces and the ObjectDB;
        // mutates the named container's inventory; takes ownership of its zone.
        [TestHook("CargoToGo.materialsInto")]
        private static string MaterialsInto(string piece, GameObject target)
        {
            Piece p = PieceByName(piece);
            // GetComponentInChildren lets the target be the container object itself or a parent of
            // it.
            Container c = target != null ? target.GetComponentInChildren<Container>() : null;
            if (p == null || p.m_resources == null || c == null || c.GetInventory() == null)
                return "no piece / storage: piece=" + piece + ", target=" + target;
            PackSources.ViewOf(c).ClaimOwnership();
            int given = 0;
            foreach (Piece.Requirement r in p.m_resources)
            {
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                ItemDrop.ItemData d = r.m_resItem.m_itemData.Clone();
                d.m_dropPrefab = r.m_resItem.gameObject;
                d.m_stack = r.m_amount;
                d.m_quality = 1;
                if (c.GetInventory().AddItem(d)) given++;
            }
            return "stored " + given + " stack(s)";
        }

        // The total number of items in a named storage container, or -1. Reads
        // the container's inventory.
        [TestHook("CargoToGo.storageItems")]
        private static int StorageItems(GameObject target)
        {
            Container c = target != null ? target.GetComponentInChildren<Container>() : null;
            if (c == null || c.GetInventory() == null) return -1;
            int n = 0;
            // Totals stack sizes across all slots, cargo or not.
            foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems()) n += item.m_stack;
            return n;
        }

        // How many of a prefab the player carries. Reads the player's inventory;
        // resolution of the prefab goes through the ObjectDB's item name.
        [TestHook("CargoToGo.itemCount")]
        private static int ItemCount(string prefab)
        {
            Player me = Player.m_localPlayer;
            GameObject prefabObj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (me == null || prefabObj == null) return -1;
            // Count by the inventory's own item name.
            return me.GetInventory()
                .CountItems(prefabObj.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true);
        }

        // Packs a piece and reports success. Calls Packer.TryPack.
        [TestHook("CargoToGo.pack")]
        private static bool Pack(string piece)
        {
            Player me = Player.m_localPlayer;
            Piece p = PieceByName(piece);
            // TryPack runs only with a player and a resolved piece, and its own result is the
            // answer.
            return me != null && p != null && Packer.TryPack(me, p);
        }

        // How many inventory slots hold a named piece's cargos. Reads the
        // player's inventory and resolves piece names.
        [TestHook("CargoToGo.cargoSlots")]
        private static int CargoSlotsOf(string piece)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return -1;
            int n = 0;
            foreach (ItemDrop.ItemData item in me.GetInventory().GetAllItems())
                if (CargoLookup.IsCargo(item) && CargoLookup.PieceNameOf(item) == piece) n++;
            return n;
        }

        // How many of a piece's cargos the player carries in total. Reads the
        // player's inventory.
        [TestHook("CargoToGo.cargoCount")]
        private static int CargoCount(string piece)
        {
            Player me = Player.m_localPlayer;
            return me != null ? CargosIn(me.GetInventory(), piece) : -1;
        }

        // Unpacks the first cargo of a piece the player carries.
        [TestHook("CargoToGo.unpack")]
        private static bool Unpack(string piece)
        {
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData cargo = me != null ? FirstCargo(me.GetInventory(), piece) : null;
            // Only the first matching cargo is unpacked, even if several slots hold that piece.
            return cargo != null && CargoUnpacker.Unpack(me, cargo);
        }

        // Puts a copy of a cargo into the nearest storage container, standing in for
        // the dragging flow. Reads the player's inventory and the containers; writes
        // the chest's inventory.
        [TestHook("CargoToGo.cargoIntoChest")]
        private static bool CargoIntoChest(string piece)
        {
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData cargo = me != null ? FirstCargo(me.GetInventory(), piece) : null;
            if (cargo == null) return true;  // no source; nothing to allow or deny
            Container best = null;
            float bestDist = 1e9f;
            // Scans every Container in the scene, skips tombstones, and keeps the closest by
            // squared distance.
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.InstanceID))
            {
                if (c.GetComponent<TombStone>() != null) continue;  // a grave, not a chest
                float d = (c.transform.position - me.transform.position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = c; }
            }
            if (best == null) return true;   // none around
            // A clone is offered so the player's cargo stays where it is. The chest's AddItem
            // answer, which the GameHooks prefix decides for cargos, is returned.
            return best.GetInventory().AddItem(cargo.Clone());
        }

        // Create the player's grave. Calls Player.CreateTombStone and reports what
        // it put in the inventory and in the grave.
        [TestHook("CargoToGo.makeGrave")]
        private static string MakeGrave()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "no player";
            // Invoked through AccessTools reflection with no arguments.
            AccessTools.Method(typeof(Player), "CreateTombStone").Invoke(me, null);
            Container grave = NearestGrave();
            // The grave count is -1 when no tombstone is found afterwards.
            return "cargos in grave " + (grave != null ? CargosIn(grave.GetInventory(), null)
                : -1) + ", in inventory " + CargosIn(me.GetInventory(), null);
        }

        // Save and Load the nearest grave, the way a world load does. Reports how
        // many cargos the grave reads back.
        [TestHook("CargoToGo.reloadGrave")]
        private static int ReloadGrave()
        {
            Container grave = NearestGrave();
            if (grave == null) return -1;
            // Save runs before Load so the round trip reads back what was just written.
            AccessTools.Method(typeof(Container), "Save").Invoke(grave, null);
            AccessTools.Method(typeof(Container), "Load").Invoke(grave, null);
            return CargosIn(grave.GetInventory(), null);
        }

        // How many cargos the nearest grave holds. Reads the container.
        [TestHook("CargoToGo.graveCargos")]
        private static int GraveCargos()
        {
            Container grave = NearestGrave();
            return grave != null ? CargosIn(grave.GetInventory(), null) : -1;
        }

        // Drop the grave's first cargo. Calls Humanoid.DropItem.
        [TestHook("CargoToGo.dropFromGrave")]
        private static bool DropFromGrave()
        {
            Player me = Player.m_localPlayer;
            Container grave = NearestGrave();
            if (me == null || grave == null) return true;
            ItemDrop.ItemData item = FirstCargo(grave.GetInventory(), null);
            return item != null && me.DropItem(grave.GetInventory(), item, 1);
        }

        // Move every item in the nearest grave into the player's inventory the
        // way the drag does. Reads the grave; collaborates with the player's
        // methods to move items.
        [TestHook("CargoToGo.takeAllFromGrave")]
        private static int TakeAllFromGrave()
        {
            Player me = Player.m_localPlayer;
            Container grave = NearestGrave();
            if (me == null || grave == null) return -1;
            // The item list is copied first, since moving an item removes it from the grave's
            // inventory while that inventory is being walked.
            var items = new List<ItemDrop.ItemData>(grave.GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData item in items)
                me.GetInventory().MoveItemToThis(grave.GetInventory(), item);
            return CargosIn(me.GetInventory(), null);
        }

        // Remove every tombstone near the player. Calls ZNetView.Destroy and
        // reports how many it destroyed.
        [TestHook("CargoToGo.clearGraves")]
        private static int ClearGraves()
        {
            Player me = Player.m_localPlayer;
            int removed = 0;
            foreach (TombStone t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.InstanceID))
            {
                // With no local player nothing is skipped, so every tombstone in the scene is
                // removed.
                if (me != null && (t.transform.position - me.transform.position).sqrMagnitude > GraveClearRadius * GraveClearRadius)
                    continue;
                ZNetView v = t.GetComponent<ZNetView>();
                // Only valid network views are destroyed, and ownership is claimed just before
                // Destroy.
                if (v != null && v.IsValid()) { v.ClaimOwnership(); v.Destroy(); removed++; }
            }
            return removed;
        }
    }
}
