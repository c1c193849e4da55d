// Crafting and upgrading with materials from nearby chests (the panel's counts, PrepareCraftingPatch,
// DirectChestCraft, NearbyCraftingActions), the wait for a chest owned by another peer (the chest
// access handoff holding the craft timer), and the craft audit a client reports to the server.
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests.SolvaVik;

public class CraftingTests
{
    /// <summary>
    /// Shared name tokens, matched by CountItems and RemoveItem.
    /// </summary>
    private const string Wood = "$item_wood", Scraps = "$item_leatherscraps", Club = "$item_club";
    /// <summary>
    /// The message shown when chest materials cannot be taken, whether they vanished before the
    /// craft completed or the handoff was denied.
    /// </summary>
    private const string Unavailable = "Nearby materials unavailable. Close the chest and try again.";
    private const string AuditRpc = "PELRERA_CraftAudit_v1";
    /// <summary>
    /// Server is the UID the client world connects to and the one audits are sent to; Owner is a
    /// foreign peer set as a chest's owner.
    /// </summary>
    private const long Server = 99L, Owner = 5L;

    /// <summary>A workbench beside the player and a club recipe: 10 Wood and 2 scraps, +3 Wood and
    /// +1 scrap per upgrade; the player carries 4 Wood and the given scraps.</summary>
    private static Recipe Setup(World world, int scraps = 2)
    {
        Host.RegisterWorldPrefabs();
        Host.MakeItemPrefab("Wood");
        Host.MakeItemPrefab("LeatherScraps");
        // A maximum quality of 4 leaves room for the upgrades.
        Host.MakeItemPrefab("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, maxStack: 1).m_itemData.m_shared.m_maxQuality = 4;
        // The bench stands 1 m from the player, within reach of the recipe.
        CraftingStation bench = Host.MakeCraftingStation("piece_workbench", "$piece_workbench", new Vector3(1f, 0f, 0f));
        Inventory inventory = world.Player.GetInventory();
        inventory.AddItem(Host.CreateItem("Wood", 4));
        inventory.AddItem(Host.CreateItem("LeatherScraps", scraps));
        return Host.AddRecipe("Club", 1, bench, 1, Host.Requirement("Wood", 10, 3), Host.Requirement("LeatherScraps", 2, 1));
    }

    /// <summary>
    /// This reads a requirement row's amount label, shown as have/need.
    /// </summary>
    private static string Row(int index) =>
        InventoryGui.instance.m_recipeRequirementList[index].transform.Find("res_amount").GetComponent<TMP_Text>().text;

    /// <summary>What the chest's ZDO holds: its saved inventory.</summary>
    private static int Saved(Container chest, string name)
    {
        // The 8 by 4 grid is larger than the 5 by 2 chests the tests spawn, so every saved item
        // fits when loaded.
        var inventory = new Inventory("saved", null, 8, 4);
        inventory.Load(new ZPackage(chest.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items)));
        return inventory.CountItems(name);
    }

    private static int Carried(World world, string name) => world.Player.GetInventory().CountItems(name);


    [Fact]
    public void CraftAndUpgradeTakeCarriedMaterialsFirstThenTheNearChestOnly()
    {
        using var world = new World();
        Recipe recipe = Setup(world, scraps: 3);
        Container near = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10));
        // At 30 m the far chest is out of reach: its 40 never show in the counts and are never
        // taken.
        Container far = Host.SpawnChest(new Vector3(30f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 40));
        world.Frames(0.2f);
        InventoryGui.instance.Show(null, 1);
        Assert.True(InventoryGui.instance.SelectRecipe(recipe));
        // 4 carried plus the near chest's 10 gives 14 against the 10 needed.
        Assert.Equal("14/10", Row(0));
        // 10 needed minus 4 carried leaves 6 to come from boxes.
        Assert.EndsWith("On you: 4\nIn nearby boxes: 10\nFrom boxes for this action: 6",
            InventoryGui.instance.m_recipeRequirementList[0].GetComponent<UITooltip>().m_text);
        Assert.True(InventoryGui.instance.GetAvailableRecipes().Single(p => p.Recipe == recipe).CanCraft);

        Assert.True(Host.Craft(recipe));
        world.Frames(3f);
        ItemDrop.ItemData club = world.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == Club);
        // After the craft: carried Wood 4 → 0, scraps 3 → 1, and the near chest 10 → 4.
        Assert.Equal(1, club.m_quality);
        Assert.Equal(0, Carried(world, Wood));
        Assert.Equal(1, Carried(world, Scraps));
        Assert.Equal(4, near.GetInventory().CountItems(Wood));
        Assert.Equal(4, Saved(near, Wood));
        Assert.Equal(40, far.GetInventory().CountItems(Wood));

        // The upgrade to quality 2 asks 3 Wood (all boxed) and 1 scrap.
        Assert.True(Host.Craft(recipe, club));
        world.Frames(3f);
        Assert.Equal(2, club.m_quality);
        Assert.Equal(0, Carried(world, Scraps));
        // The upgrade's 3 Wood all come from the near chest (4 → 1), and its 1 scrap is the last
        // carried one.
        Assert.Equal(1, near.GetInventory().CountItems(Wood));
        Assert.Equal(1, Saved(near, Wood));
        Assert.Equal(40, far.GetInventory().CountItems(Wood));
        Assert.Empty(Engine.Errors);
        Assert.Empty(World.Log("Error"));
    }

    [Fact]
    public void TooLittleInReachAChestEmptiedMidCraftOneIngredientRecipesAndTheSettingOffTakeNothing()
    {
        using var world = new World();
        Recipe recipe = Setup(world);
        // 4 carried plus 5 in the near chest gives 9, one short of 10, so the craft is refused at
        // once.
        Container near = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 5));
        Host.SpawnChest(new Vector3(30f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 40));
        world.Frames(0.2f);
        InventoryGui.instance.Show(null, 1);
        InventoryGui.instance.SelectRecipe(recipe);
        Assert.Equal("9/10", Row(0));
        Assert.False(Host.Craft(recipe));
        Assert.Contains(Localization.instance.Localize("$msg_missingrequirement"), Host.Messages());

        // Enough when pressed, gone before the craft completes: refused, nothing consumed.
        near.GetInventory().AddItem(Host.CreateItem("Wood", 5));
        world.Frames(0.5f);
        Assert.True(Host.Craft(recipe));
        world.Frames(0.5f);
        // The chest is emptied while the craft timer runs, so the take at completion fails,
        // nothing is consumed and the Unavailable message appears.
        near.GetInventory().RemoveItem(Wood, 10);
        world.Frames(3f);
        Assert.Contains(Unavailable, Host.Messages());
        Assert.Equal(4, Carried(world, Wood));
        Assert.Equal(2, Carried(world, Scraps));
        Assert.Equal(0, Carried(world, Club));

        // A recipe that needs only one ingredient must be paid from what is carried.
        near.GetInventory().AddItem(Host.CreateItem("Wood", 10));
        world.Player.GetInventory().RemoveItem(Scraps, 2);
        recipe.m_requireOnlyOneIngredient = true;
        // Clearing the messages ensures the assert below sees only this craft's message.
        Host.ClearMessages();
        world.Frames(0.5f);
        Host.Craft(recipe);
        world.Frames(3f);
        Assert.Contains("This recipe or special upgrade station requires carried materials.", Host.Messages());
        Assert.Equal(0, Carried(world, Club));
        Assert.Equal(10, near.GetInventory().CountItems(Wood));
        recipe.m_requireOnlyOneIngredient = false;

        // With the setting off only carried materials count (the setting is saved: restore it).
        World.Setting<bool>("craftFromChests").Value = false;
        try
        {
            world.Frames(0.5f);
            InventoryGui.instance.SelectRecipe(recipe);
            // With the setting off the row counts only the 4 carried.
            Assert.Equal("4/10", Row(0));
            Assert.False(Host.Craft(recipe));
            Assert.Equal(4, Carried(world, Wood));
            Assert.Equal(10, near.GetInventory().CountItems(Wood));
        }
        finally
        {
            World.Setting<bool>("craftFromChests").Value = true;
        }
    }

    [Fact]
    public void AMultiCraftPaysTheWholeBatchFromChestsNearestFirst()
    {
        using var world = new World();
        Recipe recipe = Setup(world, scraps: 4);
        // The farther chest is spawned first, so taking from the nearest first must come from the
        // distances and not from the spawn order.
        Container farther = Host.SpawnChest(new Vector3(8f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 20));
        Container nearest = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 6));
        world.Frames(0.2f);
        // A batch of 2 needs 20 Wood and 4 scraps. 4 Wood are carried, so 16 come from boxes: all
        // 6 from the nearest, then 10 of the farther chest's 20.
        Assert.True(Host.Craft(recipe, null, 2));
        world.Frames(3f);
        Assert.Equal(2, Carried(world, Club));
        Assert.Equal(0, Carried(world, Scraps));
        Assert.Equal(0, nearest.GetInventory().CountItems(Wood));
        Assert.Equal(10, farther.GetInventory().CountItems(Wood));
        Assert.Equal(10, Saved(farther, Wood));
    }

    /// <summary>The chest access request sent to the chest's owner for the last time.</summary>
    private static ZRoutedRpc.Call LastRequest() => Host.Outbox.Last(c => c.Name == "RHQOL_ChestAccessRequest_v1");

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ACraftWaitsForTheHandoffOfAChestAnotherPeerOwns(bool granted)
    {
        using var world = new World();
        Recipe recipe = Setup(world);
        Container chest = Host.SpawnChest(new Vector3(3f, 0f, 0f), 5, 2, Host.CreateItem("Wood", 10));
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(Owner);
        world.Frames(0.2f);
        Assert.True(Host.Craft(recipe));
        // After 3 s the craft is still pending, held by the wait for the handoff.
        world.Frames(3f);
        // The timer is held: nothing made, nothing taken, the owner was asked for the chest.
        Assert.True(InventoryGui.instance.IsCrafting());
        Assert.Equal(0, Carried(world, Club));
        Assert.Equal(4, Carried(world, Wood));
        ZRoutedRpc.Call request = LastRequest();
        Assert.Equal(Owner, request.Target);
        // The request is addressed both to the owning peer and to this chest's ZDO.
        Assert.Equal(zdo.m_uid, request.TargetZDO);
        var asked = (ZPackage)request.Args[0];
        asked.SetPos(0);
        string token = asked.ReadString();

        // The owner answers: granted hands the chest over with its saved items.
        byte[] snapshot = granted ? zdo.GetByteArray(ZDOVars.s_items) : new byte[0];
        if (granted)
            zdo.SetOwner(ZNet.instance.GetUID());
        World.ReplyChestAccess(Owner, zdo, token, granted ? "granted" : "access_or_state_denied", snapshot);
        world.Frames(3f);

        Assert.False(InventoryGui.instance.IsCrafting());
        Assert.Equal(granted ? 1 : 0, Carried(world, Club));
        Assert.Equal(granted ? 0 : 4, Carried(world, Wood));
        Assert.Equal(granted ? 0 : 2, Carried(world, Scraps));
        // On a grant the chest pays 10 - 4 = 6, leaving 4; on a denial its 10 stay.
        Assert.Equal(granted ? 4 : 10, chest.GetInventory().CountItems(Wood));
        Assert.Equal(!granted, Host.Messages().Contains(Unavailable));
        Assert.Empty(World.Log("Error"));
    }

    /// <summary>A client world whose server has sent its settings.</summary>
    private static World ClientWorld()
    {
        // The client keeps its ZDOs and uses 1 as its local UID.
        var world = new World(setup: () => Host.StartClient(Server, localUid: 1L, keepZDOs: true));
        world.Frames(0.2f);
        // The server's settings reach the client through the config RPC before any test runs.
        Host.Deliver(Server, "RHQOL_Config_v1", "1|1|1|20|1|20|1|EAT|1");
        world.Frames(0.2f);
        return world;
    }

    private static string[] Audits()
    {
        // Every audit must be addressed to the server. Its package is read field by field: an int,
        // three strings, three ints and a string, joined with '|'.
        return Host.Outbox.Where(c => c.Name == AuditRpc).Select(c =>
        {
            Assert.Equal(Server, c.Target);
            var p = (ZPackage)c.Args[0];
            p.SetPos(0);
            return string.Join("|", p.ReadInt(), p.ReadString(), p.ReadString(), p.ReadString(), p.ReadInt(), p.ReadInt(), p.ReadInt(), p.ReadString());
        }).ToArray();
    }

    [Fact]
    public void ACraftAndAnUpgradeAreEachReportedOnceToTheServer()
    {
        using var world = ClientWorld();
        Recipe recipe = Setup(world, scraps: 3);
        // 4 + 6 = 10 Wood and 3 scraps: enough for the craft, with 1 scrap left for the upgrade.
        world.Player.GetInventory().AddItem(Host.CreateItem("Wood", 6));
        string club = Localization.instance.Localize(Club), bench = Localization.instance.Localize("$piece_workbench");
        Host.ClearOutbox();
        Assert.True(Host.Craft(recipe));
        world.Frames(3f);
        Assert.Equal(new[] { "1|CRAFT|" + Club + "|" + club + "|1|0|0|" + bench }, Audits());

        ItemDrop.ItemData item = world.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == Club);
        // The 3 Wood the upgrade needs are added, so it is paid from carried materials only.
        world.Player.GetInventory().AddItem(Host.CreateItem("Wood", 3));
        Host.ClearOutbox();
        Assert.True(Host.Craft(recipe, item));
        world.Frames(3f);
        // A single UPGRADE entry is expected for the same item and bench, with its own numbers.
        Assert.Equal(new[] { "1|UPGRADE|" + Club + "|" + club + "|1|1|2|" + bench }, Audits());
        Assert.Empty(World.Log("Error"));
    }

    [Fact]
    public void AResultAppearingAFrameLaterIsReportedByTickAndNothingIsSentWithoutAGain()
    {
        using var world = ClientWorld();
        Recipe recipe = Setup(world);
        world.Player.GetInventory().AddItem(Host.CreateItem("Wood", 6));
        Host.ClearOutbox();
        // The materials go before the craft completes: DoCrafting gains nothing, the audit waits.
        Assert.True(Host.Craft(recipe));
        world.Frames(1f);
        // One second into the craft the Wood is removed, so the craft completes with no gain and
        // no audit is sent yet.
        world.Player.GetInventory().RemoveItem(Wood, 10);
        world.Frames(1.1f);
        Assert.Empty(Audits());
        // The club arrives after the craft has finished. Within 0.2 s the per-frame check reports
        // it as exactly one CRAFT audit.
        world.Player.GetInventory().AddItem(Host.CreateItem("Club"));
        world.Frames(0.2f);
        Assert.Single(Audits());
        Assert.Contains("|CRAFT|" + Club + "|", Audits()[0]);

        // A craft that gains nothing sends nothing, and a gain after the wait expired is not
        // reported either.
        world.Player.GetInventory().AddItem(Host.CreateItem("Wood", 10));
        Host.ClearOutbox();
        Assert.True(Host.Craft(recipe));
        world.Frames(1f);
        world.Player.GetInventory().RemoveItem(Wood, 10);
        // The 4 s wait runs past the window in which a late gain is still reported, so the club
        // added afterwards sends nothing.
        world.Frames(4f);
        world.Player.GetInventory().AddItem(Host.CreateItem("Club"));
        world.Frames(0.5f);
        Assert.Empty(Audits());
    }
}
