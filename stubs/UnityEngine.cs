/*
 * Plain stand-in of the Unity engine, not the engine: objects and GameObjects with components and
 * a parent transform, the messages the engine sends to behaviours (Awake when added, Start before
 * the first Update, Update each frame), a frame step, a scene load, and the statics and value
 * types that the plugin reads. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Keeps the object (or the component's object) through scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Any object is kept here, whereas Unity applies `DontDestroyOnLoad` only to root
            // GameObjects or components on them.
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.KeptOnLoad = true;
        }

        /// <summary>The components of type T on the live, active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeSelf).SelectMany(g => g.Components).OfType<T>().ToArray();

        /// <summary>
        /// This returns the bare name, while Unity's `ToString` adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// This only sets the flag, while Unity also runs `Awake` (if not yet run), `OnEnable` and
        /// `OnDisable` on activation changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Creates the component and, on an active object, runs its Awake as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            Components.Add(c);
            // Only `Awake` is sent here, while Unity follows it with `OnEnable` on an enabled
            // behaviour.
            if (c is MonoBehaviour b && activeSelf) EngineLoop.Send(b, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject?.name;
            set { if (gameObject != null) gameObject.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>The component on this object or the nearest parent that has one.</summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        /// <summary>
        /// Parent and position are independent here, while Unity derives the world position through
        /// the parent chain.
        /// </summary>
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class ScriptableObject : Object { }

    public class Light : Behaviour
    {
        public float range { get; set; }
        public float intensity { get; set; }
    }

    /// <summary>The engine's player loop: one call is one frame.</summary>
    public static class EngineLoop
    {
        public static void Step(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            var behaviours = GameObject.Live.Where(g => g.activeSelf).SelectMany(g => g.Components)
                .OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (var b in behaviours.Where(b => !b.Started))
            {
                b.Started = true;
                Send(b, "Start");
            }
            foreach (var b in behaviours) Send(b, "Update");
        }

        /// <summary>Calls the behaviour's own method of that name, public or not, as the engine does.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// `NextDouble` never returns 1, while Unity's `Random.value` can; this stub also has no
        /// `InitState`.
        /// </summary>
        public static float value => (float)Rng.NextDouble();
    }

    public static class Application
    {
        private static readonly Dictionary<LogType, StackTraceLogType> StackTraces = new Dictionary<LogType, StackTraceLogType>();

        public static bool runInBackground { get; set; }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) =>
            StackTraces[logType] = stackTraceType;

        public static StackTraceLogType GetStackTraceLogType(LogType logType) =>
            StackTraces.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Vector2Int
    {
        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; set; }
        public int y { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Drops every object not kept on load, lets <paramref name="build"/> create the new
        /// scene's objects, then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName, Action build = null)
        {
            // This runs at once and drops objects without `OnDestroy`, while Unity finishes
            // `LoadScene` in the next frame.
            GameObject.Live.RemoveAll(g => !g.KeptOnLoad);
            build?.Invoke();
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
