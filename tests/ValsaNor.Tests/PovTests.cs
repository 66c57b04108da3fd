/*
 * Tests world-side features: the Hugin overlay, dungeon vegvisir hall pins, crating a portal when
 * it is removed, the attack pause after a crate is set up, treasure map pins, and renaming or
 * packing tamed creatures. Helpers spawn or register minimal prefabs (Portal, Tame) far from the
 * origin. Each test then drives the player (Me) and checks minimap pins, inventory items or UI
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace ValsaNor.Tests
{
    public class PovTests
    {
        public PovTests() => World.Start();

        private static Player Me => Player.m_localPlayer;

        [Fact]
        public void HuginFlightShowsNoOverlay()
        {
            var hugin = World.Spawn("Hugin", Vector3.zero, typeof(HuginFlight)).GetComponent<HuginFlight>();
            hugin.m_overlay.SetActive(true);
            // The overlay was switched on just before the flight, so hiding it after one frame
            // shows that flight turns it off.
            hugin.Fly(true);
            Engine.Frame();
            Assert.False(hugin.m_overlay.activeSelf);
        }

        [Fact]
        public void DungeonVegvisirMarksItsHalls()
        {
            var vegvisir = World.Spawn("Vegvisir_Queen", new Vector3(100, 5000, 100), typeof(HallsVegvisir)).GetComponent<HallsVegvisir>();
            vegvisir.m_halls.Add(new Vector3(400, 30, 300));
            vegvisir.m_halls.Add(new Vector3(2400, 30, 100));
            // Interact returns 1 and the pin lands on the nearer hall, about 360 units away, while
            // the hall about 2300 units away gets no pin.
            Assert.Equal(1, vegvisir.Interact());
            Assert.Contains(Minimap.instance.m_pins, p => p.m_pos == new Vector3(400, 30, 300));
            Assert.False(Pins.Note(new Vector3(600, 30, 600), "$pt_halls", new Vector3(600, 5000, 600)));
        }

        /// <summary>
        /// Returns the registered wooden portal prefab. If none exists, it builds a minimal one
        /// (network view, Piece and a child TeleportWorld) and registers it, so later calls and
        /// GetPrefab find the same object.
        /// </summary>
        internal static GameObject Portal()
        {
            var prefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (!prefab)
            {
                prefab = new GameObject("portal_wood");
                prefab.transform.SetParent(Engine.PrefabRoot.transform, false);
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Piece>();
                new GameObject("TeleportWorld").AddComponent<TeleportWorld>().transform.SetParent(prefab.transform, false);
                ZNetScene.instance.AddPrefab(prefab);
            }
            return prefab;
        }

        /// <summary>
        /// Finds the first carried item marked as a packed ship or portal, or null when there is
        /// none.
        /// </summary>
        private static ItemData Crate() => Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_customData.ContainsKey("pt.pack.ship"));

        [Fact]
        public void StationlessPortalIsCratedOnlyAwayFromAWorkbench()
        {
            var near = Object.Instantiate(Portal(), new Vector3(5000, 0, 0), Quaternion.identity);
            // The workbench stands 3 units from the first portal, while the second portal is about
            // 200 units away.
            Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), new Vector3(5003, 0, 0), Quaternion.identity);
            Assert.True(Me.RemovePiece(near.GetComponent<Piece>()));
            // Unity's overloaded equality makes a destroyed GameObject compare as false.
            Assert.False(near);
            // Removing a portal next to a workbench destroys it without creating a crate.
            Assert.Null(Crate());
            var away = Object.Instantiate(Portal(), new Vector3(5200, 0, 0), Quaternion.identity);
            away.GetComponentInChildren<TeleportWorld>().SetText("Home");
            Assert.True(Me.RemovePiece(away.GetComponent<Piece>()));
            Assert.False(away);
            var crate = Crate();
            // The crate stores the portal's prefab name and its tag text, so setting it up again
            // can restore both.
            Assert.Equal("portal_wood", crate.m_customData["pt.pack.ship"]);
            Assert.Equal("Home", crate.m_customData["pt.pack.tag"]);
            // Takes the crate back out of the inventory.
            Me.GetInventory().RemoveItem(crate);
        }

        [Fact]
        public void NoAttackForHalfASecondAfterACrateIsSetUp()
        {
            var club = KvistTests.Item("Club", 1, maxStack: 1);
            club.m_shared.m_itemType = ItemData.ItemType.OneHandedWeapon;
            Me.GetInventory().AddItem(club);
            // An equipped weapon is needed so that StartAttack can succeed at all.
            Me.EquipItem(club);
            var crate = new ItemData { m_shared = new ItemData.SharedData { m_name = "$pt_portal_crate" } };
            crate.m_customData["pt.pack.ship"] = Utils.GetPrefabName(Portal());
            Me.GetInventory().AddItem(crate);
            try
            {
                Assert.True(ShipCrate.SetUp(Me, crate, new Vector3(5400, 0, 0)));
                // Attacking is blocked right after setup, and the 0.6-second frame moves past the
                // half-second pause.
                Assert.False(Me.StartAttack(null, false));
                Engine.Frame(0.6f);
                Assert.True(Me.StartAttack(null, false));
            }
            finally { Me.UnequipItem(club); Me.GetInventory().RemoveItem(club); }
        }

        [Fact]
        public void TreasureMapPinsItsChestOnce()
        {
            var map = new ItemData { m_shared = new ItemData.SharedData { m_name = "$pt_treasuremap" } };
            map.m_customData["pt.tmap.pos"] = "120,35,-480";
            map.m_customData["pt.tmap.kind"] = "Swamp";
            TreasureMaps.Read(map);
            // Reading the same map twice must still leave a single pin.
            TreasureMaps.Read(map);
            var pin = Assert.Single(Minimap.instance.m_pins, p => p.m_name == "Treasure (Swamp)");
            // The pin sits at the parsed position, uses the Icon3 type, is saved with the map and
            // starts unchecked.
            Assert.Equal((new Vector3(120, 35, -480), Minimap.PinType.Icon3, true, false), (pin.m_pos, pin.m_type, pin.m_save, pin.m_checked));
        }

        private static Tameable Tame(string name)
        {
            // Spawns a creature with just the components taming needs and tames it at once.
            var t = World.Spawn(name, new Vector3(5600, 0, 0), typeof(ZNetView), typeof(Character), typeof(Tameable)).GetComponent<Tameable>();
            t.Tame();
            return t;
        }

        [Fact]
        public void PlainTamesCanBeRenamedAgain()
        {
            var boar = Tame("Boar");
            // A plain tame shows exactly one hover line ending in "] Rename".
            Assert.Single(boar.GetHoverText().Split('\n'), l => l.EndsWith("] Rename"));
            // The alternate interaction queues the creature as the sign to name, and OnEnter
            // writes the entered text as its name.
            boar.Interact(Me, false, true);
            Assert.Same(boar, TextInput.instance.m_queuedSign);
            TextInput.instance.OnEnter("Snout");
            Assert.Equal("Snout", boar.GetText());

            var companion = Tame("Wolf");
            // Once bound as a companion, naming goes through Companions.Naming instead of the text
            // input, and the hover text offers no Rename.
            Companions.Bind(companion.m_character, Me.GetPlayerID());
            companion.Interact(Me, false, true);
            Assert.Same(companion, Companions.Naming);
            Assert.Null(TextInput.instance.m_queuedSign);
            Assert.DoesNotContain("Rename", companion.GetHoverText());

            // Crouching with the alternate interaction packs the tame. The creature is destroyed
            // and an item carrying pt.pet appears in the inventory, which the test then removes.
            Me.m_crouchToggled = true;
            try { boar.Interact(Me, false, true); }
            finally { Me.m_crouchToggled = false; }
            Assert.False(boar);
            Assert.Null(TextInput.instance.m_queuedSign);
            Me.GetInventory().RemoveItem(Me.GetInventory().GetAllItems().First(i => i.m_customData.ContainsKey("pt.pet")));
        }
    }
}
