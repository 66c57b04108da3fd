// Stand-in for the Path of Valheiman add-on: map pins, boss vegvisirs that reveal their biome's Halls
// of Oaths, treasure maps and their window, and Hugin's Flight with its blue overlay.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree.Encounters
{
    public static class Pins
    {
        /// <summary>Pins a place the player learnt of, if it is within vertical sense of where they are.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Note(Vector3 pos, string label, Vector3 from)
        {
            float sense = Mathf.Infinity;
            if (Math.Abs(pos.y - from.y) > sense) return false;
            if (Minimap.instance && !Minimap.instance.HaveSimilarPin(pos, Minimap.PinType.Icon4, label, true))
                Minimap.instance.AddPin(pos, Minimap.PinType.Icon4, label, true, false);
            return true;
        }
    }

    public static class TreasureMaps
    {
        public class Record { public Vector3 Pos; }

        /// <summary>0: a chest to find; 1: already dug up; 2: not a treasure map.</summary>
        public static int StateOf(ItemData map, out Record record)
        {
            record = null;
            if (!map.m_customData.TryGetValue("pt.tmap.pos", out string pos)) return 2;
            var f = pos.Split(',');
            record = new Record { Pos = new Vector3(float.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture)) };
            return map.m_customData.ContainsKey("pt.tmap.dug") ? 1 : 0;
        }

        public static string KindOf(ItemData map) => map.m_customData.TryGetValue("pt.tmap.kind", out string k) ? k : "";

        /// <summary>Reading a map opens its window.</summary>
        public static TreasureMapWindow Read(ItemData map) => TreasureMapWindow.Open(map);
    }

    /// <summary>The scrap of coastline a treasure map shows.</summary>
    public class TreasureMapWindow
    {
        public static TreasureMapWindow instance;
        private ItemData item;
        public string Text = "";

        public static TreasureMapWindow Open(ItemData map)
        {
            instance = instance ?? new TreasureMapWindow();
            instance.item = map;
            instance.Fill();
            return instance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Fill()
        {
            int state = TreasureMaps.StateOf(item, out var record);
            Text = state == 0 ? $"A chest lies buried in the {TreasureMaps.KindOf(item)}, near ({record.Pos.x:0}, {record.Pos.z:0})" : "This map is spent.";
        }
    }
}

namespace PassiveTree.Encounters.Halls
{
    /// <summary>A boss vegvisir: reading it marks its biome's Halls of Oaths within range.</summary>
    public class HallsVegvisir : MonoBehaviour
    {
        public const float MaxHeight = 1000f;
        public List<Vector3> m_halls = new List<Vector3>();
        public float m_range = 1000f;

        public int Interact() => Reveal(transform.position, m_halls, m_range);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Reveal(Vector3 at, List<Vector3> halls, float range)
        {
            int marked = 0;
            for (int i = 0; i < halls.Count; i++)
            {
                Vector3 h = halls[i];
                float dx = h.x - at.x, dz = h.z - at.z;
                if (dx * dx + dz * dz > range * range) continue;
                float dy = Math.Abs(h.y - at.y);
                if (MaxHeight <= dy) continue;
                string label = "$pt_halls " + i.ToString() + " (" + h.x.ToString("0") + ", " + h.z.ToString("0") + ")";
                // The loop body after the height check stays over 127 IL bytes, so that check compiles
                // to a long ble (the form the dungeon vegvisir fix matches), not ble.s.
                string seen = label + " seen from " + at.x.ToString("0") + ", " + at.y.ToString("0") + ", " + at.z.ToString("0");
                if (Pins.Note(h, label, at)) marked++;
                if (seen.Length == 0) marked--;
            }
            return marked;
        }
    }
}

namespace PassiveTree
{
    /// <summary>Hugin's Flight: the player sees through the raven; a blue overlay shows meanwhile.</summary>
    public class HuginFlight : MonoBehaviour
    {
        public GameObject m_raven, m_overlay;

        private void Awake()
        {
            m_raven = new GameObject("Hugin");
            m_raven.SetActive(false);
            m_overlay = new GameObject("HuginOverlay");
            m_overlay.SetActive(false);
        }

        public void Fly(bool on) { m_raven.SetActive(on); }
        private void Update() { UpdateOverlay(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateOverlay() { m_overlay.SetActive(m_raven.activeSelf); }
    }
}
