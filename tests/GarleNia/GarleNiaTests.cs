// GarleNia in the world: the status sign every fermenter gets (built near the player from the
// wooden sign prefab, sized to the barrel, facing the output, refreshed, hidden out of range,
// dropped for good when it cannot be built, removed with the plug-in) and the wishbone fix over
// SolvaVik QoL's reserved slots (no automatic equip, moved out after unequip, lingering effect
// removed).
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SolvaVik.Tests;

public class GarleNiaTests
{
    /// <summary>
    /// Sign looks this name up among the fermenter's direct children only.
    /// </summary>
    private const string SignName = "SolvaVik Fermenter Sign";

    private static Transform Sign(Fermenter fermenter) => fermenter.transform.Find(SignName);

    /// <summary>
    /// Includes an inactive text component and strips color tags, so the assertions compare plain
    /// lines.
    /// </summary>
    private static string SignText(Fermenter fermenter) =>
        Regex.Replace(Sign(fermenter).GetComponentInChildren<TMP_Text>(true).text, "</?color[^>]*>", "");

    /// <summary>
    /// Registers a single-stack utility item whose equip effect is the returned status effect, so
    /// tests can look the effect up on the player by its name hash.
    /// </summary>
    private static StatusEffect MakeWishbone()
    {
        var effect = new StatusEffect { name = "SE_Wishbone" };
        Host.MakeItemPrefab("Wishbone", ItemType.Utility, maxStack: 1).m_itemData.m_shared.m_equipStatusEffect = effect;
        return effect;
    }

    [Fact]
    public void AFermenterSignShowsTheBrewStatusNearbyAndGoesWithThePlugin()
    {
        using var world = new World();
        // The localized name carries the "Mead Base: " prefix, which the sign must strip, leaving
        // "Tasty".
        Localization.instance.AddWord("item_meadbase_tasty", "Mead Base: Tasty");
        var from = Host.MakeItemPrefab("MeadBaseTasty", sharedName: "$item_meadbase_tasty");
        var fermenter = Host.SpawnFermenter(new Vector3(4f, 0f, 0f), 3f,
            new Fermenter.ItemConversion { m_from = from, m_to = Host.MakeItemPrefab("MeadTasty") });
        // With the output point on the barrel's −x side, the sign is expected to face along −x
        // (its dot with Vector3.left above 0.99).
        fermenter.m_outputPoint.localPosition = new Vector3(-0.8f, 0.4f, 0f);
        world.Frames(0.5f);
        var sign = Sign(fermenter);
        Assert.Equal("Fermenter\nEmpty", SignText(fermenter));
        Assert.True(Vector3.Dot(sign.forward, Vector3.left) > 0.99f);
        // Facing along x, the board's width lies on z and its height on y; both are checked to two
        // decimal places.
        var board = sign.GetComponentInChildren<MeshRenderer>().bounds.size;
        Assert.Equal(0.92f, board.z, 2);
        Assert.Equal(0.432f, board.y, 2);

        var player = world.Player;
        player.GetInventory().AddItem(Host.CreateItem("MeadBaseTasty"));
        Assert.True(fermenter.AddItem(player, player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_meadbase_tasty")));
        world.Frames(0.5f);
        // Either 0:02 or 0:03 passes, so the check does not hang on exactly how half a second of
        // frames rounds.
        Assert.Matches(@"^Tasty\n0:0[23] left$", SignText(fermenter));
        Host.SetExposed(fermenter, true);
        world.Frames(0.5f);
        Assert.Equal("Tasty\nNeeds shelter", SignText(fermenter));
        Host.SetExposed(fermenter, false);
        world.Frames(3.5f);
        Assert.Equal("Tasty\nReady to collect", SignText(fermenter));

        // At 16 units from the fermenter the sign is deactivated, not destroyed, and it comes back
        // once the player returns to the origin.
        player.transform.position = new Vector3(20f, 0f, 0f);
        world.Frames(0.5f);
        Assert.False(sign.gameObject.activeSelf);
        player.transform.position = Vector3.zero;
        world.Frames(0.5f);
        Assert.True(sign.gameObject.activeSelf);

        // Removing the plug-in component must take the sign with it; the bool cast is false once
        // the object is destroyed.
        Object.Destroy(world.Plugins.Single(p => p is global::GarleNia.Plugin));
        world.Frames(0.2f);
        Assert.False((bool)sign);
    }

    [Fact]
    public void AFermenterWhoseSignCannotBeBuiltLosesItForGoodAndFarOrViewlessOnesGetNone()
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        // This test makes sign building fail by adding a Collider under the shared sign prefab's
        // Canvas; the collider is removed below.
        var blocker = ZNetScene.instance.GetPrefab("sign").GetComponentInChildren<Canvas>(true).gameObject.AddComponent<Collider>();
        var broken = Host.SpawnFermenter(new Vector3(3f, 0f, 0f), 60f);
        // An object holding only a Fermenter, without the spawn helper's setup, must never get a
        // sign.
        var bare = new GameObject("bare").AddComponent<Fermenter>();
        // 30 units from the player at the origin, so it stays out of range until the player moves
        // to z 25.
        var far = Host.SpawnFermenter(new Vector3(0f, 0f, 30f), 60f);
        world.Frames(1f);
        Assert.False((bool)Sign(broken));
        Assert.Single(World.Log("Warning"), l => l.Contains("Could not read a fermenter sign"));

        Object.DestroyImmediate(blocker);
        var healthy = Host.SpawnFermenter(new Vector3(-3f, 0f, 0f), 60f);
        world.Frames(1f);
        Assert.True((bool)Sign(healthy));
        // Even after the blocker is gone, the broken fermenter is not retried.
        Assert.False((bool)Sign(broken));
        Assert.False((bool)Sign(bare));
        Assert.False((bool)Sign(far));
        // Assert.Single with a predicate demands exactly one match, so the warning was not logged
        // a second time.
        Assert.Single(World.Log("Warning"), l => l.Contains("Could not read a fermenter sign"));
        world.Player.transform.position = new Vector3(0f, 0f, 25f);
        world.Frames(0.5f);
        Assert.True((bool)Sign(far));
    }

    [Fact]
    public void TheWishboneIsEquippedOnlyByThePlayerAndLeavesItsSlotAndEffectWhenTakenOff()
    {
        using var world = new World();
        var effect = MakeWishbone();
        world.Frames(0.5f);
        var player = world.Player;
        var inventory = player.GetInventory();
        var wishbone = Host.CreateItem("Wishbone");
        Assert.True(inventory.AddItem(wishbone));
        world.Frames(0.5f);
        // Adding the wishbone must not equip it, and it must land in the ordinary rows (y below 6)
        // rather than row 6.
        Assert.False(wishbone.m_equipped);
        Assert.True(wishbone.m_gridPos.y < 6);

        player.UseItem(inventory, wishbone, true);
        world.Frames(0.6f);
        Assert.True(player.IsItemEquiped(wishbone));
        // Equipping moves it to (2, 6) and applies its status effect.
        Assert.Equal(new Vector2i(2, 6), wishbone.m_gridPos);
        Assert.True(player.GetSEMan().HaveStatusEffect(effect.NameHash()));

        player.UseItem(inventory, wishbone, true);
        world.Frames(1f);
        Assert.False(wishbone.m_equipped);
        Assert.True(wishbone.m_gridPos.y < 6);
        Assert.False(player.GetSEMan().HaveStatusEffect(effect.NameHash()));

        // The effect is added directly while no wishbone is equipped, and it must be gone after
        // the following frames.
        player.GetSEMan().AddStatusEffect(effect);
        world.Frames(0.5f);
        Assert.False(player.GetSEMan().HaveStatusEffect(effect.NameHash()));
    }

    [Fact]
    public void ReconcileAtLoadAndTheSecondUtilitySlotLeaveTheWishboneToThePlayer()
    {
        ItemDrop.ItemData belt = null, wishbone = null;
        // Setup puts the belt at (2, 6) and the wishbone at (4, 6) before any frame runs, so
        // load-time handling sees both in row 6.
        using var world = new World(setup: () =>
        {
            MakeWishbone();
            Host.MakeItemPrefab("BeltStrength", ItemType.Utility, maxStack: 1);
            var loading = Player.m_localPlayer;
            loading.SetInventorySize(8);
            loading.AddUniqueKeyValue("rhqol_layout_6x8_r35", "6");
            belt = Host.CreateItem("BeltStrength");
            wishbone = Host.CreateItem("Wishbone");
            loading.GetInventory().AddItem(belt, new Vector2i(2, 6));
            loading.GetInventory().AddItem(wishbone, new Vector2i(4, 6));
        });
        var player = world.Player;
        world.Frames(0.5f);
        // The belt ends up equipped, while the wishbone stays unequipped where it was placed.
        Assert.True(player.IsItemEquiped(belt));
        Assert.False(wishbone.m_equipped);
        Assert.Equal(new Vector2i(4, 6), wishbone.m_gridPos);

        player.UseItem(player.GetInventory(), wishbone, true);
        world.Frames(0.6f);
        Assert.True(wishbone.m_equipped);
        player.UseItem(player.GetInventory(), wishbone, true);
        world.Frames(1f);
        Assert.False(wishbone.m_equipped);
        Assert.True(wishbone.m_gridPos.y < 6);
        Assert.True(player.IsItemEquiped(belt));
    }
}
