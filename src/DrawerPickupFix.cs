/*
 * Rewrites the IL of DrawerManager.RunAutoPickup so that an item which is a piece takes the same
 * branch as a null item and is not picked up. Apply finds the method in the given assembly and
 * throws if it is absent, then hands Transpile to Plugin.Patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValsaNor
{
    // ItemDrawers auto-pickup (DrawerManager.RunAutoPickup): right after its null check on
    // each item, also skip items that are pieces.
    public static class DrawerPickupFix
    {
        public static string Apply(Assembly drawers)
        {
            MethodInfo target = AccessTools.Method(drawers.GetType("ItemDrawers.Game.DrawerManager", throwOnError: true),
                "RunAutoPickup") ?? throw new Exception("DrawerManager.RunAutoPickup missing");
            int hits = 0;
            Plugin.Patch(target, nameof(Transpile), typeof(DrawerPickupFix), 1, ref hits);
            return "applied";
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var code = ins.ToList();
            MethodInfo get = AccessTools.Method(typeof(List<ItemDrop>), "get_Item");
            MethodInfo isPiece = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.IsPiece));
            // The bound i + 5 < Count keeps indices i to i + 5 inside the list while the
            // six-instruction pattern is checked.
            for (int i = 0; i + 5 < code.Count; ++i)
            {
                if (code[i].opcode != OpCodes.Callvirt || !object.Equals(code[i].operand, get)) continue;
                int local = Plugin.LocalIndex(code[i + 1]);
                // Matches only indexer result stored to a local, the same local reloaded, ldnull,
                // op_Equality and brtrue, which is the shape of 'if (item == null) skip'.
                if (local < 0 || Plugin.LocalIndex(code[i + 2]) != local ||
                    code[i + 3].opcode != OpCodes.Ldnull || (code[i + 4].operand as MethodInfo)?.Name != "op_Equality" ||
                    (code[i + 5].opcode != OpCodes.Brtrue && code[i + 5].opcode != OpCodes.Brtrue_S)) continue;
                // After the brtrue, the item is reloaded, IsPiece is called on it, and a true
                // result jumps to the label the null case uses.
                code.InsertRange(i + 6, new[]
                {
                    new CodeInstruction(code[i + 2].opcode, code[i + 2].operand),
                    new CodeInstruction(OpCodes.Callvirt, isPiece),
                    new CodeInstruction(OpCodes.Brtrue, code[i + 5].operand), // piece -> next, as "null"
                });
                ++Plugin.Hits[original];
                // Only the first matching sequence is patched.
                break;
            }
            return code;
        }
    }
}
