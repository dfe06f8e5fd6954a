// Stand-in for Valheim's world objects and services that the plug-in uses: pickables, dropped
// items, fireplaces, destructibles, effects, projectiles, the object database, localization,
// dreams and the audio manager. Each does the plain work its callers rely on and prints what a
// player would see ("[item] ...", "[fx] ...").
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_randomRotation, m_scale, m_inheritParentScale, m_multiplyParentVisualScale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        foreach (var e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    /// <summary>Creates each enabled effect at the point, under the parent when one is given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            var rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            Console.WriteLine("[fx] " + e.m_prefab.name + " at " + basePos.ToString("F1") + " scale " + (e.m_scale ? scale : 1f).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                              + (baseParent != null ? " on " + baseParent.name : ""));
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class Projectile : MonoBehaviour
{
    public EffectList m_hitWaterEffects = new EffectList();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData { public int m_stack = 1; }

    public ItemData m_itemData = new ItemData();

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    /// <summary>A new item on the ground: shown to the player.</summary>
    public static void OnCreateNew(ItemDrop item, bool fromLoad)
    {
        if (fromLoad) return;
        Console.WriteLine("[item] " + ZNetScene.PrefabName(item.gameObject) + (item.m_itemData.m_stack > 1 ? " x" + item.m_itemData.m_stack : "") + " dropped at " + item.transform.position.ToString("F1"));
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool GetPicked() => m_nview != null && m_nview.GetZDO().GetBool("picked");

    /// <summary>Picks the plant and drops its item beside it, as a player's E does.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (GetPicked() || m_itemPrefab == null) return false;
        m_nview.GetZDO().Set("picked", true);
        var item = Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.3f, Quaternion.identity);
        ItemDrop.OnCreateNew(item.GetComponent<ItemDrop>(), false);
        return true;
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 2f, m_secPerFuel = 60f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    private void Update()
    {
        var zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat("fuel");
        if (fuel <= 0f) return;
        zdo.Set("fuel", Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        if (zdo.GetFloat("fuel") <= 0f) Console.WriteLine("[fx] " + name + " burns out");
    }

    public bool IsBurning() => m_nview.GetZDO().GetFloat("fuel") > 0f;
}

// Marker components of world props: the plug-in only looks them up.
public class Destructible : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    private void Awake() { instance = this; }
}

/// <summary>Turns $tokens into words: those added through Jotunn, and the key names.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> { ["KEY_Use"] = "E" };

    internal void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;

    public string Localize(string text)
        => Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

public class DreamTexts : MonoBehaviour
{
    [Serializable]
    public class DreamText
    {
        public string m_text = "";
        public float m_chanceToDream = 0.1f;
        public List<string> m_trueKeys = new List<string>();
        public List<string> m_falseKeys = new List<string>();
    }

    public List<DreamText> m_texts = new List<DreamText>();

    /// <summary>Each dream is rolled in turn with its own chance; none may come.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DreamText GetRandomDreamText()
    {
        foreach (var t in m_texts)
            if (UnityEngine.Random.value <= t.m_chanceToDream) return t;
        return null;
    }
}
