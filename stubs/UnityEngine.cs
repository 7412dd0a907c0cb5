/*
 * Stand-in for the Unity engine, which the game runs on and which is not here. It holds the plain
 * engine types the plug-in uses (objects, components, transforms, vectors, textures, materials)
 * and a frame loop, Engine.RunFrame, that does the engine's part: Awake when a behaviour becomes
 * active, Start once, Update, coroutine steps, LateUpdate, and OnDestroy on Destroy.
 */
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
        [NonSerialized] internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// A destroyed object compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return o != null;
        }

        /// <summary>
        /// Unity's Equals also treats a destroyed object as equal to null; this stub compares
        /// references only, so a destroyed object is unequal to null through Equals even though ==
        /// says it is null.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Copies the original's GameObject with its children; a component original returns the
        /// matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Engine.Clone(original, parent, null);
        }

        /// <summary>
        /// The rotation argument is ignored here, while Unity applies it to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Engine.Clone(original, null, position);
        }

        /// <summary>
        /// Destruction here happens at once, with OnDestroy sent during the call; Unity defers the
        /// destruction of the object until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                Engine.DestroyTree(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.DestroyComponent(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        /// <summary>
        /// The stand-in has a single scene that is never unloaded, so every object already
        /// survives; the object is only marked.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            target.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            // The Transform is not put in the components list, so GetComponent<Transform>() and
            // GetComponentsInChildren<Transform>() find nothing here, unlike Unity, where the
            // Transform is a component of its GameObject.
            transform = new Transform { gameObject = this };
            Engine.objects.Add(this);
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity; only Awake runs, when the object
        /// becomes active in the hierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            if (activeInHierarchy) Engine.AwakeTree(this);
        }

        internal void SetActiveWithoutAwake(bool value)
        {
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = AttachNew(type);
            if (activeInHierarchy && component is MonoBehaviour behaviour) Engine.Awake(behaviour);
            return component;
        }

        internal Component AttachNew(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match) return match;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        private T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Tree(this))
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                found.AddRange(go.components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject _gameObject;

        public GameObject gameObject
        {
            get { return _gameObject; }
            internal set { _gameObject = value; }
        }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;

        /// <summary>
        /// Setting the parent keeps the world position, as Unity's parent property does.
        /// </summary>
        public Transform parent
        {
            get { return _parent; }
            set
            {
                Vector3 world = position;
                SetParent(value);
                position = world;
            }
        }

        internal void SetParent(Transform value)
        {
            if (_parent != null) _parent.children.Remove(this);
            _parent = value;
            if (value != null) value.children.Add(this);
        }

        public Vector3 position
        {
            // The world position is the parent's plus the local one, with no rotation or scale
            // applied, unlike Unity.
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;

        /// <summary>
        /// Runs the routine up to its first yield now; each later step runs once a frame, after
        /// Update, while this behaviour's object is alive and active.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, the yielded value is ignored, so each yield waits exactly one frame,
            // nothing is returned that could stop the routine, and disabling the behaviour ends
            // the routine, where Unity keeps it running until the object is deactivated.
            if (routine.MoveNext()) Engine.coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public string sortingLayerName = "Default";
        public int sortingOrder;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0f, 0f); }
        }

        public static Vector2 operator *(Vector2 v, float d)
        {
            return new Vector2(v.x * d, v.y * d);
        }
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

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity
        {
            get { return new Quaternion { w = 1f }; }
        }
    }

    public static class Mathf
    {
        /// <summary>
        /// Rounds halves to the even neighbour, as Unity does.
        /// </summary>
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();

        public static float value
        {
            get { return (float)_random.NextDouble(); }
        }

        /// <summary>
        /// System.Random gives a different sequence from a seed than Unity's generator, so seeded
        /// runs do not reproduce Unity's values.
        /// </summary>
        public static void InitState(int seed)
        {
            _random = new System.Random(seed);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// There is no time scale in this stub, so unscaledTime is just the sum of the deltaTime of
        /// every frame run, not real time.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// The format and mip chain are ignored and no pixels are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Material : Object
    {
        internal Material()
        {
        }

        /// <summary>
        /// Unity copies the source's shader and all its properties; this stub copies only the name
        /// and the main texture.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
        }

        public Texture2D mainTexture { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Gives the texture the size stored in the PNG's header; false for data that is not a
        /// PNG. Pixels are not kept, since nothing here draws them.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity also decodes JPG data; this stub accepts only PNG.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            tex.width = ReadBigEndian(data, 16);
            tex.height = ReadBigEndian(data, 20);
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }

    /// <summary>
    /// The engine's side of the stand-in: the live objects, the frame loop and the copying that
    /// Instantiate does.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> coroutines =
            new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: Time moves on by deltaTime, then Start (once), Update, coroutine steps and
        /// LateUpdate run on the enabled behaviours of active objects, in execution order.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            List<MonoBehaviour> behaviours = objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>())
                .OrderBy(ExecutionOrder).ToList();
            foreach (MonoBehaviour b in behaviours)
            {
                if (Runs(b) && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (Runs(b)) Send(b, "Update");
            }
            foreach (KeyValuePair<MonoBehaviour, IEnumerator> routine in coroutines.ToList())
            {
                if (!Runs(routine.Key) || !routine.Value.MoveNext()) coroutines.Remove(routine);
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (Runs(b)) Send(b, "LateUpdate");
            }
        }

        private static bool Runs(MonoBehaviour b)
        {
            return b != null && b.enabled && b.gameObject.activeInHierarchy;
        }

        private static int ExecutionOrder(MonoBehaviour b)
        {
            var attribute = b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>();
            return attribute == null ? 0 : attribute.order;
        }

        /// <summary>
        /// Calls the named message method, public or private, declared on the behaviour's type or
        /// one of its bases.
        /// </summary>
        private static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            // DoNotWrapExceptions lets an exception from a message end the whole frame here; Unity
            // logs it and goes on to the next behaviour.
            method?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        internal static void AwakeTree(GameObject root)
        {
            foreach (GameObject go in Tree(root).Where(g => g.activeInHierarchy).ToList())
            {
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList()) Awake(b);
            }
        }

        internal static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.children.ToList())
            {
                foreach (GameObject go in Tree(child.gameObject)) yield return go;
            }
        }

        internal static void DestroyTree(GameObject root)
        {
            foreach (GameObject go in Tree(root).ToList())
            {
                foreach (Component component in go.components.ToList()) DestroyComponent(component);
                go.destroyed = true;
                go.transform.destroyed = true;
                objects.Remove(go);
            }
        }

        internal static void DestroyComponent(Component component)
        {
            if (component.destroyed) return;
            if (component is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
            component.destroyed = true;
        }

        internal static T Clone<T>(T original, Transform parent, Vector3? position) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent);
            if (position.HasValue) copy.transform.position = position.Value;
            foreach (KeyValuePair<object, object> pair in map.ToList())
            {
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, from.GetType(), map);
            }
            if (copy.activeInHierarchy) AwakeTree(copy);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActiveWithoutAwake(source.activeSelf);
            copy.hideFlags = source.hideFlags;
            copy.transform.localPosition = source.transform.localPosition;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components) map[component] = copy.AttachNew(component.GetType());
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Copies the fields declared from the given type down to, not including, Component.
        /// </summary>
        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue;
                    object value = field.GetValue(from);
                    if (Copyable(field.FieldType, value)) field.SetValue(to, CopyValue(value, map));
                }
            }
        }

        /// <summary>
        /// Values Unity's serialization carries over: Object references, plain values, arrays,
        /// lists and [Serializable] classes. Other classes (a dictionary, say) and delegates (event
        /// handlers) keep the copy's own fresh value.
        /// </summary>
        private static bool Copyable(Type type, object value)
        {
            if (value is Delegate) return false;
            if (value == null || type.IsValueType || value is string || value is Object || value is Array) return true;
            Type valueType = value.GetType();
            return (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>))
                || (valueType.IsSerializable && valueType.Namespace != "System" && !(valueType.Namespace ?? "").StartsWith("System."));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value.GetType().IsValueType) return value;
            if (value is Object obj) return map.TryGetValue(obj, out object mapped) ? mapped : obj;
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                map[value] = arrayCopy;
                for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                return arrayCopy;
            }
            if (value is IList list)
            {
                var listCopy = (IList)Activator.CreateInstance(value.GetType());
                map[value] = listCopy;
                foreach (object item in list) listCopy.Add(CopyValue(item, map));
                return listCopy;
            }
            object plainCopy = Activator.CreateInstance(value.GetType(), true);
            map[value] = plainCopy;
            CopyFields(value, plainCopy, value.GetType(), map);
            return plainCopy;
        }
    }
}
