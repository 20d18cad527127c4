// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Networking;
using O = On.RoR2.Inventory;

namespace RoR2
{
    public class Inventory : NetworkBehaviour
    {
        // Created on first use, so a copy made by Instantiate never shares the original's counts.
        Dictionary<ItemIndex, int> perm;
        Dictionary<ItemIndex, float> temp;
        float decayDuration = 80f;
        Dictionary<ItemIndex, int> P => perm ??= new Dictionary<ItemIndex, int>();
        Dictionary<ItemIndex, float> T => temp ??= new Dictionary<ItemIndex, float>();
        public event Action onInventoryChanged;

        public int GetItemCountPermanent(ItemIndex itemIndex) => P.TryGetValue(itemIndex, out var c) ? c : 0;
        public float GetTempItemRawValue(ItemIndex itemIndex) => T.TryGetValue(itemIndex, out var v) ? v : 0f;
        public int GetItemCountTemp(ItemIndex itemIndex) => (int)Math.Ceiling(GetTempItemRawValue(itemIndex));
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + GetItemCountTemp(itemIndex);
        public int GetItemCountEffective(ItemDef itemDef) => itemDef != null ? GetItemCountEffective(itemDef.itemIndex) : 0;
        public float GetTempItemDecayValue(ItemIndex itemIndex) { float v = GetTempItemRawValue(itemIndex); return v > 0f ? (v - (float)Math.Ceiling(v) + 1f) * decayDuration : 0f; }
        public void SetItemDecayDurationServer(float seconds) { if (seconds > 0f) decayDuration = seconds; }

        /// <summary>
        /// This stub runs on any peer. In the game this is a server-only method that, without an
        /// active server, only logs a warning and changes nothing.
        /// </summary>
        public void GiveItemPermanent(ItemIndex itemIndex, int countToAdd = 1) =>
            HookEndpoints.Chain<O.orig_GiveItemPermanent_ItemIndex_int, O.hook_GiveItemPermanent_ItemIndex_int>(AddPermanent)(this, itemIndex, countToAdd);
        public void RemoveItemPermanent(ItemIndex itemIndex, int countToRemove = 1) => AddPermanent(this, itemIndex, -countToRemove);
        static void AddPermanent(Inventory self, ItemIndex i, int count)
        {
            if (ItemCatalog.GetItemDef(i) == null || count == 0) return;
            self.P[i] = Math.Max(0, self.GetItemCountPermanent(i) + count);
            self.Changed(i);
        }

        public void GiveItemTemp(ItemIndex itemIndex, float amount) =>
            HookEndpoints.Chain<O.orig_GiveItemTemp, O.hook_GiveItemTemp>(AddTemp)(this, itemIndex, amount);
        static void AddTemp(Inventory self, ItemIndex i, float amount)
        {
            if (ItemCatalog.GetItemDef(i) == null || !(amount > 0f) || float.IsInfinity(amount)) return;
            self.T[i] = self.GetTempItemRawValue(i) + amount;
            self.Changed(i);
        }

        void Changed(ItemIndex i) { if (P.TryGetValue(i, out var c) && c == 0) P.Remove(i); HandleInventoryChanged(); }

        /// <summary>
        /// Only the instance event is raised here, while the game also raises the static
        /// Inventory.onInventoryChangedGlobal event.
        /// </summary>
        internal void HandleInventoryChanged() =>
            HookEndpoints.Chain<O.orig_HandleInventoryChanged, O.hook_HandleInventoryChanged>(self => self.onInventoryChanged?.Invoke())(this);

        // One temporary unit at a time decays by deltaTime / duration; losing a whole unit is a change.
        void FixedUpdate()
        {
            if (temp == null) return;
            foreach (var i in temp.Keys.ToArray())
            {
                float v = temp[i], n = v - Time.deltaTime / decayDuration;
                if (n <= 0f) temp.Remove(i); else temp[i] = n;
                if (Math.Ceiling(n) != Math.Ceiling(v)) Changed(i);
            }
        }

        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex, newItemIndex;
            public int maxToTransform;
            public struct TryTransformResult { public int totalTransformed; }
            public bool TryTransform(Inventory inventory, out TryTransformResult result) =>
                HookEndpoints.Chain<O.ItemTransformation.orig_TryTransform, O.ItemTransformation.hook_TryTransform>(Transform)(ref this, inventory, out result);
            static bool Transform(ref ItemTransformation self, Inventory inventory, out TryTransformResult result)
            {
                result = default;
                int n = inventory != null ? Math.Min(inventory.GetItemCountPermanent(self.originalItemIndex), self.maxToTransform) : 0;
                if (n <= 0 || ItemCatalog.GetItemDef(self.newItemIndex) == null) return false;
                inventory.RemoveItemPermanent(self.originalItemIndex, n);
                inventory.GiveItemPermanent(self.newItemIndex, n);
                result.totalTransformed = n;
                return true;
            }
        }
    }
}

namespace On.RoR2
{
    using Inv = global::RoR2.Inventory;
    using Idx = global::RoR2.ItemIndex;
    using IT = global::RoR2.Inventory.ItemTransformation;
    public static class Inventory
    {
        public delegate void orig_GiveItemPermanent_ItemIndex_int(Inv self, Idx itemIndex, int countToAdd);
        public delegate void hook_GiveItemPermanent_ItemIndex_int(orig_GiveItemPermanent_ItemIndex_int orig, Inv self, Idx itemIndex, int countToAdd);
        public static event hook_GiveItemPermanent_ItemIndex_int GiveItemPermanent_ItemIndex_int { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        public delegate void orig_GiveItemTemp(Inv self, Idx itemIndex, float amount);
        public delegate void hook_GiveItemTemp(orig_GiveItemTemp orig, Inv self, Idx itemIndex, float amount);
        public static event hook_GiveItemTemp GiveItemTemp { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        public delegate void orig_HandleInventoryChanged(Inv self);
        public delegate void hook_HandleInventoryChanged(orig_HandleInventoryChanged orig, Inv self);
        public static event hook_HandleInventoryChanged HandleInventoryChanged { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        public static class ItemTransformation
        {
            public delegate bool orig_TryTransform(ref IT self, Inv inventory, out IT.TryTransformResult result);
            public delegate bool hook_TryTransform(orig_TryTransform orig, ref IT self, Inv inventory, out IT.TryTransformResult result);
            public static event hook_TryTransform TryTransform { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        }
    }
}
