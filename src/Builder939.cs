/*
 * Builds a new enemy prefab once per process by cloning the first Robe enemy found in tiers 1 to
 * 3, switching off its own scripts, animators, renderers, lights and events, and fitting the 939
 * rig loaded from embedded assets in its place. BuildAndRegister drives every step in order: it
 * finds the chassis, dismantles it, poses and measures the rig, then scales and places it using
 * bone heights and ColliderFloor. After that it calls RebuildBody and AddLimbColliders, creates
 * four audio sources through NewSource, and hands the rig, bones and sources to an AI939
 * component. Last, it registers a cloned EnemySetup with REPOLib. MakeMaterial fills whichever
 * texture and colour properties the copied shader exposes. ColliderFloor must run before the
 * collider rebuild, because it reads the chassis colliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using HarmonyLib;
using REPOLib.Objects.Sdk;

namespace SCP939;

/// <summary>
///     Builds 939 on REPO's Robe: the chassis's own scripts, animators,
///     renderers and lights off, its body rebuilt, and the 939 rig dropped in.
/// </summary>
internal static class Builder939
{
    /// <summary>
    /// Name given to both the cloned prefab root and the cloned EnemySetup.
    /// </summary>
    public const string PrefabName = "Enemy - SCP-939";
    /// <summary>
    /// Assigned only near the end of a successful build, so it stays null if BuildAndRegister has
    /// not run or threw before that point.
    /// </summary>
    public static EnemySetup Setup;

    /// <summary>
    /// Guards against building twice; it is never reset.
    /// </summary>
    private static bool tried;

    public static void BuildAndRegister(EnemyDirector director)
    {
        if (tried)
        {
            return;
        }

        // The flag is set before any lookup can throw, so a failed build is not retried and later
        // calls return with Setup possibly still null.
        tried = true;

        // `s &&` skips null or destroyed setups, and the first name containing "Robe" across tiers
        // 1 to 3 wins.
        var setup = director.enemiesDifficulty1
                                    .Concat(director.enemiesDifficulty2)
                                    .Concat(director.enemiesDifficulty3)
                                    .FirstOrDefault(s => s && s.name.Contains("Robe"));
        // The throw goes to the caller, and the build is not attempted again because tried is
        // already set.
        if (setup == null)
        {
            throw new Exception("Could not find REPO's Robe enemy to build on. The game may have been updated.");
        }

        // Takes the first spawn-object prefab that carries an EnemyParent; null entries are
        // skipped by the ?. and by the truthiness test.
        var chassis = setup.spawnObjects.Select(r => r?.Prefab)
                                                             .FirstOrDefault(p => p && p.GetComponent<EnemyParent>());
        if (chassis == null)
        {
            throw new Exception("The Robe enemy has no prefab.");
        }

        // The holder is inactive, so the clone made under it is inactive in the hierarchy and its
        // components do not wake while it is edited. HideAndDontSave plus DontDestroyOnLoad keep
        // it hidden and alive across scene loads.
        var holder = new GameObject("SCP-939 Prefabs");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);

        // Cloning leaves the Robe prefab itself untouched, and every edit below applies to root
        // only.
        var root = UnityEngine.Object.Instantiate(chassis, holder.transform);
        root.name = PrefabName;

        var parent = root.GetComponent<EnemyParent>();
        // The includeInactive argument is needed in these searches because root sits under the
        // inactive holder.
        var enemy = root.GetComponentInChildren<Enemy>(true);
        var erb = root.GetComponentInChildren<EnemyRigidbody>(true);
        if (!enemy || !erb)
        {
            throw new Exception("The Robe prefab is missing its Enemy or EnemyRigidbody.");
        }

        // Taken before anything is switched off. It is the first non-null mixer group on any
        // chassis source and is reused for 939's sources; it can be null.
        var mixer = root.GetComponentsInChildren<AudioSource>(true).Select(a => a.outputAudioMixerGroup)
            .FirstOrDefault(g => g);

        // Particle renderers are excluded. The first non-null shared material becomes the base for
        // MakeMaterial, and a null result makes MakeMaterial fall back to Standard.
        var sourceMat = root.GetComponentsInChildren<Renderer>(true).Where(r => r is not ParticleSystemRenderer)
            .Select(r => r.sharedMaterial)
            .FirstOrDefault(m => m);

        // --- DISMANTLE THE CHASSIS ---------------------------------------

        foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // DestroyImmediate removes each matching script at once, so the GetComponent calls
            // below no longer find them.
            if (script && script.GetType().Name.StartsWith("EnemyRobe"))
            {
                UnityEngine.Object.DestroyImmediate(script);
            }
        }

        foreach (var animator in root.GetComponentsInChildren<Animator>(true))
        {
            animator.enabled = false;
        }

        // This runs before the rig is attached, so only chassis renderers are disabled and 939's
        // own renderers stay on.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }

        foreach (var light in root.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }

        foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
        {
            source.playOnAwake = false;
        }

        var spawn = enemy.GetComponent<EnemyStateSpawn>();
        if (spawn)
        {
            // A fresh UnityEvent drops every listener the chassis had serialized on this event;
            // the same is done for the vision, investigate and health events below.
            spawn.OnSpawn = new UnityEvent();
        }

        var vision = enemy.GetComponent<EnemyVision>();
        if (vision)
        {
            vision.onVisionTriggered = new UnityEvent();
            vision.enabled = false;
        }

        var investigate = enemy.GetComponent<EnemyStateInvestigate>();
        if (investigate)
        {
            investigate.onInvestigateTriggered = new UnityEvent();
            investigate.OnlyEvent = true;
            // Hearing range comes from config.
            investigate.rangeMultiplier = Plugin.HearingRange.Value;
        }

        var health = enemy.GetComponent<EnemyHealth>();
        if (health)
        {
            health.onHurt = new UnityEvent();
            health.onDeathStart = new UnityEvent();
            health.onDeath = new UnityEvent();
            health.onObjectHurt = new UnityEvent();
            // Starting health comes from config. impactHurt is forced on so the impact damage
            // values below apply.
            health.health = Plugin.Health.Value;
            health.impactHurt = true;

            // Object kills only count above a damage floor: a value the
            // chassis removed would leave 939 unkillable by impact.
            if (health.impactLightDamage <= 0)
            {
                // Each floor replaces a value only when it is zero or negative, so a positive
                // inherited value is kept.
                health.impactLightDamage = 5;
            }

            if (health.impactMediumDamage <= 0)
            {
                health.impactMediumDamage = 15;
            }

            if (health.impactHeavyDamage <= 0)
            {
                health.impactHeavyDamage = 40;
            }
        }

        // --- BODY EVENTS: cleared ------------------------------------------

        foreach (var field in typeof(EnemyRigidbody).GetFields(BindingFlags.NonPublic | BindingFlags.Public |
                                                               BindingFlags.Instance))
        {
            // Swaps every instance UnityEvent field on EnemyRigidbody, public or private, for an
            // empty one. GetFields does not return private fields declared on base classes.
            if (field.FieldType == typeof(UnityEvent))
            {
                field.SetValue(erb, new UnityEvent());
            }
        }

        // --- SKELETON & SKIN ---------------------------------------------

        var rig = Rig939.Load(Assets939.Embedded("scp939.rig"), Assets939.Embedded("scp939.anim"), "SCP-939 Model");

        // The rig comes from the embedded rig and animation resources, and Root is the model
        // object that gets scaled and parented below.
        var model = rig.Root;

        // Every model transform gets the EnemyRigidbody object's layer.
        var meshLayer = erb.gameObject.layer;
        foreach (var t in model.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = meshLayer;
        }

        foreach (var part in rig.Parts)
        {
            // Each part gets its own material instance built on the chassis material.
            part.Renderer.sharedMaterial = MakeMaterial(sourceMat, part);
        }

        // --- ANIMATION -----------------------------------------------------

        var animation = rig.Animation;
        // AlwaysAnimate keeps bone transforms updating while the model is offscreen.
        animation.cullingType = AnimationCullingType.AlwaysAnimate;
        foreach (AnimationState state in animation)
        {
            // Copies each clip's own wrap mode onto its animation state.
            state.wrapMode = state.clip.wrapMode;
        }

        var idle = animation.GetClip("939_idle");
        if (idle)
        {
            // Sampling frame 0 of idle poses the skeleton before the bone heights below are
            // measured. Without it, the heights come from whatever pose the rig was loaded in.
            idle.SampleAnimation(model, 0);
        }

        var head = Bone("DEF-Head");
        // Contact bones whose names are not found are dropped, so contacts can be shorter than
        // Contacts or empty.
        var contacts = Contacts.Select(Bone).Where(t => t).ToArray();
        // lift is the head height in unscaled model space, with 2.2 used when there is no head.
        // sole is the lowest contact height, or 0 when no contact was found.
        var lift = head ? model.transform.InverseTransformPoint(head.position).y : 2.2f;
        var sole = contacts.Length > 0 ? contacts.Min(t => model.transform.InverseTransformPoint(t.position).y) : 0f;

        var midpoint = Vector3.zero;
        var hips = Bone("DEF-Hips");
        if (head && hips)
        {
            // Only the horizontal part of the head-hips midpoint is kept, so this offset never
            // moves the model up or down.
            midpoint = model.transform.InverseTransformPoint((head.position + hips.position) * 0.5f);
            midpoint.y = 0f;
        }

        // Scale that brings the head plus 0.2 to the configured height. Example: Height 2 and lift
        // 1.8 give 2 / 2.0 = 1.0. A lift under 0.3 hits the 0.5 floor, so lift 0.1 gives Height /
        // 0.5.
        var unit = Plugin.Height.Value / Mathf.Max(0.5f, lift + 0.2f);

        // With worldPositionStays false, the scale, rotation and position set next are relative to
        // the body.
        model.transform.SetParent(erb.transform, false);
        model.transform.localScale = Vector3.one * unit;
        model.transform.localRotation = Quaternion.identity;
        // ColliderFloor runs here, before RebuildBody and AddLimbColliders, so the floor comes
        // from the chassis colliders alone; moved after them, the new body capsule and limb
        // capsules would change it. The -midpoint * unit term shifts the head-hips midpoint over
        // the body origin.
        model.transform.localPosition = -midpoint * unit + Vector3.up * ColliderFloor(erb.transform);

        if (health)
        {
            // Points the health component at the 939 model.
            health.meshParent = model.transform;
        }

        // --- BODY COLLIDER -------------------------------------------------------

        RebuildBody(erb);
        // The first part's renderer is the skin whose bones get limb capsules, so rig.Parts must
        // not be empty. This runs after the model is scaled, so lossyScale in AddLimbColliders
        // sees the final unit.
        AddLimbColliders(rig.Parts[0].Renderer, head);

        // --- SOUND ---------------------------------------------------------------

        var breath = NewSource(model.transform, "939 Breath", mixer, true, 14f);
        var voice = NewSource(model.transform, "939 Voice", mixer, false, 24f);
        var feet = NewSource(model.transform, "939 Feet", mixer, false, 16f);
        var mimicAudio = NewSource(model.transform, "939 Mimic", mixer, false, 25);

        // Breath, voice and mimic sit at the head and move with it.
        if (head)
        {
            // worldPositionStays true keeps each source where it is now, at the model origin, so
            // it follows the head at a fixed offset. Feet stays on the model root.
            breath.transform.SetParent(head, true);
            voice.transform.SetParent(head, true);
            mimicAudio.transform.SetParent(head, true);
        }

        // AI939 goes on the Enemy's object and receives every rig reference it uses from here.
        var ai = enemy.gameObject.AddComponent<AI939>();
        ai.model = model.transform;
        ai.anim = animation;
        ai.head = head;
        ai.contacts = contacts;
        // sole is converted to body-local units. Example: 0.05 in the model at unit 1.1 gives
        // 0.055.
        ai.sole = sole * unit;
        // Records the placed local position computed above, including the midpoint shift and
        // collider floor.
        ai.modelHome = model.transform.localPosition;
        ai.breath = breath;
        ai.voice = voice;
        ai.feet = feet;
        ai.mimicSource = mimicAudio;

        // --- REPO-facing identity ---------------------------------------------------

        parent.enemyName = "Doggie";
        parent.enemyNameLocalized = null;
        // The config value is clamped to 1..3 and shifted to the zero-based enum. Example: 5 gives
        // 3, which becomes index 2; 0 gives 1, which becomes index 0.
        parent.difficulty = (EnemyParent.Difficulty)(Mathf.Clamp(Plugin.Difficulty.Value, 1, 3) - 1);
        // Time ranges for staying spawned (180 to 300) and staying despawned (60 to 120).
        parent.SpawnedTimeMin = 180;
        parent.SpawnedTimeMax = 300;
        parent.DespawnedTimeMin = 60;
        parent.DespawnedTimeMax = 120;

        // --- SETUP & RARITY -------------------------------------------------

        Setup = UnityEngine.Object.Instantiate(setup);
        Setup.name = PrefabName;

        // A new preset whose chance comes from config.
        var rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Rarity - SCP-939";
        rarity.chance = Plugin.Rarity.Value;

        Setup.rarityPreset = rarity;
        UnityEngine.Object.DontDestroyOnLoad(Setup);
        UnityEngine.Object.DontDestroyOnLoad(rarity);

        var content = ScriptableObject.CreateInstance<EnemyContent>();
        // REPOLib's private fields are set by name through reflection. AccessTools.Field returns
        // null for a name it cannot find, and SetValue would then throw.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { root });
        // The cloned root is the only spawn object in the registered content.
        REPOLib.Modules.Enemies.RegisterEnemy(content);

        Plugin.Log.LogInfo($"Registered SCP-939 (tier {Plugin.Difficulty.Value}, {animation.GetClipCount()} animations, scale {unit:0.00}).");
        // Ends the method before the local function below.
        return;

        Transform Bone(string n)
        {
            // Searches the whole model, inactive objects included, on every call. It returns the
            // first exact name match, or null.
            return model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
        }
    }


    /// <summary>
    ///     939's own albedo, normal and emission maps on a copy of the
    ///     chassis material (or a Standard material when there is none).
    /// </summary>
    private static Material MakeMaterial(Material baseMat, Rig939.Part part)
    {
        var albedo = Assets939.Texture(part.Albedo, false);
        var normal = Assets939.Texture(part.Normal, true);
        var emission = Assets939.Texture(part.Emission, false);

        // Copying the material keeps the chassis's shared material unchanged.
        var material = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        material.name = "SCP-939 " + part.Renderer.name;

        // Each name covers a different shader, and every name the material has is set, not just
        // the first.
        foreach (var property in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
        {
            if (material.HasProperty(property))
            {
                material.SetTexture(property, albedo);
            }
        }

        foreach (var colour in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
        {
            if (material.HasProperty(colour))
            {
                // White tints leave the albedo texture's colours as they are.
                material.SetColor(colour, Color.white);
            }
        }

        if (material.HasProperty("_NormalTexture"))
        {
            material.SetTexture("_NormalTexture", normal);
        }

        if (material.HasProperty("_BumpMap"))
        {
            material.SetTexture("_BumpMap", normal);
        }

        if (material.HasProperty("_NormalStrength"))
        {
            // Normal strength drops to 0 when no normal texture was loaded.
            material.SetFloat("_NormalStrength", normal ? 1f : 0f);
        }

        if (material.HasProperty("_EmissionColor"))
        {
            // A fixed red emission colour is used only when an emission map exists; otherwise
            // emission is black.
            material.SetColor("_EmissionColor", emission ? new Color(0.8f, 0.15f, 0.1f) : Color.black);
        }

        if (material.HasProperty("_EmissionTexture"))
        {
            material.SetTexture("_EmissionTexture", emission ? emission : Texture2D.blackTexture);
        }

        if (material.HasProperty("_EmissionMap"))
        {
            material.SetTexture("_EmissionMap", emission ? emission : Texture2D.blackTexture);
            if (emission)
            {
                // The keyword is turned on only when there is an emission map and the material has
                // _EmissionMap.
                material.EnableKeyword("_EMISSION");
            }
        }

        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", 0f);
        }

        if (material.HasProperty("_MetallicTexture"))
        {
            material.SetTexture("_MetallicTexture", Texture2D.blackTexture);
        }

        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", 0.45f);
        }

        if (material.HasProperty("_SmoothnessTexture"))
        {
            material.SetTexture("_SmoothnessTexture", Texture2D.whiteTexture);
        }

        if (material.HasProperty("_FresnelAmount"))
        {
            material.SetFloat("_FresnelAmount", 0.15f);
        }

        if (material.HasProperty("_TilingX"))
        {
            // Only _TilingX is checked before both axes are set; the same holds for the offsets
            // below.
            material.SetFloat("_TilingX", 1f);
            material.SetFloat("_TilingY", 1f);
        }

        if (material.HasProperty("_OffsetX"))
        {
            material.SetFloat("_OffsetX", 0f);
            material.SetFloat("_OffsetY", 0f);
        }

        return material;
    }


    /// <summary>
    ///     Removes the chassis's grab colliders and rebuilds the body as one
    ///     centred capsule.
    /// </summary>
    private static void RebuildBody(EnemyRigidbody erb)
    {
        var body = erb.transform;
        // -1 means no collider has been removed yet. The first removed collider supplies the layer
        // and physics material for the new capsule.
        var layer = -1;
        PhysicsMaterial physicMat = null;

        // Grab colliders outside a skin go, with their PhysGrabObjectCollider
        // once no collider is left; triggers and the player collision stay.
        foreach (var collider in body.GetComponentsInChildren<Collider>(true))
        {
            // Kept colliders are triggers, the player collision, colliders without the grab tag,
            // and colliders under a skinned mesh.
            if (collider.isTrigger || collider == erb.playerCollision || !collider.CompareTag("Phys Grab Object") ||
                collider.GetComponentInParent<SkinnedMeshRenderer>())
            {
                continue;
            }

            if (layer < 0)
            {
                layer = collider.gameObject.layer;
                physicMat = collider.sharedMaterial;
            }

            var gameObject = collider.gameObject;
            UnityEngine.Object.DestroyImmediate(collider);
            // The grab component is removed only when its object has no collider left after this
            // one is destroyed.
            if (!gameObject.GetComponent<Collider>())
            {
                var grab = gameObject.GetComponent<PhysGrabObjectCollider>();
                if (grab)
                {
                    UnityEngine.Object.DestroyImmediate(grab);
                }
            }
        }

        if (layer < 0)
        {
            // No removed collider to take the layer from.
            layer = LayerMask.NameToLayer("PhysGrabObject");
        }

        // The new body collider carries the grab tag, like the colliders removed above.
        var solid = new GameObject("939 Body Collider") { layer = layer, tag = "Phys Grab Object" };
        solid.transform.SetParent(body, false);
        var capsule = solid.AddComponent<CapsuleCollider>();
        // Direction 1 is the Y axis. Radius 0.38 and height 1.5 span y from -0.75 to 0.75 around
        // the body origin.
        capsule.direction = 1;
        capsule.radius = 0.38f;
        capsule.height = 1.5f;
        capsule.center = Vector3.zero;
        // physicMat is null when nothing was removed, so the default physics material applies.
        capsule.sharedMaterial = physicMat;
        solid.AddComponent<PhysGrabObjectCollider>();

        erb.gravity = true;
        erb.stunFromFall = false; // a dog does not stun on landing
        erb.grabStun = true;

        var physicsBody = body.GetComponent<Rigidbody>();
        if (physicsBody)
        {
            // Puts the centre of mass at the origin, where the new capsule is centred.
            physicsBody.centerOfMass = Vector3.zero;
        }
    }


    /// <summary>
    ///     A capsule for each skinned bone along the segment to its first
    ///     skinned child, tagged as a grab object and given a
    ///     PhysGrabObjectCollider.
    /// </summary>
    private static void AddLimbColliders(SkinnedMeshRenderer skin, Transform head)
    {
        var layer = LayerMask.NameToLayer("StaticGrabObject");
        if (layer < 0)
        {
            // Without this layer no limb colliders are made at all.
            return;
        }

        if (!skin)
        {
            return;
        }

        // The set drops null bones and duplicates and gives quick lookup for the child test.
        var bones = new HashSet<Transform>(skin.bones.Where(b => b));

        foreach (var bone in bones)
        {
            // Only the first direct child that is also a skinned bone counts, so bones with no
            // skinned child get no capsule.
            var child = bone.Cast<Transform>().FirstOrDefault(c => bones.Contains(c));
            if (!child)
            {
                continue;
            }

            // The segment is in the bone's local space; scaled by lossyScale.x
            // it is compared in world units, so short segments are skipped.
            var segment = child.localPosition;
            // Example: local length 0.3 at lossyScale.x 0.5 is 0.15 and is kept; at 0.2 scale it
            // is 0.06 and is skipped.
            if (segment.magnitude * bone.lossyScale.x < 0.12f)
            {
                continue;
            }

            var capsule = new GameObject("Grab " + bone.name) { layer = layer, tag = "Phys Grab Object" };
            capsule.transform.SetParent(bone, false);
            capsule.AddComponent<PhysGrabObjectCollider>();

            // Turns the capsule's Y axis to point along the bone segment.
            capsule.transform.localRotation = Quaternion.FromToRotation(Vector3.up, segment.normalized);
            // The floor keeps the divisions below from dividing by zero.
            var scale = Mathf.Max(0.0001f, capsule.transform.lossyScale.x);
            // The radius is 18% of the world segment length, clamped to 0.06..0.16 world units,
            // then converted back to local units. Example: 0.5 local at scale 1.2 gives 0.108
            // world, which is 0.09 local.
            var radius = Mathf.Clamp(segment.magnitude * scale * 0.18f, 0.06f, 0.16f) / scale;

            var col = capsule.AddComponent<CapsuleCollider>();
            col.direction = 1;
            col.radius = radius;
            // The capsule covers the segment plus a hemisphere at each end and is centred halfway
            // along it.
            col.height = segment.magnitude + radius * 2f;
            col.center = new Vector3(0, segment.magnitude * 0.5f, 0);
        }
    }


    /// <summary>
    ///     The lowest point of any (non-trigger) collider, in the body's
    ///     space; 0 when there is none.
    /// </summary>
    private static float ColliderFloor(Transform body)
    {
        // float.MaxValue marks that no corner has been seen yet; it turns into the 0 result.
        var low = float.MaxValue;
        foreach (var collider in body.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger)
            {
                continue;
            }

            var space = collider.transform;
            IEnumerable<Vector3> corners;
            switch (collider)
            {
                case CapsuleCollider capsule:
                {
                    var axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
                    // half is never less than the radius, so a capsule shorter than its diameter
                    // is measured as a sphere.
                    var half = Mathf.Max(capsule.height * 0.5f, capsule.radius);
                    // Both axis ends plus one point a radius below the centre, which covers
                    // capsules lying on X or Z.
                    corners = new[] { capsule.center - axis * half, capsule.center + axis * half, capsule.center - Vector3.up * capsule.radius };
                    break;
                }
                case BoxCollider box:
                {
                    var e = box.size * 0.5f;
                    var list = new List<Vector3>();
                    for (var i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick -1 or +1 on x, y and z, so the loop visits all
                        // eight corners.
                        list.Add(box.center + Vector3.Scale(e, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, ((i & 4) >> 1) - 1)));
                    }

                    corners = list;
                    break;
                }
                case SphereCollider sphere:
                    // A sphere's lowest local point is one radius below its centre.
                    corners = new[] { sphere.center - Vector3.up * sphere.radius };
                    break;
                default:
                    // Other collider types, such as mesh colliders, are skipped.
                    continue;
            }

            foreach (var corner in corners)
            {
                // Each point goes from the collider's local space through world space into body
                // space, so the collider transforms' offsets, rotations and scales count.
                low = Mathf.Min(low, body.InverseTransformPoint(space.TransformPoint(corner)).y);
            }
        }

        return low == float.MaxValue ? 0f : low;
    }


    /// <summary>
    /// Makes a fully 3D source that does not play on awake and has no doppler. Its volume falls off
    /// linearly from 2 units to maxDistance.
    /// </summary>
    private static AudioSource NewSource(Transform parent, string name, AudioMixerGroup mixer, bool loop, float maxDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);

        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = mixer;
        return source;
    }

    /// <summary>
    /// Bones whose lowest point sets sole and that AI939 receives as contacts. Names not present in
    /// the rig are dropped.
    /// </summary>
    private static readonly string[] Contacts =
    {
        "DEF-Foot.L", "DEF-Foot.R", "DEF-Hand.L", "DEF-Hand.R", "DEF-ToeB1.L", "DEF-ToeB1.R"
    };
}
