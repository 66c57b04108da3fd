// Stand-in for the Path of Valheiman add-on: the Portal crate. A portal dismantled away from its
// build station is packed into a crate item (which remembers the portal and its tag) instead of
// coming down; setting the crate up places the portal again.
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree
{
    public static class ShipCrate
    {
        public const string CratePrefab = "PT_PortalCrate";

        /// <summary>True: pack it into a crate (removed away from its station); false: dismantle normally.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Decide(Piece piece, Vector3 at)
        {
            CraftingStation st = piece.m_craftingStation;
            if (!st) return false;
            return !CraftingStation.HaveBuildStationInRange(st.m_name, at);
        }

        /// <summary>On the game's piece removal: portals go through Decide.</summary>
        public static class Remove
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (!piece || !piece.GetComponentInChildren<TeleportWorld>() || !Decide(piece, piece.transform.position)) return true;
                __result = PackPortal(__instance, piece);
                return false;
            }
        }

        /// <summary>Packs the portal into a crate in the player's inventory (or at their feet).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PackPortal(Player player, Piece portal)
        {
            var prefab = ZNetScene.instance.GetPrefab(CratePrefab).GetComponent<ItemDrop>();
            var crate = new ItemData { m_dropPrefab = prefab.gameObject, m_shared = prefab.m_itemData.m_shared };
            crate.m_customData["pt.pack.ship"] = Utils.GetPrefabName(portal.gameObject);
            crate.m_customData["pt.pack.tag"] = portal.GetComponentInChildren<TeleportWorld>().GetText();
            if (!player.GetInventory().AddItem(crate)) ItemDrop.DropItem(crate, 0, player.transform.position, Quaternion.identity);
            ZNetScene.instance.Destroy(portal.gameObject);
            return true;
        }

        /// <summary>Sets a crate up at pos: the packed piece is placed and the crate used up.</summary>
        public static Piece SetUp(Player player, ItemData crate, Vector3 pos)
        {
            var prefab = crate.m_customData.TryGetValue("pt.pack.ship", out string name) ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab) return null;
            var piece = Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<Piece>();
            if (Unpack(piece, crate)) player.GetInventory().RemoveItem(crate);
            return piece;
        }

        /// <summary>Gives the placed piece what the crate kept: the portal's tag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Unpack(Piece piece, ItemData crate)
        {
            var portal = piece.GetComponentInChildren<TeleportWorld>();
            if (portal && crate.m_customData.TryGetValue("pt.pack.tag", out string tag)) portal.SetText(tag);
            return true;
        }
    }
}
