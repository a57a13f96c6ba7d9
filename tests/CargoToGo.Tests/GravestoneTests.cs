// The gravestone job: cargos carried at death are counted into the new grave, through the test hooks.
using KydlCore.Features.Diagnostics.Contracts;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CargoToGo.Tests
{
    public class GravestoneTests
    {
        [Fact]
        public void Cargos_carried_at_death_reach_the_grave_and_come_back_but_cannot_be_dropped()
        {
            Player player = CargoTests.Begin();
            CargoTests.Give(player.GetInventory(), "Wood", 3);
            CargoTests.Give(player.GetInventory(), "Stone", 4);
            CargoTests.Pack("wood_wall");
            CargoTests.Pack("stone_floor");
            // Six Hammers are carried too, so the grave holds more than the two cargos.
            for (int i = 0; i < 6; i++) CargoTests.Give(player.GetInventory(), "Hammer", 1);

            // makeGrave moves everything: both cargos land in the new grave, none stays, and the
            // inventory ends empty.
            Assert.Equal("cargos in grave 2, in inventory 0", TestHookRunner.Call("CargoToGo.makeGrave"));
            Assert.Empty(player.GetInventory().GetAllItems());
            Assert.Equal(8, TestHookRunner.Call("CargoToGo.storageItems", Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single().gameObject));
            Assert.True(Loader.Logged("2 cargo(s) moved to the gravestone"));
            // The hooks then run in order on the one grave. Reloading still finds 2 cargos, a drop
            // is refused, taking all returns both, and after the single grave is cleared
            // graveCargos answers -1.
            Assert.Equal(2, TestHookRunner.Call("CargoToGo.reloadGrave"));
            Assert.False((bool)TestHookRunner.Call("CargoToGo.dropFromGrave"));
            Assert.Equal(2, TestHookRunner.Call("CargoToGo.graveCargos"));
            Assert.Equal(2, TestHookRunner.Call("CargoToGo.takeAllFromGrave"));
            Assert.Equal(1, TestHookRunner.Call("CargoToGo.clearGraves"));
            Assert.Equal(-1, TestHookRunner.Call("CargoToGo.graveCargos"));
        }
    }
}
