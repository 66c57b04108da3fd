// Stand-in for the TrueFlight Crosshair add-on: while the player holds a weapon with a projectile
// attack, an aim marker shows where it will land.
using BepInEx;
using UnityEngine;

namespace DynamicAimPoint
{
    [BepInPlugin("com.valheimcrewman.dynamicaimpoint", "TrueFlight Crosshair", "1.4.1")]
    public class DynamicAimPointPlugin : BaseUnityPlugin
    {
        public static bool MarkerShown { get; private set; }
        public static Attack MarkerAttack { get; private set; }

        private void Update()
        {
            Attack attack = null;
            var player = Player.m_localPlayer;
            MarkerShown = player && TrySelectEquippedProjectileAttack(player.GetCurrentWeapon(), out attack);
            MarkerAttack = attack;
        }

        /// <summary>The held item's attack that launches a projectile, if it has one.</summary>
        public static bool TrySelectEquippedProjectileAttack(ItemDrop.ItemData item, out Attack attack)
        {
            attack = null;
            var a = item?.m_shared?.m_secondaryAttack;
            if (a == null || a.m_attackProjectile == null) return false;
            attack = a;
            return true;
        }
    }
}
