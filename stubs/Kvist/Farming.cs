// Stand-in for the Kvist add-on: farming knowledge (what is planting stock, what animals eat, what
// grows where) and the indexes of planted plants and crops that planting spots are checked against.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GreydwarfSorter.Farming
{
    /// <summary>What an item plants: the piece it becomes, its biome and the room it needs.</summary>
    public class Sapling
    {
        public string Prefab;
        public Heightmap.Biome Biome;
        public float GrowRadius;
        public bool Tree;
    }

    public static class CropBook
    {
        private static readonly Dictionary<string, Sapling> book = new Dictionary<string, Sapling>
        {
            ["Barley"] = new Sapling { Prefab = "sapling_barley", Biome = Heightmap.Biome.Plains, GrowRadius = 0.5f },
            ["Flax"] = new Sapling { Prefab = "sapling_flax", Biome = Heightmap.Biome.Plains, GrowRadius = 0.5f },
            ["CarrotSeeds"] = new Sapling { Prefab = "sapling_carrot", Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, GrowRadius = 0.5f },
            ["TurnipSeeds"] = new Sapling { Prefab = "sapling_turnip", Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp, GrowRadius = 0.5f },
            ["PineCone"] = new Sapling { Prefab = "PineTree_Sapling", Biome = Heightmap.Biome.BlackForest, GrowRadius = 2f, Tree = true },
            ["BeechSeeds"] = new Sapling { Prefab = "Beech_Sapling", Biome = Heightmap.Biome.Meadows, GrowRadius = 2f, Tree = true },
        };

        /// <summary>Items Kvist plants with.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPlantingStock(string prefab) => book.ContainsKey(prefab);
        public static Sapling SaplingFor(string prefab) => book.TryGetValue(prefab, out var s) ? s : null;
    }

    public static class Herd
    {
        private static readonly Dictionary<string, string[]> diets = new Dictionary<string, string[]>
        {
            ["Lox"] = new[] { "Cloudberry", "Barley" },
            ["Boar"] = new[] { "Raspberry", "Blueberries", "Carrot", "Turnip", "Mushroom" },
            ["Chicken"] = new[] { "Barley", "Carrot", "Turnip", "Flax" },
        };

        /// <summary>What this animal eats, in the order Kvist tries it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> Diet(Character animal) =>
            diets.TryGetValue(Utils.GetPrefabName(animal.gameObject), out var d) ? d.ToList() : new List<string>();
    }

    public static class FarmIndex
    {
        private static readonly List<Plant> _plants = new List<Plant>();
        private static readonly List<Pickable> _crops = new List<Pickable>();
        /// <summary>Spots workers are about to plant, with the room each needs.</summary>
        private static readonly List<(Vector3 pos, float radius)> _reserved = new List<(Vector3, float)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(Plant plant) { if (plant) _plants.Add(plant); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(Pickable crop) { if (crop) _crops.Add(crop); }
        public static void Reserve(Vector3 pos, float radius) { _reserved.Add((pos, radius)); }

        public static bool Occupied(Vector3 pos, float r) => _reserved.Any(s => Utils.DistanceXZ(s.pos, pos) < Mathf.Max(r, s.radius));
        public static bool IsBush(string prefab) => prefab.EndsWith("Bush");

        /// <summary>No plant or crop too close: a plant needs its grow radius, a bush 1.5 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasSpace(Sapling s, Vector3 pos)
        {
            if (Occupied(pos, s.GrowRadius)) return false;
            foreach (var p in _plants)
            {
                if (!p) continue;
                if (Utils.DistanceXZ(p.transform.position, pos) < Mathf.Max(s.GrowRadius, p.m_growRadius)) return false;
            }
            foreach (var c in _crops)
            {
                if (!c) continue;
                float lim = IsBush(Utils.GetPrefabName(c.gameObject)) ? Mathf.Max(s.GrowRadius, 1.5f) : s.GrowRadius;
                if (Utils.DistanceXZ(c.transform.position, pos) < lim) return false;
            }
            return true;
        }

        /// <summary>Why the sapling can't go here (null when it can): a biome of None grows anywhere.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string WhyNot(Sapling s, Vector3 pos, Heightmap.Biome here)
        {
            if (s == null) return "nothing to plant";
            if (s.Biome != Heightmap.Biome.None && (s.Biome & here) == 0) return "wrong biome";
            if (!HasSpace(s, pos)) return "no space";
            return null;
        }

        /// <summary>The first spot, on a 1 m grid around center, where the sapling can go.</summary>
        public static Vector3? FindSpot(Sapling s, Vector3 center, float radius, Heightmap.Biome here)
        {
            for (float x = -radius; x <= radius; x++)
                for (float z = -radius; z <= radius; z++)
                {
                    var pos = center + new Vector3(x, 0f, z);
                    if (WhyNot(s, pos, here) == null) return pos;
                }
            return null;
        }
    }

    public static class TreeIndex
    {
        public static readonly List<Plant> Planted = new List<Plant>();

        /// <summary>Tree saplings only go in their biome; a biome of None grows anywhere.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanPlant(Sapling s, Heightmap.Biome here) =>
            s != null && (s.Biome == Heightmap.Biome.None || (s.Biome & here) != 0);
    }
}
