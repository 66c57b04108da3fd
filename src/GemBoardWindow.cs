/*
 * Shows a panel type from another assembly as a draggable, resizable window while the inventory is
 * open. Apply binds the panel's constructor and members by reflection and patches
 * InventoryGui.Update, so all later work runs from that postfix once per frame. The postfix builds
 * the canvas and panel on the first key press, then toggles, places, drags and ticks the panel.
 * Key, PosCfg and SizeCfg must be set before Apply runs. All state is static and shared: one
 * panel, one host, one position and size.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValsaNor
{
    /// <summary>
    /// shows PoV's GemBoardPanel as a free-standing window over the inventory, on its
    /// own canvas, toggled with one key. it can be dragged and resized, and its
    /// position and size are kept in the config.
    /// </summary>
    public static class GemBoardWindow
    {
        public static ConfigEntry<KeyboardShortcut> Key;

        private static Type tPanel;
        private static ConstructorInfo ctor;
        private static MethodInfo mShow, mFit, mTick, mShown, mRoot;
        private static readonly PropertyInfo pMouse = typeof(Input).GetProperty("mousePosition",
            BindingFlags.Public | BindingFlags.Static);
        private static object panel;
        private static GameObject canvasGo;
        private static RectTransform host;
        public static ConfigEntry<Vector2> PosCfg, SizeCfg;
        private static Vector2 pos, size;
        private static bool placed;

        public static string Apply(Assembly pov)
        {
            tPanel = pov.GetType("PassiveTree.Gems.GemBoardPanel", true);
            // Takes the first constructor with exactly three parameters; Build passes host, font
            // and gui in that order.
            ctor = tPanel.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(c => c.GetParameters().Length == 3)
                ?? throw new Exception("GemBoardPanel(RectTransform, font, InventoryGui) missing");
            mShow = tPanel.GetMethod("Show", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(bool) }, null);
            mFit = tPanel.GetMethod("Fit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(Vector2), typeof(Vector2) }, null);
            mTick = tPanel.GetMethod("Tick", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(Player) }, null);
            // GetGetMethod(true) also returns a non-public getter, and a missing property leaves
            // null for the check below.
            mShown = tPanel.GetProperty("Shown", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true);
            mRoot = tPanel.GetProperty("Root", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true);
            if (mShow == null || mFit == null || mTick == null || mShown == null || mRoot == null)
                throw new Exception("GemBoardPanel changed");
            // Harmony passes the patched InventoryGui into the postfix's __instance parameter.
            Plugin.Harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Update"),
                postfix: new HarmonyMethod(typeof(GemBoardWindow), "Update"));
            return "applied (key " + Key.Value + ")";
        }

        /// <summary>
        /// Stays false until Build has created the panel.
        /// </summary>
        private static bool Shown => panel != null && (bool)mShown.Invoke(panel, null);

        /// <summary>
        /// the panel gets its own overlay canvas with a scaler and a raycaster, so it
        /// renders and takes clicks over the whole screen without sitting inside
        /// whatever panel happens to be open
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            canvasGo = new GameObject("LMF Skill board");
            // Kept across scene loads, because Build only runs while panel is null.
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);
            var canvasType = Type.GetType("UnityEngine.Canvas, UnityEngine.UIModule");
            var scalerType = AccessTools.TypeByName("UnityEngine.UI.CanvasScaler");
            var raysType = AccessTools.TypeByName("UnityEngine.UI.GraphicRaycaster");
            var canvas = canvasGo.AddComponent(canvasType);
            // Enum value 0 of Canvas.renderMode is ScreenSpaceOverlay, and value 1 of uiScaleMode
            // below is ScaleWithScreenSize; matchWidthOrHeight 1 scales by height.
            canvasType.GetProperty("renderMode").SetValue(canvas, Enum.ToObject(
                canvasType.GetProperty("renderMode").PropertyType, 0));
            canvasType.GetProperty("sortingOrder").SetValue(canvas, 5000);
            var scaler = canvasGo.AddComponent(scalerType);
            scalerType.GetProperty("uiScaleMode").SetValue(scaler, Enum.ToObject(
                scalerType.GetProperty("uiScaleMode").PropertyType, 1));
            scalerType.GetProperty("referenceResolution").SetValue(scaler, new Vector2(1920, 1080));
            scalerType.GetProperty("matchWidthOrHeight").SetValue(scaler, 1f);
            canvasGo.AddComponent(raysType);
            var hostGo = new GameObject("Host", typeof(RectTransform));
            host = hostGo.GetComponent<RectTransform>();
            host.SetParent(canvasGo.transform, false);
            host.anchorMin = Vector2.zero; host.anchorMax = Vector2.one;
            host.offsetMin = Vector2.zero; host.offsetMax = Vector2.zero;
            hostGo.layer = gui.gameObject.layer;
            // borrow the font of the inventory's own labels
            object font = null;
            var tmp = AccessTools.TypeByName("TMPro.TMP_Text");
            // Passing true also searches inactive children; when no label is found, a null font
            // goes to the constructor.
            var any = gui.GetComponentInChildren(tmp, true);
            if (any != null) font = tmp.GetProperty("font").GetValue(any);
            panel = ctor.Invoke(new object[] { host, font, gui });
        }

        /// <summary>
        /// Canvas units per screen pixel under the scaler; falls back to 1 so Drag never divides by
        /// zero.
        /// </summary>
        private static float Scale => host != null && host.lossyScale.x > 0.0001f ? host.lossyScale.x : 1f;
        private static void Clamp()
        {
            // A host not yet laid out has zero size, so the scaler's 1920x1080 reference stands
            // in.
            float W = host.rect.width > 0 ? host.rect.width : 1920f, H = host.rect.height > 0 ? host.rect.height : 1080f;
            size.x = Mathf.Clamp(size.x, 420f, Mathf.Max(420f, W)); size.y = Mathf.Clamp(size.y, 420f, Mathf.Max(420f, H));
            // y runs downward as negative values. With W 1920 and H 1080, x stays within 0..1800
            // and y within -1000..0, so part of the window stays on screen.
            pos.x = Mathf.Clamp(pos.x, 0, Mathf.Max(0, W - 120)); pos.y = Mathf.Clamp(pos.y, -Mathf.Max(0, H - 80), 0);
        }

        // First placement: the last saved position, else near the top right.
        private static void Place()
        {
            // placed is never reset, so later calls keep the in-memory pos and size.
            if (!placed)
            {
                placed = true;
                size = SizeCfg.Value;
                pos = PosCfg.Value;
                // A negative saved x picks the default spot. With W 1920 and a width of 600, x
                // becomes 1260.
                if (pos.x < 0) { var W = host.rect.width > 0 ? host.rect.width : 1920f; pos = new Vector2(W - size.x - 60, -180); }
            }
            Clamp();
            // Runs on every placement and on every drag frame, so the panel follows pos and size.
            mFit.Invoke(panel, new object[] { pos, size });
        }

        // Drag the top bar to move, the corner grip at the bottom right to resize. A
        // drag lasts until the button comes up; then position and size are saved.
        private static Vector2 grabMouse, grabPos, grabSize;
        private static int grab; // 0 none, 1 move, 2 resize
        private static void Drag()
        {
            // Hit tests use the panel's root rect, not the full-screen host.
            var root = (RectTransform)mRoot.Invoke(panel, null);
            if (root == null) return;
            var m3 = (Vector3)pMouse.GetValue(null, null);
            var m = new Vector2(m3.x, m3.y);
            if (grab == 0 && Input.GetMouseButtonDown(0))
            {
                var c = new Vector3[4];
                // On an overlay canvas, world corners are screen pixels: c[0] is bottom-left and
                // c[2] is top-right, matching the mouse position.
                root.GetWorldCorners(c);
                float s = Scale;
                bool inside = m.x >= c[0].x && m.x <= c[2].x && m.y >= c[0].y && m.y <= c[2].y;
                // The resize grip is a 34-unit square at the bottom-right corner and is tested
                // first; the move bar is the top 64 units.
                if (inside && m.x >= c[2].x - 34 * s && m.y <= c[0].y + 34 * s) grab = 2;
                else if (inside && m.y >= c[2].y - 64 * s) grab = 1;
                // Snapshot taken at the press, so each frame applies the total offset from the
                // start of the drag.
                if (grab != 0) { grabMouse = m; grabPos = pos; grabSize = size; }
            }
            if (grab == 0) return;
            if (!Input.GetMouseButton(0)) { grab = 0; PosCfg.Value = pos; SizeCfg.Value = size; return; }
            // Converts pixels to canvas units: at scale 0.5, a 100-pixel move is 200 units.
            var d = (m - grabMouse) / Scale;
            if (grab == 1) pos = grabPos + d;
            else size = new Vector2(grabSize.x + d.x, grabSize.y - d.y);
            Place();
        }

        public static void Update(InventoryGui __instance)
        {
            try
            {
                bool open = InventoryGui.IsVisible();
                // The panel is hidden as soon as the inventory closes, and the key only works
                // while the inventory is open.
                if (!open) { if (Shown) mShow.Invoke(panel, new object[] { false }); return; }
                if (Key.Value.IsDown())
                {
                    if (panel == null) Build(__instance);
                    // The new state is read from the panel itself, so the toggle follows its real
                    // visibility.
                    bool on = !Shown;
                    mShow.Invoke(panel, new object[] { on });
                    if (on) Place();
                }
                if (Shown) Drag();
                if (Shown && Player.m_localPlayer != null) mTick.Invoke(panel, new object[] { Player.m_localPlayer });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Skill board window: " + e.Message);
                // Hiding the panel stops Drag and Tick from running again on later frames until
                // the key is pressed.
                try { if (panel != null) mShow.Invoke(panel, new object[] { false }); } catch { }
            }
        }
    }
}
