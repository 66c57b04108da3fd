/*
 * Routes items that the kv assembly's ChestIndex and ContainerAccess methods would move into a PoV
 * Runic Anvil or Runic Chest into that container's store, instead of its ordinary slots. ApplyWith
 * first resolves the PoV types and members it needs by reflection, then patches four kv methods.
 * Opened and HasRoom record each anvil or chest inventory against its Container in a weak map, and
 * SpaceFor and Move use that map to recognise targets. For a recognised target the prefixes give
 * their own answer and skip the kv code. Move takes items from the source, adds them to a copy of
 * the stock and commits it, giving the items back when the commit fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BigInteger = System.Numerics.BigInteger;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace ValsaNor
{
    /// <summary>
    /// ApplyWith sets all the static reflection members once and patches only after they resolve,
    /// so every patch method can rely on them.
    /// </summary>
    public static class KvistPovStores
    {
        private enum Kind { None, Anvil, Chest }
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Keys are weak, so an entry disappears once its Inventory is collected; entries are added
        /// only for anvil or chest containers.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Container> map = new ConditionalWeakTable<Inventory, Container>();
        private static MethodInfo aIs, aStockable, aRaw, aCopy, aCommit, aDamaged;
        private static FieldInfo aBusy;
        private static Type aStore;
        private static MethodInfo rIs, rCurrency, rSame, rPack, rCopy, rCommit, rDamaged;
        private static FieldInfo rBusy, bCount, bSample, bPacked;
        private static Type rStore, rBal;

        public static string Apply(Assembly kv)
        {
            // Finds the PoV plugin's loaded assembly through the BepInEx plugin table, using
            // Plugin.PovGuid as the key.
            return ApplyWith(kv, BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly);
        }

        internal static string ApplyWith(Assembly kv, Assembly pov)
        {
            // Each lookup throws when a member is absent, either through GetType(..., true) or
            // through Req, so nothing is patched unless every member resolves; the caller sees the
            // exception message.
            Type anvil = pov.GetType("PassiveTree.RunicCraft.Anvil", true);
            aStore = pov.GetType("PassiveTree.RunicCraft.Anvil+Store", true);
            aIs = Req(anvil.GetMethod("Is", Flags, null, new[] { typeof(Container) }, null), "Anvil.Is");
            aStockable = Req(pov.GetType("PassiveTree.RunicCraft.Defs", true).GetMethod("Stockable", Flags, null, new[] { typeof(string) }, null), "Defs.Stockable");
            aBusy = Req(aStore.GetField("Busy", Flags), "Anvil.Store.Busy");
            aDamaged = Req(aStore.GetProperty("Damaged", Flags)?.GetGetMethod(true), "Anvil.Store.Damaged");
            aRaw = Req(aStore.GetProperty("Raw", Flags)?.GetGetMethod(true), "Anvil.Store.Raw");
            aCopy = Req(aStore.GetMethod("Copy", Flags, null, Type.EmptyTypes, null), "Anvil.Store.Copy");
            aCommit = Req(aStore.GetMethods(Flags).FirstOrDefault(m => m.Name == "Commit" && m.GetParameters().Length == 2), "Anvil.Store.Commit");
            // The Move path casts Copy's result to Dictionary<string, long> and a chest balance
            // count to BigInteger, so a different type stops setup here rather than during a
            // transfer.
            if (aCopy.ReturnType != typeof(Dictionary<string, long>)) throw new Exception("Anvil stock format changed");

            Type rune = pov.GetType("PassiveTree.RuneChest", true);
            rStore = pov.GetType("PassiveTree.RuneChest+Store", true);
            rBal = pov.GetType("PassiveTree.RuneChest+Balance", true);
            rIs = Req(rune.GetMethod("Is", Flags, null, new[] { typeof(Container) }, null), "RuneChest.Is");
            rCurrency = Req(rune.GetMethod("Currency", Flags, null, new[] { typeof(ItemDrop.ItemData) }, null), "RuneChest.Currency");
            rSame = Req(rune.GetMethod("SameTemplate", Flags, null, new[] { typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) }, null), "RuneChest.SameTemplate");
            rPack = Req(rune.GetMethod("Pack", Flags, null, new[] { typeof(ItemDrop.ItemData) }, null), "RuneChest.Pack");
            rBusy = Req(rStore.GetField("Busy", Flags), "RuneChest.Store.Busy");
            rDamaged = Req(rStore.GetProperty("Damaged", Flags)?.GetGetMethod(true), "RuneChest.Store.Damaged");
            rCopy = Req(rStore.GetMethod("Copy", Flags, null, Type.EmptyTypes, null), "RuneChest.Store.Copy");
            // The Commit overloads are told apart only by parameter count: two for the anvil store
            // and three for the chest store.
            rCommit = Req(rStore.GetMethods(Flags).FirstOrDefault(m => m.Name == "Commit" && m.GetParameters().Length == 3), "RuneChest.Store.Commit");
            bCount = Req(rBal.GetField("Count", Flags), "Balance.Count");
            bSample = Req(rBal.GetField("Sample", Flags), "Balance.Sample");
            bPacked = Req(rBal.GetField("Packed", Flags), "Balance.Packed");
            if (bCount.FieldType != typeof(BigInteger)) throw new Exception("Runic Chest balance format changed");

            Type idx = kv.GetType("GreydwarfSorter.Chests.ChestIndex", true);
            Type acc = kv.GetType("GreydwarfSorter.Chests.ContainerAccess", true);
            MethodInfo hasRoom = Req(AccessTools.Method(idx, "HasRoom", new[] { typeof(Container), typeof(ItemDrop.ItemData) }), "ChestIndex.HasRoom");
            MethodInfo space = Req(AccessTools.Method(acc, "SpaceFor", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }), "ContainerAccess.SpaceFor");
            MethodInfo move = Req(AccessTools.Method(acc, "Move", new[] { typeof(Inventory), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(Vector3), typeof(int) }), "ContainerAccess.Move");
            MethodInfo open = Req(AccessTools.Method(acc, "Open", new[] { typeof(Container) }), "ContainerAccess.Open");
            Type me = typeof(KvistPovStores);
            // Priority.First runs these prefixes ahead of default-priority ones on the same
            // methods.
            Plugin.Harmony.Patch(hasRoom, prefix: new HarmonyMethod(me, "HasRoom") { priority = Priority.First });
            Plugin.Harmony.Patch(space, prefix: new HarmonyMethod(me, "SpaceFor") { priority = Priority.First });
            Plugin.Harmony.Patch(move, prefix: new HarmonyMethod(me, "Move") { priority = Priority.First });
            // Opened is a postfix, so the container is recorded after Open itself has run.
            Plugin.Harmony.Patch(open, postfix: new HarmonyMethod(me, "Opened"));
            return "applied";
        }

        private static T Req<T>(T v, string what) where T : class
        { if (v == null) throw new Exception(what + " missing"); return v; }

        private static Kind KindOf(Container c)
        {
            // Unity's bool conversion treats destroyed containers as absent. Anvil is tested
            // before chest, and an exception from either Is check counts as neither.
            if (!c) return Kind.None;
            try
            {
                if ((bool)aIs.Invoke(null, new object[] { c })) return Kind.Anvil;
                if ((bool)rIs.Invoke(null, new object[] { c })) return Kind.Chest;
            }
            catch { }
            return Kind.None;
        }

        private static Kind Remember(Container c)
        {
            Kind k = KindOf(c);
            if (k != Kind.None)
            {
                Inventory inv = c.GetInventory();
                // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
                // first; this also rebinds an inventory to its latest Container.
                if (inv != null) { map.Remove(inv); map.Add(inv, c); }
            }
            return k;
        }

        private static string Name(ItemDrop.ItemData it)
        {
            return it == null || !it.m_dropPrefab ? null : it.m_dropPrefab.name;
        }

        private static bool Accepts(Kind k, ItemDrop.ItemData it)
        {
            // Quest items and items without a drop prefab are refused; the prefab name is the key
            // both stock dictionaries use.
            if (it == null || it.m_shared.m_questItem) return false;
            string n = Name(it);
            if (n == null) return false;
            if (k == Kind.Anvil) return (bool)aStockable.Invoke(null, new object[] { n });
            if (k == Kind.Chest) return (bool)rCurrency.Invoke(null, new object[] { it });
            return false;
        }

        private static bool Free(Kind k, Container c)
        {
            // A target is free only if it carries the matching store component and is neither Busy
            // nor Damaged; without the component it is reported as full.
            Component s = c.GetComponent(k == Kind.Anvil ? aStore : rStore);
            if (!s) return false;
            bool busy = (bool)(k == Kind.Anvil ? aBusy : rBusy).GetValue(s);
            bool damaged = (bool)(k == Kind.Anvil ? aDamaged : rDamaged).Invoke(s, null);
            return !busy && !damaged;
        }

        public static void Opened(Container __0)
        {
            // Errors are swallowed so they never reach the caller of the patched Open.
            try { Remember(__0); } catch { }
        }

        /// <summary>
        /// Returning true lets the original HasRoom run for ordinary containers. For an anvil or
        /// chest, the answer is whether the item is accepted and the store is free, and the
        /// original is skipped. After an error a warning is logged and the original runs.
        /// </summary>
        public static bool HasRoom(Container __0, ItemDrop.ItemData __1, ref bool __result)
        {
            try
            {
                Kind k = Remember(__0);
                if (k == Kind.None) return true;
                __result = Accepts(k, __1) && Free(k, __0);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Kvist: Runic Anvil/Chest stock: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Only inventories already in the map are handled, so a container never seen by Opened or
        /// HasRoom falls back to the original. Space is all or nothing: 50 for a stack of 50, or 0.
        /// An error also reports 0 rather than falling back.
        /// </summary>
        public static bool SpaceFor(Inventory __0, ItemDrop.ItemData __1, ref int __result)
        {
            Container t;
            if (__0 == null) return true;
            if (!map.TryGetValue(__0, out t) || !t) return true;
            try
            {
                Kind k = KindOf(t);
                if (k == Kind.None) return true;
                __result = Accepts(k, __1) && Free(k, t) ? __1.m_stack : 0;
                return false;
            }
            catch { __result = 0; return false; }
        }

        /// <summary>
        /// __4 binds the requested amount; the Vector3 argument is not bound. A stack of 20 with 50
        /// requested gives n = 20, and a request of 0 moves nothing.
        /// </summary>
        public static bool Move(Inventory __0, Inventory __1, ItemDrop.ItemData __2, int __4, ref int __result)
        {
            Container t;
            if (__1 == null) return true;
            if (!map.TryGetValue(__1, out t) || !t) return true;
            Kind k = KindOf(t);
            if (k == Kind.None) return true;
            __result = 0; // we own this trip; if it fails we must not let Kvist do it in chest order
            try
            {
                // The item must still be in the source inventory, and the transfer only proceeds
                // when t.IsOwner() is true.
                if (__0 == null || __2 == null || !__0.ContainsItem(__2) || !Accepts(k, __2) || !t.IsOwner()) return false;
                int n = Math.Min(__2.m_stack, __4);
                if (n <= 0) return false;
                __result = k == Kind.Anvil ? IntoAnvil(t, __0, __2, n) : IntoChest(t, __0, __2, n);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Kvist: Runic Anvil/Chest stock: " + e.Message);
                __result = 0;
            }
            return false;
        }

        /// <summary>
        /// Returns n items as a fresh clone of it. When the source inventory cannot take them, they
        /// are dropped at the local player's position, or at the world origin if there is no local
        /// player.
        /// </summary>
        private static void GiveBack(Inventory from, ItemDrop.ItemData it, int n)
        {
            ItemDrop.ItemData copy = it.Clone();
            copy.m_stack = n;
            if (!from.AddItem(copy))
                ItemDrop.DropItem(copy, 0, Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero, Quaternion.identity);
        }

        private static int IntoAnvil(Container c, Inventory from, ItemDrop.ItemData it, int n)
        {
            Component store = c.GetComponent(aStore);
            // The Free checks are repeated because the state can change between the space query
            // and this move. Busy is then held so a second transfer into this store is refused
            // until the finally clears it.
            if (!store || (bool)aBusy.GetValue(store) || (bool)aDamaged.Invoke(store, null)) return 0;
            aBusy.SetValue(store, true);
            try
            {
                // Raw is read before anything changes and is passed to Commit together with the
                // new stock.
                string before = (string)aRaw.Invoke(store, null);
                Dictionary<string, long> stock = (Dictionary<string, long>)aCopy.Invoke(store, null); // a copy: nothing shared to damage
                string name = Name(it);
                // Items leave the source before Commit, and a failed RemoveItem returns 0 with
                // nothing changed. A missing name leaves have at 0, so 5 items into an empty entry
                // give 5, and into an entry of 3 give 8.
                if (!from.RemoveItem(it, n)) return 0;
                long have; stock.TryGetValue(name, out have);
                stock[name] = have + n;
                // The items go back when Commit refuses or throws.
                bool ok = false;
                try { ok = (bool)aCommit.Invoke(store, new object[] { stock, before }); }
                finally { if (!ok) GiveBack(from, it, n); }
                return ok ? n : 0;
            }
            finally { aBusy.SetValue(store, false); }
        }

        private static int IntoChest(Container c, Inventory from, ItemDrop.ItemData it, int n)
        {
            Component store = c.GetComponent(rStore);
            if (!store || (bool)rBusy.GetValue(store)) return 0;
            rBusy.SetValue(store, true);
            // Whether the chest is in use is captured before any change, so the same state can be
            // restored after Commit.
            bool adjust = c.IsInUse();
            try
            {
                IDictionary stock = (IDictionary)rCopy.Invoke(store, null);
                if ((bool)rDamaged.Invoke(store, null)) return 0;
                // The previous stored text is read from the chest's ZDO string, empty when unset,
                // and handed to Commit.
                string before = c.GetComponent<ZNetView>().GetZDO().GetString("pt.runevault.v1", string.Empty);
                string name = Name(it);
                object bal = stock.Contains(name) ? stock[name] : null;
                // An existing balance with a positive count only accepts an item matching its
                // sample. An absent or empty balance is replaced by a new one whose sample is a
                // clone of this item and whose packed form is built from it.
                if (bal != null && (BigInteger)bCount.GetValue(bal) > 0)
                {
                    if (!(bool)rSame.Invoke(null, new[] { bSample.GetValue(bal), it })) return 0;
                }
                else
                {
                    bal = Activator.CreateInstance(rBal, true);
                    bSample.SetValue(bal, it.Clone());
                    bPacked.SetValue(bal, rPack.Invoke(null, new object[] { it }));
                }
                // Once a cheated item enters a balance, its sample is marked cheated and repacked;
                // a clean item never clears the flag.
                if (it.m_cheated)
                {
                    ItemDrop.ItemData s = (ItemDrop.ItemData)bSample.GetValue(bal);
                    if (!s.m_cheated) { s.m_cheated = true; bPacked.SetValue(bal, rPack.Invoke(null, new object[] { s })); }
                }
                if (!from.RemoveItem(it, n)) return 0;
                // Count is a BigInteger, so adding n cannot overflow; the balance is written back
                // into the copied stock before Commit.
                bCount.SetValue(bal, (BigInteger)bCount.GetValue(bal) + n);
                stock[name] = bal;
                // m_inUse is cleared only around Commit, and only when it was set; the finally
                // restores it and gives the items back even when Commit throws.
                if (adjust) fInUse.SetValue(c, false);
                bool ok = false;
                try { ok = (bool)rCommit.Invoke(store, new object[] { stock, before, true }); }
                finally { if (adjust) fInUse.SetValue(c, true); if (!ok) GiveBack(from, it, n); }
                return ok ? n : 0;
            }
            finally { rBusy.SetValue(store, false); }
        }

        /// <summary>
        /// Container's m_inUse field, resolved once when this type initialises.
        /// </summary>
        private static readonly FieldInfo fInUse = AccessTools.Field(typeof(Container), "m_inUse");
    }
}
