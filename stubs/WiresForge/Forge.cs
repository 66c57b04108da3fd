// Stand-in for the Wire's Forge of Goodtential add-on: forging an upgrade can fail; the item then
// comes back as a fresh copy at its old quality.
using System;
using BepInEx;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;

namespace ForgeOfGoodtential
{
    [BepInPlugin("wire.valheim.forgeofgoodtential", "Forge of Goodtential", "1.1.3")]
    public class ForgePlugin : BaseUnityPlugin
    {
        /// <summary>The chance that an upgrade fails.</summary>
        public static double FailChance = 0.25;
        private static readonly Random roll = new Random();

        private void Awake()
        {
            new Harmony("wire.valheim.forgeofgoodtential").Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
                prefix: new HarmonyMethod(typeof(ForgePlugin), nameof(Forge)));
        }

        private static bool Forge(InventoryGui __instance, Player player)
        {
            var old = __instance.m_craftUpgradeItem;
            if (old == null || roll.NextDouble() >= FailChance) return true;
            var copy = new ItemData { m_shared = old.m_shared, m_dropPrefab = old.m_dropPrefab, m_quality = old.m_quality, m_variant = old.m_variant, m_gridPos = old.m_gridPos };
            player.GetInventory().RemoveItem(old);
            player.GetInventory().m_inventory.Add(copy);
            __instance.m_craftUpgradeItem = null;
            player.Message(MessageHud.MessageType.Center, "The forging failed");
            return false;
        }
    }
}
