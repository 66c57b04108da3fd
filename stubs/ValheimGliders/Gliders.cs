// Stand-in for the Valheim Gliders add-on: it adds its glider items to the game's item list in its
// own postfix on ObjectDB.Awake.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimGliders
{
    [BepInPlugin("Yggdrah.ValheimGliders", "ValheimGliders", "1.3.0")]
    public class GlidersPlugin : BaseUnityPlugin
    {
        /// <summary>Prefab name and the Frost modifier the glider comes with.</summary>
        private static readonly (string name, HitData.DamageModifier frost)[] Gliders =
        {
            ("Glider_BackPack_Ygg", HitData.DamageModifier.Weak),
            ("Glider_BackPack_Raven", HitData.DamageModifier.Normal),
        };

        private void Awake()
        {
            new Harmony("Yggdrah.ValheimGliders").Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(GlidersPlugin), nameof(AddGliders)));
        }

        private static void AddGliders(ObjectDB __instance)
        {
            foreach (var (name, frost) in Gliders)
            {
                var prefab = new GameObject(name);
                prefab.transform.SetParent(Engine.PrefabRoot.transform, false);
                var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLowerInvariant();
                shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = frost });
                __instance.m_items.Add(prefab);
            }
        }
    }
}
