// Stand-in for the Kvist add-on: the station (the nest with its K-window numbers, chests, kilns and
// routes) and the worker's tasks: sorting, re-sorting, smelting, feeding, fetching, planting, and
// finding snow and things to use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using Object = UnityEngine.Object;

namespace GreydwarfSorter.Pieces
{
    public class SorterStation : MonoBehaviour
    {
        /// <summary>The numbers set in the station's K window.</summary>
        public enum Num { SeedReserve, CoalStock }

        private readonly Dictionary<Num, int> numbers = new Dictionary<Num, int>();
        /// <summary>Chests the station's stock is kept in.</summary>
        public List<Container> Chests = new List<Container>();
        public List<Container> Kilns = new List<Container>();
        /// <summary>Items sent to given chests whatever their category (prefab name to chests).</summary>
        public Dictionary<string, List<Container>> Routes = new Dictionary<string, List<Container>>();
        /// <summary>Tasks the player picked by hand; they run even when not needed.</summary>
        public HashSet<string> HandPicked = new HashSet<string>();

        public int Get(Num n) => numbers.TryGetValue(n, out int v) ? v : 0;
        public void Set(Num n, int value) { numbers[n] = value; }
        public List<Container> RoutesFor(string prefab) => Routes.TryGetValue(prefab, out var r) ? r : new List<Container>();
    }
}

namespace GreydwarfSorter.Worker
{
    public class SorterAI : MonoBehaviour
    {
        public const int FeedAmount = 5;
        public const float SnowRange = 40f;
        private SorterStation _station;
        private readonly Dictionary<string, float> _foodUsedAt = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _refetchBlockedUntil = new Dictionary<string, float>();
        /// <summary>What Kvist carries.</summary>
        public Inventory Carry = new Inventory("Kvist", 4, 2);
        /// <summary>Moves chosen in the task passes; Kvist carries them out in his next step.</summary>
        private readonly List<Func<int>> _chosen = new List<Func<int>>();

        /// <summary>Kvist works for the nearest station.</summary>
        private void Awake()
        {
            _station = Object.FindObjectsOfType<SorterStation>()
                .OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
        }

        /// <summary>Kvist's step: the moves chosen since the last step, in the order chosen.</summary>
        private void Update()
        {
            foreach (var move in _chosen) move();
            _chosen.Clear();
        }

        public static int Count(Container c, string prefab)
        {
            int n = 0;
            foreach (var it in c.GetInventory().GetAllItems())
                if (ItemClassifier.PrefabName(it) == prefab) n += it.m_stack;
            return n;
        }

        public int CountStock(SorterStation station, string prefab) => station.Chests.Where(c => c).Sum(c => Count(c, prefab));
        public int Num(SorterStation.Num n) => _station ? _station.Get(n) : 0;

        // ---- sorting

        /// <summary>The chest this item is routed to, if one of them has room.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Container RoutedTarget(ItemData item)
        {
            foreach (Container c in _station.RoutesFor(ItemClassifier.PrefabName(item)))
            {
                if (ContainerAccess.SpaceFor(c.GetInventory(), item) > 0) return c;
            }
            return null;
        }

        /// <summary>
        /// Chooses where what Kvist carries goes: routed items to their chest, the rest by category.
        /// Returns how many items are to go; his next step claims free chests and puts them in, and leaves
        /// out an item whose free chest another category claimed in that step.
        /// </summary>
        public int OfferSorting()
        {
            int chosen = 0;
            foreach (var item in Carry.GetAllItems().ToList())
            {
                Container to = RoutedTarget(item);
                var cat = to ? null : ItemClassifier.Classify(item);
                if (cat != null) to = ChestIndex.FindTarget(cat, item, _station.transform.position, ChestIndex.Radius, transform.position, null);
                if (!to) continue;
                chosen += item.m_stack;
                _chosen.Add(() =>
                {
                    if (cat != null && ChestIndex.IsFree(to)) ChestIndex.Claim(to, cat);
                    else if (cat != null && ChestLabel.Get(to) != cat.Id && !ChestIndex.IsLoot(to)) return 0;
                    return ContainerAccess.Move(Carry, ContainerAccess.Open(to), item, to.transform.position, item.m_stack);
                });
            }
            return chosen;
        }

        /// <summary>A nearby chest of the same label holds more of the item than chest does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Misplaced(List<Container> near, Container chest, string label, ItemData item, out Container to)
        {
            string prefab = ItemClassifier.PrefabName(item);
            int best = Count(chest, prefab);
            to = null;
            foreach (var o in near.Where(x => x && !ChestIndex.IsBlacklisted(x)))
            {
                if (o == chest || ChestLabel.Get(o) != label) continue;
                int n = Count(o, prefab);
                if (n > best) { best = n; to = o; }
            }
            return to != null;
        }

        /// <summary>One re-sort check: picks the first part-stack that belongs with a bigger one elsewhere.</summary>
        public bool OfferResort(out Container from, out ItemData item, out Container to)
        {
            var near = ChestIndex.Labelled(_station.transform.position, ChestIndex.Radius);
            foreach (var c in near)
            {
                if (!c || ChestIndex.IsBlacklisted(c)) continue;
                string label = ChestLabel.Get(c);
                if (label == null) continue;
                foreach (var it in c.GetInventory().GetAllItems())
                    if (it.m_stack < it.m_shared.m_maxStackSize && Misplaced(near, c, label, it, out to)) { from = c; item = it; return true; }
            }
            from = null; item = null; to = null;
            return false;
        }

        // ---- smelting

        public bool CoalShort() => CountStock(_station, "Coal") < Num(SorterStation.Num.CoalStock);
        public bool ChosenByHand(string task) => _station.HandPicked.Contains(task);

        /// <summary>
        /// The Kilns task: wood is chosen for the kilns while coal is short of the station's coal stock, or
        /// always when the player picked the task by hand; Kvist's next step puts it in. True while the
        /// task stays on offer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OfferSmelting()
        {
            bool coalShort = CoalShort();
            bool byHand = ChosenByHand("Kilns");
            int fed = 0;
            foreach (Container kiln in _station.Kilns)
            {
                if (!byHand && !coalShort) continue;
                fed += Stoke(kiln);
            }
            return fed > 0 || byHand;
        }

        private int Stoke(Container kiln)
        {
            foreach (var chest in _station.Chests)
                if (Count(chest, "Wood") > 0)
                {
                    var wood = chest.GetInventory().GetAllItems().First(i => ItemClassifier.PrefabName(i) == "Wood");
                    _chosen.Add(() => ContainerAccess.Move(chest.GetInventory(), kiln.GetInventory(), wood, kiln.transform.position, 1));
                    return 1;
                }
            return 0;
        }

        // ---- feeding and fetching

        /// <summary>
        /// Picks the food to give an animal: of its diet in stock, the one used least recently, keeping
        /// the seed reserve of planting stock; fetches it and returns it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string PlanFeeding(SorterStation station, Character animal)
        {
            int reserve = Math.Max(0, Num(SorterStation.Num.SeedReserve));
            string pick = null;
            float pickAt = float.MaxValue;
            foreach (string food in Herd.Diet(animal))
            {
                int have = CountStock(station, food);
                if (have <= 0) continue;
                if (CropBook.IsPlantingStock(food) && have <= reserve) continue;
                _foodUsedAt.TryGetValue(food, out float at);
                if (at < pickAt) { pickAt = at; pick = food; }
            }
            if (pick == null) return null;
            _foodUsedAt[pick] = Time.time;
            int take = CropBook.IsPlantingStock(pick) ? CountStock(station, pick) - reserve : FeedAmount;
            var chest = station.Chests.FirstOrDefault(c => c && Count(c, pick) > 0);
            if (chest) StartFetch(chest, pick, Math.Min(take, FeedAmount));
            return pick;
        }

        /// <summary>Takes up to amount of prefab from the chest into Kvist's hands; returns how many.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int StartFetch(Container from, string prefab, int amount)
        {
            if (_refetchBlockedUntil.TryGetValue(prefab, out float until) && until > Time.time) return 0;
            int taken = 0;
            foreach (var it in from.GetInventory().GetAllItems().Where(i => ItemClassifier.PrefabName(i) == prefab).ToList())
                if (taken < amount) taken += ContainerAccess.Move(from.GetInventory(), Carry, it, transform.position, amount - taken);
            return taken;
        }

        // ---- looking around

        private Component Nearest(Object[] found, float range)
        {
            Component best = null;
            foreach (Object o in found)
            {
                var c = o as Component;
                if (!c) continue;
                float d = Vector3.Distance(transform.position, c.transform.position);
                if (d < range) { range = d; best = c; }
            }
            return best;
        }

        /// <summary>The nearest snow pile to clear.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SnowDestruction ScanSnow() => (SnowDestruction)Nearest(Object.FindObjectsOfType(typeof(SnowDestruction)), SnowRange);

        /// <summary>When stuck: the nearest thing of this kind (a door) within range to use from afar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Component UseFromAfar(Type kind, float range) => Nearest(Object.FindObjectsOfType(kind), range);

        // ---- planting

        /// <summary>Plants a crop for the player whose game runs Kvist.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Piece PlantOne(Sapling s, Vector3 pos, long creator)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(s.Prefab), pos, Quaternion.identity);
            Piece piece = go.GetComponent<Piece>();
            piece.m_creator = creator;
            FarmIndex.Add(piece.GetComponent<Plant>());
            return piece;
        }

        /// <summary>Plants a tree sapling for the player whose game runs Kvist.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Piece PlaceSapling(Sapling s, Vector3 pos, long creator)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(s.Prefab), pos, Quaternion.identity);
            Piece piece = go.GetComponent<Piece>();
            piece.m_creator = creator;
            TreeIndex.Planted.Add(piece.GetComponent<Plant>());
            return piece;
        }

        /// <summary>Plants what Kvist carries on the first free spots around the station; returns the pieces.</summary>
        public List<Piece> OfferPlanting(Heightmap.Biome here)
        {
            var planted = new List<Piece>();
            long creator = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
            foreach (var item in Carry.GetAllItems().ToList())
            {
                var s = CropBook.SaplingFor(ItemClassifier.PrefabName(item));
                if (s == null) continue;
                bool tree = s.Tree;
                if (tree && !TreeIndex.CanPlant(s, here)) continue;
                Vector3? spot = FarmIndex.FindSpot(s, _station.transform.position, 10f, here);
                if (spot == null) continue;
                planted.Add(tree ? PlaceSapling(s, spot.Value, creator) : PlantOne(s, spot.Value, creator));
                Carry.RemoveItem(item, 1);
            }
            return planted;
        }
    }
}
