// SolvaVik QoL's gear grave marker (a red GEAR death pin on the local player's own graves that hold
// gear, saved in the player's custom data, removed once the grave is proven empty, rebound in a
// later session, removed once when the setting goes off) and the generated container signs whose
// colliders are switched off when they wake.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SolvaVik.Tests;

public class GearGraveTests
{
    /// <summary>
    /// Gear pins are Death pins named "GEAR"; this also matches ones added by hand.
    /// </summary>
    private static Minimap.PinData[] GearPins() =>
        Minimap.instance.GetPins().Where(p => p.m_type == Minimap.PinType.Death && p.m_name == "GEAR").ToArray();

    private static ItemDrop.ItemData Item(string name, ItemType type)
    {
        // The prefab is made only the first time a name is asked for in a world; later calls reuse
        // it.
        if (!ObjectDB.instance || ObjectDB.instance.GetItemPrefab(name) == null)
            Host.MakeItemPrefab(name, type, maxStack: 1);
        return Host.CreateItem(name);
    }

    private static string Key(TombStone grave) =>
        "rhqol_geargrave_v2_" + ZNet.instance.GetWorldUID() + "_" + grave.GetComponent<ZNetView>().GetZDO().m_uid;

    /// <summary>The dead player's profile (custom data included) is loaded into a new local player.</summary>
    private static Player Respawn(Player dead)
    {
        // Saving the dead player, destroying it and loading the save into a new local player
        // carries the custom data over, as a respawn would.
        var pkg = new ZPackage();
        dead.Save(pkg);
        ZNetScene.instance.Destroy(dead.gameObject);
        var player = Host.SpawnLocalPlayer(new Vector3(1f, 0f, 1f));
        player.Load(new ZPackage(pkg.GetArray()));
        return player;
    }

    private static void SetGraveMarker(bool enabled)
    {
        string file = Path.Combine(World.ConfigFolder, "com.selmelor.ralrino.cfg");
        // The regex swaps only the Enabled value inside the Gear Grave Marker section.
        string text = Regex.Replace(File.ReadAllText(file), @"(\[5 - Gear Grave Marker\][^\[]*?Enabled = )\w+", "${1}" + (enabled ? "true" : "false"));
        File.WriteAllText(file, text);
        // The write time is set ahead of now, further when enabling, so the re-enable in a finally
        // block gets a later stamp than the disable before it.
        File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddSeconds(enabled ? 2 : 1));
    }

    [Fact]
    public void DeathWithGearMarksTheGraveRedUntilTakeAllEmptiesIt()
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        var player = world.Player;
        var helmet = Item("HelmetLeather", ItemType.Helmet);
        var sword = Item("SwordIron", ItemType.OneHandedWeapon);
        player.GetInventory().AddItem(helmet);
        player.GetInventory().AddItem(sword);
        player.EquipItem(helmet);
        player.EquipItem(sword);
        world.Frames(0.5f);

        // Dying with the helmet and sword equipped drops a grave that holds gear.
        player.SetHealth(0f);
        world.Frames(1f);
        var grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
        var pin = Assert.Single(GearPins());
        Assert.Equal(grave.transform.position, pin.m_pos);
        Assert.Equal(new Color(1f, 0.05f, 0.05f, 1f), pin.m_iconElement.color);
        Vector3 at = grave.transform.position;
        // The stored value is the grave position as x,y,z, each number written with "R" in the
        // invariant culture.
        Assert.Equal(string.Join(",", new[] { at.x, at.y, at.z }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))),
            player.m_customData[Key(grave)]);

        player = Respawn(player);
        world.Frames(0.5f);
        // After the respawn the same pin object remains, not a second one.
        Assert.Same(pin, Assert.Single(GearPins()));
        InventoryGui.instance.Show(grave.GetComponent<Container>());
        // Take All empties the grave. That removes the pin and the custom data key and returns
        // both items to the player.
        InventoryGui.instance.OnTakeAll();
        Assert.Empty(GearPins());
        Assert.False(player.m_customData.ContainsKey(Key(grave)));
        Assert.Equal(2, player.GetInventory().NrOfItems());

        // A recovered grave is not marked again, even with gear put back.
        grave.GetComponent<Container>().GetInventory().AddItem(Item("HelmetLeather", ItemType.Helmet));
        InventoryGui.instance.Hide();
        world.Frames(2f);
        Assert.Empty(GearPins());
    }

    [Fact]
    public void GravesWithoutGearOrOfOtherPlayersGetNoPinAndAnEmptiedGraveLosesItsPinOnDespawn()
    {
        using var world = new World();
        world.Frames(0.5f);
        // Only the third grave gets a pin: the first is the player's own but holds only Wood, the
        // second belongs to another player.
        Host.SpawnTombStone(new Vector3(10f, 0f, 0f), "Player", 1L, Item("Wood", ItemType.Material));
        Host.SpawnTombStone(new Vector3(20f, 0f, 0f), "Other", 99L, Item("HelmetLeather", ItemType.Helmet));
        var own = Host.SpawnTombStone(new Vector3(30f, 0f, 0f), "Player", 1L, Item("SwordIron", ItemType.OneHandedWeapon));
        world.Frames(1f);
        Assert.Equal(new Vector3(30f, 0f, 0f), Assert.Single(GearPins()).m_pos);

        var inventory = own.GetComponent<Container>().GetInventory();
        // Removing the grave's only item empties it, so after 1.5 s the grave has despawned and
        // its pin is gone.
        inventory.RemoveItem(inventory.GetAllItems()[0]);
        world.Frames(1.5f);
        Assert.False(own);
        Assert.Empty(GearPins());
    }

    [Fact]
    public void AGraveAlreadyInTheWorldIsFoundByTheSceneScanBeforeItsFirstDespawnCheck()
    {
        using var world = new World(setup: () =>
            Host.SpawnTombStone(new Vector3(5f, 0f, 0f), "Player", 1L, Item("HelmetLeather", ItemType.Helmet)));
        world.Frames(0.2f);
        Assert.Single(GearPins());
    }

    [Fact]
    public void ALaterSessionRebindsTheSavedPinsInsteadOfAddingSecondOnes()
    {
        using var world = new World();
        world.Frames(0.5f);
        var kept = Host.SpawnTombStone(new Vector3(10f, 0f, 0f), "Player", 1L, Item("HelmetLeather", ItemType.Helmet));
        var emptied = Host.SpawnTombStone(new Vector3(-10f, 0f, 0f), "Player", 1L, Item("SwordIron", ItemType.OneHandedWeapon));
        world.Frames(1f);
        Assert.Equal(2, GearPins().Length);
        string keptKey = Key(kept), emptiedKey = Key(emptied);

        // A new offline session keeps the same ZDOs, and one grave is emptied before it runs any
        // frames.
        Host.StartOffline(keepZDOs: true);
        var inventory = emptied.GetComponent<Container>().GetInventory();
        inventory.RemoveItem(inventory.GetAllItems()[0]);
        world.Frames(2f);
        // The kept grave's saved pin is bound again instead of a second one being added; the
        // emptied grave loses both its pin and its key.
        var pin = Assert.Single(GearPins());
        Assert.Equal(kept.transform.position, pin.m_pos);
        Assert.True(world.Player.m_customData.ContainsKey(keptKey));
        Assert.False(world.Player.m_customData.ContainsKey(emptiedKey));
    }

    [Fact]
    public void TurningTheSettingOffRemovesEveryGearPinOnceAndMarksNothing()
    {
        using var world = new World();
        world.Frames(0.5f);
        Host.SpawnTombStone(new Vector3(10f, 0f, 0f), "Player", 1L, Item("HelmetLeather", ItemType.Helmet));
        // A hand-made "GEAR" death pin counts as a gear pin too, so two are counted; the unnamed
        // death pin is not.
        Minimap.instance.AddPin(new Vector3(50f, 0f, 0f), Minimap.PinType.Death, "GEAR", true, false);
        var other = Minimap.instance.AddPin(new Vector3(60f, 0f, 0f), Minimap.PinType.Death, "", true, false);
        world.Frames(1f);
        Assert.Equal(2, GearPins().Length);

        // Switching the setting off removes both GEAR pins, the hand-made one included, and leaves
        // the other death pin.
        SetGraveMarker(false);
        try
        {
            world.Frames(0.5f);
            Assert.Empty(GearPins());
            Assert.Contains(other, Minimap.instance.GetPins());
            Host.SpawnTombStone(new Vector3(20f, 0f, 0f), "Player", 1L, Item("SwordIron", ItemType.OneHandedWeapon));
            // Once the setting is off, a new grave with gear gets no pin, and a GEAR pin added
            // afterwards survives because the removal ran only once.
            var manual = Minimap.instance.AddPin(new Vector3(70f, 0f, 0f), Minimap.PinType.Death, "GEAR", true, false);
            world.Frames(1.5f);
            Assert.Equal(new[] { manual }, GearPins());
        }
        finally
        {
            SetGraveMarker(true);
        }
    }
}

public class GeneratedContainerSignTests
{
    [Fact]
    public void AGeneratedSignKeepsItsTextButLosesEveryColliderWhileAPlainSignKeepsThem()
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        var part = new GameObject("hidden_part");
        // Every sign created after this carries an inactive child with a collider, which lets the
        // test check that inactive colliders are switched off too.
        part.transform.SetParent(ZNetScene.instance.GetPrefab("sign").transform, false);
        part.AddComponent<Collider>();
        part.SetActive(false);

        var zdo = Host.AddRemoteZDO(7L, "sign", new Vector3(3f, 0f, 0f));
        // This flag marks the sign as generated; the text shows that its text is kept.
        zdo.Set("RHSQOL_ContainerSign", true);
        zdo.Set("text", "Wood");
        var generated = ZNetScene.instance.CreateObject(zdo).GetComponent<Sign>();
        var plain = Host.SpawnSign(new Vector3(-3f, 0f, 0f), "Notes");
        world.Frames(0.2f);

        var colliders = generated.GetComponentsInChildren<Collider>(true);
        // Counting inactive children as well, the generated sign has two colliders: the prefab's
        // own and the hidden child's.
        Assert.Equal(2, colliders.Length);
        Assert.All(colliders, c => Assert.False(c.enabled));
        Assert.Equal("Wood", generated.m_textWidget.text);
        // The plain sign, which lacks the flag, keeps every collider enabled.
        Assert.All(plain.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
    }
}
