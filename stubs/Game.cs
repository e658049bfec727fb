/*
 * Plain stand-in for the host game: the scene's prefabs, the build pieces, the network and its
 * routed calls, with the members the plug-in and the host program in example/ use. The three
 * methods the plug-in patches are kept out of line so that Harmony's postfixes run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }

    public string m_name;
    public string m_description;
    public PieceCategory m_category;
    public bool m_enabled;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class CraftingStation : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
    /// <summary>Whether metals and ores may pass through the portal.</summary>
    public bool m_allowMetals;
}

public class Player
{
    public static Player m_localPlayer;
    /// <summary>The build list of the tool in hand, and the pieces the player can build from it.</summary>
    public PieceTable m_buildPieces;
    public List<GameObject> m_availablePieces = new List<GameObject>();

    private void UpdateAvailablePiecesList()
    {
        m_availablePieces = m_buildPieces.m_pieces.ToList();
    }
}

public class Game
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class ZNet
{
    public static ZNet instance;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly bool _isServer;
    /// <summary>Read from adminlist.txt in the working folder by a server; null where there is none.</summary>
    private SyncedList m_adminList;

    public ZNet(bool isServer)
    {
        _isServer = isServer;
        if (isServer && File.Exists("adminlist.txt"))
            m_adminList = new SyncedList("adminlist.txt");
    }

    public bool IsServer() => _isServer;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>On a client, its one peer: the server; null on a server or before the handshake.</summary>
    public ZNetPeer GetServerPeer() => !_isServer && m_peers.Count > 0 ? m_peers[0] : null;

    private ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    /// <summary>The peer behind rpc has finished its handshake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc)
    {
    }
}

public class ZRpc
{
}

public class ZSocket
{
    private readonly string _hostName;

    public ZSocket(string hostName)
    {
        _hostName = hostName;
    }

    public string GetHostName() => _hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public ZSocket m_socket;
    public ZRpc m_rpc = new ZRpc();
}

/// <summary>A list of names kept in a text file, one a line.</summary>
public class SyncedList
{
    private readonly List<string> _names;

    public SyncedList(string path)
    {
        _names = File.ReadAllLines(path).Select(l => l.Trim()).ToList();
    }

    public bool Contains(string name) => _names.Contains(name);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>Each call this machine makes, kept for the host to carry to its target.</summary>
    public List<(long Target, string Method, object[] Parameters)> m_sent = new List<(long, string, object[])>();
    private readonly Dictionary<string, Action<long, object>> _functions = new Dictionary<string, Action<long, object>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        _functions[name] = (sender, parameter) => f(sender, (T)parameter);
    }

    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        m_sent.Add((target, name, parameters));
    }

    /// <summary>Hands a call that came in from sender to its handler; false where none is registered.</summary>
    public bool HandleRoutedRPC(long sender, string name, object parameter)
    {
        if (!_functions.TryGetValue(name, out Action<long, object> f)) return false;
        f(sender, parameter);
        return true;
    }
}

/// <summary>Bools and strings written and read in order, carried as bytes.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
    }

    public void Write(bool value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);

    // Reading starts at the first field written.
    public bool ReadBool() => Reader().ReadBoolean();
    public string ReadString() => Reader().ReadString();

    public byte[] GetArray() => _stream.ToArray();

    private BinaryReader Reader() => _reader ??= new BinaryReader(new MemoryStream(GetArray()));
}
