// Stand-in for Unity (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace UnityEngine;
public class Object
{
    internal const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    internal bool _dead; string n = "";
    public virtual string name { get => n; set => n = value; }
    public static bool operator ==(Object a, Object b) => a ? (object)a == b : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null) && !o._dead;
    public override bool Equals(object o) => this == o as Object;
    public override int GetHashCode() => base.GetHashCode();
    public static T[] FindObjectsOfType<T>() where T : Object => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.comps.Prepend<Object>(g)).OfType<T>().ToArray();
    public static void DontDestroyOnLoad(Object target) { var g = target as GameObject ?? (target as Component)?._go; if (g) g.sc = SceneManager.ddol; }
    /// <summary>
    /// Unlike Unity, which destroys an object only after the current frame's updates finish, this
    /// stub destroys it at once, calling OnDisable and OnDestroy inside the call; destroying a
    /// Transform is silently ignored here.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject g)
        {
            if (!g || g.dying) return;
            g.dying = true; g.Life();
            var t = g.Tree().ToArray();
            foreach (var c in t.SelectMany(x => x.comps).ToArray()) c._Gone();
            foreach (var x in t) { x._dead = true; GameObject.all.Remove(x); }
            g.transform.p?.kids.Remove(g.transform);
        }
        else if (obj is Component c) { if (c && !(c is Transform) && !c._dy) { c._dy = true; c._Life(); c._Gone(); c._go.comps.Remove(c); } }
        else if (obj) obj._dead = true;
    }
    // Copies fields, arrays, lists, [Serializable] values; remaps references into the copy.
    public static T Instantiate<T>(T original) where T : Object
    {
        // Unlike Unity, whose copies rebuild only serialized fields and leave the rest at their
        // initial values, this stub starts each clone from MemberwiseClone, so private
        // non-serialized fields carry over too.
        var m = new Dictionary<object, object>();
        var g = original is Component oc ? oc._go : original as GameObject;
        if (g is null) { var s = (Object)(m[original] = Clone(original)); Fields(s, m); s.name = original.name + "(Clone)"; return (T)s; }
        var gs = g.Tree().ToArray();
        foreach (var x in gs) { m[x] = Clone(x); foreach (var c in x.comps) m[c] = Clone(c); }
        foreach (var v in m.Values.ToArray()) Fields(v, m);
        var r = (GameObject)m[g]; r.transform.p = null; r.name += "(Clone)"; r.sc = SceneManager.active; r.asset = false;
        foreach (GameObject x in gs.Select(x => m[x])) { GameObject.all.Add(x); foreach (var c in x.comps) { c._aw = false; if (c is Behaviour b) b._on = b._st = false; if (c is NetworkIdentity i) i.netId = default; } }
        r.Life(); return (T)m[original];
    }
    static readonly MethodInfo mc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    static object Clone(object o) => mc.Invoke(o, null);
    static void Fields(object o, Dictionary<object, object> m) { for (var t = o.GetType(); t != null; t = t.BaseType) foreach (var f in t.GetFields(All)) if (!f.FieldType.IsPrimitive) f.SetValue(o, Fix(f.GetValue(o), m)); }
    static object Fix(object v, Dictionary<object, object> m)
    {
        var t = v?.GetType();
        if (v is null || v is string || v is Delegate || t.IsPrimitive || t.IsEnum) return v;
        if (!t.IsValueType && m.TryGetValue(v, out var n)) return n;
        if (v is Array a) { var b = (Array)a.Clone(); m[v] = b; if (a.Rank == 1) for (int i = 0; i < b.Length; i++) b.SetValue(Fix(a.GetValue(i), m), i); return b; }
        if (v is IList l && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { var c = (IList)Activator.CreateInstance(t); m[v] = c; foreach (var e in l) c.Add(Fix(e, m)); return c; }
        if (v is Object || (t.Namespace ?? "").StartsWith("System") || !t.IsValueType && !t.IsSerializable) return v;
        var x = t.IsValueType ? v : m[v] = Clone(v);
        Fields(x, m); return x;
    }
}
public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal List<Component> comps = new(); internal bool dying, asset; internal Scene sc = SceneManager.active;
    public GameObject(string name, params Type[] components) { this.name = name; comps.Add(transform = new Transform { _go = this }); all.Add(this); foreach (var t in components) AddComponent(t); }
    public Transform transform { get; private set; } public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && !dying && !asset && !_dead && (transform.p is null || transform.p._go.activeInHierarchy);
    public Scene scene => transform.p is null ? sc : transform.p._go.scene;
    public void SetActive(bool value) { if (activeSelf != value) { activeSelf = value; Life(); } }
    internal void Life() { foreach (var c in Tree().SelectMany(g => g.comps).ToArray()) c._Life(); }
    internal IEnumerable<GameObject> Tree() => transform.kids.ToArray().SelectMany(k => k._go.Tree()).Prepend(this);
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        var t = componentType;
        if (t == typeof(RectTransform) && !(transform is RectTransform))
        {
            var o = transform; var r = new RectTransform { _go = this, p = o.p, kids = o.kids, lr = o.lr, localScale = o.localScale };
            foreach (var k in r.kids) k.p = r;
            if (!(o.p is null)) o.p.kids[o.p.kids.IndexOf(o)] = r;
            r.L = o.L; o._dead = true; return comps[0] = transform = r;
        }
        if (typeof(Transform).IsAssignableFrom(t) || t == typeof(NetworkIdentity) && GetComponent(t)) return GetComponent(t);
        if (typeof(NetworkBehaviour).IsAssignableFrom(t) && !GetComponent<NetworkIdentity>()) AddComponent(typeof(NetworkIdentity));
        var c = (Component)Activator.CreateInstance(t, true); c._go = this; comps.Add(c); c._Life(); return c;
    }
    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.comps).OfType<T>().ToArray();
    public T GetComponentInParent<T>() { for (var t = transform; !(t is null); t = t.p) if (t._go.activeInHierarchy && t._go.GetComponent<T>() is T x) return x; return default; }
}
public class Component : Object
{
    internal GameObject _go; internal bool _aw, _dy;
    public GameObject gameObject => _go; public Transform transform => _go.transform;
    public override string name { get => _go?.name; set => _go.name = value; }
    public T GetComponent<T>() => _go.GetComponent<T>();
    public Component GetComponent(Type type) => _go.GetComponent(type);
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    internal void _Life()
    {
        if (!_aw && !_dy && _go.activeInHierarchy) { _aw = true; _Call("Awake"); }
        var act = !_dy && !_dead && _go.activeInHierarchy;
        if (!act) EngineLoop.co.RemoveAll(c => (object)c.o == this && (c.done = true));
        if (this is Behaviour b && b._on != (act &= b.enabled)) { b._on = act; _Call(act ? "OnEnable" : "OnDisable"); }
    }
    internal void _Gone() { if (_aw) { _aw = false; _Call("OnDestroy"); } _dead = true; }
    static readonly Dictionary<(Type, string), MethodInfo> calls = new();
    internal void _Call(string message)
    {
        var k = (GetType(), message);
        if (!calls.TryGetValue(k, out var m))
            for (var t = k.Item1; (calls[k] = m) == null && t != typeof(Component); t = t.BaseType) m = t.GetMethod(message, All, null, Type.EmptyTypes, null);
        try { if (m?.Invoke(this, null) is IEnumerator e) (this as MonoBehaviour)?.StartCoroutine(e); }
        catch (TargetInvocationException x) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(x.InnerException).Throw(); }
    }
}
public class Transform : Component
{
    internal Transform p; internal List<Transform> kids = new(); internal Quaternion lr = Quaternion.identity; Vector3 lp;
    public Vector3 localScale = Vector3.one;
    internal virtual Vector3 L { get => lp; set => lp = value; }
    internal Vector3 S => p is null ? localScale : Vector3.Scale(p.S, localScale);
    internal Vector3 I(Vector3 w) { var d = Quaternion.Inverse(rotation) * (w - position); var s = S; return new(d.x / s.x, d.y / s.y, d.z / s.z); }
    public Vector3 position { get => p is null ? L : p.position + p.rotation * Vector3.Scale(p.S, L); set => L = p is null ? value : p.I(value); }
    public Quaternion rotation { get => p is null ? lr : p.rotation * lr; set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value; }
    public Vector3 forward => rotation * Vector3.forward; public Vector3 right => rotation * Vector3.right;
    public Transform parent => p;
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        var wp = position; var wr = rotation; _go.sc = _go.scene;
        p?.kids.Remove(this); p = parent; parent?.kids.Add(this);
        if (worldPositionStays) { position = wp; rotation = wr; }
        _go.Life();
    }
}
public sealed class RectTransform : Transform
{
    static readonly Vector2 C = new(.5f, .5f);
    public Vector2 anchorMin = C, anchorMax = C, pivot = C, sizeDelta = new(100f, 100f), anchoredPosition; float z;
    Vector2 Size => (p is RectTransform q ? Vector2.Scale(q.Size, anchorMax - anchorMin) : Vector2.zero) + sizeDelta;
    public Rect rect { get { var s = Size; return new(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }
    Vector2 Ref { get { if (!(p is RectTransform q)) return Vector2.zero; var r = q.rect; var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot); return new(r.x + r.width * a.x, r.y + r.height * a.y); } }
    internal override Vector3 L { get { var v = Ref + anchoredPosition; return new(v.x, v.y, z); } set { anchoredPosition = (Vector2)value - Ref; z = value.z; } }
    public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { var o = value - offsetMin; sizeDelta -= o; anchoredPosition += Vector2.Scale(o, Vector2.one - pivot); } }
    public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var o = value - offsetMax; sizeDelta += o; anchoredPosition += Vector2.Scale(o, pivot); } }
}
public class Behaviour : Component { bool en = true; internal bool _on, _st; public bool enabled { get => en; set { if (en != value) { en = value; _Life(); } } } }
public class MonoBehaviour : Behaviour
{
    /// <summary>
    /// For an inactive object this stub returns null without any message, whereas Unity also logs
    /// an error that the coroutine could not be started.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine) { if (!_go.activeInHierarchy) return null; var c = new Coroutine { o = this }; c.s.Push(routine); EngineLoop.co.Add(c); c.Step(); return c; }
    public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; EngineLoop.co.Remove(routine); } }
}
/// <summary>
/// Unlike Unity, which calls Awake and OnEnable on a new ScriptableObject, this stub only runs its
/// constructor and calls neither.
/// </summary>
public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true); }
public sealed class Coroutine
{
    internal MonoBehaviour o; internal readonly Stack<IEnumerator> s = new(); internal object w; internal bool done;
    internal void Step()
    {
        var y = false;
        try
        {
            while (!done && s.Count > 0)
                if (!s.Peek().MoveNext()) s.Pop();
                else if (s.Peek().Current is IEnumerator n) s.Push(n);
                else { w = s.Peek().Current; y = true; return; }
        }
        finally { if (!y) { done = true; EngineLoop.co.Remove(this); } }
    }
}
public sealed class WaitForSecondsRealtime : IEnumerator
{
    readonly float u; public WaitForSecondsRealtime(float time) => u = Time.realtimeSinceStartup + time;
    public object Current => null; public void Reset() { } public bool MoveNext() => Time.realtimeSinceStartup < u;
}
/// <summary>
/// Unlike Unity's clock, these plain fields change only when EngineLoop.Frame runs, so time stands
/// still between frames and any code may overwrite them.
/// </summary>
public static class Time { public static float time, deltaTime, unscaledTime, unscaledDeltaTime, realtimeSinceStartup, timeScale = 1f; }
internal static class EngineLoop
{
    internal static readonly List<Coroutine> co = new();
    static Behaviour[] Live => GameObject.all.ToArray().SelectMany(g => g.comps.ToArray()).OfType<Behaviour>().ToArray();
    internal static void Frame(float deltaTime)
    {
        Time.unscaledDeltaTime = deltaTime; Time.unscaledTime += deltaTime; Time.realtimeSinceStartup += deltaTime;
        Time.time += Time.deltaTime = deltaTime * Time.timeScale;
        foreach (var b in Live) if (b._on && !b._st) { b._st = true; b._Call("Start"); }
        // Unlike Unity, which runs FixedUpdate on a fixed timestep, possibly several times or not
        // at all in one frame, this stub runs it exactly once per frame whenever timeScale is
        // above zero.
        if (Time.timeScale > 0f) foreach (var b in Live) if (b._on && b._st) b._Call("FixedUpdate");
        // Unlike Unity, which resumes waiting coroutines after Update, this stub steps them before
        // Update in the same frame; it also has no LateUpdate pass.
        foreach (var c in co.ToArray()) if (!c.done && !(c.w is Coroutine x && !x.done)) c.Step();
        foreach (var b in Live) if (b._on && b._st) b._Call("Update");
    }
    // An asset in no scene, never awake nor updated; Instantiate makes live copies.
    internal static GameObject Prefab(string name, params Type[] components) { var g = new GameObject(name) { asset = true }; GameObject.all.Remove(g); foreach (var t in components) g.AddComponent(t); return g; }
}
