/*
 * Exercises the plug-in's stage-start pause, its Command Queue hooks and its survivor trophy
 * records on top of the GameHost helpers. The static helpers reset shared state before or after
 * each fact. Queue adds or removes Command Queue and re-enables the plug-in, and Trophies clears
 * the plug-in's cached trophy fields and rewrites the save file. Play drives a run to an ending,
 * and Saved reads back the single stored record. Each fact then steps game time and asserts on
 * pause state, injected tooltips, saved medals or character-select frames. Finally blocks restore
 * the file, Command Queue and time scale so later facts start from the same state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using CommandQueue;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;
using static AiqueOdio.Tests.GameHost;
using static RoR2.RoR2Content.GameEndings;

namespace AiqueOdio.Tests;

public class PauseTrophyTests
{
    /// <summary>
    /// Shared save path that the plug-in writes and the tests delete or seed directly, so every
    /// fact touching it resets it in a finally block.
    /// </summary>
    static readonly string Saves = Application.persistentDataPath + "/AiQueOdio/survivor-trophies.json";
    /// <summary>
    /// Reaches private static and instance members, and nested types, of the plug-in and Command
    /// Queue.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Saved requires every stored record to carry exactly this profile value.
    /// </summary>
    const string Key = "5B0B1F38CCE9699ADE5BCBA222A5E054E27F281BE1F60A887A186643697496F3"; // SHA-256 of "Jogadora-profile"

    /// <summary>
    /// The handler is never detached, so each list only gathers messages logged after its own call,
    /// plus everything later in the process.
    /// </summary>
    static List<string> Logs() { var logs = new List<string>(); Log.Source.LogEvent += (_, e) => logs.Add(e.Data + ""); return logs; }

    // The host already ran RoR2Application's load: the plug-in, enabled again, must hook Command Queue by itself.
    static void Queue(bool loaded)
    {
        // Removing the entry by its GUID is what makes the plug-in see Command Queue as absent on
        // the next enable.
        if (loaded) Chainloader.LoadPlugin(typeof(CommandQueuePlugin));
        else Chainloader.PluginInfos.Remove("com.kuberoot.commandqueue");
        // The off-on pair runs Unity's OnDisable then OnEnable, so the plug-in's enable-time setup
        // reruns against the chainloader state just chosen.
        Plugin.enabled = false; Plugin.enabled = true;
    }

    static void Trophies(string text)
    {
        // Clears the plug-in's private static file cache and read-failure flag, so the next access
        // reads the disk afresh instead of reusing a state left by an earlier fact.
        foreach (var (f, v) in new[] { ("trophyFile", (object)null), ("trophyReadFailed", false) }) typeof(AiqueOdioPlugin).GetField(f, Hidden).SetValue(null, v);
        // Null text leaves no save file at all, which is how facts start and end clean.
        Directory.CreateDirectory(Path.GetDirectoryName(Saves)); File.Delete(Saves);
        if (text != null) File.WriteAllText(Saves, text);
    }

    static void Play(int stages, GameEndingDef ending, int polishes)
    {
        // Only the first polishes entries of the host's polish list are enabled, so a lower count
        // yields a weaker run.
        StartRun(true, Polishes.Take(polishes).ToArray()); AddPlayer();
        while (stages-- > 0) Advance();
        // Ending the run is the step after which Saved finds the updated record.
        Run.instance.BeginGameOver(ending);
    }

    static (int, int) Saved()
    {
        // Single throws unless the file holds exactly one record, so a second player or survivor
        // being saved fails the test.
        var record = JsonUtility.FromJson<SurvivorTrophyFile>(File.ReadAllText(Saves)).records.Single();
        Assert.Equal((Key, "Commando"), (record.profile, record.survivor));
        return (record.medal, record.stage);
    }

    [Fact]
    public void StageStartPausesOnceEveryHudIsReadyAndOpensTheQueueTab()
    {
        var run = StartRun(); AddPlayer();
        var friend = AddPlayer("Amiga", false);
        var logs = Logs(); Queue(true);
        var pause = new GameObject("Pause").AddComponent<PauseStopController>();
        var hud = HUD.Create(LocalUserManager.readOnlyLocalUsersList[0], new GameObject("Rig").AddComponent<CameraRigController>());
        var queue = hud.scoreboardPanel.AddComponent<UIManager>();
        // A non-zero otherRun shifts the run id; cleared and scene must also match the current
        // stage for the friend's confirmation to count.
        void Ready(uint otherRun, int cleared, int scene) =>
            new StagePauseReadyMessage { runId = run.netId.Value + otherRun, userId = friend.netId.Value, stagesCleared = cleared, sceneIndex = scene }.Send(NetworkDestination.Server);
        try
        {
            // With the local main UI panel hidden, only the friend's confirmation arrives, so
            // after 31 s the game is still not paused and the log reports one of two.
            hud.mainUIPanel.SetActive(false);
            Advance("golemplains");
            Ready(0, 0, 0);
            Step(31f, 1f); Assert.False(pause.isPaused);
            Assert.Contains(logs, l => l.EndsWith("Confirmações: 1/2"));
            hud.mainUIPanel.SetActive(true);
            Advance("blackbeach");
            // Each message mismatches one field: run id, stages cleared, scene index. None of them
            // may trigger the pause.
            Ready(1, 1, 1); Ready(0, 0, 1); Ready(0, 1, 0);
            Step(1f); Assert.False(pause.isPaused);
            // The fully matching confirmation pauses within 0.3 s, with multiplayer pause allowed.
            Ready(0, 1, 1); Step(0.3f);
            Assert.True(pause.isPaused && pause.allowMultiplayerPause);
            Assert.Contains("Ai Que Ódio — stage start paused the game.", Chat.readOnlyLog);
            Assert.True(queue.queueContainer.activeInHierarchy);
            hud.scoreboardPanel.SetActive(false);
            // Opening and closing the pause screen must keep the game paused and must not reopen
            // the hidden scoreboard.
            PauseManager.TogglePauseScreen(); PauseManager.TogglePauseScreen();
            Step(0.3f); Assert.True(pause.isPaused && !hud.scoreboardPanel.activeSelf);
            // Destroying the run withdraws the multiplayer pause permission.
            Object.Destroy(run.gameObject); Assert.False(pause.allowMultiplayerPause);
        }
        finally { Object.Destroy(pause.gameObject); Object.Destroy(hud.gameObject); Time.timeScale = 1f; Queue(false); }
    }

    [Fact]
    public void CommandQueueSelectionButtonsGetItemTooltipsInAiQueOdioRuns()
    {
        StartRun(false);
        var (logs, scoreboard) = (Logs(), new GameObject("Scoreboard"));
        try
        {
            // Without Command Queue nothing is logged; after loading it, the plug-in hooks the
            // queue's nested CreateQueue method.
            Queue(false); Assert.Empty(logs); Queue(true);
            var body = ILHookEndpoints.Last(typeof(UIManager).GetNestedTypes(Hidden).SelectMany(t => t.GetMethods(Hidden)).Single(m => m.Name.Contains("CreateQueue"))).Body.Instructions;
            // Each delegate injected by the IL hook appears as a call whose operand mentions
            // InvokeDelegate.
            var calls = body.Where(i => $"{i.Operand}".Contains("InvokeDelegate")).ToList();
            // The early return branches to the shared ret: that path must pass through the injected call too.
            Assert.DoesNotContain(body, i => i.Operand is Instruction target && target.OpCode == OpCodes.Ret);
            // Rewritten IL is not run by the stand-in: play the injected call with the button and PickupDef it loads.
            Assert.All(calls, c => Assert.Equal("ldarg.2 RoR2.PickupDef", $"{c.Previous.Previous.Previous.OpCode} {((VariableDefinition)c.Previous.Previous.Operand).VariableType}"));
            // The instruction before the call loads the delegate's index into ILCursor.Delegates,
            // so the test can invoke it directly.
            var inject = (System.Action<MPButton, PickupDef>)ILCursor.Delegates[(int)calls[0].Previous.Operand];
            var buttons = scoreboard.AddComponent<UIManager>().queueContainer.GetComponentsInChildren<MPButton>(true);
            // Button i is paired with the pickup of item index i.
            void Press(int i) => inject(buttons[i], PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex((ItemIndex)i)));
            // In a run started with false, the injected call adds no tooltip.
            Press(1); Assert.Null(buttons[1].GetComponent<TooltipProvider>());
            StartRun();
            // A tooltip already on button 0 must keep its own body token after Press.
            buttons[0].gameObject.AddComponent<TooltipProvider>().bodyToken = "CQ_OWN";
            Press(0); Press(1);
            var (item, tip) = (ItemCatalog.GetItemDef((ItemIndex)1), buttons[1].GetComponent<TooltipProvider>());
            Assert.Equal((item.nameToken, item.descriptionToken, "CQ_OWN"), (tip.titleToken, tip.bodyToken, buttons[0].GetComponent<TooltipProvider>().bodyToken));
        }
        finally { Object.Destroy(scoreboard); Queue(false); }
    }

    [Fact]
    public void PlayersFromStageOneEarnTheMedalOfPolishesKeptAllRun()
    {
        StartRun(true, Polishes); Trophies(null); AddPlayer();
        try
        {
            // A player joining after stage 1 must earn nothing, which Saved's single-record check
            // enforces.
            for (int stage = 1; stage <= 10; stage++)
            {
                Advance();
                if (stage == 1) AddPlayer("Tarde");
                // Turning the blue polish off on stage 3 means not every polish was kept all run,
                // which lowers the earned medal to 2.
                RunArtifactManager.instance.SetArtifactEnabledServer(Artifact("ESMALTE_AZUL"), stage != 3);
                // The save appears only from stage 9 on.
                Assert.Equal(stage >= 9, File.Exists(Saves));
            }
            Assert.Equal((2, 10), Saved());
            // No temporary file may be left beside the save after writing.
            Assert.False(File.Exists(Saves + ".tmp"));
            // Medal 3 after one stage replaces medal 2 at stage 10, so a better medal outranks the
            // stage reached.
            Play(1, MainEnding, 5); Assert.Equal((3, 1), Saved());
            Play(2, ObliterationEnding, 5); Assert.Equal((3, 2), Saved());
            // With four polishes the medal is lower, so reaching stage 3 still leaves (3, 2).
            Play(3, ObliterationEnding, 4); Assert.Equal((3, 2), Saved());
        }
        finally { Trophies(null); }
    }

    [Fact]
    public void UnreadableOrInvalidTrophyFilesAreNeverOverwritten()
    {
        StartRun();
        // Malformed JSON, a version-only object and a record with empty fields must each stay byte
        // for byte after the run ends.
        foreach (var text in new[] { "{oops", "{'version':4}", "{'records':[{}]}" })
            try { Trophies(text); Play(1, ObliterationEnding, 5); Assert.Equal(text, File.ReadAllText(Saves)); }
            finally { Trophies(null); }
    }

    [Fact]
    public void CharacterSelectShowsTheMigratedMedalOnlyOnThisDifficulty()
    {
        StartRun(); AddPlayer();
        // A version 2 file, which the plug-in migrates on read.
        Trophies("{'version':2,'records':[{'profile':'" + Key + "','survivor':'Commando','medal':3,'stage':7}]}");
        var rules = new GameObject("PreGame").AddComponent<PreGameController>().readOnlyRuleBook;
        rules.difficulty = Difficulty;
        var icons = new[] { "Commando", "Huntress" }.Select(name => new GameObject(name).AddComponent<SurvivorIconController>()).ToArray();
        foreach (var icon in icons) icon.survivorDef = SurvivorCatalog.FindSurvivorDef(icon.name);
        try
        {
            Step(0.3f);
            var frame = icons[0].GetComponent<SurvivorTrophyFrame>();
            Assert.Equal((true, "7"), (frame.root.activeSelf, frame.stageText.text));
            // Every frame edge shares one expected tint.
            Assert.All(frame.edges, e => Assert.Equal(new Color(0.82f, 0.87f, 0.94f), e.color));
            // Huntress has no record, so its frame never builds a root.
            Assert.Null(icons[1].GetComponent<SurvivorTrophyFrame>().root);
            // The frame is shown only on the host's Difficulty; switching to Normal hides it
            // within 0.1 s.
            rules.difficulty = DifficultyIndex.Normal; Step(0.1f);
            Assert.False(frame.root.activeSelf);
        }
        finally { Object.Destroy(PreGameController.instance.gameObject); foreach (var icon in icons) Object.Destroy(icon.gameObject); Trophies(null); }
    }

    [Theory]
    [InlineData(0b00011, 0, 1, 0, 0, 0, 9, false)]
    [InlineData(0b00111, 1, 3, 1, 1, 1, 1, false)]
    [InlineData(0b10111, 2, 1, 0, 1, 30, 1, true)]
    [InlineData(0b111111, 3, 2, 2, 3, 9, 10, true)]
    public void TrophyRulesGiveMedalsKeepBetterRecordsAndMigrate(int mask, int medal, int version, int migrated, int oldMedal, int oldStage, int stage, bool better)
    {
        // Masks map to medals: 0b00011 gives 0, 0b00111 gives 1, 0b10111 gives 2 and 0b111111
        // gives 3.
        Assert.Equal(medal, TrophyRules.Medal(mask));
        // Old (1, 30) against new (2, 1) improves, and old (3, 9) against (3, 10) improves. Old
        // (1, 1) against an equal (1, 1) does not, nor old (0, 0) against (0, 9).
        Assert.Equal(better, TrophyRules.Improves(oldMedal, oldStage, medal, stage));
        // Medal 3 from version 2 becomes 2 and medal 2 from version 1 becomes 0. Medal 0 from
        // version 1 stays 0, and medal 1 from version 3 stays 1.
        Assert.Equal(migrated, TrophyRules.MigrateMedal(medal, version));
    }
}
