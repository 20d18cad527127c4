using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using Xunit;

namespace AiqueOdio.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingRegistersEverythingAndDisablingRemovesTheHooks()
    {
        GameHost.StartRun(true);
        Assert.NotNull(DifficultyCatalog.GetDifficultyDef(GameHost.Difficulty));
        Assert.All(GameHost.Polishes, name => Assert.NotNull(GameHost.Artifact(name)));
        Assert.Equal("AI, QUE ÓDIO!!!", Language.GetString("AIQUEODIO_NAME"));
        Assert.Equal(1, HookEndpoints.Count(typeof(On.RoR2.CharacterBody.hook_RecalculateStats)));

        GameHost.Plugin.enabled = false;
        try
        {
            Assert.Equal(0, HookEndpoints.Count(typeof(On.RoR2.CharacterBody.hook_RecalculateStats)));
            var message = new Chat.SimpleChatMessage { baseToken = "AIQUEODIO_MONSTER_ITEM_RECEIVED", paramTokens = new[] { "#FFFFFF", "ITEM_HOOF_NAME", "1" } };
            Assert.Equal("<color=#FFFFFF>The monsters received ITEM_HOOF_NAME.</color>", message.ConstructChatString());
        }
        finally
        {
            GameHost.Plugin.enabled = true;
        }
        Assert.Equal(1, HookEndpoints.Count(typeof(On.RoR2.CharacterBody.hook_RecalculateStats)));
    }
}
