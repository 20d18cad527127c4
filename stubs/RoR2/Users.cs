// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> all = new();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = all.AsReadOnly();
        public string userName; public CharacterMaster master; public SurvivorDef survivorPreference;
        public bool isParticipating => master;
        public SurvivorDef GetSurvivorPreference() => survivorPreference;
        void Awake() => NetworkServer.Spawn(gameObject);
        void OnEnable() => all.Add(this); void OnDisable() => all.Remove(this);
    }
    public class UserProfile { public string fileName; public bool canSave = true; }
    public class LocalUser { public NetworkUser currentNetworkUser; public UserProfile userProfile; public CameraRigController cameraRigController; }
    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static void AddUser(LocalUser localUser) => users.Add(localUser);
        public static void ClearUsers() => users.Clear();
    }

    public abstract class ChatMessageBase { public abstract string ConstructChatString(); }
    public static class Chat
    {
        static readonly List<string> log = new();
        public static readonly ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();
        public static void Clear() => log.Clear();
        /// <summary>
        /// Unlike the game, which sends a broadcast over the network to the clients, this stub
        /// passes the message through any registered hooks and then straight into the local log
        /// through AddMessage.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) => HookEndpoints.Chain<On.RoR2.Chat.orig_SendBroadcastChat_ChatMessageBase, On.RoR2.Chat.hook_SendBroadcastChat_ChatMessageBase>(AddMessage)(message);
        public static void AddMessage(ChatMessageBase message) { if (message?.ConstructChatString() is string s) log.Add(s); }
        static string F(string token, params object[] args) => string.Format(CultureInfo.InvariantCulture, Language.GetString(token), args ?? new object[0]);
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken; public string[] paramTokens;
            public override string ConstructChatString() => HookEndpoints.Chain<On.RoR2.Chat.SimpleChatMessage.orig_ConstructChatString, On.RoR2.Chat.SimpleChatMessage.hook_ConstructChatString>(m => F(m.baseToken, m.paramTokens))(this);
        }
        public class PlayerPauseChatMessage : ChatMessageBase
        {
            public string playerName, baseToken;
            public override string ConstructChatString() => HookEndpoints.Chain<On.RoR2.Chat.PlayerPauseChatMessage.orig_ConstructChatString, On.RoR2.Chat.PlayerPauseChatMessage.hook_ConstructChatString>(m => F(m.baseToken, m.playerName))(this);
        }
        public class PlayerDeathChatMessage : ChatMessageBase
        {
            public string baseToken; public string[] paramTokens;
            public override string ConstructChatString() => "<style=cDeath>" + F(baseToken, paramTokens) + "</style>";
        }
    }

    public partial class GlobalEventManager
    {
        static readonly string[] quotes = { "{0} has died.", "{0} was torn apart.", "{0} will not be coming home." };
        internal static void Init() { for (int i = 0; i < quotes.Length; i++) Language.SetDefault("PLAYER_DEATH_QUOTE_" + i, quotes[i]); }
        public static void OnPlayerCharacterDeath(NetworkUser victimNetworkUser) => Chat.SendBroadcastChat(new Chat.PlayerDeathChatMessage
        { baseToken = "PLAYER_DEATH_QUOTE_" + UnityEngine.Random.Range(0, quotes.Length), paramTokens = new[] { victimNetworkUser ? victimNetworkUser.userName : "" } });
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
    }
    public static class Chat
    {
        public delegate void orig_SendBroadcastChat_ChatMessageBase(global::RoR2.ChatMessageBase message);
        public delegate void hook_SendBroadcastChat_ChatMessageBase(orig_SendBroadcastChat_ChatMessageBase orig, global::RoR2.ChatMessageBase message);
        public static event hook_SendBroadcastChat_ChatMessageBase SendBroadcastChat_ChatMessageBase { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        public static class SimpleChatMessage
        {
            public delegate string orig_ConstructChatString(global::RoR2.Chat.SimpleChatMessage self);
            public delegate string hook_ConstructChatString(orig_ConstructChatString orig, global::RoR2.Chat.SimpleChatMessage self);
            public static event hook_ConstructChatString ConstructChatString { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        }
        public static class PlayerPauseChatMessage
        {
            public delegate string orig_ConstructChatString(global::RoR2.Chat.PlayerPauseChatMessage self);
            public delegate string hook_ConstructChatString(orig_ConstructChatString orig, global::RoR2.Chat.PlayerPauseChatMessage self);
            public static event hook_ConstructChatString ConstructChatString { add => HookEndpoints.Add(value); remove => HookEndpoints.Remove(value); }
        }
    }
}
namespace IL.RoR2
{
    public static class Run
    {
        static MethodBase M => typeof(global::RoR2.Run).GetMethod("RecalculateDifficultyCoefficentInternal", BindingFlags.Instance | BindingFlags.NonPublic);
        public static event ILContext.Manipulator RecalculateDifficultyCoefficentInternal { add => ILHookEndpoints.Add(M, value); remove => ILHookEndpoints.Remove(M, value); }
    }
}
