// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using UnityEngine;
using UnityEngine.Networking;
using H = MonoMod.RuntimeDetour.HookGen.HookEndpoints;
namespace RoR2
{
    /// <summary>
    /// Has only seven members in its own order, while the game's ProcType has many more. A value's
    /// bit in ProcChainMask therefore need not match the game's.
    /// </summary>
    public enum ProcType { Behemoth, BleedOnHit, ChainLightning, Missile, Thorns, LightningStrikeOnHit, MeteorAttackOnHighDamage }
    public struct ProcChainMask
    {
        public uint mask;
        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
    }
    /// <summary>
    /// Holds four fields, while the game's DamageInfo also carries crit, damage type, force,
    /// inflictor and more.
    /// </summary>
    public class DamageInfo { public float damage; public GameObject attacker; public Vector3 position; public ProcChainMask procChainMask; }
    public class HealthComponent : NetworkBehaviour
    {
        public float health = 100f;
        /// <summary>
        /// Only lowers health, never below 0. The game's TakeDamage also applies armor, blocking,
        /// procs and death.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo) => health = Math.Max(0f, health - damageInfo.damage);
    }
    // Hits every live HealthComponent in the radius that is not on the attack's team.
    public class BlastAttack
    {
        public GameObject attacker;
        public Vector3 position;
        public float radius, baseDamage;
        public TeamIndex teamIndex = TeamIndex.None;
        public ProcChainMask procChainMask;
        public int Fire()
        {
            int hits = 0;
            foreach (var h in UnityEngine.Object.FindObjectsOfType<HealthComponent>())
                if (h.health > 0f && Vector3.Distance(h.transform.position, position) <= radius && h.GetComponent<TeamComponent>()?.teamIndex != teamIndex)
                {
                    // Each target takes the full baseDamage whatever its distance, whereas the
                    // game's BlastAttack can apply a falloff model.
                    h.TakeDamage(new DamageInfo { damage = baseDamage, attacker = attacker, position = position, procChainMask = procChainMask });
                    hits++;
                }
            return hits;
        }
    }
    // Every tenth of a second the passenger loses 1 % of the vehicle's health value.
    public class SojournVehicle : NetworkBehaviour
    {
        CharacterBody passengerBody;
        float vehicleHealth = 100f, tickTimer;
        void FixedUpdate() { for (tickTimer += Time.deltaTime; tickTimer >= .1f; tickTimer -= .1f) OnFixedUpdateForTenthSecond(); }
        void OnFixedUpdateForTenthSecond() => H.Chain<On.RoR2.SojournVehicle.orig_OnFixedUpdateForTenthSecond, On.RoR2.SojournVehicle.hook_OnFixedUpdateForTenthSecond>(v =>
        {
            if (v.passengerBody && v.passengerBody.GetComponent<HealthComponent>() is HealthComponent h)
                h.TakeDamage(new DamageInfo { damage = v.vehicleHealth * .01f, attacker = v.gameObject, position = v.transform.position });
        })(this);
    }
}
namespace RoR2.Items
{
    public class MeteorAttackOnHighDamageBodyBehavior : MonoBehaviour
    {
        public DamageInfo pendingDamageInfo;
        // The game's meteor does not carry the proc chain of the hit that called it (what AiqueOdio's IL hook mends).
        public void DetonateRunicLensMeteor()
        {
            DamageInfo damageInfo = pendingDamageInfo;
            if (damageInfo == null) return;
            pendingDamageInfo = null;
            new BlastAttack { attacker = damageInfo.attacker, position = damageInfo.position, radius = 10f, baseDamage = damageInfo.damage * 2f,
                teamIndex = GetComponent<TeamComponent>()?.teamIndex ?? TeamIndex.None }.Fire();
        }
    }
}
namespace RoR2.Orbs
{
    public class ItemTransferOrb
    {
        public ItemIndex itemIndex;
        public int stack = 1;
        public Inventory inventoryToGrantTo;
        public void OnArrival() => H.Chain<On.RoR2.Orbs.ItemTransferOrb.orig_OnArrival, On.RoR2.Orbs.ItemTransferOrb.hook_OnArrival>(o => o.inventoryToGrantTo?.GiveItemPermanent(o.itemIndex, o.stack))(this);
    }
}
namespace On.RoR2
{
    using E = MonoMod.RuntimeDetour.HookGen.HookEndpoints;
    using G = global::RoR2;
    using S = global::RoR2.DroneVendorMultiShopController;
    using M = global::RoR2.CharacterMaster;
    public static class DroneVendorMultiShopController
    {
        public delegate void orig_Start(S self); public delegate void hook_Start(orig_Start orig, S self); public static event hook_Start Start { add => E.Add(value); remove => E.Remove(value); }
        public delegate void orig_CreateTerminals(S self); public delegate void hook_CreateTerminals(orig_CreateTerminals orig, S self); public static event hook_CreateTerminals CreateTerminals { add => E.Add(value); remove => E.Remove(value); }
        public delegate bool orig_ShouldDisplayHologram(S self, global::UnityEngine.GameObject viewer); public delegate bool hook_ShouldDisplayHologram(orig_ShouldDisplayHologram orig, S self, global::UnityEngine.GameObject viewer);
        public static event hook_ShouldDisplayHologram ShouldDisplayHologram { add => E.Add(value); remove => E.Remove(value); }
        public delegate void orig_SetCloseOnTerminalPurchase(S self, G.PurchaseInteraction p, bool doClose); public delegate void hook_SetCloseOnTerminalPurchase(orig_SetCloseOnTerminalPurchase orig, S self, G.PurchaseInteraction p, bool doClose);
        public static event hook_SetCloseOnTerminalPurchase SetCloseOnTerminalPurchase { add => E.Add(value); remove => E.Remove(value); }
    }
    public static class DroneVendorTerminalBehavior { public delegate void orig_DispatchDrone(G.DroneVendorTerminalBehavior self, G.Interactor i); public delegate void hook_DispatchDrone(orig_DispatchDrone orig, G.DroneVendorTerminalBehavior self, G.Interactor i); public static event hook_DispatchDrone DispatchDrone { add => E.Add(value); remove => E.Remove(value); } }
    public static class SummonMasterBehavior { public delegate M orig_OpenSummonReturnMaster(G.SummonMasterBehavior self, G.Interactor i); public delegate M hook_OpenSummonReturnMaster(orig_OpenSummonReturnMaster orig, G.SummonMasterBehavior self, G.Interactor i); public static event hook_OpenSummonReturnMaster OpenSummonReturnMaster { add => E.Add(value); remove => E.Remove(value); } }
    public static class DroneDef { public delegate void orig_AttemptGrant(ref G.PickupDef.GrantContext c); public delegate void hook_AttemptGrant(orig_AttemptGrant orig, ref G.PickupDef.GrantContext c); public static event hook_AttemptGrant AttemptGrant { add => E.Add(value); remove => E.Remove(value); } }
    public static class MasterSummon { public delegate M orig_Perform(G.MasterSummon self); public delegate M hook_Perform(orig_Perform orig, G.MasterSummon self); public static event hook_Perform Perform { add => E.Add(value); remove => E.Remove(value); } }
    public static class SojournVehicle { public delegate void orig_OnFixedUpdateForTenthSecond(G.SojournVehicle self); public delegate void hook_OnFixedUpdateForTenthSecond(orig_OnFixedUpdateForTenthSecond orig, G.SojournVehicle self); public static event hook_OnFixedUpdateForTenthSecond OnFixedUpdateForTenthSecond { add => E.Add(value); remove => E.Remove(value); } }
}
namespace On.RoR2.Orbs
{
    using E = MonoMod.RuntimeDetour.HookGen.HookEndpoints;
    using T = global::RoR2.Orbs.ItemTransferOrb;
    public static class ItemTransferOrb { public delegate void orig_OnArrival(T self); public delegate void hook_OnArrival(orig_OnArrival orig, T self); public static event hook_OnArrival OnArrival { add => E.Add(value); remove => E.Remove(value); } }
}
namespace IL.RoR2.Items
{
    using MonoMod.RuntimeDetour.HookGen;
    public static class MeteorAttackOnHighDamageBodyBehavior
    {
        static System.Reflection.MethodBase M => typeof(global::RoR2.Items.MeteorAttackOnHighDamageBodyBehavior).GetMethod("DetonateRunicLensMeteor");
        public static event MonoMod.Cil.ILContext.Manipulator DetonateRunicLensMeteor { add => ILHookEndpoints.Add(M, value); remove => ILHookEndpoints.Remove(M, value); }
    }
}
