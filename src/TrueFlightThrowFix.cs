/*
 * When an aim-point plugin fails to pick a projectile attack for the local player's current
 * weapon, this supplies one if another plugin's thrown-weapon check says the item is thrown. Apply
 * reaches that check through the chainloader's plugin list and patches the selector with a
 * postfix. The postfix caches the check's answer per item for a quarter second of game time. The
 * attack it hands out is the secondary attack of the SpearFlint prefab.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using static System.Reflection.BindingFlags;

namespace ValsaNor
{
    // True Flight: thrown weapons get a projectile attack for aiming
    public static class TrueFlightThrowFix
    {
        private static MethodInfo mThrows;
        /// <summary>
        /// Cache shared by all calls: the check runs again when the item differs from lastItem or
        /// when more than 0.25 s has passed since lastCheck.
        /// </summary>
        private static float lastCheck = -1f;
        private static ItemDrop.ItemData lastItem;
        private static bool lastResult;

        public static string Apply(Assembly dap)
        {
            // The PluginInfos indexer throws if that plugin is not loaded, which aborts Apply.
            mThrows = Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly
                .GetType("PassiveTree.ThrownWeapons", true)
                .GetMethod("Throws", Public | NonPublic | Static, null, new[] { typeof(ItemDrop.ItemData) }, null)
                ?? throw new Exception("PoV ThrownWeapons.Throws missing");

            MethodInfo core = dap.GetType("DynamicAimPoint.DynamicAimPointPlugin", true)
                .GetMethod("TrySelectEquippedProjectileAttack", Public | NonPublic | Static, null,
                    new[] { typeof(ItemDrop.ItemData), typeof(Attack).MakeByRefType() }, null)
                ?? throw new Exception("TrySelectEquippedProjectileAttack changed");

            Plugin.Harmony.Patch(core, postfix: new HarmonyMethod(typeof(TrueFlightThrowFix), nameof(Postfix)));
            return "applied";
        }

        private static Attack ThrowAttack()
        {
            GameObject spear = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SpearFlint") : null;
            Attack attack = spear != null ? spear.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
            // Returns null unless the prefab exists and its secondary attack has a projectile; the
            // Attack returned is the prefab's own object.
            return attack != null && attack.m_attackProjectile != null ? attack : null;
        }

        public static void Postfix(ItemDrop.ItemData __0, ref Attack __1, ref bool __result)
        {
            // A selection that already succeeded is left alone.
            if (__result || __0 == null)
                return;

            try
            {
                Player player = Player.m_localPlayer;
                // Only the local player's current weapon gets the fallback.
                if (player == null || player.GetCurrentWeapon() != __0)
                    return;

                // Example: the same item checked at 10.0 s and again at 10.2 s reuses the cached
                // answer; at 10.3 s the check runs again.
                if (__0 != lastItem || Time.time - lastCheck > 0.25f)
                {
                    lastItem = __0;
                    lastCheck = Time.time;
                    lastResult = (bool)mThrows.Invoke(null, new object[] { __0 });
                }
                if (!lastResult)
                    return;

                Attack attack = ThrowAttack();
                if (attack == null)
                    return;

                // Both outputs are set together, so the caller gets an attack together with a true
                // result.
                __1 = attack;
                __result = true;
            }
            catch { }
        }
    }
}
