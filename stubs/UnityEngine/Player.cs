// Stand-in for the Unity engine (not Unity's code): the player loop that runs the scripts, and the
// static services that src/ calls. Player is the stand-in's own entry point for the example host;
// Unity has no such class. See README.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Player
    {
        public const double FixedDeltaTime = 0.02;
        public const double FrameTime = 1.0 / 60;
        private const double MaximumDeltaTime = 1.0 / 3;

        internal static List<Transform> roots = new List<Transform>();
        private static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static List<Repeating> repeating = new List<Repeating>();
        private static List<GameObject> doomed = new List<GameObject>();
        private static MainThreadContext context;
        private static Stopwatch clock = Stopwatch.StartNew();
        private static double fixedTime, nextFrame;
        internal static Action sceneToLoad;

        private class Repeating
        {
            public MonoBehaviour target;
            public string method;
            public double next, rate;
            public bool cancelled;
        }

        /// <summary>
        /// Like Unity's UnitySynchronizationContext: continuations of async methods wait in a queue
        /// that the main thread runs between frames.
        /// </summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                queue.Enqueue((d, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            public void RunQueued()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var task); n--)
                    Call(() => task.Item1(task.Item2));
            }
        }

        /// <summary>Starts an empty world on the calling thread, which becomes the main thread.</summary>
        public static void Reset()
        {
            roots = new List<Transform>();
            behaviours = new List<MonoBehaviour>();
            repeating = new List<Repeating>();
            doomed = new List<GameObject>();
            sceneToLoad = null;
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            clock = Stopwatch.StartNew();
            fixedTime = nextFrame = 0;
        }

        internal static double Now => clock.Elapsed.TotalSeconds;

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
        }

        internal static void Destroy(GameObject obj)
        {
            doomed.Add(obj);
        }

        internal static void InvokeRepeating(MonoBehaviour target, string method, float time, float rate)
        {
            repeating.Add(new Repeating { target = target, method = method, next = Now + time, rate = rate });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            foreach (Repeating r in repeating.Where(r => r.target == target && r.method == method))
                r.cancelled = true;
        }

        /// <summary>
        /// One frame: Start of every new script, FixedUpdate as often as the fixed steps of the time
        /// passed, Update, the repeating invokes that are due, the queued continuations, then the
        /// destroys and a scene load.
        /// </summary>
        public static void Frame()
        {
            double now = Now;
            List<MonoBehaviour> live = behaviours.Where(b => !b.destroyed && b.gameObject.activeInHierarchy).ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            fixedTime = Math.Max(fixedTime, now - MaximumDeltaTime);
            for (; fixedTime + FixedDeltaTime <= now; fixedTime += FixedDeltaTime)
                foreach (MonoBehaviour b in live)
                    Call(b, "FixedUpdate");
            foreach (MonoBehaviour b in live)
                Call(b, "Update");
            foreach (Repeating r in repeating.ToList())
                for (; !r.cancelled && !r.target.destroyed && r.next <= now; r.next += r.rate)
                    Call(r.target, r.method);
            repeating.RemoveAll(r => r.cancelled || r.target.destroyed);
            context.RunQueued();
            foreach (GameObject obj in doomed)
                Remove(obj);
            doomed.Clear();
            behaviours.RemoveAll(b => b.destroyed);
            if (sceneToLoad != null)
            {
                Action build = sceneToLoad;
                sceneToLoad = null;
                foreach (Transform root in roots.ToList())
                    Remove(root.gameObject);
                build();
            }
        }

        /// <summary>Runs frames at the frame rate for that many seconds, one frame at least.</summary>
        public static void Run(double seconds)
        {
            double end = Now + seconds;
            do
            {
                Frame();
                nextFrame = Math.Max(nextFrame + FrameTime, Now - FrameTime);
                double wait = nextFrame - Now;
                if (wait > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
            } while (Now < end);
        }

        private static void Remove(GameObject obj)
        {
            obj.transform.Siblings().Remove(obj.transform);
            obj.MarkDestroyed();
        }

        private static void Call(MonoBehaviour target, string method)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (info != null)
                Call((Action)Delegate.CreateDelegate(typeof(Action), target, info));
        }

        /// <summary>An exception is logged and the loop goes on, as in Unity.</summary>
        private static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine("EXCEPTION: " + exception);
        }
    }

    public static class Application
    {
        /// <summary>The player's data folder: Data beside the program.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");

        /// <summary>Prints the URL that it would hand to the system.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1, 0, 0, 1);
        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float f)
        {
            return (byte)Math.Round(Math.Clamp(f, 0, 1) * 255);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();

        /// <summary>Stand-in only: the host registers the builder of a scene under its name.</summary>
        public static void Register(string name, Action build)
        {
            scenes[name] = build;
        }

        /// <summary>At the end of the frame the scene's objects go and the named scene is built.</summary>
        public static void LoadScene(string sceneName)
        {
            if (scenes.TryGetValue(sceneName, out Action build))
                Player.sceneToLoad = build;
            else
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
        }
    }
}
