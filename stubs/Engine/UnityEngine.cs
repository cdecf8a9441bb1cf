// A stand-in for the engine's core: objects, game objects and their components, the clock, the application,
// and the plain value types (colours, rectangles, vectors) and assets (textures, sprites) the plug-in uses.
// The start drives it: it sets Application.productName, calls Time.Advance to begin each frame and
// MonoBehaviour.UpdateAll to run the components' Update.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>An engine object. Every object made is kept, so the engine can find it by type.</summary>
public class Object : Il2CppSystem.Object
{
    internal static readonly List<Object> live = new();

    public Object() => live.Add(this);

    public Object(IntPtr pointer) : base(pointer) => live.Add(this);

    public string name { get; set; } = "";

    public HideFlags hideFlags { get; set; }

    /// <summary>The objects of a type.</summary>
    public static Il2CppReferenceArray<Object> FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode sortMode) =>
        new(live.Where(type.Managed.IsInstanceOfType).ToArray());
}

[Flags]
public enum HideFlags { HideAndDontSave = 61 }

public enum FindObjectsSortMode { None }

public class GameObject : Object
{
    public GameObject(string name) => this.name = name;

    /// <summary>Adds a component. A plug-in's type (one with a pointer constructor) must have been registered
    /// with the interop layer first; the engine's and the game's own types are made as they are.</summary>
    public T AddComponent<T>() where T : Component
    {
        if (typeof(T).GetConstructor([typeof(IntPtr)]) == null) return Activator.CreateInstance<T>();
        if (!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T)))
            throw new InvalidOperationException($"{typeof(T).Name} is not registered with the interop layer");
        return (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
    }
}

public class Component : Object
{
    public Component() { }

    public Component(IntPtr pointer) : base(pointer) { }
}

public class MonoBehaviour : Component
{
    public MonoBehaviour() { }

    public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    /// <summary>The engine's frame step for the start: calls Update on every component that has one. An exception
    /// is written to the error output and the next component runs, as the engine logs it and goes on.</summary>
    public static void UpdateAll()
    {
        foreach (var behaviour in live.OfType<MonoBehaviour>().ToList())
        {
            var update = behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { update?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
    }
}

public static class Application
{
    /// <summary>The game's name; the start sets it from the world file before the plug-in loads.</summary>
    public static string productName { get; set; } = "";
}

/// <summary>The clock. It stands still until the start calls Advance for the next frame.</summary>
public static class Time
{
    public static float unscaledTime { get; private set; }

    public static float unscaledDeltaTime { get; private set; }

    public static float smoothDeltaTime { get; private set; }

    public static int frameCount { get; private set; }

    /// <summary>Begins the next frame, the given seconds after the last.</summary>
    public static void Advance(float seconds)
    {
        frameCount++;
        unscaledTime += seconds;
        unscaledDeltaTime = smoothDeltaTime = seconds;
    }
}

public static class Resources
{
    /// <summary>Every object of a type, shown or not, assets included.</summary>
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
        new(Object.live.Where(type.Managed.IsInstanceOfType).ToArray());
}

public static class Mathf
{
    public static float Ceil(float f) => MathF.Ceiling(f);

    public static float Max(float a, float b) => Math.Max(a, b);
}

public struct Color(float r, float g, float b, float a)
{
    public float r = r, g = g, b = b, a = a;

    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static Color white => new(1f, 1f, 1f, 1f);

    public static Color clear => new(0f, 0f, 0f, 0f);

    /// <summary>The colour a part t of the way from a to b, t held between 0 and 1.</summary>
    public static Color Lerp(Color a, Color b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
}

public struct Vector3(float x, float y, float z);

public struct Rect(float x, float y, float width, float height) : IEquatable<Rect>
{
    public float x = x, y = y, width = width, height = height;

    public float xMin => x;

    public float yMin => y;

    public float xMax => x + width;

    public float yMax => y + height;

    public Vector2 center => new(x + width / 2, y + height / 2);

    public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);

    public override bool Equals(object obj) => obj is Rect other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(x, y, width, height);

    public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;

    public static bool operator !=(Rect a, Rect b) => !(a == b);
}

public enum FontStyle { Normal, Bold }

public enum TextAnchor { MiddleCenter, MiddleRight }

public enum ScaleMode { ScaleToFit }

public enum TextureFormat { RGBA32 = 4 }

public enum TextureWrapMode { Clamp }

public class Texture : Object
{
    public int width { get; protected set; }

    public int height { get; protected set; }
}

/// <summary>A picture held as its pixels.</summary>
public class Texture2D : Texture
{
    readonly Color[] pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        pixels = new Color[width * height];
    }

    public TextureWrapMode wrapMode { get; set; }

    public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

    /// <summary>Sends the pixels to the graphics card; there is none here, so the pixels stay as set.</summary>
    public void Apply() { }
}

public class RenderTexture : Texture { }

public class Sprite : Object { }
