/*
 * Binds helpers from the loaded sorter assembly by reflection and patches it with Harmony so that
 * drawers follow their own rules. A drawer accepts only the item its ZDO records, and it refuses
 * unstackable items; while keepBonuses is set, it also refuses items with bonus data. ApplyDrawers
 * first checks that the four IL patterns it will rewrite are present as expected, and throws
 * before adding any patch if they are not. It then prefixes HasRoom, optionally prefixes
 * FindTarget, and rewrites three empty-chest checks and RoutedTarget's room check. ApplyCoal
 * separately ANDs a coal check into OfferSmelting, while DrawerVerdict is the decision the drawer
 * patches share.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace ValsaNor
{
    public static class KvistFixes
    {
        /// <summary>
        /// Read on every DrawerVerdict call, so changing it takes effect at once; when false,
        /// drawers no longer refuse items that carry bonus data.
        /// </summary>
        internal static bool keepBonuses = true;
        /// <summary>
        /// Read only inside ApplyDrawers, so it must be set before that runs; when false,
        /// FindTarget keeps its own choice and the Labelled, IsBlacklisted, ChestLabel and Category
        /// helpers stay unbound.
        /// </summary>
        internal static bool drawersFirst = true;
        /// <summary>
        /// Prefixes of custom-data keys, matched by HasPovBonus with an ordinal StartsWith;
        /// "pt.age." and "pt.aged" are both listed because a key such as "pt.aged" does not start
        /// with "pt.age.".
        /// </summary>
        private static readonly string[] BonusKeys =
            { "pt.food", "pt.brew", "pt.oil", "pt.aged", "pt.age.", "pt.meadjarl" };
        // FindTarget's helpers, bound when drawers go first.
        private static Func<Vector3, float, List<Container>> labelled;
        private static Func<Container, bool> blacklisted;
        private static Func<Container, string> labelOf;
        private static FieldInfo catId;
        /// <summary>
        /// Unlike the helpers above, prefabName, spaceFor and hasRoom are bound on every
        /// ApplyDrawers call, because DrawerVerdict, EmptyFor and the RoutedTarget rewrite need
        /// them whether or not drawers go first.
        /// </summary>
        private static Func<ItemData, string> prefabName;
        private static Func<Inventory, ItemData, int> spaceFor;
        private static MethodInfo hasRoom;

        // ---------------------------------------------------------------- applying

        public static string ApplyDrawers(Assembly kv)
        {
            Type idx = kv.GetType("GreydwarfSorter.Chests.ChestIndex", true);
            prefabName = (Func<ItemData, string>)Delegate.CreateDelegate(typeof(Func<ItemData, string>),
                AccessTools.Method(kv.GetType("GreydwarfSorter.Categories.ItemClassifier", true), "PrefabName",
                                   new[] { typeof(ItemData) }));
            Type access = kv.GetType("GreydwarfSorter.Chests.ContainerAccess", true);
            spaceFor = (Func<Inventory, ItemData, int>)Delegate.CreateDelegate(typeof(Func<Inventory, ItemData, int>),
                AccessTools.Method(access, "SpaceFor", new[] { typeof(Inventory), typeof(ItemData) }));
            hasRoom = AccessTools.Method(idx, "HasRoom", new[] { typeof(Container), typeof(ItemData) })
                      ?? throw new Exception("HasRoom missing");

            Type closure = AccessTools.Inner(idx, "<>c__DisplayClass19_0") ?? throw new Exception("FindTarget closure missing");
            Type lambdas = AccessTools.Inner(idx, "<>c") ?? throw new Exception("FindTarget lambdas missing");
            // EmptyWithItem emits a load of this field, so it must be resolved before that rewrite
            // is applied further down.
            closureItem = AccessTools.Field(closure, "item") ?? throw new Exception("closure item missing");

            MethodInfo chooseAccept = AccessTools.Method(closure, "<FindTarget>b__1");
            MethodInfo labeledAccept = AccessTools.Method(lambdas, "<FindTarget>b__19_2");
            MethodInfo routedAccept = AccessTools.Method(lambdas, "<FindTarget>b__19_4");
            MethodInfo routed = AccessTools.Method(kv.GetType("GreydwarfSorter.Worker.SorterAI", true), "RoutedTarget");
            int n = 0;
            // Each of the three accept lambdas must hold the GetInventory().NrOfItems() == 0
            // pattern, and RoutedTarget its SpaceFor check; on a mismatch this throws before any
            // Harmony patch is added here.
            if (CountEmpty(chooseAccept) != 1 || CountEmpty(labeledAccept) != 1 || CountEmpty(routedAccept) != 1)
                throw new Exception("FindTarget empty-chest checks changed");
            if (CountRouted(routed) != 1) throw new Exception("RoutedTarget changed");

            // The prefix also runs when DrawerFirst and the rewritten RoutedTarget call HasRoom,
            // so off-limits drawers fail there too.
            Plugin.Harmony.Patch(hasRoom, prefix: new HarmonyMethod(typeof(KvistFixes), nameof(HasRoomPrefix)));
            if (drawersFirst)
            {
                MethodInfo findTarget = AccessTools.Method(idx, "FindTarget") ?? throw new Exception("FindTarget missing");
                var ft = findTarget.GetParameters();
                // DrawerFirst reads arguments by position (__0 to __4), so their types are checked
                // here; parameter 0 is not checked, but a value of the wrong type makes
                // catId.GetValue throw, which DrawerFirst catches before running FindTarget
                // unchanged.
                if (ft.Length != 6 || ft[1].ParameterType != typeof(ItemData) ||
                    ft[2].ParameterType != typeof(Vector3) || ft[3].ParameterType != typeof(float) ||
                    ft[4].ParameterType != typeof(Vector3))
                    throw new Exception("FindTarget signature changed");
                labelled = (Func<Vector3, float, List<Container>>)Delegate.CreateDelegate(
                    typeof(Func<Vector3, float, List<Container>>),
                    AccessTools.Method(idx, "Labelled", new[] { typeof(Vector3), typeof(float) }) ?? throw new Exception("Labelled missing"));
                blacklisted = (Func<Container, bool>)Delegate.CreateDelegate(typeof(Func<Container, bool>),
                    AccessTools.Method(idx, "IsBlacklisted", new[] { typeof(Container) }) ?? throw new Exception("IsBlacklisted missing"));
                labelOf = (Func<Container, string>)Delegate.CreateDelegate(typeof(Func<Container, string>),
                    AccessTools.Method(kv.GetType("GreydwarfSorter.Chests.ChestLabel", true), "Get",
                                       new[] { typeof(Container) }) ?? throw new Exception("ChestLabel.Get missing"));
                catId = AccessTools.Field(kv.GetType("GreydwarfSorter.Categories.Category", true), "Id")
                        ?? throw new Exception("Category.Id missing");

                Plugin.Harmony.Patch(findTarget,
                    prefix: new HarmonyMethod(typeof(KvistFixes), nameof(DrawerFirst)));
            }
            Plugin.Patch(chooseAccept, "EmptyWithItem", typeof(KvistFixes), 1, ref n);
            Plugin.Patch(labeledAccept, "EmptyNoItem", typeof(KvistFixes), 1, ref n);
            Plugin.Patch(routedAccept, "EmptyNoItem", typeof(KvistFixes), 1, ref n);
            Plugin.Patch(routed, "RoutedUsesHasRoom", typeof(KvistFixes), 1, ref n);
            return "applied (" + (n + 1) + " sites)";
        }

        public static string ApplyCoal(Assembly kv)
        {
            MethodInfo m = AccessTools.Method(kv.GetType("GreydwarfSorter.Worker.SorterAI", true), "OfferSmelting")
                           ?? throw new Exception("OfferSmelting missing");
            int n = 0;
            // KilnsRespectStock records one hit per ChosenByHand read it changes, so a full match
            // records two.
            Plugin.Patch(m, "KilnsRespectStock", typeof(KvistFixes), 2, ref n);
            return "applied (" + n + " sites)";
        }

        // --------------------------------------------------------------- logic

        public static bool HasPovBonus(ItemData item)
        {
            // A null item, null data or empty data all give false; otherwise any key beginning
            // with a BonusKeys prefix gives true, e.g. "pt.food.x" matches "pt.food".
            var d = item == null ? null : item.m_customData;
            if (d == null || d.Count == 0) return false;
            foreach (string key in d.Keys)
                foreach (string k in BonusKeys)
                    if (key.StartsWith(k, StringComparison.Ordinal)) return true;
            return false;
        }

        // 0 = not a drawer, run KvistSorter's own rule. 1 = a drawer of the item, the room
        // rules still apply. 2 = off limits: wrong item, unstackable, an item with a bonus,
        // or not yet known.
        public static int DrawerVerdict(Container c, ItemData item)
        {
            // Drawers are recognised by their exact runtime type name, so a subtype with another
            // name counts as an ordinary container; the Unity null check also returns 0 for a
            // destroyed container.
            if (!c || c.GetType().Name != "DrawerComponent") return 0;
            // The item checks come before the ZDO lookup, so an unstackable item is refused even
            // by a drawer whose view is not yet valid.
            if (item != null && item.m_shared.m_maxStackSize <= 1) return 2;
            if (item != null && keepBonuses && HasPovBonus(item)) return 2;
            var nv = c.GetComponent<ZNetView>();
            if (!nv || !nv.IsValid()) return 2;
            // The drawer's stored prefab string decides the match: an empty value (not yet known)
            // or a null item gives 2; otherwise the string must equal prefabName(item) exactly to
            // give 1.
            string s = nv.GetZDO().GetString("Prefab", string.Empty);
            if (string.IsNullOrEmpty(s) || item == null) return 2;
            return s == prefabName(item) ? 1 : 2;
        }

        public static bool EmptyFor(Container c, ItemData item)
        {
            // Stands in for GetInventory().NrOfItems() == 0. Ordinary containers keep that test,
            // an off-limits drawer is never empty, and a drawer of the item counts as empty while
            // SpaceFor reports room above 0; with the null item the EmptyNoItem sites pass, every
            // drawer gets verdict 2 and is never empty.
            int v = DrawerVerdict(c, item);
            if (v == 0) return c.GetInventory().NrOfItems() == 0;
            if (v == 2 || item == null) return false;
            return spaceFor(c.GetInventory(), item) > 0;
        }

        // ------------------------------------------------------ drawers first: in KvistSorter

        private static bool DrawerFirst(object __0, ItemData __1, Vector3 __2, float __3, Vector3 __4, ref Container __result)
        {
            try
            {
                // The category's Id is read by reflection; a null category, the "incoming_loot"
                // category or a null item returns true so FindTarget runs unchanged.
                string want = __0 == null ? null : catId.GetValue(__0) as string;
                if (want == null || want == "incoming_loot" || __1 == null) return true;
                Container best = null;
                float bestDist = float.MaxValue;
                // Among containers from Labelled(__2, __3) that carry the wanted label, are not
                // blacklisted, hold this item and pass HasRoom, the one closest to __4 wins; on
                // equal distances the first listed stays, since the test is strictly less.
                foreach (Container c in labelled(__2, __3))
                {
                    if (!c || blacklisted(c) || labelOf(c) != want) continue;
                    if (DrawerVerdict(c, __1) != 1) continue;
                    if (!(bool)hasRoom.Invoke(null, new object[] { c, __1 })) continue;
                    float dist = Vector3.Distance(__4, c.transform.position);
                    if (dist < bestDist) { bestDist = dist; best = c; }
                }
                // If no drawer qualified, returning true lets FindTarget choose; otherwise
                // returning false skips it and hands back the drawer.
                if (!best) return true;
                __result = best;
                return false;
            }
            catch (Exception e)
            {
                // Any reflection or delegate failure is logged, and FindTarget then runs as if
                // there were no prefix.
                Plugin.Log.LogWarning("Kvist: drawers first: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Decides only off-limits drawers, as false with HasRoom skipped; ordinary containers and
        /// drawers of the item (verdicts 0 and 1) fall through to HasRoom's own rule.
        /// </summary>
        private static bool HasRoomPrefix(Container __0, ItemData __1, ref bool __result)
        {
            if (DrawerVerdict(__0, __1) != 2) return true;
            __result = false;
            return false;
        }

        // -------------------------------------------------------- shared transpiler helpers

        // The IL matched: GetInventory() / NrOfItems() / ldc.i4.0 / Ceq.
        private static int FindEmptyCheck(List<CodeInstruction> c)
        {
            // Returns the first index of the four-instruction pattern, or -1; the container is
            // already on the stack before index i, and the four instructions together leave a
            // bool.
            for (int i = 0; i + 3 < c.Count; i++)
                if (Plugin.Calls(c[i], "GetInventory") && Plugin.Calls(c[i + 1], "NrOfItems") &&
                    Plugin.LoadsInt(c[i + 2], 0) && c[i + 3].opcode == OpCodes.Ceq) return i;
            return -1;
        }
        private static int CountEmpty(MethodBase m)
        {
            if (m == null) return 0;
            // Reads the unpatched IL, so patches already applied do not change the count.
            return FindEmptyCheck(PatchProcessor.GetOriginalInstructions(m)) >= 0 ? 1 : 0;
        }

        // Replaces GetInventory().NrOfItems() == 0 with the drawer-aware EmptyFor.
        // withItem: the closure's item is passed (Ldarg.0, Ldfld item), otherwise null; the
        // labels of the replaced instruction move to the first new one.
        private static IEnumerable<CodeInstruction> EmptyWithItem(IEnumerable<CodeInstruction> ins, MethodBase original) => ReplaceEmpty(ins, original, true);
        private static IEnumerable<CodeInstruction> EmptyNoItem(IEnumerable<CodeInstruction> ins, MethodBase original) => ReplaceEmpty(ins, original, false);
        private static IEnumerable<CodeInstruction> ReplaceEmpty(IEnumerable<CodeInstruction> ins, MethodBase original, bool withItem)
        {
            var c = ins.ToList();
            int i = FindEmptyCheck(c);
            // With no match the IL comes back untouched and no hit is counted.
            if (i < 0) return c;
            // Keeps the stack balanced: the container pushed before GetInventory plus the item
            // (closure field or null) go into EmptyFor(Container, ItemData), whose bool takes the
            // place of the Ceq result.
            var rep = new List<CodeInstruction>();
            if (withItem)
            {
                rep.Add(new CodeInstruction(OpCodes.Ldarg_0));
                rep.Add(new CodeInstruction(OpCodes.Ldfld, closureItem));
            }
            else rep.Add(new CodeInstruction(OpCodes.Ldnull));
            rep.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(KvistFixes), nameof(EmptyFor))));
            // Branches that targeted the GetInventory call must now land on the new first
            // instruction; without this they would point at a removed instruction.
            rep[0].labels.AddRange(c[i].labels);
            c.RemoveRange(i, 4);
            c.InsertRange(i, rep);
            Plugin.Hits[original]++;
            return c;
        }
        /// <summary>
        /// In the FindTarget closure lambda, Ldarg_0 is the closure instance, so Ldfld on this
        /// field pushes the item being placed.
        /// </summary>
        private static FieldInfo closureItem;

        // RoutedTarget's GetInventory() / SpaceFor(item) > 0 check, replaced with HasRoom.
        private static int FindRouted(List<CodeInstruction> c)
        {
            // Matches GetInventory on the container, argument 1, SpaceFor, 0 and a
            // branch-if-less-or-equal, i.e. a jump away when SpaceFor(inventory, arg1) <= 0.
            for (int i = 0; i + 4 < c.Count; i++)
                if (Plugin.Calls(c[i], "GetInventory") && c[i + 1].opcode == OpCodes.Ldarg_1 &&
                    Plugin.Calls(c[i + 2], "SpaceFor") && Plugin.LoadsInt(c[i + 3], 0) &&
                    (c[i + 4].opcode == OpCodes.Ble || c[i + 4].opcode == OpCodes.Ble_S)) return i;
            return -1;
        }
        private static int CountRouted(MethodBase m)
        {
            if (m == null) return 0;
            return FindRouted(PatchProcessor.GetOriginalInstructions(m)) >= 0 ? 1 : 0;
        }
        private static IEnumerable<CodeInstruction> RoutedUsesHasRoom(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var c = ins.ToList();
            int i = FindRouted(c);
            if (i < 0) return c;
            // The old branch target is reused, so a container without room still jumps to the same
            // place.
            object keep = c[i + 4].operand;
            // HasRoom(container, arg1) takes over from the inventory-space test, and its drawer
            // prefix now applies; Brfalse jumps when it is false, as the old branch did on
            // SpaceFor <= 0, and the long form reaches the target at any distance.
            var rep = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, hasRoom),
                new CodeInstruction(OpCodes.Brfalse, keep)
            };
            rep[0].labels.AddRange(c[i].labels);
            c.RemoveRange(i, 5);
            c.InsertRange(i, rep);
            Plugin.Hits[original]++;
            return c;
        }

        // ANDs the CoalShort result into both reads of the ChosenByHand local.
        private static IEnumerable<CodeInstruction> KilnsRespectStock(IEnumerable<CodeInstruction> ins, MethodBase original)
        {
            var c = ins.ToList();
            // Only the first calls to ChosenByHand and CoalShort are used, and each result must be
            // stored straight into a local, or the IL is left alone.
            int byHand = c.FindIndex(x => Plugin.Calls(x, "ChosenByHand"));
            int coalShort = c.FindIndex(x => Plugin.Calls(x, "CoalShort"));
            if (byHand < 0 || coalShort < 0 || !Plugin.IsSt(c[byHand + 1]) || !Plugin.IsSt(c[coalShort + 1])) return c;
            int byHandLocal = Plugin.LocalIndex(c[byHand + 1]);
            CodeInstruction store = c[coalShort + 1];
            var loads = new List<int>();
            for (int i = 0; i < c.Count; i++) if (Plugin.IsLd(c[i]) && Plugin.LocalIndex(c[i]) == byHandLocal) loads.Add(i);
            // Exactly two reads of the ChosenByHand local are required, both after CoalShort's
            // result is stored, so the AND never reads that local before it is set.
            if (loads.Count != 2 || loads.Any(u => u < coalShort + 1)) return c;
            // Working from the last read backwards keeps the earlier index valid. Each read is
            // followed by the CoalShort value and And, so ChosenByHand true with CoalShort false
            // now yields false.
            for (int k = loads.Count - 1; k >= 0; k--)
            {
                c.InsertRange(loads[k] + 1, new[]
                {
                    Plugin.LoadFromStore(store),
                    new CodeInstruction(OpCodes.And)
                });
                Plugin.Hits[original]++;
            }
            return c;
        }
    }
}
