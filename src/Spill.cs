using System;
using System.Collections.Generic;

namespace TelmeVex.Tarn
{
    /// <summary>
    /// Where the water of a hollow would stand. The ground is sampled on a grid of step metres within radius of a
    /// point. Water poured at the point fills the hollow, lowest ground first, until it finds a way out of the
    /// radius: that is the spill height. The lake stands margin below it, over the cells joined to the point's
    /// cell whose ground is below that level.
    /// </summary>
    internal static class Spill
    {
        internal sealed class Result
        {
            public float SpillHeight, Level, Depth, AreaM2;
            public float MinX, MinZ, MaxX, MaxZ;
            public int WetCells;
        }

        /// <returns>Null only where the water never finds a way out.</returns>
        internal static Result Compute(Func<float, float, float> height, float x, float z, float radius, float step, float margin)
        {
            int k = Math.Max(0, (int)Math.Floor(radius / step));
            int n = 2 * k + 1;
            var h = new float[n * n];
            var inside = new bool[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float dx = (i - k) * step, dz = (j - k) * step;
                    if (dx * dx + dz * dz > radius * radius) continue;
                    inside[j * n + i] = true;
                    h[j * n + i] = height(x + dx, z + dz);
                }
            Func<int, int, bool> In = (i, j) => i >= 0 && j >= 0 && i < n && j < n && inside[j * n + i];
            int[] di = { 1, -1, 0, 0 }, dj = { 0, 0, 1, -1 };

            // The open cells by height, then index, so equal heights stay apart.
            var open = new SortedSet<KeyValuePair<float, int>>(Comparer<KeyValuePair<float, int>>.Create(
                (a, b) => a.Key != b.Key ? a.Key.CompareTo(b.Key) : a.Value.CompareTo(b.Value)));
            var queued = new bool[n * n];
            int start = k * n + k;
            open.Add(new KeyValuePair<float, int>(h[start], start));
            queued[start] = true;
            float water = float.MinValue;
            float? spill = null;
            while (open.Count > 0)
            {
                KeyValuePair<float, int> c = open.Min;
                open.Remove(c);
                // The water stands at the highest ground it has had to cross so far.
                water = Math.Max(water, c.Key);
                int ci = c.Value % n, cj = c.Value / n;
                bool rim = false;
                for (int d = 0; d < 4; d++)
                {
                    int a = ci + di[d], b = cj + dj[d];
                    if (!In(a, b)) { rim = true; continue; }
                    if (queued[b * n + a]) continue;
                    queued[b * n + a] = true;
                    open.Add(new KeyValuePair<float, int>(h[b * n + a], b * n + a));
                }
                // A cell at the edge of the radius lets the water out.
                if (rim) { spill = water; break; }
            }
            if (spill == null) return null;

            var r = new Result { SpillHeight = spill.Value, Level = spill.Value - margin, MinX = x, MaxX = x, MinZ = z, MaxZ = z };
            float lowest = float.MaxValue;
            var wet = new bool[n * n];
            var st = new Stack<int>();
            if (h[start] < r.Level) { wet[start] = true; st.Push(start); }
            while (st.Count > 0)
            {
                int c = st.Pop();
                int ci = c % n, cj = c / n;
                float cx = x + (ci - k) * step, cz = z + (cj - k) * step;
                r.WetCells++;
                r.MinX = Math.Min(r.MinX, cx); r.MaxX = Math.Max(r.MaxX, cx);
                r.MinZ = Math.Min(r.MinZ, cz); r.MaxZ = Math.Max(r.MaxZ, cz);
                lowest = Math.Min(lowest, h[c]);
                for (int d = 0; d < 4; d++)
                {
                    int a = ci + di[d], b = cj + dj[d];
                    if (!In(a, b) || wet[b * n + a] || !(h[b * n + a] < r.Level)) continue;
                    wet[b * n + a] = true;
                    st.Push(b * n + a);
                }
            }
            r.Depth = r.WetCells > 0 ? r.Level - lowest : 0f;
            r.AreaM2 = r.WetCells * step * step;
            return r;
        }
    }
}
