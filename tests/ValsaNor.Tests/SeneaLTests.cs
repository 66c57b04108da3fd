/*
 * Tests inventory UI features with simulated keyboard and mouse input. Covered are the skill board
 * window, which opens with K, can be dragged and resized, and is saved to config; the craft view
 * giving way to the runic anvil window; the belt lantern card; which items a gear cell accepts;
 * and reading back locked slots. PressK and Mouse set input state and advance one frame, so the UI
 * reacts before the next assertion. Dispose hides the inventory and releases the mouse button
 * after every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree.Gems;
using PassiveTree.UI;
using SeneaLUI.Inv;
using SeneaLUI.Mods;
using SeneaLUI.Patches;
using UnityEngine;
using Valheiman.Api;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace ValsaNor.Tests
{
    public class SeneaLTests : IDisposable
    {
        public SeneaLTests() => World.Start();

        private static Player Me => Player.m_localPlayer;
        private static InventoryGui Gui => InventoryGui.instance;
        /// <summary>
        /// Reads the board from a private static field through reflection. It is null until the
        /// window has been created, which the closed-inventory test allows for.
        /// </summary>
        private static GemBoardPanel Board => (GemBoardPanel)typeof(GemBoardWindow).GetField("panel", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public void Dispose()
        {
            Gui.Hide();
            Input.SetMouseButton(0, false);
            Engine.Frame();
        }

        /// <summary>
        /// Holds K for one frame so the key-down is seen, then releases it.
        /// </summary>
        private static void PressK()
        {
            Input.SetKey(KeyCode.K, true);
            Engine.Frame();
            Input.SetKey(KeyCode.K, false);
        }

        private static void Mouse(float x, float y, bool held)
        {
            Input.mousePosition = new Vector3(x, y, 0);
            Input.SetMouseButton(0, held);
            Engine.Frame();
        }

        [Fact]
        public void SkillBoardOpensInItsOwnWindowThatMovesAndResizes()
        {
            Gui.Show();
            PressK();
            Assert.True(Board.Shown);
            Assert.Equal("Valheim-Norse", ((TMPro.TMP_FontAsset)Board.Font).name);
            var c = new Vector3[4];
            Board.Root.GetWorldCorners(c);
            // The window starts with its bottom-left corner at (1200, 280) and its top-right
            // corner at (1860, 900), a size of 660 × 620.
            Assert.Equal((new Vector3(1200, 280, 0), new Vector3(1860, 900, 0)), (c[0], c[2]));
            // Dragging from the title area by (-100, -100) moves the window and saves its position
            // as (1100, -280).
            Mouse(1500, 880, true);
            Mouse(1400, 780, true);
            Mouse(1400, 780, false);
            Assert.Equal(new Vector2(1100, -280), GemBoardWindow.PosCfg.Value);
            Assert.Contains("SkillBoardPosition = {\"x\":1100,\"y\":-280}", World.Cfg());
            // After the move, the bottom-right corner is near (1760, 180). Dragging it by (+50,
            // -90) resizes the window to 660 + 50 by 620 + 90, which is 710 × 710.
            Mouse(1750, 190, true);
            Mouse(1800, 100, true);
            Mouse(1800, 100, false);
            Assert.Equal(new Vector2(710, 710), GemBoardWindow.SizeCfg.Value);
            // A drag of +1800 would put x at 2900, but the stored x stops at 1800, so the position
            // is held within limits.
            Mouse(1200, 780, true);
            Mouse(3000, 780, true);
            Mouse(3000, 780, false);
            Assert.Equal(new Vector2(1800, -280), GemBoardWindow.PosCfg.Value);
        }

        [Fact]
        public void SkillBoardKeyDoesNothingWhileTheInventoryIsClosed()
        {
            PressK();
            // Without an open inventory, K does nothing, and the board may not exist at all.
            Assert.False(Board != null && Board.Shown);
        }

        [Fact]
        public void CraftViewStepsAsideForPovCraftingPanelWindows()
        {
            var view = CraftView.Instance;
            Gui.Show();
            Engine.Frame();
            Assert.True(view.ViewShown);
            RunicAnvilWindow.Visible = true;
            try
            {
                Engine.Frame();
                // While the anvil window is visible, the custom craft view hides, the game's own
                // crafting panel shows and Pov.Held is false. Everything is restored on the next
                // frame after the anvil window closes.
                Assert.Equal((false, true, false), (view.ViewShown, view.VanillaShown, Pov.Held));
            }
            finally { RunicAnvilWindow.Visible = false; }
            Engine.Frame();
            Assert.Equal((true, false), (view.ViewShown, view.VanillaShown));
        }

        [Fact]
        public void WornBeltLanternGetsItsCellOnTheDoll()
        {
            var lantern = World.Give("Lantern", ItemData.ItemType.Utility);
            Equipment.Wear(Me, "belt.lantern", lantern);
            // Marks the belt lantern cell as open, so its card is not closed.
            Me.m_customData["pov.open.belt.lantern"] = "1";
            try
            {
                var cards = new List<AzuSlot>();
                // Read returns 9, and the lantern's card is the last one added, with Pov 60.
                Assert.Equal(9, PovGear.Read(Me, cards, new List<AzuSlot>()));
                var card = cards.Last();
                Assert.Equal((60, false), (card.Pov, card.Closed));
                Assert.Same(lantern, card.Item);
            }
            finally { Me.m_customData.Remove("pov.open.belt.lantern"); Me.GetInventory().RemoveItem(lantern); }
        }

        [Fact]
        public void PovCellTakesOnlyItemsItAccepts()
        {
            ItemData megingjord = World.Give("BeltStrength", ItemData.ItemType.Utility), wishbone = World.Give("Wishbone", ItemData.ItemType.Utility);
            var utility = new Vector2i(4, 0);
            try
            {
                Gui.m_dragItem = megingjord;
                // The drop counts as handled, but the belt stays on the cursor, gets no gear key
                // and shows a refusal message.
                Assert.True(InventoryGuiPatches.AzuDrop(Gui, Gui.m_playerGrid, utility, Me, Me.GetInventory()));
                Assert.Same(megingjord, Gui.m_dragItem);
                Assert.False(megingjord.m_customData.ContainsKey(PovGear.Key));
                Assert.Equal("That doesn't go in this cell", MessageHud.instance.m_shown.Last());
                Gui.m_dragItem = wishbone;
                Assert.True(InventoryGuiPatches.AzuDrop(Gui, Gui.m_playerGrid, utility, Me, Me.GetInventory()));
                // An accepted item leaves the cursor and is tagged with the cell name "utility".
                Assert.Null(Gui.m_dragItem);
                Assert.Equal("utility", wishbone.m_customData[PovGear.Key]);
            }
            finally { Gui.m_dragItem = null; Me.GetInventory().RemoveItem(megingjord); Me.GetInventory().RemoveItem(wishbone); }
        }

        [Fact]
        public void LockedSlotsAreReadBackWhenTheCharacterLoads()
        {
            Me.m_customData["seneal.locks"] = "3,0;4,0";
            try
            {
                // Saving and loading the character sends the lock string through persistence. The
                // order of Slots.Locked is not fixed, so it is sorted before comparing.
                Me.Load(Me.Save());
                Assert.Equal(new[] { (3, 0), (4, 0) }, Slots.Locked.OrderBy(s => s.Item1));
            }
            finally { Me.m_customData.Remove("seneal.locks"); Slots.Load(Me); }
        }
    }
}
