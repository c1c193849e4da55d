// Safe quick stack (SolvaVik QoL): the P hotkey stores matching loot into nearby chests (range,
// privacy, wards, safe item types, capacity, throttle, blocked hotkey, server-synced switch); the
// chest access handoff with the owning peer (request, reply, ownership and snapshot gate, refusal,
// timeout, and the owner's Grant); and the rollback of both inventories when a save fails.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SolvaVik.Tests;

/// <summary>
/// xUnit calls the constructor before each test and Dispose after it, so settings are reset on both
/// sides.
/// </summary>
public sealed class QuickStackTests : IDisposable
{
    // The hotkey test binds another key in the settings file; every test starts from the defaults.
    public QuickStackTests() => World.ResetSettings();
    public void Dispose() => World.ResetSettings();

    /// <summary>
    /// RequestToken and the owner-side test filter the outbox by these two RPC names.
    /// </summary>
    private const string RequestRpc = "RHQOL_ChestAccessRequest_v1", ReplyRpc = "RHQOL_ChestAccessReply_v1";

    /// <summary>
    /// Passed to World as setup, so the prefabs exist before the world starts; CookedMeat gets food
    /// 30, making it a food that quick stack must leave alone.
    /// </summary>
    private static void Prefabs()
    {
        Host.MakeItemPrefab("Wood");
        Host.MakeItemPrefab("Stone");
        Host.MakeItemPrefab("TrophyBoar", ItemType.Trophy, maxStack: 20);
        Host.MakeItemPrefab("AxeStone", ItemType.Tool, maxStack: 1);
        Host.MakeItemPrefab("CookedMeat", ItemType.Consumable, maxStack: 10).m_itemData.m_shared.m_food = 30f;
    }

    /// <summary>
    /// Asserting the add makes a full inventory fail here and not in a later count.
    /// </summary>
    private static ItemDrop.ItemData Give(Player player, string name, int stack)
    {
        var item = Host.CreateItem(name, stack);
        Assert.True(player.GetInventory().AddItem(item));
        return item;
    }

    /// <summary>
    /// Counts by "$item_" plus the lowercased name, so "TrophyBoar" becomes "$item_trophyboar".
    /// </summary>
    private static int Count(Container chest, string name) => chest.GetInventory().CountItems("$item_" + name.ToLowerInvariant());
    private static int Count(Player player, string name) => player.GetInventory().CountItems("$item_" + name.ToLowerInvariant());
    private static ZDO Zdo(Container chest) => chest.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Presses P, then runs the engine for the given time; the blocked test passes 0.7 s so that
    /// the press has time to act.
    /// </summary>
    private static void PressP(float seconds = 0.1f)
    {
        Engine.PressKey(KeyCode.P);
        Engine.Run(seconds);
    }

    /// <summary>A host session (keeping the local player's objects) with peer 7 connected.</summary>
    private static void HostWithPeer() { Host.StartServer(false, 1L, keepZDOs: true); Host.AddPeer(7L); }

    /// <summary>
    /// Counts centre messages beginning "Stored" or "Nothing", the two outcome messages these tests
    /// look for.
    /// </summary>
    private static int StoredMessages() => Host.Messages(MessageHud.MessageType.Center).Count(m => m.StartsWith("Stored") || m.StartsWith("Nothing"));

    [Fact]
    public void HotkeyStoresMatchingLootIntoTheNearChestOnlyAndIsThrottled()
    {
        using var world = new World(setup: Prefabs);
        var player = world.Player;
        Give(player, "Wood", 30); Give(player, "Stone", 5); Give(player, "TrophyBoar", 1); Give(player, "CookedMeat", 2);
        var axe = Give(player, "AxeStone", 1);
        player.EquipItem(axe);
        // The near chest at 5 already holds wood, a trophy, an axe and meat; the far chest at 30
        // holds the stone; the locked chest is private to 99; the warded chest stands inside 99's
        // ward of radius 2.
        var near = Host.SpawnChest(new Vector3(5f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 45), Host.CreateItem("TrophyBoar", 1),
            Host.CreateItem("AxeStone", 1), Host.CreateItem("CookedMeat", 1));
        var far = Host.SpawnChest(new Vector3(30f, 0f, 0f), 5, 2, Host.CreateItem("Stone", 5));
        var locked = Host.SpawnChest("piece_chest_private", new Vector3(0f, 0f, 3f), 99L, 0, 0, Host.CreateItem("Wood", 5));
        Host.SpawnWard(new Vector3(0f, 0f, -4f), 99L, radius: 2f);
        var warded = Host.SpawnChest(new Vector3(0f, 0f, -4f), 5, 2, Host.CreateItem("Wood", 5));
        world.Frames(0.6f);

        // Expected: all wood and the trophy move, stone stays because only the far chest holds it,
        // and the meat and the equipped axe stay although the near chest has both.
        PressP();

        Assert.Equal(0, Count(player, "Wood"));
        Assert.Equal(0, Count(player, "TrophyBoar"));
        Assert.Equal(5, Count(player, "Stone"));
        Assert.Equal(2, Count(player, "CookedMeat"));
        Assert.True(axe.m_equipped && player.GetInventory().GetAllItems().Contains(axe));
        // 45 + 30 = 75 wood fills one stack to 50 and starts a second with 25; with the trophy, 30
        // + 1 = 31 items are reported.
        Assert.Equal(new[] { 50, 25 }, near.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").Select(i => i.m_stack).OrderDescending());
        Assert.Equal(2, Count(near, "TrophyBoar"));
        Assert.Equal(1, Count(near, "AxeStone"));
        Assert.Equal(1, Count(near, "CookedMeat"));
        Assert.Equal(5, Count(far, "Stone"));
        Assert.Equal(5, Count(locked, "Wood"));
        Assert.Equal(5, Count(warded, "Wood"));
        // Loading the chest's ZDO bytes into a fresh 5 × 2 inventory shows the change was saved,
        // not only held in memory.
        var saved = new Inventory("saved", null, 5, 2);
        saved.Load(new ZPackage(Zdo(near).GetByteArray(ZDOVars.s_items)));
        Assert.Equal(75, saved.CountItems("$item_wood"));
        Assert.Equal(2, saved.CountItems("$item_trophyboar"));
        Assert.Contains("Stored 31 item(s).", Host.Messages(MessageHud.MessageType.Center));

        Give(player, "Wood", 10);
        // A second press right away stores nothing; after 0.5 s the same press works.
        PressP();
        Assert.Equal(10, Count(player, "Wood"));
        world.Frames(0.5f);
        PressP();
        Assert.Equal(0, Count(player, "Wood"));

        // A key bound in the settings file replaces P.
        World.SetSetting("2 - Safe Quick Stack", "Hotkey", "K");
        Give(player, "Wood", 10);
        world.Frames(0.5f);
        PressP();
        Assert.Equal(10, Count(player, "Wood"));
        Engine.PressKey(KeyCode.K);
        world.Frames(0.1f);
        Assert.Equal(0, Count(player, "Wood"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void OnlyWhatFitsIsStoredAndAFullChestIsPassedOver()
    {
        using var world = new World(setup: Prefabs);
        Give(world.Player, "Wood", 30);
        // The full chest is one cell holding 50 wood; the roomy chest uses both its cells, so only
        // 5 more wood fits, leaving 30 - 5 = 25 carried.
        var full = Host.SpawnChest(new Vector3(2f, 0f, 0f), 1, 1, Host.CreateItem("Wood", 50));
        var roomy = Host.SpawnChest(new Vector3(6f, 0f, 0f), 2, 1, Host.CreateItem("Wood", 45), Host.CreateItem("Stone", 1));
        world.Frames(0.6f);

        PressP();

        Assert.Equal(50, Count(full, "Wood"));
        Assert.Equal(50, Count(roomy, "Wood"));
        Assert.Equal(25, Count(world.Player, "Wood"));
        Assert.Contains("Stored 5 item(s).", Host.Messages(MessageHud.MessageType.Center));
    }

    [Theory]
    [InlineData("inventory")]
    [InlineData("map")]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("text")]
    [InlineData("menu")]
    [InlineData("dead")]
    public void HotkeyDoesNothingWhileBlocked(string blocker)
    {
        using var world = new World(setup: Prefabs);
        Give(world.Player, "Wood", 10);
        var chest = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 1));
        world.Frames(0.6f);
        world.Block(blocker, true);
        PressP(0.7f);
        Assert.Equal(1, Count(chest, "Wood"));
        Assert.Equal(0, StoredMessages());
        // The dead case is never unblocked, so it ends here.
        if (blocker == "dead")
            return;
        world.Block(blocker, false);
        world.Frames(0.1f);
        PressP();
        // After unblocking, one press stores all 10 onto the 1 already there: 11.
        Assert.Equal(11, Count(chest, "Wood"));
    }

    [Fact]
    public void OnAClientTheServerSettingSwitchesTheHotkey()
    {
        // A client session: quick stack stays off until the server's config says otherwise.
        using var world = new World(setup: () => { Prefabs(); Host.StartClient(9L, 1L, keepZDOs: true); });
        Give(world.Player, "Wood", 10);
        var chest = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 1));
        world.Frames(0.6f);
        PressP();
        Assert.Equal(0, StoredMessages());

        // The two config strings differ only in their third field: 0 keeps the hotkey off and 1
        // turns it on.
        Host.Deliver(9L, "RHQOL_Config_v1", "1|1|0|20|1|20|1|EAT|1");
        world.Frames(0.1f);
        PressP();
        Assert.Equal(10, Count(world.Player, "Wood"));
        Assert.Equal(0, StoredMessages());

        Host.Deliver(9L, "RHQOL_Config_v1", "1|1|1|20|1|20|1|EAT|1");
        world.Frames(0.6f);
        PressP();
        Assert.Equal(11, Count(chest, "Wood"));
    }

    // ---- chest access handoff: requester side ----

    private static Container RemoteChest(World world, int carried)
    {
        // The chest is handed to peer 7 so the local player does not own it; the outbox is
        // cleared, so only calls made after this count.
        HostWithPeer();
        Give(world.Player, "Wood", carried);
        var chest = Host.SpawnChest(new Vector3(4f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10));
        Zdo(chest).SetOwner(7L);
        world.Frames(0.6f);
        Host.ClearOutbox();
        return chest;
    }

    private static string RequestToken(Container chest)
    {
        // Exactly one request, sent to peer 7 for the chest's ZDO, carrying the token, the
        // requester's ZDOID and 0 in that order.
        var call = Assert.Single(Host.Outbox, c => c.Name == RequestRpc);
        Assert.Equal(7L, call.Target);
        Assert.Equal(Zdo(chest).m_uid, call.TargetZDO);
        var pkg = (ZPackage)call.Args[0];
        pkg.SetPos(0);
        string token = pkg.ReadString();
        Assert.Equal(Player.m_localPlayer.GetZDOID(), pkg.ReadZDOID());
        Assert.Equal(0, pkg.ReadInt());
        return token;
    }

    [Fact]
    public void ChestOwnedByAPeerIsRequestedAndStackedOnceOwnershipAndItemsArrive()
    {
        using var world = new World(setup: Prefabs);
        var chest = RemoteChest(world, 30);

        // The press only sends the request; nothing moves while the peer owns the chest.
        PressP();
        string token = RequestToken(chest);
        Assert.Equal(30, Count(world.Player, "Wood"));

        byte[] snapshot = Zdo(chest).GetByteArray(ZDOVars.s_items);
        // Even a granted reply with the chest's current snapshot moves nothing while ownership is
        // still with peer 7.
        World.ReplyChestAccess(7L, Zdo(chest), token, "granted", snapshot);
        world.Frames(0.3f);
        Assert.Equal(30, Count(world.Player, "Wood"));

        // Once ownership reaches the local peer, the pending stack runs: 10 + 30 = 40 in the
        // chest.
        Zdo(chest).SetOwner(1L);
        world.Frames(0.1f);
        Assert.Equal(0, Count(world.Player, "Wood"));
        Assert.Equal(40, Count(chest, "Wood"));
        Assert.Contains("Stored 30 item(s).", Host.Messages(MessageHud.MessageType.Center));
    }

    [Theory]
    [InlineData("in_use")]
    [InlineData("stale_snapshot")]
    [InlineData("timeout")]
    public void RefusedOrUnansweredHandoffLeavesEverythingUnchanged(string outcome)
    {
        using var world = new World(setup: Prefabs);
        var chest = RemoteChest(world, 30);
        PressP();
        string token = RequestToken(chest);
        // in_use is an outright refusal; stale_snapshot grants with bytes that differ from the
        // chest and then hands over ownership; timeout sends no reply.
        if (outcome == "in_use")
            World.ReplyChestAccess(7L, Zdo(chest), token, "in_use", new byte[0]);
        else if (outcome == "stale_snapshot")
        {
            World.ReplyChestAccess(7L, Zdo(chest), token, "granted", new byte[] { 1, 2, 3 });
            Zdo(chest).SetOwner(1L);
        }
        // Seven seconds is enough for every outcome to end.
        world.Frames(7f);

        Assert.Equal(30, Count(world.Player, "Wood"));
        Assert.Equal(10, Count(chest, "Wood"));
        Assert.Contains("Nothing to store.", Host.Messages(MessageHud.MessageType.Center));
        if (outcome == "in_use")
            Assert.Contains(World.Log("Warning"), l => l.Contains("[RHQOL ChestAccess]") && l.EndsWith(" in_use"));
        else
            Assert.Contains(World.Log("Warning"), l => l.Contains("handoff_not_ready"));
        if (outcome == "timeout")
            Assert.Equal(3, Host.Outbox.Count(c => c.Name == RequestRpc));
    }

    // ---- chest access handoff: owner side ----

    [Theory]
    [InlineData("granted")]
    [InlineData("in_use")]
    [InlineData("out_of_range")]
    [InlineData("not_owner")]
    [InlineData("expired")]
    public void OwnerGrantsOrRefusesAPeersRequest(string situation)
    {
        using var world = new World(setup: Prefabs);
        HostWithPeer();
        var chest = Host.SpawnChest(new Vector3(4f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10));
        // The requester stands 2 units away, or 40 units away in the out_of_range case.
        var requester = Host.SpawnRemotePlayer(new Vector3(situation == "out_of_range" ? 40f : 2f, 0f, 0f), 7L, 70L);
        world.Frames(0.6f);
        if (situation == "in_use") chest.SetInUse(true);
        if (situation == "not_owner") Zdo(chest).SetOwner(8L);
        Host.ClearOutbox();
        // Clearing the force-send list lets the granted case see only the send made for this
        // request.
        ZDOMan.instance.m_forceSent.Clear();

        string token = Guid.NewGuid().ToString("N");
        var request = new ZPackage();
        // Same layout as RequestToken reads, followed by an expiry in ticks 6 s ahead, or 1 s in
        // the past for expired.
        request.Write(token); request.Write(requester.GetZDOID()); request.Write(0);
        request.Write(ZNet.instance.GetTime().AddSeconds(situation == "expired" ? -1 : 6).Ticks);
        Host.DeliverToObject(7L, Zdo(chest).m_uid, RequestRpc, request);

        // An expired request gets no reply at all and leaves the chest with owner 1.
        if (situation == "expired")
        {
            Assert.Empty(Host.Outbox);
            Assert.Equal(1L, Zdo(chest).GetOwner());
            return;
        }
        var reply = Assert.Single(Host.Outbox, c => c.Name == ReplyRpc);
        Assert.Equal(7L, reply.Target);
        var pkg = (ZPackage)reply.Args[0];
        pkg.SetPos(0);
        Assert.Equal(token, pkg.ReadString());
        string reason = pkg.ReadString();
        byte[] snapshot = pkg.ReadByteArray();
        // A grant hands ownership to 7, returns the chest's current item bytes and force-sends the
        // ZDO to that peer.
        if (situation == "granted")
        {
            Assert.Equal("granted", reason);
            Assert.Equal(7L, Zdo(chest).GetOwner());
            Assert.Equal(Zdo(chest).GetByteArray(ZDOVars.s_items), snapshot);
            Assert.Contains(ZDOMan.instance.m_forceSent, s => s.m_peer == 7L && s.m_id == Zdo(chest).m_uid);
            return;
        }
        // Out of range is reported as "access_or_state_denied", and other refusals by their own
        // name; the snapshot is empty and the owner stays 1, or 8 when not_owner.
        Assert.Equal(situation == "out_of_range" ? "access_or_state_denied" : situation, reason);
        Assert.Empty(snapshot);
        Assert.Equal(situation == "not_owner" ? 8L : 1L, Zdo(chest).GetOwner());
    }

    // ---- safety: rollback ----

    /// <summary>Fault injection: the chest's Save calls numbered failFrom..failTo (1-based, counted
    /// from Arm) leave the ZDO holding an empty inventory, as a write that lost its items.</summary>
    private static class FailingSave
    {
        /// <summary>
        /// Shared by Arm and the Harmony postfix: Calls counts Save calls since Arm, and FailFrom
        /// to FailTo is the failing range.
        /// </summary>
        internal static int Calls, FailFrom, FailTo;
        internal static void Arm(int from, int to) { Calls = 0; FailFrom = from; FailTo = to; }
        private static void Postfix(Container __instance)
        {
            // With Arm(3, 3), calls 1 and 2 pass, 3 fails and 4 on pass; with Arm(3,
            // int.MaxValue), every call from 3 on fails.
            if (++Calls < FailFrom || Calls > FailTo)
                return;
            var empty = new ZPackage();
            // Writes the bytes of an empty 1 × 1 inventory over the ZDO items after the real save,
            // so reading the save back no longer matches.
            new Inventory("lost", null, 1, 1).Save(empty);
            __instance.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, empty.GetArray());
        }
        internal static Harmony Patch()
        {
            var harmony = new Harmony("tests.quickstack.failingsave");
            harmony.Patch(AccessTools.Method(typeof(Container), "Save"), postfix: new HarmonyMethod(typeof(FailingSave), nameof(Postfix)));
            // Arming at int.MaxValue disables failures until a test arms a range.
            Arm(int.MaxValue, int.MaxValue);
            return harmony;
        }
    }

    [Theory]
    [InlineData(2, false)] // the chest's first verified save fails: only the chest had changed
    [InlineData(3, false)] // the save after the player's stack was taken fails: both roll back
    [InlineData(3, true)]  // the rollback's own save fails too: quick stack pauses
    public void AFailedSaveRollsBothInventoriesBack(int failingSave, bool rollbackFails)
    {
        using var world = new World(setup: Prefabs);
        var harmony = FailingSave.Patch();
        try
        {
            var wood = Give(world.Player, "Wood", 30);
            var position = wood.m_gridPos;
            var chest = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 45));
            world.Frames(0.6f);
            byte[] before = Zdo(chest).GetByteArray(ZDOVars.s_items);

            // When the rollback should fail too, the range stays open, so every save from the
            // given one on fails.
            FailingSave.Arm(failingSave, rollbackFails ? int.MaxValue : failingSave);
            PressP();

            if (rollbackFails)
            {
                Assert.Contains("Quick Stack stopped after an error. Check the log before restarting.", Host.Messages(MessageHud.MessageType.Center));
                Assert.Contains(World.Log("Error"), l => l.Contains("PAUSED"));
                // After disarming, a press a second later still stores nothing: the pause holds.
                FailingSave.Arm(int.MaxValue, int.MaxValue);
                Host.ClearMessages();
                world.Frames(1f);
                PressP();
                Assert.Equal(0, StoredMessages());
                return;
            }
            Assert.Equal(30, Count(world.Player, "Wood"));
            // Rollback restores the very same item object at its old grid position, not a copy.
            Assert.Same(wood, world.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_wood"));
            Assert.Equal(position, wood.m_gridPos);
            Assert.Equal(new[] { 45 }, chest.GetInventory().GetAllItems().Select(i => i.m_stack));
            // The chest's saved bytes equal those taken before the press.
            Assert.Equal(before, Zdo(chest).GetByteArray(ZDOVars.s_items));
            Assert.Contains(World.Log("Warning"), l => l.Contains("rolled back") && l.Contains("Chest save did not match inventory."));
            Assert.Contains("Nothing to store.", Host.Messages(MessageHud.MessageType.Center));
        }
        finally
        {
            // Unpatching in finally keeps Container.Save unchanged for other tests even when an
            // assertion fails.
            harmony.UnpatchAll(harmony.Id);
            // The pause lasts until the game restarts; this test process does not, so undo it.
            AccessTools.Field(typeof(global::SolvaVik.QoL.QuickStackService), "paused").SetValue(null, false);
        }
    }
}
