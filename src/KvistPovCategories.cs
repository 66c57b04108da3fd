/*
 * Adds categories and item patterns to the category list that a sorter's CategoryYaml.Parse
 * returns. Apply first resolves the Category constructor and its Id and Items fields by
 * reflection. It builds the chest row from a rune list read from another plugin, or from
 * ChestFallback. It then installs Add as a postfix on Parse and calls CategoryRegistry.Load so
 * that the postfix runs on the current data. Add inserts each missing Cats row after
 * valuables_boss and merges the Extra patterns into categories that already exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace ValsaNor
{
    // Greydwarf Sorter: adds PoV categories after valuables_boss and PoV items to some
    // existing categories, each time the category YAML is parsed.
    public static class KvistPovCategories
    {
        // {id, label, item prefabs or '*' wildcards}; null is the Runic Chest, resolved in Apply
        private static readonly string[][] Cats =
        {
            new[] { "pov_maps",        "Maps (PoV)",          "PoV_TreasureMap_*", "PT_HallMap*", "PT_DungeonMap" },
            new[] { "pov_hall_rooms",  "Oath Hall Rooms",     "PT_HallRoom_*", "PT_HallRoomU_*" },
            new[] { "pov_runic_anvil", "Runic Anvil Stock",   "PT_Glyph*", "PT_Alloy*", "PT_AzuriteDust", "PT_DivineAzuriteDust" },
            new[] { "pov_essences",    "Essences & Brands",   "PT_Essence*", "PT_Brand*" },
            new[] { "pov_gems",        "Skill Gems",          "PT_Gem_*", "PT_GemUncut*" },
            new[] { "pov_jewels",      "Jewels & Sigils",     "PT_Jewel_*", "PT_Sigil*" },
            null,  // pov_runic_chest, resolved in Apply (PoV's RuneChest.Slots)
            new[] { "pov_scrolls",     "Scrolls & Other Runes",
                    "PT_EnchantScroll*", "PT_RuneOf*", "PT_GreatRuneOf*", "PT_RuneOpenGate", "PT_SpentRuneFragment" },
        };

        // used when PoV's RuneChest.Slots() cannot be read
        private static readonly string[] ChestFallback =
        {
            "PT_RuneOfCorruption", "PT_RuneOfBloodChallenge", "PT_RuneOfCrimsonSeal", "PT_RuneOfInsight",
            "PT_GreatRuneOfAwakening", "PT_GreatRuneOfReturn", "PT_RuneOfJarl", "PT_GreatRuneOfOblivion",
            "PT_GreatRuneOfFate", "PT_GreatRuneOfFirstEssence", "PT_RunicPunch", "PT_CorruptedPunch",
            "PT_DivinePunch", "PT_RuneOfGuise", "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfChange",
            "PT_RuneOfRenewedTrade", "PT_RuneOfAscent", "PT_BlankRunestone"
        };

        // {existing category id, prefabs...}
        private static readonly string[][] Extra =
        {
            new[] { "ore_coal", "PT_Ore*", "PT_Azurite", "PT_DivineAzurite", "PT_CorruptedAzurite", "PT_AzuriteChunks" },
            new[] { "metals_parts", "PT_CorruptedAzuriteDust" },
            new[] { "tools", "PT_*Chisel" },
            new[] { "valuables_boss", "PT_FirstWardenVisage", "PT_CorruptedWardenVisage", "PT_HallsKey*" },
        };

        /// <summary>
        /// Apply fills these fields before installing the postfix, and Add reads them on every
        /// parse.
        /// </summary>
        private static string[] chest;
        private static ConstructorInfo ctor;
        private static FieldInfo fId, fItems;

        public static string Apply(Assembly kv)
        {
            Type cat = kv.GetType("GreydwarfSorter.Categories.Category", throwOnError: true);
            ctor = cat.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(string), typeof(string), typeof(string) }, null)
                ?? throw new Exception("Category(id, name, area) missing");
            fId = cat.GetField("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new Exception("Category.Id missing");
            fItems = cat.GetField("Items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new Exception("Category.Items missing");
            // Add casts Items straight to List<string>, so a different field type is rejected here
            // rather than failing inside each parse.
            if (fItems.FieldType != typeof(List<string>)) throw new Exception("Category.Items changed");

            var runic = new List<string>();
            // A missing plugin, type or method, or a null slot list, throws into the catch, which
            // only logs a warning.
            try
            {
                var povAsm = BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly;
                var chestClass = povAsm.GetType("PassiveTree.RuneChest", throwOnError: true);
                var slots = chestClass.GetMethod("Slots", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, null) as IEnumerable;
                var idField = povAsm.GetType("PassiveTree.Runes+Kind", throwOnError: true).GetField("Id");
                foreach (var kind in slots)
                    if (idField.GetValue(kind) is string id && id.Length > 0) runic.Add(id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Kvist: PoV categories: Runic Chest list unavailable (" + e.Message +
                    "), using the 6.0.8 list");
            }
            // Rows have the form {id, label, items...}. The chest row uses the ids that were read
            // if there is at least one, and otherwise uses ChestFallback.
            chest = new[] { "pov_runic_chest", "Runic Chest" }.Concat(runic.Count > 0 ? runic : ChestFallback).ToArray();

            var method = AccessTools.Method(kv.GetType("GreydwarfSorter.Categories.CategoryYaml", throwOnError: true), "Parse",
                new[] { typeof(string) })
                ?? throw new Exception("CategoryYaml.Parse missing");
            Plugin.Harmony.Patch(method, postfix: new HarmonyMethod(typeof(KvistPovCategories), nameof(Add)));

            // reload the registry so the patched Parse runs now
            var load = AccessTools.Method(kv.GetType("GreydwarfSorter.Categories.CategoryRegistry", throwOnError: true), "Load");
            // Without a Load method, the reload is skipped and the additions appear on the next
            // Parse call.
            if (load != null) load.Invoke(null, null);
            return "applied";
        }

        public static void Add(object __result)
        {
            try
            {
                if (!(__result is IList list)) return;
                var by = new Dictionary<string, object>();
                foreach (object c in list)
                {
                    string id = fId.GetValue(c) as string;
                    // by maps each id to its first category. It is built before any insert, so
                    // only parsed categories are in it, and a parsed id blocks the Cats row with
                    // the same id.
                    if (id != null && !by.ContainsKey(id)) by[id] = c;
                }
                // insertAt is 0 when valuables_boss is absent, which puts the new rows at the
                // front. It grows with each insert so the rows keep Cats order. For example,
                // valuables_boss at index 4 puts the first new row at 5 and the next at 6.
                int insertAt = 0;
                for (int i = 0; i < list.Count; ++i)
                    if (fId.GetValue(list[i]) as string == "valuables_boss") { insertAt = i + 1; break; }
                foreach (string[] row in Cats)
                {
                    // A null row takes the chest row built in Apply. That row is also skipped
                    // while chest is still unset.
                    string[] src = row ?? chest;
                    if (src == null || by.ContainsKey(src[0])) continue;
                    // Entries from index 2 on are item names or '*' patterns, and every new
                    // category gets the same fixed area string.
                    object c = ctor.Invoke(new object[] { src[0], src[1], "PoV" });
                    ((List<string>)fItems.GetValue(c)).AddRange(src.Skip(2));
                    list.Insert(insertAt++, c);
                }
                foreach (string[] row in Extra)
                {
                    if (!by.TryGetValue(row[0], out object cat)) continue;
                    var items = (List<string>)fItems.GetValue(cat);
                    // Extra patterns go only into categories that came from the YAML, and names
                    // the category already lists are skipped.
                    foreach (string id in row.Skip(1)) if (!items.Contains(id)) items.Add(id);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Kvist: PoV categories: " + e.Message); }
        }
    }
}
