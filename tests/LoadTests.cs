/*
 * Checks that loading the plug-in registers its difficulty, artifacts, text and network messages.
 * It also checks that disabling the plug-in removes all its On hooks and that re-enabling puts
 * back the same number.
 */
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using R2API.Networking;
using RoR2;
using Xunit;

namespace AiqueOdio.Tests;

public class LoadTests
{
    /// <summary>
    /// Sums the live hooks over every generated hook_ delegate type in the game's hook assembly.
    /// </summary>
    private static int HookCount() =>
        typeof(On.RoR2.CharacterBody).Assembly.GetTypes().Where(type => type.Name.StartsWith("hook_")).Sum(HookEndpoints.Count);

    [Fact]
    public void LoadingRegistersEverythingAndDisablingRemovesTheHooks()
    {
        GameHost.StartRun(true);
        Assert.NotNull(DifficultyCatalog.GetDifficultyDef(GameHost.Difficulty));
        Assert.All(GameHost.Polishes, name => Assert.NotNull(GameHost.Artifact(name)));
        Assert.Equal("AI, QUE ÓDIO!!!", Language.GetString("AIQUEODIO_NAME"));
        // Non-short-circuit | makes all six calls run; the test expects false from each, meaning
        // the plug-in already registered all six.
        Assert.False(NetworkingAPI.RegisterMessageType<PlayPitiMessage>() | NetworkingAPI.RegisterMessageType<MonsterPanelStateMessage>() |
            NetworkingAPI.RegisterMessageType<RequestMonsterPanelStateMessage>() | NetworkingAPI.RegisterMessageType<ShowMonsterItemMessage>() |
            NetworkingAPI.RegisterMessageType<StagePauseReadyMessage>() | NetworkingAPI.RegisterMessageType<TrophyProgressMessage>());
        int hooks = HookCount();
        Assert.Equal(22, hooks);

        GameHost.Plugin.enabled = false;
        try
        {
            Assert.Equal(0, HookCount());
            // With hooks gone, a message carrying the plug-in's token still renders its English
            // text, but the item token stays raw.
            var message = new Chat.SimpleChatMessage { baseToken = "AIQUEODIO_MONSTER_ITEM_RECEIVED", paramTokens = new[] { "#FFFFFF", "ITEM_HOOF_NAME", "1" } };
            Assert.Equal("<color=#FFFFFF>The monsters received ITEM_HOOF_NAME.</color>", message.ConstructChatString());
        }
        finally
        {
            GameHost.Plugin.enabled = true;
        }
        // Re-enabling must restore exactly the same count.
        Assert.Equal(hooks, HookCount());
    }
}
