// Stand-in for Unity's UI: a canvas covers the screen (its rect is the screen size over its scale
// factor, its scale the scale factor), a canvas scaler sets that factor from the screen size, and
// TextMeshPro labels carry a font.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        private float factor = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get => factor; set { factor = value; Layout(); } }

        private void Awake()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
            Layout();
        }

        private void Update() { Layout(); }

        private void Layout()
        {
            var rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(Screen.width / factor, Screen.height / factor);
            rt.localScale = new Vector3(factor, factor, factor);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        private ScaleMode mode;
        private Vector2 reference = new Vector2(800f, 600f);
        private float match;

        public ScaleMode uiScaleMode { get => mode; set { mode = value; Apply(); } }
        public Vector2 referenceResolution { get => reference; set { reference = value; Apply(); } }
        public float matchWidthOrHeight { get => match; set { match = value; Apply(); } }

        private void Update() { Apply(); }

        /// <summary>With ScaleWithScreenSize the factor blends the width and height ratios (in log space).</summary>
        private void Apply()
        {
            var canvas = GetComponent<Canvas>();
            if (!canvas) return;
            if (mode != ScaleMode.ScaleWithScreenSize) { canvas.scaleFactor = 1f; return; }
            double w = Math.Log(Screen.width / reference.x, 2), h = Math.Log(Screen.height / reference.y, 2);
            canvas.scaleFactor = (float)Math.Pow(2, w + (h - w) * match);
        }
    }

    /// <summary>Lets the canvas take clicks.</summary>
    public class GraphicRaycaster : Behaviour
    {
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : UnityEngine.Behaviour
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
    }
}
