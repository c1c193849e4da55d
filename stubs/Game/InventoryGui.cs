// Stand-in for the game's InventoryGui: the inventory screen. Show opens it (with a container, or
// none), Hide closes it, and the "Inventory" button toggles it. While open, each frame draws the
// player's and the container's grids, closes a container that is gone or too far, and advances a
// running craft (UpdateRecipe calls DoCrafting when the craft timer reaches the duration).
// Crafting: the recipe list (recipes of the current crafting station, or upgrades of carried
// items), the selected recipe's requirement rows (res_icon, res_name, res_amount "have/need",
// UITooltip), OnCraftPressed starting a craft, DoCrafting consuming the requirements and adding
// the item (or raising the upgraded item's quality). Dragging: a click picks up a stack (or half
// of it) and a second click drops it on a cell of either grid; Move sends it to the other grid,
// Drop throws it on the ground; a right click uses the item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class InventoryGui : MonoBehaviour
{
    /// <summary>One entry of the recipe list: a recipe, and the item it upgrades (null for a new item).</summary>
    public class RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
        public bool CanCraft;
        public GameObject InterfaceElement;
    }

    public static InventoryGui instance { get; private set; }

    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Component m_containerName;
    public Component m_containerWeight;
    public Component m_repairButton;
    public Component m_stackAllButton;
    public Component m_takeAllButton;
    public Image m_weight;
    public TMP_Text m_weightText;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public TMP_Text m_recipeName;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public float m_autoCloseDistance = 4f;
    public float m_craftDuration = 2f;
    public float m_playerPanelChrome = 40f;

    private bool m_visible;
    private bool m_craftTab = true;
    private int m_inventoryRows = -1;
    private Container m_currentContainer;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private int m_selectedRecipe = -1;
    private RecipeDataPair m_selectedPair;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1f;
    private bool m_multiCrafting;
    private int m_multiCraftAmount = 1;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private GameObject m_dragGo;
    private int m_dragAmount = 1;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
            if (grid)
            {
                grid.m_onSelected = OnSelectedItem;
                grid.m_onRightClick = OnRightClickItem;
            }
        SetPanelsActive(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    private void SetPanelsActive(bool player, bool container)
    {
        if (m_player && m_player.gameObject.activeSelf != player)
            m_player.gameObject.SetActive(player);
        if (m_container && m_container.gameObject.activeSelf != container)
            m_container.gameObject.SetActive(container);
        if (m_crafting && m_crafting.gameObject.activeSelf != player)
            m_crafting.gameObject.SetActive(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting())
        {
            if (m_visible)
                Hide();
            return;
        }
        if (!m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory"))
            {
                ZInput.ResetButtonStatus("Inventory");
                Show(null, 1);
            }
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("Escape"))
        {
            ZInput.ResetButtonStatus("Inventory");
            Hide();
            return;
        }
        UpdateContainer(player);
        int rows = player.GetInventory().GetHeight();
        if (rows != m_inventoryRows)
        {
            m_inventoryRows = rows;
            SetInventorySize(rows);
        }
        m_playerGrid?.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateWeight(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            SetPanelsActive(true, false);
            return;
        }
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        SetPanelsActive(true, true);
        Inventory inventory = m_currentContainer.GetInventory();
        if (m_containerName is TMP_Text name)
            name.text = Localize(m_currentContainer.m_name);
        if (m_containerWeight is TMP_Text weight)
            weight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
        m_containerGrid?.UpdateInventory(inventory, null, m_dragItem);
    }

    private void UpdateWeight(Player player)
    {
        if (m_weightText)
            m_weightText.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()).ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead())
            return;
        if (m_currentContainer != null && m_currentContainer != container)
            CloseContainer();
        m_currentContainer = container;
        if (container != null && !container.IsInUse())
            container.SetInUse(true);
        m_visible = true;
        SetPanelsActive(true, container != null);
        m_inventoryRows = player.GetInventory().GetHeight();
        SetInventorySize(m_inventoryRows);
        m_playerGrid?.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (container != null)
            m_containerGrid?.UpdateInventory(container.GetInventory(), null, m_dragItem);
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible)
            return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_craftTimer = -1f;
        SetPanelsActive(false, false);
    }

    private void CloseContainer()
    {
        if (m_dragInventory != null && m_currentContainer != null && m_dragInventory == m_currentContainer.GetInventory())
            SetupDragItem(null, null, 1);
        if (m_currentContainer != null)
            m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid?.UpdateInventory(null, null, null);
        SetPanelsActive(m_visible, false);
    }

    /// <summary>Shows the given number of rows of the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetInventorySize(int rows)
    {
        rows = Math.Max(1, rows);
        float space = m_playerGrid ? m_playerGrid.m_elementSpace : 70f;
        if (m_playerGrid && m_playerGrid.m_gridRoot)
            m_playerGrid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * space);
        if (m_player)
            m_player.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * space + m_playerPanelChrome);
    }

    // ----- Crafting -----

    /// <summary>Sets the number of items one craft makes (1 = a single craft).</summary>
    public void SetMultiCraftAmount(int amount)
    {
        m_multiCraftAmount = Math.Max(1, amount);
        m_multiCrafting = m_multiCraftAmount > 1;
        UpdateCraftingPanel(false);
    }

    public List<RecipeDataPair> GetAvailableRecipes() => new List<RecipeDataPair>(m_availableRecipes);

    public bool IsCrafting() => m_craftTimer >= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (!player)
            return;
        CraftingStation station = player.GetCurrentCraftingStation();
        var recipes = new List<Recipe>();
        if (ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_enabled && recipe.m_item != null && (recipe.m_craftingStation == null
                    || station != null && station.m_name == recipe.m_craftingStation.m_name
                    && station.GetLevel() >= recipe.GetRequiredStationLevel(1)))
                    recipes.Add(recipe);
        UpdateRecipeList(recipes);
        int index = m_availableRecipes.Count > 0 ? 0 : -1;
        if (m_selectedPair != null)
            for (int i = 0; i < m_availableRecipes.Count; i++)
                if (m_availableRecipes[i].Recipe == m_selectedPair.Recipe && m_availableRecipes[i].ItemData == m_selectedPair.ItemData)
                    index = i;
        SetRecipe(index, focusView);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes)
            if (pair.InterfaceElement)
                Object.Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        if (m_craftTab)
        {
            foreach (Recipe recipe in recipes)
                AddRecipeToList(player, recipe, null, player.HaveRequirementItems(recipe, false, 1, 1));
            return;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            foreach (Recipe recipe in recipes)
                if (item.m_shared != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name
                    && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirementItems(recipe, false, item.m_quality + 1, 1));
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        // Each recipe entry here is a bare object carrying only a text label, stacked 32 units
        // apart by list position. The game instead builds each entry from a recipe element prefab
        // that also shows the item's icon.
        var element = new GameObject("recipe " + recipe.m_item.m_itemData.m_shared.m_name, typeof(RectTransform));
        if (m_recipeListRoot)
            element.transform.SetParent(m_recipeListRoot, false);
        var text = element.AddComponent<TMP_Text>();
        text.text = Localize(recipe.m_item.m_itemData.m_shared.m_name) + (item != null ? " +" + (item.m_quality + 1) : "");
        text.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -32f * m_availableRecipes.Count);
        m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, ItemData = item, CanCraft = canCraft, InterfaceElement = element });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetRecipe(int index, bool center)
    {
        RecipeDataPair pair = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
        bool changed = pair == null || m_selectedPair == null || pair.Recipe != m_selectedPair.Recipe || pair.ItemData != m_selectedPair.ItemData;
        if (changed && m_craftTimer >= 0f)
            m_craftTimer = -1f;
        m_selectedRecipe = pair == null ? -1 : index;
        m_selectedPair = pair;
        Player player = Player.m_localPlayer;
        if (pair == null || !player)
        {
            if (m_recipeName)
                m_recipeName.text = "";
            foreach (GameObject row in m_recipeRequirementList)
                if (row)
                    row.SetActive(false);
            return;
        }
        if (m_recipeName)
            m_recipeName.text = Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name);
        int quality = pair.ItemData != null ? pair.ItemData.m_quality + 1 : 1;
        SetupRequirementList(quality, player, true);
    }

    /// <summary>Selects the recipe list entry for the recipe (and upgraded item); false if it is not listed.</summary>
    public bool SelectRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        if (upgradeItem != null && m_craftTab || upgradeItem == null && !m_craftTab)
        {
            m_craftTab = upgradeItem == null;
            UpdateCraftingPanel(false);
        }
        for (int i = 0; i < m_availableRecipes.Count; i++)
            if (m_availableRecipes[i].Recipe == recipe && m_availableRecipes[i].ItemData == upgradeItem)
            {
                SetRecipe(i, true);
                return true;
            }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupRequirementList(int quality, Player player, bool allowedQuality)
    {
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        int next = 0;
        Piece.Requirement[] resources = m_selectedPair?.Recipe.m_resources ?? new Piece.Requirement[0];
        if (allowedQuality)
            foreach (Piece.Requirement requirement in resources)
                if (next < m_recipeRequirementList.Length && m_recipeRequirementList[next]
                    && SetupRequirement(m_recipeRequirementList[next].transform, requirement, player, true, quality, multiplier))
                    next++;
        for (int i = next; i < m_recipeRequirementList.Length; i++)
            if (m_recipeRequirementList[i])
                m_recipeRequirementList[i].SetActive(false);
    }

    /// <summary>Fills one requirement row: icon, name, "have/need" when crafting (the need alone
    /// when building), amount red while short, tooltip. False (row hidden) when nothing is needed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (elementRoot == null)
            return false;
        int need = req != null && req.m_resItem != null ? req.GetAmount(quality) * craftMultiplier : 0;
        if (need <= 0)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        Image icon = elementRoot.Find("res_icon")?.GetComponent<Image>();
        TMP_Text nameText = elementRoot.Find("res_name")?.GetComponent<TMP_Text>();
        TMP_Text amountText = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        // Only the icon object is switched on; this stub never assigns the icon a sprite. The game
        // sets the icon to the required item's sprite, so the row shows a picture of the resource.
        if (icon)
            icon.gameObject.SetActive(true);
        if (nameText)
            nameText.text = Localize(name);
        if (tooltip)
            tooltip.Set(name, Localize(name));
        int have = player ? player.GetInventory().CountItems(name, -1, true) : 0;
        if (amountText)
        {
            amountText.text = craft ? have + "/" + need : need.ToString();
            bool free = player && player.NoCostCheat();
            amountText.color = free || have >= need ? Color.white : new Color(1f, 0.3f, 0.3f, 1f);
        }
        return true;
    }

    /// <summary>Starts crafting the selected recipe when the player has its requirements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (!player || m_selectedPair == null || m_craftTimer >= 0f)
            return;
        Recipe recipe = m_selectedPair.Recipe;
        ItemDrop.ItemData upgrade = m_selectedPair.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgrade;
        if (player.NoCostCheat() || player.HaveRequirementItems(recipe, false, quality, amount))
            m_craftTimer = 0f;
        else
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
    }

    /// <summary>Advances a running craft; it completes (DoCrafting) when the timer reaches the duration.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f || m_craftRecipe == null)
            return;
        float duration = m_craftDuration;
        m_craftTimer += dt;
        if (m_craftTimer >= duration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    /// <summary>Makes the item: consumes the requirements and adds the new item, or raises the
    /// upgraded item's quality.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player)
            return;
        Inventory inventory = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int multiplier = m_multiCrafting ? Math.Max(1, m_multiCraftAmount) : 1;
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem))
            return;
        bool free = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirementItems(m_craftRecipe, false, quality, multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        ItemDrop.ItemData template = m_craftRecipe.m_item.m_itemData;
        if (m_craftUpgradeItem == null)
        {
            // The crafted item here is a clone of the recipe's item data, with only its stack,
            // quality, durability and drop prefab set. The game's craft also records the crafting
            // player on the new item; this stub does not.
            ItemDrop.ItemData crafted = template.Clone();
            crafted.m_stack = Math.Max(1, m_craftRecipe.m_amount) * multiplier;
            crafted.m_quality = quality;
            crafted.m_durability = crafted.GetMaxDurability();
            crafted.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            if (!inventory.CanAddItem(crafted, crafted.m_stack))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
            if (!free)
                player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
            inventory.AddItem(crafted);
        }
        else
        {
            if (!free)
                player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            inventory.Changed();
        }
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + Localize(template.m_shared.m_name), multiplier);
        UpdateCraftingPanel(false);
    }

    // ----- Items -----

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo)
            Object.Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null)
            return;
        m_dragGo = new GameObject("drag_item", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
        // The dragged stack is shown as an empty image with an optional count label; no item
        // sprite is set. The game builds the dragged item from a drag prefab that shows the item's
        // icon.
        m_dragGo.AddComponent<Image>();
        TMP_Text text = m_dragGo.AddComponent<TMP_Text>();
        text.text = amount > 1 ? amount.ToString() : "";
    }

    /// <summary>A click on a cell: drops the dragged item there, or picks up (Select, Split), moves
    /// to the other grid (Move) or drops on the ground (Drop) the clicked item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsTeleporting() || grid == null)
            return;
        Inventory target = grid.GetInventory();
        if (m_dragGo)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
            {
                if (m_dragItem.m_equipped && target != player.GetInventory())
                    player.UnequipItem(m_dragItem, true);
                grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            }
            SetupDragItem(null, null, 1);
            UpdateCraftingPanel(false);
            return;
        }
        if (item == null)
            return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                Inventory other = null;
                if (m_currentContainer != null)
                    other = target == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
                if (other == null || other == target)
                    return;
                if (item.m_equipped)
                    player.UnequipItem(item, true);
                MoveItem(target, other, item);
                UpdateCraftingPanel(false);
                return;
            case InventoryGrid.Modifier.Drop:
                if (item.m_equipped)
                    player.UnequipItem(item, true);
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                target.RemoveItem(item);
                UpdateCraftingPanel(false);
                return;
            case InventoryGrid.Modifier.Split:
                // With the Split modifier, this stub picks up half of a stack at once; for
                // example, a stack of 7 gives a drag of 3 through integer division. The game
                // instead opens a split dialog where the player chooses how many to take.
                if (item.m_stack > 1)
                {
                    SetupDragItem(item, target, item.m_stack / 2);
                    return;
                }
                SetupDragItem(item, target, item.m_stack);
                return;
            default:
                SetupDragItem(item, target, item.m_stack);
                return;
        }
    }

    /// <summary>Moves a whole stack into another inventory (as much of it as fits).</summary>
    private static void MoveItem(Inventory from, Inventory to, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData copy = item.Clone();
        int before = copy.m_stack;
        if (to.AddItem(copy))
        {
            from.RemoveItem(item);
            return;
        }
        int moved = before - copy.m_stack;
        if (moved > 0)
            from.RemoveItem(item, moved);
    }

    /// <summary>A right click on a cell uses the item (eat, equip...).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player || grid == null)
            return;
        player.UseItem(grid.GetInventory(), item, true);
    }

    /// <summary>Moves every item of the open container into the player's inventory (as much as fits).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsTeleporting() || m_currentContainer == null)
            return;
        SetupDragItem(null, null, 1);
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            MoveItem(from, player.GetInventory(), item);
        // A Take All that empties a grave ends it as the game does.
        TombStone tombStone = from.NrOfItems() == 0 ? m_currentContainer.GetComponent<TombStone>() : null;
        if (tombStone)
            tombStone.OnTakeAllSuccess();
        UpdateCraftingPanel(false);
    }

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
}
