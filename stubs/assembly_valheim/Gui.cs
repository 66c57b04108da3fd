// Stand-in for the game: the game object, the F1 console (Terminal/Console), the inventory window,
// the map and the per-frame updater lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Starts a session: spawns the local player.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public string m_playerName = "Gunnar";
    public long m_playerID = 111L;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { SpawnPlayer(Vector3.zero); }

    public Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.SetPlayerID(m_playerID, m_playerName);
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }
}

public class Terminal : MonoBehaviour
{
    /// <summary>Registered console commands by name; they stay across InitTerminal calls.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_chatBuffer = new List<string>();
    private bool m_initialized;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, OnlyServer, OnlyAdmin;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            object optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool noLog = false)
        {
            Command = command; Description = description; this.action = action;
            IsCheat = isCheat; OnlyServer = onlyServer; OnlyAdmin = onlyAdmin;
            // Every new ConsoleCommand overwrites an existing entry under the same lower-case
            // name. Only Command, Description, the action and three flags are kept; the other
            // constructor arguments are ignored.
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        if (m_initialized) return;
        m_initialized = true;
        new ConsoleCommand("help", "- list the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " " + c.Description);
        });
    }

    public void AddString(string text) { m_chatBuffer.Add(text); }

    /// <summary>Runs a typed line: the first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        // IsCheat, OnlyServer and OnlyAdmin are never checked here, so every registered command
        // runs. The game refuses cheat commands unless cheats are enabled.
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd)) cmd.RunAction(args);
        else AddString("Unknown command " + args[0]);
    }
}

/// <summary>The F1 console.</summary>
public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }
}

public class InventoryElement
{
    public Vector2i Position { get; set; }
    public ItemDrop.ItemData m_item;
    public GameObject m_go;
    /// <summary>Shows a mark over the cell.</summary>
    public bool m_marked;
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public InventoryElement GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }

    /// <summary>One element per inventory cell, each showing the item in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = player.GetInventory();
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        while (m_elements.Count < w * h)
        {
            int i = m_elements.Count;
            var go = new GameObject("Element");
            go.transform.SetParent(transform, false);
            m_elements.Add(new InventoryElement { Position = new Vector2i(i % w, i / w), m_go = go });
        }
        foreach (var e in m_elements) e.m_item = m_inventory.GetItemAt(e.Position.x, e.Position.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public ItemDrop.ItemData m_dragItem;
    public ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        gameObject.layer = LayerMask.NameToLayer("UI");
        var title = new GameObject("Title");
        title.transform.SetParent(transform, false);
        title.AddComponent<TMPro.TMP_Text>().font = new TMPro.TMP_FontAsset { name = "Valheim-Norse" };
        var grid = new GameObject("PlayerGrid");
        grid.transform.SetParent(transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
    }

    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() { m_visible = true; }
    public void Hide() { m_visible = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_visible && Player.m_localPlayer) m_playerGrid.UpdateGui(Player.m_localPlayer, m_dragItem);
    }

    /// <summary>Upgrades m_craftUpgradeItem: the old item is used up and a new one, one quality up, takes its place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var old = m_craftUpgradeItem;
        var inv = player.GetInventory();
        // No recipe resources are checked or used up in this stub, unlike crafting in the game.
        if (old == null || !inv.ContainsItem(old)) return;
        var made = new ItemDrop.ItemData
        {
            m_shared = old.m_shared, m_dropPrefab = old.m_dropPrefab, m_quality = old.m_quality + 1, m_variant = old.m_variant,
            m_crafterID = player.GetPlayerID(), m_crafterName = player.GetPlayerName(), m_gridPos = old.m_gridPos,
        };
        inv.RemoveItem(old);
        inv.m_inventory.Add(made);
        m_craftUpgradeItem = null;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() { instance = this; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save) =>
        m_pins.Any(p => p.m_type == type && p.m_name == name && p.m_save == save && Utils.DistanceXZ(p.m_pos, pos) < 1f);
}

/// <summary>Objects updated from MonoUpdaters' lists instead of their own Update.</summary>
public interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

/// <summary>Runs the updater lists once a frame.</summary>
public class MonoUpdaters : MonoBehaviour
{
    public static readonly List<IMonoUpdater> s_updaters = new List<IMonoUpdater>();

    private void FixedUpdate() { MonoUpdatersExtra.CustomFixedUpdate(s_updaters, Time.deltaTime, "MonoUpdaters.FixedUpdate"); }
    private void Update() { MonoUpdatersExtra.CustomUpdate(s_updaters, Time.deltaTime, "MonoUpdaters.Update", Time.time); }
    private void LateUpdate() { MonoUpdatersExtra.CustomLateUpdate(s_updaters, Time.deltaTime, "MonoUpdaters.LateUpdate"); }
}

public static class MonoUpdatersExtra
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomFixedUpdate(List<IMonoUpdater> container, float deltaTime, string profileScope)
    {
        foreach (var u in container.ToList()) u.CustomFixedUpdate(deltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomUpdate(List<IMonoUpdater> container, float deltaTime, string profileScope, float time)
    {
        foreach (var u in container.ToList()) u.CustomUpdate(deltaTime, time);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomLateUpdate(List<IMonoUpdater> container, float deltaTime, string profileScope)
    {
        foreach (var u in container.ToList()) u.CustomLateUpdate(deltaTime);
    }
}
