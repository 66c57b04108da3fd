// Stand-in for the ItemDrawers add-on: drawers, containers that hold one assigned item (its prefab
// name in the drawer's ZDO under "Prefab"), and the auto-pickup that pulls that item off the ground.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ItemDrawers
{
    [BepInPlugin("com.rossdwest.itemdrawers", "ItemDrawers", "0.5.9")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            DontDestroyOnLoad(new GameObject("ItemDrawers").AddComponent<Game.DrawerManager>().gameObject);
        }
    }
}

namespace ItemDrawers.Game
{
    public class DrawerComponent : Container
    {
        public float m_pickupRange = 5f;

        /// <summary>The prefab name of the drawer's item; empty until the player assigns one.</summary>
        public string Item => m_nview.GetZDO().GetString("Prefab", "");
        public void Assign(string prefab) { m_nview.GetZDO().Set("Prefab", prefab); }
        public int Amount => m_inventory.GetAllItems().Sum(i => i.m_stack);
    }

    public class DrawerManager : MonoBehaviour
    {
        public float m_interval = 0.5f;
        private float m_next;

        private void Update()
        {
            if (Time.time < m_next) return;
            m_next = Time.time + m_interval;
            RunAutoPickup(Object.FindObjectsOfType<ItemDrop>().ToList());
        }

        private static DrawerComponent DrawerFor(DrawerComponent[] drawers, ItemDrop item)
        {
            string prefab = Utils.GetPrefabName(item.gameObject);
            foreach (var d in drawers)
                if (d && d.Item == prefab && Vector3.Distance(d.transform.position, item.transform.position) <= d.m_pickupRange) return d;
            return null;
        }

        /// <summary>Each drop next to a drawer assigned to its item goes into that drawer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunAutoPickup(List<ItemDrop> nearby)
        {
            var drawers = Object.FindObjectsOfType<DrawerComponent>();
            for (int i = 0; i < nearby.Count; i++)
            {
                ItemDrop item = nearby[i];
                if (item == null) continue;
                DrawerComponent drawer = DrawerFor(drawers, item);
                if (drawer && drawer.GetInventory().AddItem(item.m_itemData.Clone())) ZNetScene.instance.Destroy(item.gameObject);
            }
        }
    }
}
