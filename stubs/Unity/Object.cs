// Stands in for the Unity engine (UnityEngine.Object, GameObject, Component, MonoBehaviour).
// A plain stand-in written from how the game's scripts call it; EngineHost (Engine.cs) drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public string name
        {
            get { return this is Component c ? c.gameObject.name : _name; }
            set
            {
                if (this is Component c) c.gameObject.name = value;
                else _name = value;
            }
        }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>
        /// A destroyed object's Equals(null) gives false here, because only references are
        /// compared. Unity gives true there, the same answer as its == operator.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Cloner.Instantiate(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Cloner.Instantiate(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Cloner.Instantiate(original, parent, true, position, rotation);
        }

        /// <summary>Takes effect at the end of the frame, or t seconds (scaled) later.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            lock (EngineHost.gate) EngineHost.destroyQueue.Add((obj, t > 0f ? Time.time + t : -1f));
        }

        public static void DestroyImmediate(Object obj)
        {
            EngineHost.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var t = go.transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.keep = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object => EngineHost.Find<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => EngineHost.Find<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => EngineHost.Find<T>(false).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
    }

    /// <summary>
    /// Awake, OnEnable, Start, Update, OnDisable and OnDestroy are found by name (any access,
    /// void or async void; Start may return IEnumerator and then runs as a coroutine).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool isOn;
        internal bool started;

        private static readonly Dictionary<(Type, string), MethodInfo> _hooks = new Dictionary<(Type, string), MethodInfo>();

        internal void Call(string hook)
        {
            MethodInfo m;
            var key = (GetType(), hook);
            lock (_hooks)
            {
                if (!_hooks.TryGetValue(key, out m))
                {
                    for (var t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        m = t.GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    _hooks[key] = m;
                }
            }
            if (m == null) return;
            try
            {
                var result = m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            lock (EngineHost.gate) EngineHost.coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine?.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in EngineHost.Coroutines().Where(c => c.owner == this && c.root == routine)) co.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var co in EngineHost.Coroutines().Where(c => c.owner == this)) co.Stop();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        internal bool asset;
        internal bool keep;

        public GameObject(string name)
        {
            this.name = name;
            tag = "Untagged";
            transform = Attach(new Transform());
            lock (EngineHost.gate) EngineHost.objects.Add(this);
        }

        public Transform transform { get; private set; }
        public string tag { get; set; }
        public bool activeSelf => selfActive;

        public bool activeInHierarchy => !destroyed && selfActive && !IsAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool IsAsset => asset || (transform.parent != null && transform.parent.gameObject.IsAsset);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            EngineHost.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (c is MonoBehaviour mb) EngineHost.Sync(mb);
            return c;
        }

        internal T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            if (c is RectTransform rt && transform != null)
            {
                UseRectTransform(rt);
                return (T)(Component)transform;
            }
            if (c is Transform t)
            {
                components.Insert(0, t);
                return c;
            }
            if (c is IRectUI) UseRectTransform();
            components.Add(c);
            return c;
        }

        /// <summary>UI objects get a RectTransform in place of the plain Transform, as in Unity.</summary>
        private void UseRectTransform(RectTransform rt = null)
        {
            var old = transform;
            if (old is RectTransform) return;
            rt = rt ?? new RectTransform();
            rt.gameObject = this;
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            rt.children.AddRange(old.children);
            foreach (var child in rt.children) child.parentT = rt;
            components[components.IndexOf(old)] = rt;
            transform = rt;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }
            return default;
        }

        /// <summary>Looks at this object, then depth first at its children, skipping inactive children.</summary>
        public T GetComponentInChildren<T>()
        {
            var c = GetComponent<T>();
            if (c != null) return c;
            foreach (var child in transform.children)
            {
                if (!child.gameObject.selfActive) continue;
                c = child.gameObject.GetComponentInChildren<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (var child in transform.children.ToList())
            {
                foreach (var go in child.gameObject.Tree()) yield return go;
            }
        }
    }

    /// <summary>Components that make their object a UI object (with a RectTransform).</summary>
    internal interface IRectUI
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        internal Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.position + parentT.rotation * Vector3.Scale(parentT.lossyScale, localPosition); }
            set { localPosition = parentT == null ? value : Unscale(parentT.rotation.inverse * (value - parentT.position), parentT.lossyScale); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : parentT.rotation.inverse * value; }
        }

        private static Vector3 Unscale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public Transform parent
        {
            get { return parentT; }
            set { SetParent(value); }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = p == null ? scale : Unscale(scale, p.lossyScale);
            }
            EngineHost.SyncTree(gameObject);
        }

        public void SetAsFirstSibling()
        {
            // An object with no parent is left where it is here, unlike Unity, which moves it to
            // the front of its scene's root objects.
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(0, this);
        }

        /// <summary>
        /// This walks a copy of the children taken at the call, so reparenting inside the loop
        /// neither skips nor repeats a child. Unity's enumerator reads the live child list by
        /// index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    /// <summary>
    /// anchoredPosition is the x/y of localPosition; rect is sizeDelta plus the anchor spread of
    /// the parent's rect.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// In Unity, anchoredPosition is measured from the anchor reference point in the parent's
        /// rect, so it equals localPosition only when that point sits on the parent's pivot. This
        /// stub always reads and writes localPosition directly.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        /// <summary>
        /// Both offsets are taken from anchoredPosition, sizeDelta and pivot only, and anchors are
        /// ignored. In Unity, offsetMin is measured from the anchorMin corner. Example with
        /// sizeDelta 100×100, pivot 0.5 and position (0,0): offsetMin is (-50,-50) and offsetMax is
        /// (50,50). Setting offsetMin to (-60,-50) gives sizeDelta 110×100 and anchoredPosition
        /// (-5,0).
        /// </summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
            set
            {
                var max = offsetMax;
                sizeDelta = new Vector2(max.x - value.x, max.y - value.y);
                anchoredPosition = new Vector2(value.x + sizeDelta.x * pivot.x, value.y + sizeDelta.y * pivot.y);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y)); }
            set
            {
                var min = offsetMin;
                sizeDelta = new Vector2(value.x - min.x, value.y - min.y);
                anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
            }
        }

        public Rect rect
        {
            get
            {
                var parentRect = (parentT as RectTransform)?.rect ?? new Rect(0f, 0f, 0f, 0f);
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentRect.width;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentRect.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad,
        BeforeSceneLoad
    }

    /// <summary>EngineHost.Install calls such static methods once per process.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is ignored here, unlike Unity, which uses it to run the method either
        /// before or after the first scene loads.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }

    public class YieldInstruction
    {
        internal virtual bool KeepWaiting => false;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool isDone;
        internal override bool KeepWaiting => !isDone;
    }

    /// <summary>A running coroutine: a stack of enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private int _frame;
        private float _until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            _stack.Push(root);
        }

        internal override bool KeepWaiting => !done;

        internal bool Ready
        {
            get
            {
                if (_wait is WaitForSeconds) return Time.time >= _until;
                if (_wait is YieldInstruction y) return !y.KeepWaiting;
                return EngineHost.frame > _frame;
            }
        }

        internal void Stop()
        {
            done = true;
        }

        internal void Advance()
        {
            while (!done && _stack.Count > 0)
            {
                var e = _stack.Peek();
                bool more;
                try
                {
                    more = e.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.ToString());
                    done = true;
                    return;
                }
                if (done) return;
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                if (e.Current is IEnumerator inner)
                {
                    _stack.Push(inner);
                    continue;
                }
                _wait = e.Current;
                _frame = EngineHost.frame;
                if (_wait is WaitForSeconds w) _until = Time.time + w.seconds;
                return;
            }
            done = true;
        }
    }
}
