// SolvaVik QoL's server-authoritative settings: the server's broadcast (and a file edit in it),
// a client that waits for, applies or rejects the server's payload, its readiness pings, and a
// host that keeps its own file whatever a peer sends.
using System;
using System.Linq;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SolvaVik.Tests;

public sealed class SettingsSyncTests : IDisposable
{
    /// <summary>
    /// The server's broadcast and the client's receiver must agree on this exact name; the tests
    /// filter the outbox and deliver payloads by it.
    /// </summary>
    private const string Rpc = "RHQOL_Config_v1";
    /// <summary>
    /// The peer id the client treats as its server; payloads from any other id, such as 7 below,
    /// are ignored.
    /// </summary>
    private const long Server = 10L;

    public SettingsSyncTests() => World.ResetSettings();

    public void Dispose() => World.ResetSettings();

    /// <summary>The wire form: version, auto repair, quick stack, its range, craft from chests, its
    /// range, food warning, the escaped warning text, grave marker.</summary>
    private static string Payload(bool autoRepair, string text = "EAT OR DIE!") =>
        string.Join("|", "1", autoRepair ? "1" : "0", "1", "20", "1", "20", "1", Uri.EscapeDataString(text), "1");

    /// <summary>
    /// The client starts with no server payload, so the first check in
    /// AClientRunsOnTheServersSettingsOnly shows no repair until the server's settings arrive.
    /// </summary>
    private static World Client() => new World(setup: () => Host.StartClient(Server, localUid: 1L, keepZDOs: true));

    /// <summary>
    /// A sword at 10 durability made at the forge, plus a live forge 1 m away (in range), so it is
    /// repaired within half a second whenever auto repair is in force.
    /// </summary>
    private static ItemDrop.ItemData WornSwordNearForge(World world)
    {
        var sword = RepairGear.Worn(world.Player, "SwordIron", ItemType.OneHandedWeapon, "forge");
        RepairGear.Live("forge");
        return sword;
    }

    [Fact]
    public void TheServerSendsItsSettingsToEveryPeerEveryTwoSeconds()
    {
        // Three peers are added, but only 5 and 6 are expected as targets; the peer with id 0 gets
        // no broadcast.
        using var world = new World(setup: () =>
        {
            Host.StartServer(dedicated: false, keepZDOs: true);
            Host.AddPeer(5);
            Host.AddPeer(6);
            Host.AddPeer(0);
        });
        // The first broadcast has already gone out 0.1 s after start.
        world.Frames(0.1f);
        var sent = Host.Outbox.Where(c => c.Name == Rpc).ToList();
        Assert.Equal(new[] { 5L, 6L }, sent.Select(c => c.Target));
        Assert.All(sent, c => Assert.Equal(Payload(true), c.Args.Single()));

        // The edit is made mid-run, and the outbox is cleared so only later sends are counted.
        // After 1.5 more seconds (about 1.6 s since the first send) nothing is sent; after 0.5
        // more (about 2.1 s) both peers get the new payload with auto repair off.
        World.SetSetting("1 - Auto Repair", "Enabled", "false");
        Host.ClearOutbox();
        world.Frames(1.5f);
        Assert.DoesNotContain(Host.Outbox, c => c.Name == Rpc);
        world.Frames(0.5f);
        sent = Host.Outbox.Where(c => c.Name == Rpc).ToList();
        Assert.Equal(new[] { 5L, 6L }, sent.Select(c => c.Target));
        Assert.All(sent, c => Assert.Equal(Payload(false), c.Args.Single()));
    }

    [Fact]
    public void AHostKeepsItsOwnFileWhateverAPeerSends()
    {
        // The host's own file has auto repair off, and a peer then sends a payload with it on; the
        // sword staying at 10 shows the host ignored it.
        World.SetSetting("1 - Auto Repair", "Enabled", "false");
        using var world = new World(setup: () => { Host.StartServer(dedicated: false, keepZDOs: true); Host.AddPeer(5); });
        var sword = WornSwordNearForge(world);
        world.Frames(0.1f);
        Host.Deliver(5, Rpc, Payload(true));
        world.Frames(1f);
        Assert.Equal(10f, sword.m_durability);
    }

    [Fact]
    public void AClientRunsOnTheServersSettingsOnly()
    {
        using var world = Client();
        var sword = WornSwordNearForge(world);
        world.Frames(1f);
        Assert.Equal(10f, sword.m_durability);

        // Once the server's payload arrives, the repair happens within 0.5 s.
        Host.Deliver(Server, Rpc, Payload(true));
        world.Frames(0.5f);
        Assert.Equal(sword.GetMaxDurability(), sword.m_durability);

        // Delivered before the durability is reset, so the following frames already run with auto
        // repair off.
        Host.Deliver(Server, Rpc, Payload(false));
        sword.m_durability = 10f;
        world.Frames(1f);
        Assert.Equal(10f, sword.m_durability);
    }

    [Fact]
    public void AClientIgnoresOtherPeersAndKeepsItsSettingsOnAnInvalidPayload()
    {
        using var world = Client();
        var sword = WornSwordNearForge(world);
        world.Frames(0.1f);
        // Peer 7 is not the server, so this payload changes nothing and the client still has no
        // settings.
        Host.Deliver(7, Rpc, Payload(true));
        world.Frames(1f);
        Assert.Equal(10f, sword.m_durability);

        Host.Deliver(Server, Rpc, Payload(true));
        world.Frames(0.5f);
        Assert.Equal(sword.GetMaxDurability(), sword.m_durability);

        // A quick stack range of 500 fails the parse; the warning is logged at once, before any
        // frame runs. The client keeps the last valid payload (auto repair on), so the reset sword
        // is repaired again.
        Host.Deliver(Server, Rpc, "1|1|1|500|1|20|1|x|1");
        Assert.Contains(World.Log("Warning"), l => l.Contains("Ignored invalid server config payload."));
        sword.m_durability = 10f;
        world.Frames(0.5f);
        Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
    }

    [Fact]
    public void AClientShowsTheServersFoodWarningText()
    {
        using var world = Client();
        RepairAndFoodWarningTests.MakeMeat();
        world.Frames(0.1f);
        // Escaping in Payload keeps the '|' in the text from splitting fields. The 5.5 s wait puts
        // the 10 s food inside its flashing window (under 5 s left). The last assertion shows the
        // default text was replaced, not shown as well.
        Host.Deliver(Server, Rpc, Payload(true, "Feed me | now"));
        Assert.True(world.Player.EatFood(RepairAndFoodWarningTests.Meat()));
        world.Frames(5.5f);
        Assert.Equal(1, RepairAndFoodWarningTests.Warnings("Feed me | now"));
        Assert.Empty(World.Log("Error"));
        Assert.Equal(0, RepairAndFoodWarningTests.Warnings());
    }

    [Fact]
    public void AClientTellsTheServerItIsReadyEveryFiveSeconds()
    {
        using var world = Client();
        // Collects, in send order, name=argument for each call to the server whose name contains
        // "Ready"; the outbox is never cleared, so later rounds append.
        string[] Pings() => Host.Outbox.Where(c => c.Target == Server && c.Name.Contains("Ready"))
            .Select(c => c.Name + "=" + c.Args.Single()).ToArray();
        // One round: three pings in this order.
        string[] once = { "RHSQOL_AutomationReady_v2=2", "RHSQOL_StoreReady_v3=3", "RHSQOL_ProcessChestReady_v1=1" };
        world.Frames(0.1f);
        Assert.Equal(once, Pings());
        // At 0.1 + 4.8 = 4.9 s no second round has gone out; at 5.1 s exactly one more full round
        // has.
        world.Frames(4.8f);
        Assert.Equal(once, Pings());
        world.Frames(0.2f);
        Assert.Equal(once.Concat(once), Pings());
        Assert.Empty(World.Log("Error"));
    }
}
