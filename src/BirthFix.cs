/*
 * Rewrites Procreation.Procreate with a Harmony transpiler so that its instantiate call for the
 * child goes through Spawn instead. Spawn casts a line from the mother to the chosen spawn point
 * against a set of level layers. The layer mask is built on the first birth and cached in a static
 * field. Apply has to run before any of this takes effect.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // Keeps newborn pets from spawning behind a wall: when the line from the mother to the spawn point hits level geometry, the child spawns at the mother's position instead.
    public static class BirthFix
    {
        public static string Apply()
        {
            // A missing method throws here, so Apply fails instead of reporting "applied" with
            // nothing patched.
            var m = AccessTools.Method(typeof(Procreation), "Procreate") ?? throw new System.Exception("Procreation.Procreate missing");
            var n = 0;
            Plugin.Patch(m, "Transpile", typeof(BirthFix), 1, ref n);
            return "applied";
        }

        public static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, Procreation mother)
        {
            try
            {
                if (mother != null)
                {
                    if (mask == -1) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
                    var a = mother.transform.position + Vector3.up * 0.5f;
                    // Both ends are raised half a unit, so the ground directly under the mother
                    // and under the spawn point is not what the line hits.
                    var b = pos + Vector3.up * 0.5f;
                    if (Physics.Linecast(a, b, mask)) pos = mother.transform.position;
                }
            }
            catch { }
            // An exception anywhere in the check leaves pos unchanged, so the child is still
            // created at the original point.
            return Object.Instantiate(prefab, pos, rot);
        }

        /// <summary>
        /// -1 means the mask has not been built yet. The first Spawn with a mother replaces it with
        /// the combined bit mask of the named layers.
        /// </summary>
        private static int mask = -1;

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var d = AccessTools.Method(typeof(Object), "Instantiate", new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) });
            var h = AccessTools.Method(typeof(BirthFix), nameof(Spawn));
            foreach (var c in ins)
            {
                // The call is matched by metadata token rather than by comparing MethodInfo
                // objects.
                if (c.opcode == OpCodes.Call && c.operand is MethodInfo mi && mi.MetadataToken == d.MetadataToken)
                {
                    // The stack already holds prefab, position and rotation. Loading this adds
                    // Spawn's fourth argument. The original call's labels move here, so jumps land
                    // at the start of the new two-instruction sequence.
                    yield return new CodeInstruction(OpCodes.Ldarg_0) { labels = c.labels }; // this (Procreation)
                    yield return new CodeInstruction(OpCodes.Call, h);
                    Plugin.Hits[original]++;
                    continue;
                }
                yield return c;
            }
        }
    }
}
