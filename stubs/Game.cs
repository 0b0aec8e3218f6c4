// Stand-in for R.E.P.O.'s own classes (global namespace): the enemy director and setups, the enemy
// and its parts, players, doors, level points, the camera shake and SemiFunc. Each does the plain
// work that lets the mod run and prints what a player would notice; none decides what 939 does.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<string> debugNoVision = new List<string>();

    private void Awake()
    {
        instance = this;
        // REPOLib's own hook: every level's director gets the registered enemies.
        REPOLib.Modules.Enemies.Join(this);
    }
}

[System.Serializable]
public class PrefabRef { public GameObject Prefab; }

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
}

public class RarityPreset : ScriptableObject { public float chance; }

public enum EnemyState { None, Spawn, Roaming, ChasePlayer, Stunned, Despawn }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public Object enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public Enemy Enemy;

    // Wakes the enemy and fires its spawn state's event, as the level's spawner does.
    public void Spawn()
    {
        foreach (Transform child in transform) child.gameObject.SetActive(true);
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Enemy.CurrentState = EnemyState.Despawn;
        foreach (Transform child in transform) child.gameObject.SetActive(false);
        Debug.Log($"{enemyName} despawned");
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyParent EnemyParent;
    public EnemyState CurrentState;
    public float StunTimer;
    public bool IsStunned() => StunTimer > 0f;
    private void Update() => StunTimer -= Time.deltaTime;
}

// Walks the enemy straight at its destination across the flat navmesh, keeping its own height.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f, DefaultAcceleration = 8f;
    public Vector3 AgentVelocity;
    private Vector3? destination;
    private float speed, overrideLeft, stopLeft;

    public void OverrideAgent(float speed, float acceleration, float time) { this.speed = speed; overrideLeft = time; }
    public void SetDestination(Vector3 target) => destination = target;
    public void Stop(float time) { stopLeft = time; AgentVelocity = Vector3.zero; }
    public void ResetPath() => destination = null;
    public void Warp(Vector3 position) { transform.position = new Vector3(position.x, transform.position.y, position.z); AgentVelocity = Vector3.zero; }

    private void Update()
    {
        overrideLeft -= Time.deltaTime;
        stopLeft -= Time.deltaTime;
        var was = transform.position;
        if (destination.HasValue && stopLeft <= 0f)
            transform.position = Vector3.MoveTowards(was, new Vector3(destination.Value.x, was.y, destination.Value.z), (overrideLeft > 0f ? speed : DefaultSpeed) * Time.deltaTime);
        AgentVelocity = (transform.position - was) / Mathf.Max(Time.deltaTime, 1e-4f);
    }
}

// The body follows the enemy; notMovingTimer counts while it stands still.
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Collider playerCollision;
    public PhysGrabObject physGrabObject;
    public bool gravity, stunFromFall = true, grabStun;
    public float notMovingTimer, rotationSpeedIdle, rotationSpeedChase;
    public UnityEvent onGrabbed = new UnityEvent(), onTouchPlayer = new UnityEvent();
    private Vector3 offset;

    /// <summary>
    /// Empty in this stub, so the body below snaps to the enemy's position plus its offset every
    /// frame; in R.E.P.O. this call changes how fast the body follows for the given time.
    /// </summary>
    public void OverrideFollowPosition(float time, float speed, float speedRotation = -1f) { }
    private void Start() => offset = transform.position - enemy.transform.position;
    private void Update()
    {
        var to = enemy.transform.position + offset;
        notMovingTimer = (to - transform.position).magnitude < 0.001f ? notMovingTimer + Time.deltaTime : 0f;
        transform.position = to;
        transform.rotation = enemy.transform.rotation;
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new UnityEvent(); }
public class EnemyVision : MonoBehaviour { public UnityEvent onVisionTriggered = new UnityEvent(); }

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public bool OnlyEvent, onInvestigateTriggeredPathfindOnly;
    public float rangeMultiplier = 1f;
    public Vector3 onInvestigateTriggeredPosition;

    public void Set(Vector3 position, bool pathfindOnly)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggeredPathfindOnly = pathfindOnly;
        onInvestigateTriggered.Invoke();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, impactLightDamage, impactMediumDamage, impactHeavyDamage;
    public bool impactHurt;
    public Transform meshParent;
    public List<Material> instancedMaterials = new List<Material>();
    public UnityEvent onHurt = new UnityEvent(), onDeathStart = new UnityEvent(), onDeath = new UnityEvent(), onObjectHurt = new UnityEvent();

    // Lowers health and flashes the instanced materials; onDeath at zero.
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (health <= 0) return;
        health -= damage;
        Debug.Log($"enemy hurt for {damage}, health {health}");
        foreach (var m in instancedMaterials) m.SetFloat("_ColorOverlayAmount", 1f);
        onHurt.Invoke();
        if (health <= 0) { onDeathStart.Invoke(); onDeath.Invoke(); }
    }
}

public class PhysGrabObject : MonoBehaviour { public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>(); }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabHinge : MonoBehaviour { public bool closed = true; public Transform hingePoint; }
public class LevelPoint : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public string steamID, playerName;
    public bool isLocal, isDisabled, deadSet, isMoving, isCrouching, isCrawling, isTumbling, isSprinting;
    public PhotonView photonView;
    public PlayerVoiceChat voiceChat;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    private void Awake() => instance = this;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool overrideAnimation)
    {
        health = Mathf.Max(0, health - damage);
        Debug.Log($"{playerAvatar.playerName} hurt for {damage} by enemy {enemyIndex}, health {health}");
        if (health == 0) playerAvatar.deadSet = true;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float overrideTime;
    public Vector3 force, torque;
    /// <summary>
    /// This stub only logs the tumble, where the game's PlayerTumble knocks the player over into a
    /// tumble.
    /// </summary>
    public void TumbleRequest(bool isTumbling, bool playerInput) => Debug.Log($"{playerAvatar.playerName} tumbles");
    public void TumbleOverrideTime(float time) => overrideTime = time;
    public void TumbleForce(Vector3 f) => force = f;
    public void TumbleTorque(Vector3 t) => torque = t;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public float clipLoudness;
    public TTSVoice ttsVoice;
}

public class TTSVoice : MonoBehaviour
{
    /// <summary>
    /// This stub only logs the line and its position and plays no sound, where the game's TTS voice
    /// speaks the text aloud.
    /// </summary>
    public void TTSSpeakNow(string text, bool crouch) => Debug.Log($"[tts] \"{text}\" at {transform.position}");
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() => instance = this;
}

public class CameraShake : MonoBehaviour
{
    /// <summary>
    /// This stub only logs, and no camera moves, where the game shakes the player's view; the
    /// distance overload likewise only logs and uses neither distanceMin nor time.
    /// </summary>
    public void Shake(float strength, float time) => Debug.Log($"camera shake {strength:0.#} for {time:0.##} s");
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) =>
        Debug.Log($"camera shake {strength:0.#} within {distanceMax:0.#} m of {position}");
}

public class AudioListenerFollow : MonoBehaviour
{
    public static AudioListenerFollow instance;
    private void Awake() => instance = this;
}

public class SpringQuaternion
{
    public float damping, speed;
    internal Quaternion current = Quaternion.identity;
}

public static class SemiFunc
{
    /// <summary>
    /// Here the switch is Photon's InRoom flag, where the game decides it from its own game mode.
    /// </summary>
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList.Where(p => p).ToList() : new List<PlayerAvatar>();
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) => PlayerGetList().FirstOrDefault(p => p.photonView && p.photonView.ViewID == id);
    public static int EnemyGetIndex(Enemy enemy) => System.Array.IndexOf(Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None), enemy);
    public static bool EnemySpawn(Enemy enemy) { enemy.CurrentState = EnemyState.Spawn; return true; }
    // The level holds no idle pause after spawning.
    public static bool EnemySpawnIdlePause() => false;

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None)
            .Where(p => Vector3.Distance(p.transform.position, position) is var d && d >= minDistance && d <= maxDistance).ToList();
        return points.Count > 0 ? points[Random.Range(0, points.Count)] : null;
    }

    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target) =>
        spring.current = Quaternion.Slerp(spring.current, target, Time.deltaTime * spring.speed);

    // Reports a noise to every investigating enemy within range of it.
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly = false)
    {
        foreach (var e in Object.FindObjectsByType<EnemyStateInvestigate>(FindObjectsSortMode.None))
            if (Vector3.Distance(e.transform.position, position) < range * e.rangeMultiplier) e.Set(position, pathfindOnly);
    }
}

// The Robe's own behaviour, which 939's build removes.
public class EnemyRobe : MonoBehaviour { }
