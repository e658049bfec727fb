/*
 * The tests run the plug-in through the same steps the example host uses: Start picks a role and
 * loads a world, Handle feeds text events, and the asserts read the portal prefab, the Hammer's
 * build list, the config entries, the config file and the routed calls Handle returns. The static
 * constructor prepares the folder and loads the plug-in, and the instance constructor, which xUnit
 * runs before every test, resets the six entries. Sent packages are decoded by Fields, and
 * incoming ones are built by Package, in the field order the plug-in reads. Tests run one at a
 * time because they share the static instances, the plug-in's entries and the working folder.
 */
using System;
using System.IO;
using System.Linq;
using OldPortalMetal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Goes through the host steps of example/. The plug-in keeps static state and patches once, so it
/// is loaded once, in a fresh working folder whose config file holds one saved value, and each
/// test starts from the values it loaded.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// The path is relative to the folder set in the static constructor, and the name is GUID +
    /// ".cfg" as BaseUnityPlugin builds it.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/com.custom.oldportalmetal.cfg";
    /// <summary>
    /// This is the recipe the plug-in loads when the file saves none, in the Name:amount form that
    /// Cost produces.
    /// </summary>
    private const string DefaultCost = "Stone:30,GreydwarfEye:10,MoltenCore:2";
    private static readonly string LoadedName, LoadedRecipe, LoadedFile;

    static PluginTests()
    {
        // A fresh folder means no config file or adminlist.txt from an earlier run is read; every
        // relative path in these tests resolves here.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("oldportalmetal").FullName);
        Directory.CreateDirectory("BepInEx/config");
        // The section and key must match what the plug-in binds, because ConfigFile looks saved
        // values up by (section, key); otherwise the default would load.
        File.WriteAllText(ConfigPath, "[3 - Text]\nPortalName = Saved Portal\n");
        // The values and the file are captured at once, because each test's constructor writes the
        // entries again and every change rewrites the file.
        Host.LoadPlugin();
        (LoadedName, LoadedRecipe, LoadedFile) = (Plugin.PortalName.Value, Plugin.RecipeConfig.Value, File.ReadAllText(ConfigPath));
    }

    public PluginTests()
    {
        // With no network and no scene, these writes change nothing but the entries.
        (ZNet.instance, ZNetScene.instance) = (null, null);
        // ZNet reads adminlist.txt only when a server is constructed, so deleting the file here
        // means a server started later has no list unless a test writes one first.
        File.Delete("adminlist.txt");
        // These are the loaded values, so in most tests the Value setter finds them equal and
        // neither saves nor raises SettingChanged.
        Plugin.LockConfig.Value = true;
        Plugin.BuildableWithHammer.Value = true;
        Plugin.CraftingStationName.Value = "piece_stonecutter";
        Plugin.RecipeConfig.Value = DefaultCost;
        Plugin.PortalName.Value = "Saved Portal";
        Plugin.PortalDescription.Value = "An ancient stone portal capable of transporting metals and ores.";
    }

    /// <summary>
    /// Each call replaces ZNet, ZRoutedRpc, the local player and the scene, which drops earlier
    /// peers and queued calls, so a test can switch roles partway through.
    /// </summary>
    private static ZNetScene Start(string role)
    {
        Host.StartGame(role);
        return Host.LoadWorld();
    }

    /// <summary>
    /// The host's world puts no Piece on the portal, so a non-null Piece here comes from the
    /// plug-in.
    /// </summary>
    private static Piece Portal() => ZNetScene.instance.GetPrefab("portal").GetComponent<Piece>();

    private static string Cost() => string.Join(",", Portal().m_resources.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount));

    private static System.Collections.Generic.List<UnityEngine.GameObject> HammerList() =>
        ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    /// <summary>
    /// The six fields are written in the order the plug-in reads them: the lock flag, a second
    /// flag, the station, the recipe, the portal name and the description.
    /// </summary>
    private static string Package(bool locked, string name)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(locked);
        pkg.Write(true);
        pkg.Write("piece_workbench");
        pkg.Write("Stone:1");
        pkg.Write(name);
        pkg.Write("Server text");
        return Convert.ToBase64String(pkg.GetArray());
    }

    /// <summary>The lock flag and the name of the package in a "send TARGET RPC PACKAGE" line.</summary>
    private static (bool Locked, string Name) Fields(string sendLine)
    {
        // The fourth space-separated word of a send line is the base64 package; base64 never
        // contains a space.
        ZPackage pkg = new ZPackage(Convert.FromBase64String(sendLine.Split(' ')[3]));
        bool locked = pkg.ReadBool();
        // ZPackage reads strictly in the order the fields were written, so the three fields before
        // the name are read and discarded.
        pkg.ReadBool();
        pkg.ReadString();
        pkg.ReadString();
        return (locked, pkg.ReadString());
    }

    // ---- what the plug-in does, one test each ----

    [Fact]
    public void Load_TakesSavedValuesElseDefaultsAndWritesTheFile()
    {
        // The saved name wins over its default, while the recipe, which the file lacks, takes its
        // default; the file written by Save then holds both values.
        Assert.Equal("Saved Portal", LoadedName);
        Assert.Equal(DefaultCost, LoadedRecipe);
        Assert.Contains("PortalName = Saved Portal", LoadedFile);
        Assert.Contains("Recipe = " + DefaultCost, LoadedFile);
    }

    [Fact]
    public void WorldLoad_MakesThePortalAMiscPieceInTheHammerList()
    {
        ZNetScene scene = Start("offline");

        Piece piece = Portal();
        Assert.Equal("Saved Portal", piece.m_name);
        Assert.Equal(Plugin.PortalDescription.Value, piece.m_description);
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        Assert.True(piece.m_enabled);
        Assert.Equal("piece_stonecutter", piece.m_craftingStation.gameObject.name);
        Assert.Equal(DefaultCost, Cost());
        Assert.All(piece.m_resources, r => Assert.True(r.m_recover));
        Assert.Equal(new[] { scene.GetPrefab("portal") }, HammerList());
        // m_availablePieces starts empty and only UpdateAvailablePiecesList fills it, so this
        // equality shows that method ran after the portal was listed.
        Assert.Equal(HammerList(), Player.m_localPlayer.m_availablePieces);
        // The bool fields are copied from the stone portal.
        Assert.True(scene.GetPrefab("portal").GetComponent<TeleportWorld>().m_allowMetals);
    }

    [Fact]
    public void TurningThePieceOff_RemovesItFromTheList()
    {
        Start("offline");
        // bool.Parse turns "false" into the ConfigEntry<bool> value, and its SettingChanged
        // handler drives the removal.
        Host.Handle("set BuildableWithHammer false");

        Assert.Empty(HammerList());
        Assert.Empty(Player.m_localPlayer.m_availablePieces);
    }

    [Fact]
    public void LiveEditOffline_ReappliesWithoutSending()
    {
        Start("offline");

        // Offline, ZRoutedRpc.instance is null, so Handle returns an empty list anyway; the cost
        // check is what shows the edit was applied.
        Assert.Empty(Host.Handle("set RecipeConfig GreydwarfEye:3"));
        Assert.Equal("GreydwarfEye:3", Cost());
    }

    [Fact]
    public void LiveEditOnServer_ReappliesAndBroadcasts()
    {
        Start("server");

        string sent = Assert.Single(Host.Handle("set PortalName Edited"));
        Assert.StartsWith("send 0 OldPortalMetal_SyncConfig ", sent);
        // The lock is true here because each test's constructor sets it.
        Assert.Equal((true, "Edited"), Fields(sent));
        Assert.Equal("Edited", Portal().m_name);
    }

    [Fact]
    public void GameStart_RegistersBothRpcsOnEveryMachine()
    {
        foreach (string role in new[] { "server", "client" })
        {
            Start(role);
            // Sender 9 is no joined peer, so the handlers must also run without error for an
            // unknown sender.
            Assert.True(ZRoutedRpc.instance.HandleRoutedRPC(9, "OldPortalMetal_SyncConfig", Plugin.BuildConfigPackage()));
            Assert.True(ZRoutedRpc.instance.HandleRoutedRPC(9, "OldPortalMetal_AdminUpdate", Plugin.BuildConfigPackage()));
        }
    }

    [Fact]
    public void Join_SendsThePackageToThatPeerOnly()
    {
        Start("server");
        // join adds the peer and calls the patched RPC_PeerInfo; the reply goes to uid 5 alone.
        string sent = Assert.Single(Host.Handle("join 5 some.host"));
        Assert.StartsWith("send 5 OldPortalMetal_SyncConfig ", sent);
        Assert.Equal((true, "Saved Portal"), Fields(sent));

        // A client sends nothing when a handshake finishes.
        Start("client");
        Assert.Empty(Host.Handle("join 1 server.host"));
    }

    [Fact]
    public void ClientSync_Locked_WritesAppliesAndBuffers()
    {
        Start("client");
        // GetServerPeer returns the first peer a client has, so uid 1 acts as the server.
        Host.Handle("join 1 server.host");

        // A package relayed from another client is ignored.
        Assert.Empty(Host.Handle("recv 7 OldPortalMetal_SyncConfig " + Package(true, "Relayed")));
        Assert.Equal("Saved Portal", Plugin.PortalName.Value);

        // The sender matches the server peer this time, so the package is taken, saved to the file
        // and applied to the portal.
        Assert.Empty(Host.Handle("recv 1 OldPortalMetal_SyncConfig " + Package(true, "Server Portal")));
        Assert.Equal("Server Portal", Plugin.PortalName.Value);
        Assert.Contains("PortalName = Server Portal", File.ReadAllText(ConfigPath));
        Assert.Equal("Server Portal", Portal().m_name);
        Assert.Equal("piece_workbench", Portal().m_craftingStation.gameObject.name);
        Assert.Equal("Stone:1", Cost());
    }

    [Fact]
    public void ClientSync_Unlocked_OnlyClearsTheBuffer()
    {
        Start("client");
        Host.Handle("join 1 server.host");
        Host.Handle("recv 1 OldPortalMetal_SyncConfig " + Package(true, "Server Portal"));
        // The unlocked package from the same server leaves the entries as they were.
        Host.Handle("recv 1 OldPortalMetal_SyncConfig " + Package(false, "Other"));

        Assert.Equal("Server Portal", Plugin.PortalName.Value);
        // With the buffer cleared, a local edit is applied and nothing is forwarded.
        Assert.Empty(Host.Handle("set PortalName Mine"));
        Assert.Equal("Mine", Portal().m_name);
    }

    [Fact]
    public void ClientEditUnderLock_IsForwardedAndReverted()
    {
        Start("client");
        Host.Handle("join 1 server.host");
        Host.Handle("recv 1 OldPortalMetal_SyncConfig " + Package(true, "Server Portal"));

        // Under the server's lock the edit goes out as an admin request with the new name, and the
        // entry falls back to the server's value.
        string sent = Assert.Single(Host.Handle("set PortalName Mine"));
        Assert.StartsWith("send 0 OldPortalMetal_AdminUpdate ", sent);
        Assert.Equal("Mine", Fields(sent).Name);
        Assert.Equal("Server Portal", Plugin.PortalName.Value);
        Assert.Equal("Server Portal", Portal().m_name);

        // Loading a world clears the buffer: edits apply locally again.
        Host.LoadWorld();
        Assert.Empty(Host.Handle("set PortalName Mine"));
        Assert.Equal("Mine", Portal().m_name);
    }

    [Fact]
    public void AdminUpdate_FromAnAdmin_SetsAllSixAndBroadcasts()
    {
        // The list is written before Start because ZNet reads it only in its constructor; its line
        // must equal the host name given at join.
        File.WriteAllText("adminlist.txt", "admin.host\n");
        Start("server");
        Host.Handle("join 7 admin.host");

        string sent = Assert.Single(Host.Handle("recv 7 OldPortalMetal_AdminUpdate " + Package(false, "Admin Portal")));
        Assert.StartsWith("send 0 OldPortalMetal_SyncConfig ", sent);
        // The broadcast carries the admin's lock flag, false, not the lock set in the constructor.
        Assert.Equal((false, "Admin Portal"), Fields(sent));
        Assert.False(Plugin.LockConfig.Value);
        Assert.Equal("Server text", Plugin.PortalDescription.Value);
        Assert.Equal("Admin Portal", Portal().m_name);
        Assert.Equal("Stone:1", Cost());
    }

    // ---- the recipe, station and admin rules beneath ----

    [Fact]
    public void Recipe_SkipsBadEntriesKeepsTheOldCostWhenNoneIsValidAndListsThePieceOnce()
    {
        Start("offline");

        // Handle keeps everything after the key as one word, so the spaces reach the plug-in. Only
        // the last entry, "GreydwarfEye : 4", survives: the others lack a colon, a name, a
        // positive amount, a number, a known prefab or an ItemDrop, and the spaces around its
        // colon are trimmed.
        Host.Handle("set RecipeConfig Stone, :5, Stone:0, Stone:x, Unknown:3, piece_workbench:2, GreydwarfEye : 4");
        Assert.Equal("GreydwarfEye:4", Cost());
        // "Stone" has no amount, so nothing valid remains and the earlier cost stays.
        Host.Handle("set RecipeConfig Stone");
        Assert.Equal("GreydwarfEye:4", Cost());
        Assert.Single(HammerList());
    }

    [Fact]
    public void Station_BlankClearsAndUnknownKeepsTheOld()
    {
        Start("offline");

        // The double space makes the value " piece_workbench ", so the station name is matched
        // after trimming.
        Host.Handle("set CraftingStationName  piece_workbench ");
        Host.Handle("set CraftingStationName nowhere");
        Assert.Equal("piece_workbench", Portal().m_craftingStation.gameObject.name);
        // The trailing space gives an empty value, which removes the station.
        Host.Handle("set CraftingStationName ");
        Assert.Null(Portal().m_craftingStation);
    }

    [Fact]
    public void AdminUpdate_WithoutAListFromAnUnknownPeerOrANameNotOnIt_ChangesNothing()
    {
        string update = "OldPortalMetal_AdminUpdate " + Package(false, "Admin Portal");
        Start("server");
        Host.Handle("join 7 admin.host");
        // Deleting adminlist.txt in the constructor leaves this server with no list, so even a
        // joined peer is refused.
        Assert.Empty(Host.Handle("recv 7 " + update));

        File.WriteAllText("adminlist.txt", "admin.host\n");
        Start("server");
        Host.Handle("join 9 other.host");
        // Uid 8 never joined, and uid 9's host name is not on the list.
        Assert.Empty(Host.Handle("recv 8 " + update));
        Assert.Empty(Host.Handle("recv 9 " + update));

        Assert.True(Plugin.LockConfig.Value);
        Assert.Equal("Saved Portal", Portal().m_name);
    }
}
