// The inventory window: the side panel of reserved cells, container grids sized to their inventory
// (the backpack without its weight) and placed under the player window, the character portrait
// (made, refreshed, hidden, released, rebuilt), the hand-item guard, inventory/map exclusion, and
// hotbar keys blocked by open menus and on the frame they close.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using Type = ItemDrop.ItemData.ItemType;

namespace SolvaVik.Tests;

/// <summary>
/// Each test opens its own World in a using block, so whatever it spawns is disposed when the test
/// ends; the UI is reached through InventoryGui.instance and Minimap.instance.
/// </summary>
public class InventoryUiTests
{
    /// <summary>
    /// Name of the side panel object under the player window; every Find below builds its paths
    /// from it, as in Panel + "/Slots".
    /// </summary>
    private const string Panel = "RHQOL AzuStyle Inventory";

    /// <summary>
    /// Returns the world-space top or bottom y of a rectangle as the max or min over its four world
    /// corners, so parent scaling and anchors are already applied when two panels are compared.
    /// </summary>
    private static float Edge(Component rect, bool top)
    {
        var corners = new Vector3[4];
        ((RectTransform)rect.transform).GetWorldCorners(corners);
        return top ? corners.Max(c => c.y) : corners.Min(c => c.y);
    }

    /// <summary>
    /// Searches every Transform in the scene for an object with exactly this name; SingleOrDefault
    /// gives null when none exists and throws when two do, so a duplicate preview object fails the
    /// test.
    /// </summary>
    private static GameObject Named(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).SingleOrDefault(g => g.name == name);

    [Fact]
    public void OpeningTheInventoryLaysTheReservedCellsOutInTheSidePanel()
    {
        using var world = new World();
        world.Frames(0.1f);
        InventoryGui gui = InventoryGui.instance;
        gui.Show(null);
        world.Frames(0.1f);
        Transform slots = gui.m_player.Find(Panel + "/Slots");
        Assert.True(slots.gameObject.activeInHierarchy);
        // Eleven reserved cells, slots 0 to 10, matching the element names checked below.
        Assert.Equal(11, slots.childCount);
        // The panel clears the weight readout (60 wide at x 330 in the 640-wide window, so it ends
        // 40 past the window's right edge) by 12.
        Assert.Equal(52f, ((RectTransform)slots.parent).anchoredPosition.x);
        // These tints tell the two columns apart: blue cells sit at x 12 and brown cells at x 408.
        var blue = new Color(0.28f, 0.43f, 0.58f, 0.92f);
        var brown = new Color(0.30f, 0.22f, 0.15f, 0.94f);
        // Checks the first and last cell of each column; the Food cell's label has a second line,
        // so a binding key can share the label text.
        foreach (var (slot, x, y, label, tint) in new[] { (0, 12f, -14f, "Head", blue), (6, 12f, -458f, "Trinket", blue),
                     (10, 408f, -14f, "Ammo", brown), (8, 408f, -236f, "Food\nAlt+X", brown) })
        {
            // Maps slot n to element (n % 8, 6 + n / 8), so slots 0 to 7 are row 6 and slots 8 to
            // 10 are row 7; for example, slot 6 gives "element (6,6)" and slot 10 gives "element
            // (2,7)".
            Transform cell = slots.Find($"element ({slot % 8},{6 + slot / 8})");
            Assert.Equal(new Vector2(x, y), ((RectTransform)cell).anchoredPosition);
            Assert.Equal(label, cell.Find("binding").GetComponent<TMP_Text>().text);
            Assert.Equal(tint, cell.GetComponent<Image>().color);
        }
        // Row 7 holds only slots 8 to 10 in columns 0 to 2, so its columns 3 to 7 must stay
        // hidden.
        for (int x = 3; x < 8; x++)
            Assert.False(gui.m_playerGrid.GetElement(new Vector2i(x, 7)).m_go.activeSelf);
        // Only the six normal rows are shown in the grid and sized into the window.
        Assert.Equal(6 * 70f, gui.m_playerGrid.m_gridRoot.rect.height);
        Assert.Equal(6 * 70f + gui.m_playerPanelChrome, gui.m_player.rect.height);
    }

    [Fact]
    public void ContainerGridsAreSizedToTheirInventoryPlacedUnderThePlayerAndTheBackpackHidesItsWeight()
    {
        using var world = new World();
        Host.RegisterWorldPrefabs();
        world.Frames(0.1f);
        InventoryGui gui = InventoryGui.instance;
        var grid = (RectTransform)gui.m_containerGrid.transform;
        GameObject weight = gui.m_containerWeight.gameObject;
        // A chest 8 cells wide and 6 rows tall.
        gui.Show(Host.SpawnChest(new Vector3(1f, 0f, 0f), 8, 6));
        world.Frames(0.1f);
        // Four of six rows show, the rest scroll; the panel keeps its 40 units of chrome.
        Assert.Equal(280f, grid.rect.height);
        Assert.Equal(420f, gui.m_containerGrid.m_gridRoot.rect.height);
        Assert.Equal(320f, gui.m_container.rect.height);
        Assert.True(weight.activeSelf);
        // The panel with its buttons tops out 12 under the player window, again after it moved.
        float PanelTop() => new[] { gui.m_container, (Component)gui.m_takeAllButton, gui.m_stackAllButton, gui.m_containerName }.Max(c => Edge(c, true));
        Assert.Equal(Edge(gui.m_player, false) - 12f, PanelTop(), 1);
        // Moving the container to its local origin and stepping one frame shows that the 12-unit
        // gap is restored every frame, not only when the window opens.
        gui.m_container.localPosition = Vector3.zero;
        Engine.Step();
        Assert.Equal(Edge(gui.m_player, false) - 12f, PanelTop(), 1);

        gui.Hide();
        // With the window hidden, the wave emote opens a container (the backpack case, checked by
        // IsContainerOpen) whose grid must follow the same rule while its weight stays hidden.
        world.Player.StartEmote("wave");
        world.Frames(0.4f);
        Assert.True(gui.IsContainerOpen());
        // The row count is read from whatever inventory opened, so the rule is checked for any
        // height: for example, 3 rows give 210 visible and 210 in the root.
        int rows = gui.m_containerGrid.GetInventory().GetHeight();
        Assert.Equal(Mathf.Min(rows, 4) * 70f, grid.rect.height);
        Assert.Equal(rows * 70f, gui.m_containerGrid.m_gridRoot.rect.height);
        Assert.False(weight.activeSelf);
    }

    [Fact]
    public void TheInventoryShowsAStillPortraitRefreshedOnEquipHiddenOnCloseAndReleasedWithTheWindow()
    {
        using var world = new World();
        // The helmet prefab is made before the first frames so that it can be created and equipped
        // later in the test.
        Host.MakeItemPrefab("HelmetLeather", Type.Helmet, 1);
        world.Frames(0.1f);
        InventoryGui.instance.Show(null);
        world.Frames(0.05f);
        RawImage image = InventoryGui.instance.m_player.Find(Panel + "/Character Preview Area/BRAVARO Character").GetComponent<RawImage>();
        Assert.True(image.gameObject.activeInHierarchy);
        Assert.Equal(Color.white, image.color);
        RenderTexture texture = image.texture;
        // A 512 × 640 texture that must already be created; the camera writes into this same
        // texture but is disabled, so it does not redraw the portrait on every frame.
        Assert.Equal((512, 640, true), (texture.width, texture.height, texture.IsCreated()));
        Camera camera = Named("BRAVARO Character Preview Camera").GetComponent<Camera>();
        Assert.Same(texture, camera.targetTexture);
        Assert.False(camera.enabled);
        GameObject snapshot = Named("BRAVARO Character Snapshot");
        // The snapshot model sits at or below y -1000 with a single child on layer 31.
        Assert.True(snapshot.transform.position.y <= -1000f);
        Assert.Equal(1, snapshot.transform.childCount);
        Assert.Equal(31, snapshot.transform.GetChild(0).gameObject.layer);

        // Adding the helmet is expected to put it on the character, which must replace the
        // snapshot.
        world.Player.GetInventory().AddItem(Host.CreateItem("HelmetLeather"));
        world.Frames(0.3f);
        // UnityEngine.Object converts to false once destroyed, so this proves the old snapshot was
        // destroyed and a new object with the same name was built in its place.
        Assert.False(snapshot);
        GameObject refreshed = Named("BRAVARO Character Snapshot");
        Assert.NotNull(refreshed);

        InventoryGui.instance.Hide();
        // Hide deactivates both the portrait image and the whole side panel.
        Assert.False(image.gameObject.activeSelf);
        Assert.False(InventoryGui.instance.m_player.Find(Panel).gameObject.activeSelf);

        // The lights are looked up before ResetUi, because Named cannot find objects once they are
        // destroyed.
        GameObject[] lights = { Named("BRAVARO Preview Key Light"), Named("BRAVARO Preview Fill Light") };
        Host.ResetUi();
        world.Frames(0.05f);
        // Each reference uses Unity's destroyed check, so one frame after ResetUi the camera,
        // snapshot, image, both lights and the texture must all be gone.
        Assert.False(camera || refreshed || image || lights[0] || lights[1] || texture);
        // The texture's render surface must also be released, not just its object destroyed.
        Assert.False(texture.IsCreated());

        // A new window builds a new panel and portrait.
        Host.EnsureUi();
        InventoryGui.instance.Show(null);
        world.Frames(0.05f);
        Assert.Equal(11, InventoryGui.instance.m_player.Find(Panel + "/Slots").childCount);
        Assert.Equal(Color.white, InventoryGui.instance.m_player.Find(Panel + "/Character Preview Area/BRAVARO Character").GetComponent<RawImage>().color);
    }

    [Fact]
    public void WhileTheInventoryIsOpenOnlyHandEquipsThePlayerCausesGoThrough()
    {
        using var world = new World();
        world.Frames(0.1f);
        Player p = world.Player;
        // Makes a one-stack prefab of the given type, creates one item from it and adds it to the
        // player's inventory.
        ItemDrop.ItemData Carry(string name, Type type)
        {
            Host.MakeItemPrefab(name, type, 1);
            ItemDrop.ItemData item = Host.CreateItem(name);
            p.GetInventory().AddItem(item);
            return item;
        }
        var club = Carry("Club", Type.OneHandedWeapon);
        var torch = Carry("Torch", Type.Torch);
        var axe = Carry("AxeStone", Type.OneHandedWeapon);
        p.EquipItem(club);
        // Using the torch after the club leaves the torch in the right hand, as the later
        // assertion relies on.
        p.UseItem(null, torch, false);
        InventoryGui.instance.Show(null);

        // While the window is open, a direct EquipItem call is refused, and a queued equip is not
        // even kept.
        Assert.False(p.EquipItem(axe));
        p.QueueEquipAction(axe);
        Assert.False(p.IsEquipActionQueued(axe));
        // Waiting 0.6 s shows that nothing equipped later: the torch is still held.
        world.Frames(0.6f);
        Assert.Same(torch, p.GetRightItem());

        // A right-click on the axe's grid cell is the player's own hand equip, and it goes
        // through.
        InventoryGui.instance.m_playerGrid.OnRightClick(axe.m_gridPos);
        world.Frames(0.6f);
        Assert.Same(axe, p.GetRightItem());
        p.UnequipItem(axe);
        // Equipping the axe again is allowed, while the club, which the player did not pick, is
        // still refused.
        Assert.True(p.EquipItem(axe));
        Assert.False(p.EquipItem(club));

        InventoryGui.instance.Hide();
        // Closing the window lifts the guard for any item.
        Assert.True(p.EquipItem(club));
    }

    [Fact]
    public void TheInventoryAndTheLargeMapNeverOpenTogetherNorWhileTyping()
    {
        using var world = new World();
        world.Frames(0.1f);
        InventoryGui gui = InventoryGui.instance;
        Minimap map = Minimap.instance;
        gui.Show(null);
        // With the inventory showing, asking for the large map leaves it closed.
        map.SetMapMode(Minimap.MapMode.Large);
        Assert.False(Minimap.IsOpen());

        gui.Hide();
        map.SetMapMode(Minimap.MapMode.Large);
        Assert.True(Minimap.IsOpen());
        // With the large map open, the inventory is not visible after the Inventory button press
        // and one step.
        gui.Show(null);
        Host.PressButton("Inventory");
        Engine.Step();
        Assert.False(InventoryGui.IsVisible());

        map.SetMapMode(Minimap.MapMode.Small);
        // Chat focus blocks both windows, whichever is asked for first.
        Host.SetChatFocus(true);
        gui.Show(null);
        map.SetMapMode(Minimap.MapMode.Large);
        Assert.False(InventoryGui.IsVisible() || Minimap.IsOpen());
        Host.SetChatFocus(false);
        // Once chat focus is released, a single press of the Inventory button and one step open
        // the window.
        Host.PressButton("Inventory");
        Engine.Step();
        Assert.True(InventoryGui.IsVisible());
    }

    [Theory]
    [InlineData("inventory")]
    [InlineData("map")]
    [InlineData("console")]
    [InlineData("chat")]
    [InlineData("field")]
    public void HotbarKeysDoNothingWhileAMenuIsOpenNorOnTheFrameItCloses(string menu)
    {
        using var world = new World();
        world.Frames(0.1f);
        // A food value of 20 makes the meat edible, so the 1 key eats it; the stack of 5 counts
        // each use.
        Host.MakeItemPrefab("CookedMeat", Type.Consumable).m_itemData.m_shared.m_food = 20f;
        ItemDrop.ItemData meat = Host.CreateItem("CookedMeat", 5);
        world.Player.GetInventory().AddItem(meat);
        // A focused TMP_InputField on its own EventSystem stands for a text field taking keys; the
        // "field" case focuses it instead of calling Block.
        var field = new GameObject("SignText", typeof(EventSystem), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        void Open(bool open)
        {
            if (menu != "field")
                world.Block(menu, open);
            else if (open)
                field.ActivateInputField();
            else
                field.DeactivateInputField();
        }
        void PressOne()
        {
            Engine.PressKey(KeyCode.Alpha1);
            Engine.Step();
        }
        // A press while the menu is open and a press in the step where it closes both leave 5
        // pieces; only a press in the next step eats one, leaving 4.
        Open(true);
        PressOne();
        Open(false);
        PressOne();
        Assert.Equal(5, meat.m_stack);
        PressOne();
        Assert.Equal(4, meat.m_stack);
    }
}
