// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using C = RoR2.ColorCatalog.ColorIndex;

namespace RoR2;

public enum ItemIndex { None = -1 }
public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, FoodTier, AssignedAtRuntime = 1000 }
public enum ItemTag { Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, AIBlacklist, Scrap, WorldUnique, CannotCopy = 15, Pearl }
public enum EquipmentIndex { None = -1 }
public enum BuffIndex { None = -1 }

public class ItemDef : ScriptableObject
{
    public ItemIndex itemIndex = ItemIndex.None;
    public ItemTier tier;
    public ItemTag[] tags = new ItemTag[0];
    public bool hidden;
    public string nameToken, pickupToken, descriptionToken;
    public ExpansionDef requiredExpansion;
    public Sprite pickupIconSprite;
    /// <summary>
    /// ItemTag.Any counts here only when it is listed in tags, whereas the game's ContainsTag
    /// returns true for Any on every item.
    /// </summary>
    public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
}

public static class ItemCatalog
{
    public static ItemDef[] allItemDefs = new ItemDef[0];
    public static void Init() => allItemDefs = ContentSet.Index<ItemDef>((d, i) => d.itemIndex = (ItemIndex)i);
    public static ItemDef GetItemDef(ItemIndex itemIndex) => (uint)itemIndex < (uint)allItemDefs.Length ? allItemDefs[(int)itemIndex] : null;
    public static ItemIndex FindItemIndex(string name) => (ItemIndex)Array.FindIndex(allItemDefs, d => d.name == name);
}

public class ItemTierDef : ScriptableObject { public ItemTier tier; public C colorIndex, darkColorIndex; }

public static class ItemTierCatalog
{
    static readonly ItemTierDef[] defs = { D(ItemTier.Tier1, C.Tier1Item, C.Tier1ItemDark), D(ItemTier.Tier2, C.Tier2Item, C.Tier2ItemDark), D(ItemTier.Tier3, C.Tier3Item, C.Tier3ItemDark),
        D(ItemTier.Lunar, C.LunarItem, C.LunarItemDark), D(ItemTier.Boss, C.BossItem, C.BossItemDark), D(ItemTier.FoodTier, C.Equipment, C.Equipment),
        D(ItemTier.VoidTier1, C.VoidItem, C.VoidItemDark), D(ItemTier.VoidTier2, C.VoidItem, C.VoidItemDark), D(ItemTier.VoidTier3, C.VoidItem, C.VoidItemDark), D(ItemTier.VoidBoss, C.VoidItem, C.VoidItemDark) };
    static ItemTierDef D(ItemTier t, C c, C d) { var x = ScriptableObject.CreateInstance<ItemTierDef>(); x.name = t + "Def"; x.tier = t; x.colorIndex = c; x.darkColorIndex = d; return x; }
    public static ItemTierDef GetItemTierDef(ItemTier tier) => Array.Find(defs, d => d.tier == tier);
}

public static class ColorCatalog
{
    public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, Equipment, BossItem, Tier1ItemDark, Tier2ItemDark, Tier3ItemDark, LunarItemDark, BossItemDark, VoidItem, VoidItemDark }
    static readonly uint[] hex = { 0xFFFFFF, 0xFFFFFF, 0x77FF17, 0xE7543A, 0x307FFF, 0xFF8000, 0xFFEB04, 0xA0A0A0, 0x3C8A0B, 0x912C1B, 0x1A4AA0, 0x99870A, 0xED7FCD, 0x8C3A78 };
    public static Color GetColor(ColorIndex colorIndex) { uint h = hex[(uint)colorIndex < hex.Length ? (int)colorIndex : 0]; return new Color((h >> 16) / 255f, (h >> 8 & 255) / 255f, (h & 255) / 255f, 1f); }
}

public class EquipmentDef : ScriptableObject
{
    public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    public string nameToken;
    public C colorIndex = C.Equipment;
    public Sprite pickupIconSprite;
    public Texture2D pickupIconTexture;
}

public static class EquipmentCatalog
{
    internal static EquipmentDef[] defs = new EquipmentDef[0];
    public static void Init() => defs = ContentSet.Index<EquipmentDef>((d, i) => d.equipmentIndex = (EquipmentIndex)i);
}

public class BuffDef : ScriptableObject { public BuffIndex buffIndex = BuffIndex.None; }

public static class BuffCatalog
{
    static BuffDef[] defs = new BuffDef[0];
    public static void Init() => defs = ContentSet.Index<BuffDef>((d, i) => d.buffIndex = (BuffIndex)i);
}

public struct PickupIndex
{
    public readonly int value;
    public static readonly PickupIndex none = new PickupIndex(-1);
    public PickupIndex(int value) => this.value = value;
    public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
    public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    public override bool Equals(object o) => o is PickupIndex p && p.value == value;
    public override int GetHashCode() => value;
}

public class PickupDef
{
    public PickupIndex pickupIndex = PickupIndex.none;
    public string internalName, nameToken;
    public ItemIndex itemIndex = ItemIndex.None;
    public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    public DroneIndex droneIndex = DroneIndex.None;
    public ItemTier itemTier = ItemTier.NoTier;
    public Color baseColor, darkColor;
    public struct GrantContext { public CharacterBody body; public PickupIndex pickupIndex; }
}

public static class PickupCatalog
{
    public static PickupDef[] allPickups = new PickupDef[0];
    /// <summary>
    /// Only items, equipment and drones get pickups here, so indices differ from the game, whose
    /// catalog also holds other pickups such as lunar coins.
    /// </summary>
    public static void Init()
    {
        var list = new List<PickupDef>();
        PickupDef Add(string name, string token, ItemTier tier)
        {
            var t = ItemTierCatalog.GetItemTierDef(tier);
            var p = new PickupDef { pickupIndex = new PickupIndex(list.Count), internalName = name, nameToken = token, itemTier = tier,
                baseColor = ColorCatalog.GetColor(t != null ? t.colorIndex : 0), darkColor = ColorCatalog.GetColor(t != null ? t.darkColorIndex : 0) };
            list.Add(p);
            return p;
        }
        foreach (var d in ItemCatalog.allItemDefs) Add("ItemIndex." + d.name, d.nameToken, d.tier).itemIndex = d.itemIndex;
        foreach (var e in EquipmentCatalog.defs)
        {
            var p = Add("EquipmentIndex." + e.name, e.nameToken, ItemTier.NoTier);
            p.equipmentIndex = e.equipmentIndex;
            p.baseColor = p.darkColor = ColorCatalog.GetColor(e.colorIndex);
        }
        foreach (var d in DroneCatalog.allDroneDefs)
            if (d != null) Add("DroneIndex." + d.name, d.nameToken, d.tier).droneIndex = d.droneIndex;
        allPickups = list.ToArray();
    }
    public static PickupDef GetPickupDef(PickupIndex pickupIndex) => (uint)pickupIndex.value < (uint)allPickups.Length ? allPickups[pickupIndex.value] : null;
    static PickupIndex Find(Func<PickupDef, bool> match) => allPickups.FirstOrDefault(match)?.pickupIndex ?? PickupIndex.none;
    public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => Find(p => p.itemIndex == itemIndex && itemIndex != ItemIndex.None);
    public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) => Find(p => p.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None);
    public static PickupIndex FindPickupIndex(DroneIndex droneIndex) => Find(p => p.droneIndex == droneIndex && droneIndex != DroneIndex.None);
}

public static class PickupTransmutationManager
{
    /// <summary>
    /// Equipment and drone pickups get null here, unlike the game, whose transmutation groups also
    /// cover equipment.
    /// </summary>
    public static PickupIndex[] GetAvailableGroupFromPickupIndex(PickupIndex pickupIndex)
    {
        var tier = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex ?? ItemIndex.None)?.tier;
        if (tier == null || tier == ItemTier.NoTier) return null;
        return PickupCatalog.allPickups.Where(p => ItemCatalog.GetItemDef(p.itemIndex) is ItemDef d && d.tier == tier && !d.hidden && !d.ContainsTag(ItemTag.WorldUnique)
            && (Run.instance == null || Run.instance.IsItemAvailable(d.itemIndex))).Select(p => p.pickupIndex).ToArray();
    }
}

public class Xoroshiro128Plus
{
    ulong s0, s1;
    public Xoroshiro128Plus(ulong seed) { s0 = Mix(ref seed); s1 = Mix(ref seed); }
    static ulong Mix(ref ulong x) { ulong z = x += 0x9E3779B97F4A7C15; z = (z ^ z >> 30) * 0xBF58476D1CE4E5B9; z = (z ^ z >> 27) * 0x94D049BB133111EB; return z ^ z >> 31; }
    public ulong nextUlong { get { ulong a = s0, b = s1, r = a + b; b ^= a; s0 = (a << 55 | a >> 9) ^ b ^ b << 14; s1 = b << 36 | b >> 28; return r; } }
    public float nextNormalizedFloat => (nextUlong >> 40) * (1f / 16777216f);
    public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)((long)maxExclusive - minInclusive));
    public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];
}
