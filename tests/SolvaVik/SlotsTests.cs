// Extra equipment, food and ammo slots: reserved rows of a spawned or loaded player, the one-time
// layout migration, equipping by moving items in and out of slots (second utility included, a
// misfit stuck in its slot equipped by the game), pickups and free-slot queries on the normal grid
// only, the capped size, dropping invalid items,
// death with and without the keep-equipment key, and the Alt+Z/X/C food hotkeys (blocked by menus,
// no sitting).
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace SolvaVik.Tests;

/// <summary>
/// Checks the reserved rows added under the normal grid. The inventory is 8 wide, with six normal
/// rows and two reserved rows for gear, food and ammo slots. Items are placed straight into cells
/// or moved with Drag through the inventory screen. Assertions then read grid positions, equipped
/// state, messages and the player's foods. Saved layouts are rebuilt in setup or through Save/Load,
/// and hotkeys are simulated through Engine key presses followed by a step.
/// </summary>
public class SlotsTests
{
    // Width 8, six normal rows: reserved slot s is the cell (s % 8, 6 + s / 8).
    private static Vector2i Slot(int s) => new Vector2i(s % 8, 6 + s / 8);

    /// <summary>
    /// Each call registers the prefab again: max stack 1 for helmets and utilities, 50 otherwise.
    /// Food and a 1200 s burn time keep an eaten food active for the whole test. It returns a fresh
    /// item with the requested stack.
    /// </summary>
    private static ItemDrop.ItemData Make(string name, Type type, int stack = 1, float food = 0f, StatusEffect effect = null)
    {
        ItemDrop.ItemData.SharedData shared = Host.MakeItemPrefab(name, type, type == Type.Helmet || type == Type.Utility ? 1 : 50).m_itemData.m_shared;
        shared.m_food = food;
        shared.m_foodBurnTime = 1200f;
        shared.m_equipStatusEffect = effect;
        return Host.CreateItem(name, stack);
    }

    /// <summary>
    /// Two left clicks pick up and drop the item on the player grid. The step afterwards lets the
    /// add-on react to the move before the caller asserts.
    /// </summary>
    private static void Drag(Vector2i from, Vector2i to)
    {
        InventoryGrid grid = InventoryGui.instance.m_playerGrid;
        grid.OnLeftClick(from);
        grid.OnLeftClick(to);
        Engine.Step();
    }

    [Fact]
    public void SpawnedPlayerGetsReservedRowsAndAnOlderLayoutIsMigratedOnce()
    {
        // Captured by the setup lambda so the test can check where the migration put each item.
        ItemDrop.ItemData helmet = null, meat = null, arrows = null;
        using var world = new World(setup: () =>
        {
            // A character saved with the older 4-row layout: its reserved cells start at row 4.
            Player p = Player.m_localPlayer;
            // Sized so that the old reserved cells in rows 4 and 5 used below lie inside the grid.
            p.SetInventorySize(6);
            // Marks the save as using the older layout, which is what triggers the one-time move.
            p.AddUniqueKeyValue("rhqol_layout_4x8_r34", "4");
            p.GetInventory().AddItem(helmet = Make("HelmetLeather", Type.Helmet), new Vector2i(0, 4));
            p.GetInventory().AddItem(meat = Make("CookedMeat", Type.Consumable, 5, 20f), new Vector2i(7, 4));
            p.GetInventory().AddItem(arrows = Make("ArrowWood", Type.Ammo, 20), new Vector2i(2, 5));
        });
        // Each old cell moves down two rows, keeping its slot index. For example, arrows at (2,5)
        // have index 8 × (5 − 4) + 2 = 10, so they land at Slot(10) = (2,7); the helmet moves from
        // (0,4) to Slot(0) = (0,6).
        world.Frames(0.1f);
        Inventory inv = world.Player.GetInventory();
        // Height 8 is the six normal rows plus the two reserved ones; the new layout marker is
        // stored in custom data.
        Assert.Equal(8, inv.GetHeight());
        Assert.Equal("6", world.Player.m_customData["invrows"]);
        Assert.Equal("6", world.Player.m_customData["rhqol_layout_6x8_r35"]);
        Assert.Equal(Slot(0), helmet.m_gridPos);
        Assert.Same(helmet, world.Player.GetHelmetItem());
        Assert.Equal(Slot(7), meat.m_gridPos);
        Assert.Equal(Slot(10), arrows.m_gridPos);

        // No second migration: food put in the old slot cell stays there.
        inv.RemoveItem(meat);
        ItemDrop.ItemData more = Host.CreateItem("CookedMeat", 3);
        inv.AddItem(more, new Vector2i(7, 4));
        world.Player.OnSpawned();
        world.Frames(0.1f);
        Assert.Equal(new Vector2i(7, 4), more.m_gridPos);
    }

    [Fact]
    public void LoadedPlayerKeepsReservedItemsInATallEnoughGridAndSizeRequestsAreCapped()
    {
        using var world = new World();
        world.Frames(0.1f);
        // A save from a taller layout: gear in the reserved cells, wood below them.
        Player saved = Host.SpawnRemotePlayer(new Vector3(5f, 0f, 0f), 99L, 7L, "Saved");
        saved.SetInventorySize(9);
        saved.GetInventory().AddItem(Make("HelmetLeather", Type.Helmet), Slot(0));
        // Cell (0,6) is Slot(0), so the helmet is saved both equipped and slotted.
        saved.EquipItem(saved.GetInventory().GetItemAt(0, 6));
        saved.GetInventory().AddItem(Make("ArrowWood", Type.Ammo, 20), Slot(10));
        // Row 8 lies below both reserved rows; after loading into the capped 8-row grid, the wood
        // must end up in a normal row (y < 6).
        saved.GetInventory().AddItem(Make("Wood", Type.Material, 10), new Vector2i(3, 8));
        var pkg = new ZPackage();
        saved.Save(pkg);

        Player p = world.Player;
        Inventory inv = p.GetInventory();
        // All three saved items survive the load: the helmet stays equipped in Slot(0), and the
        // arrows stay in Slot(10) = (2,7).
        p.Load(new ZPackage(pkg.GetArray()));
        world.Frames(0.1f);
        Assert.Equal(3, inv.NrOfItems());
        Assert.Equal(8, inv.GetHeight());
        Assert.Equal("6", p.m_customData["invrows"]);
        Assert.Equal("$item_helmetleather", p.GetHelmetItem()?.m_shared.m_name);
        Assert.Equal(Slot(0), p.GetHelmetItem().m_gridPos);
        Assert.Equal("$item_arrowwood", inv.GetItemAt(2, 7)?.m_shared.m_name);
        Assert.True(inv.GetItem("$item_wood").m_gridPos.y < 6);

        // A request for 4 rows changes neither the height nor the stored row count.
        p.SetInventorySize(4);
        Assert.Equal(8, inv.GetHeight());
        Assert.Equal("6", p.m_customData["invrows"]);

        // A grid shrunk under the reserved rows grows back before invalid items are dropped.
        inv.SetSize(8, 6);
        // The shrink to 6 rows would leave the reserved items outside the grid. All three are kept
        // because the grid is restored to 8 rows before anything is dropped.
        p.DropInvalidItems();
        Assert.Equal(3, inv.NrOfItems());
        Assert.Equal(8, inv.GetHeight());
    }

    [Fact]
    public void MovingGearIntoItsSlotEquipsItAndOutUnequipsItAndMisfitsAreRefused()
    {
        using var world = new World();
        world.Frames(0.1f);
        Player p = world.Player;
        Inventory inv = p.GetInventory();
        StatusEffect strength = Host.MakeStatusEffect("BeltStrength");
        var belt = Make("BeltPlain", Type.Utility);
        var megingjord = Make("BeltStrong", Type.Utility, effect: strength);
        var helmet = Make("HelmetLeather", Type.Helmet);
        var wood = Make("Wood", Type.Material, 10);
        inv.AddItem(belt);
        inv.AddItem(megingjord);
        inv.AddItem(helmet);
        inv.AddItem(wood);
        // Opens the inventory screen with no container, so the player grid exists for Drag.
        InventoryGui.instance.Show(null);
        // This frame lets the add-on move the second belt into Slot(4) and equip it.
        world.Frames(0.1f);
        // The second utility sits in slot 4, equipped by the add-on beside the game's utility.
        Assert.Equal(Slot(4), megingjord.m_gridPos);
        Assert.Same(belt, p.GetUtilityItem());
        Assert.True(megingjord.m_equipped && p.IsItemEquiped(megingjord));
        Assert.True(p.GetSEMan().HaveStatusEffect(strength.NameHash()));

        // Moving the second belt to a normal cell unequips it; moving it back re-equips it.
        Drag(Slot(4), new Vector2i(1, 0));
        Assert.False(megingjord.m_equipped || p.IsItemEquiped(megingjord));
        Drag(new Vector2i(1, 0), Slot(4));
        Assert.True(megingjord.m_equipped && p.IsItemEquiped(megingjord));

        // The same holds for a game-equipped item: the helmet leaves the helmet slot unequipped
        // and returns equipped.
        Drag(Slot(0), new Vector2i(2, 0));
        Assert.Equal(new Vector2i(2, 0), helmet.m_gridPos);
        Assert.Null(p.GetHelmetItem());
        Drag(new Vector2i(2, 0), Slot(0));
        Assert.Same(helmet, p.GetHelmetItem());

        // Wood does not fit food slot 7: the move is refused, the wood stays in its original cell
        // and a message is shown.
        Vector2i woodCell = wood.m_gridPos;
        Drag(woodCell, Slot(7));
        Assert.Equal(woodCell, wood.m_gridPos);
        Assert.Contains("That item does not belong in this slot.", Host.Messages());
    }

    [Fact]
    public void AMisfitLeftInTheSecondUtilitySlotIsEquippedByTheGame()
    {
        using var world = new World();
        world.Frames(0.1f);
        Player p = world.Player;
        Inventory inv = p.GetInventory();
        // With the normal grid full, a sword in slot 4 has nowhere to go and stays there.
        inv.AddItem(Make("Stone", Type.Material, 50));
        // 1 + 47 = 48 full stacks fill all 48 normal cells (6 rows × 8), so nothing placed in a
        // reserved cell can be moved out.
        for (int i = 0; i < 47; i++)
            inv.AddItem(Host.CreateItem("Stone", 50));
        var sword = Make("SwordIron", Type.OneHandedWeapon);
        inv.AddItem(sword, Slot(4));
        world.Frames(0.1f);
        // The sword stays in Slot(4), yet the game's EquipItem still equips it there.
        Assert.Equal(Slot(4), sword.m_gridPos);
        Assert.True(p.EquipItem(sword));
        Assert.True(p.IsItemEquiped(sword));
    }

    [Fact]
    public void PickupsAndFreeSlotQueriesUseOnlyTheNormalGrid()
    {
        using var world = new World();
        world.Frames(0.1f);
        Inventory inv = world.Player.GetInventory();
        // Materials fill from the bottom: the lowest normal row, not a reserved one.
        inv.AddItem(Make("Stone", Type.Material, 50));
        // The first stack lands at (0,5), the lowest normal row, not in a reserved row.
        Assert.Equal(new Vector2i(0, 5), inv.GetItem("$item_stone").m_gridPos);
        for (int i = 0; i < 46; i++)
            inv.AddItem(Host.CreateItem("Stone", 50));
        // 47 stacks leave one free normal cell; the 16 empty reserved cells are not counted.
        Assert.Equal(1, inv.GetEmptySlots());
        Assert.True(inv.HaveEmptySlot());
        Assert.True(inv.CanAddItem(Host.CreateItem("Stone", 50)));
        // 51 stones exceed the max stack of 50, so they would need a second cell, and none is
        // free.
        Assert.False(inv.CanAddItem(Host.CreateItem("Stone", 51)));
        inv.AddItem(Host.CreateItem("Stone", 50));
        Assert.Equal(0, inv.GetEmptySlots());
        Assert.False(inv.HaveEmptySlot());
        Assert.False(inv.AddItem(Host.CreateItem("Stone", 10)));
        // Once the normal grid is full, even a helmet, which has a reserved slot, is refused by a
        // pickup with no position given.
        Assert.False(inv.AddItem(Make("HelmetLeather", Type.Helmet)));
        Assert.Equal(48, inv.NrOfItems());
        Assert.All(inv.GetAllItems(), item => Assert.True(item.m_gridPos.y < 6));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DeathUnequipsTheSecondUtilityUnlessEquipmentIsKept(bool keepEquipment)
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        // With this key set the player keeps equipment on death.
        if (keepEquipment)
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathPenaltyOff);
        Inventory inv = world.Player.GetInventory();
        var belt = Make("BeltPlain", Type.Utility);
        var megingjord = Make("BeltStrong", Type.Utility);
        // The frame runs before the items are added, so the second belt is slotted and equipped as
        // soon as it is added.
        world.Frames(0.1f);
        inv.AddItem(belt);
        inv.AddItem(megingjord);
        Assert.True(megingjord.m_equipped);

        // Zero health kills the player. Without the key the second belt leaves the inventory and
        // is unequipped; with the key it stays in place and equipped.
        world.Player.SetHealth(0f);
        Assert.Equal(keepEquipment, inv.ContainsItem(megingjord));
        Assert.Equal(keepEquipment, megingjord.m_equipped);
    }

    [Fact]
    public void AltZXCEatTheSlottedFoodAndAltXDoesNotSit()
    {
        using var world = new World();
        world.Frames(0.1f);
        Player p = world.Player;
        var meat = Make("CookedMeat", Type.Consumable, 5, 20f);
        var fish = Make("CookedFish", Type.Consumable, 3, 15f);
        // Alt+Z, Alt+X and Alt+C eat from food slots 7, 8 and 9. Slot 9 is left empty here to
        // trigger the message.
        p.GetInventory().AddItem(meat, Slot(7));
        p.GetInventory().AddItem(fish, Slot(8));

        // Alt stays held across all three presses; each press is followed by a step so the hotkey
        // is handled.
        Engine.HoldKey(KeyCode.LeftAlt);
        Engine.PressKey(KeyCode.Z);
        Engine.Step();
        Assert.Equal(4, meat.m_stack);
        Assert.Contains(p.GetFoods(), f => f.m_item.m_shared.m_name == "$item_cookedmeat");
        Engine.PressKey(KeyCode.X);
        Engine.Step();
        Assert.Equal(2, fish.m_stack);
        Assert.Equal(2, p.GetFoods().Count);
        // Alt+X eats instead of playing the game's sit emote.
        Assert.NotEqual("sit", p.GetEmote());
        Engine.PressKey(KeyCode.C);
        Engine.Step();
        Assert.Contains("That food slot is empty.", Host.Messages(MessageHud.MessageType.Center));

        // Without Alt, X is the game's sit.
        Engine.ReleaseKey(KeyCode.LeftAlt);
        Engine.PressKey(KeyCode.X);
        Engine.Step();
        Assert.Equal("sit", p.GetEmote());
    }

    [Theory]
    [InlineData("inventory")]
    [InlineData("map")]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("text")]
    [InlineData("menu")]
    [InlineData("dead")]
    public void FoodHotkeysDoNothingWhileAMenuIsOpenOrThePlayerIsDead(string blocker)
    {
        using var world = new World();
        world.Frames(0.1f);
        Player p = world.Player;
        var meat = Make("CookedMeat", Type.Consumable, 5, 20f);
        p.GetInventory().AddItem(meat, Slot(7));
        // Each blocker (an open menu, typing, or death) must stop Alt+Z from eating: the stack
        // stays at 5 and no food becomes active.
        world.Block(blocker, true);
        Engine.HoldKey(KeyCode.LeftAlt);
        Engine.PressKey(KeyCode.Z);
        Engine.Step();
        Assert.Equal(5, meat.m_stack);
        Assert.Empty(p.GetFoods());
    }
}
