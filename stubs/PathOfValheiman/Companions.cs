// Stand-in for the Path of Valheiman add-on: companions made with the Leader's horn belong to a player
// and are named in PoV's own window; other tames can't be renamed, and crouching Shift+E picks a
// tame up into the inventory.
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree
{
    public static class Companions
    {
        public const string OwnerKey = "pt.companion.owner";
        /// <summary>The companion whose PoV naming window is open.</summary>
        public static Tameable Naming;

        /// <summary>The player a Leader's-horn companion belongs to; 0 for any other creature.</summary>
        public static long OwnerId(Character c)
        {
            var view = c ? c.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO().GetLong(OwnerKey, 0L) : 0L;
        }

        /// <summary>What the Leader's horn does: the tame becomes the player's companion.</summary>
        public static void Bind(Character c, long owner) { c.GetComponent<ZNetView>().GetZDO().Set(OwnerKey, owner); }

        /// <summary>On Tameable.SetName (Shift+E): pick-up when crouching, PoV's naming for companions, else nothing.</summary>
        private static bool SetNamePrefix(Tameable __instance)
        {
            var player = Player.m_localPlayer;
            if (player && player.IsCrouching()) PickUp(player, __instance);
            else if (OwnerId(__instance.m_character) != 0L) Naming = __instance;
            return false;
        }

        /// <summary>Tames show no rename row.</summary>
        private static void HoverPostfix(ref string __result)
        {
            __result = __result.Replace("\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename"), "");
        }

        public static void PickUp(Player player, Tameable tame)
        {
            string prefab = Utils.GetPrefabName(tame.gameObject);
            var item = new ItemData { m_shared = new ItemData.SharedData { m_name = "$pt_pet_" + prefab } };
            item.m_customData["pt.pet"] = prefab;
            if (player.GetInventory().AddItem(item)) ZNetScene.instance.Destroy(tame.gameObject);
        }
    }
}
