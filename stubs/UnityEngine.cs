// Stand-in for UnityEngine and UnityEngine.UI (the engine is not rebuilt): plain objects with names,
// a transform tree that Find walks by path, components, colours, vectors, and JsonUtility handed on to
// System.Text.Json. Written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";
        /// <summary>
        /// Unity also gives false for a destroyed object; this stub checks only for null.
        /// </summary>
        public static implicit operator bool(Object value) => value is not null;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private readonly List<Transform> children = new();
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored; Unity keeps the world position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Walks the children by a '/'-separated path of names.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class CanvasRenderer : Component { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();
        public Transform transform { get; }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            var transformType = componentTypes.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (var type in componentTypes.Where(t => t != transformType)) AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            // Copied once, unlike Unity, where a component's name is its GameObject's name, so
            // later renames do not reach it.
            component.name = name;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public sealed class Sprite : Object { }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    /// <summary>Serializes public fields, as Unity's serializer does.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
        /// <summary>
        /// Public properties are written too, unlike Unity's JsonUtility, which skips them.
        /// </summary>
        public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool preserveAspect { get; set; }
        public bool raycastTarget { get; set; } = true;
    }
}
