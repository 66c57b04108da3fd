using System.Linq;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using ItemDrawers.Game;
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
            var known = ZNetScene.instance.GetPrefab(name);
            if (known) return known;
            var p = new GameObject(name);
            p.transform.SetParent(Engine.PrefabRoot.transform, false);
            p.AddComponent<ZNetView>();
            var shared = p.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = maxStack;
            ZNetScene.instance.AddPrefab(p);
            return p;
        }

        public static ItemData Item(string prefab, int stack, int maxStack = 50)
        {
            var drop = Prefab(prefab, maxStack).GetComponent<ItemDrop>();
            return new ItemData { m_dropPrefab = drop.gameObject, m_shared = drop.m_itemData.m_shared, m_stack = stack };
        }

        public static T Chest<T>(Vector3 at, string label, params ItemData[] items) where T : Container
        {
            var c = World.Spawn("piece_chest_wood", at, typeof(ZNetView), typeof(T)).GetComponent<T>();
            if (label != null) ChestLabel.Set(c, label);
            foreach (var i in items) c.GetInventory().AddItem(i);
            return c;
        }

        public static DrawerComponent Drawer(Vector3 at, string label, string assigned)
        {
            var d = Chest<DrawerComponent>(at, label);
            if (assigned != null) d.Assign(assigned);
            return d;
        }

        public static SorterAI Kvist(Vector3 at, out SorterStation station)
        {
            station = World.Spawn("kvist_station", at, typeof(SorterStation)).GetComponent<SorterStation>();
            return World.Spawn("Kvist", at, typeof(SorterAI)).GetComponent<SorterAI>();
        }

        private static int Count(Container c, string prefab) => SorterAI.Count(c, prefab);

        [Fact]
        public void SortsIntoTheDrawerAssignedToTheItemFirst()
        {
            var at = new Vector3(1000, 0, 0);
            var ai = Kvist(at, out _);
            var chest = Chest<Container>(at + new Vector3(2, 0, 0), "wood", Item("Wood", 5));
            var unassigned = Drawer(at + new Vector3(0.5f, 0, 0), "wood", null);
            var foreign = Drawer(at + new Vector3(1, 0, 0), "wood", "FineWood");
            var own = Drawer(at + new Vector3(8, 0, 0), "wood", "Wood");
            ai.Carry.AddItem(Item("Wood", 10));
            Assert.Equal(10, ai.OfferSorting());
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
            var cooked = Item("Wood", 4);
            cooked.m_customData["pt.food.bonus"] = "1.2";
            ai.Carry.AddItem(cooked);
            ai.Carry.AddItem(Item("SwordIron", 1, maxStack: 1));
            ai.OfferSorting();
            Assert.Equal(4, Count(chest, "Wood"));
            Assert.Equal(1, Count(rack, "SwordIron"));
            Assert.Equal(0, drawer.GetInventory().NrOfItems() + swordDrawer.GetInventory().NrOfItems());
        }

        [Fact]
        public void HandPickedKilnsStopAtTheCoalStock()
        {
            var ai = Kvist(new Vector3(1400, 0, 0), out var station);
            var stock = Chest<Container>(new Vector3(1402, 0, 0), "ore_coal", Item("Coal", 50), Item("Coal", 30), Item("Wood", 10));
            var kiln = Chest<Container>(new Vector3(1404, 0, 0), null);
            station.Chests.Add(stock);
            station.Kilns.Add(kiln);
            station.HandPicked.Add("Kilns");
            station.Set(SorterStation.Num.CoalStock, 50);
            Assert.False(ai.OfferSmelting());
            Assert.Equal(0, Count(kiln, "Wood"));
            stock.GetInventory().RemoveItem(stock.GetInventory().GetAllItems()[0], 50);
            Assert.True(ai.OfferSmelting());
            Assert.Equal(1, Count(kiln, "Wood"));
            Assert.Contains(World.Log(), l => l.EndsWith("Kvist: coal stock: applied (2 sites)"));
        }
    }
}
