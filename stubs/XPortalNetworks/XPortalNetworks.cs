// Stand-in for the XPortalNetworks add-on: a record per portal (name, colour, network owner, private
// flag, target portal), kept by a manager and written to the portal's ZDO; portals are registered
// when placed.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace XPortalNetworks
{
    [BepInPlugin("vapok.mods.xportalnetworks", "XPortalNetworks", "1.2.2")]
    public class XPortalNetworks : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("vapok.mods.xportalnetworks").Patch(AccessTools.Method(typeof(TeleportWorld), "Awake"),
                postfix: new HarmonyMethod(typeof(XPortalNetworks), nameof(Placed)));
        }

        private static void Placed(TeleportWorld __instance)
        {
            var view = __instance.GetComponentInParent<ZNetView>();
            if (view && view.IsValid()) OnPortalPlaced(view.GetZDO().m_uid, __instance.transform.position);
        }

        /// <summary>A new portal joins the network with default settings.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnPortalPlaced(ZDOID id, Vector3 pos)
        {
            if (KnownPortalsManager.Instance.GetKnownPortalById(id) == null) KnownPortalsManager.Instance.AddOrUpdate(new KnownPortal(id, pos));
        }

        /// <summary>A removed portal leaves the network.</summary>
        public static void OnPortalDestroyed(ZDOID id) { KnownPortalsManager.Instance.Remove(id); }
    }

    public class KnownPortal
    {
        public ZDOID Id { get; }
        public Vector3 Position { get; }
        public string Name { get; set; } = "";
        public string Colour { get; set; } = "#ffffff";
        public long NetworkOwnerPlayerId { get; set; }
        public string NetworkOwnerDisplayName { get; set; } = "";
        public bool IsPrivate { get; set; }
        public ZDOID Target { get; set; } = ZDOID.None;

        public KnownPortal(ZDOID id, Vector3 pos) { Id = id; Position = pos; }
    }

    public class KnownPortalsManager
    {
        public static KnownPortalsManager Instance { get; } = new KnownPortalsManager();
        private readonly Dictionary<ZDOID, KnownPortal> portals = new Dictionary<ZDOID, KnownPortal>();

        public KnownPortal GetKnownPortalById(ZDOID id) => portals.TryGetValue(id, out var p) ? p : null;
        public List<KnownPortal> GetPortalsWithTarget(ZDOID target) => portals.Values.Where(p => p.Target == target).ToList();
        public void AddOrUpdate(KnownPortal portal) { portals[portal.Id] = portal; }
        public void Remove(ZDOID id) { portals.Remove(id); }
    }

    public static class ZdoTools
    {
        /// <summary>Writes the record onto the portal's ZDO (its tag is the name players see).</summary>
        public static void UpdateFromKnownPortal(bool fromServer, KnownPortal portal)
        {
            var zdo = ZDOMan.instance.GetZDO(portal.Id);
            if (zdo == null) return;
            zdo.Set("tag", portal.Name ?? "");
            zdo.Set("xp.target", portal.Target.ToString());
        }
    }
}

namespace XPortalNetworks.RPC
{
    public static class SendToServer
    {
        /// <summary>Asks the server to store the record; in one game the client is the server.</summary>
        public static void AddOrUpdateRequest(KnownPortal portal) { KnownPortalsManager.Instance.AddOrUpdate(portal); }
    }
}
