// The cargo jobs through the plug-in as started and its Harmony patches on the game stand-in.
using System.Linq;
using CargoToGo.Example;
using HarmonyLib;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;
using Xunit;

namespace CargoToGo.Tests
{
    public class CargoTests
    {
        /// <summary>
        /// Every test starts here. Loader.Start unpatches Harmony, resets the engine loop and
        /// writes cfg as a fresh config file, so nothing from an earlier test carries over. The
        /// world is then built and one second ticked before the player is returned.
        /// </summary>
        internal static Player Begin(string cfg = "[DebugLog]\nEnable = true\n", bool azu = false)
        {
            Loader.Start(cfg, azu);
            Player player = World.Build();
            EngineLoop.Tick(1f);
            return player;
        }

        /// <summary>
        /// Uses a Clone of the prefab's ItemDrop data with its stack set to n, and fails the test
        /// at once if AddItem returns false.
        /// </summary>
        internal static void Give(Inventory inv, string prefab, int n)
        {
            ItemDrop.ItemData data = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = n;
            Assert.True(inv.AddItem(data));
        }

        /// <summary>
        /// Sums stacks across every item with this drop prefab name, so split stacks add up. Items
        /// without a drop prefab are skipped, and no match gives 0.
        /// </summary>
        private static int Count(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private static Piece PieceOf(string name) => World.Prefabs[name].GetComponent<Piece>();

        /// <summary>
        /// Alt with Ctrl is the pack and unpack gesture, and Alt alone is the repack gesture. Each
        /// chord is released with (false, false) so later input sees no key held.
        /// </summary>
        private static void Chord(bool alt, bool ctrl)
        {
            Input.SetKey(KeyCode.LeftAlt, alt);
            Input.SetKey(KeyCode.LeftControl, ctrl);
        }

        /// <summary>
        /// Both keys are released before the one-second tick, so the tick runs with no modifier
        /// down.
        /// </summary>
        internal static void Pack(string piece)
        {
            Chord(true, true);
            Hud.instance.OnLeftClickPiece(PieceOf(piece));
            Chord(false, false);
            EngineLoop.Tick(1f);
        }

        private static GameObject ChestObject() => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.name == "piece_chest_wood").gameObject;

        private static Inventory Chest() => ChestObject().GetComponent<Container>().GetInventory();

        [Fact]
        public void Make_adds_one_cargo_per_piece_with_its_weight()
        {
            // Begin alone creates the cargo prefabs, named CC_Cargo_ plus the piece name, weighing
            // 4 for the wall and 10 for the floor.
            Begin();
            GameObject wall = ZNetScene.instance.GetPrefab("CC_Cargo_wood_wall");
            GameObject floor = ZNetScene.instance.GetPrefab("CC_Cargo_stone_floor");
            Assert.Equal(4f, wall.GetComponent<ItemDrop>().m_itemData.m_shared.m_weight);
            Assert.Equal(10f, floor.GetComponent<ItemDrop>().m_itemData.m_shared.m_weight);
            Assert.Contains(floor, ObjectDB.instance.m_items);
        }

        [Fact]
        public void Pack_takes_materials_from_player_and_chest()
        {
            Player player = Begin();
            Inventory inv = player.GetInventory();
            Give(inv, "Wood", 2);
            // The hook fills the chest with the floor's materials and reports the stacks it
            // stored. storageItems then counts 5, which must fall to 0 once both packs have drawn
            // on the chest.
            Assert.Equal("stored 2 stack(s)", TestHookRunner.Call("CargoToGo.materialsInto", "stone_floor", ChestObject()));
            Assert.Equal(5, TestHookRunner.Call("CargoToGo.storageItems", ChestObject()));
            Pack("wood_wall");
            Pack("stone_floor");
            Assert.Equal(1, Count(inv, "CC_Cargo_wood_wall"));
            Assert.Equal(1, Count(inv, "CC_Cargo_stone_floor"));
            Assert.Equal(0, Count(inv, "Wood"));
            Assert.Equal(0, TestHookRunner.Call("CargoToGo.storageItems", ChestObject()));
        }

        [Fact]
        public void Place_uses_the_cargo_instead_of_materials_and_repack_gives_it_back()
        {
            Player player = Begin();
            Inventory inv = player.GetInventory();
            Give(inv, "Wood", 3);
            Pack("wood_wall");
            Give(inv, "Wood", 2);
            player.SetSelectedPiece(PieceOf("wood_wall"));
            // AccessTools.Method reaches UpdatePlacement whatever its access. After the call the
            // cargo is spent while Wood stays at 3.
            AccessTools.Method(typeof(Player), "UpdatePlacement").Invoke(player, new object[] { true, 0.02f });
            Assert.Equal(0, Count(inv, "CC_Cargo_wood_wall"));
            Assert.Equal(3, Count(inv, "Wood"));
            Piece placed = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Single(p => p.name.StartsWith("wood_wall("));

            player.SetHoveringPiece(placed);
            // Repacking the hovered piece with Alt gives the cargo back after the tick. No Wood
            // item is dropped, so there is no material refund.
            Chord(true, false);
            Assert.True(player.RemovePiece());
            Chord(false, false);
            EngineLoop.Tick(1f);
            Assert.Equal(1, Count(inv, "CC_Cargo_wood_wall"));
            Assert.DoesNotContain(ItemDrop.Dropped, d => d != null && d.m_itemData.m_shared.m_name == "$item_wood");
        }

        [Fact]
        public void Unpack_turns_a_cargo_back_into_its_materials()
        {
            Player player = Begin();
            Inventory inv = player.GetInventory();
            Give(inv, "Stone", 4);
            Give(inv, "Wood", 1);
            Pack("stone_floor");
            ItemDrop.ItemData cargo = inv.GetAllItems().Single(i => i.m_dropPrefab.name == "CC_Cargo_stone_floor");
            // OnRightClickItem needs the grid the item sits in, so a grid bound to the player's
            // inventory is built first.
            InventoryGrid grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
            grid.SetInventory(inv);
            // After the unpack the player holds exactly the 4 Stone and 1 Wood given before
            // packing.
            Chord(true, true);
            new GameObject("InventoryGui").AddComponent<InventoryGui>().OnRightClickItem(grid, cargo, cargo.m_gridPos);
            Chord(false, false);
            Assert.Equal(0, Count(inv, "CC_Cargo_stone_floor"));
            Assert.Equal(4, Count(inv, "Stone"));
            Assert.Equal(1, Count(inv, "Wood"));
        }

        [Fact]
        public void Rules_keep_a_cargo_out_of_a_chest_with_a_message()
        {
            Player player = Begin();
            Inventory inv = player.GetInventory();
            Give(inv, "Wood", 2);
            Pack("wood_wall");
            ItemDrop.ItemData cargo = inv.GetAllItems().Single(i => i.m_dropPrefab.name == "CC_Cargo_wood_wall");
            // The move is refused: the cargo stays with the player, the chest gets none, and a
            // message is shown.
            Chest().MoveItemToThis(inv, cargo);
            Assert.Equal(0, Count(Chest(), "CC_Cargo_wood_wall"));
            Assert.Equal(1, Count(inv, "CC_Cargo_wood_wall"));
            Assert.NotEmpty(player.Messages);
        }
        [Fact]
        public void A_shortfall_during_withdrawal_rolls_the_pack_back()
        {
            Player player = Begin();
            Inventory inv = player.GetInventory();
            Give(inv, "Wood", 3);
            ItemDrop wood = World.Prefabs["Wood"].GetComponent<ItemDrop>();
            // Two requirements of 2 Wood each ask for 4 while the player holds 3. The rollback
            // leaves no cargo, all 3 Wood, and a log line.
            PieceOf("wood_wall").m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 }, new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
            Pack("wood_wall");
            Assert.Equal(0, Count(inv, "CC_Cargo_wood_wall"));
            Assert.Equal(3, Count(inv, "Wood"));
            Assert.True(Loader.Logged("pack rolled back"));
        }

        [Fact]
        public void ContainersFirst_decides_whether_the_chest_or_the_player_pays()
        {
            foreach (bool chestFirst in new[] { true, false })
            {
                // The bool is lowered because bool.ToString gives True or False. With 2 Wood on
                // each side, true makes the chest pay (player 2, chest 0) and false the player
                // (player 0, chest 2).
                Player player = Begin("[Containers]\nContainersFirst = " + chestFirst.ToString().ToLowerInvariant() + "\n");
                Give(player.GetInventory(), "Wood", 2);
                Give(Chest(), "Wood", 2);
                Pack("wood_wall");
                Assert.Equal(chestFirst ? 2 : 0, Count(player.GetInventory(), "Wood"));
                Assert.Equal(chestFirst ? 0 : 2, Count(Chest(), "Wood"));
            }
        }

        [Fact]
        public void AzuCraftyBoxes_chests_beyond_the_range_pay_only_when_used()
        {
            foreach (bool useAzu in new[] { true, false })
            {
                // AzuCraftyBoxes is registered in both passes, so only UseAzuCraftyBoxes differs.
                // True builds a cargo from the distant chest's 2 Wood; false builds none and
                // leaves the Wood there.
                Player player = Begin("[Containers]\nRange = 2\nUseAzuCraftyBoxes = " + useAzu.ToString().ToLowerInvariant() + "\n", azu: true);
                Give(Chest(), "Wood", 2);
                Pack("wood_wall");
                Assert.Equal(useAzu ? 1 : 0, Count(player.GetInventory(), "CC_Cargo_wood_wall"));
                Assert.Equal(useAzu ? 0 : 2, Count(Chest(), "Wood"));
            }
        }

        [Fact]
        public void Repack_is_refused_when_the_cargo_has_no_room()
        {
            Player player = Begin("[Repack]\nAnyPiece = true\n");
            Inventory inv = player.GetInventory();
            // AnyPiece lets a piece instantiated straight from the prefab be repacked. Hammers
            // then fill every empty slot, leaving the cargo nowhere to go.
            Piece placed = Object.Instantiate(PieceOf("stone_floor"), Vector3.zero, Quaternion.identity);
            while (inv.GetEmptySlots() > 0) Give(inv, "Hammer", 1);
            player.SetHoveringPiece(placed);
            Chord(true, false);
            Assert.False(player.RemovePiece());
            Chord(false, false);
            // Unity's == is true for a destroyed object, so this shows the refused repack left the
            // piece in place.
            Assert.False(placed == null);
            Assert.Equal(0, Count(inv, "CC_Cargo_stone_floor"));
            Assert.NotEmpty(player.Messages);
        }
    }
}
