// Stand-in for the SeneaL UI add-on: its equipment doll for PoV's cells (cards laid out by cell), item
// drops on that doll, locked inventory slots saved with the character, and its crafting view, which
// takes the crafting panel over while the inventory is open.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "2.3.1")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var h = new Harmony("seneaL.valheim.ui");
            h.Patch(AccessTools.Method(typeof(InventoryGui), "Update"), postfix: new HarmonyMethod(typeof(Inv.CraftView), "GuiTick"));
            h.Patch(AccessTools.Method(typeof(Player), "Load"), postfix: new HarmonyMethod(typeof(Inv.Slots), "Loaded"));
        }
    }
}

namespace SeneaLUI.Mods
{
    /// <summary>A card on the doll: one PoV cell and the item in it.</summary>
    public class AzuSlot
    {
        public int Pov;
        public bool Equip, Closed;
        public string Label;
        public int Col, Row;
        public ItemData Item;
    }

    /// <summary>PoV's equipment cells on SeneaL's doll; Ids maps a cell number to PoV's cell id.</summary>
    public static class PovGear
    {
        public const string Key = "pt.cell";
        public static string[] Ids = Layout();

        private static string[] Layout()
        {
            var ids = new string[45];
            string[] cells = { "helmet", "chest", "legs", "cape", "utility", "belt", "quiver", "trinket" };
            Array.Copy(cells, ids, cells.Length);
            return ids;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasCell(int cell) => cell >= 0 && cell < Ids.Length && Ids[cell] != null;

        /// <summary>The player has unlocked this cell in PoV.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsOpen(Player p, int cell) => HasCell(cell) && p.m_customData.ContainsKey("pov.open." + Ids[cell]);

        /// <summary>Belts go in the belt cell, not the utility cell.</summary>
        public static bool Accepts(Player p, int cell, ItemData item)
        {
            string id = Ids[cell], name = item.m_shared.m_name;
            return id == "utility" ? !name.Contains("belt") : id != "belt" || name.Contains("belt");
        }

        public static void Put(ItemData item, int cell) { item.m_customData[Key] = Ids[cell]; }

        public static void Add(List<AzuSlot> normal, List<AzuSlot> extra, ref int n, Inventory inv, int pov, string label,
            bool equip, bool second, int col, int row)
        {
            string id = Ids[pov];
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue(Key, out string c) && c == id);
            (second ? extra : normal).Add(new AzuSlot { Pov = pov, Equip = equip, Label = label, Col = col, Row = row, Item = item });
            n++;
        }

        /// <summary>The doll's cards for the player's base cells; returns how many.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Read(Player p, List<AzuSlot> normal, List<AzuSlot> extra)
        {
            if (p == null) return -1;
            int n = 0;
            for (int cell = 0; cell < 45; cell++)
                if (HasCell(cell)) Add(normal, extra, ref n, p.GetInventory(), cell, Ids[cell], true, false, cell % 5, cell / 5);
            return n;
        }
    }

    public static class Pov
    {
        /// <summary>PoV's own crafting UI is held back while SeneaL's view shows.</summary>
        public static bool Held { get; private set; }
        public static void HoldCraftUi(bool hold) { Held = hold; }
    }
}

namespace SeneaLUI.Inv
{
    public static class AzuModel
    {
        /// <summary>The doll card at this doll position, or null.</summary>
        public static Mods.AzuSlot At(int x, int y)
        {
            var normal = new List<Mods.AzuSlot>();
            var extra = new List<Mods.AzuSlot>();
            Mods.PovGear.Read(Player.m_localPlayer, normal, extra);
            return normal.Concat(extra).FirstOrDefault(s => s.Col == x && s.Row == y);
        }
    }

    public static class Slots
    {
        /// <summary>Inventory cells the player locked.</summary>
        public static readonly HashSet<(int, int)> Locked = new HashSet<(int, int)>();
        /// <summary>PoV's equipment rows own the inventory, so SeneaL leaves loading it to them.</summary>
        public static bool Bypass => Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman");

        public static void Load(Player p)
        {
            Locked.Clear();
            if (!p.m_customData.TryGetValue("seneal.locks", out string saved)) return;
            foreach (string cell in saved.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = cell.Split(',');
                Locked.Add((int.Parse(xy[0]), int.Parse(xy[1])));
            }
        }

        private static void Loaded(Player __instance)
        {
            if (__instance == Player.m_localPlayer && !Bypass) Load(__instance);
        }
    }

    public class CraftView
    {
        public static readonly CraftView Instance = new CraftView();
        private bool _applied, _foreign;
        public bool ViewShown { get; private set; }
        public bool VanillaShown { get; private set; }

        private void Show(bool on) { ViewShown = on; }
        private void Fallback(bool vanilla, bool keep) { VanillaShown = vanilla; }
        private void LeaveForeign() { _foreign = false; Fallback(false, false); Show(true); }

        /// <summary>While the inventory's crafting tab is open, SeneaL's view takes the panel over.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Tick(bool open, bool craftTab)
        {
            if (!open || !craftTab) { Show(false); return; }
            _applied = true;
            if (_foreign) return;
            Mods.Pov.HoldCraftUi(true);
            Fallback(false, false);
            Show(true);
        }

        private static void GuiTick() { Instance.Tick(InventoryGui.IsVisible(), true); }
    }
}

namespace SeneaLUI.Patches
{
    public static class InventoryGuiPatches
    {
        /// <summary>An item dropped on the doll goes into that cell; SeneaL asks PoV about its extra cells.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AzuDrop(InventoryGui gui, InventoryGrid grid, Vector2i pos, Player player, Inventory inv)
        {
            var item = gui.m_dragItem;
            if (item == null) return false;
            var slot = Inv.AzuModel.At(pos.x, pos.y);
            if (slot == null || !slot.Equip) return false;
            if (slot.Pov >= 45 && !Mods.PovGear.Accepts(player, slot.Pov, item))
            {
                player.Message(MessageHud.MessageType.Center, "That doesn't go in this cell");
                return true;
            }
            Mods.PovGear.Put(item, slot.Pov);
            gui.m_dragItem = null;
            return true;
        }
    }
}
