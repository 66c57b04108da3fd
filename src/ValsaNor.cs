/*
 * Patches methods in two other loaded assemblies and in the game, using Harmony.
 * DungeonVegvisirFix strips the height comparison from HallsVegvisir.Reveal. It also makes
 * Pins.Note use a limit that is huge while Reveal runs, tracked by a prefix and a finalizer, and
 * 3000 otherwise. HuginFix makes HuginFlight.UpdateOverlay treat every activeSelf read as false.
 * SmbThrowFix skips ShieldMeBruh's unequip postfix while Attack.ConsumeItem runs. SmbFollowFix
 * remembers the shield ShieldMeBruh marked and re-marks it at its current grid slot after
 * inventory redraws and before equips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    public static class DungeonVegvisirFix
    {
        /// <summary>
        /// Set by the Reveal prefix and cleared by its finalizer, so it is true only while Reveal
        /// runs on this thread; being thread-static, Note calls on other threads still see 3000.
        /// </summary>
        [ThreadStatic] static bool revealing;

        /// <summary>
        /// GetType is called with throwOnError, so a missing type throws instead of returning null,
        /// while the ?? covers a missing method. The same counter n is passed to both Plugin.Patch
        /// calls.
        /// </summary>
        public static string Apply(Assembly pov)
        {
            var reveal = AccessTools.Method(pov.GetType("PassiveTree.Encounters.Halls.HallsVegvisir", true), "Reveal") ?? throw new Exception("HallsVegvisir.Reveal missing");
            int n = 0;
            Plugin.Patch(reveal, "NoHeightCheck", typeof(DungeonVegvisirFix), 1, ref n);

            var note = AccessTools.Method(pov.GetType("PassiveTree.Encounters.Pins", true), "Note") ?? throw new Exception("Pins.Note missing");
            Plugin.Patch(note, "NoteHeight", typeof(DungeonVegvisirFix), 1, ref n);

            // Enter is a prefix and Leave a finalizer, which runs even when Reveal throws, so
            // revealing cannot stay true after an exception; returning __exception rethrows it
            // unchanged, or nothing when it is null.
            Plugin.Harmony.Patch(reveal, new HarmonyMethod(typeof(DungeonVegvisirFix), nameof(Enter)), null, null,
                new HarmonyMethod(typeof(DungeonVegvisirFix), nameof(Leave)));
            return "applied (vegvisir and its pin)";
        }

        public static void Enter() { revealing = true; }
        public static Exception Leave(Exception __exception) { revealing = false; return __exception; }

        /// <summary>
        /// Example: a Note call made from inside Reveal gets 1,000,000,000; the same call made at
        /// any other time gets 3000.
        /// </summary>
        public static float Limit() { return revealing ? 1_000_000_000f : 3000f; }

        static IEnumerable<CodeInstruction> NoteHeight(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            foreach (var ci in ins)
            {
                // Every read of Mathf.Infinity in Note is swapped for Limit(), which also applies
                // outside a reveal. Mathf.Infinity is a constant, so the read is an ldc.r4.
                if (ci.LoadsConstant(double.PositiveInfinity))
                {
                    // The call pushes a float just as the constant load did, so the stack shape
                    // seen by the following instructions is unchanged.
                    yield return CodeInstruction.Call(typeof(DungeonVegvisirFix), nameof(Limit));
                    // Counts one hit per replaced read, keyed by the patched method.
                    Plugin.Hits[original]++;
                    Plugin.Log.LogInfo("Pins.Note: infinite vertical sense");
                }
                else yield return ci;
            }
        }

        static IEnumerable<CodeInstruction> NoHeightCheck(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            bool found = false;

            foreach (var ci in ins)
            {
                if (ci.opcode == OpCodes.Ble)
                {
                    // Each ble in Reveal is swapped for two pops (ble took two values), so the jump
                    // it made on the height comparison is never taken. The branch's labels stay on
                    // the first pop.
                    yield return new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(ci);
                    yield return new CodeInstruction(OpCodes.Pop);
                    found = true;
                    Plugin.Hits[original]++;
                    Plugin.Log.LogInfo("HallsVegvisir.Reveal: flat distance only");
                    continue;
                }
                yield return ci;
            }

            // Only a warning: when Reveal contains no ble, its body is emitted unchanged.
            if (!found) Plugin.Log.LogWarning("Reveal: height comparison not found");

        }
    }

    /// <summary>
    /// Hides the overlay by making UpdateOverlay read every GameObject.activeSelf as false.
    /// </summary>
    public static class HuginFix
    {
        public static string Apply(Assembly pov)
        {
            var update = AccessTools.Method(pov.GetType("PassiveTree.HuginFlight", true), "UpdateOverlay") ?? throw new Exception("UpdateOverlay missing");

            int n = 0;
            Plugin.Patch(update, "NoOverlay", typeof(HuginFix), 1, ref n);
            
            return "applied";
        }

        static IEnumerable<CodeInstruction> NoOverlay(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            // Calls matches both call and callvirt to this getter.
            var prop = AccessTools.PropertyGetter(typeof(GameObject), "activeSelf");
            foreach (var ci in ins)
            {
                // The original getter call is kept and its bool result is then replaced by pop
                // plus ldc.i4.0. Example: an active object yields true, which is popped, and 0 is
                // pushed for the following branch.
                yield return ci;
                if (!ci.Calls(prop)) continue;

                yield return new CodeInstruction(OpCodes.Pop); // a condition is left on the stack
                yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                Plugin.Hits[original]++;
                Plugin.Log.LogInfo("UpdateOverlay: always hidden");
            }
        }
    }

    /// <summary>
    /// Suppresses ShieldMeBruh's HumanoidUnequipItemPatch.Postfix for any unequip that happens
    /// inside Attack.ConsumeItem on the same thread.
    /// </summary>
    public static class SmbThrowFix
    {
        /// <summary>
        /// A nesting count rather than a bool, so the exit of a nested ConsumeItem does not clear
        /// the outer one.
        /// </summary>
        [ThreadStatic] static int depth;

        public static string Apply(Assembly smb)
        {
            var postfix = smb.GetType("ShieldMeBruh.Patches.Humanoid_Patches+HumanoidUnequipItemPatch", true)
                .GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new Exception("HumanoidUnequipItemPatch.Postfix missing");

            Plugin.Harmony.Patch(AccessTools.Method(typeof(Attack), "ConsumeItem"),
                new HarmonyMethod(typeof(SmbThrowFix), nameof(Enter)), null, null,
                new HarmonyMethod(typeof(SmbThrowFix), nameof(Leave)));
            // A Harmony prefix returning false skips the patched method, so the mod's postfix runs
            // only when depth is 0. Example: inside one ConsumeItem, depth is 1, Skip returns
            // false and the postfix is skipped.
            Plugin.Harmony.Patch(postfix, new HarmonyMethod(typeof(SmbThrowFix), nameof(Skip)));
            return "applied";
        }

        public static void Enter() { depth++; }
        /// <summary>
        /// The guard keeps depth at zero or above, since a negative value would make Skip return
        /// false outside ConsumeItem.
        /// </summary>
        public static Exception Leave(Exception __exception) { if (depth > 0) depth--; return __exception; }
        public static bool Skip() { return depth == 0; }
    }

    /// <summary>
    /// Keeps ShieldMeBruh's shield mark on the same item after the item moves in the inventory.
    /// </summary>
    public static class SmbFollowFix
    {
        static FieldInfo fCur, fSel;
        static MethodInfo mApply, mGetElem, mAuto;
        /// <summary>
        /// Shared across threads, unlike the flags below; null means there is nothing to restore.
        /// </summary>
        static ItemDrop.ItemData remembered;
        /// <summary>
        /// userClick is true only during OnMiddleClick; reapplying is true only while Check itself
        /// calls ApplyShieldToElement.
        /// </summary>
        [ThreadStatic] static bool userClick, reapplying;

        public static string Apply(Assembly smb)
        {
            Type af = smb.GetType("ShieldMeBruh.Features.AutoShield", true);
            fCur = AccessTools.Field(af, "CurrentElement");
            fSel = AccessTools.Field(af, "SelectedShield");
            mApply = AccessTools.Method(af, "ApplyShieldToElement");
            mAuto = AccessTools.PropertyGetter(smb.GetType("ShieldMeBruh.ShieldMeBruh", true), "AutoShield");
            mGetElem = AccessTools.Method(typeof(InventoryGrid), "GetElement", new[] { typeof(int), typeof(int), typeof(int) });
            if (fCur == null || fSel == null || mApply == null || mAuto == null || mGetElem == null)
                throw new Exception("ShieldMeBruh internals changed");

            // Marked records applies, ClickIn/ClickOut bracket middle clicks, and Reset may
            // forget. Check runs after each UpdateGui and before EquipItem, ahead of other
            // prefixes.
            Plugin.Harmony.Patch(mApply, null, new HarmonyMethod(typeof(SmbFollowFix), nameof(Marked)));
            Plugin.Harmony.Patch(AccessTools.Method(af, "OnMiddleClick"),
                new HarmonyMethod(typeof(SmbFollowFix), nameof(ClickIn)), null, null,
                new HarmonyMethod(typeof(SmbFollowFix), nameof(ClickOut)));
            Plugin.Harmony.Patch(AccessTools.Method(af, "ResetCurrentSheildElement"), null, new HarmonyMethod(typeof(SmbFollowFix), nameof(Reset)));
            Plugin.Harmony.Patch(AccessTools.Method(typeof(InventoryGrid), "UpdateGui"), null, new HarmonyMethod(typeof(SmbFollowFix), nameof(Check)));
            Plugin.Harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"),
                new HarmonyMethod(typeof(SmbFollowFix), nameof(Check)) { priority = Priority.First });
            return "applied";
        }

        /// <summary>
        /// Reads public fields x and y by reflection; the (int) unboxing throws if either is not an
        /// int, which Check's catch absorbs.
        /// </summary>
        static (int, int) XY(object v) { var t = v.GetType(); return ((int)t.GetField("x").GetValue(v), (int)t.GetField("y").GetValue(v)); }

        /// <summary>
        /// __1 is ApplyShieldToElement's second argument. The item is remembered only when it is
        /// also the selected shield afterwards, and applies made by Check are ignored.
        /// </summary>
        public static void Marked(object __instance, ItemDrop.ItemData __1)
        {
            if (reapplying) return;
            try
            {
                if (fSel.GetValue(__instance) is ItemDrop.ItemData h && h == __1) remembered = h;
            }
            catch { }
        }

        public static void ClickIn() { userClick = true; }
        public static Exception ClickOut(Exception __exception) { userClick = false; return __exception; }

        public static void Reset(object __instance)
        {
            // Forgets only when the reset comes from a user middle click and leaves no shield
            // selected; resets from other paths keep remembered so Check can restore it.
            try { if (userClick && fSel.GetValue(__instance) == null) remembered = null; }
            catch { }
        }

        public static void Check()
        {
            if (remembered == null || reapplying) return;
            try
            {
                Player player = Player.m_localPlayer;
                InventoryGui gui = InventoryGui.instance;
                if (player == null || gui == null) return;

                Inventory inv = player.GetInventory();
                // An item no longer in the inventory is forgotten for good.
                if (!inv.GetAllItems().Contains(remembered)) { remembered = null; return; }

                object af = mAuto.Invoke(null, null);
                if (af == null) return;
                InventoryGrid grid = Traverse.Create(gui).Field<InventoryGrid>("m_playerGrid").Value;
                if (grid == null) return;

                (int x, int y) = XY(Traverse.Create(remembered).Field("m_gridPos").GetValue());
                // Nothing to do when this item is already selected and the current element sits at
                // its grid position. Example: the item moved from (2,0) to (5,1) while the element
                // is still at (2,0), so the mark is reapplied at (5,1).
                if (fSel.GetValue(af) == (object)remembered && fCur.GetValue(af) is InventoryElement cur && cur != null
                    && XY(Traverse.Create(cur).Property("Position").GetValue()).Equals((x, y))) return;

                if (!(mGetElem.Invoke(grid, new object[] { x, y, inv.GetWidth() }) is InventoryElement slot) || slot == null) return;
                // Stops Marked and any nested Check from reacting to this call; the finally clears
                // it even when Invoke throws.
                reapplying = true;
                try { mApply.Invoke(af, new object[] { slot, remembered, true }); }
                finally { reapplying = false; }
            }
            catch { }
        }
    }
}
