// Stand-in for the game's networking: ZNet (role, peers, game time), routed RPCs, networked views
// and their ZDO data. There is no socket: calls for another peer are handed to the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ZNetRole { Offline, Server, Client }

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) => m_uid = uid;
}

/// <summary>The session: offline, a server with one client peer, or a client of a server.</summary>
public class ZNet : MonoBehaviour
{
    public const long ServerUID = 1, ClientUID = 2;
    public static ZNet instance;
    /// <summary>Chosen before the game scene starts, as the main menu does.</summary>
    public static ZNetRole m_role;
    static long uid;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    double m_netTime = 2040;

    void Awake()
    {
        instance = this;
        uid = m_role == ZNetRole.Client ? ClientUID : ServerUID;
        if (m_role != ZNetRole.Offline) m_peers.Add(new ZNetPeer(m_role == ZNetRole.Client ? ServerUID : ClientUID));
        new ZRoutedRpc(IsServer());
    }
    void Update() => m_netTime += Time.deltaTime;
    void OnDestroy() { if (instance == this) { instance = null; ZRoutedRpc.instance = null; } }
    public static long GetUID() => uid;
    public bool IsServer() => m_role != ZNetRole.Client;
    public ZNetPeer GetServerPeer() => m_role == ZNetRole.Client ? m_peers[0] : null;
    public List<ZNetPeer> GetPeers() => m_peers;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public long GetWorldUID() => 20260801;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    /// <summary>Where calls for another peer go: the network in the game, the host here.</summary>
    public Action<long, string, object[]> m_onSend;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server) => instance = this;

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) HandleRoutedRPC(ZNet.GetUID(), methodName, parameters);
        if (targetPeerID != ZNet.GetUID()) m_onSend?.Invoke(targetPeerID, methodName, parameters);
    }

    /// <summary>A call that arrives from a peer, or from this machine.</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate f)) f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}

/// <summary>An object's networked data: values keyed by the stable hash of their name.</summary>
public class ZDO
{
    public ZDOID m_uid;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    long m_owner;
    public uint DataRevision { get; private set; }
    public ZDO(ZDOID id) => m_uid = id;

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }

    public float GetFloat(string name, float defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
}

/// <summary>A networked object: placed objects get a ZDO owned by this machine, and RPCs to the owner.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set while placement ghosts are made, which get no ZDO.</summary>
    public static bool m_forceDisableInit;
    static uint nextId;
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++nextId));
        m_zdo.SetOwner(ZNet.GetUID());
    }
    void OnDestroy() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.GetOwner() == ZNet.GetUID();
    public bool HasOwner() => m_zdo.GetOwner() != 0;
    public void ClaimOwnership() => m_zdo.SetOwner(ZNet.GetUID());
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    /// <summary>Runs the RPC on the owner, which is always this machine here.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f)) f.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}
