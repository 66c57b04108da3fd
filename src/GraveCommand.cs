/*
 * Adds a console command that deletes grave objects near the local player, using the grave type
 * resolved from the assembly given to Apply. Apply patches Terminal.InitTerminal with a postfix to
 * Register and also calls Register at once. The registered flag lets only the first call create
 * the command. The command reads a radius and an 'all' flag, then destroys the graves in range
 * whose ZDO owner matches the player's ID. Admins and the host can use 'all' to destroy every
 * grave in range.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    public static class GraveCommand
    {
        private static Type graveType;
        private static bool registered;

        public static string Apply(Assembly pov)
        {
            graveType = pov.GetType("PassiveTree.Resurrection+Grave", throwOnError: true);
            Plugin.Harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(typeof(GraveCommand), nameof(Register)));
            Register();
            return "applied";
        }

        private static void Register()
        {
            if (registered) return;
            registered = true;

            new Terminal.ConsoleCommand("lynx_removegraves",
                "[radius=10] [all] - delete your PoV companion gravestones near you ('all' = everyone's, admins only)",
                args =>
                {
                    var player = Player.m_localPlayer;
                    if (!player)
                    {
                        args.Context.AddString("No player.");
                        return;
                    }
                    float radius = 10f;
                    bool all = false;
                    // Arguments after the command name are read in any order. Each number sets the
                    // radius, clamped to 1–200, so 500 becomes 200, and a later number overrides
                    // an earlier one. Other words are ignored.
                    for (int i = 1; i < args.Args.Length; ++i)
                    {
                        string a = args.Args[i];
                        if (a.Equals("all", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A non-admin who asks for 'all' gets the message and nothing is
                            // deleted at all.
                            if (!ZNet.instance || !ZNet.instance.LocalPlayerIsAdminOrHost())
                            {
                                args.Context.AddString("'all' is for server admins (adminlist.txt) or the host. Without it, only your own companions' graves are removed.");
                                return;
                            }
                            all = true;
                        }
                        else if (float.TryParse(a, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float r))
                            radius = Mathf.Clamp(r, 1f, 200f);
                    }

                    long me = player.GetPlayerID();
                    int removed = 0, skipped = 0;
                    foreach (var obj in UnityEngine.Object.FindObjectsOfType(graveType))
                    {
                        if (!(obj is Component c) || !c ||
                            Vector3.Distance(c.transform.position, player.transform.position) > radius) continue;
                        var zdo = c.GetComponent<ZNetView>();
                        if (!zdo || !zdo.IsValid()) continue;
                        // A missing owner key reads as 0. A grave whose owner differs from the
                        // player's ID is only counted in skipped.
                        if (!all && zdo.GetZDO().GetLong("pt.grave.owner", 0L) != me)
                        {
                            ++skipped;
                            continue;
                        }
                        // Ownership is claimed first so that this client owns the ZDO when
                        // ZNetScene.Destroy removes the object.
                        zdo.ClaimOwnership();
                        ZNetScene.instance.Destroy(c.gameObject);
                        ++removed;
                    }
                    args.Context.AddString($"Removed {removed} companion grave(s) within {radius:0} m" +
                        (skipped > 0 ? $"; left {skipped} belonging to other players (add 'all' to include them)" : "") + ".");
                });
        }
    }
}
