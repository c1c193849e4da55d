/*
 * Runs the add-on's plugin entry point. Awake binds every configuration entry, applies the Harmony
 * patches and initialises the helpers, and Update then drives all per-frame work. The host
 * serialises its own settings and pushes them to every peer every two seconds. Clients keep the
 * last valid payload from the server peer and read it through Effective, while a host or offline
 * game reads its own config. Clients ping the server every five seconds with readiness and
 * backpack-preference messages, and the server's assignment and open RPCs start a coroutine that
 * waits for the backpack record and its ownership before showing it. All helper state is cleared
 * whenever the ZNet instance changes or the plugin is destroyed, so nothing carries from one
 * session into the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    /// <summary>
    /// BepInEx creates this component once per load. The static Instance lets other helpers reach
    /// its settings, logging and RPC sending.
    /// </summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginId is also the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
        /// applied under it.
        /// </summary>
        public const string PluginId = "com.selmelor.ralrino";
        public const string PluginName = "SolvaVik QoL";
        public const string PluginVersion = "1.0.31";
        /// <summary>
        /// Both sides must use the same RPC name strings: EnsureRpc registers these handlers, and
        /// ServerConfigTick and the server's backpack code invoke them.
        /// </summary>
        private const string RpcConfig = "RHQOL_Config_v1";
        private const string RpcBackpackOpen = "RHSQOL_BackpackOpen_v1";
        /// <summary>
        /// Stable hashes give every machine the same ZDO keys. OpenServerBackpack accepts a record
        /// only if the bool under the marker key is set and the long under the player key equals
        /// the local player's ID.
        /// </summary>
        private static readonly int BackpackMarkerKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack");
        private static readonly int BackpackPlayerKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Player");
        internal static Plugin Instance;
        private Harmony harmony;
        private ConfigEntry<bool> autoRepair;
        private ConfigEntry<bool> quickStack;
        private ConfigEntry<float> quickStackRange;
        private ConfigEntry<KeyCode> quickStackKey;
        private ConfigEntry<bool> craftFromChests;
        private ConfigEntry<float> craftRange;
        private ConfigEntry<bool> foodWarning;
        private ConfigEntry<string> foodWarningText;
        private ConfigEntry<bool> gearGraveMarker;
        private ConfigEntry<bool> verbose;
        /// <summary>
        /// Set by EnsureRpc so handlers are registered once per network session. Update resets it
        /// when the ZNet instance changes, so the new session's ZRoutedRpc gets its own
        /// registrations.
        /// </summary>
        private bool rpcReady;
        /// <summary>
        /// Realtime timestamp of the next client readiness ping. Zero makes the first ping go out
        /// on the first connected frame.
        /// </summary>
        private float nextAutomationReady;
        /// <summary>
        /// Compared by reference with ZNet.instance each frame. Any difference, including becoming
        /// null on leaving a world, triggers the full reset in Update.
        /// </summary>
        private ZNet lastNet;
        private double nextServerBroadcast;
        /// <summary>
        /// Stays null on a client until the first valid server payload arrives. Until then
        /// Effective returns null, and Update skips every settings-driven feature.
        /// </summary>
        private SyncedSettings clientSettings;
        private double lastConfigReceivedAt;
        private float nextFoodCheck;
        /// <summary>
        /// Keeps the food warning to one message per flashing period. It clears only when no food
        /// is flashing or the warning is disabled.
        /// </summary>
        private bool foodLowLatched;
        /// <summary>
        /// Makes RemoveAllSpecialPins run once per period in which grave markers are disabled,
        /// instead of every frame.
        /// </summary>
        private bool cleanedDisabledMarkers;
        /// <summary>
        /// Reflected peer UID field, used to address and verify peers. If it is missing, GetPeerUid
        /// returns 0 for every peer.
        /// </summary>
        private FieldInfo peerUidField;
        private SoloAutomation soloAutomation;
        private ConfigEntry<bool> backpackEnabled;
        private ConfigEntry<bool> backpackServerEnabled;
        private ConfigEntry<int> backpackInitialSlots;
        private ConfigEntry<int> backpackSlotsPerBoss;
        private ConfigEntry<string> backpackOpenEmote;
        /// <summary>
        /// Id of the last backpack that was assigned or opened. MaintainLocalBackpackHost uses it
        /// every frame to keep that container moved, hidden and registered.
        /// </summary>
        private ZDOID lastBackpackOpenId = ZDOID.None;
        private float lastBackpackOpenedAt;
        /// <summary>
        /// After a successful open, a server open RPC for the same id is ignored until the suppress
        /// time. This keeps a repeated server request from reopening the window.
        /// QueueLocalBackpackFallback clears the pair so that an explicit player request is never
        /// swallowed.
        /// </summary>
        private ZDOID backpackRetrySuppressId = ZDOID.None;
        private float backpackRetrySuppressUntil;
        /// <summary>
        /// Realtime throttle for emote-triggered open requests, 0.3 s apart.
        /// </summary>
        private float nextBackpackRequest;
        /// <summary>
        /// Null means no preference has been sent this session. The readiness tick compares it with
        /// the current setting to decide whether to resend.
        /// </summary>
        private bool? sentBackpackPreference;
        /// <summary>
        /// Last preview message and when it was logged. LogPreview drops identical text within five
        /// seconds.
        /// </summary>
        private string lastPreviewLog = string.Empty;
        private float lastPreviewLogAt;

        /// <summary>
        /// Hosts and offline play use their own config. Clients use only what the server sent, so a
        /// client's local edits to these entries have no effect while connected.
        /// </summary>
        internal SyncedSettings Effective
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null || net.IsServer())
                {
                    return LocalSettings();
                }
                return clientSettings;
            }
        }

        internal SoloAutoDoors SoloDoors { get; private set; }

        /// <summary>
        /// False when the local toggle is off or when BackpackAuthority reports
        /// ArgusBackpackPresent. Every backpack path checks it first.
        /// </summary>
        internal bool BackpackClientEnabled => (backpackEnabled?.Value ?? true) && !BackpackAuthority.ArgusBackpackPresent;
        /// <summary>
        /// The null-coalescing defaults match the bound defaults, so these properties answer
        /// sensibly before Awake has bound the entries.
        /// </summary>
        internal bool BackpackEnabledValue => backpackServerEnabled?.Value ?? true;

        internal int BackpackInitialSlotsValue => backpackInitialSlots?.Value ?? 16;
        internal int BackpackSlotsPerBossValue => backpackSlotsPerBoss?.Value ?? 8;
        /// <summary>
        /// A blank emote falls back to "wave". Trimming lets the case-insensitive comparison in
        /// QueueLocalBackpackFallback match values saved with stray spaces.
        /// </summary>
        internal string BackpackOpenEmoteValue => string.IsNullOrWhiteSpace(backpackOpenEmote?.Value) ? "wave" : backpackOpenEmote.Value.Trim();
        internal bool VerboseLoggingValue => verbose?.Value ?? false;

        /// <summary>
        /// Info-level backpack messages go through LogVerbose and appear only with VerboseLogging
        /// on. Warnings and errors below always appear.
        /// </summary>
        internal void LogBackpackInfo(string message)
        {
            LogVerbose("[RHQOL Backpack] " + message);
        }

        internal void LogBackpackWarning(string message)
        {
            LogWarning("[RHQOL Backpack] " + message);
        }

        internal void LogBackpackError(string message)
        {
            LogError("[RHQOL Backpack] " + message);
        }

        /// <summary>
        /// Constructs the solo automation helpers before binding the plugin's own entries. It
        /// caches the peer UID field before any RPC can arrive, then applies every attribute patch
        /// in the assembly before the hand-installed patch sets.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            soloAutomation = new SoloAutomation(Config);
            SoloDoors = new SoloAutoDoors(Config);
            autoRepair = Config.Bind("1 - Auto Repair", "Enabled", true,
                "Automatically repair damaged items when you approach a repair station. Forge inherits Workbench repairs, Black Forge inherits Forge + Workbench, and Galdr Table repairs all recipe-backed gear.");
            quickStack = Config.Bind("2 - Safe Quick Stack", "Enabled", true,
                "Allow safe quick stack into nearby matching chests.");
            quickStackRange = Config.Bind("2 - Safe Quick Stack", "RangeMeters", 20f,
                new ConfigDescription("Nearby chest range.", new AcceptableValueRange<float>(1f, 100f)));
            quickStackKey = Config.Bind("2 - Safe Quick Stack", "Hotkey", KeyCode.P,
                "Client hotkey. Safety rules and range are server controlled.");
            craftFromChests = Config.Bind("3 - Craft From Nearby Chests", "Enabled", true,
                "Use accessible nearby chest materials for crafting, upgrades and building.");
            craftRange = Config.Bind("3 - Craft From Nearby Chests", "RangeMeters", 20f,
                new ConfigDescription("Nearby chest range.", new AcceptableValueRange<float>(1f, 100f)));
            foodWarning = Config.Bind("4 - Food Warning", "Enabled", true,
                "Show an on-screen warning when active food reaches the vanilla flashing window.");
            foodWarningText = Config.Bind("4 - Food Warning", "Message", "EAT OR DIE!",
                "Server-controlled warning text.");
            gearGraveMarker = Config.Bind("5 - Gear Grave Marker", "Enabled", true,
                "Create a red death-skull pin for non-empty player tombstones and remove it when that grave is empty.");
            backpackEnabled = Config.Bind("Backpack", "Enabled", true,
                "Open Rusty Backpack on this PC. Turn off to opt out without deleting its contents.");
            backpackServerEnabled = Config.Bind("Backpack", "ServerEnabled", true,
                "Host-side switch for the integrated backpack. Restart the server after changing it.");
            backpackOpenEmote = Config.Bind("Backpack", "OpenEmote", "wave",
                "Emote that opens Rusty Backpack. Set the same emote on the server and participating PCs.");
            // The slot range is limited to 1–32 here. Rounding to eight-slot rows happens in the
            // backpack code, not in this binding.
            backpackInitialSlots = Config.Bind(
                "Backpack",
                "InitialSlots",
                16,
                new ConfigDescription(
                    "Server-side starting slots, rounded to whole eight-slot rows.",
                    new AcceptableValueRange<int>(1, 32)));
            backpackSlotsPerBoss = Config.Bind(
                "Backpack",
                "AdditionalSlotsPerDefeatedBoss",
                8,
                new ConfigDescription(
                    "Server-side slots added for Eikthyr and The Elder. Maximum 32 slots.",
                    new AcceptableValueRange<int>(0, 32)));
            verbose = Config.Bind("Diagnostics", "VerboseLogging", false, "Extra diagnostics in the BepInEx log.");
            // The UID is read by reflection. If the lookup fails, broadcasts skip every peer and
            // server-origin checks fail.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            peerUidField = typeof(ZNetPeer).GetField("m_uid", flags);
            harmony = new Harmony(PluginId);
            // PatchAll scans this assembly for Harmony attribute patches. AchievementSupport and
            // GameInteractionFixes then add their own through the same Harmony instance.
            harmony.PatchAll(typeof(Plugin).Assembly);
            AchievementSupport.Install(harmony);
            GameInteractionFixes.Install(harmony);
            StandaloneInventory.Initialize();
            Logger.LogInfo("[RHQOL] 1.0.31 loaded. Workstation crafting, equipment upgrades and hammer building use direct chest consumption. Integrated Rusty Backpack defaults to enabled. Solo AutoProcess, AutoStore and Auto Doors are available. Server settings are authoritative.");
        }

        /// <summary>
        /// Unpatching sits inside its own try, so a Harmony failure is only logged and every helper
        /// below is still cleared.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[RHQOL] Harmony shutdown cleanup: " + exception.Message);
            }
            soloAutomation.Clear();
            SoloDoors.Clear();
            BackpackAuthority.Clear();
            BackpackClient.Clear();
            CraftAuditClient.Clear();
            ChestAccessHandoff.Clear();
            PrepareBuildingPatch.Clear();
            OwnerMaterialTransfer.Clear();
            SolvaVik.Automation.OwnerAutomation.Clear();
            SolvaVik.Automation.LiveAutoStore.Clear();
            SolvaVik.Automation.ProcessChestHandoff.Clear();
            GearGraveService.Clear();
            // The static reference is released only if it still points to this component, so a
            // newer instance is never overwritten with null.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Builds a new snapshot on every call, so config edits on the host reach the next
        /// broadcast. A blank warning text is replaced with the default message.
        /// </summary>
        private SyncedSettings LocalSettings()
        {
            return new SyncedSettings
            {
                AutoRepair = autoRepair.Value,
                QuickStack = quickStack.Value,
                QuickStackRange = quickStackRange.Value,
                CraftFromChests = craftFromChests.Value,
                CraftRange = craftRange.Value,
                FoodWarning = foodWarning.Value,
                FoodWarningText = string.IsNullOrWhiteSpace(foodWarningText.Value) ? "EAT OR DIE!" : foodWarningText.Value,
                GearGraveMarker = gearGraveMarker.Value
            };
        }

        /// <summary>
        /// Runs the whole per-frame loop in one try. A throwing helper skips the rest of that
        /// frame, is logged, and is retried on the next frame.
        /// </summary>
        private void Update()
        {
            try
            {
                ZNet net = ZNet.instance;
                // Session boundary. This resets the plugin's own timers, latches and backpack
                // tracking, and clears the same helpers as OnDestroy, so no ids or jobs leak
                // between worlds.
                if (net != lastNet)
                {
                    lastNet = net;
                    rpcReady = false;
                    clientSettings = null;
                    nextServerBroadcast = 0d;
                    nextAutomationReady = 0f;
                    nextBackpackRequest = 0f;
                    soloAutomation.Clear();
                    SoloDoors.Clear();
                    BackpackAuthority.Clear();
                    BackpackClient.Clear();
                    sentBackpackPreference = null;
                    CraftAuditClient.Clear();
                    ChestAccessHandoff.Clear();
                    PrepareBuildingPatch.Clear();
                    OwnerMaterialTransfer.Clear();
                    SolvaVik.Automation.OwnerAutomation.Clear();
                    SolvaVik.Automation.LiveAutoStore.Clear();
                    SolvaVik.Automation.ProcessChestHandoff.Clear();
                    GearGraveService.Clear();
                    foodLowLatched = false;
                    cleanedDisabledMarkers = false;
                    lastBackpackOpenId = ZDOID.None;
                    lastBackpackOpenedAt = 0f;
                    backpackOpenCycleRunning = false;
                    backpackRetrySuppressId = ZDOID.None;
                    backpackRetrySuppressUntil = 0f;
                }
                // Network work needs both ZNet and ZRoutedRpc. In singleplayer before a world
                // loads, only the solo ticks below run.
                if (net != null && ZRoutedRpc.instance != null)
                {
                    EnsureRpc();
                    if (net.IsServer())
                    {
                        // The host broadcasts settings and runs backpack authority. Authority
                        // errors are logged separately so they cannot stop the automation ticks
                        // below.
                        ServerConfigTick(net);
                        try
                        {
                            BackpackAuthority.Tick();
                        }
                        catch (Exception exception)
                        {
                            LogBackpackError(exception.ToString());
                        }
                    }
                    else if (Time.realtimeSinceStartup >= nextAutomationReady)
                    {
                        // Readiness pings repeat every five seconds of real time for the whole
                        // session.
                        nextAutomationReady = Time.realtimeSinceStartup + 5f;
                        SendToServer("RHSQOL_AutomationReady_v2", "2");
                        SendToServer("RHSQOL_StoreReady_v3", "3");
                        SendToServer("RHSQOL_ProcessChestReady_v1", "1");
                        if (Player.m_localPlayer != null)
                        {
                            // Trace on a client with the backpack enabled. On the first ping
                            // sentBackpackPreference is null, so previouslyEnabled is false,
                            // "enabled" is sent and a resolve request follows. Later pings send
                            // nothing and request a resolve only while no id is assigned. When
                            // disabled, "disabled" is resent on every ping.
                            bool enabled = BackpackClientEnabled;
                            bool previouslyEnabled = sentBackpackPreference.GetValueOrDefault();
                            if (!enabled || sentBackpackPreference != enabled)
                            {
                                SendToServer("RHSQOL_BackpackRequest_v2", enabled ? "enabled" : "disabled");
                                sentBackpackPreference = enabled;
                            }
                            if (enabled && (BackpackClient.AssignedId.IsNone() || !previouslyEnabled))
                            {
                                RequestBackpack(false, BackpackOpenEmoteValue);
                            }
                        }
                    }
                    // OwnerAutomation ticks on host and client alike, while LiveAutoStore ticks
                    // only on clients.
                    SolvaVik.Automation.OwnerAutomation.Tick();
                    if (!net.IsServer())
                    {
                        SolvaVik.Automation.LiveAutoStore.Tick();
                    }
                }
                // Solo automation and doors tick even with no network, so they also work in
                // offline play.
                soloAutomation.Tick();
                SoloDoors.Tick();
                SyncedSettings settings = Effective;
                Player player = Player.m_localPlayer;
                // Runs regardless of settings, so an assigned backpack is kept in place even
                // before the first server config reaches a client.
                if (player != null && BackpackClientEnabled)
                {
                    MaintainLocalBackpackHost(player);
                }
                // On a client, settings stays null until the server's first config, so none of
                // these features run in that window.
                if (settings != null && player != null)
                {
                    OwnerMaterialTransfer.Tick();
                    ChestAccessHandoff.Tick();
                    NearbyCraftingUi.RefreshList(player);
                    ProximityAutoRepairService.Tick(player, settings.AutoRepair);
                    // GetKeyDown fires once per press. The range sent is the server-controlled
                    // value, and only the key comes from local config.
                    if (settings.QuickStack && !HotkeyBlocked(player) && Input.GetKeyDown(quickStackKey.Value))
                    {
                        QuickStackService.Request(player, settings.QuickStackRange);
                    }
                    FoodSlotHotkeysTick(player);
                    FoodWarningTick(player, settings);
                    StandaloneInventory.Tick();
                    CharacterPreview.Tick();
                    GearGraveService.Tick();
                    CraftAuditClient.Tick();
                    // Pins are removed once when markers become disabled. Re-enabling clears the
                    // flag, so a later disable removes them again.
                    if (!settings.GearGraveMarker && !cleanedDisabledMarkers)
                    {
                        GearGraveService.RemoveAllSpecialPins();
                        cleanedDisabledMarkers = true;
                    }
                    else if (settings.GearGraveMarker)
                    {
                        cleanedDisabledMarkers = false;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("[RHQOL] Update error: " + exception?.ToString());
            }
        }

        /// <summary>
        /// Idempotent per session. The config, open and assigned handlers are registered on every
        /// machine, backpack authority only on a host without the legacy authority present, and job
        /// handlers only on clients.
        /// </summary>
        private void EnsureRpc()
        {
            if (rpcReady)
            {
                return;
            }
            ZRoutedRpc routed = ZRoutedRpc.instance;
            routed.Register<string>(RpcConfig, OnConfig);
            routed.Register<ZDOID>(RpcBackpackOpen, OnBackpackOpen);
            routed.Register<ZDOID>("RHSQOL_BackpackAssigned_v2", OnBackpackAssigned);
            if (ZNet.instance != null && ZNet.instance.IsServer() && !BackpackAuthority.LegacyAuthorityPresent)
            {
                BackpackAuthority.RegisterRpc();
            }
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                routed.Register<ZPackage>("RHSQOL_AutomationJob_v2", OnAutomationJob);
                routed.Register<ZPackage>("RHSQOL_StoreJob_v3", OnStoreJob);
                routed.Register<ZPackage>("RHSQOL_ProcessChestHandoff_v1", OnProcessChestHandoff);
            }
            rpcReady = true;
        }

        /// <summary>
        /// Always false on the host or offline, so client-only handlers ignore everything there. On
        /// a client it is true only when the sender UID equals the server peer's UID.
        /// </summary>
        private bool FromServer(long sender)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return false;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && GetPeerUid(server) == sender;
        }

        /// <summary>
        /// Does nothing on the host or offline. The payload is wrapped as the single RPC argument,
        /// so the server handler must accept exactly that type.
        /// </summary>
        internal void SendToServer(string rpc, object payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(GetPeerUid(server), rpc, new object[] { payload });
            }
        }

        /// <summary>
        /// The payload is either "open|" followed by the emote name, or "resolve" to ask only for
        /// the assigned id.
        /// </summary>
        internal void RequestBackpack(bool open, string emote)
        {
            if (BackpackClientEnabled)
            {
                SendToServer("RHSQOL_BackpackRequest_v2", open ? "open|" + emote : "resolve");
            }
        }

        /// <summary>
        /// The boolean argument is passed through unchanged. Jobs from any sender other than the
        /// server peer are dropped.
        /// </summary>
        private void OnAutomationJob(long sender, ZPackage job)
        {
            if (!FromServer(sender))
            {
                return;
            }
            SolvaVik.Automation.OwnerAutomation.Handle(job, message => LogVerbose("Automation " + message), false);
        }

        private void OnStoreJob(long sender, ZPackage job)
        {
            if (!FromServer(sender))
            {
                return;
            }
            // The report callback sends the store outcome back to the server once LiveAutoStore
            // has handled the job.
            SolvaVik.Automation.LiveAutoStore.Handle(
                job,
                message => LogVerbose("AutoStore " + message),
                report => SendToServer("RHSQOL_StoreResult_v3", report));
        }

        /// <summary>
        /// The handoff helper receives a delegate that force-sends a ZDO to a given receiver. The
        /// reply is written as chest, sequence, outcome, and the server must read it back in that
        /// order.
        /// </summary>
        private void OnProcessChestHandoff(long sender, ZPackage job)
        {
            if (!FromServer(sender))
            {
                return;
            }
            ZDOID chest;
            int sequence;
            string outcome = SolvaVik.Automation.ProcessChestHandoff.Handle(
                job,
                (receiver, id) => ZDOMan.instance.ForceSendZDO(receiver, id),
                out chest,
                out sequence);
            LogVerbose("AutoProcess chest handoff=" + outcome + " chest=" + chest);
            ZPackage result = new ZPackage();
            result.Write(chest);
            result.Write(sequence);
            result.Write(outcome);
            SendToServer("RHSQOL_ProcessChestResult_v1", result);
        }

        internal void LogGearMarker(string message)
        {
            LogVerbose("GearMarker " + message);
        }

        /// <summary>
        /// Messages containing "ERROR", in any case, are always logged as warnings. Everything else
        /// appears only with verbose logging.
        /// </summary>
        internal void LogCraftAuditClient(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            if (message.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Logger.LogWarning("[RHQOL CraftAudit] " + message);
                return;
            }
            LogVerbose("CraftAudit " + message);
        }

        /// <summary>
        /// The id is stored for both the client helper and MaintainLocalBackpackHost. The record is
        /// then requested so the later open finds it. A failing request is ignored, because the
        /// open coroutine requests it again.
        /// </summary>
        private void OnBackpackAssigned(long sender, ZDOID id)
        {
            if (!BackpackClientEnabled || !FromServer(sender) || id.IsNone())
            {
                return;
            }
            BackpackClient.AssignedId = id;
            lastBackpackOpenId = id;
            try
            {
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.RequestZDO(id);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Client-only and silent. It acts only once the assigned backpack has a live instance, and
        /// any exception is swallowed so a half-loaded object cannot break the frame loop.
        /// </summary>
        private void MaintainLocalBackpackHost(Player player)
        {
            if (player == null || lastBackpackOpenId.IsNone())
            {
                return;
            }
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || ZNetScene.instance == null)
            {
                return;
            }
            GameObject instance = null;
            try
            {
                instance = ZNetScene.instance.FindInstance(lastBackpackOpenId);
            }
            catch
            {
            }
            if (instance == null)
            {
                return;
            }
            try
            {
                BackpackTravel.MoveAssigned(player);
                BackpackHostVisibility.HideIfRustyBackpack(instance.GetComponent<ZNetView>());
                BackpackClient.Register(instance.GetComponent<Container>());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts opens only from the server peer. It honours the post-open suppress window and
        /// lets just one open coroutine run, so opens arriving while one runs are dropped.
        /// </summary>
        private void OnBackpackOpen(long sender, ZDOID backpackId)
        {
            ZNet net = ZNet.instance;
            if (!BackpackClientEnabled || net == null || net.IsServer() || backpackId.IsNone())
            {
                return;
            }
            ZNetPeer server = null;
            try
            {
                server = net.GetServerPeer();
            }
            catch
            {
                return;
            }
            if (server == null || sender != GetPeerUid(server))
            {
                return;
            }
            LogVerbose("Backpack server open request received for " + backpackId + ".");
            float now = Time.realtimeSinceStartup;
            if (backpackId == backpackRetrySuppressId && now < backpackRetrySuppressUntil)
            {
                return;
            }
            if (!backpackOpenCycleRunning)
            {
                backpackOpenCycleRunning = true;
                StartCoroutine(OpenServerBackpackCycle(backpackId));
            }
        }

        /// <summary>
        /// On the host the request is queued to BackpackAuthority. On a client it needs a
        /// case-insensitive emote match, so "Wave" matches "wave", a living player and the 0.3 s
        /// throttle. It then clears suppression so this explicit request always reaches the server.
        /// </summary>
        internal void QueueLocalBackpackFallback(string emote)
        {
            if (!BackpackClientEnabled)
            {
                return;
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                BackpackAuthority.QueueLocalOpen(Player.m_localPlayer, emote);
                return;
            }
            if (!string.Equals(emote ?? string.Empty, BackpackOpenEmoteValue, System.StringComparison.OrdinalIgnoreCase) ||
                Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (now < nextBackpackRequest)
            {
                return;
            }
            nextBackpackRequest = now + 0.3f;
            backpackRetrySuppressId = ZDOID.None;
            backpackRetrySuppressUntil = 0f;
            RequestBackpack(true, emote);
        }

        /// <summary>
        /// True while OpenServerBackpackCycle runs, so OnBackpackOpen does not start overlapping
        /// open attempts.
        /// </summary>
        private bool backpackOpenCycleRunning;

        /// <summary>
        /// Wraps the open routine so the running flag clears once it completes, letting the next
        /// open RPC start a new cycle.
        /// </summary>
        private IEnumerator OpenServerBackpackCycle(ZDOID backpackId)
        {
            try
            {
                yield return StartCoroutine(OpenServerBackpack(backpackId));
            }
            finally
            {
                backpackOpenCycleRunning = false;
            }
        }

        /// <summary>
        /// Polls every 0.15 s until the backpack opens, the session changes, the feature is
        /// disabled or the deadline passes. Each pass records why it is still waiting, and the last
        /// reason is logged if it gives up.
        /// </summary>
        private IEnumerator OpenServerBackpack(ZDOID backpackId)
        {
            float deadline = Time.realtimeSinceStartup + 10f;
            // Teleporting keeps pushing the deadline to ten seconds ahead, capped at thirty
            // seconds after the start. For a start at t=100, the deadline is 110 and the cap is
            // 130, and teleporting at t=125 gives min(135, 130) = 130.
            float travelDeadline = deadline + 20f;
            float nextRefresh = 0f;
            ZNet startNet = ZNet.instance;
            string reason = "the network scene is still loading";
            while (ZNet.instance == startNet && BackpackClientEnabled &&
                   Time.realtimeSinceStartup < deadline)
            {
                // Checks run in order: the record arrived, the player exists, the record names
                // this player, travel has finished, and ownership is held. Only when all pass is
                // opening attempted.
                if (ZDOMan.instance != null && ZNetScene.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(backpackId);
                    Player player = Player.m_localPlayer;
                    if (zdo == null || !zdo.IsValid())
                    {
                        reason = "the server backpack record has not arrived";
                        RefreshBackpack(backpackId, false, ref nextRefresh);
                    }
                    else if (player == null)
                    {
                        reason = "the local character is still loading";
                    }
                    else if (!zdo.GetBool(BackpackMarkerKey, false) ||
                             zdo.GetLong(BackpackPlayerKey, 0L) != player.GetPlayerID())
                    {
                        reason = "the server record does not identify this character's backpack";
                        RefreshBackpack(backpackId, false, ref nextRefresh);
                    }
                    else if (player.IsTeleporting())
                    {
                        reason = "portal travel has not finished";
                        deadline = Math.Min(Time.realtimeSinceStartup + 10f, travelDeadline);
                    }
                    else if (!zdo.IsOwner())
                    {
                        reason = "the server has not handed backpack ownership to this character";
                        RefreshBackpack(backpackId, true, ref nextRefresh);
                    }
                    else
                    {
                        // Assigned before the attempt, so the client helper tracks this id even if
                        // opening fails and the loop retries.
                        BackpackClient.AssignedId = backpackId;
                        if (TryOpenOwnedServerBackpack(backpackId, zdo, player, out reason))
                        {
                            yield break;
                        }
                    }
                }
                yield return new WaitForSecondsRealtime(0.15f);
            }
            // A changed session or a disabled backpack ends the routine silently. Only a real
            // timeout warns and tells the player.
            if (ZNet.instance != startNet || !BackpackClientEnabled)
            {
                yield break;
            }
            LogBackpackWarning("Could not open server backpack " + backpackId + ": " + reason + ".");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Rusty Backpack could not open. Check the BepInEx log for the reason.");
        }

        /// <summary>
        /// The caller's nextRefresh throttles requests to one per two seconds within a single open
        /// attempt. Polls at t=0, 0.15 and 2.1 refresh at 0 and 2.1 only.
        /// </summary>
        private void RefreshBackpack(ZDOID id, bool requestOpen, ref float nextRefresh)
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextRefresh)
            {
                return;
            }
            nextRefresh = now + 2f;
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZDOMan.instance.RequestZDO(id);
            if (requestOpen)
            {
                RequestBackpack(true, BackpackOpenEmoteValue);
            }
        }

        /// <summary>
        /// Creates the object through the scene's CreateObject by reflection when no instance
        /// exists, falling back to a lookup if the call returns nothing. The open steps are: clear
        /// stale use, verify saved items, hide, register, mark in use, show. Any exception becomes
        /// the failure reason instead of escaping the coroutine.
        /// </summary>
        private bool TryOpenOwnedServerBackpack(ZDOID id, ZDO zdo, Player player, out string reason)
        {
            try
            {
                BackpackTravel.MoveAssigned(player);
                ZNetScene scene = ZNetScene.instance;
                GameObject gameObject = scene.FindInstance(id);
                if (gameObject == null)
                {
                    MethodInfo create = AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) });
                    if (create == null)
                    {
                        reason = "Valheim's method for loading the hidden backpack could not be found";
                        return false;
                    }
                    gameObject = create.Invoke(scene, new object[] { zdo }) as GameObject ?? scene.FindInstance(id);
                }
                Container container = gameObject == null ? null : gameObject.GetComponent<Container>();
                if (container == null || InventoryGui.instance == null)
                {
                    reason = "the hidden container or inventory window is unavailable";
                    return false;
                }
                BackpackTravel.ClearStaleUse(container);
                if (!BackpackOpenSafety.TryLoad(container))
                {
                    reason = "the container did not pass saved-item verification or is still in use";
                    return false;
                }
                BackpackHostVisibility.HideIfRustyBackpack(gameObject.GetComponent<ZNetView>());
                BackpackClient.Register(container);
                container.SetInUse(true);
                InventoryGui.instance.Show(container, 1);
                lastBackpackOpenId = id;
                lastBackpackOpenedAt = Time.realtimeSinceStartup;
                backpackRetrySuppressId = id;
                // Starts the four-second window in which OnBackpackOpen ignores repeat opens for
                // this id.
                backpackRetrySuppressUntil = lastBackpackOpenedAt + 4f;
                LogBackpackInfo("Opened server backpack " + id + ".");
                reason = null;
                return true;
            }
            catch (Exception exception)
            {
                reason = exception.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Only payloads from the server peer are accepted. An unparsable payload is logged and the
        /// previous settings stay in force.
        /// </summary>
        private void OnConfig(long sender, string payload)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer())
            {
                return;
            }
            ZNetPeer server = null;
            try
            {
                server = net.GetServerPeer();
            }
            catch
            {
                return;
            }
            if (server == null || sender != GetPeerUid(server))
            {
                return;
            }
            SyncedSettings received;
            if (!SyncedSettings.TryParse(payload, out received))
            {
                Logger.LogWarning("[RHQOL] Ignored invalid server config payload.");
                return;
            }
            clientSettings = received;
            lastConfigReceivedAt = Time.realtimeSinceStartup;
            if (verbose.Value)
            {
                Logger.LogInfo("[RHQOL] Server config applied.");
            }
        }

        /// <summary>
        /// Broadcasts every two seconds and serialises once per broadcast. Peers with UID 0 are
        /// skipped, and a failure for one peer is swallowed so the others still receive it.
        /// </summary>
        private void ServerConfigTick(ZNet net)
        {
            double now = Time.realtimeSinceStartup;
            if (now < nextServerBroadcast)
            {
                return;
            }
            nextServerBroadcast = now + 2d;
            string payload = SyncedSettings.Serialize(LocalSettings());
            foreach (object value in GetPeers(net))
            {
                ZNetPeer peer = value as ZNetPeer;
                if (peer == null)
                {
                    continue;
                }
                long uid = GetPeerUid(peer);
                if (uid == 0L)
                {
                    continue;
                }
                try
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcConfig, payload);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tries a parameterless GetPeers method, then the m_peers field. It returns an empty list
        /// if neither is found, so the broadcast simply sends nothing.
        /// </summary>
        private IList GetPeers(ZNet net)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            MethodInfo method = typeof(ZNet).GetMethod("GetPeers", flags, null, Type.EmptyTypes, null);
            if (method != null)
            {
                IList result = method.Invoke(net, null) as IList;
                if (result != null)
                {
                    return result;
                }
            }
            FieldInfo field = typeof(ZNet).GetField("m_peers", flags);
            IList peers = field == null ? null : field.GetValue(net) as IList;
            return peers ?? new ArrayList();
        }

        /// <summary>
        /// Returns 0 when the field is missing or not a long. Callers treat 0 as no valid peer.
        /// </summary>
        private long GetPeerUid(ZNetPeer peer)
        {
            if (peerUidField == null)
            {
                return 0L;
            }
            object value = peerUidField.GetValue(peer);
            return value is long ? (long)value : 0L;
        }

        /// <summary>
        /// Blocks hotkeys while dead, typing in chat, or with the console, text input, menu, map or
        /// inventory open, so keypresses meant for those windows don't trigger actions.
        /// </summary>
        private static bool HotkeyBlocked(Player player)
        {
            if (player == null || player.IsDead())
            {
                return true;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Alt plus Z, X or C uses the item in slots 7, 8 or 9 as returned by StandaloneInventory.
        /// A missing inventory or an empty slot shows a message, and a failing UseItem is logged
        /// instead of propagating.
        /// </summary>
        private void FoodSlotHotkeysTick(Player player)
        {
            if (HotkeyBlocked(player) || (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)))
            {
                return;
            }
            int slot = -1;
            if (Input.GetKeyDown(KeyCode.Z))
            {
                slot = 7;
            }
            else if (Input.GetKeyDown(KeyCode.X))
            {
                slot = 8;
            }
            else if (Input.GetKeyDown(KeyCode.C))
            {
                slot = 9;
            }
            if (slot < 0)
            {
                return;
            }
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData item = StandaloneInventory.GetItemInSlot(player, slot);
            if (inv == null || item == null)
            {
                player.Message(MessageHud.MessageType.Center, "That food slot is empty.");
                return;
            }
            try
            {
                player.UseItem(inv, item, false);
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[RHQOL] Food hotkey failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Samples every 0.25 s of game time. Example: food enters the flashing window and the
        /// message shows once; while it keeps flashing nothing repeats; once no food is flashing,
        /// the latch clears for the next time.
        /// </summary>
        private void FoodWarningTick(Player player, SyncedSettings settings)
        {
            if (!settings.FoodWarning)
            {
                foodLowLatched = false;
                return;
            }
            if (Time.time < nextFoodCheck)
            {
                return;
            }
            nextFoodCheck = Time.time + 0.25f;
            bool flashing = false;
            List<Player.Food> foods = player.GetFoods();
            if (foods != null)
            {
                for (int i = 0; i < foods.Count; i++)
                {
                    Player.Food food = foods[i];
                    if (food != null && food.m_item != null && food.m_item.m_shared != null &&
                        QoLRules.IsFoodFlashingWindow(food.m_time, food.m_item.m_shared.m_foodBurnTime))
                    {
                        flashing = true;
                        break;
                    }
                }
            }
            if (flashing && !foodLowLatched)
            {
                foodLowLatched = true;
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, settings.FoodWarningText, 0, null, false, true);
                }
            }
            else if (!flashing)
            {
                foodLowLatched = false;
            }
        }

        /// <summary>
        /// Drops a message identical to the previous one if it repeats within five seconds of
        /// unscaled time.
        /// </summary>
        internal void LogPreview(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (text == lastPreviewLog && Time.unscaledTime - lastPreviewLogAt < 5f)
            {
                return;
            }
            lastPreviewLog = text;
            lastPreviewLogAt = Time.unscaledTime;
            LogVerbose("Preview " + text);
        }

        internal void LogInfo(string text)
        {
            Logger.LogInfo(text);
        }

        internal void LogWarning(string text)
        {
            Logger.LogWarning(text);
        }

        internal void LogError(string text)
        {
            Logger.LogError(text);
        }

        /// <summary>
        /// The null check lets this be called before Awake has bound the entry; in that case
        /// nothing is logged.
        /// </summary>
        internal void LogVerbose(string text)
        {
            if (verbose != null && verbose.Value)
            {
                Logger.LogInfo("[RHQOL] " + text);
            }
        }
    }
}
