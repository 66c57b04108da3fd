using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // Lets stacks of PoV food merge even when their food stat keys differ: PoV's SameData is
    // overruled for food whose other data matches, and the merged stack gets the food stats
    // averaged by stack size.
    public static class FoodMergeFix
    {
        /// <summary>
        /// Without a PoV Bookkeeping method, only pt.born and pt.bonus count as bookkeeping keys
        /// and are ignored in the comparison.
        /// </summary>
        static bool IsBook(string k) =>
            bookkeeping != null ? bookkeeping(k) : k == "pt.born" || k == "pt.bonus";

        static bool Has(Dictionary<string, string> d, string k) => d != null && d.ContainsKey(k);

        // Patches PoV's SameData and every Inventory add/move method that takes an item.
        public static string Apply(Assembly pov)
        {
            // Both lookups throw when PoV lacks the type or SameData, so Apply fails outright
            // rather than patching only part of it. Bookkeeping is optional.
            var stack = pov.GetType("PassiveTree.StackRules", true);
            var same = stack.GetMethod("SameData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) }, null)
                ?? throw new Exception("StackRules.SameData missing");
            var book = stack.GetMethod("Bookkeeping", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(string) }, null);
            // When PoV offers its own Bookkeeping rule, it decides which keys are ignored.
            if (book != null) bookkeeping = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), book);

            Plugin.Harmony.Patch(same, postfix: new HarmonyMethod(typeof(FoodMergeFix), nameof(SamePostfix)));
            int points = 0;
            // Every overload of the two names that takes an ItemData is patched. The finalizer,
            // unlike a postfix, also runs when the method throws, so depth always comes back down.
            foreach (var m in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "AddItem" && m.Name != "MoveItemToThis") continue;
                if (!m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                Plugin.Harmony.Patch(m, prefix: new HarmonyMethod(typeof(FoodMergeFix), nameof(Enter)),
                    finalizer: new HarmonyMethod(typeof(FoodMergeFix), nameof(Leave)));
                points++;
            }
            if (points == 0) throw new Exception("Inventory.AddItem not found");
            return "applied (" + points + " merge points)";
        }

        static bool Merged(string k) => k == Fresh || Array.IndexOf(Avg, k) >= 0;

        // Food of the same name, quality and variant is mergeable when every key other than the
        // bookkeeping and averaged ones matches exactly; a one-sided fresh mark additionally needs
        // the same known crafter.
        static bool Mergeable(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Items without a positive food value are never merged here.
            if (a.m_shared == null || b.m_shared == null || a.m_shared.m_food <= 0f) return false;
            if (a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_variant != b.m_variant)
                return false;
            var da = a.m_customData; var db = b.m_customData;
            bool food = false;
            // Even with neither averaged key present, the pair still goes on when only one side
            // carries the fresh mark.
            foreach (var k in Avg) if (Has(da, k) || Has(db, k)) food = true;
            if (!food && Has(da, Fresh) == Has(db, Fresh)) return false;   // PoV leaves stacks without its stat keys alone
            // These two passes make the remaining keys equal in both directions: the first
            // compares values, the second catches keys only b has. A null dictionary counts as
            // empty.
            if (da != null) foreach (var kv in da)
            {
                if (IsBook(kv.Key) || Merged(kv.Key)) continue;
                if (db == null || !db.TryGetValue(kv.Key, out string v) || v != kv.Value) return false;
            }
            if (db != null) foreach (var kv in db)
            {
                if (IsBook(kv.Key) || Merged(kv.Key)) continue;
                if (da == null || !da.ContainsKey(kv.Key)) return false;
            }
            if (Has(da, Fresh) != Has(db, Fresh) && (a.m_crafterID == 0 || a.m_crafterID != b.m_crafterID)) return false;
            return true;
        }

        /// <summary>
        /// A missing or unparsable value reads as 0.
        /// </summary>
        static float Val(Dictionary<string, string> d, string k) =>
            d != null && d.TryGetValue(k, out string s) && float.TryParse(s, Styles, Inv, out float f) ? f : 0f;

        public static void SamePostfix(ItemDrop.ItemData __0, ItemDrop.ItemData __1, ref bool __result)
        {
            // Only a false answer from PoV is revisited. An exception in Mergeable leaves that
            // false answer in place.
            if (__result || __0 == null || __1 == null || ReferenceEquals(__0, __1)) return;
            try
            {
                if (!Mergeable(__0, __1)) return;
                __result = true;
                if (depth <= 0) return;    // a food drag compared on its own, not an inventory merge point
                pending ??= new List<Pending>();
                // A pair is recorded once in either order, with both stack sizes as they stand at
                // comparison time.
                foreach (var p in pending)
                    if (ReferenceEquals(p.A, __0) && ReferenceEquals(p.B, __1)
                        || ReferenceEquals(p.A, __1) && ReferenceEquals(p.B, __0)) return;
                pending.Add(new Pending { A = __0, B = __1, SA = __0.m_stack, SB = __1.m_stack });
            }
            catch { }
        }

        public static void Enter() { depth++; }

        // On outermost exit, each recorded pair whose stack grew gets the food stats of both sides
        // averaged into the grown stack, weighted by its old size and the amount it gained.
        public static Exception Leave(Exception __exception)
        {
            // depth and pending are per thread, so nested merge points only count and settlement
            // waits for the outermost call. Clamping to 0 keeps a stray Leave from pushing depth
            // negative.
            if (--depth <= 0)
            {
                depth = 0;
                if (pending != null && pending.Count > 0)
                {
                    try { foreach (var p in pending) Settle(p); }
                    catch (Exception ex) { Plugin.Log.LogWarning("PoV food stack merge: " + ex.Message); }
                    // Cleared even when a Settle throws, so no pair carries over into the next
                    // merge point.
                    pending.Clear();
                }
            }
            // Returning __exception unchanged lets Harmony rethrow it.
            return __exception;
        }

        static void Settle(Pending p)
        {
            // Only the stack that grew takes the average. A wins when both grew.
            int ga = p.A.m_stack - p.SA, gb = p.B.m_stack - p.SB;
            ItemDrop.ItemData pr, lo; int ps, gain;
            if (ga > 0) { pr = p.A; lo = p.B; ps = p.SA; gain = ga; }
            else if (gb > 0) { pr = p.B; lo = p.A; ps = p.SB; gain = gb; }
            else return;            // neither stack grew: nothing to do
            pr.m_customData ??= new Dictionary<string, string>();
            var dp = pr.m_customData; var dl = lo.m_customData;
            float total = ps + gain;
            foreach (var k in Avg)
            {
                // Old size 10 at food 30, gaining 5 from a side at 60: (30*10 + 60*5) / 15 = 40. A
                // non-positive average drops the key. "R" with invariant culture lets Val read the
                // value back unchanged.
                float v = (Val(dp, k) * ps + Val(dl, k) * gain) / total;
                if (v > 0f) dp[k] = v.ToString("R", Inv); else dp.Remove(k);
            }
            // A fresh mark that only the losing side carried moves over.
            if (!Has(dp, Fresh) && Has(dl, Fresh)) dp[Fresh] = dl[Fresh];
        }

        const string Fresh = "pt.foodfresh";
        const System.Globalization.NumberStyles Styles = System.Globalization.NumberStyles.Float;
        static readonly IFormatProvider Inv = System.Globalization.CultureInfo.InvariantCulture;
        static readonly string[] Avg = { "pt.food", "pt.fooddur" };
        static Func<string, bool> bookkeeping;

        [ThreadStatic] static int depth;
        [ThreadStatic] static List<Pending> pending;
        class Pending { public ItemDrop.ItemData A, B; public int SA, SB; }
    }
}
