// Stand-in for the game's network and session: ZNet with its peers, ZNetView, ZDO, ZPackage, ZRoutedRpc and
// Game. A plain host that keeps every peer in one process: each player joins as its own peer and owns its
// player object, every component runs once for every peer (first its owner), and routed messages are handed
// over at the start of the next frame in the receiver's peer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>One machine in the session: its player, HUD, map, inventory screen and input.</summary>
public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public Player m_player;
    public Minimap m_minimap;
    public InventoryGui m_inventoryGui;
    public MessageHud m_hud;
    public readonly ZInput m_input = new();
}

public sealed class ZNet : MonoBehaviour
{
    /// <summary>World time starts one day in.</summary>
    private const double StartTime = 1800;
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new();
    private readonly Stopwatch m_clock = Stopwatch.StartNew();
    private ZNetPeer m_current;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        PlayerLoop.BeforeUpdate = () => ZRoutedRpc.instance.Deliver();
        PlayerLoop.AfterUpdate = () => m_peers.ForEach(p => p.m_input.EndFrame());
        PlayerLoop.RunForPeers = RunForPeers;
    }

    /// <summary>Shared by every peer; advances with real time.</summary>
    public double GetTimeSeconds() => StartTime + m_clock.Elapsed.TotalSeconds;

    /// <summary>The id of the peer whose code is running.</summary>
    public long GetUID() => m_current?.m_uid ?? 0;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer Connect(string playerName)
    {
        var peer = new ZNetPeer
        {
            m_uid = m_peers.Count + 1,
            m_playerName = playerName,
            m_minimap = new GameObject("Minimap").AddComponent<Minimap>(),
            m_inventoryGui = new GameObject("InventoryGui").AddComponent<InventoryGui>(),
            m_hud = new MessageHud(playerName)
        };
        m_peers.Add(peer);
        return peer;
    }

    /// <summary>Runs the action as that peer's machine: its local player, UI and input.</summary>
    public void InPeer(ZNetPeer peer, Action action)
    {
        var previous = m_current;
        Enter(peer);
        try { action(); }
        finally { Enter(previous); }
    }

    private void Enter(ZNetPeer peer)
    {
        m_current = peer;
        Player.m_localPlayer = peer?.m_player;
        Minimap.instance = peer?.m_minimap;
        InventoryGui.instance = peer?.m_inventoryGui;
        MessageHud.instance = peer?.m_hud;
        ZInput.instance = peer?.m_input;
    }

    private void RunForPeers(GameObject gameObject, Action update)
    {
        if (m_peers.Count == 0)
        {
            update();
            return;
        }
        long owner = gameObject.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() ?? 0;
        foreach (var peer in m_peers.OrderBy(p => p.m_uid != owner).ToList()) InPeer(peer, update);
    }
}

public sealed class Game
{
    public static int m_worldLevel;

    /// <summary>The running peer's player, spawned at the spot and owned by that peer.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        var gameObject = new GameObject("Player");
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>();
        var player = gameObject.AddComponent<Player>();
        ZNet.instance.GetPeer(ZNet.instance.GetUID()).m_player = player;
        Player.m_localPlayer = player;
        return player;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO(ZNet.instance.GetUID());
    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.instance.GetUID();
    public ZDO GetZDO() => m_zdo;
}

/// <summary>The shared values of one networked object, by key, and the peer that owns it.</summary>
public sealed class ZDO
{
    private readonly Dictionary<string, object> m_values = new();
    private readonly long m_owner;

    public ZDO(long owner) => m_owner = owner;

    public long GetOwner() => m_owner;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public long GetLong(string name, long defaultValue = 0) => m_values.TryGetValue(name, out var value) && value is long l ? l : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var value) && value is string s ? s : defaultValue;
}

/// <summary>Values written and read back in order.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();
    private readonly List<(long sender, long target, string method, byte[] data)> m_queue = new();

    public void Register<T>(string name, Action<long, T> f) where T : class => m_functions[name] = (sender, package) => f(sender, package as T);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        m_queue.Add((ZNet.instance.GetUID(), targetPeerID, methodName, ((ZPackage)parameters[0]).GetArray()));

    /// <summary>Each queued message reaches its peer, or every peer, as a copy, in the receiver's peer.</summary>
    internal void Deliver()
    {
        var batch = m_queue.ToList();
        m_queue.Clear();
        foreach (var message in batch)
        {
            if (!m_functions.TryGetValue(message.method, out var function)) continue;
            foreach (var peer in ZNet.instance.GetPeers().Where(p => message.target == Everybody || p.m_uid == message.target).ToList())
                ZNet.instance.InPeer(peer, () => function(message.sender, new ZPackage(message.data)));
        }
    }
}
