// Stand-in for the game: characters, the local player, tames, the rename text box and HUD messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_crouchToggled;
    protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsCrouching() => m_crouchToggled;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    public Attack m_currentAttack;
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>
    /// Shields go to the left hand, a two-handed weapon takes both. A one-handed weapon goes to the right
    /// hand when it is free; otherwise it is a second weapon for the off-hand (the right-hand one itself
    /// moves there).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield || (type == ItemDrop.ItemData.ItemType.OneHandedWeapon && m_rightItem != null))
        {
            if (m_rightItem == item) m_rightItem = null;
            if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, triggerEquipEffects);
            if (m_leftItem != item) UnequipItem(m_leftItem, triggerEquipEffects);
            m_leftItem = item;
        }
        else if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
        {
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon) { UnequipItem(m_rightItem, triggerEquipEffects); UnequipItem(m_leftItem, triggerEquipEffects); }
            m_rightItem = item;
        }
        else return false;
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }

    /// <summary>Starts the weapon's primary or secondary attack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        var attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        m_currentAttack = attack.Clone();
        return m_currentAttack.Start(this, weapon);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Saved with the character (Save/Load).</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private string m_playerName = "";
    public bool m_spawned;

    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { m_spawned = true; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        // The amount is dropped here; the game's message HUD also receives the amount.
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>The character's saved custom data, one "key=value" line each.</summary>
    public string Save() => string.Join("\n", m_customData.Select(kv => kv.Key + "=" + kv.Value));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(string data)
    {
        m_customData.Clear();
        foreach (string line in data.Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) m_customData[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
    }

    /// <summary>Dismantling with the hammer: the piece must be removable, its station near, and it empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece(Piece piece)
    {
        if (!piece || !piece.CanBeRemoved()) return false;
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, piece.transform.position))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Tameable : MonoBehaviour, TextReceiver
{
    private ZNetView m_nview;
    public Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public void Tame() { m_nview.GetZDO().Set("tamed", true); }
    public string GetText() => m_nview.GetZDO().GetString("TamedName", "");
    public void SetText(string text) { if (m_nview.IsValid()) m_nview.GetZDO().Set("TamedName", text); }

    /// <summary>Shift+E (alt) renames a tame, E pets it.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!IsTamed()) return false;
        if (alt) { SetName(); return true; }
        // Petting only returns true here; the game also shows a message and plays the pet effect.
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetName()
    {
        if (IsTamed() && TextInput.instance) TextInput.instance.RequestText(this, "$hud_rename", 10);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string name = GetText().Length > 0 ? GetText() : m_character.m_name;
        if (!IsTamed()) return Localization.instance.Localize(name);
        return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet" +
                                              "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;

    private void Awake() { instance = this; }

    public bool IsVisible() => m_queuedSign != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
    }

    /// <summary>The player confirms the text box.</summary>
    public void OnEnter(string text)
    {
        var sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text) { m_shown.Add(Localization.instance.Localize(text)); }
}
