/*
 * Runs console commands through World.Type, which gives back the lines a command printed, and
 * checks both that text and the world afterwards. Pickables and graves are placed a set distance
 * along z from the local player, so the radius rules can be traced exactly. The tests change
 * shared statics (Player.m_localPlayer, ZNet.instance.m_isServer, ZRoutedRpc.instance, the
 * player's custom data and the MonoUpdaters list) and restore them in finally blocks or right
 * after use.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace ValsaNor.Tests
{
    public class ConsoleTests
    {
        public ConsoleTests() => World.Start();

        /// <summary>
        /// A point z metres from the local player along the world z axis, so its distance to the
        /// player equals z.
        /// </summary>
        private static Vector3 Near(float z) => Player.m_localPlayer.transform.position + new Vector3(0, 0, z);

        private static GameObject Pickable(string name, float z, string item = null)
        {
            // The ZNetView gives the object a ZDO when it wakes, which lets a test check that
            // removal takes the ZDO too.
            var go = World.Spawn(name, Near(z), typeof(ZNetView), typeof(Pickable));
            // When item is given, the pickable's item prefab is a bare object of that name.
            if (item != null) go.GetComponent<Pickable>().m_itemPrefab = new GameObject(item);
            return go;
        }

        [Fact]
        public void RemovePickablesRemovesMatchingOnesInRange()
        {
            // Crabs stand at 5 m and 40 m and a raspberry bush at 8 m. With radius 30 only the
            // near crab goes, and CRAB is echoed as crab, so matching ignores case.
            GameObject crab = Pickable("Pickable_Crab(Clone)", 5), bush = Pickable("RaspberryBush(Clone)", 8, "Raspberry"), far = Pickable("Pickable_Crab(Clone)", 40);
            var zdo = crab.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(new[] { "Removed 1 pickable(s) matching 'crab' within 30 m." }, World.Type("lynx_removepickables CRAB 30"));
            Assert.False(crab);
            // Removal takes the ZDO out of ZDOMan as well, not only the GameObject.
            Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
            Assert.True(bush && far);
            // Without a radius the default of 20 m is used, which reaches the bush at 8 m.
            Assert.Equal(new[] { "Removed 1 pickable(s) matching 'berry' within 20 m." }, World.Type("lynx_removepickables berry"));
            Assert.False(bush);
            // The crab at 40 m is destroyed by hand so it does not stay near the player after this
            // test.
            Object.Destroy(far);
        }

        [Fact]
        public void RemovePickablesChecksItsInput()
        {
            Assert.Equal(new[] { "Usage: lynx_removepickables <name> [radius=20]   e.g. lynx_removepickables crab 30" }, World.Type("lynx_removepickables"));
            // A radius of 0.5 is reported as 1 m.
            Assert.Equal(new[] { "Removed 0 pickable(s) matching 'crab' within 1 m." }, World.Type("lynx_removepickables crab 0.5"));
            var player = Player.m_localPlayer;
            // With no local player the command only prints No player.; the player is put back in
            // finally because the field is static.
            Player.m_localPlayer = null;
            try { Assert.Equal(new[] { "No player." }, World.Type("lynx_removepickables crab")); }
            finally { Player.m_localPlayer = player; }
        }

        [Fact]
        public void RemoveGravesTakesOwnCompanionsAndAllOnlyForAdmins()
        {
            long me = Player.m_localPlayer.GetPlayerID();
            var mine = Resurrection.PlaceGrave(Near(3), me, "Bjorn");
            var theirs = Resurrection.PlaceGrave(Near(5), 222, "Sigrid");
            var farMine = Resurrection.PlaceGrave(Near(50), me, "Ulf");
            // Default radius 10 m: the own grave at 3 m goes, the other player's grave at 5 m is
            // counted as left, and the own grave at 50 m is out of range.
            Assert.Equal(new[] { "Removed 1 companion grave(s) within 10 m; left 1 belonging to other players (add 'all' to include them)." }, World.Type("lynx_removegraves"));
            Assert.False(mine);
            // As a client with an empty admin list, LocalPlayerIsAdminOrHost is false, so all is
            // refused and nothing is removed.
            ZNet.instance.m_isServer = false;
            try
            {
                Assert.Equal(new[] { "'all' is for server admins (adminlist.txt) or the host. Without it, only your own companions' graves are removed." },
                    World.Type("lynx_removegraves all 60"));
                Assert.True(theirs && farMine);
            }
            finally { ZNet.instance.m_isServer = true; }
            // As host, all and the radius may come in either order; 500 is reported as 200 m,
            // which still covers the graves at 5 m and 50 m.
            Assert.Equal(new[] { "Removed 2 companion grave(s) within 200 m." }, World.Type("lynx_removegraves 500 all"));
            Assert.False(theirs || farMine);
        }

        [Fact]
        public void PovLevelsListsThisPlayerAndThePeersReplies()
        {
            var player = Player.m_localPlayer;
            // Level 7 with four nodes learned gives the expected 7 points, 4 spent and 3 unspent.
            player.m_customData["pt.level"] = "7";
            foreach (string node in new[] { "Vigor", "Haste", "Greed", "Reach" }) Assert.True(Tree.Learn(player, node));
            // A second peer with id 42 joins the static peer list and answers the request by
            // sending a reply straight back to the sender.
            var peer = new ZRoutedRpc(42);
            peer.Register("LMF_PovLvlReq", sender => peer.InvokeRoutedRPC(sender, "LMF_PovLvlRep", "Astrid\u00015\u00017\u00012"));
            try
            {
                Assert.Equal(new[]
                {
                    "Gunnar: level 7, 7 points (4 spent, 3 unspent)",
                    "Asking the other players… (replies appear below; players without ValsaNor 1.12.0+ won't answer)",
                    "Astrid: level 5, 9 points (7 spent, 2 unspent)",
                }, World.Type("lynx_povlevels"));
                var rpc = ZRoutedRpc.instance;
                // Without ZRoutedRpc.instance the last line printed is the not-connected message;
                // the instance is restored in finally.
                ZRoutedRpc.instance = null;
                try { Assert.Equal("Not connected to a world.", World.Type("lynx_povlevels").Last()); }
                finally { ZRoutedRpc.instance = rpc; }
            }
            finally { player.m_customData.Remove("pt.level"); player.m_customData.Remove("pt.nodes"); }
        }

        /// <summary>An updater list entry that makes a few frames slow.</summary>
        private class Stall : IMonoUpdater
        {
            /// <summary>
            /// The first three fixed updates each sleep 40 ms, twice the 20 ms limit; after that
            /// the entry costs nothing.
            /// </summary>
            public int frames = 3;
            public void CustomFixedUpdate(float fixedDeltaTime) { if (frames-- > 0) Thread.Sleep(40); }
            public void CustomUpdate(float deltaTime, float time) { }
            public void CustomLateUpdate(float deltaTime) { }
        }

        [Fact]
        public void ProfileLogsSlowFramesAndTheirTopCosts()
        {
            // An unknown type name is reported, and the log must still show a recording of 5 s
            // that logs frames over 20 ms.
            Assert.Contains("No type named 'NoSuchType' found.", World.Type("lynx_profile 1 1 NoSuchType"));
            Assert.Contains(World.Log(), l => l.Contains("[Profile] Recording for 5 s (") && l.EndsWith("logging frames over 20 ms. Stand where it freezes."));
            var stall = new Stall();
            MonoUpdaters.s_updaters.Add(stall);
            // Frames run for 5.5 s of real time, 1 ms apart, so the 5 s recording ends and logs
            // its summary; the stall is removed right after.
            var log = World.LogDuring(() => { var sw = Stopwatch.StartNew(); while (sw.Elapsed.TotalSeconds < 5.5) { Engine.Frame(); Thread.Sleep(1); } });
            MonoUpdaters.s_updaters.Remove(stall);
            Assert.Contains(log, l => l.Contains("[Profile] slow frame") && l.Contains("top: Valheim list 'MonoUpdaters.FixedUpdate' (CustomFixedUpdate) 4"));
            // Exactly the three stalled frames must be counted as over 20 ms.
            Assert.Contains(log, l => l.Contains("[Profile] Done: ") && l.Contains(" 3 over 20 ms"));
        }
    }
}
