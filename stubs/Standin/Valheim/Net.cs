// Stand-in for Valheim's network layer (ZDO, ZDOID, ZNetView, ZNetScene). Every instance gets a
// ZDO with an owner session; IsOwner compares it with the view's session; InvokeRPC calls the
// handler registered on the owner's view, with the caller's session as sender. A peer's copy is a
// view of the same ZDO under another session.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId;
    public ZDOID m_uid;
    private readonly long m_owner;
    private readonly int m_prefab;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    internal readonly List<ZNetView> m_views = new List<ZNetView>();

    internal ZDO(long owner, int prefab)
    {
        m_uid = new ZDOID { UserID = owner, ID = ++s_nextId };
        m_owner = owner;
        m_prefab = prefab;
    }

    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The local client's session.</summary>
    public const long LocalSession = 1;
    // Set by the world while it makes a peer's copy of an instance.
    internal static ZDO s_copyOf;
    internal static long s_copySession;

    public bool m_persistent = true;
    private ZDO m_zdo;
    internal long m_session;
    private readonly Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (s_copyOf != null)
        {
            m_zdo = s_copyOf;
            m_session = s_copySession;
            s_copyOf = null;
        }
        else
        {
            m_session = LocalSession;
            m_zdo = new ZDO(LocalSession, ZNetScene.Hash(ZNetScene.PrefabName(gameObject)));
            if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
        }
        m_zdo.m_views.Add(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == m_session;
    public void Register<T>(string name, Action<long, T> method) => m_rpcs[name] = method;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        var owner = m_zdo.m_views.Find(v => v && v.m_session == m_zdo.GetOwner());
        if (owner == null || !owner.m_rpcs.TryGetValue(method, out var handler)) return;
        var args = new object[parameters.Length + 1];
        args[0] = m_session;
        parameters.CopyTo(args, 1);
        try { handler.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }

    private void Update() { RemoveObjects(); }

    // Vanilla unloads the instances that have gone out of range here. Nothing is ever out of
    // range in this small world, and an entry whose view was destroyed behind ZNetScene's back is
    // kept, to be tried again the next frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects() { }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p && Hash(p.name) == hash);


    internal static string PrefabName(GameObject go)
    {
        int cut = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return cut < 0 ? go.name : go.name.Substring(0, cut);
    }

    // A stable string hash (FNV-1a), the same in every session.
    internal static int Hash(string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
