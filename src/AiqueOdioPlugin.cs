/*
 * Supports the monster item systems of a Risk of Rain 2 difficulty mod. It picks matching monster
 * items for acquisitions and hands temporary items to every monster inventory and the shared
 * display inventory. It also IL-patches the difficulty scaling reads and, when the Command Queue
 * plugin is loaded, hooks its button builder to add item tooltips. Other parts guard inventory
 * change notifications against destroyed UI panels, register English and pt-BR text, format chat
 * lines, cap the movement speed of the two Brother bodies, and keep the monster duplicator's decay
 * duration in sync with its stack count.
 */
using BepInEx;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace AiqueOdio
{
    public sealed partial class AiqueOdioPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the run's pool for the tier and keeps each item at most once, in pool order. Kept
        /// items must match the tier, be visible, not WorldUnique, available, have their expansion
        /// enabled and pass both monster-item checks. The stage check uses the current stage,
        /// counted from 1, and ignores stage locks. When temporary is set, only Damage-tagged items
        /// other than ExtraLife remain. Tiers not listed in the switch leave the pool empty and
        /// return an empty list.
        /// </summary>
        private static List<ItemIndex> GetBlackArtifactChoices(Run run, ItemTier tier, bool temporary)
        {
            List<PickupIndex> pool = new List<PickupIndex>();
            switch (tier)
            {
                case ItemTier.Tier1: pool.AddRange(run.availableTier1DropList); break;
                case ItemTier.Tier2: pool.AddRange(run.availableTier2DropList); break;
                case ItemTier.Tier3: pool.AddRange(run.availableTier3DropList); break;
                case ItemTier.Boss:
                    pool.AddRange(run.availableBossDropList);
                    // The Boss tier adds ShinyPearl by hand, and FoodTier is built only from
                    // AllowedFoodItemNames. These hand-added entries still face every filter
                    // below, including the tier match.
                    AddExplicitMonsterItemCandidate(run, pool, RoR2Content.Items.ShinyPearl);
                    break;
                // Lunar returns before any filtering, so lunar acquisitions never yield a matching
                // monster item here.
                case ItemTier.Lunar: return new List<ItemIndex>();
                case ItemTier.VoidTier1: pool.AddRange(run.availableVoidTier1DropList); break;
                case ItemTier.VoidTier2: pool.AddRange(run.availableVoidTier2DropList); break;
                case ItemTier.VoidTier3: pool.AddRange(run.availableVoidTier3DropList); break;
                case ItemTier.VoidBoss: pool.AddRange(run.availableVoidBossDropList); break;
                case ItemTier.FoodTier:
                    foreach (string name in AllowedFoodItemNames)
                        AddExplicitMonsterItemCandidate(run, pool, ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name)));
                    break;
            }

            List<ItemIndex> result = new List<ItemIndex>();
            foreach (PickupIndex pickup in pool)
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup)?.itemIndex ?? ItemIndex.None);
                // Entries without a pickup or item definition resolve to a null ItemDef and are
                // skipped.
                if (itemDef == null || itemDef.tier != tier || itemDef.hidden || itemDef.ContainsTag(ItemTag.WorldUnique) || !run.IsItemAvailable(itemDef.itemIndex)) continue;
                if (itemDef.requiredExpansion != null && !run.IsExpansionEnabled(itemDef.requiredExpansion)) continue;
                if (!IsAllowedMonsterItem(itemDef, run.stageClearCount + 1, true)) continue;
                if (!CanRollMonsterItem(itemDef.itemIndex)) continue;
                if (temporary && (!itemDef.ContainsTag(ItemTag.Damage) || itemDef.itemIndex == RoR2Content.Items.ExtraLife.itemIndex)) continue;
                // List.Contains removes duplicates, for example when a hand-added item is already
                // in the drop list.
                if (!result.Contains(itemDef.itemIndex)) result.Add(itemDef.itemIndex);
            }
            return result;
        }
        /// <summary>
        /// Updates the duplicator decay duration before granting, so the new temporary item is
        /// given after that duration is set. The item type is recorded, and one temporary copy goes
        /// to the display inventory and one to each live monster-team master with an inventory. The
        /// display is refreshed and the item is announced afterwards.
        /// </summary>
        private static void GiveBlackTemporaryItem(ItemIndex itemIndex)
        {
            UpdateMonsterDuplicatorDuration();
            MonsterTemporaryItemTypes.Add(itemIndex);
            monsterItemDisplayInventory.GiveItemTemp(itemIndex, 1f);
            foreach (CharacterMaster monster in CharacterMaster.readOnlyInstancesList)
            {
                if (monster == null || monster.teamIndex != TeamIndex.Monster || monster.inventory == null) continue;
                // Called for each inventory just before its grant, so monsters spawned after the
                // last grant also get their decay duration set first.
                SetMonsterInventoryDecayDuration(monster.inventory);
                monster.inventory.GiveItemTemp(itemIndex, 1f);
            }
            RefreshMonsterItemDisplay();
            AnnounceMonsterItemVisual(itemIndex, 0);
        }
        /// <summary>
        /// Changes the method only if it loads DifficultyDef.scalingValue exactly twice. Any other
        /// count logs an error and leaves the body unchanged. Each load is routed through
        /// BlueArtifactScaling.Apply, and the artifact is checked every time the patched code runs,
        /// so toggling it takes effect without re-patching.
        /// </summary>
        private static void ApplyBlueArtifactScaling(ILContext il)
        {
            if (il.Body.Instructions.Count(i => i.MatchLdfld<DifficultyDef>("scalingValue")) != 2)
            {
                Log.Error("[AiQueOdio] Esmalte Azul: cálculo de dificuldade incompatível; bônus não aplicado.");
                return;
            }
            ILCursor c = new ILCursor(il);
            // MoveType.After places the delegate behind the field load, so it consumes the loaded
            // float and pushes the replacement. The next search starts after the emitted call.
            while (c.TryGotoNext(MoveType.After, i => i.MatchLdfld<DifficultyDef>("scalingValue")))
                c.EmitDelegate<Func<float,float>>(value => BlueArtifactScaling.Apply(value, IsArtifactEnabled(esmalteAzulArtifactDef)));
        }
        /// <summary>
        /// Runs once per process: a non-null hook field makes later calls return at once. If no
        /// loaded plugin assembly defines CommandQueue.UIManager, the method returns silently. Any
        /// failure, including the exceptions thrown here or by InjectCommandQueueTooltips while the
        /// ILHook is built, is logged as a warning and leaves the hook field null.
        /// </summary>
        private static void InitializeCommandQueueTooltips()
        {
            if (commandQueueTooltipHook != null) return;
            // The null-conditional on Instance skips plugins that have no instance, and the first
            // assembly that defines the type wins.
            Type uiManager = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(plugin => plugin.Instance?.GetType().Assembly.GetType("CommandQueue.UIManager")).FirstOrDefault(type => type != null);
            if (uiManager == null) return;
            try
            {
                // Selects nested-type instance methods whose name starts with the
                // CreateQueueContainer prefix, return void and take exactly (int, MPButton).
                // Exactly one match is required.
                MethodInfo[] creators = uiManager.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).SelectMany(nestedType => nestedType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    .Where(method => method.Name.StartsWith("<CreateQueueContainer>", StringComparison.Ordinal) && method.ReturnType == typeof(void) && method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(new[] { typeof(int), typeof(MPButton) })).ToArray();
                if (creators.Length != 1) throw new InvalidOperationException("Criador de botões não reconhecido nesta versão do Command Queue.");
                commandQueueTooltipHook = new ILHook(creators[0], InjectCommandQueueTooltips);
                Log.Info("[AiQueOdio] Descrições dos itens de seleção do Command Queue habilitadas para esta dificuldade.");
            }
            catch (Exception exception) { Log.Warning("[AiQueOdio] Integração opcional de descrições do Command Queue não aplicada: " + exception.Message); }
        }
        /// <summary>
        /// Needs exactly one local of type PickupDef. Before every ret it passes the button
        /// argument and that local to AddCommandQueueSelectionTooltip, so every exit path of the
        /// button builder gets the tooltip.
        /// </summary>
        private static void InjectCommandQueueTooltips(ILContext il)
        {
            VariableDefinition[] variables = il.Body.Variables.Where(v => v.VariableType.FullName == typeof(PickupDef).FullName).ToArray();
            if (variables.Length != 1) throw new InvalidOperationException("Referência do item do botão não encontrada.");
            ILCursor c = new ILCursor(il);
            int injectionCount = 0;
            // AfterLabel moves labels onto the inserted code, so branches that jump to a ret also
            // run the injected call.
            while (c.TryGotoNext(MoveType.AfterLabel, instruction => instruction.OpCode == OpCodes.Ret))
            {
                // Argument 2 is the MPButton, because argument 0 is the instance and argument 1 is
                // the int.
                c.Emit(OpCodes.Ldarg_2);
                c.Emit(OpCodes.Ldloc, variables[0]);
                c.EmitDelegate<Action<MPButton, PickupDef>>(AddCommandQueueSelectionTooltip);
                // Steps over the ret so the next search does not find the same instruction again.
                c.Index++;
                injectionCount++;
            }
            // A throw here reaches the catch in InitializeCommandQueueTooltips, and no hook is
            // kept.
            if (injectionCount == 0) throw new InvalidOperationException("Final da criação do botão não encontrado.");
        }
        /// <summary>
        /// Acts only in runs of this difficulty and only on interactable buttons with a pickup that
        /// has an item definition. A tooltip that already has body text is left alone. Otherwise
        /// the method reuses or adds a TooltipProvider and fills it with the item's name. The body
        /// uses the description, or the pickup text when the description token is empty.
        /// </summary>
        private static void AddCommandQueueSelectionTooltip(MPButton button, PickupDef pickup)
        {
            if (!IsAiqueOdioRun(Run.instance) || button == null || !button.interactable || pickup == null) return;
            ItemDef itemDef = ItemCatalog.GetItemDef(pickup.itemIndex);
            if (itemDef == null) return;
            TooltipProvider tooltip = button.GetComponent<TooltipProvider>();
            if (tooltip != null && (!string.IsNullOrEmpty(tooltip.bodyToken) || !string.IsNullOrEmpty(tooltip.overrideBodyText))) return;
            if (tooltip == null) tooltip = button.gameObject.AddComponent<TooltipProvider>();
            tooltip.SetContent(new TooltipContent { titleToken = itemDef.nameToken, bodyToken = string.IsNullOrEmpty(itemDef.descriptionToken) ? itemDef.pickupToken : itemDef.descriptionToken, titleColor = pickup.darkColor, bodyColor = Color.white });
        }
        /// <summary>
        /// Scans the inventory's change delegate, read by reflection, before the game notifies
        /// listeners. Each subscriber whose target is a destroyed ItemInventoryDisplay is
        /// unsubscribed and a warning is logged. The original handler always runs afterwards.
        /// </summary>
        private static void NotifyInventoryWithoutDestroyedDisplays(On.RoR2.Inventory.orig_HandleInventoryChanged orig, Inventory inventory)
        {
            if (inventory != null)
            {
                Action subscribers = InventoryDisplaySubscribers?.GetValue(inventory) as Action;
                if (subscribers != null)
                {
                    // GetInvocationList returns a copy, so removing handlers inside the loop is
                    // allowed.
                    foreach (Delegate subscriber in subscribers.GetInvocationList())
                    {
                        var display = subscriber.Target as ItemInventoryDisplay;
                        // A non-null reference that compares equal to null is a destroyed Unity
                        // object. This keeps live displays and non-display subscribers.
                        if (!ReferenceEquals(display, null) && display == null) { inventory.onInventoryChanged -= (Action)subscriber; Log.Warning("[AiQueOdio] Removido vínculo de painel destruído para preservar a coleta de itens."); }
                    }
                }
            }
            orig(inventory);
        }
        /// <summary>
        /// The Unity null check also covers destroyed displays, so the original handler runs only
        /// on a live display.
        /// </summary>
        private static void SkipDestroyedInventoryDisplay(On.RoR2.UI.ItemInventoryDisplay.orig_OnInventoryChanged orig, ItemInventoryDisplay display)
        { if (display != null) orig(display); }
        /// <summary>
        /// English is registered as the default and under "en", and Portuguese under "pt-BR".
        /// </summary>
        private static void AddBilingualToken(string token, string portuguese, string english)
        { LanguageAPI.Add(token, english); LanguageAPI.Add(token, english, "en"); LanguageAPI.Add(token, portuguese, "pt-BR"); }
        private static void RegisterLanguageTokens()
        {
            // Gives the scaling as a percent over a value of 2. For example, a DifficultyScaling
            // of 3 gives (1.5 − 1) × 100 = 50.
            int percent = Mathf.RoundToInt((DifficultyScaling / 2f - 1f) * 100f);
            // Same formula after BlueArtifactScaling.Apply with the artifact on, so the example in
            // the text always follows the current constants.
            int blueBonus = Mathf.RoundToInt((BlueArtifactScaling.Apply(DifficultyScaling, true) / 2f - 1f) * 100f);
            // The first four stage intervals, rounded to whole seconds, are written into the
            // description.
            string intervals = $"{GetMonsterItemInterval(1):0}, {GetMonsterItemInterval(2):0}, {GetMonsterItemInterval(3):0}, {GetMonsterItemInterval(4):0}s...";
            AddBilingualToken("AIQUEODIO_NAME", "AI, QUE ÓDIO!!!", "AI, QUE ÓDIO!!!");
            AddBilingualToken("AIQUEODIO_DESCRIPTION", "Uma dificuldade criada para tornar o Artefato da Autoridade desafiador.\n<style=cStack>" + $">Escalonamento: <style=cIsHealth>+{percent}%</style> em relação à dificuldade normal\n" + ">Regeneração padrão: <style=cIsHealth>-40%</style>\n>Ativa automaticamente o <style=cIsUtility>Artefato da Autoridade</style>\n>Os cinco Esmaltes são opcionais e funcionam em qualquer dificuldade.\n>Troféus por personagem: <style=cIsUtility>3 Esmaltes = bronze; 4 = prata; 5 = ouro</style>. Com 2 ou menos, sem borda.\n>Finalize a fuga do Mithrix com vitória, oblitere-se ou alcance a fase 9. O número registra a maior fase com sua melhor medalha.</style>",
                "A difficulty designed to make the Artifact of Command challenging.\n<style=cStack>" + $">Difficulty scaling: <style=cIsHealth>+{percent}%</style> compared to Rainstorm\n" + ">Standard health regeneration: <style=cIsHealth>-40%</style>\n>Automatically enables the <style=cIsUtility>Artifact of Command</style>\n>The five Nail Polish artifacts are optional and work on any difficulty.\n>Survivor trophies: <style=cIsUtility>3 Nail Polishes = bronze; 4 = silver; 5 = gold</style>. Two or fewer grant no border.\n>Complete Mithrix's escape sequence and win, obliterate yourself, or reach stage 9. The number records your highest stage with your best medal.</style>");
            AddBilingualToken("ESMALTE_PINK_NAME", "Artefato do Esmalte Pink", "Artifact of Pink Nail Polish");
            AddBilingualToken("ESMALTE_PINK_DESCRIPTION", "Monstros recebem <style=cIsDamage>1 item em 1s</style>. Depois, o intervalo diminui a cada fase: " + $"<style=cIsDamage>{intervals} (mínimo {MinimumItemIntervalSeconds:0}s)</style>.\n" + "Fase 1: apenas itens brancos. A partir da fase 2: também verdes, vermelhos, amarelos e comidas permitidas.",
                "Monsters receive <style=cIsDamage>1 item at 1s</style>. Then the interval decreases each stage: " + $"<style=cIsDamage>{intervals} (minimum {MinimumItemIntervalSeconds:0}s)</style>.\n" + "Stage 1: white items only. From stage 2: also allowed green, red, yellow and food items.");
            AddBilingualToken("ESMALTE_ROSA_NAME", "Artefato do Esmalte Laranja", "Artifact of Orange Nail Polish");
            AddBilingualToken("ESMALTE_ROSA_DESCRIPTION", "Ao entrar em uma fase, monstros recebem Pérolas Irradiantes extras: 1 na fase 3, " + "2 na fase 4, 3 na fase 5... As pérolas se acumulam durante a partida.",
                "On entering a stage, monsters receive extra Irradiant Pearls: 1 at stage 3, " + "2 at stage 4, 3 at stage 5... Pearls accumulate throughout the run.");
            AddBilingualToken("ESMALTE_ROXO_NAME", "Artefato do Esmalte Roxo", "Artifact of Purple Nail Polish");
            AddBilingualToken("ESMALTE_ROXO_DESCRIPTION", "Ativa permanentemente o efeito do Tônico nos monstros a partir da fase 5 " + "e concede Microrrobôs Defensivos na fase 6 ou na Lua.",
                "Permanently activates the Tonic effect on monsters from stage 5 " + "and grants Defensive Microbots at stage 6 or on the Moon.");
            AddBilingualToken("ESMALTE_PRETO_NAME", "Artefato do Esmalte Preto", "Artifact of Black Nail Polish");
            AddBilingualToken("ESMALTE_PRETO_DESCRIPTION", "Itens recebidos e drones adquiridos dão aos monstros itens aleatórios da mesma raridade. Temporários geram temporários.\nEm N jogadores, cada N aquisições da mesma raridade e tipo, somadas pela equipe, geram 1 item. Não conta itens lunares, torretas fixas nem conversões de itens. Respeita os itens permitidos, sem trava por fase.",
                "Items received and drones acquired give monsters random items of matching rarity. Temporary items grant temporary items.\nWith N players, every N acquisitions of the same rarity and type across the team grant 1 item. Lunar items, stationary turrets and item conversions do not count. Respects allowed items, with no stage restrictions.");
            AddBilingualToken("ESMALTE_AZUL_NAME", "Artefato do Esmalte Azul", "Artifact of Blue Nail Polish");
            AddBilingualToken("ESMALTE_AZUL_DESCRIPTION", "Adiciona 100 pontos percentuais ao escalonamento da dificuldade escolhida.\n" + $"Exemplo: Ai Que Ódio passa de +{percent}% para +{blueBonus}%. Funciona em qualquer dificuldade.",
                "Adds 100 percentage points to the selected difficulty's scaling.\n" + $"Example: Ai Que Ódio goes from +{percent}% to +{blueBonus}%. Works on any difficulty.");
            AddBilingualToken("AIQUEODIO_TONIC_DISPLAY_NAME", "Tônico Espinélio Permanente", "Permanent Spinel Tonic");
            AddBilingualToken("AIQUEODIO_TONIC_DISPLAY_DESCRIPTION", "Efeito do Tônico permanentemente ativo nos monstros. Este indicador é apenas visual: não ocupa o equipamento nem substitui os poderes dos elites.", "The Tonic effect is permanently active on monsters. This is a visual indicator only: it does not occupy their equipment slot or replace elite powers.");
            // {0} is a #RRGGBB colour, {1} is the item name token and {2} is the count. This
            // matches the paramTokens order used in BroadcastMonsterItem.
            AddBilingualToken("AIQUEODIO_MONSTER_ITEM_RECEIVED", "<color={0}>Os monstros receberam {1}.</color>", "<color={0}>The monsters received {1}.</color>");
            AddBilingualToken("AIQUEODIO_MONSTER_ITEMS_RECEIVED", "<color={0}>Os monstros receberam {1} ×{2}.</color>", "<color={0}>The monsters received {1} ×{2}.</color>");
            AddBilingualToken("AIQUEODIO_MONSTER_TONIC_RECEIVED", "<color={0}>Os monstros receberam o efeito permanente de {1}.</color>", "<color={0}>The monsters received the permanent {1} effect.</color>");
            AddBilingualToken(StagePauseActorToken, "Ai Que Ódio — início da fase", "Ai Que Ódio — stage start");
            // Registers one token per DeathQuotes entry, indexed from 0. Item1 is the Portuguese
            // text and Item2 the English text.
            for (int i = 0; i < DeathQuotes.Length; i++)
                AddBilingualToken($"AIQUEODIO_DEATH_QUOTE_{i}", DeathQuotes[i].Item1, DeathQuotes[i].Item2);
        }
        /// <summary>
        /// A null result from MonsterChatText.Format leaves the message to the game's own
        /// formatting.
        /// </summary>
        private static string ConstructLocalizedMonsterChat(On.RoR2.Chat.SimpleChatMessage.orig_ConstructChatString orig, Chat.SimpleChatMessage message) => MonsterChatText.Format(message.baseToken, message.paramTokens, RoR2.Language.GetString) ?? orig(message);
        /// <summary>
        /// StagePauseActorToken serves as the player name. When it appears, it is shown as
        /// localized text rather than as the raw token, and every other pause message keeps the
        /// game's format.
        /// </summary>
        private static string ConstructLocalizedStagePauseChat(On.RoR2.Chat.PlayerPauseChatMessage.orig_ConstructChatString orig, Chat.PlayerPauseChatMessage message)
        {
            if (message.playerName != StagePauseActorToken) return orig(message);
            return string.Format(CultureInfo.InvariantCulture, RoR2.Language.GetString(message.baseToken), RoR2.Language.GetString(StagePauseActorToken));
        }
        /// <summary>
        /// Returns without sending when the item or its pickup is unknown, or when count is zero or
        /// less. Counts above 1 choose the plural token, and the singular token leaves the third
        /// parameter unused.
        /// </summary>
        private static void BroadcastMonsterItem(ItemIndex itemIndex, int count)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
            PickupDef pickupDef = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(itemIndex));
            if (itemDef == null || pickupDef == null || count <= 0) return;
            Chat.SimpleChatMessage message = new Chat.SimpleChatMessage { baseToken = count > 1 ? "AIQUEODIO_MONSTER_ITEMS_RECEIVED" : "AIQUEODIO_MONSTER_ITEM_RECEIVED", paramTokens = new[] { "#" + ColorUtility.ToHtmlStringRGB(pickupDef.baseColor), itemDef.nameToken, count.ToString(CultureInfo.InvariantCulture) } };
            Chat.SendBroadcastChat(message);
        }
        /// <summary>
        /// Sends the count "1" only to fill the third slot, which the tonic token never uses.
        /// </summary>
        private static void BroadcastPermanentTonic()
        {
            EquipmentDef tonicDef = RoR2Content.Equipment.Tonic;
            PickupDef pickupDef = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(tonicDef.equipmentIndex));
            if (pickupDef == null) return;
            Chat.SimpleChatMessage message = new Chat.SimpleChatMessage { baseToken = "AIQUEODIO_MONSTER_TONIC_RECEIVED", paramTokens = new[] { "#" + ColorUtility.ToHtmlStringRGB(pickupDef.baseColor), tonicDef.nameToken, "1" } };
            Chat.SendBroadcastChat(message);
        }
        /// <summary>
        /// Runs after the original recalculation, so the cap sees final stats. Only non-player
        /// monster bodies named BrotherBody or BrotherHurtBody in this difficulty are affected.
        /// Speed is only ever lowered through the reflected field, so slows still apply.
        /// </summary>
        private static void CapMithrixMovement(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody body)
        {
            orig(body);
            if (!IsAiqueOdioRun(Run.instance) || body == null || body.isPlayerControlled || body.teamComponent == null || body.teamComponent.teamIndex != TeamIndex.Monster) return;
            GameObject prefab = BodyCatalog.GetBodyPrefab(body.bodyIndex);
            if (prefab == null || (prefab.name != "BrotherBody" && prefab.name != "BrotherHurtBody")) return;
            CharacterBody basePrefab = prefab.GetComponent<CharacterBody>();
            if (basePrefab == null || MithrixMoveSpeedField == null) return;
            float maxSpeed = GetMithrixMovementCeiling(basePrefab.baseMoveSpeed, basePrefab.levelMoveSpeed, body.level, basePrefab.sprintingSpeedMultiplier, body.isSprinting);
            if (body.moveSpeed > maxSpeed) MithrixMoveSpeedField.SetValue(body, maxSpeed);
        }
        /// <summary>
        /// Example: base 10, level speed 0.5, level 5 gives 10 + 0.5 × 4 = 12. Sprinting with a
        /// multiplier of 1.5 gives 18. Negative results become 0.
        /// </summary>
        private static float GetMithrixMovementCeiling(float baseSpeed, float levelSpeed, float level, float sprintMultiplier, bool sprinting)
        { float perSecond = baseSpeed + levelSpeed * (level - 1f); return Mathf.Max(0f, sprinting ? perSecond * sprintMultiplier : perSecond); }
        /// <summary>
        /// Setting the count to −1 makes the next update write the duration even when the count is
        /// 0.
        /// </summary>
        private static void ResetMonsterDuplicator() { MonsterTemporaryItemTypes.Clear(); lastMonsterDuplicatorCount = -1; }
        /// <summary>
        /// Adds permanent stacks from MonsterItemStacks to temporary copies on the display
        /// inventory. If the duplicator definition is not loaded, the count is 0.
        /// </summary>
        private static int GetMonsterDuplicatorCount()
        {
            ItemDef duplicatorDef = DLC3Content.Items.Duplicator;
            if (duplicatorDef == null) return 0;
            MonsterItemStacks.TryGetValue(duplicatorDef.itemIndex, out int stacks);
            return stacks + (monsterItemDisplayInventory != null ? monsterItemDisplayInventory.GetItemCountTemp(duplicatorDef.itemIndex) : 0);
        }
        /// <summary>
        /// Adds 10 seconds per stack: 0 stacks give 80 s and 3 stacks give 110 s.
        /// </summary>
        private static float GetDuplicatorDecayDuration(int stacks) => 80f + 10f * stacks;
        /// <summary>
        /// Server only. It writes a new duration only when the stack count has changed since the
        /// last write, then marks every dirty bit so the change reaches clients.
        /// </summary>
        private static void UpdateMonsterDuplicatorDuration()
        {
            if (!NetworkServer.active || !HasMonsterItemSystems(Run.instance) || monsterItemDisplayInventory == null) return;
            int stacks = GetMonsterDuplicatorCount();
            if (stacks == lastMonsterDuplicatorCount) return;
            lastMonsterDuplicatorCount = stacks;
            monsterItemDisplayInventory.SetItemDecayDurationServer(GetDuplicatorDecayDuration(stacks));
            monsterItemDisplayInventory.SetDirtyBit(uint.MaxValue);
        }
        /// <summary>
        /// A temporary item must carry the Damage tag, must not be ExtraLife, WorldUnique or
        /// CannotCopy, must pass the current-stage monster-item check, must be available, and must
        /// have its expansion enabled.
        /// </summary>
        private static bool IsAllowedMonsterTemporaryItem(ItemDef item, Run run, bool ignoreStageRestrictions) =>
            item != null && item.itemIndex != RoR2Content.Items.ExtraLife.itemIndex && item.ContainsTag(ItemTag.Damage) && !item.ContainsTag(ItemTag.WorldUnique) && !item.ContainsTag(ItemTag.CannotCopy) &&
            IsAllowedMonsterItem(item, run.stageClearCount + 1, ignoreStageRestrictions) && run.IsItemAvailable(item.itemIndex) && (item.requiredExpansion == null || run.IsExpansionEnabled(item.requiredExpansion));

        /// <summary>
        /// A Damage-tagged item is returned unchanged if allowed, or None if not. Other items
        /// return None if they are ExtraLife, WorldUnique, CannotCopy or Pearl. Otherwise one
        /// candidate is drawn at random from the item's transmutation group, limited to items that
        /// are valid for monsters and allowed as temporaries.
        /// </summary>
        private static ItemIndex SelectMonsterTemporaryItem(ItemIndex receivedItem, Run run, bool ignoreStageRestrictions = false)
        {
            ItemDef receivedDef = ItemCatalog.GetItemDef(receivedItem);
            if (receivedDef == null || receivedItem == RoR2Content.Items.ExtraLife.itemIndex) return ItemIndex.None;
            if (receivedDef.ContainsTag(ItemTag.Damage))
                return IsAllowedMonsterTemporaryItem(receivedDef, run, ignoreStageRestrictions) ? receivedItem : ItemIndex.None;
            if (receivedDef.ContainsTag(ItemTag.WorldUnique) || receivedDef.ContainsTag(ItemTag.CannotCopy) || receivedDef.ContainsTag(ItemTag.Pearl)) return ItemIndex.None;

            PickupIndex[] rarityGroup = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(PickupCatalog.FindPickupIndex(receivedItem));
            if (rarityGroup == null) return ItemIndex.None;
            // With stage locks ignored, the valid set is the temporary choices for the received
            // item's tier. Otherwise it is the general valid monster-item set.
            HashSet<PickupIndex> validMonsterItems = new HashSet<PickupIndex>(ignoreStageRestrictions
                ? GetBlackArtifactChoices(run, receivedDef.tier, true).ConvertAll(PickupCatalog.FindPickupIndex)
                : GetValidMonsterItems(run));
            List<ItemIndex> candidates = new List<ItemIndex>();
            foreach (PickupIndex candidatePickup in rarityGroup)
            {
                if (!validMonsterItems.Contains(candidatePickup)) continue;
                PickupDef candidatePickupDef = PickupCatalog.GetPickupDef(candidatePickup);
                ItemDef candidateDef = candidatePickupDef != null ? ItemCatalog.GetItemDef(candidatePickupDef.itemIndex) : null;
                if (!IsAllowedMonsterTemporaryItem(candidateDef, run, ignoreStageRestrictions) || candidateDef.ContainsTag(ItemTag.Pearl) || candidates.Contains(candidateDef.itemIndex)) continue;
                candidates.Add(candidateDef.itemIndex);
            }
            // The draw uses the run's treasureRng, so each selection advances the same random
            // stream the run uses for its loot.
            return candidates.Count > 0 ? run.treasureRng.NextElementUniform(candidates) : ItemIndex.None;
        }
    }
}
