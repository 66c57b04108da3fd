/*
 * Tests middle-click marking of an off-hand item: a plain middle click marks shields, and
 * shift-middle-click marks one-handed weapons. The mark then fills the left hand when a weapon is
 * equipped and follows the item when the inventory grid is redrawn. Items given through Carry are
 * recorded so that Dispose can unequip and remove them and clear the selection, which lives on a
 * shared AutoShield object.
 */
using System;
using System.Collections.Generic;
using ShieldMeBruh.Features;
using UnityEngine;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace ValsaNor.Tests
{
    public class SmbTests : IDisposable
    {
        private readonly List<ItemData> added = new List<ItemData>();
        public SmbTests() => World.Start();

        private static Player Me => Player.m_localPlayer;
        private static AutoShield Smb => ShieldMeBruh.ShieldMeBruh.AutoShield;

        private ItemData Carry(string name, ItemData.ItemType type)
        {
            var item = World.Give(name, type);
            added.Add(item);
            return item;
        }

        /// <summary>
        /// Redraws the player grid before looking up the cell at the item's current position.
        /// Redrawing is also what makes the mark follow a moved or removed item.
        /// </summary>
        private static InventoryElement Cell(ItemData item)
        {
            var grid = InventoryGui.instance.m_playerGrid;
            grid.UpdateGui(Me, null);
            return grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, Me.GetInventory().GetWidth());
        }

        private static void MiddleClick(ItemData item, bool shift)
        {
            Input.SetKey(KeyCode.LeftShift, shift);
            // Shift is held only for this call and released even if the call throws.
            try { Smb.OnMiddleClick(Cell(item), item); }
            finally { Input.SetKey(KeyCode.LeftShift, false); }
        }

        public void Dispose()
        {
            foreach (var item in added) { Me.UnequipItem(item, false); Me.GetInventory().RemoveItem(item); }
            Smb.SelectedShield = null;
            Smb.ResetCurrentSheildElement();
        }

        [Fact]
        public void ShiftMiddleClickMarksAOneHandedWeaponForTheOffHand()
        {
            var axe = Carry("AxeBronze", ItemData.ItemType.OneHandedWeapon);
            var knife = Carry("KnifeFlint", ItemData.ItemType.OneHandedWeapon);
            var atgeir = Carry("AtgeirBronze", ItemData.ItemType.TwoHandedWeapon);
            MiddleClick(knife, shift: false);
            MiddleClick(atgeir, shift: true);
            // A plain middle click does not mark a weapon, and shift does not mark a two-handed
            // weapon, so nothing is selected yet.
            Assert.Null(Smb.SelectedShield);
            MiddleClick(knife, shift: true);
            Assert.Same(knife, Smb.SelectedShield);
            Me.EquipItem(axe);
            // Equipping another one-handed weapon brings the marked knife into the left hand.
            Assert.Equal((axe, knife), (Me.m_rightItem, Me.m_leftItem));
            Me.UnequipItem(axe);
            Me.EquipItem(knife);
            // Equipping the marked knife itself puts it in the right hand and leaves the left hand
            // empty.
            Assert.Equal((knife, (ItemData)null), (Me.m_rightItem, Me.m_leftItem));
        }

        [Fact]
        public void ThrowKeepsTheOffHandButSheathingTakesItOff()
        {
            var axes = Carry("ThrowingAxe", ItemData.ItemType.OneHandedWeapon);
            // The secondary attack now consumes the item, so throwing empties the right hand.
            axes.m_shared.m_secondaryAttack.m_consumeItem = true;
            var knife = Carry("KnifeFlint", ItemData.ItemType.OneHandedWeapon);
            MiddleClick(knife, shift: true);
            Me.EquipItem(axes);
            Assert.True(Me.StartAttack(null, true));
            // After the throw the knife stays in the left hand.
            Assert.Equal(((ItemData)null, knife), (Me.m_rightItem, Me.m_leftItem));
            var spear = Carry("SpearFlint", ItemData.ItemType.OneHandedWeapon);
            Me.EquipItem(spear);
            Me.UnequipItem(spear);
            // Sheathing a weapon by unequipping it also takes the marked item off the left hand.
            Assert.Null(Me.m_leftItem);
        }

        [Fact]
        public void MarkFollowsTheItemToAnotherSlot()
        {
            var shield = Carry("ShieldWood", ItemData.ItemType.Shield);
            MiddleClick(shield, shift: false);
            shield.m_gridPos = new Vector2i(5, 3);
            Cell(shield);
            Assert.Same(shield, Smb.SelectedShield);
            // After the item moves and the grid is redrawn, the mark and its element follow to
            // cell (5, 3).
            Assert.Equal((5, 3), (Smb.CurrentElement.Position.x, Smb.CurrentElement.Position.y));
            MiddleClick(shield, shift: false);
            Cell(shield);
            // A second plain middle click clears the mark.
            Assert.Null(Smb.SelectedShield);
            MiddleClick(shield, shift: false);
            Me.GetInventory().RemoveItem(shield);
            Cell(shield);
            Me.GetInventory().AddItem(shield);
            Cell(shield);
            // Removing the marked shield and redrawing drops the mark, and adding the shield back
            // does not restore it.
            Assert.Null(Smb.SelectedShield);
        }
    }
}
