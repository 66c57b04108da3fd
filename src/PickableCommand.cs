/*
 * Adds a console command that destroys Pickable objects near the local player whose names contain
 * a given text, instead of picking them. Apply patches Terminal.InitTerminal with a postfix to
 * Register and also calls Register directly. The registered flag lets only the first call create
 * the command. For each Pickable in range, the command compares the text with the object name
 * without "(Clone)", with the item prefab name and with the hover name.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    //   /lynx_removepickables crab 30   - delete matching pickables where they are, without picking up.
    public static class PickableCommand
    {
        private static bool registered;

        public static void Apply()
        {
            Plugin.Harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(typeof(PickableCommand), nameof(Register)));
            Register();
            Plugin.Log.LogInfo("lynx_removepickables command: applied");
        }

        private static void Register()
        {
            if (registered) return;
            registered = true;

            new Terminal.ConsoleCommand("lynx_removepickables",
                "<name> [radius=20] - delete pickables (e.g. crab, raspberry) near you whose name contains <name>; they are gone, not just picked",
                args =>
                {
                    var player = Player.m_localPlayer;
                    if (!player)
                    {
                        args.Context.AddString("No player.");
                        return;
                    }
                    if (args.Args.Length < 2)
                    {
                        args.Context.AddString("Usage: lynx_removepickables <name> [radius=20]   e.g. lynx_removepickables crab 30");
                        return;
                    }
                    // Both sides are lowercased, so "Crab" and "crab" match the same objects.
                    string name = args.Args[1].ToLowerInvariant();
                    float radius = 20f;
                    // Only the third argument is read as the radius, clamped to 1–100, so 0.5
                    // becomes 1. A missing or unparsable value keeps 20.
                    if (args.Args.Length > 2 && float.TryParse(args.Args[2],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float r))
                        radius = Mathf.Clamp(r, 1f, 100f);

                    int removed = 0;
                    foreach (var p in UnityEngine.Object.FindObjectsOfType<Pickable>())
                    {
                        if (!p || Vector3.Distance(p.transform.position, player.transform.position) > radius)
                            continue;
                        // match the object name, the item prefab and the hover name
                        string obj = p.gameObject.name.Replace("(Clone)", string.Empty).ToLowerInvariant();
                        string what = ((p.m_itemPrefab ? p.m_itemPrefab.name : string.Empty) + " " +
                                       (p.GetHoverName() ?? string.Empty)).ToLowerInvariant();
                        // A match on either string is enough. Because what joins the prefab and
                        // hover names with a space, a search text with a space can match across
                        // the two.
                        if (!obj.Contains(name) && !what.Contains(name)) continue;
                        var zdo = p.GetComponent<ZNetView>();
                        if (!zdo || !zdo.IsValid()) continue;
                        // Ownership is claimed so that this client owns the ZDO when
                        // ZNetScene.Destroy runs. Objects without a valid ZNetView are skipped and
                        // not counted.
                        zdo.ClaimOwnership();
                        ZNetScene.instance.Destroy(p.gameObject);
                        ++removed;
                    }
                    args.Context.AddString($"Removed {removed} pickable(s) matching '{name}' within {radius:0} m.");
                });
        }
    }
}
