/*
 * Checks the plug-in's world changes in runs: drone vendor cards and terminals, scrapper and
 * shopkeeper placement in safe areas, Sojourn drain, Mithrix speed and the Runic Lens proc-chain
 * IL hook. Helpers build a one-category card selection and populate a scene director with a given
 * credit. Others read terminal drone indices, capture log text, place marker objects in a scene
 * and find spawned scrappers. Most facts contrast a default GameHost run with one started with
 * false, where the changes must not show.
 */
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using Shop = RoR2.DroneVendorMultiShopController;

namespace AiqueOdio.Tests;

public class WorldTests
{
    /// <summary>
    /// Loads the triple drone vendor spawn card synchronously from Addressables by its asset path.
    /// </summary>
    static InteractableSpawnCard Triple => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/DLC3/DroneVendorMultiShop/iscTripleDroneVendor.asset").WaitForCompletion();
    static SpawnCard Broken(int drone) => DroneCatalog.allDroneDefs[drone].droneBrokenSpawnCard;
    static (DirectorCard[], GameObject[]) Populate(int credit, params SpawnCard[] cards)
    {
        var s = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        // Only the first card gets weight 1 and the rest weight 0, so the director can only pick
        // the first card.
        s.categories = new[] { new DirectorCardCategorySelection.Category { cards = cards.Select((c, i) => new DirectorCard { spawnCard = c, selectionWeight = i == 0 ? 1 : 0 }).ToArray() } };
        var d = new GameObject("Director").AddComponent<SceneDirector>();
        d.interactableCredit = credit;
        // Returning the category's cards after PopulateScene exposes any card the plug-in swapped
        // in during population.
        return (s.categories[0].cards, d.PopulateScene(s).ToArray());
    }
    /// <summary>
    /// Sorted, so the check ignores which terminal sells which drone.
    /// </summary>
    static int[] Drones(Shop s) => s._terminals.Select(t => (int)PickupCatalog.GetPickupDef(t.CurrentPickupIndex).droneIndex).OrderBy(i => i).ToArray();
    static string Logged(Action act)
    {
        var text = "";
        EventHandler<BepInEx.Logging.LogEventArgs> h = (_, e) => text += e.Data;
        Log.Source.LogEvent += h;
        // The handler is removed in finally even if act throws, so later captures do not collect
        // this text.
        try { act(); return text; } finally { Log.Source.LogEvent -= h; }
    }
    static GameObject Put(Scene scene, string name, float x, float z, params Type[] types)
    {
        var g = new GameObject(name, types);
        g.transform.position = new(x, 0f, z);
        // Moving the object into the given scene lets scene-based searches find it and lets Clear
        // delete it.
        SceneManager.MoveGameObjectToScene(g, scene);
        return g;
    }
    static GameObject[] Scrappers(Scene s) => s.GetRootGameObjects().Where(g => g.name == "Scrapper(Clone)").ToArray();
    /// <summary>
    /// Plain 3D distance; objects made by Put sit at height 0.
    /// </summary>
    static float Flat(GameObject a, GameObject b) => Vector3.Distance(a.transform.position, b.transform.position);
    static void Clear(params Scene[] scenes) { foreach (var g in scenes.SelectMany(s => s.GetRootGameObjects())) Object.Destroy(g); }

    [Fact]
    public void DroneShopsSellEveryDroneOnceAndLegendaryAtRepairPrice()
    {
        var run = GameHost.StartRun();
        GameHost.Advance();
        var vendor = Object.Instantiate(Triple);
        // The working card gets a test prefab carrying the shop component, with cost 30 and one
        // spawn per stage.
        vendor.prefab = EngineLoop.Prefab("DroneVendor", typeof(Shop));
        (vendor.directorCreditCost, vendor.maxSpawnsPerStage) = (30, 1);
        // A credit of 30 exactly pays for one vendor.
        var (cards, spawned) = Populate(30, vendor, Broken(0));
        var clone = (InteractableSpawnCard)cards[0].spawnCard;
        // The director's first card is a clone whose prefab is back to the asset's own, with cost
        // and limit carried over. The broken drone card is left as given.
        Assert.Equal((Triple.prefab, 30, 1, Broken(0)), (clone.prefab, clone.directorCreditCost, clone.maxSpawnsPerStage, cards[1].spawnCard));
        var shop = spawned[0].GetComponent<Shop>();
        var excluded = shop.excludedDronesDropTable = ScriptableObject.CreateInstance<PickupDropTable>();
        excluded.pickupEntries = new[] { new PickupDropTable.PickupDefEntry { pickupDef = DroneCatalog.allDroneDefs[1] } };
        GameHost.Step(.1f);
        // Drone 1 is excluded by the drop table, and each of the others is sold once.
        Assert.Equal(new[] { 0, 2, 3 }, Drones(shop));
        Assert.Equal(.8f, shop.tier1Chance.max);
        // Buying from one terminal makes all three unavailable.
        shop._terminals[1].purchaseInteraction.OnInteractionBegin(new GameObject("Buyer").AddComponent<Interactor>());
        Assert.All(shop._terminals, t => Assert.False(t.purchaseInteraction.available));

        GameHost.Advance();
        GameHost.Step(.1f);
        // With 175 credit and only the broken drone 7 card, the spawned shop sells drone 7.
        var legendary = Populate(175, Broken(7)).Item2[0].GetComponent<Shop>();
        legendary.excludedDronesDropTable = excluded;
        GameHost.Step(.1f);
        Assert.Same(excluded, legendary.excludedDronesDropTable);
        Assert.Equal(new[] { 7 }, Drones(legendary));
        // The legendary terminal costs the difficulty-scaled 350.
        Assert.Equal(run.GetDifficultyScaledCost(350), legendary._terminals[0].purchaseInteraction.cost);
        Assert.False(legendary.ShouldDisplayHologram(null));
    }

    [Fact]
    public void DroneShopTiersPositionsAndFallbacks()
    {
        var run = GameHost.StartRun();
        GameHost.Advance();
        Shop Spawn(Transform[] positions = null)
        {
            // tier1Chance is reset to its default; positions replace the prefab's own only when
            // given.
            var s = Object.Instantiate(Triple.prefab).GetComponent<Shop>();
            (s.tier1Chance, s.terminalPositions) = (default, positions ?? s.terminalPositions);
            GameHost.Step(.1f);
            return s;
        }
        int[] X(Shop s) => s._terminals.Select(t => (int)Math.Round(t.transform.position.x)).OrderBy(x => x).ToArray();
        // Default positions put terminals at x = -2, 0, 2 and 4 after rounding.
        Assert.Equal(new[] { -2, 0, 2, 4 }, X(Spawn()));
        // No positions yields no terminals and a log containing padrão.
        Assert.Contains("padrão", Logged(() => Assert.Empty(Spawn(new Transform[0])._terminals)));
        run.stageClearCount = 3;
        var tier2 = Spawn();
        // After 3 cleared stages, two terminals sell drones 5 and 6 at x = -2 and 2.
        Assert.Equal(new[] { 5, 6, -2, 2 }, Drones(tier2).Concat(X(tier2)));
        run.availableTier2DroneList.Clear();
        // With no tier 2 drones left, the shop falls back to drones 0 to 3.
        Assert.Equal(new[] { 0, 1, 2, 3 }, Drones(Spawn()));
        run.availableTier1DroneList.Clear();
        // With both lists empty, three terminals still appear and the fallback is logged.
        Assert.Contains("padrão", Logged(() => Assert.Equal(3, Spawn()._terminals.Length)));
        GameHost.StartRun(false);
        // In a run started with false, the cards stay as given, in the same order.
        Assert.Equal(new[] { Broken(7), Triple }, Populate(0, Broken(7), Triple).Item1.Select(c => c.spawnCard));
    }

    [Fact]
    public void SafeAreasGetScrapperAndNewt()
    {
        GameHost.StartRun();
        var bazaar = GameHost.Advance("bazaar").gameObject.scene;
        var newt = Put(bazaar, "ShopkeeperPosition", 0, 0);
        var master = new GameObject("ShopkeeperMaster", typeof(CharacterMaster)).GetComponent<CharacterMaster>();
        var trigger = new GameObject("SpawnShopkeeperTrigger", typeof(OnPlayerEnterEvent));
        master.bodyPrefab = BodyCatalog.FindBodyPrefab("ShopkeeperBody");
        master.transform.SetParent(newt.transform, false);
        trigger.transform.SetParent(newt.transform, false);
        // The persistent listener calls SpawnBodyHere on the master, the same shape the plug-in
        // finds in the bazaar.
        trigger.GetComponent<OnPlayerEnterEvent>().action.AddPersistentListener(master, "SpawnBodyHere");
        var marks = new[] { newt, Put(bazaar, "LunarCauldron, GreenToRed", 11, 1), Put(bazaar, "LunarCauldron, WhiteToGreen", 11, -1) };
        GameHost.Step(1f);
        // After 1 s the shopkeeper body exists and the trigger has been deactivated.
        Assert.True(master.GetBody() && !trigger.activeSelf);
        var scrapper = Assert.Single(Scrappers(bazaar));
        // The scrapper sits at least 6 units from the shopkeeper and both cauldrons.
        Assert.All(marks, m => Assert.True(Flat(m, scrapper) >= 6f));
        var exchange = GameHost.Advance("computationalexchange").gameObject.scene;
        var meal = Put(exchange, "MealPrep", 3, 3, typeof(MealPrepController));
        GameHost.Step(1f);
        // In the computational exchange, the scrapper lands 7 to 9 units from MealPrep.
        Assert.InRange(Flat(meal, Assert.Single(Scrappers(exchange))), 7f, 9f);
        Object.Destroy(master.bodyInstanceObject);
        Clear(bazaar, exchange);
    }

    [Fact]
    public void SafeAreaGivesUpAndSkipsOtherStagesAndRuns()
    {
        GameHost.StartRun();
        // Without shopkeeper or cauldron markers, the plug-in gives up within 13 s and logs the
        // failure.
        var log = Logged(() => { GameHost.Advance("bazaar"); GameHost.Step(13f); });
        Assert.Matches("Newt.*Scrapper não criado em bazaar", log);
        var plains = GameHost.Advance().gameObject.scene;
        // MealPrep on another stage gets no scrapper.
        Put(plains, "MealPrep", 0, 0, typeof(MealPrepController));
        GameHost.Step(1f);
        GameHost.StartRun(false);
        var exchange = GameHost.Advance("computationalexchange").gameObject.scene;
        // In a run started with false, even the exchange gets none.
        Put(exchange, "MealPrep", 0, 0, typeof(MealPrepController));
        GameHost.Step(1f);
        Assert.Empty(Scrappers(plains).Concat(Scrappers(exchange)));
        Clear(plains, exchange);
    }

    [Fact]
    public void SojournDrainsTranscendenceRiderByBaseHealth()
    {
        GameHost.StartRun();
        FieldInfo Field(string name) => typeof(SojournVehicle).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        var riders = new[] { "A", "B" }.Select(n => GameHost.AddPlayer(n).master.GetBody()).ToArray();
        riders[0].inventory.GiveItemPermanent(RoR2Content.Items.ShieldOnly.itemIndex);
        // Each rider gets a SojournVehicle whose private passengerBody points back at it, with
        // level 3.
        var vehicles = riders.Select(r => { r.level = 3f; var v = r.gameObject.AddComponent<HealthComponent>().gameObject.AddComponent<SojournVehicle>(); Field("passengerBody").SetValue(v, r); return v; }).ToArray();
        GameHost.Step(.1f);
        // The rider with ShieldOnly loses 1% of its base health at level 3: (110 + 33 × 2) × 0.01
        // = 1.76, leaving 98.24.
        Assert.Equal(100f - (110f + 33f * 2f) * .01f, riders[0].GetComponent<HealthComponent>().health, 3);
        // The rider without it loses 1.
        Assert.Equal(99f, riders[1].GetComponent<HealthComponent>().health, 3);
        // Vehicle health itself stays at 100.
        Assert.All(vehicles, v => Assert.Equal(100f, Field("vehicleHealth").GetValue(v)));
        foreach (var v in vehicles) Object.Destroy(v);
    }

    [Fact]
    public void MithrixNeverOutrunsItsBaseSpeed()
    {
        float Speed(bool aiqueOdio, string name, bool sprinting)
        {
            GameHost.StartRun(aiqueOdio);
            var body = GameHost.Spawn(TeamIndex.Monster, name).GetBody();
            // Three hooves give a speed bonus that Mithrix bodies must not exceed.
            body.inventory.GiveItemPermanent(RoR2Content.Items.Hoof.itemIndex, 3);
            body.isSprinting = sprinting;
            body.RecalculateStats();
            return MathF.Round(body.moveSpeed, 2);
        }
        // The same BrotherBody reads 15 in an AiQueOdio run and 21.3 in a plain one. Sprinting
        // BrotherHurtBody reads 21.75 and LemurianBody 8.52.
        Assert.Equal(new[] { 15f, 21.75f, 8.52f, 21.3f }, new[] { Speed(true, "BrotherBody", false), Speed(true, "BrotherHurtBody", true), Speed(true, "LemurianBody", false), Speed(false, "BrotherBody", false) });
    }

    [Fact]
    public void RunicLensMeteorKeepsProcChain()
    {
        var il = ILHookEndpoints.Last(typeof(RoR2.Items.MeteorAttackOnHighDamageBodyBehavior).GetMethod("DetonateRunicLensMeteor")).Body.Instructions;
        // Locates the meteor's single Fire call in the hooked body.
        int fire = il.IndexOf(il.Single(i => i.Operand is MethodReference m && m.Name == "Fire"));
        // Before Fire, the hook duplicates the BlastAttack, loads the DamageInfo local and the
        // delegate index, then calls the delegate.
        Assert.Equal(new[] { OpCodes.Dup, OpCodes.Ldloc, OpCodes.Ldc_I4, OpCodes.Call }, il.Skip(fire - 4).Take(4).Select(i => i.OpCode));
        Assert.Equal("RoR2.DamageInfo", ((VariableDefinition)il[fire - 3].Operand).VariableType.FullName);
        // The delegate index operand selects the injected action from ILCursor.Delegates.
        var apply = (Action<BlastAttack, DamageInfo>)ILCursor.Delegates[(int)il[fire - 2].Operand];
        foreach (var aiqueOdio in new[] { true, false })
        {
            GameHost.StartRun(aiqueOdio);
            var meteor = new BlastAttack();
            apply(meteor, new DamageInfo { procChainMask = new() { mask = 1u << (int)ProcType.Behemoth } });
            // With only Behemoth set on the hit, an AiQueOdio run gives the meteor bit 0 plus
            // LightningStrikeOnHit; a plain run leaves 0.
            Assert.Equal(aiqueOdio ? 1u | 1u << (int)ProcType.LightningStrikeOnHit : 0u, meteor.procChainMask.mask);
        }
        // Game code without the meteor's Fire is left as it is, with the error logged.
        var fix = (ILContext.Manipulator)Delegate.CreateDelegate(typeof(ILContext.Manipulator), typeof(AiqueOdioPlugin).GetMethod("FixRunicLensProcChain", BindingFlags.NonPublic | BindingFlags.Static));
        // The plug-in's private manipulator is applied to NoMeteor, which has no Fire call, so no
        // dup may be injected.
        var other = typeof(WorldTests).GetMethod(nameof(NoMeteor), BindingFlags.NonPublic | BindingFlags.Static);
        int errors = 0;
        EventHandler<BepInEx.Logging.LogEventArgs> count = (_, e) => errors += e.Level == BepInEx.Logging.LogLevel.Error ? 1 : 0;
        Log.Source.LogEvent += count;
        try { using (new MonoMod.RuntimeDetour.ILHook(other, fix)) Assert.DoesNotContain(ILHookEndpoints.Last(other).Body.Instructions, i => i.OpCode == OpCodes.Dup); }
        finally { Log.Source.LogEvent -= count; }
        // Exactly one error is logged for that method.
        Assert.Equal(1, errors);
    }

    static bool NoMeteor(DamageInfo hit) { var copy = hit; return copy != null; }
}
