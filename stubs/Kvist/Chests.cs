// Stand-in for the Kvist add-on: chest labels (the category a chest is for, kept in its ZDO), the
// chest index that picks where an item goes, and the container access Kvist moves items with.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Worker;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace GreydwarfSorter.Chests
{
    public static class ChestLabel
    {
        public const string Key = "kvist.label";
        /// <summary>A free chest: Kvist may claim it, while empty, for any category.</summary>
        public const string Free = "auto";

        /// <summary>The category id on the chest's sign, or null when it has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get(Container c)
        {
            var view = c.GetComponent<ZNetView>();
            string label = view && view.IsValid() ? view.GetZDO().GetString(Key, "") : "";
            return label.Length > 0 ? label : null;
        }

        public static void Set(Container c, string label) { c.GetComponent<ZNetView>().GetZDO().Set(Key, label ?? ""); }
    }

    public static class ChestIndex
    {
        public const string BlacklistKey = "kvist.blacklist";
        public const string Loot = "incoming_loot";
        /// <summary>How far from the station Kvist looks for chests.</summary>
        public static float Radius { get; set; } = 40f;
        /// <summary>How many targets have been looked up (for the station's window).</summary>
        public static int Lookups { get; private set; }

        /// <summary>Every labelled chest within radius of center.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> Labelled(Vector3 center, float radius) =>
            Object.FindObjectsOfType<Container>().Where(c => ChestLabel.Get(c) != null && Vector3.Distance(c.transform.position, center) <= radius).ToList();

        /// <summary>A blacklisted chest is never sorted into or taken from.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsBlacklisted(Container c) => c.GetComponent<ZNetView>().GetZDO().GetBool(BlacklistKey);

        public static void SetBlacklisted(Container c, bool on) { c.GetComponent<ZNetView>().GetZDO().Set(BlacklistKey, on); }

        /// <summary>How many of the item the chest can take.</summary>
        public static int Room(Container c, ItemData item) => ContainerAccess.SpaceFor(c.GetInventory(), item);

        /// <summary>The chest can take at least one of the item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasRoom(Container c, ItemData item) => Room(c, item) > 0;

        public static bool IsFree(Container c) => ChestLabel.Get(c) == ChestLabel.Free;
        public static bool IsLoot(Container c) => ChestLabel.Get(c) == Loot;
        /// <summary>A free chest Kvist starts filling becomes the category's chest.</summary>
        public static void Claim(Container c, Category cat) { ChestLabel.Set(c, cat.Id); }

        private static Container Nearest(IEnumerable<Container> chests, Vector3 from)
        {
            Container best = null;
            float bestDist = float.MaxValue;
            foreach (var c in chests)
            {
                float d = Vector3.Distance(from, c.transform.position);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Where an item of this category goes: the nearest chest labelled for the category that holds
        /// the item and has room, or is empty; else the nearest empty free chest; else, unless only
        /// skip was to be avoided, the nearest empty incoming-loot chest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Container FindTarget(Category cat, ItemData item, Vector3 center, float radius, Vector3 from, Container skip)
        {
            Lookups++;
            List<Container> near = Labelled(center, radius);
            var mine = near.Where(c => c != skip && !IsBlacklisted(c) && ChestLabel.Get(c) == cat.Id).ToList();
            Container t = Nearest(mine.Where(c => (SorterAI.Count(c, ItemClassifier.PrefabName(item)) > 0 && HasRoom(c, item)) || c.GetInventory().NrOfItems() == 0), from);
            if (t) return t;
            t = Nearest(near.Where(c => IsFree(c) && c.GetInventory().NrOfItems() == 0), from);
            if (t || skip != null) return t;
            return Nearest(near.Where(c => IsLoot(c)).Where(c => c.GetInventory().NrOfItems() == 0), from);
        }
    }

    public static class ContainerAccess
    {
        /// <summary>How many of the item fit: room on stacks of it plus empty slots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int SpaceFor(Inventory inv, ItemData item)
        {
            int max = item.m_shared.m_maxStackSize, room = 0;
            foreach (var i in inv.GetAllItems())
                if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += max - i.m_stack;
            return room + (inv.GetWidth() * inv.GetHeight() - inv.NrOfItems()) * max;
        }

        /// <summary>Moves up to amount of the item from one inventory to another; returns how many moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Move(Inventory from, Inventory to, ItemData item, Vector3 pos, int amount)
        {
            int n = System.Math.Min(System.Math.Min(amount, item.m_stack), SpaceFor(to, item));
            if (n <= 0 || !from.ContainsItem(item)) return 0;
            var part = item.Clone();
            part.m_stack = n;
            if (!to.AddItem(part)) return 0;
            from.RemoveItem(item, n);
            return n;
        }

        /// <summary>Kvist opens a chest before he puts things in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Inventory Open(Container c) => c.GetInventory();
    }
}
