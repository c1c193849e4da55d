// Building with materials from nearby chests (HaveBuildRequirementsPatch and the HUD build status,
// PrepareBuildingPatch through the game's UpdatePlacement -> TryPlacePiece -> ConsumeResources, the
// chest access handoff and the replayed placement), and the two game interaction fixes: the chest
// discovery message name in Container.Interact and the hammer radial element's action.
using System.Linq;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests;

public class BuildingTests
{
    /// <summary>
    /// The shared name token that CountItems and RemoveItem match on, unlike the prefab name "Wood"
    /// that the Host helpers take.
    /// </summary>
    private const string Wood = "$item_wood";
    /// <summary>
    /// A peer UID other than the local one. Setting it as the chest ZDO's owner makes a placement
    /// wait for an access handoff instead of paying at once.
    /// </summary>
    private const long Owner = 5L;

    /// <summary>The local player holds the hammer in place mode with a wall selected that costs 10
    /// Wood, carries the given Wood, and a chest 3 m away holds the given Wood.</summary>
    private static Container Setup(World world, int carried, int boxed, out Piece wall)
    {
        Host.RegisterWorldPrefabs();
        Host.MakeItemPrefab("Wood");
        Host.MakeItemPrefab("Hammer", ItemDrop.ItemData.ItemType.Tool, maxStack: 1);
        wall = Host.NewPrefab("wood_wall", typeof(ZNetView), typeof(Piece)).GetComponent<Piece>();
        wall.m_name = "$piece_woodwall";
        wall.m_resources = new[] { Host.Requirement("Wood", 10) };
        Player player = world.Player;
        ItemDrop.ItemData hammer = Host.CreateItem("Hammer");
        player.GetInventory().AddItem(hammer);
        // The assert stops setup here if the equip fails, so the failure does not show up later as
        // a missing ghost or a wrong status.
        Assert.True(player.EquipItem(hammer));
        player.m_buildPieces.Add(wall);
        player.SetSelectedPiece(wall);
        // With carried at zero no Wood stack is added at all, so the player has never held Wood;
        // the IsKnown check relies on that.
        if (carried > 0)
            player.GetInventory().AddItem(Host.CreateItem("Wood", carried));
        // The chest stands 3 m from the player and has a 5 by 2 grid.
        Container chest = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", boxed));
        // The 0.6 s of frames let the game update before callers read the placement ghost or the
        // HUD status.
        world.Frames(0.6f);
        return chest;
    }

    /// <summary>
    /// Only pieces with the wall's name count, so other pieces in the scene are ignored; an empty
    /// array means nothing was placed.
    /// </summary>
    private static Piece[] Walls() => Piece.GetAllPieces().Where(p => p.m_name == "$piece_woodwall").ToArray();

    private static int Carried(World world) => world.Player.GetInventory().CountItems(Wood);

    /// <summary>
    /// The HUD build selection is tinted white when the piece can be built; any other colour counts
    /// as not buildable.
    /// </summary>
    private static bool StatusBuildable() => Hud.instance.m_buildSelection.color == Color.white;

    private static void Place(World world)
    {
        // In place mode the Attack button places the selected piece; 0.1 s gives the placement one
        // update to run.
        Host.PressButton("Attack");
        world.Frames(0.1f);
    }

    [Fact]
    public void APlacementIsPaidFromCarriedWoodThenTheChestOnce()
    {
        using var world = new World();
        // The wall costs 10 and 3 are carried, so the game takes all 3 carried and the chest pays
        // the other 7, leaving 20 - 7 = 13.
        Container chest = Setup(world, 3, 20, out _);
        Assert.True(StatusBuildable());
        // The ghost position is read before the press, so the check below proves the wall landed
        // where it was previewed.
        Vector3 spot = world.Player.GetPlacementGhost().transform.position;
        Place(world);
        world.Frames(1f);
        Piece placed = Assert.Single(Walls());
        Assert.Equal(spot, placed.transform.position);
        Assert.Equal(0, Carried(world));
        Assert.Equal(13, chest.GetInventory().CountItems(Wood));
        // The chest ZDO's saved item bytes are loaded into a fresh 5 by 2 inventory. This shows
        // the 13 was written back to the ZDO and did not only change in memory.
        var saved = new Inventory("saved", null, 5, 2);
        saved.Load(new ZPackage(chest.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items)));
        Assert.Equal(13, saved.CountItems(Wood));
        Assert.Empty(Engine.Errors);
    }

    [Theory]
    [InlineData("short", "$msg_missingrequirement")]
    [InlineData("cheated", "Use carried materials to build with cheat-marked items.")]
    [InlineData("moved", "Build preview moved. Aim at the spot and click again.")]
    public void APlacementTheChestCannotPayIsRefusedAndTakesNothing(string case_, string message)
    {
        using var world = new World();
        // In the short case 3 carried plus 6 boxed is 9, below the 10 needed; the other cases have
        // 23 in reach.
        Container chest = Setup(world, 3, case_ == "short" ? 6 : 20, out _);
        int boxed = chest.GetInventory().CountItems(Wood);
        // The cheated and moved cases still show as buildable, so their refusal comes only when
        // the wall is placed.
        Assert.Equal(case_ != "short", StatusBuildable());
        if (case_ == "cheated")
            world.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == Wood).m_cheated = true;
        if (case_ == "moved")
            world.Player.transform.position = new Vector3(0f, 0f, 1f);
        Place(world);
        // Localize turns the short case's token into its displayed text, so the assert compares
        // the text the player sees.
        Assert.Contains(Localization.instance.Localize(message), Host.Messages());
        Assert.Empty(Walls());
        // A refused placement leaves the 3 carried and the chest's count untouched.
        Assert.Equal(3, Carried(world));
        Assert.Equal(boxed, chest.GetInventory().CountItems(Wood));

        // Carried materials that suffice are paid by the game alone, with the chest untouched.
        world.Player.GetInventory().RemoveItem(Wood, 3);
        world.Player.GetInventory().AddItem(Host.CreateItem("Wood", 12));
        // Half a second lets the status and the preview catch up with the new inventory and, in
        // the moved case, the new position.
        world.Frames(0.5f);
        Place(world);
        Assert.Single(Walls());
        Assert.Equal(2, Carried(world));
        Assert.Equal(boxed, chest.GetInventory().CountItems(Wood));
    }

    [Theory]
    [InlineData("granted")]
    [InlineData("denied")]
    [InlineData("moved")]
    public void AChestAnotherPeerOwnsIsHandedOffAndTheQueuedPlacementReplayedAtTheSameSpot(string case_)
    {
        using var world = new World();
        Container chest = Setup(world, 3, 20, out _);
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        // With another peer owning the chest ZDO, the press queues the placement and asks that
        // owner for access instead of placing.
        zdo.SetOwner(Owner);
        world.Frames(0.2f);
        Vector3 spot = world.Player.GetPlacementGhost().transform.position;
        Place(world);
        Assert.Empty(Walls());
        Assert.Equal(3, Carried(world));
        // The most recent access request must go to the owning peer.
        ZRoutedRpc.Call request = Host.Outbox.Last(c => c.Name == "RHQOL_ChestAccessRequest_v1");
        Assert.Equal(Owner, request.Target);
        var asked = (ZPackage)request.Args[0];
        // The package is rewound before reading. Its first string is the token the reply has to
        // echo for the queued placement to match.
        asked.SetPos(0);
        string token = asked.ReadString();

        bool granted = case_ != "denied";
        // A granted reply carries the chest's saved item bytes; a denied one carries an empty
        // array.
        byte[] snapshot = granted ? zdo.GetByteArray(ZDOVars.s_items) : new byte[0];
        if (granted)
            zdo.SetOwner(ZNet.instance.GetUID());
        if (case_ == "moved")
            world.Player.transform.position = new Vector3(0f, 0f, 1f);
        World.ReplyChestAccess(Owner, zdo, token, granted ? "granted" : "access_or_state_denied", snapshot);
        world.Frames(2f);

        // Only the granted case places. The denied and moved cases leave 3 carried and 20 boxed,
        // each with its own message.
        bool placed = case_ == "granted";
        Assert.Equal(placed ? 1 : 0, Walls().Length);
        if (placed)
            Assert.Equal(spot, Walls()[0].transform.position);
        Assert.Equal(placed ? 0 : 3, Carried(world));
        // When placed, the chest paid 10 - 3 = 7 of its 20, leaving 13.
        Assert.Equal(placed ? 13 : 20, chest.GetInventory().CountItems(Wood));
        if (case_ == "denied")
            Assert.Contains("Nearby materials unavailable. Close the chest and try again.", Host.Messages());
        if (case_ == "moved")
            Assert.Contains("Build target changed. Click to place at the new spot.", Host.Messages());
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void TheChestCountKeepsTheSettingTheStationAlmostBuildKnownAndFreeBuildRules()
    {
        using var world = new World();
        Container chest = Setup(world, 0, 20, out Piece wall);
        Player player = world.Player;
        // Nothing is carried, so this passes only because the chest's 20 Wood are counted.
        Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        // Wood in a chest does not make a material the player never carried known.
        Assert.False(player.HaveRequirements(wall, Player.RequirementMode.IsKnown));

        // A required station out of range still refuses.
        wall.m_craftingStation = Host.MakeCraftingStation("piece_workbench", "$piece_workbench", new Vector3(80f, 0f, 0f));
        Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        // The station is cleared so the checks below test only the chest rules.
        wall.m_craftingStation = null;

        // With the setting off only carried materials count.
        var setting = World.Setting<bool>("craftFromChests");
        // With the setting false, 0 carried is all that counts: the status is not buildable and a
        // press places nothing.
        setting.Value = false;
        world.Frames(0.2f);
        Assert.False(StatusBuildable());
        Place(world);
        Assert.Empty(Walls());
        setting.Value = true;

        // Some of a resource in reach is almost enough, not enough to build.
        chest.GetInventory().RemoveItem(Wood, 15);
        world.Frames(0.5f);
        Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanAlmostBuild));

        // Free building places without taking anything from the chest.
        chest.GetInventory().AddItem(Host.CreateItem("Wood", 15));
        player.SetNoPlacementCost(true);
        world.Frames(0.5f);
        Place(world);
        Assert.Single(Walls());
        Assert.Equal(20, chest.GetInventory().CountItems(Wood));
    }

    [Fact]
    public void AnAddAtABadCellIsRefusedAndAFullChestTakesOnlyWhatFits()
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        Host.MakeItemPrefab("Wood");
        Host.MakeItemPrefab("Stone");
        // A 5 by 2 chest: valid cells have x from 0 to 4 and y from 0 to 1.
        Inventory chest = Host.SpawnChest(new Vector3(1f, 0f, 0f), 5, 2).GetInventory();
        ItemDrop.ItemData stone = Host.CreateItem("Stone", 5);
        Assert.True(chest.AddItem(stone, new Vector2i(0, 0)));
        // Each cell is refused: (0,0) is taken by Stone, x = 5 and y = 2 are past the grid, and x
        // = -1 is negative.
        foreach (var cell in new[] { new Vector2i(0, 0), new Vector2i(5, 0), new Vector2i(0, 2), new Vector2i(-1, 0) })
            Assert.False(chest.AddItem(Host.CreateItem("Wood", 4), cell));
        Assert.Equal(0, chest.CountItems(Wood));
        // The Stone stack still holds 5, so no refused add merged into it.
        Assert.Equal(5, stone.m_stack);

        // For i from 1 to 8 the cell (i % 5, i / 5) runs through (1,0) to (4,0), then (0,1) to
        // (3,1). Together with (0,0) this leaves only (4,1) free.
        for (int i = 1; i < 9; i++)
            chest.AddItem(Host.CreateItem("Stone", 50), new Vector2i(i % 5, i / 5));
        // The last free cell gets a 30 Wood stack.
        chest.AddItem(Host.CreateItem("Wood", 30), new Vector2i(4, 1));
        ItemDrop.ItemData incoming = Host.CreateItem("Wood", 30);
        // The incoming 30 can only top up that stack: it fills to 50, 20 go in, 10 stay on the
        // incoming item, and AddItem reports false.
        Assert.False(chest.AddItem(incoming));
        Assert.Equal(50, chest.CountItems(Wood));
        Assert.Equal(10, incoming.m_stack);
    }

    [Fact]
    public void OpeningAChestReachesItsDiscoveryHandler()
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        Container chest = Host.SpawnChest(new Vector3(1f, 0f, 0f), 5, 2);
        world.Frames(0.1f);
        // The two false arguments are the hold and alt flags of an ordinary open.
        Assert.True(chest.Interact(world.Player, false, false));
        // Opening the chest must store the player's ID under the ZDO key "discoveredBy".
        Assert.Equal(world.Player.GetPlayerID(), chest.GetComponent<ZNetView>().GetZDO().GetLong("discoveredBy".GetStableHashCode()));
    }

    [Fact]
    public void TheHammerMenuActionNeedsTheCarriedHammerAndToleratesNullPieces()
    {
        using var world = new World();
        Host.MakeItemPrefab("Hammer", ItemDrop.ItemData.ItemType.Tool, maxStack: 1);
        Piece repair = new GameObject("piece_repair").AddComponent<Piece>();
        repair.m_repairPiece = true;
        Player player = world.Player;
        ItemDrop.ItemData hammer = Host.CreateItem("Hammer");
        player.GetInventory().AddItem(hammer);
        // The radial element is bound to the hammer, and Interact goes through the player's build
        // pieces to find a repair piece.
        var element = new GameObject("hammer_element").AddComponent<Valheim.UI.HammerItemElement>();
        element.SetInteraction(hammer);

        // A null piece in the list is passed over; the repair piece is found.
        player.m_buildPieces.Add(null);
        player.m_buildPieces.Add(repair);
        Assert.True(element.Interact());
        Assert.Same(repair, element.m_selectedRepairPiece);
        // A successful Interact also leaves the hammer equipped.
        Assert.True(player.IsItemEquiped(hammer));

        // A null build-piece list gives false without throwing.
        player.m_buildPieces = null;
        Assert.False(element.Interact());
        // The list is restored with only the repair piece, so the final case fails only because
        // the hammer is gone.
        player.m_buildPieces = new System.Collections.Generic.List<Piece> { repair };

        // A hammer no longer carried: false, and the player is not made to equip it.
        player.UnequipItem(hammer, false);
        player.GetInventory().RemoveItem(hammer);
        // The selection is cleared first, so the null check proves the failed Interact did not set
        // it again.
        element.m_selectedRepairPiece = null;
        Assert.False(element.Interact());
        Assert.Null(element.m_selectedRepairPiece);
    }
}
