/*
 * Moves the player inventory's cells past its normal rows into a side panel built on the player
 * inventory rect, and sizes container grids, including a registered backpack inventory whose
 * weight readout it hides. LayoutGrid is the entry point. For the container grid it picks the
 * backpack or normal layout. For the player grid it builds the panel through EnsurePanel if
 * needed, places eleven cells by SlotUiPosition, then labels, tints and shows them and hides the
 * remaining granted cells. All state is static and tied to the last InventoryGui instance seen: a
 * new instance rebuilds the panel, and DestroyAll resets every cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SolvaVik.QoL;

internal static class StandaloneInventoryUI
{
    /// <summary>
    /// Lets reflection find an element's gameObject property or m_go field whether it is public or
    /// not.
    /// </summary>
    private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static GameObject panelObject;
    private static RectTransform panelRect;
    private static RectTransform slotRoot;
    private static RectTransform previewRoot;
    /// <summary>
    /// The InventoryGui the panel was built for; when the current instance differs, EnsurePanel
    /// builds a new panel.
    /// </summary>
    private static InventoryGui seenGui;
    /// <summary>
    /// Image colour of each slot cell as it was before TintCell first changed it, recorded only
    /// once per cell.
    /// </summary>
    private static readonly Dictionary<GameObject, Color> OriginalColors = new Dictionary<GameObject, Color>();
    /// <summary>
    /// Maps slot index 0–10 to the grid cell GameObject last placed for it.
    /// </summary>
    private static readonly Dictionary<int, GameObject> SlotGos = new Dictionary<int, GameObject>();
    /// <summary>
    /// Last anchoredPosition applied to each slot, so unchanged positions are not written again;
    /// removing an entry or calling MarkDirty forces the position to be reapplied.
    /// </summary>
    private static readonly Dictionary<int, Vector2> LastPositions = new Dictionary<int, Vector2>();
    /// <summary>
    /// Row count last sent to SetInventorySize; -1 makes the next player-grid layout send it again.
    /// </summary>
    private static int lastVisibleRows = -1;
    /// <summary>
    /// Resolved once by reflection; when it is null the resize call is skipped.
    /// </summary>
    private static readonly MethodInfo SetInventorySizeMethod = AccessTools.Method(typeof(InventoryGui), "SetInventorySize", new[] { typeof(int) });
    private const float DefaultPanelOffsetX = 8f;
    /// <summary>
    /// Serves both as the x of the left slot column and as the gap kept from the weight text when
    /// the panel is placed.
    /// </summary>
    private const float WeightClearancePadding = 12f;
    private static Inventory rustyBackpackInventory;
    private static RectTransform rustyBackpackViewport;
    /// <summary>
    /// Set by the backpack layout and cleared by the normal container layout; while it is set,
    /// later backpack passes keep the viewport captured first.
    /// </summary>
    private static bool rustyBackpackViewportApplied;
    /// <summary>
    /// Cached container height minus grid viewport height; a negative value means it has not been
    /// measured yet.
    /// </summary>
    private static float containerChromeHeight = -1f;
    /// <summary>
    /// Active state of each weight object before the backpack layout hid it, used to restore the
    /// object later.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> RustyBackpackWeightOriginalStates = new Dictionary<GameObject, bool>();

    /// <summary>
    /// Builds the panel on demand; it can still return null when the feature is off or the GUI or
    /// player rect is missing.
    /// </summary>
    internal static RectTransform PreviewRoot { get { EnsurePanel(); return previewRoot; } }
    /// <summary>
    /// The next LayoutGrid then writes every slot's position again.
    /// </summary>
    internal static void MarkDirty() => LastPositions.Clear();
    internal static void Hide() { if (panelObject != null) panelObject.SetActive(false); }
    internal static void Show() { if (StandaloneInventory.Active) { EnsurePanel(); if (panelObject != null) panelObject.SetActive(true); } }

    /// <summary>
    /// Drops references and caches without destroying any GameObject, so the next EnsurePanel
    /// builds a new panel; recorded weight states are discarded rather than applied.
    /// </summary>
    internal static void DestroyAll()
    {
        SlotGos.Clear(); LastPositions.Clear(); OriginalColors.Clear();
        panelObject = null; panelRect = null; slotRoot = null; previewRoot = null; seenGui = null; lastVisibleRows = -1;
        rustyBackpackInventory = null; rustyBackpackViewport = null; containerChromeHeight = -1f; rustyBackpackViewportApplied = false; RustyBackpackWeightOriginalStates.Clear();
    }

    /// <summary>
    /// Any missing precondition returns early and leaves every field unchanged.
    /// </summary>
    private static void EnsurePanel()
    {
        if (!StandaloneInventory.Active || InventoryGui.instance == null || InventoryGui.instance.m_player == null) return;
        InventoryGui gui = InventoryGui.instance;
        // The panel already exists for this GUI instance.
        if (panelObject != null && seenGui == gui) return;
        seenGui = gui;
        // A new GUI instance can differ in size, so the row and chrome caches are reset to force a
        // resize and a new measurement.
        lastVisibleRows = -1;
        containerChromeHeight = -1f;
        SlotGos.Clear(); LastPositions.Clear(); OriginalColors.Clear();

        panelObject = new GameObject("RHQOL AzuStyle Inventory", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panelRect = panelObject.GetComponent<RectTransform>();
        panelRect.SetParent(gui.m_player, false);
        // Anchored at the player rect's top-right corner with a top-left pivot, so the panel
        // extends to the right of the inventory; LayoutGrid later replaces the x offset.
        panelRect.anchorMin = new Vector2(1f, 1f); panelRect.anchorMax = new Vector2(1f, 1f); panelRect.pivot = new Vector2(0f, 1f);
        panelRect.anchoredPosition = new Vector2(DefaultPanelOffsetX, 0f); panelRect.SetAsLastSibling();
        // The background gets the inventory's wood look and raycastTarget is turned off, so the
        // background itself never catches pointer events.
        Image panelImage = panelObject.GetComponent<Image>(); CopyWoodStyle(gui.m_player, panelImage); panelImage.raycastTarget = false;

        GameObject slotGo = new GameObject("Slots", typeof(RectTransform));
        slotRoot = slotGo.GetComponent<RectTransform>(); slotRoot.SetParent(panelRect, false);
        // Stretches over the whole panel, so slot anchoredPositions are measured from the panel's
        // top-left corner.
        slotRoot.anchorMin = Vector2.zero; slotRoot.anchorMax = Vector2.one; slotRoot.offsetMin = Vector2.zero; slotRoot.offsetMax = Vector2.zero;

        GameObject previewGo = new GameObject("Character Preview Area", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        previewRoot = previewGo.GetComponent<RectTransform>(); previewRoot.SetParent(panelRect, false);
        // Top-left anchor and pivot; LayoutGrid sets its position and size.
        previewRoot.anchorMin = new Vector2(0f, 1f); previewRoot.anchorMax = new Vector2(0f, 1f); previewRoot.pivot = new Vector2(0f, 1f);
        Image previewShade = previewGo.GetComponent<Image>(); CopyWoodStyle(gui.m_player, previewShade); previewShade.raycastTarget = false;
        GameObject bg = new GameObject("Preview Wood Shade", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        RectTransform bgr = bg.GetComponent<RectTransform>(); bgr.SetParent(previewRoot, false);
        // Darker inner shade inset 5 units from each edge of the preview area.
        bgr.anchorMin = Vector2.zero; bgr.anchorMax = Vector2.one; bgr.offsetMin = new Vector2(5f, 5f); bgr.offsetMax = new Vector2(-5f, -5f);
        Image bgi = bg.GetComponent<Image>(); bgi.color = new Color(0.055f, 0.035f, 0.018f, 0.48f); bgi.raycastTarget = false;
        Outline outline = previewGo.AddComponent<Outline>(); outline.effectColor = new Color(0.04f, 0.025f, 0.012f, 0.80f); outline.effectDistance = new Vector2(2f, -2f); outline.useGraphicAlpha = true;
        Shadow shadow = panelObject.AddComponent<Shadow>(); shadow.effectColor = new Color(0f, 0f, 0f, 0.55f); shadow.effectDistance = new Vector2(4f, -4f); shadow.useGraphicAlpha = true;
        // The new panel is shown only while the inventory GUI is visible.
        panelObject.SetActive(InventoryGui.IsVisible());
    }

    /// <summary>
    /// Converts the four world corners of the weight text into the player rect's local space and
    /// keeps the largest x. QoLRules.GetExtraSlotsPanelOffset then turns the rect's right edge and
    /// that x into the panel offset. Any missing object gives the default 8.
    /// </summary>
    private static float ResolvePanelOffsetX(InventoryGui gui)
    {
        if (gui == null || gui.m_player == null || gui.m_weight == null) return DefaultPanelOffsetX;
        RectTransform weightRect = gui.m_weight.rectTransform;
        if (weightRect == null) return DefaultPanelOffsetX;
        Vector3[] corners = new Vector3[4];
        weightRect.GetWorldCorners(corners);
        float weightRight = float.MinValue;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 local = gui.m_player.InverseTransformPoint(corners[i]);
            if (local.x > weightRight) weightRight = local.x;
        }
        // Guard for the case where no corner raised the starting value.
        if (weightRight == float.MinValue) return DefaultPanelOffsetX;
        return QoLRules.GetExtraSlotsPanelOffset(gui.m_player.rect.xMax, weightRight, DefaultPanelOffsetX, WeightClearancePadding);
    }

    /// <summary>
    /// Chooses the child Image of source most likely to be the wood background and copies its
    /// sprite, type and material to target with a light tint; when there is no candidate, target
    /// gets no sprite and a flat dark brown colour.
    /// </summary>
    private static void CopyWoodStyle(RectTransform source, Image target)
    {
        if (source == null || target == null) return;
        Image[] images = source.GetComponentsInChildren<Image>(true);
        Image best = null;
        float bestScore = float.MinValue;
        // sourceWidth and sourceHeight are floored at 1 so the size ratios
        // below stay defined.
        float sourceWidth = Mathf.Max(1f, source.rect.width);
        float sourceHeight = Mathf.Max(1f, source.rect.height);
        foreach (Image image in images)
        {
            if (image == null || image == target || image.sprite == null) continue;
            string spriteName = image.sprite.name == null ? "" : image.sprite.name.ToLowerInvariant();
            string objectName = image.gameObject.name == null ? "" : image.gameObject.name.ToLowerInvariant();
            string combined = spriteName + " " + objectName;
            // Skips images whose sprite or object name points to state overlays, icons, buttons or
            // bars.
            if (combined.Contains("selected") || combined.Contains("highlight") || combined.Contains("glow") || combined.Contains("icon") || combined.Contains("button") || combined.Contains("progress")) continue;
            float width = Mathf.Abs(image.rectTransform.rect.width);
            float height = Mathf.Abs(image.rectTransform.rect.height);
            // The name decides first: 'woodpanel' adds 1,000,000, 'wood' 500,000, panel or
            // background words 100,000. Covering 55% of the width and 45% of the height adds
            // 50,000 each. Area adds at most 2,500, so it only breaks ties. For example, a
            // full-size 400×300 'bkg' image scores 100,000 + 100,000 + 1,200 = 201,200.
            float score = 0f;
            if (combined.Contains("woodpanel")) score += 1000000f;
            else if (combined.Contains("wood")) score += 500000f;
            else if (combined.Contains("panel") || combined.Contains("background") || combined.Contains("bkg")) score += 100000f;
            if (width >= sourceWidth * 0.55f) score += 50000f;
            if (height >= sourceHeight * 0.45f) score += 50000f;
            score += Mathf.Min(width * height, 250000f) * 0.01f;
            // The comparison is strict, so among equal scores the first image found wins.
            if (score > bestScore) { bestScore = score; best = image; }
        }
        if (best != null)
        {
            target.sprite = best.sprite; target.type = best.type; target.material = best.material; target.preserveAspect = false;
            target.color = new Color(0.82f, 0.80f, 0.76f, 0.985f);
        }
        else { target.sprite = null; target.color = new Color(0.16f, 0.095f, 0.045f, 0.985f); }
    }
    /// <summary>
    /// The container grid's inventory is compared with this one by reference to choose the backpack
    /// layout.
    /// </summary>
    internal static void RegisterRustyBackpack(Inventory inventory)
    {
        rustyBackpackInventory = inventory;
    }

    /// <summary>
    /// Hiding disables the container's weight text and every descendant whose name contains
    /// 'weight' in any letter case, recording each object's active state first. Showing restores
    /// those states and then forgets them. Exceptions are swallowed so a layout pass never fails
    /// here.
    /// </summary>
    private static void SetRustyBackpackWeightVisible(bool visible)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || gui.m_container == null || gui.m_containerWeight == null) return;
        try
        {
            if (!visible)
            {
                Transform[] children = gui.m_container.GetComponentsInChildren<Transform>(true);
                foreach (Transform child in children)
                {
                    if (child == null || child == gui.m_container) continue;
                    GameObject candidate = child.gameObject;
                    if (candidate != gui.m_containerWeight.gameObject
                        && (string.IsNullOrEmpty(child.name) || child.name.IndexOf("weight", StringComparison.OrdinalIgnoreCase) < 0))
                        continue;
                    // Only the first state is kept, so hiding again does not overwrite the
                    // original state with false.
                    if (!RustyBackpackWeightOriginalStates.ContainsKey(candidate))
                        RustyBackpackWeightOriginalStates[candidate] = candidate.activeSelf;
                    candidate.SetActive(false);
                }
            }
            else if (RustyBackpackWeightOriginalStates.Count > 0)
            {
                foreach (KeyValuePair<GameObject, bool> entry in RustyBackpackWeightOriginalStates)
                {
                    if (entry.Key != null) entry.Key.SetActive(entry.Value);
                }
                RustyBackpackWeightOriginalStates.Clear();
            }
        }
        catch { }
    }

    /// <summary>
    /// Height is floored at 1; errors from the RectTransform are ignored.
    /// </summary>
    private static void SetClipHeight(RectTransform rect, float desiredHeight)
    {
        if (rect == null) return;
        try { rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(1f, desiredHeight)); }
        catch { }
    }

    /// <summary>
    /// Measures once, from the first grid passed, how much of the container lies outside the grid
    /// viewport. For example, a 520 container with a 380 viewport gives 140. A missing container
    /// returns 0 without caching; an exception caches 0.
    /// </summary>
    private static float ResolveContainerChromeHeight(InventoryGrid grid)
    {
        if (containerChromeHeight >= 0f) return containerChromeHeight;
        if (InventoryGui.instance == null || InventoryGui.instance.m_container == null) return 0f;
        try
        {
            RectTransform viewport = grid == null ? null : grid.transform as RectTransform;
            float totalHeight = Mathf.Max(1f, InventoryGui.instance.m_container.rect.height);
            float viewportHeight = viewport == null ? totalHeight : Mathf.Max(1f, viewport.rect.height);
            containerChromeHeight = Mathf.Max(0f, totalHeight - viewportHeight);
        }
        catch { containerChromeHeight = 0f; }
        return containerChromeHeight;
    }

    /// <summary>
    /// Gives the grid rect, the grid root's parent (when it is a different rect) and any ScrollRect
    /// viewport above the root the same height, so every clipping layer matches.
    /// </summary>
    private static void ApplyContainerViewportHeight(InventoryGrid grid, float desiredHeight)
    {
        if (grid == null) return;
        RectTransform gridRect = grid.transform as RectTransform;
        SetClipHeight(gridRect, desiredHeight);
        if (grid.m_gridRoot != null)
        {
            RectTransform gridParentRect = grid.m_gridRoot.parent as RectTransform;
            if (gridParentRect != null && gridParentRect != gridRect) SetClipHeight(gridParentRect, desiredHeight);
            ScrollRect scrollRect = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
            if (scrollRect != null && scrollRect.viewport != null) SetClipHeight(scrollRect.viewport, desiredHeight);
        }
    }

    /// <summary>
    /// Shows at most four rows but sizes the grid root for all rows, so the rest scroll. For
    /// example, 6 rows at 70 spacing give a 280 viewport, a 420 root and a container of 280 plus
    /// chrome. Afterwards it restores any hidden weight display and clears the backpack flag, even
    /// when sizing threw.
    /// </summary>
    private static void LayoutNormalContainerGrid(InventoryGrid grid, Inventory inv)
    {
        if (grid == null || inv == null || InventoryGui.instance == null || InventoryGui.instance.m_container == null) return;
        try
        {
            float cellSize = Mathf.Max(1f, grid.m_elementSpace);
            // At least one row, so an inventory reporting zero height still gets a one-row
            // viewport.
            int rows = Mathf.Max(1, inv.GetHeight());
            float desiredViewportHeight = Mathf.Min(rows, 4) * cellSize;
            float chromeHeight = ResolveContainerChromeHeight(grid);
            ApplyContainerViewportHeight(grid, desiredViewportHeight);
            InventoryGui.instance.m_container.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desiredViewportHeight + chromeHeight);
            if (grid.m_gridRoot != null) grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * cellSize);
        }
        catch { }
        SetRustyBackpackWeightVisible(true);
        rustyBackpackViewportApplied = false;
    }

    /// <summary>
    /// Sizes the grid the same way as the normal layout, then hides the weight display and marks
    /// the backpack layout as applied.
    /// </summary>
    private static void LayoutRustyBackpackGrid(InventoryGrid grid, Inventory inv)
    {
        if (grid == null || inv == null || InventoryGui.instance == null || InventoryGui.instance.m_container == null) return;
        try
        {
            RectTransform gridRect = grid.transform as RectTransform;
            // The viewport is captured only on the first backpack pass after a normal container
            // layout.
            if (!rustyBackpackViewportApplied) rustyBackpackViewport = gridRect;
            float chromeHeight = ResolveContainerChromeHeight(grid);
            float cellSize = Mathf.Max(1f, grid.m_elementSpace);
            int rows = Mathf.Max(1, inv.GetHeight());
            float desiredViewportHeight = Mathf.Min(rows, 4) * cellSize;
            ApplyContainerViewportHeight(grid, desiredViewportHeight);
            InventoryGui.instance.m_container.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desiredViewportHeight + chromeHeight);
            if (grid.m_gridRoot != null) grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * cellSize);
            SetRustyBackpackWeightVisible(false);
            rustyBackpackViewportApplied = true;
        }
        catch { }
    }
    /// <summary>
    /// Called for each grid. The container grid is only resized; the player grid also gets the side
    /// panel.
    /// </summary>
    internal static void LayoutGrid(InventoryGrid grid)
    {
        if (!StandaloneInventory.Active || grid == null || Player.m_localPlayer == null) return;
        Inventory owner = grid.GetInventory();
        if (InventoryGui.instance != null && grid == InventoryGui.instance.ContainerGrid)
        {
            if (owner != null && owner == rustyBackpackInventory) LayoutRustyBackpackGrid(grid, owner);
            else LayoutNormalContainerGrid(grid, owner);
            return;
        }
        // Grids of any other inventory are left alone.
        if (!StandaloneInventory.IsPlayerInventory(owner)) return;
        EnsurePanel();
        if (panelObject == null || slotRoot == null || previewRoot == null) return;
        FieldInfo elementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        // The cell list is read by reflection; if the field is missing or not a list, layout
        // stops.
        IList elements = elementsField == null ? null : elementsField.GetValue(grid) as IList;
        if (elements == null) return;
        int width = owner.GetWidth();
        int visibleRows = StandaloneInventory.NormalRows(owner);
        // Cells from here on belong to the granted rows; for example, 4 visible rows of width 8
        // make index 32 slot 0.
        int firstGrantedIndex = visibleRows * width;
        float tile = grid.m_elementSpace;
        // A spacing under 54 becomes 70 for panel geometry only; the main grid root below still
        // uses the raw spacing.
        if (tile < 54f) tile = 70f;
        float gapY = tile + 4f;
        float gapX = tile + 20f;
        float previewW = 300f;
        // With tile 70: gapX is 90 and gapY is 74, so the panel is 90×2 + 300 + 18 = 498 wide and
        // 74×7 + 24 = 542 tall, seven pitches for the left column.
        float panelW = (gapX * 2f + previewW) + 18f;
        float panelH = gapY * 7f + 24f;
        panelRect.sizeDelta = new Vector2(panelW, panelH);
        panelRect.anchoredPosition = new Vector2(ResolvePanelOffsetX(InventoryGui.instance), 0f);
        // The preview sits between the two slot columns, 10 units below the top, and nearly fills
        // the panel height.
        previewRoot.anchoredPosition = new Vector2(gapX + 9f, -10f);
        previewRoot.sizeDelta = new Vector2(previewW, panelH - 20f);
        // Shrinks the main grid to the normal rows so the granted rows take no space there.
        if (grid.m_gridRoot != null) grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, visibleRows * grid.m_elementSpace);
        // The resize runs only when the row count changes. A failed call still updates
        // lastVisibleRows, so it is not retried until the count changes again.
        if (lastVisibleRows != visibleRows && InventoryGui.instance != null && SetInventorySizeMethod != null)
        {
            try { SetInventorySizeMethod.Invoke(InventoryGui.instance, new object[] { visibleRows }); } catch { }
            lastVisibleRows = visibleRows;
        }

        // Slots 0–10 take the first eleven granted cells; indices past the cell list are skipped.
        for (int slot = 0; slot <= 10; slot++)
        {
            int native = firstGrantedIndex + slot;
            if (native < 0 || native >= elements.Count) continue;
            object element = elements[native];
            if (element == null) continue;
            GameObject go = GetElementGameObject(element);
            if (go == null) continue;
            SlotGos[slot] = go;
            if (!go.activeSelf) go.SetActive(true);
            RectTransform rect = go.transform as RectTransform;
            // After reparenting, the stored position no longer applies, so it is dropped and
            // written again below.
            if (rect.parent != slotRoot) { rect.SetParent(slotRoot, false); LastPositions.Remove(slot); }
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
            Vector2 desired = SlotUiPosition(slot, tile);
            Vector2 last;
            if (!LastPositions.TryGetValue(slot, out last) || last != desired) { rect.anchoredPosition = desired; LastPositions[slot] = desired; }
            // Moving the cell to the last sibling draws it above the earlier children of the slot
            // root.
            BindNativeLabel(go, StandaloneInventory.SlotLabel(slot)); TintCell(go, StandaloneInventory.IsEquipmentSlot(slot)); go.transform.SetAsLastSibling();
        }
        // The rest of the granted cells, from the twelfth up to GrantedRows full rows, are hidden,
        // bounded by the cell count.
        for (int i = firstGrantedIndex + 11; i < Math.Min(firstGrantedIndex + StandaloneInventory.GrantedRows * width, elements.Count); i++)
        {
            object element = elements[i]; if (element == null) continue;
            GameObject go = GetElementGameObject(element); if (go != null && go.activeSelf) go.SetActive(false);
        }
        panelObject.SetActive(InventoryGui.IsVisible());
    }
    /// <summary>
    /// The left column holds slots 0, 3, 5, 1, 2, 4, 6 from top to bottom, one pitch apart. The
    /// right column holds 10 at the top, leaves one row empty, then has 7, 8, 9. For example, with
    /// tile 70 the pitch is 74 and rightX is 408, so slot 8 lands at (408, -236). Any other slot is
    /// moved far off-screen.
    /// </summary>
    private static Vector2 SlotUiPosition(int slot, float tile)
    {
        float pitch = tile + 4f;
        float leftX = WeightClearancePadding;
        float previewW = 300f;
        float rightX = (tile + 20f) + previewW + 18f;
        float topY = -14f;
        switch (slot)
        {
            case 0: return new Vector2(leftX, topY);
            case 3: return new Vector2(leftX, topY - pitch);
            case 5: return new Vector2(leftX, topY - pitch * 2f);
            case 1: return new Vector2(leftX, topY - pitch * 3f);
            case 2: return new Vector2(leftX, topY - pitch * 4f);
            case 4: return new Vector2(leftX, topY - pitch * 5f);
            case 6: return new Vector2(leftX, topY - pitch * 6f);
            case 10: return new Vector2(rightX, topY);
            case 7: return new Vector2(rightX, topY - pitch * 2f);
            case 8: return new Vector2(rightX, topY - pitch * 3f);
            case 9: return new Vector2(rightX, topY - pitch * 4f);
            default: return new Vector2(-5000f, -5000f);
        }
    }
    /// <summary>
    /// Accepts a Component directly, then tries a gameObject property, then an m_go field, both
    /// read by reflection. A failed attempt falls through to the next one; null when none gives a
    /// GameObject.
    /// </summary>
    private static GameObject GetElementGameObject(object element)
    {
        if (element == null) return null;
        Component componentElement = element as Component;
        if (componentElement != null) return componentElement.gameObject;
        try { PropertyInfo property = element.GetType().GetProperty("gameObject", AllInstance); if (property != null) { GameObject go = property.GetValue(element, null) as GameObject; if (go != null) return go; } }
        catch { }
        try { FieldInfo field = element.GetType().GetField("m_go", AllInstance); if (field != null) return field.GetValue(element) as GameObject; }
        catch { }
        return null;
    }
    /// <summary>
    /// Reuses the cell's existing 'binding' text child as the slot label: stretched over the whole
    /// cell, centred at the top, autosized between 10 and 14. Does nothing when that child lacks a
    /// TMP_Text or RectTransform.
    /// </summary>
    private static void BindNativeLabel(GameObject go, string value)
    {
        if (go == null) return;
        Transform text = go.transform.Find("binding");
        if (text == null) return;
        TMP_Text tmp = text.GetComponent<TMP_Text>();
        RectTransform rt = text as RectTransform;
        if (tmp == null || rt == null) return;
        text.gameObject.SetActive(true);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero; rt.sizeDelta = Vector2.zero; rt.anchoredPosition = Vector2.zero;
        tmp.enabled = true; tmp.overflowMode = TextOverflowModes.Overflow; tmp.enableAutoSizing = true; tmp.fontSizeMin = 10; tmp.fontSizeMax = 14;
        tmp.text = value ?? String.Empty; tmp.horizontalAlignment = HorizontalAlignmentOptions.Center; tmp.verticalAlignment = VerticalAlignmentOptions.Top;
    }
    private static void TintCell(GameObject go, bool equipment)
    {
        Image image = go == null ? null : go.GetComponent<Image>(); if (image == null) return;
        // The colour is recorded before the first tint only, so repeated layouts keep the true
        // original.
        if (!OriginalColors.ContainsKey(go)) OriginalColors[go] = image.color;
        // Equipment slots get a blue tone and the other slots a brown one.
        image.color = equipment ? new Color(0.28f, 0.43f, 0.58f, 0.92f) : new Color(0.30f, 0.22f, 0.15f, 0.94f);
    }
}

[HarmonyPatch(typeof(Humanoid), "UnequipItem")]
internal static class StandaloneInventoryUnequipPatch
{
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
    {
        // Returning false skips the game's own unequip when StandaloneInventory has already
        // handled the item.
        if (StandaloneInventory.TryHandleExtraUtilityUnequip(__instance, item)) return false;
        return true;
    }

    /// <summary>
    /// Harmony runs postfixes even when a prefix skipped the original, so the preview is refreshed
    /// after either kind of unequip, for the local player only.
    /// </summary>
    private static void Postfix(Humanoid __instance)
    {
        Player player = __instance as Player;
        if (player != null && player == Player.m_localPlayer) CharacterPreview.MarkDirty();
    }
}

[HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
internal static class StandaloneInventoryUtilityEffectPatch
{
    /// <summary>
    /// Runs after the game rebuilds equipment effects, so the extra utility effect is added on top
    /// of that result.
    /// </summary>
    private static void Postfix(Humanoid __instance)
    {
        StandaloneInventory.AddExtraUtilityStatusEffect(__instance);
    }
}
