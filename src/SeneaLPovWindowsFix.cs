/*
 * A prefix on SeneaL UI's CraftView.Tick. While one of the resolved window getters returns true
 * and the view has an applied snapshot, it marks the view foreign, holds the craft UI and skips
 * the original Tick. Once the windows close, the next Tick that reaches the prefix calls
 * LeaveForeign once and lets Tick run. Apply resolves every member up front and throws if a
 * required one is missing, so the prefix is installed only when all were found. An error inside
 * the prefix empties the getter list, which makes it inert from then on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // SeneaL UI's CraftView.Tick would take the crafting panel over while one of PoV's crafting-panel windows is open; this prefix keeps the applied snapshot in place and hands the panel back once those windows close.
    public static class SeneaLPovWindowsFix
    {
        // IsOpen/Visible getters of PoV's crafting-panel windows
        private static Func<bool>[] open;

        // SeneaLUI.Inv.CraftView members, looked up by name
        private static FieldInfo fApplied, fForeign;
        private static MethodInfo mShow;
        private static MethodInfo mFallback;
        private static MethodInfo mLeave;
        private static MethodInfo mHold; // SeneaLUI.Mods.Pov.HoldCraftUi
        private static bool ours; // set while this prefix holds the panel

        public static string Apply(Assembly seneal)
        {
            // The tree plugin's assembly is taken from its loaded plugin instance by GUID. If that
            // GUID is not among the loaded plugins, the dictionary lookup throws.
            var pov = Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly;
            var open = new List<Func<bool>>();
            var names = new List<string>();
            Add(pov, "PassiveTree.Encounters.HallMaps.HallMapShopWindow", "IsOpen", open, names);
            Add(pov, "PassiveTree.Encounters.HallMaps.HallMapWindow", "IsOpen", open, names);
            Add(pov, "PassiveTree.UI.RunicAnvilWindow", "Visible", open, names);
            // Add skips each missing window on its own, so Apply fails only when none of the three
            // is found.
            if (open.Count == 0) throw new Exception("PoV crafting-panel windows not found (PoV older than 6.0?)");
            SeneaLPovWindowsFix.open = open.ToArray();
            var cv = seneal.GetType("SeneaLUI.Inv.CraftView", true);
            fApplied = cv.GetField("_applied", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? throw new Exception("CraftView._applied missing");
            fForeign = cv.GetField("_foreign", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? throw new Exception("CraftView._foreign missing");
            mShow = cv.GetMethod("Show", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null) ?? throw new Exception("CraftView.Show missing");
            mFallback = cv.GetMethod("Fallback", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool), typeof(bool) }, null) ?? throw new Exception("CraftView.Fallback missing");
            mLeave = cv.GetMethod("LeaveForeign", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) ?? throw new Exception("CraftView.LeaveForeign missing");
            mHold = seneal.GetType("SeneaLUI.Mods.Pov", true).GetMethod("HoldCraftUi", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(bool) }, null) ?? throw new Exception("Pov.HoldCraftUi missing");
            // Both fields must be bool, because the prefix unboxes them directly.
            if (fApplied.FieldType != typeof(bool) || fForeign.FieldType != typeof(bool)) throw new Exception("CraftView fields changed");
            var tick = cv.GetMethod("Tick", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool), typeof(bool) }, null) ?? throw new Exception("CraftView.Tick missing");
            Plugin.Harmony.Patch(tick, prefix: new HarmonyMethod(typeof(SeneaLPovWindowsFix), nameof(Prefix)));
            // The result lists the short names of the windows that were found.
            return "applied (" + string.Join(", ", names) + ")";
        }

        private static void Add(Assembly pov, string type, string prop, List<Func<bool>> list, List<string> names)
        {
            var t = pov.GetType(type, false);
            var p = t == null ? null : t.GetProperty(prop, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            var g = p == null ? null : p.GetGetMethod(true);
            // The property must be static with a bool getter, because the delegate is created
            // without a target.
            if (g == null || g.ReturnType != typeof(bool)) return;
            list.Add((Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), g));
            // Keeps only the part after the last dot, for example "HallMapWindow".
            names.Add(type.Substring(type.LastIndexOf('.') + 1));
        }

        private static bool PovOpen()
        {
            // An exception from any getter counts as no window open.
            try { foreach (var f in open) if (f()) return true; }
            catch { }
            return false;
        }

        public static bool Prefix(object __instance, bool __0)
        {
            try
            {
                // __0 is Tick's first bool argument. All four conditions must hold for the panel
                // to be held.
                if (__0 && Player.m_localPlayer != null && PovOpen() && (bool)fApplied.GetValue(__instance))
                {
                    if (!ours)
                    {
                        // a screen that is already foreign is left to CraftView
                        if ((bool)fForeign.GetValue(__instance)) return true;
                        // Setting foreign and ours together means that only screens taken here get
                        // LeaveForeign on release.
                        fForeign.SetValue(__instance, true);
                        ours = true;
                    }
                    // These three calls repeat on every held tick, not only the first.
                    mHold.Invoke(null, new object[] { false });
                    mShow.Invoke(__instance, new object[] { false });
                    mFallback.Invoke(__instance, new object[] { true, false });
                    // Returning false skips the original Tick for as long as the window stays
                    // open.
                    return false;
                }
                // Runs on the first tick after the hold condition fails, and only if this prefix
                // had taken the panel.
                if (ours) { ours = false; mLeave.Invoke(__instance, null); }
            }
            catch (Exception e)
            {
                ours = false;
                // An empty getter list makes PovOpen always false, so every later Tick goes
                // straight to the original method.
                open = new Func<bool>[0];
                Plugin.Log.LogWarning("SeneaL UI: PoV crafting-panel windows: turned off after an error: " + e.Message);
            }
            return true;
        }
    }
}
