/*
 * Wraps a static Postfix, found by name in the given assembly, with a Harmony prefix so that
 * Postfix runs only when its RandomEvent argument is a different instance from the previous
 * call's.
 */
using System.Reflection;
using HarmonyLib;

namespace ValsaNor
{
    public static class KvistRaidLogFix
    {
        private static RandomEvent last;

        public static string Apply(Assembly kvist)
        {
            var type = kvist.GetType("GreydwarfSorter.Patches.JotunRaidPatch", true);
            MethodInfo m = type.GetMethod("Postfix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new System.Exception("JotunRaidPatch.Postfix missing");
            var pars = m.GetParameters();
            if (pars.Length != 1 || pars[0].ParameterType != typeof(RandomEvent)) throw new System.Exception("JotunRaidPatch.Postfix changed");
            Plugin.Harmony.Patch(m, prefix: new HarmonyMethod(typeof(KvistRaidLogFix), "Prefix"));
            return "applied";
        }

        public static bool Prefix(RandomEvent __0)
        {
            if (__0 == null) { last = null; return true; }
            // Returning false makes Harmony skip the Postfix. A null event clears the remembered
            // one and still lets the Postfix run.
            if (ReferenceEquals(__0, last)) return false;
            last = __0;
            return true;
        }
    }
}
