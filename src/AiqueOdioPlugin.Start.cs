/*
 * Registers the custom difficulty, its five nail-polish artifacts and the network message types
 * once in Awake. It then hooks game events and methods in OnEnable, and OnDisable removes the same
 * set. Per-run state lives in static fields, so it outlives any single plugin object: StartRun and
 * ResetRun clear the monster item panel, the item grant timer and the visual counters at both ends
 * of a run. Host-only work is gated by NetworkServer.active. The message classes at the end carry
 * panel binding, item animations, stage-pause readiness and trophy progress between host and
 * clients, and the small MonoBehaviours attach data to game objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using R2API;
using R2API.ContentManagement;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace AiqueOdio
{
    [BepInPlugin(PluginGuid, "AiQueOdio", "1.0.0")]
    [BepInDependency("com.bepis.r2api.networking")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.difficulty")]
    [BepInDependency("com.bepis.r2api.content_management")]
    public sealed partial class AiqueOdioPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.aiqueodio.difficulty";

        // Escalonamento: Tempestade vale 2, então 4 dá +100%.
        private const float DifficultyScaling = 4f;
        private const float ItemIntervalSeconds = 60f;
        private const float MinimumItemIntervalSeconds = 15f;
        private const float ItemVisualFadeInSeconds = 0.35f;
        private const float ItemVisualTravelSeconds = 0.8f;
        private const string ScrapperAddress = "RoR2/Base/Scrapper/iscScrapper.asset";
        private const string TripleDroneShopAddress = "RoR2/DLC3/DroneVendorMultiShop/iscTripleDroneVendor.asset";
        /// <summary>
        /// Legacy resource path that CreateMonsterItemDisplay instantiates; that code expects the
        /// prefab to carry both an Inventory and an EnemyInfoPanelInventoryProvider, fetched with
        /// GetComponent.
        /// </summary>
        private const string MonsterItemPanelPrefab = "Prefabs/NetworkedObjects/MonsterTeamGainsItemsArtifactInventory";
        private const string PitiSoundEvent = "Play_UI_obj_eclipseShrine_activate";
        private const string StagePauseActorToken = "AIQUEODIO_STAGE_PAUSE_ACTOR";

        /// <summary>
        /// Set in Awake; until then PlayPitiLocal plays the sound with a null object instead of the
        /// plugin's.
        /// </summary>
        internal static AiqueOdioPlugin instance;
        /// <summary>
        /// Stays Invalid until Awake stores the index that DifficultyAPI.AddDifficulty returns.
        /// </summary>
        private static DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
        private static ArtifactDef esmaltePinkArtifactDef, esmalteLaranjaArtifactDef, esmalteRoxoArtifactDef, esmaltePretoArtifactDef, esmalteAzulArtifactDef;

        // Nomes internos do jogo usados pelos filtros de itens dos monstros.
        private static readonly string[] AllowedFoodItemNames = { "CookedSteak", "UltimateMeal" };
        private static readonly string[] AllowedRedItemNames = { "ExtraLife" };
        private static readonly string[] BlockedWhiteItemNames = { "TreasureCache", "Firework", "WardOnLevel" };
        private static readonly string[] BlockedGreenItemNames = { "Bandolier", "BonusGoldPackOnKill", "RegeneratingScrap" };
        private static readonly string[] BlockedRedItemNames = { "Talisman", "Plant" };
        private static readonly string[] AllowedBossItemNames = { "ShinyPearl", "Knurl", "SprintWisp" };
        private static readonly string[] StationaryTurretNames = { "Turret" };
        /// <summary>
        /// In this file only the array's length is read: ReplaceDeathQuote picks a token suffix
        /// from 0 to Length - 1, so adding a pair widens that range by one.
        /// </summary>
        private static readonly (string, string)[] DeathQuotes =
        {
            ("Ai, que ódio!!!", "Oh, the hatred!!!"),
            ("Os monstros agradecem a doação.", "The monsters thank you for the donation."),
            ("Quebrou a unha.", "Broke a nail."),
            ("Esmalte lascado, dignidade também.", "Chipped polish, chipped dignity."),
        };

        // Painel de itens dos monstros (host cria; clients vinculam pelo netId).
        private static GameObject monsterItemDisplayObject;
        /// <summary>
        /// This field and the provider are set together in CreateMonsterItemDisplay and nulled in
        /// ResetRun; a non-null inventory is what stops CreateMonsterItemDisplay from building a
        /// second panel in the same run.
        /// </summary>
        private static Inventory monsterItemDisplayInventory;
        private static EnemyInfoPanelInventoryProvider monsterItemDisplayProvider;
        private static Texture tonicPanelTexture;
        private static readonly Dictionary<ItemIndex, int> MonsterItemStacks = new Dictionary<ItemIndex, int>();
        private static readonly HashSet<ItemIndex> MonsterTemporaryItemTypes = new HashSet<ItemIndex>();
        /// <summary>
        /// Starts at -1, a value no real count can take, so the first count read always differs
        /// from it.
        /// </summary>
        private static int lastMonsterDuplicatorCount = -1;
        /// <summary>
        /// tonicDisplayAdded decides whether UpdateTonicPanelIndicators shows the Tonic icon;
        /// ResetRun sets both flags back to false.
        /// </summary>
        private static bool tonicDisplayAdded, tonicBuffConfirmed;
        private static int lastIrradiantPearlGrantStage;
        private static int itemsGivenByTime;
        /// <summary>
        /// ResetRun writes these same starting values (0 and 1), so a change to the initial timing
        /// has to be made in both places.
        /// </summary>
        private static float lastItemGrantTime, nextItemGrantTime = 1f; // 1 item em 1s.
        private static uint pendingPanelRunId, pendingPanelInventoryId;
        private static bool pendingPanelTonicActive;
        private static float nextPanelSyncRequestTime, nextPanelBindTime;

        // Animação dos itens recebidos.
        private static int monsterItemVisualSequence, lastMonsterItemVisualSequence;
        private static readonly Queue<(ItemIndex itemIndex, int displayCount)> MonsterItemVisualQueue = new Queue<(ItemIndex itemIndex, int displayCount)>();
        private static Coroutine monsterItemVisualCoroutine;
        private static GameObject monsterItemVisualCanvas;

        // Lojas de drones e áreas seguras.
        private static readonly Dictionary<SpawnCard, InteractableSpawnCard> DroneShopSpawnCards = new Dictionary<SpawnCard, InteractableSpawnCard>();
        /// <summary>
        /// MarkLegendaryDroneShop checks membership here: only objects spawned from one of these
        /// cards get a LegendaryDroneShop component.
        /// </summary>
        private static readonly HashSet<InteractableSpawnCard> LegendaryDroneShopSpawnCards = new HashSet<InteractableSpawnCard>();
        private static InteractableSpawnCard tripleDroneShopSpawnCard, scrapperSpawnCard;

        // Membros privados do jogo lidos por reflexão.
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// These lookups run once when the class is initialized; GetField and GetMethod return null
        /// when no member has that name, so code using them gets null if the game's member names
        /// differ.
        /// </summary>
        private static readonly FieldInfo SojournBodyField = typeof(SojournVehicle).GetField("passengerBody", AnyInstance);
        private static readonly FieldInfo SojournHealthField = typeof(SojournVehicle).GetField("vehicleHealth", AnyInstance);
        /// <summary>
        /// Reads the compiler-generated backing field of the moveSpeed auto-property, bypassing the
        /// property itself.
        /// </summary>
        private static readonly FieldInfo MithrixMoveSpeedField = typeof(CharacterBody).GetField("<moveSpeed>k__BackingField", AnyInstance);
        /// <summary>
        /// The field behind the onInventoryChanged event, that is, the delegate holding its
        /// subscribers.
        /// </summary>
        private static readonly FieldInfo InventoryDisplaySubscribers = typeof(Inventory).GetField("onInventoryChanged", AnyInstance);
        private static readonly FieldInfo DisplayIconsField = typeof(ItemInventoryDisplay).GetField("itemIcons", AnyInstance);
        private static readonly MethodInfo NativePauseStop = typeof(PauseStopController).GetMethod("CmdPause", AnyInstance);
        /// <summary>
        /// Disposed and set to null in OnDisable, which removes the IL hook it holds.
        /// </summary>
        private static ILHook commandQueueTooltipHook;

        // Esmalte Preto.
        private static readonly BlackAcquisitionLedger BlackLedger = new BlackAcquisitionLedger();
        private static readonly AcquisitionSuppression<Inventory> BlackTransformations = new AcquisitionSuppression<Inventory>();
        private static int blackTransferDepth, blackDroneAcquisitionDepth;

        // Pausa no início da fase.
        private static Type pauseQueueManagerType;
        private static PropertyInfo pauseQueueTab;
        private static FieldInfo pauseQueueContainer;
        private static Stage lastAutoPauseStage;
        /// <summary>
        /// A set, so a user reported more than once counts a single time.
        /// </summary>
        private static readonly HashSet<uint> StagePauseReadyUsers = new HashSet<uint>();
        private static bool preserveLocalPauseMenu, previousMultiplayerPause;
        private static Coroutine stagePauseCoroutine, pauseInventoryCoroutine;
        private static PauseStopController changedPauseController;

        // Troféus por personagem.
        private static string trophyPath;
        private static readonly Dictionary<LocalUser, SurvivorTrophyRecord> TrophyParticipants = new Dictionary<LocalUser, SurvivorTrophyRecord>();
        private static int trophyMask, trophyStage;
        private static bool trophyStarted, trophyQualified, trophyReadFailed;
        private static float nextTrophySync;
        private static SurvivorTrophyFile trophyFile;
        /// <summary>
        /// Entries do not keep a UserProfile alive; a cached key disappears with its profile once
        /// that profile is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<UserProfile, TrophyProfileKeyCache> TrophyProfileKeys = new ConditionalWeakTable<UserProfile, TrophyProfileKeyCache>();

        /// <summary>
        /// Order matters here: instance and the log source come first so later steps can log, and
        /// the difficulty and artifacts are registered before OnEnable installs hooks that
        /// reference them.
        /// </summary>
        private void Awake()
        {
            instance = this;
            Log.Source = Logger;
            RegisterLanguageTokens();
            Sprite icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)); // Arte pendente: ícone em branco.
            // The scaling value is 4 against the Monsoon value of 2, and "aqo" is the server tag.
            // The icon path argument is null, so the sprite is set directly and foundIconSprite is
            // raised to mark it as already present.
            difficultyIndex = DifficultyAPI.AddDifficulty(new DifficultyDef(DifficultyScaling, "AIQUEODIO_NAME", null, "AIQUEODIO_DESCRIPTION",
                new Color(0.93f, 0.25f, 0.6f), "aqo", true) { iconSprite = icon, foundIconSprite = true }, true);
            esmaltePinkArtifactDef = CreateNailArtifact("ESMALTE_PINK", icon, icon);
            esmalteLaranjaArtifactDef = CreateNailArtifact("ESMALTE_ROSA", icon, icon);
            esmalteRoxoArtifactDef = CreateNailArtifact("ESMALTE_ROXO", icon, icon);
            esmaltePretoArtifactDef = CreateNailArtifact("ESMALTE_PRETO", icon, icon);
            esmalteAzulArtifactDef = CreateNailArtifact("ESMALTE_AZUL", icon, icon);
            // Each of the five definitions is handed to R2API content management.
            foreach (ArtifactDef artifact in new[] { esmaltePinkArtifactDef, esmalteLaranjaArtifactDef, esmalteRoxoArtifactDef, esmaltePretoArtifactDef, esmalteAzulArtifactDef })
            {
                ContentAddition.AddArtifactDef(artifact);
            }
            // Only these four message types are registered here; each is sent and received through
            // NetworkingAPI.
            NetworkingAPI.RegisterMessageType<PlayPitiMessage>();
            NetworkingAPI.RegisterMessageType<MonsterPanelStateMessage>();
            NetworkingAPI.RegisterMessageType<RequestMonsterPanelStateMessage>();
            NetworkingAPI.RegisterMessageType<ShowMonsterItemMessage>();
            // Blocks until the addressable asset is loaded. ReplaceDroneShopCards returns early
            // while this card is null.
            tripleDroneShopSpawnCard = Addressables.LoadAssetAsync<InteractableSpawnCard>(TripleDroneShopAddress).WaitForCompletion();
            Log.Info("[AiQueOdio] Dificuldade e cinco Esmaltes registrados.");
        }

        private void OnEnable()
        {
            // Every subscription in this method has a matching removal in OnDisable; a new hook
            // needs both, or a disable and enable cycle leaves it attached twice.
            Stage.onStageStartGlobal += OnStageStartGlobal;
            CharacterBody.onBodyStartGlobal += OnBodyStartGlobal;
            RoR2Application.onFixedUpdate += OnFixedUpdate;
            RoR2Application.onLoad += InitializeCommandQueueTooltips;
            // onLoad does not fire again once loading has finished, so enabling later calls the
            // tooltip setup directly; FindPauseQueueIntegration only runs on this path here.
            if (RoR2Application.loadFinished) { InitializeCommandQueueTooltips(); FindPauseQueueIntegration(); } // Reativado depois do carregamento do jogo.
            // StartRun calls ResetRun itself, and ResetRun also runs when a run is destroyed, so
            // stale static state is cleared at both ends of a run.
            Run.onRunStartGlobal += StartRun;
            Run.onRunDestroyGlobal += ResetRun;
            SceneDirector.onGenerateInteractableCardSelection += ReplaceDroneShopCards;
            SpawnCard.onSpawnedServerGlobal += MarkLegendaryDroneShop;
            On.RoR2.DroneVendorMultiShopController.Start += ConfigureDroneShop;
            On.RoR2.DroneVendorMultiShopController.CreateTerminals += ExpandDroneShop;
            On.RoR2.DroneVendorMultiShopController.ShouldDisplayHologram += ShouldDisplayDroneShopPrice;
            On.RoR2.DroneVendorMultiShopController.SetCloseOnTerminalPurchase += KeepDroneShopSinglePurchase;
            On.RoR2.SojournVehicle.OnFixedUpdateForTenthSecond += FixSojournTranscendence;
            On.RoR2.CharacterBody.RecalculateStats += CapMithrixMovement;
            On.RoR2.Chat.SimpleChatMessage.ConstructChatString += ConstructLocalizedMonsterChat;
            On.RoR2.Chat.PlayerPauseChatMessage.ConstructChatString += ConstructLocalizedStagePauseChat;
            On.RoR2.Chat.SendBroadcastChat_ChatMessageBase += ReplaceDeathQuote;
            On.RoR2.Inventory.HandleInventoryChanged += NotifyInventoryWithoutDestroyedDisplays;
            On.RoR2.UI.ItemInventoryDisplay.OnInventoryChanged += SkipDestroyedInventoryDisplay;
            On.RoR2.UI.ItemInventoryDisplay.FixedUpdate += UpdateMonsterTemporaryIcons;
            // IL hooks rewrite the body of the game method instead of wrapping it like the On
            // hooks above.
            IL.RoR2.Run.RecalculateDifficultyCoefficentInternal += ApplyBlueArtifactScaling;
            IL.RoR2.Items.MeteorAttackOnHighDamageBodyBehavior.DetonateRunicLensMeteor += FixRunicLensProcChain;
            InstallBlackArtifact();
            InstallPauseInventoryHooks();
            InstallSurvivorTrophies();
        }

        private void OnDisable()
        {
            Stage.onStageStartGlobal -= OnStageStartGlobal;
            CharacterBody.onBodyStartGlobal -= OnBodyStartGlobal;
            RoR2Application.onFixedUpdate -= OnFixedUpdate;
            RoR2Application.onLoad -= InitializeCommandQueueTooltips;
            Run.onRunStartGlobal -= StartRun;
            Run.onRunDestroyGlobal -= ResetRun;
            SceneDirector.onGenerateInteractableCardSelection -= ReplaceDroneShopCards;
            SpawnCard.onSpawnedServerGlobal -= MarkLegendaryDroneShop;
            On.RoR2.DroneVendorMultiShopController.Start -= ConfigureDroneShop;
            On.RoR2.DroneVendorMultiShopController.CreateTerminals -= ExpandDroneShop;
            On.RoR2.DroneVendorMultiShopController.ShouldDisplayHologram -= ShouldDisplayDroneShopPrice;
            On.RoR2.DroneVendorMultiShopController.SetCloseOnTerminalPurchase -= KeepDroneShopSinglePurchase;
            On.RoR2.SojournVehicle.OnFixedUpdateForTenthSecond -= FixSojournTranscendence;
            On.RoR2.CharacterBody.RecalculateStats -= CapMithrixMovement;
            On.RoR2.Chat.SimpleChatMessage.ConstructChatString -= ConstructLocalizedMonsterChat;
            On.RoR2.Chat.PlayerPauseChatMessage.ConstructChatString -= ConstructLocalizedStagePauseChat;
            On.RoR2.Chat.SendBroadcastChat_ChatMessageBase -= ReplaceDeathQuote;
            On.RoR2.Inventory.HandleInventoryChanged -= NotifyInventoryWithoutDestroyedDisplays;
            On.RoR2.UI.ItemInventoryDisplay.OnInventoryChanged -= SkipDestroyedInventoryDisplay;
            On.RoR2.UI.ItemInventoryDisplay.FixedUpdate -= UpdateMonsterTemporaryIcons;
            IL.RoR2.Run.RecalculateDifficultyCoefficentInternal -= ApplyBlueArtifactScaling;
            IL.RoR2.Items.MeteorAttackOnHighDamageBodyBehavior.DetonateRunicLensMeteor -= FixRunicLensProcChain;
            RemoveBlackArtifact();
            RemovePauseInventoryHooks();
            RemoveSurvivorTrophies();
            // The IL hook is disposed instead of unsubscribed, then nulled so a later enable
            // starts from a clean field.
            commandQueueTooltipHook?.Dispose();
            commandQueueTooltipHook = null;
        }

        // A dificuldade ativa automaticamente o Artefato da Autoridade.
        private static void StartRun(Run run)
        {
            // Clears the previous run's state before this run's setup.
            ResetRun(run);
            // Only the host changes artifacts, and only when the run uses this difficulty and an
            // artifact manager exists.
            if (NetworkServer.active && IsAiqueOdioRun(run) && RunArtifactManager.instance != null)
            {
                RunArtifactManager.instance.SetArtifactEnabledServer(RoR2Content.Artifacts.Command, true);
            }
        }

        private static void ResetRun(Run run)
        {
            ResetMonsterDuplicator();
            ResetMonsterPanelSync();
            ClearMonsterItemVisuals();
            MonsterItemStacks.Clear();
            itemsGivenByTime = 0;
            lastItemGrantTime = 0f;
            nextItemGrantTime = 1f;
            lastIrradiantPearlGrantStage = 0;
            monsterItemVisualSequence = lastMonsterItemVisualSequence = 0;
            tonicDisplayAdded = tonicBuffConfirmed = false;
            // Only the server destroys the panel object; clients just drop their references.
            if (NetworkServer.active && monsterItemDisplayObject != null)
            {
                Destroy(monsterItemDisplayObject);
            }
            monsterItemDisplayObject = null;
            monsterItemDisplayInventory = null;
            monsterItemDisplayProvider = null;
        }

        private static void CreateMonsterItemDisplay()
        {
            // Server-only, and a no-op once this run's panel inventory exists.
            if (!NetworkServer.active || monsterItemDisplayInventory != null)
            {
                return;
            }
            GameObject prefab = LegacyResourcesAPI.Load<GameObject>(MonsterItemPanelPrefab);
            // Returning with the inventory still null means a later call tries again.
            if (prefab == null)
            {
                Log.Error("[AiQueOdio] Inventário da Evolução indisponível; o painel dos monstros não foi criado.");
                return;
            }
            monsterItemDisplayObject = Instantiate(prefab);
            monsterItemDisplayInventory = monsterItemDisplayObject.GetComponent<Inventory>();
            monsterItemDisplayProvider = monsterItemDisplayObject.GetComponent<EnemyInfoPanelInventoryProvider>();
            // The object is configured before NetworkServer.Spawn, and the Tonic texture and panel
            // state follow the spawn.
            ConfigureMonsterPanelObject(monsterItemDisplayObject);
            NetworkServer.Spawn(monsterItemDisplayObject);
            LoadTonicPanelTexture();
            SendMonsterPanelState();
        }

        private static void LoadTonicPanelTexture()
        {
            // Null when the Tonic definition is missing; UpdateTonicPanelIndicators assigns
            // whatever is stored here.
            tonicPanelTexture = RoR2Content.Equipment.Tonic != null ? RoR2Content.Equipment.Tonic.pickupIconTexture : null;
        }

        // Ícone extra do Tônico no painel dos monstros enquanto o efeito permanente está ativo.
        private static void UpdateTonicPanelIndicators()
        {
            // Scans every ItemInventoryDisplay on each call and keeps only those inside an
            // EnemyInfoPanel. The indicator component and its icon are created once per display,
            // while texture and visibility are refreshed every time.
            foreach (ItemInventoryDisplay display in FindObjectsOfType<ItemInventoryDisplay>())
            {
                if (display.GetComponentInParent<EnemyInfoPanel>() == null)
                {
                    continue;
                }
                TonicPanelIndicator indicator = display.GetComponent<TonicPanelIndicator>();
                if (indicator == null)
                {
                    indicator = display.gameObject.AddComponent<TonicPanelIndicator>();
                }
                if (indicator.icon == null)
                {
                    // Criado por código, o ItemIcon não traz a imagem nem o tooltip do prefab do jogo.
                    GameObject iconObject = new GameObject("AiQueOdioTonicIcon", typeof(RectTransform), typeof(RawImage), typeof(TooltipProvider), typeof(ItemIcon));
                    indicator.icon = iconObject.GetComponent<ItemIcon>();
                    indicator.icon.image = iconObject.GetComponent<RawImage>();
                    indicator.icon.tooltipProvider = iconObject.GetComponent<TooltipProvider>();
                    indicator.icon.transform.SetParent(display.transform, false);
                    indicator.icon.tooltipProvider.titleToken = "AIQUEODIO_TONIC_DISPLAY_NAME";
                    indicator.icon.tooltipProvider.bodyToken = "AIQUEODIO_TONIC_DISPLAY_DESCRIPTION";
                }
                // Reassigned on every call, so a texture loaded after the icon was built still
                // reaches it; visibility follows tonicDisplayAdded.
                indicator.icon.image.texture = tonicPanelTexture;
                indicator.icon.gameObject.SetActive(tonicDisplayAdded);
            }
        }

        internal static void PlayPitiLocal()
        {
            // Falls back to a null object when the plugin instance is not set yet.
            Util.PlaySound(PitiSoundEvent, instance != null ? instance.gameObject : null);
        }

        private static void ReplaceDeathQuote(On.RoR2.Chat.orig_SendBroadcastChat_ChatMessageBase orig, ChatMessageBase message)
        {
            // Only player-death messages in a run of this difficulty are changed.
            if (message is Chat.PlayerDeathChatMessage death && IsAiqueOdioRun(Run.instance))
            {
                // Random.Range with ints excludes the upper bound, so with four quotes the suffix
                // is 0 to 3, as in AIQUEODIO_DEATH_QUOTE_2.
                death.baseToken = "AIQUEODIO_DEATH_QUOTE_" + UnityEngine.Random.Range(0, DeathQuotes.Length);
            }
            // The original is always called, so the message is still broadcast, changed or not.
            orig(message);
        }

        // Lojas de drones viram a loja ampliada; drones lendários quebrados viram a loja lendária.
        private static void ReplaceDroneShopCards(SceneDirector director, DirectorCardCategorySelection selection)
        {
            // Server-only, and skipped unless the run uses this difficulty and the triple shop
            // card loaded.
            if (!NetworkServer.active || !IsAiqueOdioRun(Run.instance) || tripleDroneShopSpawnCard == null || selection?.categories == null)
            {
                return;
            }
            foreach (DirectorCardCategorySelection.Category category in selection.categories)
            {
                // A category with a null cards array is skipped by the loop condition.
                for (int i = 0; category.cards != null && i < category.cards.Length; i++)
                {
                    SpawnCard spawnCard = category.cards[i]?.spawnCard;
                    if (spawnCard == null || spawnCard.prefab == null)
                    {
                        continue;
                    }
                    if (spawnCard.prefab.GetComponent<DroneVendorMultiShopController>() != null)
                    {
                        // Any card whose prefab has a drone shop controller is swapped for the
                        // non-legendary variant; the array entry is replaced with a clone.
                        category.cards[i] = CloneDirectorCard(category.cards[i], GetOrCreateDroneShopSpawnCard(spawnCard, false));
                    }
                    else if (spawnCard is InteractableSpawnCard && DroneCatalog.allDroneDefs.Any(drone => drone != null && drone.tier == ItemTier.Tier3 && drone.droneBrokenSpawnCard == spawnCard))
                    {
                        // Broken drone cards whose drone definition is Tier3 get the legendary
                        // variant. Each card is checked against the whole drone catalog.
                        category.cards[i] = CloneDirectorCard(category.cards[i], GetOrCreateDroneShopSpawnCard(spawnCard, true));
                    }
                }
            }
        }

        private static void MarkLegendaryDroneShop(SpawnCard.SpawnResult result)
        {
            // The component's choices are computed when the object spawns, not when the card was
            // built.
            if (result.success && result.spawnedInstance != null && result.spawnRequest?.spawnCard is InteractableSpawnCard card && LegendaryDroneShopSpawnCards.Contains(card))
            {
                result.spawnedInstance.AddComponent<LegendaryDroneShop>().choices = GetEligibleLegendaryDroneChoices();
            }
        }

        // Moldura da medalha: quatro bordas e o número da fase sobre o ícone do personagem.
        private static GameObject CreateTrophyFrame(SurvivorIconController icon, SurvivorTrophyFrame frame)
        {
            // The root stretches over the whole survivor icon. The anchor pairs give the four
            // edges: zero to right is the bottom, up to one the top, zero to up the left, and
            // right to one the right side.
            GameObject root = new GameObject("AiQueOdioTrophyFrame", typeof(RectTransform));
            root.transform.SetParent(icon.transform, false);
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;
            Vector2[] anchors = { Vector2.zero, Vector2.right, Vector2.up, Vector2.one, Vector2.zero, Vector2.up, Vector2.right, Vector2.one };
            frame.edges = new Image[4];
            for (int i = 0; i < frame.edges.Length; i++)
            {
                GameObject edge = new GameObject("Edge" + i, typeof(RectTransform), typeof(Image));
                edge.transform.SetParent(root.transform, false);
                RectTransform edgeRect = edge.GetComponent<RectTransform>();
                edgeRect.anchorMin = anchors[i * 2];
                edgeRect.anchorMax = anchors[i * 2 + 1];
                // Edges 0 and 1 stretch horizontally and are 4 high; edges 2 and 3 stretch
                // vertically and are 4 wide.
                edgeRect.sizeDelta = i < 2 ? new Vector2(0f, 4f) : new Vector2(4f, 0f);
                frame.edges[i] = edge.GetComponent<Image>();
                // Raycasts are off on the edges and the label so the frame does not block clicks
                // on the icon under it.
                frame.edges[i].raycastTarget = false;
            }
            GameObject label = new GameObject("Stage", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(root.transform, false);
            RectTransform labelRect = label.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            // The stage label covers the icon, inset by 4 horizontally and 2 vertically, with its
            // text in the bottom-right corner.
            labelRect.offsetMin = new Vector2(4f, 2f);
            labelRect.offsetMax = new Vector2(-4f, -2f);
            frame.stageText = label.GetComponent<TextMeshProUGUI>();
            frame.stageText.fontSize = 20f;
            frame.stageText.fontStyle = FontStyles.Bold;
            frame.stageText.alignment = TextAlignmentOptions.BottomRight;
            frame.stageText.raycastTarget = false;
            frame.root = root;
            return root;
        }
    }

    internal static class Log
    {
        /// <summary>
        /// Null until Awake assigns the plugin logger; the null-conditional calls make logging
        /// before that a no-op.
        /// </summary>
        internal static ManualLogSource Source;

        internal static void Info(object data) => Source?.LogInfo(data);
        internal static void Warning(object data) => Source?.LogWarning(data);
        internal static void Error(object data) => Source?.LogError(data);
    }

    internal sealed class LegendaryDroneShop : MonoBehaviour
    {
        /// <summary>
        /// Filled by MarkLegendaryDroneShop when the shop is spawned.
        /// </summary>
        public List<DroneIndex> choices;
    }

    /// <summary>
    /// Carries no data; only its presence on an object is used as a mark.
    /// </summary>
    internal sealed class MonsterTemporaryItemsInherited : MonoBehaviour { }

    internal sealed class TonicPanelIndicator : MonoBehaviour
    {
        public ItemIcon icon;
    }

    internal sealed class SafeAreaScrapperState : MonoBehaviour
    {
        public bool newtReady;
        public GameObject scrapper;
    }

    internal sealed class SurvivorTrophyFrame : MonoBehaviour
    {
        /// <summary>
        /// CreateTrophyFrame fills root, edges and stageText; refreshAt is not set there.
        /// </summary>
        public GameObject root;
        public float refreshAt;
        public Image[] edges;
        public TextMeshProUGUI stageText;
    }

    /// <summary>
    /// A new file starts at the current version 3, while a loaded file keeps its stored version.
    /// TrophyRules.MigrateMedal lowers old medals by 3 minus that version, so a gold (3) from
    /// version 1 becomes bronze (1).
    /// </summary>
    [Serializable]
    internal sealed class SurvivorTrophyFile
    {
        public int version = TrophyRules.CurrentVersion;
        public List<SurvivorTrophyRecord> records = new List<SurvivorTrophyRecord>();
    }

    [Serializable]
    internal sealed class SurvivorTrophyRecord
    {
        public string profile;
        public string survivor;
        /// <summary>
        /// 0 to 3 as given by TrophyRules.Medal: the set bits among the low five of the mask, minus
        /// 2, never below 0. TrophyRules.Improves compares stage only between equal, non-zero
        /// medals.
        /// </summary>
        public int medal;
        public int stage;
    }

    internal sealed class TrophyProfileKeyCache
    {
        /// <summary>
        /// Per-profile cache held in TrophyProfileKeys.
        /// </summary>
        public string fileName;
        public string key;
    }

    // O host toca o som ao enviar; só os clients tocam ao receber.
    internal sealed class PlayPitiMessage : INetMessage
    {
        /// <summary>
        /// No payload, so both serialization methods are empty.
        /// </summary>
        public void Serialize(NetworkWriter writer) { }
        public void Deserialize(NetworkReader reader) { }
        public void OnReceived()
        {
            // NetworkServer.active is false only on clients, so the host does not play the sound a
            // second time.
            if (!NetworkServer.active) AiqueOdioPlugin.PlayPitiLocal();
        }
    }

    internal sealed class MonsterPanelStateMessage : INetMessage
    {
        private uint runId, inventoryId;
        private bool tonicActive;

        /// <summary>
        /// The parameterless constructor is the one the receiving side uses before Deserialize
        /// fills the fields.
        /// </summary>
        public MonsterPanelStateMessage() { }
        public MonsterPanelStateMessage(uint runId, uint inventoryId, bool tonicActive)
        {
            this.runId = runId;
            this.inventoryId = inventoryId;
            this.tonicActive = tonicActive;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(runId);
            writer.Write(inventoryId);
            writer.Write(tonicActive);
        }

        public void Deserialize(NetworkReader reader)
        {
            // Reads must follow the order and types that Serialize writes: uint, uint, bool.
            runId = reader.ReadUInt32();
            inventoryId = reader.ReadUInt32();
            tonicActive = reader.ReadBoolean();
        }

        public void OnReceived() => AiqueOdioPlugin.ReceiveMonsterPanelState(runId, inventoryId, tonicActive);
    }

    internal sealed class RequestMonsterPanelStateMessage : INetMessage
    {
        public void Serialize(NetworkWriter writer) { }
        public void Deserialize(NetworkReader reader) { }
        /// <summary>
        /// Whoever receives this request answers by sending the panel state again.
        /// </summary>
        public void OnReceived() => AiqueOdioPlugin.SendMonsterPanelState();
    }

    internal sealed class ShowMonsterItemMessage : INetMessage
    {
        private ItemIndex itemIndex;
        private int sequence, displayCount;

        public ShowMonsterItemMessage() { }
        public ShowMonsterItemMessage(ItemIndex itemIndex, int sequence, int displayCount)
        {
            this.itemIndex = itemIndex;
            this.sequence = sequence;
            this.displayCount = displayCount;
        }

        public void Serialize(NetworkWriter writer)
        {
            // ItemIndex travels as an int and is cast back in Deserialize; both sides need the
            // same item catalog for the index to mean the same item.
            writer.Write((int)itemIndex);
            writer.Write(sequence);
            writer.Write(displayCount);
        }

        public void Deserialize(NetworkReader reader)
        {
            itemIndex = (ItemIndex)reader.ReadInt32();
            sequence = reader.ReadInt32();
            displayCount = reader.ReadInt32();
        }

        public void OnReceived() => AiqueOdioPlugin.ShowMonsterItemLocal(itemIndex, sequence, displayCount);
    }

    internal sealed class StagePauseReadyMessage : INetMessage
    {
        public uint runId, userId;
        public int stagesCleared, sceneIndex;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(runId);
            writer.Write(userId);
            writer.Write(stagesCleared);
            writer.Write(sceneIndex);
        }

        public void Deserialize(NetworkReader reader)
        {
            // Same order as Serialize: two uints, then two ints.
            runId = reader.ReadUInt32();
            userId = reader.ReadUInt32();
            stagesCleared = reader.ReadInt32();
            sceneIndex = reader.ReadInt32();
        }

        public void OnReceived() => AiqueOdioPlugin.ReceiveStagePauseReady(this);
    }

    // O host já registrou o próprio progresso ao enviar.
    internal sealed class TrophyProgressMessage : INetMessage
    {
        /// <summary>
        /// The fields are public and filled directly by the sender; there is no constructor with
        /// arguments.
        /// </summary>
        public uint runId;
        public int mask, stage;
        public bool qualified;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(runId);
            writer.Write(mask);
            writer.Write(stage);
            writer.Write(qualified);
        }

        public void Deserialize(NetworkReader reader)
        {
            runId = reader.ReadUInt32();
            mask = reader.ReadInt32();
            stage = reader.ReadInt32();
            qualified = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // Only clients apply the received progress.
            if (!NetworkServer.active) AiqueOdioPlugin.ReceiveTrophyProgress(this);
        }
    }
}
