// Faz o papel do jogo (stand-in em stubs/): carrega o plug-in, inicia uma partida "AI, QUE ÓDIO!!!"
// com os cinco Esmaltes, passa nove fases com o tempo correndo e mostra o que o plug-in fez.
using System;
using System.IO;
using System.Linq;
using AiqueOdio;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

// Points the save folder at a temporary directory, and the trophy file printed at the end is
// looked up under this same path.
Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "aiqueodio-example");
// With both flags on, the process acts as the host, which the stub NetworkingAPI.Send needs for
// messages bound either to Clients or to the Server.
NetworkServer.active = NetworkClient.active = true;
// LoadPlugin reads the type's [BepInPlugin] attribute and throws ArgumentException without it. It
// then adds the plugin as a component on a new GameObject.
Chainloader.LoadPlugin(typeof(AiqueOdioPlugin));
RoR2Application.OnLoad();

// Picks the difficulty by its name token. First throws if no registered difficulty carries that
// token.
var (difficulty, difficultyDef) = DifficultyAPI.difficultyDefinitions.First(pair => pair.Value.nameToken == "AIQUEODIO_NAME");
Console.WriteLine($"Dificuldade: {Language.GetString(difficultyDef.nameToken)} (índice {(int)difficulty}, escalonamento {difficultyDef.scalingValue})");
// The same five names are listed here and enabled on the run below.
string[] polishes = { "ESMALTE_PINK", "ESMALTE_ROSA", "ESMALTE_ROXO", "ESMALTE_PRETO", "ESMALTE_AZUL" };
Console.WriteLine("Artefatos: " + string.Join(", ", polishes.Select(name => Language.GetString(ArtifactCatalog.FindArtifactDef(name).nameToken))));

var player = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
player.teamIndex = TeamIndex.Player;
player.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
var user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
user.userName = "Jogadora";
// Linking the user to this master makes SpawnBody mark the player's body as player-controlled.
user.master = player;
user.survivorPreference = SurvivorCatalog.FindSurvivorDef("Commando");
LocalUserManager.AddUser(new LocalUser { currentNetworkUser = user, userProfile = new UserProfile { fileName = "perfil-exemplo" } });

var run = new GameObject("Run").AddComponent<Run>();
run.selectedDifficulty = difficulty;
run.seed = 42;
foreach (string name in polishes)
    RunArtifactManager.instance.SetArtifactEnabledServer(ArtifactCatalog.FindArtifactDef(name), true);
run.Start();

CharacterMaster monster = null;
// Nine stages that repeat a three-scene loop, with moon2 as the last.
string[] scenes = { "golemplains", "blackbeach", "goolake", "golemplains", "blackbeach", "goolake", "golemplains", "blackbeach", "moon2" };
foreach (string scene in scenes)
{
    run.AdvanceStage(SceneCatalog.GetSceneDefFromSceneName(scene));
    player.SpawnBody(Vector3.zero, Quaternion.identity);
    // The Lemurian is spawned only on the first stage and then kept. The final listing therefore
    // shows what that single monster gathered over all nine stages.
    if (monster == null)
    {
        monster = new GameObject("LemurianMaster").AddComponent<CharacterMaster>();
        monster.teamIndex = TeamIndex.Monster;
        monster.bodyPrefab = BodyCatalog.FindBodyPrefab("LemurianBody");
        monster.SpawnBody(new Vector3(10f, 0f, 0f), Quaternion.identity);
    }
    // The player gets one Syringe per stage, nine in all.
    player.inventory.GiveItemPermanent(RoR2Content.Items.Syringe.itemIndex, 1);
    // 300 steps of 0.1 s simulate 30 seconds of play per stage.
    for (int frame = 0; frame < 300; frame++)
        RoR2Application.Step(0.1f);
    Console.WriteLine($"Fase {run.stageClearCount + 1} ({scene}): {run.GetRunStopwatch():0}s de partida.");
}
// MainEnding is defined as a win.
run.BeginGameOver(RoR2Content.GameEndings.MainEnding);

// Lists every item whose effective count on the monster is above zero, with its translated name
// and count.
Console.WriteLine("Itens do Lemurian da fase 1: " + string.Join(", ", ItemCatalog.allItemDefs
    .Where(item => monster.inventory.GetItemCountEffective(item) > 0)
    .Select(item => $"{Language.GetString(item.nameToken)} ×{monster.inventory.GetItemCountEffective(item)}")));
Console.WriteLine("Tônico permanente: " + monster.GetBody().HasBuff(RoR2Content.Buffs.TonicBuff));
Console.WriteLine("Chat:");
foreach (string line in Chat.readOnlyLog)
    Console.WriteLine("  " + line);
// Prints "nenhum" when the plug-in wrote no trophy file.
string trophies = Path.Combine(Application.persistentDataPath, "AiQueOdio", "survivor-trophies.json");
Console.WriteLine("Troféus: " + (File.Exists(trophies) ? File.ReadAllText(trophies) : "nenhum"));
UnityEngine.Object.Destroy(run.gameObject);
return 0;
