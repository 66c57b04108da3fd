/*
 * Tests the Kvist sorter worker and the indexes it relies on: where carried items get sorted, when
 * kilns and animals get supplies, what scans and planting find, and the category table. The static
 * helpers build the world. Prefab registers one item prefab per name with ZNetScene, Item makes
 * stacks that share that prefab's shared data, Chest and Drawer spawn labelled containers, and
 * Kvist spawns a SorterAI together with its SorterStation. Each test uses its own x coordinate,
 * calls an Offer, Plan or Scan method on the worker, runs Engine.Frame where the result lands over
 * a frame, and asserts on container counts and log lines.
 */
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using ItemDrawers.Game;
using PassiveTree;
using PassiveTree.RunicCraft;
using UnityEngine;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace ValsaNor.Tests
{
    public class KvistTests
    {
        public KvistTests() => World.Start();

        /// <summary>The item prefab of this name, registered with the world once.</summary>
        public static GameObject Prefab(string name, int maxStack = 50)
        {
            // A name that is already registered returns that prefab, so later calls share it and a
            // different maxStack is ignored.
            var known = ZNetScene.instance.GetPrefab(name);
            if (known) return known;
            var p = new GameObject(name);
            p.transform.SetParent(Engine.PrefabRoot.transform, false);
            p.AddComponent<ZNetView>();
            var shared = p.AddComponent<ItemDrop>().m_itemData.m_shared;
            // The display name takes the game's $item_ form: SwordIron gives $item_swordiron,
            // which the forge test's log line expects.
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = maxStack;
            ZNetScene.instance.AddPrefab(p);
            return p;
        }

        public static ItemData Item(string prefab, int stack, int maxStack = 50)
        {
            var drop = Prefab(prefab, maxStack).GetComponent<ItemDrop>();
            // The new stack shares m_shared with the prefab, so setting a flag on one item's
            // shared data, as m_questItem is set below, changes it for every item of that prefab.
            return new ItemData { m_dropPrefab = drop.gameObject, m_shared = drop.m_itemData.m_shared, m_stack = stack };
        }

        public static T Chest<T>(Vector3 at, string label, params ItemData[] items) where T : Container
        {
            // Every chest is spawned as piece_chest_wood with a ZNetView, so it has a ZDO; a null
            // label leaves it unlabelled.
            var c = World.Spawn("piece_chest_wood", at, typeof(ZNetView), typeof(T)).GetComponent<T>();
            if (label != null) ChestLabel.Set(c, label);
            foreach (var i in items) c.GetInventory().AddItem(i);
            return c;
        }

        public static DrawerComponent Drawer(Vector3 at, string label, string assigned)
        {
            var d = Chest<DrawerComponent>(at, label);
            // A null item leaves the drawer unassigned.
            if (assigned != null) d.Assign(assigned);
            return d;
        }

        public static SorterAI Kvist(Vector3 at, out SorterStation station)
        {
            // The station and the worker stand at the same point.
            station = World.Spawn("kvist_station", at, typeof(SorterStation)).GetComponent<SorterStation>();
            return World.Spawn("Kvist", at, typeof(SorterAI)).GetComponent<SorterAI>();
        }

        private static int Count(Container c, string prefab) => SorterAI.Count(c, prefab);

        [Fact]
        public void SortsIntoTheDrawerAssignedToTheItemFirst()
        {
            var at = new Vector3(1000, 0, 0);
            var ai = Kvist(at, out _);
            // Layout measured from at: an unassigned drawer at 0.5 m, a FineWood drawer at 1 m, a
            // wood chest holding 5 at 2 m, and a Wood drawer at 8 m.
            var chest = Chest<Container>(at + new Vector3(2, 0, 0), "wood", Item("Wood", 5));
            var unassigned = Drawer(at + new Vector3(0.5f, 0, 0), "wood", null);
            var foreign = Drawer(at + new Vector3(1, 0, 0), "wood", "FineWood");
            var own = Drawer(at + new Vector3(8, 0, 0), "wood", "Wood");
            ai.Carry.AddItem(Item("Wood", 10));
            // All 10 carried wood go to the drawer assigned to Wood although it is the farthest;
            // the chest keeps its 5 and the nearer drawers stay empty.
            Assert.Equal(10, ai.OfferSorting());
            Engine.Frame();
            Assert.Equal(10, Count(own, "Wood"));
            Assert.Equal(5, Count(chest, "Wood"));
            Assert.Equal(0, unassigned.GetInventory().NrOfItems() + foreign.GetInventory().NrOfItems());
            Assert.Contains(World.Log(), l => l.EndsWith("Kvist: drawers: applied (5 sites)"));
        }

        [Fact]
        public void BonusAndNonStackingItemsNeverGoIntoDrawers()
        {
            var at = new Vector3(1200, 0, 0);
            var ai = Kvist(at, out _);
            var chest = Chest<Container>(at + new Vector3(6, 0, 0), "wood");
            var drawer = Drawer(at + new Vector3(1, 0, 0), "wood", "Wood");
            var rack = Chest<Container>(at + new Vector3(6, 0, 6), "weapons");
            var swordDrawer = Drawer(at + new Vector3(1, 0, 1), "weapons", "SwordIron");
            // The wood carries pt.food.bonus and the sword stacks only to 1, so both skip their
            // drawers at 1 m and go to the labelled chest and rack 6 m out.
            var cooked = Item("Wood", 4);
            cooked.m_customData["pt.food.bonus"] = "1.2";
            ai.Carry.AddItem(cooked);
            ai.Carry.AddItem(Item("SwordIron", 1, maxStack: 1));
            ai.OfferSorting();
            Engine.Frame();
            Assert.Equal(4, Count(chest, "Wood"));
            Assert.Equal(1, Count(rack, "SwordIron"));
            Assert.Equal(0, drawer.GetInventory().NrOfItems() + swordDrawer.GetInventory().NrOfItems());
        }

        [Fact]
        public void HandPickedKilnsStopAtTheCoalStock()
        {
            var ai = Kvist(new Vector3(1400, 0, 0), out var station);
            // The stock holds 80 coal in stacks of 50 and 30 against a coal stock of 50, so
            // smelting is not offered and the kiln gets no wood.
            var stock = Chest<Container>(new Vector3(1402, 0, 0), "ore_coal", Item("Coal", 50), Item("Coal", 30), Item("Wood", 10));
            var kiln = Chest<Container>(new Vector3(1404, 0, 0), null);
            station.Chests.Add(stock);
            station.Kilns.Add(kiln);
            station.HandPicked.Add("Kilns");
            station.Set(SorterStation.Num.CoalStock, 50);
            Assert.False(ai.OfferSmelting());
            Assert.Equal(0, Count(kiln, "Wood"));
            // Removing the stack of 50 leaves 30 coal, below 50, so the kiln is now fed and one
            // wood arrives after a frame.
            stock.GetInventory().RemoveItem(stock.GetInventory().GetAllItems()[0], 50);
            Assert.True(ai.OfferSmelting());
            Engine.Frame();
            Assert.Equal(1, Count(kiln, "Wood"));
            Assert.Contains(World.Log(), l => l.EndsWith("Kvist: coal stock: applied (2 sites)"));
        }

        private static string FoodFor(SorterStation station, SorterAI ai, int cloudberries, int barley)
        {
            // A Lox and a food chest are placed at the station; the chest is taken off the
            // station's list after planning so it does not count in the next call.
            var lox = World.Spawn("Lox", station.transform.position, typeof(Character)).GetComponent<Character>();
            var chest = Chest<Container>(station.transform.position, "food", Item("Cloudberry", cloudberries), Item("Barley", barley));
            station.Chests.Add(chest);
            string pick = ai.PlanFeeding(station, lox);
            station.Chests.Remove(chest);
            return pick;
        }

        [Fact]
        public void FeedingKeepsTheReserveOfEveryFoodAndUsesTheMostFirst()
        {
            var ai = Kvist(new Vector3(1600, 0, 0), out var station);
            station.Set(SorterStation.Num.SeedReserve, 10);
            // With a reserve of 10, the 8 cloudberries leave nothing to feed, so barley (30) is
            // picked.
            Assert.Equal("Barley", FoodFor(station, ai, cloudberries: 8, barley: 30));
            var ai2 = Kvist(new Vector3(1650, 0, 0), out var station2);
            // A fresh station with no reserve set picks barley, the larger stock at 40 against 25
            // cloudberries.
            Assert.Equal("Barley", FoodFor(station2, ai2, cloudberries: 25, barley: 40));
        }

        [Fact]
        public void StationFetchLeavesTheSeedReserve()
        {
            var ai = Kvist(new Vector3(1800, 0, 0), out var station);
            station.Set(SorterStation.Num.SeedReserve, 10);
            var chest = Chest<Container>(new Vector3(1801, 0, 0), "farming", Item("Barley", 25));
            station.Chests.Add(chest);
            // Asking for 20 of 25 barley with a reserve of 10 fetches 15 and leaves 10; a second
            // request gets nothing.
            Assert.Equal(15, ai.StartFetch(chest, "Barley", 20));
            Assert.Equal(10, Count(chest, "Barley"));
            Assert.Equal(0, ai.StartFetch(chest, "Barley", 5));
        }

        [Fact]
        public void RaidIsLoggedOncePerRaid()
        {
            var raids = RandEventSystem.instance;
            var log = World.LogDuring(() =>
            {
                raids.SetActiveEvent(new RandomEvent { m_name = "army_eikthyr" });
                // Fifty frames inside one raid must log it only once; clearing the event and
                // starting another logs the new one.
                for (int i = 0; i < 50; i++) Engine.Frame();
                raids.SetActiveEvent(null);
                Engine.Frame();
                raids.SetActiveEvent(new RandomEvent { m_name = "army_theelder" });
                Engine.Frame();
                raids.SetActiveEvent(null);
            });
            Assert.Equal(new[] { "army_eikthyr", "army_theelder" },
                log.Where(l => l.Contains("Raid started: ")).Select(l => l.Substring(l.IndexOf("Raid started: ") + 14).Split(',')[0]));
        }

        [Fact]
        public void ScansFindNetworkedSnowAndThingsOnly()
        {
            var at = new Vector3(2000, 0, 0);
            // A networked prefab named snowpile holds the SnowDestruction in a child; its instance
            // stands 10 m away.
            var prefab = new GameObject("snowpile");
            prefab.transform.SetParent(Engine.PrefabRoot.transform, false);
            prefab.AddComponent<ZNetView>();
            new GameObject("snow").AddComponent<SnowDestruction>().transform.SetParent(prefab.transform, false);
            ZNetScene.instance.AddPrefab(prefab);
            var pile = Object.Instantiate(prefab, at + new Vector3(10, 0, 0), Quaternion.identity);
            // The snowdrift at 2 m is closer but has no ZNetView, so the scan must skip it.
            World.Spawn("snowdrift", at + new Vector3(2, 0, 0), typeof(SnowDestruction));
            var ai = Kvist(at, out _);
            Assert.Same(pile.GetComponentInChildren<SnowDestruction>(), ai.ScanSnow());
            ZNetScene.instance.Destroy(pile);
            // After ZNetScene.Destroy the scan finds nothing, with no frame run in between.
            Assert.Null(ai.ScanSnow());
            var door = Chest<Container>(at + new Vector3(5, 0, 0), null);
            World.Spawn("loose_door", at + new Vector3(1, 0, 0), typeof(Container));
            // Likewise the chest at 5 m, which has a ZNetView, is chosen over a container at 1 m
            // spawned without one.
            Assert.Same(door, ai.UseFromAfar(typeof(Container), 20f));
        }

        [Fact]
        public void AnySoilLetsKvistPlantOutsideTheBiome()
        {
            var player = Player.m_localPlayer;
            var prefab = new GameObject("sapling_barley");
            prefab.transform.SetParent(Engine.PrefabRoot.transform, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>();
            // The sapling's Plant is limited to Plains, while the worker is asked to plant in
            // Meadows.
            prefab.AddComponent<Plant>().m_biome = Heightmap.Biome.Plains;
            ZNetScene.instance.AddPrefab(prefab);
            var ai = Kvist(new Vector3(2200, 0, 0), out _);
            ai.Carry.AddItem(Item("Barley", 2));
            // Without the node nothing is planted.
            Assert.Empty(ai.OfferPlanting(Heightmap.Biome.Meadows));
            player.m_customData["pt.level"] = "1";
            try
            {
                // Level 1 is set so the node can be learned; pt.level and pt.nodes are removed in
                // finally.
                Assert.True(Tree.Learn(player, AnyBiomePlanting.Node));
                var piece = Assert.Single(ai.OfferPlanting(Heightmap.Biome.Meadows));
                Assert.Equal(player.GetPlayerID(), piece.m_creator);
                // The planted piece belongs to the player, its Plant biome is
                // (Heightmap.Biome)(-1) with every bit set, and its ZDO is marked pt_anybiome.
                Assert.Equal((Heightmap.Biome)(-1), piece.GetComponent<Plant>().m_biome);
                Assert.True(piece.GetComponent<ZNetView>().GetZDO().GetBool("pt_anybiome"));
            }
            finally { player.m_customData.Remove("pt.level"); player.m_customData.Remove("pt.nodes"); }
        }

        [Fact]
        public void ResortPicksTheChestHoldingTheMost()
        {
            var at = new Vector3(2400, 0, 0);
            var ai = Kvist(at, out _);
            var few = Chest<Container>(at + new Vector3(1, 0, 0), "ore_coal", Item("CopperOre", 10));
            var most = Chest<Container>(at + new Vector3(2, 0, 0), "ore_coal", Item("CopperOre", 30));
            Chest<Container>(at + new Vector3(3, 0, 0), "ore_coal", Item("CopperOre", 20));
            // Three ore_coal chests hold 10, 30 and 20 copper ore; the move goes from the chest
            // with 10 to the chest with 30.
            Assert.True(ai.OfferResort(out var from, out var item, out var to));
            Assert.Same(few, from);
            Assert.Same(most, to);
            // Once the fullest chest is blacklisted, the target must be another chest.
            ChestIndex.SetBlacklisted(most, true);
            Assert.True(ai.OfferResort(out from, out item, out to));
            Assert.NotSame(most, to);
            Assert.Contains(World.Log(), l => l.EndsWith("Kvist: fast re-sort check: applied (5 checks, neighbour list)"));
        }

        [Fact]
        public void ResortCheckLeavesTheKilnsAndSortingChoicesAsTheyWere()
        {
            var at = new Vector3(3200, 0, 0);
            var ai = Kvist(at, out var station);
            // Kiln setup: one station chest with 1 wood, two kilns, and a coal stock of 30 with no
            // coal anywhere, so smelting is offered.
            var kiln = Chest<Container>(at + new Vector3(0, 0, 6), null);
            station.Chests.Add(Chest<Container>(at + new Vector3(0, 0, 5), null, Item("Wood", 1)));
            station.Kilns.Add(kiln);
            station.Kilns.Add(Chest<Container>(at + new Vector3(0, 0, 7), null));
            station.Set(SorterStation.Num.CoalStock, 30);
            var near = Chest<Container>(at + new Vector3(3, 0, 0), "ore_coal");
            Chest<Container>(at + new Vector3(9, 0, 0), "ore_coal", Item("TinOre", 5));
            ai.Carry.AddItem(Item("TinOre", 50));
            ai.Carry.AddItem(Item("TinOre", 20));
            Assert.True(ai.OfferSmelting());
            // The 70 tin ore go to the empty ore_coal chest at 3 m rather than the one at 9 m that
            // already holds 5, and the first kiln still gets its one wood after the frame.
            Assert.Equal(70, ai.OfferSorting());
            Engine.Frame();
            Assert.Equal(1, Count(kiln, "Wood"));
            Assert.Equal(70, Count(near, "TinOre"));
        }

        [Fact]
        public void LabelSetAfterAPassIsSeenNextPass()
        {
            var at = new Vector3(2600, 0, 0);
            var ai = Kvist(at, out _);
            // A chest labelled free stands at 2 m and a loot chest at 8 m.
            var free = Chest<Container>(at + new Vector3(2, 0, 0), ChestLabel.Free);
            var loot = Chest<Container>(at + new Vector3(8, 0, 0), ChestIndex.Loot);
            ai.Carry.AddItem(Item("Wood", 10));
            ai.Carry.AddItem(Item("TrophyDeer", 2));
            Assert.Equal(12, ai.OfferSorting());
            Engine.Frame();
            // Putting wood into the free chest gives it the label wood.
            Assert.Equal("wood", ChestLabel.Get(free));
            ai.Carry.AddItem(Item("Wood", 5));
            Assert.Equal(7, ai.OfferSorting());
            Engine.Frame();
            // After the second pass the free chest holds all 15 wood in one stack, and the deer
            // trophies are in the loot chest.
            Assert.Equal(15, Count(free, "Wood"));
            Assert.Equal(1, free.GetInventory().NrOfItems());
            Assert.Equal(2, Count(loot, "TrophyDeer"));
        }

        [Fact]
        public void PlantingSpotsKeepTheirDistances()
        {
            var at = new Vector3(2800, 0, 0);
            var plant = World.Spawn("sapling_barley", at, typeof(Plant)).GetComponent<Plant>();
            // The existing barley has a grow radius of 2 m, and a raspberry bush stands 10 m
            // further along x.
            plant.m_growRadius = 2f;
            FarmIndex.Add(plant);
            FarmIndex.Add(World.Spawn("RaspberryBush", at + new Vector3(10, 0, 0), typeof(Pickable)).GetComponent<Pickable>());
            var carrot = new Sapling { Prefab = "sapling_carrot", GrowRadius = 1f };
            // A carrot with a 1 m radius is refused 1.9 m from the barley and allowed at 2.1 m, so
            // the barley's 2 m radius decides, not the sum of 3 m.
            Assert.False(FarmIndex.HasSpace(carrot, at + new Vector3(1.9f, 0, 0)));
            Assert.True(FarmIndex.HasSpace(carrot, at + new Vector3(2.1f, 0, 0)));
            // Near the bush the limit lies between 1.4 m and 1.6 m.
            Assert.False(FarmIndex.HasSpace(carrot, at + new Vector3(11.4f, 0, 0)));
            Assert.True(FarmIndex.HasSpace(carrot, at + new Vector3(11.6f, 0, 0)));
            // A reserved spot with a 1 m radius at 20 m also blocks a carrot 0.5 m from it.
            FarmIndex.Reserve(at + new Vector3(20, 0, 0), 1f);
            Assert.False(FarmIndex.HasSpace(carrot, at + new Vector3(20.5f, 0, 0)));
            Assert.Contains(World.Log(), l => l.EndsWith("Kvist: fast planting spot check: applied"));
        }

        [Fact]
        public void PovItemsGetTheirOwnCategories()
        {
            var ids = CategoryRegistry.Categories.Select(c => c.Id).ToList();
            // pov_maps must come right after valuables_boss in the category order.
            Assert.Equal(ids.IndexOf("valuables_boss") + 1, ids.IndexOf("pov_maps"));
            // Each of these PT_ prefabs maps to the category id at the same position in the first
            // array.
            Assert.Equal(new[] { "pov_runic_chest", "pov_scrolls", "pov_gems", "ore_coal", "metals_parts", "tools" },
                new[] { "PT_RuneOfInsight", "PT_RuneOpenGate", "PT_GemUncut_Red", "PT_OreIridium", "PT_CorruptedAzuriteDust", "PT_RuneChisel" }
                    .Select(p => CategoryRegistry.Of(p).Id));
        }

        [Fact]
        public void FileCategoryWithAPovIdWins()
        {
            // A file entry that reuses the id pov_maps replaces the built-in category's items with
            // MyMap, and other built-in pov categories such as pov_gems remain.
            var parsed = CategoryYaml.Parse("- id: pov_maps\n  name: My Maps\n  area: Maps\n  items: [MyMap]\n");
            Assert.Equal(new[] { "MyMap" }, Assert.Single(parsed, c => c.Id == "pov_maps").Items);
            Assert.Contains(parsed, c => c.Id == "pov_gems");
        }

        [Fact]
        public void RunicAnvilAndChestTakeDeliveriesIntoTheirStock()
        {
            var at = new Vector3(3000, 0, 0);
            var ai = Kvist(at, out _);
            var anvil = Chest<Container>(at + new Vector3(2, 0, 0), "pov_runic_anvil");
            var stock = anvil.gameObject.AddComponent<Anvil.Store>();
            // The anvil's store starts with 12 fire glyphs.
            stock.Commit(new Dictionary<string, long> { ["PT_GlyphFire"] = 12 }, "");
            var chest = Chest<Container>(at + new Vector3(4, 0, 0), "pov_runic_chest");
            var vault = chest.gameObject.AddComponent<RuneChest.Store>();
            var warden = Item("PT_GlyphWarden", 1);
            // Marked as a quest item through the shared data, so the warden glyph must stay with
            // the worker.
            warden.m_shared.m_questItem = true;
            ai.Carry.AddItem(Item("PT_GlyphFire", 20));
            ai.Carry.AddItem(Item("PT_RuneOfInsight", 5));
            ai.Carry.AddItem(warden);
            ai.OfferSorting();
            Engine.Frame();
            // The 20 delivered glyphs add to the 12 for 32, the 5 runes go into the chest's vault,
            // both inventories stay empty, and only the warden glyph is still carried.
            Assert.Equal(32, stock.Copy()["PT_GlyphFire"]);
            Assert.Equal(5, (int)vault.Copy()["PT_RuneOfInsight"].Count);
            Assert.Equal(0, anvil.GetInventory().NrOfItems() + chest.GetInventory().NrOfItems());
            Assert.Same(warden, Assert.Single(ai.Carry.GetAllItems()));
        }
    }
}
