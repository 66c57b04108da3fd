using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // PassiveTree: the click that unpacks a crate also starts an attack.
    //
    // Unpack flags the local player for half a second; an attack START in
    // that window is eaten. Normal swings afterwards are untouched.
    public static class CratePunchFix
    {
        static float blockUntil;

        /// <summary>
        /// Whichever of the two crate types exists gets patched. Apply throws only when neither has
        /// an Unpack.
        /// </summary>
        public static string Apply(Assembly pov)
        {
            Type fix = typeof(CratePunchFix);
            int n = 0;
            foreach (string name in new[] { "PassiveTree.ShipCrate", "PassiveTree.ShipyardCrate" })
            {
                Type t = pov.GetType(name);
                MethodInfo m = t == null ? null
                    : AccessTools.Method(t, "Unpack", null, null);
                if (m == null) continue;
                Plugin.Harmony.Patch(m, postfix: new HarmonyMethod(fix, nameof(Placed)));
                n++;
            }
            if (n == 0) throw new Exception("crate unpack methods missing");
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(Humanoid), "StartAttack",
                    new[] { typeof(Character), typeof(bool) }, null),
                prefix: new HarmonyMethod(fix, nameof(NoAttack)));
            return "applied";
        }

        static void Placed() { blockUntil = Time.time + 0.5f; }

        // returns false (skip original) for the local player's attack START
        static bool NoAttack(Humanoid __instance, ref bool __result)
        {
            // Every attack start by the local player inside the window is blocked, not just the
            // first. An unpack at 10.0 blocks starts until 10.5. Other characters are untouched.
            if (Time.time < blockUntil && __instance == Player.m_localPlayer)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
