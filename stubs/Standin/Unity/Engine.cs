// Stand-in for Unity's player loop, Time, Random and Application, which cannot run here.
// Engine is the stand-in's own frame driver that the start calls: a fixed step of 1/30 s; each
// frame Start, Update, coroutines, LateUpdate, then pending destroys. Message methods (Awake,
// OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by name as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceivedThreaded;

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine("[" + (type == LogType.Warning ? "Warning" : "Error").PadRight(7) + ":" + "Unity Log".PadLeft(10) + "] " + condition);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = Engine.Step;
        /// <summary>
        /// There is no timeScale here, so unscaled time is always game time.
        /// </summary>
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        private static System.Random s_rng = new System.Random(0);
        public static void InitState(int seed) => s_rng = new System.Random(seed);
        /// <summary>
        /// NextDouble stays below 1, so value and the float Range never return their maximum, which
        /// Unity's include; a seed also gives a different sequence from Unity's.
        /// </summary>
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }

    public static class Engine
    {
        public const float Step = 1f / 30f;

        private sealed class Hooks
        {
            /// <summary>
            /// Only these seven messages are ever sent; FixedUpdate and Unity's other messages are
            /// never called.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
        }
        private sealed class Life
        {
            public bool Started;
        }

        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly Dictionary<Type, Hooks> s_hooks = new Dictionary<Type, Hooks>();
        private static readonly Dictionary<Component, Life> s_life = new Dictionary<Component, Life>();
        private static readonly List<Component> s_live = new List<Component>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<float, Object>> s_destroyAt = new List<KeyValuePair<float, Object>>();

        /// <summary>Runs the world for the given game seconds, a frame at a time.</summary>
        public static void Run(float seconds, Action afterFrame = null)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Step));
            for (int i = 0; i < frames; i++) { Frame(); afterFrame?.Invoke(); }
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = Step;
            Time.time += Step;
            var snapshot = s_live.ToArray();
            foreach (var c in snapshot)
            {
                if (!Runs(c) || s_life[c].Started) continue;
                s_life[c].Started = true;
                Call(c, Get(c).Start);
            }
            foreach (var c in snapshot) if (Runs(c) && s_life[c].Started) Call(c, Get(c).Update);
            foreach (var co in s_coroutines.ToArray())
                if (co.m_owner && co.m_owner.gameObject.activeInHierarchy) Resume(co);
            s_coroutines.RemoveAll(co => co.m_stack.Count == 0 || !co.m_owner);
            foreach (var c in snapshot) if (Runs(c) && s_life[c].Started) Call(c, Get(c).LateUpdate);
            for (int i = s_destroyAt.Count - 1; i >= 0; i--)
            {
                if (s_destroyAt[i].Key > Time.time) continue;
                var obj = s_destroyAt[i].Value;
                s_destroyAt.RemoveAt(i);
                DestroyNow(obj);
            }
        }

        /// <summary>The game closes: every object is destroyed, as Unity does on quit.</summary>
        public static void Quit()
        {
            // OnApplicationQuit is not sent first, as Unity sends it; objects get only OnDisable
            // and OnDestroy.
            foreach (var go in s_objects.ToArray())
                if (go.transform.parent == null) DestroyNow(go);
        }

        private static bool Runs(Component c)
            => !c.m_destroyed && s_life.ContainsKey(c) && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);

        private static Hooks Get(Component c)
        {
            var type = c.GetType();
            if (s_hooks.TryGetValue(type, out var h)) return h;
            h = new Hooks();
            foreach (var f in typeof(Hooks).GetFields())
            {
                for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
                {
                    var m = t.GetMethod(f.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) { f.SetValue(h, m); break; }
                }
            }
            return s_hooks[type] = h;
        }

        private static void Call(Component c, MethodInfo m)
        {
            if (m == null) return;
            // A delegate, not MethodInfo.Invoke, so the callback's own exception arrives unwrapped.
            try { ((Action)Delegate.CreateDelegate(typeof(Action), c, m))(); }
            catch (Exception e) { LogException(e); }
        }

        /// <summary>An exception thrown by a callback is logged as Unity logs it; the frame goes on.</summary>
        private static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);

        internal static void Wake(Component c)
        {
            if (c is Transform) return;
            if (s_life.ContainsKey(c)) { if (IsEnabled(c)) Call(c, Get(c).OnEnable); return; }
            s_life[c] = new Life();
            s_live.Add(c);
            Call(c, Get(c).Awake);
            if (!c.m_destroyed && IsEnabled(c) && c.gameObject.activeInHierarchy) Call(c, Get(c).OnEnable);
        }

        private static bool IsEnabled(Component c) => !(c is Behaviour b) || b.enabled;

        internal static void EnabledChanged(Behaviour b)
        {
            if (!s_life.ContainsKey(b) || !b.gameObject.activeInHierarchy) return;
            Call(b, b.enabled ? Get(b).OnEnable : Get(b).OnDisable);
        }

        internal static void ActivityChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive || go.m_destroyed) return;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (!c.gameObject.activeInHierarchy && now) continue;
                if (now) Wake(c);
                else if (s_life.ContainsKey(c) && IsEnabled(c))
                {
                    Call(c, Get(c).OnDisable);
                    if (c is MonoBehaviour mb) s_coroutines.RemoveAll(co => co.m_owner == mb);
                }
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Add(routine);
            co.m_suspended.Add(false);
            s_coroutines.Add(co);
            Resume(co);
            return co;
        }

        // Runs the coroutine to its next yield. A yielded IEnumerator runs nested to its end; when
        // it ends after having waited a frame the parent goes on at once, and when it ends without
        // ever waiting the parent waits for the next frame, as Unity does.
        private static void Resume(Coroutine co)
        {
            while (co.m_stack.Count > 0)
            {
                int top = co.m_stack.Count - 1;
                bool more;
                try { more = co.m_stack[top].MoveNext(); }
                catch (Exception e) { co.m_stack.Clear(); LogException(e); return; }
                if (!more)
                {
                    bool waited = co.m_suspended[top];
                    co.m_stack.RemoveAt(top);
                    co.m_suspended.RemoveAt(top);
                    if (!waited) break;
                    continue;
                }
                if (co.m_stack[top].Current is IEnumerator nested)
                {
                    co.m_stack.Add(nested);
                    co.m_suspended.Add(false);
                    continue;
                }
                // Any yielded value that is not an IEnumerator, null or otherwise, resumes the
                // coroutine on the next frame, while Unity makes YieldInstruction values such as
                // WaitForEndOfFrame wait their own way.
                break;
            }
            for (int i = 0; i < co.m_suspended.Count; i++) co.m_suspended[i] = true;
        }

        // ---- destroy ----

        internal static void Destroy(Object obj, float delay)
        {
            if (obj is null) return;
            s_destroyAt.Add(new KeyValuePair<float, Object>(Time.time + Mathf.Max(0f, delay), obj));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                var comps = go.GetComponentsInChildren<Component>(true);
                foreach (var c in comps)
                    if (s_life.ContainsKey(c) && IsEnabled(c) && c.gameObject.activeInHierarchy) Call(c, Get(c).OnDisable);
                foreach (var c in comps)
                    if (s_life.ContainsKey(c)) Call(c, Get(c).OnDestroy);
                foreach (var c in comps) Forget(c);
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.m_destroyed = true;
                    s_objects.Remove(t.gameObject);
                }
                go.transform.DetachQuiet();
            }
            else if (obj is Component comp && !(obj is Transform))
            {
                if (s_life.ContainsKey(comp))
                {
                    if (IsEnabled(comp) && comp.gameObject.activeInHierarchy) Call(comp, Get(comp).OnDisable);
                    Call(comp, Get(comp).OnDestroy);
                }
                Forget(comp);
                comp.gameObject.m_components.Remove(comp);
            }
            else obj.m_destroyed = true;
        }

        private static void Forget(Component c)
        {
            c.m_destroyed = true;
            if (s_life.Remove(c)) s_live.Remove(c);
            if (c is MonoBehaviour mb) s_coroutines.RemoveAll(co => co.m_owner == mb);
        }

        // ---- instantiate ----

        internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>(), typeof(ScriptableObject));
                copy.name = so.name + "(Clone)";
                return copy;
            }
            // Only GameObjects and ScriptableObjects are handled. Cloning a component throws
            // InvalidCastException here, while Unity clones the component's GameObject and returns
            // the copied component.
            return Clone((GameObject)original, null, position, rotation, original.name + "(Clone)");
        }

        /// <summary>
        /// Deep clone of a GameObject tree: components copied field by field (public and
        /// [SerializeField] fields only), references into the tree remapped to the clones. The
        /// clone's components wake when it is active in the hierarchy.
        /// </summary>
        public static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation, string name)
        {
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(original, map);
            clone.name = name;
            clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            foreach (var pair in map)
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map, typeof(Component));
            if (clone.activeInHierarchy)
                foreach (var c in clone.GetComponentsInChildren<Component>()) Wake(c);
            return clone;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer };
            dst.SetActiveQuiet(src.activeSelf);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.m_localPosition = src.transform.m_localPosition;
            dst.transform.m_localRotation = src.transform.m_localRotation;
            dst.transform.m_localScale = src.transform.m_localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.SetParent(dst.transform, false);
            }
            return dst;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Type stopAt)
        {
            for (var t = src.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!Serializable(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType || t.IsSerializable;
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object uo: return map.TryGetValue(uo, out var mapped) ? mapped : uo;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) l.Add(CopyValue(item, map, depth + 1));
                    return l;
            }
            var type = v.GetType();
            if (type.IsValueType || depth > 8) return v;
            var copy = Activator.CreateInstance(type, true);
            CopyFields(v, copy, map, typeof(object));
            return copy;
        }
    }
}
