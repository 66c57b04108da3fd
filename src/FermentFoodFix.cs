/*
 * Carries the crafter and the "pt.food" custom data of an input item through fermentation. AddPre
 * packs the item when its conversion yields food. AddPost sends that string by RPC, and the ZDO
 * owner stores it under Key. When DelayedTap or DropAllItems runs, SpawnPre copies the stored
 * string into the static pending field. DropAwake then applies it to each ItemDrop that wakes
 * during that call, and the SpawnEnd finalizer clears it. The static captured and pending fields
 * carry data from prefix to postfix within one call, so they depend on these calls not
 * overlapping.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // When a fermenter takes an item that ferments into food, the input's crafter and its "pt.food*" custom data are kept on the fermenter's ZDO and put back on the item the fermenter drops.
    public static class FermentFoodFix
    {
        private const string Rpc = "LMF_FermFood", Key = "lmf.fermfood";

        /// <summary>
        /// GetItemConversion is called with the value of Hash for the input's prefab name.
        /// </summary>
        private static readonly MethodInfo mConv = AccessTools.Method(typeof(Fermenter), "GetItemConversion", new[] { typeof(int) });
        private static readonly MethodInfo mSave = AccessTools.Method(typeof(ItemDrop), "Save");
        private static string captured, pending;

        public static string Apply(Assembly pov)
        {
            var t = typeof(Fermenter);
            Plugin.Harmony.Patch(AccessTools.Method(t, "Awake"), postfix: new HarmonyMethod(typeof(FermentFoodFix), nameof(Awake)));
            Plugin.Harmony.Patch(AccessTools.Method(t, "AddItem"), new HarmonyMethod(typeof(FermentFoodFix), nameof(AddPre)), new HarmonyMethod(typeof(FermentFoodFix), nameof(AddPost)));
            // Both methods that spawn fermenter output get the same prefix plus a finalizer. The
            // finalizer runs even when the method throws, so pending never outlives the call.
            foreach (var spawn in new[] { "DelayedTap", "DropAllItems" })
                Plugin.Harmony.Patch(AccessTools.Method(t, spawn), new HarmonyMethod(typeof(FermentFoodFix), nameof(SpawnPre)), null, null, new HarmonyMethod(typeof(FermentFoodFix), nameof(SpawnEnd)));
            Plugin.Harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(typeof(FermentFoodFix), nameof(DropAwake)));
            return "applied";
        }

        private static int Hash(string str)
        {   // stable string hash of the prefab name
            // Characters at even and odd positions feed two separate accumulators, which are mixed
            // at the end. For a one-character name the loop breaks before odd is touched.
            int even = 5381; int odd = even;
            for (int i = 0; i < str.Length; i += 2)
            {
                even = ((even << 5) + even) ^ str[i];
                if (i == str.Length - 1) break;
                odd = ((odd << 5) + odd) ^ str[i + 1];
            }
            return even + odd * 1566083941;
        }

        private static ZNetView View(Fermenter f)
        {
            // Unity's bool conversion makes a destroyed fermenter count as null here.
            return f ? Traverse.Create(f).Field<ZNetView>("m_nview").Value : null;
        }

        public static void Awake(Fermenter __instance)
        {
            var nv = View(__instance);
            if (nv == null || !nv.IsValid()) return;
            // Any peer can invoke the RPC, but only the instance that owns the ZDO writes it. A
            // null payload is stored as an empty string, which SpawnPre treats as nothing stored.
            nv.Register<string>(Rpc, (sender, data) => { if (nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(Key, data ?? string.Empty); });
        }

        private static string Pack(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            var sb = new StringBuilder();
            sb.Append(item.m_crafterID).Append('\u0001').Append(item.m_crafterName ?? string.Empty);
            var meaningful = item.m_crafterID != 0;
            if (item.m_customData != null)
                foreach (var kv in item.m_customData)
                    if (kv.Key.StartsWith("pt.food", StringComparison.Ordinal))
                    {
                        sb.Append('\u0001').Append(kv.Key).Append('\u0002').Append(kv.Value);
                        meaningful = true;
                    }
            // Returns null when the crafter id is 0 and there are no pt.food entries, so AddPost
            // sends nothing.
            return meaningful ? sb.ToString() : null;
        }

        private static bool MakesFood(Fermenter f, ItemDrop.ItemData item)
        {
            try
            {
                var name = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
                if (name == null) return false;
                var c = (Fermenter.ItemConversion)mConv.Invoke(f, new object[] { Hash(name) });
                var sd = c?.m_to?.m_itemData?.m_shared;
                // The output counts as food if any one of its health, stamina or eitr food values
                // is above zero.
                return sd != null && (sd.m_food > 0f || sd.m_foodStamina > 0f || sd.m_foodEitr > 0f);
            }
            catch { return false; }
        }

        public static void AddPre(Fermenter __instance, ItemDrop.ItemData item)
        {
            // Cleared first, so a capture left over from an earlier add is never sent.
            captured = null;
            try { if (MakesFood(__instance, item)) captured = Pack(item); } catch { }
        }

        public static void AddPost(Fermenter __instance, bool __result)
        {
            try
            {
                var nv = View(__instance);
                // The RPC is sent only when AddItem reports success, so a rejected item leaves no
                // marker.
                if (__result && captured != null && nv != null && nv.IsValid()) nv.InvokeRPC(Rpc, captured);
            }
            catch { }
            // Cleared whether or not the send happened.
            captured = null;
        }

        public static void SpawnPre(Fermenter __instance)
        {
            pending = null;
            try
            {
                var nv = View(__instance);
                if (nv == null || !nv.IsValid()) return;
                var marker = nv.GetZDO().GetString(Key, string.Empty);
                // Every peer that runs the spawn takes the marker into pending. Only the owner
                // clears the ZDO, so a later spawn does not reuse it.
                if (marker.Length > 0) { pending = marker; if (nv.IsOwner()) nv.GetZDO().Set(Key, string.Empty); }
            }
            catch { }
        }

        public static Exception SpawnEnd(Exception __exception)
        {
            pending = null;
            // Returning the exception unchanged lets it propagate; on success it is null.
            return __exception;
        }

        public static void DropAwake(ItemDrop __instance)
        {
            // A null pending means this ItemDrop was not created inside a patched spawn call.
            if (pending == null || __instance == null) return;
            try
            {
                var p = pending.Split('\u0001');
                var item = __instance.m_itemData;
                // Field 0 is the crafter id. A value of 0 or one that fails to parse leaves the
                // item's crafter as it is.
                if (long.TryParse(p[0], out var cid) && cid != 0)
                {
                    item.m_crafterID = cid;
                    item.m_crafterName = p.Length > 1 ? p[1] : string.Empty;
                }
                for (var i = 2; i < p.Length; i++)
                {
                    var kv = p[i].Split('\u0002');
                    if (kv.Length == 2) item.m_customData[kv[0]] = kv[1];
                }
                // ItemDrop.Save is invoked after the edits, so the changed crafter and custom data
                // are saved with the drop.
                mSave.Invoke(__instance, null);
            }
            catch { }
        }
    }
}
