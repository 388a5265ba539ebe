// Stand-in for the game engine (UnityEngine) and its text package (TMPro): only what HideName and the
// stand-in game call, as plain objects with no rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object { public string name; }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();
        private bool active = true;
        public GameObject(string name = "GameObject") { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, only the flag changes here; components get no OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => active = value;
        /// <summary>Adds a component and sends it Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Awake is sent even when the object is inactive, unlike Unity, and OnEnable and Start
            // are never sent.
            component.SendMessage("Awake");
            return component;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public void SendMessage(string method) { foreach (var component in components.ToArray()) component.SendMessage(method); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        /// <summary>Calls a message method such as Awake, Update or OnDestroy, private ones included.</summary>
        public void SendMessage(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new();
        public Vector3 position;
        public Transform parent { get; private set; }
        public void SetParent(Transform value) { parent?.children.Remove(this); parent = value; value?.children.Add(this); }
        /// <summary>
        /// This stub matches direct children by exact name only, while Unity's Find also takes
        /// paths such as "a/b".
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            // Unity also parses #RGB, #RGBA and colour names such as "red"; this stub returns
            // false for those.
            if (text == null || text.Length is not (7 or 9) || text[0] != '#' || !uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (text.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
        public static string ToHtmlStringRGB(Color c) => ((int)MathF.Round(c.r * 255)).ToString("X2") + ((int)MathF.Round(c.g * 255)).ToString("X2") + ((int)MathF.Round(c.b * 255)).ToString("X2");
    }

    /// <summary>The frame clock; the host advances it each frame.</summary>
    public static class Time { public static float unscaledTime { get; set; } }

    public enum KeyCode { None, Tab, Return }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
        public bool richText = true;
    }

    public class TMP_InputField : UnityEngine.Component
    {
        public string text = "";
        /// <summary>
        /// This is a settable field here, while TextMeshPro's isFocused is read-only.
        /// </summary>
        public bool isFocused;
    }
}
