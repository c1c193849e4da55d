// Solo automation and server-directed automation jobs: AutoProcess feeding a smelter from nearby
// chests (caps, reserves, capacity, private/warded/far chests), AutoStore moving fresh ground drops
// into matching chests (pickup grace, far player, excluded drops), auto doors (delay, forgetting a
// closed door, stuck and keyed doors, setting off, multiplayer), and the client's handlers for the
// server's automation, store and chest-handoff jobs (replies, refusals, jobs from other peers).
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SolvaVik.Tests;

/// <summary>
/// xUnit builds a fresh instance for each test, so the constructor and Dispose bracket every test
/// with a settings reset and no test sees another's changes.
/// </summary>
public sealed class AutomationTests : IDisposable
{
    /// <summary>
    /// Peer id of the server that ClientWorld connects to. Jobs delivered from this peer are acted
    /// on, and Reply requires each result to be addressed back to it. The same jobs sent from peer
    /// 7 are ignored.
    /// </summary>
    private const long Server = 100L;

    // Every test starts from the default settings and leaves them so.
    public AutomationTests() => World.ResetSettings();
    public void Dispose() => World.ResetSettings();

    /// <summary>
    /// Local uid 1 is why chests spawned in a client world report owner 1L until a handoff moves
    /// them.
    /// </summary>
    private static World ClientWorld() => new World(setup: () => Host.StartClient(Server, localUid: 1L, keepZDOs: true));

    /// <summary>
    /// Coal is the smelter's fuel and the conversion turns CopperOre into Copper. Counts read these
    /// back as "$item_coal" and "$item_copperore".
    /// </summary>
    private static Smelter SmelterAt(Vector3 position)
    {
        var coal = Host.MakeItemPrefab("Coal");
        var ore = Host.MakeItemPrefab("CopperOre");
        var copper = Host.MakeItemPrefab("Copper");
        return Host.SpawnSmelter(position, coal, new Smelter.ItemConversion { m_from = ore, m_to = copper });
    }

    private static ZDOID Id(Component c) => c.GetComponent<ZNetView>().GetZDO().m_uid;
    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Builds the shared item name from a lowercase suffix, so callers must pass "coal" and not
    /// "Coal".
    /// </summary>
    private static int Count(Container chest, string item) => chest.GetInventory().CountItems("$item_" + item);
    private static ItemDrop Drop(string item, int amount, Vector3 at) =>
        ItemDrop.DropItem(Host.CreateItem(item), amount, at, Quaternion.identity);
    /// <summary>
    /// Absolute deadline in ticks measured on the network clock. For example, 5 s adds 50,000,000
    /// ticks, and a negative value gives a deadline already past, which the expired handoff case
    /// relies on.
    /// </summary>
    private static long SecondsFromNow(double seconds) => ZNet.instance.GetTime().Ticks + (long)(seconds * TimeSpan.TicksPerSecond);

    /// <summary>
    /// Wire order is a leading 1, the smelter id, 4f, then four caps, then the chest count and each
    /// chest id. With caps 3/2/1/1 and a chest holding 10 coal and 3 ore, the job takes 3 coal and
    /// 2 ore, leaving 7 and 1.
    /// </summary>
    private static ZPackage FeedJob(Smelter smelter, params Container[] chests)
    {
        var job = new ZPackage();
        job.Write(1); job.Write(Id(smelter)); job.Write(4f);
        job.Write(3); job.Write(2); job.Write(1); job.Write(1); // max fuel, max ore, reserve fuel, reserve ore
        job.Write(chests.Length);
        foreach (var chest in chests) job.Write(Id(chest));
        return job;
    }

    /// <summary>
    /// Layout is the drop id, a token echoed in the reply, a deadline 5 s ahead, 20f, one chest,
    /// then that chest's id.
    /// </summary>
    private static ZPackage StoreJob(ItemDrop drop, Container chest, int token = 1)
    {
        var job = new ZPackage();
        job.Write(Id(drop)); job.Write(token); job.Write(SecondsFromNow(5)); job.Write(20f);
        job.Write(1); job.Write(Id(chest));
        return job;
    }

    /// <summary>
    /// Layout is the station id, chest id, token, deadline, the peer meant to receive the chest,
    /// and then fixed trailing values 1L, 4f, 1, 1.
    /// </summary>
    private static ZPackage HandoffJob(Smelter smelter, Container chest, long recipient, int token = 1, double deadline = 5)
    {
        var job = new ZPackage();
        job.Write(Id(smelter)); job.Write(Id(chest)); job.Write(token); job.Write(SecondsFromNow(deadline));
        job.Write(recipient); job.Write(1L); job.Write(4f); job.Write(1); job.Write(1);
        return job;
    }

    /// <summary>
    /// Takes the latest call with that RPC name and rewinds its package with SetPos(0), so the
    /// caller's Read calls start at the first field.
    /// </summary>
    private static ZPackage Reply(string rpc)
    {
        var call = Host.Outbox.Last(c => c.Name == rpc);
        Assert.Equal(Server, call.Target);
        var reply = (ZPackage)call.Args[0];
        reply.SetPos(0);
        return reply;
    }

    // ---- 1. AutoProcess ----

    [Fact]
    public void SmelterIsFedFromANearbyChestEveryTwoSeconds()
    {
        using var world = new World();
        var smelter = SmelterAt(new Vector3(0f, 0f, 3f));
        // A kiln burns no fuel: it turns wood into coal.
        var kiln = Host.SpawnSmelter(new Vector3(2f, 0f, 1f), null,
            new Smelter.ItemConversion { m_from = Host.MakeItemPrefab("Wood"), m_to = smelter.m_fuelItem });
        // One second per product lets the kiln finish both wood pieces inside the 2.2 s the test
        // runs. That empties its queue and leaves two coal on the ground.
        kiln.m_secPerProduct = 1f;
        var chest = Host.SpawnChest(new Vector3(2f, 0f, 3f), 5, 2, Host.CreateItem("Coal", 10), Host.CreateItem("CopperOre", 3),
            Host.CreateItem("Wood", 3));
        // The first feed lands within 0.1 s. It takes 4 coal, 2 ore and 2 wood, and one ore and
        // one wood stay in the chest.
        world.Frames(0.1f);
        Assert.Equal(4f, smelter.GetFuel());
        Assert.Equal(2, smelter.GetQueueSize());
        Assert.Equal(2, kiln.GetQueueSize());
        Assert.Equal(new[] { 6, 1, 1 }, new[] { Count(chest, "coal"), Count(chest, "copperore"), Count(chest, "wood") });
        // At 1.6 s there is still no second feed: fuel stays at 4.
        world.Frames(1.5f);
        Assert.Equal(4f, smelter.GetFuel());
        // By 2.2 s the second feed has taken 4 more coal, from 6 down to 2. The lone ore and wood
        // are still not fed.
        world.Frames(0.6f);
        Assert.Equal(8f, smelter.GetFuel());
        Assert.Equal(2, smelter.GetQueueSize());
        Assert.Equal(new[] { 2, 1 }, new[] { Count(chest, "coal"), Count(chest, "copperore") });
        Assert.Equal(0, kiln.GetQueueSize());
        // Kiln output lands as ground drops and not in the chest or smelter, so the stacks of
        // every coal drop are summed to 2.
        Assert.Equal(2, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.m_itemData.m_shared.m_name == "$item_coal").Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void FeedingStopsAtCapacityAndSkipsPrivateWardedAndFarChests()
    {
        using var world = new World();
        var smelter = SmelterAt(new Vector3(0f, 0f, 3f));
        // Caps of 6 fuel and 1 ore. After five seconds of repeated feeds the usable chest has
        // given exactly 6 coal (20 to 14) and 1 ore (5 to 4).
        smelter.m_maxFuel = 6;
        smelter.m_maxOre = 1;
        var usable = Host.SpawnChest(new Vector3(3f, 0f, 3f), 5, 2, Host.CreateItem("Coal", 20), Host.CreateItem("CopperOre", 5));
        // The private-chest prefab is passed over: its 9 coal stay even though it stands 3 m from
        // the smelter, the same distance as the usable chest.
        var own = Host.SpawnChest("piece_chest_private", new Vector3(-3f, 0f, 3f), 1L, 0, 0, Host.CreateItem("Coal", 9));
        var warded = Host.SpawnChest(new Vector3(0f, 0f, 6f), 5, 2, Host.CreateItem("Coal", 9), Host.CreateItem("CopperOre", 9));
        // The ward sits 0.5 m from the warded chest with a 1 m radius and another creator, so that
        // chest is covered and left alone.
        Host.SpawnWard(new Vector3(0f, 0f, 6.5f), creator: 99L, radius: 1f);
        // This chest is 4.5 m from the smelter at z 3, against 3 m for the chest that is used, and
        // it stays untouched.
        var far = Host.SpawnChest(new Vector3(0f, 0f, -1.5f), 5, 2, Host.CreateItem("Coal", 9));
        world.Frames(5f);
        Assert.Equal(6f, smelter.GetFuel());
        Assert.Equal(1, smelter.GetQueueSize());
        Assert.Equal(new[] { 14, 4 }, new[] { Count(usable, "coal"), Count(usable, "copperore") });
        Assert.Equal(new[] { 9, 9, 9, 9 }, new[] { Count(own, "coal"), Count(warded, "coal"), Count(warded, "copperore"), Count(far, "coal") });
    }

    // ---- 2. AutoStore ----

    [Fact]
    public void DropNearThePlayerIsStoredInTheMatchingChestAfterThePickupGrace()
    {
        using var world = new World();
        Host.MakeItemPrefab("Wood");
        var chest = Host.SpawnChest(new Vector3(10f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10));
        // Half a second lets the chest register before anything is dropped.
        world.Frames(0.5f);
        var drop = Drop("Wood", 5, new Vector3(1f, 0f, 0f));
        // At 2.5 s after the drop, with the player about 1 m away, the drop is still on the ground
        // and the chest still holds 10.
        world.Frames(2.5f);
        Assert.True(drop);
        Assert.Equal(10, Count(chest, "wood"));
        // By 4.1 s the drop is gone and its 5 wood are in the chest. The grace therefore ends
        // between 2.5 and 4.1 s.
        world.Frames(1.6f);
        Assert.False(drop);
        Assert.Equal(15, Count(chest, "wood"));
    }

    [Fact]
    public void WithThePlayerFarAStackIsStoredAtOnceWhileStaleUnmatchedOrUnstackableDropsStay()
    {
        using var world = new World();
        foreach (var name in new[] { "Wood", "Stone", "Resin" }) Host.MakeItemPrefab(name);
        Host.MakeItemPrefab("Axe", maxStack: 1);
        // At x -40 the player is about 41 m from the drops, which takes the far-player path where
        // the pickup grace does not hold.
        world.Player.transform.position = new Vector3(-40f, 0f, 0f);
        var chest = Host.SpawnChest(new Vector3(10f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10), Host.CreateItem("Axe"));
        Host.SpawnChest(new Vector3(40f, 0f, 0f), 5, 2, Host.CreateItem("Stone"));
        world.Frames(0.5f);
        var stale = Drop("Wood", 4, new Vector3(4f, 0f, 0f));
        // Moving the net clock 130 s forward makes the earlier wood drop that old, and it is never
        // stored. Drops made after this are new.
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 130.0); // the world's clock moves on
        var wood = Drop("Wood", 5, new Vector3(1f, 0f, 0f));
        var axe = Drop("Axe", 1, new Vector3(2f, 0f, 0f));
        var resin = Drop("Resin", 2, new Vector3(3f, 0f, 0f));
        var stone = Drop("Stone", 3, new Vector3(15f, 0f, 0f)); // its chest is 25 m away
        // One second in, the 9 m-away wood drop is still present.
        world.Frames(1f);
        Assert.True(wood); // younger than a second
        // By 1.6 s the wood is stored, 10 + 5 = 15, far sooner than the near-player grace.
        world.Frames(0.6f);
        Assert.False(wood);
        Assert.Equal(15, Count(chest, "wood"));
        world.Frames(3f);
        // After 4.6 s the old wood, the unstackable axe, resin with no chest and stone whose chest
        // is 25 m off all remain. The chest's axe count stays 1.
        Assert.True(axe && resin && stone && stale);
        Assert.Equal(1, Count(chest, "axe"));
    }

    // ---- 3. Auto doors ----

    [Fact]
    public void AnOpenDoorClosesAfterTheDelay()
    {
        using var world = new World();
        var door = Host.SpawnDoor(new Vector3(2f, 0f, 0f));
        world.Frames(0.1f);
        // Opens the door 0.1 s in.
        door.Interact(world.Player, false, false);
        Assert.NotEqual(0, door.GetState());
        // At 4.6 s the door is still open. At 5.4 s it is closed, so the delay ends between 4.5
        // and 5.3 s after opening.
        world.Frames(4.5f);
        Assert.NotEqual(0, door.GetState());
        world.Frames(0.8f);
        Assert.Equal(0, door.GetState());
    }

    [Fact]
    public void AClosedDoorIsForgottenAndStuckOrKeyedDoorsStayOpen()
    {
        using var world = new World();
        var key = Host.MakeItemPrefab("CryptKey", maxStack: 1);
        // The player carries the key, so the keyed door can be opened at all.
        world.Player.GetInventory().AddItem(Host.CreateItem("CryptKey"));
        var door = Host.SpawnDoor(new Vector3(2f, 0f, 0f));
        var stuck = Host.SpawnDoor(new Vector3(0f, 0f, 2f), canNotBeClosed: true);
        var keyed = Host.SpawnDoor(new Vector3(-2f, 0f, 0f), keyItem: key);
        world.Frames(0.1f);
        foreach (var d in new[] { door, stuck, keyed }) d.Interact(world.Player, false, false);
        world.Frames(3f);
        // Closing by hand at 3.1 s must drop the first timer.
        door.Interact(world.Player, false, false); // closed by hand
        world.Frames(1f);
        door.Interact(world.Player, false, false); // open again at 4.1 s
        world.Frames(2f);
        // Had the timer from 0.1 s survived, the door would have shut between 4.6 and 5.4 s. It is
        // still open at 6.1 s, so timing restarted from the reopen at 4.1 s.
        Assert.NotEqual(0, door.GetState());
        // At 9.4 s, 5.3 s after the reopen, the door is shut, while the door that cannot close and
        // the keyed door stay open.
        world.Frames(3.3f);
        Assert.Equal(0, door.GetState());
        Assert.NotEqual(0, stuck.GetState());
        Assert.NotEqual(0, keyed.GetState());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DoorsStayOpenWithTheSettingOffOrInMultiplayer(bool multiplayer)
    {
        // The multiplayer case starts a non-dedicated server. The solo case turns AutoDoors off
        // instead. Six seconds is past the delay of about five seconds measured above.
        using var world = new World(setup: multiplayer ? () => Host.StartServer(false, keepZDOs: true) : null);
        if (!multiplayer) World.SetSetting("AutoDoors", "Enabled", "false");
        var door = Host.SpawnDoor(new Vector3(2f, 0f, 0f));
        world.Frames(0.1f);
        door.Interact(world.Player, false, false);
        world.Frames(6f);
        Assert.NotEqual(0, door.GetState());
    }

    // ---- 4. Server-directed jobs on a client ----

    [Fact]
    public void ServerFeedJobFeedsTheSmelterThisClientOwns()
    {
        using var world = ClientWorld();
        var smelter = SmelterAt(new Vector3(0f, 0f, 3f));
        var chest = Host.SpawnChest(new Vector3(2f, 0f, 3f), 5, 2, Host.CreateItem("Coal", 10), Host.CreateItem("CopperOre", 3));
        world.Frames(0.1f);
        // The feed is checked straight after delivery with no frames in between, so the client
        // applies it as it handles the RPC. FeedJob's caps of 3 fuel and 2 ore set the totals.
        Host.Deliver(Server, "RHSQOL_AutomationJob_v2", FeedJob(smelter, chest));
        Assert.Equal(3f, smelter.GetFuel());
        Assert.Equal(2, smelter.GetQueueSize());
        Assert.Equal(new[] { 7, 1 }, new[] { Count(chest, "coal"), Count(chest, "copperore") });
    }

    [Fact]
    public void ServerStoreJobStoresTheDropAndReportsIt()
    {
        using var world = ClientWorld();
        Host.MakeItemPrefab("Wood");
        var chest = Host.SpawnChest(new Vector3(5f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10));
        world.Frames(0.1f);
        var drop = Drop("Wood", 5, new Vector3(1f, 0f, 0f));
        // The id is read before the job runs, because the drop object is destroyed once it is
        // stored.
        var dropId = Id(drop);
        world.Frames(1f);
        Host.Deliver(Server, "RHSQOL_StoreJob_v3", StoreJob(drop, chest, token: 4));
        world.Frames(0.1f);
        Assert.False(drop);
        Assert.Equal(15, Count(chest, "wood"));
        var reply = Reply("RHSQOL_StoreResult_v3");
        // The reply carries the drop id, the echoed token 4, the outcome, the amount stored and
        // the chest that took it.
        Assert.Equal((dropId, 4, "stored", 5, Id(chest)), (reply.ReadZDOID(), reply.ReadInt(), reply.ReadString(), reply.ReadInt(), reply.ReadZDOID()));
    }

    [Fact]
    public void StoreJobWithoutAMatchingChestReportsWhyAndLeavesTheDrop()
    {
        using var world = ClientWorld();
        Host.MakeItemPrefab("Wood");
        Host.MakeItemPrefab("Stone");
        var chest = Host.SpawnChest(new Vector3(5f, 0f, 0f), 5, 2, Host.CreateItem("Stone", 10));
        world.Frames(0.1f);
        var drop = Drop("Wood", 5, new Vector3(1f, 0f, 0f));
        world.Frames(1f);
        Host.Deliver(Server, "RHSQOL_StoreJob_v3", StoreJob(drop, chest));
        world.Frames(0.1f);
        Assert.True(drop);
        var reply = Reply("RHSQOL_StoreResult_v3");
        Assert.Equal(Id(drop), reply.ReadZDOID());
        // The token of 1 is the default from StoreJob, echoed back.
        Assert.Equal(1, reply.ReadInt());
        // The reason carries a detail suffix. Here the only chest holds stone, not wood.
        Assert.Equal("no_matching_chest:no_matching_items=1", reply.ReadString());
    }

    [Fact]
    public void ServerHandoffGivesTheChestToTheStationOwnerAndReplies()
    {
        using var world = ClientWorld();
        var smelter = SmelterAt(new Vector3(0f, 0f, 3f));
        // Station owner 3 matches the recipient in the job, which the grant requires.
        Zdo(smelter).SetOwner(3L);
        var chest = Host.SpawnChest(new Vector3(2f, 0f, 3f), 5, 2, Host.CreateItem("Coal", 5));
        world.Frames(0.1f);
        Host.Deliver(Server, "RHSQOL_ProcessChestHandoff_v1", HandoffJob(smelter, chest, 3L, token: 7));
        Assert.Equal(3L, Zdo(chest).GetOwner());
        // The chest is also marked to be force-sent to peer 3, so the new owner receives its data.
        Assert.Contains(ZDOMan.instance.m_forceSent, s => s.m_peer == 3L && s.m_id == Id(chest));
        var reply = Reply("RHSQOL_ProcessChestResult_v1");
        Assert.Equal((Id(chest), 7, "granted"), (reply.ReadZDOID(), reply.ReadInt(), reply.ReadString()));
    }

    [Theory]
    [InlineData("replayed")]
    [InlineData("station_owner_changed")]
    [InlineData("no_needed_inputs")]
    [InlineData("invalid_or_expired")]
    public void HandoffRefusalsKeepTheChestAndReplyWithTheReason(string outcome)
    {
        using var world = ClientWorld();
        var smelter = SmelterAt(new Vector3(0f, 0f, 3f));
        Host.MakeItemPrefab("Wood");
        Zdo(smelter).SetOwner(3L);
        var chest = Host.SpawnChest(new Vector3(2f, 0f, 3f), 5, 2,
            Host.CreateItem(outcome == "no_needed_inputs" ? "Wood" : "Coal", 5));
        world.Frames(0.1f);
        if (outcome == "replayed")
            Host.Deliver(Server, "RHSQOL_ProcessChestHandoff_v1", HandoffJob(smelter, chest, 3L, token: 2));
        // The refusals are made as follows: a recipient of 4 against station owner 3, a chest of
        // wood with no coal or ore, or a deadline one second in the past. In every other case the
        // chest stays with local uid 1.
        var job = HandoffJob(smelter, chest, outcome == "station_owner_changed" ? 4L : 3L,
            deadline: outcome == "invalid_or_expired" ? -1 : 5);
        Host.Deliver(Server, "RHSQOL_ProcessChestHandoff_v1", job);
        Assert.Equal(outcome == "replayed" ? 3L : 1L, Zdo(chest).GetOwner());
        var reply = Reply("RHSQOL_ProcessChestResult_v1");
        Assert.Equal((Id(chest), 1, outcome), (reply.ReadZDOID(), reply.ReadInt(), reply.ReadString()));
    }

    [Fact]
    public void JobsFromAnotherPeerAreDropped()
    {
        using var world = ClientWorld();
        Host.AddPeer(7L);
        var smelter = SmelterAt(new Vector3(0f, 0f, 3f));
        Host.MakeItemPrefab("Wood");
        var coal = Host.SpawnChest(new Vector3(2f, 0f, 3f), 5, 2, Host.CreateItem("Coal", 10), Host.CreateItem("CopperOre", 3));
        var wood = Host.SpawnChest(new Vector3(5f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10));
        world.Frames(0.1f);
        var drop = Drop("Wood", 5, new Vector3(1f, 0f, 0f));
        world.Frames(1f);
        Host.Deliver(7L, "RHSQOL_AutomationJob_v2", FeedJob(smelter, coal));
        Host.Deliver(7L, "RHSQOL_StoreJob_v3", StoreJob(drop, wood));
        // The station is given to peer 3, matching the handoff's recipient, so only the sender's
        // id can be the reason the handoff is dropped.
        Zdo(smelter).SetOwner(3L);
        Host.Deliver(7L, "RHSQOL_ProcessChestHandoff_v1", HandoffJob(smelter, coal, 3L));
        world.Frames(0.5f);
        Assert.Equal(0f, smelter.GetFuel());
        Assert.True(drop);
        Assert.Equal(10, Count(wood, "wood"));
        Assert.Equal(1L, Zdo(coal).GetOwner());
        // No Result RPC at all shows the jobs were ignored without a refusal reply.
        Assert.DoesNotContain(Host.Outbox, c => c.Name.Contains("Result"));
    }
}
