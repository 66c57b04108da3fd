// Stand-in for the Kvist add-on (a sorting and farming worker): its plug-in, its item categories
// (read from categories.yaml beside it) and its raid patch.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace GreydwarfSorter
{
    [BepInPlugin("com.ryan.greydwarfsorter", "Kvist", "2.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Categories.CategoryRegistry.Load();
            new Harmony("com.ryan.greydwarfsorter").Patch(AccessTools.Method(typeof(RandEventSystem), "SetActiveEvent"),
                postfix: new HarmonyMethod(typeof(Patches.JotunRaidPatch), "Postfix"));
        }
    }
}

namespace GreydwarfSorter.Patches
{
    /// <summary>Workers shelter while a raid is on.</summary>
    public static class JotunRaidPatch
    {
        public static bool Raiding;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(RandomEvent ev)
        {
            Raiding = ev != null;
            if (Raiding) Plugin.Log.LogInfo("Raid started: " + ev.m_name + ", workers take shelter");
        }
    }
}

namespace GreydwarfSorter.Categories
{
    public class Category
    {
        public string Id, Name, Area;
        public List<string> Items = new List<string>();

        public Category(string id, string name, string area) { Id = id; Name = name; Area = area; }

        /// <summary>An item name matches a listed name; * matches any text.</summary>
        public bool Matches(string prefab) =>
            Items.Any(p => Regex.IsMatch(prefab, "^" + Regex.Escape(p).Replace("\\*", ".*") + "$"));
    }

    /// <summary>Reads the category list: "- id:" starts a category; name, area and items follow.</summary>
    public static class CategoryYaml
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Category> Parse(string yaml)
        {
            var list = new List<Category>();
            Category cur = null;
            foreach (string raw in yaml.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || !line.Contains(':')) continue;
                bool start = line.StartsWith("- ");
                if (start) line = line.Substring(2).Trim();
                string key = line.Substring(0, line.IndexOf(':')).Trim(), value = line.Substring(line.IndexOf(':') + 1).Trim();
                if (start && key == "id") list.Add(cur = new Category(value, value, ""));
                else if (cur == null) continue;
                else if (key == "name") cur.Name = value;
                else if (key == "area") cur.Area = value;
                else if (key == "items")
                    cur.Items.AddRange(value.Trim('[', ']').Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            }
            return list;
        }
    }

    public static class CategoryRegistry
    {
        public static List<Category> Categories = new List<Category>();

        public static string FilePath => Path.Combine(Path.GetDirectoryName(typeof(CategoryRegistry).Assembly.Location), "categories.yaml");

        public static void Load()
        {
            Categories = File.Exists(FilePath) ? CategoryYaml.Parse(File.ReadAllText(FilePath)) : new List<Category>();
        }

        public static Category Of(string prefab) => Categories.FirstOrDefault(c => c.Matches(prefab));
    }

    public static class ItemClassifier
    {
        public static string PrefabName(ItemDrop.ItemData item) =>
            item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

        public static Category Classify(ItemDrop.ItemData item) => CategoryRegistry.Of(PrefabName(item));
    }
}
