/*
 * Loads the plugin's embedded resources by name, turning PNGs into textures and raw PCM into audio
 * clips, and caches each result per name. Texture and Sound both check Has before calling
 * Embedded, so a missing resource yields null instead of an exception. Loaded assets are flagged
 * so unused-asset unloading skips them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SCP939
{
    internal static class Assets939
    {
        // Audio assets are stored as raw 24 kHz mono 16-bit PCM.
        internal const int SoundRate = 24000;
        /// <summary>
        /// Cached objects are re-checked with Unity's bool test, so a destroyed entry is reloaded
        /// rather than returned.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Names already reported missing, so each missing sound logs its warning only once.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>();

        public static byte[] Embedded(string name)
        {
            // Throws when the resource is absent, so callers probe with Has first.
            using var stream = typeof(Assets939).Assembly.GetManifestResourceStream("SCP939." + name)
                ?? throw new System.IO.FileNotFoundException("Embedded resource missing: " + name);
            using var copy = new System.IO.MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        private static bool Has(string name) => typeof(Assets939).Assembly.GetManifestResourceInfo("SCP939." + name) != null;

        public static Texture2D Texture(string name, bool linear = false)
        {
            if (string.IsNullOrEmpty(name) || !Has(name + ".png")) return null;
            if (textures.TryGetValue(name, out var cached) && cached) return cached;

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's real
            // dimensions.
            var raw = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "SCP-939 " + name, wrapMode = TextureWrapMode.Repeat };
            ImageConversion.LoadImage(raw, Embedded(name + ".png"));
            raw.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return textures[name] = raw;
        }

        public static AudioClip Sound(string name)
        {
            if (sounds.TryGetValue(name, out var cached) && cached) return cached;
            if (missing.Contains(name)) return null;
            if (!Has("snd_" + name + ".pcm")) { missing.Add(name); Plugin.Log.LogWarning("Missing sound " + name); return null; }
            var pcm = Embedded("snd_" + name + ".pcm");
            // Two bytes per sample; an odd trailing byte is dropped by the integer division. For
            // example, 48000 bytes give 24000 samples, one second at SoundRate.
            var data = new float[pcm.Length / 2];
            // Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0.
            for (var i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
            var clip = AudioClip.Create("SCP-939 " + name, data.Length, 1, SoundRate, false);
            clip.SetData(data, 0);
            clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return sounds[name] = clip;
        }

        /// <summary>
        /// The integer Random.Range excludes its upper bound, so each name is equally likely; at
        /// least one name is needed.
        /// </summary>
        public static AudioClip Any(params string[] names) => Sound(names[Random.Range(0, names.Length)]);
    }
}
