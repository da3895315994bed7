// Stand-in for the Unity engine (UnityEngine): objects, the component life cycle, a frame loop,
// maths, meshes, materials, textures and renderers, as far as the plug-in and the game stand-in
// call them. Names and signatures follow Unity; Engine.Frame is the stand-in's own frame entry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity engine for a host that drives it frame by frame. It covers objects and
    /// their destroyed state, a GameObject tree that is cloned by copying serialised fields, and
    /// behaviours whose Awake, OnEnable, OnDisable and OnDestroy follow activation changes.
    /// Engine.Frame runs Start, Update and LateUpdate, then carries out the destroys that Destroy
    /// deferred. Input and Time change only inside Engine.Frame, so keys pressed by the host are
    /// seen during the next frame. Meshes, materials, textures and renderers only hold data and
    /// never draw.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        private static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, null, false, go => { go.transform.position = position; go.transform.rotation = rotation; });
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Clone(original, parent, worldPositionStays, null);
        }

        private static T Clone<T>(T original, Transform parent, bool worldStays, Action<GameObject> place) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An object that is neither a GameObject nor a component gets a shallow copy here,
                // so its arrays, lists and dictionaries stay shared with the original. A cloned
                // Material therefore changes the original's property values too, whereas Unity
                // copies the serialised data.
                var copy = (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) Cloning.CopyFields(from, (Component)pair.Value, map);
            clone.name = source.name + "(Clone)";
            if (parent) clone.transform.SetParent(parent, worldStays);
            else if (!worldStays) { clone.transform.localPosition = source.transform.position; clone.transform.localRotation = source.transform.rotation; }
            place?.Invoke(clone);
            GameObject.Register(clone);
            clone.Refresh();
            return (T)(original is GameObject ? clone : map[original]);
        }

        /// <summary>
        /// The delay t is ignored here: the object is destroyed at the end of the current
        /// Engine.Frame, whereas Unity waits t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) { if (obj) Engine.Later.Add(obj); }
        /// <summary>
        /// allowDestroyingAssets is ignored here; Unity refuses to destroy assets unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!obj) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
        /// <summary>
        /// A component passed here is ignored, whereas Unity keeps that component's GameObject.
        /// UnloadScene checks persistent on root objects only, so a marked child is still destroyed
        /// with its root.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.persistent = true; }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return GameObject.All.Where(g => g && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.components.OfType<T>()).Where(c => c).ToArray();
        }
    }

    internal static class Cloning
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Copies what Unity serialises: public and [SerializeField] fields, arrays, lists and
        // [Serializable] classes by value, references to objects of the cloned tree re-pointed.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(All))
                    if (Serialised(f)) f.SetValue(to, Copy(f.GetValue(from), map));
        }

        private static bool Serialised(FieldInfo f) =>
            !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) &&
            !typeof(Delegate).IsAssignableFrom(f.FieldType);

        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object clone) ? clone : o;
                case string _: return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) items.Add(Copy(item, map));
                    return items;
            }
            Type type = value.GetType();
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            object made = Activator.CreateInstance(type, true);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(All))
                    f.SetValue(made, Serialised(f) ? Copy(f.GetValue(value), map) : f.GetValue(made));
            return made;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool persistent;
        public Transform transform { get; private set; }
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Register(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        private GameObject(bool bare) { }

        internal static void Register(GameObject go)
        {
            All.Add(go);
            foreach (Transform child in go.transform.children) Register(child.gameObject);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            components.Add(c);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(false) { name = name, active = active, layer = layer };
            map[this] = copy;
            foreach (Component c in components)
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made;
            }
            copy.transform.CopyPlacement(transform);
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParentQuiet(copy.transform);
            return copy;
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Refresh();
        }

        // Runs Awake and OnEnable on behaviours that became active in the hierarchy, and
        // OnDisable on those that stopped being active, as Unity does after an activation change.
        internal void Refresh()
        {
            if (destroyed) return;
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.Sync();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b) b.Sync();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b) b.Retire();
            c.destroyed = true;
            components.Remove(c);
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components.ToArray()) if (c is Behaviour b) b.Retire();
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            transform.SetParentQuiet(null);
            All.Remove(this);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(GetComponents<T>());
                foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T own = t.gameObject.GetComponent<T>();
                if (own != null) return own;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive type gets the same two-vertex box mesh and a BoxCollider, and its
            // renderer has no material. Unity builds the matching mesh and collider for each type
            // and assigns its default material.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), vertices = new[] { new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, .5f, .5f) } };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = Vector3.one;
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool awake, on, started;
        public bool enabled { get => enabledSelf; set { enabledSelf = value; Sync(); } }
        public bool isActiveAndEnabled => on;

        internal void Sync()
        {
            if (destroyed || gameObject == null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awake) { awake = true; Engine.Send(this, "Awake"); }
            if (destroyed) return;
            bool want = active && enabledSelf;
            if (want == on) return;
            on = want;
            Engine.Send(this, want ? "OnEnable" : "OnDisable");
        }

        internal void Retire()
        {
            if (on) { on = false; Engine.Send(this, "OnDisable"); }
            if (awake) Engine.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets no Awake or OnEnable here, unlike Unity, which calls both on
        /// creation.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal virtual void CopyPlacement(Transform from)
        {
            localPosition = from.localPosition; localRotation = from.localRotation; localScale = from.localScale;
        }

        internal void SetParentQuiet(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }

        public void SetParent(Transform value) => SetParent(value, true);
        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 at = position; Quaternion turn = rotation;
            SetParentQuiet(value);
            if (worldPositionStays) { position = at; rotation = turn; }
            gameObject.Refresh();
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            set
            {
                if (parentTransform == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
                Vector3 s = parentTransform.lossyScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        internal override void CopyPlacement(Transform from)
        {
            base.CopyPlacement(from);
            if (from is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 max = offsetMax; Set(value, max); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 min = offsetMin; Set(min, value); }
        }
        private void Set(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }

        // The rectangle in local space, from the parent's rectangle, the anchors and the size.
        public Rect rect
        {
            get
            {
                Vector2 outer = parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(outer, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
    }

    // The stand-in's frame loop: the host calls Frame, which advances the clock, runs Update
    // then LateUpdate on every active behaviour, and then destroys what Destroy marked.
    public static class Engine
    {
        internal static readonly List<Object> Later = new List<Object>();
        /// <summary>The command line the player was started with; the host may set it.</summary>
        public static string[] CommandLine = Environment.GetCommandLineArgs();

        /// <summary>Loads an empty scene: every root object but those kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && go.transform.parent == null && !go.persistent) Object.DestroyImmediate(go);
            Later.Clear();
        }
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Behaviour target, string message)
        {
            if (!(target is MonoBehaviour)) return;
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = found;
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            Run("Update");
            Run("LateUpdate");
            Input.EndFrame();
            foreach (Object o in Later.ToArray()) Object.DestroyImmediate(o);
            Later.Clear();
        }

        /// <summary>Runs frames for the given number of seconds of game time.</summary>
        public static void Wait(float seconds)
        {
            for (int frames = (int)Math.Round(seconds * 60); frames > 0; frames--) Frame();
        }

        private static void Run(string message)
        {
            var behaviours = GameObject.All.ToArray().SelectMany(g => g.components.OfType<Behaviour>()).ToArray();
            foreach (Behaviour b in behaviours)
            {
                if (!b || !b.on) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); }
                if (b && b.on) Send(b, message);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble { get; private set; }
        internal static void Advance(float delta)
        {
            // deltaTime stays unscaled here; in Unity it is multiplied by timeScale, as time is.
            frameCount++; deltaTime = delta; time += delta * timeScale; unscaledTime += delta; realtimeSinceStartupAsDouble += delta;
        }
    }

    // Keys for the coming frame: the host presses keys and types text, which the next frame
    // reports as pressed this frame, as Unity's Input does.
    public static class Input
    {
        private static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        private static string typed = "";
        public static string inputString { get; private set; } = "";
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>Stand-in host entry: presses a key during the next frame.</summary>
        public static void Press(KeyCode key) => queued.Add(key);
        /// <summary>Stand-in host entry: types text during the next frame, pressing each letter's key.</summary>
        public static void Type(string text)
        {
            typed += text;
            foreach (char c in text)
                if (char.IsLetterOrDigit(c) && c < 128 && Enum.TryParse(char.IsDigit(c) ? "Alpha" + c : char.ToUpperInvariant(c).ToString(), out KeyCode key)) queued.Add(key);
        }
        internal static void BeginFrame() { down.Clear(); down.UnionWith(queued); queued.Clear(); inputString = typed; typed = ""; }
        internal static void EndFrame() { down.Clear(); inputString = ""; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Mouse0, Mouse1, LeftShift, LeftControl,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run, whereas Unity seeds its generator
        /// differently at each start.
        /// </summary>
        private static readonly System.Random source = new System.Random(1);
        public static float value => (float)source.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * value;
        public static Vector2 insideUnitCircle
        {
            get { double a = source.NextDouble() * 2 * Math.PI, r = Math.Sqrt(source.NextDouble()); return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r)); }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis / axis.magnitude;
            float half = angle * Mathf.PI / 360f, s = Mathf.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, Mathf.Cos(half));
        }
        // Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(p.x, p.y, p.z);
        }
        public override string ToString() => FormattableString.Invariant($"({x:0.###}, {y:0.###}, {z:0.###}, {w:0.###})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static bool operator ==(Color p, Color q) => p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a;
        public static bool operator !=(Color p, Color q) => !(p == q);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
        public override string ToString() => FormattableString.Invariant($"(x:{x:0.##}, y:{y:0.##}, width:{width:0.##}, height:{height:0.##})");
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        /// <summary>
        /// The body is empty here; Unity computes tangents from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    // Shaders know their properties: Standard has the metallic, emission and colour slots that
    // Valheim's materials use; the others have a main texture and colour only.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties = new HashSet<string>();
        public static Shader Find(string name)
        {
            if (known.TryGetValue(name, out Shader found)) return found;
            // Only these four names are known, and any other name gives null here even where Unity
            // would find the shader.
            string[] props = name switch
            {
                "Standard" or "Custom/Piece" => new[] { "_MainTex", "_Color", "_MetallicTex", "_Metallic", "_Glossiness", "_MetallicAlphaGloss", "_MetalColor", "_EmissionMap", "_EmissionColor" },
                "Sprites/Default" or "Unlit/Color" => new[] { "_MainTex", "_Color" },
                _ => null
            };
            if (props == null) return null;
            var shader = new Shader { name = name };
            shader.properties.UnionWith(props);
            return known[name] = shader;
        }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// The format, mip chain and linear flags are ignored, and no pixels are stored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header, as far as the stand-in needs the image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only a PNG's width and height are read, never its pixels, and JPG data returns false
            // here, while Unity decodes both formats.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        private void Put(string name, object value) { if (HasProperty(name)) values[name] = value; }
        private T Get<T>(string name) => values.TryGetValue(name, out object v) ? (T)v : default;
        public void SetTexture(string name, Texture value) => Put(name, value);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetFloat(string name, float value) => Put(name, value);
        public void SetColor(string name, Color value) => Put(name, value);
        public Color GetColor(string name) => Get<Color>(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            // Pivot, pixels per unit, extrude and mesh type are ignored; only the texture and
            // rectangle are kept.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true, enabled = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Collider : Component { public bool enabled = true; }
    public sealed class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public sealed class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }

    public sealed class LODGroup : Component
    {
        /// <summary>
        /// The body is empty here; Unity recomputes the group's bounds from its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public static class SystemInfo
    {
        // Unity's headless player reports no graphics device when started with -nographics.
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Engine.CommandLine.Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
