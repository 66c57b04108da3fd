/*
 * Checks features of several add-ons in the test world: a drawer pulling in loose items, a portal
 * packed into a crate and set up again, the aim marker for throwable weapons, and a forging
 * attempt that fails. Each test builds its objects at its own x coordinate, advances time with
 * Engine.Frame and then asserts on what the add-on left behind. Static settings such as
 * ForgePlugin.FailChance, and the local player's equipment and inventory, are shared by all tests,
 * so the tests that change them put them back in finally blocks.
 */
using System.Linq;
using DynamicAimPoint;
using ForgeOfGoodtential;
using PassiveTree;
using UnityEngine;
using XPortalNetworks;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace ValsaNor.Tests
{
    public class AddOnTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so World.Start runs before each one.
        /// </summary>
        public AddOnTests() => World.Start();

        private static Player Me => Player.m_localPlayer;

        [Fact]
        public void DrawersPickUpDroppedItemsButNotPlacedOnes()
        {
            var at = new Vector3(6400, 0, 0);
            var drawer = KvistTests.Drawer(at, null, "Bread");
            var bread = KvistTests.Prefab("Bread");
            var dropped = Object.Instantiate(bread, at + new Vector3(1, 0, 0), Quaternion.identity);
            var placed = Object.Instantiate(bread, at + new Vector3(2, 0, 0), Quaternion.identity);
            placed.AddComponent<Piece>();
            // One frame of 1 s: the drawer assigned to Bread takes the loose loaf, so dropped then
            // tests false as a destroyed Unity object. The loaf with a Piece stays, and the drawer
            // counts 1.
            Engine.Frame(1f);
            Assert.False(dropped);
            Assert.True(placed);
            Assert.Equal(1, drawer.Amount);
        }

        [Fact]
        public void PortalCrateKeepsTheNetworkSettings()
        {
            var portals = KnownPortalsManager.Instance;
            var a = Object.Instantiate(PovTests.Portal(), new Vector3(6600, 0, 0), Quaternion.identity);
            var b = Object.Instantiate(PovTests.Portal(), new Vector3(6700, 0, 0), Quaternion.identity);
            // Both portals got their ZDOs when their ZNetViews woke during Instantiate, so the ids
            // can be read before any frame runs.
            ZDOID idA = a.GetComponent<ZNetView>().GetZDO().m_uid, idB = b.GetComponent<ZNetView>().GetZDO().m_uid;
            var home = portals.GetKnownPortalById(idA);
            (home.Name, home.Colour, home.NetworkOwnerPlayerId, home.NetworkOwnerDisplayName, home.IsPrivate, home.Target) = ("Home", "#ff0000", 42L, "Gunnar", true, idB);
            // The tuple assignment above changes only the known-portal entry; this call carries
            // the entry over to the world data.
            ZdoTools.UpdateFromKnownPortal(false, home);
            // b points back to a, so the test can later check that this link follows a to its new
            // ZDO.
            portals.GetKnownPortalById(idB).Target = idA;
            // Removing a's piece packs the portal into an inventory item marked with the custom
            // data key pt.pack.ship and drops a from the known portals.
            Assert.True(Me.RemovePiece(a.GetComponent<Piece>()));
            Assert.Null(portals.GetKnownPortalById(idA));
            var crate = Me.GetInventory().GetAllItems().First(i => i.m_customData.ContainsKey("pt.pack.ship"));
            Assert.Equal("Home", crate.m_customData["lynx.xp.Name"]);
            var c = ShipCrate.SetUp(Me, crate, new Vector3(6800, 0, 0));
            // Eight frames of 0.5 s give the crate 4 s to turn back into a portal before its ZDO
            // id is read.
            for (int i = 0; i < 8; i++) Engine.Frame(0.5f);
            ZDOID idC = c.GetComponent<ZNetView>().GetZDO().m_uid;
            var kp = portals.GetKnownPortalById(idC);
            // All six settings carry over to the new portal c, its ZDO tag holds the name, and b's
            // target moves from idA to idC.
            Assert.Equal(("Home", "#ff0000", 42L, "Gunnar", true, idB), (kp.Name, kp.Colour, kp.NetworkOwnerPlayerId, kp.NetworkOwnerDisplayName, kp.IsPrivate, kp.Target));
            Assert.Equal("Home", ZDOMan.instance.GetZDO(idC).GetString("tag"));
            Assert.Equal(idC, portals.GetKnownPortalById(idB).Target);
        }

        [Fact]
        public void AimMarkerShowsForWeaponsPovThrows()
        {
            var spear = KvistTests.Prefab("SpearFlint");
            var toss = spear.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;
            // The flint spear's secondary attack gets a projectile, and the spear is added to
            // ObjectDB before the weapons are given.
            toss.m_attackProjectile = new GameObject("spear_projectile");
            ObjectDB.instance.m_items.Add(spear);
            ItemData axe = World.Give("AxeFlint", ItemData.ItemType.OneHandedWeapon), club = World.Give("Club", ItemData.ItemType.OneHandedWeapon);
            try
            {
                Me.EquipItem(axe);
                Engine.Frame();
                // With the flint axe in hand the marker shows and uses the spear's toss attack;
                // with the club it hides.
                Assert.True(DynamicAimPointPlugin.MarkerShown);
                Assert.Same(toss, DynamicAimPointPlugin.MarkerAttack);
                Me.UnequipItem(axe);
                Me.EquipItem(club);
                Engine.Frame();
                Assert.False(DynamicAimPointPlugin.MarkerShown);
            }
            finally
            {
                // Both weapons are unequipped and taken out of the inventory even when an assert
                // fails, because the local player is shared by every test.
                foreach (var w in new[] { axe, club }) { Me.UnequipItem(w); Me.GetInventory().RemoveItem(w); }
            }
        }

        [Fact]
        public void FailedForgingGetsTheItemDataBackWithoutOverwriting()
        {
            var gui = InventoryGui.instance;
            var sword = KvistTests.Item("SwordIron", 1, maxStack: 1);
            sword.m_quality = 2;
            sword.m_customData["pt.affix"] = "fire";
            sword.m_customData["pt.ilvl"] = "2";
            Me.GetInventory().AddItem(sword);
            // Results are read back from this grid cell rather than through the sword reference.
            var cell = sword.m_gridPos;
            try
            {
                // A chance of 1 makes the upgrade fail: quality must stay 2 with both custom data
                // entries intact, and the log must report the two kept entries.
                ForgePlugin.FailChance = 1;
                gui.m_craftUpgradeItem = sword;
                var log = World.LogDuring(() => gui.DoCrafting(Me));
                var back = Me.GetInventory().GetItemAt(cell.x, cell.y);
                Assert.Equal((2, "fire", "2"), (back.m_quality, back.m_customData["pt.affix"], back.m_customData["pt.ilvl"]));
                Assert.Contains(log, l => l.EndsWith("WiresForge: kept 2 saved data entries (affixes etc.) on $item_swordiron (quality 2 -> 2)"));
                // With a chance of 0 the upgrade succeeds: quality goes from 2 to 3, the affix
                // stays fire, and pt.ilvl follows the new quality from 2 to 3.
                ForgePlugin.FailChance = 0;
                gui.m_craftUpgradeItem = back;
                gui.DoCrafting(Me);
                var up = Me.GetInventory().GetItemAt(cell.x, cell.y);
                Assert.Equal((3, "fire", "3"), (up.m_quality, up.m_customData["pt.affix"], up.m_customData["pt.ilvl"]));
            }
            finally
            {
                // The static chance is set back to 0.25 whatever happened, and the item in the
                // cell is removed so the inventory is as before.
                ForgePlugin.FailChance = 0.25;
                Me.GetInventory().RemoveItem(Me.GetInventory().GetItemAt(cell.x, cell.y));
            }
        }
    }
}
