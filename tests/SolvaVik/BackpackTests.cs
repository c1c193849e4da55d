// Rusty Backpack opened on the emote: the host's hidden chest (create, reopen, slots, boss growth,
// duplicates), the dedicated server's answers (assign, timed opens, resolve, opt-out, death), the
// client's open (foreign senders, timeout, opt-out) and the rules while open.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using SolvaVik.QoL;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests;

/// <summary>
/// Helpers for the backpack tests and the grave tests, where peer 100 is the server and 2 is the
/// local client.
/// </summary>
internal static class Bag
{
    internal const string Request = "RHSQOL_BackpackRequest_v2", Assigned = "RHSQOL_BackpackAssigned_v2", Open = "RHSQOL_BackpackOpen_v1";
    /// <summary>
    /// ZDO keys are hashed with GetStableHashCode, so the tests read the same fields the code
    /// writes.
    /// </summary>
    internal static readonly int Marker = "RHSQOL_RustyBackpack".GetStableHashCode(), PlayerKey = "RHSQOL_RustyBackpack_Player".GetStableHashCode(),
        Slots = "RHSQOL_RustyBackpack_Slots".GetStableHashCode(), Archived = "RHSQOL_RustyBackpack_Archived".GetStableHashCode();

    /// <summary>
    /// Reads the inventory window's private current container by reflection. It is null when no
    /// container is shown.
    /// </summary>
    internal static Container Shown() => // what the inventory window shows
        (Container)typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(InventoryGui.instance);

    /// <summary>
    /// Archived records still carry the marker and player key, so they are included in the list.
    /// </summary>
    internal static List<ZDO> Records(long playerId) =>
        ZDOMan.instance.GetAllZDOs().Where(z => z.GetBool(Marker) && z.GetLong(PlayerKey) == playerId).ToList();

    internal static List<ZRoutedRpc.Call> Sent(string name, long target) => Host.Outbox.Where(c => c.Name == name && c.Target == target).ToList();

    /// <summary>
    /// Backpack RPC names sent to one peer, in send order, so tests can compare exact sequences.
    /// </summary>
    internal static IEnumerable<string> Names(long target) => Host.Outbox.Where(c => c.Target == target && c.Name.StartsWith("RHSQOL_Backpack")).Select(c => c.Name);

    internal static byte[] Bytes(int width, int height, params ItemDrop.ItemData[] items)
    {
        var inventory = new Inventory("bag", null, width, height);
        foreach (var item in items)
            _ = inventory.AddItem(item, item.m_gridPos) || inventory.AddItem(item);
        var pkg = new ZPackage();
        inventory.Save(pkg);
        return pkg.GetArray();
    }

    // Joins the server (peer 100) as client 2 with a new local character.
    internal static Player JoinAsClient(World world, Vector3 at)
    {
        // Records keyed to player 1 are treated as this character's in the tests, and those keyed
        // to 9 as another's.
        Host.StartClient(100L, 2L);
        Host.RegisterWorldPrefabs();
        var player = Host.SpawnLocalPlayer(at);
        world.Frames(0.1f);
        return player;
    }

    // The backpack record as the server creates it and hands it to client 2.
    internal static ZDO ServerRecord(long playerId, Vector3 at, int height, params ItemDrop.ItemData[] items)
    {
        ZDO zdo = Host.AddRemoteZDO(100L, "piece_chest_private", at);
        zdo.Persistent = true;
        zdo.Set(Marker, true);
        zdo.Set(PlayerKey, playerId);
        // Slots are 8 per row, so height 2 gives 16.
        zdo.Set(Slots, 8 * height);
        // These flags and the width and height fields make the instantiated container take 8 by
        // height.
        foreach (string key in new[] { "HasFields", "HasFieldsContainer" })
            zdo.Set(key, true);
        zdo.Set("Container.m_width", 8);
        zdo.Set("Container.m_height", height);
        zdo.Set(ZDOVars.s_items, Bytes(8, height, items));
        // Owner 2 is the local client, so the record arrives already owned here.
        zdo.SetOwner(2L);
        return zdo;
    }

    internal static Container OpenAssigned(World world, ZDO record)
    {
        // Assigned comes before Open, as the server sends them. Half a second of frames lets the
        // window open before it is read.
        Host.Deliver(100L, Assigned, record.m_uid);
        Host.Deliver(100L, Open, record.m_uid);
        world.Frames(0.5f);
        return Shown();
    }

}

public class BackpackTests
{
    /// <summary>
    /// Returns the shown container after the wave emote, or null if nothing opened.
    /// </summary>
    private static Container Wave(World world, Player player)
    {
        player.StartEmote("wave");
        world.Frames(0.4f);
        return Bag.Shown();
    }

    [Fact]
    public void HostEmoteCreatesAHiddenChestReopensItAndGrowsInWholeRowsWithBossKeysUpTo32()
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        Host.MakeItemPrefab("Wood");
        ConfigEntry<int> first = World.Setting<int>("backpackInitialSlots"), extra = World.Setting<int>("backpackSlotsPerBoss");
        try
        {
            (first.Value, extra.Value) = (10, 12);
            world.Frames(0.1f);
            world.Player.StartEmote("sit");
            // The sit emote opens nothing. Only the wave emote does.
            world.Frames(0.4f);
            Assert.Null(Bag.Shown());
            Container bag = Wave(world, world.Player);
            ZDO zdo = bag.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(zdo.m_uid, Assert.Single(Bag.Records(1L)).m_uid);
            Assert.True(zdo.Persistent);
            Assert.Equal("piece_chest_private".GetStableHashCode(), zdo.GetPrefab());
            Assert.Equal((8, 2, 10), (bag.GetInventory().GetWidth(), bag.GetInventory().GetHeight(), zdo.GetInt(Bag.Slots)));
            // The chest is hidden, with no renderer enabled, and placed below the player.
            Assert.DoesNotContain(bag.GetComponentsInChildren<Renderer>(true), r => r.enabled);
            Assert.True(bag.transform.position.y < world.Player.transform.position.y);
            Assert.True(bag.GetInventory().AddItem(Host.CreateItem("Wood", 10)));
            InventoryGui.instance.Hide();
            world.Frames(0.2f);
            Assert.Same(bag, Wave(world, world.Player));
            Assert.Equal(10, bag.GetInventory().CountItems("$item_wood"));
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            world.Frames(1.2f);
            // Eikthyr adds 12 slots, 10 + 12 = 22, which needs 3 rows. The Elder would make 34,
            // but that is held at 32 slots in 4 rows. Stored items survive both.
            Assert.Equal((3, 22), (bag.GetInventory().GetHeight(), zdo.GetInt(Bag.Slots)));
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            world.Frames(1.2f);
            Assert.Equal((4, 32), (bag.GetInventory().GetHeight(), zdo.GetInt(Bag.Slots)));
            Assert.Equal(10, bag.GetInventory().CountItems("$item_wood"));
            Assert.Empty(World.Log("Error"));
            Assert.Empty(Engine.Errors);
        }
        finally { (first.Value, extra.Value) = (16, 8); }
    }

    [Fact]
    public void TwoSavedChestsForOnePlayerKeepTheFullerOneAndArchiveTheOther()
    {
        using var world = new World();
        Host.MakeItemPrefab("Wood");
        var full = Host.SpawnChest("piece_chest_private", new Vector3(0f, -0.5f, 0f), 1L, 8, 2, Host.CreateItem("Wood", 5));
        var empty = Host.SpawnChest("piece_chest_private", new Vector3(0f, -0.5f, 0f), 1L, 8, 2);
        foreach (var chest in new[] { full, empty })
        {
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            zdo.Set(Bag.Marker, true);
            zdo.Set(Bag.PlayerKey, 1L);
            zdo.Set(Bag.Slots, 16);
        }
        world.Frames(0.1f);
        // Both records belong to player 1. The one holding items is opened and the empty one is
        // marked archived, not deleted, so two records remain and a warning is logged.
        Assert.Same(full, Wave(world, world.Player));
        Assert.False(full.GetComponent<ZNetView>().GetZDO().GetBool(Bag.Archived));
        Assert.True(empty.GetComponent<ZNetView>().GetZDO().GetBool(Bag.Archived));
        Assert.Equal(2, Bag.Records(1L).Count);
        Assert.Contains(World.Log("Warning"), l => l.Contains("Found 2 persistent Rusty Backpack ZDOs"));
    }

    [Fact]
    public void DedicatedServerAssignsOpensResolvesAndHonoursOptOutAndDeath()
    {
        using var world = new World();
        Host.StartServer(dedicated: true);
        Host.RegisterWorldPrefabs();
        Player bob = Host.SpawnRemotePlayer(new Vector3(10f, 0f, 0f), 5L, 77L, "Bob");
        ZDO character = bob.GetComponent<ZNetView>().GetZDO();
        Host.AddPeer(5L, "Bob", character.m_uid);
        world.Frames(0.2f);
        Host.ClearOutbox();
        // The two numbers given to Bob map, per the asserts below, to player key 77 and peer 5 as
        // record owner. An open request gets Assigned and then Open with the same record id.
        Host.Deliver(5L, Bag.Request, "open|wave");
        Assert.Equal(new[] { Bag.Assigned, Bag.Open }, Bag.Names(5L));
        var id = (ZDOID)Bag.Sent(Bag.Assigned, 5L)[0].Args[0];
        Assert.Equal(id, (ZDOID)Bag.Sent(Bag.Open, 5L)[0].Args[0]);
        ZDO record = ZDOMan.instance.GetZDO(id);
        Assert.Equal((77L, 5L, 16, true), (record.GetLong(Bag.PlayerKey), record.GetOwner(), record.GetInt(Bag.Slots), record.Persistent));
        world.Frames(3f);
        // Opens are repeated: 7 in total within about 3 s of the request.
        Assert.Equal(7, Bag.Sent(Bag.Open, 5L).Count);

        Host.ClearOutbox();
        // "resolve" only reassigns the existing record; it does not open it.
        Host.Deliver(5L, Bag.Request, "resolve");
        Assert.Equal(new[] { Bag.Assigned }, Bag.Names(5L));
        Assert.Equal(id, (ZDOID)Host.Outbox[0].Args[0]);

        Host.ClearOutbox();
        // After "disabled", open and resolve requests get no answer until "enabled" arrives.
        Host.Deliver(5L, Bag.Request, "disabled");
        Host.Deliver(5L, Bag.Request, "open|wave");
        Host.Deliver(5L, Bag.Request, "resolve");
        Assert.Empty(Bag.Names(5L));
        Host.Deliver(5L, Bag.Request, "enabled");
        Host.Deliver(5L, Bag.Request, "open|wave");
        Assert.Equal(new[] { Bag.Assigned, Bag.Open }, Bag.Names(5L));
        world.Frames(3f);

        // The emote seen on the character's record opens too; the death RPC cancels what is pending.
        Host.ClearOutbox();
        // Setting the emote and raising the emote id on the character's record counts as a wave;
        // it yields 6 opens over 3 s.
        character.Set(ZDOVars.s_emote, "wave");
        character.Set(ZDOVars.s_emoteID, character.GetInt(ZDOVars.s_emoteID) + 1);
        world.Frames(3f);
        Assert.Equal(6, Bag.Sent(Bag.Open, 5L).Count);
        Host.ClearOutbox();
        character.Set(ZDOVars.s_emoteID, character.GetInt(ZDOVars.s_emoteID) + 1);
        world.Frames(0.12f);
        // A fresh emote change followed 0.12 s later by the death RPC leaves no opens pending.
        Host.DeliverToObject(5L, character.m_uid, "OnDeath");
        world.Frames(3f);
        Assert.Empty(Bag.Sent(Bag.Open, 5L));
        // Once the record is marked dead, open requests are ignored. Only one record for player 77
        // exists after all these requests.
        character.Set(ZDOVars.s_dead, true);
        Host.Deliver(5L, Bag.Request, "open|wave");
        Assert.Empty(Bag.Names(5L));
        Assert.Single(Bag.Records(77L));
    }

    [Fact]
    public void ClientOpensTheAssignedRecordOnceItArrivesAndIsOwned()
    {
        using var world = new World();
        Host.MakeItemPrefab("Wood");
        Player player = Bag.JoinAsClient(world, new Vector3(5f, 0f, 5f));
        // The record starts about 78 m from the player. After opening, both the object and its ZDO
        // sit within 1 m of the player.
        ZDO record = Bag.ServerRecord(1L, new Vector3(60f, 0f, 60f), 2, Host.CreateItem("Wood", 7));
        Container bag = Bag.OpenAssigned(world, record);
        Assert.Equal(record.m_uid, bag.GetComponent<ZNetView>().GetZDO().m_uid);
        Assert.Equal(7, bag.GetInventory().CountItems("$item_wood"));
        Assert.DoesNotContain(bag.GetComponentsInChildren<Renderer>(true), r => r.enabled);
        Assert.True(Vector3.Distance(bag.transform.position, player.transform.position) < 1f);
        Assert.True(Vector3.Distance(record.GetPosition(), player.transform.position) < 1f);
    }

    [Fact]
    public void ClientIgnoresOthersRecordsAndForeignSendersTimesOutAndOptsOut()
    {
        using var world = new World();
        Player player = Bag.JoinAsClient(world, Vector3.zero);
        ZDO foreign = Bag.ServerRecord(9L, Vector3.zero, 2);
        ZDO mine = Bag.ServerRecord(1L, Vector3.zero, 2);
        // An Open from peer 55, not the server, is ignored. The server's Open for player 9's
        // record is refused with a warning.
        Host.Deliver(55L, Bag.Open, mine.m_uid);
        Host.Deliver(100L, Bag.Open, foreign.m_uid);
        world.Frames(10.5f);
        Assert.Null(Bag.Shown());
        Assert.Contains(World.Log("Warning"), l => l.Contains("Could not open server backpack " + foreign.m_uid) && l.Contains("does not identify"));
        Host.ClearMessages();
        // An id that never arrives stays silent at 9.5 s and fails with a message and a warning by
        // 10.5 s.
        Host.Deliver(100L, Bag.Open, new ZDOID(100L, 999u));
        world.Frames(9.5f);
        Assert.Empty(Host.Messages());
        world.Frames(1f);
        Assert.Contains(Host.Messages(MessageHud.MessageType.Center), m => m.StartsWith("Rusty Backpack could not open"));
        Assert.Contains(World.Log("Warning"), l => l.Contains("has not arrived"));

        var enabled = World.Setting<bool>("backpackEnabled");
        try
        {
            enabled.Value = false;
            Host.ClearOutbox();
            world.Frames(5.5f);
            // With the setting off, the client tells the server "disabled" within 5.5 s. Later
            // Assigned, Open and wave then open nothing.
            Assert.Contains(Bag.Sent(Bag.Request, 100L), c => (string)c.Args[0] == "disabled");
            Host.Deliver(100L, Bag.Assigned, mine.m_uid);
            Host.Deliver(100L, Bag.Open, mine.m_uid);
            player.StartEmote("wave");
            world.Frames(1f);
            Assert.Null(Bag.Shown());
        }
        finally { enabled.Value = true; }
    }

    [Fact]
    public void OpenBagWeighsNothingKeepsPortalRulesFollowsTeleportsAndRefusesUnverifiedOpensAndSaves()
    {
        using var world = new World();
        Host.MakeItemPrefab("Stone", weight: 5f);
        Host.MakeItemPrefab("CopperOre", teleportable: false);
        Host.RegisterWorldPrefabs();
        world.Frames(0.1f);
        Container bag = Wave(world, world.Player);
        Assert.True(bag.GetInventory().AddItem(Host.CreateItem("Stone", 20)));
        // Twenty stones of weight 5 would be 100, yet the bag weighs 0.
        Assert.Equal(0f, bag.GetInventory().GetTotalWeight());
        Assert.True(world.Player.GetInventory().IsTeleportable());
        Assert.True(bag.GetInventory().AddItem(Host.CreateItem("CopperOre", 3)));
        // Non-teleportable ore inside the bag makes the player's inventory non-teleportable too.
        Assert.False(world.Player.GetInventory().IsTeleportable());

        // Teleporting closes the window and frees the bag, which then refuses items while keeping
        // its stones. Within 3 s its object and ZDO follow to the new spot.
        Assert.True(world.Player.TeleportTo(new Vector3(200f, 0f, 0f), Quaternion.identity, true));
        Assert.False(InventoryGui.IsVisible());
        Assert.False(bag.IsInUse());
        Assert.False(bag.GetInventory().AddItem(Host.CreateItem("Stone", 1)));
        Assert.Equal(20, bag.GetInventory().CountItems("$item_stone"));
        world.Frames(3f);
        Assert.True(Vector3.Distance(bag.GetComponent<ZNetView>().GetZDO().GetPosition(), new Vector3(200f, 0f, 0f)) < 1f);
        Assert.True(Vector3.Distance(bag.transform.position, new Vector3(200f, 0f, 0f)) < 1f);

        // Saved items that do not verify: the bag stays closed and is not saved.
        ZDO zdo = bag.GetComponent<ZNetView>().GetZDO();
        // One extra byte appended to the saved items makes them fail to verify.
        byte[] corrupt = zdo.GetByteArray(ZDOVars.s_items).Concat(new byte[] { 7 }).ToArray();
        zdo.Set(ZDOVars.s_items, corrupt);
        world.Frames(0.2f);
        Host.ClearMessages();
        Assert.Null(Wave(world, world.Player));
        Assert.False(bag.IsInUse());
        Assert.Contains(Host.Messages(MessageHud.MessageType.Center), m => m.Contains("stayed closed to protect saved items"));
        Assert.Contains(World.Log("Warning"), l => l.Contains("Open blocked to preserve bag"));
        // Changing the closed bag's inventory does not overwrite the stored bytes, which stay
        // exactly as they were.
        bag.GetInventory().RemoveItem(bag.GetInventory().GetAllItems()[0]);
        Assert.Equal(corrupt, zdo.GetByteArray(ZDOVars.s_items));
    }
}
