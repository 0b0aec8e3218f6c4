using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SCP939
{
    /// <summary>
    /// Voices for 939 to mimic: the host remembers who talked, the local client records its own
    /// player's talk, and every client plays what the mimicked player sends.
    /// </summary>
    internal static class Mimic
    {
        // What 40 chunks carry, two bytes a sample; talk is kept in the sound assets' format.
        private const int MaxSamples = 40 * AI939.ChunkBytes / 2;
        private const int Keep = 3;
        private static readonly HashSet<int> talked = new HashSet<int>();
        private static readonly List<float[]> clips = new List<float[]>();
        private static readonly string[] Lines = { "Hello?", "Over here!", "Help me!", "Can anyone hear me?" };
        private static PlayerAvatar owner;
        private static AudioClip mic;
        private static int lastPosition;
        private static bool wrapped;

        public static void Talked(int viewId) => talked.Add(viewId);

        // The last voice he heard first, else another remembered player still in the game; -1 for nobody.
        public static int PickTarget(PlayerAvatar lastVoice)
        {
            if (lastVoice && lastVoice.photonView) return lastVoice.photonView.ViewID;
            var other = SemiFunc.PlayerGetList().FirstOrDefault(p => p && p.photonView && talked.Contains(p.photonView.ViewID));
            return other ? other.photonView.ViewID : -1;
        }

        public static float[] MyClip(int seed) => clips.Count == 0 ? null : clips[seed % clips.Count];

        // Each frame: the microphone runs while the local player talks, and each stretch of talk is kept.
        public static void Tick()
        {
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            // Another local player is another voice.
            if (me != owner) { clips.Clear(); owner = me; }
            bool talking = me && me.voiceChat && me.voiceChat.clipLoudness > 0.015f;
            if (talking && !mic && Microphone.devices.Length > 0)
            {
                mic = Microphone.Start(null, true, 10, Assets939.SoundRate);
                lastPosition = 0;
                wrapped = false;
            }
            if (!mic) return;
            int position = Microphone.GetPosition(null);
            wrapped |= position < lastPosition;
            lastPosition = position;
            if (talking) return;

            Microphone.End(null);
            // The last samples up to the end of the talk, at most what 40 chunks carry.
            int count = Math.Min(wrapped ? mic.samples : position, MaxSamples);
            if (count >= Assets939.SoundRate / 2)
            {
                var data = new float[count];
                mic.GetData(data, (position - count + mic.samples) % mic.samples);
                clips.Add(data);
                if (clips.Count > Keep) clips.RemoveAt(0);
            }
            mic = null;
        }

        public static byte[] Encode(float[] samples)
        {
            var bytes = new byte[samples.Length * 2];
            for (var i = 0; i < samples.Length; i++)
            {
                var s = (short)Mathf.Clamp(samples[i] * 32768f, -32768f, 32767f);
                bytes[i * 2] = (byte)s;
                bytes[i * 2 + 1] = (byte)(s >> 8);
            }
            return bytes;
        }

        public static float[] Decode(byte[] bytes)
        {
            var samples = new float[bytes.Length / 2];
            for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;
            return samples;
        }

        public static void PlayClip(AudioSource source, float[] samples)
        {
            if (!source || samples.Length == 0) return;
            var clip = AudioClip.Create("SCP-939 Mimic", samples.Length, 1, Assets939.SoundRate, false);
            clip.SetData(samples, 0);
            source.clip = clip;
            source.Play();
        }

        // That player's own TTS voice, copied onto the given transform, says a short line.
        public static void SpeakAs(int playerViewId, Transform at)
        {
            var p = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);
            if (!p || !p.voiceChat || !p.voiceChat.ttsVoice) return;
            var tts = Object.Instantiate(p.voiceChat.ttsVoice, at);
            tts.transform.localPosition = Vector3.zero;
            tts.TTSSpeakNow(Lines[Random.Range(0, Lines.Length)], false);
            Object.Destroy(tts.gameObject, 10f);
        }
    }
}
