// SolvaVik QoL's auto repair at crafting stations (the station tiers, the recipe's station, range,
// the setting) and its food warning (shown once per flashing window, never when off).
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SolvaVik.Tests;

/// <summary>Worn gear and crafting stations, as the game's recipes know them.</summary>
internal static class RepairGear
{
    /// <summary>A station prefab as a recipe references it (not live): "piece_" + kind, named "$piece_" + kind.</summary>
    public static CraftingStation Prefab(string kind)
    {
        var station = Host.NewPrefab("piece_" + kind, typeof(CraftingStation)).GetComponent<CraftingStation>();
        station.m_name = "$piece_" + kind;
        return station;
    }

    /// <summary>A live station of that kind one metre from the player (use distance 2).</summary>
    public static CraftingStation Live(string kind, float distance = 1f) =>
        Host.MakeCraftingStation("piece_" + kind, "$piece_" + kind, new Vector3(distance, 0f, 0f));

    /// <summary>An item at 10 durability in the player's inventory, made at <paramref name="station"/>
    /// (no recipe when empty) and repaired at <paramref name="repairStation"/> when given.</summary>
    public static ItemDrop.ItemData Worn(Player player, string prefab, ItemType type, string station, int minLevel = 1, string repairStation = "")
    {
        Host.MakeItemPrefab(prefab, type, maxStack: 1);
        if (station != "")
            Host.AddRecipe(prefab, 1, Prefab(station), minLevel).m_repairStation = repairStation == "" ? null : Prefab(repairStation);
        ItemDrop.ItemData item = Host.CreateItem(prefab);
        item.m_durability = 10f;
        Assert.True(player.GetInventory().AddItem(item));
        return item;
    }

    public static int Repaired() => Host.Messages().Count(m => m == "Equipment repaired.");
}

public sealed class RepairAndFoodWarningTests : IDisposable
{
    public RepairAndFoodWarningTests() => World.ResetSettings();

    public void Dispose() => World.ResetSettings();

    [Fact]
    public void WornGearNearAStationIsRepairedWithOneMessageAndOneEffect()
    {
        using var world = new World();
        var sword = RepairGear.Worn(world.Player, "SwordIron", ItemType.OneHandedWeapon, "forge");
        var helmet = RepairGear.Worn(world.Player, "HelmetLeather", ItemType.Helmet, "workbench");
        CraftingStation forge = RepairGear.Live("forge");
        world.Frames(0.5f);
        Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
        Assert.Equal(helmet.GetMaxDurability(), helmet.m_durability);
        Assert.Equal(1, RepairGear.Repaired());
        Assert.Equal(1, forge.m_repairItemDoneEffects.m_createCount);
        Assert.Empty(World.Log("Error"));
        world.Frames(1f);
        Assert.Equal(1, RepairGear.Repaired());
        Assert.Equal(1, forge.m_repairItemDoneEffects.m_createCount);
    }

    [Theory]
    [InlineData("blackforge", "workbench", 3, "", true)]     // a higher tier skips the level check
    [InlineData("workbench", "forge", 1, "", false)]         // a lower tier never repairs
    [InlineData("workbench", "workbench", 2, "", false)]     // the same tier needs the recipe's level
    [InlineData("magetable", "cauldron", 1, "", true)]       // the galdr table repairs any recipe's gear
    [InlineData("magetable", "magetable", 2, "", false)]     // but its own gear needs the recipe's level
    [InlineData("cauldron", "cauldron", 1, "", true)]        // untiered stations match by name
    [InlineData("workbench", "cauldron", 1, "", false)]
    [InlineData("workbench", "forge", 1, "workbench", true)] // the recipe's repair station comes first
    [InlineData("magetable", "", 1, "", false)]              // gear without a recipe
    public void AStationRepairsOnlyGearItsTierMayRepair(string station, string gearStation, int minLevel, string repairStation, bool repaired)
    {
        using var world = new World();
        var item = RepairGear.Worn(world.Player, "ArmorChest", ItemType.Chest, gearStation, minLevel, repairStation);
        CraftingStation live = RepairGear.Live(station);
        world.Frames(0.5f);
        Assert.Equal(repaired ? item.GetMaxDurability() : 10f, item.m_durability);
        Assert.Equal(repaired ? 1 : 0, RepairGear.Repaired());
        Assert.Equal(repaired ? 1 : 0, live.m_repairItemDoneEffects.m_createCount);
    }

    [Theory]
    [InlineData("out of range")]
    [InlineData("setting off")]
    [InlineData("station cannot repair")]
    [InlineData("item cannot be repaired")]
    public void NothingIsRepaired(string why)
    {
        if (why == "setting off")
            World.SetSetting("1 - Auto Repair", "Enabled", "false");
        using var world = new World();
        var item = RepairGear.Worn(world.Player, "SwordIron", ItemType.OneHandedWeapon, "forge");
        item.m_shared.m_canBeReparied = why != "item cannot be repaired";
        CraftingStation forge = RepairGear.Live("forge", why == "out of range" ? 2f : 1f);
        forge.m_canRepair = why != "station cannot repair";
        world.Frames(1f);
        Assert.Equal(10f, item.m_durability);
        Assert.Equal(0, RepairGear.Repaired());
        Assert.Equal(0, forge.m_repairItemDoneEffects.m_createCount);
    }

    /// <summary>A food that burns for 10 s: it flashes while under 5 s remain.</summary>
    internal static void MakeMeat()
    {
        ItemDrop prefab = Host.MakeItemPrefab("CookedMeat", ItemType.Consumable);
        prefab.m_itemData.m_shared.m_food = 30f;
        prefab.m_itemData.m_shared.m_foodBurnTime = 10f;
    }

    internal static ItemDrop.ItemData Meat() => Host.CreateItem("CookedMeat");

    internal static int Warnings(string text = "EAT OR DIE!") => Host.Messages(MessageHud.MessageType.Center).Count(m => m == text);

    [Fact]
    public void TheFoodWarningShowsOncePerFlashingWindow()
    {
        using var world = new World();
        MakeMeat();
        Assert.True(world.Player.EatFood(Meat()));
        world.Frames(4.5f);
        Assert.Equal(0, Warnings());
        world.Frames(1f);
        Assert.Equal(1, Warnings());
        world.Frames(3f);
        Assert.Equal(1, Warnings());
        Assert.True(world.Player.EatFood(Meat()));
        world.Frames(4.5f);
        Assert.Equal(1, Warnings());
        world.Frames(1f);
        Assert.Equal(2, Warnings());
    }

    [Fact]
    public void TheFoodWarningNeverShowsWithTheSettingOff()
    {
        World.SetSetting("4 - Food Warning", "Enabled", "false");
        using var world = new World();
        MakeMeat();
        Assert.True(world.Player.EatFood(Meat()));
        world.Frames(8f);
        Assert.Equal(0, Warnings());
    }
}
