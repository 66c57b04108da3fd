/*
 * Patches a sorter worker loaded from the passed assembly so that a seed reserve is held back when
 * animals are fed and when items are fetched from its station. Apply resolves the private members
 * it needs by reflection, checks that the feeding planner still makes exactly two planting-stock
 * calls, then installs the patches. Around the feeding planner, the prefix stores the worker and
 * station in thread-static fields, the diet postfix reads them to rank food by stock, and the
 * finalizer clears them. The fetch prefix works on its own and cuts each fetch request down to the
 * stock above the reserve.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using static System.Reflection.BindingFlags;

namespace ValsaNor
{
    // keep a seed reserve when feeding and on station fetches
    public static class KvistReserveFix
    {
        // reflection handles: sorter's private API
        private static MethodInfo mCount;                    // SorterAI.CountStock(station, prefab)
        private static MethodInfo mNum;                      // SorterAI.Num(SorterStation.Num)
        private static MethodInfo mIsPlanting;               // CropBook.IsPlantingStock
        private static FieldInfo fStation;                   // SorterAI._station
        private static FieldInfo fUsedAt;                    // SorterAI._foodUsedAt
        /// <summary>
        /// Left null when the field is absent or is not a string-to-float dictionary; in that case
        /// FetchPrefix trims requests but writes no refetch block.
        /// </summary>
        private static FieldInfo fBlocked;                   // SorterAI._refetchBlockedUntil (nullable)
        private static object seedReserveNum;                // SorterStation.Num.SeedReserve value

        // context for the diet postfix
        [ThreadStatic] private static object ctxAi;
        /// <summary>
        /// PlanPrefix sets these and PlanFinalizer clears them, so DietPostfix only finds them
        /// while a feeding plan runs on the same thread; any other diet call sees null and leaves
        /// its result alone.
        /// </summary>
        [ThreadStatic] private static object ctxStation;

        public static string Apply(Assembly kv)
        {
            Type tSorter = kv.GetType("GreydwarfSorter.Worker.SorterAI", true);
            Type tStation = kv.GetType("GreydwarfSorter.Pieces.SorterStation", true);
            Type tNum = kv.GetType("GreydwarfSorter.Pieces.SorterStation+Num", true);
            // Enum.Parse throws if the member is gone, which aborts Apply the same way the
            // missing-member checks below do.
            seedReserveNum = Enum.Parse(tNum, "SeedReserve");

            mCount = tSorter.GetMethod("CountStock", Public | NonPublic | Instance | Static, null, new[] { tStation, typeof(string) }, null)
                     ?? throw new Exception("SorterAI.CountStock missing");
            mNum = tSorter.GetMethod("Num", Public | NonPublic | Instance | Static, null, new[] { tNum }, null)
                   ?? throw new Exception("SorterAI.Num missing");
            fStation = tSorter.GetField("_station", Public | NonPublic | Instance | Static) ?? throw new Exception("SorterAI._station missing");
            fUsedAt = tSorter.GetField("_foodUsedAt", Public | NonPublic | Instance | Static) ?? throw new Exception("SorterAI._foodUsedAt missing");
            // DietPostfix casts this field straight to this dictionary type, so a different type
            // stops the patch here instead of failing on every feed.
            if (fUsedAt.FieldType != typeof(Dictionary<string, float>))
                throw new Exception("SorterAI._foodUsedAt changed");
            fBlocked = tSorter.GetField("_refetchBlockedUntil", Public | NonPublic | Instance | Static); // guarded: may be absent
            if (fBlocked != null && fBlocked.FieldType != typeof(Dictionary<string, float>))
                fBlocked = null;

            mIsPlanting = kv.GetType("GreydwarfSorter.Farming.CropBook", true)
                          .GetMethod("IsPlantingStock", Public | NonPublic | Instance | Static, null, new[] { typeof(string) }, null)
                          ?? throw new Exception("CropBook.IsPlantingStock missing");

            // feeding: the reserve applies to all food, not only planting stock
            MethodInfo plan = tSorter.GetMethod("PlanFeeding", Public | NonPublic | Instance | Static)
                              ?? throw new Exception("SorterAI.PlanFeeding missing");
            MethodInfo diet = kv.GetType("GreydwarfSorter.Farming.Herd", true)
                              .GetMethod("Diet", Public | NonPublic | Instance | Static, null, new[] { typeof(Character) }, null)
                              ?? throw new Exception("Herd.Diet missing");
            MethodInfo startFetch = tSorter.GetMethod("StartFetch", Public | NonPublic | Instance | Static, null, new[] { typeof(Container), typeof(string), typeof(int) }, null)
                                    ?? throw new Exception("SorterAI.StartFetch missing");
            // The transpiler rewrites only the first of these calls, so Apply refuses to patch
            // unless the body holds exactly two, and reports the count it found.
            int planCalls = PatchProcessor.GetOriginalInstructions(plan).Count(ci => ci.Calls(mIsPlanting));
            if (planCalls != 2)
                throw new Exception("PlanFeeding changed (" + planCalls + " reserve checks)");

            // The finalizer runs after the planner even when it throws, so the context stored by
            // the prefix is cleared on every exit.
            Plugin.Harmony.Patch(plan,
                prefix: new HarmonyMethod(typeof(KvistReserveFix), nameof(PlanPrefix)),
                transpiler: new HarmonyMethod(typeof(KvistReserveFix), nameof(PlanTranspile)),
                finalizer: new HarmonyMethod(typeof(KvistReserveFix), nameof(PlanFinalizer)));
            Plugin.Harmony.Patch(diet, postfix: new HarmonyMethod(typeof(KvistReserveFix), nameof(DietPostfix)));
            Plugin.Harmony.Patch(startFetch, prefix: new HarmonyMethod(typeof(KvistReserveFix), nameof(FetchPrefix)));

            return "applied (feeding reserve for all food, most plentiful first; reserve on station fetches)";
        }

        // --- feeding: reserve a seed amount against all food ---
        public static IEnumerable<CodeInstruction> PlanTranspile(IEnumerable<CodeInstruction> ins)
        {
            // Only the first matching call is replaced; later planting-stock checks in the planner
            // keep the real test.
            bool done = false;
            foreach (var ci in ins)
            {
                if (!done && ci.Calls(mIsPlanting))
                {
                    done = true;
                    // Always takes the same string argument, so the stack stays balanced; the
                    // check now passes for every prefab, and the reserve logic behind it covers
                    // all food.
                    ci.operand = AccessTools.Method(typeof(KvistReserveFix), nameof(Always));
                }
                yield return ci;
            }
        }
        public static bool Always(string prefab) { return true; }

        /// <summary>
        /// __0 is the planner's first argument, taken as the station that CountStock needs later.
        /// </summary>
        public static void PlanPrefix(object __instance, object __0) { ctxAi = __instance; ctxStation = __0; }
        public static Exception PlanFinalizer(Exception __exception) { ctxAi = null; ctxStation = null; return __exception; }

        // most plentiful first: store each food's negated station count as its last-used time
        public static void DietPostfix(List<string> __result)
        {
            var ai = ctxAi; var station = ctxStation;
            // Returns quietly outside a feeding plan or when the diet is null.
            if (ai == null || station == null || __result == null) return;
            // Any reflection or cast failure is swallowed; entries already written stay, and the
            // diet list itself is never changed.
            try
            {
                // Each food's stored time becomes its negated stock: with 12 berries and 3 carrots
                // the values are -12 and -3, so the larger stock gets the earlier time.
                var used = (Dictionary<string, float>)fUsedAt.GetValue(ai);
                foreach (string prefab in __result)
                    used[prefab] = -(int)mCount.Invoke(ai, new object[] { station, prefab });
            }
            catch { }
        }

        // --- station fetches: keep the reserve in place ---
        public static void FetchPrefix(object __instance, string __1, ref int __2)
        {
            try
            {
                // Only positive requests for planting stock are trimmed; every other fetch passes
                // through unchanged.
                if (__2 <= 0 || string.IsNullOrEmpty(__1)
                    || !(bool)mIsPlanting.Invoke(null, new object[] { __1 })) return;

                // not a top-up: planting, sapling, mill and feeding callers
                foreach (var f in new StackTrace(1, false).GetFrames() ?? new StackFrame[0])
                {
                    // The stack walk skips this prefix's own frame; any caller whose method name
                    // contains one of these words keeps its full request.
                    string m = f.GetMethod()?.Name ?? string.Empty;
                    if (m.IndexOf("Plant", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.IndexOf("Sapling", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.IndexOf("Mill", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.IndexOf("Feed", StringComparison.OrdinalIgnoreCase) >= 0) return;
                }

                var station = fStation.GetValue(__instance);
                if (station == null) return;
                // A negative reserve setting counts as zero.
                int reserve = Math.Max(0, (int)mNum.Invoke(__instance, new object[] { seedReserveNum }));
                int count = (int)mCount.Invoke(__instance, new object[] { station, __1 });
                // Example: 10 in stock with a reserve of 4 gives a surplus of 6, so a request for
                // 8 becomes 6; with 3 in stock the surplus is 0 and the request becomes 0.
                int surplus = Math.Max(0, count - reserve);
                if (__2 > surplus) __2 = surplus;
                // When nothing is above the reserve, the item is written into the blocked map with
                // a time 60 seconds of game time ahead.
                if (surplus == 0 && fBlocked != null)
                    ((Dictionary<string, float>)fBlocked.GetValue(__instance))[__1] = Time.time + 60f;
            }
            catch { }
        }
    }
}
