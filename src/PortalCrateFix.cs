/*
 * Patches a ship-crate method in another loaded assembly so that a portal piece, which has no
 * crafting station of its own, is treated as the workbench. Apply looks for ShipCrate.Decide and
 * falls back to ShipCrate+Remove.Prefix, then rewrites that method's first read of
 * Piece.m_craftingStation into a call to StationFor.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValsaNor
{
    public static class PortalCrateFix
    {
        public static string Apply(Assembly pov)
        {
            // With DeclaredOnly, Decide is found only when ShipCrate itself declares it; the
            // returned string names whichever method was patched.
            MethodBase m = pov.GetType("PassiveTree.ShipCrate", true).GetMethod("Decide",
                               BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                           ?? AccessTools.Method(pov.GetType("PassiveTree.ShipCrate+Remove", true), "Prefix")
                           ?? throw new Exception("ShipCrate.Decide / Remove.Prefix missing");
            int n = 0;
            Plugin.Patch(m, "Transpile", typeof(PortalCrateFix), 1, ref n);
            return "applied (" + m.DeclaringType.Name + "." + m.Name + ")";
        }

        // --------------------------------------------------------------- station

        private static CraftingStation workbench;

        /// <summary>
        /// The workbench station is cached after the first successful prefab lookup; before
        /// ZNetScene exists this returns null for portals and retries on the next call.
        /// </summary>
        public static CraftingStation StationFor(Piece p)
        {
            if (!p) return null;
            if (p.m_craftingStation) return p.m_craftingStation;
            // A portal piece has no station of its own; it is treated as the workbench.
            if (!p.GetComponentInChildren<TeleportWorld>()) return null;
            if (!workbench && ZNetScene.instance)
            {
                GameObject wb = ZNetScene.instance.GetPrefab("piece_workbench");
                if (wb) workbench = wb.GetComponent<CraftingStation>();
            }
            return workbench;
        }

        private static bool IsPieceStation(CodeInstruction x)
        {
            if (x.opcode != OpCodes.Ldfld) return false;
            var f = x.operand as FieldInfo;
            return f != null && f.Name == "m_craftingStation" && f.DeclaringType == typeof(Piece);
        }

        /// <summary>
        /// The call has the same stack effect as the ldfld it replaces, taking the Piece and
        /// pushing a CraftingStation; the replaced instruction's labels are kept.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var c = ins.ToList();
            int i = c.FindIndex(IsPieceStation);
            if (i < 0) return c;
            c[i] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PortalCrateFix), nameof(StationFor)))
                       { labels = c[i].labels };
            Plugin.Hits[original]++;
            return c;
        }
    }
}
