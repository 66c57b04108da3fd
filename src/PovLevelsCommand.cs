/*
 * Adds a console command that prints the local player's level and points, then sends a routed
 * request to the other peers. Each peer running this code answers the sender with a packed string,
 * which OnReply prints. Apply resolves three static Progression properties by reflection and hooks
 * Game.Start and Terminal.InitTerminal for registration. Run also calls RegisterRpc itself.
 * Replies arrive asynchronously after Run has returned.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // Everyone's Path of Valheiman level: `lynx_povlevels` in the consoles lists the local player's level and tree points, then asks the other players over a routed RPC; clients running this part of the pack answer with their own player name and numbers, read from PoV's Progression statics.
    public static class PovLevelsCommand
    {
        /// <summary>
        /// The request and reply names must be the same on every peer for the routed calls to reach
        /// their handlers.
        /// </summary>
        private const string Req = "LMF_PovLvlReq", Rep = "LMF_PovLvlRep";

        // Valheiman.Api.Progression properties, read once in Apply
        private static PropertyInfo pLevel, pFree, pSpent;
        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handlers, so each instance gets them
        /// exactly once.
        /// </summary>
        private static ZRoutedRpc registeredOn;
        private static bool cmdRegistered;

        public static string Apply(Assembly pov)
        {
            var pr = pov.GetType("Valheiman.Api.Progression", true);
            pLevel = pr.GetProperty("Level", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            pFree = pr.GetProperty("FreePoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            pSpent = pr.GetProperty("SpentPoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // All three properties are required. If one is missing, Apply stops here before any
            // patch is installed.
            if (pLevel == null || pFree == null || pSpent == null) throw new Exception("Valheiman.Api.Progression changed");
            Plugin.Harmony.Patch(AccessTools.Method(typeof(Game), "Start"), postfix: new HarmonyMethod(typeof(PovLevelsCommand), nameof(RegisterRpc)));
            Plugin.Harmony.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"), postfix: new HarmonyMethod(typeof(PovLevelsCommand), nameof(RegisterCmd)));
            // Also registered directly, for a terminal that is already initialised. The
            // cmdRegistered flag keeps the InitTerminal postfix from adding it twice.
            RegisterCmd();
            return "applied";
        }

        // ZRoutedRpc is replaced on every new connection, so the RPCs are registered again on a new instance
        public static void RegisterRpc()
        {
            var z = ZRoutedRpc.instance;
            if (z == null || z == registeredOn) return;
            registeredOn = z;
            z.Register(Req, new Action<long>(OnRequest));
            z.Register<string>(Rep, OnReply);
        }

        public static void RegisterCmd()
        {
            if (cmdRegistered) return;
            cmdRegistered = true;
            // The new ConsoleCommand is not stored anywhere; constructing it is the whole
            // registration step.
            new Terminal.ConsoleCommand("lynx_povlevels", "- list every online player's Path of Valheiman level and tree points", Run, false, false, false, false, false, false, null, false, false, false);
        }

        private static string Line(string name, int level, int spent, int free)
        {
            // For level 12, 30 spent and 5 free, this gives "name: level 12, 35 points (30 spent,
            // 5 unspent)".
            return string.Format("{0}: level {1}, {2} points ({3} spent, {4} unspent)", name, level, spent + free, spent, free);
        }

        private static bool Mine(out string name, out int level, out int spent, out int free)
        {
            // The out values are zeroed first, so they are defined even when no local player
            // exists.
            name = null; level = spent = free = 0;
            var p = Player.m_localPlayer;
            if (p == null) return false;
            name = p.GetPlayerName();
            // The unboxing casts require int properties. Any other type throws, which Run reports
            // and the RPC handlers swallow.
            level = (int)pLevel.GetValue(null);
            spent = (int)pSpent.GetValue(null);
            free = (int)pFree.GetValue(null);
            return true;
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            try
            {
                // Registers the handlers on the current instance before asking, so replies have a
                // receiver even if the Game.Start postfix did not run on it.
                RegisterRpc();
                string n; int l, s, f;
                if (Mine(out n, out l, out s, out f)) args.Context.AddString(Line(n, l, s, f));
                if (ZRoutedRpc.instance == null) { args.Context.AddString("Not connected to a world."); return; }
                args.Context.AddString("Asking the other players… (replies appear below; players without ValsaNor 1.12.0+ won't answer)");
                // Target 0L sends the request to every peer. The answers come back later through
                // OnReply.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Req);
            }
            catch (Exception ex)
            {
                args.Context.AddString("lynx_povlevels failed: " + ex.Message);
            }
        }

        private static void OnRequest(long sender)
        {
            try
            {
                // The sender's own request is ignored, since Run has already printed the local
                // line.
                if (ZRoutedRpc.instance == null || sender == ZNet.GetUID()) return;
                string n; int l, s, f;
                if (!Mine(out n, out l, out s, out f)) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rep, new object[] { string.Join("\u0001", new[] { n, l.ToString(), s.ToString(), f.ToString() }) });
            }
            catch { }
        }

        private static void OnReply(long sender, string data)
        {
            try
            {
                var d = (data ?? string.Empty).Split('\u0001');
                // Replies with fewer than four fields are dropped. A field that is not a number
                // makes int.Parse throw into the empty catch.
                if (d.Length < 4) return;
                var line = Line(d[0], int.Parse(d[1]), int.Parse(d[2]), int.Parse(d[3]));
                // Replies go to the main console instance, which may not be the terminal the
                // command was typed in. They are written to the log in either case.
                if (Console.instance != null) Console.instance.AddString(line);
                Plugin.Log.LogInfo("lynx_povlevels: " + line);
            }
            catch { }
        }
    }
}
