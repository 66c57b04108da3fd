// Stand-in for the Path of Valheiman add-on: runes, the Runic Anvil and the Runic Chest. Each keeps
// its stock in its container's ZDO (not in the chest's plain inventory); a change is committed only
// if the stock is still what it was read as.
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree
{
    public static class Runes
    {
        public class Kind
        {
            public string Id;
            /// <summary>Kept in the Runic Chest.</summary>
            public bool Chest;
        }

        public static readonly Kind[] All =
        {
            new Kind { Id = "PT_RuneOfInsight", Chest = true }, new Kind { Id = "PT_RuneOfCorruption", Chest = true },
            new Kind { Id = "PT_RunicPunch", Chest = true }, new Kind { Id = "PT_GreatRuneOfFate", Chest = true },
            new Kind { Id = "PT_RuneOpenGate" },
        };
    }

    public static class RuneChest
    {
        public const string Key = "pt.runevault.v1";

        public class Balance
        {
            public BigInteger Count;
            public ItemData Sample;
            public string Packed;
        }

        /// <summary>The rune kinds the chest holds.</summary>
        public static IEnumerable<Runes.Kind> Slots() => Runes.All.Where(k => k.Chest);
        public static bool Is(Container c) => c && c.GetComponent<Store>();
        public static bool Currency(ItemData item) => item.m_dropPrefab && Slots().Any(k => k.Id == item.m_dropPrefab.name);
        /// <summary>The item's template: what must match for runes to share a balance.</summary>
        public static string Pack(ItemData item) => $"{item.m_dropPrefab.name}|{item.m_quality}|{(item.m_cheated ? 1 : 0)}";
        public static bool SameTemplate(ItemData sample, ItemData item) => Pack(sample) == Pack(item);

        public class Store : MonoBehaviour
        {
            public bool Busy;
            /// <summary>Bumped on each refreshing commit; the chest window redraws on a change.</summary>
            public int Version;
            private ZNetView m_nview;

            private void Awake() { m_nview = GetComponent<ZNetView>(); }
            public bool Damaged => m_nview.GetZDO().GetBool("pt.damaged");

            /// <summary>A copy of the vault: rune prefab to balance.</summary>
            public Dictionary<string, Balance> Copy()
            {
                var stock = new Dictionary<string, Balance>();
                foreach (string e in m_nview.GetZDO().GetString(Key, "").Split(';').Where(e => e.Length > 0))
                {
                    string[] f = e.Split('\t');
                    var sample = new ItemData { m_dropPrefab = ZNetScene.instance.GetPrefab(f[0]), m_quality = int.Parse(f[2].Split('|')[1]), m_cheated = f[2].EndsWith("|1") };
                    stock[f[0]] = new Balance { Count = BigInteger.Parse(f[1]), Packed = f[2], Sample = sample };
                }
                return stock;
            }

            /// <summary>Stores the vault if it is unchanged since before and the chest is not open.</summary>
            public bool Commit(Dictionary<string, Balance> stock, string before, bool refresh)
            {
                if (GetComponent<Container>().IsInUse() || m_nview.GetZDO().GetString(Key, "") != before) return false;
                m_nview.GetZDO().Set(Key, string.Join(";", stock.Select(kv => kv.Key + "\t" + kv.Value.Count + "\t" + kv.Value.Packed)));
                if (refresh) Version++;
                return true;
            }
        }
    }
}

namespace PassiveTree.RunicCraft
{
    public static class Defs
    {
        /// <summary>What the Runic Anvil keeps in stock: glyphs, alloys and azurite dust.</summary>
        public static bool Stockable(string prefab) =>
            prefab.StartsWith("PT_Glyph") || prefab.StartsWith("PT_Alloy") || prefab == "PT_AzuriteDust" || prefab == "PT_DivineAzuriteDust";
    }

    public static class Anvil
    {
        public const string Key = "pt.anvil.stock";

        public static bool Is(Container c) => c && c.GetComponent<Store>();

        public class Store : MonoBehaviour
        {
            public bool Busy;
            private ZNetView m_nview;

            private void Awake() { m_nview = GetComponent<ZNetView>(); }
            public bool Damaged => m_nview.GetZDO().GetBool("pt.damaged");
            /// <summary>The stock as saved: "prefab:count" entries.</summary>
            public string Raw => m_nview.GetZDO().GetString(Key, "");

            public Dictionary<string, long> Copy() =>
                Raw.Split(',').Where(e => e.Length > 0).Select(e => e.Split(':')).ToDictionary(f => f[0], f => long.Parse(f[1]));

            /// <summary>Stores the stock if it is unchanged since before.</summary>
            public bool Commit(Dictionary<string, long> stock, string before)
            {
                if (Raw != before) return false;
                m_nview.GetZDO().Set(Key, string.Join(",", stock.Select(kv => kv.Key + ":" + kv.Value)));
                return true;
            }
        }
    }
}
