// Stand-in for the Path of Valheiman add-on: its windows (the skill-gem board, and the Halls merchant,
// Book of the Halls and Runic Anvil windows that live in the crafting panel) and its equipment cells.
using System.Linq;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree.Gems
{
    /// <summary>The passive tree's skill-gem board, drawn in a box under its host.</summary>
    public class GemBoardPanel
    {
        private readonly RectTransform root;
        public readonly object Font;
        public string Points = "";

        public GemBoardPanel(RectTransform host, object font, InventoryGui gui)
        {
            root = new GameObject("GemBoard", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(host, false);
            root.gameObject.layer = gui.gameObject.layer;
            root.gameObject.SetActive(false);
            Font = font;
        }

        public bool Shown => root.gameObject.activeSelf;
        public RectTransform Root => root;
        public void Show(bool on) { root.gameObject.SetActive(on); }

        /// <summary>Places the board: pos is its top-left corner from the screen's top-left, y down negative.</summary>
        public void Fit(Vector2 pos, Vector2 size)
        {
            root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
            root.offsetMin = new Vector2(pos.x, pos.y - size.y);
            root.offsetMax = new Vector2(pos.x + size.x, pos.y);
        }

        public void Tick(Player p) { Points = Tree.TotalPoints(p) - Tree.Learnt(p).Count + " points to spend"; }
    }
}

namespace PassiveTree.Encounters.HallMaps
{
    public static class HallMapShopWindow { public static bool IsOpen { get; set; } }
    public static class HallMapWindow { public static bool IsOpen { get; set; } }
}

namespace PassiveTree.UI
{
    public static class RunicAnvilWindow { public static bool Visible { get; set; } }
}

namespace Valheiman.Api
{
    /// <summary>PoV's equipment cells: an item worn in one carries the cell's id.</summary>
    public static class Equipment
    {
        public const string Key = "pt.cell";

        public static ItemData ItemIn(Player p, string cellId) =>
            p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue(Key, out string c) && c == cellId);

        public static void Wear(Player p, string cellId, ItemData item) { item.m_customData[Key] = cellId; }
    }
}
