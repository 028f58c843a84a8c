// Stand-in for the Unity engine (UnityEngine, .UI, .SceneManagement, .Rendering, .Events, TMPro):
// the types and members the plug-in and the game stand-in call, plus the engine's own part that a
// host drives (PlayerLoop.RunFrame, Input.SetKey). Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity engine in plain C#. Every GameObject made or copied joins the static
    /// GameObject.All list, which FindObjectsByType, GameObject.Find and the scene's root query
    /// read. PlayerLoop.RunFrame advances Time, calls Update by reflection through
    /// Component.CallMessage and then clears the per-frame Input state, so keys set between frames
    /// count as down for exactly one frame. Instantiate copies a whole tree through CopyTree,
    /// collects old-to-new pairs in a map, repoints the copied components' fields at the copies and
    /// only then calls Awake, so Awake sees the remapped references.
    /// </summary>
    public enum KeyCode { None, E, H, Keypad0, Mouse0 }

    public enum FindObjectsSortMode { None }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        /// <summary>
        /// Approximate, as Unity's: equal when the difference is shorter than about 1e-5.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Turns about z, then x, then y, as Unity's Euler.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AxisAngle(new Vector3(0f, 1f, 0f), y) * AxisAngle(new Vector3(1f, 0f, 0f), x) * AxisAngle(new Vector3(0f, 0f, 1f), z);
        }

        private static Quaternion AxisAngle(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// Input as the host sets it: keys held and the mouse. A key counts as down on the frame it
    /// was pressed; the scroll delta lasts one frame.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> downThisFrame = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => downThisFrame.Contains(key);

        /// <summary>
        /// Host part: presses or releases a key.
        /// </summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key))
            {
                downThisFrame.Add(key);
            }
            else if (!pressed)
            {
                held.Remove(key);
            }
        }

        internal static void EndFrame()
        {
            downThisFrame.Clear();
            mouseScrollDelta = new Vector2(0f, 0f);
        }
    }

    /// <summary>
    /// Host part: Unity's frame loop. Each frame advances Time and calls Update on every live,
    /// active MonoBehaviour.
    /// </summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                {
                    // Only Update is sent here; unlike Unity, the stub never calls Start,
                    // LateUpdate, FixedUpdate, OnEnable or OnDisable, and there is no
                    // per-component enabled flag to skip.
                    behaviour.CallMessage("Update");
                }
            }
            Input.EndFrame();
        }

        public static void RunSeconds(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime)
            {
                RunFrame(deltaTime);
            }
        }
    }

    public static class RenderSettings
    {
        public static float fogDensity { get; set; }
    }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        /// <summary>
        /// A destroyed Object equals null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Copy(original, null, (position, rotation));

        /// <summary>
        /// Copies the GameObject (or the component's GameObject) with its children and components,
        /// named "(Clone)", places it, then wakes the copy's components if it is active.
        /// </summary>
        private static T Copy<T>(T original, Transform parent, (Vector3 position, Quaternion rotation)? pose) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = source.CopyTree(map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent);
            if (pose.HasValue)
            {
                copy.transform.position = pose.Value.position;
                copy.transform.rotation = pose.Value.rotation;
            }
            foreach (object o in map.Values.ToArray())
            {
                if (o is Component component && !(component is Transform))
                {
                    GameObject.RemapFields(component, map);
                }
            }
            copy.WakeIfActive();
            return (T)map[original];
        }

        /// <summary>
        /// Destruction happens at once, unlike Unity, which defers Destroy until after the current
        /// Update loop, so code after this call already sees the object equal to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component component && !component.destroyed)
            {
                component.gameObject.RemoveComponent(component);
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.activeInHierarchy)
                {
                    result.AddRange(go.components.OfType<T>());
                    if (go is T self)
                    {
                        result.Add(self);
                    }
                }
            }
            return result.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>
        /// A component's name is its GameObject's.
        /// </summary>
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Calls a Unity message (Awake, Update, OnDestroy) by name, whatever its visibility.
        /// </summary>
        internal void CallMessage(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent => parentTransform;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Keeps the local position and rotation, so the object moves with its new parent.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            // Unity's one-argument SetParent keeps the world position and adjusts the local
            // values, so an object moved under a turned or shifted parent lands elsewhere in this
            // stub than in Unity.
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Insert(index, this);
            }
        }

        /// <summary>
        /// Finds a child by name, or a descendant by a '/' path.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Width and height on the screen, centred on position (a screen-space canvas).
        /// </summary>
        public Vector2 sizeDelta { get; set; }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Vector3 centre = rect.position;
            return Math.Abs(screenPoint.x - centre.x) <= rect.sizeDelta.x / 2f && Math.Abs(screenPoint.y - centre.y) <= rect.sizeDelta.y / 2f;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>
        /// With no arguments the object is named "GameObject" here, while Unity's parameterless
        /// constructor names it "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject", params Type[] componentTypes)
        {
            this.name = name;
            Type transformType = componentTypes.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            All.Add(this);
            foreach (Type t in componentTypes.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(t);
            }
        }

        private GameObject(GameObject source)
        {
            name = source.name;
            layer = source.layer;
            active = source.active;
            All.Add(this);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Components whose object becomes active for the first time are woken then.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            WakeIfActive();
        }

        internal void WakeIfActive()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (Component c in components.ToArray())
            {
                if (!c.awoken)
                {
                    c.awoken = true;
                    c.CallMessage("Awake");
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.WakeIfActive();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (transform != null && activeInHierarchy)
            {
                component.awoken = true;
                component.CallMessage("Awake");
            }
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (component.awoken)
            {
                component.CallMessage("OnDestroy");
            }
            component.destroyed = true;
            components.Remove(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        private void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            result.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectInChildren(result, includeInactive);
            }
        }

        /// <summary>
        /// Finds an active object by name, or by a '/' path from a root object.
        /// </summary>
        public static GameObject Find(string path)
        {
            string[] parts = path.Split(new[] { '/' }, 2);
            // A name without '/' is matched only against root objects, unlike Unity, whose
            // GameObject.Find also returns an active child with that name anywhere in the
            // hierarchy.
            foreach (GameObject root in All.Where(g => g.transform.parent == null && g.name == parts[0]))
            {
                Transform found = parts.Length == 1 ? root.transform : root.transform.Find(parts[1]);
                if (found != null && found.gameObject.activeInHierarchy)
                {
                    return found.gameObject;
                }
            }
            return null;
        }

        internal GameObject CopyTree(Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(this);
            map[this] = copy;
            foreach (Component c in components)
            {
                Component cc = c is Transform ? (Component)Activator.CreateInstance(c.GetType()) : (Component)c.MemberwiseCopy();
                cc.gameObject = copy;
                cc.awoken = false;
                copy.components.Add(cc);
                map[c] = cc;
                if (cc is Transform t)
                {
                    copy.transform = t;
                    t.localPosition = transform.localPosition;
                    t.localRotation = transform.localRotation;
                    if (t is RectTransform rect)
                    {
                        rect.sizeDelta = ((RectTransform)transform).sizeDelta;
                    }
                }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Points references into the copied tree at the copies, and gives the copy its own lists,
        /// arrays and events.
        /// </summary>
        internal static void RemapFields(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    if (value != null && !field.IsInitOnly && !field.FieldType.IsValueType && !(value is string) && !(value is Delegate))
                    {
                        field.SetValue(target, RemapValue(value, map));
                    }
                }
            }
        }

        private static object RemapValue(object value, Dictionary<object, object> map)
        {
            if (map.TryGetValue(value, out object mapped))
            {
                return mapped;
            }
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    object item = copy.GetValue(i);
                    if (item != null)
                    {
                        copy.SetValue(RemapValue(item, map), i);
                    }
                }
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                {
                    copy.Add(item == null ? null : RemapValue(item, map));
                }
                return copy;
            }
            if (value is Events.UnityEvent unityEvent)
            {
                return unityEvent.Copy();
            }
            // Serializable data classes are copied with the object, as Unity's serialization does.
            if (value.GetType().IsDefined(typeof(SerializableAttribute), false) && value.GetType().Assembly == typeof(GameObject).Assembly && !(value is Object))
            {
                object copy = value.MemberwiseCopy();
                map[value] = copy;
                RemapFields(copy, map);
                return copy;
            }
            return value;
        }

        internal void DestroyTree()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in components.ToArray())
            {
                RemoveComponent(c);
            }
            transform.SetParent(null);
            destroyed = true;
            All.Remove(this);
        }
    }

    internal static class CopyExtensions
    {
        private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static object MemberwiseCopy(this object o) => Clone.Invoke(o, null);
    }

    public static class LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle"
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    /// <summary>
    /// A collider is a point at its object's position.
    /// </summary>
    public class Collider : Component
    {
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        /// <summary>
        /// Unity tests against the collider's shape; here a collider is hit only when its object's
        /// position lies within the radius.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => (layerMask & (1 << c.gameObject.layer)) != 0 && (c.transform.position - position).sqrMagnitude <= radius * radius)
                .ToArray();
        }
    }

    public class Rigidbody : Component
    {
    }

    public class Joint : Component
    {
    }

    public class Light : Behaviour
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            floats = new Dictionary<string, float>(source.floats);
        }

        public Color color { get; set; } = Color.white;

        public void SetFloat(string propertyName, float value) => floats[propertyName] = value;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private bool ownsMaterial;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        /// <summary>
        /// The renderer's own copy of its shared material, made on first use.
        /// </summary>
        public Material material
        {
            get
            {
                if (!ownsMaterial && sharedMaterial != null)
                {
                    // The per-renderer copy keeps the source name, while Unity's instantiated
                    // material gets " (Instance)" added to its name.
                    sharedMaterial = new Material(sharedMaterial);
                    ownsMaterial = true;
                }
                return sharedMaterial;
            }
        }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
        private MinMaxCurve startLifetime = new MinMaxCurve(5f);
        private MinMaxCurve startSize = new MinMaxCurve(1f);
        private int maxParticles = 1000;
        private MinMaxCurve rateOverTime = new MinMaxCurve(10f);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }
        }

        /// <summary>
        /// Its setters write through to the particle system, as Unity's modules do.
        /// </summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => SceneManager.activeSceneName;

        public GameObject[] GetRootGameObjects() => GameObject.All.Where(g => g.transform.parent == null).ToArray();
    }

    public static class SceneManager
    {
        /// <summary>
        /// Host part: the name of the loaded scene.
        /// </summary>
        public static string activeSceneName = "start";

        public static Scene GetActiveScene() => new Scene();
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private List<Action> listeners = new List<Action>();

        public void AddListener(Action call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (Action call in listeners.ToArray())
            {
                call();
            }
        }

        internal UnityEvent Copy()
        {
            UnityEvent copy = (UnityEvent)this.MemberwiseCopy();
            copy.listeners = new List<Action>(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : Events.UnityEvent
        {
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
