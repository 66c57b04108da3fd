// Stand-in for the game: items, inventories, containers, the item database and attacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, TwoHandedWeapon = 6, Utility = 7, Trinket = 8 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_food, m_foodStamina, m_foodEitr;
            public bool m_questItem;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_cheated;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_itemData.m_dropPrefab) m_itemData.m_dropPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        // items of one prefab share its data
        var prefab = m_itemData.m_dropPrefab ? m_itemData.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (prefab && prefab != this) m_itemData.m_shared = prefab.m_itemData.m_shared;
    }

    /// <summary>An item that was placed as a build piece (food on a table), not dropped.</summary>
    public bool IsPiece() => GetComponent<Piece>() != null;

    /// <summary>Writes the item's data to its ZDO, so it outlives this instance.</summary>
    public void Save()
    {
        // Only stack, quality, crafter and custom data are written here. The variant is left out,
        // while the game's ZDO save also stores variant and durability.
        if (!m_nview || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set("stack", (long)m_itemData.m_stack);
        zdo.Set("quality", (long)m_itemData.m_quality);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
        foreach (var kv in m_itemData.m_customData) zdo.Set("data_" + kv.Key, kv.Value);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>A stack of the same item (name, quality, variant) that still has room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(ItemDrop.ItemData like) =>
        m_inventory.FirstOrDefault(i => i != like && i.m_shared.m_name == like.m_shared.m_name && i.m_quality == like.m_quality
                                        && i.m_variant == like.m_variant && i.m_stack < i.m_shared.m_maxStackSize);

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = default;
        return false;
    }

    /// <summary>Fills stacks of the same item first, then empty slots; false when it does not all fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        while (item.m_stack > 0)
        {
            var stack = FindFreeStackItem(item);
            if (stack == null) break;
            int n = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n;
            item.m_stack -= n;
        }
        if (item.m_stack <= 0) return true;
        if (!FindEmptySlot(out var pos)) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Moves a whole item from another inventory into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        if (AddItem(item)) return true;
        fromInventory.m_inventory.Add(item);
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 4;
    public bool m_inUse;
    protected Inventory m_inventory;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The inventory always starts empty here; the game's container loads its contents from the
        // ZDO.
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
}

/// <summary>One swing or throw of a weapon.</summary>
[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    /// <summary>The weapon leaves the hand and one is used up (a throw).</summary>
    public bool m_consumeItem;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// This always succeeds, with no stamina or eitr check, unlike the game's attack start. A
    /// consumed item is taken off its stack at once.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_consumeItem) ConsumeItem();
        return true;
    }

    /// <summary>A thrown weapon is unequipped and one is taken off its stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeItem()
    {
        m_character.UnequipItem(m_weapon, false);
        m_character.GetInventory().RemoveItem(m_weapon, 1);
        if (m_weapon.m_stack > 0 && m_character.GetInventory().ContainsItem(m_weapon)) m_character.EquipItem(m_weapon, false);
    }
}
