/*
 * Stand-in for UnityEngine: only what the plug-in and the game stand-in call, plus the frame runner
 * the host drives (PlayerLoop.Frame). Objects, components, Unity messages called by name, coroutines
 * stepped once a frame, Application.Quit, and the two vector types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool m_destroyed;

        public static implicit operator bool(Object o) => (object)o != null && !o.m_destroyed;

        /// <summary>
        /// Takes effect inside the call, unlike Unity, which completes the destroy after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                go.m_destroyed = true;
                foreach (var c in go.m_components.ToArray()) Destroy(c);
                GameObject.s_all.Remove(go);
                return;
            }
            o.m_destroyed = true;
            if (o is MonoBehaviour mb)
            {
                MonoBehaviour.s_live.Remove(mb);
                PlayerLoop.SendMessage(mb, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        public bool activeSelf = true;
        public readonly Transform transform;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            s_all.Add(this);
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component on this object; a MonoBehaviour gets its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            m_components.Add(c);
            // Awake is sent even on an inactive object and Start never is, unlike Unity, which
            // waits for activation and sends Start before the first Update.
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.s_live.Add(mb);
                PlayerLoop.SendMessage(mb, "Awake");
            }
            return c;
        }

        /// <summary>
        /// Only sets the flag the frame loop reads, unlike Unity, which also sends OnEnable or
        /// OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public sealed class Coroutine
    {
        internal IEnumerator m_routine;
        internal MonoBehaviour m_owner;
        internal int m_startFrame;
        internal bool m_done;
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        /// <summary>Runs the routine at once up to its first yield; the rest is stepped a frame at a time.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_routine = routine, m_owner = this, m_startFrame = Time.frameCount };
            // The yielded value is never read, so a routine steps once a frame whatever it yields,
            // unlike Unity, which honours yield instructions.
            if (routine.MoveNext()) PlayerLoop.s_coroutines.Add(co);
            else co.m_done = true;
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            PlayerLoop.s_coroutines.Remove(routine);
        }
    }

    /// <summary>The host's frame runner: one call is one frame.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.realtimeSinceStartup = (float)s_clock.Elapsed.TotalSeconds;
            foreach (var mb in MonoBehaviour.s_live.ToArray())
            {
                if (mb && mb.gameObject.activeSelf) SendMessage(mb, "Update");
            }
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done || co.m_startFrame == Time.frameCount) continue;
                if (!co.m_owner) { co.m_done = true; s_coroutines.Remove(co); continue; }
                bool more;
                try { more = co.m_routine.MoveNext(); }
                catch (Exception e) { Console.WriteLine("[Exception] " + e); more = false; }
                if (!more) { co.m_done = true; s_coroutines.Remove(co); }
            }
        }

        /// <summary>Calls a Unity message (Awake, Update, OnDestroy...) when the behaviour declares it.</summary>
        internal static void SendMessage(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var t = mb.GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + e.InnerException); }
        }
    }

    public static class Time
    {
        public static float deltaTime = 1f / 60f;
        public static float unscaledDeltaTime = 1f / 60f;
        public static float realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        public static event Action quitting;
        /// <summary>Set once Quit has run; the host's loop ends on it.</summary>
        public static bool hasQuit;

        /// <summary>
        /// All of this runs inside the call, unlike Unity, which only requests the quit and sends
        /// OnApplicationQuit and quitting later.
        /// </summary>
        public static void Quit()
        {
            foreach (var mb in MonoBehaviour.s_live.ToArray()) PlayerLoop.SendMessage(mb, "OnApplicationQuit");
            quitting?.Invoke();
            foreach (var go in GameObject.s_all.ToArray()) Object.Destroy(go);
            hasQuit = true;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount;
    }

    public struct RefreshRate
    {
        public double value;
    }

    public struct Resolution
    {
        public RefreshRate refreshRateRatio;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 60 Hz, unlike Unity, which reports the display's rate.
        /// </summary>
        public static Resolution currentResolution = new Resolution { refreshRateRatio = new RefreshRate { value = 60.0 } };
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Exact per-component comparison, unlike Unity, whose == treats vectors within about 1e-5
        /// as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }
}
