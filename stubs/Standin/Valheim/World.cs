// Stand-in for Valheim's world services (ZoneSystem, WorldGenerator, Heightmap, EnvMan,
// Pathfinding, SpawnSystem). The terrain: water level 30; ground at 32, except a shallow puddle
// (ground 29.8) about 12 m from the origin and a deep lake further out. Meadows near the origin,
// Black Forest from x = 100 on. A day is 1800 s, night from 0.75 to 0.25 of it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; internal set; }
    public Heightmap.Biome GetBiome(Vector3 point) => point.x >= 100f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    internal static readonly Vector3 Puddle = new Vector3(0f, 0f, -12f);
    internal static readonly Vector3 Lake = new Vector3(-70f, 0f, 0f);

    private void Awake() { instance = this; }

    /// <summary>
    /// Any point gets a ground height here and the result is always true; the game finds it by a
    /// raycast against the terrain and returns false when nothing is hit.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Ground(p);
        return true;
    }

    /// <summary>
    /// Nothing is ever lava here, whatever the point or the flag; in the game the answer depends on
    /// the terrain under the point.
    /// </summary>
    public bool IsLava(Vector3 p, bool defaultIfNoHeightmap = false) => false;

    // A bowl: flat floor, then a straight bank up to the meadow.
    private static float Bowl(Vector3 p, Vector3 centre, float floorRadius, float floor, float bankWidth)
    {
        float dx = p.x - centre.x, dz = p.z - centre.z, d = Mathf.Sqrt(dx * dx + dz * dz);
        return d <= floorRadius ? floor : Mathf.Lerp(floor, 32f, (d - floorRadius) / bankWidth);
    }

    internal static float Ground(Vector3 p) => Mathf.Min(Bowl(p, Puddle, 3f, 29.8f, 5f), Bowl(p, Lake, 15f, 24f, 26f));
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    private float m_startFraction = 0.3f;
    public bool m_rain;

    private void Awake() { instance = this; }

    public float GetDayFraction() => Mathf.Repeat(m_startFraction + Time.time / m_dayLengthSec, 1f);
    public void SetDayFraction(float f) => m_startFraction = Mathf.Repeat(f - Time.time / m_dayLengthSec, 1f);

    /// <summary>
    /// Unlike the game, whose night depends on the running environment, this reads only the day
    /// fraction, with no instance meaning day.
    /// </summary>
    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsWet() => instance != null && instance.m_rain;
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, HumanoidAvoidWater }
    public static Pathfinding instance;

    private void Awake() { instance = this; }

    /// <summary>Nothing blocks the way here; a water-avoiding agent has no path into water.</summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
        => agentType != AgentType.HumanoidAvoidWater || ZoneSystem.Ground(to) >= ZoneSystem.instance.m_waterLevel;
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnChance = 100f, m_spawnInterval = 90f, m_spawnDistance = 10f, m_minSpawnRadius, m_maxSpawnRadius;
        public bool m_spawnAtDay = true, m_spawnAtNight = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_groundOffset = 0.5f;
    }

    internal static readonly List<SpawnData> s_spawnData = new List<SpawnData>();
    private readonly Dictionary<SpawnData, float> m_nextCheck = new Dictionary<SpawnData, float>();

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var data in s_spawnData)
        {
            if (!m_nextCheck.TryGetValue(data, out float next)) next = m_nextCheck[data] = Time.time + data.m_spawnInterval;
            if (Time.time < next) continue;
            m_nextCheck[data] = Time.time + data.m_spawnInterval;
            if (EnvMan.IsNight() ? !data.m_spawnAtNight : !data.m_spawnAtDay) continue;
            var others = Instances(data.m_prefab);
            if (others.Count >= data.m_maxSpawned) continue;
            if (UnityEngine.Random.value * 100f > data.m_spawnChance) continue;
            for (int tries = 0; tries < 20; tries++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(data.m_minSpawnRadius, data.m_maxSpawnRadius);
                Vector3 p = player.transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * dist;
                p.y = ZoneSystem.Ground(p);
                float altitude = p.y - ZoneSystem.instance.m_waterLevel;
                if ((WorldGenerator.instance.GetBiome(p) & data.m_biome) == 0) continue;
                if (altitude < data.m_minAltitude || altitude > data.m_maxAltitude) continue;
                if (others.Exists(o => Vector3.Distance(o.transform.position, p) < data.m_spawnDistance)) continue;
                Spawn(data, p + Vector3.up * data.m_groundOffset, false);
                break;
            }
        }
    }

    private static List<GameObject> Instances(GameObject prefab)
    {
        var list = new List<GameObject>();
        int hash = ZNetScene.Hash(prefab.name);
        foreach (var v in ZNetScene.instance.m_instances.Values)
            if (v && v.GetZDO().GetPrefab() == hash) list.Add(v.gameObject);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        Console.WriteLine("[spawn] " + critter.m_prefab.name + " at " + spawnPoint.ToString("F1"));
        Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
    }
}
