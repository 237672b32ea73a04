// Stands in for the Unity engine, which is not rebuilt here: only the members that the scripts call,
// and PlayerLoop, which lets a host program do the Unity player's part (create objects, run frames).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) => this.header = header;
    }

    public class SerializeField : Attribute { }

    public struct Vector3
    {
        public float x, y, z;
        public static readonly Vector3 zero = new Vector3(0, 0, 0);
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public enum KeyCode { Escape }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState = CursorLockMode.None;
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float timeScale = 1f;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        public static bool runInBackground;
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
        /// <summary>
        /// Does nothing in this stub; Unity switches to the quality level at that index.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>Host: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        internal static void EndFrame() => pressed.Clear();
    }

    public class YieldInstruction
    {
        internal virtual bool ready => true;
    }

    public class WaitForSeconds : YieldInstruction
    {
        readonly float until;
        /// <summary>
        /// Counts real seconds here, so Time.timeScale has no effect, whereas Unity's
        /// WaitForSeconds counts scaled time.
        /// </summary>
        public WaitForSeconds(float seconds) => until = Time.realtimeSinceStartup + seconds;
        internal override bool ready => Time.realtimeSinceStartup >= until;
    }

    public class GameObject
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only flips the flag in this stub; Unity also calls OnEnable or OnDisable on the
        /// components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            PlayerLoop.behaviours.Add(component);
            PlayerLoop.Call(component, "Awake");
            return component;
        }

        /// <summary>Stops the components' coroutines and invokes, then calls their OnDestroy; a coroutine that
        /// OnDestroy starts still runs to its end, so that a last request goes out.</summary>
        public static void Destroy(GameObject obj)
        {
            // Acts at once in this stub; Unity's Destroy takes effect at the end of the current
            // frame.
            PlayerLoop.coroutines.RemoveAll(c => c.owner.gameObject == obj);
            PlayerLoop.invokes.RemoveAll(i => i.owner.gameObject == obj);
            PlayerLoop.behaviours.RemoveAll(obj.components.Contains);
            foreach (var component in obj.components) PlayerLoop.Call(component, "OnDestroy");
        }
    }

    public class MonoBehaviour
    {
        public GameObject gameObject { get; internal set; }
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            var coroutine = new PlayerLoop.Coroutine { owner = this, routine = routine };
            if (coroutine.Step()) PlayerLoop.coroutines.Add(coroutine);
        }

        /// <summary>
        /// Times the calls by real time here, while Unity's InvokeRepeating follows scaled time.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            PlayerLoop.invokes.Add(new PlayerLoop.Invoke
            {
                owner = this, method = PlayerLoop.Find(this, methodName),
                next = Time.realtimeSinceStartup + time, interval = repeatRate
            });

        public static T FindObjectOfType<T>() where T : MonoBehaviour =>
            PlayerLoop.behaviours.OfType<T>().FirstOrDefault(b => b.gameObject.activeSelf);
    }

    /// <summary>
    /// The Unity player's frame loop, run by the host program: Start before a component's first Update,
    /// Update every frame, InvokeRepeating's calls when due, coroutines resumed on a later frame once
    /// what they wait for is done; frames paced by Application.targetFrameRate.
    /// </summary>
    public static class PlayerLoop
    {
        internal class Coroutine
        {
            public MonoBehaviour owner;
            public IEnumerator routine;
            public int frame;

            public bool Step()
            {
                frame = frameCount;
                try { return routine.MoveNext(); }
                catch (Exception e) { Debug.LogError(e); return false; }
            }
        }

        internal class Invoke
        {
            public MonoBehaviour owner;
            public MethodInfo method;
            public float next, interval;
        }

        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invoke> invokes = new List<Invoke>();
        static int frameCount;

        /// <summary>True while a coroutine has not run to its end.</summary>
        public static bool busy => coroutines.Count > 0;

        public static void Frame()
        {
            foreach (var b in behaviours.ToArray().Where(b => b.gameObject.activeSelf))
            {
                if (!b.started)
                {
                    b.started = true;
                    Call(b, "Start");
                }
                Call(b, "Update");
            }
            foreach (var invoke in invokes.ToArray().Where(i => Time.realtimeSinceStartup >= i.next))
            {
                invoke.next += invoke.interval;
                Call(invoke.owner, invoke.method);
            }
            foreach (var c in coroutines.ToArray())
            {
                // A yielded IEnumerator counts as nothing to wait for here, so the routine resumes
                // on the next frame, where Unity waits for the nested routine to finish.
                var wait = c.routine.Current as YieldInstruction;
                if (c.frame < frameCount && (wait == null || wait.ready) && !c.Step()) coroutines.Remove(c);
            }
            Input.EndFrame();
            frameCount++;
        }

        /// <summary>Runs paced frames for as long as keepRunning says so.</summary>
        public static void Run(Func<bool> keepRunning)
        {
            while (keepRunning())
            {
                float start = Time.realtimeSinceStartup;
                Frame();
                float rest = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate - (Time.realtimeSinceStartup - start) : 0f;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        internal static MethodInfo Find(MonoBehaviour b, string name) =>
            b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);

        internal static void Call(MonoBehaviour b, string name) => Call(b, Find(b, name));

        static void Call(MonoBehaviour b, MethodInfo method)
        {
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }
}
