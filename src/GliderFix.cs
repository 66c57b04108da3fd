/*
 * Gives each ObjectDB item prefab named in the comma-separated Setting a Frost damage modifier of
 * Resistant, editing its shared item data in place. Apply walks ObjectDB.m_items and uses Wanted
 * to match names. The logged set keeps each prefab's log line to its first change, even when Apply
 * runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // Battle & Beyond gliders: every glider named in Setting gets Frost: Resistant,
    // unless it already has Resistant, Very Resistant or Immune.
    public static class GliderFix
    {
        // comma-separated prefab names; set to "" to turn the fix off:
        internal static string Setting = "Glider_BackPack_Ygg";
        private static readonly HashSet<string> logged = new HashSet<string>();

        private static bool Wanted(string prefab)
        {
            // Setting is split on every call, and each entry is trimmed and compared ignoring
            // case, so "a, Glider_X" matches the prefab glider_x.
            return Setting.Split(',').Any(s => s.Trim().Equals(prefab, StringComparison.InvariantCultureIgnoreCase));
        }

        // changes the shared item data of the ObjectDB prefabs
        public static void Apply()
        {
            var odb = ObjectDB.instance;
            if (!odb || odb.m_items == null) return;
            const HitData.DamageType Frost = HitData.DamageType.Frost;
            foreach (var go in odb.m_items)
            {
                if (!go || !Wanted(go.name)) continue;
                var item = go.GetComponent<ItemDrop>();
                if (!item) continue;
                // A missing modifier list is created and stored back on the shared data so that
                // the added pair persists.
                var mods = item.m_itemData.m_shared.m_damageModifiers
                    ?? (item.m_itemData.m_shared.m_damageModifiers = new List<HitData.DamageModPair>());
                int i = mods.FindIndex(p => p.m_type == Frost);
                if (i >= 0)
                {
                    var cur = mods[i].m_modifier;
                    // An existing Frost entry of Resistant, VeryResistant or Immune is left as it
                    // is, and the log line is skipped too. Any other value is replaced.
                    if (cur == HitData.DamageModifier.Resistant || cur == HitData.DamageModifier.VeryResistant ||
                        cur == HitData.DamageModifier.Immune)
                        continue;
                    mods[i] = new HitData.DamageModPair { m_type = Frost, m_modifier = HitData.DamageModifier.Resistant };
                }
                else
                    mods.Add(new HitData.DamageModPair { m_type = Frost, m_modifier = HitData.DamageModifier.Resistant });
                if (logged.Add(go.name))
                    Plugin.Log.LogInfo($"Gliders: {go.name} is now Frost: Resistant");
            }
        }
    }
}
