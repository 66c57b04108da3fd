/*
 * Redirects whole-scene FindObjectsOfType scans in two methods of a sorter type to walks over
 * ZNetScene's instance dictionary, which is read by reflection. Apply sets the field handles, then
 * transpilers replace the call in ScanSnow with Snow and the call in UseFromAfar with OfType. Both
 * fall back to the cached or full-scene result when the scene is missing or an exception occurs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    public static class KvistScanFix
    {
        private static FieldInfo fInst;
        private static FieldInfo fNamed;
        private static HashSet<int> snowPrefabs;

        public static string Apply(Assembly kvist)
        {
            fInst = AccessTools.Field(typeof(ZNetScene), "m_instances");
            fNamed = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            if (fInst == null || fNamed == null) throw new Exception("ZNetScene fields changed");
            var sorter = kvist.GetType("GreydwarfSorter.Worker.SorterAI", true);
            int patched = 0;
            Plugin.Patch(AccessTools.Method(sorter, "ScanSnow"), "TSnow", typeof(KvistScanFix), 1, ref patched);
            Plugin.Patch(AccessTools.Method(sorter, "UseFromAfar"), "TType", typeof(KvistScanFix), 1, ref patched);
            return "applied";
        }

        private static bool Alive(SnowDestruction[] a)
        {
            // Unity's bool conversion is false for destroyed objects, so one destroyed entry
            // invalidates the cache. An empty array counts as alive.
            foreach (var s in a) if (!s) return false;
            return true;
        }

        private static Dictionary<ZDO, ZNetView> Instances()
        {
            var z = ZNetScene.instance;
            if (!z) return null;
            return fInst.GetValue(z) as Dictionary<ZDO, ZNetView>;
        }

        private static SnowDestruction[] snowCache = new SnowDestruction[0];
        private static float snowAt = -999f;
        private static float fallbackAt = -999f;

        public static SnowDestruction[] Snow()
        {
            // For example, if the cache was built at time 10.0 and is asked for again at 10.5 with
            // every entry alive, the cached array is returned unchanged.
            if (Time.time - snowAt < 1f && Alive(snowCache)) return snowCache;
            snowAt = Time.time;
            Dictionary<ZDO, ZNetView> inst;
            try
            {
                inst = Instances();
                if (inst == null) return snowCache = new SnowDestruction[0];
                // The set is built on the first call that finds a scene and is never reset here,
                // so it reflects the named prefabs at that moment.
                if (snowPrefabs == null)
                {
                    snowPrefabs = new HashSet<int>();
                    var named = fNamed.GetValue(ZNetScene.instance) as Dictionary<int, GameObject>;
                    if (named != null)
                        foreach (var kv in named)
                            if (kv.Value && kv.Value.GetComponentInChildren<SnowDestruction>(true)) snowPrefabs.Add(kv.Key);
                    Plugin.Log.LogInfo("Kvist scan fix: " + snowPrefabs.Count + " snow prefab(s) found");
                }
                if (snowPrefabs.Count == 0)
                {
                    // When no snow prefab is known, the full scene scan runs at most once every 60
                    // seconds, unless a cached object has been destroyed.
                    if (Time.time - fallbackAt > 60f || !Alive(snowCache))
                    {
                        fallbackAt = Time.time;
                        snowCache = UnityEngine.Object.FindObjectsOfType<SnowDestruction>();
                    }
                    return snowCache;
                }
                var list = new List<SnowDestruction>();
                foreach (var kv in inst)
                {
                    // Only entries whose ZDO prefab id is in the set are searched. The search
                    // includes child objects and skips inactive ones.
                    if (kv.Key == null || !kv.Value || !snowPrefabs.Contains(kv.Key.GetPrefab())) continue;
                    var s = kv.Value.GetComponentInChildren<SnowDestruction>();
                    if (s) list.Add(s);
                }
                return snowCache = list.ToArray();
            }
            catch { return snowCache; }
        }

        private static IEnumerable<CodeInstruction> TSnow(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var m = typeof(UnityEngine.Object).GetMethod("FindObjectsOfType", new Type[] { typeof(Type) });
            foreach (var ci in ins) {
                // FindObjectsOfType(Type) leaves its Type argument on the stack, and the Pop drops
                // it because Snow takes none. The returned SnowDestruction array fits where an
                // Object array is expected, and Hits counts each replacement per patched method.
                if (ci.opcode == OpCodes.Call && ci.operand is MethodInfo mi && mi == m) {
                    Plugin.Hits[original]++;
                    yield return new CodeInstruction(OpCodes.Pop);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(KvistScanFix), "Snow"));
                } else yield return ci;
            }
        }

        public static UnityEngine.Object[] OfType(Type t)
        {
            try
            {
                var inst = Instances();
                // Non-Component types cannot be found through a ZNetView, so those types and a
                // missing scene use the full scan.
                if (inst == null || t == null || !typeof(Component).IsAssignableFrom(t)) return UnityEngine.Object.FindObjectsOfType(t);
                var list = new List<UnityEngine.Object>();
                foreach (var kv in inst)
                {
                    if (!kv.Value) continue;
                    // GetComponent checks only the view's own object, so components on children or
                    // on non-networked objects are not returned.
                    var c = kv.Value.GetComponent(t);
                    if (c) list.Add(c);
                }
                return list.ToArray();
            }
            catch { return UnityEngine.Object.FindObjectsOfType(t); }
        }

        private static IEnumerable<CodeInstruction> TType(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var m = typeof(UnityEngine.Object).GetMethod("FindObjectsOfType", new Type[] { typeof(Type) });
            foreach (var ci in ins) {
                if (ci.opcode == OpCodes.Call && ci.operand is MethodInfo mi && mi == m)
                {
                    Plugin.Hits[original]++;
                    // OfType has the same signature, so the Type argument already on the stack
                    // passes straight through.
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(KvistScanFix), "OfType"));
                }
                else yield return ci;
            }
        }
    }
}
