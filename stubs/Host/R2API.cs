// Stand-in for R2API (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.Set(key, value);
        public static void Add(string key, string value, string language) => Language.Set(key, value, language ?? "*");
    }
    public static class DifficultyAPI
    {
        public static readonly Dictionary<DifficultyIndex, DifficultyDef> difficultyDefinitions = new Dictionary<DifficultyIndex, DifficultyDef>();
        public static DifficultyIndex AddDifficulty(DifficultyDef difficulty, bool preferPositive = false)
        {
            int vanilla = Enum.IsDefined(typeof(DifficultyIndex), "Count") ? (int)Enum.Parse(typeof(DifficultyIndex), "Count") : 3;
            var index = (DifficultyIndex)(preferPositive ? vanilla + difficultyDefinitions.Keys.Count(k => (int)k >= 0) : -1 - difficultyDefinitions.Keys.Count(k => (int)k < 0));
            difficultyDefinitions[index] = difficulty;
            return index;
        }
    }
}
namespace R2API.ContentManagement
{
    public static class ContentAddition
    {
        internal static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();
        public static bool AddArtifactDef(ArtifactDef artifactDef)
        {
            if (artifactDef == null || artifactDefs.Contains(artifactDef)) return false;
            artifactDefs.Add(artifactDef);
            return true;
        }
    }
}
namespace R2API.Networking
{
    [Flags] public enum NetworkDestination : byte { Clients = 1, Server = 2 }
    public static class NetworkingAPI
    {
        static readonly HashSet<Type> messageTypes = new HashSet<Type>();
        static bool fromClient;
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.Add(typeof(TMessage));
        /// <summary>
        /// Delivers the message in the same process and before Send returns. The message is
        /// written, read back into a new instance, and its OnReceived runs with
        /// NetworkServer.active switched to mimic the receiving side. R2API instead sends it over
        /// the network to the peers of that destination.
        /// </summary>
        internal static void Send(INetMessage message, NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!messageTypes.Contains(type)) throw new ArgumentException(type + " is not a registered network message type");
            if ((destination & NetworkDestination.Clients) != 0 && !NetworkServer.active) throw new InvalidOperationException("NetworkServer is not active.");
            if ((destination & NetworkDestination.Server) != 0 && !NetworkServer.active && !NetworkClient.active) throw new InvalidOperationException("NetworkClient is not active.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            // The receiver's side: a client's message reaches the host, and the host's answer to Clients reaches that client.
            bool server = NetworkServer.active, outer = fromClient;
            if (destination == NetworkDestination.Server && !server) NetworkServer.active = fromClient = true;
            else if (destination == NetworkDestination.Clients && fromClient) NetworkServer.active = false;
            try { received.OnReceived(); } finally { NetworkServer.active = server; fromClient = outer; }
        }
    }
}
namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject { void Serialize(NetworkWriter writer); void Deserialize(NetworkReader reader); }
    public interface INetMessage : ISerializableObject { void OnReceived(); }
    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Send(message, destination);
    }
}
