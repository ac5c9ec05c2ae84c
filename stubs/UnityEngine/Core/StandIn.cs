// Driver for the host program and the tests, not part of the engine: runs frames (time, Update, coroutines,
// LateUpdate, fixed steps, OnGUI passes) over the stand-in objects, and resets everything between tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        float resumeAt = float.NegativeInfinity, resumeAtReal = float.NegativeInfinity;
        int stepFrame = -1;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; if (routine != null) stack.Push(routine); else done = true; }

        // `yield return null` resumes on a later frame; WaitForEndOfFrame at this frame's end.
        internal bool Ready => !done && (endOfFrame || Time.frameCount > stepFrame) && Time.time >= resumeAt && Time.unscaledTime >= resumeAtReal && (waitFor is null || waitFor.done);

        // Runs the routine to its next yield and records what it waits for.
        internal void Step()
        {
            stepFrame = Time.frameCount;
            waitFor = null; endOfFrame = false; resumeAt = resumeAtReal = float.NegativeInfinity;
            while (!done)
            {
                if (owner == null || !owner.gameObject.activeInHierarchy || stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { StandIn.Report(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: resumeAt = Time.time + w.seconds; return;
                    case WaitForSecondsRealtime r: resumeAtReal = Time.unscaledTime + r.seconds; return;
                    case WaitForEndOfFrame: endOfFrame = true; return;
                    case Coroutine c: waitFor = c; return;
                    default: return; // null and anything else: the next frame
                }
            }
        }
    }

    public static partial class StandIn
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        static float fixedAccumulator;
        internal static bool inFrame;

        // Exceptions thrown by engine messages and coroutines (the engine logs them and goes on).
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine("[engine] " + e);
        }

        static MonoBehaviour[] Running() => Object.FindObjectsOfType<MonoBehaviour>().Where(m => m.enabled).ToArray();

        static void Each(string message)
        {
            foreach (var m in Running()) if (m.isActiveAndEnabled && m.started) Messages.Send(m, message);
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
                if (co.endOfFrame == endOfFrame && co.Ready) co.Step();
            coroutines.RemoveAll(c => c.done);
        }

        public static void Frame(float dt = 1f / 60f)
        {
            inFrame = true;
            try { RunFrame(dt); }
            finally { inFrame = false; }
            // Objects destroyed during the frame go now; timed ones when their time comes.
            foreach (var p in pendingDestroys.ToArray())
                if (p.at <= Time.time) { pendingDestroys.Remove(p); Object.Destroy(p.obj); }
            UnityEngine.InputSystem.InputDriver.EndFrame();
        }

        static void RunFrame(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.timeAsDouble += Time.deltaTime;
            Time.time = (float)Time.timeAsDouble;
            Time.frameCount++;

            // Start runs once, before a behaviour's first Update.
            foreach (var m in Running())
                if (!m.started && m.isActiveAndEnabled) { m.started = true; Messages.Send(m, "Start"); }

            // Fixed steps at Time.fixedDeltaTime of scaled time; deltaTime reads the step inside them.
            fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Each("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Time.deltaTime = frameDelta;

            Each("Update");
            StepCoroutines(false);
            Each("LateUpdate");
            UnityEngine.IMGUIDriver.RunOnGUI(() => Each("OnGUI"));
            StepCoroutines(true);
        }

        public static void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++) Frame(dt);
        }

        // Runs frames until the given game time has passed.
        public static void Seconds(float seconds, float dt = 1f / 60f)
        {
            float end = Time.time + seconds;
            while (Time.time < end) Frame(dt);
        }

        // Sets the name the active scene reports.
        public static void LoadScene(string name) => SceneManagement.SceneManager.activeSceneName = name;

        // Destroys every object and puts randomness, screen, cursor, scene and physics back to their start. The clocks
        // never go back in one process (the plug-in keeps its statics from world to world): the fresh world starts a
        // while later.
        public static void Reset(int seed = 12345)
        {
            foreach (var go in Object.registry.OfType<GameObject>().Where(g => g.transform.parent is null).ToArray()) Object.Destroy(go);
            foreach (var o in Object.registry.ToArray()) o.DestroyNow();
            Object.registry.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            Errors.Clear();
            fixedAccumulator = 0f;
            Time.timeAsDouble += 30;
            Time.time = (float)Time.timeAsDouble;
            Time.unscaledTime += 30f;
            Time.realtimeSinceStartup += 30f;
            Time.deltaTime = Time.unscaledDeltaTime = 1f / 60f;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Random.rng = new System.Random(seed);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Screen.width = 1920;
            Screen.height = 1080;
            RenderTexture.active = null;
            SceneManagement.SceneManager.activeSceneName = "Main";
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Physics.Reset();
        }
    }
}
