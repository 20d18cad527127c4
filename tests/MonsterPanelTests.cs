/*
 * Checks the monster panel on the player's HUD: the networked inventory object the host spawns per
 * stage, the Tonic indicator, the animated grant before an item reaches the panel, and the cleanup
 * of displays. Hud adds a local player and builds a HUD for it, and Drop destroys the HUD and its
 * camera rig. Tests that build a HUD call Drop in finally, because the HUD would otherwise outlive
 * the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace AiqueOdio.Tests;

public class MonsterPanelTests
{
    static HUD Hud()
    {
        GameHost.AddPlayer();
        return HUD.Create(LocalUserManager.readOnlyLocalUsersList[0], new GameObject("Rig").AddComponent<CameraRigController>());
    }

    static void Drop(HUD hud)
    {
        Object.Destroy(hud.gameObject);
        Object.Destroy(hud.cameraRigController.gameObject);
    }

    /// <summary>
    /// Null when no panel exists, and throws if two do, so a panel left by an earlier run fails the
    /// test.
    /// </summary>
    static EnemyInfoPanelInventoryProvider Panel() => Object.FindObjectsOfType<EnemyInfoPanelInventoryProvider>().SingleOrDefault();

    /// <summary>
    /// Effective counts summed over the whole catalog.
    /// </summary>
    static int Items(Inventory inventory) => ItemCatalog.allItemDefs.Sum(d => inventory.GetItemCountEffective(d.itemIndex));

    [Fact]
    public void HostSpawnsThePanelWithTheTonicIconAndAClientBindsItThroughTheMessages()
    {
        // A Normal run with ESMALTE_ROXO still spawns the panel.
        GameHost.StartRun(false, "ESMALTE_ROXO");
        var hud = Hud();
        try
        {
            GameHost.Advance();
            var provider = Panel();
            Assert.StartsWith("MonsterTeamGainsItemsArtifactInventory", provider.name);
            Assert.Equal(TeamIndex.Monster, provider.GetComponent<TeamFilter>().teamIndex);
            Assert.True(provider.enabled);
            // A non-zero netId shows the object was spawned on the network.
            Assert.NotEqual(0u, provider.GetComponent<NetworkIdentity>().netId.Value);
            GameHost.Step(0.2f);
            // No Tonic yet, so the indicator is missing or hidden.
            Assert.False(hud.GetComponentInChildren<TonicPanelIndicator>()?.icon.gameObject.activeSelf ?? false);
            for (int i = 0; i < 4; i++) GameHost.Advance();
            // The game builds a new HUD for the stage: its panel shows the Tonic with no new item.
            Drop(hud);
            hud = HUD.Create(LocalUserManager.readOnlyLocalUsersList[0], new GameObject("Rig").AddComponent<CameraRigController>());
            EnemyInfoPanel.RefreshAll();
            GameHost.Step(0.2f);
            var icon = hud.GetComponentInChildren<TonicPanelIndicator>().icon;
            Assert.True(icon.gameObject.activeSelf);
            Assert.Same(RoR2Content.Equipment.Tonic.pickupIconTexture, icon.image.texture);

            // The client's copy still answers to Evolution (off) until the client binds it.
            NetworkServer.active = false;
            provider.GetComponent<ArtifactEnabledResponse>().enabled = true;
            GameHost.Step(0.2f);
            Assert.False(provider.enabled);
            GameHost.Advance();
            GameHost.Step(0.2f);
            // The next stage's messages bind the client's copy, enable it and fill the HUD
            // display.
            Assert.True(provider.enabled);
            Assert.True(hud.GetComponentInChildren<ItemInventoryDisplay>().GetComponentsInChildren<ItemIcon>().Any());
        }
        finally
        {
            NetworkServer.active = true;
            Drop(hud);
        }
    }

    [Fact]
    public void AGrantedItemIsAnimatedOnceWithOnePitiAndReachesThePanelAfterwards()
    {
        GameHost.StartRun(false, "ESMALTE_PINK");
        GameHost.Advance();
        var panel = Panel().GetComponent<Inventory>();
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // After 1.5 s one visual exists while the panel is still empty.
            GameHost.Step(1.5f);
            Assert.Single(Object.FindObjectsOfType<GameObject>(), g => g.name == "AiQueOdioMonsterItemVisual");
            Assert.Equal(0, Items(panel));
            // Four seconds on, the visual is gone and the item is in the panel.
            GameHost.Step(4f);
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name == "AiQueOdioMonsterItemVisual");
            Assert.Equal(1, Items(panel));
        }
        finally
        {
            Console.SetOut(console);
        }
        // One sound line for one grant, so the sound is not replayed when the panel receives the
        // item.
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("[Sound] Play_UI_obj_eclipseShrine_activate"));
    }

    [Fact]
    public void PanelIconsShowTemporaryDurationsAndADestroyedDisplayIsDroppedFromTheInventory()
    {
        GameHost.StartRun(false, "ESMALTE_PRETO");
        var hud = Hud();
        try
        {
            GameHost.Advance();
            var panel = Panel().GetComponent<Inventory>();
            var player = LocalUserManager.readOnlyLocalUsersList[0].currentNetworkUser.master.inventory;
            var white = ItemCatalog.allItemDefs.First(d => d.tier == ItemTier.Tier1 && !d.hidden).itemIndex;
            // A temporary white given to the player makes the panel gain a temporary item whose
            // icon shows a 70–80 s duration.
            player.GiveItemTemp(white, 1f);
            GameHost.Step(0.2f);
            var icon = hud.GetComponentsInChildren<ItemIcon>().Single(i => panel.GetItemCountTemp(i.itemIndex) > 0);
            Assert.InRange(icon.itemDuration, 70f, 80f);
            Assert.False(hud.GetComponentInChildren<TonicPanelIndicator>().icon.gameObject.activeSelf);

            // As in the game, the destroyed HUD's display stays subscribed to the panel's inventory.
            Object.Destroy(hud.gameObject);
            player.GiveItemTemp(white, 1f);
            // The grant still reaches the panel after the HUD is gone.
            Assert.Equal(2, Items(panel));
            var subscribers = (Action)typeof(Inventory).GetField("onInventoryChanged", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);
            // A destroyed Unity object tests false, so !display finds handlers of destroyed
            // displays; none may remain.
            Assert.DoesNotContain(subscribers?.GetInvocationList() ?? [], d => d.Target is ItemInventoryDisplay display && !display);
        }
        finally
        {
            Drop(hud);
        }
    }

    [Theory]
    [InlineData(true, "ESMALTE_AZUL", true)]
    [InlineData(false, "ESMALTE_AZUL", false)]
    public void TheBluePolishAloneCreatesNoPanel(bool aiqueOdio, string polish, bool created)
    {
        // The panel is expected in the AI QUE ÓDIO run but not from ESMALTE_AZUL alone.
        GameHost.StartRun(aiqueOdio, polish);
        GameHost.Advance();
        Assert.Equal(created, Panel() != null);
    }
}
