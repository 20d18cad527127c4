// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class PauseManager
    {
        public static Action onPauseStartGlobal, onPauseEndGlobal;
        /// <summary>
        /// Here this only flips the pause state through PauseStopController and shows no menu,
        /// whereas the game's method opens or closes the pause screen.
        /// </summary>
        public static void TogglePauseScreen() => HookEndpoints.Chain<On.RoR2.PauseManager.orig_TogglePauseScreen, On.RoR2.PauseManager.hook_TogglePauseScreen>(() =>
        {
            var c = PauseStopController.instance;
            var u = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault()?.currentNetworkUser;
            if (c) c.CmdPause(new PauseStopController.PauseRequest { shouldPause = !c.isPaused, playerName = u ? u.userName : "" });
        })();
    }
    public class PauseStopController : NetworkBehaviour
    {
        public struct PauseRequest { public bool shouldPause; public string playerName; }
        public static PauseStopController instance;
        public bool isPaused, allowMultiplayerPause;
        static PauseStopController() { Language.SetDefault("PLAYER_PAUSED", "{0} paused the game."); Language.SetDefault("PLAYER_UNPAUSED", "{0} unpaused the game."); }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        internal void CmdPause(PauseRequest request)
        {
            if (request.shouldPause == isPaused || request.shouldPause && !allowMultiplayerPause && NetworkUser.readOnlyInstancesList.Count(u => u && u.isParticipating) > 1) return;
            isPaused = request.shouldPause;
            Time.timeScale = isPaused ? 0f : 1f;
            (isPaused ? PauseManager.onPauseStartGlobal : PauseManager.onPauseEndGlobal)?.Invoke();
            Chat.SendBroadcastChat(new Chat.PlayerPauseChatMessage { playerName = request.playerName, baseToken = isPaused ? "PLAYER_PAUSED" : "PLAYER_UNPAUSED" });
        }
    }
}
namespace On.RoR2
{
    public static class PauseManager
    {
        public delegate void orig_TogglePauseScreen();
        public delegate void hook_TogglePauseScreen(orig_TogglePauseScreen orig);
        public static event hook_TogglePauseScreen TogglePauseScreen { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
    }
}
