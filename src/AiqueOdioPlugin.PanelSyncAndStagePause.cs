/*
 * Grants temporary copies of items to the monster team and keeps a client-visible enemy item panel
 * in sync with those copies. It also pauses each new stage of an AiqueOdio run and opens every
 * local player's inventory while the game is paused. On the server, each copy goes to a shared
 * display inventory and to every living monster master, and monsters seen later are topped up from
 * that display inventory. Clients learn the run and inventory net ids through messages, then bind
 * to the spawned object every half second until it resolves. The stage pause waits until every
 * participating player reports a ready HUD, pauses through reflection, and then opens the
 * scoreboard (and a Command Queue tab when that type is found); a manual pause toggle cancels that
 * opening. Coroutines, the set of ready users and the altered pause setting are shared statics,
 * and ResetPauseInventory clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using RoR2;
using RoR2.UI;
using RoR2.Items;

namespace AiqueOdio
{
    public sealed partial class AiqueOdioPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Server-only. Each of the count iterations picks one item and gives one temporary unit to
        /// the display inventory and to every monster master alive now. duplicatorsBeforeGrant only
        /// gates the call: any positive value allows the full count.
        /// </summary>
        static void DuplicateMonsterItemGrant(ItemIndex receivedItem, int count, int duplicatorsBeforeGrant, bool ignoreStageRestrictions = false)
        {
            if (!NetworkServer.active || !HasMonsterItemSystems(Run.instance) || duplicatorsBeforeGrant <= 0 || count <= 0)
                return;
            // The display inventory is the reference for later inheritance, so without it the
            // grant is dropped here and not retried by this method.
            if (monsterItemDisplayInventory == null)
            {
                Log.Warning("[AiQueOdio] Duplicator aguardando o inventário sincronizado dos monstros.");
                return;
            }

            UpdateMonsterDuplicatorDuration();

            for (int index = 0; index < count; index++)
            {
                // ItemIndex.None means no item was eligible; that copy is skipped, so fewer than
                // count copies can be made.
                ItemIndex selected = SelectMonsterTemporaryItem(receivedItem, Run.instance, ignoreStageRestrictions);
                if (selected == ItemIndex.None)
                    continue;
                // Recording the type lets InheritMonsterTemporaryItems know which items to top up
                // on monsters that appear later.
                MonsterTemporaryItemTypes.Add(selected);
                monsterItemDisplayInventory.GiveItemTemp(selected, 1f);

                foreach (var master in CharacterMaster.readOnlyInstancesList)
                {
                    if (master == null || master.teamIndex != TeamIndex.Monster || master.inventory == null)
                    {
                        continue;
                    }

                    // Each master's decay duration is set from its own duplicator count before it
                    // receives the copy.
                    SetMonsterInventoryDecayDuration(master.inventory);
                    master.inventory.GiveItemTemp(selected, 1f);
                }

                UpdateMonsterDuplicatorDuration();
                Log.Info("[AiQueOdio] Duplicator criou 1 cópia temporária de " + ItemCatalog.GetItemDef(selected).name + ".");
            }
            // The panel is refreshed once, after all copies, and not once per copy.
            RefreshMonsterItemDisplay();
        }

        /// <summary>
        /// The duration comes from GetDuplicatorDecayDuration applied to this inventory's effective
        /// Duplicator count, or to 0 when the Duplicator item definition is null.
        /// </summary>
        static void SetMonsterInventoryDecayDuration(Inventory inventory)
        {
            int duplicatorCount = DLC3Content.Items.Duplicator != null ? inventory.GetItemCountEffective(DLC3Content.Items.Duplicator) : 0;
            inventory.SetItemDecayDurationServer(GetDuplicatorDecayDuration(duplicatorCount));
        }
        /// <summary>
        /// Raises a monster's temporary items to the display inventory's raw values. The marker
        /// component makes this run once per inventory object, even if the method is called again
        /// for the same master.
        /// </summary>
        static void InheritMonsterTemporaryItems(CharacterMaster master)
        {
            if (!NetworkServer.active || !HasMonsterItemSystems(Run.instance) || master == null || master.teamIndex != TeamIndex.Monster || master.inventory == null || monsterItemDisplayInventory == null)
            {
                return;
            }

            var inventory = master.inventory;
            if (inventory.GetComponent<MonsterTemporaryItemsInherited>() != null)
            {
                return;
            }

            inventory.gameObject.AddComponent<MonsterTemporaryItemsInherited>();
            SetMonsterInventoryDecayDuration(inventory);
            foreach (var item in MonsterTemporaryItemTypes)
            {
                // Example: the display holds 2.5 and the monster holds 1.0, so 1.5 is given. A
                // monster already at or above the display value receives nothing and is never
                // reduced.
                float difference = monsterItemDisplayInventory.GetTempItemRawValue(item) - inventory.GetTempItemRawValue(item);
                if (difference > 0f)
                {
                    inventory.GiveItemTemp(item, difference);
                }
            }
        }

        /// <summary>
        /// Hook on FixedUpdate. The original runs first so that the overlay applies to the icons it
        /// has just rebuilt, every physics tick.
        /// </summary>
        static void UpdateMonsterTemporaryIcons(On.RoR2.UI.ItemInventoryDisplay.orig_FixedUpdate orig, ItemInventoryDisplay display)
        {
            orig(display);
            ApplyMonsterTemporaryIcons(display);
        }

        static void ApplyMonsterTemporaryIcons(ItemInventoryDisplay display)
        {
            // Acts only on displays inside an EnemyInfoPanel. The icon list is read through the
            // reflected DisplayIconsField; if that field is null or holds no List<ItemIcon>,
            // nothing changes.
            if (!HasMonsterItemSystems(Run.instance) || monsterItemDisplayInventory == null || display == null || display.GetComponentInParent<EnemyInfoPanel>() == null || !(DisplayIconsField?.GetValue(display) is List<ItemIcon> icons))
            {
                return;
            }
            // Runs the Tonic indicator setup when this display has none yet.
            if (display.GetComponent<TonicPanelIndicator>() == null)
                UpdateTonicPanelIndicators(); // HUD novo da fase: o painel mostra o Tônico sem esperar outro item.
            var tonicIndicator = display.GetComponent<TonicPanelIndicator>();
            foreach (var icon in icons)
            {
                // The Tonic indicator's own icon is skipped so its duration is not overwritten by
                // the display inventory's decay value.
                if (icon != null && icon.itemIndex != ItemIndex.None && (tonicIndicator == null || icon != tonicIndicator.icon))
                {
                    icon.SetItemDuration(monsterItemDisplayInventory.GetTempItemDecayValue(icon.itemIndex));
                }
            }
        }

        /// <summary>
        /// Clears the pending ids and zeroes both timers, so the next client update can send a
        /// state request at once.
        /// </summary>
        static void ResetMonsterPanelSync()
        {
            pendingPanelRunId = 0;
            pendingPanelInventoryId = 0;
            pendingPanelTonicActive = false;
            nextPanelSyncRequestTime = 0f;
            nextPanelBindTime = 0f;
        }

        /// <summary>
        /// The server broadcasts the run net id, the display inventory net id and the Tonic flag. A
        /// net id of 0 means the inventory is not yet network-spawned, so nothing is sent because
        /// clients could not resolve it.
        /// </summary>
        internal static void SendMonsterPanelState()
        {
            var run = Run.instance;
            if (!NetworkServer.active || !HasMonsterItemSystems(run) || monsterItemDisplayInventory == null || monsterItemDisplayInventory.netId.Value == 0)
                return;
            try
            {
                new MonsterPanelStateMessage(run.netId.Value, monsterItemDisplayInventory.netId.Value, tonicDisplayAdded).Send(NetworkDestination.Clients);
            }
            catch (Exception exception)
            {
                Log.Warning("[AiQueOdio] Não foi possível sincronizar o painel: " + exception.Message);
            }
        }

        /// <summary>
        /// Pure clients only. The ids are stored for UpdateMonsterPanelClient to resolve, and zero
        /// ids are ignored. Setting nextPanelBindTime to 0 lets the next update try binding
        /// immediately.
        /// </summary>
        internal static void ReceiveMonsterPanelState(uint runId, uint inventoryId, bool tonicActive)
        {
            if (!NetworkServer.active && runId != 0 && inventoryId != 0)
            {
                pendingPanelRunId = runId;
                pendingPanelInventoryId = inventoryId;
                pendingPanelTonicActive = tonicActive;
                nextPanelBindTime = 0f;
            }
        }

        static void RequestMonsterPanelState()
        {
            if (NetworkServer.active || !NetworkClient.active || !HasMonsterItemSystems(Run.instance))
                return;
            // The next-request time is set before sending, so a send that throws also waits 2
            // seconds before another try.
            nextPanelSyncRequestTime = Time.realtimeSinceStartup + 2f;
            try
            {
                new RequestMonsterPanelStateMessage().Send(NetworkDestination.Server);
            }
            catch (Exception exception)
            {
                Log.Warning("[AiQueOdio] Aguardando conexão para sincronizar o painel: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs only on clients that are not the host. Binding is attempted every 0.5 s while the
        /// pending run id matches the current run, because the object may not exist locally until
        /// its spawn arrives. The pending id stays set after binding, so lookups continue; the
        /// change flags keep repeat lookups from reconfiguring anything.
        /// </summary>
        static void UpdateMonsterPanelClient()
        {
            var run = Run.instance;
            if (NetworkServer.active || !NetworkClient.active || !HasMonsterItemSystems(run))
                return;
            float now = Time.realtimeSinceStartup;
            if (pendingPanelRunId == run.netId.Value && pendingPanelInventoryId != 0 && now >= nextPanelBindTime)
            {
                nextPanelBindTime = now + 0.5f;
                var panelObject = ClientScene.FindLocalObject(new NetworkInstanceId(pendingPanelInventoryId));
                if (panelObject != null)
                {
                    // Both change flags are computed before the fields below are overwritten.
                    var objectChanged = monsterItemDisplayObject != panelObject;
                    var tonicChanged = tonicDisplayAdded != pendingPanelTonicActive;
                    monsterItemDisplayObject = panelObject;
                    monsterItemDisplayInventory = panelObject.GetComponent<Inventory>();
                    monsterItemDisplayProvider = panelObject.GetComponent<EnemyInfoPanelInventoryProvider>();
                    if (monsterItemDisplayInventory != null && monsterItemDisplayProvider != null)
                    {
                        tonicDisplayAdded = pendingPanelTonicActive;
                        // The object is reconfigured when it is new, or when something has
                        // disabled its provider.
                        if (objectChanged || !monsterItemDisplayProvider.enabled)
                            ConfigureMonsterPanelObject(panelObject);
                        if (objectChanged || tonicChanged)
                        {
                            LoadTonicPanelTexture();
                            RefreshMonsterItemDisplay();
                        }
                    }
                }
            }
            // A request goes out only while no inventory is bound. Example: a request at now=10
            // sets the next allowed request to 12.
            if (monsterItemDisplayInventory == null && now >= nextPanelSyncRequestTime)
                RequestMonsterPanelState();
        }

        static void ConfigureMonsterPanelObject(GameObject panelObject)
        {
            // Artifact responses are disabled so the current artifact state does not switch the
            // panel object on or off.
            foreach (var response in panelObject.GetComponentsInChildren<ArtifactEnabledResponse>(true))
                response.enabled = false;
            panelObject.GetComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            var provider = panelObject.GetComponent<EnemyInfoPanelInventoryProvider>();
            // Toggling enabled makes Unity run the component's OnDisable and then its OnEnable, if
            // it defines them, after the team filter has changed.
            provider.enabled = false;
            provider.enabled = true;
            // Keeps the panel object alive across scene loads.
            DontDestroyOnLoad(panelObject);
            provider.Refresh();
        }

        static bool HasMonsterItemSystems(Run run)
        {
            // True in an AiqueOdio run, or when any of the first four nail artifacts (bits 1, 2,
            // 4, 8) is enabled. The bit-16 artifact alone does not count.
            return run != null && (IsAiqueOdioRun(run) || (GetNailArtifactMask() & 15) != 0);
        }
        /// <summary>
        /// Token names are derived from name, so name "X" gives "X_NAME" and "X_DESCRIPTION".
        /// </summary>
        static ArtifactDef CreateNailArtifact(string name, Sprite selected, Sprite deselected)
        {
            var def = ScriptableObject.CreateInstance<ArtifactDef>();
            def.cachedName = name;
            def.nameToken = name + "_NAME";
            def.descriptionToken = name + "_DESCRIPTION";
            def.smallIconSelectedSprite = selected;
            def.smallIconDeselectedSprite = deselected;
            return def;
        }
        static int GetNailArtifactMask()
        {
            // Each enabled artifact sets its own bit. For example, the pink and purple artifacts
            // together give 1 | 4 = 5.
            return (IsArtifactEnabled(esmaltePinkArtifactDef) ? 1 : 0)
                 | (IsArtifactEnabled(esmalteLaranjaArtifactDef) ? 2 : 0)
                 | (IsArtifactEnabled(esmalteRoxoArtifactDef) ? 4 : 0)
                 | (IsArtifactEnabled(esmaltePretoArtifactDef) ? 8 : 0)
                 | (IsArtifactEnabled(esmalteAzulArtifactDef) ? 16 : 0);
        }

        static void InstallPauseInventoryHooks()
        {
            // The ready message type is registered here. RemovePauseInventoryHooks unsubscribes
            // the same handlers.
            NetworkingAPI.RegisterMessageType<StagePauseReadyMessage>();
            On.RoR2.PauseManager.TogglePauseScreen += PreserveManualPauseMenu;
            RoR2Application.onLoad += FindPauseQueueIntegration;
            PauseManager.onPauseStartGlobal += OpenInventoryOnPause;
            PauseManager.onPauseEndGlobal += EndInventoryPause;
            Stage.onStageStartGlobal += ScheduleStagePause;
            Run.onRunDestroyGlobal += ResetPauseInventory;
        }

        static void RemovePauseInventoryHooks()
        {
            On.RoR2.PauseManager.TogglePauseScreen -= PreserveManualPauseMenu;
            RoR2Application.onLoad -= FindPauseQueueIntegration;
            PauseManager.onPauseStartGlobal -= OpenInventoryOnPause;
            PauseManager.onPauseEndGlobal -= EndInventoryPause;
            Stage.onStageStartGlobal -= ScheduleStagePause;
            Run.onRunDestroyGlobal -= ResetPauseInventory;
            // Called with a null run to clear all pause state and restore the pause setting when
            // the hooks are removed.
            ResetPauseInventory(null);
        }

        static void FindPauseQueueIntegration()
        {
            // Searches the assemblies of loaded plugins for a type named CommandQueue.UIManager.
            // When none is found, all three fields stay null and OpenPausedInventories only opens
            // the scoreboard.
            pauseQueueManagerType = Chainloader.PluginInfos.Values.Select(p => p.Instance?.GetType().Assembly.GetType("CommandQueue.UIManager")).FirstOrDefault(t => t != null);
            pauseQueueTab = pauseQueueManagerType?.GetProperty("DisplayingQueues", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            pauseQueueContainer = pauseQueueManagerType?.GetField("queueContainer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        static void ScheduleStagePause(Stage stage)
        {
            // The pause is scheduled once per stage object; a repeated start event for the same
            // stage is ignored.
            if (!IsAiqueOdioRun(Run.instance) || instance == null || stage == null || stage == lastAutoPauseStage)
                return;
            lastAutoPauseStage = stage;
            StagePauseReadyUsers.Clear();
            preserveLocalPauseMenu = false;
            // Any coroutine still waiting on a previous stage is stopped before a new one is
            // started.
            if (stagePauseCoroutine != null)
                instance.StopCoroutine(stagePauseCoroutine);
            stagePauseCoroutine = instance.StartCoroutine(PauseLoadedStage(stage, Run.instance));
            // If the game is already paused at stage start, the inventory opening begins
            // immediately.
            if (PauseStopController.instance != null && PauseStopController.instance.isPaused)
                OpenInventoryOnPause();
        }

        /// <summary>
        /// After one frame, loops each frame until the run or stage changes. Every 0.5 s, each
        /// participating local user with a ready HUD confirms; the host applies this directly and
        /// clients send it to the server. The loop ends when the game is paused, when the server
        /// sees every participant ready, or after 30 s.
        /// </summary>
        static IEnumerator PauseLoadedStage(Stage stage, Run run)
        {
            yield return null;
            float deadline = Time.realtimeSinceStartup + 30f, nextReadyMessage = 0f;
            while (Run.instance == run && stage != null && Stage.instance == stage)
            {
                if (Time.realtimeSinceStartup >= nextReadyMessage && stage.sceneDef != null)
                {
                    nextReadyMessage = Time.realtimeSinceStartup + 0.5f;
                    foreach (var localUser in LocalUserManager.readOnlyLocalUsersList)
                    {
                        if (localUser.currentNetworkUser != null && localUser.currentNetworkUser.isParticipating && IsPauseInventoryHudReady(localUser))
                        {
                            var readyMessage = new StagePauseReadyMessage
                            {
                                runId = run.netId.Value,
                                userId = localUser.currentNetworkUser.netId.Value,
                                stagesCleared = run.stageClearCount,
                                sceneIndex = (int)stage.sceneDef.sceneDefIndex
                            };
                            if (NetworkServer.active)
                            {
                                ReceiveStagePauseReady(readyMessage);
                            }
                            else
                            {
                                try
                                {
                                    readyMessage.Send(NetworkDestination.Server);
                                }
                                catch (Exception exception)
                                {
                                    Log.Warning("[AiQueOdio] Aguardando conexão para confirmar HUD: " + exception.Message);
                                }
                            }
                        }
                    }
                }

                var participants = RoR2.NetworkUser.readOnlyInstancesList
                    .Where(user => user != null && user.isParticipating).ToArray();
                var pauseController = PauseStopController.instance;
                // A pause started by anything else also ends the wait, and the inventory opening
                // takes over.
                if (pauseController != null && pauseController.isPaused)
                {
                    OpenInventoryOnPause();
                    break;
                }
                // Every participant must have confirmed and have a master with a body. A null
                // connection is treated as ready, and for other users the connection must report
                // ready.
                if (NetworkServer.active && pauseController != null && participants.Length > 0 &&
                    participants.All(user => StagePauseReadyUsers.Contains(user.netId.Value) && user.master != null && user.master.GetBody() != null &&
                        (user.connectionToClient == null || user.connectionToClient.isReady)))
                {
                    // The original allowMultiplayerPause is saved only the first time this
                    // controller is changed. That way ResetPauseInventory restores the value from
                    // before any change.
                    if (!ReferenceEquals(changedPauseController, pauseController))
                    {
                        changedPauseController = pauseController;
                        previousMultiplayerPause = pauseController.allowMultiplayerPause;
                    }
                    pauseController.allowMultiplayerPause = true;
                    if (pauseController.isPaused)
                        break;
                    try
                    {
                        // The pause method is called through reflection: its first parameter type
                        // is created and its shouldPause and playerName fields are filled. Any
                        // failure is logged and the loop still ends, so there is no second
                        // attempt.
                        var argumentType = NativePauseStop.GetParameters()[0].ParameterType;
                        object request = Activator.CreateInstance(argumentType);
                        argumentType.GetField("shouldPause").SetValue(request, true);
                        argumentType.GetField("playerName").SetValue(request, StagePauseActorToken);
                        NativePauseStop.Invoke(pauseController, new[] { request });
                        Log.Info("[AiQueOdio] Fase pausada após confirmação da interface de todos os jogadores.");
                        OpenInventoryOnPause();
                    }
                    catch (Exception exception)
                    {
                        Log.Warning("[AiQueOdio] Falha ao pausar início da fase: " + exception.Message);
                    }
                    break;
                }
                if (Time.realtimeSinceStartup >= deadline)
                {
                    // Reports confirmations against participants, for example "1/2".
                    Log.Warning("[AiQueOdio] Pausa de início ignorada: aguardando HUD dos jogadores. Confirmações: " + StagePauseReadyUsers.Count + "/" + participants.Length);
                    break;
                }
                yield return null;
            }
            stagePauseCoroutine = null;
        }

        /// <summary>
        /// Server-side. A confirmation counts only if its run id, stage clear count and scene index
        /// all match the current stage, which drops confirmations from a previous stage. The user
        /// id must also belong to a current participant.
        /// </summary>
        internal static void ReceiveStagePauseReady(StagePauseReadyMessage message)
        {
            var run = Run.instance;
            var stage = Stage.instance;
            if (!NetworkServer.active || !IsAiqueOdioRun(run) || stage == null || stage != lastAutoPauseStage || stage.sceneDef == null)
                return;
            if (run.netId.Value != message.runId || run.stageClearCount != message.stagesCleared || (int)stage.sceneDef.sceneDefIndex != message.sceneIndex)
                return;
            if (RoR2.NetworkUser.readOnlyInstancesList.Any(user => user != null && user.isParticipating && user.netId.Value == message.userId))
                StagePauseReadyUsers.Add(message.userId);
        }

        /// <summary>
        /// Same HUD test the opening coroutine uses, plus the main UI panel being active in the
        /// hierarchy.
        /// </summary>
        static bool IsPauseInventoryHudReady(LocalUser user)
        {
            var hud = user.cameraRigController != null ? user.cameraRigController.hud : null;
            return hud != null && hud.localUserViewer == user && hud.targetBodyObject != null && hud.scoreboardPanel != null &&
                hud.mainUIPanel != null && hud.mainUIPanel.activeInHierarchy;
        }

        /// <summary>
        /// In an AiqueOdio run, any pause-screen toggle marks the local menu as user-driven and
        /// cancels automatic opening before the original toggle runs. The flag is cleared when the
        /// pause ends, at the next scheduled stage pause, or on reset.
        /// </summary>
        static void PreserveManualPauseMenu(On.RoR2.PauseManager.orig_TogglePauseScreen orig)
        {
            if (IsAiqueOdioRun(Run.instance))
            {
                preserveLocalPauseMenu = true;
                CancelPauseInventoryOpening();
            }
            orig();
        }

        /// <summary>
        /// Restarts the opening coroutine, so at most one opening runs through this field at a
        /// time.
        /// </summary>
        static void OpenInventoryOnPause()
        {
            if (!IsAiqueOdioRun(Run.instance) || instance == null || preserveLocalPauseMenu)
                return;
            CancelPauseInventoryOpening();
            pauseInventoryCoroutine = instance.StartCoroutine(OpenPausedInventories(Run.instance));
        }

        /// <summary>
        /// After one frame, retries each frame for up to 30 s while paused, opening the scoreboard
        /// for each local user not yet handled. The loop stops once every local user is handled.
        /// </summary>
        static IEnumerator OpenPausedInventories(Run run)
        {
            yield return null;
            var opened = new HashSet<LocalUser>();
            float deadline = Time.realtimeSinceStartup + 30f;
            while (Run.instance == run && IsAiqueOdioRun(run) && PauseStopController.instance != null && PauseStopController.instance.isPaused && !preserveLocalPauseMenu && Time.realtimeSinceStartup < deadline)
            {
                foreach (var localUser in LocalUserManager.readOnlyLocalUsersList)
                {
                    if (opened.Contains(localUser))
                        continue;
                    var hud = localUser.cameraRigController != null ? localUser.cameraRigController.hud : null;
                    if (hud == null || hud.localUserViewer != localUser || hud.targetBodyObject == null || hud.scoreboardPanel == null)
                        continue;
                    try
                    {
                        if (!HUD.IsScoreboardActive(localUser))
                            HUD.SetScoreboardActive(localUser, true, EScoreboardDeactivateReturnContext.Empty, true);
                        if (!hud.scoreboardPanel.activeInHierarchy)
                            continue;
                        if (pauseQueueManagerType != null && pauseQueueTab != null && pauseQueueContainer != null)
                        {
                            var manager = hud.scoreboardPanel.GetComponent(pauseQueueManagerType);
                            var container = manager != null ? pauseQueueContainer.GetValue(manager) as GameObject : null;
                            if (container == null)
                                continue;
                            // When the container is hidden and the tab already reads 0, the tab is
                            // switched to 1 before being set to 0, which forces an actual switch.
                            if (!container.activeSelf && (int)pauseQueueTab.GetValue(manager) == 0)
                                pauseQueueTab.SetValue(manager, 1);
                            pauseQueueTab.SetValue(manager, 0);
                            // A user is counted as opened only once the queue container is really
                            // visible; otherwise the attempt repeats next frame.
                            if (!container.activeInHierarchy)
                                continue;
                        }
                        opened.Add(localUser);
                        Log.Info("[AiQueOdio] Inventário aberto durante pausa" + (pauseQueueManagerType != null ? " na aba Command Queue." : "."));
                    }
                    catch (Exception exception)
                    {
                        // A user whose attempt throws is marked as handled so the loop does not
                        // retry that user until the deadline.
                        opened.Add(localUser);
                        Log.Warning("[AiQueOdio] Falha ao abrir fila durante pausa: " + exception.Message);
                    }
                }
                // The count > 0 check means an empty local user list never ends the loop early; it
                // runs until another condition stops it.
                if (opened.Count > 0 && opened.Count == LocalUserManager.readOnlyLocalUsersList.Count)
                    break;
                yield return null;
            }
            // Warns only on timeout, not when the pause ended or a manual menu took over.
            if (opened.Count < LocalUserManager.readOnlyLocalUsersList.Count && Run.instance == run && !preserveLocalPauseMenu && Time.realtimeSinceStartup >= deadline)
            {
                Log.Warning("[AiQueOdio] Inventário não abriu antes do limite: HUD ou Command Queue ainda indisponível.");
            }
            pauseInventoryCoroutine = null;
        }

        /// <summary>
        /// The coroutine is stopped only if the plugin instance exists, but the field is always
        /// cleared.
        /// </summary>
        static void CancelPauseInventoryOpening()
        {
            if (pauseInventoryCoroutine != null && instance != null)
                instance.StopCoroutine(pauseInventoryCoroutine);
            pauseInventoryCoroutine = null;
        }

        /// <summary>
        /// When a pause ends, automatic opening stops and the next pause may open inventories
        /// again.
        /// </summary>
        static void EndInventoryPause()
        {
            CancelPauseInventoryOpening();
            preserveLocalPauseMenu = false;
        }

        /// <summary>
        /// Takes a Run only to match the run-destroy event; the argument is unused. The pause
        /// setting is restored only on the server, and the saved controller is always forgotten.
        /// </summary>
        static void ResetPauseInventory(Run run)
        {
            preserveLocalPauseMenu = false;
            StagePauseReadyUsers.Clear();
            CancelPauseInventoryOpening();
            if (stagePauseCoroutine != null && instance != null)
                instance.StopCoroutine(stagePauseCoroutine);
            stagePauseCoroutine = null;
            lastAutoPauseStage = null;
            if (NetworkServer.active && changedPauseController != null)
                changedPauseController.allowMultiplayerPause = previousMultiplayerPause;
            changedPauseController = null;
        }

        /// <summary>
        /// IL edit that needs exactly one DamageInfo local and a call to BlastAttack.Fire;
        /// otherwise it logs an error and leaves the method unchanged. Before the first Fire, the
        /// BlastAttack on top of the stack is duplicated and the local is loaded.
        /// ApplyRunicLensProcMask then consumes both values, so Fire still finds its instance in
        /// place.
        /// </summary>
        static void FixRunicLensProcChain(ILContext il)
        {
            var variables = il.Body.Variables.Where(v => v.VariableType.FullName == typeof(DamageInfo).FullName).ToArray();
            var cursor = new ILCursor(il);
            if (variables.Length != 1 || !cursor.TryGotoNext(MoveType.Before,
                x => x.MatchCallOrCallvirt<BlastAttack>("Fire")))
            {
                Log.Error("[AiQueOdio] Não foi possível aplicar a proteção de cadeia do Runic Lens: código do jogo incompatível.");
                return;
            }
            cursor.Emit(OpCodes.Dup);
            cursor.Emit(OpCodes.Ldloc, variables[0]);
            cursor.EmitDelegate<Action<BlastAttack, DamageInfo>>(ApplyRunicLensProcMask);
        }

        /// <summary>
        /// The initiating hit's proc bits are ORed into the blast's mask and LightningStrikeOnHit
        /// is added, so hits from the blast carry the same chain with that proc type marked as
        /// used.
        /// </summary>
        static void ApplyRunicLensProcMask(BlastAttack meteor, DamageInfo initiatingHit)
        {
            if (!IsAiqueOdioRun(Run.instance) || meteor == null || initiatingHit == null)
                return;
            meteor.procChainMask.mask |= initiatingHit.procChainMask.mask;
            meteor.procChainMask.AddProc(ProcType.LightningStrikeOnHit);
        }

        /// <summary>
        /// Server-only, and limited to the two named scenes; the state component ensures it starts
        /// once per stage.
        /// </summary>
        static void StartSafeAreaScrapper(Stage stage)
        {
            if (stage == null || stage.sceneDef == null || !NetworkServer.active || !IsAiqueOdioRun(Run.instance) || instance == null)
                return;

            string scene = stage.sceneDef.baseSceneName;
            if (scene != "bazaar" && scene != "computationalexchange")
                return;

            if (stage.GetComponent<SafeAreaScrapperState>() != null)
                return;

            var state = stage.gameObject.AddComponent<SafeAreaScrapperState>();
            // newtReady starts false only on the bazaar and true on the other scene before
            // PrepareSafeArea runs.
            state.newtReady = scene != "bazaar";
            instance.StartCoroutine(PrepareSafeArea(stage, state, Run.instance, scene));
        }
    }
}
