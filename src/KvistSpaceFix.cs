using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValsaNor
{
    /// <summary>
    ///  Kvist Farm fix: FarmIndex.HasSpace is answered from a snapshot of planted plants and pickables kept in XZ grids.
    ///  FarmIndex.Occupied is still asked first; the snapshot walk then applies the same distance rules as the original.
    ///  The snapshot is rebuilt at most once per frame, or when FarmIndex.Add marks it dirty or the lists change size;
    ///  the bush flags are cached by instance id and flushed every 2 min. On any error the original check runs.
    /// </summary>
    public static class KvistSpaceFix
    {
        // The calls, field reads and float literals of the HasSpace body this fix mirrors, in order; any change disables the fix.
        private const string Expected =
            "GrowRadius Occupied _plants GetEnumerator get_Current op_Implicit get_transform get_position DistanceXZ GrowRadius m_growRadius Max MoveNext Dispose " +
            "_crops GetEnumerator get_Current op_Implicit get_gameObject GetPrefabName IsBush GrowRadius GrowRadius 1.5 Max get_transform get_position DistanceXZ MoveNext Dispose";

        /// <summary>
        /// Parallel lists: the id stored in plantGrid is the plant's index in plantSnap. cropGrid
        /// ids index both cropSnap and cropBush.
        /// </summary>
        private static readonly List<Plant> plantSnap = new List<Plant>();
        private static readonly List<Pickable> cropSnap = new List<Pickable>();
        private static readonly List<bool> cropBush = new List<bool>();
        private static readonly XZGrid plantGrid = new XZGrid(2f), cropGrid = new XZGrid(2f);
        /// <summary>
        /// Shared buffer for grid query results, reused by both walks in Blocked.
        /// </summary>
        private static readonly List<int> hits = new List<int>();

        private static readonly Dictionary<int, bool> bushById = new Dictionary<int, bool>();
        /// <summary>
        /// Starting at -999 makes the first Refresh flush the bush cache.
        /// </summary>
        private static float bushCacheAt = -999f;

        private static List<Plant> plants;
        private static List<Pickable> crops;
        private static Func<object, float> growRadius;
        private static Func<Vector3, float, bool> occupied;
        private static Func<Vector3, Vector3, float> distXZ;
        private static Func<string, bool> isBush;
        private static Func<GameObject, string> prefabName;
        /// <summary>
        /// This is the largest grow radius in the snapshot. It widens the plant query so no plant
        /// with a larger radius is missed.
        /// </summary>
        private static float maxPlantRadius;
        private static bool warned;

        // change markers: the frame and list sizes of the last rebuild, plus the dirty flag
        private static int builtFrame = -1, builtPlants = -1, builtCrops = -1;
        /// <summary>
        /// Starts true, so the first call always builds the snapshot.
        /// </summary>
        private static bool dirty = true;

        /// <summary>Replace FarmIndex.HasSpace with the fast version, plus mark the snapshot dirty after FarmIndex.Add.</summary>
        public static string Apply(Assembly kv)
        {
            var fi = kv.GetType("GreydwarfSorter.Farming.FarmIndex", true);
            var sap = kv.GetType("GreydwarfSorter.Farming.Sapling", true);
            var orig = AccessTools.Method(fi, "HasSpace", new[] { sap, typeof(Vector3) });
            if (orig == null || !orig.IsStatic || orig.ReturnType != typeof(bool))
                throw new Exception("FarmIndex.HasSpace changed");
            // the prefix mirrors the original body, so its references and literals must match exactly
            var seen = string.Join(" ", PatchProcessor.GetOriginalInstructions(orig)
                .Where(ci => ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Ldfld || ci.opcode == OpCodes.Ldsfld || ci.opcode == OpCodes.Ldc_R4)
                .Select(ci => ci.operand is MemberInfo m ? m.Name : Convert.ToString(ci.operand, CultureInfo.InvariantCulture)));
            if (seen != Expected)
                throw new Exception("FarmIndex.HasSpace changed");
            var plFld = AccessTools.Field(fi, "_plants");
            plants = plFld?.GetValue(null) as List<Plant> ?? throw new Exception("FarmIndex._plants missing");
            var crFld = AccessTools.Field(fi, "_crops");
            crops = crFld?.GetValue(null) as List<Pickable> ?? throw new Exception("FarmIndex._crops missing");

            // GrowRadius is read through a compiled accessor
            var rad = AccessTools.Field(sap, "GrowRadius");
            if (rad == null || rad.FieldType != typeof(float)) throw new Exception("Sapling.GrowRadius missing");
            var p = Expression.Parameter(typeof(object), "s");
            // Takes object, so the prefix can receive the sapling without naming its type.
            growRadius = Expression.Lambda<Func<object, float>>(Expression.Field(Expression.Convert(p, sap), rad), p).Compile();
            occupied = Del<Func<Vector3, float, bool>>(AccessTools.Method(fi, "Occupied", new[] { typeof(Vector3), typeof(float) }), "FarmIndex.Occupied");
            isBush = Del<Func<string, bool>>(AccessTools.Method(fi, "IsBush", new[] { typeof(string) }), "FarmIndex.IsBush");
            var utils = AccessTools.TypeByName("Utils") ?? throw new Exception("Utils missing");
            distXZ = Del<Func<Vector3, Vector3, float>>(AccessTools.Method(utils, "DistanceXZ", new[] { typeof(Vector3), typeof(Vector3) }), "Utils.DistanceXZ");
            prefabName = Del<Func<GameObject, string>>(AccessTools.Method(utils, "GetPrefabName", new[] { typeof(GameObject) }), "Utils.GetPrefabName");

            var self = typeof(KvistSpaceFix);
            Plugin.Harmony.Patch(orig, prefix: new HarmonyMethod(self, nameof(HasSpacePre)) { priority = Priority.Last });
            // Every overload named Add marks the snapshot dirty.
            foreach (var m in fi.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(mi => mi.Name == "Add"))
                Plugin.Harmony.Patch(m, postfix: new HarmonyMethod(self, nameof(Dirty)));

            return "applied";
        }

        private static D Del<D>(MethodInfo m, string what) where D : class
        {
            if (m == null || !m.IsStatic) throw new Exception(what + " missing");
            return Delegate.CreateDelegate(typeof(D), m) as D;
        }

        public static void Dirty() => dirty = true;

        /// <summary>
        /// Prefix for FarmIndex.HasSpace(sapling, position): answers from the snapshot and skips the original;
        /// on any error the original check runs instead.
        /// </summary>
        public static bool HasSpacePre(object __0, Vector3 __1, ref bool __result)
        {
            // A null sapling is left to the original.
            if (__0 == null) return true;
            try
            {
                float r = growRadius(__0);
                // Occupied is asked before the snapshot walk, in the same order as the original
                // body.
                if (occupied(__1, r)) { __result = false; return false; }
                Refresh();
                __result = !Blocked(__1, r);
                return false;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; Plugin.Log.LogWarning($"Kvist: fast planting spot check: fell back to Kvist's own check ({e.Message})"); }
                // Refresh may have thrown halfway, so the next call rebuilds instead of reusing a
                // partial snapshot.
                dirty = true;
                return true;
            }
        }

        private static void Refresh()
        {
            int f = Time.frameCount;
            // Within one frame, the snapshot is reused unless Add marked it dirty or a list
            // changed size. A same-size swap within the frame is not detected.
            if (!dirty && f == builtFrame && plants.Count == builtPlants && crops.Count == builtCrops) return;
            dirty = false; builtFrame = f; builtPlants = plants.Count; builtCrops = crops.Count;
            // bush flags cached by instance id, flushed every 2 minutes or past 50000 entries
            if (Time.time - bushCacheAt > 120f || bushById.Count > 50_000) { bushById.Clear(); bushCacheAt = Time.time; }
            plantSnap.Clear(); plantGrid.Clear(); maxPlantRadius = 0f;
            foreach (var p in plants)
            {
                // Destroyed entries are skipped. Each grid id is the snapshot index taken just
                // before the add, which keeps the two aligned.
                if (!p) continue;
                var pt = p.transform.position;
                plantGrid.Add(plantSnap.Count, pt.x, pt.z);
                plantSnap.Add(p);
                if (p.m_growRadius > maxPlantRadius) maxPlantRadius = p.m_growRadius;
            }
            cropSnap.Clear(); cropBush.Clear(); cropGrid.Clear();
            foreach (var c in crops)
            {
                if (!c) continue;
                // The bush flag is computed once per instance id until the cache is flushed.
                if (!bushById.TryGetValue(c.GetInstanceID(), out bool b)) bushById[c.GetInstanceID()] = b = isBush(prefabName(c.gameObject));
                var pt = c.transform.position;
                cropGrid.Add(cropSnap.Count, pt.x, pt.z);
                cropSnap.Add(c);
                cropBush.Add(b);
            }
        }

        /// <summary> Snapshot walk mirroring FarmIndex.HasSpace: a plant blocks when it is closer than
        /// max(sapling radius, plant grow radius); a pickable blocks when it is closer than the sapling radius,
        /// or closer than max(sapling radius, 1.5) if it's a bush.
        /// </summary>
        private static bool Blocked(Vector3 pos, float r)
        {
            // The query radius max(r, maxPlantRadius) is at least every plant's blocking distance.
            // For example, r = 1 with plants of radius 0.5 and 2.5 queries 2.5.
            plantGrid.Query(pos.x, pos.z, Mathf.Max(r, maxPlantRadius), hits);
            foreach (var i in hits)
            {
                var p = plantSnap[i];
                // Checked again because a plant can be destroyed after the snapshot was built in
                // the same frame. A distance exactly at the limit does not block.
                if (p && distXZ(p.transform.position, pos) < Mathf.Max(r, p.m_growRadius)) return true;
            }
            cropGrid.Query(pos.x, pos.z, Mathf.Max(r, 1.5f), hits);    // the query radius covers both the bush and the plain distance
            foreach (var i in hits)
            {
                var c = cropSnap[i];
                // For example, with r = 0.8 a bush blocks under 1.5 and a plain pickable under
                // 0.8.
                if (c && distXZ(c.transform.position, pos) < (cropBush[i] ? Mathf.Max(r, 1.5f) : r)) return true;
            }
            return false;
        }
    }
}
