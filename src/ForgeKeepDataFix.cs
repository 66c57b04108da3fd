using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValsaNor
{
    /// <summary>
    ///  Forge keep-item-data fix: crafting/upgrading rebuilds the result item and drops the old item's CustomData.
    ///  Before InventoryGui.DoCrafting this remembers the item about to be consumed; afterwards it finds the replacement
    ///  (same shared name, not there before, preferably in the same grid cell) and copies back the missing CustomData
    ///  entries, logging how many were restored. No-op when the item had no CustomData.
    /// </summary>
    public static class ForgeKeepDataFix
    {
        /// <summary>
        /// Carried from Pre to Post through Harmony's __state. Before holds the item instances
        /// present before crafting, which tells new items from old ones.
        /// </summary>
        public sealed class Snap
        {
            public ItemDrop.ItemData Item;
            public string Name;
            public int Quality;
            public int X, Y; // grid position before the flow
            public Dictionary<string, string> Data;
            public HashSet<ItemDrop.ItemData> Before;
        }

        /// <summary>Patches InventoryGui.DoCrafting with the snapshot prefix and the restoring postfix.</summary>
        public static string Apply(Assembly forge)
        {
            var doCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
            if (doCrafting == null)
                throw new Exception("InventoryGui.DoCrafting(Player) not found");
            // Pre receives this field by name as ___m_craftUpgradeItem, so it must exist before
            // patching.
            if (AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem") == null)
                throw new Exception("InventoryGui.m_craftUpgradeItem not found");
            // The prefix runs first, so the snapshot sees the inventory before other prefixes
            // change it. The postfix runs last, after other postfixes have finished.
            Plugin.Harmony.Patch(doCrafting,
                new HarmonyMethod(typeof(ForgeKeepDataFix), nameof(Pre)) { priority = Priority.First },
                new HarmonyMethod(typeof(ForgeKeepDataFix), nameof(Post)) { priority = Priority.Last });
            return "applied";
        }

        /// <summary>Remembers the item about to be consumed by crafting/upgrading.</summary>
        public static void Pre(Player player, ItemDrop.ItemData ___m_craftUpgradeItem, out Snap __state)
        {
            __state = null;
            try
            {
                var item = ___m_craftUpgradeItem;
                // With no custom data, the state stays null and Post does nothing.
                if (item == null || !player || item.m_customData == null || item.m_customData.Count == 0)
                    return;
                var inv = player.GetInventory();
                if (inv == null) return;
                __state = new Snap {
                    Item = item,
                    Name = item.m_shared?.m_name,
                    Quality = item.m_quality,
                    X = item.m_gridPos.x,
                    Y = item.m_gridPos.y,
                    Data = new Dictionary<string, string>(item.m_customData),
                    Before = new HashSet<ItemDrop.ItemData>(inv.GetAllItems()),
                };
            }
            catch (Exception e)
            {
                __state = null;
                Plugin.Log.LogWarning($"WiresForge: keep item data: couldn't remember the item ({e.Message})");
            }
        }

        /// <summary>Finds the replacement by cell/new same-name item after crafting and restores the missing entries.</summary>
        public static void Post(Player player, Snap __state)
        {
            // Without a shared name, no replacement can be matched.
            if (__state == null || __state.Name == null) return;
            try
            {
                var inv = (object)player == null ? null : player.GetInventory();
                if (inv == null || inv.ContainsItem(__state.Item)) return; // the item survived: nothing to restore

                ItemDrop.ItemData repl = null;
                var there = inv.GetItemAt(__state.X, __state.Y); // the source cell first
                // An item that existed before crafting is never taken as the replacement, even
                // with the same name.
                if (there != null && !__state.Before.Contains(there) && there.m_shared?.m_name == __state.Name)
                    repl = there;
                if (repl == null)                // otherwise any new same-name item
                    foreach (var it in inv.GetAllItems())
                        if (it != null && !__state.Before.Contains(it) && it.m_shared?.m_name == __state.Name)
                            { repl = it; break; }
                if (repl == null)
                { Plugin.Log.LogInfo($"WiresForge: keep item data: {__state.Name} didn't come back (destroyed?), nothing to restore"); return; }

                repl.m_customData ??= new Dictionary<string, string>();
                int n = 0;
                // Only missing keys are added, and entries already on the new item win. For
                // example, old {a:1, b:2} with new {b:9} adds only a, so n = 1 and b stays 9.
                foreach (var kv in __state.Data)
                    if (!repl.m_customData.ContainsKey(kv.Key)) { repl.m_customData[kv.Key] = kv.Value; ++n; }
                if (n > 0)
                    Plugin.Log.LogInfo($"WiresForge: kept {n} saved data entries (affixes etc.) on {__state.Name} (quality {__state.Quality} -> {repl.m_quality})");
            }
            catch (Exception e)
            {
                // Failures are only logged, and the crafted item is left as it is.
                Plugin.Log.LogWarning($"WiresForge: keep item data: restore failed ({e.Message})");
            }
        }
    }
}
