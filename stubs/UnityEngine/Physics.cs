// Stand-in for the Unity engine: layers, box colliders and line casts against them, and the
// graphics device (Null when started with -nographics or -batchmode, as a dedicated server is).
using System;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        // layer index -> name; empty entries are unnamed layers
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_net", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
            "blocker", "pathblocker", "viewblock", "character_noenv", "vehicle",
        };

        public static int NameToLayer(string layerName) =>
            string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal virtual bool Crosses(Vector3 a, Vector3 b) => false;
    }

    /// <summary>An axis-aligned box around the transform's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // slab test of the segment a-b against the box
        internal override bool Crosses(Vector3 a, Vector3 b)
        {
            Vector3 mid = transform.position + center, half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            float[] lo = { mid.x - half.x, mid.y - half.y, mid.z - half.z }, hi = { mid.x + half.x, mid.y + half.y, mid.z + half.z };
            float[] p = { a.x, a.y, a.z }, d = { b.x - a.x, b.y - a.y, b.z - a.z };
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (p[i] < lo[i] || p[i] > hi[i]) return false; continue; }
                float u = (lo[i] - p[i]) / d[i], v = (hi[i] - p[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(u, v));
                t1 = Math.Min(t1, Math.Max(u, v));
                if (t0 > t1) return false;
            }
            return true;
        }
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Object.FindObjectsOfType<Collider>().Any(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Crosses(start, end));
    }

    public static class SystemInfo
    {
        /// <summary>Null when the process was started headless; a test may set it.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } =
            Environment.GetCommandLineArgs().Any(a => a == "-nographics" || a == "-batchmode")
                ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
