// Stand-in for the Unity engine (UnityEngine): objects, clocks, screen, input and GL drawing that
// SpaceXHud calls. Nothing is drawn: GL keeps each frame's triangles for the flight host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;
        /// <summary>A real copy, as Unity makes: a class with parts of its own copies them too.</summary>
        public static T Instantiate<T>(T original) where T : Object { return (T)original.Copy(); }
        internal virtual Object Copy() { return (Object)MemberwiseClone(); }
        /// <summary>Nothing here holds an engine resource, so there is nothing to free.</summary>
        public static void Destroy(Object obj) { }
    }
    public class Component : Object
    {
        Transform own;
        public Transform transform { get { return own ?? (own = this as Transform ?? new Transform()); } }
    }
    /// <summary>Position and axes in world space; the stand-in keeps them as set.</summary>
    public class Transform : Component
    {
        public Vector3 position, up = Vector3.up, right = Vector3.right, forward = Vector3.forward;
    }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Shader : Object
    {
        public static Shader Find(string name) { return new Shader { name = name }; }
    }
    public class Material : Object
    {
        public readonly Shader shader;
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Material(Shader shader) { this.shader = shader; }
        public void SetInt(string name, int value) { ints[name] = value; }
        public bool SetPass(int pass) { return true; }
    }
    public class Texture : Object { public int width, height; }
    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        public void Apply() { }
    }
    public class Font : Object
    {
        public int fontSize;
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) { return new Font { name = fontNames[0], fontSize = size }; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("[warning] " + message); }
    }
    /// <summary>Set by the flight scene each frame.</summary>
    public static class Time { public static float time, realtimeSinceStartup, unscaledDeltaTime; }
    public static class Screen { public static int width = 1920, height = 1080; }
    public static class Input
    {
        /// <summary>Pointer in pixels from the bottom left of the screen.</summary>
        public static Vector3 mousePosition;
        /// <summary>The keys pressed this frame.</summary>
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }

    /// <summary>Keeps the triangles of the frame instead of drawing them, in pixels from the bottom left.</summary>
    public static class GL
    {
        public const int TRIANGLES = 4;
        public struct Vertex { public Vector3 position; public UnityEngine.Color color; }
        /// <summary>Every three vertices make a triangle.</summary>
        public static readonly List<Vertex> vertices = new List<Vertex>();
        static UnityEngine.Color current;
        static int mode = -1;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix() { }
        public static void Begin(int m) { mode = m; }
        public static void End() { mode = -1; }
        public static void Color(UnityEngine.Color c) { current = c; }
        public static void Vertex3(float x, float y, float z)
        {
            if (mode == TRIANGLES) vertices.Add(new Vertex { position = new Vector3(x, y, z), color = current });
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Hands input to the stock UI while enabled.</summary>
    public class EventSystem : Behaviour { public static EventSystem current { get; set; } }
}
