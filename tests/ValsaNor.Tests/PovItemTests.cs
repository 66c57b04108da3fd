/*
 * Tests how modded items behave inside a freshly started game world. Covered are merging cooked
 * food stacks that carry bonus custom data, fermentation passing the cook and bonuses to its
 * products, belt tagging and cell counts, and bonus tree points read from local and server config
 * strings. The last test runs a separate headless server and edits its config file on disk. Items
 * are built with the Food helper or KvistTests.Item, time advances through Engine.Frame, and
 * assertions read stack sizes, custom data and network data.
 */
using System.IO;
using System.Linq;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;
using Valheiman.Api;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace ValsaNor.Tests
{
    public class PovItemTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so World.Start runs before each one.
        /// </summary>
        public PovItemTests() => World.Start();

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Builds a cooked meat stack that counts as food (food value 30) and records cook as the
        /// crafter ID. data is read as key/value pairs, and a trailing unpaired key is skipped
        /// because the loop needs i + 1 inside the array.
        /// </summary>
        private static ItemData Food(int stack, long cook, params string[] data)
        {
            var item = KvistTests.Item("CookedMeat", stack);
            item.m_shared.m_food = 30f;
            item.m_crafterID = cook;
            for (int i = 0; i + 1 < data.Length; i += 2) item.m_customData[data[i]] = data[i + 1];
            return item;
        }

        [Fact]
        public void CookedFoodWithOtherBonusesStacksAtTheAverage()
        {
            var pantry = new Inventory("pantry", 4, 2);
            pantry.AddItem(Food(10, 7, "pt.food", "30", "pt.born", "1"));
            pantry.AddItem(Food(5, 7, "pt.food", "60", "pt.born", "2"));
            var stack = Assert.Single(pantry.GetAllItems());
            Assert.Equal(15, stack.m_stack);
            // The merged bonus is the stack-weighted average: (10 × 30 + 5 × 60) / 15 = 600 / 15 =
            // 40, stored as the string "40".
            Assert.Equal("40", stack.m_customData["pt.food"]);
        }

        [Fact]
        public void FreshKitchenFoodMergesOnlyWithItsOwnCook()
        {
            var pantry = new Inventory("pantry", 4, 2);
            pantry.AddItem(Food(10, 7, "pt.food", "30", "pt.foodfresh", "1"));
            pantry.AddItem(Food(5, 8, "pt.food", "30"));
            // A different crafter ID (8 against 7) keeps the stacks apart even though the bonuses
            // match, so there are two items.
            Assert.Equal(2, pantry.NrOfItems());
            pantry.AddItem(Food(5, 7, "pt.food", "30"));
            // The same cook's plain food joins the fresh stack (10 + 5 = 15), and the merged stack
            // keeps the fresh flag.
            Assert.Equal(15, pantry.GetAllItems()[0].m_stack);
            Assert.Equal("1", pantry.GetAllItems()[0].m_customData["pt.foodfresh"]);
        }

        [Fact]
        public void FermentedFoodKeepsTheCookAndTheBonuses()
        {
            var raw = KvistTests.Prefab("RawKraut").GetComponent<ItemDrop>();
            var kraut = KvistTests.Prefab("Kraut").GetComponent<ItemDrop>();
            kraut.m_itemData.m_shared.m_food = 30f;
            var barrel = World.Spawn("fermenter", new Vector3(5800, 0, 0), typeof(ZNetView), typeof(Fermenter)).GetComponent<Fermenter>();
            // A one-second fermentation finishes inside the two-second frame below.
            barrel.m_fermentationDuration = 1f;
            // Each input yields two products, which is why two Kraut drops are expected.
            barrel.m_conversion.Add(new Fermenter.ItemConversion { m_from = raw, m_to = kraut, m_producedItems = 2 });
            var input = KvistTests.Item("RawKraut", 1);
            input.m_crafterID = 42;
            input.m_crafterName = "Astrid";
            input.m_customData["pt.food"] = "35";
            input.m_customData["pt.fooddur"] = "1.2";
            input.m_customData["pt.other"] = "x";
            // The input goes into the player's inventory first, because the barrel takes it from
            // there.
            Me.GetInventory().AddItem(input);
            Assert.True(barrel.AddItem(Me, input));
            Engine.Frame(2f);
            barrel.DelayedTap();
            var drops = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "Kraut(Clone)").ToList();
            Assert.Equal(2, drops.Count);
            foreach (var d in drops)
            {
                var item = d.m_itemData;
                // Crafter ID, crafter name and both food bonus keys carry over to every product,
                // while the unrelated pt.other key does not.
                Assert.Equal((42L, "Astrid", "35", "1.2", false), (item.m_crafterID, item.m_crafterName, item.m_customData["pt.food"], item.m_customData["pt.fooddur"], item.m_customData.ContainsKey("pt.other")));
                // The food bonus is also written to the drop's network object under the same key
                // with a data_ prefix.
                Assert.Equal("35", d.GetComponent<ZNetView>().GetZDO().GetString("data_pt.food"));
                // Removes the spawned drops from the scene.
                ZNetScene.instance.Destroy(d.gameObject);
            }
        }

        [Fact]
        public void ModdedBeltTakesTheBeltTagAndCells()
        {
            var belt = KvistTests.Item("YmirsBelt", 1, maxStack: 1);
            belt.m_shared.m_itemType = ItemData.ItemType.Utility;
            belt.m_quality = 2;
            Assert.True(ItemTags.Build(belt).Has("belt"));
            // At quality 2 this utility item gets 2 food cells, 2 potion cells and an equipment
            // capacity of 2.
            Assert.Equal((2, 2, 2), (Belts.FoodCells(belt), Belts.PotionCells(belt), EquipmentApi.Capacity(belt, true)));
            var cape = KvistTests.Item("CapeWolf", 1, maxStack: 1);
            cape.m_shared.m_itemType = ItemData.ItemType.Utility;
            // A utility item that is not a belt gets no belt tag and no food cells.
            Assert.False(ItemTags.Build(cape).Has("belt"));
            Assert.Equal(0, Belts.FoodCells(cape));
        }

        [Fact]
        public void BonusTreePointsGoToTheNamedCharacter()
        {
            // Assertions are made relative to this starting value, so points already present do
            // not matter.
            int before = Progression.FreePoints;
            try
            {
                // Only one entry applies here, matched without regard to case, so the lowercase
                // entry adds 15 and the other adds nothing.
                BonusPointsFix.Entry.Value = "gunnar=15; Astrid=4";
                Assert.Equal(before + 15, Progression.FreePoints);
                BonusPointsFix.Entry.Value = "Gunnar:9, GUNNAR=7, Gunnar=x=1";
                // The total is +7, not +22, so each change recomputes from the new string. The
                // entry with a second equals sign contributes nothing.
                Assert.Equal(before + 7, Progression.FreePoints);
                var log = World.LogDuring(() => BonusPointsFix.ServerEntry.Value = "Gunnar=20");
                Assert.Contains(log, l => l.EndsWith("PoV: bonus tree points from server: Gunnar=20"));
                // The server value replaces the local one (+20, not +27) and is logged when it
                // arrives.
                Assert.Equal(before + 20, Progression.FreePoints);
            }
            finally { BonusPointsFix.Entry.Value = ""; BonusPointsFix.ServerEntry.Value = ""; }
        }

        [Fact]
        public void HeadlessServerReloadsSavedBonusPoints()
        {
            // Starts a separate headless server process with these assemblies loaded. The using
            // declaration shuts it down when the test ends.
            using var host = new HostRun(new[] { "Jotunn.dll", "ValsaNor.dll", "PathOfValheiman.dll" }, "", "-nographics");
            // Waits for the console prompt, so the config file exists before it is edited.
            Assert.True(host.WaitFor("Type console commands"), host.Output);
            Assert.Contains("Server: LMF config is watched; saving it sends ServerBonusTreePoints to players", host.Output);
            // Saving the file is what triggers the watched-config reload; the server then sends
            // the new points to players.
            File.WriteAllText(host.ConfigFile, File.ReadAllText(host.ConfigFile).Replace("ServerBonusTreePoints = ", "ServerBonusTreePoints = Gunnar=30"));
            Assert.True(host.WaitFor("PoV: bonus tree points from server: Gunnar=30"), host.Output);
            host.Type("lynx_povlevels");
            Assert.True(host.WaitFor("Gunnar: level 0, 30 points (0 spent, 30 unspent)"), host.Output);
        }
    }
}
