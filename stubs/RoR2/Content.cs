// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using static RoR2.ContentSet;
using static RoR2.ItemTag;
using static RoR2.ItemTier;

namespace RoR2;

// The game's content set, created once on first use; the catalogs' Init give the indices.
internal static class ContentSet
{
    internal static X[] All<X>() => new[] { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC3Content) }.SelectMany(t => t.GetNestedTypes())
        .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static)).Select(f => f.GetValue(null)).OfType<X>().ToArray();
    internal static X[] Index<X>(Action<X, int> set) where X : UnityEngine.Object
    {
        var a = All<X>().OrderBy(d => d.name, StringComparer.Ordinal).ToArray();
        for (int i = 0; i < a.Length; i++) set(a[i], i);
        return a;
    }
    static X S<X>(string name) where X : ScriptableObject, new() { var x = ScriptableObject.CreateInstance<X>(); x.name = name; return x; }
    static string L(string token, string text) { if (text != null) Language.SetDefault(token, text); return token; }
    /// <summary>
    /// Every icon is a blank 4×4 texture instead of the game's artwork.
    /// </summary>
    static Sprite Icon(out Texture2D t) => Sprite.Create(t = new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
    internal static ItemDef I(string name, ItemTier tier, string english, string pickup, params ItemTag[] tags)
    {
        var d = S<ItemDef>(name);
        string k = "ITEM_" + name.ToUpperInvariant();
        d.tier = tier; d.tags = tags; d.hidden = english == null; d.pickupIconSprite = Icon(out _);
        d.nameToken = L(k + "_NAME", english); d.pickupToken = L(k + "_PICKUP", pickup); d.descriptionToken = L(k + "_DESC", pickup);
        return d;
    }
    internal static EquipmentDef E(string name, string english, ColorCatalog.ColorIndex color)
    {
        var d = S<EquipmentDef>(name);
        d.nameToken = L("EQUIPMENT_" + name.ToUpperInvariant() + "_NAME", english); d.colorIndex = color; d.pickupIconSprite = Icon(out d.pickupIconTexture);
        return d;
    }
    internal static BuffDef B(string name) => S<BuffDef>(name);
    internal static GameEndingDef G(string name, bool win) { var g = S<GameEndingDef>(name); g.cachedName = name; g.isWin = win; return g; }
    internal static ArtifactDef A(string name, string english, string description)
    {
        var d = S<ArtifactDef>(name);
        string k = "ARTIFACT_" + name.ToUpperInvariant();
        d.cachedName = name; d.nameToken = L(k + "_NAME", english); d.descriptionToken = L(k + "_DESCRIPTION", description);
        return d;
    }
}

public static class RoR2Content
{
    public static class Items
    {
        /// <summary>
        /// Holds only a small subset of the game's items, so lookups for any other item find
        /// nothing here.
        /// </summary>
        public static ItemDef Syringe = I("Syringe", Tier1, "Soldier's Syringe", "Increase attack speed.", Damage),
            Bear = I("Bear", Tier1, "Tougher Times", "Chance to block incoming damage.", Utility),
            Crowbar = I("Crowbar", Tier1, "Crowbar", "Deal bonus damage to enemies above 90% health.", Damage),
            Tooth = I("Tooth", Tier1, "Monster Tooth", "Drop a healing orb on kill.", Healing, OnKillEffect),
            Hoof = I("Hoof", Tier1, "Paul's Goat Hoof", "Move faster.", Utility, SprintRelated),
            ScrapWhite = I("ScrapWhite", Tier1, "Item Scrap, White", "Does nothing. Prioritized when used with 3D Printers.", Scrap, WorldUnique),
            Feather = I("Feather", Tier2, "Hopoo Feather", "Gain an extra jump.", Utility),
            Missile = I("Missile", Tier2, "AtG Missile Mk. 1", "Chance to fire a missile.", Damage),
            Behemoth = I("Behemoth", Tier3, "Brilliant Behemoth", "All your attacks explode!", Damage),
            Clover = I("Clover", Tier3, "57 Leaf Clover", "Luck is on your side.", Utility),
            Icicle = I("Icicle", Tier3, "Frost Relic", "Killing enemies surrounds you with an ice storm.", Damage, OnKillEffect),
            ExtraLife = I("ExtraLife", Tier3, "Dio's Best Friend", "Cheat death. Consumed on use.", Utility),
            CaptainDefenseMatrix = I("CaptainDefenseMatrix", Tier3, "Defensive Microbots", "Shoot down nearby projectiles.", Utility, WorldUnique, CannotCopy),
            Knurl = I("Knurl", Boss, "Titanic Knurl", "Boosted health and regeneration.", Healing, Utility),
            BeetleGland = I("BeetleGland", Boss, "Queen's Gland", "Recruit a Beetle Guard.", Utility),
            ShinyPearl = I("ShinyPearl", Boss, "Irradiant Pearl", "Increase ALL of your stats.", Damage, Healing, Utility, WorldUnique, Pearl),
            AutoCastEquipment = I("AutoCastEquipment", Lunar, "Gesture of the Drowned", "Dramatically reduce Equipment cooldown... BUT it automatically activates.", Utility, EquipmentRelated),
            ShieldOnly = I("ShieldOnly", Lunar, "Transcendence", "Convert all your health into shield. Increase maximum health.", Utility),
            BoostHp = I("BoostHp", NoTier, null, null);
    }
    public static class Buffs { public static BuffDef TonicBuff = B("bdTonicBuff"); }
    public static class Equipment { public static EquipmentDef Tonic = E("Tonic", "Spinel Tonic", ColorCatalog.ColorIndex.LunarItem); }
    public static class GameEndings { public static GameEndingDef MainEnding = G("MainEnding", true), ObliterationEnding = G("ObliterationEnding", false); }
    public static class Artifacts { public static ArtifactDef Command = A("Command", "Artifact of Command", "Choose your items."),
        MonsterTeamGainsItems = A("MonsterTeamGainsItems", "Artifact of Evolution", "Monsters gain items between stages."); }
}

public static class DLC1Content
{
    public static class Items
    {
        public static ItemDef BleedOnHitVoid = I("BleedOnHitVoid", VoidTier1, "Needletick", "Chance to collapse an enemy.", Damage),
            MissileVoid = I("MissileVoid", VoidTier2, "Plasma Shrimp", "While you have shield, fire missiles on every hit.", Damage),
            ExtraLifeVoid = I("ExtraLifeVoid", VoidTier3, "Pluripotent Larva", "Get corrupted on death. Consumed on use.", Utility),
            VoidMegaCrabItem = I("VoidMegaCrabItem", VoidBoss, "Newly Hatched Zoea", "Recruit allied Void monsters.", Utility);
    }
}

public static class DLC3Content
{
    public static class Items
    {
        public static ItemDef Duplicator = I("Duplicator", Tier2, "Substandard Duplicator", "Items you receive come with temporary copies.", Utility),
            CookedSteak = I("CookedSteak", FoodTier, "Cooked Steak", "A hearty meal: increases maximum health.", Healing);
    }
}

public static class LegacyResourcesAPI
{
    static GameObject evolution;
    /// <summary>
    /// Returns null for every path except the Evolution inventory prefab, which is built on the
    /// first request and then reused. The game's loader serves all of its legacy resources.
    /// </summary>
    public static T Load<T>(string path) where T : UnityEngine.Object =>
        (path == "Prefabs/NetworkedObjects/MonsterTeamGainsItemsArtifactInventory" ? evolution ??= EvolutionPrefab() : null) as T;
    static GameObject EvolutionPrefab()
    {
        var g = EngineLoop.Prefab("MonsterTeamGainsItemsArtifactInventory", typeof(NetworkIdentity), typeof(Inventory), typeof(TeamFilter), typeof(EnemyInfoPanelInventoryProvider), typeof(ArtifactEnabledResponse));
        g.GetComponent<ArtifactEnabledResponse>().artifactDef = RoR2Content.Artifacts.MonsterTeamGainsItems;
        return g;
    }
}
