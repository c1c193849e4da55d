/*
 * Runs the server-side logic for a hidden, per-player storage chest. On any server, TickDedicated
 * polls every ready peer about ten times a second. For each peer whose client has asked through
 * RequestRpc, it finds or creates a persistent chest ZDO tagged with that player's id, keeps the
 * chest under the player, grows it as boss keys are set, and tells the client the chest's id or
 * tells it to open the chest. On a listen host, TickLocal does the same for the local player,
 * using a live Container object that is opened straight into InventoryGui. Both paths share
 * FindDedicatedBackpackGlobal, which picks one chest per player and archives the rest. Clear
 * resets all static state.
 */
#nullable disable
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

/// <summary>
/// All state is static, so it lasts for the whole process until Clear is called.
/// </summary>
internal static class BackpackAuthority
{
    /// <summary>
    /// When a plugin with this GUID is loaded, ArgusBackpackPresent becomes true and
    /// ActivationAllowed blocks everything here.
    /// </summary>
    internal const string ArgusBackpackGuid = "ArgusMagnus.ServersideQoL.Backpack";
    /// <summary>
    /// These names must match the ones the client registers, or the routed calls are never
    /// delivered.
    /// </summary>
    internal const string ClientOpenRpc = "RHSQOL_BackpackOpen_v1";
    internal const string ClientAssignedRpc = "RHSQOL_BackpackAssigned_v2";
    internal const string RequestRpc = "RHSQOL_BackpackRequest_v2";
    internal const string DeathRpc = "RHSQOL_BackpackDeath_v2";

    /// <summary>
    /// Local-host state: the bound Container, its GameObject and its ZDO id. BindRuntimeBackpack
    /// sets all three together and ForgetRuntimeReference clears them together.
    /// </summary>
    private static Container backpack;
    private static GameObject backpackObject;
    private static ZDOID backpackId = ZDOID.None;
    /// <summary>
    /// The realtimeSinceStartup time at which the queued local open fires; -1 means nothing is
    /// queued.
    /// </summary>
    private static float openAt = -1f;
    private static float nextMaintenance;
    /// <summary>
    /// The last local player id and world uid. A change to either makes TickLocal drop the bound
    /// chest, so it is looked up again for the new pair.
    /// </summary>
    private static long lastPlayerId;
    private static long lastWorldUid;
    /// <summary>
    /// Keeps the blocking warning to one log line until Clear runs.
    /// </summary>
    private static bool argusWarningLogged;
    /// <summary>
    /// Throttles TickDedicated to one pass every 0.1 s.
    /// </summary>
    private static float nextDedicatedTick;
    /// <summary>
    /// Stable hashes of ZDO field names. MarkerKey flags a chest, PlayerKey ties it to a player id,
    /// SlotsKey stores the slot count it was sized for, CanonicalKey marks the chosen copy and
    /// ArchivedKey retires duplicates.
    /// </summary>
    private static readonly int MarkerKey = global::StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack");
    private static readonly int PlayerKey = global::StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Player");
    private static readonly int SlotsKey = global::StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Slots");
    private static readonly int CanonicalKey = global::StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Canonical");
    private static readonly int ArchivedKey = global::StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Archived");
    /// <summary>
    /// Each of these global keys that is set counts as one defeated boss in GetDesiredSlots, so the
    /// count is 0, 1 or 2.
    /// </summary>
    private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking" };
    /// <summary>
    /// Keyed by peer uid; TickDedicated removes an entry once its peer is no longer seen.
    /// </summary>
    private static readonly Dictionary<long, DedicatedPlayerState> DedicatedStates = new Dictionary<long, DedicatedPlayerState>();
    /// <summary>
    /// Rebuilt on every dedicated pass and used afterwards to prune OptedOutPeers and
    /// DedicatedStates.
    /// </summary>
    private static readonly HashSet<long> SeenDedicatedPeers = new HashSet<long>();
    /// <summary>
    /// Maps a player id to the chosen chest id. It is keyed by player rather than peer, so a player
    /// who reconnects gets the same chest without a new scan.
    /// </summary>
    private static readonly Dictionary<long, ZDOID> CanonicalBackpacks = new Dictionary<long, ZDOID>();
    private static readonly HashSet<long> DuplicateWarnings = new HashSet<long>();
    private static readonly HashSet<long> OptedOutPeers = new HashSet<long>();
    /// <summary>
    /// Set when the last global scan threw an exception. While it is set, neither path creates a
    /// chest, so an unreadable saved chest is never replaced by a new empty one.
    /// </summary>
    private static bool globalLookupFailed;
    /// <summary>
    /// Local path only: true once a saved chest was found for this player, or once the bound id
    /// stopped matching. While true, EnsureBackpack refuses to create another chest.
    /// </summary>
    private static bool persistentBagFound;

    /// <summary>
    /// When PluginInfos is null this evaluates to false.
    /// </summary>
    internal static bool LegacyAuthorityPresent => Chainloader.PluginInfos?.ContainsKey("com.selmelor.solvavikserverqol") ?? false;

    /// <summary>
    /// Linear search over the current peers; returns null when ZNet is missing or no peer has the
    /// uid.
    /// </summary>
    private static ZNetPeer FindPeer(long sender)
    {
        if (ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_uid == sender) return peer;
            }
        }

        return null;
    }

    internal static bool ArgusBackpackPresent => Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(ArgusBackpackGuid);

    /// <summary>
    /// CanonicalBackpacks is emptied too, so the next lookup for each player runs a fresh global
    /// scan.
    /// </summary>
    internal static void Clear()
    {
        backpack = null;
        backpackObject = null;
        backpackId = ZDOID.None;
        openAt = -1f;
        nextMaintenance = 0f;
        lastPlayerId = 0L;
        lastWorldUid = 0L;
        argusWarningLogged = false;
        nextDedicatedTick = 0f;
        DedicatedStates.Clear();
        CanonicalBackpacks.Clear();
        DuplicateWarnings.Clear();
        SeenDedicatedPeers.Clear();
        OptedOutPeers.Clear();
        globalLookupFailed = false;
        persistentBagFound = false;
    }

    /// <summary>
    /// Requires ZRoutedRpc.instance to exist.
    /// </summary>
    internal static void RegisterRpc()
    {
        // Clients send plain strings: "disabled", "enabled", "resolve", or "open|" followed by the
        // emote name. OnClientRequest parses them.
        ZRoutedRpc.instance.Register<string>(RequestRpc, new Action<long, string>(OnClientRequest));
        ZRoutedRpc.instance.Register<ZPackage>(DeathRpc, (long sender, ZPackage snapshot) => { });
    }

    /// <summary>
    /// Per-peer server state used by TickDedicated and the dedicated open and maintenance helpers.
    /// </summary>
    private sealed class DedicatedPlayerState
    {
        internal long PeerId;
        internal ZDOID CharacterId = ZDOID.None;
        internal long PlayerId;
        internal ZDOID BackpackId = ZDOID.None;
        /// <summary>
        /// StateFor overwrites this with the current emote id as soon as the state is created.
        /// </summary>
        internal int LastEmoteId = int.MinValue;
        internal float OpenAt = -1f;
        /// <summary>
        /// How many timed open sends are still due; each send decrements it, and they are spaced
        /// 0.35 s apart.
        /// </summary>
        internal int OpenAttemptsRemaining;
        internal float NextMaintenance;
        /// <summary>
        /// Next time MaintainDedicatedBackpack may resend the chest ZDO and the assigned-id RPC;
        /// this happens at most every 5 s.
        /// </summary>
        internal float NextAssigned;
        /// <summary>
        /// Set only by a client request. TickDedicated skips states without it, so a peer that
        /// never asks never gets a chest.
        /// </summary>
        internal bool Activated;
    }

    /// <summary>
    /// Reuses the peer's state only while the player id matches; a different character on the same
    /// peer gets a fresh state. Seeding LastEmoteId from the current emote stops an emote that is
    /// already playing from counting as new.
    /// </summary>
    private static DedicatedPlayerState StateFor(ZNetPeer peer, ZDO player)
    {
        long playerId = player.GetLong(ZDOVars.s_playerID, 0L);
        if (!DedicatedStates.TryGetValue(peer.m_uid, out DedicatedPlayerState state) || state.PlayerId != playerId)
        {
            state = new DedicatedPlayerState { PeerId = peer.m_uid, PlayerId = playerId, CharacterId = peer.m_characterID, LastEmoteId = player.GetInt(ZDOVars.s_emoteID, 0) };
            DedicatedStates[peer.m_uid] = state;
        }
        state.CharacterId = peer.m_characterID;
        return state;
    }

    /// <summary>
    /// Only the exact string "open|" plus the configured emote counts as an open request, and here
    /// the comparison is case-sensitive. For example, the configured value "wave" requires
    /// "open|wave".
    /// </summary>
    private static void OnClientRequest(long sender, string request)
    {
        Plugin plugin = Plugin.Instance;
        if (!ActivationAllowed(plugin) || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return;
        ZNetPeer peer = FindPeer(sender);
        if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) return;
        if (request == "disabled")
        {
            OptedOutPeers.Add(sender);
            // Removing the state also drops Activated, so TickDedicated ignores this peer until it
            // sends another request.
            DedicatedStates.Remove(sender);
            return;
        }
        if (request == "enabled")
        {
            OptedOutPeers.Remove(sender);
            return;
        }
        // Open and resolve requests from opted-out peers are ignored until the peer sends
        // "enabled".
        if (OptedOutPeers.Contains(sender)) return;
        ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo == null || zdo.GetBool(ZDOVars.s_dead, false) || zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L) return;
        bool isOpen = request == "open|" + plugin.BackpackOpenEmoteValue;
        bool isResolve = request == "resolve";
        if (!isOpen && !isResolve) return;
        DedicatedPlayerState state = StateFor(peer, zdo);
        state.Activated = true;
        if (EnsureDedicatedBackpack(state, zdo, plugin))
        {
            // The id is sent before any open, so the client knows which chest the open refers to.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClientAssignedRpc, state.BackpackId);
            if (isOpen)
            {
                // Because OpenAt is set to now, the next dedicated pass sends again and counts
                // down 6→0. One request therefore produces this immediate send plus six timed
                // resends.
                state.OpenAttemptsRemaining = 6;
                state.OpenAt = Time.realtimeSinceStartup;
                OpenDedicatedBackpack(state, zdo, peer, plugin);
            }
        }
    }

    /// <summary>
    /// All three conditions must hold: the setting is enabled, the plugin tested by
    /// LegacyAuthorityPresent is absent, and the competing backpack plugin is absent.
    /// </summary>
    internal static bool ActivationAllowed(Plugin plugin)
    {
        if (plugin == null || !plugin.BackpackEnabledValue || LegacyAuthorityPresent) return false;
        if (ArgusBackpackPresent)
        {
            if (!argusWarningLogged)
            {
                argusWarningLogged = true;
                plugin.LogBackpackWarning(
                    "ArgusMagnus.ServersideQoL.Backpack is still loaded. Rusty Backpack is blocked to prevent two backpack systems from touching player storage. Remove the Argus Backpack add-on before using Rusty Backpack.");
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs only on a server. Remote peers are handled on both dedicated and listen servers; the
    /// local player is handled only on a listen host.
    /// </summary>
    internal static void Tick()
    {
        Plugin plugin = Plugin.Instance;
        if (!ActivationAllowed(plugin)) return;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        TickDedicated(plugin);
        if (!ZNet.instance.IsDedicated()) TickLocal(plugin);
    }

    private static void TickLocal(Plugin plugin)
    {
        Player player = Player.m_localPlayer;
        // Turning the client setting off also drops any open that is waiting.
        if (!plugin.BackpackClientEnabled)
        {
            openAt = -1f;
            return;
        }
        if (player == null || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;

        long playerId = player.GetPlayerID();
        long worldUid = ZNet.instance.GetWorldUID();
        if (playerId != lastPlayerId || worldUid != lastWorldUid)
        {
            ForgetRuntimeReference();
            lastPlayerId = playerId;
            lastWorldUid = worldUid;
        }

        // While teleporting, openAt stays set, so the open fires after the teleport ends. If the
        // player is dead, the queued open is discarded.
        if (openAt >= 0f && Time.realtimeSinceStartup >= openAt && !player.IsTeleporting())
        {
            openAt = -1f;
            if (!player.IsDead()) OpenBackpackNow(player, plugin);
        }

        // Once per second, moves the chest under the player and tries to grow it; growth is
        // skipped during teleport.
        if (Time.realtimeSinceStartup >= nextMaintenance)
        {
            nextMaintenance = Time.realtimeSinceStartup + 1f;
            FollowPlayer(player);
            if (!player.IsTeleporting()) EnsureCapacity(player, plugin);
        }
    }

    /// <summary>
    /// Called after Player.RPC_OnDeath. On a server, the dead player's dedicated state drops its
    /// pending opens, as TickDedicated does when it reads the dead flag.
    /// </summary>
    internal static void NotifyDedicatedPlayerDeath(Player player)
    {
        if (player == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        ZDOID character = player.GetZDOID();
        foreach (DedicatedPlayerState state in DedicatedStates.Values)
        {
            if (state.CharacterId != character) continue;
            state.OpenAt = -1f;
            state.OpenAttemptsRemaining = 0;
        }
    }

    private static void TickDedicated(Plugin plugin)
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null || ZRoutedRpc.instance == null) return;
        float now = Time.realtimeSinceStartup;
        if (now < nextDedicatedTick) return;
        nextDedicatedTick = now + 0.1f;

        IList<ZNetPeer> peers = new List<ZNetPeer>(ZNet.instance.GetPeers());
        // Opted-out peers are still recorded as seen, so their opt-out is kept until they
        // disconnect.
        SeenDedicatedPeers.Clear();
        for (int peerIndex = 0; peerIndex < peers.Count; peerIndex++)
        {
            ZNetPeer peer = peers[peerIndex];
            if (peer == null || !peer.IsReady() || peer.m_uid == 0L || peer.m_characterID.IsNone()) continue;
            SeenDedicatedPeers.Add(peer.m_uid);
            if (OptedOutPeers.Contains(peer.m_uid)) continue;
            ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (player == null || !player.IsValid() || player.GetLong(ZDOVars.s_playerID, 0L) == 0L) continue;
            // A player id that no longer matches the state is skipped until the client sends a new
            // request, which rebuilds the state through StateFor.
            if (!DedicatedStates.TryGetValue(peer.m_uid, out DedicatedPlayerState state) || !state.Activated || state.PlayerId != player.GetLong(ZDOVars.s_playerID, 0L)) continue;
            state.CharacterId = peer.m_characterID;

            bool dead = player.GetBool(ZDOVars.s_dead, false);
            int emote = player.GetInt(ZDOVars.s_emoteID, 0);
            // The emote id changes each time an emote is played, so comparing it with the last
            // value reacts once per emote. The emote name is compared ignoring case.
            if (emote != state.LastEmoteId)
            {
                state.LastEmoteId = emote;
                string name = player.GetString(ZDOVars.s_emote, string.Empty);
                if (!dead && string.Equals(name, plugin.BackpackOpenEmoteValue, StringComparison.OrdinalIgnoreCase) && EnsureDedicatedBackpack(state, player, plugin))
                {
                    state.OpenAttemptsRemaining = 6;
                    state.OpenAt = now + 0.25f;
                    ZDO refreshed = ZDOMan.instance.GetZDO(state.BackpackId);
                    // Pushes the current chest data to the client before the first timed open,
                    // which fires 0.25 s later.
                    if (refreshed != null) ZDOMan.instance.ForceSendZDO(peer.m_uid, refreshed.m_uid);
                }
            }

            // Death cancels pending opens, and the continue also skips maintenance for this pass.
            if (dead)
            {
                state.OpenAt = -1;
                state.OpenAttemptsRemaining = 0;
                continue;
            }

            if (state.OpenAt >= 0f && now >= state.OpenAt)
            {
                OpenDedicatedBackpack(state, player, peer, plugin);
                state.OpenAttemptsRemaining--;
                // Example: with 6 attempts left, each send at time t leaves 5, 4 and so on, with
                // the next send at t+0.35. After the send that leaves 0, OpenAt returns to -1.
                state.OpenAt = state.OpenAttemptsRemaining > 0 ? now + 0.35f : -1f;
            }
            if (now >= state.NextMaintenance)
            {
                state.NextMaintenance = now + 1f;
                MaintainDedicatedBackpack(state, player, peer, plugin);
            }
        }

        // Forgets opt-outs and states for peers that were not seen this pass. Keys are collected
        // first because removing entries while enumerating a Dictionary throws.
        OptedOutPeers.RemoveWhere(peer => !SeenDedicatedPeers.Contains(peer));
        List<long> gone = null;
        foreach (KeyValuePair<long, DedicatedPlayerState> kv in DedicatedStates)
        {
            if (!SeenDedicatedPeers.Contains(kv.Key))
            {
                if (gone == null) gone = new List<long>();
                gone.Add(kv.Key);
            }
        }
        if (gone != null)
            for (int goneIndex = 0; goneIndex < gone.Count; goneIndex++) DedicatedStates.Remove(gone[goneIndex]);
    }

    /// <summary>
    /// Returns true when state.BackpackId refers to a valid chest for this player holding at least
    /// the desired number of slots. The cached canonical id takes priority. Missing ids trigger a
    /// global scan. If the scan threw, nothing is created; a new chest is created only when the
    /// scan cleanly found nothing.
    /// </summary>
    private static bool EnsureDedicatedBackpack(DedicatedPlayerState state, ZDO playerZdo, Plugin plugin)
    {
        if (CanonicalBackpacks.TryGetValue(state.PlayerId, out ZDOID cachedCanonical)) state.BackpackId = cachedCanonical;
        ZDO zdo = state.BackpackId.IsNone() ? null : ZDOMan.instance.GetZDO(state.BackpackId);
        // A live ZDO that fails the check (archived, unmarked, or belonging to another player)
        // returns false instead of being replaced.
        if (zdo != null && zdo.IsValid() && !IsDedicatedBackpackFor(zdo, state.PlayerId)) return false;
        if (!IsDedicatedBackpackFor(zdo, state.PlayerId))
        {
            zdo = FindDedicatedBackpackGlobal(state.PlayerId, plugin);
            if (zdo != null)
            {
                state.BackpackId = zdo.m_uid;
                CanonicalBackpacks[state.PlayerId] = zdo.m_uid;
                int slots = GetDesiredSlots(plugin);
                if (zdo.GetInt(SlotsKey, 0) < slots) zdo = ResizeDedicatedBackpack(state, playerZdo, zdo, slots, plugin);
                return zdo != null;
            }
            if (globalLookupFailed) return false;

            int desiredSlots = GetDesiredSlots(plugin);
            // New chests are placed 0.6 m below the player's position.
            ZDO created = CreateDedicatedBackpackZdo(playerZdo.GetPosition() + Vector3.down * 0.6f, state.PeerId, state.PlayerId, desiredSlots, plugin);
            if (created == null) return false;
            state.BackpackId = created.m_uid;
            CanonicalBackpacks[state.PlayerId] = created.m_uid;
            if (plugin.VerboseLoggingValue) plugin.LogBackpackInfo("CREATED dedicated backpack zdo=" + created.m_uid + " slots=" + desiredSlots + " playerId=" + state.PlayerId + ".");
            return true;
        }
        int requested = GetDesiredSlots(plugin);
        if (zdo.GetInt(SlotsKey, 0) < requested) zdo = ResizeDedicatedBackpack(state, playerZdo, zdo, requested, plugin);
        return zdo != null;
    }

    /// <summary>
    /// A null or invalid ZDO, a missing marker, the archived flag, or a different player id each
    /// make this false.
    /// </summary>
    private static bool IsDedicatedBackpackFor(ZDO zdo, long playerId) =>
        zdo != null && zdo.IsValid() && zdo.GetBool(MarkerKey, false) && !zdo.GetBool(ArchivedKey, false) && zdo.GetLong(PlayerKey, 0L) == playerId;

    /// <summary>
    /// Scans every ZDO that has a long stored under PlayerKey. Among this player's live chests, a
    /// canonical chest beats a non-canonical one, then more item stacks wins, then the ordinally
    /// smaller id string. For example, a canonical chest with 2 stacks beats a non-canonical one
    /// with 10. The winner is flagged canonical; the others are archived but kept with their
    /// contents.
    /// </summary>
    private static ZDO FindDedicatedBackpackGlobal(long playerId, Plugin plugin)
    {
        // Cleared at the start of each scan, so a later successful scan allows creation again.
        globalLookupFailed = false;
        try
        {
            List<ZDOID> ids = new List<ZDOID>(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, PlayerKey));
            ZDO best = null;
            int bestItems = -1;
            int count = 0;
            bool bestIsCanonical = false;
            var found = new List<ZDO>();
            for (int i = 0; i < ids.Count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(ids[i]);
                if (!IsDedicatedBackpackFor(zdo, playerId)) continue;
                count++;
                found.Add(zdo);
                // Falls back to the configured initial slot count when none is stored, and never
                // uses less than 1.
                int zdoSlots = Math.Max(1, zdo.GetInt(SlotsKey, plugin.BackpackInitialSlotsValue));
                GetStoredInventorySize(zdo, zdoSlots, out int width, out int height);
                int items = 0;
                try
                {
                    Inventory inventory = LoadInventoryFromZdo(zdo, width, height);
                    if (inventory != null) items = inventory.NrOfItems();
                }
                catch (Exception ex)
                {
                    // Aborts the whole scan before any canonical or archived flag is written. The
                    // outer catch then sets globalLookupFailed.
                    throw new InvalidOperationException("Could not read saved backpack " + zdo.m_uid + "; recovery must not create or archive storage.", ex);
                }
                bool zdoIsCanonical = zdo.GetBool(CanonicalKey, false);
                if (best == null || (zdoIsCanonical && !bestIsCanonical) || (zdoIsCanonical == bestIsCanonical && (items > bestItems || (items == bestItems && string.CompareOrdinal(zdo.m_uid.ToString(), best.m_uid.ToString()) < 0))))
                {
                    best = zdo;
                    bestItems = items;
                    bestIsCanonical = zdoIsCanonical;
                }
            }
            if (best != null)
            {
                best.Set(CanonicalKey, true);
                foreach (ZDO zdo in found)
                {
                    if (zdo.m_uid == best.m_uid) continue;
                    zdo.Set(CanonicalKey, false);
                    zdo.Set(ArchivedKey, true);
                }
            }
            // Warns only once per player until Clear runs.
            if (count > 1 && DuplicateWarnings.Add(playerId)) plugin.LogBackpackWarning("Found " + count + " persistent Rusty Backpack ZDOs for playerId=" + playerId + ". The canonical-backpack recovery path preserves every other saved object and its contents.");
            if (best != null && plugin.VerboseLoggingValue) plugin.LogBackpackInfo("RECOVERED global dedicated backpack zdo=" + best.m_uid + " playerId=" + playerId + " itemStacks=" + bestItems + ".");
            return best;
        }
        catch (Exception ex)
        {
            globalLookupFailed = true;
            plugin.LogBackpackWarning("Global backpack recovery failed for playerId=" + playerId + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Builds the chest as a bare ZDO, without spawning an object on the server. It uses the
    /// private chest prefab's hash, or the wood chest's if the first is missing, writes an empty
    /// inventory of the computed size, and gives ownership to the requesting peer.
    /// </summary>
    private static ZDO CreateDedicatedBackpackZdo(Vector3 position, long peerId, long playerId, int slots, Plugin plugin)
    {
        GameObject hostPrefab = ZNetScene.instance.GetPrefab("piece_chest_private");
        if (hostPrefab == null) hostPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
        if (hostPrefab == null)
        {
            plugin.LogBackpackError("Could not find a vanilla chest prefab to host the dedicated Rusty backpack.");
            return null;
        }
        BackpackCapacityRules.GetBackpackInventorySize(slots, out int width, out int height);
        int hash = global::StringExtensionMethods.GetStableHashCode(hostPrefab.name);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, hash);
        if (zdo == null) return null;
        zdo.SetPrefab(hash);
        zdo.SetRotation(Quaternion.identity);
        zdo.Persistent = true;
        ZNetView view = hostPrefab.GetComponent<ZNetView>();
        if (view != null) zdo.SetType(view.m_type);
        zdo.SetDistant(true);
        zdo.Set(MarkerKey, true);
        zdo.Set(CanonicalKey, true);
        zdo.Set(PlayerKey, playerId);
        zdo.Set(SlotsKey, slots);
        zdo.Set(ZDOVars.s_addedDefaultItems, true);
        SetContainerCustomFields(zdo, width, height, "Rusty Backpack");
        // Stores an empty inventory serialized at the chosen width and height, so the items field
        // is present from the start.
        zdo.Set(ZDOVars.s_items, SaveInventoryBytes(new Inventory("Rusty Backpack", null, width, height)));
        zdo.SetOwner(peerId);
        ZDOMan.instance.ForceSendZDO(peerId, zdo.m_uid);
        return zdo;
    }

    /// <summary>
    /// Writes string-named fields for size, name, guard-stone check, auto-destroy and removal onto
    /// the ZDO. GetStoredInventorySize and ResizeDedicatedBackpack read width and height back from
    /// these same names.
    /// </summary>
    private static void SetContainerCustomFields(ZDO zdo, int width, int height, string name)
    {
        zdo.Set("HasFields", true);
        zdo.Set("HasFieldsContainer", true);
        zdo.Set("Container.m_width", width);
        zdo.Set("Container.m_height", height);
        zdo.Set("Container.m_name", name);
        zdo.Set("Container.m_checkGuardStone", false);
        zdo.Set("Container.m_autoDestroyEmpty", false);
        zdo.Set("HasFieldsPiece", true);
        zdo.Set("Piece.m_canBeRemoved", false);
    }

    /// <summary>
    /// Keeps the stored width and grows only the height, which never shrinks. Example: width 8 and
    /// 20 desired slots give (20+7)/8 = 3 rows, so 24 slots. Items are not touched.
    /// </summary>
    private static ZDO ResizeDedicatedBackpack(DedicatedPlayerState state, ZDO playerZdo, ZDO oldZdo, int desiredSlots, Plugin plugin)
    {
        int width = Math.Max(1, oldZdo.GetInt("Container.m_width", BackpackCapacity.Width));
        int height = Math.Max(oldZdo.GetInt("Container.m_height", 1), (desiredSlots + width - 1) / width);
        oldZdo.Set(SlotsKey, desiredSlots);
        SetContainerCustomFields(oldZdo, width, height, "Rusty Backpack");
        ZDOMan.instance.ForceSendZDO(state.PeerId, oldZdo.m_uid);
        return oldZdo;
    }

    /// <summary>
    /// Keeps the chest 0.6 m below the player, moving it only when it is more than 1.5 m away (2.25
    /// is 1.5 squared). Also reclaims ownership for the peer and re-announces the id every 5 s.
    /// </summary>
    private static void MaintainDedicatedBackpack(DedicatedPlayerState state, ZDO playerZdo, ZNetPeer peer, Plugin plugin)
    {
        if (!EnsureDedicatedBackpack(state, playerZdo, plugin)) return;
        ZDO zdo = ZDOMan.instance.GetZDO(state.BackpackId);
        if (zdo == null) return;
        zdo.SetDistant(true);
        Vector3 target = playerZdo.GetPosition() + Vector3.down * 0.6f;
        if ((zdo.GetPosition() - target).sqrMagnitude > 2.25f) MoveDedicatedZdo(zdo, target, peer.m_uid);
        if (zdo.GetOwner() != peer.m_uid) zdo.SetOwner(peer.m_uid);
        if (Time.realtimeSinceStartup >= state.NextAssigned)
        {
            state.NextAssigned = Time.realtimeSinceStartup + 5f;
            ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ClientAssignedRpc, zdo.m_uid);
        }
    }

    private static void MoveDedicatedZdo(ZDO zdo, Vector3 position, long peerId)
    {
        zdo.SetPosition(position);
        ZDOMan.instance.ForceSendZDO(peerId, zdo.m_uid);
    }

    /// <summary>
    /// Unlike maintenance, this moves and resends the chest on every call, however close it already
    /// is.
    /// </summary>
    private static void OpenDedicatedBackpack(DedicatedPlayerState state, ZDO playerZdo, ZNetPeer peer, Plugin plugin)
    {
        if (!EnsureDedicatedBackpack(state, playerZdo, plugin)) return;
        ZDO zdo = ZDOMan.instance.GetZDO(state.BackpackId);
        if (zdo == null) return;
        zdo.SetDistant(true);
        if (zdo.GetOwner() != peer.m_uid)
        {
            // Do not assign a server session as the client that will open this object.
            zdo.SetOwner(peer.m_uid);
        }
        MoveDedicatedZdo(zdo, playerZdo.GetPosition() + Vector3.down * 0.6f, peer.m_uid);
        ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ClientOpenRpc, zdo.m_uid);
        if (plugin.VerboseLoggingValue) plugin.LogBackpackInfo("OPEN-SENT dedicated backpack zdo=" + zdo.m_uid + " player=" + peer.m_playerName + " attemptsLeft=" + state.OpenAttemptsRemaining + ".");
    }

    /// <summary>
    /// Width and height stored on the ZDO take priority over the size computed from slots; each is
    /// at least 1.
    /// </summary>
    private static void GetStoredInventorySize(ZDO zdo, int slots, out int width, out int height)
    {
        BackpackCapacityRules.GetBackpackInventorySize(slots, out width, out height);
        width = Math.Max(1, zdo.GetInt("Container.m_width", width));
        height = Math.Max(1, zdo.GetInt("Container.m_height", height));
    }

    /// <summary>
    /// Missing or empty saved bytes produce an empty inventory of the given size.
    /// </summary>
    private static Inventory LoadInventoryFromZdo(ZDO zdo, int width, int height)
    {
        Inventory inventory = new Inventory("Rusty Backpack", null, width, height);
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
        if (bytes != null && bytes.Length > 0)
        {
            ZPackage package = new ZPackage();
            package.Load(bytes);
            inventory.Load(package);
        }
        return inventory;
    }

    private static byte[] SaveInventoryBytes(Inventory inventory)
    {
        ZPackage package = new ZPackage();
        inventory.Save(package);
        return package.GetArray();
    }

    /// <summary>
    /// Listen host only, for the local player. The emote is compared ignoring case, and "wave" is
    /// used when no emote is configured. Repeating the emote just pushes the open 0.15 s later.
    /// </summary>
    internal static void QueueLocalOpen(Player player, string emote)
    {
        Plugin plugin = Plugin.Instance;
        if (player == null || player != Player.m_localPlayer || player.IsDead() || !ActivationAllowed(plugin) || !plugin.BackpackClientEnabled || ZNet.instance == null || ZNet.instance.IsDedicated() || !ZNet.instance.IsServer()) return;
        if (!string.Equals(emote ?? string.Empty, plugin.BackpackOpenEmoteValue ?? "wave", StringComparison.OrdinalIgnoreCase)) return;
        openAt = Time.realtimeSinceStartup + 0.15f;
    }

    /// <summary>
    /// Binds or creates the chest, clears stale use, and lets BackpackOpenSafety veto the open
    /// before showing it. Any exception shows a message to the player instead of throwing.
    /// </summary>
    private static void OpenBackpackNow(Player player, Plugin plugin)
    {
        try
        {
            if (InventoryGui.instance == null || !EnsureBackpack(player, plugin) || backpack == null)
            {
                player.Message(MessageHud.MessageType.Center, "Rusty Backpack could not find or load its saved container. Check the BepInEx log.");
                return;
            }
            BackpackTravel.ClearStaleUse(backpack);
            if (!BackpackOpenSafety.TryLoad(backpack))
            {
                player.Message(MessageHud.MessageType.Center, "Rusty Backpack stayed closed to protect saved items. Check the BepInEx log.");
                return;
            }
            FollowPlayer(player);
            BackpackClient.Register(backpack);
            backpack.SetInUse(true);
            InventoryGui.instance.Show(backpack, 1);
            plugin.LogBackpackInfo("Opened solo backpack " + backpackId + " with " + backpack.GetInventory().NrOfItems() + " stacks.");
        }
        catch (Exception ex)
        {
            plugin.LogBackpackError("Open failed: " + ex);
            player.Message(MessageHud.MessageType.Center, "Rusty Backpack could not open. Check the BepInEx log.");
        }
    }

    /// <summary>
    /// Reuses a bound chest. Otherwise it looks for a saved one, and creates a chest only when the
    /// last scan did not throw and no saved chest was found.
    /// </summary>
    private static bool EnsureBackpack(Player player, Plugin plugin)
    {
        if (backpackObject != null && backpack != null) return true;
        long playerId = player.GetPlayerID();
        GameObject existing = FindExistingBackpack(player, playerId, plugin);
        if (existing != null)
        {
            BindRuntimeBackpack(existing);
            EnsureCapacity(player, plugin);
            return backpack != null;
        }
        if (globalLookupFailed || persistentBagFound) return false;
        int slots = GetDesiredSlots(plugin);
        GameObject created = CreateHiddenBackpack(player, playerId, slots, plugin);
        if (created == null) return false;
        BindRuntimeBackpack(created);
        return backpack != null;
    }

    /// <summary>
    /// If a bound id no longer points to this player's chest, it records that a chest exists and
    /// returns null, so no new chest is made. Otherwise it takes ownership of the found chest,
    /// moves it under the player, and either reuses the live object or spawns one through
    /// ZNetScene.CreateObject, found by reflection.
    /// </summary>
    private static GameObject FindExistingBackpack(Player player, long playerId, Plugin plugin)
    {
        ZDO zdo = backpackId.IsNone() ? null : ZDOMan.instance.GetZDO(backpackId);
        if (!backpackId.IsNone() && !IsDedicatedBackpackFor(zdo, playerId))
        {
            persistentBagFound = true;
            return null;
        }
        if (zdo == null) zdo = FindDedicatedBackpackGlobal(playerId, plugin);
        persistentBagFound = zdo != null;
        if (zdo == null) return null;
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.SetPosition(player.transform.position + Vector3.down * 0.5f);
        GameObject host = ZNetScene.instance.FindInstance(zdo.m_uid);
        if (host is null)
        {
            host = AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) })?.Invoke(ZNetScene.instance, new object[] { zdo }) as GameObject;
        }
        return host;
    }

    /// <summary>
    /// Temporarily edits the prefab's Container so Instantiate copies the chest settings. The
    /// finally block puts the prefab back even if Instantiate throws, so later chests built from
    /// this prefab keep its normal settings.
    /// </summary>
    private static GameObject CreateHiddenBackpack(Player player, long playerId, int slots, Plugin plugin)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_private");
        if (prefab == null) prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
        if (prefab == null) { plugin.LogBackpackError("Could not find a vanilla chest prefab to host the Rusty backpack."); return null; }
        Container sourceContainer = prefab.GetComponent<Container>();
        if (sourceContainer == null) { plugin.LogBackpackError("Selected vanilla chest prefab has no Container component."); return null; }

        BackpackCapacityRules.GetBackpackInventorySize(slots, out int width, out int height);
        int originalWidth = sourceContainer.m_width;
        int originalHeight = sourceContainer.m_height;
        string originalName = sourceContainer.m_name;
        Container.PrivacySetting originalPrivacy = sourceContainer.m_privacy;
        bool originalGuardCheck = sourceContainer.m_checkGuardStone;
        bool originalAutoDestroy = sourceContainer.m_autoDestroyEmpty;
        GameObject host = null;
        try
        {
            sourceContainer.m_width = width;
            sourceContainer.m_height = height;
            sourceContainer.m_name = "Rusty Backpack";
            sourceContainer.m_privacy = Container.PrivacySetting.Private;
            sourceContainer.m_checkGuardStone = false;
            sourceContainer.m_autoDestroyEmpty = false;
            Vector3 position = player.transform.position + Vector3.down * 0.5f;
            host = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        }
        finally
        {
            sourceContainer.m_width = originalWidth;
            sourceContainer.m_height = originalHeight;
            sourceContainer.m_name = originalName;
            sourceContainer.m_privacy = originalPrivacy;
            sourceContainer.m_checkGuardStone = originalGuardCheck;
            sourceContainer.m_autoDestroyEmpty = originalAutoDestroy;
        }
        if (host == null) return null;
        ZNetView view = host.GetComponent<ZNetView>();
        Container container = host.GetComponent<Container>();
        // An incomplete host is destroyed so no unmarked chest is left behind.
        if (view == null || view.GetZDO() == null || container == null) { plugin.LogBackpackError("Vanilla chest host did not initialize correctly."); UnityEngine.Object.Destroy(host); return null; }
        ZDO zdo = view.GetZDO();
        zdo.Persistent = true;
        zdo.Set(MarkerKey, true); zdo.Set(PlayerKey, playerId); zdo.Set(SlotsKey, slots); zdo.Set(CanonicalKey, true);
        zdo.Set(ZDOVars.s_addedDefaultItems, true);
        SetContainerCustomFields(zdo, width, height, "Rusty Backpack");
        BackpackHostVisibility.HideIfRustyBackpack(view);
        if (plugin.VerboseLoggingValue) plugin.LogBackpackInfo("CREATED local-test backpack zdo=" + zdo.m_uid + " slots=" + slots + " (" + width + "x" + height + ") player=" + playerId + ".");
        return host;
    }

    /// <summary>
    /// Passing null clears the Container and the id.
    /// </summary>
    private static void BindRuntimeBackpack(GameObject host)
    {
        backpackObject = host;
        backpack = host == null ? null : host.GetComponent<Container>();
        ZNetView view = host == null ? null : host.GetComponent<ZNetView>();
        backpackId = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
        // Shares the bound id with BackpackClient so both sides refer to the same chest.
        BackpackClient.AssignedId = backpackId;
        if (backpack != null)
        {
            backpack.m_privacy = Container.PrivacySetting.Private;
            BackpackHostVisibility.HideIfRustyBackpack(view);
        }
    }

    /// <summary>
    /// The local chest sits 0.5 m below the player, while the dedicated path uses 0.6 m.
    /// </summary>
    private static void FollowPlayer(Player player)
    {
        if (player != null) BackpackTravel.Move(backpackId, player.GetPlayerID(), player.transform.position + Vector3.down * 0.5f);
    }

    /// <summary>
    /// Capacity is measured as width times height. For example, an 8×2 inventory holds 16 slots; if
    /// 24 are desired, growth is attempted, but only while this side owns the ZDO.
    /// </summary>
    private static void EnsureCapacity(Player player, Plugin plugin)
    {
        if (backpack == null || backpackObject == null) return;
        int desired = GetDesiredSlots(plugin);
        Inventory inventory = backpack.GetInventory();
        if (inventory == null || inventory.GetWidth() * inventory.GetHeight() >= desired) return;
        ZNetView view = backpack.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner()) BackpackCapacity.TryGrow(backpack, view, desired);
    }

    /// <summary>
    /// A boss key whose lookup throws counts as not defeated.
    /// </summary>
    private static int GetDesiredSlots(Plugin plugin)
    {
        int defeatedBossCount = 0;
        if (ZoneSystem.instance != null)
            for (int i = 0; i < BossKeys.Length; i++)
                try { if (ZoneSystem.instance.GetGlobalKey(BossKeys[i])) defeatedBossCount++; }
                catch { }
        return BackpackCapacityRules.CalculateBackpackSlots(plugin.BackpackInitialSlotsValue, plugin.BackpackSlotsPerBossValue, defeatedBossCount);
    }
    /// <summary>
    /// Leaves persistentBagFound and globalLookupFailed unchanged, so a blocked creation stays
    /// blocked after rebinding.
    /// </summary>
    private static void ForgetRuntimeReference() { backpack = null; backpackObject = null; backpackId = ZDOID.None; BackpackClient.AssignedId = ZDOID.None; }
}
