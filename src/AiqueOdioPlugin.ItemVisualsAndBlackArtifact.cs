/*
 * Shows an on-screen animation for items given to the monster team, and runs the server-side
 * artifact that answers player item and drone gains with random items for the monster display.
 * AnnounceMonsterItemVisual numbers each announcement, shows it locally and sends it to clients.
 * ShowMonsterItemLocal drops stale numbers and queues the item, and a single coroutine plays the
 * queue one item at a time, adding the item to the monster display on the server afterwards. The
 * artifact hooks are installed and removed as one set. Depth counters and BlackTransformations
 * mark calls made inside orb transfers, transformations and drone acquisitions, and qualifying
 * gains go to BlackLedger, which decides how many items to award.
 */
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.ContentManagement;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Orbs;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace AiqueOdio
{
    public sealed partial class AiqueOdioPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plays the animation here and broadcasts the same sequence number, so any copy that comes
        /// back to this instance is dropped by the sequence check in ShowMonsterItemLocal.
        /// </summary>
        private static void AnnounceMonsterItemVisual(ItemIndex itemIndex, int displayCount)
        {
            // Each announcement gets a larger number than the last, which lets receivers refuse
            // repeated or out-of-order messages.
            var sequence = ++monsterItemVisualSequence;
            ShowMonsterItemLocal(itemIndex, sequence, displayCount);

            try
            {
                // A failed send is only logged. The local animation is already queued, and on the
                // server the display entry is still added when it finishes.
                new ShowMonsterItemMessage(itemIndex, sequence, displayCount).Send(NetworkDestination.Clients);
            }
            catch (Exception e)
            {
                Log.Error($"[AiQueOdio] Falha ao enviar a animação do item aos Clients: {e}");
            }
        }

        /// <summary>
        /// Receive path for host and clients. It returns without queuing if the sequence is not
        /// newer than the last one accepted, if the run lacks the monster item systems, or if the
        /// item index is unknown. Example: if 5 arrives and then 4, only 5 is queued.
        /// </summary>
        internal static void ShowMonsterItemLocal(ItemIndex itemIndex, int sequence, int displayCount = 0)
        {
            if (sequence <= lastMonsterItemVisualSequence || !HasMonsterItemSystems(Run.instance) || ItemCatalog.GetItemDef(itemIndex) == null)
                return;
            // The sequence is recorded before queuing, so a repeat is refused even while its
            // animation is still waiting.
            lastMonsterItemVisualSequence = sequence;
            MonsterItemVisualQueue.Enqueue((itemIndex, displayCount));
            // Only one coroutine drains the queue, and a new entry waits its turn. The plugin
            // instance hosts the coroutine. Without it the entry stays queued until a later call
            // finds an instance.
            if (instance != null && monsterItemVisualCoroutine == null)
                monsterItemVisualCoroutine = instance.StartCoroutine(ProcessMonsterItemVisuals());
        }

        /// <summary>
        /// Plays queued animations one after another. Each animation is stepped by hand because a
        /// yield cannot sit inside a try that has a catch. This way an exception is logged and ends
        /// only that animation, not the whole queue.
        /// </summary>
        private static System.Collections.IEnumerator ProcessMonsterItemVisuals()
        {
            try
            {
                // Starts the first animation one frame after the coroutine is started.
                yield return null;
                while (MonsterItemVisualQueue.Count > 0)
                {
                    var visual = MonsterItemVisualQueue.Dequeue();
                    // Captures the run so the display entry is not added to a different run that
                    // started while the animation played.
                    var originatingRun = Run.instance;
                    var animation = ShowMonsterItemVisual(visual.itemIndex, visual.displayCount);
                    try
                    {
                        while (true)
                        {
                            object step;
                            try
                            {
                                if (!animation.MoveNext())
                                    break;
                                step = animation.Current;
                            }
                            catch (Exception e)
                            {
                                Log.Error($"[AiQueOdio] Falha na animação do item {visual.itemIndex}: {e}");
                                break;
                            }
                            yield return step;
                        }
                    }
                    finally
                    {
                        (animation as IDisposable)?.Dispose();
                        // The canvas is removed after every animation, including one that ended
                        // early or threw.
                        DestroyMonsterItemVisualCanvas();
                        // Only the server adds to the display, and only for the same run and a
                        // positive count. A count of 0 makes the entry a visual only.
                        if (NetworkServer.active && Run.instance == originatingRun && visual.displayCount > 0)
                            AddItemToMonsterDisplay(visual.itemIndex, visual.displayCount);
                    }
                }
            }
            finally
            {
                // Cleared so the next ShowMonsterItemLocal starts a new coroutine once this one
                // has run out of entries.
                monsterItemVisualCoroutine = null;
            }
        }

        /// <summary>
        /// Builds an overlay with a framed icon and waits a frame for layout. It then fades and
        /// grows in, pulses until 2 seconds have passed, and finally slides toward the enemy item
        /// panel while shrinking and fading. Unscaled time keeps pause or slow motion from
        /// stretching it. Each loop rechecks its objects because the canvas can be destroyed in the
        /// middle of an animation.
        /// </summary>
        private static System.Collections.IEnumerator ShowMonsterItemVisual(ItemIndex itemIndex, int count)
        {
            var itemDef = ItemCatalog.GetItemDef(itemIndex);
            if (itemDef == null || itemDef.pickupIconSprite == null)
                yield break;

            // Kept in the shared field because DontDestroyOnLoad keeps the canvas across scene
            // loads, so DestroyMonsterItemVisualCanvas is the only thing that removes it.
            var canvasObject = monsterItemVisualCanvas = new GameObject(
                "AiQueOdioMonsterItemVisual",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(CanvasGroup)
            );
            UnityEngine.Object.DontDestroyOnLoad(canvasObject);

            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // short.MaxValue (32767) places this overlay above canvases with lower sorting orders.
            canvas.sortingOrder = short.MaxValue;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales against 1920x1080, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;

            var canvasGroup = canvasObject.GetComponent<CanvasGroup>();
            // Starts invisible for the fade-in, and never takes clicks or raycasts.
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var item = new GameObject("Item", typeof(RectTransform), typeof(Image));
            item.transform.SetParent(canvasObject.transform, false);
            var iconRoot = item.GetComponent<RectTransform>();
            iconRoot.anchorMin = new Vector2(0.5f, 0.5f);
            iconRoot.anchorMax = new Vector2(0.5f, 0.5f);
            iconRoot.pivot = new Vector2(0.5f, 0.5f);
            // The frame is 75 × 1.125 = 84.375 units square. The icon at 63 × 1.125 = 70.875
            // leaves about 6.75 units of margin on each side.
            iconRoot.sizeDelta = new Vector2(75f * 1.125f, 75f * 1.125f);
            var background = item.GetComponent<Image>();
            background.color = new Color(0.025f, 0.025f, 0.035f, 0.92f);
            background.raycastTarget = false;

            var outline = item.AddComponent<Outline>();
            var tierDef = ItemTierCatalog.GetItemTierDef(itemDef.tier);
            // The outline uses the tier's color, or white when the tier has no definition.
            var itemColor = tierDef != null ? ColorCatalog.GetColor(tierDef.colorIndex) : Color.white;
            outline.effectColor = new Color(itemColor.r, itemColor.g, itemColor.b, 0.95f);
            // An offset of (3, -3) draws the outline toward the lower right.
            outline.effectDistance = new Vector2(3f, -3f);
            outline.useGraphicAlpha = true;

            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(iconRoot, false);
            var rect = iconObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(63f * 1.125f, 63f * 1.125f);
            var image = iconObject.GetComponent<Image>();
            image.sprite = itemDef.pickupIconSprite;
            image.preserveAspect = true;
            image.raycastTarget = false;

            // A count label appears only for more than one item.
            if (count > 1)
            {
                var countObject = new GameObject("Count", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
                countObject.transform.SetParent(iconRoot, false);
                var countRect = countObject.GetComponent<RectTransform>();
                countRect.anchorMin = Vector2.zero;
                countRect.anchorMax = Vector2.one;
                // The label stretches over the frame with a small inset, so bottom-right alignment
                // sits inside the border.
                countRect.offsetMin = new Vector2(2f, 0f);
                countRect.offsetMax = new Vector2(-4f, -2f);

                var label = countObject.GetComponent<TMPro.TextMeshProUGUI>();
                label.text = $"×{count}";
                label.fontSize = 24f * 1.125f;
                label.fontStyle = TMPro.FontStyles.Bold;
                label.alignment = TMPro.TextAlignmentOptions.BottomRight;
                label.color = Color.white;
                label.outlineColor = Color.black;
                label.outlineWidth = 0.2f;
                label.raycastTarget = false;
            }

            // Waits a frame so the canvas scaler has sized the canvas before its height is read.
            yield return null;
            if (canvasObject == null)
                yield break;
            var canvasRect = canvasObject.GetComponent<RectTransform>();
            // The icon is anchored at the center, so this sets it 0.33 of the canvas height above
            // center, for example 356.4 for a height of 1080.
            var showcasePosition = iconRoot.anchoredPosition = new Vector2(0f, canvasRect.rect.height * 0.33f);
            iconRoot.localScale = Vector3.one * 0.7f;

            var elapsed = 0f;
            while (elapsed < ItemVisualFadeInSeconds)
            {
                if (canvasObject == null || iconRoot == null || canvasGroup == null)
                    yield break;
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / ItemVisualFadeInSeconds);
                // Ease-out cubic. At t = 0.5, alpha is 1 − 0.125 = 0.875 and the scale is 0.7 +
                // 0.3 × 0.875 = 0.9625.
                var eased = canvasGroup.alpha = 1f - Mathf.Pow(1f - t, 3f);
                iconRoot.localScale = Vector3.one * Mathf.Lerp(0.7f, 1f, eased);
                yield return null;
            }

            // Resets any overshoot so the pulse phase continues from the fade-in's end. The hold
            // lasts until the total reaches 2 seconds, so it runs 2 minus the fade-in time.
            elapsed = ItemVisualFadeInSeconds;
            while (elapsed < 2f)
            {
                if (canvasObject == null || iconRoot == null || outline == null)
                    yield break;
                elapsed += Time.unscaledDeltaTime;
                SetSquarePulse(iconRoot, outline, itemColor, elapsed);
                yield return null;
            }

            if (canvasRect == null)
                yield break;
            // The target is resolved once, at the start of travel, and is not followed if the
            // panel moves.
            var targetPosition = FindMonsterItemPanelPosition(canvasRect);
            elapsed = 0f;
            while (elapsed < ItemVisualTravelSeconds)
            {
                if (canvasObject == null || iconRoot == null || canvasGroup == null)
                    break;
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / ItemVisualTravelSeconds);
                // Smoothstep. For example, t = 0.25 gives 0.0625 × 2.5 = 0.15625.
                var eased = t * t * (3f - 2f * t);
                iconRoot.anchoredPosition = Vector2.Lerp(showcasePosition, targetPosition, eased);
                // On arrival the icon is at 0.28 scale and fully transparent. The caller then
                // destroys the canvas.
                iconRoot.localScale = Vector3.one * Mathf.Lerp(1f, 0.28f, eased);
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, eased);
                yield return null;
            }
        }

        /// <summary>
        /// The pulse runs from 0 to 1 at 7 radians per second, a period of about 0.9 seconds. It
        /// scales the frame from 1 to 1.055 and raises the outline alpha from 0.65 to 1.
        /// </summary>
        private static void SetSquarePulse(RectTransform iconRoot, Outline outline, Color itemColor, float time)
        {
            var pulse = 0.5f + 0.5f * Mathf.Sin(time * 7f);
            iconRoot.localScale = Vector3.one * (1f + 0.055f * pulse);
            outline.effectColor = new Color(itemColor.r, itemColor.g, itemColor.b, Mathf.Lerp(0.65f, 1f, pulse));
        }

        /// <summary>
        /// Takes the first active item display inside an enemy info panel. Its world position
        /// becomes a screen point, using the display canvas's camera for non-overlay canvases and
        /// no camera for overlays, and then a local point in the overlay canvas. With no match, it
        /// falls back to a point right of and above center, for example (729.6, 194.4) on a
        /// 1920x1080 canvas.
        /// </summary>
        private static Vector2 FindMonsterItemPanelPosition(RectTransform canvasRect)
        {
            foreach (var display in UnityEngine.Object.FindObjectsOfType<RoR2.UI.ItemInventoryDisplay>())
            {
                if (display == null || !display.gameObject.activeInHierarchy || display.GetComponentInParent<RoR2.UI.EnemyInfoPanel>() == null)
                    continue;
                if (!(display.transform is RectTransform itemRect))
                    continue;

                var itemCanvas = display.GetComponentInParent<Canvas>();
                var screenPoint = RectTransformUtility.WorldToScreenPoint(
                    itemCanvas != null && itemCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? itemCanvas.worldCamera : null,
                    itemRect.position
                );
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, null, out var localPoint))
                    return localPoint;
            }

            return new Vector2(canvasRect.rect.width * 0.38f, canvasRect.rect.height * 0.18f);
        }

        /// <summary>
        /// Drops pending entries, stops the running animation and removes its canvas. The coroutine
        /// field is nulled regardless, so the next show starts a new coroutine.
        /// </summary>
        private static void ClearMonsterItemVisuals()
        {
            MonsterItemVisualQueue.Clear();
            if (monsterItemVisualCoroutine != null && instance != null)
                instance.StopCoroutine(monsterItemVisualCoroutine);
            monsterItemVisualCoroutine = null;
            DestroyMonsterItemVisualCanvas();
        }

        private static void DestroyMonsterItemVisualCanvas()
        {
            if (monsterItemVisualCanvas != null)
            {
                UnityEngine.Object.Destroy(monsterItemVisualCanvas);
                monsterItemVisualCanvas = null;
            }
        }

        /// <summary>
        /// Refreshes the display provider, all enemy info panels and the tonic indicators together.
        /// </summary>
        private static void RefreshMonsterItemDisplay()
        {
            monsterItemDisplayProvider?.Refresh();
            RoR2.UI.EnemyInfoPanel.RefreshAll();
            UpdateTonicPanelIndicators();
        }

        private static bool IsAiqueOdioRun(Run run)
        {
            // A run counts only when its selected difficulty matches the stored difficulty index.
            return run != null && run.selectedDifficulty == difficultyIndex;
        }

        private static bool IsArtifactEnabled(ArtifactDef artifact)
        {
            // Returns false when there is no artifact manager, for example outside a run.
            return artifact != null && RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(artifact);
        }

        /// <summary>
        /// RemoveBlackArtifact must unsubscribe exactly these handlers, so the two lists have to
        /// stay in step.
        /// </summary>
        private static void InstallBlackArtifact()
        {
            On.RoR2.DroneVendorTerminalBehavior.DispatchDrone += BlackDroneDispatched;
            On.RoR2.SummonMasterBehavior.OpenSummonReturnMaster += BlackDroneRepaired;
            On.RoR2.DroneDef.AttemptGrant += BlackDronePickedUp;
            On.RoR2.MasterSummon.Perform += BlackDroneSummoned;
            On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int += BlackPermanentReceived;
            On.RoR2.Inventory.GiveItemTemp += BlackTemporaryReceived;
            On.RoR2.Orbs.ItemTransferOrb.OnArrival += IgnoreBlackItemTransfer;
            On.RoR2.Inventory.ItemTransformation.TryTransform += IgnoreBlackTransformation;
            Run.onRunStartGlobal += ResetBlackArtifact;
            Run.onRunDestroyGlobal += ResetBlackArtifact;
        }

        private static void RemoveBlackArtifact()
        {
            On.RoR2.DroneVendorTerminalBehavior.DispatchDrone -= BlackDroneDispatched;
            On.RoR2.SummonMasterBehavior.OpenSummonReturnMaster -= BlackDroneRepaired;
            On.RoR2.DroneDef.AttemptGrant -= BlackDronePickedUp;
            On.RoR2.MasterSummon.Perform -= BlackDroneSummoned;
            On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int -= BlackPermanentReceived;
            On.RoR2.Inventory.GiveItemTemp -= BlackTemporaryReceived;
            On.RoR2.Orbs.ItemTransferOrb.OnArrival -= IgnoreBlackItemTransfer;
            On.RoR2.Inventory.ItemTransformation.TryTransform -= IgnoreBlackTransformation;
            Run.onRunStartGlobal -= ResetBlackArtifact;
            Run.onRunDestroyGlobal -= ResetBlackArtifact;
            // Clears counters and ledger so nothing carries over into a later install.
            ResetBlackArtifact(null);
        }

        /// <summary>
        /// Runs at run start and run end, so acquisitions and depths never carry between runs.
        /// </summary>
        private static void ResetBlackArtifact(Run run)
        {
            BlackLedger.Clear();
            BlackTransformations.Clear();
            blackTransferDepth = 0;
            blackDroneAcquisitionDepth = 0;
        }

        private static void IgnoreBlackItemTransfer(On.RoR2.Orbs.ItemTransferOrb.orig_OnArrival orig, ItemTransferOrb orb)
        {
            // Items given while an orb arrives are not counted. A counter rather than a flag
            // handles nested arrivals, and the finally restores it if the original throws.
            blackTransferDepth++;
            try { orig(orb); }
            finally { blackTransferDepth--; }
        }

        /// <summary>
        /// Counts a gain only on the server during a run, outside orb transfers, with the artifact
        /// enabled, and when the inventory is not mid-transformation. The item must be visible,
        /// have a tier, not be Lunar or tier value 1000, and not be AI-blacklisted or scrap. The
        /// inventory must also belong to a participating player's master.
        /// </summary>
        private static bool ShouldCountBlackItem(Inventory inventory, ItemIndex itemIndex)
        {
            if (!NetworkServer.active || Run.instance == null || blackTransferDepth != 0 || !IsArtifactEnabled(esmaltePretoArtifactDef) || inventory == null || BlackTransformations.Contains(inventory))
                return false;

            var itemDef = ItemCatalog.GetItemDef(itemIndex);
            if (itemDef == null || itemDef.hidden || itemDef.tier == ItemTier.NoTier || itemDef.tier == ItemTier.Lunar || (int)itemDef.tier == 1000 || itemDef.ContainsTag(ItemTag.AIBlacklist) || itemDef.ContainsTag(ItemTag.Scrap))
                return false;

            return NetworkUser.readOnlyInstancesList.Any(user => user != null && user.isParticipating && user.master != null && user.master.inventory == inventory);
        }

        private static bool IgnoreBlackTransformation(On.RoR2.Inventory.ItemTransformation.orig_TryTransform orig, ref Inventory.ItemTransformation transformation, Inventory inventory, out Inventory.ItemTransformation.TryTransformResult result)
        {
            // With the artifact off or no inventory, the call passes straight through.
            if (!NetworkServer.active || !IsArtifactEnabled(esmaltePretoArtifactDef) || inventory == null)
                return orig(ref transformation, inventory, out result);
            // Marks the inventory during the transformation, so items it produces are not counted
            // as new acquisitions.
            BlackTransformations.Enter(inventory);
            try { return orig(ref transformation, inventory, out result); }
            finally { BlackTransformations.Exit(inventory); }
        }

        private static void BlackPermanentReceived(On.RoR2.Inventory.orig_GiveItemPermanent_ItemIndex_int orig, Inventory inventory, ItemIndex itemIndex, int count)
        {
            // Counts only the real gain in the permanent count, capped at the requested amount.
            // Example: before 2, give 3, after 5 gives 3. No change gives 0, and nothing is
            // awarded.
            var counted = count > 0 && ShouldCountBlackItem(inventory, itemIndex);
            var before = counted ? inventory.GetItemCountPermanent(itemIndex) : 0;
            orig(inventory, itemIndex, count);
            if (counted)
                CountBlackAcquisition(itemIndex, false, Math.Min(count, Math.Max(0, inventory.GetItemCountPermanent(itemIndex) - before)));
        }

        private static void BlackTemporaryReceived(On.RoR2.Inventory.orig_GiveItemTemp orig, Inventory inventory, ItemIndex itemIndex, float amount)
        {
            // Skips non-positive and infinite amounts. The gain is the change in the raw temporary
            // value, which BlackTemporaryAcquisition turns into a whole count.
            var counted = amount > 0f && !float.IsInfinity(amount) && ShouldCountBlackItem(inventory, itemIndex);
            var before = counted ? inventory.GetTempItemRawValue(itemIndex) : 0f;
            orig(inventory, itemIndex, amount);
            if (!counted)
                return;
            var received = inventory.GetTempItemRawValue(itemIndex) - before;
            var count = BlackTemporaryAcquisition.Count(amount, received);
            CountBlackAcquisition(itemIndex, true, count);
        }

        private static void CountBlackAcquisition(ItemIndex itemIndex, bool temporary, int count)
        {
            var itemDef = ItemCatalog.GetItemDef(itemIndex);
            if (itemDef != null)
                CountBlackTierAcquisition(itemDef.tier, temporary, count);
        }

        private static void BlackDroneDispatched(On.RoR2.DroneVendorTerminalBehavior.orig_DispatchDrone orig, DroneVendorTerminalBehavior terminal, Interactor interactor)
        {
            // Buying, repairing or picking up a drone raises this depth, and only summons made
            // inside one of those calls are counted.
            blackDroneAcquisitionDepth++;
            try { orig(terminal, interactor); }
            finally { blackDroneAcquisitionDepth--; }
        }

        private static CharacterMaster BlackDroneRepaired(On.RoR2.SummonMasterBehavior.orig_OpenSummonReturnMaster orig, SummonMasterBehavior repair, Interactor interactor)
        {
            blackDroneAcquisitionDepth++;
            try { return orig(repair, interactor); }
            finally { blackDroneAcquisitionDepth--; }
        }

        private static void BlackDronePickedUp(On.RoR2.DroneDef.orig_AttemptGrant orig, ref PickupDef.GrantContext context)
        {
            blackDroneAcquisitionDepth++;
            try { orig(ref context); }
            finally { blackDroneAcquisitionDepth--; }
        }

        private static CharacterMaster BlackDroneSummoned(On.RoR2.MasterSummon.orig_Perform orig, MasterSummon summon)
        {
            // The original always runs first, so the summon happens whatever the counting does.
            var result = orig(summon);
            if (blackDroneAcquisitionDepth <= 0 || !NetworkServer.active || Run.instance == null || !IsArtifactEnabled(esmaltePretoArtifactDef) || result == null || result.teamIndex != TeamIndex.Player)
                return result;
            try
            {
                // Counts only when the summoner's body belongs to a participating player.
                var ownerBody = summon.summonerBodyObject != null ? summon.summonerBodyObject.GetComponent<CharacterBody>() : null;
                if (ownerBody == null || !NetworkUser.readOnlyInstancesList.Any(user => user != null && user.isParticipating && user.master == ownerBody.master))
                    return result;
                // The drone is identified by its master prefab. Stationary turrets and drones
                // outside tiers 1 to 3 are not counted, and each counted drone adds one permanent
                // acquisition of its tier.
                var drone = DroneCatalog.allDroneDefs.FirstOrDefault(def => def != null && def.masterPrefab == summon.masterPrefab);
                if (drone != null && !IsStationaryTurret(drone) && (drone.tier == ItemTier.Tier1 || drone.tier == ItemTier.Tier2 || drone.tier == ItemTier.Tier3))
                    CountBlackTierAcquisition(drone.tier, false, 1);
            }
            catch (Exception e) { Log.Error($"[AiQueOdio] Esmalte Preto, drone: {e}"); }
            // An exception while counting is logged, and the summoned master is still returned.
            return result;
        }

        private static void CountBlackTierAcquisition(ItemTier tier, bool temporary, int count)
        {
            // Non-positive counts, clients and no run are ignored.
            if (count <= 0 || !NetworkServer.active || Run.instance == null)
                return;
            try
            {
                var participatingPlayers = NetworkUser.readOnlyInstancesList.Count(user => user != null && user.isParticipating);
                // The ledger gets tier, kind, count and the number of participating players, and
                // returns how many items to award now. A result of 0 ends the call.
                var pendingCount = BlackLedger.Add((int)tier, temporary, count, participatingPlayers);
                if (pendingCount == 0)
                    return;
                // Creates the monster display on first use and gives up if it still cannot be
                // made.
                if (monsterItemDisplayInventory == null)
                    CreateMonsterItemDisplay();
                if (monsterItemDisplayInventory == null)
                    return;
                for (var index = 0; index < pendingCount; index++)
                {
                    // Choices are rebuilt for each award, and an empty list stops the remaining
                    // awards for this call.
                    var choices = GetBlackArtifactChoices(Run.instance, tier, temporary);
                    if (choices.Count == 0)
                    {
                        Log.Info($"[AiQueOdio] Esmalte Preto: sem candidatos permitidos para {tier}, temporário={temporary}.");
                        break;
                    }
                    // Draws uniformly using the run's treasureRng.
                    var chosenItem = Run.instance.treasureRng.NextElementUniform(choices);
                    if (temporary)
                        GiveBlackTemporaryItem(chosenItem);
                    else
                        GiveItemToMonsterTeam(chosenItem, 1, false, true);
                    Log.Info($"[AiQueOdio] Esmalte Preto: 1 {ItemCatalog.GetItemDef(chosenItem).name}, temporário={temporary}, jogadores={participatingPlayers}.");
                }
            }
            catch (Exception e)
            {
                Log.Error($"[AiQueOdio] Falha no Esmalte Preto: {e}");
            }
        }
    }
}
