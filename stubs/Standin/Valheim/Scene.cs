// Stand-in for the Valheim game that the plug-in is loaded into: it makes the vanilla prefabs in
// code (the Neck, the Boar, the player, effects, sounds, a projectile, berries, a stone, a bush,
// a campfire), fires Jotunn's vanilla-prefabs event, and lays out the world near the origin. A
// second client can join; its copies of the plug-in's creatures share their ZDOs.
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

public static class World
{
    /// <summary>The joined peer's session, and its copies of the creatures.</summary>
    private const long PeerSession = 2;
    public static readonly List<GameObject> PeerCopies = new List<GameObject>();

    private static GameObject s_prefabs;

    public static void Build()
    {
        WorldGenerator.instance = new WorldGenerator();
        var main = new GameObject("_GameMain");
        foreach (var t in new[] { typeof(Game), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan),
                                  typeof(Pathfinding), typeof(SpawnSystem), typeof(AudioMan), typeof(DreamTexts) })
            main.AddComponent(t);
        var sfx = new AudioMixerGroup { name = "SFX" };

        var dreams = main.GetComponent<DreamTexts>();
        string[] lines =
        {
            "You dream of the sea rolling grey under a low sky.",
            "You dream of a warm hall and the smell of fresh bread.",
            "You dream of running through tall grass, and wake tired."
        };
        for (int i = 0; i < lines.Length; i++)
        {
            Localization.instance.AddWord("dream_vanilla" + (i + 1), lines[i]);
            dreams.m_texts.Add(new DreamTexts.DreamText { m_text = "$dream_vanilla" + (i + 1), m_chanceToDream = 0.1f });
        }

        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        var creature = new Shader("Custom/Creature",
            ("_MainTex", ShaderPropertyType.Texture, null), ("_BumpMap", ShaderPropertyType.Texture, null),
            ("_EmissionMap", ShaderPropertyType.Texture, null), ("_Color", ShaderPropertyType.Color, Color.white),
            ("_EmissionColor", ShaderPropertyType.Color, Color.black), ("_Cutoff", ShaderPropertyType.Range, 0.5f),
            ("_Glossiness", ShaderPropertyType.Float, 0.5f), ("_Metallic", ShaderPropertyType.Float, 0f));
        var particles = new Shader("Particles/Standard Unlit",
            ("_MainTex", ShaderPropertyType.Texture, null), ("_Color", ShaderPropertyType.Color, Color.white));

        GameObject Effect(string name)
        {
            var go = Prefab(name, "Default", typeof(ParticleSystem));
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(particles) { name = name + "_mat" };
            return go;
        }
        GameObject Sound(string name)
        {
            var src = Prefab(name, "Default", typeof(AudioSource)).GetComponent<AudioSource>();
            src.clip = AudioClip.Create(name, 4410, 1, 22050, false);
            src.outputAudioMixerGroup = sfx;
            return src.gameObject;
        }
        GameObject Item(string name)
        {
            var go = Prefab(name, "item", typeof(ZNetView), typeof(ItemDrop), typeof(Rigidbody), typeof(SphereCollider));
            go.GetComponent<SphereCollider>().radius = 0.2f;
            return go;
        }

        var ripple = Effect("vfx_water_surface");
        var neck = Prefab("Neck", "character", typeof(ZNetView), typeof(Humanoid), typeof(AnimalAI), typeof(Rigidbody),
                          typeof(CapsuleCollider), typeof(Footstep), typeof(CharacterDrop));
        var neckBody = neck.GetComponent<Humanoid>();
        neckBody.m_name = "$enemy_neck";
        neckBody.m_waterEffects = Effects(ripple);
        var look = new GameObject("Neck_Model");
        look.transform.SetParent(neck.transform, false);
        look.AddComponent<Animator>();
        look.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(creature) { name = "neck" };
        look.AddComponent<AudioSource>().outputAudioMixerGroup = sfx;

        var boar = Prefab("Boar", "character", typeof(ZNetView), typeof(Character), typeof(AnimalAI), typeof(CapsuleCollider));
        var boarBody = boar.GetComponent<Character>();
        boarBody.m_name = "$enemy_boar";
        boarBody.m_health = 40f;
        boarBody.m_faction = Character.Faction.ForestMonsters;
        var player = Prefab("Player", "character", typeof(ZNetView), typeof(Player), typeof(CapsuleCollider));
        player.GetComponent<Player>().m_faction = Character.Faction.Players;
        player.GetComponent<Player>().m_health = 100f;

        var projectile = Prefab("bow_projectile", "Default", typeof(Projectile));
        projectile.GetComponent<Projectile>().m_hitWaterEffects = Effects(Effect("vfx_water_hit"));
        var raspberry = Item("Raspberry");
        var bush = Prefab("RaspberryBush", "item", typeof(ZNetView), typeof(Pickable), typeof(SphereCollider));
        bush.GetComponent<Pickable>().m_itemPrefab = raspberry;
        var fire = Prefab("fire_pit", "piece", typeof(ZNetView), typeof(Fireplace), typeof(SphereCollider));
        var shrub = Prefab("Bush01", "Default_small", typeof(ZNetView), typeof(Destructible), typeof(SphereCollider));
        var stone = Item("Stone");

        var scene = ZNetScene.instance;
        scene.m_prefabs.AddRange(new[] { neck, boar, player, projectile, raspberry, bush, fire, shrub, stone, ripple,
            Effect("vfx_boar_love"), Sound("sfx_footstep_water"), Sound("sfx_land_water") });
        var db = ObjectDB.instance;
        db.m_items.AddRange(new[] { raspberry, Item("Blueberry"), stone });
        foreach (var se in new[] { "Rested" })
        {
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = se;
            effect.m_name = "$se_" + se.ToLowerInvariant();
            effect.m_icon = new Sprite { name = se + "_icon" };
            db.m_StatusEffects.Add(effect);
        }

        PrefabManager.VanillaPrefabsAvailable();

        Player.m_localPlayer = Place(player, 0f, 0f).GetComponent<Player>();
        Place(bush, 6f, 5f);
        Place(fire, -6f, 6f);
        Place(stone, 5f, -5f);
        Place(shrub, -5f, -4f);
        Place(boar, 12f, 10f);
    }

    private static GameObject Prefab(string name, string layer, params Type[] components)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_prefabs.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    private static EffectList Effects(GameObject prefab)
        => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_scale = true } } };

    private static GameObject Place(GameObject prefab, float x, float z)
        => UnityEngine.Object.Instantiate(prefab, new Vector3(x, ZoneSystem.Ground(new Vector3(x, 0f, z)), z), Quaternion.identity);

    /// <summary>
    /// A second client joins: Jotunn checks its plug-ins first. Let in, it shows its own copy of
    /// each creature the plug-ins registered, placed far from this client's world.
    /// </summary>
    public static List<string> JoinPeer(IDictionary<string, Version> peerPlugins)
    {
        var errors = Jotunn.Main.CheckPeer(peerPlugins);
        if (errors.Count == 0 && !s_peerJoined)
        {
            s_peerJoined = true;
            new GameObject("_Peer").AddComponent<PeerClient>();
        }
        return errors;
    }

    private static bool s_peerJoined;

    private class PeerClient : MonoBehaviour
    {
        private readonly HashSet<ZDO> m_copied = new HashSet<ZDO>();

        private void Update()
        {
            var hashes = CreatureManager.Instance.m_creatures.ConvertAll(c => ZNetScene.Hash(c.Prefab.name));
            foreach (var view in new List<ZNetView>(ZNetScene.instance.m_instances.Values))
            {
                var zdo = view ? view.GetZDO() : null;
                if (zdo == null || !hashes.Contains(zdo.GetPrefab()) || !m_copied.Add(zdo)) continue;
                ZNetView.s_copyOf = zdo;
                ZNetView.s_copySession = PeerSession;
                var copy = Instantiate(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), view.transform.position + new Vector3(0f, 0f, 5000f), view.transform.rotation);
                copy.name = ZNetScene.PrefabName(copy) + "(peer)";
                PeerCopies.Add(copy);
            }
        }
    }
}
