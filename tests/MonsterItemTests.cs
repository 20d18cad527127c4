/*
 * Drives full runs to check the monster items granted by ESMALTE_PINK, ESMALTE_ROSA and
 * ESMALTE_ROXO, their timing and what the monster panel shows. Helpers count a master's items, and
 * Panels returns the Inventory of each EnemyInfoPanelInventoryProvider. Timing tests step the game
 * in fixed increments through GameHost, so exact second counts rest on those step sizes and on the
 * seed StartRun sets. The theory tests call the stage and item filters directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using Xunit;
using Items = RoR2.RoR2Content.Items;
using Object = UnityEngine.Object;

namespace AiqueOdio.Tests;

public class MonsterItemTests
{
    static CharacterMaster Monster() => GameHost.Spawn(TeamIndex.Monster);
    static Inventory[] Panels => Object.FindObjectsOfType<EnemyInfoPanelInventoryProvider>().Select(p => p.GetComponent<Inventory>()).ToArray();
    static ItemDef[] Held(CharacterMaster m) => ItemCatalog.allItemDefs.Where(d => m.inventory.GetItemCountPermanent(d.itemIndex) > 0).ToArray();
    static int Total(CharacterMaster m) => ItemCatalog.allItemDefs.Sum(d => m.inventory.GetItemCountPermanent(d.itemIndex));
    static int Count(CharacterMaster m, ItemDef item) => GameHost.Count(m.inventory, item);
    static bool Tonic(CharacterMaster m) => m.GetBody().HasBuff(RoR2Content.Buffs.TonicBuff);
    static void Advance(int stages) { for (int i = 0; i < stages; i++) GameHost.Advance(); }

    [Fact]
    public void PinkGivesEveryMonsterAWhiteItemAtOneSecondThenEachMinute()
    {
        GameHost.StartRun(true, "ESMALTE_PINK");
        GameHost.Advance();
        var a = Monster(); var b = Monster();
        var console = Console.Out; var sound = new StringWriter();
        Console.SetOut(sound);
        // The played sound shows up as a [Sound] console line, so output is captured and restored
        // in finally; nothing comes by 0.75 s, and the step to 1 s brings the first item.
        try { GameHost.Step(0.75f, 0.25f); Assert.Equal(0, Total(a)); GameHost.Step(0.25f, 0.25f); }
        finally { Console.SetOut(console); }
        var item = Assert.Single(Held(a));
        // Both monsters get the same item.
        Assert.Equal(1, Count(b, item));
        Assert.Contains("[Sound] Play_UI_obj_eclipseShrine_activate", sound.ToString());
        Assert.Equal($"<color=#FFFFFF>The monsters received {Language.GetString(item.nameToken)}.</color>", Assert.Single(Chat.readOnlyLog));
        var panel = Assert.Single(Panels);
        // The panel lags behind the item's animation; by 59.75 s (1 + 58.75) it shows the item and
        // a still holds one, and the step to 60 s brings the second.
        Assert.Equal(0, GameHost.Count(panel, item)); // shown after its animation
        GameHost.Step(58.75f, 0.25f);
        Assert.Equal(1, GameHost.Count(panel, item));
        Assert.Equal(1, Total(a));
        GameHost.Step(0.25f, 0.25f);
        Assert.Equal(2, Total(a));
        Assert.All(Held(a), d => Assert.Equal(ItemTier.Tier1, d.tier));
    }

    [Fact]
    public void OrangeGivesPearlsFromStageThreeButNotInTheBazaarNorTwicePerStage()
    {
        GameHost.StartRun(true, "ESMALTE_ROSA");
        var m = Monster();
        // Each pair is a scene to advance to and the same monster's running pearl total after it;
        // the total stays flat in the bazaar and on the last scene.
        foreach (var (scene, pearls) in new[] { ("golemplains", 0), ("blackbeach", 0), ("goolake", 1), ("bazaar", 1), ("golemplains", 3), ("computationalexchange", 6), ("blackbeach", 6) })
        {
            GameHost.Advance(scene);
            Assert.Equal(pearls, Count(m, Items.ShinyPearl));
        }
    }

    [Fact]
    public void PurpleGivesTonicFromStageFiveAndMicrobotsOnTheMoonAndStageSix()
    {
        GameHost.StartRun(true, "ESMALTE_ROXO");
        var early = Monster();
        // Two stage advances then the moon give early its first microbot; Tonic is still absent
        // one advance later and present on both monsters after the next.
        Advance(2);
        GameHost.Advance("moon2");
        Assert.Equal(1, Count(early, Items.CaptainDefenseMatrix));
        GameHost.Advance();
        Assert.False(Tonic(early));
        GameHost.Advance();
        var late = Monster();
        Assert.True(Tonic(early) && Tonic(late));
        GameHost.Advance();
        Assert.Equal(4, GameHost.Count(Assert.Single(Panels), Items.AutoCastEquipment));
        // Tonic is announced once in chat although two monsters hold it.
        Assert.Single(Chat.readOnlyLog, line => line.Contains("permanent Spinel Tonic"));
        // early has microbots from the moon and from a later stage, late only from the later
        // stage.
        Assert.Equal(2, Count(early, Items.CaptainDefenseMatrix));
        Assert.Equal(1, Count(late, Items.CaptainDefenseMatrix));
    }

    [Fact]
    public void DuplicatorAddsDecayingTemporaryCopiesThatLaterMonstersInherit()
    {
        GameHost.StartRun(true, "ESMALTE_PINK");
        Advance(2);
        var a = Monster(); var b = Monster();
        GameHost.Step(232f, 0.5f); // with this seed the fifth item is a Duplicator, the sixth a Frost Relic
        Assert.Equal(1, Count(a, DLC3Content.Items.Duplicator));
        var icicle = Items.Icicle.itemIndex;
        // No Frost Relic copy yet; 58 s later each monster and the panel hold one temporary copy.
        Assert.Equal(0f, a.inventory.GetTempItemRawValue(icicle));
        GameHost.Step(58f, 0.5f);
        foreach (var inventory in new[] { a.inventory, b.inventory, Panels.Single() })
        {
            Assert.Equal(1f, inventory.GetTempItemRawValue(icicle));
            Assert.Equal(90f, inventory.GetTempItemDecayValue(icicle), 3);
        }
        GameHost.Step(45f, 0.5f);
        // A monster spawned 45 s later starts from the decayed value, 0.5, not a fresh copy.
        Assert.Equal(0.5f, Monster().inventory.GetTempItemRawValue(icicle), 3);
    }

    [Fact]
    public void RunStartAndEndResetAndAnotherDifficultyWithoutPolishGivesNothing()
    {
        // Runs on, off, on: each run must start from zero, and a Normal run without artifacts
        // gives nothing, no chat and no panel.
        foreach (var on in new[] { true, false, true })
        {
            GameHost.StartRun(on, on ? new[] { "ESMALTE_PINK", "ESMALTE_ROSA", "ESMALTE_ROXO" } : new string[0]);
            var m = Monster();
            Advance(5);
            GameHost.Step(1f, 0.5f);
            Assert.Equal(on ? 7 : 0, Total(m)); // 1 + 2 + 3 pearls and the first item
            Assert.Equal(on ? 5 : 0, Chat.readOnlyLog.Count);
            Assert.Equal(on, Tonic(m));
            Assert.Equal(on ? new[] { 4 } : new int[0], Panels.Select(p => GameHost.Count(p, Items.AutoCastEquipment)));
        }
        // Ending the run must also remove the panel.
        Object.Destroy(Run.instance.gameObject);
        Assert.Empty(Panels);
    }

    /// <summary>
    /// Stage 1 allows only white; stage 2 allows red, boss and food; lunar and void stay out even
    /// at stage 5; ignoreStage lifts the stage limit.
    /// </summary>
    [Theory]
    [InlineData(ItemTier.Tier1, 1, false, true)]
    [InlineData(ItemTier.Tier2, 1, false, false)]
    [InlineData(ItemTier.FoodTier, 1, false, false)]
    [InlineData(ItemTier.Tier3, 2, false, true)]
    [InlineData(ItemTier.Boss, 2, false, true)]
    [InlineData(ItemTier.FoodTier, 2, false, true)]
    [InlineData(ItemTier.Lunar, 5, false, false)]
    [InlineData(ItemTier.VoidTier2, 5, false, false)]
    [InlineData(ItemTier.Tier3, 1, true, true)]
    public void StageRulesAllowOnlyWhiteOnStageOne(ItemTier tier, int stage, bool ignoreStage, bool allowed) =>
        Assert.Equal(allowed, MonsterItemStageRules.Allows(tier, stage, ignoreStage));

    [Fact]
    public void IntervalShrinksToFifteenSecondsAndMonstersNeverHoldTwoExtraLivesOrUnlistedBossItems()
    {
        var run = GameHost.StartRun(true, "ESMALTE_PINK");
        run.availableTier1DropList.Clear(); // the run's rules leave Dio's Best Friend as the only white, green or red
        run.availableTier2DropList.Clear();
        run.availableTier3DropList.RemoveAll(pickup => pickup != PickupCatalog.FindPickupIndex(Items.ExtraLife.itemIndex));
        Advance(4);
        var m = Monster();
        GameHost.Step(47.5f, 0.5f);
        Assert.Equal(1, Total(m)); // stage 4: at 1 s and 48 s
        GameHost.Step(0.5f, 0.5f);
        Assert.Equal(2, Total(m));
        Advance(4);
        GameHost.Step(14.5f, 0.5f);
        Assert.Equal(2, Total(m)); // stage 8: every 15 s from 63 s
        // 900 s at one item per 15 s adds 60, for 62 in all.
        GameHost.Step(900f, 0.5f);
        Assert.Equal(62, Total(m));
        // Only one Dio's Best Friend although it is the sole green or red choice, and no Queen's
        // Gland.
        Assert.Equal(1, Count(m, Items.ExtraLife));
        Assert.DoesNotContain(Items.BeetleGland, Held(m));
    }

    /// <summary>
    /// At stage 2 without the override, so the result rests on tier, name and tag: some names are
    /// blocked in any tier, ExtraLife passes despite AIBlacklist, and the Scrap tag blocks.
    /// </summary>
    [Theory]
    [InlineData("Syringe", ItemTier.Tier1, ItemTag.Damage, true)]
    [InlineData("TreasureCache", ItemTier.Tier1, ItemTag.Utility, false)]
    [InlineData("BonusGoldPackOnKill", ItemTier.Tier2, ItemTag.Utility, false)]
    [InlineData("Talisman", ItemTier.Tier3, ItemTag.Utility, false)]
    [InlineData("ExtraLife", ItemTier.Tier3, ItemTag.AIBlacklist, true)]
    [InlineData("Clover", ItemTier.Tier3, ItemTag.AIBlacklist, false)]
    [InlineData("ScrapGreen", ItemTier.Tier2, ItemTag.Scrap, false)]
    [InlineData("SprintWisp", ItemTier.Boss, ItemTag.Damage, true)]
    [InlineData("BeetleGland", ItemTier.Boss, ItemTag.Utility, false)]
    [InlineData("UltimateMeal", ItemTier.FoodTier, ItemTag.Healing, true)]
    [InlineData("Cake", ItemTier.FoodTier, ItemTag.Healing, false)]
    public void NameListsAndTagsFilterMonsterItems(string name, ItemTier tier, ItemTag tag, bool allowed)
    {
        var item = UnityEngine.ScriptableObject.CreateInstance<ItemDef>();
        item.name = name; item.tier = tier; item.tags = new[] { tag };
        var rule = typeof(AiqueOdioPlugin).GetMethod("IsAllowedMonsterItem", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(allowed, rule.Invoke(null, new object[] { item, 2, false }));
    }
}
