// Stand-in for the game: the networked world in one process. Every networked object has a ZDO (its
// saved values) held by ZDOMan and a ZNetView that ZNetScene lists; routed RPCs reach every peer
// game connected in this process.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => new ZDOID(0L, 0u);
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    private int m_prefab;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void SetOwner(long uid) { m_owner = uid; }

    public void Set(string name, long value) { values[name] = value; }
    public void Set(string name, string value) { values[name] = value; }
    public void Set(string name, bool value) { values[name] = value; }
    public long GetLong(string name, long defaultValue = 0L) => values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
    public string GetString(string name, string defaultValue = "") => values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_owner = m_sessionID };
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() || !m_objectsByID.TryGetValue(id, out var z) ? null : z;
    /// <summary>Only the owner removes a ZDO from the world.</summary>
    public void DestroyZDO(ZDO zdo) { if (zdo.IsOwner()) m_objectsByID.Remove(zdo.m_uid); }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        // A view outside a world (or a prefab) has no ZDO and is not valid.
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() { m_zdo = null; }
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID()); }

    public void Register(string name, Action<long> f) { m_functions[name] = (sender, args) => f(sender); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = (sender, args) => f(sender, (T)args[0]); }
    /// <summary>Calls the handler the object's owner registered; in one process that is this view.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // Unlike the game, whose ZNetView.InvokeRPC sends the call through ZRoutedRpc to the ZDO's
        // owner, this stub runs the local handler at once, even when another peer owns the ZDO or
        // the view has no ZDO, and passes this game's UID as the sender.
        if (m_functions.TryGetValue(method, out var f)) f(ZNet.GetUID(), parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) AddPrefab(p);
    }

    public void AddPrefab(GameObject prefab) { m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    /// <summary>Removes the object, and its ZDO when this game owns it, from the world.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_sessionID;
    public bool m_isServer = true;
    /// <summary>Player ids of the server's admins (adminlist.txt).</summary>
    public List<string> m_adminList = new List<string>();

    private void Awake()
    {
        instance = this;
        if (m_sessionID == 0L) m_sessionID = new System.Random().Next(1, int.MaxValue);
        ZDOMan.instance = new ZDOMan(m_sessionID);
        ZRoutedRpc.instance = new ZRoutedRpc(m_sessionID);
    }

    public static long GetUID() => instance ? instance.m_sessionID : 0L;
    public bool LocalPlayerIsAdminOrHost() =>
        m_isServer || (Player.m_localPlayer && m_adminList.Contains(Player.m_localPlayer.GetPlayerID().ToString()));
}

/// <summary>RPCs to peers: target 0 reaches every peer, this one included; the handler gets the sender.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    // every game connected to this process's world
    private static readonly List<ZRoutedRpc> peers = new List<ZRoutedRpc>();
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id) { m_id = id; peers.Add(this); }

    public void Register(string name, Action<long> f) { m_functions[name] = (sender, args) => f(sender); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = (sender, args) => f(sender, (T)args[0]); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (var peer in peers.ToArray())
            if ((targetPeerID == 0L || peer.m_id == targetPeerID) && peer.m_functions.TryGetValue(methodName, out var f))
                f(m_id, parameters);
    }
}

public static class StringExtensionMethods
{
    /// <summary>The hash prefabs are known by; the same on every machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        int a = 5381, b = a;
        for (int i = 0; i < str.Length; i += 2)
        {
            a = ((a << 5) + a) ^ str[i];
            if (i == str.Length - 1) break;
            b = ((b << 5) + b) ^ str[i + 1];
        }
        return a + b * 1566083941;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The object's name without "(Clone)" and other suffixes in brackets.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["hud_rename"] = "Rename", ["hud_pet"] = "Pet", ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift",
    };

    /// <summary>Replaces each $word with its translation; unknown words stay as they are.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}
