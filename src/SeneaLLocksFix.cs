/*
 * After Player.Load finishes for the local player, reruns the other assembly's static Slots.Load
 * when its Bypass getter is true and the player's custom data holds the locks key. Priority.Last
 * places this postfix after the others on Player.Load, and any exception is logged as a warning
 * rather than thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ValsaNor
{
    public static class SeneaLLocksFix
    {
        private static Action<Player> load;
        private static Func<bool> bypass;

        public static string Apply(Assembly sn)
        {
            var type = sn.GetType("SeneaLUI.Inv.Slots", true);
            var m = AccessTools.Method(type, "Load", new Type[] { typeof(Player) }) ?? throw new Exception("Slots.Load missing");
            var p = AccessTools.PropertyGetter(type, "Bypass") ?? throw new Exception("Slots.Bypass missing");
            // Both methods must be static for the open delegates below. Checking here makes a
            // changed signature fail in Apply instead of at call time.
            if (!m.IsStatic || !p.IsStatic || p.ReturnType != typeof(bool)) throw new Exception("SeneaL Slots changed");
            load = (Action<Player>)Delegate.CreateDelegate(typeof(Action<Player>), m);
            bypass = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), p);
            MethodInfo target = AccessTools.Method(typeof(Player), "Load") ?? throw new Exception("Player.Load missing");
            Plugin.Harmony.Patch(target, postfix: new HarmonyMethod(typeof(SeneaLLocksFix), "Post") { priority = Priority.Last });
            return "applied";
        }

        private static void Post(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (!bypass()) return;
                if (__instance.m_customData == null || !__instance.m_customData.ContainsKey("seneal.locks")) return;
                load(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("SeneaL locked slots: " + e.Message); }
        }
    }
}
