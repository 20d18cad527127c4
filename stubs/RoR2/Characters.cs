// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Networking;
namespace RoR2;

public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
public class TeamFilter : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

public class CharacterMaster : NetworkBehaviour
{
    static readonly List<CharacterMaster> all = new();
    public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = all.AsReadOnly();
    public TeamIndex teamIndex = TeamIndex.Neutral; public GameObject bodyPrefab, bodyInstanceObject; public Inventory inventory;
    void Awake() { inventory = GetComponent<Inventory>(); if (!inventory) inventory = gameObject.AddComponent<Inventory>(); }
    void OnEnable() => all.Add(this); void OnDisable() => all.Remove(this);
    public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
    public CharacterBody SpawnBodyHere() => SpawnBody(transform.position, transform.rotation);
    public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
    {
        if (!bodyPrefab) return null;
        var o = bodyInstanceObject = Instantiate(bodyPrefab);
        o.transform.position = position; o.transform.rotation = rotation;
        var body = o.GetComponent<CharacterBody>();
        if (!body) return null;
        body.master = this; body.teamComponent.teamIndex = teamIndex;
        foreach (var u in NetworkUser.readOnlyInstancesList) body.isPlayerControlled |= u && u.master == this;
        o.SetActive(true); body.Start();
        return body;
    }
}

public class CharacterBody : NetworkBehaviour
{
    public static event Action<CharacterBody> onBodyStartGlobal;
    public CharacterMaster master; public TeamComponent teamComponent; public BodyIndex bodyIndex = BodyIndex.None; public bool isPlayerControlled, isSprinting;
    public float baseMoveSpeed = 7f, levelMoveSpeed, sprintingSpeedMultiplier = 1.45f, baseMaxHealth = 100f, levelMaxHealth = 30f, level = 1f;
    public float moveSpeed { get; private set; }
    public Inventory inventory => master ? master.inventory : null;
    Dictionary<BuffDef, int> buffs; Inventory watched; bool started, dirty;
    void Awake() { teamComponent = GetComponent<TeamComponent>(); if (!teamComponent) teamComponent = gameObject.AddComponent<TeamComponent>(); }
    public void Start()
    {
        if (started || !gameObject.activeInHierarchy) return; started = true;
        if (watched = inventory) watched.onInventoryChanged += SetDirty;
        RecalculateStats();
        onBodyStartGlobal?.Invoke(this);
    }
    void SetDirty() => dirty = true;
    void FixedUpdate() { if (dirty) RecalculateStats(); }
    void OnDestroy() { if (watched) watched.onInventoryChanged -= SetDirty; }
    public bool HasBuff(BuffDef buffDef) => buffDef && buffs != null && buffs.TryGetValue(buffDef, out var n) && n > 0;
    public void AddBuff(BuffDef buffDef)
    {
        if (!buffDef) return;
        (buffs ??= new()).TryGetValue(buffDef, out var n); buffs[buffDef] = n + 1; dirty = true;
    }
    public void RecalculateStats() => HookEndpoints.Chain<On.RoR2.CharacterBody.orig_RecalculateStats, On.RoR2.CharacterBody.hook_RecalculateStats>(b => b.Recalculate())(this);
    /// <summary>
    /// Derives only moveSpeed, with each effective Hoof adding 14 % (two Hoofs at base 7 give 7 ×
    /// 1.28 = 8.96). The game's RecalculateStats also sets health, damage, armor, attack speed and
    /// the other stats.
    /// </summary>
    void Recalculate()
    {
        dirty = false;
        int hoofs = inventory ? inventory.GetItemCountEffective(RoR2Content.Items.Hoof) : 0;
        moveSpeed = (baseMoveSpeed + levelMoveSpeed * (level - 1f)) * (isSprinting ? sprintingSpeedMultiplier : 1f) * (1f + 0.14f * hoofs);
    }
}

public enum BodyIndex { None = -1 }
/// <summary>
/// Knows only these seven bodies plus the drone bodies, so FindBodyPrefab gives null for any other
/// name. The game's catalog holds every body.
/// </summary>
public static class BodyCatalog
{
    static readonly List<GameObject> prefabs = new();
    internal static void Init()
    {
        prefabs.Clear();
        foreach (var (n, hp, lv, speed) in new[] { ("CommandoBody", 110f, 33f, 7f), ("HuntressBody", 90f, 27f, 7f), ("LemurianBody", 80f, 24f, 6f), ("BeetleBody", 80f, 24f, 6f),
            ("BrotherBody", 1000f, 300f, 15f), ("BrotherHurtBody", 1400f, 420f, 15f), ("ShopkeeperBody", 1e5f, 0f, 0f) })
        {
            var o = EngineLoop.Prefab(n, typeof(CharacterBody)); var b = o.GetComponent<CharacterBody>();
            b.baseMaxHealth = hp; b.levelMaxHealth = lv; b.baseMoveSpeed = speed; prefabs.Add(o);
        }
        foreach (var d in DroneCatalog.allDroneDefs) if (d && d.bodyPrefab && !prefabs.Contains(d.bodyPrefab)) prefabs.Add(d.bodyPrefab);
        for (int i = 0; i < prefabs.Count; i++) if (prefabs[i].GetComponent<CharacterBody>() is CharacterBody b) b.bodyIndex = (BodyIndex)i;
    }
    public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (uint)bodyIndex < (uint)prefabs.Count ? prefabs[(int)bodyIndex] : null;
    public static GameObject FindBodyPrefab(string bodyName) => prefabs.Find(p => p.name == bodyName);
}

public class SurvivorDef : ScriptableObject { public string cachedName; public GameObject bodyPrefab; }
public static class SurvivorCatalog
{
    static readonly List<SurvivorDef> defs = new();
    internal static void Init()
    {
        defs.Clear();
        foreach (var n in new[] { "Commando", "Huntress" })
        {
            var d = ScriptableObject.CreateInstance<SurvivorDef>();
            d.name = d.cachedName = n; d.bodyPrefab = BodyCatalog.FindBodyPrefab(n + "Body"); defs.Add(d);
        }
    }
    public static SurvivorDef FindSurvivorDef(string survivorName) => defs.Find(d => d.cachedName == survivorName);
}
