/*
 * Hosts a headless game for the tests and gives them helpers for runs, stages, players and
 * monsters. The static constructor loads the plug-in and the game once per process, so every test
 * shares one plug-in instance and one set of catalogs. Parallel tests are turned off because that
 * state and Run.instance are global.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AiqueOdio.Tests;

// Plays the game's part for the tests: loads the plug-in once, then starts runs, stages, players and monsters.
internal static class GameHost
{
    /// <summary>
    /// Kept so tests can disable and re-enable the plug-in.
    /// </summary>
    internal static readonly AiqueOdioPlugin Plugin;
    /// <summary>
    /// Looked up by name token because the index is assigned at registration.
    /// </summary>
    internal static readonly DifficultyIndex Difficulty;
    /// <summary>
    /// The five artifact names the tests check for registration and text.
    /// </summary>
    internal static readonly string[] Polishes = { "ESMALTE_PINK", "ESMALTE_ROSA", "ESMALTE_ROXO", "ESMALTE_PRETO", "ESMALTE_AZUL" };

    static GameHost()
    {
        // A per-process folder keeps saved data apart from a player's own and from other test
        // processes.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "aiqueodio-tests-" + System.Environment.ProcessId);
        // With both flags on, this process acts as host and client at once, so server and client
        // code both run.
        NetworkServer.active = NetworkClient.active = true;
        Plugin = (AiqueOdioPlugin)Chainloader.LoadPlugin(typeof(AiqueOdioPlugin));
        RoR2Application.OnLoad();
        Difficulty = DifficultyAPI.difficultyDefinitions.First(pair => pair.Value.nameToken == "AIQUEODIO_NAME").Key;
    }

    // Ends the previous run and clears what it left, then starts a run with the given nail polishes.
    internal static Run StartRun(bool aiqueOdio = true, params string[] polishes)
    {
        // Reset because a test may turn the server off and fail before putting it back.
        NetworkServer.active = NetworkClient.active = true;
        Time.timeScale = 1f;
        // Clearing the previous run, masters, users and chat lets single-panel and chat-count
        // checks start from nothing.
        if (Run.instance != null) Object.Destroy(Run.instance.gameObject);
        foreach (var master in Object.FindObjectsOfType<CharacterMaster>()) Object.Destroy(master.gameObject);
        foreach (var user in Object.FindObjectsOfType<NetworkUser>()) Object.Destroy(user.gameObject);
        LocalUserManager.ClearUsers();
        Chat.Clear();
        var run = new GameObject("Run").AddComponent<Run>();
        run.selectedDifficulty = aiqueOdio ? Difficulty : DifficultyIndex.Normal;
        // Fixed seed, so item order repeats; some tests rely on which item comes at a given step.
        run.seed = 7;
        // Enabled before Start, so the run begins with them on.
        foreach (var name in polishes) RunArtifactManager.instance.SetArtifactEnabledServer(Artifact(name), true);
        run.Start();
        return run;
    }

    internal static ArtifactDef Artifact(string name) => ArtifactCatalog.FindArtifactDef(name);

    internal static Stage Advance(string scene = "golemplains")
    {
        Run.instance.AdvanceStage(SceneCatalog.GetSceneDefFromSceneName(scene));
        return Stage.instance;
    }

    internal static void Step(float seconds, float deltaTime = 0.1f)
    {
        // Steps in fixed increments; the 1e-4 margin keeps float drift from adding a step, so 0.75
        // s at 0.25 s runs exactly three steps.
        for (float time = 0f; time < seconds - 1e-4f; time += deltaTime) RoR2Application.Step(deltaTime);
    }

    internal static CharacterMaster Spawn(TeamIndex team, string body = "LemurianBody")
    {
        // The master is named after the body, so LemurianBody gives LemurianMaster.
        var master = new GameObject(body.Replace("Body", "Master")).AddComponent<CharacterMaster>();
        master.teamIndex = team;
        master.bodyPrefab = BodyCatalog.FindBodyPrefab(body);
        master.SpawnBody(Vector3.zero, Quaternion.identity);
        return master;
    }

    // A participating player with a spawned Commando; local users also get a profile.
    internal static NetworkUser AddPlayer(string name = "Jogadora", bool local = true)
    {
        var user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
        user.userName = name;
        user.master = Spawn(TeamIndex.Player, "CommandoBody");
        user.survivorPreference = SurvivorCatalog.FindSurvivorDef("Commando");
        if (local) LocalUserManager.AddUser(new LocalUser { currentNetworkUser = user, userProfile = new UserProfile { fileName = name + "-profile" } });
        return user;
    }

    internal static int Count(Inventory inventory, ItemDef item) => inventory.GetItemCountEffective(item);
}
