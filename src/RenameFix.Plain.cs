using System;

namespace ValsaNor
{
    public static partial class RenameFix
    {
        /// <summary>
        /// A plain tame: tamed, not a companion made with the Leader's horn (PoV's Companions.OwnerId
        /// gives no owner), while the local player is not crouching, since crouching Shift+E stays
        /// PoV's pick-up. Any failure counts as not plain; this never throws.
        /// </summary>
        private static bool Plain(Tameable tame, out Character character)
        {
            character = null;
            try
            {
                var player = Player.m_localPlayer;
                if (!tame || !tame.IsTamed() || player == null || player.IsCrouching()) return false;
                character = tame.GetComponent<Character>();
                return character != null && Convert.ToInt64(ownerId.Invoke(null, new object[] { character })) == 0L;
            }
            catch { return false; }
        }
    }
}
