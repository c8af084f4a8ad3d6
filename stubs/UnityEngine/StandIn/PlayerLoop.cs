// Stand-in for the Unity engine: the player loop. Init calls the [RuntimeInitializeOnLoadMethod]
// methods of the game's assemblies; RunFrame runs one frame: Start, Update, the main-thread
// continuations, coroutines, animation time, LateUpdate, the OnGUI passes, then the deferred
// Destroy calls. An exception in a callback is logged and the loop goes on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class PlayerLoop
    {
        public const float FrameRate = 30f;

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> s_Destroy = new List<(Object, float)>();
        static MainThreadContext s_Context;
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastFrame = -1;
        static double s_NextFrameDue;
        static bool s_Initialized;
        static bool s_ShutDown;

        public static bool QuitRequested { get; private set; }

        internal static void RequestQuit() => QuitRequested = true;

        // sets persistentDataPath to dataFolder (created if needed), builds the first scene
        // (a "Main Camera" and a "Directional Light", as a new scene has) and calls the
        // [RuntimeInitializeOnLoadMethod] methods of the given assemblies: BeforeSceneLoad first.
        public static void Init(string dataFolder, IEnumerable<Assembly> assemblies)
        {
            if (dataFolder != null)
            {
                string full = Path.GetFullPath(dataFolder);
                Directory.CreateDirectory(full);
                Application.persistentDataPath = full;
            }
            var prev = SynchronizationContext.Current;
            EnsureContext();
            try
            {
                var methods = new List<(MethodInfo m, RuntimeInitializeLoadType t)>();
                foreach (var asm in assemblies ?? Enumerable.Empty<Assembly>())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var type in types)
                        foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                            if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add((m, a.loadType));
                        }
                }
                // Methods marked SubsystemRegistration, AfterAssembliesLoaded or
                // BeforeSplashScreen are collected but never invoked here, while Unity calls them
                // at startup ahead of BeforeSceneLoad.
                RunInit(methods, RuntimeInitializeLoadType.BeforeSceneLoad);
                if (!s_Initialized) BuildFirstScene();
                s_Initialized = true;
                RunInit(methods, RuntimeInitializeLoadType.AfterSceneLoad);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(prev);
            }
        }

        static void RunInit(List<(MethodInfo m, RuntimeInitializeLoadType t)> methods, RuntimeInitializeLoadType which)
        {
            foreach (var (m, t) in methods)
            {
                if (t != which) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void BuildFirstScene()
        {
            var cam = new GameObject("Main Camera");
            cam.m_Tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();
            cam.transform.position = new Vector3(0f, 1f, -10f);
            var light = new GameObject("Directional Light");
            var l = light.AddComponent<Light>();
            l.type = LightType.Directional;
            light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        }

        static void EnsureContext()
        {
            if (s_Context == null) s_Context = new MainThreadContext(Thread.CurrentThread.ManagedThreadId);
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        // ---- registration (called by MonoBehaviour) ----

        internal static void Register(MonoBehaviour mb)
        {
            // sorted by [DefaultExecutionOrder], then by creation
            int i = s_Behaviours.Count;
            while (i > 0)
            {
                var o = s_Behaviours[i - 1];
                if (o.m_Cb.Order < mb.m_Cb.Order || (o.m_Cb.Order == mb.m_Cb.Order && o.m_Seq < mb.m_Seq)) break;
                i--;
            }
            s_Behaviours.Insert(i, mb);
        }

        internal static void Unregister(MonoBehaviour mb)
        {
            s_Behaviours.Remove(mb);
            s_StartQueue.Remove(mb);
        }

        internal static void QueueStart(MonoBehaviour mb)
        {
            if (mb.m_StartQueued || mb.m_Started) return;
            mb.m_StartQueued = true;
            s_StartQueue.Add(mb);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyQueued) return;
            if (delay <= 0f) obj.m_DestroyQueued = true;
            s_Destroy.Add((obj, delay <= 0f ? float.NegativeInfinity : Time.time + delay));
        }

        internal static void Invoke(MonoBehaviour mb, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // ---- the frame ----

        // runs one frame now; the time step is the real time since the previous frame
        public static void RunFrame()
        {
            var prev = SynchronizationContext.Current;
            EnsureContext();
            try
            {
                double now = s_Clock.Elapsed.TotalSeconds;
                float delta = s_LastFrame < 0 ? 1f / FrameRate : (float)(now - s_LastFrame);
                s_LastFrame = now;
                Time.Advance(delta);

                Event input = null;
                try { input = GuiHost.BeginFrame(); }
                catch (Exception e) { Debug.LogException(e); }

                // No fixed-timestep step runs in this frame, so FixedUpdate is never called, while
                // Unity runs FixedUpdate ahead of Update.
                RunStarts();
                foreach (var mb in s_Behaviours.ToArray())
                    if (mb.m_Cb.Update != null && Runs(mb)) Invoke(mb, mb.m_Cb.Update);

                s_Context.Pump();
                RunCoroutines();
                Animation.AdvanceAll(Time.deltaTime);
                RunStarts();

                foreach (var mb in s_Behaviours.ToArray())
                    if (mb.m_Cb.LateUpdate != null && Runs(mb)) Invoke(mb, mb.m_Cb.LateUpdate);

                RunGui(input);
                RunDestroys();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(prev);
            }
        }

        static bool Runs(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_Started && mb.m_Enabled && mb.m_GameObject.activeInHierarchy;

        static void RunStarts()
        {
            // Start for every behaviour enabled since the last start point, also those enabled by a Start
            for (int guard = 0; s_StartQueue.Count > 0 && guard < 100; guard++)
            {
                // in [DefaultExecutionOrder] order, then by creation
                var batch = s_StartQueue.OrderBy(b => b.m_Cb.Order).ThenBy(b => b.m_Seq).ToArray();
                s_StartQueue.Clear();
                foreach (var mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.m_Enabled || !mb.m_GameObject.activeInHierarchy) continue;
                    mb.m_Started = true;
                    var start = mb.m_Cb.Start;
                    if (start == null) continue;
                    try
                    {
                        object r = start.Invoke(mb, null);
                        if (r is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
                    }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        static void RunCoroutines()
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || mb.m_Coroutines.Count == 0) continue;
                foreach (var co in mb.m_Coroutines.ToArray())
                {
                    if (mb.m_Destroyed) break;
                    if (co.Ready()) co.Step();
                }
            }
        }

        static void RunGui(Event input)
        {
            var list = new List<MonoBehaviour>();
            foreach (var mb in s_Behaviours)
                if (mb.m_Cb.OnGUI != null && Runs(mb)) list.Add(mb);
            if (list.Count == 0) return;
            // lower GUI.depth is on top: it gets events first and is drawn last
            var front = list.OrderBy(b => b.m_GuiDepth).ThenByDescending(b => b.m_Seq).ToList();
            var back = Enumerable.Reverse(front).ToList();
            if (input != null)
            {
                GuiPass(NewEvent(EventType.Layout), front);
                GuiPass(input, front);
            }
            GuiPass(NewEvent(EventType.Layout), front);
            GuiPass(NewEvent(EventType.Repaint), back);
        }

        static Event NewEvent(EventType type)
        {
            var e = new Event();
            e.type = type;
            return e;
        }

        static void GuiPass(Event e, List<MonoBehaviour> order)
        {
            try { GuiHost.BeginPass(e); }
            catch (Exception ex) { Debug.LogException(ex); return; }
            try
            {
                foreach (var mb in order)
                {
                    if (!Runs(mb)) continue;
                    try { GuiHost.BeginCall(); } catch (Exception ex) { Debug.LogException(ex); }
                    GUI.depth = mb.m_GuiDepth;
                    Invoke(mb, mb.m_Cb.OnGUI);
                    mb.m_GuiDepth = GUI.depth;
                    try { GuiHost.EndCall(); } catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            finally
            {
                try { GuiHost.EndPass(); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        static void RunDestroys()
        {
            if (s_Destroy.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            for (int i = 0; i < s_Destroy.Count; i++)
            {
                if (s_Destroy[i].at <= now) { due.Add(s_Destroy[i].obj); s_Destroy.RemoveAt(i); i--; }
            }
            foreach (var o in due)
                if (Object.IsAlive(o)) o.DestroyNow();
        }

        // ---- pacing and commands ----

        // waits until the next frame is due (FrameRate per second), then runs it
        public static void RunPacedFrame()
        {
            double now = s_Clock.Elapsed.TotalSeconds;
            if (s_NextFrameDue > now) Thread.Sleep(TimeSpan.FromSeconds(s_NextFrameDue - now));
            now = s_Clock.Elapsed.TotalSeconds;
            s_NextFrameDue = Math.Max(s_NextFrameDue + 1.0 / FrameRate, now);
            RunFrame();
        }

        // runs paced frames for the given real time
        public static void RunFor(float seconds)
        {
            double end = s_Clock.Elapsed.TotalSeconds + seconds;
            do RunPacedFrame();
            while (s_Clock.Elapsed.TotalSeconds < end && !QuitRequested);
        }

        // one typed command: gui | wait SECONDS | quit | an input command (then frames run until
        // the input is used up, plus one); the answer is text for the console ("" when none)
        public static string Command(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return "";
            string verb = line.Split(' ')[0];
            switch (verb)
            {
                case "gui":
                    string dump = GuiHost.Dump();
                    return dump.Length > 0 ? dump : "(no controls)";
                case "quit":
                    RequestQuit();
                    return "";
                case "wait":
                    if (line.Length > 4 && float.TryParse(line.Substring(4).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float s) && s >= 0f)
                    {
                        RunFor(s);
                        return "";
                    }
                    return "error: wait SECONDS";
            }
            bool known;
            try { known = GuiHost.Command(line); }
            catch (Exception e) { return "error: " + e.Message; }
            if (!known) return "error: unknown command: " + line;
            for (int guard = 0; !GuiHost.Idle && guard < 100000 && !QuitRequested; guard++) RunPacedFrame();
            RunPacedFrame();
            return "";
        }

        // end of the player: OnApplicationQuit for every behaviour, prefs saved, every object destroyed
        public static void Shutdown()
        {
            if (s_ShutDown) return;
            s_ShutDown = true;
            var prev = SynchronizationContext.Current;
            EnsureContext();
            try
            {
                foreach (var mb in s_Behaviours.ToArray())
                    if (!mb.m_Destroyed) Invoke(mb, mb.m_Cb.OnApplicationQuit);
                try { PlayerPrefs.SaveIfChanged(); } catch (Exception e) { Debug.LogException(e); }
                Scene.DestroyAll();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(prev);
            }
        }
    }
}
