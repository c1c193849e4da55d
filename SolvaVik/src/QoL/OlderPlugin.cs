/*
 * Runs the mod's client and server sides and keeps its settings in step between them. Each frame,
 * Update detects a new network session, registers routed RPC handlers and then follows the
 * machine's role. A server rebroadcasts its own configured settings to every peer every two
 * seconds. A client uses the received settings as Effective, pings the server with readiness
 * messages and asks for a backpack assignment. Incoming RPCs are accepted only when the sender uid
 * matches the server peer; they then go to the automation and backpack logic, and results are sent
 * back. Opening a backpack is a coroutine that waits for the server's container to appear locally.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SolvaVik.QoL
{
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "com.selmelor.ralrino";
        public const string PluginName = "SolvaVik QoL";
        public const string PluginVersion = "1.0.2";
        private const string RpcConfig = "RHQOL_Config_v1";
        /// <summary>
        /// Hashed ZDO keys. OpenServerBackpack reads them to confirm that a ZDO is flagged by the
        /// marker key and that its player key matches the local player's ID.
        /// </summary>
        private static readonly int BackpackMarkerKey = "RHSQOL_RustyBackpack".GetStableHashCode();
        private static readonly int BackpackPlayerKey = "RHSQOL_RustyBackpack_Player".GetStableHashCode();
        private const string RpcBackpackOpen = "RHSQOL_BackpackOpen_v1";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        internal static Plugin Instance;
        private Harmony harmony;
        private ConfigEntry<bool> autoRepair, quickStack, craftFromChests, foodWarning, gearGraveMarker, verbose;
        private ConfigEntry<float> quickStackRange, craftRange;
        private ConfigEntry<KeyCode> quickStackKey;
        private ConfigEntry<string> foodWarningText;
        /// <summary>
        /// Reset whenever ZNet.instance changes, so EnsureRpc registers the handlers again for each
        /// new session.
        /// </summary>
        private bool rpcReady;
        private float nextAutomationReady;
        private float nextBackpackRequest;
        /// <summary>
        /// The backpack that MaintainLocalBackpackHost keeps under the player. It is set when the
        /// server assigns a backpack and after each successful open.
        /// </summary>
        private ZDOID lastBackpackOpenId = ZDOID.None;
        private float lastBackpackOpenedAt;
        private ZNet lastNet;
        private double nextServerBroadcast;
        /// <summary>
        /// Null until the first valid server payload arrives. While it is null, a client skips
        /// every feature in Update.
        /// </summary>
        private SyncedSettings clientSettings;
        private double lastConfigReceivedAt;
        private float nextFoodCheck;
        private bool foodLowLatched;
        private bool cleanedDisabledMarkers;
        /// <summary>
        /// Resolved once in Awake by reflection. If it is missing, GetPeerUid returns 0 for every
        /// peer.
        /// </summary>
        private FieldInfo peerUidField;
        /// <summary>
        /// True while an open coroutine runs, so further open requests are dropped until it ends.
        /// </summary>
        private bool backpackOpenCycleRunning;
        /// <summary>
        /// Together with backpackRetrySuppressUntil, ignores repeat open requests for the same
        /// backpack for 4 seconds after a successful open.
        /// </summary>
        private ZDOID backpackRetrySuppressId = ZDOID.None;
        private float backpackRetrySuppressUntil;
        /// <summary>
        /// Last preview text and when it was logged, used by LogPreview to drop repeats.
        /// </summary>
        private string lastPreviewLog = string.Empty;
        private float lastPreviewLogAt;

        /// <summary>
        /// With no ZNet, or on the server, this is built fresh from local config. A client gets the
        /// last settings received from the server, which is null until the first one arrives.
        /// </summary>
        internal SyncedSettings Effective
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null || net.IsServer()) return LocalSettings();
                return clientSettings;
            }
        }

        /// <summary>
        /// Both range entries are limited to 1–100 metres by AcceptableValueRange. Every Harmony
        /// patch in this assembly is applied before achievement support and the standalone
        /// inventory are set up.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            autoRepair = Config.Bind("1 - Auto Repair", "Enabled", true, "Automatically repair damaged items when you approach a repair station. Forge inherits Workbench repairs, Black Forge inherits Forge + Workbench, and Galdr Table repairs all recipe-backed gear.");
            quickStack = Config.Bind("2 - Safe Quick Stack", "Enabled", true, "Allow safe quick stack into nearby matching chests.");
            quickStackRange = Config.Bind("2 - Safe Quick Stack", "RangeMeters", 20f, new ConfigDescription("Nearby chest range.", new AcceptableValueRange<float>(1f, 100f)));
            quickStackKey = Config.Bind("2 - Safe Quick Stack", "Hotkey", KeyCode.P, "Client hotkey. Safety rules and range are server controlled.");
            craftFromChests = Config.Bind("3 - Craft From Nearby Chests", "Enabled", true, "Use accessible nearby chest materials for crafting, upgrades and building.");
            craftRange = Config.Bind("3 - Craft From Nearby Chests", "RangeMeters", 20f, new ConfigDescription("Nearby chest range.", new AcceptableValueRange<float>(1f, 100f)));
            foodWarning = Config.Bind("4 - Food Warning", "Enabled", true, "Show an on-screen warning when active food reaches the vanilla flashing window.");
            foodWarningText = Config.Bind("4 - Food Warning", "Message", "EAT OR DIE!", "Server-controlled warning text.");
            gearGraveMarker = Config.Bind("5 - Gear Grave Marker", "Enabled", true, "Create a red death-skull pin for non-empty player tombstones and remove it when that grave is empty.");
            verbose = Config.Bind("Diagnostics", "VerboseLogging", false, "Extra diagnostics in the BepInEx log.");
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The peer uid field is read by reflection and cached for GetPeerUid.
            peerUidField = typeof(ZNetPeer).GetField("m_uid", flags);
            harmony = new Harmony(PluginId);
            harmony.PatchAll(typeof(Plugin).Assembly);
            AchievementSupport.Install(harmony);
            StandaloneInventory.Initialize();
            Logger.LogInfo("[RHQOL] 1.0.2 loaded. Server settings are authoritative; standalone Rusty inventory enabled.");
        }

        /// <summary>
        /// A failure while unpatching is only logged, so the static services are still cleared
        /// afterwards.
        /// </summary>
        private void OnDestroy()
        {
            try { if (harmony != null) harmony.UnpatchSelf(); }
            catch (Exception ex) { Logger.LogWarning("[RHQOL] Harmony shutdown cleanup: " + ex.Message); }
            BackpackClient.Clear(); CraftAuditClient.Clear(); Automation.OwnerAutomation.Clear(); Automation.LiveAutoStore.Clear(); Automation.ProcessChestHandoff.Clear(); GearGraveService.Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Blank or whitespace-only warning text falls back to "EAT OR DIE!", so clearing the
        /// config entry still shows a message.
        /// </summary>
        private SyncedSettings LocalSettings()
        {
            return new SyncedSettings {
                AutoRepair = autoRepair.Value, QuickStack = quickStack.Value, QuickStackRange = quickStackRange.Value,
                CraftFromChests = craftFromChests.Value, CraftRange = craftRange.Value, FoodWarning = foodWarning.Value,
                FoodWarningText = string.IsNullOrWhiteSpace(foodWarningText.Value) ? "EAT OR DIE!" : foodWarningText.Value,
                GearGraveMarker = gearGraveMarker.Value
            };
        }

        /// <summary>
        /// The whole body sits inside a try, so an exception is logged and the next frame simply
        /// runs again.
        /// </summary>
        private void Update()
        {
            try
            {
                ZNet net = ZNet.instance;
                // A change of ZNet instance marks a new or ended session. All per-session state
                // and the static service caches are reset, so nothing from the previous server
                // carries over.
                if (net != lastNet)
                {
                    lastNet = net; rpcReady = false; clientSettings = null; nextServerBroadcast = 0;
                    nextAutomationReady = 0; nextBackpackRequest = 0; BackpackClient.Clear(); CraftAuditClient.Clear(); Automation.OwnerAutomation.Clear(); Automation.LiveAutoStore.Clear(); Automation.ProcessChestHandoff.Clear(); GearGraveService.Clear(); foodLowLatched = false; cleanedDisabledMarkers = false;
                    lastBackpackOpenId = ZDOID.None; lastBackpackOpenedAt = 0f; backpackOpenCycleRunning = false;
                    backpackRetrySuppressId = ZDOID.None; backpackRetrySuppressUntil = 0f;
                }
                // Networking work runs only while both ZNet and the routed RPC system exist.
                if (net != null && ZRoutedRpc.instance != null)
                {
                    EnsureRpc();
                    if (net.IsServer()) ServerConfigTick(net);
                    else if (Time.realtimeSinceStartup >= nextAutomationReady)
                    {
                        nextAutomationReady = Time.realtimeSinceStartup + 5f;
                        SendToServer("RHSQOL_AutomationReady_v2", "2");
                        SendToServer("RHSQOL_StoreReady_v3", "3");
                        SendToServer("RHSQOL_ProcessChestReady_v1", "1");
                        if (Player.m_localPlayer != null && BackpackClient.AssignedId.IsNone()) RequestBackpack(false, "wave");
                    }
                    Automation.OwnerAutomation.Tick();
                    // OwnerAutomation ticks on both roles, but LiveAutoStore ticks only on
                    // clients.
                    if (!net.IsServer()) Automation.LiveAutoStore.Tick();
                }
                SyncedSettings s = Effective;
                Player p = Player.m_localPlayer;
                // This runs before the settings check, so the backpack object follows the player
                // even before server config arrives.
                if (p != null) MaintainLocalBackpackHost(p);
                if (s == null || p == null) return;
                ProximityAutoRepairService.Tick(p, s.AutoRepair);
                // This fires only on the frame the hotkey goes down, and only when no UI is
                // blocking input.
                if (s.QuickStack && !HotkeyBlocked(p) && Input.GetKeyDown(quickStackKey.Value)) QuickStackService.Run(p, s.QuickStackRange);
                FoodSlotHotkeysTick(p);
                FoodWarningTick(p, s);
                StandaloneInventory.Tick();
                CharacterPreview.Tick();
                GearGraveService.Tick();
                CraftAuditClient.Tick();
                // Pins are removed once when markers are turned off. The flag clears when markers
                // are turned on again, so a later disable cleans up again.
                if (!s.GearGraveMarker && !cleanedDisabledMarkers) { GearGraveService.RemoveAllSpecialPins(); cleanedDisabledMarkers = true; }
                else if (s.GearGraveMarker) cleanedDisabledMarkers = false;
            }
            catch (Exception ex) { Logger.LogError("[RHQOL] Update error: " + ex); }
        }

        /// <summary>
        /// Runs once per session. Job handlers are registered only on clients, because only the
        /// server sends them. The config and backpack handlers exist on the server too, but they
        /// reject calls there.
        /// </summary>
        private void EnsureRpc()
        {
            if (rpcReady) return;
            ZRoutedRpc.instance.Register<string>(RpcConfig, OnConfig);
            ZRoutedRpc.instance.Register<ZDOID>(RpcBackpackOpen, OnBackpackOpen);
            ZRoutedRpc.instance.Register<ZDOID>("RHSQOL_BackpackAssigned_v2", OnBackpackAssigned);
            if (ZNet.instance != null && !ZNet.instance.IsServer()) { ZRoutedRpc.instance.Register<ZPackage>("RHSQOL_AutomationJob_v2", OnAutomationJob); ZRoutedRpc.instance.Register<ZPackage>("RHSQOL_StoreJob_v3", OnStoreJob); ZRoutedRpc.instance.Register<ZPackage>("RHSQOL_ProcessChestHandoff_v1", OnProcessChestHandoff); }
            rpcReady = true;
        }

        /// <summary>
        /// True only on a client, and only when the sender uid equals the server peer's uid. On the
        /// server, or with no network, it is always false, so client-only handlers ignore those
        /// calls.
        /// </summary>
        private bool FromServer(long sender)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return false;
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && GetPeerUid(peer) == sender;
        }

        /// <summary>
        /// Does nothing on the server, with no network, or with no server peer. Otherwise it routes
        /// the payload to the server peer's uid.
        /// </summary>
        internal void SendToServer(string rpc, object payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer != null) ZRoutedRpc.instance.InvokeRoutedRPC(GetPeerUid(peer), rpc, payload);
        }

        /// <summary>
        /// An open request sends "open|" plus the emote, for example "open|wave". Any other request
        /// sends "resolve".
        /// </summary>
        internal void RequestBackpack(bool open, string emote)
        {
            SendToServer("RHSQOL_BackpackRequest_v2", open ? "open|" + emote : "resolve");
        }


        private void OnAutomationJob(long sender, ZPackage job)
        {
            if (!FromServer(sender)) return;
            Automation.OwnerAutomation.Handle(job, message => LogVerbose("Automation " + message));
        }

        private void OnStoreJob(long sender, ZPackage job)
        {
            if (!FromServer(sender)) return;
            // The store result report goes straight back to the server through its own RPC.
            Automation.LiveAutoStore.Handle(job, message => LogVerbose("AutoStore " + message), report => SendToServer("RHSQOL_StoreResult_v3", report));
        }

        private void OnProcessChestHandoff(long sender, ZPackage job)
        {
            if (!FromServer(sender)) return;
            ZDOID chestId; int slot;
            // The handler gets a callback that force-sends a ZDO to a receiver, and it returns the
            // chest and slot it acted on through out parameters.
            string result = Automation.ProcessChestHandoff.Handle(job, (receiver, id) => ZDOMan.instance.ForceSendZDO(receiver, id), out chestId, out slot);
            LogVerbose("AutoProcess chest handoff=" + result + " chest=" + chestId);
            // The report is written as chest id, then slot, then result string; the reader must
            // use the same order.
            ZPackage report = new ZPackage(); report.Write(chestId); report.Write(slot); report.Write(result);
            SendToServer("RHSQOL_ProcessChestResult_v1", report);
        }

        internal void LogGearMarker(string message) { LogVerbose("GearMarker " + message); }
        /// <summary>
        /// Messages containing "ERROR" in any case become warnings even without verbose logging.
        /// Other messages are verbose only, and empty messages are ignored.
        /// </summary>
        internal void LogCraftAuditClient(string message) { if (string.IsNullOrEmpty(message)) return; if (message.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0) Logger.LogWarning("[RHQOL CraftAudit] " + message); else LogVerbose("CraftAudit " + message); }

        /// <summary>
        /// Stores the id for both BackpackClient and the follow logic. It then requests the ZDO so
        /// the data is already local when an open request arrives; errors from that request are
        /// swallowed.
        /// </summary>
        private void OnBackpackAssigned(long sender, ZDOID id)
        {
            if (!FromServer(sender) || id.IsNone()) return;
            BackpackClient.AssignedId = id;
            lastBackpackOpenId = id;
            try { if (ZDOMan.instance != null) ZDOMan.instance.RequestZDO(id); } catch { }
        }

        /// <summary>
        /// On clients, keeps the backpack object 0.6 m below the player. The local transform snaps
        /// back when it drifts more than 2 cm (0.0004 is 0.02 squared). The ZDO position is written
        /// only when this client owns it and the drift passes 1.5 m, so network updates are much
        /// rarer than local moves.
        /// </summary>
        private void MaintainLocalBackpackHost(Player player)
        {
            if (player == null || lastBackpackOpenId.IsNone()) return;
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || ZNetScene.instance == null) return;
            GameObject go = null;
            try { go = ZNetScene.instance.FindInstance(lastBackpackOpenId); } catch { }
            if (go == null) return;
            Vector3 marker = player.transform.position + Vector3.down * 0.6f;
            if ((go.transform.position - marker).sqrMagnitude > 0.0004f) go.transform.position = marker;
            try
            {
                ZNetView view = go.GetComponent<ZNetView>();
                BackpackHostVisibility.HideIfRustyBackpack(view);
                BackpackClient.Register(go.GetComponent<Container>());
                if (view != null && view.IsValid() && view.IsOwner() && (view.GetZDO().GetPosition() - marker).sqrMagnitude > (1.5f * 1.5f))
                    view.GetZDO().SetPosition(marker);
            }
            catch { }
        }

        /// <summary>
        /// Checks that the sender is the server. The request is then dropped if the same id is
        /// inside its suppress window or another open cycle is running; otherwise it starts one.
        /// </summary>
        private void OnBackpackOpen(long sender, ZDOID backpackId)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || backpackId.IsNone()) return;
            ZNetPeer server = null;
            try { server = net.GetServerPeer(); } catch { return; }
            if (server == null || sender != GetPeerUid(server)) return;
            LogVerbose("Backpack server open request received for " + backpackId + ".");
            float now = Time.realtimeSinceStartup;
            if (backpackId == backpackRetrySuppressId && now < backpackRetrySuppressUntil)
            {
                return;
            }
            if (backpackOpenCycleRunning)
            {
                return;
            }
            backpackOpenCycleRunning = true;
            StartCoroutine(OpenServerBackpackCycle(backpackId));
        }

        /// <summary>
        /// Only the "wave" emote, matched case-insensitively and with null treated as empty,
        /// triggers a request. Requests are throttled to one per 0.3 s. Suppression is cleared so
        /// this fresh request can reopen a backpack that opened within the last 4 seconds.
        /// </summary>
        internal void QueueLocalBackpackFallback(string emote)
        {
            if (!string.Equals(emote ?? string.Empty, "wave", StringComparison.OrdinalIgnoreCase)) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            float now = Time.realtimeSinceStartup;
            if (now < nextBackpackRequest) return;
            nextBackpackRequest = now + 0.3f;
            backpackRetrySuppressId = ZDOID.None;
            backpackRetrySuppressUntil = 0f;
            RequestBackpack(true, emote);
        }
        /// <summary>
        /// The finally block clears the running flag when the inner coroutine ends, so later open
        /// requests are accepted again.
        /// </summary>
        private IEnumerator OpenServerBackpackCycle(ZDOID backpackId)
        {
            try { yield return StartCoroutine(OpenServerBackpack(backpackId)); }
            finally { backpackOpenCycleRunning = false; }
        }

        /// <summary>
        /// Polls every 0.1 s of real time for up to 8 s. Each pass waits for the managers, requests
        /// the ZDO if it is absent, and stops silently if the ZDO is not flagged as a backpack or
        /// belongs to another player ID.
        /// </summary>
        private IEnumerator OpenServerBackpack(ZDOID backpackId)
        {
            float deadline = Time.realtimeSinceStartup + 8f;
            bool loggedZdo = false;
            bool loggedObject = false;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (ZDOMan.instance == null || ZNetScene.instance == null)
                {
                    yield return new WaitForSeconds(0.1f);
                    continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(backpackId);
                if (zdo == null)
                {
                    try { ZDOMan.instance.RequestZDO(backpackId); } catch { }
                    yield return new WaitForSeconds(0.1f);
                    continue;
                }
                Player player = Player.m_localPlayer;
                if (player == null || !zdo.GetBool(BackpackMarkerKey, false) || zdo.GetLong(BackpackPlayerKey, 0L) != player.GetPlayerID()) yield break;
                BackpackClient.AssignedId = backpackId;
                if (!loggedZdo) { loggedZdo = true; LogVerbose("Backpack ZDO is present locally: " + backpackId + "."); }
                GameObject go = null;
                try { go = ZNetScene.instance.FindInstance(backpackId); } catch { }
                if (go == null)
                {
                    try
                    {
                        // If the scene has no instance yet, the object is created from the ZDO
                        // through ZNetScene's CreateObject, which is looked up by reflection.
                        MethodInfo createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) });
                        if (createObject != null) go = createObject.Invoke(ZNetScene.instance, new object[] { zdo }) as GameObject;
                    }
                    catch { }
                }
                if (go != null && !loggedObject) { loggedObject = true; LogVerbose("Backpack client object is ready: " + backpackId + "."); }
                Container container = go == null ? null : go.GetComponent<Container>();
                // On success, the container is placed under the player, hidden, renamed and shown.
                // The guard stone check and auto-destroy when empty are turned off. A 4-second
                // retry suppression then starts. If this block throws, a warning is logged and the
                // next poll tries again.
                if (container != null && InventoryGui.instance != null)
                {
                    try
                    {
                        Player livePlayer = Player.m_localPlayer;
                        if (livePlayer != null) go.transform.position = livePlayer.transform.position + Vector3.down * 0.6f;
                        BackpackHostVisibility.HideIfRustyBackpack(go.GetComponent<ZNetView>());
                        container.m_name = "Rusty Backpack";
                        container.m_checkGuardStone = false;
                        container.m_autoDestroyEmpty = false;
                        BackpackClient.Register(container);
                        StandaloneInventoryUI.RegisterRustyBackpack(container.GetInventory());
                        container.SetInUse(true);
                        InventoryGui.instance.Show(container, 1);
                        lastBackpackOpenId = backpackId; lastBackpackOpenedAt = Time.realtimeSinceStartup;
                        backpackRetrySuppressId = backpackId; backpackRetrySuppressUntil = lastBackpackOpenedAt + 4f;
                        LogVerbose("Backpack opened server container " + backpackId + "; duplicate retry opens suppressed for this activation.");
                        yield break;
                    }
                    catch (Exception ex) { Logger.LogWarning("[RHQOL Backpack] Client open attempt failed: " + ex.Message); }
                }
                yield return new WaitForSeconds(0.1f);
            }
            // This line is reached only when the 8-second deadline passes without an open or an
            // early stop.
            Logger.LogWarning("[RHQOL Backpack] Timed out waiting for server backpack " + backpackId + ".");
        }

        /// <summary>
        /// Accepts a payload only from the server peer. An invalid payload leaves the previous
        /// settings in place.
        /// </summary>
        private void OnConfig(long sender, string payload)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) return;
            ZNetPeer server = null;
            try { server = net.GetServerPeer(); } catch { return; }
            if (server == null || sender != GetPeerUid(server)) return;
            SyncedSettings parsed;
            if (!SyncedSettings.TryParse(payload, out parsed)) { Logger.LogWarning("[RHQOL] Ignored invalid server config payload."); return; }
            clientSettings = parsed;
            lastConfigReceivedAt = Time.realtimeSinceStartup;
            if (verbose.Value) Logger.LogInfo("[RHQOL] Server config applied.");
        }

        /// <summary>
        /// Every 2 seconds of real time, serializes the server's local settings and sends them to
        /// each peer. Peers with uid 0 are skipped, and a failed send to one peer does not stop the
        /// rest.
        /// </summary>
        private void ServerConfigTick(ZNet net)
        {
            double now = Time.realtimeSinceStartup;
            if (now < nextServerBroadcast) return;
            nextServerBroadcast = now + 2.0;
            string payload = SyncedSettings.Serialize(LocalSettings());
            foreach (object peerObj in GetPeers(net))
            {
                ZNetPeer peer = peerObj as ZNetPeer;
                if (peer == null) continue;
                long uid = GetPeerUid(peer);
                if (uid == 0) continue;
                try { ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcConfig, payload); }
                catch { }
            }
        }

        /// <summary>
        /// Tries a GetPeers method first, then the m_peers field, then an empty ArrayList. The
        /// caller can therefore always enumerate the result.
        /// </summary>
        private System.Collections.IList GetPeers(ZNet net)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo method = typeof(ZNet).GetMethod("GetPeers", flags, null, Type.EmptyTypes, null);
            if (method != null)
            {
                System.Collections.IList peers = method.Invoke(net, null) as System.Collections.IList;
                if (peers != null) return peers;
            }
            FieldInfo field = typeof(ZNet).GetField("m_peers", flags);
            return (field == null ? null : field.GetValue(net) as System.Collections.IList) ?? new System.Collections.ArrayList();
        }

        private long GetPeerUid(ZNetPeer peer)
        {
            // Returns 0 when the field is missing or its value is not a long.
            if (peerUidField == null) return 0;
            object value = peerUidField.GetValue(peer);
            return value is long ? (long)value : 0L;
        }

        /// <summary>
        /// Input is blocked when the player is missing or dead, chat has focus, or the console, a
        /// text input, the menu, the map or the inventory is open.
        /// </summary>
        private static bool HotkeyBlocked(Player player)
        {
            if (player == null || player.IsDead()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible();
        }

        /// <summary>
        /// Alt+Z, Alt+X and Alt+C map to slots 7, 8 and 9 through
        /// StandaloneInventory.GetItemInSlot. Only one key is handled per frame, checked in that
        /// order, and an empty slot shows a centre message.
        /// </summary>
        private void FoodSlotHotkeysTick(Player player)
        {
            if (HotkeyBlocked(player)) return;
            if (!(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))) return;
            int slot = -1;
            if (Input.GetKeyDown(KeyCode.Z)) slot = 7;
            else if (Input.GetKeyDown(KeyCode.X)) slot = 8;
            else if (Input.GetKeyDown(KeyCode.C)) slot = 9;
            if (slot < 0) return;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData item = StandaloneInventory.GetItemInSlot(player, slot);
            if (inventory == null || item == null) { player.Message(MessageHud.MessageType.Center, "That food slot is empty.", 0, null); return; }
            try { player.UseItem(inventory, item, false); }
            catch (Exception ex) { Logger.LogWarning("[RHQOL] Food hotkey failed: " + ex.Message); }
        }

        /// <summary>
        /// Checks every 0.25 s of game time. The latch shows the message once each time some food
        /// enters the flashing window. For example, food enters the window and the message shows;
        /// while it stays there, nothing repeats; once no food is in the window, the latch clears
        /// and the next entry warns again.
        /// </summary>
        private void FoodWarningTick(Player player, SyncedSettings s)
        {
            if (!s.FoodWarning) { foodLowLatched = false; return; }
            if (Time.time < nextFoodCheck) return;
            nextFoodCheck = Time.time + 0.25f;
            bool low = false;
            List<Player.Food> foods = player.GetFoods();
            if (foods != null)
                for (int i = 0; i < foods.Count; i++)
                {
                    Player.Food food = foods[i];
                    if (food != null && food.m_item != null && food.m_item.m_shared != null && QoLRules.IsFoodFlashingWindow(food.m_time, food.m_item.m_shared.m_foodBurnTime)) { low = true; break; }
                }
            if (low && !foodLowLatched) { foodLowLatched = true; if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, s.FoodWarningText, 0, null); }
            else if (!low) foodLowLatched = false;
        }

        internal void LogVerbose(string text)
        {
            // The null check lets this run safely before Awake has bound the config.
            if (verbose != null && verbose.Value) Logger.LogInfo("[RHQOL] " + text);
        }


        /// <summary>
        /// The same text within 5 s of unscaled time is dropped. Different text logs at once and
        /// restarts the timer.
        /// </summary>
        internal void LogPreview(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (text == lastPreviewLog && Time.unscaledTime - lastPreviewLogAt < 5f) return;
            lastPreviewLog = text; lastPreviewLogAt = Time.unscaledTime;
            LogVerbose("Preview " + text);
        }
        /// <summary>
        /// These pass-throughs let other classes write through this plugin's logger.
        /// </summary>
        internal void LogInfo(string text) { Logger.LogInfo(text); }
        internal void LogWarning(string text) { Logger.LogWarning(text); }
        internal void LogError(string text) { Logger.LogError(text); }
    }
}
