/*
 * Exercises the ESMALTE_PRETO and ESMALTE_AZUL artifacts and their helpers against a live run
 * hosted by GameHost. The black test gives items to player inventories and counts what lands on a
 * spawned monster. It edits shared item data, a hook and a log subscription, and restores them in
 * finally so later tests see the stock catalog. The blue test reads the IL left in the difficulty
 * recalculation and calls the inserted delegates directly. The last tests call the ledger,
 * temporary-count and suppression helpers without the game loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using Xunit;
using I = RoR2.RoR2Content.Items;

namespace AiqueOdio.Tests;

public class BlackBlueTests
{
    /// <summary>
    /// Covers every member kind, so private and static members of the game and the plug-in can be
    /// reached by reflection.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// The blue manipulator's target; the blue test reads the last IL hook endpoint of this method
    /// to find the patched scalingValue loads.
    /// </summary>
    static readonly MethodInfo Difficulty = typeof(Run).GetMethod("RecalculateDifficultyCoefficentInternal", Any);

    /// <summary>
    /// Collects plug-in log lines as strings; the caller must unsubscribe the returned handler, as
    /// both tests do in finally, or later tests would keep appending to a stale list.
    /// </summary>
    static List<string> Listen(out EventHandler<LogEventArgs> handler)
    {
        var log = new List<string>();
        // Appending an empty string turns null Data into a string, so the later Contains checks
        // never meet null.
        Log.Source.LogEvent += handler = (_, e) => log.Add(e.Data + "");
        return log;
    }

    [Fact]
    public void BlackGivesMonstersOneItemPerNTeamAcquisitionsAndIgnoresTheExcludedOnes()
    {
        // Normal difficulty with only ESMALTE_PRETO on, so every monster item here comes from that
        // artifact.
        GameHost.StartRun(false, "ESMALTE_PRETO");
        NetworkUser a = GameHost.AddPlayer("A"), b = GameHost.AddPlayer("B");
        Inventory p = a.master.inventory, m = GameHost.Spawn(TeamIndex.Monster).inventory;
        // Sums permanent or temporary stacks over every item of one tier, so asserts don't depend
        // on which item was picked.
        int Got(ItemTier tier, bool temp) => ItemCatalog.allItemDefs.Where(d => d.tier == tier).Sum(d => temp ? m.GetItemCountTemp(d.itemIndex) : m.GetItemCountPermanent(d.itemIndex));

        // The first white acquisition gives nothing and the second, by the other player, gives
        // one: the count is shared across the team and reaches the threshold at two here.
        p.GiveItemPermanent(I.Syringe.itemIndex);
        Assert.Equal(0, Got(ItemTier.Tier1, false));
        b.master.inventory.GiveItemPermanent(I.Hoof.itemIndex);
        Assert.Equal(1, Got(ItemTier.Tier1, false));
        // A temporary grant of amount 2 counts as two whole items (see
        // TemporaryAcquisitionCountsWholeReceivedItems), so one call reaches the threshold and the
        // monster gets one temporary white tagged Damage.
        p.GiveItemTemp(I.Bear.itemIndex, 2f);
        Assert.Equal(1, Got(ItemTier.Tier1, true));
        Assert.Contains(ItemCatalog.allItemDefs, d => m.GetItemCountTemp(d.itemIndex) == 1 && d.ContainsTag(ItemTag.Damage));

        var log = Listen(out var handler);
        // A conversion nested inside the grant of another one, on the same inventory.
        On.RoR2.Inventory.hook_GiveItemPermanent_ItemIndex_int nest = (orig, self, item, count) =>
        {
            // Giving Crowbar to p first runs a Syringe-to-Hoof conversion on the same inventory,
            // so one conversion happens inside the grant of another.
            if (self == p && item == I.Crowbar.itemIndex) new Inventory.ItemTransformation { originalItemIndex = I.Syringe.itemIndex, newItemIndex = I.Hoof.itemIndex, maxToTransform = 2 }.TryTransform(p, out _);
            orig(self, item, count);
        };
        On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int += nest;
        // Saved because the catalog's ItemDef objects are shared by every later test in the
        // process.
        var tags = I.Tooth.tags;
        try
        {
            // None of these grants, nor those below up to the drones, is expected to raise the
            // monster's white count.
            foreach (var item in new[] { I.ShieldOnly, I.ScrapWhite, I.BoostHp }) p.GiveItemPermanent(item.itemIndex, 2);
            // Tooth is made AI-blacklisted and Bear hidden only for this test; finally puts both
            // back.
            I.Tooth.tags = new[] { ItemTag.AIBlacklist };
            I.Bear.hidden = true;
            p.GiveItemPermanent(I.Tooth.itemIndex, 2);
            p.GiveItemPermanent(I.Bear.itemIndex, 2);
            m.GiveItemPermanent(I.Syringe.itemIndex, 2);
            // An arriving transfer orb is another grant path that must not count as a team
            // acquisition.
            new ItemTransferOrb { itemIndex = I.Syringe.itemIndex, stack = 4, inventoryToGrantTo = p }.OnArrival();
            // This conversion fires the nested hook, which is why p ends with two Hoof.
            Assert.True(new Inventory.ItemTransformation { originalItemIndex = I.Syringe.itemIndex, newItemIndex = I.Crowbar.itemIndex, maxToTransform = 2 }.TryTransform(p, out _));
            Assert.Equal(2, p.GetItemCountPermanent(I.Hoof.itemIndex));

            var body = a.master.GetBody();
            var interactor = body.gameObject.AddComponent<Interactor>();
            DroneDef Drone(string name) => DroneCatalog.allDroneDefs.First(d => d.name == name);
            // Instantiates the broken drone's prefab and buys it through its PurchaseInteraction
            // with the player's interactor.
            void Repair(string name) => UnityEngine.Object.Instantiate(Drone(name).droneBrokenSpawnCard.prefab).GetComponent<PurchaseInteraction>().OnInteractionBegin(interactor);
            // Grants a drone pickup straight to the body through DroneDef.AttemptGrant, with no
            // purchase.
            void PickUp(string name) { var context = new PickupDef.GrantContext { body = body, pickupIndex = PickupCatalog.FindPickupIndex(Drone(name).droneIndex) }; DroneDef.AttemptGrant(ref context); }
            // Two repairs of the same turret must write no Esmalte Preto line to the log.
            Repair("Turret1"); Repair("Turret1");
            Assert.DoesNotContain(log, line => line.Contains("Esmalte Preto"));

            // A drone vendor terminal created on the fly, set to sell a FlameDrone and then bought
            // by the player.
            var terminal = new GameObject("Terminal", typeof(PurchaseInteraction), typeof(DroneVendorTerminalBehavior)).GetComponent<DroneVendorTerminalBehavior>();
            terminal.SetPickup(new UniquePickup(PickupCatalog.FindPickupIndex(Drone("FlameDrone").droneIndex)), false);
            terminal.purchaseInteraction.OnInteractionBegin(interactor);
            PickUp("EquipmentDrone");
            Repair("MegaDrone"); PickUp("MegaDrone");
            // 2 of the 3 whites were given straight to the monster.
            Assert.Equal(new[] { 3, 1, 1 }, new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 }.Select(t => Got(t, false)));
        }
        finally
        {
            // Restores the shared item data, hook and log handler even when an assert fails; the
            // plug-in is loaded once per process, so leftovers would reach every later test.
            I.Tooth.tags = tags;
            I.Bear.hidden = false;
            On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int -= nest;
            Log.Source.LogEvent -= handler;
        }
    }

    [Fact]
    public void BlueFollowsBothScalingReadsWithTheDelegateAndSkipsOtherMethods()
    {
        GameHost.StartRun(false, "ESMALTE_AZUL");
        // Exactly two scalingValue loads are expected in the hooked body.
        var reads = ILHookEndpoints.Last(Difficulty).Body.Instructions.Where(i => i.MatchLdfld<DifficultyDef>("scalingValue")).ToList();
        Assert.Equal(2, reads.Count);
        // After each load comes an instruction whose int operand indexes ILCursor.Delegates, then
        // a call; that operand yields the Func that rewrites the loaded value.
        Func<float, float>[] bonus = reads.Select(i => (Func<float, float>)ILCursor.Delegates[(int)i.Next.Operand]).ToArray();
        Assert.All(reads, i => Assert.Equal(OpCodes.Call, i.Next.Next.OpCode));
        // With the artifact on, 3 becomes 5; after disabling, the same delegates return 3, so they
        // check the artifact on every call.
        Assert.All(bonus, f => Assert.Equal(5f, f(3f)));
        RunArtifactManager.instance.SetArtifactEnabledServer(GameHost.Artifact("ESMALTE_AZUL"), false);
        Assert.All(bonus, f => Assert.Equal(3f, f(3f)));

        var log = Listen(out var handler);
        // Binds the plug-in's private manipulator so it can be applied to other methods.
        var blue = (ILContext.Manipulator)Delegate.CreateDelegate(typeof(ILContext.Manipulator), typeof(AiqueOdioPlugin).GetMethod("ApplyBlueArtifactScaling", Any));
        try
        {
            // OneRead and ThreeReads have one and three loads; hooking either must insert no call,
            // and using removes each hook right after its check.
            foreach (var other in new[] { nameof(OneRead), nameof(ThreeReads) }.Select(name => typeof(BlackBlueTests).GetMethod(name, Any)))
            {
                using (new ILHook(other, blue)) Assert.DoesNotContain(ILHookEndpoints.Last(other).Body.Instructions, i => i.OpCode == OpCodes.Call);
            }
            // Each skipped method logs one Esmalte Azul line, two in all.
            Assert.Equal(2, log.Count(line => line.Contains("Esmalte Azul")));
        }
        finally { Log.Source.LogEvent -= handler; }
    }

    /// <summary>
    /// Skip-check targets with one and three reads, on either side of the two in the real method.
    /// </summary>
    static float OneRead(DifficultyDef d) => d.scalingValue;
    static float ThreeReads(DifficultyDef d) => d.scalingValue + d.scalingValue * d.scalingValue;

    [Fact]
    public void LedgerCountsPerRarityAndKindKeepsTheRemainderAndIsClearedByTheRun()
    {
        GameHost.StartRun(false);
        // The plug-in's static ledger; the run start above clears it, so every counter begins at
        // zero.
        var ledger = (BlackAcquisitionLedger)typeof(AiqueOdioPlugin).GetField("BlackLedger", Any).GetValue(null);
        // Arguments are rarity, temporary flag, count and N; the first three calls each leave one
        // pending in a separate counter, since counts are kept per rarity and per kind.
        Assert.Equal(0, ledger.Add(0, false, 1, 2));
        Assert.Equal(0, ledger.Add(0, true, 1, 2));
        Assert.Equal(0, ledger.Add(1, false, 1, 2));
        // Rarity 0 permanent had 1 pending; adding 4 makes 5, which at N = 2 grants 2 and keeps 1,
        // so the next single acquisition grants 1.
        Assert.Equal(2, ledger.Add(0, false, 4, 2));
        Assert.Equal(1, ledger.Add(0, false, 1, 2));
        // With N of 0 the three acquisitions come back as three items.
        Assert.Equal(3, ledger.Add(2, false, 3, 0));
        // A negative count grants nothing.
        Assert.Equal(0, ledger.Add(1, false, -5, 2));
        Assert.Equal(0, ledger.Add(0, false, 1, 2)); // one pending when the run ends, another when the next starts
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        // Had the run's end kept the pending one, this would make two and grant one; the same
        // holds for the next start below.
        Assert.Equal(0, ledger.Add(0, false, 1, 2));
        GameHost.StartRun(false);
        Assert.Equal(0, ledger.Add(0, false, 1, 2));
    }

    /// <summary>
    /// Whole items received, capped at the amount: (2, 1.5) floors to 1, (1, 0.9995) still counts
    /// as 1, (3, 5) caps at 3, and a negative received gives 0.
    /// </summary>
    [Theory]
    [InlineData(2f, 2f, 2)]
    [InlineData(2f, 1.5f, 1)]
    [InlineData(1f, 0.9995f, 1)]
    [InlineData(3f, 5f, 3)]
    [InlineData(2f, -1f, 0)]
    public void TemporaryAcquisitionCountsWholeReceivedItems(float amount, float received, int expected) =>
        Assert.Equal(expected, BlackTemporaryAcquisition.Count(amount, received));

    [Fact]
    public void SuppressionNestsPerInventory()
    {
        var s = new AcquisitionSuppression<object>();
        object a = new(), b = new();
        // An Exit with no matching Enter must not throw or leave a count.
        s.Exit(a);
        // Two Enters and one Exit keep a still open, and each key is tracked on its own.
        s.Enter(a); s.Enter(a); s.Exit(a);
        Assert.True(s.Contains(a));
        Assert.False(s.Contains(b));
        s.Exit(a);
        Assert.False(s.Contains(a));
        // A null key is ignored and never reported as contained.
        s.Enter(null);
        Assert.False(s.Contains(null));
    }
}
