// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    public class ArtifactEnabledResponse : MonoBehaviour
    {
        public ArtifactDef artifactDef;
        void OnEnable() => FixedUpdate();
        void FixedUpdate() { var p = GetComponent<EnemyInfoPanelInventoryProvider>(); if (p) p.enabled = artifactDef && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(artifactDef); }
    }
    public class EnemyInfoPanelInventoryProvider : MonoBehaviour
    {
        internal static readonly List<EnemyInfoPanelInventoryProvider> instances = new List<EnemyInfoPanelInventoryProvider>();
        internal Inventory inventory { get { var f = GetComponent<TeamFilter>(); return f && f.teamIndex == TeamIndex.Monster ? GetComponent<Inventory>() : null; } }
        void OnEnable() { instances.Add(this); Refresh(); }
        void OnDisable() { instances.Remove(this); Refresh(); }
        public void Refresh() => UI.EnemyInfoPanel.RefreshAll();
    }
    public class CameraRigController : MonoBehaviour { public UI.HUD hud; public LocalUser localUserViewer; }
}
namespace RoR2.UI
{
    public struct TooltipContent { public string titleToken, bodyToken, overrideBodyText; public Color titleColor, bodyColor; }
    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken, overrideBodyText; public Color titleColor, bodyColor;
        public void SetContent(TooltipContent c) { titleToken = c.titleToken; bodyToken = c.bodyToken; overrideBodyText = c.overrideBodyText; titleColor = c.titleColor; bodyColor = c.bodyColor; }
    }
    public class MPButton : Button { }
    public class MPEventSystem : MonoBehaviour { public LocalUser localUser; }
    public class MPEventSystemLocator : MonoBehaviour { public MPEventSystem eventSystem; }
    public class SurvivorIconController : MonoBehaviour
    {
        public SurvivorDef survivorDef;
        /// <summary>
        /// The original body handed to hooks does nothing, while the game's Update refreshes the
        /// survivor icon.
        /// </summary>
        void Update() => HookEndpoints.Chain<On.RoR2.UI.SurvivorIconController.orig_Update, On.RoR2.UI.SurvivorIconController.hook_Update>(s => { })(this);
    }
    public class ItemIcon : MonoBehaviour
    {
        public ItemIndex itemIndex = ItemIndex.None; public int itemCount; public float itemDuration; public RawImage image; public TooltipProvider tooltipProvider;
        /// <summary>
        /// The count is stored but never drawn, and the tooltip title is always white, unlike the
        /// game's icon, which shows a stack count and colors the title by tier.
        /// </summary>
        public void SetItemIndex(ItemIndex newItemIndex, int newItemCount)
        {
            itemIndex = newItemIndex; itemCount = newItemCount;
            var d = ItemCatalog.GetItemDef(itemIndex);
            image.texture = d?.pickupIconSprite?.texture;
            tooltipProvider.SetContent(new TooltipContent { titleToken = d?.nameToken, bodyToken = d?.descriptionToken, titleColor = Color.white, bodyColor = Color.white });
        }
        public void SetItemDuration(float duration) => itemDuration = duration;
    }
    public class ItemInventoryDisplay : MonoBehaviour
    {
        Inventory inventory;
        private List<ItemIcon> itemIcons = new List<ItemIcon>();
        public void SetSubscribedInventory(Inventory newInventory)
        {
            if (ReferenceEquals(inventory, newInventory)) return;
            if (!ReferenceEquals(inventory, null)) inventory.onInventoryChanged -= OnInventoryChanged;
            inventory = newInventory;
            if (!ReferenceEquals(inventory, null)) inventory.onInventoryChanged += OnInventoryChanged;
            OnInventoryChanged();
        }
        void OnInventoryChanged() => HookEndpoints.Chain<On.RoR2.UI.ItemInventoryDisplay.orig_OnInventoryChanged, On.RoR2.UI.ItemInventoryDisplay.hook_OnInventoryChanged>(s => s.Rebuild())(this);
        void FixedUpdate() => HookEndpoints.Chain<On.RoR2.UI.ItemInventoryDisplay.orig_FixedUpdate, On.RoR2.UI.ItemInventoryDisplay.hook_FixedUpdate>(s => { })(this);
        /// <summary>
        /// Icons are destroyed and recreated in catalog index order, and hidden items are not
        /// skipped, unlike the game's display, which reuses icons, follows the inventory's
        /// acquisition order and leaves hidden items out.
        /// </summary>
        void Rebuild()
        {
            foreach (var i in itemIcons) if (i) Destroy(i.gameObject);
            itemIcons.Clear();
            if (!inventory) return;
            for (var x = (ItemIndex)0; ItemCatalog.GetItemDef(x) != null; x++)
            {
                int n = inventory.GetItemCountPermanent(x) + inventory.GetItemCountTemp(x);
                if (n <= 0) continue;
                var o = new GameObject("ItemIcon", typeof(RectTransform), typeof(RawImage), typeof(TooltipProvider));
                o.transform.SetParent(transform, false);
                var i = o.AddComponent<ItemIcon>();
                i.image = o.GetComponent<RawImage>(); i.tooltipProvider = o.GetComponent<TooltipProvider>();
                i.SetItemIndex(x, n);
                itemIcons.Add(i);
            }
        }
    }
    public class EnemyInfoPanel : MonoBehaviour
    {
        public ItemInventoryDisplay inventoryDisplay;
        public static void RefreshAll()
        {
            var inv = EnemyInfoPanelInventoryProvider.instances.Select(p => p.inventory).FirstOrDefault(i => i);
            foreach (var hud in HUD.instances)
            {
                var panel = hud.GetComponentInChildren<EnemyInfoPanel>(true);
                if (!inv) { if (panel) { panel.inventoryDisplay.SetSubscribedInventory(null); panel.gameObject.SetActive(false); } continue; }
                if (!panel)
                {
                    panel = Child(hud.mainUIPanel, "EnemyInfoPanel").AddComponent<EnemyInfoPanel>();
                    panel.inventoryDisplay = Child(panel.gameObject, "InventoryDisplay").AddComponent<ItemInventoryDisplay>();
                }
                panel.gameObject.SetActive(true);
                panel.inventoryDisplay.SetSubscribedInventory(inv);
            }
        }
        internal static GameObject Child(GameObject parent, string name) { var o = new GameObject(name, typeof(RectTransform)); o.transform.SetParent(parent.transform, false); return o; }
    }
    public enum EScoreboardDeactivateReturnContext { Empty, Pause, Scoreboard }
    public class HUD : MonoBehaviour
    {
        internal static readonly List<HUD> instances = new List<HUD>();
        public LocalUser localUserViewer; public CameraRigController cameraRigController; public GameObject mainUIPanel, scoreboardPanel;
        public GameObject targetBodyObject { get { var b = localUserViewer?.currentNetworkUser?.master?.GetBody(); return b ? b.gameObject : null; } }
        public static HUD Create(LocalUser user, CameraRigController rig)
        {
            var h = new GameObject("HUD", typeof(RectTransform)).AddComponent<HUD>();
            h.localUserViewer = rig.localUserViewer = user; h.cameraRigController = user.cameraRigController = rig; rig.hud = h;
            return h;
        }
        void Awake()
        {
            mainUIPanel = EnemyInfoPanel.Child(gameObject, "MainContainer");
            scoreboardPanel = EnemyInfoPanel.Child(gameObject, "ScoreboardPanel");
            scoreboardPanel.SetActive(false);
        }
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        static HUD Find(LocalUser user) => instances.FirstOrDefault(h => h.localUserViewer == user);
        public static bool IsScoreboardActive(LocalUser user) { var h = Find(user); return h && h.scoreboardPanel.activeSelf; }
        public static void SetScoreboardActive(LocalUser user, bool active, EScoreboardDeactivateReturnContext returnContext, bool force) { var h = Find(user); if (h) h.scoreboardPanel.SetActive(active); }
    }
}
namespace On.RoR2.UI
{
    public static class ItemInventoryDisplay
    {
        public delegate void orig_OnInventoryChanged(global::RoR2.UI.ItemInventoryDisplay self);
        public delegate void hook_OnInventoryChanged(orig_OnInventoryChanged orig, global::RoR2.UI.ItemInventoryDisplay self);
        public static event hook_OnInventoryChanged OnInventoryChanged { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        public delegate void orig_FixedUpdate(global::RoR2.UI.ItemInventoryDisplay self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.UI.ItemInventoryDisplay self);
        public static event hook_FixedUpdate FixedUpdate { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
    }
    public static class SurvivorIconController
    {
        public delegate void orig_Update(global::RoR2.UI.SurvivorIconController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.SurvivorIconController self);
        public static event hook_Update Update { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
    }
}
