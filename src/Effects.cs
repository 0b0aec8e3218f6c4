/*
 * Spawns timed red particle clouds and drives a shared screen and hearing effect for the local
 * player while they stand inside one. Each AmnesticCloud registers in a static list that Inside
 * scans, and every frame it calls Overlay.Touch if the local player is within range. Touch keeps a
 * single persistent Overlay alive for a quarter second; Overlay eases its strength toward full
 * while touched and back to zero afterwards, using it to tint the screen and add or remove a
 * low-pass filter on the active audio listener.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SCP939
{
    internal class AmnesticCloud : MonoBehaviour
    {
        /// <summary>
        /// Distances are compared squared against 4.5 * 4.5 = 20.25, avoiding a square root.
        /// </summary>
        private const float Radius = 4.5f;
        private static readonly List<AmnesticCloud> live = new List<AmnesticCloud>();
        private static Material puffMat;
        private static Texture2D puff;
        private ParticleSystem ps;
        private float left;

        internal static void Spawn(Vector3 at, float seconds)
        {
            // The cloud sits 0.8 units above the given point, and Update measures against that
            // raised centre.
            var c = new GameObject("SCP-939 Amnestic Cloud") { transform = { position = at + Vector3.up * 0.8f } }.AddComponent<AmnesticCloud>();
            c.left = seconds;
            c.ps = c.MakeParticles();
            live.Add(c);
        }

        internal static bool Inside(Vector3 p)
        {
            // Clouds whose timer has run out are skipped even while their particles are still
            // fading.
            foreach (var c in live) if (c && c.left > 0f && (p - c.transform.position).sqrMagnitude < Radius * Radius) return true;
            return false;
        }

        // Soft puffs built in code sharing one material.
        private ParticleSystem MakeParticles()
        {
            var ps = gameObject.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem starts playing, and Unity rejects changing
            // main.duration while it plays, so it is stopped and cleared before setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.duration = 1f; m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.1f);
            m.startSize = new ParticleSystem.MinMaxCurve(1.4f, 3f);
            m.startColor = new Color(0.75f, 0.12f, 0.1f, 0.4f);
            // A slightly negative gravity makes the puffs drift upward.
            m.gravityModifier = -0.01f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 350;
            var e = ps.emission; e.rateOverTime = 40f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 1.6f;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0.7f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Particles grow from 0.6 to 2 times their start size over their life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2f));
            var rend = GetComponent<ParticleSystemRenderer>();
            var mat = PuffMaterial();
            // Without a shader, the renderer keeps its default material.
            if (mat) rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard; rend.sortingFudge = 10f;
            ps.Play();
            return ps;
        }

        private static Material PuffMaterial()
        {
            if (puffMat) return puffMat;
            if (!puff) { puff = Overlay.Radial(128, true); puff.filterMode = FilterMode.Bilinear; }
            Shader sh = null;
            // Takes the first shader in the list that is found; later names are only fallbacks.
            foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default" }) if (!sh) sh = Shader.Find(name);
            if (!sh) return null;
            // Queue 3000 draws the puffs with transparent geometry.
            puffMat = new Material(sh) { name = "SCP-939 Cloud", mainTexture = puff, renderQueue = 3000 };
            return puffMat;
        }

        private void Update()
        {
            if (left > 0f)
            {
                left -= Time.deltaTime;
                if (left <= 0f)
                {
                    var e = ps.emission; e.enabled = false;
                    // The 6 second delay outlasts the longest 5 second particle life, letting
                    // existing puffs fade before the object goes.
                    Destroy(gameObject, 6f);
                }
            }
            if (left <= 0f) return;
            var local = PlayerController.instance;
            // Measures from one unit above the avatar's position, and calls Touch every frame the
            // player is in range, renewing the overlay's quarter-second window.
            if (local && local.playerAvatarScript && !local.playerAvatarScript.isDisabled
                && (local.playerAvatarScript.transform.position + Vector3.up - transform.position).sqrMagnitude < Radius * Radius) Overlay.Touch();
        }

        /// <summary>
        /// Keeps Inside from scanning destroyed clouds.
        /// </summary>
        private void OnDestroy() => live.Remove(this);
    }

    // Full-screen red screen-space vignette + muffled hearing.
    internal class Overlay : MonoBehaviour
    {
        /// <summary>
        /// Shared by every cloud; created lazily and kept across scene loads.
        /// </summary>
        private static Overlay instance;
        private static Texture2D tex;
        private float amount, touched;
        private AudioLowPassFilter muffle;

        internal static void Touch()
        {
            if (!instance)
            {
                var go = new GameObject("SCP-939 Overlay"); DontDestroyOnLoad(go);
                instance = go.AddComponent<Overlay>();
            }
            // Must be renewed within 0.25 seconds or the overlay starts fading.
            instance.touched = 0.25f;
        }

        private void Update()
        {
            touched -= Time.deltaTime;
            // Rises at 0.7 per second (about 1.4 seconds to full) and falls faster at 1.2 per
            // second (about 0.8 seconds to clear).
            amount = Mathf.MoveTowards(amount, touched > 0f ? 1f : 0f, Time.deltaTime * (touched > 0f ? 0.7f : 1.2f));
            var listener = AudioListenerFollow.instance ? AudioListenerFollow.instance.GetComponent<AudioListener>() : null;
            if (!listener) listener = FindAnyObjectByType<AudioListener>();
            // A filter is added only if the listener has none of its own, so an existing one is
            // never taken over.
            if (listener && !muffle && amount > 0f && !listener.GetComponent<AudioLowPassFilter>())
                muffle = listener.gameObject.AddComponent<AudioLowPassFilter>();
            if (muffle)
            {
                // At amount 0.5 the cutoff is 11450 Hz; at full strength hearing is cut to 900 Hz.
                muffle.cutoffFrequency = Mathf.Lerp(22000f, 900f, amount);
                if (amount <= 0f) { Destroy(muffle); muffle = null; }
            }
        }

        private void OnGUI()
        {
            if (amount <= 0.01f) return;
            if (!tex) tex = Radial(128, false);
            var old = GUI.color;
            GUI.color = new Color(0.65f, 0.05f, 0.05f, amount * 0.85f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tex);
            GUI.color = new Color(0.5f, 0.05f, 0.05f, amount * 0.25f);
            // A faint flat wash over the whole screen, on top of the vignette.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        internal static Texture2D Radial(int n, bool blob)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[n * n];
            for (var y = 0; y < n; y++) for (var x = 0; x < n; x++)
            {
                // Pixel centres are mapped to -1..1, so the middle of a 128-pixel texture is near
                // 0.
                var u = (x + 0.5f) / n * 2f - 1f;
                var v = (y + 0.5f) / n * 2f - 1f;
                var r = Mathf.Sqrt(u * u + v * v);
                // The blob fades linearly from the centre (later squared); the vignette divides r
                // by about the square root of two so corners reach 1, stays clear until 0.35 and
                // smooth-steps to nearly opaque at the corners.
                var a = blob ? Mathf.Clamp01(1f - r) : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, r / 1.414f));
                pixels[y * n + x] = new Color(1f, 1f, 1f, blob ? a * a : a);
            }
            t.SetPixels(pixels);
            t.Apply();
            return t;
        }
    }
}
