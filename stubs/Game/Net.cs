// Stand-in for the game's network layer (ZNet, ZRoutedRpc, peers, world, local user): only what Cartografo calls.
// Host controls: ZNet.m_isServer/m_isDedicated, AddPeer/RemovePeer, Save; ZRoutedRpc.m_id, m_outbox, DeliverFrom.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public class World
{
    public string m_name;
    public long m_uid;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public Vector3 m_refPos;        // the peer's position, shown on the map when m_publicRefPos
    public bool m_publicRefPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    public static event Action WorldSaveStarted;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public bool m_publicReferencePosition;  // "Visible to other players" on the map
    // Remote peers; on a client the first one is the server.
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer AddPeer(long uid, string playerName)
    {
        ZNetPeer peer = new ZNetPeer { m_uid = uid, m_playerName = playerName };
        m_peers.Add(peer);
        return peer;
    }

    public void RemovePeer(long uid) => m_peers.RemoveAll(p => p.m_uid == uid);

    // The server saves the world; the plug-in saves its own data alongside.
    public void Save()
    {
        if (IsServer())
        {
            // Nothing is written to disk here, where the game's save writes the world; on the
            // server the stub only raises WorldSaveStarted, and on a client it does nothing.
            WorldSaveStarted?.Invoke();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save)
        {
            Save();
        }
        m_peers.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance != this)
        {
            return;
        }
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        instance = null;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id = 1L;
    // Calls for other peers: the host reads and clears it.
    public readonly List<(long target, string method, ZPackage package)> m_outbox = new List<(long, string, ZPackage)>();
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        m_functions[name] = (sender, pkg) => f(sender, (T)pkg);
    }

    // To the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        ZNet net = ZNet.instance;
        long server = net == null || net.IsServer() ? m_id : net.m_peers.Count > 0 ? net.m_peers[0].m_uid : -1L;
        InvokeRoutedRPC(server, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only the first parameter is sent, and it must be a ZPackage, while the game serialises
        // every parameter. Remote calls are queued in m_outbox instead of going onto a network, so
        // no other peer sees them until the host passes them to DeliverFrom.
        ZPackage pkg = (ZPackage)parameters[0];
        if (targetPeerID == Everybody && ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.m_peers)
            {
                m_outbox.Add((peer.m_uid, methodName, new ZPackage(pkg.GetArray())));
            }
        }
        else if (targetPeerID != m_id)
        {
            m_outbox.Add((targetPeerID, methodName, new ZPackage(pkg.GetArray())));
        }
        if (targetPeerID == Everybody || targetPeerID == m_id)
        {
            DeliverFrom(m_id, methodName, pkg);
        }
    }

    // A call that reaches this process from the peer `sender`.
    public void DeliverFrom(long sender, string method, ZPackage pkg)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> f))
        {
            f(sender, new ZPackage(pkg.GetArray()));
        }
    }
}

public class UserInfo
{
    /// <summary>
    /// Every caller gets this one fixed user, whoever is signed in, where the game returns the real
    /// local user.
    /// </summary>
    public static UserInfo LocalUser = new UserInfo { Name = "Player", UserId = new PlatformUserID("Steam", "76561190000000001") };
    public string Name;
    public PlatformUserID UserId;
    public static UserInfo GetLocalUser() => LocalUser;
}

public enum UGCType { Pin }

public static class CensorShittyWords
{
    // Words the filter masks (none by default), whole words, any case.
    public static readonly HashSet<string> Words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static string FilterUGC(string text, UGCType type, PlatformUserID fromUser)
    {
        if (string.IsNullOrEmpty(text) || Words.Count == 0)
        {
            return text;
        }
        string[] parts = text.Split(' ');
        for (int i = 0; i < parts.Length; i++)
        {
            if (Words.Contains(parts[i]))
            {
                parts[i] = new string('*', parts[i].Length);
            }
        }
        return string.Join(" ", parts);
    }
}

namespace Splatform
{
    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = default;
        public readonly string m_platform;
        public readonly string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);

        // "Platform_id", as ToString writes it.
        public static bool TryParse(string text, out PlatformUserID id)
        {
            int cut = text == null ? -1 : text.IndexOf('_');
            id = cut > 0 && cut < text.Length - 1 ? new PlatformUserID(text.Substring(0, cut), text.Substring(cut + 1)) : None;
            return id.IsValid;
        }

        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_platform, m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }
}
