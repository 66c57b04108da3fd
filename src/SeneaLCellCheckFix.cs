/*
 * Puts a check in front of a drop handler from the passed UI assembly, so an item dragged onto an
 * equipment cell that does not accept it is refused. Apply finds the handler by name and parameter
 * shape, takes the grid-position type's x and y fields from its third parameter, and installs the
 * prefix ahead of other prefixes. The prefix maps the drop position to a slot model. Only for
 * equipment slots with an index from 0 to 44 that have a cell does it ask the accept check. A
 * refusal shows a centre message and skips the handler; in every other case, including any
 * exception, the handler runs.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using static System.Reflection.BindingFlags;

namespace ValsaNor
{
    // belt cells refuse dragged items they don't accept
    public static class SeneaLCellCheckFix
    {
        // reflection handles: SeneaLUI API
        private static MethodInfo mAt, mAccepts, mHasCell;   // AzuModel.At, PovGear.Accepts/HasCell
        private static FieldInfo fPov, fEquip, fDrag;        // AzuSlot.Pov/Equip, InventoryGui.m_dragItem
        private static FieldInfo fX, fY;                     // Vector2i.x/y

        public static string Apply(Assembly seneal)
        {
            Type tGear = seneal.GetType("SeneaLUI.Mods.PovGear", true);
            Type tModel = seneal.GetType("SeneaLUI.Inv.AzuModel", true);
            Type tSlot = seneal.GetType("SeneaLUI.Mods.AzuSlot", true);
            Type tPatches = seneal.GetType("SeneaLUI.Patches.InventoryGuiPatches", true);

            mAt = tModel.GetMethod("At", Public | NonPublic | Static, null, new[] { typeof(int), typeof(int) }, null)
                  ?? throw new Exception("AzuModel.At missing");
            mAccepts = tGear.GetMethod("Accepts", Public | NonPublic | Static, null, new[] { typeof(Player), typeof(int), typeof(ItemDrop.ItemData) }, null)
                       ?? throw new Exception("PovGear.Accepts missing");
            mHasCell = tGear.GetMethod("HasCell", Public | NonPublic | Static, null, new[] { typeof(int) }, null)
                       ?? throw new Exception("PovGear.HasCell missing");
            // These are public instance fields, so GetField's default flags find them.
            fPov = tSlot.GetField("Pov") ?? throw new Exception("AzuSlot.Pov missing");
            fEquip = tSlot.GetField("Equip") ?? throw new Exception("AzuSlot.Equip missing");
            fDrag = AccessTools.Field(typeof(InventoryGui), "m_dragItem")
                    ?? throw new Exception("InventoryGui.m_dragItem missing");

            // The overload is chosen by name, five parameters, and the types of the first and
            // fourth parameters.
            MethodInfo target = tPatches.GetMethods(Public | NonPublic | Static)
                .FirstOrDefault(m => m.Name == "AzuDrop" && m.GetParameters().Length == 5
                                     && m.GetParameters()[0].ParameterType == typeof(InventoryGui)
                                     && m.GetParameters()[3].ParameterType == typeof(Player))
                ?? throw new Exception("InventoryGuiPatches.AzuDrop changed");

            // The position type comes from the handler's own third parameter rather than being
            // named here.
            Type tVec2i = target.GetParameters()[2].ParameterType;
            fX = tVec2i.GetField("x") ?? throw new Exception("Vector2i.x missing");
            fY = tVec2i.GetField("y") ?? throw new Exception("Vector2i.y missing");
            // The prefix sets a bool result, so a handler with any other return type is not
            // patched.
            if (target.ReturnType != typeof(bool))
                throw new Exception("AzuDrop changed");

            Plugin.Harmony.Patch(target, prefix: new HarmonyMethod(typeof(SeneaLCellCheckFix), nameof(Prefix)) { priority = Priority.First });
            return "applied";
        }

        public static bool Prefix(
            InventoryGui __0,
            InventoryGrid __1,
            object __2,
            Player __3,
            Inventory __4,
            ref bool __result)
        {
            try
            {
                // Only drops into the grid that shows the inventory passed as the fifth argument
                // are checked.
                if (__0 == null || __1 == null || __3 == null || __1.GetInventory() != __4)
                    return true;

                var drag = fDrag.GetValue(__0) as ItemDrop.ItemData;
                if (drag == null) return true;

                if (__2 == null) return true;

                var x = fX.GetValue(__2);
                // x and y stay boxed and go to At as they are.
                var y = fY.GetValue(__2);
                var azu = mAt.Invoke(null, new[] { x, y });
                if (azu == null) return true;

                int pov = (int)fPov.GetValue(azu);
                bool equip = (bool)fEquip.GetValue(azu);
                // Slot indices outside 0 to 44, and slots that are not equipment slots, pass
                // through unchecked.
                if (pov < 0 || pov >= 45 || !equip)
                    return true;

                bool inMultiCell = (bool)mHasCell.Invoke(null, new object[] { pov });
                if (!inMultiCell) return true;

                bool allowed = (bool)mAccepts.Invoke(null, new object[] { __3, pov, drag });
                if (allowed) return true;

                __3.Message(MessageHud.MessageType.Center, "That doesn't go in this cell");
                // Returning false skips the handler, and its caller receives true.
                __result = true;
                return false;
            }
            catch
            {
                // Any reflection or cast failure lets the handler run as normal.
                return true;
            }
        }
    }
}
