using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelmeVex.Tarn
{
    /// Which cells of a lake's footprint are wet, and how the engine sees them.
    /// Sampled a row at a time: the generator's own height probe is what defines the lake.
    internal sealed class LakeShape
    {
        public readonly Plugin.Lake L;
        public readonly float X0, Z0;       // world position of cell (0,0), i.e. cell centres
        public readonly int Nx, Nz;
        public readonly float[] H;          // generator height, filled row by row
        public bool[] Wet;                  // the body, flood-filled from its point
        public bool[] Mask;                 // Wet dilated by one cell: what the engine wets
        public int WetCells;
        public bool TouchedEdge;            // flood reached the footprint's edge: open water
        public string Failed;

        private int _row;

        internal const float Step = 4f;     // metres per cell
        internal const float Edge = 12f;    // footprint margin around the lake's own x/z

        public LakeShape(Plugin.Lake l)
        {
            L = l;
            X0 = l.MinX - Edge;
            Z0 = l.MinZ - Edge;
            // Cells run from MinX-12 to at least MaxX+12, and the +1 counts both ends. MinX 100
            // and MaxX 140 give X0 88 and (152-88)/4+1 = 17 columns.
            Nx = Mathf.CeilToInt((l.MaxX + Edge - X0) / Step) + 1;
            Nz = Mathf.CeilToInt((l.MaxZ + Edge - Z0) / Step) + 1;
            H = new float[Nx * Nz];
        }

        public float Cx(int i) => X0 + i * Step;
        public float Cz(int j) => Z0 + j * Step;

        public bool Sampled => _row >= Nz;
        /// <summary>
        /// Done becomes true after Flood either succeeds or fails; Sampled alone does not imply it.
        /// </summary>
        public bool Done => Wet != null || Failed != null;

        /// Sample one row of the grid. False once every row is sampled.
        public bool SampleRow(WorldGenerator wg)
        {
            if (_row >= Nz) return false;
            for (int i = 0; i < Nx; i++)
                H[_row * Nx + i] = wg.GetHeight(Cx(i), Cz(_row));
            _row++;
            return true;
        }

        public void Complete(WorldGenerator wg)
        {
            // Rows not yet sampled are filled first, so Flood reads a full H. A lake already
            // flooded or failed is left as it is.
            while (SampleRow(wg)) { }
            if (!Done) Flood();
        }

        public bool Flood()
        {
            float level = L.Level;

            // The point may land on a dry cell: fall back to the lowest cell within three of it.
            int sx = Mathf.Clamp(Mathf.RoundToInt((L.X - X0) / Step), 0, Nx - 1);
            int sz = Mathf.Clamp(Mathf.RoundToInt((L.Z - Z0) / Step), 0, Nz - 1);
            // Written as !(h < level), so a NaN height counts as dry, here and in the flood.
            if (!(H[sz * Nx + sx] < level))
            {
                float best = float.MaxValue; int bi = sx, bj = sz;
                // The window is 7×7 cells, 12 m each way, clipped to the grid. The start cell lies
                // inside it, so best always ends as a real height.
                for (int dj = -3; dj <= 3; dj++)
                    for (int di = -3; di <= 3; di++)
                    {
                        int a = sx + di, b = sz + dj;
                        if (a < 0 || b < 0 || a >= Nx || b >= Nz) continue;
                        if (H[b * Nx + a] < best) { best = H[b * Nx + a]; bi = a; bj = b; }
                    }
                sx = bi; sz = bj;
                // Even the lowest nearby cell is at or above the level, so the lake fails and Wet
                // stays null.
                if (!(best < level))
                {
                    Failed = string.Format("its point ({0:0}, {1:0}) is dry: ground {2:0.0} m, level {3:0.0} m",
                        L.X, L.Z, best, level);
                    return false;
                }
            }

            var wet = new bool[Nx * Nz];
            var st = new Stack<int>();
            Action<int, int> push = (i, j) =>
            {
                if (i < 0 || j < 0 || i >= Nx || j >= Nz) return;
                int idx = j * Nx + i;
                // Only cells strictly below the level join. Marking a cell wet when it is pushed
                // keeps it on the stack at most once.
                if (wet[idx] || !(H[idx] < level)) return;
                wet[idx] = true; st.Push(idx);
            };
            int start = sz * Nx + sx;
            st.Push(start); wet[start] = true;
            int count = 0; bool edge = false;
            while (st.Count > 0)
            {
                // count ends as the number of wet cells, the start cell included.
                int c = st.Pop(); count++;
                int i = c % Nx, j = c / Nx;
                // Any wet cell on the border means the water may run on past the footprint.
                // TouchedEdge reports this, but the fill still stops at the grid.
                if (i == 0 || j == 0 || i == Nx - 1 || j == Nz - 1) edge = true;
                push(i + 1, j); push(i - 1, j); push(i, j + 1); push(i, j - 1);
            }

            // Dilate the body by one cell so its edge wets too.
            var mask = new bool[Nx * Nz];
            // This is a 3×3 dilation with diagonals included: a lone wet cell marks 9 mask cells,
            // fewer at the grid's edge.
            for (int j = 0; j < Nz; j++)
                for (int i = 0; i < Nx; i++)
                    if (wet[j * Nx + i])
                        for (int dj = -1; dj <= 1; dj++)
                            for (int di = -1; di <= 1; di++)
                            {
                                int a = i + di, b = j + dj;
                                if (a >= 0 && b >= 0 && a < Nx && b < Nz) mask[b * Nx + a] = true;
                            }

            // Wet is assigned last because Done reads it, so the other results are in place by the
            // time Done turns true.
            WetCells = count; TouchedEdge = edge; Mask = mask; Wet = wet;
            return true;
        }

        /// Is (x,z) within `pad` metres of a wet body cell?
        public bool InBed(float x, float z, float pad)
        {
            // The cell range is widened by pad each way, then each cell is tested with strict < on
            // both axes. That makes a square of side 2·pad round the point, not a circle, and with
            // pad 0 nothing matches. Wet must be set, so call this only after a successful Flood.
            int i0 = Mathf.Max(0, Mathf.FloorToInt((x - pad - X0) / Step));
            int i1 = Mathf.Min(Nx - 1, Mathf.CeilToInt((x + pad - X0) / Step));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((z - pad - Z0) / Step));
            int j1 = Mathf.Min(Nz - 1, Mathf.CeilToInt((z + pad - Z0) / Step));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                    if (Wet[j * Nx + i] && Mathf.Abs(x - Cx(i)) < pad && Mathf.Abs(z - Cz(j)) < pad) return true;
            return false;
        }

        /// Would the engine wet (x,z)? Looks up the cell nearest the point in the mask.
        public bool InMask(float x, float z)
        {
            // This rounds to the nearest cell centre, and points outside the grid are never wet.
            // Mask must be set.
            int i = Mathf.RoundToInt((x - X0) / Step);
            int j = Mathf.RoundToInt((z - Z0) / Step);
            return i >= 0 && j >= 0 && i < Nx && j < Nz && Mask[j * Nx + i];
        }
    }
}
