using UnityEngine;

namespace DinoValheim
{
    /// <summary>
    /// Clicking the dino gives him a little love: a wag, a soft sound and a
    /// sparkle above his back, plus a small stamina boost. All of it is in here,
    /// gated by the PettingEnabled config.
    ///
    /// The boost applies locally and a single short RPC tells everyone else to
    /// play the animation. Hearts follow a love sequence number in the ZDO.
    /// </summary>
    public class DinoPet : MonoBehaviour, Hoverable, Interactable
    {
        public const string LoveKey = "dv_love";
        public const string PetRpc = "DinoPet";
        const float PetCooldown = 1f;
        const float HeartPoll = 0.1f;

        ZNetView nview;
        DinoRig rig;
        EffectList hearts;
        float nextPetTime;
        float nextHeartPoll;
        /// <summary>
        /// -1 cannot come from the ZDO read in Start. If no valid ZDO exists at Start, the first
        /// poll that finds one sees a change and shows hearts once.
        /// </summary>
        private int lastLoveSeq = -1;

        void Awake()
        {
            DinoGuard.Stage("DinoPet.Awake");
            nview = GetComponent<ZNetView>();
            rig = GetComponent<DinoRig>();
        }

        void Start()
        {
            DinoGuard.Stage("DinoPet.Start");
            hearts = DinoLove.HeartEffect();
            ZDO zdo = Zdo;
            if (zdo != null)
            {
                // Starting from the current sequence means a dino that loads into view does not
                // replay hearts from an earlier pet.
                lastLoveSeq = zdo.GetInt(LoveKey, 0);
            }
        }

        ZDO Zdo
        {
            get { return nview == null || !nview.IsValid() ? null : nview.GetZDO(); }
        }

        // ------------------------------------------------------------------
        // Hoverable and Interactable. Only a plain tap counts as a pet.
        // ------------------------------------------------------------------

        public string GetHoverText()
        {
            string name = Loc(DinoRegistry.NameToken);
            if (!DinoPlugin.PettingEnabled.Value)
            {
                return name;
            }
            return name + "\n" + Loc("[<color=yellow><b>$KEY_Use</b></color>] Mrauw!");
        }

        public string GetHoverName()
        {
            return Loc(DinoRegistry.NameToken);
        }

        static string Loc(string token)
        {
            Localization l = Localization.instance;
            return l == null ? token : l.Localize(token);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding or using the alternate interact key is not a pet. Only a plain press counts.
            if (hold || alt)
            {
                return false;
            }
            if (!DinoPlugin.PettingEnabled.Value)
            {
                return false;
            }

            Player player = user as Player;
            if (player == null)
            {
                return false;
            }

            // nextPetTime holds the time of the last accepted pet, so a tap within one second of
            // it is refused.
            if (Time.time - nextPetTime < PetCooldown)
            {
                return false;
            }
            // The buff comes before the RPC, so it applies even when no network view is present.
            nextPetTime = Time.time;

            // The buff is applied locally, so it works even if the RPC did not
            // reach anyone who can do the animation.
            DinoLove.Apply(player);

            long id = player.GetPlayerID();
            if (nview != null && nview.IsValid())
            {
                // The player id is the only payload sent with the RPC.
                nview.InvokeRPC(PetRpc, id);
            }
            else
            {
                // No network view, do it here so a pet still works offline.
                if (rig != null)
                {
                    rig.PlayOnce("wave", 0.12f);
                    rig.PlayRandomSound();
                }
                SpawnHearts();
            }

            player.Message(MessageHud.MessageType.Center, "Mrauw!");

            if (Game.instance != null)
            {
                Game.instance.IncrementPlayerStat(PlayerStatType.Feeds, 1f);
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Petting needs a bare hand.
            return false;
        }

        // ------------------------------------------------------------------
        // Hearts follow whatever last changed the love sequence in the ZDO,
        // so the same code path runs for the clicker, for everyone the RPC
        // reaches and for a client that only came within range afterwards.
        // ------------------------------------------------------------------

        void Update()
        {
            if (Time.time < nextHeartPoll)
            {
                return;
            }
            // The ZDO is polled ten times a second and not every frame. A change is noticed within
            // about 0.1 s.
            nextHeartPoll = Time.time + HeartPoll;

            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            int seq = zdo.GetInt(LoveKey, 0);
            if (seq == lastLoveSeq)
            {
                return;
            }
            lastLoveSeq = seq;
            SpawnHearts();
        }

        void SpawnHearts()
        {
            // The lookup is retried here because HeartEffect returns null without caching while
            // ZNetScene does not exist yet.
            if (hearts == null)
            {
                hearts = DinoLove.HeartEffect();
            }
            if (hearts == null)
            {
                return;
            }
            if (hearts.m_effectPrefabs == null || hearts.m_effectPrefabs.Length == 0)
            {
                return;
            }
            // 0.9 up and 0.25 forward puts the effect above the back. Yaw is random and the effect
            // is parented to the dino so it follows him.
            Vector3 pos = transform.position + Vector3.up * 0.9f + transform.forward * 0.25f;
            hearts.Create(pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), transform, 1f);
        }
    }

    /// <summary>
    /// The stamina buff granted by petting, and the heart effect shown with it.
    /// </summary>
    internal static class DinoLove
    {
        public const string EffectName = "Dino Love";
        const string EffectAssetName = "SE_DinoLove";

        static SE_Stats template;
        static EffectList hearts;
        static bool heartsSearched;

        /// <summary>
        /// Stamina regen only, set as a multiplier instead of the additive
        /// m_staminaRegen so it means a modest stamina gain whatever the player
        /// has eaten.
        /// </summary>
        public static void Apply(Player player)
        {
            if (player == null)
            {
                return;
            }
            SEMan man = player.GetSEMan();
            if (man == null)
            {
                return;
            }
            // One template instance is shared by every call. Its duration, multiplier and tooltip
            // are overwritten from config each time before it is added.
            SE_Stats template = Template();
            if (template == null)
            {
                return;
            }
            // Duration has a floor of 1 s, and a negative percent is treated as 0. At 25 percent
            // and 300 s, the multiplier is 1.25 and the tooltip reads "+25% stamina regeneration
            // for 5 min"; a duration that is not whole minutes reads in seconds, such as "for 90 s".
            float seconds = Mathf.Max(1f, DinoPlugin.PetBuffSeconds.Value);
            float percent = Mathf.Max(0f, DinoPlugin.PetBuffStaminaPercent.Value);
            template.m_ttl = seconds;
            template.m_staminaRegenMultiplier = 1f + percent * 0.01f;
            template.m_tooltip = "+" + Mathf.RoundToInt(percent) + "% stamina regeneration for " +
                (seconds % 60f == 0f ? Mathf.RoundToInt(seconds / 60f) + " min" : Mathf.RoundToInt(seconds) + " s");
            man.AddStatusEffect(template, true);
        }

        static SE_Stats Template()
        {
            // The template is created once per session. An icon that was null at creation, because
            // ObjectDB was not ready, stays null.
            if (template != null)
            {
                return template;
            }
            var st = ScriptableObject.CreateInstance<SE_Stats>();
            st.name = EffectAssetName;
            st.m_name = EffectName;
            st.m_category = "";
            st.m_icon = FindIcon();
            st.m_ttl = 300f;
            st.m_staminaRegenMultiplier = 1.1f;
            st.m_startMessageType = MessageHud.MessageType.TopLeft;
            st.m_startMessage = EffectName;
            st.m_tooltip = "+10% stamina regeneration for 5 min";
            st.m_cooldownIcon = false;
            template = st;
            return template;
        }

        /// <summary>
        /// The nicest vanilla icon we can find without shipping art of our own.
        /// Returns any icon from the database if none of the wanted ones exist,
        /// and null only when the database is not ready.
        /// </summary>
        static Sprite FindIcon()
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects == null)
            {
                return null;
            }
            string[] wanted = new string[] { "TamingBoost", "Rested", "Warm", "CampFire", "Pheromone" };
            // The outer loop runs over wanted names, so an earlier name wins across the whole
            // database before a later one is tried. Matching is by case-insensitive substring.
            for (int i = 0; i < wanted.Length; i++)
            {
                for (int k = 0; k < db.m_StatusEffects.Count; k++)
                {
                    StatusEffect se = db.m_StatusEffects[k];
                    if (se == null || se.m_icon == null)
                    {
                        continue;
                    }
                    if (se.name != null && se.name.IndexOf(wanted[i], System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return se.m_icon;
                    }
                }
            }
            // Falls back to the first status effect that has any icon.
            for (int i2 = 0; i2 < db.m_StatusEffects.Count; i2++)
            {
                StatusEffect se = db.m_StatusEffects[i2];
                if (se != null && se.m_icon != null)
                {
                    return se.m_icon;
                }
            }
            return null;
        }

        /// <summary>
        /// Whichever few particles look best, tried in order so a modpack that
        /// renames one still gets something. Failing that, the pet or love
        /// effects of a vanilla creature are borrowed.
        /// </summary>
        public static EffectList HeartEffect()
        {
            if (heartsSearched)
            {
                return hearts;
            }
            DinoGuard.Stage("pet: heart vfx lookup");
            var scene = ZNetScene.instance;
            // heartsSearched stays false when the scene is missing, so a call before ZNetScene
            // exists does not cache a null result.
            if (scene == null)
            {
                return null;
            }
            // From here the outcome is cached, including null, so a failed search runs and warns
            // only once.
            heartsSearched = true;
            string[] names = new string[] { "vfx_boar_love", "vfx_lox_love", "fx_hen_love", "vfx_love", "vfx_heart" };
            for (int i = 0; i < names.Length; i++)
            {
                GameObject prefab = scene.GetPrefab(names[i]);
                if (prefab == null)
                {
                    continue;
                }
                hearts = FromPrefab(prefab);
                DinoPlugin.Log.LogInfo("[pet] heart vfx: " + names[i]);
                return hearts;
            }
            string[] creaturesTried = new string[] { "Hen", "Chicken", "Boar", "Wolf", "Lox" };
            for (int i = 0; i < creaturesTried.Length; i++)
            {
                GameObject prefab = scene.GetPrefab(creaturesTried[i]);
                if (prefab == null)
                {
                    continue;
                }
                var tame = prefab.GetComponent<Tameable>();
                if (tame != null && HasEffects(tame.m_petEffect))
                {
                    hearts = Detach(tame.m_petEffect);
                    DinoPlugin.Log.LogInfo("[pet] heart vfx: borrowed Tameable.m_petEffect of " + creaturesTried[i]);
                    return hearts;
                }
                var procreation = prefab.GetComponent<Procreation>();
                if (procreation != null && HasEffects(procreation.m_loveEffects))
                {
                    hearts = Detach(procreation.m_loveEffects);
                    DinoPlugin.Log.LogInfo("[pet] heart vfx: borrowed Procreation.m_loveEffects of " + creaturesTried[i]);
                    return hearts;
                }
            }
            DinoPlugin.Log.LogWarning("[pet] no heart vfx found, petting will not sparkle");
            return null;
        }

        static bool HasEffects(EffectList list)
        {
            return list != null && list.m_effectPrefabs != null && list.m_effectPrefabs.Length > 0;
        }

        /// <summary>
        /// The source lists come off a shared prefab asset, so its effect array
        /// is copied rather than shared.
        /// </summary>
        static EffectList Detach(EffectList source)
        {
            var copy = new EffectList();
            var src = source.m_effectPrefabs;
            // A new array of new EffectData entries, so changes to the copy do not touch the
            // prefab's list. The prefab references inside are still shared.
            var items = new EffectList.EffectData[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var s = src[i];
                items[i] = new EffectList.EffectData
                {
                    m_prefab = s.m_prefab,
                    m_enabled = s.m_enabled,
                    m_variant = s.m_variant,
                    m_randomRotation = s.m_randomRotation,
                    m_scale = s.m_scale,
                    m_inheritParentScale = s.m_inheritParentScale,
                    m_multiplyParentVisualScale = s.m_multiplyParentVisualScale,
                };
            }
            copy.m_effectPrefabs = items;
            return copy;
        }

        static EffectList FromPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }
            var list = new EffectList();
            // A single enabled entry with scale and random rotation turned on.
            list.m_effectPrefabs = new EffectList.EffectData[]
            {
                new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_scale = true, m_randomRotation = true }
            };
            return list;
        }
    }
}
