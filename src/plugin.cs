/*
 * Turns the game's "portal" prefab into a Hammer build piece whose name, description, crafting
 * station and cost come from six config entries, and keeps those entries in step between server
 * and clients. Settings travel as one package of six fields in a fixed order. The server sends it
 * to each peer after the handshake and to everyone after any change. A client that receives a
 * locked package buffers it and writes it into its own config; from then on, its local edits are
 * forwarded to the server and reverted. The server accepts edits only from admins and then
 * rebroadcasts, and ApplyPortalSettings is the one step that pushes the config into the prefab.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OldPortalMetal
{
    [BepInPlugin("com.custom.oldportalmetal", "Old Portal Metal", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that the static RPC handlers and Harmony patches can read them; they stay null
        /// until Awake has bound them.
        /// </summary>
        public static ConfigEntry<bool>   LockConfig;
        public static ConfigEntry<bool>   BuildableWithHammer;
        public static ConfigEntry<string> CraftingStationName;
        public static ConfigEntry<string> RecipeConfig;
        public static ConfigEntry<string> PortalName;
        public static ConfigEntry<string> PortalDescription;

        // Burst-suppression: only valid when applying an incoming server sync
        private static bool _isApplyingServerSync = false;

        // Buffer for server-canonical values — survives local config changes while playing
        private static bool   _hasServerConfig = false;
        /// <summary>
        /// Buffered copies of the server's last locked package, read only while _hasServerConfig is
        /// true; the lock flag itself is not kept because only locked packages are buffered.
        /// </summary>
        private static bool   _srvBuildable;
        private static string _srvStation;
        private static string _srvRecipe;
        private static string _srvName;
        private static string _srvDesc;

        private void Awake()
        {
            // Bind returns the value already saved in the config file if there is one, otherwise
            // the given default.
            LockConfig = Config.Bind(
                "0 - Server", "LockConfig", true,
                "If true, server config overrides client settings and only server admins can modify them.");

            BuildableWithHammer = Config.Bind(
                "1 - General", "BuildableWithHammer", true,
                "If true, adds the old stone portal to the Hammer build menu (Misc tab).");

            CraftingStationName = Config.Bind(
                "2 - Recipe", "CraftingStation", "piece_stonecutter",
                "Required crafting station prefab name (e.g. piece_stonecutter, piece_workbench, or empty for none).");

            RecipeConfig = Config.Bind(
                "2 - Recipe", "Recipe", "Stone:30,GreydwarfEye:10,MoltenCore:2",
                "Build cost in format ItemPrefab:Amount separated by commas.");

            PortalName = Config.Bind(
                "3 - Text", "PortalName", "Ancient Stone Portal",
                "Display name of the portal in the build menu.");

            PortalDescription = Config.Bind(
                "3 - Text", "PortalDescription", "An ancient stone portal capable of transporting metals and ores.",
                "Description shown in the build menu.");

            // Every entry shares one handler, so a change to any one of them re-applies, and on
            // the server re-sends, all six values together.
            LockConfig.SettingChanged          += OnLocalSettingChanged;
            BuildableWithHammer.SettingChanged += OnLocalSettingChanged;
            CraftingStationName.SettingChanged += OnLocalSettingChanged;
            RecipeConfig.SettingChanged        += OnLocalSettingChanged;
            PortalName.SettingChanged          += OnLocalSettingChanged;
            PortalDescription.SettingChanged   += OnLocalSettingChanged;

            // PatchAll picks up the three HarmonyPatch classes in this assembly: the scene-load,
            // RPC-registration and peer-handshake postfixes.
            Harmony harmony = new Harmony("com.custom.oldportalmetal");
            harmony.PatchAll();
        }

        // -------------------------------------------------------------------
        // Local config change: under server config, send to server and revert
        // -------------------------------------------------------------------
        private static void OnLocalSettingChanged(object sender, EventArgs e)
        {
            // Ignore our own server-sync writes
            if (_isApplyingServerSync) return;

            // Non-server client under server config: forward to server (admin-checked there), don't apply locally
            if (ZNet.instance != null && !ZNet.instance.IsServer() && _hasServerConfig)
            {
                // The package holds the whole current config, including the value just edited;
                // RPC_AdminUpdate drops it unless it runs on the server and the sender is on the
                // admin list.
                if (ZRoutedRpc.instance != null)
                {
                    ZPackage pkg = BuildConfigPackage();
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "OldPortalMetal_AdminUpdate", pkg);
                }
                // Undo the local change so player can't bypass the lock
                RestoreServerValues();
                // Returning skips the local apply, so a non-admin's edit simply disappears; an
                // admin's edit returns through the server's broadcast and RPC_SyncConfig.
                return;
            }

            // Local apply (server or offline)
            if (ZNetScene.instance != null)
                ApplyPortalSettings(ZNetScene.instance);

            // Only the server rebroadcasts; offline play, or a client without buffered server
            // config, just applies the values locally.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                BroadcastConfigToAll();
        }

        // -------------------------------------------------------------------
        // Serialize current config into a ZPackage
        // -------------------------------------------------------------------
        public static ZPackage BuildConfigPackage()
        {
            // This write order is the wire format: two bools, then four strings. RPC_SyncConfig
            // and RPC_AdminUpdate read in the same order, so any change must be made in all three
            // places.
            ZPackage pkg = new ZPackage();
            pkg.Write(LockConfig.Value);
            pkg.Write(BuildableWithHammer.Value);
            pkg.Write(CraftingStationName.Value);
            pkg.Write(RecipeConfig.Value);
            pkg.Write(PortalName.Value);
            pkg.Write(PortalDescription.Value);
            return pkg;
        }

        public static void BroadcastConfigToAll()
        {
            // Both senders refuse to run anywhere but the server, so a client can never issue a
            // sync.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "OldPortalMetal_SyncConfig", BuildConfigPackage());
        }

        public static void SendConfigToPeer(long peerId)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Targets one peer only; it is used right after that peer's handshake, so a joining
            // client gets the current config without a broadcast to everyone.
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, "OldPortalMetal_SyncConfig", BuildConfigPackage());
        }

        // -------------------------------------------------------------------
        // RPC: server → clients — authoritative config snapshot
        // -------------------------------------------------------------------
        public static void RPC_SyncConfig(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) return; // server already has it
            if (pkg == null) return;
            // Only the server's package is taken; one routed from any other peer is ignored.
            ZNetPeer serverPeer = ZNet.instance?.GetServerPeer();
            if (serverPeer == null || sender != serverPeer.m_uid) return;

            // All six fields are read before the lock check, in the same order BuildConfigPackage
            // writes them.
            bool locked = pkg.ReadBool();
            bool build  = pkg.ReadBool();
            string srvStation = pkg.ReadString();
            string srvRecipe  = pkg.ReadString();
            string srvName    = pkg.ReadString();
            string srvDesc    = pkg.ReadString();

            // An unlocked package only clears the buffer; the values the server forced earlier
            // stay in the local config until the player edits them.
            if (!locked)
            {
                _hasServerConfig = false; // server unlocked — restore normal local behavior
                return;
            }

            // Store server truth
            _srvBuildable = build;
            _srvStation   = srvStation;
            _srvRecipe    = srvRecipe;
            _srvName      = srvName;
            _srvDesc      = srvDesc;
            // The flag is set only after all five copies are stored, so a later local edit never
            // forwards a half-filled buffer.
            _hasServerConfig = true;

            // Writing these values into the config entries fires SettingChanged, which the flag
            // inside RestoreServerValues suppresses, so the prefab is updated once.
            RestoreServerValues();
        }

        // -------------------------------------------------------------------
        // RPC: client (admin) → server — apply update then broadcast
        // -------------------------------------------------------------------
        public static void RPC_AdminUpdate(long sender, ZPackage pkg)
        {
            // The handler is registered on every machine, so it first checks that it is running on
            // the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return;

            // The admin check compares the peer's socket host name against the game's private
            // admin list, read through Traverse; a missing list rejects everyone.
            string hostName = peer.m_socket.GetHostName();
            SyncedList adminList = Traverse.Create(ZNet.instance).Field("m_adminList").GetValue<SyncedList>();
            if (adminList == null || !adminList.Contains(hostName)) return;

            // Without the flag, each of the six assignments would run OnLocalSettingChanged on the
            // server, giving six applies and six broadcasts for one update.
            _isApplyingServerSync = true;
            try
            {
                // Unlike the client restore, this also writes LockConfig, so an admin can unlock;
                // the broadcast then carries locked=false and clients drop their buffer.
                LockConfig.Value          = pkg.ReadBool();
                BuildableWithHammer.Value = pkg.ReadBool();
                CraftingStationName.Value = pkg.ReadString();
                RecipeConfig.Value        = pkg.ReadString();
                PortalName.Value          = pkg.ReadString();
                PortalDescription.Value   = pkg.ReadString();
            }
            finally { _isApplyingServerSync = false; }

            // Applied once after all fields are set, then pushed to every client.
            if (ZNetScene.instance != null)
                ApplyPortalSettings(ZNetScene.instance);

            BroadcastConfigToAll();
        }

        // -------------------------------------------------------------------
        // Write the buffered server values back into the local config
        // -------------------------------------------------------------------
        private static void RestoreServerValues()
        {
            // The flag keeps these writes out of the forward-and-revert path; otherwise each write
            // would forward to the server and call RestoreServerValues again, recursing without
            // end.
            _isApplyingServerSync = true;
            try
            {
                BuildableWithHammer.Value = _srvBuildable;
                CraftingStationName.Value = _srvStation;
                RecipeConfig.Value        = _srvRecipe;
                PortalName.Value          = _srvName;
                PortalDescription.Value   = _srvDesc;
            }
            finally { _isApplyingServerSync = false; }

            // Applied once after all five writes instead of once per write.
            if (ZNetScene.instance != null)
                ApplyPortalSettings(ZNetScene.instance);
        }

        // -------------------------------------------------------------------
        // Reset authority state on world join/leave
        // -------------------------------------------------------------------
        public static void ResetSyncState()
        {
            // Called on each scene load; the _srv values remain, but they are ignored until a new
            // locked sync sets the flag again.
            _hasServerConfig = false;
        }

        // -------------------------------------------------------------------
        // Apply config values to the portal piece in ZNetScene
        // -------------------------------------------------------------------
        public static void ApplyPortalSettings(ZNetScene scene)
        {
            if (scene == null) return;

            // Each missing prefab, component or table makes the method return without changing
            // anything.
            GameObject portalGo = scene.GetPrefab("portal");
            if (portalGo == null) return;

            GameObject hammerGo = scene.GetPrefab("Hammer");
            if (hammerGo == null || !hammerGo.TryGetComponent(out ItemDrop itemDrop)) return;

            // The Hammer's piece table is the build-menu list that the portal is added to or
            // removed from.
            PieceTable table = itemDrop.m_itemData.m_shared.m_buildPieces;
            if (table == null) return;

            // Disabling removes the portal from the list and refreshes the local player's
            // available pieces through a private method; the name, text and cost already set on
            // the piece are left as they are.
            if (!BuildableWithHammer.Value)
            {
                if (table.m_pieces.Contains(portalGo))
                    table.m_pieces.Remove(portalGo);

                if (Player.m_localPlayer != null)
                    Traverse.Create(Player.m_localPlayer).Method("UpdateAvailablePiecesList").GetValue();
                return;
            }

            Piece portalPiece = portalGo.GetComponent<Piece>();
            // A Piece component is added if the prefab lacks one, so the fields below always have
            // a target.
            if (portalPiece == null) portalPiece = portalGo.AddComponent<Piece>();

            portalPiece.m_name        = PortalName.Value;
            portalPiece.m_description = PortalDescription.Value;
            portalPiece.m_category    = Piece.PieceCategory.Misc;
            portalPiece.m_enabled     = true;

            // Blank or whitespace clears the station. A non-blank name is trimmed before lookup,
            // and an unknown name leaves the previous station unchanged.
            if (!string.IsNullOrWhiteSpace(CraftingStationName.Value))
            {
                GameObject stationGo = scene.GetPrefab(CraftingStationName.Value.Trim());
                if (stationGo != null && stationGo.TryGetComponent(out CraftingStation station))
                    portalPiece.m_craftingStation = station;
            }
            else
            {
                portalPiece.m_craftingStation = null;
            }

            // Example: "Stone:30, GreydwarfEye:10,MoltenCore:2" gives three requirements. "Stone"
            // (no colon), ":5" (colon at index 0), "Stone:0", "Stone:x" and unknown prefabs are
            // each skipped.
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            string[] parts = RecipeConfig.Value.Split(',');
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                int sep = trimmed.IndexOf(':');
                if (sep <= 0) continue;

                string prefab = trimmed.Substring(0, sep).Trim();
                // Only positive whole amounts are kept, and each kept requirement is flagged
                // m_recover = true.
                if (int.TryParse(trimmed.Substring(sep + 1).Trim(), out int amount) && amount > 0)
                {
                    GameObject itemGo = scene.GetPrefab(prefab);
                    if (itemGo != null && itemGo.TryGetComponent(out ItemDrop item))
                        reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
                }
            }
            // If no entry parses, the previous cost stays in place instead of being replaced by an
            // empty one.
            if (reqs.Count > 0) portalPiece.m_resources = reqs.ToArray();

            // The Contains check keeps repeated applies from adding the portal to the list twice.
            if (!table.m_pieces.Contains(portalGo))
                table.m_pieces.Add(portalGo);

            if (Player.m_localPlayer != null)
                Traverse.Create(Player.m_localPlayer).Method("UpdateAvailablePiecesList").GetValue();
        }
    }

    // Copy bool settings from portal_stone → portal at world load + apply config
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Runs after the scene has built its prefab list. It clears the sync state, copies every
        /// bool field declared directly on TeleportWorld from the portal_stone prefab to the portal
        /// prefab (fields of other types are left alone), then applies the config.
        /// </summary>
        static void Postfix(ZNetScene __instance)
        {
            if (__instance == null) return;

            Plugin.ResetSyncState();

            GameObject portalObj      = __instance.GetPrefab("portal");
            GameObject portalStoneObj = __instance.GetPrefab("portal_stone");

            if (portalObj != null && portalStoneObj != null)
            {
                if (portalObj.TryGetComponent(out TeleportWorld newPortal) &&
                    portalStoneObj.TryGetComponent(out TeleportWorld oldPortal))
                {
                    foreach (FieldInfo field in AccessTools.GetDeclaredFields(typeof(TeleportWorld)))
                    {
                        if (field.FieldType == typeof(bool))
                            field.SetValue(newPortal, field.GetValue(oldPortal));
                    }
                }
            }

            Plugin.ApplyPortalSettings(__instance);
        }
    }

    // Register RPCs once the game core has initialized
    [HarmonyPatch(typeof(Game), "Start")]
    public static class Game_Start_Patch
    {
        /// <summary>
        /// Both handlers are registered on every machine; each handler decides by IsServer whether
        /// to act.
        /// </summary>
        static void Postfix()
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<ZPackage>("OldPortalMetal_SyncConfig",  Plugin.RPC_SyncConfig);
                ZRoutedRpc.instance.Register<ZPackage>("OldPortalMetal_AdminUpdate",  Plugin.RPC_AdminUpdate);
            }
        }
    }

    // Push server config to a client once its peer handshake is complete
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    public static class ZNet_RPC_PeerInfo_Patch
    {
        static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (__instance == null || !__instance.IsServer() || rpc == null) return;

            // GetPeer taking a ZRpc is a private overload, reached through Traverse; the peer's
            // m_uid is the id that the routed sync RPC targets.
            ZNetPeer peer = Traverse.Create(__instance).Method("GetPeer", new object[] { rpc }).GetValue<ZNetPeer>();
            if (peer != null)
                Plugin.SendConfigToPeer(peer.m_uid);
        }
    }
}
