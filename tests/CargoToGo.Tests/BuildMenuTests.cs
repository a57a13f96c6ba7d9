// The Cargos build tab and the key hint row, through the BuildUi and KeyHints patches.
using System.Linq;
using CargoToGo.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CargoToGo.Tests
{
    public class BuildMenuTests
    {
        [Fact]
        public void The_cargos_tab_lists_the_pieces_whose_cargo_is_carried()
        {
            Player player = CargoTests.Begin();
            CargoTests.Give(player.GetInventory(), "Wood", 3);
            CargoTests.Pack("wood_wall");
            BuildUi menu = Object.FindObjectOfType<BuildUi>();
            // Invoking the stub button's listeners stands in for a player clicking the tab.
            GameObject.Find("CargoToGoTab").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(new[] { "wood_wall" }, menu.m_shownPieces.Select(p => p.name));

            CargoTests.Give(player.GetInventory(), "Stone", 4);
            CargoTests.Pack("stone_floor");
            // Packing a second cargo only shows in the list after a tick. Pieces stay in the order
            // their cargos were packed.
            EngineLoop.Tick(0.3f);
            Assert.Equal(new[] { "wood_wall", "stone_floor" }, menu.m_shownPieces.Select(p => p.name));
        }

        [Fact]
        public void The_cargos_tab_is_not_added_while_switched_off()
        {
            // The config text switches the tab off before the plug-in starts. Four tabs in the
            // handler means no Cargos tab was added.
            CargoTests.Begin("[DebugLog]\nEnable = true\n[General]\nEnable Cargo Tab = false\n");
            Assert.Null(GameObject.Find("CargoToGoTab"));
            Assert.Equal(4, Object.FindObjectOfType<TabHandler>().m_tabs.Count);
        }

        [Fact]
        public void The_key_hint_row_shows_in_build_mode_and_hides_when_switched_off()
        {
            Player player = CargoTests.Begin();
            // Selecting a piece and ticking once is enough for the hint row to appear. At least
            // one of its texts names both Ctrl and Alt.
            player.SetSelectedPiece(World.Prefabs["wood_wall"].GetComponent<Piece>());
            EngineLoop.Tick();
            GameObject row = GameObject.Find("CargoToGoHints");
            Assert.True(row.activeSelf);
            string[] texts = row.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
            Assert.Contains(texts, t => t.Contains("Ctrl") && t.Contains("Alt"));

            // Changing the setting at runtime takes effect on the next tick, which deactivates the
            // same row object.
            Object.FindObjectOfType<CargoToGo.Bootstrap.CargoToGoPlugin>().Config["General", "Enable Key Hints"].BoxedValue = false;
            EngineLoop.Tick();
            Assert.False(row.activeSelf);
        }
    }
}
