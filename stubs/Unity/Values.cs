// Stand-in for Unity (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
namespace UnityEngine;
/// <summary>
/// Math, vector, colour, JSON, physics and UI helpers imitate the engine's types so the calling
/// code runs outside it; the notes below mark where a helper does less or other than the real one.
/// </summary>
public static class Mathf
{
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Max(float a, float b) => a > b ? a : b; public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b; public static int Min(int a, int b) => a < b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Pow(float f, float p) => (float)Math.Pow(f, p); public static float Sin(float f) => (float)Math.Sin(f); public static float Abs(float f) => Math.Abs(f);
}
public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default; public static Vector2 one => new(1f, 1f); public static Vector2 up => new(0f, 1f); public static Vector2 right => new(1f, 0f);
    public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    internal static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y); public static Vector2 operator -(Vector2 a, Vector2 b) => a + b * -1f;
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
}
public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default; public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f); public static Vector3 down => -up; public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 left => -right; public static Vector3 forward => new(0f, 0f, 1f); public static Vector3 back => -forward;
    public float sqrMagnitude => Dot(this, this);
    public Vector3 normalized { get { var m = (float)Math.Sqrt(sqrMagnitude); return m > 1e-5f ? this / m : zero; } }
    public void Normalize() => this = normalized;
    public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    internal static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) { var s = Dot(planeNormal, planeNormal); return s < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / s); }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b; public static Vector3 operator -(Vector3 a) => a * -1f;
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d; public static Vector3 operator /(Vector3 a, float d) => a * (1f / d);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}
public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0f, 0f, 0f, 1f);
    public static Quaternion AngleAxis(float angle, Vector3 axis) { var n = axis.normalized * (float)Math.Sin(angle * Math.PI / 360); return new(n.x, n.y, n.z, (float)Math.Cos(angle * Math.PI / 360)); }
    internal static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z, a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) { var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2f; return v + t * q.w + Vector3.Cross(u, t); }
}
public struct Color
{
    public float r, g, b, a; public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1f, 1f, 1f); public static Color black => new(0f, 0f, 0f);
}
public static class ColorUtility { public static string ToHtmlStringRGB(Color color) => string.Concat(new[] { color.r, color.g, color.b }.Select(c => ((int)Math.Round(Mathf.Clamp01(c) * 255f)).ToString("X2"))); }
public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
public static class Random { static readonly System.Random r = new(); public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? r.Next(minInclusive, maxExclusive) : minInclusive; }
/// <summary>
/// Unity derives this path per platform and user; here it is a fixed folder under the system temp
/// directory and can be reassigned.
/// </summary>
public static class Application { public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "Hopoo Games, LLC", "Risk of Rain 2"); }
public static class JsonUtility
{
    /// <summary>
    /// Only public instance fields are serialized, so private fields marked SerializeField are
    /// skipped, unlike Unity's JsonUtility; Newtonsoft also handles dictionaries, which Unity's
    /// does not.
    /// </summary>
    class Fields : DefaultContractResolver { protected override List<MemberInfo> GetSerializableMembers(Type t) => t.GetFields(BindingFlags.Instance | BindingFlags.Public).ToList<MemberInfo>(); }
    static readonly JsonSerializerSettings S = new() { ContractResolver = new Fields(), ObjectCreationHandling = ObjectCreationHandling.Replace };
    public static string ToJson(object obj, bool prettyPrint = false) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, S);
    public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, S);
}
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public struct RaycastHit { public Vector3 point, normal; public float distance; }
// The world is one flat floor at y = 0.
public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var d = direction.normalized; var t = origin.y / -d.y; hitInfo = default;
        if (!(d.y < 0f && t >= 0f && t <= maxDistance)) return false;
        var p = origin + d * t; p.y = 0f; hitInfo = new RaycastHit { point = p, normal = Vector3.up, distance = t }; return true;
    }
    /// <summary>
    /// Always false, and the layer mask and trigger setting are ignored, unlike Unity, which tests
    /// the segment against colliders.
    /// </summary>
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => false;
    /// <summary>
    /// Always false with every argument ignored, unlike Unity, which reports any collider
    /// overlapping the capsule.
    /// </summary>
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q) => false;
    /// <summary>
    /// Does nothing, unlike Unity, which pushes pending transform changes to the physics scene.
    /// </summary>
    public static void SyncTransforms() { }
}
public class Texture : Object { public int width, height; }
public class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }
/// <summary>
/// The rect and pivot are ignored here, unlike Unity, which uses them to cut and anchor the sprite.
/// </summary>
public sealed class Sprite : Object { public Texture2D texture { get; private set; } public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture }; }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode; public bool overrideSorting; public int sortingOrder; public Camera worldCamera;
    // A root canvas covers the 1920x1080 screen: world positions are screen pixels.
    void Awake() { if (transform is RectTransform r && r.p is null) { r.sizeDelta = new(1920f, 1080f); r.anchoredPosition = new(960f, 540f); } }
}
public sealed class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }
public sealed class Camera : Behaviour { }
public static class RectTransformUtility
{
    // No projection: overlay canvases already place things in screen pixels.
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    /// <summary>
    /// The camera is ignored and the result is always true, unlike Unity, which projects through
    /// the camera for non-overlay canvases.
    /// </summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) { localPoint = rect.I(screenPoint); return true; }
}
