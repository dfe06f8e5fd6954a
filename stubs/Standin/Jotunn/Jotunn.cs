// Stand-in for Jotunn, the Valheim modding library: its plug-in entry (Main, with the network
// compatibility check a joining peer goes through), PrefabManager (cloned prefabs, the
// vanilla-prefabs event), CreatureManager (registration and spawn configs) and
// LocalizationManager (translations that reach Localization.instance).
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.0";

        /// <summary>
        /// The check made when a peer joins: every plug-in marked EveryoneMustHaveMod must be on
        /// the peer, at a version that agrees as far as its VersionStrictness asks. Returns the
        /// reasons for refusing, none when the peer may join.
        /// </summary>
        public static List<string> CheckPeer(IDictionary<string, Version> peerPlugins)
        {
            var errors = new List<string>();
            foreach (var plugin in Chainloader.Plugins)
            {
                var rule = plugin.GetType().GetCustomAttribute<NetworkCompatibilityAttribute>();
                if (rule == null || rule.EnforceModOnClients == CompatibilityLevel.NotEnforced) continue;
                Version mine = plugin.Info.Version;
                if (!peerPlugins.TryGetValue(plugin.Info.GUID, out var theirs))
                {
                    if (rule.EnforceModOnClients == CompatibilityLevel.EveryoneMustHaveMod)
                        errors.Add(plugin.Info.Name + " " + mine + " is missing on the peer");
                    continue;
                }
                bool same = rule.EnforceSameVersion == VersionStrictness.None
                    || (mine.Major == theirs.Major
                        && (rule.EnforceSameVersion < VersionStrictness.Minor || mine.Minor == theirs.Minor)
                        && (rule.EnforceSameVersion < VersionStrictness.Patch || mine.Build == theirs.Build));
                if (!same) errors.Add(plugin.Info.Name + ": the peer has " + theirs + ", this game has " + mine + " (" + rule.EnforceSameVersion + " must match)");
            }
            return errors;
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class SpawnConfig
    {
        public string Name;
        public Heightmap.Biome Biome;
        public int MaxSpawned = 1, MinLevel = 1, MaxLevel = 1;
        public float SpawnChance = 100f, SpawnInterval = 1000f, SpawnDistance = 10f, MinSpawnRadius, MaxSpawnRadius;
        public bool SpawnAtDay = true, SpawnAtNight = true, HuntPlayer;
        public float MinAltitude = -1000f, MaxAltitude = 1000f, MaxTilt = 35f, GroundOffset = 0.5f;
    }

    public class CreatureConfig
    {
        public string Name;
        public Character.Faction? Faction;
        internal readonly List<SpawnConfig> m_spawns = new List<SpawnConfig>();
        public void AddSpawnConfig(SpawnConfig spawnConfig) => m_spawns.Add(spawnConfig);
    }
}

namespace Jotunn.Entities
{
    public class CustomCreature
    {
        public GameObject Prefab { get; }
        internal readonly CreatureConfig m_config;
        /// <summary>
        /// fixReference is ignored here; in Jotunn, true makes it resolve the prefab's mock
        /// references to vanilla assets.
        /// </summary>
        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            Prefab = creaturePrefab;
            m_config = creatureConfig;
        }
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, string token, string translation)
        {
            // Only English reaches the game here, and at once; other languages are dropped, while
            // Jotunn keeps every language and applies the one in use.
            if (language == "English") Localization.instance.AddWord(token, translation);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private GameObject m_holder;

        // Fired by the world once the vanilla prefabs exist.
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A copy of a vanilla prefab, kept inactive as Jotunn keeps its prefabs.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            // Only ZNetScene's prefabs are searched, so this gives null before ZNetScene exists;
            // Jotunn looks the base up in its wider prefab cache.
            var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null;
            if (source == null) return null;
            if (m_holder == null) { m_holder = new GameObject("_JotunnPrefabs"); m_holder.SetActive(false); }
            return Engine.Clone(source, m_holder.transform, null, null, name);
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();
        internal readonly List<CustomCreature> m_creatures = new List<CustomCreature>();
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");

        /// <summary>Registers the creature with ZNetScene and hands its spawn configs to the spawn system.</summary>
        public bool AddCreature(CustomCreature creature)
        {
            var prefab = creature.Prefab;
            var character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null || prefab.GetComponent<ZNetView>() == null)
            {
                Log.LogError("CustomCreature " + (prefab != null ? prefab.name : "null") + " needs a ZNetView and a Character");
                return false;
            }
            // Registration happens at once and needs ZNetScene.instance already set; Jotunn keeps
            // the creature and registers it when ZNetScene and the spawn system start.
            if (ZNetScene.instance.GetPrefab(prefab.name) != null)
            {
                Log.LogError("CustomCreature " + prefab.name + " already exists");
                return false;
            }
            var cfg = creature.m_config;
            if (cfg.Name != null) character.m_name = cfg.Name;
            if (cfg.Faction.HasValue) character.m_faction = cfg.Faction.Value;
            ZNetScene.instance.m_prefabs.Add(prefab);
            foreach (var s in cfg.m_spawns)
                SpawnSystem.s_spawnData.Add(new SpawnSystem.SpawnData
                {
                    m_prefab = prefab, m_biome = s.Biome, m_maxSpawned = s.MaxSpawned,
                    m_spawnChance = s.SpawnChance, m_spawnInterval = s.SpawnInterval, m_spawnDistance = s.SpawnDistance,
                    m_minSpawnRadius = s.MinSpawnRadius, m_maxSpawnRadius = s.MaxSpawnRadius,
                    m_spawnAtDay = s.SpawnAtDay, m_spawnAtNight = s.SpawnAtNight,
                    m_minAltitude = s.MinAltitude, m_maxAltitude = s.MaxAltitude, m_groundOffset = s.GroundOffset
                });
            m_creatures.Add(creature);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }
}
