// Stand-in for Unity (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public class Image : Graphic { public Sprite sprite; public bool preserveAspect; }
    public class RawImage : Graphic { public Texture texture; }
    public class Outline : MonoBehaviour { public Color effectColor = new(0f, 0f, 0f, .5f); public Vector2 effectDistance = new(1f, -1f); public bool useGraphicAlpha = true; }
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode; public Vector2 referenceResolution = new(800f, 600f); public float matchWidthOrHeight;
    }
    public class Selectable : MonoBehaviour { public bool interactable { get; set; } = true; }
    public class Button : Selectable { }
}
namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Bottom = 1026, BottomRight = 1028 }
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text; public float fontSize = 36f; public FontStyles fontStyle; public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public UnityEngine.Color outlineColor = UnityEngine.Color.black; public float outlineWidth;
    }
}
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string n; internal int h;
        public string name => n;
        public bool isLoaded => h > 0;
        public bool IsValid() => h != 0;
        public GameObject[] GetRootGameObjects() { var s = h; return GameObject.all.Where(g => g.transform.p is null && g.sc.h == s).ToArray(); }
    }
    public static class SceneManager
    {
        static readonly List<Scene> scenes = new(); static int count;
        internal static Scene active = CreateScene("title"), ddol = new() { n = "DontDestroyOnLoad", h = -1 };
        public static Scene CreateScene(string sceneName) { var s = new Scene { n = sceneName, h = ++count }; scenes.Add(s); return s; }
        public static Scene GetSceneByName(string name) => scenes.FirstOrDefault(s => s.n == name);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sc = scene;
    }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject> { readonly TObject r; internal AsyncOperationHandle(TObject result) => r = result; public TObject WaitForCompletion() => r; }
}
namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<object, object> assets = new();
        internal static void Register(string key, object asset) => assets[key] = asset;
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(RoR2.DroneCatalog).TypeHandle); return new(assets.TryGetValue(key, out var a) && a is TObject t ? t : default); }
    }
}
namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent
    {
        List<Object> targets = new(); List<string> methods = new();
        public int GetPersistentEventCount() => targets.Count;
        public Object GetPersistentTarget(int index) => targets[index];
        public string GetPersistentMethodName(int index) => methods[index];
        public void AddPersistentListener(Object target, string methodName) { targets.Add(target); methods.Add(methodName); }
        /// <summary>
        /// This stub calls only parameterless methods on live targets and skips any other silently,
        /// whereas Unity's persistent calls can also pass a stored argument.
        /// </summary>
        public void Invoke() { for (int i = 0; i < targets.Count; i++) if (targets[i]) targets[i].GetType().GetMethod(methods[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(targets[i], null); }
    }
}
