// The host's driver for the user interface: builds the GUI singletons on one root object (the
// inventory screen with its grids, container panel and crafting panel; the HUD with the build
// HUD; the hotbar; the minimap; the message HUD; chat, console, menu and text input), presses
// named buttons, opens the typing windows, reads the messages shown, crafts, and tears it down.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public static partial class Host
{
    private static GameObject uiRoot;

    /// <summary>Driver: creates the GUI (once) with every UI singleton, and the input system.</summary>
    public static GameObject EnsureUi()
    {
        ZInput.Initialize();
        if (uiRoot && InventoryGui.instance)
            return uiRoot;
        if (uiRoot)
            Object.DestroyImmediate(uiRoot);
        uiRoot = new GameObject("GUI", typeof(RectTransform));
        uiRoot.SetActive(false);
        uiRoot.AddComponent<Canvas>();
        Size(uiRoot, 1920f, 1080f);

        GameObject screen = Ui("Inventory_screen", uiRoot, 1920f, 1080f);
        var gui = screen.AddComponent<InventoryGui>();
        GameObject player = Ui("Player", screen, 640f, 380f, 0f, 200f);
        gui.m_player = (RectTransform)player.transform;
        gui.m_playerGrid = Grid("PlayerGrid", player);
        GameObject weight = Ui("Weight", player, 60f, 60f, 330f, -160f);
        gui.m_weight = weight.AddComponent<Image>();
        gui.m_weightText = Ui("weight_text", weight, 60f, 30f).AddComponent<TMP_Text>();
        gui.m_repairButton = Ui("RepairButton", player, 50f, 50f, -340f, 160f).AddComponent<Image>();
        GameObject container = Ui("Container", screen, 640f, 340f, 0f, -200f);
        gui.m_container = (RectTransform)container.transform;
        gui.m_containerGrid = Grid("ContainerGrid", container);
        gui.m_containerName = Ui("container_name", container, 300f, 30f, 0f, 185f).AddComponent<TMP_Text>();
        gui.m_containerWeight = Ui("container_weight", container, 60f, 30f, 330f, -150f).AddComponent<TMP_Text>();
        gui.m_takeAllButton = Ui("TakeAll", container, 120f, 40f, 250f, 190f).AddComponent<Image>();
        gui.m_stackAllButton = Ui("StackAll", container, 120f, 40f, 120f, 190f).AddComponent<Image>();
        GameObject crafting = Ui("Crafting", screen, 600f, 600f, -700f, 100f);
        gui.m_crafting = (RectTransform)crafting.transform;
        gui.m_recipeListRoot = (RectTransform)Ui("RecipeList", crafting, 250f, 500f, -150f, 0f).transform;
        gui.m_recipeName = Ui("RecipeName", crafting, 300f, 30f, 150f, 250f).AddComponent<TMP_Text>();
        gui.m_recipeRequirementList = RequirementRows(crafting, 4);

        GameObject hud = Ui("hud", uiRoot, 1920f, 1080f);
        var hudComponent = hud.AddComponent<Hud>();
        GameObject buildHud = Ui("BuildHud", hud, 1920f, 1080f);
        buildHud.SetActive(false);
        hudComponent.m_buildHud = buildHud;
        hudComponent.m_pieceSelectionWindow = Ui("PieceSelection", buildHud, 1000f, 400f);
        hudComponent.m_pieceSelectionWindow.SetActive(false);
        hudComponent.m_pieceListRoot = (RectTransform)Ui("PieceList", hudComponent.m_pieceSelectionWindow, 1000f, 400f).transform;
        hudComponent.m_radialMenu = Ui("Radial", hud, 600f, 600f);
        hudComponent.m_radialMenu.SetActive(false);
        hudComponent.m_buildSelection = Ui("SelectedInfo", buildHud, 400f, 30f, 0f, -400f).AddComponent<TMP_Text>();
        hudComponent.m_pieceDescription = Ui("Description", buildHud, 400f, 60f, 0f, -440f).AddComponent<TMP_Text>();
        hudComponent.m_requirementItems = RequirementRows(buildHud, 5);

        Ui("HotKeyBar", uiRoot, 600f, 80f, -600f, 480f).AddComponent<HotkeyBar>();

        GameObject map = Ui("Minimap", uiRoot, 1920f, 1080f);
        var minimap = map.AddComponent<Minimap>();
        minimap.m_smallRoot = Ui("small", map, 250f, 250f, 800f, 400f);
        minimap.m_pinRootSmall = (RectTransform)Ui("pin_root", minimap.m_smallRoot, 250f, 250f).transform;
        minimap.m_pinNameRootSmall = (RectTransform)Ui("pin_name_root", minimap.m_smallRoot, 250f, 250f).transform;
        minimap.m_largeRoot = Ui("large", map, 1600f, 1000f);
        minimap.m_largeRoot.SetActive(false);
        minimap.m_pinRootLarge = (RectTransform)Ui("pin_root", minimap.m_largeRoot, 1600f, 1000f).transform;
        minimap.m_pinNameRootLarge = (RectTransform)Ui("pin_name_root", minimap.m_largeRoot, 1600f, 1000f).transform;

        GameObject messages = Ui("MessageHud", uiRoot, 1920f, 1080f);
        var messageHud = messages.AddComponent<MessageHud>();
        messageHud.m_messageText = Ui("TopLeftMessage", messages, 600f, 40f, -650f, 500f).AddComponent<TMP_Text>();
        messageHud.m_messageCenterText = Ui("CenterMessage", messages, 1000f, 60f, 0f, 100f).AddComponent<TMP_Text>();

        GameObject chat = Ui("Chat", uiRoot, 600f, 300f, -650f, -350f);
        chat.AddComponent<Chat>().m_input = Ui("Input", chat, 600f, 30f, 0f, -135f).AddComponent<TMP_Text>();
        GameObject console = Ui("Console", uiRoot, 1920f, 500f, 0f, 290f);
        var consoleComponent = console.AddComponent<Console>();
        consoleComponent.m_chatWindow = Ui("Window", console, 1920f, 500f);
        consoleComponent.m_chatWindow.SetActive(false);
        GameObject menu = Ui("Menu", uiRoot, 1920f, 1080f);
        var menuComponent = menu.AddComponent<Menu>();
        menuComponent.m_root = Ui("MenuRoot", menu, 400f, 600f);
        menuComponent.m_root.SetActive(false);
        GameObject textInput = Ui("TextInput", uiRoot, 600f, 200f);
        var textInputComponent = textInput.AddComponent<TextInput>();
        textInputComponent.m_panel = Ui("Panel", textInput, 600f, 200f);
        textInputComponent.m_panel.SetActive(false);

        uiRoot.SetActive(true);
        return uiRoot;
    }

    private static void Size(GameObject go, float width, float height) =>
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);

    private static GameObject Ui(string name, GameObject parent, float width, float height, float x = 0f, float y = 0f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, y);
        return go;
    }

    private static InventoryGrid Grid(string name, GameObject panel)
    {
        var panelRect = (RectTransform)panel.transform;
        GameObject go = Ui(name, panel, panelRect.sizeDelta.x - 40f, panelRect.sizeDelta.y - 40f);
        var grid = go.AddComponent<InventoryGrid>();
        GameObject root = Ui("Root", go, panelRect.sizeDelta.x - 40f, panelRect.sizeDelta.y - 40f);
        var rect = (RectTransform)root.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        grid.m_gridRoot = rect;
        return grid;
    }

    /// <summary>Requirement rows as the game lays them out: res_icon, res_name, res_amount and a tooltip.</summary>
    private static GameObject[] RequirementRows(GameObject parent, int count)
    {
        var rows = new GameObject[count];
        for (int i = 0; i < count; i++)
        {
            GameObject row = Ui("Requirement" + i, parent, 80f, 110f, i * 90f - 150f, -250f);
            row.AddComponent<UITooltip>();
            Ui("res_icon", row, 50f, 50f, 0f, 20f).AddComponent<Image>();
            Ui("res_name", row, 80f, 30f, 0f, -20f).AddComponent<TMP_Text>();
            Ui("res_amount", row, 80f, 30f, 0f, -45f).AddComponent<TMP_Text>();
            row.SetActive(false);
            rows[i] = row;
        }
        return rows;
    }

    /// <summary>Driver: presses a named button (ZInput) for the next frame.</summary>
    public static void PressButton(string name)
    {
        ZInput.Initialize();
        ZInput.PressButton(name);
    }

    /// <summary>Driver: holds a named button down from the next frame on.</summary>
    public static void HoldButton(string name)
    {
        ZInput.Initialize();
        ZInput.HoldButton(name);
    }

    /// <summary>Driver: releases a held named button on the next frame.</summary>
    public static void ReleaseButton(string name) => ZInput.ReleaseButton(name);

    /// <summary>Driver: gives or takes the chat input's focus.</summary>
    public static void SetChatFocus(bool focus)
    {
        EnsureUi();
        Chat.instance.SetFocus(focus);
    }

    /// <summary>Driver: opens or closes the console.</summary>
    public static void SetConsoleVisible(bool visible)
    {
        EnsureUi();
        Console.instance.SetVisible(visible);
    }

    /// <summary>Driver: opens or closes the pause menu.</summary>
    public static void SetMenuVisible(bool visible)
    {
        EnsureUi();
        if (visible)
            Menu.instance.Show();
        else
            Menu.instance.Hide();
    }

    /// <summary>Driver: opens the text input dialog (with a topic) or closes it.</summary>
    public static void SetTextInputVisible(bool visible, string topic = "")
    {
        EnsureUi();
        if (visible)
            TextInput.instance.RequestText(topic, null);
        else
            TextInput.instance.Hide();
    }

    /// <summary>Driver: the texts of the messages shown so far (of one type, or all), oldest first.</summary>
    public static List<string> Messages(MessageHud.MessageType? type = null)
    {
        var texts = new List<string>();
        if (MessageHud.instance)
            foreach (MessageHud.MsgData message in MessageHud.instance.m_shown)
                if (type == null || message.m_type == type)
                    texts.Add(message.m_text);
        return texts;
    }

    /// <summary>Driver: forgets the messages shown so far.</summary>
    public static void ClearMessages()
    {
        if (MessageHud.instance)
            MessageHud.instance.ClearMessages();
    }

    /// <summary>Driver: opens the inventory (if closed), selects the recipe (or the upgrade of the
    /// item), sets the amount and presses Craft; true if the craft started. Frames then run it.</summary>
    public static bool Craft(Recipe recipe, ItemDrop.ItemData upgradeItem = null, int amount = 1)
    {
        EnsureUi();
        InventoryGui gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible())
            gui.Show(null, 1);
        gui.SetMultiCraftAmount(amount);
        if (!gui.SelectRecipe(recipe, upgradeItem))
            return false;
        gui.OnCraftPressed();
        return gui.IsCrafting();
    }

    /// <summary>Driver: destroys the GUI and the input system.</summary>
    public static void ResetUi()
    {
        if (InventoryGui.instance)
            InventoryGui.instance.Hide();
        if (uiRoot)
            Object.DestroyImmediate(uiRoot);
        uiRoot = null;
        ZInput.Shutdown();
    }
}
