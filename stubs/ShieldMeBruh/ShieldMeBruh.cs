// Stand-in for the ShieldMeBruh add-on: middle-clicking a shield in the inventory grid marks it (by its
// slot) as the off-hand item; it is put back in the off-hand whenever a one-handed weapon is equipped,
// and taken off with the weapon.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace ShieldMeBruh
{
    [BepInPlugin("vapok.mods.shieldmebruh", "ShieldMeBruh", "3.0.4")]
    public class ShieldMeBruh : BaseUnityPlugin
    {
        public static Features.AutoShield AutoShield { get; private set; }

        private void Awake()
        {
            AutoShield = new Features.AutoShield();
            var h = new Harmony("vapok.mods.shieldmebruh");
            h.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"), postfix: new HarmonyMethod(typeof(Patches.Humanoid_Patches.HumanoidEquipItemPatch), "Postfix"));
            h.Patch(AccessTools.Method(typeof(Humanoid), "UnequipItem"), postfix: new HarmonyMethod(typeof(Patches.Humanoid_Patches.HumanoidUnequipItemPatch), "Postfix"));
            h.Patch(AccessTools.Method(typeof(InventoryGrid), "UpdateGui"), postfix: new HarmonyMethod(typeof(Features.AutoShield), "SlotCheck"));
        }
    }
}

namespace ShieldMeBruh.Features
{
    public class AutoShield
    {
        public ItemData SelectedShield;
        public InventoryElement CurrentElement;

        /// <summary>Middle click on an inventory cell: marks the shield in it, or unmarks the marked one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMiddleClick(InventoryElement element, ItemData clicked)
        {
            Player player = Player.m_localPlayer;
            ItemData item = clicked;
            if (item == null || player == null || item.m_shared.m_itemType != ItemData.ItemType.Shield) return;
            if (item.m_shared.m_itemType == ItemData.ItemType.OneHandedWeapon) return;
            ItemData left = player.m_leftItem;
            if (SelectedShield == item) { SelectedShield = null; ResetCurrentSheildElement(); return; }
            ResetCurrentSheildElement();
            ApplyShieldToElement(element, item, true);
            if (left == null && player.GetCurrentWeapon() != null) player.EquipItem(item, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyShieldToElement(InventoryElement element, ItemData item, bool marked)
        {
            CurrentElement = element;
            SelectedShield = item;
            element.m_marked = marked;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetCurrentSheildElement()
        {
            if (CurrentElement != null) CurrentElement.m_marked = false;
            CurrentElement = null;
        }

        /// <summary>The mark belongs to its slot: once the slot shows another item, the mark is gone.</summary>
        private static void SlotCheck()
        {
            var a = global::ShieldMeBruh.ShieldMeBruh.AutoShield;
            if (a.SelectedShield != null && (a.CurrentElement == null || a.CurrentElement.m_item != a.SelectedShield))
            {
                a.SelectedShield = null;
                a.ResetCurrentSheildElement();
            }
        }
    }
}

namespace ShieldMeBruh.Patches
{
    public static class Humanoid_Patches
    {
        public static class HumanoidEquipItemPatch
        {
            /// <summary>Equipping a one-handed weapon puts the marked item back in the off-hand.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Humanoid __instance, ItemData item)
            {
                ItemData off = global::ShieldMeBruh.ShieldMeBruh.AutoShield.SelectedShield;
                if (off == null || item == null || item.m_shared.m_itemType != ItemData.ItemType.OneHandedWeapon
                    || __instance.m_leftItem == off) return;
                __instance.EquipItem(off, true);
            }
        }

        public static class HumanoidUnequipItemPatch
        {
            /// <summary>Sheathing the weapon also takes the off-hand item off.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Humanoid __instance, ItemData item)
            {
                if (__instance == Player.m_localPlayer && item != null && item.m_shared.m_itemType == ItemData.ItemType.OneHandedWeapon
                    && __instance.m_leftItem != null && __instance.m_leftItem != item)
                    __instance.UnequipItem(__instance.m_leftItem, true);
            }
        }
    }
}
