// Stand-in only: the engine's frame loop and registries (StandIn.Engine, not in Unity), with Unity's Time,
// Debug and Input, and the Instantiate cloner. The host drives the game by Engine.Step().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        internal static long sequence;
        static GameObject assetRoot;
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        // Inactive holder of the assets (bundle and Addressables placeholders, prefabs): nothing under it ticks.
        public static GameObject AssetRoot
        {
            get
            {
                if (assetRoot) return assetRoot;
                assetRoot = new GameObject("StandIn Assets");
                assetRoot.SetActive(false);
                return assetRoot;
            }
        }

        // Gives the game's own assets by key and type (set by the RoR2 stand-in); null lets Addressables
        // make a blank placeholder.
        public static Func<string, Type, Object> AssetProvider;

        // Runs one frame: FixedUpdate, physics, Update, coroutines, LateUpdate, then the destroys.
        public static void Step()
        {
            Time.Advance();
            // Each Step runs FixedUpdate exactly once and advances time by one fixed step, so
            // fixed and variable frames have the same length, whereas Unity may run FixedUpdate
            // zero or several times in one frame.
            foreach (MonoBehaviour b in Ticking(true)) Messages.Call(b, "FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Resume(Coroutine.Phase.Fixed);
            foreach (MonoBehaviour b in Ticking(true)) Messages.Call(b, "Update");
            Resume(Coroutine.Phase.Update);
            foreach (MonoBehaviour b in Ticking(false)) Messages.Call(b, "LateUpdate");
            AkSoundEngine.DeliverCallbacks();
            Resume(Coroutine.Phase.EndOfFrame);
            for (int i = 0; i < destroyQueue.Count; i++)
            {
                if (destroyQueue[i].at > Time.time + 1e-4f) continue;
                Object o = destroyQueue[i].obj;
                destroyQueue.RemoveAt(i--);
                DestroyNow(o);
            }
            Input.Roll();
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        // Steps until the given game time has passed.
        public static void Run(float seconds) => Step(Mathf.CeilToInt(seconds / Time.fixedDeltaTime - 1e-3f));

        // A new scene: every scene object goes but those kept by DontDestroyOnLoad (and the assets).
        public static void LoadScene()
        {
            foreach (GameObject g in objects.ToArray())
                if (g && g.transform.parentT == null && g != assetRoot && !g.keptOnLoad) DestroyNow(g);
        }

        // Destroys every scene object (the assets stay) and resets time, input and pending work.
        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray())
                if (g && g.transform.parentT == null && g != assetRoot) DestroyNow(g);
            destroyQueue.Clear();
            coroutines.Clear();
            Time.Reset();
            Input.Reset();
            AkSoundEngine.Reset();
            UnityEngine.Random.InitState(0);
        }

        // A blank placeholder asset of the given type and name (missing art): parented under AssetRoot
        // for game objects and components.
        public static Object Placeholder(Type type, string name)
        {
            Object o;
            if (type == typeof(GameObject) || type == typeof(Object) || typeof(Component).IsAssignableFrom(type))
            {
                var g = new GameObject(name);
                g.transform.SetParent(AssetRoot.transform, false);
                if (type.IsSubclassOf(typeof(Component)) && !type.IsAbstract) return g.GetComponent(type) ?? g.AddComponent(type);
                return typeof(Component).IsAssignableFrom(type) ? null : g;
            }
            if (type.IsAbstract) return null;
            if (type.IsSubclassOf(typeof(ScriptableObject))) o = ScriptableObject.CreateInstance(type);
            else if (type == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (type == typeof(Shader)) return Shader.Find(name);
            else if (type == typeof(Texture2D) || type == typeof(Texture)) o = new Texture2D(1, 1);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            else o = (Object)Activator.CreateInstance(type, true);
            o.name = name;
            return o;
        }

        static int OrderOf(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = ((DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true))?.order ?? 0;
            return o;
        }

        // The behaviours that tick now, in execution order; Start runs first for those that have not started.
        static IEnumerable<MonoBehaviour> Ticking(bool start)
        {
            // Behaviours sharing a DefaultExecutionOrder are ordered by seq here, while Unity
            // promises no order among them.
            var list = behaviours.Where(b => b.live).OrderBy(b => OrderOf(b.GetType())).ThenBy(b => b.seq).ToList();
            if (start)
            {
                foreach (MonoBehaviour b in list)
                {
                    if (b.started || !b.live) continue;
                    b.started = true;
                    Messages.Call(b, "Start");
                }
            }
            return list.Where(b => b.live && b.started);
        }

        static void Resume(Coroutine.Phase phase)
        {
            foreach (Coroutine c in coroutines.ToArray()) c.Advance(phase);
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) g.Deactivate();
                var all = g.GetComponentsInChildren<Component>(true);
                foreach (Component c in all) if (c is MonoBehaviour b && b.awoken) Messages.Call(b, "OnDestroy");
                g.transform.parentT?.children.Remove(g.transform);
                g.transform.parentT = null;
                foreach (Transform t in g.GetComponentsInChildren<Transform>(true))
                {
                    foreach (Component c in t.go.components.ToArray()) Kill(c);
                    t.go.destroyed = true;
                    objects.Remove(t.go);
                }
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour b)
                {
                    b.Deactivate();
                    if (b.awoken) Messages.Call(b, "OnDestroy");
                }
                Kill(c);
                c.go.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c.destroyed) return;
            c.destroyed = true;
            c.OnDetach();
        }
    }
}

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float fixedTime => time;
        public static float unscaledTime => time;
        /// <summary>
        /// timeSinceLevelLoad is simply time, so LoadScene does not reset it, unlike Unity.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        /// <summary>
        /// The stub's default step is 1/60 s, and Time.Reset returns to it, while a new Unity
        /// project uses 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        /// <summary>
        /// deltaTime is always the fixed step, also inside Update, where Unity gives the real frame
        /// time.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        /// <summary>
        /// timeScale is only stored: Advance adds the unscaled step, so time and deltaTime never
        /// change with it, unlike Unity, where a scale of 0 stops game time.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance() { time += fixedDeltaTime; frameCount++; }
        internal static void Reset() { time = 0; frameCount = 0; fixedDeltaTime = 1f / 60f; timeScale = 1f; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to StandIn.Report, not to a console or player log; only LogException also
        /// writes to standard error.
        /// </summary>
        public static void Log(object message) => StandIn.Report.Add("log", message?.ToString());
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => StandIn.Report.Add("log", "[Warning] " + message);
        public static void LogError(object message) => StandIn.Report.Add("log", "[Error] " + message);
        public static void LogException(Exception exception)
        {
            StandIn.Report.Add("log", "[Exception] " + exception);
            Console.Error.WriteLine(exception);
        }
    }

    // Keys held down, set by the host (Input.SetKey); Engine.Step rolls the previous frame's state.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && before.Contains(key);
        internal static void Roll() { before.Clear(); before.UnionWith(held); }
        internal static void Reset() { held.Clear(); before.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
        JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17,
        JoystickButton18, JoystickButton19,
    }

    // Instantiate: clones a hierarchy like Unity (new components, then the Unity-serialised fields copied,
    // references inside the cloned hierarchy remapped to the clones).
    static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject root = Build(source, map, pairs);
            root.name = source.name + "(Clone)";
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, from.GetType(), typeof(Component), map, 0);
            if (!Object.Alive(parent)) parent = null;
            if (parent != null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation.Value);
            else if (parent == null || worldStays) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            root.Activate();
            return map[original];
        }

        // Makes the clone's objects and components without running any of their messages.
        static GameObject Build(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(source.name) { layer = source.layer, tag = source.tag, active = source.activeSelf };
            if (source.transform is RectTransform) g.transform.ReplaceWith(new RectTransform());
            g.transform.CopyLocal(source.transform);
            map[source] = g;
            foreach (Component c in source.components)
            {
                Component made = c is Transform ? g.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                if (!(c is Transform)) g.Attach(made);
                map[c] = made;
                pairs.Add((c, made));
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject cg = Build(child.gameObject, map, pairs);
                cg.transform.parentT = g.transform;
                g.transform.children.Add(cg.transform);
            }
            return g;
        }

        public static void CopyFields(object from, object to, Type type, Type stop, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!Serialisable(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
                }
            }
        }

        static bool Serialisable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return t.IsSerializable && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || (t.IsValueType && t.Namespace == "UnityEngine")) return v;
            if (v is Array a)
            {
                Array r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                return r;
            }
            if (v is IList list)
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (object e in list) r.Add(CopyValue(e, map, depth));
                return r;
            }
            if (depth > 10) return null;
            object copy = t.IsValueType ? v : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            if (!t.IsValueType && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                copy = Activator.CreateInstance(t, true);
            CopyFields(v, copy, t, typeof(object), map, depth + 1);
            return copy;
        }
    }
}
