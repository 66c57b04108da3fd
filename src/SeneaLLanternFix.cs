using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValsaNor
{
    /// <summary>
    /// SeneaL's UI draws a slot for every cell its PovGear.Ids list knows, and the belt
    /// lantern (cell 60) is not in that list, so an equipped lantern never showed.
    /// this extends the list to cell 60 wherever PovGear reads it, and appends the
    /// lantern card after PovGear.Read when it is missing.
    /// </summary>
    public static class SeneaLLanternFix
    {
        /// <summary>
        /// Ids is expected to have no entry at this index; the extended list is always at least
        /// this index plus one long.
        /// </summary>
        public const int Slot = 60;
        public const string Id = "belt.lantern";

        private static FieldInfo fIds;
        private static MethodInfo mAdd;
        private static MethodInfo mHasCell;
        private static MethodInfo mIsOpen;
        private static FieldInfo fPov;
        private static FieldInfo fClosed;
        // one extended list is reused while the original list stays the same
        private static string[] src;
        private static string[] ext;

        public static string Apply(Assembly seneal)
        {
            var gear = seneal.GetType("SeneaLUI.Mods.PovGear", true);
            fIds = gear.GetField("Ids", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                ?? throw new Exception("PovGear.Ids missing");
            if (fIds.FieldType != typeof(string[])) throw new Exception("PovGear.Ids changed");
            var slotType = seneal.GetType("SeneaLUI.Mods.AzuSlot", true);
            fPov = slotType.GetField("Pov") ?? throw new Exception("AzuSlot.Pov missing");
            fClosed = slotType.GetField("Closed") ?? throw new Exception("AzuSlot.Closed missing");
            var list = typeof(List<>).MakeGenericType(slotType);
            mAdd = gear.GetMethod("Add",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null,
                    new[] { list, list, typeof(int).MakeByRefType(), typeof(Inventory),
                        typeof(int), typeof(string), typeof(bool), typeof(bool),
                        typeof(int), typeof(int) }, null)
                ?? throw new Exception("PovGear.Add changed");
            mHasCell = gear.GetMethod("HasCell",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(int) }, null)
                ?? throw new Exception("PovGear.HasCell missing");
            mIsOpen = gear.GetMethod("IsOpen",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null,
                    new[] { typeof(Player), typeof(int) }, null)
                ?? throw new Exception("PovGear.IsOpen missing");
            var read = gear.GetMethod("Read",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null,
                    new[] { typeof(Player), list, list }, null)
                ?? throw new Exception("PovGear.Read changed");
            if (read.ReturnType != typeof(int)) throw new Exception("PovGear.Read changed");

            // nothing to do when this build already carries the lantern
            var cur = (string[])fIds.GetValue(null);
            // A build whose Ids already holds cell 60 is left unpatched: no transpilers and no
            // Read postfix.
            if (cur != null && cur.Length > Slot && cur[Slot] != null)
                return "skipped (this SeneaL UI already knows the belt lantern)";
            int sites = 0;
            var where = new List<string>();
            foreach (var m in gear.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
            {
                if (m.Name == "BindApi" || m.IsAbstract || m.IsGenericMethodDefinition) continue;
                var body = m.GetMethodBody();
                if (body == null) continue;
                // Only methods whose IL loads Ids are transpiled, so every rewritten method gets
                // the extended list in place of the original.
                if (!UsesIds(m)) continue;
                Plugin.Harmony.Patch(m, transpiler: new HarmonyMethod(
                    typeof(SeneaLLanternFix), "Transpile"));
                sites++;
                where.Add(m.Name);
            }
            // Throwing here reports the fix as failed instead of quietly applying only the Read
            // postfix.
            if (sites == 0) throw new Exception("no PovGear method reads Ids");
            Plugin.Harmony.Patch(read, postfix: new HarmonyMethod(typeof(SeneaLLanternFix), "ReadPostfix"));
            return "applied (id lookups in " + string.Join(", ", where) + "; doll list)";
        }

        /// <summary>
        /// does this method's original IL read Ids?
        /// </summary>
        private static bool UsesIds(MethodInfo m)
        {
            try
            {
                // Original instructions are read, so transpilers from other plugins do not hide or
                // add Ids loads. Methods whose IL cannot be read count as not using Ids.
                foreach (var c in PatchProcessor.GetOriginalInstructions(m))
                    if (c.opcode == OpCodes.Ldsfld && Equals(c.operand, fIds))
                        return true;
            }
            catch { }
            return false;
        }

        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> ins)
        {
            var getter = AccessTools.Method(typeof(SeneaLLanternFix), "Ids");
            foreach (var ci in ins)
            {
                // Only ldsfld of Ids is swapped. The call to Ids() also leaves one string[] on the
                // stack, so the stack shape is unchanged.
                if (ci.opcode == OpCodes.Ldsfld && Equals(ci.operand, fIds))
                {
                    // replace the load, keep the label it may be jumped to
                    var g = new CodeInstruction(OpCodes.Call, getter);
                    // Jump targets and exception blocks attached to the old load must move to the
                    // call, or branches and try blocks would point at nothing.
                    g.labels.AddRange(ci.labels);
                    g.blocks.AddRange(ci.blocks);
                    yield return g;
                }
                else yield return ci;
            }
        }

        /// <summary>
        /// the original list, extended to the lantern's cell
        /// </summary>
        public static string[] Ids()
        {
            var s = (string[])fIds.GetValue(null);
            if (s == null) return null;
            // Rebuild when Ids was reassigned or its contents changed in place. Otherwise the
            // cached copy is returned, so callers share one array.
            if (!ReferenceEquals(s, src) || ext == null || !Same(s, ext))
            {
                // Slot + 1 entries make index 60 exist. For example, a 40-entry list becomes 61
                // entries: 40 to 59 are null and 60 holds the lantern.
                var e = new string[Math.Max(s.Length, Slot + 1)];
                Array.Copy(s, e, s.Length);
                // The lantern is added only when the list has a non-null first cell, so an empty
                // or blank list gets no lantern entry.
                if (e[Slot] == null && s.Length > 0 && s[0] != null) e[Slot] = Id;
                src = s;
                ext = e;
            }
            return ext;
        }

        /// <summary>
        /// does the extension still mirror everything the original list holds?
        /// </summary>
        private static bool Same(string[] s, string[] e)
        {
            for (int i = 0; i < s.Length; i++)
                if (!ReferenceEquals(s[i], e[i])) return false;
            // the lantern's cell is filled only while the first cell is
            return e[Slot] != null || s.Length == 0 || s[0] == null;
        }

        /// <summary>
        /// Parameters are bound by position to Read's player and its two lists; cards are appended
        /// through __1.
        /// </summary>
        public static void ReadPostfix(Player __0, object __1, object __2, ref int __result)
        {
            try
            {
                // A negative result from Read is left untouched.
                if (__0 == null || __1 == null || __result < 0) return;
                if (!(bool)mHasCell.Invoke(null, new object[] { Slot })) return;
                var normal = (System.Collections.IList)__1;
                foreach (var av in normal)
                    if ((int)fPov.GetValue(av) == Slot) return; // already listed
                bool open = (bool)mIsOpen.Invoke(null, new object[] { __0, Slot });
                var inv = __0.GetInventory();
                var item = PovItem(__0);
                // No card is added when the cell is closed and nothing is equipped there.
                if (!open && item == null) return;
                var a = new object[] { __1, __2, __result, inv, Slot, "Lantern", true, false, 0, 4 };
                mAdd.Invoke(null, a);
                // Add takes the counter by ref; the updated value is read back from the argument
                // array.
                __result = (int)a[2];
                // the new card is closed unless the cell is open
                if (normal.Count > 0) fClosed.SetValue(normal[normal.Count - 1], !open);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("SeneaL UI belt lantern cell: " + ex.Message); }
        }

        private static MethodInfo mItemIn;
        private static ItemDrop.ItemData PovItem(Player p)
        {
            try
            {
                // If the lookup fails, mItemIn stays null and is retried on the next call; until
                // then PovItem returns null.
                if (mItemIn == null)
                {
                    var apiT = BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly
                        .GetType("Valheiman.Api.Equipment", true);
                    mItemIn = apiT.GetMethod("ItemIn", new[] { typeof(Player), typeof(string) });
                }
                return mItemIn == null ? null : (ItemDrop.ItemData)mItemIn.Invoke(null, new object[] { p, Id });
            }
            catch { return null; }
        }
    }
}
