/*
 * Buckets integer indices into square cells on the XZ plane, so Query returns the indices in every
 * cell overlapping the square from x−r to x+r; this may include some indices farther than r.
 * Points with NaN, infinite or huge coordinates go to a loose list that every query returns, and
 * Clear returns cell lists to a pool for reuse.
 */
using System;
using System.Collections.Generic;

namespace ValsaNor
{
    public sealed class XZGrid
    {
        private readonly float cell;
        private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        private readonly Stack<List<int>> pool = new Stack<List<int>>();
        private readonly List<int> loose = new List<int>();
        private int count;
        private const int MaxSpan = 64;

        public XZGrid(float cell) { this.cell = cell; }

        private static bool Ok(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 1e7f; }
        /// <summary>
        /// Floor keeps negative coordinates in the right cell: x of −1 with a cell size of 4 gives
        /// −1, not 0.
        /// </summary>
        private int C(float v) { return (int)Math.Floor(v / cell); }
        /// <summary>
        /// The uint cast stops a negative b from sign-extending over the high half that holds a.
        /// </summary>
        private static long Key(int a, int b) { return ((long)a << 32) ^ (uint)b; }

        public void Clear()
        {
            foreach (var l in cells.Values) { l.Clear(); pool.Push(l); }
            cells.Clear(); loose.Clear(); count = 0;
        }

        public void Add(int idx, float x, float z)
        {
            count++;
            if (!Ok(x) || !Ok(z)) { loose.Add(idx); return; }
            var k = Key(C(x), C(z));
            List<int> l;
            if (!cells.TryGetValue(k, out l)) { l = pool.Count > 0 ? pool.Pop() : new List<int>(); cells[k] = l; }
            l.Add(idx);
        }

        public void Query(float x, float z, float r, List<int> into)
        {
            into.Clear();
            // A square that is too wide falls back to all indices. For example, with cell 2 and r
            // 63, 2·63/2+2 = 65, which exceeds 64.
            if (!Ok(x) || !Ok(z) || !Ok(r) || r < 0 || 2f * r / cell + 2f > MaxSpan) { All(into); return; }
            var x0 = C(x - r);
            var x1 = C(x + r);
            var z0 = C(z - r);
            var z1 = C(z + r);
            for (int i = x0; i <= x1; i++)
                for (int j = z0; j <= z1; j++)
                {
                    List<int> l;
                    if (cells.TryGetValue(Key(i, j), out l)) into.AddRange(l);
                }
            into.AddRange(loose);
        }

        private void All(List<int> into)
        {
            foreach (var l in cells.Values) into.AddRange(l);
            into.AddRange(loose);
        }
    }
}
