// Stand-in for the Unity engine (UnityEngine): the few engine types the plugin calls, written from
// its calls. FrameLoop is the host's side of the engine: it lets simulated time pass frame by frame
// and steps the coroutines that MonoBehaviours started.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Round(float f) { return (float)Math.Round(f); }
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        }
    }

    public static class Time
    {
        internal static double now;
        public static float time { get { return (float)now; } }
    }

    public class Object
    {
        private static int _nextId;
        private static readonly List<Object> _live = new List<Object>();
        private readonly int _id = ++_nextId;

        public string name { get; set; }

        public Object() { _live.Add(this); }

        public int GetInstanceID() { return _id; }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in _live)
            {
                if (o is T found) { return found; }
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in _live)
            {
                if (o is T t) { found.Add(t); }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Destroy here removes the object from the lookup list at once, unlike Unity, which
        /// finishes destroying an object only after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj) { _live.Remove(obj); }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        public readonly Transform transform = new Transform();

        public GameObject(string name = null) { this.name = name; }

        // Like the engine: the component is attached, then its Awake and Start run.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            component.transform = transform;
            component.name = name;
            RunMessage(component, "Awake");
            // Start runs here inside AddComponent, right after Awake, unlike Unity, which defers
            // Start until just before the component's first frame update.
            RunMessage(component, "Start");
            return component;
        }

        private static void RunMessage(Component component, string message)
        {
            for (Type t = component.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(component, null); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform = new Transform();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return FrameLoop.Start(this, routine); }

        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; } }

        public void StopAllCoroutines() { FrameLoop.StopAll(this); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal double resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // The host's frame loop. A coroutine runs at once up to its first yield; then null resumes it
    // on the next frame and a WaitForSeconds that many seconds after the yield.
    public static class FrameLoop
    {
        public const float FrameSeconds = 0.05f;
        private static readonly List<Coroutine> _running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            Step(c);
            if (!c.done) { _running.Add(c); }
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in _running)
            {
                if (c.owner == owner) { c.done = true; }
            }
        }

        private static void Step(Coroutine c)
        {
            if (!c.routine.MoveNext()) { c.done = true; return; }
            WaitForSeconds wait = c.routine.Current as WaitForSeconds;
            c.resumeAt = Time.now + (wait != null ? wait.seconds : 0f);
        }

        // Lets this many simulated seconds pass, one frame at a time.
        public static void Run(float seconds)
        {
            double end = Time.now + seconds - 1e-6;
            while (Time.now < end)
            {
                Time.now += FrameSeconds;
                foreach (Coroutine c in _running.ToArray())
                {
                    if (!c.done && c.resumeAt <= Time.now + 1e-6) { Step(c); }
                }
                _running.RemoveAll(c => c.done);
            }
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        // What this source played, so the host can show it.
        public readonly List<AudioClip> played = new List<AudioClip>();

        /// <summary>
        /// Nothing is played and volumeScale is ignored: the clip is only added to played, where
        /// Unity would sound it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { played.Add(clip); }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status;
    }

    // Every point is on the mesh and every path complete, unless the host marks a place (within
    // a metre) off the mesh or unreachable.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static readonly List<Vector3> OffMesh = new List<Vector3>();
        public static readonly List<Vector3> Unreachable = new List<Vector3>();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // maxDistance and areaMask are ignored and the hit is always the source point itself,
            // whereas Unity returns the nearest mesh point within maxDistance.
            hit = new NavMeshHit { position = sourcePosition };
            return !IsMarked(OffMesh, sourcePosition);
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The source point and area mask are ignored and PathInvalid is never set, whereas
            // Unity computes a real path between the two points.
            path.status = IsMarked(Unreachable, targetPosition) ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }

        private static bool IsMarked(List<Vector3> marks, Vector3 p)
        {
            foreach (Vector3 m in marks)
            {
                if ((m - p).sqrMagnitude <= 1f) { return true; }
            }
            return false;
        }
    }

    public class NavMeshAgent : Component
    {
        public float remainingDistance;
        public Vector3 velocity;
        public bool hasPath;
        public bool pathPending;
        public NavMeshPathStatus pathStatus;
        public bool enabled = true;
        public bool isOnNavMesh = true;
    }
}
