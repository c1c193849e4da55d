/*
 * Runs two throttled solo-world jobs from Tick: feeding smelting stations from nearby shared
 * chests, and moving fresh ground drops into nearby chests. Tick scans loaded containers once and
 * passes that chest list to both jobs. For each smelter or drop this peer owns, up to 64 of the
 * closest chests in range are picked, and the transfer itself is handed to OwnerAutomation.Handle
 * or LiveAutoStore.TryStoreLocal. The two pass deadlines and a rotating drop cursor are the only
 * state kept between calls, and Clear resets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SolvaVik.Automation;
using UnityEngine;

namespace SolvaVik.QoL;

// Solo-only automation; inactive on a dedicated server or outside single-player worlds.
internal sealed class SoloAutomation
{
    private readonly ConfigEntry<bool> processEnabled;
    private readonly ConfigEntry<float> processRange;
    private readonly ConfigEntry<int> reserveFuel;
    private readonly ConfigEntry<int> reserveOre;
    private readonly ConfigEntry<int> maxFuel;
    private readonly ConfigEntry<int> maxOre;

    private readonly ConfigEntry<bool> storeEnabled;
    private readonly ConfigEntry<float> storeRange;
    private readonly ConfigEntry<float> pickupDistance;
    private readonly ConfigEntry<float> pickupGrace;
    private readonly ConfigEntry<int> maxDrops;

    /// <summary>
    /// Unscaled-time deadlines for the next pass of each job; zero means the job runs on the next
    /// active Tick.
    /// </summary>
    private float nextProcess;
    private float nextStore;
    /// <summary>
    /// Index where the next store pass resumes in the drop array, so the per-pass cap rotates
    /// through all drops over successive passes instead of always retrying the first ones.
    /// </summary>
    private int nextDrop;

    internal SoloAutomation(ConfigFile config)
    {
        processEnabled = config.Bind("AutoProcess", "Enabled", true,
            "Feed nearby processors from eligible chests in solo worlds.");
        processRange = config.Bind("AutoProcess", "Range", 4f, new ConfigDescription(
            "Chest distance from the processor, in meters.", new AcceptableValueRange<float>(1f, 64f)));
        reserveFuel = config.Bind("AutoProcess", "LeaveAtLeastFuel", 1, new ConfigDescription(
            "Minimum matching fuel to leave in each chest.", new AcceptableValueRange<int>(0, 999)));
        reserveOre = config.Bind("AutoProcess", "LeaveAtLeastOre", 1, new ConfigDescription(
            "Minimum matching input to leave in each chest.", new AcceptableValueRange<int>(0, 999)));
        maxFuel = config.Bind("AutoProcess", "MaxFuelTransfersPerTick", 4, new ConfigDescription(
            "Maximum fuel transferred per processor pass.", new AcceptableValueRange<int>(1, 20)));
        maxOre = config.Bind("AutoProcess", "MaxOreTransfersPerTick", 4, new ConfigDescription(
            "Maximum input transferred per processor pass.", new AcceptableValueRange<int>(1, 20)));

        storeEnabled = config.Bind("AutoStore", "Enabled", true,
            "Put recent ground drops into nearby matching chests in solo worlds.");
        storeRange = config.Bind("AutoStore", "Range", 20f, new ConfigDescription(
            "Chest distance from the drop, in meters.", new AcceptableValueRange<float>(1f, 64f)));
        pickupDistance = config.Bind("AutoStore", "MinPlayerDistance", 4f, new ConfigDescription(
            "Distance within which the player gets the pickup grace period.", new AcceptableValueRange<float>(0f, 20f)));
        pickupGrace = config.Bind("AutoStore", "PlayerProtectionSeconds", 3f, new ConfigDescription(
            "Seconds a new drop is protected while the player is nearby.", new AcceptableValueRange<float>(0f, 30f)));
        maxDrops = config.Bind("AutoStore", "MaxDropsPerTick", 24, new ConfigDescription(
            "Maximum eligible ground drops to try per pass.", new AcceptableValueRange<int>(1, 200)));
    }

    /// <summary>
    /// True only in a live single-player, non-dedicated session with a living local player and no
    /// legacy authority present; Tick does nothing otherwise.
    /// </summary>
    internal static bool IsActive =>
        ZNet.instance != null && ZNet.IsSinglePlayer && !ZNet.instance.IsDedicated() &&
        Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() &&
        !BackpackAuthority.LegacyAuthorityPresent;

    /// <summary>
    /// After this, the next active Tick runs both enabled jobs at once and drop scanning starts
    /// again from index zero.
    /// </summary>
    internal void Clear() { nextProcess = 0f; nextStore = 0f; nextDrop = 0; }

    internal void Tick()
    {
        if (!IsActive || ZNetScene.instance == null) return;
        // Unscaled time keeps the two-second and one-second intervals independent of the game's
        // time scale.
        var time = Time.unscaledTime;
        var runProcess = processEnabled.Value && time >= nextProcess;
        var runStore = storeEnabled.Value && time >= nextStore;
        if (!runProcess && !runStore) return;

        var chests = LoadedChests(Player.m_localPlayer);
        // Deadlines are set before each pass runs, so at time 10 processing next runs at 12 and
        // storing at 11.
        if (runProcess) { nextProcess = time + 2f; ProcessNearby(chests); }
        if (runStore) { nextStore = time + 1f; StoreNearby(chests); }
    }

    private static List<(ZDOID Id, Vector3 Position)> LoadedChests(Player player)
    {
        var result = new List<(ZDOID, Vector3)>();
        // Drops private chests, chests that are not built pieces, those under tombstones, ships or
        // carts, and those blocked for the local player's ID. Only the ZDO id and position are
        // kept.
        foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            var zNetView = container.GetComponent<ZNetView>();
            if (!OwnerAutomation.EligibleChest(container, zNetView) || container.GetInventory() == null ||
                container.m_privacy == Container.PrivacySetting.Private ||
                container.GetComponent<Piece>() == null ||
                container.GetComponentInParent<TombStone>() != null ||
                container.GetComponentInParent<Ship>() != null ||
                container.GetComponentInParent<Vagon>() != null ||
                ProcessChestHandoff.AccessBlock(container, player.GetPlayerID()) != null) continue;
            result.Add((zNetView.GetZDO().m_uid, container.transform.position));
        }

        return result;
    }

    /// <summary>
    /// Squared distances avoid a square root. With range 4, a chest at squared distance 16 is kept
    /// and one at 16.01 is dropped. Results come nearest first and are capped at 64.
    /// </summary>
    private static List<ZDOID> NearbyChests(
        List<(ZDOID Id, Vector3 Position)> chests, Vector3 position, float range) =>
        chests
            .Select(chest => (chest.Id, Sq: (chest.Position - position).sqrMagnitude))
            .Where(chest => chest.Sq <= range * range)
            .OrderBy(chest => chest.Sq)
            .Take(64)
            .Select(chest => chest.Id).ToList();

    private void ProcessNearby(List<(ZDOID Id, Vector3 Position)> chests)
    {
        if (chests.Count == 0) return;
        foreach (var smelter in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
        {
            var view = smelter.GetComponent<ZNetView>();
            // Only smelters whose ZDO this peer owns are fed.
            if (view == null || !view.IsValid() || !view.IsOwner()) continue;
            var ids = NearbyChests(chests, smelter.transform.position, processRange.Value);
            if (ids.Count == 0) continue;
            // One request per smelter carries its id, the configured range, caps and reserves, and
            // a count-prefixed list of chest ids. It is handed to OwnerAutomation.Handle with the
            // log callback.
            var package = new ZPackage();
            package.Write(1);
            package.Write(view.GetZDO().m_uid);
            package.Write(processRange.Value);
            package.Write(maxFuel.Value);
            package.Write(maxOre.Value);
            package.Write(reserveFuel.Value);
            package.Write(reserveOre.Value);
            package.Write(ids.Count);
            foreach (var id in ids) package.Write(id);
            OwnerAutomation.Handle(package, Log, true);
        }
    }

    private void StoreNearby(List<(ZDOID Id, Vector3 Position)> chests)
    {
        if (chests.Count == 0) return;
        // Sorting by instance ID gives a consistent order between passes, so the cursor resumes in
        // a meaningful place.
        var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.InstanceID);
        if (drops.Length == 0) return;
        var now = ZNet.instance.GetTime().Ticks;
        var playerPosition = Player.m_localPlayer.transform.position;
        var attempts = 0;
        // The counter i lets each drop be visited at most once per pass, while attempts caps only
        // the drops that reach a store attempt. For example, with 30 drops, the cursor at 28 and a
        // cap of 24, the pass visits 28, 29, 0, 1 and onward.
        for (var i = 0; i < drops.Length && attempts < maxDrops.Value; i++)
        {
            // Wraps the cursor at the end of the array, or when the array has shrunk since the
            // last pass, so the index stays in range.
            nextDrop %= drops.Length;
            var drop = drops[nextDrop++];
            if (drop == null) continue;
            var view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) continue;
            var zdo = view.GetZDO(); var item = drop.m_itemData;
            // Skips drops with no shared item data or an empty stack, and any that
            // GroundStoreRules rejects based on the piece flag, max stack size and whether the
            // item is consumable.
            if (item?.m_shared is not { } shared || item.m_stack <= 0 ||
                !GroundStoreRules.IsEligible(zdo.GetBool(ZDOVars.s_piece, false),
                    shared.m_maxStackSize, shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable))
                continue;
            // Compared against the squared pickup distance. With 4 m, a player within squared
            // distance 16 counts as nearby for the grace check.
            var sqrDistance = (playerPosition - drop.transform.position).sqrMagnitude;
            if (!GroundStoreRules.CanStoreLocalDrop(
                    now, zdo.GetLong(ZDOVars.s_spawnTime, 0), sqrDistance < pickupDistance.Value * pickupDistance.Value, pickupGrace.Value) ||
                !drop.CanPickup(true)) continue;
            var ids = NearbyChests(chests, drop.transform.position, storeRange.Value);
            if (ids.Count == 0) continue;
            // Only drops that found chests in range count toward the cap, so drops filtered out
            // earlier do not use it up.
            attempts++;
            LiveAutoStore.TryStoreLocal(zdo.m_uid, ids, storeRange.Value, Log);
        }
    }

    private static void Log(string message)
    {
        // Pause messages are logged as prefixed warnings; all other messages go to verbose
        // logging.
        if (message.StartsWith("PAUSED", StringComparison.Ordinal) ||
            message.StartsWith("AUTOSTORE PAUSED", StringComparison.Ordinal)) Plugin.Instance?.LogWarning("[BRAVARO Solo Automation] " + message);
        else Plugin.Instance?.LogVerbose("Solo Automation " + message);
    }
}
