/*
 * On the server, a coroutine keeps retrying for a few seconds to confirm the bazaar's existing
 * Newt and to place a native Scrapper on flat, open floor near fixed reference objects; progress
 * is kept in a SafeAreaScrapperState so finished parts are not redone. A SojournVehicle hook swaps
 * in a level-based health value while the original method runs, and two helpers cap ExtraLife for
 * monsters at one stack. The trophy code keeps run progress in static fields: an artifact mask,
 * the highest stage and a qualified flag. The server applies that progress locally and broadcasts
 * it on stage start, on game over and every three seconds; each receiver stores the best medal per
 * hashed profile and survivor in a JSON file. Survivor icons in the lobby then show a tinted frame
 * with the stage number. InstallSurvivorTrophies must run first, because it sets trophyPath before
 * any load or save reads it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AiqueOdio
{
    public sealed partial class AiqueOdioPlugin : BaseUnityPlugin
    {
        private static IEnumerator PrepareSafeArea(Stage stage, SafeAreaScrapperState state, Run run, string sceneName)
        {
            // Deferring one frame keeps the first search from running before the stage has
            // finished its own setup.
            yield return null; // Deixa o cenário e a câmera concluírem a montagem normal.
            // These messages are kept across attempts, so the warnings after the loop report the
            // reason from the last failed attempt.
            string newtFailure = "objeto original do Newt ainda indisponível";
            string scrapperFailure = "pontos de referência ainda indisponíveis";
            // 40 attempts spaced 0.25 s of real time apart give roughly ten seconds before giving
            // up with a warning.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                // Stops silently if the stage or run was replaced, this is no longer the server,
                // or the run is not one of this plugin's runs, so nothing is ever spawned into a
                // later stage.
                if (stage == null || state == null || Stage.instance != stage || Run.instance != run ||
                    !NetworkServer.active || !IsAiqueOdioRun(run))
                {
                    yield break;
                }

                // The scene is looked up by name on every attempt because it may not be valid or
                // loaded yet on early attempts.
                Scene scene = SceneManager.GetSceneByName(sceneName);
                if (scene.IsValid() && scene.isLoaded)
                {
                    // Each part is retried on its own; once newtReady is true or a scrapper
                    // exists, later attempts skip that part.
                    if (!state.newtReady)
                    {
                        try
                        {
                            state.newtReady = EnsureBazaarNewt(scene, out newtFailure);
                        }
                        catch (Exception exception)
                        {
                            // A thrown exception only records its text, so the loop keeps trying
                            // on the next attempt.
                            newtFailure = exception.ToString();
                        }
                    }

                    if (state.scrapper == null)
                    {
                        try
                        {
                            // Syncing transforms first lets the raycasts and overlap checks in the
                            // position search see objects that moved earlier this frame.
                            Physics.SyncTransforms();
                            Vector3 position;
                            if (TryFindSafeAreaScrapperPosition(scene, out position))
                            {
                                state.scrapper = SpawnSafeAreaScrapper(scene, position);
                                // Set before the null check below: if SpawnSafeAreaScrapper
                                // returned null and attempts run out, this is the reason logged;
                                // when a scrapper exists the text is never shown.
                                scrapperFailure = "a criação do Scrapper não retornou um objeto";
                            }
                            else
                            {
                                scrapperFailure = "nenhum chão livre encontrado junto aos pontos de referência";
                            }
                        }
                        catch (Exception exception)
                        {
                            scrapperFailure = exception.ToString();
                        }
                    }

                    // Ends the coroutine early once both parts have succeeded; otherwise it waits
                    // and tries again.
                    if (state.newtReady && state.scrapper != null)
                    {
                        yield break;
                    }
                }
                yield return new WaitForSecondsRealtime(0.25f); // Os estados e prefabs podem terminar de instanciar depois dos callbacks.
            }

            // The loop only reaches here with a live state, since a null state leaves through the
            // guard at the top.
            if (!state.newtReady)
            {
                Log.Warning("[AiQueOdio] Não foi possível confirmar o Newt: " + newtFailure);
            }
            if (state.scrapper == null)
            {
                Log.Warning("[AiQueOdio] Scrapper não criado em " + sceneName + ": " + scrapperFailure);
            }
        }

        // Não respawna nem desloca o Newt: torna confirmado o objeto já existente e único.
        private static bool EnsureBazaarNewt(Scene scene, out string failure)
        {
            // Preset so that every early return below without its own message reports that the
            // master was not found.
            failure = "ShopkeeperMaster original não encontrado";
            // Searches the whole scene, including inactive objects, for this exact name, then
            // takes the first CharacterMaster beneath it.
            Transform position = FindSafeAreaTransform(scene, "ShopkeeperPosition");
            CharacterMaster master = position == null ? null
                : position.GetComponentInChildren<CharacterMaster>(true);
            // Requiring the exact object name and a body prefab rejects any other master that
            // happens to sit under the position.
            if (master == null || master.name != "ShopkeeperMaster" || master.bodyPrefab == null)
            {
                return false;
            }
            // Activation and spawning happen only when no body exists, so a Newt that is already
            // standing is left as it is.
            if (master.GetBody() == null)
            {
                if (!master.gameObject.activeSelf)
                {
                    master.gameObject.SetActive(true);
                }
                // SetActive on the object itself does not help when a parent is inactive, so that
                // case is reported instead of spawning an invisible body.
                if (!master.gameObject.activeInHierarchy)
                {
                    failure = "um objeto pai do Newt está desativado";
                    return false;
                }
                NetworkIdentity identity = master.GetComponent<NetworkIdentity>();
                if (identity == null)
                {
                    failure = "ShopkeeperMaster sem NetworkIdentity";
                    return false;
                }
                // An invalid netId means the master has not been network-spawned yet; spawning it
                // first makes it a networked object before its body is created.
                if (identity.netId == NetworkInstanceId.Invalid)
                {
                    NetworkServer.Spawn(master.gameObject);
                }
                master.SpawnBodyHere();
            }
            // Checked again because SpawnBodyHere may still leave the master without a body.
            if (master.GetBody() == null)
            {
                failure = "SpawnBodyHere não criou o corpo do Newt";
                return false;
            }

            // Only a trigger whose single persistent listener calls SpawnBodyHere on this same
            // master is disabled, so a player entering the area does not call it again; triggers
            // with other listeners stay active.
            foreach (OnPlayerEnterEvent trigger in position.GetComponentsInChildren<OnPlayerEnterEvent>(true))
            {
                if (trigger.name == "SpawnShopkeeperTrigger" && trigger.action != null &&
                    trigger.action.GetPersistentEventCount() == 1 &&
                    trigger.action.GetPersistentTarget(0) == master &&
                    trigger.action.GetPersistentMethodName(0) == "SpawnBodyHere")
                {
                    trigger.gameObject.SetActive(false);
                }
            }
            Log.Info(string.Format("[AiQueOdio] Newt confirmado no Bazar em {0}.", master.GetBody().transform.position));
            return true;
        }

        // Lojas: junto do Newt e dos caldeirões, sem barreiras à vista e sem bloquear nenhum deles.
        // Pátio da fase: ao lado da mesa de refeição, nunca dentro dela.
        private static bool TryFindSafeAreaScrapperPosition(Scene scene, out Vector3 position)
        {
            // On any failure the out value stays at zero and the method returns false.
            position = default(Vector3);
            List<Vector3> candidates = new List<Vector3>();
            Vector3 referenceCenter;
            Vector3 referenceForward;
            Vector3[] protectedCenters;
            if (scene.name == "bazaar")
            {
                Transform newt = FindSafeAreaTransform(scene, "ShopkeeperPosition");
                Transform green = FindSafeAreaTransform(scene, "LunarCauldron, GreenToRed");
                Transform white = FindSafeAreaTransform(scene, "LunarCauldron, WhiteToGreen");
                if (newt == null || green == null || white == null)
                {
                    return false;
                }
                // Example: Newt at (0,0,0) and cauldrons at (10,0,0) and (10,0,4) give a cauldron
                // midpoint of (10,0,2), a reference center of (5,0,1) and a forward of (10,0,2)
                // normalized.
                Vector3 cauldrons = (green.position + white.position) * 0.5f;
                referenceCenter = (newt.position + cauldrons) * 0.5f;
                referenceForward = Vector3.ProjectOnPlane(cauldrons - newt.position, Vector3.up).normalized;
                protectedCenters = new[] { newt.position, green.position, white.position };
                // The bazaar yields 17 candidates: the center, then 8 at radius 2, then 8 at
                // radius 4. In the example the center lies about 5.1 from the Newt and is rejected
                // by the 6-unit rule below.
                candidates.Add(referenceCenter);
                AddSafeAreaPositionRing(candidates, referenceCenter, referenceForward, 2f);
                AddSafeAreaPositionRing(candidates, referenceCenter, referenceForward, 4f);
            }
            else
            {
                // Outside the bazaar the only reference is an active MealPrep object that carries
                // a MealPrepController.
                Transform mealTable = FindSafeAreaTransform(scene, "MealPrep");
                if (mealTable == null || mealTable.GetComponent<MealPrepController>() == null ||
                    !mealTable.gameObject.activeInHierarchy)
                {
                    return false;
                }
                referenceCenter = mealTable.position;
                referenceForward = Vector3.ProjectOnPlane(mealTable.forward, Vector3.up).normalized;
                // The table center itself is never a candidate; the rings at 7 and 9 keep the 16
                // candidates outside the table's 6-unit exclusion.
                protectedCenters = new[] { referenceCenter };
                AddSafeAreaPositionRing(candidates, referenceCenter, referenceForward, 7f);
                AddSafeAreaPositionRing(candidates, referenceCenter, referenceForward, 9f);
            }
            // Candidates are tried in list order and the first that passes wins, so inner rings
            // and directions toward forward are preferred.
            foreach (Vector3 candidate in candidates)
            {
                Vector3 floor;
                if (TryFindSafeAreaFloor(candidate, out floor))
                {
                    bool overlapsProtectedCenter = false;
                    foreach (Vector3 protectedCenter in protectedCenters)
                    {
                        // A squared horizontal distance below 36 means the floor point is within 6
                        // units of a protected object, ignoring height.
                        if (Vector3.ProjectOnPlane(floor - protectedCenter, Vector3.up).sqrMagnitude < 36f)
                        {
                            overlapsProtectedCenter = true;
                            break;
                        }
                    }
                    // A line of sight at 1.5 height from the reference center to the candidate
                    // rejects any spot behind world geometry, such as a wall or barrier.
                    if (!overlapsProtectedCenter &&
                        !Physics.Linecast(referenceCenter + Vector3.up * 1.5f, floor + Vector3.up * 1.5f,
                            LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        position = floor;
                        return true;
                    }
                }
            }
            return false;
        }
        private static void AddSafeAreaPositionRing(List<Vector3> candidates, Vector3 center, Vector3 forward,
            float radius)
        {
            // A near-zero forward can occur when the reference points are vertically aligned;
            // world forward is used then, so the ring still has a direction.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            // The order runs front, front diagonals, sides, back diagonals, back. Example: radius
            // 2 and angle 90 turn (0,0,1) into (1,0,0), giving center + (2,0,0).
            foreach (float angle in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                candidates.Add(center + Quaternion.AngleAxis(angle, Vector3.up) * forward * radius);
            }
        }

        // Evita que alturas locais criem canto, escada, borda ou abismo sem contato real com o chão.
        private static bool TryFindSafeAreaFloor(Vector3 candidate, out Vector3 position)
        {
            position = default(Vector3);
            RaycastHit center;
            // The ray starts 2 above the candidate and runs 8 down, so the floor must lie between
            // 2 above and 6 below it, and its normal.y must be at least 0.85.
            if (!Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out center, 8f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || center.normal.y < 0.85f)
            {
                return false;
            }
            // Four probes 1.1 units away along the world axes, each cast from 1 above over 2
            // units, must find equally flat floor within 0.5 in height of the center hit; a step,
            // edge or gap makes one fail.
            Vector3[] offsets = { Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            foreach (Vector3 offset in offsets)
            {
                RaycastHit sample;
                if (!Physics.Raycast(center.point + offset * 1.1f + Vector3.up, Vector3.down, out sample, 2f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                    sample.normal.y < 0.85f || Mathf.Abs(sample.point.y - center.point.y) > 0.5f)
                {
                    return false;
                }
            }
            // The capsule spans about 0.2 to 3.5 above the floor with radius 1, so any world
            // geometry in that space rejects the spot.
            if (Physics.CheckCapsule(center.point + Vector3.up * 1.2f, center.point + Vector3.up * 2.5f, 1f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // A small lift keeps the spawn point just above the surface that was hit.
            position = center.point + Vector3.up * 0.05f;
            return true;
        }

        // Usa o prefab nativo do Scrapper.
        private static GameObject SpawnSafeAreaScrapper(Scene scene, Vector3 position)
        {
            // The card is cached in a static field and loaded synchronously on first use with
            // WaitForCompletion.
            if (scrapperSpawnCard is null)
            {
                scrapperSpawnCard = Addressables.LoadAssetAsync<InteractableSpawnCard>(ScrapperAddress)
                    .WaitForCompletion();
            }
            if (scrapperSpawnCard == null || scrapperSpawnCard.prefab == null)
            {
                throw new InvalidOperationException("Prefab do Scrapper indisponível.");
            }

            // A copy is changed and spawned so the cached card keeps its own settings; the finally
            // block destroys the copy whether the spawn succeeds, fails or throws.
            InteractableSpawnCard spawnCard = UnityEngine.Object.Instantiate(scrapperSpawnCard);
            try
            {
                // Per its flag name, this lets the spawn go ahead when the Sacrifice artifact is
                // on. The orientation flags are cleared so the identity rotation is kept as given.
                spawnCard.skipSpawnWhenSacrificeArtifactEnabled = false;
                spawnCard.orientToFloor = false;
                spawnCard.slightlyRandomizeOrientation = false;
                DirectorPlacementRule placement = new DirectorPlacementRule();
                placement.placementMode = DirectorPlacementRule.PlacementMode.Direct;
                placement.position = position;
                placement.rotation = Quaternion.identity;
                DirectorSpawnRequest request = new DirectorSpawnRequest(spawnCard, placement, Run.instance.stageRng);
                SpawnCard.SpawnResult result = spawnCard.DoSpawn(position, Quaternion.identity, request);
                // Returning null instead of throwing lets the coroutine retry on its next attempt.
                if (!result.success || result.spawnedInstance == null)
                {
                    return null;
                }
                // Moving the instance puts the scrapper in the safe-area scene that was searched.
                SceneManager.MoveGameObjectToScene(result.spawnedInstance, scene);
                Log.Info(string.Format("[AiQueOdio] Scrapper criado em {0}, posição {1}.", scene.name,
                    result.spawnedInstance.transform.position));
                return result.spawnedInstance;
            }
            finally
            {
                UnityEngine.Object.Destroy(spawnCard);
            }
        }

        /// <summary>
        /// Each call walks every transform in the scene, including inactive ones, depth-first, and
        /// returns the first exact ordinal name match, or null.
        /// </summary>
        private static Transform FindSafeAreaTransform(Scene scene, string exactName)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
                {
                    if (string.Equals(transform.name, exactName, StringComparison.Ordinal))
                    {
                        return transform;
                    }
                }
            }
            return null;
        }



        private static void FixSojournTranscendence(On.RoR2.SojournVehicle.orig_OnFixedUpdateForTenthSecond orig,
            SojournVehicle vehicle)
        {
            // Any guard failure falls through to the unmodified original, including when either
            // reflected field was not found.
            if (!NetworkServer.active || !IsAiqueOdioRun(Run.instance) || vehicle == null ||
                SojournBodyField == null || SojournHealthField == null)
            {
                orig(vehicle);
                return;
            }

            // The body is read through reflection; without a body, inventory or ShieldOnly item,
            // the original runs untouched.
            CharacterBody body = SojournBodyField.GetValue(vehicle) as CharacterBody;
            if (body == null || body.inventory == null || RoR2Content.Items.ShieldOnly == null ||
                body.inventory.GetItemCountEffective(RoR2Content.Items.ShieldOnly) <= 0)
            {
                orig(vehicle);
                return;
            }
            float savedHealth = (float)SojournHealthField.GetValue(vehicle);
            // Example: baseMaxHealth 110, levelMaxHealth 33 and level 5.7 truncate to level 5,
            // giving 110 + 33 × 4 = 242. The value never drops below 1.
            float levelHealth = Mathf.Max(1f, body.baseMaxHealth +
                body.levelMaxHealth * ((int)body.level - 1));
            // The level-based value is in place only while the original method runs.
            SojournHealthField.SetValue(vehicle, levelHealth);
            try
            {
                orig(vehicle);
            }
            finally
            {
                // Restoring in finally puts the saved value back even if the original method
                // throws.
                SojournHealthField.SetValue(vehicle, savedHealth);
            }
        }

        // Vida Extra fica limitada a uma unidade; demais itens são livres.
        private static bool CanRollMonsterItem(ItemIndex itemIndex)
        {
            int stacks;
            // True for every item except ExtraLife once MonsterItemStacks records at least one
            // stack; if the ExtraLife definition is missing, every item is allowed.
            return RoR2Content.Items.ExtraLife == null ||
                itemIndex != RoR2Content.Items.ExtraLife.itemIndex ||
                !MonsterItemStacks.TryGetValue(itemIndex, out stacks) || stacks < 1;
        }

        private static int GetMonsterItemGrantCount(ItemIndex itemIndex, int requested, int currentCount)
        {
            if (RoR2Content.Items.ExtraLife == null || itemIndex != RoR2Content.Items.ExtraLife.itemIndex)
            {
                return requested;
            }
            // Example: requested 3 with 0 held grants 1; with 1 held it grants 0, and with 2 held
            // Max clamps the negative result to 0.
            return Mathf.Min(requested, Mathf.Max(0, 1 - currentCount));
        }


        private static void InstallSurvivorTrophies()
        {
            // Fica na pasta de dados persistentes do jogador; não vai no zip de distribuição e não exige permissão de administrador.
            trophyPath = Path.Combine(Application.persistentDataPath, "AiQueOdio", "survivor-trophies.json");
            // The message type is registered here, before any progress is sent.
            NetworkingAPI.RegisterMessageType<TrophyProgressMessage>();
            // Resetting both when a run starts and when it is destroyed keeps progress from one
            // run out of the next.
            Run.onRunStartGlobal += ResetTrophyRun;
            Run.onRunDestroyGlobal += ResetTrophyRun;
            Stage.onStageStartGlobal += TrackTrophyStage;
            Run.onServerGameOver += FinishTrophyRun;
            RoR2Application.onUpdate += UpdateTrophySync;
            On.RoR2.UI.SurvivorIconController.Update += UpdateSurvivorTrophy;
        }

        private static void RemoveSurvivorTrophies()
        {
            Run.onRunStartGlobal -= ResetTrophyRun;
            Run.onRunDestroyGlobal -= ResetTrophyRun;
            Stage.onStageStartGlobal -= TrackTrophyStage;
            Run.onServerGameOver -= FinishTrophyRun;
            RoR2Application.onUpdate -= UpdateTrophySync;
            On.RoR2.UI.SurvivorIconController.Update -= UpdateSurvivorTrophy;
            // Frames already added to survivor icons are destroyed together with their visual
            // root.
            foreach (SurvivorTrophyFrame frame in UnityEngine.Object.FindObjectsOfType<SurvivorTrophyFrame>())
            {
                if (frame.root != null) { UnityEngine.Object.Destroy(frame.root); }
                UnityEngine.Object.Destroy(frame);
            }
            // The run parameter is unused, so a null call clears all progress.
            ResetTrophyRun(null);
        }

        private static void ResetTrophyRun(Run run)
        {
            TrophyParticipants.Clear();
            trophyMask = trophyStage = 0;
            trophyStarted = trophyQualified = false;
            nextTrophySync = 0f;
        }
        /// <summary>
        /// Only scenes of type Stage count, so the bazaar and other non-stage scenes change
        /// nothing.
        /// </summary>
        private static void TrackTrophyStage(Stage stage)
        {
            if (!NetworkServer.active || !IsAiqueOdioRun(Run.instance) || stage.sceneDef == null ||
                stage.sceneDef.sceneType != SceneType.Stage)
            {
                return;
            }
            if (!trophyStarted)
            {
                trophyStarted = true;
                // The first counted stage captures the starting artifact mask.
                trophyMask = GetNailArtifactMask();
            }
            trophyMask &= GetNailArtifactMask(); // Nunca aceita uma máscara superior à disponível de fato.
            // stageClearCount + 1 is the stage being entered; Max keeps the highest stage reached.
            // Example: 8 clears give stage 9, which qualifies.
            trophyStage = Math.Max(trophyStage, Run.instance.stageClearCount + 1);
            if (trophyStage >= 9) { trophyQualified = true; }
            SendTrophyProgress();
        }

        private static void FinishTrophyRun(Run run, GameEndingDef ending)
        {
            if (!IsAiqueOdioRun(run) || !trophyStarted) { return; }
            // These two endings qualify a run whatever stage it reached; other endings still send
            // progress, keeping any qualification already earned by stage.
            if (ending == RoR2Content.GameEndings.MainEnding || ending == RoR2Content.GameEndings.ObliterationEnding)
            { trophyQualified = true; }
            SendTrophyProgress();
        }

        private static void UpdateTrophySync()
        {
            // Runs every frame, but only on the server during a started run of this plugin.
            if (!NetworkServer.active || !trophyStarted || !IsAiqueOdioRun(Run.instance)) { return; }
            // The mask is narrowed on every frame, so a bit that drops even briefly is lost for
            // the rest of the run.
            trophyMask &= GetNailArtifactMask();
            if (Time.unscaledTime < nextTrophySync) { return; }
            // After a reset nextTrophySync is 0, so the first frame sends at once; later sends are
            // 3 s of unscaled time apart.
            nextTrophySync = Time.unscaledTime + 3f;
            SendTrophyProgress();
        }

        private static void SendTrophyProgress()
        {
            if (!NetworkServer.active || Run.instance == null) { return; }
            trophyMask &= GetNailArtifactMask();
            // runId ties each message to this run's netId, so receivers drop messages from another
            // run.
            TrophyProgressMessage message = new TrophyProgressMessage
            { runId = Run.instance.netId.Value, mask = trophyMask, stage = trophyStage, qualified = trophyQualified };
            // Applied locally first because the host's own local users also earn trophies; then it
            // is sent to clients.
            ReceiveTrophyProgress(message);
            // A send failure is only logged; the next 3-second tick tries again.
            try { message.Send(NetworkDestination.Clients); }
            catch (Exception exception) { Log.Warning("[AiQueOdio] Aguardando conexão para sincronizar troféus: " + exception.Message); }
        }

        internal static void ReceiveTrophyProgress(TrophyProgressMessage message)
        {
            // Rejects messages from another run, stages below 1 and masks outside 0–31, which is
            // the range of five bits.
            if (!IsAiqueOdioRun(Run.instance) || Run.instance.netId.Value != message.runId ||
                message.stage < 1 || message.mask < 0 || message.mask > 31)
            { return; }
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                // Only local users with a saveable profile who take part in the run are
                // considered.
                if (user.userProfile == null || user.currentNetworkUser == null || !user.currentNetworkUser.isParticipating)
                { continue; }
                SurvivorTrophyRecord participant;
                if (!TrophyParticipants.TryGetValue(user, out participant))
                {
                    // A user is registered only from a stage-1 message, so a user first seen later
                    // in the run is never tracked.
                    if (message.stage != 1) { continue; }
                    // The survivor is fixed from the preference at registration time and stored by
                    // its cachedName.
                    SurvivorDef survivor = user.currentNetworkUser.GetSurvivorPreference();
                    string profile = TrophyProfileKey(user.userProfile);
                    if (survivor == null || profile == null) { continue; }
                    participant = new SurvivorTrophyRecord { profile = profile, survivor = survivor.cachedName };
                    TrophyParticipants.Add(user, participant);
                }
                // Qualified progress is saved on every repeated message, but SaveTrophy writes
                // only when the result improves the stored one.
                if (message.qualified)
                { SaveTrophy(participant.profile, participant.survivor, TrophyRules.Medal(message.mask), message.stage); }
            }
        }
        // Chave estável do perfil, sem gravar o nome no save local nem enviar identificador pela rede.
        private static string TrophyProfileKey(UserProfile profile)
        {
            // Profiles that cannot be saved or have no file name get no key, so no trophy is
            // recorded or shown for them.
            if (profile == null || !profile.canSave || string.IsNullOrEmpty(profile.fileName)) { return null; }
            // The key is cached per profile and recomputed only when the profile's file name
            // changes.
            TrophyProfileKeyCache cache = TrophyProfileKeys.GetValue(profile, _ => new TrophyProfileKeyCache());
            if (cache.fileName == profile.fileName) { return cache.key; }
            using (SHA256 sha = SHA256.Create())
            {
                // Stores the SHA-256 of the UTF-8 file name as 64 uppercase hex characters, so the
                // file name itself is never written.
                cache.key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(profile.fileName))).Replace("-", string.Empty);
                cache.fileName = profile.fileName;
                return cache.key;
            }
        }

        // JsonUtility simples: sem serializador/DLL externa, BOM nem dependência de framework antigo.
        private static void LoadTrophies()
        {
            // Loads at most once. After a failure trophyFile stays null and trophyReadFailed stays
            // set for the session, so the unreadable file is never overwritten.
            if (trophyFile != null || trophyReadFailed) { return; }
            try
            {
                // A missing file starts a new SurvivorTrophyFile, which must pass the same checks
                // below.
                trophyFile = File.Exists(trophyPath)
                    ? JsonUtility.FromJson<SurvivorTrophyFile>(File.ReadAllText(trophyPath))
                    : new SurvivorTrophyFile();
                // Versions 1 to 3 are accepted; one invalid record rejects the whole file.
                if (trophyFile == null || trophyFile.version < 1 || trophyFile.version > 3 ||
                    trophyFile.records == null)
                { throw new InvalidDataException("Formato de troféus inválido."); }
                foreach (SurvivorTrophyRecord record in trophyFile.records)
                {
                    if (record == null || string.IsNullOrEmpty(record.profile) || string.IsNullOrEmpty(record.survivor) ||
                        record.medal < 0 || record.medal > 3 || record.stage < 1)
                    { throw new InvalidDataException("Registro de troféu inválido."); }
                }
                if (trophyFile.version >= 3) { return; }
                // Version 1 and 2 medals are converted with TrophyRules.MigrateMedal, and the
                // version is raised in memory only.
                foreach (SurvivorTrophyRecord record in trophyFile.records)
                { record.medal = TrophyRules.MigrateMedal(record.medal, trophyFile.version); }
                trophyFile.version = 3; // A próxima gravação reescreve o mesmo arquivo já migrado.
            }
            catch (Exception exception)
            {
                trophyReadFailed = true;
                trophyFile = null;
                Log.Error("[AiQueOdio] Troféus preservados sem sobrescrever o arquivo ilegível: " + exception.Message);
            }
        }

        private static void SaveTrophy(string profile, string survivor, int medal, int stage)
        {
            LoadTrophies();
            if (trophyReadFailed) { return; }
            // Each profile and survivor pair keeps one record.
            SurvivorTrophyRecord old = trophyFile.records.Find(r => r.profile == profile &&
                r.survivor == survivor);
            // Nothing is written unless TrophyRules.Improves says the new medal and stage beat the
            // stored ones; a missing record counts as medal 0, stage 0.
            if (!TrophyRules.Improves(old == null ? 0 : old.medal, old == null ? 0 : old.stage, medal, stage)) { return; }
            int previousMedal = old == null ? 0 : old.medal;
            int previousStage = old == null ? 0 : old.stage;
            bool isNew = old == null;
            if (isNew) { old = new SurvivorTrophyRecord { profile = profile, survivor = survivor }; trophyFile.records.Add(old); }
            // The record is updated in memory before writing, and the catch block undoes that if
            // the write fails.
            old.medal = medal; old.stage = stage;
            try
            {
                // Evita arquivo parcial: completa um .tmp e publica pelo Replace/Move atômico quando possível.
                Directory.CreateDirectory(Path.GetDirectoryName(trophyPath));
                string temporary = trophyPath + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(trophyFile, true));
                // File.Replace keeps the previous file as .bak; when no file exists yet, the
                // temporary file is moved into place.
                if (File.Exists(trophyPath)) { File.Replace(temporary, trophyPath, trophyPath + ".bak"); }
                else { File.Move(temporary, trophyPath); }
                Log.Info(string.Format("[AiQueOdio] Troféu salvo: {0}, medalha {1}, fase {2}.", survivor, medal, stage));
            }
            catch (Exception exception)
            {
                // Rolling back keeps memory in line with what is on disk, so a later save can try
                // the same improvement again.
                if (isNew) { trophyFile.records.Remove(old); }
                else { old.medal = previousMedal; old.stage = previousStage; }
                Log.Error("[AiQueOdio] Falha ao salvar troféu: " + exception.Message);
            }
        }


        private static void UpdateSurvivorTrophy(On.RoR2.UI.SurvivorIconController.orig_Update orig, SurvivorIconController icon)
        {
            // The original update always runs first; the trophy frame is only layered on top.
            orig(icon);
            SurvivorTrophyFrame frame = icon.GetComponent<SurvivorTrophyFrame>();
            // Outside the lobby, or when the chosen difficulty is not this plugin's, the frame is
            // hidden and its timer cleared, so it refreshes at once when shown again.
            if (PreGameController.instance == null || PreGameController.instance.readOnlyRuleBook.FindDifficulty() != difficultyIndex)
            {
                if (frame?.root != null) { frame.root.SetActive(false); }
                if (frame != null) { frame.refreshAt = 0f; }
                return;
            }
            if (frame == null) { frame = icon.gameObject.AddComponent<SurvivorTrophyFrame>(); }
            // Update roda a cada quadro: consulte o save no máximo a cada 0,25 s.
            if (Time.unscaledTime < frame.refreshAt) { return; }
            frame.refreshAt = Time.unscaledTime + 0.25f;
            // The local user comes from the icon's event system; with a single local user it falls
            // back to that user.
            LocalUser user = icon.GetComponentInParent<MPEventSystemLocator>()?.eventSystem?.localUser;
            if (user == null && LocalUserManager.readOnlyLocalUsersList.Count == 1) { user = LocalUserManager.readOnlyLocalUsersList[0]; }
            string key = TrophyProfileKey(user?.userProfile);
            LoadTrophies();
            // The lookup matches the hashed profile key and the survivor's cachedName; if loading
            // failed, trophyFile is null and no frame appears.
            SurvivorTrophyRecord record = key == null || icon.survivorDef == null ? null :
                trophyFile?.records.Find(r => r.profile == key && r.survivor == icon.survivorDef.cachedName);
            // Only medals 1 to 3 are shown; any other value hides an existing frame.
            if (record == null || record.medal < 1 || record.medal > 3)
            { if (frame?.root != null) { frame.root.SetActive(false); } return; }
            // The frame's visuals are built lazily on first display; if CreateTrophyFrame returns
            // null, nothing is shown on this refresh.
            if (frame.root == null && CreateTrophyFrame(icon, frame) == null) { return; }
            frame.root.SetActive(true);
            // Medals 3, 2 and 1 get gold, silver and bronze tones, and the stage number uses the
            // same color.
            Color color = record.medal == 3 ? new Color(1f, 0.79f, 0.2f) : record.medal == 2 ?
                new Color(0.82f, 0.87f, 0.94f) : new Color(0.8f, 0.46f, 0.23f);
            foreach (Image edge in frame.edges) { edge.color = color; }
            frame.stageText.color = color; frame.stageText.text = record.stage.ToString();
        }
    }
}
