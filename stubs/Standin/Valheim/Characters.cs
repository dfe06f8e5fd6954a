// Stand-in for Valheim's creatures and players (Character, Humanoid, Player, BaseAI, AnimalAI,
// status effects, messages, stats) and the empty marker components the plug-in looks up or strips.
// A Character moves itself each frame from its move direction and speeds, turns to its look
// direction, stands on the ground, and reads water from the terrain.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public float m_damage;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }
    public enum GroundTiltType { None, Pitch, Full }

    // Deeper water than this and he floats and swims.
    private const float SwimDepth = 1.2f;
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_turnSpeed = 300f, m_runTurnSpeed = 300f, m_jumpForce = 10f;
    public EffectList m_hitEffects = new EffectList(), m_deathEffects = new EffectList(), m_waterEffects = new EffectList();
    public GroundTiltType m_groundTilt;
    public Transform m_eye;

    protected ZNetView m_nview;
    private float m_hp;
    private Vector3 m_moveDir, m_lookDir;
    private bool m_walk, m_run;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hp = m_health;
        s_characters.Add(this);
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Update()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        Vector3 pos = transform.position;
        if (m_moveDir.sqrMagnitude > 0.0001f)
            pos += m_moveDir * (m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed) * dt;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
        {
            float liquid = GetLiquidLevel();
            pos.y = liquid - ground > SwimDepth ? liquid - SwimDepth : ground;
        }
        transform.position = pos;
        if (m_lookDir.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(m_lookDir),
                (m_run ? m_runTurnSpeed : m_turnSpeed) * dt);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { dir.y = 0f; m_lookDir = dir.normalized; }
    public void SetWalk(bool walk) => m_walk = walk;
    public void SetRun(bool run) => m_run = run;
    public bool IsDead() => m_hp <= 0f;
    public float GetHealth() => m_hp;
    public virtual bool IsPlayer() => false;

    public float GetLiquidLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    public bool InWater() => GetLiquidLevel() > transform.position.y;
    public bool IsSwimming() => GetLiquidLevel() - transform.position.y >= SwimDepth - 0.01f;

    /// <summary>A hit goes to the owner of this character, who takes it in RPC_Damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead()) return;
        float before = m_hp;
        m_hp = Mathf.Max(0f, m_hp - hit.m_damage);
        Console.WriteLine("[hit] " + name + " health " + before.ToString("0.#", CultureInfo.InvariantCulture) + " -> " + m_hp.ToString("0.#", CultureInfo.InvariantCulture));
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private readonly SEMan m_seman = new SEMan();

    protected override void Awake()
    {
        base.Awake();
        m_seman.m_character = this;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    protected override void Update()
    {
        base.Update();
        m_seman.Update(Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid.ID : 0;
    public SEMan GetSEMan() => m_seman;
    public override bool IsPlayer() => true;
    /// <summary>
    /// The message is only written to the console, while the game shows it on the player's HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[msg] " + type + ": " + msg);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public enum PlayerStatType { Feeds }

public class Game : MonoBehaviour
{
    public static Game instance;
    public readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    private void Awake() { instance = this; }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
        => m_stats[stat] = (m_stats.TryGetValue(stat, out var v) ? v : 0f) + amount;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_startMessage = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public MessageHud.MessageType m_startMessageType;
    public bool m_cooldownIcon;
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
}

/// <summary>The player's status effects: each shows its start message, runs for its time, then is dropped.</summary>
public class SEMan
{
    private readonly List<KeyValuePair<StatusEffect, float>> m_effects = new List<KeyValuePair<StatusEffect, float>>();
    internal Player m_character;

    public IEnumerable<KeyValuePair<StatusEffect, float>> Effects => m_effects;

    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false)
    {
        int at = m_effects.FindIndex(e => e.Key.m_name == effect.m_name);
        if (at >= 0 && !resetTime) return m_effects[at].Key;
        var copy = UnityEngine.Object.Instantiate(effect);
        var entry = new KeyValuePair<StatusEffect, float>(copy, copy.m_ttl);
        if (at >= 0) m_effects[at] = entry; else m_effects.Add(entry);
        string stats = copy is SE_Stats st ? ", stamina regen x" + st.m_staminaRegenMultiplier.ToString("F2", CultureInfo.InvariantCulture) : "";
        Console.WriteLine("[se] " + copy.m_name + " " + copy.m_ttl.ToString("0", CultureInfo.InvariantCulture) + " s" + stats + ": " + copy.m_tooltip);
        if (copy.m_startMessage.Length > 0) m_character.Message(copy.m_startMessageType, copy.m_startMessage);
        return copy;
    }

    internal void Update(float dt)
    {
        for (int i = m_effects.Count - 1; i >= 0; i--)
        {
            float left = m_effects[i].Value - dt;
            if (left > 0f) { m_effects[i] = new KeyValuePair<StatusEffect, float>(m_effects[i].Key, left); continue; }
            Console.WriteLine("[se] " + m_effects[i].Key.m_name + " ended");
            m_effects.RemoveAt(i);
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_avoidFire, m_afraidOfFire, m_aggravatable = true;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    private void Update() { UpdateAI(Time.deltaTime); }

    public virtual bool UpdateAI(float dt) => true;
    public virtual bool IsSleeping() => false;

    /// <summary>Steers toward the point (nothing stands in the way here); true once there.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist) { m_character.SetMoveDir(Vector3.zero); return true; }
        m_character.SetRun(run);
        m_character.SetLookDir(to.normalized);
        m_character.SetMoveDir(to.normalized);
        return false;
    }

    /// <summary>Characters of different factions are enemies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.m_faction != b.m_faction;
}

// Marker components of vanilla creatures: the plug-in only looks them up or strips them.
public class AnimalAI : BaseAI { }
public class Footstep : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class Tameable : MonoBehaviour { public EffectList m_petEffect = new EffectList(); }
public class Procreation : MonoBehaviour { public EffectList m_loveEffects = new EffectList(); }
