// Rusty Backpack's death report (read back with BackpackDeathPlacement), the backpack grave
// (anchored, weightless, no auto-loot), Take All recovery (rollback, no room, no backpack, another
// player's grave) and an oversized backpack shrinking to 8 by 4 when shown.
using System.Linq;
using SolvaVik.Backpacks;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests;

public class BackpackGraveTests
{
    /// <summary>
    /// Name of the death-report RPC that the client sends to server peer 100.
    /// </summary>
    private const string Death = "RHSQOL_BackpackDeath_v2";

    // The backpack grave as the server makes it: flag, owner and death-anchor id.
    private static Container BackpackGrave(Vector3 at, long owner, ZDOID anchor, params ItemDrop.ItemData[] items)
    {
        // Instantiating a tombstone-prefab ZDO through ZNetScene gives an object with both
        // Container and TombStone, which the tests use. Items are saved as an 8 by 4 inventory,
        // and ZDOID.None is passed when no anchor matters.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "Player_tombstone".GetStableHashCode());
        zdo.Persistent = true;
        zdo.Set("RHSQOL_RustyBackpack_Grave", true);
        zdo.Set(ZDOVars.s_owner, owner);
        zdo.Set("RHSQOL_RustyBackpack_DeathAnchor", anchor);
        zdo.Set(ZDOVars.s_items, Bag.Bytes(8, 4, items));
        return ZNetScene.instance.CreateObject(zdo).GetComponent<Container>();
    }

    [Fact]
    public void OwnClientDeathReportsTheBackpackItemsAndItsInventoryGraveAnotherPlayersDoesNot()
    {
        using var world = new World();
        Host.MakeItemPrefab("Wood");
        Player player = Bag.JoinAsClient(world, new Vector3(3f, 0f, 3f));
        ZDO record = Bag.ServerRecord(1L, Vector3.zero, 2, Host.CreateItem("Wood", 6));
        Assert.NotNull(Bag.OpenAssigned(world, record));
        // Hides the backpack window so the deaths below run with no container shown.
        InventoryGui.instance.Hide();
        Player other = Host.SpawnRemotePlayer(new Vector3(2f, 0f, 0f), 2L, 33L);
        other.GetInventory().AddItem(Host.CreateItem("Wood", 1));
        // The local player carries wood, so its death leaves the inventory grave that the report
        // refers to.
        player.GetInventory().AddItem(Host.CreateItem("Wood", 2));
        // The centre is read while the player is alive, to compare later with the reported death
        // point.
        Vector3 center = player.GetCenterPoint();
        // Clearing first means only sends triggered by the two deaths are counted.
        Host.ClearOutbox();
        other.SetHealth(0f);
        Assert.True(other.IsDead());
        // Another player's death sends nothing to the server.
        Assert.Empty(Bag.Sent(Death, 100L));
        player.SetHealth(0f);
        // Exactly one report is sent. It is read in order: record id, the record's saved item
        // bytes, then the placement block decoded by BackpackDeathPlacement for this player's id.
        var pkg = (ZPackage)Assert.Single(Bag.Sent(Death, 100L)).Args[0];
        Assert.Equal(record.m_uid, pkg.ReadZDOID());
        Assert.Equal(record.GetByteArray(ZDOVars.s_items), pkg.ReadByteArray());
        Assert.Equal(DeathLocationRead.Valid, BackpackDeathPlacement.Read(pkg, player.GetZDOID(), out BackpackDeathLocation location));
        // The inventory grave is the only ZDO with owner 1. Its id and position must match the
        // grave fields of the report.
        ZDO grave = Assert.Single(ZDOMan.instance.GetAllZDOs(), z => z.GetLong(ZDOVars.s_owner) == 1L);
        Assert.Equal((grave.m_uid, grave.GetPosition(), center), (location.GraveId, location.GravePoint, location.DeathPoint));
    }

    [Fact]
    public void BackpackGraveStaysBesideItsAnchorWeighsNothingAndIsNotAutoLooted()
    {
        using var world = new World();
        Host.MakeItemPrefab("Stone", weight: 5f);
        world.Frames(0.1f);
        TombStone anchor = Host.SpawnTombStone(new Vector3(4f, 0f, 0f), "Player", 1L, Host.CreateItem("Stone", 1));
        Container grave = BackpackGrave(new Vector3(9f, 3f, 9f), 1L, anchor.GetComponent<ZNetView>().GetZDO().m_uid, Host.CreateItem("Stone", 10));
        world.Frames(0.2f);
        // The expected spot is 1.25 m to the anchor's right, lifted to at least 0.5 m above
        // ground. It must hold for both the transform and the ZDO.
        Vector3 beside = anchor.transform.position + Vector3.right * 1.25f;
        beside.y = Mathf.Max(beside.y, ZoneSystem.instance.GetGroundHeight(beside) + 0.5f);
        Assert.Equal(beside, grave.transform.position);
        Assert.Equal(beside, grave.GetComponent<ZNetView>().GetZDO().GetPosition());
        Assert.True(grave.GetComponent<Rigidbody>().isKinematic);
        // Moving the grave away is undone within 0.1 s.
        grave.transform.position = new Vector3(30f, 0f, 0f);
        world.Frames(0.1f);
        Assert.Equal(beside, grave.transform.position);

        Assert.Equal(0f, grave.GetInventory().GetTotalWeight());
        // Ten stones weigh 0 in the grave, while one 5-weight stone in the anchor weighs 5.
        Assert.Equal(5f, anchor.GetComponent<Container>().GetInventory().GetTotalWeight());
        // Interacting opens the grave in the window and takes nothing into the player's inventory.
        grave.GetComponent<TombStone>().Interact(world.Player, false, false);
        Assert.Equal(10, grave.GetInventory().CountItems("$item_stone"));
        Assert.Equal(0, world.Player.GetInventory().CountItems("$item_stone"));
        Assert.Same(grave, Bag.Shown());
    }

    [Fact]
    public void TakeAllMovesWhatFitsIntoTheBackpackAndRollsBackAStackWhoseCountsFail()
    {
        using var world = new World();
        foreach (string name in new[] { "Wood", "Stone", "Resin", "Coal", "Flint" })
            Host.MakeItemPrefab(name);
        Host.RegisterWorldPrefabs();
        // All items are made at world level 1 except the resin, which is made at level 0.
        Game.m_worldLevel = 1;
        ItemDrop.ItemData Item(string name, int stack, int level = 1)
        {
            var item = Host.CreateItem(name, stack);
            item.m_worldLevel = level;
            return item;
        }
        world.Frames(0.1f);
        world.Player.StartEmote("wave");
        world.Frames(0.4f);
        Container bag = Bag.Shown();
        // Fourteen stacks fill row 0 and columns 0 to 5 of row 1 in the 8 by 2 bag; for example i
        // = 13 lands at (5,1). Exactly two slots stay free.
        for (int i = 0; i < 14; i++)
            Assert.True(bag.GetInventory().AddItem(Item("Wood", 50), new Vector2i(i % 8, i / 8)));
        InventoryGui.instance.Hide();
        Container grave = BackpackGrave(new Vector3(1f, 0f, 0f), 1L, ZDOID.None,
            Item("Stone", 10), Item("Resin", 5, level: 0), Item("Coal", 10), Item("Flint", 10));
        InventoryGui.instance.Show(grave);
        InventoryGui.instance.OnTakeAll();
        Inventory into = bag.GetInventory(), from = grave.GetInventory();
        // Stone and coal fill the two free slots. Resin is counted whatever its world level and
        // none arrives.
        Assert.Equal((10, 10, 0), (into.CountItems("$item_stone"), into.CountItems("$item_coal"), into.CountItems("$item_resin", -1, false)));
        // Resin and flint stay in the grave as its two remaining stacks, and nothing spills into
        // the player's inventory.
        Assert.Equal((5, 10, 2), (from.CountItems("$item_resin", -1, false), from.CountItems("$item_flint"), from.NrOfItems()));
        Assert.Equal(0, world.Player.GetInventory().NrOfItems());
        var saved = new ZPackage();
        from.Save(saved);
        // The grave's remaining inventory is written back to its ZDO byte for byte.
        Assert.Equal(saved.GetArray(), grave.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items));
        Assert.Contains(Host.Messages(MessageHud.MessageType.Center), m => m.StartsWith("2 stack(s) returned to Rusty Backpack. Remaining items stay"));
    }

    [Fact]
    public void WithoutALoadedBackpackTakeAllAsksForItAndDeathSendsNoReportAnotherPlayersGraveIsTheGames()
    {
        using var world = new World();
        Host.MakeItemPrefab("Stone");
        Player player = Bag.JoinAsClient(world, Vector3.zero);
        Container mine = BackpackGrave(new Vector3(1f, 0f, 0f), 1L, ZDOID.None, Host.CreateItem("Stone", 10));
        Host.ClearOutbox();
        InventoryGui.instance.Show(mine);
        InventoryGui.instance.OnTakeAll();
        // With no backpack loaded, Take All on the player's own grave moves nothing. It sends a
        // "resolve" request and prompts the player to wave.
        Assert.Equal(10, mine.GetInventory().CountItems("$item_stone"));
        Assert.Equal(0, player.GetInventory().NrOfItems());
        Assert.Contains(Bag.Sent(Bag.Request, 100L), c => (string)c.Args[0] == "resolve");
        Assert.Contains(Host.Messages(MessageHud.MessageType.Center), m => m.StartsWith("Open your Rusty Backpack with Wave"));
        // A grave owned by player 9 is left to the game's own Take All, so all 4 stones go to the
        // player.
        Container theirs = BackpackGrave(new Vector3(1f, 0f, 1f), 9L, ZDOID.None, Host.CreateItem("Stone", 4));
        InventoryGui.instance.Show(theirs);
        InventoryGui.instance.OnTakeAll();
        Assert.Equal(0, theirs.GetInventory().NrOfItems());
        Assert.Equal(4, player.GetInventory().CountItems("$item_stone"));
        InventoryGui.instance.Hide();
        // Dying without a loaded backpack sends no death report.
        player.SetHealth(0f);
        Assert.True(player.IsDead());
        Assert.Empty(Bag.Sent(Death, 100L));
    }

    [Fact]
    public void OversizedBackpackShrinksToEightByFourWhenShownOnceNothingLiesOutside()
    {
        using var world = new World();
        Host.MakeItemPrefab("Wood");
        Bag.JoinAsClient(world, Vector3.zero);
        var stray = Host.CreateItem("Wood", 3);
        // Row index 4 is the fifth row, outside the 8 by 4 limit.
        stray.m_gridPos = new Vector2i(2, 4);
        ZDO record = Bag.ServerRecord(1L, Vector3.zero, 5, stray);
        Container bag = Bag.OpenAssigned(world, record);
        // The bag opens at its saved 8 by 5 while the stray item lies in row 5. It warns about the
        // limit and refuses new items even though slots are free.
        Assert.Equal((8, 5), (bag.GetInventory().GetWidth(), bag.GetInventory().GetHeight()));
        Assert.Contains(Host.Messages(MessageHud.MessageType.Center), m => m.StartsWith("Backpack limit: 4 rows"));
        Assert.False(bag.GetInventory().AddItem(Host.CreateItem("Wood", 1)));
        Assert.True(bag.GetInventory().RemoveItem(bag.GetInventory().GetItemAt(2, 4)));
        InventoryGui.instance.Hide();
        // Showing it again after the stray is removed shrinks it to 8 by 4 and stores height 4 and
        // 32 slots on the record.
        InventoryGui.instance.Show(bag);
        Assert.Equal((8, 4), (bag.GetInventory().GetWidth(), bag.GetInventory().GetHeight()));
        Assert.Equal((4, 32), (record.GetInt("Container.m_height", 0), record.GetInt(Bag.Slots)));
        Assert.True(bag.GetInventory().AddItem(Host.CreateItem("Wood", 1)));
    }
}
