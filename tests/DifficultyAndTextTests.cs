/*
 * Checks the AI QUE ÓDIO difficulty definition and the plug-in's text as rendered through the
 * game's Language and Chat. Language.currentLanguageName is process-wide, so each test that
 * switches it puts English back in finally, because later tests compare English strings. Runs are
 * started through GameHost, which also clears the chat log, so checks on the single or last chat
 * line see only this test's messages.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace AiqueOdio.Tests;

public class DifficultyAndTextTests
{
    /// <summary>
    /// Switches the process-wide language and reads a token in it; callers must reset the language
    /// afterwards.
    /// </summary>
    static string In(string language, string token) { Language.currentLanguageName = language; return Language.GetString(token); }

    [Fact]
    public void DifficultyIsHardWithItsScalingAndTurnsCommandOnOnlyInItsRuns()
    {
        var def = DifficultyCatalog.GetDifficultyDef(GameHost.Difficulty);
        // One tuple, so a single failure shows all four fields.
        Assert.Equal((4f, "AIQUEODIO_NAME", "AIQUEODIO_DESCRIPTION", true), (def.scalingValue, def.nameToken, def.descriptionToken, def.countsAsHardMode));
        Assert.True((int)GameHost.Difficulty >= 3);
        Assert.NotNull(def.iconSprite);
        // Command is expected on in an AI QUE ÓDIO run and off again in the Normal run that
        // follows.
        GameHost.StartRun(true);
        Assert.True(RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Command));
        GameHost.StartRun(false);
        Assert.False(RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Command));
    }

    [Fact]
    public void EveryTokenReadsEnglishByDefaultAndPortugueseInPtBr()
    {
        GameHost.StartRun(true);
        // Name and description tokens for each artifact in GameHost.Polishes, plus the fixed
        // AIQUEODIO_ tokens.
        var tokens = GameHost.Polishes.SelectMany(p => new[] { p + "_NAME", p + "_DESCRIPTION" }).Concat(new[] { "NAME", "DESCRIPTION", "TONIC_DISPLAY_NAME",
            "TONIC_DISPLAY_DESCRIPTION", "MONSTER_ITEM_RECEIVED", "MONSTER_ITEMS_RECEIVED", "MONSTER_TONIC_RECEIVED", "STAGE_PAUSE_ACTOR", "DEATH_QUOTE_0",
            "DEATH_QUOTE_1", "DEATH_QUOTE_2", "DEATH_QUOTE_3" }.Select(t => "AIQUEODIO_" + t));
        var scaling = DifficultyCatalog.GetDifficultyDef(GameHost.Difficulty).scalingValue;
        // Shows scaling relative to 2 with no decimals: 4 gives (4 / 2 − 1) × 100 = +100%.
        string Percent(float value) => $"+{(value / 2f - 1f) * 100f:0}%";
        try
        {
            foreach (var token in tokens)
            {
                // French is a language the plug-in is expected to leave untranslated, so the
                // lookup must fall back to English text that differs from the raw token and equals
                // en; only the name reads the same in pt-BR.
                var english = In("fr", token);
                Assert.NotEqual(token, english);
                Assert.Equal(english, In("en", token));
                Assert.Equal(token == "AIQUEODIO_NAME", english == In("pt-BR", token));
            }
            // Expected percentages come from the live scaling and BlueArtifactScaling.Bonus, so
            // changing either carries into the expected text; the blue text runs from the base
            // value to base plus bonus.
            Assert.Contains($"Difficulty scaling: <style=cIsHealth>{Percent(scaling)}</style>", In("en", "AIQUEODIO_DESCRIPTION"));
            Assert.Contains($"Escalonamento: <style=cIsHealth>{Percent(scaling)}</style>", In("pt-BR", "AIQUEODIO_DESCRIPTION"));
            Assert.Contains($"from {Percent(scaling)} to {Percent(scaling + BlueArtifactScaling.Bonus)}.", In("en", "ESMALTE_AZUL_DESCRIPTION"));
            // The interval list is fixed text and reads the same in both languages except the word
            // for minimum.
            Assert.Contains("60, 58, 54, 48s... (minimum 15s)", In("en", "ESMALTE_PINK_DESCRIPTION"));
            Assert.Contains("60, 58, 54, 48s... (mínimo 15s)", In("pt-BR", "ESMALTE_PINK_DESCRIPTION"));
        }
        finally { Language.currentLanguageName = "en"; }
    }

    [Fact]
    public void MonsterChatLinesAreLocalizedOnEachClientAndOtherLinesKeepTheGameText()
    {
        // The first monster item arrives within 1.5 s, giving exactly one chat line in pt-BR;
        // [^_]+ rejects an item name left as an unresolved token.
        GameHost.StartRun(true, "ESMALTE_PINK");
        try
        {
            Language.currentLanguageName = "pt-BR";
            GameHost.Step(1.5f);
            Assert.Matches("^<color=#[0-9A-F]{6}>Os monstros receberam [^_]+\\.</color>$", Chat.readOnlyLog.Single());
            // One message object rendered in two languages shows the text is built when displayed,
            // not when sent.
            var line = new Chat.SimpleChatMessage { baseToken = "AIQUEODIO_MONSTER_ITEMS_RECEIVED", paramTokens = new[] { "#FFFFFF", "AIQUEODIO_TONIC_DISPLAY_NAME", "2" } };
            Assert.Equal("<color=#FFFFFF>Os monstros receberam Tônico Espinélio Permanente ×2.</color>", line.ConstructChatString());
            Language.currentLanguageName = "en";
            Assert.Equal("<color=#FFFFFF>The monsters received Permanent Spinel Tonic ×2.</color>", line.ConstructChatString());
            // A game token with parameters keeps the game's own text.
            Assert.Equal("Ana has died.", new Chat.SimpleChatMessage { baseToken = "PLAYER_DEATH_QUOTE_0", paramTokens = new[] { "Ana" } }.ConstructChatString());
        }
        finally { Language.currentLanguageName = "en"; }
    }

    [Fact]
    public void StagePauseLineNamesTheLocalizedActorAndPlayersKeepTheirNames()
    {
        GameHost.StartRun(true);
        GameHost.AddPlayer("Ana");
        // The stage pause needs a HUD and a PauseStopController; finally destroys them because
        // they would outlive the run.
        var hud = HUD.Create(LocalUserManager.readOnlyLocalUsersList[0], new GameObject("Rig").AddComponent<CameraRigController>());
        var pause = new GameObject("Pause").AddComponent<PauseStopController>();
        try
        {
            Language.currentLanguageName = "pt-BR";
            // On the new stage the pause fires within a second; the actor is the localized
            // AIQUEODIO_STAGE_PAUSE_ACTOR while the rest of the line stays the game's English.
            GameHost.Advance();
            GameHost.Step(1f);
            Assert.Equal("Ai Que Ódio — início da fase paused the game.", Chat.readOnlyLog.Last());
            PauseManager.TogglePauseScreen();
            // Unpausing by a player keeps the player's own name.
            Assert.Equal("Ana unpaused the game.", Chat.readOnlyLog.Last());
        }
        finally
        {
            Language.currentLanguageName = "en";
            Object.Destroy(pause.gameObject);
            Object.Destroy(hud.cameraRigController.gameObject);
            Object.Destroy(hud.gameObject);
        }
    }

    [Fact]
    public void DeathQuotesAreReplacedOnlyInAiQueOdioRuns()
    {
        GameHost.StartRun(true);
        // In an AI QUE ÓDIO run the death line must be one of the four plug-in quotes inside
        // cDeath; in the Normal run it is the game's line naming the player.
        GlobalEventManager.OnPlayerCharacterDeath(GameHost.AddPlayer("Ana"));
        Assert.Contains(Chat.readOnlyLog.Last(), Enumerable.Range(0, 4).Select(i => $"<style=cDeath>{Language.GetString("AIQUEODIO_DEATH_QUOTE_" + i)}</style>"));
        GameHost.StartRun(false);
        GlobalEventManager.OnPlayerCharacterDeath(GameHost.AddPlayer("Ana"));
        Assert.Matches("^<style=cDeath>Ana .+</style>$", Chat.readOnlyLog.Last());
    }

    [Fact]
    public void MonsterChatFormatLeavesOtherTokensAndMalformedParamsToTheGame()
    {
        // Identity translator, so the result shows only whether Format accepts the token and
        // parameters; null leaves formatting to the game.
        string Format(string token, string[] param) => MonsterChatText.Format(token, param, t => t);
        // Null for another token, for null parameters, for fewer than three and for a null entry;
        // three non-null strings are accepted.
        Assert.Null(Format("PLAYER_DEATH_QUOTE_0", new[] { "a", "b", "c" }));
        Assert.Null(Format("AIQUEODIO_MONSTER_ITEM_RECEIVED", null));
        Assert.Null(Format("AIQUEODIO_MONSTER_ITEM_RECEIVED", new[] { "a", "b" }));
        Assert.Null(Format("AIQUEODIO_MONSTER_TONIC_RECEIVED", new[] { "a", null, "c" }));
        Assert.NotNull(Format("AIQUEODIO_MONSTER_TONIC_RECEIVED", new[] { "a", "b", "c" }));
    }
}
