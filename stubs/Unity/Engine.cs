// Stands in for the Unity engine's player loop (frame loop, time, coroutines, synchronization context,
// object copies, scene loading). A plain stand-in; nothing is drawn. EngineHost is the part a host drives.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// What a host calls to run the scripts: Install on the loop's thread, then Step (or Run,
    /// RunUntil) frame by frame.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly object gate = new object();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float due)> destroyQueue = new List<(Object, float)>();
        internal static int frame;
        private static EngineContext _context;
        private static bool _initializersRun;

        /// <summary>The last URL given to Application.OpenURL.</summary>
        public static string LastOpenedUrl { get; internal set; }

        /// <summary>
        /// Installs the engine's SynchronizationContext on the calling thread: async continuations
        /// of scripts are queued and run by Step on this thread. The first call also runs the
        /// [RuntimeInitializeOnLoadMethod] static methods.
        /// </summary>
        public static void Install()
        {
            _context = _context ?? new EngineContext();
            _context.thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(_context);
            if (_initializersRun) return;
            _initializersRun = true;
            foreach (var method in InitializerMethods())
            {
                try
                {
                    method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                }
            }
        }

        private static IEnumerable<MethodInfo> InitializerMethods()
        {
            var engine = typeof(Object).Assembly.GetName().Name;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            foreach (var asm in assemblies.ToList())
            {
                if (!asm.GetReferencedAssemblies().Any(r => r.Name == engine)) continue;
                foreach (var reference in asm.GetReferencedAssemblies())
                {
                    if (assemblies.Any(a => a.GetName().Name == reference.Name)) continue;
                    try
                    {
                        var loaded = Assembly.Load(reference);
                        if (loaded.GetReferencedAssemblies().Any(r => r.Name == engine)) assemblies.Add(loaded);
                    }
                    catch (Exception)
                    {
                        // An assembly that cannot be loaded has no initializers to run.
                    }
                }
            }
            var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            return assemblies
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == engine))
                .SelectMany(Types)
                .SelectMany(t => t.GetMethods(flags))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) && m.GetParameters().Length == 0)
                .ToList();
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// One frame: posted continuations, Start for behaviours not yet started, Update,
        /// coroutines, tweens, then the Destroys that are due.
        /// </summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            frame++;
            Time.Advance(deltaTime);
            _context?.Drain();
            foreach (var mb in Behaviours())
            {
                if (mb.isOn && !mb.started && !mb.destroyed)
                {
                    mb.started = true;
                    mb.Call("Start");
                }
            }
            foreach (var mb in Behaviours())
            {
                if (mb.isOn && mb.started && !mb.destroyed) mb.Call("Update");
            }
            foreach (var co in Coroutines())
            {
                if (co.owner == null) co.Stop();
                else if (!co.done && co.Ready) co.Advance();
            }
            lock (gate) coroutines.RemoveAll(c => c.done);
            DG.Tweening.DOTween.Update(Time.deltaTime);
            List<Object> due;
            lock (gate)
            {
                due = destroyQueue.Where(d => d.due < 0f || d.due <= Time.time).Select(d => d.obj).ToList();
                destroyQueue.RemoveAll(d => d.due < 0f || d.due <= Time.time);
            }
            foreach (var obj in due) DestroyNow(obj);
        }

        /// <summary>Steps at 1/60 s until that much frame time (unscaled) has passed.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f) Step(1f / 60f);
        }

        /// <summary>
        /// Steps at 1/60 s until done() holds. Gives up only when maxSeconds have passed both in
        /// frame time and on the clock (past the frame time it sleeps 1 ms a frame), so work on
        /// other threads (database, HTTP) gets real time to finish. Returns done().
        /// </summary>
        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            var clock = Stopwatch.StartNew();
            float elapsed = 0f;
            while (!done())
            {
                if (elapsed >= maxSeconds)
                {
                    if (clock.Elapsed.TotalSeconds >= maxSeconds) return done();
                    Thread.Sleep(1);
                }
                Step(1f / 60f);
                elapsed += 1f / 60f;
            }
            return true;
        }

        /// <summary>
        /// Makes go and its children an asset: out of the scene (no Awake, OnEnable, Start or
        /// Update; not found by the Find calls). Copies made with Instantiate are live.
        /// </summary>
        public static void MarkAsPrefab(GameObject go)
        {
            go.asset = true;
            SyncTree(go);
        }

        /// <summary>Raises Application.quitting.</summary>
        public static void Quit()
        {
            Application.RaiseQuitting();
        }

        /// <summary>
        /// Forgets every object (they then compare equal to null), scene loader, coroutine, tween
        /// and posted continuation, and resets Time.
        /// </summary>
        public static void Reset()
        {
            lock (gate)
            {
                foreach (var go in objects)
                {
                    go.destroyed = true;
                    foreach (var c in go.components) c.destroyed = true;
                }
                objects.Clear();
                coroutines.Clear();
                destroyQueue.Clear();
            }
            DG.Tweening.DOTween.Clear();
            _context?.Clear();
            SceneManager.loaders.Clear();
            Resources.cache.Clear();
            Time.Reset();
            frame = 0;
            LastOpenedUrl = null;
        }

        internal static List<Coroutine> Coroutines()
        {
            lock (gate) return coroutines.ToList();
        }

        internal static List<GameObject> Objects()
        {
            lock (gate) return objects.ToList();
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return Objects().SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).ToList();
        }

        internal static IEnumerable<T> Find<T>(bool all) where T : Object
        {
            foreach (var go in Objects())
            {
                if (go.destroyed || (!all && !go.activeInHierarchy)) continue;
                if (go is T found)
                {
                    yield return found;
                    continue;
                }
                foreach (var c in go.components.ToList())
                {
                    if (c is T t && !c.destroyed) yield return t;
                }
            }
        }

        /// <summary>Brings each behaviour of the tree in line with its object's active state.</summary>
        internal static void SyncTree(GameObject root)
        {
            foreach (var go in root.Tree().ToList())
            {
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) Sync(mb);
            }
        }

        /// <summary>Awake (once) and OnEnable when its object is live; OnDisable when it stops being.</summary>
        internal static void Sync(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            bool live = mb.gameObject.activeInHierarchy;
            if (live && !mb.isOn)
            {
                if (!mb.awoken)
                {
                    mb.awoken = true;
                    mb.Call("Awake");
                    if (mb.isOn || mb.destroyed || !mb.gameObject.activeInHierarchy) return;
                }
                mb.isOn = true;
                mb.Call("OnEnable");
            }
            else if (!live && mb.isOn)
            {
                TurnOff(mb);
            }
        }

        private static void TurnOff(MonoBehaviour mb)
        {
            foreach (var co in Coroutines().Where(c => c.owner == mb)) co.Stop();
            if (!mb.isOn) return;
            mb.isOn = false;
            mb.Call("OnDisable");
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                var tree = go.Tree().ToList();
                foreach (var g in tree)
                {
                    foreach (var mb in g.components.OfType<MonoBehaviour>().ToList()) TurnOff(mb);
                }
                foreach (var g in tree)
                {
                    foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                    {
                        if (mb.awoken && !mb.destroyed) mb.Call("OnDestroy");
                    }
                }
                go.transform.parentT?.children.Remove(go.transform);
                lock (gate)
                {
                    foreach (var g in tree)
                    {
                        g.destroyed = true;
                        foreach (var c in g.components) c.destroyed = true;
                        objects.Remove(g);
                    }
                }
            }
            else if (obj is Component c)
            {
                // Destroying a Transform is silently ignored in this stub, whereas Unity refuses
                // it and logs an error.
                if (c is Transform) return;
                if (c is MonoBehaviour mb)
                {
                    TurnOff(mb);
                    if (mb.awoken) mb.Call("OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else
            {
                obj.destroyed = true;
            }
        }
    }

    /// <summary>Queues posted continuations; Step runs those queued when the frame began.</summary>
    internal sealed class EngineContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal Thread thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Enqueue((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == thread)
            {
                d(state);
                return;
            }
            using (var finished = new ManualResetEventSlim())
            {
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        finished.Set();
                    }
                }, state);
                finished.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Drain()
        {
            int count = _queue.Count;
            while (count-- > 0 && _queue.TryDequeue(out var item))
            {
                try
                {
                    item.callback(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                }
            }
        }

        internal void Clear()
        {
            while (_queue.TryDequeue(out _))
            {
            }
        }
    }

    /// <summary>Copies a GameObject tree for Instantiate.</summary>
    internal static class Cloner
    {
        internal static T Instantiate<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and Components can be copied here; Unity's Instantiate also copies
            // other Objects such as ScriptableObjects.
            if (source == null) throw new ArgumentException($"Cannot instantiate {original.GetType().Name}.");
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            }
            if (parent != null)
            {
                copy.transform.parentT = parent;
                parent.children.Add(copy.transform);
            }
            if (placed)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            EngineHost.SyncTree(copy);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { tag = source.tag };
            go.selfActive = source.selfActive;
            map[source] = go;
            if (source.transform is RectTransform srcRect)
            {
                var rect = go.Attach(new RectTransform());
                rect.anchorMin = srcRect.anchorMin;
                rect.anchorMax = srcRect.anchorMax;
                rect.pivot = srcRect.pivot;
                rect.sizeDelta = srcRect.sizeDelta;
            }
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            map[source.transform] = go.transform;
            foreach (var c in source.components.ToList())
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            }
            foreach (var child in source.transform.children.ToList())
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentT = go.transform;
                go.transform.children.Add(childCopy.transform);
            }
            return go;
        }

        /// <summary>
        /// Scripts: public and [SerializeField] fields of plain values, object references, arrays
        /// and lists of those. Engine components: all their fields (other values shared).
        /// References into the copied tree point into the copy.
        /// </summary>
        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            bool engine = source.GetType().Assembly == typeof(Object).Assembly;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = source.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(flags))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    // Fields of other types, such as nested [Serializable] classes or lists of
                    // them, keep the fresh instance's defaults in this stub, while Unity's
                    // serialization copies them too.
                    if (!Plain(f.FieldType) && !engine) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map));
                }
            }
        }

        private static bool Simple(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t);

        private static bool Plain(Type t)
        {
            if (Simple(t)) return true;
            if (t.IsArray) return Simple(t.GetElementType());
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Simple(t.GetGenericArguments()[0]);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array array && Simple(array.GetType().GetElementType()))
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && Plain(value.GetType()))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            return value;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>The last frame's time, scaled by timeScale.</summary>
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>Scaled time since the start (or EngineHost.Reset).</summary>
        public static float time { get; private set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        internal static void Advance(float frameTime)
        {
            deltaTime = frameTime * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            deltaTime = 0f;
            time = 0f;
            timeScale = 1f;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> loaders = new Dictionary<string, Action>();

        /// <summary>Host API: the builder LoadScene calls for sceneName.</summary>
        public static void RegisterLoader(string sceneName, Action build)
        {
            loaders[sceneName] = build;
        }

        /// <summary>Destroys the scene's objects (not those kept by DontDestroyOnLoad, nor prefabs) and builds the named scene.</summary>
        public static void LoadScene(string sceneName)
        {
            // This stub destroys the old scene and builds the new one immediately within the call,
            // whereas Unity's LoadScene completes the load in the next frame.
            foreach (var go in EngineHost.Objects())
            {
                if (!go.destroyed && go.transform.parent == null && !go.keep && !go.asset) EngineHost.DestroyNow(go);
            }
            if (loaders.TryGetValue(sceneName, out var build)) build();
            else Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has no registered loader.");
        }
    }
}
