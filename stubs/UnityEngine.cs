/*
 * Stand-in for the Unity engine, which can't run here. Objects that can be destroyed (and then
 * compare equal to null), game objects with components whose messages (Awake, OnEnable, Update,
 * OnDisable, OnDestroy) it calls, transforms, the maths types, textures and sprites. Nothing is
 * drawn: values are kept so they can be read back. Engine.Frame is the host's frame loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        bool destroyed;

        public Object() => Live.Add(this);

        public virtual string name { get; set; }

        /// <summary>
        /// This stub destroys at once and runs OnDisable and OnDestroy before returning. Unity only
        /// marks the object and destroys it later in the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
            Live.Remove(obj);
        }

        private protected virtual void OnDestroyed() { }

        static bool IsNull(Object obj) => obj is null || obj.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public Scene scene { get; } = SceneManager.GetActiveScene();
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            component.Call("Awake");
            // This stub calls Awake even when the game object is inactive. Unity delays Awake for
            // components on an inactive object until the object is first activated.
            if (component is Behaviour { enabled: true } && component != null && activeInHierarchy) component.Call("OnEnable");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// This stub only sends OnEnable or OnDisable to this object's own behaviours. Unity also
        /// sends them to the behaviours of active children, whose active state in the hierarchy
        /// changes too.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToArray())
                if (behaviour.enabled) behaviour.Call(value ? "OnEnable" : "OnDisable");
        }

        private protected override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (Component component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Visit(Transform node)
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) return;
                found.AddRange(node.gameObject.components.OfType<T>());
                foreach (Transform child in node.children) Visit(child);
            }
            Visit(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform node = transform; node != null; node = node.parent)
                if (includeInactive || node.gameObject.activeInHierarchy)
                    foreach (T component in node.gameObject.components.OfType<T>()) return component;
            return default;
        }

        /// <summary>Calls the message method of that name, as the engine does, if the class has one.</summary>
        internal void Call(string message)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        private protected override void OnDestroyed()
        {
            if (this is Behaviour { enabled: true } && gameObject.activeInHierarchy) Call("OnDisable");
            Call("OnDestroy");
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain value that does not depend on the
        /// parent. In Unity, a child's world position follows its parent's movement.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    /// <summary>
    /// These values are independent fields in this stub. In Unity, offsetMin, offsetMax, sizeDelta
    /// and anchoredPosition are linked, so setting one changes the others.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public class Collider2D : Behaviour { }

    /// <summary>Stand-in only: the host's frame loop. Advances the clock and calls Update on every active behaviour.</summary>
    public static class Engine
    {
        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (behaviour != null && behaviour.isActiveAndEnabled) behaviour.Call("Update");
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 center = center;
        public Vector3 extents => size * .5f;
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public static class ColorUtility
    {
        static readonly Dictionary<string, string> Named = new()
        {
            ["red"] = "#FF0000", ["cyan"] = "#00FFFF", ["blue"] = "#0000FF", ["darkblue"] = "#0000A0",
            ["lightblue"] = "#ADD8E6", ["purple"] = "#800080", ["yellow"] = "#FFFF00", ["lime"] = "#00FF00",
            ["fuchsia"] = "#FF00FF", ["white"] = "#FFFFFF", ["silver"] = "#C0C0C0", ["grey"] = "#808080",
            ["black"] = "#000000", ["orange"] = "#FFA500", ["brown"] = "#A52A2A", ["maroon"] = "#800000",
            ["green"] = "#008000", ["olive"] = "#808000", ["navy"] = "#000080", ["teal"] = "#008080",
            ["aqua"] = "#00FFFF", ["magenta"] = "#FF00FF",
        };

        /// <summary>Reads #RGB, #RGBA, #RRGGBB, #RRGGBBAA or a colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#' && !Named.TryGetValue(htmlString.ToLowerInvariant(), out htmlString)) return false;
            string digits = htmlString.Substring(1);
            if (digits.Length is 3 or 4) digits = string.Concat(digits.Select(digit => new string(digit, 2)));
            if (digits.Length == 6) digits += "FF";
            if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, null, out uint value)) return false;
            color = new Color((value >> 24) / 255f, (value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int RoundToInt(float value) => (int)MathF.Round(value);
        public static float Sqrt(float value) => MathF.Sqrt(value);
    }

    public class UnityException(string message) : Exception(message);

    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object { }

    public static class Resources
    {
        /// <summary>The engine's built-in resource of that name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Texture : Object
    {
        public int width { get; private protected set; }
        public int height { get; private protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) => Resize(width, height);

        void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>Sends the pixels to the graphics card; nothing is drawn here.</summary>
        public void Apply() { }

        /// <summary>Replaces size and pixels with a PNG or JPG; row 0 is the bottom, as in the engine.</summary>
        internal bool Load(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Resize(image.Width, image.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    SetPixel(x, y, new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f));
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and the pivot are ignored, so the sprite always covers the whole texture. Unity
        /// keeps the given rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active = new() { name = "Main" };

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// This stub switches scene at once and destroys no objects. Unity finishes loading in a
        /// later frame and destroys the old scene's objects unless they are kept across loads.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Scene previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
