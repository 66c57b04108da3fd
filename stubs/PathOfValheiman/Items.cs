// Stand-in for the Path of Valheiman add-on: item rules. Stacks only merge when their PoV data is the
// same; items get tags that decide which properties runes and enchants can roll; belts open food and
// potion cells by their registered implicit values.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree
{
    public static class StackRules
    {
        /// <summary>Keys that only record where an item came from; they never stop a merge.</summary>
        public static bool Bookkeeping(string key) => key == "pt.born" || key == "pt.bonus";

        /// <summary>Two stacks may merge when every other custom data entry is the same.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SameData(ItemData a, ItemData b)
        {
            var ka = a.m_customData.Where(kv => !Bookkeeping(kv.Key)).OrderBy(kv => kv.Key);
            var kb = b.m_customData.Where(kv => !Bookkeeping(kv.Key)).OrderBy(kv => kv.Key);
            return ka.SequenceEqual(kb);
        }

        /// <summary>On Inventory.FindFreeStackItem: the game's rule plus SameData.</summary>
        private static bool FreeStackPrefix(Inventory __instance, ItemData like, ref ItemData __result)
        {
            __result = __instance.m_inventory.FirstOrDefault(i => i != like && i.m_shared.m_name == like.m_shared.m_name && i.m_quality == like.m_quality
                && i.m_variant == like.m_variant && i.m_stack < i.m_shared.m_maxStackSize && SameData(i, like));
            return false;
        }
    }

    public static class Implicits
    {
        public enum Kind { Food, Potion }
        public static Kind Food = Kind.Food, Potion = Kind.Potion;
        private static readonly Dictionary<(string, Kind), (int min, int max)> ranges = new Dictionary<(string, Kind), (int, int)>();

        public static void Register(string prefab, Kind kind, int min, int max) { ranges[(prefab, kind)] = (min, max); }

        /// <summary>The item's value for kind: its quality within the registered range, 0 if not registered.</summary>
        public static int Value(ItemData item, Kind kind)
        {
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
            return ranges.TryGetValue((prefab, kind), out var r) ? System.Math.Max(r.min, System.Math.Min(r.max, item.m_quality)) : 0;
        }
    }

    public static class Belts
    {
        /// <summary>PoV's own belts.</summary>
        public static bool Is(ItemData item) => item.m_dropPrefab && item.m_dropPrefab.name.StartsWith("PT_Belt");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int FoodCells(ItemData item) => Implicits.Value(item, Implicits.Food);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int PotionCells(ItemData item) => Implicits.Value(item, Implicits.Potion);
    }
}

namespace PassiveTree.Gear
{
    public static class State
    {
        /// <summary>Worn in PoV's Belt cell: PoV's belts and other mods' belts alike.</summary>
        public static bool IsBelt(ItemData item) =>
            item.m_shared.m_itemType == ItemData.ItemType.Utility && (Belts.Is(item) || (item.m_dropPrefab && item.m_dropPrefab.name.Contains("Belt")));
    }

    public static class EquipmentApi
    {
        /// <summary>How many cells the item opens in its row; belts open their food cells while worn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Capacity(ItemData item, bool worn) => worn && Belts.Is(item) ? Belts.FoodCells(item) : 0;
    }
}

namespace PassiveTree.Loot
{
    /// <summary>The tags of an item; a rune or enchant rolls only properties fitting one of them.</summary>
    public class ItemTags
    {
        private HashSet<string> set = new HashSet<string>();
        public bool Has(string tag) => set.Contains(tag);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ItemTags Build(ItemData item)
        {
            var tags = new ItemTags();
            tags.set.Add(item.m_shared.m_itemType.ToString().ToLowerInvariant());
            if (Belts.Is(item)) tags.set.Add("belt");
            if (item.m_shared.m_food > 0f) tags.set.Add("food");
            return tags;
        }
    }
}

namespace PassiveTree
{
    public static class ThrownWeapons
    {
        /// <summary>PoV lets axes and knives be thrown (Throw the Axe, knife throws).</summary>
        public static bool Throws(ItemData item)
        {
            string name = item.m_shared.m_name.ToLowerInvariant();
            return item.m_shared.m_itemType == ItemData.ItemType.OneHandedWeapon && (name.Contains("axe") || name.Contains("knife"));
        }
    }

    public static class Upgrades
    {
        /// <summary>An item upgraded to a higher quality keeps its PoV data; its item level follows the quality.</summary>
        private static void CarryOver(Player player, ItemData __state)
        {
            if (__state == null || player.GetInventory().ContainsItem(__state)) return;
            var made = player.GetInventory().GetItemAt(__state.m_gridPos.x, __state.m_gridPos.y);
            if (made == null || made.m_quality <= __state.m_quality) return;
            foreach (var kv in __state.m_customData) made.m_customData[kv.Key] = kv.Value;
            made.m_customData["pt.ilvl"] = made.m_quality.ToString();
        }

        private static void Remember(ItemData ___m_craftUpgradeItem, out ItemData __state) { __state = ___m_craftUpgradeItem; }
    }
}
