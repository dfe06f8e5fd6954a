using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DinoValheim
{
    // The dino's head. Behaviour comes from curiosity: each pass the dino looks around for players,
    // other dinos and creatures, berry bushes, small objects, burning fires and shallow puddles,
    // picks one of them by weighted chance and goes to investigate it. Between those it sits, idles
    // or sleeps, answers hellos from other dinos and follows a player who petted it.
    public class DinoBrain : MonoBehaviour
    {
        private const float GreetStopDistance = 2.2f;  // how close to a person the dino stops to greet
        private const float ArriveDistance = 0.8f;     // how close counts as arrived for other stops
        private const float ShortLeg = 2.5f;           // distance below which a walk goes in a straight line
        private const float GreetCooldown = 25f;       // pause between greetings
        private const float DinoHelloCooldown = 90f;   // pause before this dino greets another dino again
        private const float HelloRange = 8f;           // how close another dino has to be to count as saying hello
        private const float HelloAnswerCooldown = 25f; // pause before this dino answers another hello
        private const float HelloPollInterval = 0.1f;  // how often HelloPending actually looks for one
        private const float GiftCooldown = 60f;        // pause before another berry is gifted
        private const float ForageReach = 1.6f;        // how close to a berry bush counts as picking
        private const float InspectStopDistance = 1.8f;// how close the dino gets to an object before looking at it
        private const float FireSitDistance = 1.7f;    // how close the dino sits down next to a fire
        private const float MaxWadeDepth = 0.15f;      // anything deeper and the legs would be under
        private const float SplashScaleEnter = 0.35f;  // size of the splash when wading in
        private const float SplashScaleHop = 0.2f;     // size of the small splashes during puddle play
        private const float ForgetObjectSeconds = 60f; // how long the dino stays away from the last object it inspected
        private const float WakeDistance = 1.6f;       // how close a player has to come to wake the dino
        private const float SleepDownFade = 0.3f;
        private const float FollowStop = 2f;
        private const float FollowWalkToRun = 8f;
        private const float FollowRunToWalk = 5f;
        private const float PetLeash = 40f;            // a petting player further away than this ends the follow

        private DinoRig rig;
        private Character character;
        private DinoAI ai;
        private Humanoid humanoid;
        private ZNetView nview;
        private Rigidbody body;

        // Curiosity bookkeeping.
        private float nextGreetTime;
        private float nextDinoHelloTime;
        private float nextHelloAnswerTime;
        private float nextHelloPoll;
        private bool helloPending;
        private bool napping;
        private readonly Dictionary<Character, int> helloSeen = new Dictionary<Character, int>();
        private float nextGiftTime;
        private float nextFireTime;
        private float nextSleepTime;
        private float nextWaterCheck;   // next point at which the dino checks the ground ahead for water or lava
        private bool moveRun;            // run or walk this leg
        private bool loggedMissingBerry;

        private EffectList splash;          // wading water effects
        private EffectList plume;           // water impact effects borrowed from a projectile
        private GameObject splashSound;     // sfx_footstep_water
        private GameObject splashSoundBig;  // sfx_land_water
        private bool splashChecked;
        private bool soundChecked;
        private bool navLogged;
        private float petUntil;
        private long petPlayerID;

        // set by ApproachCharacter when the walk actually got there
        private bool approachArrived;
        private Transform lastObject;
        private float forgetObjectUntil;

        // A counter on the dino's ZDO that is bumped whenever it greets another dino. Other dinos look
        // for a fresh value and answer it.
        public const string HelloKey = "dv_hello";

        private void Awake()
        {
            DinoGuard.Stage("DinoBrain.Awake");
            DinoGuard.Beat("brain awake");
            rig = GetComponent<DinoRig>();
            character = GetComponent<Character>();
            ai = GetComponent<DinoAI>();
            humanoid = GetComponent<Humanoid>();
            nview = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            // pets arrive as an RPC; only the owner acts on them
            if (nview != null) nview.Register<long>(DinoPet.PetRpc, RPC_Pet);
        }

        /// <summary>
        /// Awake has run by now, so the character is set. Registration follows the enabled state.
        /// </summary>
        private void OnEnable()
        {
            DinoRegistry.Register(character);
        }

        private void OnDisable()
        {
            DinoRegistry.Unregister(character);
        }

        private void Start()
        {
            DinoGuard.Stage("DinoBrain.Start");
            // Without these parts Life never starts, and the dino stands still for good.
            if (character == null || rig == null || rig.Driver == null)
            {
                DinoPlugin.Log?.LogError("[dino] missing Character/DinoRig on this prefab");
                return;
            }
            StartCoroutine(Life());
        }

        private void LateUpdate()
        {
            // keep the body from spinning or rolling on its own; turning is done through the look direction
            if (body != null && body.angularVelocity.sqrMagnitude > 0.0001f)
                body.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Without a ZNetView the dino counts as owned.
        /// </summary>
        private bool Owns => nview == null || (nview.IsValid() && nview.IsOwner());
        private IEnumerator Wait(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                // Waits end early on a pet or a hello. Callers check HelloPending afterwards to
                // drop the rest of their activity.
                if (PetActive) yield break;
                if (HelloPending) yield break;
                yield return null;
            }
        }

        private bool PetActive => Time.time < petUntil;

        // Another dino is saying hello and this one hasn't answered yet. Never while napping.
        private bool HelloPending {
            get {
                if (napping) return false;
                // Between polls the last result stands, even if a greeter left or the answer
                // cooldown began since.
                if (Time.time < nextHelloPoll) return helloPending;
                nextHelloPoll = Time.time + HelloPollInterval;
                // Wait and every walk read HelloPending each frame. FindHello scans all
                // characters, so it runs at most ten times a second and the cached answer is
                // returned in between.
                helloPending = Time.time >= nextHelloAnswerTime && FindHello(out _) != null;
                return helloPending;
            }
        }

        private void MaybeSound(float chance)
        {
            if (Random.value < chance)
                rig.PlayRandomSound();
        }

        private IEnumerator Life()
        {
            DinoGuard.Stage("brain: life");
            // A random start delay, so dinos that spawn together do not act in step.
            yield return Wait(Random.Range(0.5f, 1.5f));
            DinoPlugin.Log?.LogInfo($"[dino] spawned at {transform.position:F1}{(Owns ? "" : " (remote)")}");
            DinoLog.Debug("brain: " + gameObject.name + " life started, owns=" + Owns + " zdo=" + (nview != null && nview.GetZDO() != null ? nview.GetZDO().m_uid.ToString() : "none") + " pos=" + transform.position.ToString("F1"));

            while (true)
            {
                // A remote copy only idles here. The loop keeps running so it takes over if
                // ownership moves to this client.
                if (!Owns) { yield return null; continue; }
                // A pet overrides everything else, including a pending hello.
                if (PetActive) { yield return PetFollow(); continue; }

                // Hellos are answered before sleep and curiosity. The answer cooldown is checked
                // first, so FindHello does not run while it is active.
                if (Time.time >= nextHelloAnswerTime && TryTakeHello(out var greeter))
                {
                    yield return AnswerHello(greeter);
                    continue;
                }

                // sleeping comes before the curiosity; a player coming close wakes him up
                if (Time.time >= nextSleepTime && SleepRoll())
                {
                    yield return Sleep();
                    // At least 5 s between sleep rolls, whatever the config says.
                    nextSleepTime = Time.time + Mathf.Max(5f, DinoPlugin.SleepCooldown.Value);
                    continue;
                }

                yield return FollowCuriosity();
                if (PetActive) continue;

                float r = Random.value;
                // With one roll r: below 0.15 sits (15 %), below 0.55 idles (40 %), otherwise
                // waits 1 to 2.5 s (45 %).
                if (r < 0.15f) yield return Sit();
                else if (r < 0.55f) yield return Idle();
                else yield return Wait(Random.Range(1f, 2.5f));
            }
        }

        private static bool IsNight => EnvMan.IsNight();

        private static bool SleepRoll()
        {
            float chance = IsNight ? DinoPlugin.SleepNightChance.Value : DinoPlugin.SleepDayChance.Value;
            // The config holds a percentage. For example, 30 gives a 0.3 chance per pass of the
            // life loop.
            return Random.value < chance / 100f;
        }

        // Sleeping: lie down and stay down for the nap length picked for the time of day, or until
        // a player comes close or pets him.
        private IEnumerator Sleep()
        {
            DinoGuard.Stage("brain: sleep");
            // While napping, HelloPending is always false, so hellos neither end the nap nor break
            // the Waits. Other dinos skip this one while its animator plays "sleep".
            napping = true;
            bool night = IsNight;
            DinoLog.Debug("brain: " + gameObject.name + " sleeping (night=" + night + ", at " + transform.position.ToString("F1") + ")");
            float min = night ? DinoPlugin.SleepNightSecondsMin.Value : DinoPlugin.SleepNapSecondsMin.Value;
            float max = night ? DinoPlugin.SleepNightSecondsMax.Value : DinoPlugin.SleepNapSecondsMax.Value;
            min = Mathf.Max(3f, min);
            // The minimum is at least 3 s, and a max below the min gives exactly the min. Example:
            // min 20, max 10 gives a 20 s nap.
            float end = Time.time + Random.Range(min, Mathf.Max(min, max));

            StopMoving();
            rig.PlayOnce("sleep down", SleepDownFade);
            // Lets the lie-down clip play out. Only a pet can cut this Wait short here, because
            // hellos are off while napping.
            yield return Wait(0.78f);
            if (WakeCondition()) { yield return Wake(); yield break; }
            rig.PlayLoop("sleep", 0.12f);

            while (Time.time < end)
            {
                // Losing ownership also ends the nap. Wake still runs, so the get-up clips play.
                if (!Owns || WakeCondition()) break;
                yield return null;
            }
            yield return Wake();
        }

        private bool WakeCondition()
        {
            if (PetActive) return true;
            // a player coming close enough wakes him up
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p.IsDead()) continue;
                if (!TryGetLivePosition(p.transform, out var pos)) continue;
                Vector3 d = pos - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude <= WakeDistance * WakeDistance) return true;
            }
            return false;
        }

        private IEnumerator Wake()
        {
            DinoGuard.Stage("brain: wake");
            // Cleared first so hellos are noticed again during the get-up waits.
            napping = false;
            if (PetActive) { yield return Wait(1.3f); yield break; }
            // get up, then a small stretch
            rig.PlayOnce("wake up", 0.12f);
            yield return Wait(0.95f);
            rig.PlayOnce("idle stretch", 0.35f);
            MaybeSound(0.5f);
            yield return Wait(1.2f);
        }

        // One pass of curiosity: find things to be curious about and investigate one of them.
        // If nothing is chosen the dino just wanders somewhere for a bit.
        private IEnumerator FollowCuriosity()
        {
            DinoGuard.Stage("brain: curiosity");
            // one line per dino every few seconds says "alive and busy"
            DinoLog.DebugEvery("curiosity:" + GetInstanceID(), 4f, "brain: " + gameObject.name + " looking around at " + transform.position.ToString("F1"));

            FindCuriosityCharacters(out var player, out var creature);
            TryFindPickable(out var pickable);
            var obj = FindObjectTarget();
            bool foundPuddle = TryFindPuddle(out var puddle);
            TryFindFire(out var fire);
            float fireWeight = fire != null ? FireWeight() : 0f;

            var choice = ChooseCuriosity(player, creature, pickable, obj, foundPuddle, fireWeight);
            switch (choice)
            {
                case Curious.Player:
                    // a berry now and then where one grows, a greeting otherwise
                    bool gift = Time.time >= nextGiftTime
                                && TryGetLivePosition(player.transform, out var gp)
                                && BerryForBiome(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(gp) : 0) != null
                                && Random.value < DinoPlugin.GiftChance.Value / 100f;
                    if (gift) yield return Gift(player);
                    else yield return Greet(player, true);
                    break;
                case Curious.Creature:
                    if (DinoRegistry.IsDino(creature))
                        yield return HelloDino(creature);
                    else
                        yield return Greet(creature, false);
                    break;
                case Curious.Pickable:
                    yield return Forage(pickable);
                    break;
                case Curious.Object:
                    // Remembered before the walk, so the next scan skips this object even if the
                    // inspection is cut short.
                    lastObject = obj;
                    forgetObjectUntil = Time.time + ForgetObjectSeconds;
                    yield return InspectObject(obj);
                    break;
                case Curious.Fire:
                    yield return WarmUpAtFire(fire);
                    break;
                case Curious.Puddle:
                    yield return PlayInPuddle(puddle);
                    break;
                default:
                    yield return Wander();
                    break;
            }
        }

        // One weighted roll over everything interesting that was actually found this scan,
        // plus the configured weight for a random walk.
        private static Curious ChooseCuriosity(Character player, Character creature, Pickable pickable,
            Transform obj, bool puddle, float fireWeight)
        {
            float pWeight = player != null ? Mathf.Max(0f, DinoPlugin.CuriosityPlayerChance.Value) : 0f;
            float cWeight = creature != null ? Mathf.Max(0f, DinoPlugin.CuriosityCreatureChance.Value) : 0f;
            float kWeight = pickable != null ? Mathf.Max(0f, DinoPlugin.CuriosityPickableChance.Value) : 0f;
            float oWeight = obj != null ? Mathf.Max(0f, DinoPlugin.CuriosityObjectChance.Value) : 0f;
            float puWeight = puddle ? Mathf.Max(0f, DinoPlugin.CuriosityPuddleChance.Value) : 0f;
            float fWeight = Mathf.Max(0f, fireWeight);
            float rWeight = Mathf.Max(0f, DinoPlugin.CuriosityRandomChance.Value);

            float total = pWeight + cWeight + kWeight + oWeight + fWeight + puWeight + rWeight;
            // Nothing was found and the random weight is 0.
            if (total <= 0f) return Curious.RandomPlace;

            // Random.value can be exactly 1. The roll then equals total, and every subtraction
            // leaves it at zero, so the result is RandomPlace even with a random weight of 0.
            float roll = Random.value * total;
            // The subtractions run in a fixed order, and a zero weight is never chosen because it
            // cannot push a non-negative roll below zero. Example: player 30, pickable 20, random
            // 50 gives total 100. A roll of 45 minus 30 leaves 15, minus 20 gives -5, so Pickable.
            if ((roll -= pWeight) < 0f) return Curious.Player;
            if ((roll -= cWeight) < 0f) return Curious.Creature;
            if ((roll -= kWeight) < 0f) return Curious.Pickable;
            if ((roll -= oWeight) < 0f) return Curious.Object;
            if ((roll -= fWeight) < 0f) return Curious.Fire;
            if ((roll -= puWeight) < 0f) return Curious.Puddle;
            return Curious.RandomPlace;
        }

        // Walks up to a small object, looks at it for a moment and sometimes hops about.
        private IEnumerator InspectObject(Transform target)
        {
            if (!TryGetLivePosition(target, out var at)) yield break;
            yield return GoTo(at, 20f, InspectStopDistance);
            if (HelloPending) yield break;

            if (!TryGetLivePosition(target, out at)) yield break;
            // The object may have moved or the walk may have stopped early. Allows 1.5 m beyond
            // the stop distance.
            if (HorizontalDistance(at) > InspectStopDistance + 1.5f) yield break;
            FaceToward(at);

            rig.PlayLoop("idle2", DinoAnimator.DefaultFade);
            MaybeSound(0.35f);

            yield return Wait(Random.Range(1.6f, 3f));

            if (HelloPending) yield break;

            if (Random.value < 0.35f)
            {
                rig.PlayLoop("idle hop", DinoAnimator.DefaultFade);
                rig.PlayRandomSound();
                yield return Wait(1.4f);
            }
        }

        // Wades into a shallow puddle and plays: a big splash on the way in, smaller splashes at set
        // points of the play loop, then out to dry land for a shake-off. He does not swim; water that
        // is too deep ends the walk.
        private IEnumerator PlayInPuddle(Vector3 spot)
        {
            float depth = PuddleDepth;
            // Times out after 25 s and arrives within 0.3 m. The negative margin lets the ground
            // ahead lie up to the puddle depth below the water level; for a depth of 0.15 and a
            // water level of 30, ground below 29.85 ends the walk.
            yield return GoTo(spot, 25f, 0.3f, -depth, true);
            if (HelloPending) yield break;
            // More than 2.5 m short means the walk gave up (stuck, timed out or blocked), so there
            // is no play.
            if (HorizontalDistance(spot) > 2.5f) yield break;

            // Plays only when wading. Swimming or dry ground skips straight to the shake-off.
            if (character.InWater() && !character.IsSwimming())
            {
                rig.PlayLoop("puddle play", DinoAnimator.DefaultFade);
                Splash(true);

                float minSecs = Mathf.Max(0f, DinoPlugin.PuddlePlaySecondsMin.Value);
                // A max below the min gives exactly the min; a negative min counts as 0.
                float maxSecs = Mathf.Max(minSecs, DinoPlugin.PuddlePlaySecondsMax.Value);
                float until = Time.time + Random.Range(minSecs, maxSecs);
                float prevPhase = -1f;
                while (Time.time < until)
                {
                    if (PetActive || HelloPending) break;
                    // the loop phase is the clip position in [0, 1) and wraps at the loop end, so a
                    // slap phase is crossed when it goes by or when the phase wraps around past it
                    float phase = rig.Driver != null ? rig.Driver.LoopPhase : -1f;
                    // The first frame after the clip starts only records the phase. A phase below
                    // zero means there is no driver, and then no small splashes are made.
                    if (phase >= 0f && prevPhase >= 0f)
                    {
                        bool wrapped = phase < prevPhase;
                        for (int i = 0; i < PuddleSlapPhases.Length; i++)
                        {
                            float arm = PuddleSlapPhases[i];
                            // Phase runs from 0 up to 1 and wraps. The first half catches a slap
                            // crossed without a wrap, or one still ahead when the wrap came; the
                            // second catches one already passed after the wrap. Example with arms
                            // 0.35 and 0.85: going from 0.8 to 0.9 splashes at 0.85, and going
                            // from 0.9 to 0.4 (wrapped) splashes at 0.35 only.
                            if ((prevPhase < arm && (phase >= arm || wrapped)) || (wrapped && phase >= arm))
                                Splash(false);
                        }
                    }
                    prevPhase = phase;
                    yield return null;
                }
                MaybeSound(0.25f);
            }

            // shake off on dry land
            if (!TryFindDrySpot(spot, out var dry))
            {
                // nothing dry nearby: step away from it first
                Vector3 away = transform.position - spot;
                away.y = 0f;
                dry = transform.position + (away.sqrMagnitude > 0.01f
                    ? away.normalized * 6f
                    : -transform.forward * 6f);
            }
            // Same water margin as on the way in, so the walk out is not blocked by the water he
            // is standing in.
            yield return GoTo(dry, 12f, ArriveDistance, -depth, true);
            if (HelloPending) yield break;
            rig.PlayOnce("shake off", 0.2f);
            MaybeSound(0.3f);
            yield return Wait(1.3f);
        }

        // Warms up at a burning fire: walks to it, sits down, stays sitting for a spell,
        // gets up again.
        private IEnumerator WarmUpAtFire(Fireplace fire)
        {
            DinoGuard.Stage("brain: fire");
            if (!TryGetLivePosition(fire != null ? fire.transform : null, out var at)) yield break;
            DinoLog.Debug("fire: " + gameObject.name + " warming up at " + at.ToString("F1") + " (coldness " + Coldness().ToString("F1") + ")");

            yield return GoTo(at, 25f, FireSitDistance);
            if (HelloPending) yield break;
            if (HorizontalDistance(at) > FireSitDistance + 1.5f) yield break;
            // Checked again after the walk.
            if (!Burning(fire)) yield break; // the fire went out on the walk there
            FaceToward(at);
            rig.PlayOnce("sit down", 0.12f);
            yield return Wait(0.4f);
            if (HelloPending) yield break;

            float min = Mathf.Max(1f, DinoPlugin.FireWarmSecondsMin.Value);
            float max = Mathf.Max(min, DinoPlugin.FireWarmSecondsMax.Value);
            float until = Time.time + Random.Range(min, max);
            rig.PlayLoop(Random.value < 0.5f ? "sit idle" : "sit idle2", DinoAnimator.DefaultFade);
            MaybeSound(0.3f);
            bool wentOut = false;
            while (Time.time < until)
            {
                if (!Owns || PetActive || HelloPending) break;
                if (!Burning(fire)) { wentOut = true; break; }
                yield return null;
            }
            // After an interrupt the dino stays seated. The next activity or PetFollow plays its
            // own clip.
            if (!PetActive && !HelloPending)
            {
                rig.PlayOnce("stand up", 0.1f);
                yield return Wait(0.5f);
            }
            if (wentOut && !HelloPending)
            {
                // the fire went out: look at the cold ashes for a moment
                if (TryGetLivePosition(fire != null ? fire.transform : null, out at))
                {
                    FaceToward(at);
                    rig.PlayLoop("idle look", DinoAnimator.DefaultFade);
                    MaybeSound(0.4f);
                    yield return Wait(2f);
                }
            }
            // Only reached when the visit runs through. The early exits above leave the fire open
            // to the very next scan.
            nextFireTime = Time.time + Mathf.Max(0f, DinoPlugin.FireCooldown.Value);
        }

        // 0..4 for "the dino is cold": night, rain, and cold biomes (mountains, deep north) add up,
        // swamp and ocean add a little.
        private float Coldness()
        {
            float cold = 0f;
            if (IsNight) cold += 1f;
            if (EnvMan.IsWet()) cold += 1f;
            var ws = WorldGenerator.instance;
            if (ws != null)
            {
                var biome = ws.GetBiome(transform.position);
                // Only one of the biome branches can add, so the total is at most 4: night 1, rain
                // 1, cold biome 2.
                if ((biome & (Heightmap.Biome.DeepNorth | Heightmap.Biome.Mountain)) != 0) cold += 2f;
                else if ((biome & (Heightmap.Biome.Swamp | Heightmap.Biome.Ocean)) != 0) cold += 1f;
            }
            return cold;
        }

        // The configurable fire weight, scaled by how cold the dino feels right now.
        private float FireWeight()
        {
            float w = Mathf.Max(0f, DinoPlugin.CuriosityFireChance.Value);
            if (w <= 0f) return 0f;
            float bonus = Mathf.Max(0f, DinoPlugin.FireColdBonus.Value);
            // Example: weight 10, bonus 0.5, coldness 3 gives 10 * (1 + 1.5) = 25.
            return w * (1f + bonus * Coldness());
        }

        // Walks up to a character, following it as it moves. Stops at stopDistance, at timeout, when
        // the character is gone or dead, when it ends up further away than abandonRange, and when the
        // dino is petted or greeted. The caller checks approachArrived to know whether it got there.
        private IEnumerator ApproachCharacter(Character target, float stopDistance, float timeout, float abandonRange)
        {
            // Reset on entry. It is only set on reaching stopDistance, so timeouts and every early
            // exit leave it false.
            approachArrived = false;
            float end = Time.time + timeout;
            bool gaitDecided = false;
            while (Time.time < end)
            {
                if (!Owns) { StopMoving(); yield break; }
                if (PetActive) { StopMoving(); yield break; }
                if (HelloPending) { StopMoving(); yield break; }
                if (target == null) { StopMoving(); yield break; }
                if (target.IsDead()) { StopMoving(); yield break; }
                if (!TryGetLivePosition(target.transform, out Vector3 tp)) { StopMoving(); yield break; }
                Vector3 toT = tp - transform.position;
                toT.y = 0f;
                float dist = toT.magnitude;
                if (dist > abandonRange) { StopMoving(); yield break; }
                if (dist <= stopDistance) { approachArrived = true; break; }
                // The gait is fixed from the distance on the first frame and is not changed while
                // the target moves.
                if (!gaitDecided)
                {
                    BeginMove(dist);
                    gaitDecided = true;
                }
                // Guards against dividing by zero when standing on the target.
                Vector3 dir = toT / Mathf.Max(dist, 0.001f);
                if (StepToward(tp, dir, dist, stopDistance, false))
                    MoveToward(dir);
                yield return null;
            }
            StopMoving();
        }

        // Stands around for a moment or two.
        private IEnumerator Idle()
        {
            DinoGuard.Stage("brain: idle");
            rig.PlayLoop(IdleClips[Random.Range(0, IdleClips.Length)], DinoAnimator.DefaultFade);
            MaybeSound(0.25f);
            yield return Wait(Random.Range(3f, 6f));
        }

        // Sits down for a few seconds and gets up again.
        private IEnumerator Sit()
        {
            DinoGuard.Stage("brain: sit");
            rig.PlayOnce("sit down", 0.12f);
            yield return Wait(0.4f);
            if (HelloPending) yield break;
            rig.PlayLoop(Random.value < 0.5f ? "sit idle" : "sit idle2", DinoAnimator.DefaultFade);
            yield return Wait(Random.Range(6f, 12f));
            if (HelloPending) yield break;
            if (!PetActive && !HelloPending)
            {
                rig.PlayOnce("stand up", 0.1f);
                yield return Wait(0.5f);
            }
        }

        // Walks to a random spot of dry ground (preferring one with a path) and goes idle there.
        private IEnumerator Wander()
        {
            if (!TryPickWaypoint(out Vector3 wp))
            {
                yield return Idle();
                yield break;
            }
            yield return GoTo(wp, 30f);
            if (HelloPending) yield break;
            yield return Idle();
        }

        // Walks to a berry bush and picks it through Pickable.Interact, the same call a player's
        // interaction makes.
        private IEnumerator Forage(Pickable pickable)
        {
            if (pickable == null) yield break;
            yield return GoTo(pickable.transform.position, 25f);
            if (HelloPending) yield break;
            // The bush can be destroyed during the walk; Unity's null check catches that.
            if (pickable == null) yield break;
            // ForageReach (1.6 m) is wider than the 0.8 m the walk stops at, but a walk cut short
            // further away picks nothing.
            if (Vector3.Distance(transform.position, pickable.transform.position) > ForageReach) yield break;
            if (!TryHarvest(pickable)) yield break;
            rig.PlayLoop("idle2", DinoAnimator.DefaultFade);
            MaybeSound(0.35f);
            yield return Wait(1.2f);
        }

        // Only an unpicked bush this client owns is harvested.
        private bool TryHarvest(Pickable pickable)
        {
            if (pickable == null || humanoid == null) return false;
            // Checked again because the bush may have been picked since the scan.
            if (pickable.GetPicked()) return false;
            var view = pickable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            // Only the owner of the bush's ZDO harvests it.
            if (!view.IsOwner()) return false;
            pickable.Interact(humanoid, false, false);
            return true;
        }

        // Picks a berry for the biome the player is standing in (raspberry in the meadows, blueberry
        // in the black forest, cloudberry in the plains), walks over to the player and drops it in
        // front of him.
        private IEnumerator Gift(Character player)
        {
            if (!TryGetLivePosition(player != null ? player.transform : null, out var here)) yield break;
            // The biome comes from where the player stood when the gift started, even if he walks
            // on.
            string berry = BerryForBiome(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(here) : 0);
            if (berry == null) yield break;

            // Gives up after 12 s, or when the player gets further than 1.7 times the notice range
            // (at least 8.5 m).
            yield return ApproachCharacter(player, GreetStopDistance, 12f, NoticeRange * 1.7f);
            if (!approachArrived) yield break;
            if (player == null || player.IsDead()) yield break;

            Vector3 toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f)
                character.SetLookDir(toPlayer.normalized, 0f);

            if (!DropBerry(berry, player)) yield break;
            // The cooldown starts only after a berry was actually dropped. A failed walk leaves
            // the gift open for the next pass.
            nextGiftTime = Time.time + GiftCooldown;
            rig.PlayOnce("wave", DinoAnimator.DefaultFade);
            rig.PlayRandomSound();
            yield return Wait(1.6f);
        }

        // Walks up to a character, stops at a polite distance, waves and makes a sound, then either
        // sits down or idles for a while.
        private IEnumerator Greet(Character target, bool isPlayer)
        {
            // Set before the walk, so an aborted approach still blocks greeting any non-dino
            // character for 25 s (see FindCuriosityCharacters).
            nextGreetTime = Time.time + GreetCooldown;

            float stopDist = isPlayer ? GreetStopDistance : 2.9f;
            yield return ApproachCharacter(target, stopDist, 12f, NoticeRange * 1.7f);
            if (!approachArrived) yield break;

            if (target != null && !target.IsDead())
            {
                Vector3 toTarget = target.transform.position - transform.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.01f)
                    character.SetLookDir(toTarget.normalized, 0f);
            }

            rig.PlayOnce("wave", DinoAnimator.DefaultFade);
            rig.PlayRandomSound();
            yield return Wait(1.7f);

            if (Random.value < 0.5f) yield return Sit();
            else yield return Idle();
        }

        // Two dinos meeting up: a short walk-up, a wave and a sound, then hang around for a bit.
        // The other dino sees the hello counter go up and answers back.
        private IEnumerator HelloDino(Character other)
        {
            DinoGuard.Stage("brain: hello dino");
            // Set before the walk, so a failed approach still holds off dino greetings for 90 s.
            nextDinoHelloTime = Time.time + DinoHelloCooldown;

            yield return ApproachCharacter(other, 2.9f, 12f, NoticeRange * 1.7f);
            if (!approachArrived) yield break;
            if (other == null || other.IsDead()) yield break;
            if (!TryGetLivePosition(other.transform, out Vector3 otherPos)) yield break;

            FaceToward(otherPos);
            DinoLog.Debug("hello: " + gameObject.name + " greets " + (other != null ? other.gameObject.name : "?") + " at " + transform.position.ToString("F1"));
            rig.PlayOnce("wave", DinoAnimator.DefaultFade);
            rig.PlayRandomSound();
            BumpHello();
            yield return Wait(1.7f);

            // sometimes hop in place while they stand there
            if (TryGetLivePosition(other != null ? other.transform : null, out otherPos)
                && HorizontalDistance(otherPos) <= 5.2f && Random.value < 0.6f)
            {
                FaceToward(otherPos);
                rig.PlayLoop("idle hop", DinoAnimator.DefaultFade);
                MaybeSound(0.4f);
                yield return Wait(1.4f);
            }

            if (Random.value < 0.5f) yield return Sit();
            else yield return Idle();
        }

        // Another dino greeted this one: walk over to the greeter and wave back. Answering does not
        // bump the hello counter, so it never triggers an answer to the answer.
        private IEnumerator AnswerHello(Character greeter)
        {
            DinoGuard.Stage("brain: answer hello");
            // Set before walking over, so HelloPending stays false for the next 25 s and the
            // approach is not cut short by the hello it answers.
            nextHelloAnswerTime = Time.time + HelloAnswerCooldown;

            // A shorter timeout than a greeting. It gives up past 10.2 m, a little beyond
            // HelloRange (8 m), so a greeter at the edge of hello range can still be walked to.
            yield return ApproachCharacter(greeter, 2.9f, 6f, 10.2f);
            if (!approachArrived) yield break;
            if (greeter == null || greeter.IsDead()) yield break;
            if (!TryGetLivePosition(greeter.transform, out Vector3 greeterPos)) yield break;

            DinoLog.Debug("hello: " + gameObject.name + " waves back at " + (greeter != null ? greeter.gameObject.name : "?"));
            FaceToward(greeterPos);
            rig.PlayOnce("wave", DinoAnimator.DefaultFade);
            rig.PlayRandomSound();
            yield return Wait(1.5f);
        }

        // Takes the pending hello, remembering who it was from and which count was seen.
        private bool TryTakeHello(out Character greeter)
        {
            greeter = FindHello(out int count);
            if (greeter == null) return false;
            helloSeen[greeter] = count;
            // Clears the cached flag at once. Otherwise a still-cached true would end
            // AnswerHello's first Wait or approach before the next poll.
            helloPending = false;
            return true;
        }

        // The nearest living dino within HelloRange with a hello count that hasn't been answered yet:
        // a count above the one last seen from that dino.
        private Character FindHello(out int count)
        {
            count = 0;
            Character best = null;
            float bestDist = float.MaxValue;
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || c == character || c.IsDead()) continue;
                if (!DinoRegistry.IsDino(c)) continue;
                if (!TryGetLivePosition(c.transform, out Vector3 pos)) continue;
                Vector3 toC = pos - transform.position;
                toC.y = 0f;
                float d2 = toC.sqrMagnitude;
                // Checked before the ZDO lookup, so only nearer dinos pay for the network read.
                if (d2 > HelloRange * HelloRange || d2 >= bestDist) continue;
                var v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                ZDO zdo = v.GetZDO();
                if (zdo == null) continue;
                int n = zdo.GetInt(HelloKey, 0);
                // The count a dino has when first seen is from hellos made before, so it is only
                // remembered; a rise above the count seen last from that dino is a new hello.
                if (!helloSeen.TryGetValue(c, out int seen)) { helloSeen[c] = n; continue; }
                // Zero means this dino has never greeted anyone, so there is nothing to answer.
                if (n <= 0) continue;
                if (n == seen) continue;
                bestDist = d2;
                best = c;
                count = n;
            }
            return best;
        }

        // Raises this dino's hello counter so other dinos nearby notice it.
        private void BumpHello()
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;
            // Only the owner writes the counter, and the ZDO carries it to other clients, where
            // their dinos' FindHello sees it rise.
            zdo.Set(HelloKey, zdo.GetInt(HelloKey, 0) + 1);
        }

        private static bool IsAsleep(Character c)
        {
            var a = c != null ? c.GetComponent<DinoAnimator>() : null;
            return a != null && a.IsPlaying("sleep");
        }

        private void RPC_Pet(long sender, long playerID)
        {
            DinoLog.Debug("pet rpc: " + gameObject.name + " sender=" + sender + " player=" + playerID + " owner=" + Owns);
            // owner-only: the brain runs on the owner
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (character == null || rig == null) return;

            float minSecs = Mathf.Max(1f, DinoPlugin.PetFollowSecondsMin.Value);
            // Lasts at least 1 s, and a max below the min gives exactly the min.
            float maxSecs = Mathf.Max(minSecs, DinoPlugin.PetFollowSecondsMax.Value);
            petPlayerID = playerID;
            // Setting petUntil makes PetActive true, which ends the current Wait or walk on its
            // next frame and hands over to PetFollow.
            petUntil = Time.time + Random.Range(minSecs, maxSecs);
            StopMoving();

            // face the player and wave
            var player = FindPlayerByID(playerID);
            if (player != null) FaceToward(player.transform.position);
            rig.PlayOnce("wave", 0.12f);
            rig.PlayRandomSound();

            // count the pets on the ZDO
            if (nview.GetZDO() is { } postZdo)
                postZdo.Set(DinoPet.LoveKey, postZdo.GetInt(DinoPet.LoveKey, 0) + 1);
        }

        private IEnumerator PetFollow()
        {
            DinoGuard.Stage("brain: pet follow");
            // let the wave play out first
            float wave = Time.time + 1.25f;
            while (Time.time < wave && PetActive) yield return null;
            float nextClip = 0f;
            bool followingRun = false;
            bool moving = false;
            while (PetActive)
            {
                if (!Owns) { StopMoving(); yield break; }
                var player = FindPlayerByID(petPlayerID);
                if (player == null || player.IsDead()) { StopMoving(); yield break; }
                if (!TryGetLivePosition(player.transform, out Vector3 pp)) { StopMoving(); yield break; }
                Vector3 toP = pp - transform.position;
                toP.y = 0f;
                float dist = toP.magnitude;
                if (dist > PetLeash) { StopMoving(); yield break; }

                if (dist <= FollowStop)
                {
                    // close enough: stop and idle facing the player
                    if (moving) { moving = false; followingRun = false; StopMoving(); }
                    FaceToward(pp);
                    if (Time.time >= nextClip)
                    {
                        nextClip = Time.time + Random.Range(2.5f, 4.5f);
                        rig.PlayLoop(Random.value < 0.5f ? "idle hop" : "idle", DinoAnimator.DefaultFade);
                    }
                }
                else
                {
                    // walk/run switch with hysteresis so it does not flicker
                    bool wantRun = followingRun ? dist > FollowRunToWalk : dist > FollowWalkToRun;
                    if (!moving || wantRun != followingRun)
                    {
                        moving = true;
                        followingRun = wantRun;
                        rig.PlayLoop(wantRun ? "run" : "walk", DinoAnimator.DefaultFade);
                    }
                    // ApplySpeeds reads moveRun, so the follow gait has to be stored there before
                    // stepping.
                    moveRun = followingRun;
                    Vector3 dir = toP / Mathf.Max(dist, 0.001f);
                    if (StepToward(pp, dir, dist, FollowStop, false))
                        MoveToward(dir);
                    // the follow ends when he would have to swim or wade too deep
                    if (character.IsSwimming() || LiquidDepth > MaxWadeDepth) { StopMoving(); yield break; }
                }
                yield return null;
            }
            StopMoving();
            rig.PlayLoop("idle2", DinoAnimator.DefaultFade);
            MaybeSound(0.35f);
            yield return Wait(1.5f);
        }

        private void FaceToward(Vector3 target)
        {
            Vector3 toT = target - transform.position;
            toT.y = 0f;
            if (toT.sqrMagnitude > 0.01f && character != null)
                character.SetLookDir(toT.normalized, 0f);
        }

        private static Player FindPlayerByID(long playerID)
        {
            // 0 means no petting player is set.
            if (playerID == 0) return null;
            var players = Player.GetAllPlayers();
            foreach (var p in players)
            {
                if (p == null || p.IsDead()) continue;
                if (p.GetPlayerID() == playerID) return p;
            }
            return null;
        }

        // The gait is picked once per leg from the distance to go.
        private void BeginMove(float distance)
        {
            // Example: with a run distance of 10, a 12 m leg is run and a 9 m leg is walked, all
            // the way.
            moveRun = distance > DinoPlugin.RunDistance.Value;
            rig.PlayLoop(moveRun ? "run" : "walk", DinoAnimator.DefaultFade);
        }

        // Applies the configured speeds and the gait picked for this leg.
        private void ApplySpeeds()
        {
            character.m_walkSpeed = DinoPlugin.WalkSpeed.Value;
            character.m_runSpeed = DinoPlugin.RunSpeed.Value;
            // m_speed is also set to the run speed.
            character.m_speed = DinoPlugin.RunSpeed.Value;
            character.SetWalk(!moveRun);
            character.SetRun(moveRun);
        }

        // Straight-line movement for one frame.
        private void MoveToward(Vector3 dir)
        {
            ApplySpeeds();
            character.SetLookDir(dir, 0f);
            character.SetMoveDir(dir);
        }

        // One frame of locomotion toward target. Returns true when the caller should move in a
        // straight line this frame (pathfinding off, or the target is close), otherwise hands the
        // step to DinoAI's pathfinding and returns what it reports.
        private bool StepToward(Vector3 target, Vector3 dir, float dist, float arrive, bool mayWade)
        {
            // Without a Character or DinoAI, movement is always in a straight line.
            if (character == null || ai == null) return true;
            if (!DinoPlugin.UsePathfinding.Value) return true;
            // Legs of 2.5 m or less always go straight, without pathfinding.
            if (dist <= ShortLeg) return true;
            // Logged once per dino, on the first leg that uses pathfinding.
            if (!navLogged)
            {
                navLogged = true;
                DinoLog.Debug("nav: pathfinding " + (Pathfinding.instance != null ? "on" : "MISSING")
                    + ", agent " + (mayWade ? "Humanoid" : "HumanoidAvoidWater")
                    + ", first path leg " + dist.ToString("F1") + " m");
            }
            ApplySpeeds();
            return ai.StepTo(target, arrive, moveRun, mayWade);
        }

        // Walks up to a spot, until arrived, timed out, stuck, or into water that is too deep.
        // waterMargin is how high above the water level the ground ahead has to be (negative lets the
        // dino step down that far into water); pathThroughWater lets the path run through water.
        private IEnumerator GoTo(Vector3 target, float timeout, float arrive = ArriveDistance, float waterMargin = -MaxWadeDepth, bool pathThroughWater = false)
        {
            if (character == null) yield break;
            // Example: the default margin of -0.15 allows standing in 0.15 m of water; a positive
            // margin allows none.
            float wade = Mathf.Max(0f, -waterMargin);   // how deep the dino may stand in water
            float end = Time.time + timeout;
            float checkAt = Time.time + 1.5f;
            Vector3 lastPos = transform.position;
            // Zero makes the first steering frame probe the ground ahead.
            nextWaterCheck = 0f; // check the ground ahead at the start of this walk
            BeginMove(HorizontalDistance(target)); // gait for the whole leg
            while (Time.time < end)
            {
                if (!Owns) { StopMoving(); yield break; }
                if (PetActive) { StopMoving(); yield break; } // pets interrupt whatever the dino was doing; PetFollow takes over
                if (HelloPending) { StopMoving(); yield break; } // somebody is saying hello
                float dist = HorizontalDistance(target);
                if (dist < arrive) break;
                Vector3 dir = target - transform.position;
                dir.y = 0f;
                // The target is straight above or below, so there is no horizontal direction to
                // walk.
                if (dir.sqrMagnitude < 0.0001f) break;
                dir.Normalize();
                bool steering = StepToward(target, dir, dist, arrive, pathThroughWater);
                if (steering) MoveToward(dir);

                if (Time.time >= checkAt)
                {
                    // Moving less than 0.3 m (0.09 is 0.3 squared) in 1.5 s counts as stuck.
                    if ((transform.position - lastPos).sqrMagnitude < 0.09f) break; // stuck
                    lastPos = transform.position;
                    checkAt = Time.time + 1.5f;
                }
                // Checked every frame, pathfinding or not.
                if (character.IsSwimming() || (character.InWater() && LiquidDepth > wade)) break;
                // Probed at most once a second, and only on straight-line frames; legs steered by
                // pathfinding are not probed.
                if (steering && Time.time >= nextWaterCheck)
                {
                    nextWaterCheck = Time.time + 1f;
                    if (TerrainBlocksAhead(dir, waterMargin)) break;
                }
                yield return null;
            }
            StopMoving();
        }

        // Whether the ground just ahead is too far below the water level, or lava.
        private bool TerrainBlocksAhead(Vector3 dir, float waterMargin)
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return false;
            Vector3 probe = transform.position + dir * 1.5f;
            // Example: water level 30 and margin -0.15 block ground below 29.85. Where no ground
            // height is found, only lava blocks.
            if (zs.GetGroundHeight(probe, out float groundHeight) && groundHeight < zs.m_waterLevel + waterMargin)
                return true;
            // Lava 1.5 m ahead always blocks, whatever the margin.
            return zs.IsLava(probe, false);
        }

        /// <summary>
        /// How far the liquid surface is above the dino's origin; 0 when it is below.
        /// </summary>
        private float LiquidDepth => Mathf.Max(0f, character.GetLiquidLevel() - transform.position.y);

        // Picks the water effects once, when the first splash is asked for:
        //   splash = the dino's own m_waterEffects, or else those of the first of a few vanilla
        //            creatures that has them
        //   plume  = the water hit effects of the first projectile prefab that has them
        private void EnsureSplashEffect()
        {
            if (splashChecked) return;
            var zn = ZNetScene.instance;
            if (zn == null || character == null) return;
            // Only marked done once the scene exists. An early call leaves the lookup to be
            // retried on the next splash.
            splashChecked = true;

            if (character.m_waterEffects.HasEffects())
            {
                splash = character.m_waterEffects;
                DinoPlugin.Log.LogInfo("[dino] water fx: his own m_waterEffects");
            }
            else
            {
                // creatures whose wading effects can be borrowed
                string[] waters = { "Neck", "Boar", "Deer", "Grayling", "Wolf", "Lox", "Hen" };
                for (int i = 0; i < waters.Length && splash == null; i++)
                {
                    var pref = zn.GetPrefab(waters[i]);
                    if (pref == null) continue;
                    var ch = pref.GetComponent<Character>();
                    if (ch != null && ch.m_waterEffects.HasEffects())
                    {
                        splash = ch.m_waterEffects;
                        // The borrowed effects are also set on this character, so its own wading
                        // uses them too.
                        character.m_waterEffects = splash;
                        DinoPlugin.Log.LogInfo($"[dino] water fx: borrowed m_waterEffects of {waters[i]}");
                    }
                }
                if (splash == null)
                    DinoPlugin.Log.LogWarning("[dino] no wading water fx found");
            }

            var prefabs = zn.m_prefabs;
            if (prefabs == null) return;
            // The first projectile prefab in the scene's list that has water hit effects wins.
            for (int i = 0; i < prefabs.Count; i++)
            {
                var pref = prefabs[i];
                if (pref == null) continue;
                var p = pref.GetComponent<Projectile>();
                if (p == null || !p.m_hitWaterEffects.HasEffects()) continue;
                plume = p.m_hitWaterEffects;
                DinoPlugin.Log.LogInfo($"[dino] splash plume: Projectile.m_hitWaterEffects of {pref.name}");
                return;
            }
            DinoPlugin.Log.LogWarning("[dino] no water impact plume found, hops use the ripple");
        }

        // Plays a splash sound at pos: sfx_land_water for the big splash when present, otherwise
        // sfx_footstep_water. The instance is destroyed after a few seconds.
        private void SplashSound(Vector3 pos, bool big)
        {
            if (!soundChecked)
            {
                var zn = ZNetScene.instance;
                if (zn == null) return;
                // Same as the effects: looked up once, after the scene exists.
                soundChecked = true;
                splashSound = zn.GetPrefab("sfx_footstep_water");
                splashSoundBig = zn.GetPrefab("sfx_land_water");
                DinoPlugin.Log.LogInfo($"[dino] splash sound: {(splashSound != null ? "sfx_footstep_water" : "none")}{(splashSoundBig != null ? " + sfx_land_water" : "")}");
            }
            var snd = big && splashSoundBig != null ? splashSoundBig : splashSound;
            if (snd == null) return;
            // The sound instance removes itself after 4 s.
            Object.Destroy(Object.Instantiate(snd, pos, Quaternion.identity), 4f);
        }

        // One splash at the water surface under the dino: the plume when there is one, the wading
        // effects otherwise, plus the splash sound.
        private void Splash(bool big)
        {
            EnsureSplashEffect();
            // The effect is placed 5 cm above the liquid surface, under the dino's centre.
            float lvl = character.GetLiquidLevel() + 0.05f;
            Vector3 p = new Vector3(transform.position.x, lvl, transform.position.z);
            Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            float scale = big ? SplashScaleEnter : SplashScaleHop;
            var eff = plume != null && plume.HasEffects() ? plume : splash;
            if (eff != null && eff.HasEffects())
                DetachAndExpire(eff.Create(p, rot, transform, scale), big ? 1.5f : 1f);
            SplashSound(p, big);
        }

        private void DetachAndExpire(GameObject[] instances, float life)
        {
            if (instances == null) return;
            for (int i = 0; i < instances.Length; i++)
            {
                var g = instances[i];
                if (g == null) continue;
                // true keeps the world position when unparenting.
                g.transform.SetParent(null, true);
                Object.Destroy(g, life);
            }
        }

        private void StopMoving()
        {
            if (character == null) return;
            character.SetMoveDir(Vector3.zero);
            character.SetWalk(false);
            character.SetRun(false);
        }

        // Horizontal distance from the dino to a point.
        private float HorizontalDistance(Vector3 target)
        {
            Vector3 d = target - transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        // How far around the dino each curiosity detector looks: the configured range, at least
        // five metres.
        private static float NoticeRange => Mathf.Max(5f, DinoPlugin.CuriosityRange.Value);

        // Deepest water the dino goes into looking for a puddle: the configured max depth, clamped.
        private static float PuddleDepth => Mathf.Clamp(DinoPlugin.PuddlePlayMaxDepth.Value, 0.05f, 0.6f);

        // Nearest player, nearest dino and nearest other creature within the notice range and in
        // line of sight. A dino found takes the creature slot.
        private void FindCuriosityCharacters(out Character player, out Character creature)
        {
            player = null;
            creature = null;
            float bestPlayer = float.MaxValue;
            float bestCreature = float.MaxValue;
            float bestDino = float.MaxValue;
            Character pendingDino = null;
            float range = NoticeRange;

            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || c == character || c.IsDead()) continue;
                if (!IsGreetable(c)) continue;
                if (DinoRegistry.IsDino(c))
                {
                    // other dinos only after the dino hello cooldown, and never sleeping ones
                    if (Time.time < nextDinoHelloTime) continue;
                    if (IsAsleep(c)) continue;
                }
                else if (Time.time < nextGreetTime) continue;

                Vector3 toC = c.transform.position - transform.position;
                float dist2 = toC.sqrMagnitude;
                if (dist2 > range * range) continue;

                // only things he can actually see
                if (Physics.Raycast(transform.position + Vector3.up * 0.5f, toC.normalized,
                        toC.magnitude, LayerMask.GetMask("Default", "static_solid", "Default_small")))
                    continue;

                if (c.IsPlayer())
                {
                    if (dist2 < bestPlayer) { bestPlayer = dist2; player = c; }
                }
                else if (DinoRegistry.IsDino(c))
                {
                    if (dist2 < bestDino) { bestDino = dist2; pendingDino = c; }
                }
                else
                {
                    if (dist2 < bestCreature) { bestCreature = dist2; creature = c; }
                }
            }

            // A visible dino always takes the creature slot over a nearer non-dino creature.
            if (pendingDino != null) creature = pendingDino;
        }

        private static bool IsGreetable(Character c)
        {
            // fish swim where the dino cannot walk to
            if (c.GetComponent<Fish>() != null) return false;
            return true;
        }

        private static bool TryGetLivePosition(Transform t, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (t == null) return false;
            try
            {
                pos = t.position;
                return true;
            }
            catch (MissingReferenceException)
            {
                return false;
            }
        }

        // A random unpicked berry bush or other pickable nearby, owned by this client and on good
        // ground; a few retries prefer one that can be reached.
        private bool TryFindPickable(out Pickable best)
        {
            best = null;
            PickCandidates.Clear();
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
            // All brains share PickBuffer. It is filled and read within one call, and hits beyond
            // 512 are lost.
            int hits = Physics.OverlapSphereNonAlloc(transform.position, NoticeRange, PickBuffer, mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits; i++)
            {
                var col = PickBuffer[i];
                if (col == null) continue;
                var pickable = col.GetComponentInParent<Pickable>();
                if (pickable == null || pickable.GetPicked()) continue;
                var view = pickable.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                if (!GroundOk(pickable.transform.position, out _)) continue;
                PickCandidates.Add(pickable);
            }

            if (PickCandidates.Count == 0) return false;
            best = PickCandidates[Random.Range(0, PickCandidates.Count)];
            // Up to four rerolls for a reachable bush. After that the last pick is kept even if
            // unreachable, and the method still returns true.
            for (int tries = 0; tries < 4 && best != null && !Reachable(best.transform.position); tries++)
                best = PickCandidates[Random.Range(0, PickCandidates.Count)];
            return true;
        }

        // A random small object nearby to look at: a dropped item, an interactable or a destructible
        // prop, never a character, a pickable, a tree or a mine rock, and not the one inspected last
        // while it is still remembered. A few retries prefer one that can be reached.
        private Transform FindObjectTarget()
        {
            ObjectCandidates.Clear();
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
            int n = Physics.OverlapSphereNonAlloc(transform.position, NoticeRange, PickBuffer, mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var col = PickBuffer[i];
                if (col == null) continue;
                if (col.transform.IsChildOf(transform)) continue;
                if (col.GetComponentInParent<Character>() != null) continue;        // creatures are not "objects" here
                if (col.GetComponentInParent<Pickable>() != null) continue;         // those are TryFindPickable's
                var anchor = InterestingObject(col);
                if (anchor == null) continue;
                if (anchor == lastObject && Time.time < forgetObjectUntil) continue; // recently inspected
                if (!GroundOk(anchor.position, out _)) continue;
                ObjectCandidates.Add(anchor);
            }

            if (ObjectCandidates.Count == 0) return null;
            var pick = ObjectCandidates[Random.Range(0, ObjectCandidates.Count)];
            // Same rerolls as for pickables; the last pick stands even if unreachable.
            for (int tries = 0; tries < 4 && pick != null && !Reachable(pick.position); tries++)
                pick = ObjectCandidates[Random.Range(0, ObjectCandidates.Count)];
            return pick;
        }

        // The anchor of a loose thing worth looking at, or null when this collider is not one.
        private static Transform InterestingObject(Collider col)
        {
            var drop = col.GetComponentInParent<ItemDrop>();
            // A dropped item wins before the tree and rock exclusions are checked.
            if (drop != null) return drop.transform;     // dropped items
            if (col.GetComponentInParent<TreeBase>() != null) return null;
            if (col.GetComponentInParent<MineRock>() != null) return null;
            if (col.GetComponentInParent<MineRock5>() != null) return null;
            // The second test is Unity's check for a destroyed object.
            if (col.GetComponentInParent<Interactable>() is Component interactable && interactable != null) return interactable.transform;
            var dest = col.GetComponentInParent<Destructible>();
            if (dest != null) return dest.transform;     // small destructible props
            return null;
        }

        // A wandering spot within the wander radius, preferring ground with a path to it.
        private bool TryPickWaypoint(out Vector3 result)
        {
            float radius = Mathf.Max(2f, DinoPlugin.WanderRadius.Value);
            Vector3 origin = transform.position;
            Vector3? fallback = null;
            for (int i = 0; i < 10; i++)
            {
                Vector2 off = Random.insideUnitCircle * radius;
                Vector3 p = origin + new Vector3(off.x, 0f, off.y);
                if (!GroundOk(p, out Vector3 ground)) continue;
                // The first dry spot is kept in case none of the ten tries has a path.
                fallback ??= ground;
                if (Reachable(ground)) { result = ground; return true; }
            }
            if (fallback.HasValue) { result = fallback.Value; return true; }
            // False only when none of the ten points had good ground.
            result = origin;
            return false;
        }

        // A nearby point whose ground lies a little below the water level, not lava - somewhere to
        // play in a puddle.
        private bool TryFindPuddle(out Vector3 result)
        {
            result = transform.position;
            if (DinoPlugin.CuriosityPuddleChance.Value <= 0f) return false;
            var zs = ZoneSystem.instance;
            if (zs == null) return false;

            float maxDepth = PuddleDepth;
            // Looks at most 20 m out, even with a larger notice range.
            float reach = Mathf.Min(20f, NoticeRange);
            for (int i = 0; i < 20; i++)
            {
                Vector2 off = Random.insideUnitCircle * reach;
                Vector3 p = transform.position + new Vector3(off.x, 0, off.y);
                if (!zs.GetGroundHeight(p, out float ground)) continue;
                float depth = zs.m_waterLevel - ground;
                // Only ground 5 cm up to the puddle depth below the water level counts. Shallower
                // is dry and deeper is too deep.
                if (depth < 0.05f || depth > maxDepth) continue;
                if (zs.IsLava(p, false)) continue;
                // 5 cm above the ground, the same lift GroundOk uses.
                result = new Vector3(p.x, ground + 0.05f, p.z);
                return true;
            }
            return false;
        }

        // The nearest burning, reachable fireplace on good ground within the fire range. Nothing
        // while the cooldown after the last fire visit is running.
        private bool TryFindFire(out Fireplace result)
        {
            result = null;
            if (DinoPlugin.CuriosityFireChance.Value <= 0f) return false;
            if (Time.time < nextFireTime) return false;
            // Clamped to 5 to 60 m.
            float range = Mathf.Clamp(DinoPlugin.FireRange.Value, 5f, 60f);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            int n = Physics.OverlapSphereNonAlloc(transform.position, range, PickBuffer, mask, QueryTriggerInteraction.Collide);
            float bestDist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var col = PickBuffer[i];
                if (col == null) continue;
                var fire = col.GetComponentInParent<Fireplace>();
                if (fire == null || !Burning(fire)) continue;
                if (!TryGetLivePosition(fire.transform, out Vector3 p)) continue;
                Vector3 toF = p - transform.position;
                toF.y = 0f;
                float d2 = toF.sqrMagnitude;
                // The cheap distance check comes before GroundOk and the path query, so those only
                // run for a nearer fire.
                if (d2 >= bestDist) continue;
                if (!GroundOk(p, out _)) continue;
                if (!Reachable(p)) continue;
                bestDist = d2;
                result = fire;
            }
            return result != null;
        }

        // Whether the fireplace is networked and burning.
        private static bool Burning(Fireplace fire)
        {
            if (fire == null) return false;
            var view = fire.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            return fire.IsBurning();
        }

        // Dry ground near the dino, searched first in the direction away from the water.
        private bool TryFindDrySpot(Vector3 water, out Vector3 result)
        {
            result = transform.position;
            float baseYaw = 0f;
            Vector3 back = transform.position - water;
            back.y = 0f;
            if (back.sqrMagnitude > 0.01f) baseYaw = Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg;

            for (int ring = 1; ring <= 2; ring++)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Sixteen probes in all: 2.5 m out, then 5 m out, in 45° steps, starting
                    // directly away from the water.
                    Vector3 dir = Quaternion.Euler(0f, baseYaw + i * 45f, 0f) * Vector3.forward;
                    Vector3 p = transform.position + dir * (2.5f * ring);
                    if (GroundOk(p, out Vector3 ground)) { result = ground; return true; }
                }
            }
            return false;
        }

        // Whether the pathfinding finds a path to p; always true when pathfinding is off or missing.
        private bool Reachable(Vector3 p)
        {
            if (!DinoPlugin.UsePathfinding.Value) return true;
            Pathfinding pf = Pathfinding.instance;
            if (pf == null) return true;
            // Paths are always checked for the water-avoiding agent, even for puddle walks.
            return pf.HavePath(transform.position, p, Pathfinding.AgentType.HumanoidAvoidWater);
        }

        // Solid dry ground that is not lava, not too steep around, and not in the ocean.
        private static bool GroundOk(Vector3 p, out Vector3 ground)
        {
            ground = p;
            var zs = ZoneSystem.instance;
            if (zs == null) return false;
            if (!zs.GetGroundHeight(p, out float height)) return false;
            // At least 0.5 m above the water level.
            if (height < zs.m_waterLevel + 0.5f) return false; // in or under the water
            if (zs.IsLava(p, false)) return false;
            for (int i = 0; i < 4; i++)
            {
                float yaw = i * 90f;
                Vector3 probe = p + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 1.5f;
                // All four probes 1.5 m out must find ground within 1.2 m of the centre's height.
                if (!zs.GetGroundHeight(probe, out float neighborHeight)) return false;
                if (Mathf.Abs(neighborHeight - height) > 1.2f) return false; // steep terrain
            }
            // the ocean biome does not count as ground
            if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(p) & (Heightmap.Biome.Meadows | Heightmap.Biome.Swamp
                    | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands
                    | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands)) == 0)
                return false;
            ground = new Vector3(p.x, height + 0.05f, p.z);
            return true;
        }

        // The raspberry of the meadows, the blueberry of the black forest, the cloudberry of the
        // plains; null for every other biome.
        private static string BerryForBiome(Heightmap.Biome biome)
        {
            // When several flags are set, the meadows come first.
            if ((biome & Heightmap.Biome.Meadows) != 0) return "Raspberry";
            if ((biome & Heightmap.Biome.BlackForest) != 0) return "Blueberry";
            if ((biome & Heightmap.Biome.Plains) != 0) return "Cloudberry";
            return null;
        }

        // Spawns one berry in front of the player and gives it a little upward hop.
        private bool DropBerry(string itemName, Character player)
        {
            var od = ObjectDB.instance;
            if (od == null) return false;
            var prefab = od.GetItemPrefab(itemName);
            if (prefab == null)
            {
                // Warns once per dino, not on every failed gift.
                if (!loggedMissingBerry)
                {
                    loggedMissingBerry = true;
                    DinoPlugin.Log.LogWarning($"[dino] no item prefab named {itemName}");
                }
                return false;
            }
            // 1.1 m in front of the player, 0.35 m above the ground there. Without a ground
            // height, 0.4 m above the player's feet.
            Vector3 at = player.transform.position + player.transform.forward * 1.1f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float g))
                at.y = g + 0.35f;
            else
                at.y = player.transform.position.y + 0.4f;
            GameObject one = Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var drop = one.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // Always one berry, whatever the prefab's default stack.
                drop.SetStack(1);
                ItemDrop.OnCreateNew(drop, false);
            }
            var rb = one.GetComponent<Rigidbody>();
            if (rb != null)
                rb.linearVelocity = Vector3.up * 2.5f; // a little hop so it is seen landing
            return true;
        }

        // loop phases of the puddle play clip at which a small splash is made
        private static readonly float[] PuddleSlapPhases = { 0.35f, 0.85f };
        private static readonly Collider[] PickBuffer = new Collider[512];
        private static readonly List<Pickable> PickCandidates = new List<Pickable>();
        private static readonly List<Transform> ObjectCandidates = new List<Transform>();
        /// <summary>
        /// Listing "idle" and "idle2" twice gives each a 2 in 7 chance, and the rest 1 in 7.
        /// </summary>
        private static readonly string[] IdleClips = { "idle", "idle", "idle2", "idle2", "idle look", "idle stretch", "idle hop" };

        private enum Curious
        {
            Player,
            Creature,
            Pickable,
            Object,
            Fire,
            Puddle,
            RandomPlace,
        }
    }
}
