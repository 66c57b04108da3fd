/*
 * Carries a portal's XPortalNetworks record through a ShipCrate pack and unpack. PackPre reads the
 * record into packing. While packing is set, Tag copies it into any crate item passed to
 * Inventory.AddItem or ItemDrop.DropItem. PackPost unregisters the old ZDOID and PackFin clears
 * packing. UnpackPost stores the copied values in pending under the new ZDOID and starts Watch;
 * PlacedPost and Watch call Restore, and ReleaseOnEdit removes the entry. Apply must run first,
 * since every hook uses the reflection handles it fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // Packing an XPortal into a PassiveTree ShipCrate and unpacking it again
    // places a brand-new portal under a NEW ZDOID, so its XPortalNetworks
    // record (name, colour, owner, target) was lost. Our fix: copy the record
    // into the crate item's custom data while packing, unregister the packed
    // portal, and put the settings onto the new portal after unpack. Portals
    // that targeted the old ZDOID are relinked to the new one.
    //
    // If XPortalNetworks has not registered the arriving portal after two
    // seconds, it is registered here. Once a player edits the portal's text,
    // its saved settings are no longer restored.
    public static class XPortalCrateFix
    {
        const string KeyPrefix = "lynx.xp."; // custom-data namespace inside crate items

        /// <summary>
        /// Stored as plain strings; Target and the old id are stored separately as "user:id" text.
        /// </summary>
        static readonly string[] Props =
            { "Name", "Colour", "NetworkOwnerPlayerId", "NetworkOwnerDisplayName", "IsPrivate" };

        // reflection handles into XPortalNetworks
        static Type kpT;
        static Func<object> mgr;            // KnownPortalsManager.Instance
        /// <summary>
        /// Filled by Apply and invoked by reflection from Known, PackPost and Restore.
        /// </summary>
        static MethodInfo getById, withTarget, addOrUpdate, updateZdo, onDestroyed;
        /// <summary>
        /// Cleared at the start of PackPre and by the PackFin finalizer, so values never reach
        /// items handed out outside a pack call.
        /// </summary>
        static Dictionary<string, string> packing; // settings read while a portal is being packed
        /// <summary>
        /// Keyed by the new portal's ZDOID. An entry means its settings are still enforced;
        /// removing it stops Watch at its next loop check.
        /// </summary>
        static readonly Dictionary<ZDOID, Dictionary<string, string>> pending =
            new Dictionary<ZDOID, Dictionary<string, string>>();
        /// <summary>
        /// Absolute Time.time deadlines; PlacedPost drops pending entries past theirs.
        /// </summary>
        static readonly Dictionary<ZDOID, float> expires = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Seconds used both as Watch's running limit and as the expiry offset in UnpackPost.
        /// </summary>
        const float Window = 30f;

        /// <summary>
        /// Every crate and XPortalNetworks member, including the KnownPortal properties, is found
        /// and checked before the first patch is installed.
        /// </summary>
        public static string Apply(Assembly xp)
        {
            Assembly pov = Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly;
            Type crate = pov.GetType("PassiveTree.ShipCrate", true);
            Type xpMain = xp.GetType("XPortalNetworks.XPortalNetworks", true);
            Type manager = xp.GetType("XPortalNetworks.KnownPortalsManager", true);
            kpT = xp.GetType("XPortalNetworks.KnownPortal", true);
            MethodInfo inst = AccessTools.PropertyGetter(manager, "Instance")
                ?? throw new Exception("KnownPortalsManager.Instance missing");
            // Invoked on each use, so a manager created later is picked up; callers handle a null
            // result.
            mgr = () => inst.Invoke(null, null);
            getById = AccessTools.Method(manager, "GetKnownPortalById", new[] { typeof(ZDOID) }, null)
                ?? throw new Exception("GetKnownPortalById missing");
            withTarget = AccessTools.Method(manager, "GetPortalsWithTarget", new[] { typeof(ZDOID) }, null)
                ?? throw new Exception("GetPortalsWithTarget missing");
            addOrUpdate = AccessTools.Method(xp.GetType("XPortalNetworks.RPC.SendToServer", true),
                "AddOrUpdateRequest", null, null) ?? throw new Exception("AddOrUpdateRequest missing");
            updateZdo = AccessTools.Method(xp.GetType("XPortalNetworks.ZdoTools", true),
                "UpdateFromKnownPortal", null, null) ?? throw new Exception("UpdateFromKnownPortal missing");
            onDestroyed = AccessTools.Method(xpMain, "OnPortalDestroyed", new[] { typeof(ZDOID) }, null)
                ?? throw new Exception("OnPortalDestroyed missing");
            // Target is checked too, because PackPre reads it and Restore writes it.
            foreach (string f in Props.Concat(new[] { "Target" }))
            {
                if (AccessTools.Property(kpT, f) == null)
                    throw new Exception("KnownPortal." + f + " missing");
            }
            MethodInfo pack = AccessTools.Method(crate, "PackPortal", null, null)
                ?? throw new Exception("PackPortal missing");
            MethodInfo unpack = AccessTools.Method(crate, "Unpack", null, null)
                ?? throw new Exception("Unpack missing");
            MethodInfo placed = AccessTools.Method(xpMain, "OnPortalPlaced", null, null)
                ?? throw new Exception("OnPortalPlaced missing");
            Type fix = typeof(XPortalCrateFix);
            Plugin.Harmony.Patch(pack,
                prefix: new HarmonyMethod(fix, nameof(PackPre)),
                postfix: new HarmonyMethod(fix, nameof(PackPost)),
                finalizer: new HarmonyMethod(fix, nameof(PackFin)));
            // Tag is hooked on both calls, since the crate item may be added to an inventory or
            // dropped; Tag itself filters for crate items.
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }, null),
                prefix: new HarmonyMethod(fix, nameof(Tag)));
            Plugin.Harmony.Patch(
                AccessTools.Method(typeof(ItemDrop), "DropItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(Quaternion) }, null),
                prefix: new HarmonyMethod(fix, nameof(Tag)));
            Plugin.Harmony.Patch(unpack, postfix: new HarmonyMethod(fix, nameof(UnpackPost)));
            Plugin.Harmony.Patch(placed, postfix: new HarmonyMethod(fix, nameof(PlacedPost)));
            Plugin.Harmony.Patch(AccessTools.Method(typeof(TextInput), "RequestText", null, null),
                prefix: new HarmonyMethod(fix, nameof(ReleaseOnEdit)));
            return "applied";
        }

        /// <summary>
        /// Null when the manager does not exist yet or knows no portal with this id.
        /// </summary>
        static object Known(ZDOID id)
        {
            object manager = mgr();
            return manager == null ? null : getById.Invoke(manager, new object[] { id });
        }

        static object Get(object kp, string p)
        {
            // Looks the property up by name on each call; Apply has already verified that each
            // name used exists.
            return AccessTools.Property(kpT, p).GetValue(kp, null);
        }

        static void Set(object kp, string p, object v)
        {
            AccessTools.Property(kpT, p).SetValue(kp, v, null);
        }

        static ZDOID IdOf(Component c)
        {
            // ZDOID.None for a null component, a missing view or an invalid view; callers test
            // IsNone and bail.
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>
        /// __1 is PackPortal's second argument, the portal piece. __state hands its ZDOID to
        /// PackPost, even when no record is found. A portal with ZDOID user 123, id 45 is saved
        /// with OldId "123:45".
        /// </summary>
        static void PackPre(Piece __1, out ZDOID __state)
        {
            __state = IdOf(__1);
            packing = null;
            try
            {
                object kp = __state.IsNone() ? null : Known(__state);
                if (kp == null)
                {
                    Plugin.Log.LogInfo("XPortal crate: packed portal has no XPortalNetworks record");
                    return;
                }
                var values = new Dictionary<string, string>();
                foreach (string p in Props)
                    values[KeyPrefix + p] = Convert.ToString(Get(kp, p) ?? string.Empty, CultureInfo.InvariantCulture);
                ZDOID target = (ZDOID)Get(kp, "Target");
                values[KeyPrefix + "Target"] = target.UserID.ToString(CultureInfo.InvariantCulture) + ":"
                    + target.ID.ToString(CultureInfo.InvariantCulture);
                values[KeyPrefix + "OldId"] = __state.UserID.ToString(CultureInfo.InvariantCulture) + ":"
                    + __state.ID.ToString(CultureInfo.InvariantCulture);
                packing = values;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("XPortal crate: could not read portal record (" + e.Message + ")");
            }
        }

        // copies the packed settings into the crate item while it is handed out
        static void Tag(ItemDrop.ItemData __0)
        {
            // The "pt.pack.ship" key picks out the crate item from any other item added or dropped
            // during the pack.
            if (packing == null || __0 == null || __0.m_customData == null
                || !__0.m_customData.ContainsKey("pt.pack.ship"))
                return;
            foreach (var pair in packing)
                __0.m_customData[pair.Key] = pair.Value;
            // The Name key is always present here, because PackPre writes every entry of Props.
            Plugin.Log.LogInfo("XPortal crate: saved settings of '" + packing[KeyPrefix + "Name"] + "' into the crate");
        }

        static void PackPost(bool __result, ZDOID __state)
        {
            // The old portal is unregistered only when PackPortal returned true and its id was
            // known; a failure is logged, not rethrown.
            if (!__result || __state.IsNone()) return;
            try
            {
                onDestroyed.Invoke(null, new object[] { __state });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("XPortal crate: could not unregister packed portal (" + e.Message + ")");
            }
        }

        static void PackFin()
        {
            // A finalizer runs even when PackPortal throws, so packing is always cleared.
            packing = null;
        }

        /// <summary>
        /// __0 is the new piece and __1 the crate item. Only the lynx.xp. keys are copied; when
        /// they carry no Name, a non-empty "pt.pack.tag" value is used instead, so a crate packed
        /// without a record still restores a name. Without a name or a valid ZDOID, nothing is
        /// scheduled.
        /// </summary>
        static void UnpackPost(Piece __0, ItemDrop.ItemData __1)
        {
            if (__1?.m_customData == null) return;
            Dictionary<string, string> values = __1.m_customData
                .Where(kv => kv.Key.StartsWith(KeyPrefix))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            if (!values.ContainsKey(KeyPrefix + "Name")
                && __1.m_customData.TryGetValue("pt.pack.tag", out string tag) && !string.IsNullOrEmpty(tag))
                values[KeyPrefix + "Name"] = tag;
            if (!values.ContainsKey(KeyPrefix + "Name")) return;
            ZDOID id = IdOf(__0);
            if (id.IsNone()) return;
            pending[id] = values;
            expires[id] = Time.time + Window;
            Plugin.Log.LogInfo("XPortal crate: setting up '" + values[KeyPrefix + "Name"] + "'");
            // Runs on the plugin's MonoBehaviour; the position is used if Watch must register the
            // portal itself.
            Plugin.Instance.StartCoroutine(Watch(id, __0.transform.position));
        }

        static void PlacedPost(ZDOID __0)
        {
            // Expired entries are purged first, so an old entry is never restored; ToList avoids
            // editing the dictionary while it is enumerated.
            foreach (ZDOID old in expires.Where(e => e.Value < Time.time).Select(e => e.Key).ToList())
            {
                expires.Remove(old);
                pending.Remove(old);
            }
            if (pending.ContainsKey(__0))
                Restore(__0);
        }

        static ZDOID ParseId(string s)
        {
            // "123:45" gives ZDOID(123, 45); null, "abc" or "1:2:3" give ZDOID.None.
            string[] parts = (s ?? string.Empty).Split(':');
            if (parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                && uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                return new ZDOID(user, id);
            return ZDOID.None;
        }

        /// <summary>
        /// Polls every half second until Window seconds pass or the pending entry disappears. A
        /// restore resets the stable count, and after the first restore, six polls in a row without
        /// drift, about three seconds, end the loop early.
        /// </summary>
        static IEnumerator Watch(ZDOID id, Vector3 pos)
        {
            float start = Time.time;
            bool created = false;
            bool restored = false;
            int stable = 0;
            while (Time.time - start < Window && pending.ContainsKey(id))
            {
                yield return new WaitForSeconds(0.5f);
                object kp = null;
                try { kp = Known(id); }
                catch { }
                // created is set only on success, so a failed registration is retried on the next
                // poll.
                if (kp == null && !created && Time.time - start > 2f)
                {
                    try
                    {
                        object portal = Activator.CreateInstance(kpT, new object[] { id, pos });
                        // Goes straight to the manager's own AddOrUpdate, found on its runtime
                        // type, not through the AddOrUpdateRequest handle.
                        AccessTools.Method(mgr().GetType(), "AddOrUpdate", null, null)
                            .Invoke(mgr(), new object[] { portal });
                        created = true;
                        Plugin.Log.LogInfo("XPortal crate: registered the new portal with XPortalNetworks");
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("XPortal crate: could not register portal ("
                            + (e.InnerException ?? e).Message + ")");
                    }
                }
                else
                {
                    // Skips polls where the record is still missing after registration.
                    if (kp == null) continue;
                    if (Drifted(id, kp))
                    {
                        Restore(id);
                        restored = true;
                        stable = 0;
                    }
                    else if (restored && ++stable >= 6)
                        break;
                }
            }
            // Runs on every exit path, including the early break and a timeout.
            pending.Remove(id);
            expires.Remove(id);
        }

        // a player editing the portal's text takes over its settings
        static void ReleaseOnEdit(TextReceiver __0)
        {
            if (pending.Count == 0 || !(__0 is Component c)) return;
            ZDOID id = IdOf(c.GetComponentInParent<ZNetView>());
            if (!id.IsNone() && pending.Remove(id))
            {
                expires.Remove(id);
                Plugin.Log.LogInfo("XPortal crate: portal is being edited; stopped restoring its saved settings");
            }
        }

        /// <summary>
        /// Returns false when no entry is pending. Compares name, IsPrivate and owner id with the
        /// saved strings, and the ZDO "tag" with the record's current name. Colour and Target are
        /// not compared. Saved name "Home" with record name "" gives true.
        /// </summary>
        static bool Drifted(ZDOID id, object kp)
        {
            if (!pending.TryGetValue(id, out Dictionary<string, string> values)) return false;
            string name = Convert.ToString(Get(kp, "Name") ?? string.Empty);
            if (name != (values.TryGetValue(KeyPrefix + "Name", out string saved) ? saved : string.Empty))
                return true;
            if (values.TryGetValue(KeyPrefix + "IsPrivate", out string isPrivate)
                && Convert.ToString(Get(kp, "IsPrivate")) != isPrivate)
                return true;
            if (values.TryGetValue(KeyPrefix + "NetworkOwnerPlayerId", out string owner)
                && Convert.ToString(Get(kp, "NetworkOwnerPlayerId"), CultureInfo.InvariantCulture) != owner)
                return true;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo != null && zdo.GetString("tag", string.Empty) != name)
                return true;
            return false;
        }

        /// <summary>
        /// Name is always written, while the other properties are written only when present or
        /// parsable. Target is set only if it parses and that portal is known, otherwise the
        /// record's current target is kept. The record is then pushed to the ZDO and sent with
        /// AddOrUpdateRequest.
        /// </summary>
        static void Restore(ZDOID id)
        {
            if (!pending.TryGetValue(id, out Dictionary<string, string> values)) return;
            try
            {
                object kp = Known(id);
                if (kp == null)
                {
                    Plugin.Log.LogWarning("XPortal crate: placed portal not registered yet; settings not restored");
                    return;
                }
                Func<string, string> value = key => values.TryGetValue(KeyPrefix + key, out string v) ? v : null;
                Set(kp, "Name", value("Name"));
                if (value("Colour") != null)
                    Set(kp, "Colour", value("Colour"));
                if (value("NetworkOwnerDisplayName") != null)
                    Set(kp, "NetworkOwnerDisplayName", value("NetworkOwnerDisplayName"));
                if (long.TryParse(value("NetworkOwnerPlayerId"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out long owner))
                    Set(kp, "NetworkOwnerPlayerId", owner);
                if (bool.TryParse(value("IsPrivate"), out bool isPrivate))
                    Set(kp, "IsPrivate", isPrivate);
                ZDOID target = ParseId(values.TryGetValue(KeyPrefix + "Target", out string t) ? t : null);
                if (!target.IsNone() && Known(target) != null)
                    Set(kp, "Target", target);
                updateZdo.Invoke(null, new object[] { false, kp });
                addOrUpdate.Invoke(null, new object[] { kp });

                // portals that pointed at the packed portal now point at the new one
                int relinked = 0;
                ZDOID oldId = ParseId(values.TryGetValue(KeyPrefix + "OldId", out string o) ? o : null);
                // The Relinked marker lets later Restore calls from Watch reapply settings without
                // relinking again.
                if (!oldId.IsNone() && !values.ContainsKey(KeyPrefix + "Relinked"))
                {
                    if (withTarget.Invoke(mgr(), new object[] { oldId }) is IList linked)
                    {
                        // Iterates over a copy, so updates made in the loop cannot change the list
                        // being walked.
                        foreach (object other in linked.Cast<object>().ToList())
                        {
                            Set(other, "Target", id);
                            updateZdo.Invoke(null, new object[] { false, other });
                            addOrUpdate.Invoke(null, new object[] { other });
                            relinked++;
                        }
                    }
                }
                // Set after the first successful pass, even when there was no old id or no portal
                // to relink.
                values[KeyPrefix + "Relinked"] = "1";
                Plugin.Log.LogInfo("XPortal crate: restored '" + values[KeyPrefix + "Name"] + "'"
                    + (relinked > 0 ? string.Format(", relinked {0} portal(s)", relinked) : string.Empty));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("XPortal crate: could not restore settings ("
                    + (e.InnerException ?? e).Message + ")");
            }
        }
    }
}
