/*
 * Adds a per-name bonus to the passive-tree points getter through a Harmony postfix on
 * DebugPointsNow. Postfix reads the local player's name and looks it up in two "name=amount"
 * strings, one from Entry and one from ServerEntry. Each string has its own Parsed cache that is
 * rebuilt only when the string changes. The higher of the two clamped values is added, and the two
 * values are never summed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValsaNor
{
    // Bonus passive-tree points for given player names, added on top of PoV's Plugin.DebugPointsNow. The list comes from this pack's own config row and from the server's synced list; per name the larger value of the two counts, clamped to 0..2000.
    public static class BonusPointsFix
    {
        public static ConfigEntry<string> Entry, ServerEntry;

        /// <summary>
        /// Each source needs its own cache. If both shared one, the Raw comparison would fail on
        /// nearly every call and force a reparse.
        /// </summary>
        private static readonly Parsed local = new Parsed(), server = new Parsed();

        private sealed class Parsed
        {
            public string Raw;
            public readonly Dictionary<string, int> Map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        public static string Apply(Assembly pov)
        {
            var plugin = pov.GetType("PassiveTree.Plugin", true);
            var p = AccessTools.PropertyGetter(plugin, "DebugPointsNow") ?? throw new Exception("Plugin.DebugPointsNow missing");
            Plugin.Harmony.Patch(p, postfix: new HarmonyMethod(typeof(BonusPointsFix), nameof(Postfix)));
            if (ServerEntry != null) ServerEntry.SettingChanged += (s, e) => Plugin.Log.LogInfo("PoV: bonus tree points from server: " + (string.IsNullOrWhiteSpace(ServerEntry.Value) ? "(none)" : ServerEntry.Value));
            var own = string.IsNullOrWhiteSpace(Entry.Value) ? "none" : Entry.Value;
            var srv = string.IsNullOrWhiteSpace(ServerEntry == null ? null : ServerEntry.Value) ? "none" : ServerEntry.Value;
            return "applied (own config: " + own + "; server list: " + srv + ")";
        }

        // reparse only when the raw string changes; the map is rebuilt in place
        private static int Lookup(Parsed p, string raw, string name)
        {
            raw = raw ?? string.Empty;
            if (raw != p.Raw)
            {
                p.Raw = raw;
                p.Map.Clear();
                // Items are split on ';' or ','. For example, "x=50;y=3000,z" yields x→50 and
                // y→3000, and z is skipped because it has no '='. A later duplicate name
                // overwrites an earlier one, and names are matched ignoring case.
                foreach (var part in raw.Split(';', ','))
                {
                    var kv = part.Split('=');
                    int amt;
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out amt) && kv[0].Trim().Length > 0)
                        p.Map[kv[0].Trim()] = amt;
                }
            }
            int v;
            // The value is clamped on read: y above returns 2000, a negative amount returns 0, and
            // an unknown or null name returns 0. The name is trimmed so it matches the trimmed
            // keys.
            return name != null && p.Map.TryGetValue(name.Trim(), out v) ? Math.Max(0, Math.Min(2000, v)) : 0;
        }

        private static int For(string name)
        {
            // If own config gives 50 and the server list gives 120 for the same name, the result
            // is 120.
            return Math.Max(Lookup(local, Entry == null ? null : Entry.Value, name), Lookup(server, ServerEntry == null ? null : ServerEntry.Value, name));
        }

        public static void Postfix(ref int __result)
        {
            try
            {
                var p = Player.m_localPlayer;
                // Before a local player exists, the getter's result is left unchanged.
                if (p == null) return;
                __result += For(p.GetPlayerName());
            }
            catch { }
        }
    }
}
