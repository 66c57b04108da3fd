// Stand-in for the Path of Valheiman add-on: its plug-in, the passive tree (levels, points and learnt
// nodes, kept in the player's saved custom data) and the progression API other mods read.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "PathOfValheiman", "6.0.8")]
    public class Plugin : BaseUnityPlugin
    {
        internal static Harmony H;
        /// <summary>Tree points an admin granted for testing.</summary>
        public static int DebugPoints;

        public static int DebugPointsNow
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => DebugPoints;
        }

        private void Awake()
        {
            H = new Harmony("treextr.pathofvalheiman");
            H.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AddPrefabs)));
            H.Patch(AccessTools.Method(typeof(Player), "RemovePiece"), prefix: new HarmonyMethod(typeof(ShipCrate.Remove), "Prefix"));
            H.Patch(AccessTools.Method(typeof(Tameable), "SetName"), prefix: new HarmonyMethod(typeof(Companions), "SetNamePrefix"));
            H.Patch(AccessTools.Method(typeof(Tameable), "GetHoverText"), postfix: new HarmonyMethod(typeof(Companions), "HoverPostfix"));
            H.Patch(AccessTools.Method(typeof(Inventory), "FindFreeStackItem"), prefix: new HarmonyMethod(typeof(StackRules), "FreeStackPrefix"));
            H.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), prefix: new HarmonyMethod(typeof(Upgrades), "Remember"),
                postfix: new HarmonyMethod(typeof(Upgrades), "CarryOver"));
            foreach (string belt in new[] { "PT_BeltOfFeasts", "PT_BeltOfDraughts" })
            {
                Implicits.Register(belt, Implicits.Food, 1, 3);
                Implicits.Register(belt, Implicits.Potion, 1, 3);
            }
        }

        /// <summary>PoV's own items join the game's prefabs.</summary>
        private static void AddPrefabs(ZNetScene __instance)
        {
            var crate = new GameObject(ShipCrate.CratePrefab);
            crate.transform.SetParent(Engine.PrefabRoot.transform, false);
            crate.AddComponent<ZNetView>();
            crate.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$pt_portal_crate";
            __instance.AddPrefab(crate);
        }
    }

    /// <summary>The local player's passive tree: level and learnt nodes live in the character's saved data.</summary>
    public static class Tree
    {
        public static int Level(Player p) => p != null && p.m_customData.TryGetValue("pt.level", out var l) && int.TryParse(l, out int v) ? v : 0;

        public static HashSet<string> Learnt(Player p) =>
            p != null && p.m_customData.TryGetValue("pt.nodes", out var n) ? new HashSet<string>(n.Split(',').Where(s => s.Length > 0)) : new HashSet<string>();

        /// <summary>One point per level, plus debug points.</summary>
        public static int TotalPoints(Player p) => Level(p) + Plugin.DebugPointsNow;

        /// <summary>Learns a node for a free point.</summary>
        public static bool Learn(Player p, string node)
        {
            var learnt = Learnt(p);
            if (TotalPoints(p) - learnt.Count <= 0 || !learnt.Add(node)) return false;
            p.m_customData["pt.nodes"] = string.Join(",", learnt);
            return true;
        }
    }
}

namespace Valheiman.Api
{
    /// <summary>The local player's PoV progression, for other mods.</summary>
    public static class Progression
    {
        public static int Level => PassiveTree.Tree.Level(Player.m_localPlayer);
        public static int SpentPoints => PassiveTree.Tree.Learnt(Player.m_localPlayer).Count;
        public static int FreePoints => PassiveTree.Tree.TotalPoints(Player.m_localPlayer) - SpentPoints;
    }
}

namespace PassiveTree
{
    /// <summary>The Any Soil node: the player plants crops and saplings outside their biome.</summary>
    public static class AnyBiomePlanting
    {
        public const string Node = "AnySoil";
        public static bool Has => Tree.Learnt(Player.m_localPlayer).Contains(Node);
    }
}
