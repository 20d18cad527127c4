// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static RoR2.ItemTier;
using H = MonoMod.RuntimeDetour.HookGen.HookEndpoints;
using O = On.RoR2;
using HS = On.RoR2.DroneVendorMultiShopController;
namespace RoR2;
public enum DroneIndex { None = -1 }
public class DroneDef : ScriptableObject
{
    public DroneIndex droneIndex = DroneIndex.None;
    public ItemTier tier;
    public string nameToken;
    public GameObject bodyPrefab, masterPrefab;
    public InteractableSpawnCard droneBrokenSpawnCard;
    public ExpansionDef requiredExpansion;
    public ExpansionDef GetRequiredExpansion() => requiredExpansion;
    internal static CharacterMaster Summon(DroneIndex i, Component summoner) => DroneCatalog.GetDroneDef(i) is DroneDef d && d && summoner
        ? new MasterSummon { masterPrefab = d.masterPrefab, summonerBodyObject = summoner.gameObject, position = summoner.transform.position }.Perform() : null;
    public static void AttemptGrant(ref PickupDef.GrantContext context) => H.Chain<O.DroneDef.orig_AttemptGrant, O.DroneDef.hook_AttemptGrant>(Grant)(ref context);
    static void Grant(ref PickupDef.GrantContext c) => Summon(PickupCatalog.GetPickupDef(c.pickupIndex)?.droneIndex ?? DroneIndex.None, c.body);
}
// The content set's drones (Turret1 is the stationary one) and the interactable cards that Addressables serves.
public static class DroneCatalog
{
    public static DroneDef[] allDroneDefs = new DroneDef[0];
    public static DroneDef GetDroneDef(DroneIndex droneIndex) => (uint)droneIndex < (uint)allDroneDefs.Length ? allDroneDefs[(int)droneIndex] : null;
    static InteractableSpawnCard Card(string name, GameObject prefab, int credits) { var c = ScriptableObject.CreateInstance<InteractableSpawnCard>(); c.name = name; c.prefab = prefab; c.directorCreditCost = credits; return c; }
    // The cards exist before the game loads, as Addressables assets do.
    static DroneCatalog()
    {
        var shop = EngineLoop.Prefab("DroneVendorMultiShop", typeof(DroneVendorMultiShopController)).GetComponent<DroneVendorMultiShopController>();
        shop.terminalPrefab = EngineLoop.Prefab("DroneVendorTerminal", typeof(PurchaseInteraction), typeof(DroneVendorTerminalBehavior));
        shop.terminalPositions = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            var t = shop.terminalPositions[i] = new GameObject("TerminalPosition" + i).transform;
            GameObject.all.Remove(t.gameObject); t.SetParent(shop.transform, false); t.position = new Vector3(2f * i - 2f, 0f, 0f);
        }
        Addressables.Register("RoR2/DLC3/DroneVendorMultiShop/iscTripleDroneVendor.asset", Card("iscTripleDroneVendor", shop.gameObject, 20));
        Addressables.Register("RoR2/Base/Scrapper/iscScrapper.asset", Card("iscScrapper", EngineLoop.Prefab("Scrapper", typeof(NetworkIdentity)), 0));
    }
    public static void Init()
    {
        allDroneDefs = new[] { ("Drone1", Tier1, 40), ("Drone2", Tier1, 40), ("MissileDrone", Tier1, 60), ("EmergencyDrone", Tier1, 100), ("Turret1", Tier1, 35),
            ("FlameDrone", Tier2, 100), ("EquipmentDrone", Tier2, 60), ("MegaDrone", Tier3, 350) }.Select((x, i) =>
        {
            var (n, tier, cost) = x;
            var d = ScriptableObject.CreateInstance<DroneDef>();
            d.name = n; d.droneIndex = (DroneIndex)i; d.tier = tier; d.nameToken = n.ToUpperInvariant() + "_BODY_NAME";
            d.bodyPrefab = EngineLoop.Prefab(n + "Body", typeof(CharacterBody));
            d.masterPrefab = EngineLoop.Prefab(n + "Master", typeof(CharacterMaster), typeof(Inventory));
            d.masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = d.bodyPrefab;
            var broken = EngineLoop.Prefab(n + "Broken", typeof(PurchaseInteraction), typeof(SummonMasterBehavior));
            var p = broken.GetComponent<PurchaseInteraction>(); p.costType = CostTypeIndex.Money; p.cost = cost;
            broken.GetComponent<SummonMasterBehavior>().masterPrefab = d.masterPrefab;
            d.droneBrokenSpawnCard = Card("iscBroken" + n, broken, cost / 2);
            return d;
        }).ToArray();
    }
}
[Serializable] public struct RangeFloat { public float min, max; }
public struct UniquePickup { public PickupIndex pickupIndex; public int upgradeValue; public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; upgradeValue = 0; } }
public class PickupDropTable : ScriptableObject
{
    [Serializable] public struct PickupDefEntry { public UnityEngine.Object pickupDef; }
    public PickupDefEntry[] pickupEntries = new PickupDefEntry[0];
}
public class Interactor : MonoBehaviour { }
public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin }
public class PurchaseInteraction : NetworkBehaviour
{
    public CostTypeIndex costType;
    public int cost, solitudeCost;
    public bool available = true, automaticallyScaleCostWithDifficulty;
    public ExpansionDef requiredExpansion;
    /// <summary>
    /// These Network-prefixed properties only read and write the plain fields here. In the game
    /// they are UNet sync-var setters that also mark the value dirty so it reaches clients.
    /// </summary>
    public int Networkcost { get => cost; set => cost = value; }
    public CostTypeIndex NetworkcostType { get => costType; set => costType = value; }
    public bool Networkavailable { get => available; set => available = value; }
    // A purchase (no cost is charged here): repairs a broken drone, or dispatches a shop terminal's drone.
    public void OnInteractionBegin(Interactor activator)
    {
        if (!available) return;
        Networkavailable = false;
        if (GetComponent<SummonMasterBehavior>() is SummonMasterBehavior s) s.OpenSummonReturnMaster(activator);
        if (GetComponent<DroneVendorTerminalBehavior>() is DroneVendorTerminalBehavior t) t.DispatchDrone(activator);
        if (GetComponentInParent<DroneVendorMultiShopController>() is DroneVendorMultiShopController shop) shop.OnTerminalPurchased(this);
    }
}
public class SummonMasterBehavior : NetworkBehaviour
{
    public GameObject masterPrefab;
    public CharacterMaster OpenSummonReturnMaster(Interactor activator) => H.Chain<O.SummonMasterBehavior.orig_OpenSummonReturnMaster, O.SummonMasterBehavior.hook_OpenSummonReturnMaster>((s, a) => s.Open(a))(this, activator);
    CharacterMaster Open(Interactor a)
    {
        var m = new MasterSummon { masterPrefab = masterPrefab, summonerBodyObject = a.gameObject, position = transform.position }.Perform();
        Destroy(gameObject);
        return m;
    }
}
public class MasterSummon
{
    public GameObject masterPrefab, summonerBodyObject;
    public Vector3 position;
    public TeamIndex? teamIndexOverride;
    public CharacterMaster Perform() => H.Chain<O.MasterSummon.orig_Perform, O.MasterSummon.hook_Perform>(s => s.Summon())(this);
    CharacterMaster Summon()
    {
        var m = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
        var owner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
        m.teamIndex = teamIndexOverride ?? (owner ? owner.teamComponent.teamIndex : TeamIndex.Neutral);
        NetworkServer.Spawn(m.gameObject);
        m.SpawnBody(position, Quaternion.identity);
        return m;
    }
}
public class DroneVendorTerminalBehavior : NetworkBehaviour
{
    public PurchaseInteraction purchaseInteraction;
    UniquePickup pickup = new UniquePickup(PickupIndex.none);
    public PickupIndex CurrentPickupIndex => pickup.pickupIndex;
    void Awake() => purchaseInteraction = GetComponent<PurchaseInteraction>();
    public void SetPickup(UniquePickup newPickup, bool newHidden) => pickup = newPickup;
    public void DispatchDrone(Interactor interactor) => H.Chain<O.DroneVendorTerminalBehavior.orig_DispatchDrone, O.DroneVendorTerminalBehavior.hook_DispatchDrone>(
        (t, i) => DroneDef.Summon(PickupCatalog.GetPickupDef(t.CurrentPickupIndex)?.droneIndex ?? DroneIndex.None, i))(this, interactor);
}
public class DroneVendorMultiShopController : NetworkBehaviour
{
    public GameObject terminalPrefab;
    public Transform[] terminalPositions;
    public DroneVendorTerminalBehavior[] _terminals;
    public bool[] doCloseOnTerminalPurchase;
    public RangeFloat tier1Chance = new RangeFloat { min = .6f, max = .8f }, tier2Chance = new RangeFloat { min = .2f, max = .4f }, tier3Chance;
    public PickupDropTable excludedDronesDropTable;
    public int cost = 40, droneUpgradeCount;
    public int Networkcost { get => cost; set => cost = value; }
    public Xoroshiro128Plus rng;
    public void Start() => H.Chain<HS.orig_Start, HS.hook_Start>(s => s.Begin())(this);
    void Begin()
    {
        if (!NetworkServer.active || !Run.instance) return;
        rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        Networkcost = Run.instance.GetDifficultyScaledCost(cost);
        CreateTerminals();
    }
    public void CreateTerminals() => H.Chain<HS.orig_CreateTerminals, HS.hook_CreateTerminals>(s => s.Create())(this);
    float Weight(RangeFloat chance) => chance.min + rng.nextNormalizedFloat * (chance.max - chance.min);
    void Create()
    {
        float w1 = Weight(tier1Chance), w2 = Weight(tier2Chance), roll = rng.nextNormalizedFloat * (w1 + w2 + Weight(tier3Chance));
        var tier = roll < w1 ? Tier1 : roll < w1 + w2 ? Tier2 : Tier3;
        var choices = DroneCatalog.allDroneDefs.Where(d => d.tier == tier && Run.instance.IsDroneAvailable(d.droneIndex)
            && !(excludedDronesDropTable && excludedDronesDropTable.pickupEntries.Any(e => e.pickupDef == d))).ToList();
        int n = terminalPositions.Length;
        _terminals = new DroneVendorTerminalBehavior[n];
        doCloseOnTerminalPurchase = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var g = Instantiate(terminalPrefab);
            g.transform.position = terminalPositions[i].position;
            g.transform.SetParent(transform, true);
            NetworkServer.Spawn(g);
            var t = _terminals[i] = g.GetComponent<DroneVendorTerminalBehavior>();
            t.purchaseInteraction.Networkcost = cost;
            if (choices.Count > 0) t.SetPickup(new UniquePickup(PickupCatalog.FindPickupIndex(rng.NextElementUniform(choices).droneIndex)) { upgradeValue = droneUpgradeCount }, false);
            SetCloseOnTerminalPurchase(t.purchaseInteraction, false);
        }
    }
    int IndexOf(PurchaseInteraction p) => _terminals == null ? -1 : Array.FindIndex(_terminals, t => t && t.purchaseInteraction == p);
    public void SetCloseOnTerminalPurchase(PurchaseInteraction purchaseInteraction, bool doClose) => H.Chain<HS.orig_SetCloseOnTerminalPurchase, HS.hook_SetCloseOnTerminalPurchase>(
        (s, p, c) => { if (s.IndexOf(p) is int i && i >= 0) s.doCloseOnTerminalPurchase[i] = c; })(this, purchaseInteraction, doClose);
    internal void OnTerminalPurchased(PurchaseInteraction p)
    {
        if (IndexOf(p) is int i && i >= 0 && doCloseOnTerminalPurchase[i]) foreach (var t in _terminals) t.purchaseInteraction.Networkavailable = false;
    }
    public bool ShouldDisplayHologram(GameObject viewer) => H.Chain<HS.orig_ShouldDisplayHologram, HS.hook_ShouldDisplayHologram>(
        (s, v) => s._terminals != null && s._terminals.Any(t => t.purchaseInteraction.available))(this, viewer);
}
