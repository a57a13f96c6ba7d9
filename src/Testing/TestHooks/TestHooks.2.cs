using System;
using System.Collections.Generic;
using CargoToGo.Bootstrap;
using CargoToGo.Features.Packing.Domain;
using CargoToGo.Features.Packing.Infrastructure;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using KydlCore.Common;

namespace CargoToGo.Testing.TestHooks
{
    /// <summary>
    /// Entry points for an external test runner, through KydlCore's test hook attribute.
    /// Each asserts and returns its own verdict; the runner compares, it does not compute.
    /// </summary>
    internal static class TestHooks
    {
        [TestHook("CargoToGo.arena")]
        private static string Arena()
        {
            return TestArena.MovePlayer();
        }

        [TestHook("CargoToGo.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            // Returns false, not an error, before ModInstaller has created its installer.
            return ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);
        }

        [TestHook("CargoToGo.selftest")]
        private static string SelfTest()
        {
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }

        #region Readings (return -1 when there is no world or player)

        [TestHook("CargoToGo.cargoItems")]
        private static int CargoItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) { return -1; }
            int count = 0;
            foreach (GameObject prefab in db.m_items)
            {
                // This matches by the literal prefix rather than through CargoNames.IsCargo, so
                // the two must be kept in step.
                if (prefab != null && prefab.name.StartsWith("CC_Cargo_")) { count++; }
            }
            return count;
        }
        /// <summary>
        /// ZNetScene is tried first. The CargoFactory tables cover the case where ZNetScene is not
        /// up yet or the prefab carries no Piece.
        /// </summary>
        private static Piece PieceByName(string name)
        {
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Piece piece = obj != null ? obj.GetComponent<Piece>() : null;
            if (piece != null) { return piece; }
            return CargoToGo.Features.Packing.Infrastructure.CargoFactory.PieceFromTables(name);
        }

        /// <summary>The first cargo in an inventory, of one piece type, or any.</summary>
        private static ItemDrop.ItemData FirstCargo(Inventory inv, string pieceName)
        {
            if (inv == null) { return null; }
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (CargoFactory.IsCargo(item) &&
                    (string.IsNullOrEmpty(pieceName) || CargoFactory.PieceNameOf(item) == pieceName))
                {
                    return item;
                }
            }
            return null;
        }

        private static int CargosIn(Inventory inv, string pieceName)
        {
            int count = 0;
            if (inv == null) { return 0; }
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (CargoFactory.IsCargo(item) &&
                    (string.IsNullOrEmpty(pieceName) || CargoFactory.PieceNameOf(item) == pieceName))
                {
                    count++;
                }
            }
            return count;
        }

        private static Container NearestGrave()
        {
            // Requires Player.m_localPlayer, since distances are measured from it.
            Player player = Player.m_localPlayer;
            Container best = null;
            // 1e9 is a squared distance of about 31,600 m, so anything farther away is never
            // chosen.
            float bestSqr = 1e9f;
            foreach (TombStone tomb in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.InstanceID))
            {
                Container container = tomb.GetComponent<Container>();
                if (container == null) { continue; }
                float sqr = (tomb.transform.position - player.transform.position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = container; }
            }
            return best;
        }
        #endregion

        #region Actions

        [TestHook("CargoToGo.giveMaterials")]
        private static string GiveMaterials(string piece)
        {
            Player player = Player.m_localPlayer;
            Piece p = PieceByName(piece);
            if (player == null || p == null || p.m_resources == null) { return "no player / piece " + piece; }
            int got = 0;
            foreach (Piece.Requirement req in p.m_resources)
            {
                if (req.m_resItem == null || req.m_amount <= 0) { continue; }
                // Stack and quality are set on the Clone() result, not on the prefab's m_itemData.
                // Setting m_dropPrefab lets the added item resolve back to its prefab.
                ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
                item.m_dropPrefab = req.m_resItem.gameObject;
                item.m_stack = req.m_amount;
                item.m_quality = 1;
                // Only stacks the inventory accepted are counted, so a full inventory reports
                // fewer.
                if (player.GetInventory().AddItem(item)) { got++; }
            }
            return "gave " + got + " stack(s)";
        }

        [TestHook("CargoToGo.itemCount")]
        private static int ItemCount(string prefab)
        {
            Player player = Player.m_localPlayer;
            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (player == null || obj == null) { return -1; }
            // This counts by the shared m_name token, so every item sharing that name is included.
            // Returns -1 for no player or an unknown prefab.
            return player.GetInventory().CountItems(obj.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true);
        }

        [TestHook("CargoToGo.pack")]
        private static bool Pack(string piece)
        {
            Player player = Player.m_localPlayer;
            Piece p = PieceByName(piece);
            return player != null && p != null && Packer.TryPack(player, p);
        }

        [TestHook("CargoToGo.cargoCount")]
        private static int CargoCount(string piece)
        {
            Player player = Player.m_localPlayer;
            return player != null ? CargosIn(player.GetInventory(), piece) : -1;
        }

        [TestHook("CargoToGo.unpack")]
        private static bool Unpack(string piece)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData cargo = player != null ? FirstCargo(player.GetInventory(), piece) : null;
            return cargo != null && Packer.Unpack(player, cargo);
        }

        [TestHook("CargoToGo.cargoIntoChest")]
        private static bool CargoIntoChest(string piece)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData cargo = player != null ? FirstCargo(player.GetInventory(), piece) : null;
            // Returns true when there is nothing to try, so only a refused AddItem gives false.
            if (cargo == null) { return true; }
            Container chest = null;
            float bestSqr = 1e9f;
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.InstanceID))
            {
                // Gravestones are Containers too. They are skipped so the target is a chest.
                if (container.GetComponent<TombStone>() != null) { continue; }
                float sqr = (container.transform.position - player.transform.position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; chest = container; }
            }
            if (chest == null) { return true; }
            // A Clone() of the cargo is offered, and the player's item is never removed here. The
            // result shows whether the AddItem guard let it in.
            return chest.GetInventory().AddItem(cargo.Clone());
        }

        [TestHook("CargoToGo.makeGrave")]
        private static string MakeGrave()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return "no player"; }
            // CreateTombStone is not public, so it is reached by reflection. This call also runs
            // the Player_CreateTombStone patch.
            AccessTools.Method(typeof(Player), "CreateTombStone").Invoke(player, null);
            Container grave = NearestGrave();
            return "cargos in grave " + (grave != null ? CargosIn(grave.GetInventory(), null) : -1) +
                   ", in inventory " + CargosIn(player.GetInventory(), null);
        }

        [TestHook("CargoToGo.reloadGrave")]
        private static int ReloadGrave()
        {
            Container grave = NearestGrave();
            if (grave == null) { return -1; }
            // The Save then Load round trip reloads the grave's inventory, and that Load runs
            // under Inv_Load_Allow.
            AccessTools.Method(typeof(Container), "Save").Invoke(grave, null);
            AccessTools.Method(typeof(Container), "Load").Invoke(grave, null);
            return CargosIn(grave.GetInventory(), null);
        }

        [TestHook("CargoToGo.graveCargos")]
        private static int GraveCargos()
        {
            Container grave = NearestGrave();
            return grave != null ? CargosIn(grave.GetInventory(), null) : -1;
        }

        [TestHook("CargoToGo.dropFromGrave")]
        private static bool DropFromGrave()
        {
            Player player = Player.m_localPlayer;
            Container grave = NearestGrave();
            // Returns true when there is nothing to drop from.
            if (player == null || grave == null) { return true; }
            ItemDrop.ItemData cargo = FirstCargo(grave.GetInventory(), null);
            // Hum_Drop refuses every cargo, so this is expected to return false.
            return cargo != null && player.DropItem(grave.GetInventory(), cargo, 1);
        }

        [TestHook("CargoToGo.takeAllFromGrave")]
        private static int TakeAllFromGrave()
        {
            Player player = Player.m_localPlayer;
            Container grave = NearestGrave();
            if (player == null || grave == null) { return -1; }
            // The list is copied first because MoveItemToThis changes the grave's item list while
            // it is being walked.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(grave.GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData item in items)
            {
                player.GetInventory().MoveItemToThis(grave.GetInventory(), item);
            }
            return CargosIn(player.GetInventory(), null);
        }

        [TestHook("CargoToGo.clearGraves")]
        private static int ClearGraves()
        {
            Player player = Player.m_localPlayer;
            int removed = 0;
            foreach (TombStone tomb in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.InstanceID))
            {
                // 2500 is 50 m squared. With a player present, only graves within 50 m are
                // removed; with none, all are.
                if (player != null && (tomb.transform.position - player.transform.position).sqrMagnitude > 2500f) { continue; }
                ZNetView znv = tomb.GetComponent<ZNetView>();
                // Ownership is claimed before Destroy, since a networked object is removed by its
                // owner.
                if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); znv.Destroy(); removed++; }
            }
            return removed;
        }
        #endregion
    }
}
