/*
 * Turns a cloned Neck creature into a spawnable baby dino and sets up what it needs. Awake binds
 * every setting first, passes the diagnostics settings to DinoGuard and DinoLog, loads the asset,
 * registers the name and dream tokens and applies the Harmony patches. It then subscribes
 * MakeCreature to Jotunn's vanilla-prefabs event. MakeCreature clones the Neck prefab, strips its
 * model, cloth, legacy animation and AI components, and attaches the dino components with the
 * loaded asset. It then registers the clone with CreatureManager, using spawn settings clamped
 * from the config entries. The static config entries and Asset are shared state read by the rest
 * of the mod, so they have to be filled before the prefab is built.
 */
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Audio;

namespace DinoValheim
{
    /// <summary>
    /// Jotunn is a hard dependency, so BepInEx loads this plugin after it. With EveryoneMustHaveMod
    /// and Minor strictness, Jotunn's compatibility check expects every peer to run the mod with
    /// matching major and minor version parts.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class DinoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony instance id, so UnpatchSelf in
        /// OnDestroy removes only the patches made under this id.
        /// </summary>
        public const string PluginGuid = "dino.valheim.babydino";
        /// <summary>
        /// Also used as the name of the cloned prefab and of its spawn entry in MakeCreature.
        /// </summary>
        public const string PluginName = "BabyDino";
        public const string PluginVersion = "0.16.0";

        /// <summary>
        /// Set at the very start of Awake. Until then it is null, which is why StripCloth checks it
        /// before logging.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // config
        internal static ConfigEntry<int> MaxDinos;                    // max simultaneous dinos
        /// <summary>
        /// A percentage. MakeCreature clamps it to 1-100, so a configured 0 still gives a 1 %
        /// chance per attempt.
        /// </summary>
        internal static ConfigEntry<float> SpawnChance;               // % chance per spawn attempt
        /// <summary>
        /// MakeCreature raises any value under 5 seconds to 5.
        /// </summary>
        internal static ConfigEntry<float> SpawnInterval;             // seconds between attempts
        /// <summary>
        /// Becomes the maximum spawn radius, floored at 10 m. The minimum radius is 60 % of it,
        /// floored at 5 m, so the default 40 gives a ring of 24-40 m.
        /// </summary>
        internal static ConfigEntry<float> SpawnDistance;             // furthest he may spawn from a player
        internal static ConfigEntry<float> GiftChance;                // % chance to bring a berry when petted
        internal static ConfigEntry<float> CuriosityRange;            // how far he notices a player
        internal static ConfigEntry<float> CuriosityPlayerChance;     // weight: go check out a player
        internal static ConfigEntry<float> CuriosityCreatureChance;   // weight: go check out another creature
        internal static ConfigEntry<float> CuriosityPickableChance;   // weight: pick a plant in reach
        internal static ConfigEntry<float> CuriosityObjectChance;     // weight: sniff at an object or a destructible
        internal static ConfigEntry<float> CuriosityPuddleChance;     // weight: splash about in a puddle or the shore
        internal static ConfigEntry<float> CuriosityFireChance;       // weight: walk to a burning fire and sit by it
        internal static ConfigEntry<float> FireRange;                 // how far he spots a fire he can warm by
        internal static ConfigEntry<float> FireColdBonus;             // extra pull a fire has per step of cold around it
        internal static ConfigEntry<float> FireWarmSecondsMin;        // shortest warming session
        internal static ConfigEntry<float> FireWarmSecondsMax;        // longest warming session
        internal static ConfigEntry<float> FireCooldown;              // how long a spent fire stays uninteresting
        internal static ConfigEntry<float> PuddlePlayMaxDepth;        // deepest water he will hop into
        internal static ConfigEntry<float> PuddlePlaySecondsMin;      // shortest time he stays hopping about
        internal static ConfigEntry<float> PuddlePlaySecondsMax;      // longest time he stays hopping about
        internal static ConfigEntry<float> CuriosityRandomChance;     // weight: wander as usual
        internal static ConfigEntry<float> SleepDayChance;            // % chance to nap in daytime
        internal static ConfigEntry<float> SleepNightChance;          // % chance to sleep at night
        internal static ConfigEntry<float> SleepCooldown;             // seconds awake after waking up
        internal static ConfigEntry<float> SleepNapSecondsMin;        // nap length
        internal static ConfigEntry<float> SleepNapSecondsMax;
        internal static ConfigEntry<float> SleepNightSecondsMin;      // night sleep length
        internal static ConfigEntry<float> SleepNightSecondsMax;
        internal static ConfigEntry<bool> ClosedEyes;                 // close the painted eye while he sleeps
        internal static ConfigEntry<bool> BlinkingEnabled;            // flick the eye shut now and then while awake
        internal static ConfigEntry<float> BlinkIntervalSecondsMin;   // shortest gap between two blinks
        internal static ConfigEntry<float> BlinkIntervalSecondsMax;   // longest gap between two blinks
        internal static ConfigEntry<float> DinoDreamChance;           // % chance a no-dream bed sleep shows a dino dream
        internal static ConfigEntry<float> SoundPitch;                // pitch multiplier for his growls
        internal static ConfigEntry<float> WalkSpeed;
        internal static ConfigEntry<float> RunSpeed;
        internal static ConfigEntry<float> RunDistance;

        // movement
        internal static ConfigEntry<float> WanderRadius;
        internal static ConfigEntry<bool> UsePathfinding;

        // petting
        internal static ConfigEntry<bool> PettingEnabled;
        internal static ConfigEntry<float> PetBuffSeconds;
        internal static ConfigEntry<float> PetBuffStaminaPercent;
        internal static ConfigEntry<float> PetFollowSecondsMin;
        internal static ConfigEntry<float> PetFollowSecondsMax;
        /// <summary>
        /// Loaded once in Awake by DinoAssets.Load and handed to the DinoRig built in MakeCreature.
        /// Awake reads its bones, clips and mesh.verts lengths right after loading, before any
        /// patching is done.
        /// </summary>
        internal static AssetDef Asset;

        // diagnostics
        internal static ConfigEntry<bool> Verbose;
        /// <summary>
        /// Read only once, in Awake, to decide whether DinoGuard.Install is called at all.
        /// </summary>
        internal static ConfigEntry<bool> CrashWatch;
        /// <summary>
        /// Awake copies its float value into DinoGuard.HeartbeatSeconds once, so changing the entry
        /// later at runtime does not reach DinoGuard.
        /// </summary>
        internal static ConfigEntry<float> HeartbeatSeconds;

        // minimum distance between two spawned dinos
        private const float DinoSeparation = 30f;

        /// <summary>
        /// The diagnostics block runs first so everything after it is already covered by the
        /// logging and crash setup. All config entries are bound before MakeCreature can read them,
        /// and the Harmony patches are applied before the prefab event is subscribed.
        /// </summary>
        private void Awake()
        {
            // Assigned before anything else, because the helpers below log through this static
            // field.
            Log = Logger;

            Verbose = Config.Bind("Diagnostics", "Verbose", false,
                "Print every dino debug line to the console ([dbg] ...). On by default in the dev build, off in the shipped one. Crash files are unaffected");
            CrashWatch = Config.Bind("Diagnostics", "CrashWatch", true,
                "Write every dino exception and a rolling heartbeat to BepInEx/dino-exceptions.log and BepInEx/dino-heartbeat.log, so a crash or a throw is readable afterwards");
            HeartbeatSeconds = Config.Bind("Diagnostics", "HeartbeatSeconds", 5f,
                "Seconds between heartbeat file rewrites while a dino is alive. 0 = off");
            // The heartbeat interval is handed over before Install, so the watchdog already has it
            // when it is installed.
            DinoGuard.HeartbeatSeconds = HeartbeatSeconds.Value;
            if (CrashWatch.Value) DinoGuard.Install();
            // DinoLog receives the ConfigEntry itself rather than its current value.
            DinoLog.Init(Verbose);
            DinoLog.Debug("awake: BabyDino " + PluginVersion + " starting");

            // Read in MakeCreature, where it is floored to 1, so a 0 still allows one dino.
            MaxDinos = Config.Bind("Dino", "MaxDinos", 2, "Max simultaneous dinos per zone (applies on restart)");
            SpawnChance = Config.Bind("Dino", "SpawnChance", 15f, "% chance per spawn attempt (applies on restart)");
            SpawnInterval = Config.Bind("Dino", "SpawnInterval", 120f, "Seconds between natural spawn checks (applies on restart)");
            SpawnDistance = Config.Bind("Dino", "SpawnDistance", 40f,
                "Furthest he may spawn from a player in metres (40-80 is Valheim's own default range). He also appears no closer than 60% of this, and never within 30 m of another dino. Applies on restart.");
            CuriosityRange = Config.Bind("Dino", "CuriosityRange", 28f,
                "How far he notices players, creatures, pickables and objects, in metres. Anything further away does not exist for him");
            CuriosityPlayerChance = Config.Bind("Dino", "CuriosityPlayerChance", 35f,
                "Weight for going to check out a player (greet with a wave, bring a berry, or just trot over and sniff at them). Highest by design");
            CuriosityCreatureChance = Config.Bind("Dino", "CuriosityCreatureChance", 25f,
                "Weight for going to check out another creature (boars, necks, greylings, tamed animals, other dinos)");
            CuriosityPickableChance = Config.Bind("Dino", "CuriosityPickableChance", 18f,
                "Weight for going to a pickable in reach (berries, mushrooms, thistle, dandelion, barley, flax, ...) and picking it, dropping the item on the ground like a player pressing E");
            CuriosityObjectChance = Config.Bind("Dino", "CuriosityObjectChance", 14f,
                "Weight for going to sniff at an object: loot on the ground, anything Interactable (chest, door, portal, fermenter) or a small destructible prop like a bush or a crate. He only looks, never touches");
            CuriosityPuddleChance = Config.Bind("Dino", "CuriosityPuddleChance", 10f,
                "Weight for going to splash about in shallow water: a puddle, or the edge of a lake or the sea. He walks in, hops about with his feet in it (vanilla splashes for him), climbs back out and shakes himself off. He only ever goes in up to PuddlePlayMaxDepth, never deeper. 0 turns it off");
            PuddlePlayMaxDepth = Config.Bind("Dino", "PuddlePlayMaxDepth", 0.35f,
                "Deepest water he will hop into, in metres from the water surface down to the ground (clamped to 0.05-0.6). Knee-deep for him at 0.35; lower it and he only plays at the very edge, raise it and he wades further out");
            PuddlePlaySecondsMin = Config.Bind("Dino", "PuddlePlaySecondsMin", 8f,
                "Shortest time he stays in the water hopping about, in seconds. Every puddle trip gets a random length between this and PuddlePlaySecondsMax; the old hard-coded 1.5-3 s read as a brief stomp rather than play");
            PuddlePlaySecondsMax = Config.Bind("Dino", "PuddlePlaySecondsMax", 20f,
                "Longest time he stays in the water hopping about, in seconds. A splash pop every 0.45 s all the while, so 20 s is a proper wallow. 0 and 0 means he walks in and straight back out");
            CuriosityFireChance = Config.Bind("Dino", "CuriosityFireChance", 10f,
                "Weight for going to warm himself at a fire: he walks to the nearest burning campfire, bonfire, hearth or brazier he can reach, sits down in front of it facing the flames, and gets up when his time is up or when the fire goes out (and then stares at it for a moment). Worth FireColdBonus times more for every step of cold. 0 turns it off");
            FireRange = Config.Bind("Dino", "FireRange", 30f,
                "How far away he spots a burning fire, in metres (clamped to 5-60). He always takes the nearest one, not a random one, because the point is to get warm");
            FireColdBonus = Config.Bind("Dino", "FireColdBonus", 0.75f,
                "How much more a fire is worth per step of cold: night, rain or falling snow, and a cold biome each count as steps. The weight is multiplied by 1 + this x the coldness (0 mild, up to 4 on a freezing mountain night), so 0.75 makes a freezing night about 4x as attractive as a mild afternoon. 0 = cold never matters, 1 = it doubles at every step");
            FireWarmSecondsMin = Config.Bind("Dino", "FireWarmSecondsMin", 15f,
                "Shortest time he sits by a fire, in seconds");
            FireWarmSecondsMax = Config.Bind("Dino", "FireWarmSecondsMax", 45f,
                "Longest time he sits by a fire, in seconds. Every fire trip gets a random length in this range. A backwards range (max < min) still yields min");
            FireCooldown = Config.Bind("Dino", "FireCooldown", 90f,
                "Seconds before a fire interests him again after he has stood up from one, so he does not spend the whole evening walking back to the same campfire");
            CuriosityRandomChance = Config.Bind("Dino", "CuriosityRandomChance", 8f,
                "Weight for just wandering to a random spot when nothing above is in reach. Lowest by design");
            GiftChance = Config.Bind("Dino", "GiftChance", 12f,
                "% chance that, instead of waving at a player he decided to check out, he brings a berry from the current biome (raspberry in Meadows, blueberry in Black Forest, cloudberry in Plains) and drops it in front of them. 60 s cooldown, and no berry is offered in biomes that have none");
            SoundPitch = Config.Bind("Dino", "SoundPitch", 1.3f, "Pitch multiplier for his Mrauw sounds (1 = original, 1.3 = noticeably higher)");
            WalkSpeed = Config.Bind("Dino", "WalkSpeed", 1.05f,
                "Ground speed while walking (tuned to the walk clip so the feet match)");
            RunSpeed = Config.Bind("Dino", "RunSpeed", 2.8f,
                "Ground speed while running. Deliberately above what the rig can foot-lock (max ~1.4 m/s at a 0.4 s cycle), so he slides a little; it reads as speed");
            RunDistance = Config.Bind("Dino", "RunDistance", 12f,
                "If he has to travel further than this many metres he runs (run clip and RunSpeed), otherwise he walks. Applies to every kind of movement");
            WanderRadius = Config.Bind("Dino", "WanderRadius", 24f,
                "How far from his CURRENT position he may pick a random wander target, in metres. There is no spawn anchor, so each leg starts where the last one ended and he roams freely; lower this if you want him to drift less");
            UsePathfinding = Config.Bind("Dino", "UsePathfinding", true,
                "If true he routes around trees, rocks, fences and base walls on vanilla's own navmesh instead of walking straight at his target and giving up when something is in the way, and he prefers targets he can actually reach. Anything closer than 2.5 m is still walked straight at. Turn it off to get the old straight-line walk back (to compare, or as an escape hatch if a game update ever breaks the navmesh)");
            SleepNightChance = Config.Bind("Dino", "SleepNightChance", 65f,
                "% chance he curls up to sleep at night, checked every time he finishes an activity. He wakes on his own when the sleep time below runs out, or at once when a player walks into him (1.6 m) or pets him");
            SleepDayChance = Config.Bind("Dino", "SleepDayChance", 10f,
                "% chance of a short daytime nap instead of another activity. Keep this low or he spends the day asleep");
            SleepCooldown = Config.Bind("Dino", "SleepCooldown", 60f,
                "Seconds he stays awake after waking up, so he does not flop straight back down the moment you step away");
            SleepNightSecondsMin = Config.Bind("Dino", "SleepNightSecondsMin", 45f, "Shortest night sleep, in seconds");
            SleepNightSecondsMax = Config.Bind("Dino", "SleepNightSecondsMax", 120f, "Longest night sleep, in seconds");
            SleepNapSecondsMin = Config.Bind("Dino", "SleepNapSecondsMin", 8f, "Shortest daytime nap, in seconds");
            SleepNapSecondsMax = Config.Bind("Dino", "SleepNapSecondsMax", 20f, "Longest daytime nap, in seconds");
            DinoDreamChance = Config.Bind("Dino", "DinoDreamChance", 25f,
                "% chance that a sleep in a bed that produced no vanilla dream instead shows one of Dino's six dream lines. Vanilla dreams are never replaced, so their odds do not change. 0 turns the dino dreams off");
            ClosedEyes = Config.Bind("Dino", "ClosedEyes", true,
                "If true his eyes actually close while he sleeps. The eyes are painted on the albedo, so this swaps in a second, runtime-generated texture with a lid drawn over both eye islands (lash marks kept) for as long as the sleep clip plays. Every client does it from the synced clip name, so it needs no extra network traffic. The same lid texture also gives him a blink while he is awake, see BlinkingEnabled");
            BlinkingEnabled = Config.Bind("Dino", "BlinkingEnabled", true,
                "If true he blinks while he is awake, by holding the closed-eye texture for about 0.12 s at a time. Needs ClosedEyes to be true as well. Local per client, like the closed eyes, so nothing extra goes over the network");
            BlinkIntervalSecondsMin = Config.Bind("Dino", "BlinkIntervalSecondsMin", 1.5f,
                "Shortest gap between two blinks, in seconds");
            BlinkIntervalSecondsMax = Config.Bind("Dino", "BlinkIntervalSecondsMax", 4f,
                "Longest gap between two blinks, in seconds. Each blink waits a random gap in this range; on average a blink keeps his eyes shut 0.12 s per (min+max)/2 s, so about 4 % of the time at 1.5-4");
            PettingEnabled = Config.Bind("Dino", "PettingEnabled", true,
                "If true he is Hoverable and Interactable: look at him, press E, and he waves, puffs hearts, gives you the Dino Love buff and follows you for a while. Set false to make him unclickable again");
            PetBuffSeconds = Config.Bind("Dino", "PetBuffSeconds", 300f,
                "How long the Dino Love buff lasts after a pet, in seconds (300 = 5 min)");
            PetBuffStaminaPercent = Config.Bind("Dino", "PetBuffStaminaPercent", 10f,
                "Stamina regeneration bonus of the Dino Love buff, in percent");
            PetFollowSecondsMin = Config.Bind("Dino", "PetFollowSecondsMin", 20f,
                "Shortest time he follows the player who petted him, in seconds");
            PetFollowSecondsMax = Config.Bind("Dino", "PetFollowSecondsMax", 30f,
                "Longest time he follows the player who petted him, in seconds. After that something else catches his eye again");

            // Loaded before the prefab event is subscribed, because MakeCreature hands Asset to
            // the rig. If Load throws, Awake stops here and nothing below runs.
            Asset = DinoAssets.Load();
            Log.LogInfo("BabyDino asset loaded: " + Asset.bones.Length + " bones, " + Asset.clips.Length
                        + " clips, " + Asset.mesh.verts.Length + " verts");

            // name token
            try
            {
                // Each token registration sits in its own try, so a failure only logs a warning
                // and startup carries on to patching and prefab creation.
                var loc = LocalizationManager.Instance.GetLocalization();
                loc.AddTranslation("English", DinoRegistry.NameToken, DinoRegistry.DisplayName);
            }
            catch (System.Exception e)
            {
                Log.LogWarning("could not register the name token: " + e.Message);
            }
            // the dream line tokens
            try
            {
                // Wrapped separately from the name token, so a failure in one registration does
                // not skip the other.
                DinoDreams.Register();
            }
            catch (System.Exception e)
            {
                Log.LogWarning("could not register the dream tokens: " + e.Message);
            }

            // PatchAll(Type) applies only the patch methods declared in the two given classes, not
            // everything in the assembly.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(DinoPatches));
            _harmony.PatchAll(typeof(DinoDreamPatch));

            // The clone needs the vanilla Neck prefab, so building waits for this event.
            // MakeCreature removes itself from the event in its finally block, so later raises do
            // not build it again.
            PrefabManager.OnVanillaPrefabsAvailable += MakeCreature;
            Log.LogInfo("BabyDino loaded — Mrauw!");
            DinoLog.Debug("awake done: harmony patched, waiting for vanilla prefabs");
            DinoLog.Debug("spawn config: max=" + MaxDinos.Value + " chance=" + SpawnChance.Value
                          + " interval=" + SpawnInterval.Value + " distance=" + SpawnDistance.Value);
        }

        /// <summary>
        /// Drives DinoGuard.Tick once per frame for as long as the plugin object lives.
        /// </summary>
        private void Update()
        {
            // per-frame watchdog tick
            DinoGuard.Tick();
        }

        /// <summary>
        /// The unsubscribe covers the case where the event never fired. The null check covers an
        /// Awake that stopped before the Harmony instance was created.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= MakeCreature;
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Stays null if Awake throws before creating the Harmony instance, such as on a failed
        /// asset load.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Runs once, when vanilla prefabs are available. Any failure is logged and leaves the
        /// creature unregistered, and the handler is detached in every case.
        /// </summary>
        private void MakeCreature()
        {
            try
            {
                // Labels the current step for DinoGuard. A second label after registration marks
                // that the build got through.
                DinoGuard.Stage("prefab: build");
                DinoLog.Debug("prefab: cloning Neck -> BabyDino");
                // A null clone ends the build without registering anything. The finally block
                // still detaches the handler.
                GameObject proto = PrefabManager.Instance.CreateClonedPrefab(PluginName, "Neck");
                if (proto == null) { Log.LogError("could not clone the Neck prefab"); return; }
                // Resets the root scale to 1, so the collider, eye offset and rig sizes set below
                // are not multiplied by a scale carried over from the Neck.
                proto.transform.localScale = Vector3.one;

                // material source: prefers the neck's own skinned mesh, else any renderer
                Material donorMat = null;
                // The donor material is taken before StripNeckVisuals destroys every renderer.
                // After that there would be nothing left to read it from.
                var ssr = proto.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (ssr != null) { donorMat = ssr.sharedMaterial; }
                if (donorMat == null)
                {
                    var anyRenderer = proto.GetComponentInChildren<Renderer>(true);
                    if (anyRenderer != null) { donorMat = anyRenderer.sharedMaterial; }
                }
                // Also looked up before stripping, since the subtrees destroyed there could hold
                // the AudioSources FindMixerGroup inspects.
                var mixerHolder = FindMixerGroup(proto);
                DinoLog.Debug("prefab: donor material " + (donorMat == null ? "NONE" : donorMat.shader.name) +
                              ", mixer " + (mixerHolder == null || mixerHolder.Group == null ? "NONE" : mixerHolder.Group.name));
                StripNeckVisuals(proto);     // remove the source model's own visuals
                // Each Kill removes at most one component of that type name, and only from the
                // root object. A missing type is simply skipped.
                Kill(proto, "AnimalAI");     // no vanilla animal/monster AI
                Kill(proto, "MonsterAI");
                Kill(proto, "BaseAI");
                Kill(proto, "Footstep");
                Kill(proto, "CharacterDrop"); // no donor loot

                // Added only after the vanilla AI components are gone, so they cannot act on the
                // same character.
                proto.AddComponent<DinoAI>();

                // An Animator that sat inside a stripped visual subtree is already destroyed here,
                // in which case a fresh one is added on the root.
                var anim = proto.GetComponentInChildren<Animator>(true);
                if (anim == null) { anim = proto.AddComponent<Animator>(); }
                if (anim.GetComponent<CharacterAnimEvent>() == null)
                    anim.gameObject.AddComponent<CharacterAnimEvent>();
                // Disabled so the Animator does not overwrite the bone poses DinoRig sets.
                anim.enabled = false;        // DinoRig drives the bones

                var col = proto.GetComponent<CapsuleCollider>();
                if (col == null) { col = proto.AddComponent<CapsuleCollider>(); }
                // Centre 0.65 with height 1.3 puts the capsule bottom at 0.65 - 1.3 / 2 = 0, the
                // root's origin, and its top at 1.3 m.
                col.radius = 0.34f;
                col.height = 1.3f;
                col.center = new Vector3(0f, 0.65f, 0f);

                // Mass and constraints are set only if the clone carries a Rigidbody. Freezing X
                // and Z keeps him upright while leaving Y free for turning.
                var rb = proto.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.mass = 45f;                           // heavier body
                    rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;   // stay upright
                }

                // Without a Humanoid on the clone, none of the name, speed or eye settings below
                // are applied.
                var humanoid = proto.GetComponent<Humanoid>();
                if (humanoid != null)
                {
                    humanoid.m_name = DinoRegistry.NameToken;
                    humanoid.m_health = 1000000f;            // indestructible
                    // Walk and run speeds are read from config only here, at build time.
                    humanoid.m_walkSpeed = WalkSpeed.Value;  // tuned to the asset's walk clip
                    humanoid.m_runSpeed = RunSpeed.Value;
                    humanoid.m_turnSpeed = 220f;
                    humanoid.m_runTurnSpeed = 220f;
                    humanoid.m_jumpForce = 0f;
                    // Empty effect lists and item arrays mean no hit or death effects play and no
                    // items or weapons are handed out.
                    humanoid.m_hitEffects = new EffectList();
                    humanoid.m_deathEffects = new EffectList();
                    humanoid.m_defaultItems = new GameObject[0];
                    humanoid.m_randomWeapon = new GameObject[0];
                    humanoid.m_groundTilt = Character.GroundTiltType.None;   // we handle tilt ourselves

                    // give Character a plain child transform as the eye: his own head
                    // position, a little above it
                    var eye = new GameObject("EyePos");
                    eye.transform.SetParent(proto.transform, false);
                    eye.transform.localPosition = new Vector3(0f, 0.85f, 0.25f);
                    humanoid.m_eye = eye.transform;
                }

                // Asset, material and mixer must all be assigned before Build, which is called
                // last.
                var rig = proto.AddComponent<DinoRig>();
                rig.Asset = Asset;
                rig.DonorMaterial = donorMat;
                rig.DonorMixer = mixerHolder;
                rig.Build();

                // These components are added after the rig is built.
                proto.AddComponent<DinoBrain>();
                proto.AddComponent<DinoPet>();
                proto.AddComponent<DinoSleepFx>();
                proto.AddComponent<DinoWetFx>();

                var nview = proto.GetComponent<ZNetView>();
                // A non-persistent ZNetView is not saved with the world, so dinos are not kept
                // across a save and reload.
                if (nview != null) { nview.m_persistent = false; }

                var creatureConfig = new CreatureConfig
                {
                    Name = DinoRegistry.NameToken,
                    Faction = Character.Faction.AnimalsVeg
                };
                // With the defaults this gives at most 2 dinos, a 15 % chance every 120 s, a spawn
                // ring of 24-40 m and 30 m between dinos.
                var spawn = new SpawnConfig
                {
                    Name = PluginName,
                    Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
                            Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands |
                            Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands,
                    MaxSpawned = Mathf.Max(1, MaxDinos.Value),
                    SpawnChance = Mathf.Clamp(SpawnChance.Value, 1f, 100f),
                    SpawnInterval = Mathf.Max(5f, SpawnInterval.Value),
                    MaxSpawnRadius = Mathf.Max(10f, SpawnDistance.Value),
                    MinSpawnRadius = Mathf.Max(5f, SpawnDistance.Value * 0.6f),
                    SpawnDistance = DinoSeparation,   // keep him away from his fellow dinos
                    MinLevel = 1, MaxLevel = 1,   // babies only
                    SpawnAtDay = true, SpawnAtNight = true,
                    MinAltitude = 0.5f, MaxAltitude = 1000f,
                    MaxTilt = 35f,
                    GroundOffset = 0.5f,
                    HuntPlayer = false
                };
                // The spawn entry only takes effect through the creature config registered below.
                creatureConfig.AddSpawnConfig(spawn);
                DinoLog.Debug("prefab: spawn data biome=" + spawn.Biome + " max=" + spawn.MaxSpawned +
                              " chance=" + spawn.SpawnChance + " interval=" + spawn.SpawnInterval +
                              " radius=" + spawn.MinSpawnRadius + "-" + spawn.MaxSpawnRadius +
                              " day=" + spawn.SpawnAtDay + " night=" + spawn.SpawnAtNight);
                // If CreatureManager refuses the creature, an error is logged and the build stops
                // there, with no stage mark or registration log.
                if (!CreatureManager.Instance.AddCreature(new CustomCreature(proto, false, creatureConfig)))
                { Log.LogError("CreatureManager rejected the BabyDino prefab, not registered"); return; }
                DinoGuard.Stage("prefab: registered");
                // Logs the root's component list so a registered prefab's makeup can be checked in
                // the log.
                Log.LogInfo("BabyDino registered: nview=" + (proto.GetComponent<ZNetView>() != null)
                            + " layer=" + LayerMask.LayerToName(proto.layer)
                            + " comps=" + CompList(proto));
            }
            catch (System.Exception e)
            {
                // The full exception text goes to the normal log, and the stack trace is repeated
                // on the debug channel.
                Log.LogError("MakeCreature failed: " + e);
                DinoLog.Debug("MakeCreature stack: " + e.StackTrace);
            }
            finally
            {
                // Runs on success, early return and exception alike, so the build is never
                // attempted twice.
                PrefabManager.OnVanillaPrefabsAvailable -= MakeCreature;
            }
        }

        // Destroys the whole subtree under the prefab root that each renderer lives in,
        // then any renderer and Animation component still left in the prefab.
        private static void StripNeckVisuals(GameObject proto)
        {
            // Cloth components anywhere under the prefab are removed before any renderer subtree
            // is destroyed.
            StripCloth(proto);   // purge the cloth components first

            // collect the root child of the tree each renderer lives under
            var roots = new System.Collections.Generic.HashSet<GameObject>();
            foreach (var r in proto.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                GameObject root = r.gameObject;
                // Climbs from the renderer to the ancestor directly under the prefab root. A
                // renderer at proto/Visual/Body/Mesh yields Visual, while a renderer on the root
                // itself yields the root, which is excluded.
                while (root != null && root.transform.parent != null && root.transform.parent != proto.transform)
                    root = root.transform.parent.gameObject;
                // The HashSet keeps a subtree shared by several renderers from being queued more
                // than once.
                if (root != null && root != proto) roots.Add(root);
            }
            // DestroyImmediate is needed because the scans right after must no longer see these
            // objects, and Object.Destroy only takes effect later.
            foreach (var go in roots)
                if (go != null) Object.DestroyImmediate(go);

            // anything still holding a renderer after that (e.g. a SkinnedMeshRenderer
            // parented directly under the prefab root)
            foreach (var r in proto.GetComponentsInChildren<Renderer>(true))
                if (r != null) Object.DestroyImmediate(r);
            // Legacy Animation components are removed too, so none of them can animate what is
            // left of the hierarchy.
            foreach (var a in proto.GetComponentsInChildren<Animation>(true))
                if (a != null) Object.DestroyImmediate(a);
        }

        // Destroys every MonoBehaviour whose type lives in a cloth-physics namespace
        // (MagicaCloth*, or any class whose name mentions "Magica").
        private static void StripCloth(GameObject proto)
        {
            // Matches are gathered during the scan and destroyed only once the scan is done.
            var found = new System.Collections.Generic.List<Component>();
            var names = new StringBuilder();
            foreach (var mb in proto.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                System.Type t = mb.GetType();
                // Types in the global namespace report a null Namespace, which becomes an empty
                // string so IndexOf can run.
                string ns = t.Namespace ?? "";
                // Case-insensitive: a namespace containing MagicaCloth or a type name containing
                // Magica both count as a match.
                if (ns.IndexOf("MagicaCloth", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.Name.IndexOf("Magica", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found.Add(mb);
                    // Builds a log string of Type@Object entries, each followed by a comma,
                    // including after the last one.
                    names.Append(t.Name).Append('@').Append(mb.gameObject.name).Append(',');
                }
            }
            foreach (var c in found)
                if (c != null) Object.DestroyImmediate(c);
            // Nothing is logged when no match was found.
            if (found.Count > 0 && Log != null)
                Log.LogInfo("stripped " + found.Count + " cloth component(s): " + names);
        }

        // the audio mixer group the Neck's own sounds go through, so ours follow the
        // same in-game volume / reverb sliders instead of playing through the master
        public sealed class AudioMixerGroupHolder
        {
            /// <summary>
            /// Null when no group was found. FindMixerGroup returns null in that case rather than
            /// an empty holder.
            /// </summary>
            public AudioMixerGroup Group;
        }

        /// <summary>
        /// Returns the first mixer group found on the prefab's AudioSources, or the game's SFX
        /// group as a fallback, or null if neither exists.
        /// </summary>
        private static AudioMixerGroupHolder FindMixerGroup(GameObject proto)
        {
            var holder = new AudioMixerGroupHolder();
            // The first AudioSource with an output group wins, in GetComponentsInChildren order,
            // and the loop stops there.
            foreach (var src in proto.GetComponentsInChildren<AudioSource>(true))
            {
                if (src != null && src.outputAudioMixerGroup != null)
                {
                    holder.Group = src.outputAudioMixerGroup;
                    break;
                }
            }
            // Only reached when no AudioSource had a group and the game's audio manager and master
            // mixer exist.
            if (holder.Group == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
            {
                // fall back to the game's SFX group if the Neck did not route its sound
                var groups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
                // FindMatchingGroups matches on the group path, and the first match is taken.
                if (groups != null && groups.Length > 0) holder.Group = groups[0];
            }
            // MakeCreature's debug line prints NONE for a null holder, and the same null is passed
            // on to the rig.
            return holder.Group != null ? holder : null;
        }

        /// <summary>
        /// Lists only the components on the given object itself, not its children. A component that
        /// reports as null, such as one with a missing script, is written as NULL.
        /// </summary>
        private static string CompList(GameObject go)
        {
            var sb = new StringBuilder();
            foreach (var c in go.GetComponents<Component>())
                sb.Append(c == null ? "NULL" : c.GetType().Name).Append(',');
            return sb.ToString();
        }

        /// <summary>
        /// Looks the component up by type name on the given object only and destroys it at once.
        /// Nothing happens if the object has no component of that name.
        /// </summary>
        private static void Kill(GameObject go, string typeName)
        {
            var c = go.GetComponent(typeName);
            if (c != null) Object.DestroyImmediate(c);
        }
    }
}
