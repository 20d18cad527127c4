/*
 * Reshapes the drone vendor multi-shop and grants items to the monster team during this mod's
 * runs. ExpandDroneShop picks one tier (Tier3 for shops carrying LegendaryDroneShop), lays out one
 * terminal per eligible drone, and forces the shop's tier chances while the original
 * CreateTerminals runs. It then restores those chances and deals each candidate drone to one
 * terminal. ConfigureDroneShop and KeepDroneShopSinglePurchase make buying from any terminal close
 * the shop, and legendary shops price each terminal from its drone's repair cost. Stage-start,
 * body-start and fixed-update handlers grant monster items according to the enabled artifacts, and
 * GiveItemToMonsterTeam records stacks, updates the panel and gives items to every monster master.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using RoR2;
using On.RoR2;
using R2API.Networking.Interfaces;

namespace AiqueOdio
{
    public sealed partial class AiqueOdioPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Results are cached per original spawn card, so repeated calls return the same clone.
        /// Legendary clones copy the original card and other clones copy tripleDroneShopSpawnCard.
        /// Both get the triple shop prefab, so the shop is what spawns, while the credit cost and
        /// the per-stage limit come from the original. Legendary clones are also recorded in
        /// LegendaryDroneShopSpawnCards.
        /// </summary>
        private static RoR2.InteractableSpawnCard GetOrCreateDroneShopSpawnCard(RoR2.SpawnCard originalSpawnCard, bool legendary)
        {
            if (DroneShopSpawnCards.TryGetValue(originalSpawnCard, out RoR2.InteractableSpawnCard clone)) return clone;

            clone = UnityEngine.Object.Instantiate(legendary
                ? (RoR2.InteractableSpawnCard)originalSpawnCard
                : tripleDroneShopSpawnCard);
            clone.prefab = tripleDroneShopSpawnCard.prefab;
            clone.name = "iscAiQueOdioDroneShop_" + originalSpawnCard.name;
            clone.directorCreditCost = originalSpawnCard.directorCreditCost;
            // Only interactable cards carry maxSpawnsPerStage; for a plain SpawnCard the clone
            // keeps the value it copied.
            if (originalSpawnCard is RoR2.InteractableSpawnCard originalInteractable)
            {
                clone.maxSpawnsPerStage = originalInteractable.maxSpawnsPerStage;
            }
            DroneShopSpawnCards.Add(originalSpawnCard, clone);
            if (legendary) LegendaryDroneShopSpawnCards.Add(clone);
            return clone;
        }

        /// <summary>
        /// Builds a new card that keeps the original's weight, distance, stage and unlock gating
        /// but swaps in the replacement spawn card; any field not listed keeps the value a fresh
        /// DirectorCard has.
        /// </summary>
        private static RoR2.DirectorCard CloneDirectorCard(RoR2.DirectorCard original, RoR2.SpawnCard replacementSpawnCard)
        {
            return new RoR2.DirectorCard
            {
                spawnCard = replacementSpawnCard,
                selectionWeight = original.selectionWeight,
                spawnDistance = original.spawnDistance,
                preventOverhead = original.preventOverhead,
                minimumStageCompletions = original.minimumStageCompletions,
                requiredUnlockableDef = original.requiredUnlockableDef,
                forbiddenUnlockableDef = original.forbiddenUnlockableDef
            };
        }

        private static void ConfigureDroneShop(On.RoR2.DroneVendorMultiShopController.orig_Start orig, RoR2.DroneVendorMultiShopController self)
        {
            // The original Start runs first, so the shop's own setup is in place before these
            // overrides are applied.
            orig(self);
            if (!UnityEngine.Networking.NetworkServer.active || !IsAiqueOdioRun(RoR2.Run.instance)) return;

            // Setting every entry to true makes a purchase from any terminal close the whole shop,
            // so each shop gives a single choice.
            if (self.doCloseOnTerminalPurchase != null)
            {
                for (int i = 0; i < self.doCloseOnTerminalPurchase.Length; i++)
                {
                    self.doCloseOnTerminalPurchase[i] = true;
                }
            }
            // LegendaryDroneShop is the marker for legendary shops; their per-terminal prices are
            // applied here, and that step returns early if _terminals is still null.
            if (self.GetComponent<LegendaryDroneShop>() != null)
            {
                ConfigureLegendaryDronePrices(self);
            }
            var terminals = self._terminals;
            Log.Info("[AiQueOdio] Loja de drones preparada com " + (terminals != null ? terminals.Length : 0) + " escolha(s) única(s).");
        }

        /// <summary>
        /// Outside the server or outside this mod's runs, the original runs untouched.
        /// </summary>
        private static void ExpandDroneShop(On.RoR2.DroneVendorMultiShopController.orig_CreateTerminals orig, RoR2.DroneVendorMultiShopController shop)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !IsAiqueOdioRun(RoR2.Run.instance))
            {
                orig(shop);
                return;
            }

            var legendaryShop = shop.GetComponent<LegendaryDroneShop>();
            // Legendary shops are fixed to Tier3 and offer their own choices list; other shops
            // roll a tier and filter that tier's drone list.
            var selectedTier = legendaryShop != null
                ? RoR2.ItemTier.Tier3
                : SelectDroneShopTier(shop);
            var candidates = legendaryShop != null
                ? legendaryShop.choices
                : GetEligibleDroneChoices(shop, selectedTier);
            // If the rolled Tier2 list is empty after filtering, the shop falls back to Tier1
            // once; an empty Tier1 list is not retried and ends in the default path below.
            if (selectedTier == RoR2.ItemTier.Tier2 && candidates != null && candidates.Count == 0)
            {
                selectedTier = RoR2.ItemTier.Tier1;
                candidates = GetEligibleDroneChoices(shop, selectedTier);
            }
            if (candidates == null || candidates.Count == 0 || shop.terminalPositions == null || shop.terminalPositions.Length == 0)
            {
                Log.Warning("[AiQueOdio] A loja não pôde ser ampliada; usando o comportamento padrão.");
                orig(shop);
                return;
            }

            // The tier chances and the exclusion table are overwritten only to steer the original
            // CreateTerminals. The finally block restores them even if it throws, so later reads
            // see the shop's own values.
            var originalTier1 = shop.tier1Chance;
            var originalTier2 = shop.tier2Chance;
            var originalTier3 = shop.tier3Chance;
            var originalExcluded = shop.excludedDronesDropTable;

            // One position per candidate, so the terminal count matches the candidate count that
            // AssignEveryDroneOnce requires; for example, 5 candidates give 5 positions.
            shop.terminalPositions = CreateDroneTerminalPositions(shop, candidates.Count);
            SetFixedDroneShopTier(shop, selectedTier);
            // Legendary choices were never filtered by the exclusion table, so the table is
            // cleared for the original roll as well.
            if (legendaryShop != null) shop.excludedDronesDropTable = null;

            try
            {
                orig(shop);
            }
            finally
            {
                shop.tier1Chance = originalTier1;
                shop.tier2Chance = originalTier2;
                shop.tier3Chance = originalTier3;
                shop.excludedDronesDropTable = originalExcluded;
            }

            // The drones the original picked are replaced, so each candidate appears on exactly
            // one terminal.
            AssignEveryDroneOnce(shop, candidates);
        }

        /// <summary>
        /// The repair price lives on the broken drone's spawn prefab; a null def, spawn card,
        /// prefab or component gives null.
        /// </summary>
        private static RoR2.PurchaseInteraction GetDroneRepairPurchase(RoR2.DroneDef droneDef)
        {
            var brokenPrefab = droneDef?.droneBrokenSpawnCard?.prefab;
            return brokenPrefab != null ? brokenPrefab.GetComponent<RoR2.PurchaseInteraction>() : null;
        }

        /// <summary>
        /// Collects available Tier3 drones that have a body prefab and a repair purchase, skipping
        /// duplicates. The expansion is checked in three places: the def field,
        /// GetRequiredExpansion, and the repair purchase. Any disabled expansion excludes the
        /// drone. Without a run the list is empty.
        /// </summary>
        private static List<RoR2.DroneIndex> GetEligibleLegendaryDroneChoices()
        {
            var eligible = new List<RoR2.DroneIndex>();
            var run = RoR2.Run.instance;
            if (run == null) return eligible;

            foreach (var droneDef in RoR2.DroneCatalog.allDroneDefs)
            {
                if (droneDef == null || droneDef.tier != RoR2.ItemTier.Tier3 || droneDef.bodyPrefab == null) continue;
                if (!run.IsDroneAvailable(droneDef.droneIndex) || eligible.Contains(droneDef.droneIndex)) continue;

                var purchase = GetDroneRepairPurchase(droneDef);
                var requiredExpansion = droneDef.GetRequiredExpansion();
                if (purchase == null) continue;
                if (droneDef.requiredExpansion != null && !run.IsExpansionEnabled(droneDef.requiredExpansion)) continue;
                if (requiredExpansion != null && !run.IsExpansionEnabled(requiredExpansion)) continue;
                if (purchase.requiredExpansion != null && !run.IsExpansionEnabled(purchase.requiredExpansion)) continue;

                eligible.Add(droneDef.droneIndex);
            }

            return eligible;
        }

        private static void ConfigureLegendaryDronePrices(RoR2.DroneVendorMultiShopController shop)
        {
            // A cost of -1 on the shop itself marks it for ShouldDisplayDroneShopPrice, which then
            // hides the shared price hologram; the prices live on the terminals instead.
            shop.Networkcost = -1;
            if (shop._terminals == null) return;

            for (int i = 0; i < shop._terminals.Length; i++)
            {
                var terminal = shop._terminals[i];
                var pickupDef = RoR2.PickupCatalog.GetPickupDef(terminal.CurrentPickupIndex);
                var droneDef = pickupDef != null ? RoR2.DroneCatalog.GetDroneDef(pickupDef.droneIndex) : null;
                var repairPurchase = GetDroneRepairPurchase(droneDef);
                var terminalPurchase = terminal.purchaseInteraction;
                // A terminal whose drone has no resolvable repair purchase is made unavailable
                // instead of being left at a wrong price.
                if (repairPurchase == null || terminalPurchase == null)
                {
                    if (terminalPurchase != null) terminalPurchase.Networkavailable = false;
                    Log.Warning("[AiQueOdio] Opção lendária desativada: preço de reparo indisponível.");
                    continue;
                }

                terminalPurchase.NetworkcostType = repairPurchase.costType;
                // Money costs always scale with difficulty, and other cost types scale only when
                // the repair purchase asks for it. For example, a Money repair cost of 40 becomes
                // GetDifficultyScaledCost(40), while an unscaled non-money cost stays 40.
                bool scaleCost = repairPurchase.costType == RoR2.CostTypeIndex.Money
                    || repairPurchase.automaticallyScaleCostWithDifficulty;
                terminalPurchase.Networkcost = scaleCost
                    ? RoR2.Run.instance.GetDifficultyScaledCost(repairPurchase.cost)
                    : repairPurchase.cost;
                // solitudeCost is set to the final terminal cost.
                terminalPurchase.solitudeCost = terminalPurchase.cost;
                Log.Info($"[AiQueOdio] Loja lendária: {droneDef.name}, preço {terminalPurchase.cost} ({terminalPurchase.costType}).");
            }
        }

        private static bool ShouldDisplayDroneShopPrice(
            On.RoR2.DroneVendorMultiShopController.orig_ShouldDisplayHologram orig,
            RoR2.DroneVendorMultiShopController shop,
            UnityEngine.GameObject viewer)
        {
            // The -1 marker is set only on legendary shops, so other shops still show their price
            // through the original.
            if (IsAiqueOdioRun(RoR2.Run.instance) && shop.cost == -1) return false;
            return orig(shop, viewer);
        }

        private static RoR2.ItemTier SelectDroneShopTier(RoR2.DroneVendorMultiShopController shop)
        {
            // currentStage counting aside, fewer than 3 cleared stages always gives Tier1; Tier3
            // is never chosen here.
            if (RoR2.Run.instance.stageClearCount < 3)
            {
                return RoR2.ItemTier.Tier1;
            }

            float tier1Weight = EvaluateDroneTierChance(shop.tier1Chance);
            float tier2Weight = EvaluateDroneTierChance(shop.tier2Chance);
            float totalWeight = tier1Weight + tier2Weight;
            // When both weights evaluate to zero or below, there is nothing to roll, so Tier1 is
            // used.
            if (totalWeight <= 0f) return RoR2.ItemTier.Tier1;

            // The roll is uniform over the combined weight. For example, with weights 0.7 and 0.3
            // the total is 1.0; a roll of 0.5 gives Tier1 and a roll of 0.8 gives Tier2.
            var roll = shop.rng.nextNormalizedFloat * totalWeight;
            return roll < tier1Weight ? RoR2.ItemTier.Tier1 : RoR2.ItemTier.Tier2;
        }

        private static float EvaluateDroneTierChance(RoR2.RangeFloat chance)
        {
            // Interpolates linearly from min to max as the difficulty coefficient goes from 0 to
            // 10. For example, min 0.2, max 0.6 and coefficient 5 give 0.2 + 0.5 × 0.4 = 0.4; a
            // coefficient of 15 is clamped to 10 and gives 0.6.
            float difficulty = UnityEngine.Mathf.Clamp(RoR2.Run.instance.difficultyCoefficient, 0f, 10f);
            return chance.min + difficulty / 10f * (chance.max - chance.min);
        }

        private static List<RoR2.DroneIndex> GetEligibleDroneChoices(
            RoR2.DroneVendorMultiShopController shop,
            RoR2.ItemTier tier)
        {
            // Tier2 reads the run's Tier2 drone list, and any other tier reads the Tier1 list.
            var source = tier == RoR2.ItemTier.Tier2
                ? RoR2.Run.instance.availableTier2DroneList
                : RoR2.Run.instance.availableTier1DroneList;
            var eligible = new List<RoR2.DroneIndex>(source.Count);
            foreach (var droneIndex in source)
            {
                var droneDef = RoR2.DroneCatalog.GetDroneDef(droneIndex);
                // Each drone is kept once, and stationary turrets and drones listed in the shop's
                // exclusion table are dropped.
                if (!eligible.Contains(droneIndex) && !IsStationaryTurret(droneDef) && !IsDroneExcluded(shop, droneIndex))
                {
                    eligible.Add(droneIndex);
                }
            }
            return eligible;
        }

        private static bool IsStationaryTurret(RoR2.DroneDef droneDef)
        {
            if (droneDef == null) return false;

            // Matches case-insensitive fragments against three names, so a turret is caught by its
            // def, body or broken-card name; null names never match.
            return ContainsAny(droneDef.name, StationaryTurretNames)
                || ContainsAny(droneDef.bodyPrefab?.name, StationaryTurretNames)
                || ContainsAny(droneDef.droneBrokenSpawnCard?.name, StationaryTurretNames);
        }

        private static void SetFixedDroneShopTier(
            RoR2.DroneVendorMultiShopController shop,
            RoR2.ItemTier selectedTier)
        {
            // Each range has min equal to max, so the interpolation of the chance gives a
            // constant: 1 for the chosen tier and 0 for the others.
            shop.tier1Chance = CreateFixedRange(selectedTier == RoR2.ItemTier.Tier1 ? 1f : 0f);
            shop.tier2Chance = CreateFixedRange(selectedTier == RoR2.ItemTier.Tier2 ? 1f : 0f);
            shop.tier3Chance = CreateFixedRange(selectedTier == RoR2.ItemTier.Tier3 ? 1f : 0f);
        }

        private static RoR2.RangeFloat CreateFixedRange(float value)
        {
            return new RoR2.RangeFloat { min = value, max = value };
        }

        private static UnityEngine.Transform[] CreateDroneTerminalPositions(
            RoR2.DroneVendorMultiShopController shop,
            int terminalCount)
        {
            // The caller guarantees the original array is non-empty and the count is positive.
            var original = shop.terminalPositions;
            var result = new UnityEngine.Transform[terminalCount];
            if (terminalCount <= original.Length)
            {
                if (terminalCount == 1)
                {
                    // A single terminal takes the middle original slot; for example, 5 slots give
                    // index 2.
                    result[0] = original[original.Length / 2];
                    return result;
                }

                for (int i = 0; i < terminalCount; i++)
                {
                    // Spreads the chosen slots evenly from the first to the last. For example, 5
                    // originals and 3 terminals give indices round(0) = 0, round(2) = 2 and
                    // round(4) = 4.
                    var originalIndex = UnityEngine.Mathf.RoundToInt(i * (original.Length - 1f) / (terminalCount - 1f));
                    result[i] = original[originalIndex];
                }
                return result;
            }

            // With more terminals than slots, every original is kept and the extras are placed on
            // the line through them.
            Array.Copy(original, result, original.Length);
            var center = UnityEngine.Vector3.zero;
            foreach (var terminal in original) center += terminal.position;
            center /= original.Length;
            // The line runs from the first to the last original and is flattened to horizontal.
            // With one original, or when the originals are stacked almost vertically (sqrMagnitude
            // below 0.01), the shop's right axis is used instead.
            var lineDirection = original.Length > 1
                ? original[original.Length - 1].position - original[0].position
                : shop.transform.right;
            lineDirection.y = 0f;
            if (lineDirection.sqrMagnitude < 0.01f) lineDirection = shop.transform.right;
            lineDirection.Normalize();
            var spacing = original.Length > 1
                ? UnityEngine.Vector3.Distance(original[0].position, original[original.Length - 1].position) / (original.Length - 1)
                : 1.25f;
            // The average gap between originals is used as the spacing, but never less than 1.25
            // units.
            spacing = UnityEngine.Mathf.Max(spacing, 1.25f);
            var extraCount = terminalCount - original.Length;
            // Half the span of the originals, so the first extra on each side sits one spacing
            // beyond the outermost original. For example, 3 originals 2 apart give an offset of 2;
            // the extras go to +4, −4, +6, and so on from the center.
            var firstExtraOffset = spacing * (original.Length - 1) * 0.5f;
            var rotation = original[original.Length / 2].rotation;

            for (int i = 0; i < extraCount; i++)
            {
                // Extras alternate between the positive and the negative side and move one spacing
                // further out every two terminals.
                var rank = i / 2 + 1;
                var side = i % 2 == 0 ? 1f : -1f;
                var position = center + lineDirection * side * (firstExtraOffset + spacing * rank);
                var generated = new UnityEngine.GameObject($"AiQueOdioDroneTerminalPosition{i + 1}");
                generated.transform.position = position;
                generated.transform.rotation = rotation;
                // Passing true keeps the world position while parenting the extras under the
                // shop's transform.
                generated.transform.SetParent(shop.transform, true);
                result[original.Length + i] = generated.transform;
            }
            return result;
        }

        private static void AssignEveryDroneOnce(
            RoR2.DroneVendorMultiShopController shop,
            List<RoR2.DroneIndex> candidates)
        {
            // On a count mismatch the original's picks are left in place, so every candidate is
            // only guaranteed its own terminal when the counts agree.
            if (shop._terminals == null || shop._terminals.Length != candidates.Count)
            {
                Log.Warning("[AiQueOdio] A quantidade de terminais não corresponde às opções de drones.");
                return;
            }

            var remaining = new List<RoR2.DroneIndex>(candidates);
            foreach (var terminal in shop._terminals)
            {
                // Each candidate is drawn without replacement from the shop's rng, so the order is
                // random but no drone repeats on another terminal. The pickup carries the shop's
                // droneUpgradeCount.
                var selected = shop.rng.NextElementUniform(remaining);
                remaining.Remove(selected);
                var pickup = new RoR2.UniquePickup(RoR2.PickupCatalog.FindPickupIndex(selected))
                {
                    upgradeValue = shop.droneUpgradeCount
                };
                terminal.SetPickup(pickup, false);
            }
        }

        private static bool IsDroneExcluded(
            RoR2.DroneVendorMultiShopController shop,
            RoR2.DroneIndex droneIndex)
        {
            // With no table or no entries, nothing is excluded.
            if (shop.excludedDronesDropTable?.pickupEntries == null) return false;

            foreach (var entry in shop.excludedDronesDropTable.pickupEntries)
            {
                // Only entries whose pickupDef is a DroneDef can match, and they are compared by
                // droneIndex.
                if (entry.pickupDef is RoR2.DroneDef droneDef && droneDef.droneIndex == droneIndex)
                {
                    return true;
                }
            }
            return false;
        }

        private static void KeepDroneShopSinglePurchase(
            On.RoR2.DroneVendorMultiShopController.orig_SetCloseOnTerminalPurchase orig,
            RoR2.DroneVendorMultiShopController self,
            RoR2.PurchaseInteraction purchaseInteraction,
            bool closeOnPurchase)
        {
            // In this mod's runs the argument is forced to true, so any terminal set up later also
            // closes the shop; elsewhere the caller's value passes through.
            orig(self, purchaseInteraction, IsAiqueOdioRun(RoR2.Run.instance) || closeOnPurchase);
        }

        // =========================================================
        // EVENTOS COMPARTILHADOS (Rodam em Host e Clients puros)
        // =========================================================

        private static void OnStageStartGlobal(RoR2.Stage stage)
        {
            // Runs only when the run uses the monster item systems.
            if (!HasMonsterItemSystems(RoR2.Run.instance)) return;

            // Non-host clients only request the current panel state and redraw it; grants happen
            // on the host.
            if (!UnityEngine.Networking.NetworkServer.active)
            {
                RequestMonsterPanelState();
                RefreshMonsterItemDisplay();
                return;
            }

            var baseSceneName = stage.sceneDef != null ? stage.sceneDef.baseSceneName : string.Empty;
            // The panel inventory is created once and reused on later stages.
            if (monsterItemDisplayInventory == null)
            {
                CreateMonsterItemDisplay();
            }
            StartSafeAreaScrapper(stage);
            // The bazaar receives no stage grants.
            if (!string.Equals(baseSceneName, "bazaar", StringComparison.Ordinal))
            {
                // currentStage is 1-based: a stageClearCount of 0 is stage 1.
                int currentStage = RoR2.Run.instance.stageClearCount + 1;
                // lastIrradiantPearlGrantStage allows one pearl grant per stage number. The
                // requested count grows by one per stage: stage 3 requests 1 and stage 5 requests
                // 3. Each grant adds to the stacks from earlier stages.
                if (IsArtifactEnabled(esmalteLaranjaArtifactDef) && currentStage >= 3 && currentStage > lastIrradiantPearlGrantStage)
                {
                    int pearlCount = currentStage - 3 + 1;
                    GiveSpecificItemToMonsters(RoR2.RoR2Content.Items.ShinyPearl, pearlCount);
                    lastIrradiantPearlGrantStage = currentStage;
                    BroadcastMonsterItem(RoR2.RoR2Content.Items.ShinyPearl.itemIndex, pearlCount);
                }

                if (IsArtifactEnabled(esmalteRoxoArtifactDef) && currentStage >= 5)
                {
                    // From stage 5 the buff is re-applied on each stage start to monsters that
                    // already exist; bodies that already have it are skipped, and the display step
                    // runs only once.
                    EnsurePermanentTonicOnExistingMonsters();
                    AddTonicDisplayItems();
                }

                if (IsArtifactEnabled(esmalteRoxoArtifactDef))
                {
                    // The defense matrix is granted on stage 6 and on any scene whose base name
                    // starts with "moon". Unlike the pearls, there is no per-stage guard here.
                    if (currentStage == 6 || baseSceneName.StartsWith("moon", StringComparison.OrdinalIgnoreCase))
                    {
                        GiveSpecificItemToMonsters(RoR2.RoR2Content.Items.CaptainDefenseMatrix, 1);
                        BroadcastMonsterItem(RoR2.RoR2Content.Items.CaptainDefenseMatrix.itemIndex, 1);
                    }
                }
            }
        }

        private static void OnBodyStartGlobal(RoR2.CharacterBody body)
        {
            // Inheritance of temporary items runs on every body start, on both host and clients.
            if (body != null) InheritMonsterTemporaryItems(body.master);

            if (UnityEngine.Networking.NetworkServer.active
                && HasMonsterItemSystems(RoR2.Run.instance)
                && body != null
                && body.teamComponent != null
                && body.teamComponent.teamIndex == RoR2.TeamIndex.Monster)
            {
                // Only monster-team bodies spawned from stage 5 onward with the purple artifact
                // enabled get the tonic.
                if (IsArtifactEnabled(esmalteRoxoArtifactDef) && RoR2.Run.instance.stageClearCount + 1 >= 5)
                {
                    EnsurePermanentTonic(body);
                }
            }
        }

        // A run pode atribuir os itens iniciais a alguns monstros antes deste hook.
        // Essa verificação forçada complementa, sem substituir, o evento em tempo real.
        private static void EnsurePermanentTonicOnExistingMonsters()
        {
            foreach (var master in RoR2.CharacterMaster.readOnlyInstancesList)
            {
                if (master != null && master.teamIndex == RoR2.TeamIndex.Monster)
                {
                    // Masters without a body pass null, which EnsurePermanentTonic ignores.
                    EnsurePermanentTonic(master.GetBody());
                }
            }
        }

        private static void EnsurePermanentTonic(RoR2.CharacterBody body)
        {
            // Bodies that already have the buff are skipped, so repeated calls add it only once.
            if (body == null || body.HasBuff(RoR2.RoR2Content.Buffs.TonicBuff)) return;

            body.AddBuff(RoR2.RoR2Content.Buffs.TonicBuff);
            // tonicBuffConfirmed is never reset in this method, so the confirmation is logged only
            // on the first body that actually gets the buff.
            if (!tonicBuffConfirmed && body.HasBuff(RoR2.RoR2Content.Buffs.TonicBuff))
            {
                tonicBuffConfirmed = true;
                Log.Info("[AiQueOdio] Verificação concluída: o Tônico permanente está ativo nos monstros.");
            }
        }

        private static void AddTonicDisplayItems()
        {
            // The flag is set only after the panel exists, so a call made before the panel is
            // created can succeed later.
            if (tonicDisplayAdded || monsterItemDisplayInventory == null) return;

            tonicDisplayAdded = true;
            // These four items go only to the panel inventory, not to any monster.
            AddDisplayOnlyItem(RoR2.RoR2Content.Items.AutoCastEquipment, 4);
            RefreshMonsterItemDisplay();
            SendMonsterPanelState();
            BroadcastPermanentTonic();
            Log.Info("[AiQueOdio] Painel da fase 5 atualizado com 1 Tônico e 4 Gestos (somente indicadores visuais).");
        }

        private static void AddDisplayOnlyItem(RoR2.ItemDef itemDef, int count)
        {
            if (monsterItemDisplayInventory == null || itemDef == null || count <= 0) return;
            monsterItemDisplayInventory.GiveItemPermanent(itemDef.itemIndex, count);
        }

        private static void OnFixedUpdate()
        {
            // These two updates run on every machine before the host check below.
            UpdateMonsterPanelClient();
            UpdateMonsterDuplicatorDuration();
            var run = RoR2.Run.instance;

            // Clients fazem só as atualizações visuais acima.
            // Daqui em diante, apenas o host.

            if (!UnityEngine.Networking.NetworkServer.active || run == null || !IsArtifactEnabled(esmaltePinkArtifactDef)) return;

            // After the first grant, the next time is recomputed each tick from the last grant
            // plus the current interval, so a shorter interval after a stage clear applies at
            // once. The loop catches up on every overdue grant in one tick. For example, with an
            // interval of 60, last 120 and elapsed 250, it grants at 180 and 240 and stops at 300,
            // giving 2 items.
            float elapsedSeconds = run.GetRunStopwatch();
            var grantInterval = GetMonsterItemInterval(run);
            if (itemsGivenByTime > 0)
            {
                nextItemGrantTime = lastItemGrantTime + grantInterval;
            }

            int dueItems = 0;
            while (elapsedSeconds >= nextItemGrantTime)
            {
                dueItems++;
                itemsGivenByTime++;
                if (itemsGivenByTime == 1)
                {
                    // The first grant anchors at 0 rather than at the grant's own time, so the
                    // second is due one interval after the run started.
                    lastItemGrantTime = 0f;
                }
                else
                {
                    lastItemGrantTime = nextItemGrantTime;
                }
                grantInterval = GetMonsterItemInterval(run);
                nextItemGrantTime = lastItemGrantTime + grantInterval;
            }

            if (dueItems > 0)
            {
                GiveRandomItemToMonsters(run, dueItems);
            }
        }

        private static float GetMonsterItemInterval(RoR2.Run run)
        {
            return GetMonsterItemInterval(run.stageClearCount + 1);
        }

        private static float GetMonsterItemInterval(int currentStage)
        {
            int stagesCleared = Math.Max(0, currentStage - 1);
            // stagesCleared × (stagesCleared + 1) seconds is removed, then the result is clamped
            // to the minimum. For example, stage 1 removes 0, stage 3 removes 6 and stage 5
            // removes 20. Stages at or below 1 count as no clears.
            float totalReduction = stagesCleared * (stagesCleared + 1) * 2f * 0.5f;
            return Math.Max(MinimumItemIntervalSeconds, ItemIntervalSeconds - totalReduction);
        }

        private static void GiveSpecificItemToMonsters(RoR2.ItemDef itemDef, int count)
        {
            if (RoR2.Run.instance != null && itemDef != null)
            {
                // No immediate panel update is made; the grant is announced through the visual
                // path instead.
                GiveItemToMonsterTeam(itemDef.itemIndex, count, false);
            }
        }

        private static void GiveRandomItemToMonsters(RoR2.Run run, int count)
        {
            // Each draw comes from treasureRng with replacement, unless CanRollMonsterItem rejects
            // the item after its grant. In that case every pickup for that item is removed from
            // the pool. Draws with no item do not grant but still use up an iteration.
            var validItems = GetValidMonsterItems(run);
            if (validItems.Count == 0)
            {
                Log.Warning("[AiQueOdio] Nenhum item válido estava disponível.");
                return;
            }

            RoR2.PickupDef lastGrantedPickupDef = null;
            for (int i = 0; i < count; i++)
            {
                if (validItems.Count == 0) break;

                var pickupIndex = run.treasureRng.NextElementUniform(validItems);
                var pickupDef = RoR2.PickupCatalog.GetPickupDef(pickupIndex);
                if (pickupDef == null || pickupDef.itemIndex == RoR2.ItemIndex.None) continue;

                GiveItemToMonsterTeam(pickupDef.itemIndex, 1, false);
                BroadcastMonsterItem(pickupDef.itemIndex, 1);
                lastGrantedPickupDef = pickupDef;

                if (!CanRollMonsterItem(pickupDef.itemIndex))
                {
                    validItems.RemoveAll(candidate =>
                    {
                        var candidateDef = RoR2.PickupCatalog.GetPickupDef(candidate);
                        return candidateDef?.itemIndex == pickupDef.itemIndex;
                    });
                }
            }

            // The sound plays once per batch, and only if something was granted. A failure to send
            // to clients is logged rather than thrown, so the grants stand.
            if (lastGrantedPickupDef == null) return;

            PlayPitiLocal();
            try
            {
                new PlayPitiMessage().Send(R2API.Networking.NetworkDestination.Clients);
            }
            catch (System.Exception err)
            {
                Log.Error("[AiQueOdio] Falha ao enviar o áudio aos Clients: " + err);
            }
        }

        private static List<RoR2.PickupIndex> GetValidMonsterItems(RoR2.Run run)
        {
            // Tier1 drops are always candidates; the other tiers, the pearl and the listed foods
            // are added only once the stage rules allow Tier2 at this stage.
            var candidates = new List<RoR2.PickupIndex>(run.availableTier1DropList);
            int currentStage = run.stageClearCount + 1;
            if (MonsterItemStageRules.Allows(RoR2.ItemTier.Tier2, currentStage, false))
            {
                candidates.AddRange(run.availableTier2DropList);
                candidates.AddRange(run.availableTier3DropList);
                candidates.AddRange(run.availableBossDropList);
                AddExplicitMonsterItemCandidate(run, candidates, RoR2.RoR2Content.Items.ShinyPearl);
                foreach (string itemName in AllowedFoodItemNames)
                {
                    var foodDef = RoR2.ItemCatalog.GetItemDef(RoR2.ItemCatalog.FindItemIndex(itemName));
                    if (foodDef != null && foodDef.tier == RoR2.ItemTier.FoodTier)
                    {
                        AddExplicitMonsterItemCandidate(run, candidates, foodDef);
                    }
                }
            }

            var validItems = new List<RoR2.PickupIndex>(candidates.Count);
            foreach (var candidate in candidates)
            {
                var pickupDef = RoR2.PickupCatalog.GetPickupDef(candidate);
                var itemDef = pickupDef != null && pickupDef.itemIndex != RoR2.ItemIndex.None
                    ? RoR2.ItemCatalog.GetItemDef(pickupDef.itemIndex)
                    : null;
                // Every candidate passes through the same item rules and the can-roll check;
                // duplicates from the pooled lists are not removed here.
                if (IsAllowedMonsterItem(itemDef, currentStage, false) && CanRollMonsterItem(itemDef.itemIndex))
                {
                    validItems.Add(candidate);
                }
            }
            return validItems;
        }

        private static void AddExplicitMonsterItemCandidate(
            RoR2.Run run,
            List<RoR2.PickupIndex> candidates,
            RoR2.ItemDef item)
        {
            // A candidate is added only if the item is available in the run, its expansion is
            // enabled, it has a pickup, and it is not already present.
            if (item == null || !run.IsItemAvailable(item.itemIndex)) return;
            if (item.requiredExpansion != null && !run.IsExpansionEnabled(item.requiredExpansion)) return;

            var pickupIndex = RoR2.PickupCatalog.FindPickupIndex(item.itemIndex);
            if (pickupIndex != RoR2.PickupIndex.none && !candidates.Contains(pickupIndex))
            {
                candidates.Add(pickupIndex);
            }
        }

        private static bool IsAllowedMonsterItem(
            RoR2.ItemDef item,
            int currentStage,
            bool ignoreStageRestrictions = false)
        {
            if (item == null) return false;
            // The checks run in order. Stage rules come first. Food-tier items pass only by exact
            // name. Scrap is always rejected. Listed red items are accepted even when they carry
            // AIBlacklist. Any remaining blacklisted item is rejected.
            if (!MonsterItemStageRules.Allows(item.tier, currentStage, ignoreStageRestrictions)) return false;

            if (item.tier == RoR2.ItemTier.FoodTier)
            {
                return Array.Exists(
                    AllowedFoodItemNames,
                    name => string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
            }

            if (item.ContainsTag(RoR2.ItemTag.Scrap)) return false;
            if (item.tier == RoR2.ItemTier.Tier3
                && Array.Exists(AllowedRedItemNames, name => string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            if (item.ContainsTag(RoR2.ItemTag.AIBlacklist)) return false;

            // Tiers 1 to 3 pass unless a blocked fragment matches their name; boss items need an
            // allowed fragment; any other tier passes.
            switch (item.tier)
            {
                case RoR2.ItemTier.Tier1:
                    return !ContainsAny(item.name, BlockedWhiteItemNames);
                case RoR2.ItemTier.Tier2:
                    return !ContainsAny(item.name, BlockedGreenItemNames);
                case RoR2.ItemTier.Tier3:
                    return !ContainsAny(item.name, BlockedRedItemNames);
                case RoR2.ItemTier.Boss:
                    return ContainsAny(item.name, AllowedBossItemNames);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Uses a case-insensitive substring match, so "Bear" would match "BearVoid"; a null or
        /// empty value never matches.
        /// </summary>
        private static bool ContainsAny(string value, string[] fragments)
        {
            if (string.IsNullOrEmpty(value)) return false;

            for (int i = 0; i < fragments.Length; i++)
            {
                if (value.IndexOf(fragments[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void GiveItemToMonsterTeam(
            RoR2.ItemIndex itemIndex,
            int count,
            bool updateDisplayImmediately = true,
            bool ignoreStageRestrictions = false)
        {
            // Calls with no item or a non-positive count do nothing.
            if (itemIndex == RoR2.ItemIndex.None || count <= 0) return;

            MonsterItemStacks.TryGetValue(itemIndex, out var previousStack);
            // The requested count is adjusted against the stack already recorded, and a result of
            // 0 stops the grant before anything changes.
            count = GetMonsterItemGrantCount(itemIndex, count, previousStack);
            if (count == 0) return;

            // The duplicator count is read before the stack and the inventories change, and
            // DuplicateMonsterItemGrant receives that earlier value.
            var duplicatorCount = GetMonsterDuplicatorCount();
            MonsterItemStacks[itemIndex] = previousStack + count;
            if (updateDisplayImmediately)
            {
                AddItemToMonsterDisplay(itemIndex, count);
            }
            else
            {
                AnnounceMonsterItemVisual(itemIndex, count);
            }
            // Only monster masters alive right now receive the items; the recorded stack is
            // updated whether or not any master exists.
            foreach (var master in RoR2.CharacterMaster.readOnlyInstancesList)
            {
                if (master != null && master.teamIndex == RoR2.TeamIndex.Monster)
                {
                    master.inventory?.GiveItemPermanent(itemIndex, count);
                }
            }
            UpdateMonsterDuplicatorDuration();
            DuplicateMonsterItemGrant(itemIndex, count, duplicatorCount, ignoreStageRestrictions);
        }

        /// <summary>
        /// Changes only the panel inventory, then redraws it; without the panel the item is logged
        /// as missing and not shown.
        /// </summary>
        private static void AddItemToMonsterDisplay(RoR2.ItemIndex itemIndex, int count)
        {
            if (monsterItemDisplayInventory == null)
            {
                Log.Warning("[AiQueOdio] O painel não recebeu o item porque seu inventário não existe.");
                return;
            }

            monsterItemDisplayInventory.GiveItemPermanent(itemIndex, count);
            RefreshMonsterItemDisplay();
        }
    }
}
