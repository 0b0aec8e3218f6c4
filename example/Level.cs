/*
 * Builds a small scripted level and runs text commands against the SCP-939 plug-in, printing what
 * a player would notice. The constructor creates the plug-in's loader once per process and clears
 * the scene. It then lays out a floor, a wall, a door and six level points, and wakes an enemy
 * director that already lists a Robe setup; that wake is when the plug-in's director hook runs.
 * Command lines add players, set how they move or talk, make noise, spawn and harm 939, and
 * advance time through Wait. Players must exist before move or talk name them, and spawn must come
 * before hurt, stun or despawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SCP939.Example
{
    /// <summary>
    /// The host's part on the stand-in: loads the plug-in as BepInEx would, builds a small level with
    /// the game's Robe as a prefab, wakes the enemy director, then runs commands and prints what a
    /// player would notice.
    /// </summary>
    public class Level
    {
        public const float Step = 1f / 30f;
        private static GameObject loader;
        public readonly Dictionary<string, PlayerAvatar> Players = new Dictionary<string, PlayerAvatar>();
        private readonly Dictionary<PlayerAvatar, float> talkUntil = new Dictionary<PlayerAvatar, float>();
        public EnemyDirector Director;
        public AI939 Scp;
        private AI939.State shown = (AI939.State)(-1);

        // What the local player's microphone hears while talking: a 220 Hz tone.
        public static float Tone(int n) => 0.3f * Mathf.Sin(2f * Mathf.PI * 220f * n / 24000f);

        public Level()
        {
            // loader is static and kept by DontDestroyOnLoad, so the scene clear below spares it
            // and a second Level reuses the same Plugin rather than binding config and patching
            // again.
            if (!loader)
            {
                loader = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(loader);
                loader.AddComponent<Plugin>();
            }
            Engine.LoadScene();
            Random.InitState(939);
            PhotonNetwork.InRoom = false;
            // The source is evaluated per sample n. It gives the tone only while the local player
            // is talking, and silence while no player exists, since Talking(null) is false.
            Microphone.Source = n => Talking(Local) ? Tone(n) : 0f;

            Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(60, 1, 60), "Default");
            Box("Wall", new Vector3(0, 1.5f, 6), new Vector3(8, 3, 0.3f), "Default");
            var door = Box("Door", new Vector3(8, 1, 0), new Vector3(0.1f, 2, 1), "PhysGrabObjectHinge");
            door.AddComponent<PhysGrabHinge>().hingePoint = door.transform;
            // The nested initializer sets position on the object's own get-only transform; the
            // points sit at (±10, ±10), (0, −15) and (15, 0).
            foreach (var p in new[] { new Vector3(-10, 0, -10), new Vector3(10, 0, -10), new Vector3(-10, 0, 10), new Vector3(10, 0, 10), new Vector3(0, 0, -15), new Vector3(15, 0, 0) })
                new GameObject("Level Point") { transform = { position = p } }.AddComponent<LevelPoint>();

            var game = new GameObject("Game Director");
            game.AddComponent<GameDirector>().CameraShake = game.AddComponent<CameraShake>();
            var listener = new GameObject("Audio Listener");
            listener.AddComponent<AudioListener>();
            listener.AddComponent<AudioListenerFollow>();

            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = "Enemy - Robe";
            setup.spawnObjects.Add(new PrefabRef { Prefab = Robe() });
            var director = new GameObject("Enemy Director");
            // The director starts inactive so that its Awake, and the plug-in's postfix on it, run
            // only at SetActive(true) below, after the Robe setup is listed in tier 2. Adding the
            // component to an active object would wake it at once with an empty list.
            director.SetActive(false);
            Director = director.AddComponent<EnemyDirector>();
            Director.enemiesDifficulty2.Add(setup);
            director.SetActive(true);
        }

        private static GameObject Box(string name, Vector3 at, Vector3 size, string layer)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer), transform = { position = at } };
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // The game's Robe, lying as a spawn prefab under an inactive holder.
        private static GameObject Robe()
        {
            var holder = new GameObject("Level Prefabs");
            // With the holder inactive, none of the components added below are awoken. Instantiate
            // copies from robe, whose own activeSelf is true, so only spawned copies wake.
            holder.SetActive(false);
            var robe = new GameObject("Enemy - Robe");
            robe.transform.SetParent(holder.transform);
            var parent = robe.AddComponent<EnemyParent>();
            parent.enemyName = "Robe";
            var enable = new GameObject("Enable");
            enable.transform.SetParent(robe.transform);
            var controller = new GameObject("Controller");
            controller.transform.SetParent(enable.transform);
            var body = new GameObject("Rigidbody") { layer = LayerMask.NameToLayer("PhysGrabObject"), tag = "Phys Grab Object", transform = { position = new Vector3(0, 0.75f, 0) } };
            body.transform.SetParent(enable.transform);

            var enemy = controller.AddComponent<Enemy>();
            controller.AddComponent<PhotonView>();
            controller.AddComponent<EnemyStateSpawn>();
            controller.AddComponent<EnemyVision>();
            controller.AddComponent<EnemyStateInvestigate>();
            controller.AddComponent<EnemyHealth>();
            controller.AddComponent<EnemyRobe>();
            controller.AddComponent<Animator>();
            // Enemy and EnemyParent point at each other and at the agent and body. Instantiate
            // redirects references into the copied hierarchy, so each spawned instance links to
            // its own parts.
            enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
            enemy.EnemyParent = parent;
            parent.Enemy = enemy;

            var rb = enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
            rb.enemy = enemy;
            rb.physGrabObject = body.AddComponent<PhysGrabObject>();
            body.AddComponent<Rigidbody>();
            // Centred 0.75 up, a 1.5 m tall box spans y 0 to 1.5, so it rests on the floor's top
            // face at y 0.
            body.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.5f, 0.8f);
            body.AddComponent<PhysGrabObjectCollider>();

            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(body.transform);
            var material = new Material(Shader.Find("Hurtable/Hurtable")) { name = "Robe" };
            material.SetTexture("_AlbedoTexture", null);
            material.SetColor("_AlbedoColor", Color.black);
            material.SetColor("_ColorOverlay", Color.white);
            material.SetFloat("_ColorOverlayAmount", 0f);
            mesh.AddComponent<MeshRenderer>().sharedMaterial = material;
            mesh.AddComponent<Light>();
            mesh.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "Sound Effects" };
            return robe;
        }

        public PlayerAvatar Local => PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
        /// <summary>
        /// Talking is true strictly before the stored end time, so a talk of 2 s given at time 5
        /// stops with the frame that reaches 7.
        /// </summary>
        private bool Talking(PlayerAvatar p) => p && talkUntil.TryGetValue(p, out var until) && Time.time < until;

        public void Run(TextReader input)
        {
            for (string line; (line = input.ReadLine()) != null;) Run(line);
        }

        public void Run(params string[] lines)
        {
            // Empty entries are dropped, so extra spaces are harmless and a blank line becomes an
            // empty array that Command ignores.
            foreach (var line in lines) Command(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same in every locale; malformed text throws and
        /// ends the run.
        /// </summary>
        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private void Command(string[] a)
        {
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            switch (a[0])
            {
                case "player":
                    // The first player command for a name creates the avatar and later ones only
                    // move it; y is always 0.
                    if (!Players.TryGetValue(a[1], out var p)) p = Players[a[1]] = AddPlayer(a[1]);
                    p.transform.position = new Vector3(Number(a[2]), 0, Number(a[3]));
                    break;
                case "move":
                    p = Players[a[1]];
                    // Any word other than still, sprint or crouch, such as walk, leaves the player
                    // moving with neither flag set.
                    p.isMoving = a[2] != "still";
                    p.isSprinting = a[2] == "sprint";
                    p.isCrouching = a[2] == "crouch";
                    break;
                case "talk":
                    // A new talk replaces any earlier end time, counted from now.
                    talkUntil[Players[a[1]]] = Time.time + Number(a[2]);
                    break;
                case "noise":
                    // The last argument is true only when a fourth word reads path.
                    SemiFunc.EnemyInvestigate(new Vector3(Number(a[1]), 0, Number(a[2])), 10f, a.Length > 3 && a[3] == "path");
                    break;
                case "spawn":
                    // This searches all three tiers for the first setup whose name contains
                    // SCP-939, which the Robe setup never matches. First throws if the plug-in
                    // registered none, and the setup's first spawn object is instantiated at (x,
                    // 0, z).
                    var setup = new[] { Director.enemiesDifficulty1, Director.enemiesDifficulty2, Director.enemiesDifficulty3 }.SelectMany(l => l).First(s => s.name.Contains("SCP-939"));
                    var spawned = Object.Instantiate(setup.spawnObjects[0].Prefab, new Vector3(Number(a[1]), 0, Number(a[2])), Quaternion.identity);
                    Scp = spawned.GetComponentInChildren<AI939>();
                    spawned.GetComponent<EnemyParent>().Spawn();
                    break;
                case "hurt":
                    Scp.GetComponent<EnemyHealth>().Hurt(int.Parse(a[1]), Vector3.zero);
                    break;
                case "stun":
                    Scp.GetComponent<Enemy>().StunTimer = Number(a[1]);
                    break;
                case "despawn":
                    Scp.GetComponent<Enemy>().CurrentState = EnemyState.Despawn;
                    break;
                case "online":
                    PhotonNetwork.InRoom = true;
                    break;
                case "wait":
                    Wait(Number(a[1]));
                    break;
                default:
                    Console.WriteLine($"unknown command: {string.Join(" ", a)}");
                    break;
            }
        }

        private PlayerAvatar AddPlayer(string name)
        {
            var go = new GameObject("Player " + name);
            // The first avatar added is local. It alone gets a PlayerController and so becomes
            // Local, and owner actor numbers count up from 1.
            var local = Players.Count == 0;
            var view = go.AddComponent<PhotonView>();
            view.OwnerActorNr = Players.Count + 1;
            var p = go.AddComponent<PlayerAvatar>();
            p.playerName = name;
            p.steamID = "7656" + view.ViewID;
            p.isLocal = local;
            p.photonView = view;
            p.playerHealth = go.AddComponent<PlayerHealth>();
            p.playerHealth.playerAvatar = p;
            p.tumble = go.AddComponent<PlayerTumble>();
            p.tumble.playerAvatar = p;
            p.voiceChat = go.AddComponent<PlayerVoiceChat>();
            var tts = new GameObject("TTS " + name);
            tts.transform.SetParent(go.transform, false);
            p.voiceChat.ttsVoice = tts.AddComponent<TTSVoice>();
            if (local) new GameObject("Player Controller").AddComponent<PlayerController>().playerAvatarScript = p;
            GameDirector.instance.PlayerList.Add(p);
            return p;
        }

        private void Wait(float seconds)
        {
            // Summing Step drifts slightly below whole seconds, so the small margin stops a stray
            // extra frame. Wait 1 runs exactly 30 frames, wait 0.5 runs 15, and wait 0 runs none.
            for (var t = 0f; t < seconds - 1e-4f; t += Step)
            {
                // Loudness is set before each frame, so voice code running in that frame sees 0.1
                // only for avatars still talking.
                foreach (var p in Players.Values) p.voiceChat.clipLoudness = Talking(p) ? 0.1f : 0f;
                Engine.Frame(Step);
                // shown starts at −1, which is no state, so the first frame after a spawn always
                // prints. A spawn does not reset it, so a new 939 starting in the last printed
                // state prints nothing until it changes.
                if (Scp && Scp.state != shown)
                {
                    shown = Scp.state;
                    var at = Scp.transform.position;
                    Console.WriteLine($"[939] {shown} at ({at.x:0.0}, {at.z:0.0})");
                }
            }
            if (Scp) Console.WriteLine($"[939] now {Scp.state} at ({Scp.transform.position.x:0.0}, {Scp.transform.position.z:0.0})");
            if (Local) Console.WriteLine($"[you] health {Local.playerHealth.health}");
            // The first active low-pass filter anywhere in the scene is reported as the player's
            // muffled hearing.
            var muffle = Object.FindAnyObjectByType<AudioLowPassFilter>();
            if (muffle) Console.WriteLine($"[you] hearing muffled, low-pass {muffle.cutoffFrequency:0} Hz");
        }
    }
}
