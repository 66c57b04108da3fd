/*
 * Lets GreydwarfSorter's farming code plant saplings in any biome while PassiveTree's
 * AnyBiomePlanting.Has reports true. Apply binds that getter to a delegate, caches the
 * Sapling.Biome field and installs two IL rewrites through Plugin.Patch. IgnoreBiome sends every
 * read of Sapling.Biome through Filter, and MarkPlanted adds a call to Mark right after the new
 * piece's creator is stored. Apply has to run before any patched method executes, because Filter,
 * Mark and IgnoreBiome all read the static fields it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    // PassiveTree AnyBiomePlanting together with GreydwarfSorter: the sorter's
    // biome checks reject saplings planted outside their own biome.
    //
    // 1) ldfld Sapling::Biome reads (FarmIndex.WhyNot, TreeIndex.CanPlant)
    //    are followed by a call that reports no biome while AnyBiomePlanting
    //    is active.
    // 2) SorterAI.PlantOne and SorterAI.PlaceSapling mark the new piece right
    //    after its creator is stored: the plant accepts every biome, and the
    //    ZDO gets key "pt_anybiome" (persists with the world).
    public static class AnySoilFix
    {
        /// <summary>
        /// Null until Apply binds it; while null, Active reports false.
        /// </summary>
        static Func<bool> has;              // PassiveTree.AnyBiomePlanting.Has
        /// <summary>
        /// IgnoreBiome compares ldfld operands to this by reference, so Apply sets it before
        /// patching.
        /// </summary>
        static FieldInfo biomeField;        // GreydwarfSorter Sapling.Biome

        public static bool Active()
        {
            // Any exception from the PassiveTree getter counts as inactive, so the patched code
            // keeps the real biome values.
            try { return has != null && has(); }
            catch { return false; }
        }

        /// <summary>
        /// The type, getter and field lookups throw on a miss before any patch is installed. The
        /// result text shows n, which the Plugin.Patch calls add to.
        /// </summary>
        public static string Apply(Assembly kv)
        {
            Assembly pov = Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly;
            Type anyBiome = pov.GetType("PassiveTree.AnyBiomePlanting", true);
            MethodInfo has = AccessTools.PropertyGetter(anyBiome, "Has")
                ?? throw new Exception("AnyBiomePlanting.Has missing");
            // CreateDelegate with Func<bool> and no target works only for a static, parameterless
            // bool getter and throws otherwise.
            AnySoilFix.has = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), has);
            biomeField = AccessTools.Field(kv.GetType("GreydwarfSorter.Farming.Sapling", true),
                "Biome") ?? throw new Exception("Sapling.Biome missing");
            MethodInfo farmWhyNot = AccessTools.Method(
                kv.GetType("GreydwarfSorter.Farming.FarmIndex", true), "WhyNot", null, null);
            MethodInfo treeCanPlant = AccessTools.Method(
                kv.GetType("GreydwarfSorter.Farming.TreeIndex", true), "CanPlant", null, null);
            Type sorter = kv.GetType("GreydwarfSorter.Worker.SorterAI", true);
            MethodInfo plantOne = AccessTools.Method(sorter, "PlantOne", null, null);
            MethodInfo placeSapling = AccessTools.Method(sorter, "PlaceSapling", null, null);
            int n = 0;
            Plugin.Patch(farmWhyNot, "IgnoreBiome", typeof(AnySoilFix),
                2, ref n);
            Plugin.Patch(treeCanPlant, "IgnoreBiome", typeof(AnySoilFix),
                2, ref n);
            Plugin.Patch(plantOne, "MarkPlanted", typeof(AnySoilFix),
                1, ref n);
            Plugin.Patch(placeSapling, "MarkPlanted", typeof(AnySoilFix),
                1, ref n);
            return "applied (" + n + " sites)";
        }

        // only reached for ldfld Sapling::Biome
        public static Heightmap.Biome Filter(Heightmap.Biome b)
            => Active() ? Heightmap.Biome.None : b;

        /// <summary>
        /// Scans backwards, so inserting at i + 1 never shifts an instruction that is still to be
        /// checked. Each matching ldfld is followed by a call to Filter, which takes the loaded
        /// Biome off the stack and pushes either None or the same value. A method that reads the
        /// field twice gets two calls and two Hits.
        /// </summary>
        static IEnumerable<CodeInstruction> IgnoreBiome(
            IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var code = ins.ToList();
            MethodInfo filter = AccessTools.Method(typeof(AnySoilFix), nameof(Filter));
            for (int i = code.Count - 1; i >= 0; i--)
            {
                if (code[i].opcode != OpCodes.Ldfld ||
                    !(code[i].operand is FieldInfo f && f == biomeField)) continue;
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, filter));
                Plugin.Hits[original]++;
            }
            return code;
        }

        // tag the planted piece so it accepts any biome
        public static void Mark(Piece p)
        {
            if (!p || !Active()) return;
            Plant plant = p.GetComponent<Plant>();
            if (!plant) return;
            // -1 has every bit set, so a bitwise test of this mask against any biome value
            // matches.
            plant.m_biome = (Heightmap.Biome)(-1); // current run only
            ZNetView nview = p.GetComponent<ZNetView>();
            if (nview && nview.IsValid())
                nview.GetZDO().Set("pt_anybiome", true); // persists with the world
        }

        /// <summary>
        /// Patches only the first stfld Piece.m_creator whose instruction two back is a load. That
        /// load is taken to push the piece being stored into, and the loop starts at 2 so the
        /// instruction exists. For ldloc piece; ldloc creator; stfld m_creator, a copy of ldloc
        /// piece and a call to Mark follow the store, so Mark receives the same piece. With no
        /// match the code comes back unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> MarkPlanted(
            IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var code = ins.ToList();
            MethodInfo mark = AccessTools.Method(typeof(AnySoilFix), nameof(Mark));
            for (int i = 2; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Stfld ||
                    !(code[i].operand is FieldInfo f && f.Name == "m_creator" &&
                      f.DeclaringType == typeof(Piece)) || !Plugin.IsLd(code[i - 2])) continue;
                code.InsertRange(i + 1, new[] {
                    new CodeInstruction(code[i - 2].opcode, code[i - 2].operand),
                    new CodeInstruction(OpCodes.Call, mark) });
                Plugin.Hits[original]++;
                break;
            }
            return code;
        }
    }
}
