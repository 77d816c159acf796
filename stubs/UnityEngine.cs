// Plain stand-in for the Unity engine (UnityEngine.dll), which is a host and is not rebuilt: the
// object model the plugin relies on (components, Awake, Instantiate, Destroy, a destroyed object
// == null, LateUpdate once a frame) and plain colours, materials and sprites. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public string name;

        private static bool IsNull(Object item) => ReferenceEquals(item, null) || item.destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object item) => !IsNull(item);
        public override bool Equals(object other) => other is Object item ? this == item : IsNull(this) && other == null;
        public override int GetHashCode() => base.GetHashCode();

        // Clones the component's whole GameObject and returns the clone's matching component.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unlike Unity, the copy keeps the original's name with no "(Clone)" suffix and no
            // Awake runs on its components; Unity renames the clone and wakes its behaviours.
            if (original is GameObject gameObject)
                return (T)(Object)gameObject.Clone(null);
            var component = original as Component;
            var map = new Dictionary<Object, Object>();
            component.gameObject.Clone(map);
            return (T)map[component];
        }

        // The components of type T on active objects.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(obj => obj.activeSelf).SelectMany(obj => obj.components.OfType<T>()).ToArray();

        /// <summary>
        /// Unlike Unity, which destroys at the end of the current frame, this stub destroys at
        /// once, so the object already equals null straight after the call.
        /// </summary>
        public static void Destroy(Object item)
        {
            if (IsNull(item))
                return;
            item.destroyed = true;
            if (item is GameObject gameObject)
            {
                GameObject.live.Remove(gameObject);
                foreach (Component component in gameObject.components.ToArray())
                    Destroy(component);
            }
            else if (item is Component component)
            {
                component.gameObject.components.Remove(component);
                Message(component, "OnDestroy");
            }
        }

        internal static void Message(Component component, string method)
        {
            if (component is MonoBehaviour)
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, null);
        }

        internal Object Copy() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order, so the frame can reach their behaviours.
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal List<Component> components = new List<Component>();

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf;
        public Transform transform => GetComponent<Transform>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            live.Add(this);
        }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in Unity, Awake runs as soon as the component is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake runs here even when the object is inactive; Unity waits until the object
            // becomes active.
            Message(component, "Awake");
            return component;
        }

        // Also finds interfaces, as Unity does.
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal GameObject Clone(Dictionary<Object, Object> map)
        {
            map = map ?? new Dictionary<Object, Object>();
            var copy = (GameObject)Copy();
            copy.components = components.Select(component => (Component)component.Copy()).ToList();
            map[this] = copy;
            for (int i = 0; i < components.Count; i++)
                map[components[i]] = copy.components[i];
            // References inside the object point at the clone's own parts, as in Unity.
            foreach (Component component in copy.components)
                for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped))
                            field.SetValue(component, mapped);
            live.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        // Includes the object itself; the stand-in's objects have no children.
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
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

        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors;

        public Material(Dictionary<string, Color> colors) { this.colors = colors; }
        public Material(Material source) : this(new Dictionary<string, Color>(source.colors)) { }

        public bool HasProperty(string property) => colors.ContainsKey(property);
        public Color GetColor(string property) => colors[property];
        public void SetColor(string property, Color value) { colors[property] = value; }
    }

    public sealed class Sprite : Object
    {
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public int sortingLayerID;
        public int sortingOrder;

        /// <summary>
        /// Unity's getter hands back a per-renderer copy of the shared material on first use; this
        /// stub returns the shared material itself, with no copy.
        /// </summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public Sprite sprite;
    }
}
