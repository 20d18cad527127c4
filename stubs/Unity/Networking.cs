// Stand-in for Unity (no registry serves it): only what AiqueOdio calls.
using System.IO;
using System.Linq;
namespace UnityEngine.Networking;
/// <summary>
/// Spawn here only gives an identity whose netId is unset the next number from a counter that
/// starts at 1, and ignores whether the server is active, unlike Unity, which refuses without an
/// active server and spawns the object on connected clients.
/// </summary>
public static class NetworkServer
{
    public static bool active; static uint last;
    public static void Spawn(GameObject obj) { var i = obj.GetComponent<NetworkIdentity>(); if (i && i.netId == NetworkInstanceId.Invalid) i.netId = new(++last); }
}
public static class NetworkClient { public static bool active; }
public static class ClientScene
{
    public static GameObject FindLocalObject(NetworkInstanceId netId) => netId == NetworkInstanceId.Invalid ? null : GameObject.all.Select(g => g.GetComponent<NetworkIdentity>()).FirstOrDefault(i => i && i.netId == netId)?.gameObject;
}
public struct NetworkInstanceId
{
    readonly uint v;
    public NetworkInstanceId(uint value) => v = value;
    public uint Value => v;
    public static NetworkInstanceId Invalid => default;
    public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.v == b.v; public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.v != b.v;
    public override bool Equals(object o) => o is NetworkInstanceId i && i.v == v; public override int GetHashCode() => (int)v;
}
public class NetworkConnection { public bool isReady; }
public sealed class NetworkIdentity : MonoBehaviour { public NetworkInstanceId netId { get; internal set; } public NetworkConnection connectionToClient { get; internal set; } }
public class NetworkBehaviour : MonoBehaviour
{
    NetworkIdentity Id => GetComponent<NetworkIdentity>();
    public NetworkInstanceId netId => Id ? Id.netId : default;
    public NetworkConnection connectionToClient => Id?.connectionToClient;
    public uint syncVarDirtyBits { get; private set; }
    public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
}
public class NetworkWriter
{
    readonly MemoryStream m = new(); readonly BinaryWriter w;
    public NetworkWriter() => w = new(m);
    public void Write(uint value) => w.Write(value); public void Write(int value) => w.Write(value); public void Write(bool value) => w.Write(value);
    public void Write(float value) => w.Write(value); public void Write(string value) => w.Write(value ?? "");
    public byte[] ToArray() { w.Flush(); return m.ToArray(); }
}
public class NetworkReader
{
    readonly BinaryReader r;
    public NetworkReader(byte[] buffer) => r = new(new MemoryStream(buffer));
    public uint ReadUInt32() => r.ReadUInt32(); public int ReadInt32() => r.ReadInt32(); public bool ReadBoolean() => r.ReadBoolean();
    public float ReadSingle() => r.ReadSingle(); public string ReadString() => r.ReadString();
}
