/*
 * Runs individual fixes against game objects built in the test world. A cart whose Piece forbids
 * removal is still dismantled, and a warm egg hatches with no roof. A birth is kept on the
 * mother's spot when a piece-layer wall is in the way. Named gliders gain frost resistance without
 * lowering a stronger value. Test objects sit at different x positions so they don't touch each
 * other.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValsaNor.Tests
{
    public class VanillaTests
    {
        public VanillaTests() => World.Start();

        /// <summary>
        /// Parents a new object under Engine.PrefabRoot with worldPositionStays false. This gives
        /// EggGrow and Procreation something to instantiate.
        /// </summary>
        private static GameObject Prefab(string name)
        {
            var p = new GameObject(name);
            p.transform.SetParent(Engine.PrefabRoot.transform, false);
            return p;
        }

        [Fact]
        public void CartCanBeDismantled()
        {
            var cart = World.Spawn("Cart", new Vector3(300, 0, 0), typeof(ZNetView));
            // Removal is forbidden on the Piece, so a true result and a destroyed cart show that a
            // Vagon piece is removed anyway.
            cart.AddComponent<Piece>().m_canBeRemoved = false;
            cart.AddComponent<Vagon>();
            Assert.True(Player.m_localPlayer.RemovePiece(cart.GetComponent<Piece>()));
            // Unity's bool conversion is false once the object is destroyed.
            Assert.False(cart);
        }

        [Fact]
        public void WarmEggHatchesWithoutRoof()
        {
            var egg = World.Spawn("ChickenEgg", new Vector3(320, 0, 0), typeof(ZNetView));
            var grow = egg.AddComponent<EggGrow>();
            grow.m_warm = true;
            grow.m_growTime = 1f;
            grow.m_grownPrefab = Prefab("Chicken");
            // The grow time is 1 s. Two frames of 0.6 s give 1.2 s, so the egg has to hatch by the
            // second frame.
            Engine.Frame(0.6f);
            Engine.Frame(0.6f);
            Assert.False(egg);
            // Instantiate appends "(Clone)" to the name, and the chick is expected at the egg's
            // exact position.
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "Chicken(Clone)" && t.position == new Vector3(320, 0, 0));
        }

        /// <summary>
        /// Places the mother at z 0 and a wall at z 1 on the given layer, then procreates. It
        /// returns where the offspring landed and destroys all three objects, so the next call
        /// starts clean.
        /// </summary>
        private static Vector3 Birth(string wallLayer)
        {
            var mother = World.Spawn("Lox", new Vector3(340, 0, 0));
            var procreation = mother.AddComponent<Procreation>();
            procreation.m_offspring = Prefab("Lox_Calf");
            var wall = World.Spawn("Fence", new Vector3(340, 0, 1), typeof(BoxCollider));
            // The wall is 10 units wide and 0.2 thick, so it blocks the straight line between the
            // mother and the spot beyond it.
            wall.GetComponent<BoxCollider>().size = new Vector3(10, 3, 0.2f);
            wall.layer = LayerMask.NameToLayer(wallLayer);
            procreation.Procreate();
            Vector3 born = procreation.m_lastOffspring.transform.position;
            foreach (var g in new[] { mother, wall, procreation.m_lastOffspring }) Object.Destroy(g);
            return born;
        }

        /// <summary>
        /// A wall on the "piece" layer blocks the spot, so the offspring stays on the mother's
        /// position, (340, 0, 0).
        /// </summary>
        [Fact]
        public void NoBirthThroughWall() => Assert.Equal(new Vector3(340, 0, 0), Birth("piece"));

        /// <summary>
        /// The "UI" layer is outside the checked mask, so the wall is ignored and the offspring
        /// lands at z 2, past the wall.
        /// </summary>
        [Fact]
        public void WallOutsideMaskIsIgnored() => Assert.Equal(new Vector3(340, 0, 2), Birth("UI"));

        private static HitData.DamageModPair[] Frost(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_damageModifiers
                .Where(m => m.m_type == HitData.DamageType.Frost).ToArray();

        [Fact]
        public void NamedGliderResistsFrost()
        {
            // Assert.Single also proves that the fix adds no duplicate Frost entry. Ygg is the
            // glider named in the config, while Raven is not named and stays Normal.
            Assert.Equal(HitData.DamageModifier.Resistant, Assert.Single(Frost("Glider_BackPack_Ygg")).m_modifier);
            Assert.Equal(HitData.DamageModifier.Normal, Assert.Single(Frost("Glider_BackPack_Raven")).m_modifier);
            Assert.Single(World.Log(), l => l.EndsWith("Gliders: Glider_BackPack_Ygg is now Frost: Resistant"));
            Assert.Contains(World.Log(), l => l.EndsWith("Gliders: wolf glider cold: hooked (items are changed once the game's item list loads)"));
        }

        [Fact]
        public void StrongerFrostResistanceIsKept()
        {
            var mods = ObjectDB.instance.GetItemPrefab("Glider_BackPack_Ygg").GetComponent<ItemDrop>().m_itemData.m_shared.m_damageModifiers;
            int i = mods.FindIndex(m => m.m_type == HitData.DamageType.Frost);
            var resistant = mods[i];
            // The entry is raised to Immune before the spawn path runs again. Keeping Immune shows
            // the fix never downgrades a stronger value to Resistant.
            mods[i] = new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Immune };
            Player.m_localPlayer.OnSpawned();
            Assert.Equal(HitData.DamageModifier.Immune, Assert.Single(Frost("Glider_BackPack_Ygg")).m_modifier);
            // Puts the original Resistant entry back so the change doesn't carry into other tests
            // that read the same prefab.
            mods[i] = resistant;
        }

        [Fact]
        public void BlankGliderListIsDisabled()
        {
            // ValheimGliders.dll is loaded, so the fix reports disabled because the glider list is
            // only spaces, not because the mod is missing.
            string output = World.RunHost(new[] { "Jotunn.dll", "ValsaNor.dll", "ValheimGliders.dll" }, "[ValheimGliders]\nFrostResistantGliders =   \n");
            Assert.Contains("Gliders: wolf glider cold: disabled in config", output);
        }
    }
}
