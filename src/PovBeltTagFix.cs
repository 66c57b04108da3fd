/*
 * Makes belts that the passed assembly's gear check treats as belts, but that are not in its own
 * belt list, act as belts. Their tag set gains "belt", and their food cells, potion cells and
 * capacity are filled in whenever the original result is zero or less. Apply resolves the members
 * by reflection and installs four postfixes. Each postfix asks Modded and then Cells, which
 * registers default food and potion entries once per prefab name and reads the value back. A
 * thread-static counter makes any patched method reached from inside one of these postfixes keep
 * its original result.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using static System.Reflection.BindingFlags;

namespace ValsaNor
{
    // PoV: belts from other mods are recognised as belts, with food and potion cells
    public static class PovBeltTagFix
    {
        // reflection handles: PathOfValheiman's belt-recognition path
        private static MethodInfo mIsBelt, mBeltsIs, mRegister, mValue;
        private static FieldInfo fFood, fPotion;
        private static FieldInfo fSet;

        // some belts have no cell metadata - register defaults once per prefab name
        private static readonly HashSet<string> registered = new HashSet<string>();
        // per-thread re-entrancy guard
        [ThreadStatic] private static int busy;

        public static string Apply(Assembly pov)
        {
            Type tTags = pov.GetType("PassiveTree.Loot.ItemTags", true);
            MethodInfo build = tTags.GetMethod("Build", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData) }, null)
                               ?? throw new Exception("ItemTags.Build missing");
            fSet = tTags.GetField("set", Public | NonPublic | Instance)
                   ?? throw new Exception("ItemTags.set missing");
            // Postfix casts this field straight to HashSet<string>, so a type change stops the
            // patch here.
            if (fSet.FieldType != typeof(HashSet<string>))
                throw new Exception("ItemTags.set changed");
            mIsBelt = pov.GetType("PassiveTree.Gear.State", true).GetMethod("IsBelt", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData) }, null)
                      ?? throw new Exception("Gear.State.IsBelt missing");
            mBeltsIs = pov.GetType("PassiveTree.Belts", true).GetMethod("Is", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData) }, null)
                       ?? throw new Exception("Belts.Is missing");

            Plugin.Harmony.Patch(build, postfix: new HarmonyMethod(typeof(PovBeltTagFix), nameof(Postfix)));

            // third-party belts are never registered - count their cells as food/potion cells
            Type tBelts = pov.GetType("PassiveTree.Belts", true);
            Type tImpl = pov.GetType("PassiveTree.Implicits", true);
            // Register and Value are looked up using the Food field's type, so Food and Potion
            // must share that type for both calls to work.
            fFood = tImpl.GetField("Food", Public | NonPublic | Static) ?? throw new Exception("Implicits.Food missing");
            fPotion = tImpl.GetField("Potion", Public | NonPublic | Static) ?? throw new Exception("Implicits.Potion missing");
            // Implicits.Register(prefab, field, int, int)
            mRegister = tImpl.GetMethod("Register", Public | NonPublic | Static, null,
                    new[] { typeof(string), fFood.FieldType, typeof(int), typeof(int) }, null)
                    ?? throw new Exception("Implicits.Register changed");
            // Implicits.Value(item, field)
            mValue = tImpl.GetMethod("Value", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData), fFood.FieldType }, null)
                    ?? throw new Exception("Implicits.Value changed");

            MethodInfo food = tBelts.GetMethod("FoodCells", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData) }, null)
                              ?? throw new Exception("Belts.FoodCells missing");
            MethodInfo potion = tBelts.GetMethod("PotionCells", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData) }, null)
                                ?? throw new Exception("Belts.PotionCells missing");
            Plugin.Harmony.Patch(food, postfix: new HarmonyMethod(typeof(PovBeltTagFix), nameof(FoodPostfix)));
            Plugin.Harmony.Patch(potion, postfix: new HarmonyMethod(typeof(PovBeltTagFix), nameof(PotionPostfix)));

            // capacity = food cells, clamped to 0..3
            Type tApi = pov.GetType("PassiveTree.Gear.EquipmentApi", true);
            MethodInfo cap = tApi.GetMethod("Capacity", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData), typeof(bool) }, null)
                             ?? throw new Exception("EquipmentApi.Capacity changed");
            Plugin.Harmony.Patch(cap, postfix: new HarmonyMethod(typeof(PovBeltTagFix), nameof(CapacityPostfix)));

            return "applied (tags, food and potion cells)";
        }

        // a modded belt: PoV sees it as a belt, but it isn't one of PoV's own belts
        private static bool Modded(ItemDrop.ItemData item)
        {
            // Items in the assembly's own belt list are ruled out first, so IsBelt is only asked
            // about items that list rejects.
            return item != null
                   && !(bool)mBeltsIs.Invoke(null, new object[] { item })
                   && (bool)mIsBelt.Invoke(null, new object[] { item });
        }

        private static int Cells(ItemDrop.ItemData item, FieldInfo def)
        {
            // The drop prefab's name is used when there is one, else the shared item name; if
            // neither is set, the belt counts as having 0 cells.
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name;
            if (string.IsNullOrEmpty(prefabName)) return 0;

            // Add returns false for a name already seen, so registration is tried only once per
            // name for the life of the process, even if a Register call throws.
            if (registered.Add(prefabName))
            {
                // Both kinds of cell get the same values, 1 and 3.
                mRegister.Invoke(null, new object[] { prefabName, fFood.GetValue(null), 1, 3 });
                mRegister.Invoke(null, new object[] { prefabName, fPotion.GetValue(null), 1, 3 });
            }

            // The value is read on every call, so entries registered elsewhere for the same prefab
            // are also honoured.
            return (int)mValue.Invoke(null, new[] { item, def.GetValue(null) });
        }

        // write __result only when we resolve
        public static void FoodPostfix(ItemDrop.ItemData __0, ref int __result)
        {
            // A positive original result is kept; only zero or negative ones are replaced.
            if (__result > 0 || busy > 0) return;
            busy++;
            try
            {
                if (Modded(__0)) __result = Cells(__0, fFood);
            }
            catch { }
            finally { busy--; }
        }

        public static void CapacityPostfix(ItemDrop.ItemData __0, bool __1, ref int __result)
        {
            // Only calls whose bool argument is true are touched.
            if (!__1 || __result > 0 || busy > 0) return;
            busy++;
            try
            {
                // Example: 5 food cells give a capacity of 3, and -1 gives 0.
                if (Modded(__0)) __result = Math.Max(0, Math.Min(3, Cells(__0, fFood)));
            }
            catch { }
            finally { busy--; }
        }

        public static void PotionPostfix(ItemDrop.ItemData __0, ref int __result)
        {
            if (__result > 0 || busy > 0) return;
            busy++;
            try
            {
                if (Modded(__0))
                    __result = Cells(__0, fPotion);
            }
            catch { }
            finally { busy--; }
        }

        // tag modded belts with "belt" when their tags are built
        public static void Postfix(ItemDrop.ItemData __0, object __result)
        {
            try
            {
                if (__0 == null || __result == null) return;
                var set = (HashSet<string>)fSet.GetValue(__result);
                // An existing "belt" tag, or a call made while another postfix is running, leaves
                // the set unchanged.
                if (set == null || set.Contains("belt") || busy > 0) return;

                busy++;
                try
                {
                    if (Modded(__0))
                        set.Add("belt");
                }
                finally { busy--; }
            }
            catch { }
        }
    }
}
