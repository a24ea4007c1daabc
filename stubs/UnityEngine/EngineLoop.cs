// Stand-in for the Unity engine (UnityEngine.dll): the player loop, Time, coroutines, Invoke and
// Debug. EngineLoop.RunFrame and EngineLoop.LoadScene are the public calls the host (example/ and
// the tests) uses to run a frame and to load a scene with objects; everything else here is the
// engine's own API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt = float.NegativeInfinity;
        internal int resumeFrame;
        internal bool realtime;
        internal Coroutine waitingFor;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public static class EngineLoop
    {
        internal static readonly HashSet<Component> Awoken = new HashSet<Component>(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<Component> Started = new HashSet<Component>(ReferenceEqualityComparer.Instance);
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float due, float repeat)> Invokes =
            new List<(MonoBehaviour, string, float, float)>();
        private static readonly List<(Object target, float due)> DestroyQueue = new List<(Object, float)>();

        /// <summary>The host's scene load: content builds the scene's objects before sceneLoaded fires.</summary>
        public static void LoadScene(string sceneName, SceneManagement.LoadSceneMode mode, Action content) =>
            SceneManagement.SceneManager.Load(sceneName, mode, content);

        /// <summary>Runs one frame: Start, FixedUpdate, Update, Invoke, coroutines, LateUpdate, then the due Destroy calls.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // realtimeSinceStartup advances by the unscaled delta the host passes in. Unity reads
            // it from the wall clock instead.
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (Behaviour behaviour in Live())
                if (behaviour.isActiveAndEnabled && Started.Add(behaviour))
                    Messages.Send(behaviour, "Start");
            float frameDelta = Time.deltaTime;
            // FixedUpdate runs exactly once per frame, with a step equal to this frame's scaled
            // delta (at least 0.0001), and fixedDeltaTime is overwritten with that step. Unity
            // runs FixedUpdate zero or more times per frame at the fixed step stored in
            // fixedDeltaTime and leaves that value as set. For example, a 0.05 s frame at
            // timeScale 1 gives one FixedUpdate with deltaTime 0.05 here, where Unity would run
            // two or three steps of 0.02 s.
            Time.deltaTime = Time.fixedDeltaTime = Math.Max(frameDelta, 0.0001f);
            Broadcast("FixedUpdate");
            Time.deltaTime = frameDelta;
            Broadcast("Update");
            RunInvokes();
            RunCoroutines();
            Broadcast("LateUpdate");
            RunDestroys();
        }

        private static IEnumerable<Behaviour> Live()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (Component component in go.components.ToArray())
                        if (component is Behaviour behaviour && Awoken.Contains(behaviour))
                            yield return behaviour;
        }

        private static void Broadcast(string message)
        {
            foreach (Behaviour behaviour in Live().ToArray())
                if (behaviour.isActiveAndEnabled && Started.Contains(behaviour))
                    Messages.Send(behaviour, message);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            Step(coroutine);
            if (!coroutine.done)
                Coroutines.Add(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null)
                return;
            coroutine.done = true;
            Coroutines.Remove(coroutine);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in Coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToArray())
                StopCoroutine(coroutine);
        }

        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.done)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    coroutine.done = true;
                    return;
                }
                if (!moved)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0)
                        coroutine.done = true;
                    continue;
                }
                coroutine.resumeFrame = Time.frameCount + 1;
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        coroutine.realtime = false;
                        coroutine.resumeAt = Time.time + wait.seconds;
                        return;
                    case WaitForSecondsRealtime wait:
                        coroutine.realtime = true;
                        coroutine.resumeAt = Time.realtimeSinceStartup + wait.seconds;
                        return;
                    case Coroutine other:
                        coroutine.waitingFor = other;
                        return;
                    case IEnumerator nested:
                        coroutine.stack.Push(nested);
                        continue;
                    // Any other yielded value waits one frame, like yield return null. Unity gives
                    // WaitForEndOfFrame and WaitForFixedUpdate their own resume points.
                    default:
                        coroutine.realtime = false;
                        coroutine.resumeAt = float.NegativeInfinity;
                        return;
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.done)
                    continue;
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    StopCoroutine(coroutine);
                    continue;
                }
                if (coroutine.waitingFor != null)
                {
                    if (!coroutine.waitingFor.done)
                        continue;
                    coroutine.waitingFor = null;
                }
                else if (Time.frameCount < coroutine.resumeFrame
                    || (coroutine.realtime ? Time.realtimeSinceStartup : Time.time) < coroutine.resumeAt)
                    continue;
                Step(coroutine);
                if (coroutine.done)
                    Coroutines.Remove(coroutine);
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay, float repeat) =>
            Invokes.Add((owner, method, Time.time + delay, repeat));

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            Invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            Invokes.Any(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));

        private static void RunInvokes()
        {
            foreach (var invoke in Invokes.ToArray())
            {
                if (invoke.due > Time.time || !Invokes.Remove(invoke))
                    continue;
                if (!invoke.owner || !invoke.owner.gameObject.activeInHierarchy)
                    continue;
                if (invoke.repeat > 0f)
                    Invokes.Add((invoke.owner, invoke.method, invoke.due + invoke.repeat, invoke.repeat));
                Messages.Send(invoke.owner, invoke.method);
            }
        }

        internal static void ScheduleDestroy(Object target, float due) => DestroyQueue.Add((target, due));

        private static void RunDestroys()
        {
            foreach (var entry in DestroyQueue.ToArray())
            {
                if (entry.due > Time.time)
                    continue;
                DestroyQueue.Remove(entry);
                Object.DestroyNow(entry.target);
            }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output or standard error with a text prefix, with no context
        /// object or stack trace. Unity writes them into its own log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
