// Stand-in for the Unity engine (UnityEngine): objects, components, scenes' GameObjects, the frame loop, input and logging.
// Only the members that SimuMine and its host call. Engine.RunFrame is the host's call that runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>
        /// Destroys at once, where Unity waits until the end of the current frame, so here a
        /// destroyed object tests false as soon as this returns.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) { c.destroyed = true; Engine.Send(c, "OnDestroy"); c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        /// <summary>
        /// Searches only the active scene, unlike Unity, which searches every loaded scene;
        /// Engine.InScene makes the calling behaviour's scene active first.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : class =>
            SceneManager.GetActiveScene().objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T FindAnyObjectByType<T>() where T : class => FindObjectsOfType<T>().FirstOrDefault();

        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public Scene scene { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            scene.objects.Add(this);
            transform = AddComponent<Transform>();
        }

        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Awake runs even on an inactive GameObject here, unlike Unity, which waits until the
            // object becomes active.
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Includes components on inactive children, unlike Unity's default, which skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : class =>
            components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in components.ToList()) { c.destroyed = true; Engine.Send(c, "OnDestroy"); }
            destroyed = true;
            scene.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only adds this transform's own position, where Unity also applies rotation, scale and
        /// every parent's transform.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + point;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public static void print(object message) => Debug.Log(message);

        /// <summary>Runs the routine to its first yield; Engine.RunFrame resumes it when its wait is over.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine is not tied to this behaviour, so destroying or deactivating it does not
            // stop the routine, as it would in Unity.
            Engine.Resume(routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Action> pendingDeliveries = new List<Action>();
        internal static event Action Resetting;
        private static readonly List<(IEnumerator routine, int wakeFrame)> waiting = new List<(IEnumerator, int)>();
        private static int frame;
        private const float FrameTime = 0.02f;

        /// <summary>Unity's message call: the most derived class's method of that name, private ones included.</summary>
        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = c.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            InScene(c.gameObject.scene, () =>
            {
                try { method.Invoke(c, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            });
        }

        /// <summary>Runs an engine call with that scene active, as Unity does for a behaviour's message.</summary>
        internal static void InScene(Scene scene, Action action)
        {
            var active = SceneManager.GetActiveScene();
            SceneManager.SetActiveScene(scene);
            try { action(); }
            finally { SceneManager.SetActiveScene(active); }
        }

        /// <summary>Steps a coroutine to its next yield: null waits one frame, WaitForSeconds its time in frames of FrameTime.</summary>
        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
                waiting.Add((routine, frame + Math.Max(1, (int)Math.Ceiling(((routine.Current as WaitForSeconds)?.seconds ?? 0) / FrameTime - 0.001))));
        }

        /// <summary>Runs one frame: Start where not yet run, FixedUpdate, Update, the coroutines whose wait is over,
        /// then the network messages that wait.</summary>
        public static void RunFrame()
        {
            frame++;
            Input.BeginFrame();
            var behaviours = SceneManager.scenes.SelectMany(s => s.objects.ToList()).Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in behaviours.Where(b => !b.started && b))
            {
                b.started = true;
                Send(b, "Start");
            }
            // FixedUpdate runs exactly once per frame here, where Unity runs it zero or more times
            // depending on elapsed time.
            foreach (var b in behaviours.Where(b => b)) Send(b, "FixedUpdate");
            foreach (var b in behaviours.Where(b => b)) Send(b, "Update");
            var due = waiting.Where(w => w.wakeFrame <= frame).ToList();
            waiting.RemoveAll(due.Contains);
            due.ForEach(w => Resume(w.routine));
            var deliveries = pendingDeliveries.ToList();
            pendingDeliveries.Clear();
            deliveries.ForEach(d => d());
        }

        public static void PressKey(KeyCode key) => Input.pressed.Add(key);

        /// <summary>Forgets every scene, the network and the pressed keys, as a new run of the player would.</summary>
        public static void Reset()
        {
            SceneManager.scenes.Clear();
            SceneManager.SetActiveScene(SceneManager.CreateScene("Default"));
            pendingDeliveries.Clear();
            waiting.Clear();
            Resetting?.Invoke();
        }
    }

    public enum KeyCode { None, M }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public enum LogType { Error, Log }

    public static class Application
    {
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static event Action<string, string, LogType> logMessageReceived;
        internal static void Log(object message, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? $"{message}" : $"[{type}] {message}");
            // The stack trace argument is always empty here, while Unity passes the trace of the
            // logging call.
            logMessageReceived?.Invoke($"{message}", "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }
}
