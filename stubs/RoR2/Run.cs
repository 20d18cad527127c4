// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace RoR2;

public class Run : NetworkBehaviour
{
    public static Run instance;
    public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
    public static event Action<Run, GameEndingDef> onServerGameOver;
    public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
    public int stageClearCount;
    public ulong seed;
    public Xoroshiro128Plus treasureRng, stageRng;
    public float difficultyCoefficient = 1f, compensatedDifficultyCoefficient = 1f;
    public bool isGameOverServer;
    public readonly HashSet<ExpansionDef> disabledExpansions = new();
    public readonly List<PickupIndex> availableTier1DropList = new(), availableTier2DropList = new(), availableTier3DropList = new(), availableBossDropList = new(),
        availableVoidTier1DropList = new(), availableVoidTier2DropList = new(), availableVoidTier3DropList = new(), availableVoidBossDropList = new();
    public readonly List<DroneIndex> availableTier1DroneList = new(), availableTier2DroneList = new();
    float stopwatch; int stages; bool started, destroyed;
    void Awake()
    {
        instance = this;
        if (PreGameController.instance) selectedDifficulty = PreGameController.instance.readOnlyRuleBook.FindDifficulty();
        if (!GetComponent<RunArtifactManager>()) gameObject.AddComponent<RunArtifactManager>();
    }
    public void Start()
    {
        if (started) return;
        started = true; NetworkServer.Spawn(gameObject);
        if (seed == 0) seed = (ulong)DateTime.Now.Ticks;
        treasureRng = new(seed ^ 0x5DEECE66DUL); stageRng = new(seed);
        foreach (var d in ItemCatalog.allItemDefs)
        {
            var p = PickupCatalog.FindPickupIndex(d.itemIndex);
            if (d.hidden || d.ContainsTag(ItemTag.WorldUnique) || !IsItemAvailable(d.itemIndex) || p == PickupIndex.none) continue;
            (d.tier switch
            {
                ItemTier.Tier1 => availableTier1DropList, ItemTier.Tier2 => availableTier2DropList, ItemTier.Tier3 => availableTier3DropList, ItemTier.Boss => availableBossDropList,
                ItemTier.VoidTier1 => availableVoidTier1DropList, ItemTier.VoidTier2 => availableVoidTier2DropList, ItemTier.VoidTier3 => availableVoidTier3DropList,
                ItemTier.VoidBoss => availableVoidBossDropList, _ => null
            })?.Add(p);
        }
        foreach (var d in DroneCatalog.allDroneDefs)
            if (d && IsDroneAvailable(d.droneIndex)) (d.tier == ItemTier.Tier1 ? availableTier1DroneList : d.tier == ItemTier.Tier2 ? availableTier2DroneList : null)?.Add(d.droneIndex);
        RecalculateDifficultyCoefficentInternal();
        onRunStartGlobal?.Invoke(this);
    }
    void FixedUpdate() { if (!started || isGameOverServer) return; if (Time.timeScale != 0f) stopwatch += Time.deltaTime; RecalculateDifficultyCoefficentInternal(); }
    public float GetRunStopwatch() => stopwatch;
    void RecalculateDifficultyCoefficentInternal()
    {
        var def = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
        if (def == null) return;
        int n = 0;
        foreach (var u in NetworkUser.readOnlyInstancesList) if (u && u.isParticipating) n++;
        n = Math.Max(1, n);
        float minutes = MathF.Floor(stopwatch / 60f), b = 0.7f + 0.3f * n, s = 0.0506f * MathF.Pow(n, 0.2f), k = MathF.Pow(1.15f, stageClearCount);
        compensatedDifficultyCoefficient = (b + s * def.scalingValue * minutes) * k;
        difficultyCoefficient = (b + s * def.scalingValue * minutes) * k;
    }
    public int GetDifficultyScaledCost(int baseCost) => (int)MathF.Round(baseCost * MathF.Pow(difficultyCoefficient, 1.25f));
    public bool IsExpansionEnabled(ExpansionDef expansionDef) => expansionDef && !disabledExpansions.Contains(expansionDef);
    bool Allowed(ExpansionDef e) => !e || IsExpansionEnabled(e);
    public bool IsItemAvailable(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) is ItemDef d && Allowed(d.requiredExpansion);
    public bool IsDroneAvailable(DroneIndex droneIndex) => DroneCatalog.GetDroneDef(droneIndex) is DroneDef d && Allowed(d.requiredExpansion);
    /// <summary>
    /// This builds a bare scene holding a single Stage object and starts it at once. The game's Run
    /// instead has the network manager load the named scene for every client.
    /// </summary>
    public void AdvanceStage(SceneDef nextScene)
    {
        var old = Stage.instance;
        if (old) { if (old.sceneDef && old.sceneDef.sceneType == SceneType.Stage) stageClearCount++; Destroy(old.gameObject); }
        stageRng = new(seed + (ulong)++stages * 0x9E3779B97F4A7C15UL);
        var scene = SceneManager.GetSceneByName(nextScene.cachedName);
        if (!scene.IsValid()) scene = SceneManager.CreateScene(nextScene.cachedName);
        var o = new GameObject("Stage");
        SceneManager.MoveGameObjectToScene(o, scene);
        var stage = o.AddComponent<Stage>();
        stage.sceneDef = nextScene; stage.Start();
    }
    public void BeginGameOver(GameEndingDef gameEndingDef) { if (isGameOverServer) return; isGameOverServer = true; onServerGameOver?.Invoke(this, gameEndingDef); }
    public void OnDestroy()
    {
        if (destroyed) return;
        destroyed = true;
        if (instance == this) instance = null;
        if (Stage.instance) Destroy(Stage.instance.gameObject);
        onRunDestroyGlobal?.Invoke(this);
    }
}

public class RunArtifactManager : NetworkBehaviour
{
    public static RunArtifactManager instance;
    HashSet<ArtifactDef> on;
    void Awake() { instance = this; on = new(); }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && on.Contains(artifactDef);
    public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled) { if (!artifactDef) return; if (newEnabled) on.Add(artifactDef); else on.Remove(artifactDef); }
}

public enum ArtifactIndex { None = -1 }
public class ArtifactDef : ScriptableObject
{ public string cachedName, nameToken, descriptionToken; public Sprite smallIconSelectedSprite, smallIconDeselectedSprite; public ArtifactIndex artifactIndex = ArtifactIndex.None; }
public static class ArtifactCatalog
{
    static readonly List<ArtifactDef> defs = new();
    internal static void Init()
    {
        defs.Clear();
        foreach (var f in typeof(RoR2Content.Artifacts).GetFields(BindingFlags.Public | BindingFlags.Static)) Add(f.GetValue(null) as ArtifactDef);
        R2API.ContentManagement.ContentAddition.artifactDefs.ForEach(Add);
    }
    static void Add(ArtifactDef d) { if (!d || defs.Contains(d)) return; d.artifactIndex = (ArtifactIndex)defs.Count; defs.Add(d); }
    public static ArtifactDef FindArtifactDef(string cachedName) => defs.Find(d => d.cachedName == cachedName);
}

public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
public class DifficultyDef
{
    public float scalingValue; public string nameToken, descriptionToken; public bool countsAsHardMode; public Sprite iconSprite; public bool foundIconSprite;
    public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
    { this.scalingValue = scalingValue; this.nameToken = nameToken; this.descriptionToken = descriptionToken; this.countsAsHardMode = countsAsHardMode; }
}
public static class DifficultyCatalog
{
    static readonly DifficultyDef[] vanilla = { D(1f, "EASY", false), D(2f, "NORMAL", false), D(3f, "HARD", true) };
    static DifficultyDef D(float s, string n, bool hard) => new(s, $"DIFFICULTY_{n}_NAME", null, $"DIFFICULTY_{n}_DESCRIPTION", Color.white, n, hard);
    public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) => (uint)difficultyIndex < (uint)vanilla.Length ? vanilla[(int)difficultyIndex]
        : R2API.DifficultyAPI.difficultyDefinitions.TryGetValue(difficultyIndex, out var d) ? d : null;
}

public class GameEndingDef : ScriptableObject { public string cachedName; public bool isWin; }
public class ExpansionDef : ScriptableObject { }

public class Stage : MonoBehaviour
{
    public static Stage instance; public static event Action<Stage> onStageStartGlobal;
    public SceneDef sceneDef; bool started;
    public void Start() { if (started) return; started = true; instance = this; onStageStartGlobal?.Invoke(this); }
    void OnDestroy() { if (instance == this) instance = null; }
}
public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission }
public enum SceneIndex { Invalid = -1 }
public class SceneDef : ScriptableObject
{ public string cachedName; public SceneType sceneType; public SceneIndex sceneDefIndex = SceneIndex.Invalid; public string baseSceneName => cachedName; }
public static class SceneCatalog
{
    static readonly List<SceneDef> defs = new();
    internal static void Init()
    {
        defs.Clear();
        foreach (var n in new[] { "golemplains", "blackbeach", "goolake", "moon2", "bazaar", "computationalexchange" })
        {
            var d = ScriptableObject.CreateInstance<SceneDef>();
            d.name = d.cachedName = n; d.sceneType = defs.Count < 4 ? SceneType.Stage : SceneType.Intermission; d.sceneDefIndex = (SceneIndex)defs.Count;
            defs.Add(d);
        }
    }
    public static SceneDef GetSceneDefFromSceneName(string sceneName) => defs.Find(d => d.cachedName == sceneName);
}

public class PreGameController : MonoBehaviour
{
    public static PreGameController instance; public RuleBook readOnlyRuleBook { get; } = new();
    void Awake() => instance = this; void OnDestroy() { if (instance == this) instance = null; }
}
public class RuleBook { public DifficultyIndex difficulty = DifficultyIndex.Normal; public DifficultyIndex FindDifficulty() => difficulty; }

public static class RoR2Application
{
    public static Action onLoad; public static event Action onFixedUpdate, onUpdate; public static bool loadFinished { get; private set; }
    public static void OnLoad()
    {
        if (loadFinished) return;
        ItemCatalog.Init(); EquipmentCatalog.Init(); BuffCatalog.Init(); DroneCatalog.Init(); PickupCatalog.Init();
        BodyCatalog.Init(); SurvivorCatalog.Init(); SceneCatalog.Init(); ArtifactCatalog.Init(); GlobalEventManager.Init();
        loadFinished = true; onLoad?.Invoke();
    }
    public static void Step(float deltaTime) { EngineLoop.Frame(deltaTime); onFixedUpdate?.Invoke(); onUpdate?.Invoke(); }
}

public static partial class Util
{
    /// <summary>
    /// This only writes the event name to the console and returns 0. The game posts the named Wwise
    /// event on the object and returns the playing ID.
    /// </summary>
    public static uint PlaySound(string soundString, GameObject gameObject) { Console.WriteLine("[Sound] " + soundString); return 0; }
}
