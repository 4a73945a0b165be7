using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace TelmeVex.Tarn
{
    /// <summary>
    /// The game's water volumes work out how deep they are from the terrain under them or a forced depth, and a
    /// lake's volumes have neither. Hooks on those two steps give a lake's volumes the depth of the lake itself,
    /// and keep the boxes, whose surface is another tile's, off the material.
    /// </summary>
    internal static class WaterAccess
    {
        /// <summary>A lake's trigger boxes: water to swim in, drawn by a tile's surface.</summary>
        internal static readonly HashSet<WaterVolume> CollisionOnly = new HashSet<WaterVolume>();
        private static MethodInfo _detect, _setup;
        private static bool _missingLogged;

        /// <summary>Runs the game's depth step again for one volume; false where the game has no such step.</summary>
        internal static bool Detect(WaterVolume v) => Run(ref _detect, "DetectWaterDepth", v);

        /// <summary>Runs the game's material step again for one volume; false where the game has no such step.</summary>
        internal static bool Setup(WaterVolume v) => Run(ref _setup, "SetupMaterial", v);

        private static bool Run(ref MethodInfo step, string name, WaterVolume v)
        {
            if (step == null) step = AccessTools.Method(typeof(WaterVolume), name);
            if (step == null)
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    Plugin.Log.LogError("WaterVolume." + name + " not found: the game's API moved, lakes keep the look they were built with");
                }
                return false;
            }
            step.Invoke(v, null);
            return true;
        }
    }

    [HarmonyPatch(typeof(WaterVolume), "DetectWaterDepth")]
    internal static class Patch_DetectWaterDepth
    {
        /// <summary>A lake's volume: its tile's corner depths x DepthScale, as the shader's share of 10 m.</summary>
        private static bool Prefix(WaterVolume __instance)
        {
            if (!Plugin.Tiles.TryGetValue(__instance, out Plugin.Tile t)) return true;
            float scale = ConfigSync.Get(Plugin.DepthScale);
            var depth = new float[4];
            for (int i = 0; i < 4; i++) depth[i] = t.Depth[i] * scale / 10f;
            __instance.m_normalizedDepth = depth;
            return false;
        }
    }

    [HarmonyPatch(typeof(WaterVolume), "SetupMaterial")]
    internal static class Patch_SetupMaterial
    {
        private static bool Prefix(WaterVolume __instance) => !WaterAccess.CollisionOnly.Contains(__instance);
    }
}
