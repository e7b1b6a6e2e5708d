// Stand-in for the Unity engine: the player loop, with the harness (EngineLoop) that starts and runs it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Drives the stand-in engine on one virtual clock. Each Frame: clock, input, Start/Update,
    /// coroutines, LateUpdate, OnGUI, pending destroys, a pending scene load. Exceptions thrown by
    /// messages and coroutines are logged and the frame goes on, as in Unity.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Live GameObjects and MonoBehaviours, in creation order.</summary>
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The data folder Resources.Load reads.</summary>
        public static string DataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Application.Quit was called; Frame and Run then do nothing.</summary>
        public static bool HasQuit { get; internal set; }

        /// <summary>
        /// A fresh world: every GameObject goes (without messages), pending destroys, scene load and
        /// quit are cleared, the screen mode and the asset cache are reset, PlayerPrefs are reloaded
        /// from the given persistent data folder (created if missing), input devices are reset. The
        /// clock keeps running.
        /// </summary>
        public static void Reset(string persistentDataPath)
        {
            foreach (var go in objects)
            {
                go.destroyed = true;
                foreach (var c in go.components) c.destroyed = true;
            }
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            SceneManager.Reset();
            HasQuit = false;
            Directory.CreateDirectory(persistentDataPath);
            Application.persistentDataPath = persistentDataPath;
            PlayerPrefs.Load();
            Resources.ClearCache();
            Screen.Reset();
            UnityEngine.InputSystem.InputSystem.ResetDevices();
        }

        /// <summary>
        /// What the engine does at startup: makes the named scene active and calls every
        /// [RuntimeInitializeOnLoadMethod(AfterSceneLoad)] static method of the loaded game
        /// assemblies (those that reference this engine).
        /// </summary>
        public static void LoadScene(string name)
        {
            SceneManager.Activate(name);
            foreach (var m in AfterSceneLoadMethods())
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        public static void Frame(float dt = 1f / 60f)
        {
            if (HasQuit) return;
            Time.Advance(dt);
            UnityEngine.InputSystem.InputSystem.BeginFrame();
            // Behaviours added during this frame start ticking next frame.
            var live = behaviours.ToArray();
            foreach (var b in live)
            {
                if (b.started || !Ticks(b)) continue;
                b.started = true;
                Send(b, "Start");
            }
            foreach (var b in live) if (b.started && Ticks(b)) Send(b, "Update");
            RunCoroutines();
            foreach (var b in live) if (b.started && Ticks(b)) Send(b, "LateUpdate");
            foreach (var b in live) if (b.started && Ticks(b)) Send(b, "OnGUI");
            ProcessDestroys();
            string next = SceneManager.TakePendingLoad();
            if (next != null) SwitchScene(next);
        }

        /// <summary>Runs frames until that much clock time has passed or the game quits.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            double end = Time.clock + seconds;
            while (!HasQuit && Time.clock < end - 1e-9) Frame(dt);
        }

        static bool Ticks(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Destroys every scene object except DontDestroyOnLoad ones, then raises sceneLoaded.</summary>
        static void SwitchScene(string name)
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) DestroyNow(go);
            ProcessDestroys();
            SceneManager.Activate(name);
            SceneManager.RaiseLoaded();
        }

        internal static void SendToAll(string message, params object[] args)
        {
            foreach (var b in behaviours.ToArray())
                if (b.awoken && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, message, args);
        }

        /// <summary>Calls the named message on b if its type (or a base type) declares one.</summary>
        internal static void Send(MonoBehaviour b, string message, params object[] args)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var m))
            {
                var parameters = args.Select(a => a.GetType()).ToArray();
                for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, parameters, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awake(MonoBehaviour b)
        {
            b.awoken = true;
            Send(b, "Awake");
        }

        /// <summary>go's activeInHierarchy changed: Awake what wakes, OnDisable what goes dark.</summary>
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.destroyed) continue;
                if (nowActive)
                {
                    if (!b.awoken) Awake(b);
                }
                else
                {
                    if (b.awoken && b.enabled) Send(b, "OnDisable");
                    StopCoroutines(b);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelfValue) ActiveChanged(child.gameObject, nowActive);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null) pendingDestroy.Add(obj);
        }

        static void ProcessDestroys()
        {
            // Destroys queued by OnDestroy are taken in the same pass.
            for (int i = 0; i < pendingDestroy.Count; i++) DestroyNow(pendingDestroy[i]);
            pendingDestroy.Clear();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) DestroyTree(go);
            else if (obj is Component c) DestroyComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>OnDisable on the live part of the subtree, then OnDestroy on all of it, then gone.</summary>
        static void DestroyTree(GameObject root)
        {
            var tree = new List<GameObject>();
            Collect(root, tree);
            foreach (var go in tree)
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour b && b.awoken && b.enabled && !b.destroyed) Send(b, "OnDisable");
            }
            foreach (var go in tree)
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour b && b.awoken && !b.destroyed) Send(b, "OnDestroy");
            foreach (var go in tree)
            {
                go.destroyed = true;
                foreach (var c in go.components)
                {
                    c.destroyed = true;
                    if (c is MonoBehaviour b) StopCoroutines(b);
                }
            }
            root.transform.Detach();
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void Collect(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (var child in go.transform.children) Collect(child.gameObject, tree);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.awoken && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                if (b.awoken) Send(b, "OnDestroy");
                StopCoroutines(b);
                behaviours.Remove(b);
            }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        static void StopCoroutines(MonoBehaviour b)
        {
            foreach (var c in coroutines)
                if (c.owner == (object)b) c.done = true;
        }

        /// <summary>Advances a coroutine to its next yield (or its end).</summary>
        internal static void Step(Coroutine c)
        {
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                c.done = true;
                return;
            }
            c.waitingFor = c.routine.Current;
            c.yieldFrame = Time.frameCount;
        }

        /// <summary>Resumes coroutines that yielded in an earlier frame and whose operation is done.</summary>
        static void RunCoroutines()
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || c.yieldFrame == Time.frameCount) continue;
                if (c.waitingFor is AsyncOperation op && !op.isDone) continue;
                Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static List<MethodInfo> AfterSceneLoadMethods()
        {
            var found = new List<MethodInfo>();
            foreach (var asm in GameAssemblies())
                foreach (var type in asm.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) found.Add(m);
                    }
            return found;
        }

        /// <summary>
        /// Loaded assemblies that reference this engine, and the ones they reference in turn (loaded
        /// here if need be), in name order.
        /// </summary>
        static IEnumerable<Assembly> GameAssemblies()
        {
            string engine = typeof(EngineLoop).Assembly.GetName().Name;
            var found = new SortedDictionary<string, Assembly>(StringComparer.Ordinal);
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                var asm = queue.Dequeue();
                if (asm.IsDynamic || found.ContainsKey(asm.GetName().Name)) continue;
                var refs = asm.GetReferencedAssemblies();
                if (!refs.Any(r => r.Name == engine)) continue;
                found[asm.GetName().Name] = asm;
                foreach (var r in refs)
                    if (r.Name != engine && !found.ContainsKey(r.Name)) queue.Enqueue(Assembly.Load(r));
            }
            return found.Values;
        }
    }
}
