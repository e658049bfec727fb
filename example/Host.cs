/*
 * The host program: does the mod loader's and the game's part for the plug-in, and no more.
 * dotnet run --project example -- [offline|server|client], then host events on standard input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using OldPortalMetal;
using UnityEngine;

public static class Host
{
    public static void Main(string[] args)
    {
        LoadPlugin();
        StartGame(args.Length > 0 ? args[0] : "offline");
        LoadWorld();
        Print(new List<string>());
        string line;
        while ((line = Console.ReadLine()) != null)
            Print(Handle(line));
    }

    /// <summary>As the mod loader: puts the plug-in on a GameObject and runs its Awake.</summary>
    public static void LoadPlugin()
    {
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    /// <summary>As the game, in one role: offline, server or client.</summary>
    public static void StartGame(string role)
    {
        ZNet.instance = role == "offline" ? null : new ZNet(role == "server");
        ZRoutedRpc.instance = role == "offline" ? null : new ZRoutedRpc();
        Player.m_localPlayer = role == "server" ? null : new Player();
        new Game().Start();
    }

    /// <summary>Loads a world whose prefabs are those the plug-in looks up.</summary>
    public static ZNetScene LoadWorld()
    {
        ZNetScene scene = new ZNetScene();
        GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            scene.m_prefabs.Add(prefab);
            return prefab;
        }
        Prefab("portal").AddComponent<TeleportWorld>();
        Prefab("portal_stone").AddComponent<TeleportWorld>().m_allowMetals = true;
        PieceTable table = new PieceTable();
        Prefab("Hammer").AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        if (Player.m_localPlayer != null) Player.m_localPlayer.m_buildPieces = table;
        Prefab("piece_stonecutter").AddComponent<CraftingStation>();
        Prefab("piece_workbench").AddComponent<CraftingStation>();
        foreach (string item in new[] { "Stone", "GreydwarfEye", "MoltenCore" })
            Prefab(item).AddComponent<ItemDrop>();
        scene.Awake();
        return scene;
    }

    /// <summary>Carries one host event; returns the routed calls that it made.</summary>
    public static List<string> Handle(string line)
    {
        string[] words = line.Split(' ', 3);
        switch (words[0])
        {
            case "set":
                // A player's edit, as a configuration manager makes it.
                object entry = typeof(Plugin).GetField(words[1]).GetValue(null);
                if (entry is ConfigEntry<bool> flag) flag.Value = bool.Parse(words[2]);
                else ((ConfigEntry<string>)entry).Value = words.Length > 2 ? words[2] : "";
                break;
            case "join":
                ZNetPeer peer = new ZNetPeer { m_uid = long.Parse(words[1]), m_socket = new ZSocket(words[2]) };
                ZNet.instance.m_peers.Add(peer);
                ZNet.instance.RPC_PeerInfo(peer.m_rpc);
                break;
            case "recv":
                string[] call = words[2].Split(' ');
                if (!ZRoutedRpc.instance.HandleRoutedRPC(long.Parse(words[1]), call[0], new ZPackage(Convert.FromBase64String(call[1]))))
                    Console.WriteLine("no handler for " + call[0]);
                break;
            default:
                Console.WriteLine("unknown event: " + line);
                break;
        }
        if (ZRoutedRpc.instance == null) return new List<string>();
        List<string> sent = ZRoutedRpc.instance.m_sent
            .Select(c => $"send {c.Target} {c.Method} {Convert.ToBase64String(((ZPackage)c.Parameters[0]).GetArray())}")
            .ToList();
        ZRoutedRpc.instance.m_sent.Clear();
        return sent;
    }

    /// <summary>The routed calls made, then the Hammer's build list and the portal piece.</summary>
    private static void Print(List<string> sent)
    {
        sent.ForEach(Console.WriteLine);
        ZNetScene scene = ZNetScene.instance;
        GameObject portal = scene.GetPrefab("portal");
        Piece piece = portal.GetComponent<Piece>();
        string cost = string.Join(",", piece?.m_resources.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount) ?? new string[0]);
        Console.WriteLine("build list: " + string.Join(",", scene.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name)));
        Console.WriteLine($"portal: name={piece?.m_name}; description={piece?.m_description}; station={piece?.m_craftingStation?.gameObject.name ?? "none"}; cost={cost}; metals and ores={portal.GetComponent<TeleportWorld>().m_allowMetals}");
    }
}
