/*
 * Draws lakes onto the minimap by editing the height and forest-mask textures it reads water from.
 * Paint reads those private fields through cached Harmony field refs, then for each lake
 * flood-fills from the lowest pixel near its centre across connected pixels lower than the lake's
 * level, and writes all changes back in one pass. Two Harmony postfixes set the shared Dirty flag
 * after a map is generated or loaded; Paint itself never clears it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelmeVex.Tarn
{
    internal static class MapLakes
    {
        internal static bool Dirty;
        private static AccessTools.FieldRef<Minimap, Texture2D> _height, _mask;
        private const float Sea = 30f;       // painted lake pixels go below this height
        private static bool _warned;

        /// Carve each lake out of the map textures the map draws its water from.
        /// The height is lowered below 30 and the forest-mask pixel cleared.
        internal static void Paint(IEnumerable<Plugin.Lake> lakes)
        {
            var mm = Minimap.instance;
            if (mm == null) return;
            try
            {
                // Each ref is resolved once and cached; if either fails, Paint returns early and
                // logs only the first time.
                if (_height == null) _height = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_heightTexture");
                if (_mask == null) _mask = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_forestMaskTexture");
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogError("Minimap.m_heightTexture / m_forestMaskTexture did not resolve (" + e.Message + "): Valheim's API moved; lakes stay off the map"); }
                return;
            }
            var hTex = _height(mm);
            var mTex = _mask(mm);
            if (hTex == null || mTex == null) return;

            int size = mm.m_textureSize;
            float px = mm.m_pixelSize;
            int half = size / 2;
            // These are copies: nothing reaches the map until SetPixels and Apply at the end.
            var h = hTex.GetPixels(); var m = mTex.GetPixels();
            if (h.Length != size * size || m.Length != size * size)
            { Plugin.Log.LogWarning("map textures are not the size the map says: lakes stay off the map"); return; }

            int painted = 0, drawn = 0;
            var st = new Stack<int>();
            // Maps a world coordinate to a texture index, with the origin at the centre. With size
            // 2048 and px 12, half is 1024 and wx 0 gives floor(-0.5 + 1024 + 0.5) = 1024. Z gives
            // the row i and X the column j.
            Func<float, int> pixel = wx => Mathf.FloorToInt((wx - px / 2f) / px + half + 0.5f);
            foreach (var lake in lakes)
            {
                // Search box: the lake's extent plus two pixels.
                int i0 = Mathf.Max(0, pixel(lake.MinZ) - 2), i1 = Mathf.Min(size - 1, pixel(lake.MaxZ) + 2);
                int j0 = Mathf.Max(0, pixel(lake.MinX) - 2), j1 = Mathf.Min(size - 1, pixel(lake.MaxX) + 2);
                var seen = new HashSet<int>();
                Action<int, int> visit = (i, j) =>
                {
                    if (i < i0 || i > i1 || j < j0 || j > j1) return;
                    int idx = i * size + j;
                    // Pixels already below Sea are refused, so pixels painted for an earlier lake
                    // are not filled again.
                    if (seen.Contains(idx) || !(h[idx].r < lake.Level) || h[idx].r < Sea) return;
                    seen.Add(idx); st.Push(idx);
                };
                // The point may not be water on the map either.
                int ci = Mathf.Clamp(pixel(lake.Z), i0, i1), cj = Mathf.Clamp(pixel(lake.X), j0, j1), si = ci, sj = cj;
                float best = float.MaxValue;
                // The centre pixel may sit above the lake level on the coarse map, so the lowest
                // pixel in the 5x5 patch around it seeds the fill.
                for (int di = -2; di <= 2; di++)
                    for (int dj = -2; dj <= 2; dj++)
                    {
                        int i = ci + di, j = cj + dj;
                        if (i < i0 || i > i1 || j < j0 || j > j1) continue;
                        float v = h[i * size + j].r;
                        if (v < best) { best = v; si = i; sj = j; }
                    }
                if (!(best < lake.Level)) continue;   // nothing of it shows on the map

                // st is shared by all lakes but is always empty again once the loop below ends.
                st.Push(si * size + sj); seen.Add(si * size + sj);
                int n = 0;
                while (st.Count > 0)
                {
                    int c = st.Pop(); int i = c / size, j = c % size;
                    // Depth is at least 1, so a painted pixel ends at or below 29: level 34 over
                    // height 33.5 gives 29, over height 31 gives 27.
                    float depth = Mathf.Max(1f, lake.Level - h[c].r);
                    h[c].r = Sea - depth; m[c] = new Color(0f, 0f, 0f, 0f);
                    n++;
                    visit(i + 1, j); visit(i - 1, j); visit(i, j + 1); visit(i, j - 1);
                }
                painted += n; drawn++;
            }
            hTex.SetPixels(h); hTex.Apply();
            mTex.SetPixels(m); mTex.Apply();
            Plugin.Log.LogInfo($"map: {drawn} lake(s) drawn as water, {painted} pixel(s) of {px:0} m");
        }
    }

    // When a new map is generated or one is loaded from disk: repaint afterwards.
    [HarmonyPatch(typeof(Minimap), "GenerateWorldMap")]
    internal static class Patch_MapGenerated
    {
        private static void Postfix() => MapLakes.Dirty = true;
    }

    [HarmonyPatch(typeof(Minimap), "TryLoadMinimapTextureData")]
    internal static class Patch_MapLoaded
    {
        /// <summary>
        /// Only a successful load marks the map for a repaint.
        /// </summary>
        private static void Postfix(bool __result) { if (__result) MapLakes.Dirty = true; }
    }
}
