// Stand-in for the game: build pieces and stations, portals, carts, eggs, breeding, plants,
// pickables, biomes and fermenters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public long m_creator;

    /// <summary>Removable, and empty if it holds a container (a cart's load).</summary>
    public bool CanBeRemoved()
    {
        var c = GetComponentInChildren<Container>();
        return m_canBeRemoved && (!c || c.GetInventory().NrOfItems() == 0);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        UnityEngine.Object.FindObjectsOfType<CraftingStation>()
            .FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

/// <summary>A portal; its tag (the name it connects by) is kept in its ZDO.</summary>
public class TeleportWorld : MonoBehaviour, TextReceiver
{
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponentInParent<ZNetView>(); }
    public string GetText() => m_nview.GetZDO().GetString("tag", "");
    public void SetText(string text) { if (m_nview.IsValid()) m_nview.GetZDO().Set("tag", text); }
}

/// <summary>A cart.</summary>
public class Vagon : MonoBehaviour
{
    public Container m_container;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_container = GetComponentInChildren<Container>(); }
}

/// <summary>An egg grows while warm and, if it needs one, under a roof; grown, it hatches.</summary>
public class EggGrow : MonoBehaviour
{
    public bool m_requireUnderRoof = true;
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    /// <summary>Near a fire (set by the nest's surroundings).</summary>
    public bool m_warm;
    public float m_grown;
    private bool m_needRoof;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { m_needRoof = m_requireUnderRoof; }

    public bool UnderRoof()
    {
        Vector3 p = transform.position;
        return Physics.Linecast(p + Vector3.up * 0.5f, p + Vector3.up * 30f, LayerMask.GetMask("Default", "static_solid", "piece"));
    }

    public bool CanGrow() => m_warm && (!m_needRoof || UnderRoof());

    private void Update()
    {
        if (!CanGrow()) return;
        m_grown += Time.deltaTime;
        if (m_grown < m_growTime) return;
        if (m_grownPrefab) UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A tame gives birth: the offspring appears a short way in front of the mother.</summary>
public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public float m_spawnOffset = 2f;
    public GameObject m_lastOffspring;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        Vector3 pos = transform.position + Vector3.forward * m_spawnOffset;
        GameObject child = UnityEngine.Object.Instantiate(m_offspring, pos, Quaternion.identity);
        m_lastOffspring = child;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_growRadius = 1f;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";

    public string GetHoverName()
    {
        if (m_overrideName.Length > 0) return Localization.instance.Localize(m_overrideName);
        var drop = m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "";
    }
}

/// <summary>Snow that melts or can be shovelled away.</summary>
public class SnowDestruction : MonoBehaviour
{
}

public class RandomEvent
{
    public string m_name = "";
}

/// <summary>Runs raids: the active one is confirmed again every update.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_activeEvent;

    private void Awake() { instance = this; }
    private void FixedUpdate() { SetActiveEvent(m_activeEvent); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveEvent(RandomEvent ev) { m_activeEvent = ev; }
}

/// <summary>Takes items in, ferments them, and drops the result when tapped.</summary>
public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private ItemConversion GetItemConversion(int prefabHash) =>
        m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name.GetStableHashCode() == prefabHash);

    private string Content() => m_nview.GetZDO().GetString("Content", "");
    public bool Ready() => Content().Length > 0 && Time.time - m_nview.GetZDO().GetLong("StartTime") >= m_fermentationDuration;

    /// <summary>Takes one of the item when empty and the item can be fermented.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab ? item.m_dropPrefab.name : "";
        if (Content().Length > 0 || GetItemConversion(name.GetStableHashCode()) == null) return false;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        m_nview.GetZDO().Set("Content", name);
        m_nview.GetZDO().Set("StartTime", (long)Time.time);
        return true;
    }

    /// <summary>Tapping a fermented barrel drops its products.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedTap()
    {
        if (!Ready()) return;
        var c = GetItemConversion(Content().GetStableHashCode());
        m_nview.GetZDO().Set("Content", "");
        for (int i = 0; i < c.m_producedItems; i++)
            UnityEngine.Object.Instantiate(c.m_to.gameObject, transform.position + Vector3.up, Quaternion.identity);
    }

    /// <summary>A barrel that is destroyed before it is done gives its input back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems()
    {
        var c = Content().Length > 0 ? GetItemConversion(Content().GetStableHashCode()) : null;
        m_nview.GetZDO().Set("Content", "");
        if (c != null) UnityEngine.Object.Instantiate(c.m_from.gameObject, transform.position + Vector3.up, Quaternion.identity);
    }
}
