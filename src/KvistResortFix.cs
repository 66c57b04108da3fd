using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValsaNor
{
    /// <summary>
    ///  Kvist Sorter fix.
    ///
    ///  During one task pass (the outermost SorterAI.Offer* call) the sorter's per-chest reads are memoized: item-prefab
    ///  counts per (chest, prefab), the chest label and the blacklist flag. The caches are cleared when the outermost
    ///  Offer* call is entered and again when it exits, so nothing outside a pass is answered from the cache.
    /// </summary>
    public static class KvistResortFix
    {
        private static readonly Dictionary<Container, Dictionary<string, int>> counts = new Dictionary<Container, Dictionary<string, int>>();
        private static readonly Dictionary<Container, string> labels = new Dictionary<Container, string>();
        private static readonly Dictionary<Container, bool> black = new Dictionary<Container, bool>();
        /// <summary>
        /// Nesting count of Offer* calls. At 0 no pass is running, and every prefix below lets the
        /// original method run.
        /// </summary>
        private static int depth;

        private static Func<ItemDrop.ItemData, string> prefabName;

        // Near memo; cleared when the outermost Offer* call ends.
        private static Func<Container, bool> lastPred;
        private static IEnumerable<Container> lastSrc;
        private static List<Container> lastList;

        /// <summary>Installs the patches and returns a short status line.</summary>
        public static string Apply(Assembly kv)
        {
            var sorter = kv.GetType("GreydwarfSorter.Worker.SorterAI", true);

            var count = AccessTools.Method(sorter, "Count", new[] { typeof(Container), typeof(string) });
            if (count == null || !count.IsStatic || count.ReturnType != typeof(int))
                throw new Exception("SorterAI.Count changed");

            var prefabM = AccessTools.Method(kv.GetType("GreydwarfSorter.Categories.ItemClassifier", true), "PrefabName", new[] { typeof(ItemDrop.ItemData) })
                          ?? throw new Exception("PrefabName missing");
            prefabName = (Func<ItemDrop.ItemData, string>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>), prefabM);

            var label = AccessTools.Method(kv.GetType("GreydwarfSorter.Chests.ChestLabel", true), "Get", new[] { typeof(Container) });
            var blk = AccessTools.Method(kv.GetType("GreydwarfSorter.Chests.ChestIndex", true), "IsBlacklisted", new[] { typeof(Container) });
            var fix = typeof(KvistResortFix);

            // A scan depth so a nested offer keeps the outer pass's caches.
            int patched = 0;
            foreach (var m in sorter.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // This keeps names of "Offer" plus an uppercase letter, such as OfferAll. It skips
                // "Offer" itself, lowercase continuations and open generic methods.
                if (m.Name.Length <= 5 || !m.Name.StartsWith("Offer") || !char.IsUpper(m.Name[5]) || m.ContainsGenericParameters) continue;
                // Leave is a finalizer, so depth still drops when an Offer* method throws. Without
                // that, depth would stay above zero and later calls would read stale caches.
                Plugin.Harmony.Patch(m, new HarmonyMethod(fix, nameof(Enter)), null, null, new HarmonyMethod(fix, nameof(Leave)));
                ++patched;
            }

            // The Misplaced transpiler stays only when it reports exactly one rewrite; otherwise it is removed again.
            var mis = AccessTools.Method(sorter, "Misplaced");
            bool hasMis = false;
            if (mis != null)
            {
                // This count is read back right after patching, so it has to start at zero.
                Plugin.Hits[mis] = 0;
                Plugin.Harmony.Patch(mis, null, null, transpiler: new HarmonyMethod(fix, nameof(TMisplaced)));
                hasMis = Plugin.Hits[mis] == 1;
                if (!hasMis) Plugin.Harmony.Unpatch(mis, HarmonyPatchType.Transpiler, Plugin.Harmony.Id);
            }

            // Priority.Last lets other mods' Count prefixes run before this one.
            Plugin.Harmony.Patch(count, new HarmonyMethod(fix, nameof(CountPre)) { priority = Priority.Last }); ++patched;
            int readers = 0;
            if (label != null && label.ReturnType == typeof(string))
            {
                Plugin.Harmony.Patch(label, new HarmonyMethod(fix, nameof(LabelPre)) { priority = Priority.Last }, new HarmonyMethod(fix, nameof(LabelPost)) { priority = Priority.Last });
                ++readers;
            }
            if (blk != null && blk.ReturnType == typeof(bool))
            {
                Plugin.Harmony.Patch(blk, new HarmonyMethod(fix, nameof(BlackPre)) { priority = Priority.Last }, new HarmonyMethod(fix, nameof(BlackPost)) { priority = Priority.Last });
                ++readers;
            }

            // For example, three Offer methods plus Count with both readers patched give "applied
            // (4 checks, neighbour list)".
            return string.Format("applied ({0} checks{1}{2})", patched, hasMis ? ", neighbour list" : string.Empty, readers < 2 ? ", counts only" : string.Empty);
        }

        /// <summary>Near-pass list memo: the same source and predicate return the same list until the task pass ends (see Leave).</summary>
        public static IEnumerable<Container> Near(IEnumerable<Container> src, Func<Container, bool> pred)
        {
            // Matching is by reference only. The same lambda instance and the same source object
            // get the first list back, even if the source's contents changed since. Leave clears
            // the memo.
            if (pred != null && ReferenceEquals(pred, lastPred) && ReferenceEquals(src, lastSrc) && lastList != null)
                return lastList;

            var list = new List<Container>();
            foreach (var c in src)
                if (pred(c)) list.Add(c);
            lastPred = pred;
            lastSrc = src;
            lastList = list;
            return list;
        }

        // The snapshot is per task pass: cleared on entering the outermost Offer* call and again when it exits.
        private static void Enter() { if (depth++ == 0) { counts.Clear(); labels.Clear(); black.Clear(); } }
        /// <summary>
        /// The clamp to zero keeps an unmatched Leave from driving depth negative. The Near memo is
        /// dropped only when the outermost call exits.
        /// </summary>
        private static Exception Leave(Exception __exception) { if (--depth <= 0) { depth = 0; counts.Clear(); labels.Clear(); black.Clear(); lastPred = null; lastSrc = null; lastList = null; } return __exception; }

        /// <summary>
        /// Harmony binds c and prefab by name, so they must match Count's parameter names.
        /// </summary>
        private static bool CountPre(Container c, string prefab, ref int __result)
        {
            if (depth == 0) return true;
            // Any exception here falls back to the original Count.
            try
            {
                // A null or destroyed chest counts as 0 without running the original.
                if (!c) { __result = 0; return false; }
                if (!counts.TryGetValue(c, out var d))
                {
                    var inv = c.GetInventory();
                    // A chest with no inventory is not cached, and the original answers.
                    if (inv == null) return true;
                    d = new Dictionary<string, int>();
                    // One walk fills the counts for every prefab in the chest, so later queries
                    // for other prefabs are lookups. For example, stacks of 50 and 20 of one
                    // prefab give 70.
                    foreach (var it in inv.GetAllItems())
                    {
                        var p = prefabName(it);
                        if (p == null) continue;
                        d.TryGetValue(p, out var n);
                        d[p] = n + it.m_stack;
                    }
                    counts[c] = d;
                }
                // A null prefab, or one not in the chest, counts as 0.
                __result = prefab != null && d.TryGetValue(prefab, out var cnt) ? cnt : 0;
                return false;
            }
            catch { return true; }
        }

        private static bool LabelPre(Container c, ref string __result, out bool __state)
        {
            __state = false;
            // __state tells the postfix that the value came from the cache, so it isn't stored
            // again.
            if (depth == 0 || !c || !labels.TryGetValue(c, out var l)) return true;
            __result = l; __state = true; return false;
        }

        private static void LabelPost(Container c, string __result, bool __state)
        {
            // The original's answer stands for the rest of the pass. A label change made during
            // the pass is not seen until the next pass.
            if (depth > 0 && !__state && c) labels[c] = __result;
        }

        private static bool BlackPre(Container c, ref bool __result, out bool __state)
        {
            __state = false;
            if (depth == 0 || !c || !black.TryGetValue(c, out var b)) return true;
            __result = b; __state = true; return false;
        }

        private static void BlackPost(Container c, bool __result, bool __state)
        {
            // The same rule applies here: the first blacklist answer in a pass is reused until the
            // pass ends.
            if (depth > 0 && !__state && c) black[c] = __result;
        }

        /// <summary>Transpiler for SorterAI.Misplaced (kept by Apply only when Plugin.Hits reports exactly one rewrite).</summary>
        private static IEnumerable<CodeInstruction> TMisplaced(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            // Each Enumerable.Where<Container>(source, predicate) call becomes Near, which takes the
            // same arguments, so the neighbour list is built once per pass.
            var near = AccessTools.Method(typeof(KvistResortFix), nameof(Near));

            foreach (var ci in ins)
                if (ci.operand is MethodInfo m && m.DeclaringType == typeof(System.Linq.Enumerable) && m.Name == "Where"
                    && m.GetParameters()[1].ParameterType == typeof(Func<Container, bool>))
                { ci.operand = near; Plugin.Hits[original]++; yield return ci; }
                else yield return ci;
        }
    }
}
