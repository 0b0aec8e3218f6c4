/*
 * Runs the SCP-939 enemy. On the master client, or in single player, HostLogic steps a per-frame
 * state machine. It is fed by noises from Listen (every 0.2 s) and from the game's investigate
 * events, both passing through Heard. Set changes state and replicates it to the other clients.
 * Every client then drives animation, breathing, the alert sting and floor fitting from whatever
 * state it holds. Attacks take two hops: the host records a strike, the victim's own client checks
 * where it really stands, and the host deals damage only if that check comes back within 2 s.
 * Mimicry asks the voiced player's client to stream an encoded clip in chunks, which each receiver
 * reassembles and plays.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace SCP939
{
    // What 939 does. The host runs the decisions and syncs the result.
    //
    // State machine: a sound near him turns into a RUN. On the way he picks a vantage point near
    // the sound. When he is close and it is straight enough, he CROUCHES, listens and then LUNGES.
    // Close, he CLAWS instead - a forward swing at whoever is in front of him.
    public class AI939 : MonoBehaviour
    {
        /// <summary>
        /// The state travels as its int over Scp939_StateRPC, so every client must share this
        /// member order.
        /// </summary>
        public enum State
        {
            Spawn, Roam, Idle, Run, Crouch, Lunge, Land, Claw, Search, Lure, Cloud, Flee, Stun, Despawn
        }

        /// <summary>
        /// Flat distance under which a noise at most 2 m above or below turns into a claw rather
        /// than a crouch or a run. Between 3 and 3.2 m the claw and lunge ranges overlap, and the
        /// claw check, which Heard and Run test first, wins.
        /// </summary>
        private const float ClawRange = 3.2f;
        /// <summary>
        /// Lower bound of InLungeRange. A target closer than this cannot be dived at and falls to
        /// the claw checks instead.
        /// </summary>
        private const float LungeMin = 3f;
        /// <summary>
        /// Largest payload per Scp939_MimicChunkRPC. A 13,000-byte clip goes out as three parts of
        /// 6000, 6000 and 1000 bytes.
        /// </summary>
        internal const int ChunkBytes = 6000;
        /// <summary>
        /// Read from the config entry on every use, so a changed value takes effect at once. The
        /// FindVantage rings are fractions of it.
        /// </summary>
        private static float LungeMax => Plugin.LungeRange.Value;

        // The shape.
        public Transform model;
        /// <summary>
        /// Ear point for hearing, and the speaking point for the spoken mimic line. When it is
        /// null, the transform's position is used instead.
        /// </summary>
        public Transform head;
        /// <summary>
        /// Leg points whose lowest height decides how far LateUpdate raises or lowers the model.
        /// They are ignored during Lunge.
        /// </summary>
        public Transform[] contacts;
        public Animation anim;
        public AudioSource breath;
        public AudioSource voice;
        public AudioSource feet;
        public AudioSource mimicSource;
        /// <summary>
        /// Height of a contact above the floor at rest. LateUpdate keeps the lowest contact this
        /// far above the planted floor.
        /// </summary>
        public float sole;
        /// <summary>
        /// The model's local rest position under its parent. LateUpdate restores it when he is
        /// grabbed or tipped over, and aims at its world point otherwise.
        /// </summary>
        public Vector3 modelHome;

        /// <summary>
        /// Authoritative on the host. On other clients only Scp939_StateRPC writes it.
        /// </summary>
        public State state;

        // Decision side.
        private readonly SpringQuaternion rotationSpring = new SpringQuaternion { damping = 0.6f, speed = 10f };
        /// <summary>
        /// Heading the rotation spring eases toward. It is set once on lunge entry and otherwise
        /// only when the facing vector is long enough.
        /// </summary>
        private Quaternion rotationTarget = Quaternion.identity;
        /// <summary>
        /// Raised by Set. The first Impulse() call after a state change returns true, so each case
        /// runs its entry code exactly once.
        /// </summary>
        private bool impulse = true;
        /// <summary>
        /// How long the dive may last, recomputed on each lunge entry from the distance to
        /// lungeEnd.
        /// </summary>
        private float lungeTime = 1.1f;
        /// <summary>
        /// At -99 the first noise counts as more than 6 s old, so it is announced, and
        /// FindHidingSpot sees that nothing has been heard yet.
        /// </summary>
        private float heardTime = -99f;
        /// <summary>
        /// Time of the last replan in Heard. While running, new noises within 1.5 s of it do not
        /// replan.
        /// </summary>
        private float planTime = -99f;
        /// <summary>
        /// Players already hit during the current dive, so one lunge hits each player at most once.
        /// Cleared on lunge entry.
        /// </summary>
        private readonly HashSet<PlayerAvatar> hitThisLunge = new HashSet<PlayerAvatar>();
        /// <summary>
        /// Maps a player's ViewID to the time of the host's last strike on them. Caught honours a
        /// confirmation only within 2 s and removes the entry, so one strike yields at most one
        /// hit.
        /// </summary>
        private readonly Dictionary<int, float> strikes = new Dictionary<int, float>();
        /// <summary>
        /// Branch selector replicated with the state. In Land, 1 means the dive connected; in Claw,
        /// a random 0 or 1 picks which slash clip plays.
        /// </summary>
        private int variant;
        /// <summary>
        /// Point the claw swing turns toward. Every Set resets it to heardAt.
        /// </summary>
        private Vector3 focus;
        /// <summary>
        /// Per-state clock. It counts down in most states and up in Lunge and in the claw swing,
        /// where any value above zero means the swing has begun.
        /// </summary>
        private float timer;
        /// <summary>
        /// Throttles Listen to one full pass per 0.2 s.
        /// </summary>
        private float listenTick;
        /// <summary>
        /// Set to 70 s on entering Cloud. AfterSearch may roll for Cloud only once it has counted
        /// down to zero or below.
        /// </summary>
        private float cloudCooldown;
        /// <summary>
        /// Set to 10 s when a hurt starts a flight. Further hurts within that time do not start
        /// Flee again.
        /// </summary>
        private float fleeCooldown;
        private float mimicTimer;
        /// <summary>
        /// Accumulates only while the rigidbody's notMovingTimer is above a per-state threshold,
        /// and resets to zero otherwise.
        /// </summary>
        private float stuckTimer;
        /// <summary>
        /// Last accepted noise position, which Run, Crouch, Lunge, Claw and Search all aim at.
        /// </summary>
        private Vector3 heardAt;
        /// <summary>
        /// Current agent target: a vantage point, the noise itself, or a roam, hiding or flee
        /// point, depending on state.
        /// </summary>
        private Vector3 destination;
        /// <summary>
        /// End of the dive, 2.5 m past heardAt, pulled back to where a navmesh ray meets an edge.
        /// </summary>
        private Vector3 lungeEnd;
        /// <summary>
        /// Player nearest the last accepted noise, or null. Heard uses it to stick with a recent
        /// noise that had a player on it.
        /// </summary>
        private PlayerAvatar heardWho;
        /// <summary>
        /// Last player heard talking, passed to Mimic.PickTarget as a preference.
        /// </summary>
        private PlayerAvatar lastVoice;
        /// <summary>
        /// After a crouch finds no shot, crouching is barred for 2.5 s so he closes in rather than
        /// crouching again straight away.
        /// </summary>
        private float noCrouchUntil;
        /// <summary>
        /// True when destination is a FindVantage point. Without one, Run crouches as soon as lunge
        /// range and a clear line both hold.
        /// </summary>
        private bool hasVantage;
        /// <summary>
        /// One-shot flag whose meaning depends on state: in Lunge someone was hit, in Claw the
        /// slash has run, in Cloud the cloud was released.
        /// </summary>
        private bool struck;
        /// <summary>
        /// Set by a pathfind-only investigate event. The next Roam entry walks to roamHint instead
        /// of a level point, then clears the flag.
        /// </summary>
        private bool hasRoamHint;
        private Vector3 roamHint;
        /// <summary>
        /// Seconds spent walking in during Claw. Past 3 s he gives up and searches.
        /// </summary>
        private float approach;
        /// <summary>
        /// Limits the Lure reaction to a door swing to once per second.
        /// </summary>
        private float doorCheck;
        /// <summary>
        /// Static, so every 939 shares it. InDoorSwing rebuilds the hinge list at most once every 5
        /// s.
        /// </summary>
        private static PhysGrabHinge[] doorCache;
        private static float doorCacheTime = -99f;

        // Replication side.
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Shared scratch buffer for LateUpdate's floor ray, like hits above it; each ray sees at
        /// most 8 hits.
        /// </summary>
        private static readonly RaycastHit[] floorHits = new RaycastHit[8];
        /// <summary>
        /// -1 matches no State, so the first Animate call always runs the transition block.
        /// </summary>
        private State animState = (State)(-1);
        /// <summary>
        /// Smoothed floor height. It is NaN until a floor is first found, so the first hit is taken
        /// as is.
        /// </summary>
        private float planted = float.NaN;
        /// <summary>
        /// Clips queued by Sequence. While it holds any, Animate does not pick run, sprint or idle
        /// clips.
        /// </summary>
        private readonly List<string> seq = new List<string>();
        private int seqIndex;
        /// <summary>
        /// Created by Alert on first use as a second source that copies voice's settings.
        /// </summary>
        private AudioSource music;
        /// <summary>
        /// Time until which the alert sting may keep playing before AlertMusic fades it.
        /// </summary>
        private float alertUntil;
        /// <summary>
        /// Whether the claw swing has begun, set by SendState on the host and by the state RPC
        /// elsewhere. Animate uses it to start the slash clip.
        /// </summary>
        private bool clawSwingShown;
        /// <summary>
        /// Swing flag as Animate last saw it, so a flag change alone also restarts the transition
        /// block.
        /// </summary>
        private bool animSwing;
        /// <summary>
        /// -1 so Sounds picks a breathing clip on the first frame.
        /// </summary>
        private State soundState = (State)(-1);
        /// <summary>
        /// ViewID of the player last asked for a clip. FromAsked accepts chunks and spoken-line
        /// requests only from that player's owner.
        /// </summary>
        private int mimicAsked = -1;
        /// <summary>
        /// Id of the clip being assembled, or -1 when no transfer is in progress.
        /// </summary>
        private int mimicClip = -1;
        /// <summary>
        /// Number of distinct chunks received for the current clip.
        /// </summary>
        private int mimicCount;
        private byte[][] mimicParts;

        private Enemy enemy;
        private PhotonView photonView;
        private EnemyStateInvestigate investigate;

        /// <summary>
        /// Hooks the game's spawn, investigate, death and hurt events. A missing component leaves
        /// its hook unset and raises no error.
        /// </summary>
        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            investigate = GetComponent<EnemyStateInvestigate>();

            var s = GetComponent<EnemyStateSpawn>();
            if (s) s.OnSpawn.AddListener(OnSpawn);
            if (investigate) investigate.onInvestigateTriggered.AddListener(OnInvestigate);
            var health = GetComponent<EnemyHealth>();
            if (health)
            {
                health.onDeath.AddListener(OnDeath);
                health.onHurt.AddListener(OnHurt);
            }
        }

        // The red flash on being hit: his materials join the health's instanced list, so the game's
        // overlay reaches them. Anything not already in it, we add.
        private void OnEnable()
        {
            // Rebuilds Photon's list of components on this view, so the Scp939_ RPC methods are
            // found after enabling.
            if (photonView) photonView.RefreshRpcMonoBehaviourCache();
            AddHurtFlash();
        }

        /// <summary>
        /// Uses r.materials, which returns per-renderer material instances, so the tint affects
        /// only this enemy. Materials without _ColorOverlay are skipped, the overlay amount starts
        /// at 0, and the Contains check keeps a re-enable from adding duplicates.
        /// </summary>
        private void AddHurtFlash()
        {
            var h = GetComponent<EnemyHealth>();
            if (!h || h.instancedMaterials == null) return;
            int tint = Shader.PropertyToID("_ColorOverlay");
            int amount = Shader.PropertyToID("_ColorOverlayAmount");
            foreach (var r in (model ? model : transform).GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (var m in r.materials)
                    if (m && m.HasProperty(tint) && !h.instancedMaterials.Contains(m))
                    {
                        m.SetColor(tint, Color.red);
                        m.SetFloat(amount, 0f);
                        h.instancedMaterials.Add(m);
                    }
        }

        // Host owns all decisions; everyone plays the result.
        private void Update()
        {
            // HostLogic runs before Animate, so on the host a state change is drawn in the same
            // frame it happens.
            if (SemiFunc.IsMasterClientOrSingleplayer()) HostLogic();
            Animate();
            Sounds();
            AlertMusic();
        }

        // A sting on its own source, played through the voice's mixer and falloff.
        private void Alert(string clip, float volume)
        {
            // A missing clip or a missing voice source plays nothing and leaves alertUntil
            // unchanged.
            var c = Assets939.Sound(clip);
            if (!c || !voice) return;
            if (!music)
            {
                // Copies the voice's mixer group and 3D falloff, so the sting sounds as if it
                // comes from him.
                music = gameObject.AddComponent<AudioSource>();
                music.outputAudioMixerGroup = voice.outputAudioMixerGroup;
                music.spatialBlend = voice.spatialBlend;
                music.rolloffMode = voice.rolloffMode;
                music.minDistance = voice.minDistance;
                music.maxDistance = voice.maxDistance;
                music.playOnAwake = false;
                music.loop = false;
            }
            // Extended before the playing check, so repeated alerts keep the sting alive without
            // restarting it.
            alertUntil = Time.time + 6f;
            // A clip still audibly playing is left alone. One faded below 0.05 can be replaced and
            // starts again at full volume.
            if (music.isPlaying && music.volume > 0.05f) return;
            music.clip = c;
            music.volume = volume;
            music.Play();
        }

        // Stops the music once he is no longer chasing, fading out rather than cutting dead.
        private void AlertMusic()
        {
            // Nothing to manage unless the sting source exists and is playing.
            if (!music || !music.isPlaying) return;
            // Chase states push the deadline to at least 3 s ahead every frame; outside them the
            // sting lasts until alertUntil.
            bool run = state == State.Run || state == State.Crouch || state == State.Lunge || state == State.Land || state == State.Claw;
            if (run) alertUntil = Mathf.Max(alertUntil, Time.time + 3f);
            if (state == State.Despawn || Time.time > alertUntil)
            {
                // Fades by 0.5 per second, so a sting at 0.9 takes 1.8 s to fall silent and then
                // stops.
                music.volume = Mathf.MoveTowards(music.volume, 0f, Time.deltaTime * 0.5f);
                if (music.volume <= 0f) music.Stop();
            }
        }

        private void OnDisable()
        {
            // When he is disabled, the sting stops at once instead of fading.
            if (music) music.Stop();
        }

        // ------------------------------------------------------------------------------- hearing

        // Noises the game reports to investigating enemies.
        public void OnInvestigate()
        {
            // Only the host acts on investigate events; clients get the outcome through the state
            // RPC.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !investigate) return;
            Vector3 at = investigate.onInvestigateTriggeredPosition;

            if (investigate.onInvestigateTriggeredPathfindOnly)
            {
                // Just somewhere to go, not a reason to start hunting.
                if (state == State.Idle || state == State.Roam)
                {
                    roamHint = at;
                    hasRoamHint = true;
                    // Forced, so a roam already in progress restarts and its entry code picks up
                    // the hint.
                    Set(State.Roam, force: true);
                }
                return;
            }

            Vector3 from = head ? head.position : transform.position;
            // A far noise must have line of sight. If HearingRange were 5, the cutoff would be 20
            // m, and a noise beyond it behind geometry is ignored. Noises inside the cutoff pass
            // even through walls.
            if (Vector3.Distance(from, at) > 10f * Plugin.HearingRange.Value / 2.5f
                && Blocked(from, at + Vector3.up * 0.5f, null)) return;

            PlayerAvatar who = null;
            // The noise is pinned on the closest living player within 2 m of it, or on nobody.
            float best = 2f;
            foreach (var p in SemiFunc.PlayerGetList())
                if (Alive(p))
                {
                    float d = Vector3.Distance(p.transform.position, at);
                    if (d < best) { best = d; who = p; }
                }
            Heard(at, who);
        }

        // Movement and voice, scaled by the hearing range. A player in the cloud carries twice as far,
        // and walls muffle what reaches him.
        private void Listen()
        {
            // Counts down first, so a pass runs on every frame where listenTick has reached zero
            // or below.
            if ((listenTick -= Time.deltaTime) > 0f) return;
            listenTick = 0.2f;

            Vector3 from = head ? head.position : transform.position;
            // Multiplier that is 1 at HearingRange 2.5; at that setting a sprint carries 13 m and
            // a walk 5.5 m before cloud and wall factors.
            float scale = Plugin.HearingRange.Value / 2.5f;
            PlayerAvatar best = null;
            float bestHear = 0f;

            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!Alive(p)) continue;
                float d = Vector3.Distance(p.transform.position, from);
                bool inCloud = AmnesticCloud.Inside(p.transform.position + Vector3.up);
                float carry = inCloud ? 2f : 1f;

                float heard = 0f;
                // Players who are still, crouching, crawling or tumbling make no step noise.
                if (p.isMoving && !p.isCrouching && !p.isCrawling && !p.isTumbling)
                    heard = p.isSprinting ? 13f : 5.5f;

                // Real voice. Voice loudness over ~1.5% already carries.
                float voice = p.voiceChat ? p.voiceChat.clipLoudness : 0f;
                if (voice > 0.015f)
                {
                    // Talking is also remembered for mimicry.
                    heard = Mathf.Max(heard, Mathf.Clamp(7f + voice * 120f, 7f, 20f));
                    if (p.photonView) Mimic.Talked(p.photonView.ViewID);
                }

                // Players making neither kind of noise are skipped before the more costly wall
                // cast.
                if (heard <= 0f) continue;
                heard *= scale * carry;
                // A wall between his ear and the player's chest cuts the range to 55%. The
                // player's own colliders do not count as a wall.
                if (Blocked(from, p.transform.position + Vector3.up * 1.2f, p)) heard *= 0.55f;

                if (d <= heard)
                {
                    // The score is how far inside the range the player is. A sprinter 6.5 m away
                    // with a 13 m range scores 0.5; the highest score wins.
                    float s = 1f - d / heard;
                    // Any talker in range is remembered for mimicry, even if a louder player wins
                    // this pass.
                    if (voice > 0.015f) lastVoice = p;
                    if (s > bestHear) { bestHear = s; best = p; }
                }
            }

            // At most one noise per pass: the best-scoring player's position.
            if (best) Heard(best.transform.position, best);
        }

        /// <summary>
        /// Every noise arrives here, from Listen, OnInvestigate and the Lure door reaction. Heard
        /// chooses between claw, crouch and run, and while running replans at most once per 1.5 s.
        /// </summary>
        private void Heard(Vector3 p, PlayerAvatar who)
        {
            // Busy: spawning, mid-lunge, or in a state that does not listen.
            if (state == State.Spawn || state == State.Lunge || state == State.Land || state == State.Cloud
                || state == State.Flee || state == State.Stun || state == State.Despawn) return;

            // No new occupant and the last one is recent - keep to the original noise rather than
            // replanning around every footfall.
            if ((state == State.Run || state == State.Crouch || state == State.Claw) && who == null
                && heardWho && Time.time - heardTime < 4f) return;

            // A noise within 3 m flat of the last one counts as the same noise.
            bool sameNoise = Flat(heardAt, p) < 3f;
            // The first noise in a while, or since he was calm. Announced once.
            bool first = Time.time - heardTime > 6f || state == State.Roam || state == State.Idle
                         || state == State.Search || state == State.Lure;

            Vector3 from = Feet();
            float d = Flat(from, p);
            if (who && who.voiceChat && who.voiceChat.clipLoudness > 0.015f) lastVoice = who;
            // While luring he reacts only to noises within 14 m. Farther ones are dropped before
            // heardAt changes.
            if (state == State.Lure && d > 14f) return;

            heardAt = p;
            heardWho = who;
            heardTime = Time.time;
            // The detection sting plays at the start of a chase. A noise heard while already in
            // Run, Crouch or Claw does not replay it.
            if (first && state != State.Run && state != State.Crouch && state != State.Claw)
                Sting(1);

            // Close and level means claw. Another close noise while he is already clawing only
            // moves the swing target.
            if (d < ClawRange && Mathf.Abs(p.y - from.y) < 2f)
            {
                if (state != State.Claw)
                {
                    Set(State.Claw);
                    return;
                }
                focus = p;
                return;
            }

            if (state == State.Crouch)
            {
                // Already hunched: just track the noise.
                focus = p;
                return;
            }

            // Within 3 m to LungeMax, under 1.2 m height difference, with a clear line: he
            // crouches at once, skipping the run.
            if (Time.time > noCrouchUntil && InLungeRange(from, p) && Clear(from, p))
            {
                Set(State.Crouch);
                return;
            }

            // Already running at it: nothing new, or planned only a moment ago - do not replan.
            if (state == State.Run && (sameNoise || Time.time - planTime < 1.5f)) return;
            // While clawing, the same noise only retargets the swing; a different noise falls
            // through and replans.
            if (state == State.Claw && sameNoise) { focus = p; return; }

            planTime = Time.time;
            // When no vantage is found, the run goes straight at the noise.
            hasVantage = FindVantage(p, out destination);

            if (!hasVantage) destination = p;

            if (state != State.Run) Set(State.Run);
            else
            {
                // Already running: redirecting restarts the run timer.
                timer = 10f;
                // Set would return early because the state is unchanged, so the state is sent
                // again directly.
                SendState();
            }
        }

        // ---------------------------------------------------------------------------- host AI

        private void HostLogic()
        {
            // The game's stun and despawn override every state each frame; Set ignores them when
            // already in that state.
            if (enemy.IsStunned()) Set(State.Stun);
            else if (enemy.CurrentState == EnemyState.Despawn) Set(State.Despawn);

            cloudCooldown -= Time.deltaTime;
            fleeCooldown -= Time.deltaTime;
            // Hearing runs in every state except Spawn, Despawn and Stun. Heard filters further by
            // state.
            if (state != State.Spawn && state != State.Despawn && state != State.Stun) Listen();

            var agent = enemy.NavMeshAgent;

            switch (state)
            {
                case State.Spawn:
                    // Two seconds in Spawn before idling.
                    if (Impulse()) timer = 2f;
                    if ((timer -= Time.deltaTime) <= 0f) Set(State.Idle);
                    break;

                case State.Idle:
                    // Waits 3 to 8 s standing still.
                    if (Impulse()) { timer = Random.Range(3f, 8f); StopMoving(); }
                    // Waits out the game's spawn idle pause before roaming.
                    if (!SemiFunc.EnemySpawnIdlePause() && (timer -= Time.deltaTime) <= 0f) Set(State.Roam);
                    break;

                case State.Roam:
                    // A slow walk to a level point or to a reported noise.
                    if (Impulse())
                    {
                        timer = 15f;
                        // The hint is used only if the navmesh has a point within 3 m of it.
                        // Otherwise a level point is chosen, and if there is none he idles.
                        if (hasRoamHint && NavMesh.SamplePosition(roamHint, out var nh, 3f, NavMesh.AllAreas))
                            destination = nh.position;
                        else if (!PickRoamPoint(out destination)) { hasRoamHint = false; Set(State.Idle); break; }
                        hasRoamHint = false;
                    }
                    // Walking speed of 1.7 for the slow roam.
                    agent.OverrideAgent(1.7f, agent.DefaultAcceleration, 0.2f);
                    agent.SetDestination(destination);
                    if (enemy.Rigidbody.notMovingTimer > 1f) timer -= Time.deltaTime;   // stuck: give up on this point sooner
                    if ((timer -= Time.deltaTime) <= 0f || Vector3.Distance(transform.position, destination) < 1.5f)
                        Set(Random.value < 0.35f ? State.Idle : State.Roam, force: true);
                    break;

                case State.Run:
                {
                    // A 10 s budget per run, restarted when Heard redirects him.
                    if (Impulse()) { timer = 10f; stuckTimer = 0f; }
                    agent.OverrideAgent(Plugin.RunSpeed.Value, 30f, 0.2f);
                    enemy.Rigidbody.OverrideFollowPosition(0.2f, Plugin.RunSpeed.Value * 1.6f, -1f);
                    agent.SetDestination(destination);

                    // Grows only while the body has been still for over 0.6 s; past 1 s he counts
                    // as stuck.
                    stuckTimer = enemy.Rigidbody.notMovingTimer > 0.6f ? stuckTimer + Time.deltaTime : 0f;
                    Vector3 from = Feet();

                    // Reaching claw range of the noise ends the run in a claw.
                    if (Flat(from, heardAt) < ClawRange && Mathf.Abs(heardAt.y - from.y) < 2f) { Set(State.Claw); break; }

                    // In lunge range with a clear line: crouch once at the vantage, without one, or well inside range.
                    if (Time.time > noCrouchUntil && InLungeRange(from, heardAt) && Clear(from, heardAt)
                        && (Flat(from, destination) < 1.2f || !hasVantage || Flat(from, heardAt) < LungeMax - 1f))
                    {
                        Set(State.Crouch);
                        break;
                    }

                    // Arrived or stuck: pick another vantage, or go to the noise itself.
                    if (Flat(from, destination) < 0.8f || stuckTimer > 1f)
                    {
                        // Searching again from his current feet may choose another spot. With
                        // none, he heads for the noise, and once within 1.5 m of it he searches.
                        hasVantage = FindVantage(heardAt, out destination);
                        if (!hasVantage)
                        {
                            destination = heardAt;
                            if (Flat(from, heardAt) < 1.5f) { Set(State.Search); break; }
                        }
                        stuckTimer = 0f;
                    }

                    timer -= Time.deltaTime;
                    // A run that reaches neither crouch nor claw within its budget ends in a
                    // search.
                    if (timer <= 0f) Set(State.Search);
                    break;
                }

                case State.Crouch:
                    // Crouches for 0.75 s, then decides.
                    if (Impulse()) { StopMoving(); timer = 0.75f; }
                    agent.Stop(0.2f);

                    timer -= Time.deltaTime;
                    if (timer <= 0f)
                    {
                        Vector3 from = Feet();
                        // The 1.5 m slack lets a target that drifted just outside the lunge band
                        // still be dived at, as long as the line is clear.
                        if (InLungeRange(from, heardAt, 1.5f) && Clear(from, heardAt)) Set(State.Lunge);
                        else if (Flat(from, heardAt) < ClawRange && Mathf.Abs(heardAt.y - from.y) < 2f)
                            Set(State.Claw);
                        else
                        {
                            // No shot from here: no crouching for a moment, close in again.
                            noCrouchUntil = Time.time + 2.5f;
                            // Replans a vantage before running again, so he approaches from a new
                            // spot.
                            hasVantage = FindVantage(heardAt, out destination);
                            if (!hasVantage) destination = heardAt;
                            Set(State.Run);
                        }
                    }
                    break;

                case State.Lunge:
                    if (Impulse())
                    {
                        timer = 0f;
                        struck = false;
                        hitThisLunge.Clear();
                        Vector3 from = Feet();
                        // Flat direction. If the noise is right under him, he dives along his
                        // current facing.
                        Vector3 dir = heardAt - from;
                        dir.y = 0f;
                        dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
                        // The dive carries him a little past where he heard the player.
                        lungeEnd = heardAt + dir * 2.5f;
                        // NavMesh.Raycast stops at the first navmesh edge, so the dive ends on
                        // walkable ground.
                        if (NavMesh.Raycast(from, lungeEnd, out var hit, NavMesh.AllAreas))
                            lungeEnd = hit.position;
                        // Flat travel time plus 0.5 s, with LungeSpeed floored at 1. For 8 m at
                        // speed 10 that is 0.8 + 0.5 = 1.3 s.
                        lungeTime = Flat(from, lungeEnd) / Mathf.Max(1f, Plugin.LungeSpeed.Value) + 0.5f;
                        rotationTarget = Quaternion.LookRotation(dir);
                    }
                    timer += Time.deltaTime;
                    // Acceleration 400 brings the agent to lunge speed almost at once.
                    agent.OverrideAgent(Plugin.LungeSpeed.Value, 400f, 0.1f);
                    enemy.Rigidbody.OverrideFollowPosition(0.1f, Plugin.LungeSpeed.Value * 2f, -1f);
                    agent.SetDestination(lungeEnd);
                    // Hits are checked every frame of the dive, not only at its end.
                    LungeHits();
                    // Ends on a hit, on arrival within 0.7 m, on time-out, or when the body has
                    // stood still for 0.25 s after the first 0.6 s.
                    if (struck || Flat(Feet(), lungeEnd) < 0.7f
                        || timer > lungeTime || (timer > 0.6f && enemy.Rigidbody.notMovingTimer > 0.25f))
                    {
                        // A hit lands into the shorter recovery: 1.6 s instead of 2.2 s.
                        variant = struck ? 1 : 0;
                        Set(State.Land);
                    }
                    break;

                case State.Land:
                    if (Impulse()) { StopMoving(); timer = variant == 1 ? 1.6f : 2.2f; }
                    agent.Stop(0.2f);
                    if ((timer -= Time.deltaTime) <= 0f) Set(State.Search);
                    break;

                case State.Claw:
                {
                    // Entry picks one of the two slash clips at random and aims the swing at the
                    // noise.
                    if (Impulse()) { timer = 0f; struck = false; variant = Random.Range(0, 2); stuckTimer = 0f; approach = 0f; focus = heardAt; }
                    Vector3 from = Feet();

                    // Zero means walking in; any positive timer means the swing has begun.
                    if (timer <= 0f)
                    {
                        // Walking in: give up after three seconds, swing once someone is in reach or he is stuck.
                        if ((approach += Time.deltaTime) > 3f) { Set(State.Search); break; }

                        agent.OverrideAgent(Plugin.RunSpeed.Value * 0.85f, 30f, 0.2f);
                        agent.SetDestination(heardAt);
                        stuckTimer = enemy.Rigidbody.notMovingTimer > 0.4f ? stuckTimer + Time.deltaTime : 0f;

                        // Swing the instant there is someone there to hit.
                        bool someone = false;
                        // Someone in a 2.2 m arc in front of him triggers the swing, even if the
                        // noise point is farther away.
                        foreach (var p in SemiFunc.PlayerGetList()) if (Alive(p) && InArc(p, 2.2f)) { someone = true; break; }

                        if (Flat(from, heardAt) < 1.4f || someone || stuckTimer > 0.8f)
                        {
                            timer = 0.0001f;   // next frame: the swing
                            StopMoving();
                            // Sends at once so clients see a positive timer as the swing flag and
                            // start the slash clip.
                            SendState();
                        }
                    }
                    else
                    {
                        agent.Stop(0.2f);
                        timer += Time.deltaTime;
                        // Damage lands once, 0.45 s into the swing, and the swing ends at 1.15 s.
                        if (!struck && timer > 0.45f) { struck = true; Slash(); }
                        if (timer > 1.15f) Set(State.Search);
                    }
                    break;
                }

                case State.Search:
                    // Stands still for 4 to 6.5 s facing the last noise, then AfterSearch decides
                    // what comes next.
                    if (Impulse()) { StopMoving(); timer = Random.Range(4f, 6.5f); focus = heardAt; }
                    agent.Stop(0.2f);
                    if ((timer -= Time.deltaTime) <= 0f) AfterSearch();
                    break;

                case State.Lure:
                {
                    // Hides out of sight near a closed door and mimics a voice he heard.
                    if (Impulse()) { timer = 50f; mimicTimer = Random.Range(3f, 6f); stuckTimer = 0f; if (!FindHidingSpot(out destination)) { Set(State.Roam); break; } }
                    timer -= Time.deltaTime;
                    // Walks while more than 0.8 m away. After 3 s of being stuck he treats the
                    // spot as reached.
                    if (Flat(Feet(), destination) > 0.8f && stuckTimer < 3f)
                    {
                        agent.OverrideAgent(Plugin.RunSpeed.Value * 0.6f, 20f, 0.2f);
                        agent.SetDestination(destination);
                        stuckTimer = enemy.Rigidbody.notMovingTimer > 0.6f ? stuckTimer + Time.deltaTime : 0f;
                    }
                    else if (InDoorSwing(destination) && (doorCheck -= Time.deltaTime) <= 0f)
                    {
                        // His spot is in a door's swing: go for the nearest player, or find another spot.
                        doorCheck = 1f;
                        // The nearest living player within 5 m becomes a noise, and Heard then
                        // picks claw, crouch or run.
                        PlayerAvatar poke = null; float best = 5f;
                        foreach (var p in SemiFunc.PlayerGetList()) if (Alive(p))
                        { float d = Vector3.Distance(p.transform.position, Feet()); if (d < best) { best = d; poke = p; } }
                        if (poke) { Heard(poke.transform.position, poke); break; }
                        // With nobody near, he moves to another spot; with no spot at all, he
                        // roams.
                        if (FindHidingSpot(out Vector3 next))
                        {
                            destination = next;
                            stuckTimer = 0f;
                        }
                        else Set(State.Roam);
                    }
                    else
                    {
                        // Here: stand and wait, mimicking now and then.
                        agent.Stop(0.2f);
                        // Tries a mimic every 6 to 11 s after the first 3 to 6 s. A negative id
                        // from PickTarget means nobody to mimic, and only the wait restarts.
                        if ((mimicTimer -= Time.deltaTime) <= 0f)
                        {
                            mimicTimer = Random.Range(6f, 11f);
                            int id = Mimic.PickTarget(lastVoice);
                            if (id >= 0) DoMimic(id);
                        }
                    }
                    // The Lure limit ends the wait even while he is still walking to his spot.
                    if (timer <= 0f) Set(State.Roam);
                    break;
                }

                case State.Cloud:
                    // Entry also starts the 70 s cooldown, so AfterSearch will not choose Cloud
                    // again soon.
                    if (Impulse()) { StopMoving(); timer = 3.2f; cloudCooldown = 70f; struck = false; }
                    agent.Stop(0.2f);
                    timer -= Time.deltaTime;
                    // The cloud is released once, 1 s in, when the timer drops from 3.2 below 2.2,
                    // at his feet on every client.
                    if (!struck && timer < 2.2f)
                    {
                        struck = true;
                        if (SemiFunc.IsMultiplayer())
                            photonView.RPC(nameof(Scp939_CloudRPC), RpcTarget.All, Feet());
                        else Scp939_CloudRPC(Feet());
                    }
                    if (timer <= 0f) Set(State.Roam);
                    break;

                case State.Flee:
                    // A 3.5 s sprint. If no flee point is found, he roams instead.
                    if (Impulse()) { timer = 3.5f; if (!PickFleePoint(out destination)) { Set(State.Roam); break; } }
                    agent.OverrideAgent(Plugin.RunSpeed.Value * 1.1f, 40f, 0.2f);
                    enemy.Rigidbody.OverrideFollowPosition(0.2f, Plugin.RunSpeed.Value * 1.7f, -1f);
                    agent.SetDestination(destination);
                    if ((timer -= Time.deltaTime) <= 0f) Set(State.Roam);
                    break;

                case State.Stun:
                    if (Impulse()) StopMoving();
                    // When the game's stun wears off, he searches where he last heard something.
                    if (!enemy.IsStunned()) Set(State.Search);
                    break;

                case State.Despawn:
                    // Runs once; the game's despawn then takes over the object.
                    if (Impulse()) { StopMoving(); enemy.EnemyParent.Despawn(); }
                    break;
            }

            // Facing is worked out every host frame after the state step.
            RotationLogic();
        }

        // After a search: maybe lure with a voice, maybe release the cloud, otherwise roam.
        private void AfterSearch()
        {
            // Lure needs mimicry on, a roll under LureChance and someone to mimic. The cloud is
            // rolled only if that fails, then roam.
            if (Plugin.Mimic.Value && Random.value < Plugin.LureChance.Value && Mimic.PickTarget(lastVoice) >= 0)
            {
                Set(State.Lure);
                return;
            }
            if (cloudCooldown <= 0f && Random.value < Plugin.CloudChance.Value)
            {
                Set(State.Cloud);
                return;
            }
            Set(State.Roam);
        }

        private void DoMimic(int id)
        {
            // The seed goes to every client; the asked player's client passes it to Mimic.MyClip.
            int seed = Random.Range(0, 1000);
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(Scp939_MimicRPC), RpcTarget.All, id, seed);
                return;
            }
            Scp939_MimicRPC(id, seed);
        }

        // ------------------------------------------------------------------------- attacks

        private void LungeHits()
        {
            // The hit point is 0.9 m ahead of his feet. Players within 1.5 m of it flat, from 1 m
            // below to 1.8 m above, with a clear waist-height line, are struck.
            Vector3 front = Feet() + transform.forward * 0.9f;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!Alive(p) || hitThisLunge.Contains(p)) continue;
                Vector3 at = p.transform.position;
                if (Flat(front, at) < 1.5f && at.y - front.y > -1f && at.y - front.y < 1.8f
                    && !Blocked(Feet() + Vector3.up * 0.8f, at + Vector3.up * 0.8f, p))
                {
                    hitThisLunge.Add(p);
                    struck = true;
                    // Kind 1 marks a lunge for Caught, Hit and the hit RPC.
                    Strike(p, Plugin.LungeDamage.Value, 1, front, 1.5f);
                }
            }
        }

        private void Slash()
        {
            bool any = false;
            // Everyone inside the 2.3 m arc is struck by one swing.
            foreach (var p in SemiFunc.PlayerGetList())
                if (Alive(p) && InArc(p, 2.3f))
                {
                    Strike(p, Plugin.ClawDamage.Value, 2, Feet(), 2.3f);
                    any = true;
                }
            // A swing that hits nobody plays the whiff sound on every client.
            if (!any) Sting(3);
        }

        // The victim's own client confirms the hit from where it really stands; the host then applies it.
        private void Strike(PlayerAvatar p, int damage, int kind, Vector3 from, float reach)
        {
            // Records the attempt, then asks only the victim's owner to verify it. Locally, the
            // RPC method is called directly with a default info.
            if (!p || !p.photonView) return;
            int id = p.photonView.ViewID;
            strikes[id] = Time.time;
            if (!SemiFunc.IsMultiplayer() || p.isLocal)
            {
                Scp939_StrikeRPC(id, kind, from, reach);
                return;
            }
            photonView.RPC(nameof(Scp939_StrikeRPC), p.photonView.Owner, id, kind, from, reach);
        }

        [PunRPC]
        public void Scp939_StrikeRPC(int victim, int kind, Vector3 from, float reach, PhotonMessageInfo info = default)
        {
            // A direct local call has no sender and skips the master check; a networked call must
            // come from the master.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar mine = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            // Each receiving client goes on only if it is the named victim and still counts as
            // alive.
            if (!mine || !mine.photonView || mine.photonView.ViewID != victim || !Alive(mine)) return;
            Vector3 at = mine.transform.position;
            float dy = at.y - from.y;
            // The victim's client allows 1 m beyond reach flat, and a height from 1.8 m below to
            // 2.3 m above the strike origin.
            if (Flat(from, at) > reach + 1f || dy < -1.8f || dy > 2.3f) return;
            // The host confirms and applies its own hit directly; any other victim reports back to
            // the master.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Caught(mine, kind);
                return;
            }
            photonView.RPC(nameof(Scp939_CaughtRPC), RpcTarget.MasterClient, victim, kind);
        }

        [PunRPC]
        public void Scp939_CaughtRPC(int victim, int kind, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClient()) return;
            var p = SemiFunc.PlayerAvatarGetFromPhotonID(victim);
            // Accepted only from the client that owns the victim's view, so a player can report
            // only their own hit.
            if (!p || !p.photonView || info.Sender == null || p.photonView.OwnerActorNr != info.Sender.ActorNumber) return;
            Caught(p, kind);
        }

        private void Caught(PlayerAvatar p, int kind)
        {
            int id = p.photonView.ViewID;
            // A confirmation older than 2 s, or one for a strike already used, is ignored.
            // Removing the entry prevents repeats.
            if (!Alive(p) || !strikes.TryGetValue(id, out float when) || Time.time - when > 2f) return;
            strikes.Remove(id);
            // A lunge deals 9999 when LungeKills is on, else LungeDamage; a claw deals ClawDamage.
            Hit(p, kind == 1 ? (Plugin.LungeKills.Value ? 9999 : Plugin.LungeDamage.Value) : Plugin.ClawDamage.Value, kind);
        }

        /// <summary>
        /// True when the player is within 1.8 m of height, within range flat, and inside 65° of his
        /// facing unless closer than 0.6 m, with a clear line at chest or knee height.
        /// </summary>
        private bool InArc(PlayerAvatar p, float range)
        {
            Vector3 from = Feet();
            Vector3 to = p.transform.position - from;
            if (Mathf.Abs(to.y) > 1.8f) return false;
            to.y = 0f;
            if (to.magnitude > range) return false;
            if (to.magnitude > 0.6f && Vector3.Angle(transform.forward, to) > 65f) return false;
            if (!Blocked(from + Vector3.up * 0.9f, p.transform.position + Vector3.up * 0.8f, p)) return true;
            return !Blocked(from + Vector3.up * 0.35f, p.transform.position + Vector3.up * 0.3f, p);
        }

        private void Hit(PlayerAvatar p, int damage, int kind)
        {
            if (!p || !p.playerHealth) return;
            // Health is read before the hurt call, so the knockback test uses the value from
            // before the hit.
            int health = p.playerHealth.health;
            p.playerHealth.HurtOther(damage, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy), false);
            // The knockback applies only when the damage is less than the health before the hit. A
            // lunge throws harder and longer (55, 1.4 s) than a claw (30, 0.8 s).
            if (health > damage && p.tumble)
            {
                Vector3 push = p.transform.position - transform.position;
                push.y = 0f;
                // Pushes away from him, or along his facing when the two stand on the same spot.
                push = push.sqrMagnitude > 0.001f ? push.normalized : transform.forward;
                float force = kind == 1 ? 55f : 30f;
                p.tumble.TumbleRequest(true, false);
                p.tumble.TumbleOverrideTime(kind == 1 ? 1.4f : 0.8f);
                // The force is (direction + 0.6 up) normalised, times 55 for a lunge or 30 for a
                // claw.
                p.tumble.TumbleForce((push + Vector3.up * 0.6f).normalized * force);
                p.tumble.TumbleTorque(Random.onUnitSphere * force);
            }
            // Hit sounds and camera shakes play on every client.
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(Scp939_HitRPC), RpcTarget.All, p.photonView.ViewID, kind);
                return;
            }
            Scp939_HitRPC(p.photonView.ViewID, kind);
        }

        // ---------------------------------------------------------------------- geometry

        private Vector3 Feet()
        {
            // Horizontal position comes from the physics body and height from this transform,
            // because the body can lead or lag the transform.
            if (!enemy || !enemy.Rigidbody) return transform.position;
            var body = enemy.Rigidbody.transform.position;
            return new Vector3(body.x, transform.position.y, body.z);
        }

        /// <summary>
        /// Horizontal distance only. Height is checked separately wherever it matters.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// If LungeMax were 10, slack 1.5 would widen the band to 1.5–11.5 m. The height difference
        /// must stay under 1.2 m whatever the slack.
        /// </summary>
        private static bool InLungeRange(Vector3 from, Vector3 to, float slack = 0f)
        {
            float d = Flat(from, to);
            return d >= LungeMin - slack && d <= LungeMax + slack && Mathf.Abs(to.y - from.y) < 1.2f;
        }

        // A straight run on the navmesh and nothing in the way at two heights.
        private bool Clear(Vector3 from, Vector3 to)
        {
            // Both ends snap to the navmesh within 1.5 m. An end that cannot snap is used as it
            // is.
            if (NavMesh.SamplePosition(from, out var a, 1.5f, NavMesh.AllAreas)) from = a.position;
            if (NavMesh.SamplePosition(to, out var b, 1.5f, NavMesh.AllAreas)) to = b.position;
            // NavMesh.Raycast returns true when the straight path meets an edge, which means there
            // is no straight run.
            if (NavMesh.Raycast(from, to, out _, NavMesh.AllAreas)) return false;
            return !Blocked(from + Vector3.up * 0.6f, to + Vector3.up * 0.6f, null)
                && !Blocked(from + Vector3.up * 1.2f, to + Vector3.up * 1.2f, null);
        }

        private bool Blocked(Vector3 a, Vector3 b, PlayerAvatar target)
        {
            Vector3 dir = b - a;
            float dist = dir.magnitude;
            // Points under 5 cm apart count as unblocked.
            if (dist < 0.05f) return false;
            int mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart");
            // Casts against world and grabbable layers and ignores triggers. Only the first 16
            // hits fit the shared buffer.
            int got = Physics.RaycastNonAlloc(a, dir / dist, hits, dist, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < got; i++)
            {
                var c = hits[i].collider;
                if (!c) continue;
                // His own colliders and any player or tumble collider do not block the line.
                if (enemy && enemy.EnemyParent && c.transform.IsChildOf(enemy.EnemyParent.transform)) continue;
                if (c.GetComponentInParent<PlayerAvatar>() || c.GetComponentInParent<PlayerTumble>()) continue;
                return true;
            }
            return false;
        }

        // The nearest point around the sound that is in lunge range and has a clear line to it.
        private bool FindVantage(Vector3 sound, out Vector3 spot)
        {
            // Tries 48 points: 16 directions on rings at 45%, 65% and 85% of LungeMax. If LungeMax
            // were 10, the rings would be 4.5, 6.5 and 8.5 m.
            spot = sound;
            Vector3 from = Feet();
            float best = float.MaxValue;
            bool found = false;
            foreach (float radius in new[] { LungeMax * 0.45f, LungeMax * 0.65f, LungeMax * 0.85f })
            {
                for (int i = 0; i < 16; i++)
                {
                    float angle = i * Mathf.PI * 2f / 16f;
                    if (NavMesh.SamplePosition(sound + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, out var hit, 1.2f, NavMesh.AllAreas)
                        && !InDoorSwing(hit.position) && InLungeRange(hit.position, sound) && Clear(hit.position, sound))
                    {
                        // Among valid spots, the one closest to his feet wins, giving the shortest
                        // detour.
                        float d = Flat(from, hit.position);
                        if (d < best)
                        {
                            best = d;
                            spot = hit.position;
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        // Somewhere no player can see: beside the nearest closed door first, else any level point nearby.
        private bool FindHidingSpot(out Vector3 spot)
        {
            // Starts at his feet, so a failed search still returns a defined point.
            spot = Feet();
            // Searches around the last noise if one has been heard since spawn, else around
            // himself.
            Vector3 around = heardTime > 0f ? heardAt : Feet();
            var players = SemiFunc.PlayerGetList();

            bool Unseen(Vector3 z)
            {
                // A spot fails if any living player is within 5 m of it or has a clear line from
                // head height to it.
                foreach (var p in players)
                    if (Alive(p) && (Vector3.Distance(p.transform.position, z) < 5f
                        || !Blocked(p.transform.position + Vector3.up * 1.5f, z + Vector3.up * 0.7f, null)))
                        return false;
                return true;
            }

            float best = float.MaxValue;
            bool found = false;
            foreach (var door in FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            {
                if (!door || !door.closed) continue;
                Vector3 at = door.transform.position;
                float d = Vector3.Distance(at, around);
                // Skips doors more than 22 m from the search centre or farther than the best door
                // so far.
                if (d > 22f || d > best) continue;
                for (int i = 0; i < 12; i++)
                {
                    // Twelve points 30° apart on a 2 m circle around the door.
                    float angle = i * Mathf.PI / 6f;
                    if (NavMesh.SamplePosition(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2f, out var hit, 1f, NavMesh.AllAreas)
                        && !InDoorSwing(hit.position) && Unseen(hit.position))
                    {
                        best = d;
                        spot = hit.position;
                        found = true;
                        // The first valid point for a door is enough; the loop then checks nearer
                        // doors.
                        break;
                    }
                }
            }
            if (found) return true;

            // Fallback: up to 20 level points from SemiFunc.LevelPointGet around the centre, each
            // checked the same way.
            for (int i = 0; i < 20; i++)
            {
                LevelPoint point = SemiFunc.LevelPointGet(around, 4f, 16f);
                if (point && NavMesh.SamplePosition(point.transform.position, out var hit, 2f, NavMesh.AllAreas)
                    && !InDoorSwing(hit.position) && Unseen(hit.position))
                {
                    spot = hit.position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True within 1.7 m flat and 2.5 m of height of any hinge, or when a 0.6 m sphere 0.8 m
        /// above the point touches a hinge-layer collider.
        /// </summary>
        private static bool InDoorSwing(Vector3 p)
        {
            if (Time.time - doorCacheTime > 5f || doorCache == null)
            {
                doorCache = FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None);
                doorCacheTime = Time.time;
            }
            foreach (var door in doorCache)
            {
                if (!door) continue;
                // Uses the hinge point if the door has one, else the door's own position.
                Vector3 hinge = door.hingePoint ? door.hingePoint.position : door.transform.position;
                if (Mathf.Abs(hinge.y - p.y) < 2.5f && Flat(hinge, p) < 1.7f) return true;
            }
            return Physics.CheckSphere(p + Vector3.up * 0.8f, 0.6f, LayerMask.GetMask("PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore);
        }

        private bool PickRoamPoint(out Vector3 p)
        {
            p = transform.position;
            // If nothing lies 5 to 20 m away, a second, wider query is tried.
            LevelPoint point = SemiFunc.LevelPointGet(transform.position, 5f, 20f) ?? SemiFunc.LevelPointGet(transform.position, 0f, 999f);
            // The point is jittered by up to 3 m and snapped to the navmesh within 5 m.
            if (point && NavMesh.SamplePosition(point.transform.position + Random.insideUnitSphere * 3f, out var hit, 5f, NavMesh.AllAreas))
            {
                p = hit.position;
                return true;
            }
            return false;
        }

        // A level point that is not towards the nearest player.
        private bool PickFleePoint(out Vector3 p)
        {
            p = transform.position;
            PlayerAvatar nearest = null;
            float best = float.MaxValue;
            foreach (var player in SemiFunc.PlayerGetList())
                if (Alive(player))
                {
                    float d = Vector3.Distance(player.transform.position, transform.position);
                    if (d < best) { best = d; nearest = player; }
                }

            // Candidates must not point back toward the nearest player; a negative dot product
            // with the away direction rejects them.
            Vector3 away = nearest ? transform.position - nearest.transform.position : transform.forward;
            away.y = 0f;
            for (int i = 0; i < 10; i++)
            {
                LevelPoint point = SemiFunc.LevelPointGet(transform.position, 8f, 25f);
                if (!point) continue;
                Vector3 to = point.transform.position - transform.position;
                to.y = 0f;
                if (nearest && Vector3.Dot(to, away) < 0f) continue;
                if (NavMesh.SamplePosition(point.transform.position, out var hit, 3f, NavMesh.AllAreas))
                {
                    p = hit.position;
                    return true;
                }
            }
            // After 10 failed picks, any roam point will do, whatever its direction.
            return PickRoamPoint(out p);
        }

        private void RotationLogic()
        {
            // Crouching and searching face the noise; the swing faces its target; the dive and landing keep
            // their heading. Otherwise he faces where he walks.
            Vector3 face = Vector3.zero;
            switch (state)
            {
                case State.Crouch:
                case State.Search:
                    face = heardAt - transform.position;
                    break;
                case State.Claw:
                    // While walking in during Claw he faces his motion; once the swing starts he
                    // turns to focus.
                    face = timer > 0f ? focus - transform.position : enemy.NavMeshAgent.AgentVelocity;
                    break;
                case State.Lunge:
                case State.Land:
                    break;
                default:
                    face = enemy.NavMeshAgent.AgentVelocity;
                    break;
            }
            face.y = 0f;
            // A near-zero vector, such as standing still, Lunge or Land, keeps the last target, so
            // he holds his heading.
            if (face.sqrMagnitude > 0.01f) rotationTarget = Quaternion.LookRotation(face);

            // The spring smooths the turn toward the target instead of snapping.
            transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget);

            enemy.Rigidbody.rotationSpeedIdle = 2f;
            enemy.Rigidbody.rotationSpeedChase = 5f;
        }

        /// <summary>
        /// Consumes the entry flag, so at most one caller per state change sees true.
        /// </summary>
        private bool Impulse()
        {
            if (!impulse) return false;
            impulse = false;
            return true;
        }

        private void StopMoving()
        {
            // Clears the path and puts the agent on the physics body, so the agent and the body
            // start from the same spot.
            enemy.NavMeshAgent.ResetPath();
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
        }

        /// <summary>
        /// Disabled players, dead players and players the game marks unnoticed are all ignored.
        /// </summary>
        private static bool Alive(PlayerAvatar p) => p && !p.isDisabled && !p.deadSet && !Unnoticed(p);

        // EnemyDirector keeps the list of players the game marked unnoticed (Enemy Vision: None).
        private static bool Unnoticed(PlayerAvatar p) =>
            EnemyDirector.instance && EnemyDirector.instance.debugNoVision.Contains(p.steamID);

        // ---------------------------------------------------------------------- replication

        private void Set(State s, bool force = false)
        {
            // Clients cannot change state. Re-entering the same state needs force, which also
            // re-arms the entry code.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || (s == state && !force)) return;
            state = s;
            impulse = true;
            timer = 0f;
            // Each state change resets the timer and aims focus at the last noise.
            focus = heardAt;
            SendState();
        }

        private void SendState()
        {
            // Sent to others only, since the host already holds the values. The last argument is
            // the claw swing flag.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC(nameof(Scp939_StateRPC), RpcTarget.Others,
                    (int)state, variant, focus, timer > 0f);
            // The host sets its own swing flag here, the same way clients do on receipt.
            clawSwingShown = state == State.Claw && timer > 0f;
        }

        private void Sting(int id)
        {
            // Played through the RPC on every client, including the host.
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(Scp939_SoundRPC), RpcTarget.All, id);
                return;
            }
            Scp939_SoundRPC(id);
        }

        // ----------------------------------------------------------------- spawn / death / sound

        public void OnSpawn()
        {
            // Only the host resets hearing and mimic memory.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            SemiFunc.EnemySpawn(enemy);
            heardTime = -99f;
            lastVoice = null;
            // Setting Despawn first makes Set(State.Spawn) go through even if he was already in
            // Spawn.
            state = State.Despawn;
            Set(State.Spawn);
        }

        // Hurt: a cry, then a short flight unless he fled only a moment ago.
        public void OnHurt()
        {
            // The cry plays on every client, but only the host decides about fleeing.
            if (voice) voice.PlayOneShot(Assets939.Any("pain_1", "pain_2", "pain_4"), 1f);
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (fleeCooldown > 0f) return;
            // Hurts during spawn, despawn or stun do not start a flight or its cooldown.
            if (state == State.Despawn || state == State.Spawn || state == State.Stun) return;
            fleeCooldown = 10f;
            Set(State.Flee);
        }

        public void OnDeath()
        {
            // PlayClipAtPoint uses its own temporary source, so the death cry outlives the
            // despawn.
            if (model) AudioSource.PlayClipAtPoint(Assets939.Sound("death2"), model.position, 1f);
            if (SemiFunc.IsMasterClientOrSingleplayer()) enemy.EnemyParent.Despawn();
        }

        // ------------------------------------------------------------- visuals (everyone)

        private Vector3 lastPos;
        /// <summary>
        /// Smoothed speed from the model's movement, so clients without the agent animate the same
        /// way.
        /// </summary>
        private float speed;
        /// <summary>
        /// Countdown to the next footstep, drained faster the quicker he moves.
        /// </summary>
        private float stepTimer;

        private void Animate()
        {
            if (!anim || !model) return;
            Vector3 now = model.position;
            // Floors the frame time, so a zero delta does not divide by zero.
            float measured = (now - lastPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            lastPos = now;
            // Eased toward the measured speed and capped at 25, so a teleport does not spike it.
            speed = Mathf.Lerp(speed, Mathf.Min(measured, 25f), Time.deltaTime * 6f);

            // Above 0.35 m/s he counts as moving for clip choice and footsteps.
            bool moving = speed > 0.35f;
            bool swing = state == State.Claw && clawSwingShown;

            // Watch the state AND the swing flag on everyone.
            if (state != animState || swing != animSwing)
            {
                // Runs once per change of state or swing flag.
                switch (state)
                {
                    case State.Crouch: Sequence("939_idleToCrouched", "939_crouched"); break;
                    case State.Lunge: Sequence("939_lunge", "939_lungeAir"); break;
                    case State.Land: Sequence(variant == 1 ? "939_lungeHit" : "939_lungeLand"); break;
                    // A claw without the swing clears the queue, so run or idle clips play during
                    // the approach.
                    case State.Claw: if (swing) Sequence(variant == 1 ? "939_slash2" : "939_slash"); else seq.Clear(); break;
                    // Speed is set after Sequence because Play resets the speed to 1.
                    case State.Cloud: Sequence("939_amnesticCloud_release"); Speed("939_amnesticCloud_release", 2.4f); break;
                    case State.Stun: Sequence(Random.value < 0.5f ? "939_hit_02" : "939_hit_03"); break;
                    case State.Lure:
                    default: seq.Clear(); break;
                }
                if (state == State.Claw && swing && voice) voice.PlayOneShot(Assets939.Any("slash", "swing_1"), 0.9f);
                if (state == State.Lunge && voice) voice.PlayOneShot(Assets939.Sound("swing_1"), 1f);
                if (state == State.Land && variant == 0 && voice) voice.PlayOneShot(Assets939.Sound("exhaustion"), 0.8f);
                // Entering Crouch starts the chase sting locally on each client.
                if (state == State.Crouch) Alert("chase_made_sound", 0.8f);
                animState = state;
                animSwing = swing;
            }

            AdvanceSequence();
            if (seq.Count == 0)
            {
                string c;
                // While luring he crouches when still and runs when moving.
                if (state == State.Lure) c = moving ? "939_runForward" : "939_crouched";
                else if (moving) c = speed > 3.2f ? "939_sprint" : "939_runForward";
                else c = "939_idle";

                // Crossfades only when the clip is not already playing, so loops are not
                // restarted.
                if (!anim.IsPlaying(c)) Play(c, 0.3f);
                // Playback follows speed: at 6.5 m/s the sprint plays at 1x, clamped to 0.7–1.8;
                // the run uses 2.4 m/s for 1x.
                if (c == "939_sprint") anim[c].speed = Mathf.Clamp(speed / 6.5f, 0.7f, 1.8f);
                else if (c == "939_runForward") anim[c].speed = Mathf.Clamp(speed / 2.4f, 0.5f, 1.6f);

                // At 4 m/s the step timer drains twice as fast, giving a step every 0.225 s.
                if (moving && (stepTimer -= Time.deltaTime * Mathf.Clamp(speed / 2f, 0.6f, 3.5f)) <= 0f)
                {
                    stepTimer = 0.45f;
                    if (feet)
                        feet.PlayOneShot(Assets939.Any("footstep1", "footstep2", "footstep3", "footstep4", "footstep5"),
                            Mathf.Clamp(speed / 6f, 0.25f, 0.9f));
                }
            }
        }

        // Sets the model onto the floor under his rig, eased, so he neither floats nor sinks.
        private void LateUpdate()
        {
            // Runs after animation each frame, so floor fitting corrects the posed legs.
            if (!model) return;
            Transform p = model.parent;
            // Either any player grabbing the body, or the parent tilted more than 20° from
            // upright.
            if (enemy && enemy.Rigidbody && enemy.Rigidbody.physGrabObject
                && enemy.Rigidbody.physGrabObject.playerGrabbing.Count > 0
                || Vector3.Angle(p.up, Vector3.up) > 20f)
            {
                // Grabbed or tipped over: back to his rest pose.
                model.localPosition = modelHome;
                model.localRotation = Quaternion.identity;
                return;
            }

            // The ray starts 0.5 m above the parent and reaches 4 m down, so floors up to 3.5 m
            // below are found.
            int got = Physics.RaycastNonAlloc(p.position + Vector3.up * 0.5f, Vector3.down,
                floorHits, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            float floor = float.NegativeInfinity;
            for (int i = 0; i < got; i++)
            {
                var c = floorHits[i].collider;
                if (!c) continue;
                // Never stand on his own body, or on anything that can be picked up.
                if (enemy.EnemyParent && c.transform.IsChildOf(enemy.EnemyParent.transform)) continue;
                if (c.GetComponentInParent<PhysGrabObject>()) continue;
                // The highest remaining hit is the floor.
                floor = Mathf.Max(floor, floorHits[i].point.y);
            }

            Vector3 want = p.TransformPoint(modelHome);
            // With no floor found, the model sits at its rest position.
            if (float.IsNegativeInfinity(floor))
            {
                model.position = want;
                return;
            }
            // Glide between floors, but jump straight to one that is far away.
            if (float.IsNaN(planted)) planted = floor;
            else if (Mathf.Abs(planted - floor) > 1.5f) planted = floor;
            else planted = Mathf.Lerp(planted, floor, Time.deltaTime * 12f);
            // Without contacts, or during Lunge, the model stands right on the planted floor.
            float y = planted;

            // Where the legs actually reach.
            if (contacts != null && contacts.Length > 0 && state != State.Lunge)
            {
                float lowest = float.MaxValue;
                foreach (var c in contacts)
                    if (c) lowest = Mathf.Min(lowest, c.position.y);
                // Shifts the model so the lowest contact sits sole above planted. With a contact
                // at 1.2, sole 0.1 and planted 1.0, the target is model.y − 0.1.
                if (lowest < float.MaxValue) y = model.position.y - (lowest - sole - planted);
                // Eased, so leg motion does not make the body jitter.
                y = Mathf.Lerp(model.position.y, y, Time.deltaTime * 15f);
            }

            model.position = new Vector3(want.x, y, want.z);
        }

        /// <summary>
        /// Clips the Animation lacks are dropped. If none remain, the queue stays empty and
        /// locomotion takes over.
        /// </summary>
        private void Sequence(params string[] clips)
        {
            seq.Clear();
            foreach (var c in clips) if (anim[c] != null) seq.Add(c);
            seqIndex = 0;
            if (seq.Count > 0) StartStep();
        }

        private void StartStep()
        {
            string c = seq[seqIndex];
            // Every step but the last holds its last frame, so normalizedTime can reach 0.97. The
            // last step loops only if its clip loops.
            if (seqIndex < seq.Count - 1) anim[c].wrapMode = WrapMode.ClampForever;
            else anim[c].wrapMode = anim[c].clip.isLooping ? WrapMode.Loop : WrapMode.ClampForever;
            // The first clip blends in over 0.15 s, later ones over 0.1 s.
            Play(c, seqIndex == 0 ? 0.15f : 0.1f);
        }

        private void AdvanceSequence()
        {
            // The last clip is never advanced past; it stays until another Sequence or a clear.
            if (seq.Count == 0 || seqIndex >= seq.Count - 1) return;
            var s = anim[seq[seqIndex]];
            if (s != null && s.normalizedTime >= 0.97f)
            {
                seqIndex++;
                StartStep();
            }
        }

        private void Speed(string clip, float s) { if (anim[clip] != null) anim[clip].speed = s; }

        private void Play(string clip, float fade)
        {
            if (anim[clip] == null) return;
            // Resets the speed to 1, undoing any earlier speed scaling on that clip.
            anim[clip].speed = 1f;
            anim.CrossFade(clip, fade);
        }

        private void Sounds()
        {
            // Acts only when the state changes, not every frame.
            if (!breath || state == soundState) return;
            soundState = state;
            AudioClip next = null; float vol = 0.6f;
            switch (state)
            {
                case State.Spawn: case State.Roam: case State.Idle: case State.Search: case State.Lure:
                    next = Assets939.Any("idle_breathing", "idle_breathing_2"); vol = 0.55f; break;
                case State.Run: case State.Crouch: case State.Claw: case State.Flee:
                    next = Assets939.Sound("chase_quiet"); vol = 0.8f; break;
            }
            // Lure uses idle breathing but almost silent, at 0.15.
            if (state == State.Lure) vol = 0.15f;

            // States with no breath clip (Lunge, Land, Cloud, Stun) keep whatever was playing;
            // only Despawn stops it.
            if (next == null) { if (state == State.Despawn) breath.Stop(); return; }
            // The clip restarts only if it differs or has stopped; the volume is updated either
            // way.
            if (breath.clip != next || !breath.isPlaying) { breath.clip = next; breath.Play(); }
            breath.volume = vol;
        }

        // ------------------------------------------------------------------------------ RPCs

        [PunRPC]
        public void Scp939_StateRPC(int s, int v, Vector3 f, bool swinging, PhotonMessageInfo info = default)
        {
            // Accepted only from the master. The host has already applied the same values in Set.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            state = (State)s;
            variant = v;
            focus = f;
            clawSwingShown = swinging;
        }

        [PunRPC]
        public void Scp939_SoundRPC(int id, PhotonMessageInfo info = default)
        {
            // Sound 1 is the detection sting through Alert; sound 3 is the claw whiff.
            if (!SemiFunc.MasterOnlyRPC(info) || !voice) return;
            if (id == 1) { Alert("chase_detected", 0.9f); return; }
            if (id == 3) voice.PlayOneShot(Assets939.Sound("claw_beta"), 0.7f);
        }

        // The victim gets a jumpscare and a hard shake; everyone else nearby a lighter one.
        [PunRPC]
        public void Scp939_HitRPC(int victim, int kind, PhotonMessageInfo info = default)
        {
            // Runs on every client. Only the named victim gets the jumpscare and the strong shake.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (voice)
                voice.PlayOneShot(kind == 1 ? Assets939.Sound("bite_beta") : Assets939.Any("slash_hit_1", "slash_hit_2", "slash_hit_3"), 1f);

            PlayerAvatar mine = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            if (mine && mine.photonView && mine.photonView.ViewID == victim)
            {
                AudioClip sting = Assets939.Any("jumpscare_high", "jumpscare_mid", "jumpscare_low");
                if (sting)
                {
                    // A non-spatial source, so the victim hears the jumpscare at full level. It is
                    // destroyed half a second after the clip ends.
                    var go = new GameObject("939 Jumpscare");
                    var src = go.AddComponent<AudioSource>();
                    src.spatialBlend = 0f;
                    src.outputAudioMixerGroup = voice ? voice.outputAudioMixerGroup : null;
                    src.PlayOneShot(sting, 0.9f);
                    Destroy(go, sting.length + 0.5f);
                }
                if (GameDirector.instance && GameDirector.instance.CameraShake)
                    GameDirector.instance.CameraShake.Shake(6f, 0.4f);
            }
            else if (GameDirector.instance && GameDirector.instance.CameraShake && model)
                GameDirector.instance.CameraShake.ShakeDistance(3f, 2f, 8f, model.position, 0.25f);
        }

        // The mimicked player's own client sends its recorded clip in chunks, or asks for a spoken line instead.
        [PunRPC]
        public void Scp939_MimicRPC(int playerViewId, int seed, PhotonMessageInfo info = default)
        {
            // Every client resets its assembly state and records who was asked; only that player's
            // client goes on to send.
            if (!SemiFunc.MasterOnlyRPC(info) || !Plugin.Mimic.Value) return;
            mimicAsked = playerViewId;
            mimicClip = -1;
            mimicParts = null;
            PlayerAvatar mine = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            if (!mine || !mine.photonView || mine.photonView.ViewID != playerViewId) return;
            // Without a recorded clip, the asked player requests a spoken line on every client
            // instead.
            float[] clip = Mimic.MyClip(seed);
            if (clip == null)
            {
                if (SemiFunc.IsMultiplayer())
                {
                    photonView.RPC(nameof(Scp939_MimicTtsRPC), RpcTarget.All, playerViewId);
                    return;
                }
                Scp939_MimicTtsRPC(playerViewId);
                return;
            }
            // A random id per clip lets receivers tell this transfer apart from an earlier one.
            StartCoroutine(SendClip(Mimic.Encode(clip), Random.Range(1, int.MaxValue)));
        }

        private IEnumerator SendClip(byte[] data, int id)
        {
            // Ceiling division, so a partial last chunk still counts: 13,000 bytes gives 3.
            int count = (data.Length + ChunkBytes - 1) / ChunkBytes;
            for (int i = 0; i < count; i++)
            {
                var part = new byte[Mathf.Min(ChunkBytes, data.Length - i * ChunkBytes)];
                System.Array.Copy(data, i * ChunkBytes, part, 0, part.Length);
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC(nameof(Scp939_MimicChunkRPC), RpcTarget.All, id, i, count, part);
                else Scp939_MimicChunkRPC(id, i, count, part);
                // A 0.05 s pause between chunks spreads the transfer over several frames.
                yield return new WaitForSeconds(0.05f);
            }
        }

        // Only the player that was asked may send the clip.
        private bool FromAsked(PhotonMessageInfo info)
        {
            // Single player has no sender to check.
            if (!SemiFunc.IsMultiplayer()) return true;
            var p = SemiFunc.PlayerAvatarGetFromPhotonID(mimicAsked);
            return p && p.photonView && info.Sender != null && p.photonView.OwnerActorNr == info.Sender.ActorNumber;
        }

        [PunRPC]
        public void Scp939_MimicChunkRPC(int id, int index, int count, byte[] part, PhotonMessageInfo info = default)
        {
            // Rejects bad indexes, missing data, and more than 40 chunks, which is above 240,000
            // bytes.
            if (!Plugin.Mimic.Value || !FromAsked(info) || count <= 0 || count > 40 || index < 0 || index >= count || part == null) return;
            // A new id or chunk count starts a fresh buffer and drops any partial earlier clip.
            if (id != mimicClip || mimicParts == null || mimicParts.Length != count)
            {
                mimicClip = id;
                mimicParts = new byte[count][];
                mimicCount = 0;
            }
            // Duplicate chunks are ignored, so the count reaches the total only once every index
            // has arrived.
            if (mimicParts[index] == null)
            {
                mimicParts[index] = part;
                mimicCount++;
            }
            if (mimicCount < count) return;

            int total = 0;
            foreach (var p in mimicParts) total += p.Length;
            var all = new byte[total];
            int at = 0;
            foreach (var p in mimicParts)
            {
                System.Array.Copy(p, 0, all, at, p.Length);
                at += p.Length;
            }
            // Cleared before playing, so a later chunk with the same id starts a new buffer.
            mimicParts = null;
            mimicClip = -1;
            Mimic.PlayClip(mimicSource, Mimic.Decode(all));
        }

        [PunRPC]
        public void Scp939_MimicTtsRPC(int playerViewId, PhotonMessageInfo info = default)
        {
            // Only the player who was asked may trigger the spoken line, and only for themselves.
            if (!Plugin.Mimic.Value || playerViewId != mimicAsked || !FromAsked(info)) return;
            Mimic.SpeakAs(playerViewId, head ? head : transform);
        }

        [PunRPC]
        public void Scp939_CloudRPC(Vector3 at, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Each client spawns its own cloud at the position the host sent.
            AmnesticCloud.Spawn(at, 25f);
        }
    }

}
