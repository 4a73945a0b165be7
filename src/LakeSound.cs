using UnityEngine;

namespace TelmeVex.Tarn
{
    /// <summary>
    /// The game's own ocean loop near lakes: one looping source at the nearest lake water, playing at LakeVolume
    /// over the water and fading to silence Fade metres from it.
    /// </summary>
    internal static class LakeSound
    {
        private const float Fade = 60f;
        private const float HalfTile = 32f;
        private static AudioSource _source;

        internal static void Update(float dt)
        {
            float volume = ZNet.instance != null ? ConfigSync.Get(Plugin.SoundVolume) : 0f;
            float best = float.MaxValue;
            Vector3 at = default(Vector3);
            if (volume > 0f && Plugin.ListenerPosition(out Vector3 p))
                foreach (Plugin.Tile t in Plugin.Tiles.Values)
                {
                    if (!t.Visual || !t.Volume) continue;
                    // The nearest point of the tile's square of water, on the ground plane.
                    var q = new Vector3(Mathf.Clamp(p.x, t.Centre.x - HalfTile, t.Centre.x + HalfTile), t.Centre.y,
                                        Mathf.Clamp(p.z, t.Centre.z - HalfTile, t.Centre.z + HalfTile));
                    float d = Mathf.Sqrt((p.x - q.x) * (p.x - q.x) + (p.z - q.z) * (p.z - q.z));
                    if (d < best) { best = d; at = q; }
                }
            float v = volume * Mathf.Clamp01(1f - best / Fade);
            if (v <= 0f)
            {
                if (_source) _source.Stop();
                return;
            }
            if (!_source)
            {
                AudioClip loop = AudioMan.instance != null ? AudioMan.instance.m_oceanLoop : null;
                if (loop == null) return;
                _source = new GameObject("Tarn_LakeSound").AddComponent<AudioSource>();
                _source.clip = loop;
                _source.loop = true;
            }
            _source.transform.position = at;
            _source.volume = v;
            if (!_source.isPlaying) _source.Play();
        }
    }
}
