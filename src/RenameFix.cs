using System;
using System.Reflection;
using HarmonyLib;

namespace ValsaNor
{
    // Renaming tames: for a tame that passes Plain, SetName opens the rename text input directly, and the hover text gets the rename row when it lacks it.
    public static partial class RenameFix
    {
        public static string Apply(Assembly pov)
        {
            ownerId = AccessTools.Method(pov.GetType("PassiveTree.Companions", true), "OwnerId", new[] { typeof(Character) }) ?? throw new Exception("Companions.OwnerId missing");
            // Priority.First runs this prefix ahead of prefixes at the default priority.
            Plugin.Harmony.Patch(AccessTools.Method(typeof(Tameable), "SetName"), prefix: new HarmonyMethod(typeof(RenameFix), nameof(SetNamePrefix)) { priority = Priority.First });
            // Priority.Last puts this postfix last, so it sees rows other postfixes appended.
            Plugin.Harmony.Patch(AccessTools.Method(typeof(Tameable), "GetHoverText"), postfix: new HarmonyMethod(typeof(RenameFix), nameof(HoverPostfix)) { priority = Priority.Last });
            return "applied";
        }
        
        private static MethodInfo ownerId;
        private static object loc;
        private static MethodInfo locM;

        // the game's Localization is looked up by name once and its Localize method reused
        private static string Loc(string s)
        {
            // If the Localization type or method is not found, the lookup is tried again on each
            // call and strings come back unlocalized.
            if (locM == null)
            {
                var t = AccessTools.TypeByName("Localization");
                loc = AccessTools.Property(t, "instance")?.GetValue(null);
                locM = AccessTools.Method(t, "Localize", new[] { typeof(string) });
            }
            return loc != null && locM != null ? (string)locM.Invoke(loc, new object[] { s }) : s;
        }

        public static bool SetNamePrefix(Tameable __instance)
        {
            if (!Plain(__instance, out _)) return true;
            // Names are limited to 10 characters.
            if (TextInput.instance != null) TextInput.instance.RequestText(__instance, "$hud_rename", 10);
            // SetName is skipped even when no TextInput exists.
            return false;
        }
        
        /// <summary>
        /// Appends the rename row to a tame's hover text when it isn't there yet.
        /// </summary>
        public static void HoverPostfix(Tameable __instance, ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result) || !Plain(__instance, out _)) return;
                var row = Loc("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
                // The localized row is compared, so a row the game or another patch already shows
                // is not added twice.
                if (!__result.Contains(row)) __result += "\n" + row;
            }
            catch { }
        }
    }
}
