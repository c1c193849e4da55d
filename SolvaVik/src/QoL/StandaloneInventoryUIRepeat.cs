/*
 * Rearranges the inventory screen into a separate wood-styled side panel and resizes the container
 * grid, driven by Harmony hooks on InventoryGrid.UpdateInventory and InventoryGui.Show. After each
 * grid update, LayoutGrid does one of two things. For the open container it sizes a viewport of at
 * most four rows, hiding weight readouts when the container is the registered rusty backpack
 * inventory. For the player inventory it moves up to eleven cells into the side panel at fixed
 * positions, with labels and tints. EnsurePanel builds the panel lazily and rebuilds it whenever
 * InventoryGui.instance changes, clearing the slot, position and colour caches the layout methods
 * share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SolvaVik.QoL {
    internal static class StandaloneInventoryUI {
        const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static GameObject panelObject;
        static RectTransform panelRect;
        static RectTransform slotRoot;
        static RectTransform previewRoot;
        /// <summary>
        /// Colour each tinted cell had before its first TintCell call, keyed by the cell's
        /// GameObject.
        /// </summary>
        static readonly Dictionary<GameObject, Color> OriginalColors = new Dictionary<GameObject, Color>();
        /// <summary>
        /// Slot number (0–10) to the inventory cell GameObject last placed in that slot.
        /// </summary>
        static readonly Dictionary<int, GameObject> SlotGos = new Dictionary<int, GameObject>();
        /// <summary>
        /// Last anchoredPosition written per slot; a position is only rewritten when it differs, so
        /// clearing this forces every slot to be repositioned.
        /// </summary>
        static readonly Dictionary<int, Vector2> LastPositions = new Dictionary<int, Vector2>();
        /// <summary>
        /// Row count last passed to SetInventorySize; -1 means none yet, so the next player layout
        /// always calls it.
        /// </summary>
        static int lastVisibleRows = -1;
        static readonly MethodInfo SetInventorySizeMethod = AccessTools.Method(typeof(InventoryGui), "SetInventorySize", new Type[] { typeof(int) });
        /// <summary>
        /// InventoryGui instance the current panel was built for; a different instance triggers a
        /// rebuild in EnsurePanel.
        /// </summary>
        static InventoryGui seenGui;
        const float DefaultPanelOffsetX = 8f;
        const float WeightClearancePadding = 12f;
        /// <summary>
        /// Cached height of container chrome (container height minus grid height); negative means
        /// not yet measured.
        /// </summary>
        static float containerChromeHeight = -1f;
        static Inventory rustyBackpackInventory;
        static RectTransform rustyBackpackViewport;
        static bool rustyBackpackViewportApplied;

        /// <summary>
        /// Can still return null when EnsurePanel returns early before any panel exists.
        /// </summary>
        internal static RectTransform PreviewRoot {
            get {
                EnsurePanel();
                return previewRoot;
            }
        }

        /// <summary>
        /// Forces LayoutGrid to rewrite every slot position on its next pass.
        /// </summary>
        internal static void MarkDirty() => LastPositions.Clear();

        internal static void Hide() {
            if (panelObject != null) panelObject.SetActive(false);
        }

        internal static void Show() {
            // The panel is shown only while the standalone inventory mode is active.
            if (!StandaloneInventory.Active) return;
            EnsurePanel();
            if (panelObject != null) panelObject.SetActive(true);
        }

        /// <summary>
        /// Drops references and caches only; afterwards EnsurePanel sees a null panel and builds a
        /// new one.
        /// </summary>
        internal static void DestroyAll() {
            SlotGos.Clear();
            LastPositions.Clear();
            OriginalColors.Clear();
            panelObject = null; panelRect = null; slotRoot = null; previewRoot = null; seenGui = null;
            lastVisibleRows = -1;
            rustyBackpackInventory = null; rustyBackpackViewport = null;
            containerChromeHeight = -1f; rustyBackpackViewportApplied = false;
            RustyBackpackWeightOriginalStates.Clear();
        }

        /// <summary>
        /// Returns early unless the mode is active and the game GUI and its player panel exist, and
        /// keeps the current panel while the GUI instance is unchanged.
        /// </summary>
        static void EnsurePanel() {
            if (!StandaloneInventory.Active || InventoryGui.instance == null || InventoryGui.instance.m_player == null) return;
            InventoryGui gui = InventoryGui.instance;
            if (panelObject != null && ReferenceEquals(seenGui, gui)) return;
            // A new GUI instance invalidates everything measured against the old one, including
            // the chrome height and visible row count.
            seenGui = gui; lastVisibleRows = -1; containerChromeHeight = -1f;
            SlotGos.Clear(); LastPositions.Clear(); OriginalColors.Clear();

            panelObject = new GameObject("RHQOL AzuStyle Inventory", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            panelRect = panelObject.GetComponent<RectTransform>();
            panelRect.SetParent(gui.m_player, false);
            // Anchored to the player panel's top-right corner with a top-left pivot, so the panel
            // extends rightward from the player panel's right edge; LayoutGrid later replaces the
            // default offset.
            panelRect.anchorMin = new Vector2(1f, 1f);
            panelRect.anchorMax = new Vector2(1f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            panelRect.anchoredPosition = new Vector2(DefaultPanelOffsetX, 0f);
            // Drawn after its siblings so it sits above the rest of the player panel.
            panelRect.SetAsLastSibling();
            Image panelImage = panelObject.GetComponent<Image>();
            CopyWoodStyle(gui.m_player, panelImage);
            // The background does not take raycasts, so pointer events reach the slots and other
            // UI.
            panelImage.raycastTarget = false;

            GameObject slotRootObject = new GameObject("Slots", typeof(RectTransform));
            slotRoot = slotRootObject.GetComponent<RectTransform>();
            slotRoot.SetParent(panelRect, false);
            // Slot container stretches over the whole panel; slot positions are measured from its
            // top-left corner.
            slotRoot.anchorMin = Vector2.zero;
            slotRoot.anchorMax = Vector2.one;
            slotRoot.offsetMin = Vector2.zero;
            slotRoot.offsetMax = Vector2.zero;

            GameObject previewObject = new GameObject("Character Preview Area", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            previewRoot = previewObject.GetComponent<RectTransform>();
            previewRoot.SetParent(panelRect, false);
            // Anchored to the panel's top-left; its position and size are set in LayoutGrid.
            previewRoot.anchorMin = new Vector2(0f, 1f);
            previewRoot.anchorMax = new Vector2(0f, 1f);
            previewRoot.pivot = new Vector2(0f, 1f);
            Image previewImage = previewObject.GetComponent<Image>();
            CopyWoodStyle(gui.m_player, previewImage);
            previewImage.raycastTarget = false;
            GameObject previewShade = new GameObject("Preview Wood Shade", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform previewShadeRect = previewShade.GetComponent<RectTransform>();
            previewShadeRect.SetParent(previewRoot, false);
            previewShadeRect.anchorMin = Vector2.zero;
            previewShadeRect.anchorMax = Vector2.one;
            // Dark shade inset 5 units from each edge of the preview area.
            previewShadeRect.offsetMin = new Vector2(5f, 5f);
            previewShadeRect.offsetMax = new Vector2(-5f, -5f);
            Image previewShadeImage = previewShade.GetComponent<Image>();
            previewShadeImage.color = new Color(0.055f, 0.035f, 0.018f, 0.48f);
            previewShadeImage.raycastTarget = false;
            Outline previewOutline = previewObject.AddComponent<Outline>();
            previewOutline.effectColor = new Color(0.04f, 0.025f, 0.012f, 0.8f);
            previewOutline.effectDistance = new Vector2(2f, -2f);
            previewOutline.useGraphicAlpha = true;

            Shadow panelShadow = panelObject.AddComponent<Shadow>();
            panelShadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
            panelShadow.effectDistance = new Vector2(4f, -4f);
            panelShadow.useGraphicAlpha = true;

            // Matches current inventory visibility so a panel built while the inventory is closed
            // stays hidden.
            panelObject.SetActive(InventoryGui.IsVisible());
        }

        /// <summary>Places the panel to the right of the player's weight readout,
        /// measured in the player panel's local space.</summary>
        static float ResolvePanelOffsetX(InventoryGui gui) {
            // Falls back to the default 8-unit offset when the GUI, player panel or weight readout
            // is missing.
            if (gui == null || gui.m_player == null || gui.m_weight == null) return DefaultPanelOffsetX;
            RectTransform traderRect = gui.m_weight.rectTransform;
            if (traderRect == null) return DefaultPanelOffsetX;
            Vector3[] corners = new Vector3[4];
            // The four world corners are converted into the player panel's local space and the
            // largest x is kept as the readout's right edge.
            traderRect.GetWorldCorners(corners);
            float traderRight = float.MinValue;
            for (int i = 0; i < corners.Length; i++) {
                Vector3 local = gui.m_player.InverseTransformPoint(corners[i]);
                if (local.x > traderRight) traderRight = local.x;
            }
            if (traderRight == float.MinValue) return DefaultPanelOffsetX;
            // The final offset is delegated to QoLRules.GetExtraSlotsPanelOffset with the player
            // panel's right edge, the readout's right edge, the default offset and the 12-unit
            // padding.
            return QoLRules.GetExtraSlotsPanelOffset(gui.m_player.rect.xMax, traderRight, DefaultPanelOffsetX, WeightClearancePadding);
        }

        /// <summary>
        /// Picks the best-scoring Image under source, including inactive ones, and copies its
        /// sprite, type and material onto target with a fixed tint.
        /// </summary>
        static void CopyWoodStyle(RectTransform source, Image target) {
            if (source == null || target == null) return;
            Image[] candidates = source.GetComponentsInChildren<Image>(true);
            Image best = null; float bestScore = float.MinValue;
            float sourceWidth = Mathf.Max(1f, source.rect.width);
            float sourceHeight = Mathf.Max(1f, source.rect.height);
            for (int i = 0; i < candidates.Length; i++) {
                Image candidate = candidates[i];
                // The target itself and images without a sprite are never candidates.
                if (candidate == null || candidate == target || candidate.sprite == null) continue;
                string spriteName = candidate.sprite.name == null ? "" : candidate.sprite.name.ToLowerInvariant();
                string objName = candidate.gameObject.name == null ? "" : candidate.gameObject.name.ToLowerInvariant();
                string combined = spriteName + " " + objName;
                // Images whose sprite or object name mentions selection, highlight, glow, icon,
                // button or progress are skipped as non-background art.
                if (combined.Contains("selected") || combined.Contains("highlight") || combined.Contains("glow") || combined.Contains("icon") || combined.Contains("button") || combined.Contains("progress")) continue;
                float w = Mathf.Abs(candidate.rectTransform.rect.width);
                float h = Mathf.Abs(candidate.rectTransform.rect.height);
                float area = w * h;
                float score = 0f;
                // Prefer sprites that look like vanilla's brown wooden panel chrome,
                // then large images covering most of the source panel.
                if (combined.Contains("woodpanel")) score += 1000000f;
                else if (combined.Contains("wood")) score += 500000f;
                else if (combined.Contains("panel") || combined.Contains("background") || combined.Contains("bkg")) score += 100000f;
                // Size bonuses apply for covering 55% of the source width or 45% of its height.
                // Area adds at most 2500 (capped at 250000 × 0.01), so it only breaks ties within
                // a name tier. Example: a "woodpanel" image of 400×300 on a 500×600 source scores
                // 1000000 + 50000 + 50000 + 1200 = 1101200.
                if (w >= sourceWidth * 0.55f) score += 50000f;
                if (h >= sourceHeight * 0.45f) score += 50000f;
                score += Mathf.Min(area, 250000f) * 0.01f;
                // Strictly greater, so on equal scores the earliest candidate wins.
                if (score > bestScore) { bestScore = score; best = candidate; }
            }

            if (best != null) {
                target.sprite = best.sprite;
                target.type = best.type;
                target.material = best.material;
                target.preserveAspect = false;
                target.color = new Color(0.82f, 0.80f, 0.76f, 0.985f);
            } else {
                // No usable panel sprite; fall back to a plain dark brown.
                target.sprite = null;
                target.color = new Color(0.16f, 0.095f, 0.045f, 0.985f);
            }
        }

        /// <summary>
        /// Inventory that LayoutGrid treats as the rusty backpack when it is shown in the container
        /// grid.
        /// </summary>
        internal static void RegisterRustyBackpack(Inventory inventory) {
            rustyBackpackInventory = inventory;
        }

        /// <summary>
        /// Hiding covers m_containerWeight and every descendant of the container whose name
        /// contains "weight" (any case). Showing restores the recorded states and clears them.
        /// Exceptions are swallowed.
        /// </summary>
        static void SetRustyBackpackWeightVisible(bool visible) {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_container == null || gui.m_containerWeight == null) return;
            try {
                if (!visible) {
                    Transform[] all = gui.m_container.GetComponentsInChildren<Transform>(true);
                    foreach (Transform child in all) {
                        if (child == null) continue;
                        if (child == gui.m_container) continue;
                        bool isWeightNamed = child.gameObject == gui.m_containerWeight.gameObject ||
                            (!string.IsNullOrEmpty(child.name) && child.name.IndexOf("weight", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!isWeightNamed) continue;
                        // Only the first recorded state is kept, so hiding twice does not
                        // overwrite the original active flag with false.
                        if (!RustyBackpackWeightOriginalStates.ContainsKey(child.gameObject))
                            RustyBackpackWeightOriginalStates[child.gameObject] = child.gameObject.activeSelf;
                        child.gameObject.SetActive(false);
                    }
                } else {
                    if (RustyBackpackWeightOriginalStates.Count > 0) {
                        foreach (KeyValuePair<GameObject, bool> kv in RustyBackpackWeightOriginalStates)
                            if (kv.Key != null) kv.Key.SetActive(kv.Value);
                        RustyBackpackWeightOriginalStates.Clear();
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Heights are clamped to at least 1; a failed resize is ignored.
        /// </summary>
        static void SetClipHeight(RectTransform rect, float desiredHeight) {
            if (rect == null) return;
            try {
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(1f, desiredHeight));
            } catch { }
        }

        /// <summary>
        /// Measured once and cached until EnsurePanel or DestroyAll resets it. Example: container
        /// 400 high with a 300-high grid gives 100. Without a grid, the grid height equals the
        /// container's, giving 0; errors also give 0.
        /// </summary>
        static float ResolveContainerChromeHeight(InventoryGrid grid) {
            if (containerChromeHeight >= 0f) return containerChromeHeight;
            if (InventoryGui.instance == null || InventoryGui.instance.m_container == null) return 0f;
            try {
                RectTransform gridTransform = grid == null ? null : grid.transform as RectTransform;
                float containerHeight = Mathf.Max(1f, InventoryGui.instance.m_container.rect.height);
                float gridHeight = gridTransform == null ? containerHeight : Mathf.Max(1f, gridTransform.rect.height);
                containerChromeHeight = Mathf.Max(0f, containerHeight - gridHeight);
            } catch { containerChromeHeight = 0f; }
            return containerChromeHeight;
        }

        /// <summary>
        /// Resizes the grid, the grid root's parent (when it is a separate object) and any
        /// enclosing ScrollRect viewport to the same height.
        /// </summary>
        static void ApplyContainerViewportHeight(InventoryGrid grid, float desiredHeight) {
            if (grid == null) return;
            RectTransform gridTransform = grid.transform as RectTransform;
            SetClipHeight(gridTransform, desiredHeight);
            if (grid.m_gridRoot != null) {
                RectTransform parent = grid.m_gridRoot.parent as RectTransform;
                if (parent != null && parent != gridTransform) SetClipHeight(parent, desiredHeight);
                ScrollRect scrollRect = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
                if (scrollRect != null && scrollRect.viewport != null) SetClipHeight(scrollRect.viewport, desiredHeight);
            }
        }

        static void LayoutNormalContainerGrid(InventoryGrid grid, Inventory inv) {
            if (grid == null || inv == null || InventoryGui.instance == null || InventoryGui.instance.m_container == null) return;
            try {
                float cell = Mathf.Max(1f, grid.m_elementSpace);
                int rows = Mathf.Max(1, inv.GetHeight());
                // The viewport shows at most four rows while the grid root keeps the full height,
                // e.g. 6 rows of 70 give a 280 viewport over 420 of content; 2 rows give 140.
                float viewportHeight = Mathf.Min(rows, 4) * cell;
                // Chrome is resolved before the viewport resize in this pass, so the container is
                // sized as viewport plus the previously measured chrome.
                float chromeHeight = ResolveContainerChromeHeight(grid);
                ApplyContainerViewportHeight(grid, viewportHeight);
                InventoryGui.instance.m_container.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewportHeight + chromeHeight);
                if (grid.m_gridRoot != null) grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * cell);
            } catch { }
            // Any weight readouts hidden for the rusty backpack are restored, and the flag lets
            // the next backpack layout record its viewport again.
            SetRustyBackpackWeightVisible(true);
            rustyBackpackViewportApplied = false;
        }

        static void LayoutRustyBackpackGrid(InventoryGrid grid, Inventory inv) {
            if (grid == null || inv == null || InventoryGui.instance == null || InventoryGui.instance.m_container == null) return;
            try {
                RectTransform gridTransform = grid.transform as RectTransform;
                // The grid transform is recorded only on the first backpack pass after a normal
                // container layout.
                if (!rustyBackpackViewportApplied) rustyBackpackViewport = gridTransform;
                float chromeHeight = ResolveContainerChromeHeight(grid);
                float cell = Mathf.Max(1f, grid.m_elementSpace);
                int rows = Mathf.Max(1, inv.GetHeight());
                float viewportHeight = Mathf.Min(rows, 4) * cell;
                ApplyContainerViewportHeight(grid, viewportHeight);
                InventoryGui.instance.m_container.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewportHeight + chromeHeight);
                if (grid.m_gridRoot != null) grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * cell);
                // Same sizing as a normal container, plus the container's weight readouts are
                // hidden.
                SetRustyBackpackWeightVisible(false);
                rustyBackpackViewportApplied = true;
            } catch { }
        }

        static readonly Dictionary<GameObject, bool> RustyBackpackWeightOriginalStates = new Dictionary<GameObject, bool>();

        /// <summary>
        /// Runs after every InventoryGrid.UpdateInventory. The container grid is matched by
        /// reference first, then only the player inventory is handled; other grids are left
        /// untouched.
        /// </summary>
        internal static void LayoutGrid(InventoryGrid grid) {
            if (!StandaloneInventory.Active || grid == null || Player.m_localPlayer == null) return;
            Inventory inv = grid.GetInventory();
            if (InventoryGui.instance != null && ReferenceEquals(grid, InventoryGui.instance.ContainerGrid)) {
                if (inv != null && ReferenceEquals(inv, rustyBackpackInventory)) LayoutRustyBackpackGrid(grid, inv);
                else LayoutNormalContainerGrid(grid, inv);
                return;
            }
            if (!StandaloneInventory.IsPlayerInventory(inv)) return;
            EnsurePanel();
            if (panelObject == null || slotRoot == null || previewRoot == null) return;
            // Cell elements are read from the private m_elements list by reflection; without it
            // nothing is laid out.
            FieldInfo elementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
            IList elements = elementsField == null ? null : elementsField.GetValue(grid) as IList;
            if (elements == null) return;
            int width = inv.GetWidth();
            // Cells after the first rows × width indices are the ones moved into the side panel,
            // e.g. rows 4 and width 8 make indices 32–42 slots 0–10.
            int rows = StandaloneInventory.NormalRows(inv);
            int normalStart = rows * width;
            // Element spacing under 54 is replaced by 70. With 70: tile 74, left column 90, panel
            // 90·2+300+18 = 498 wide and 74·7+24 = 542 high, preview at (99, −10) sized 300×522.
            float sourceTile = grid.m_elementSpace; if (sourceTile < 54f) sourceTile = 70f;
            float tile = sourceTile + 4f;
            float leftColW = sourceTile + 20f;
            float previewW = 300f;
            float panelH = tile * 7f + 24f;
            panelRect.sizeDelta = new Vector2(leftColW * 2f + previewW + 18f, panelH);
            panelRect.anchoredPosition = new Vector2(ResolvePanelOffsetX(InventoryGui.instance), 0f);
            previewRoot.anchoredPosition = new Vector2(leftColW + 9f, -10f);
            previewRoot.sizeDelta = new Vector2(previewW, panelH - 20f);
            // The vanilla grid root is cut to the normal rows using the raw element spacing.
            if (grid.m_gridRoot != null) grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * grid.m_elementSpace);
            // The private SetInventorySize is invoked only when the row count changes. The count
            // is stored even if the call throws, so a failing call is not retried every frame.
            if (lastVisibleRows != rows && InventoryGui.instance != null && SetInventorySizeMethod != null) {
                try { SetInventorySizeMethod.Invoke(InventoryGui.instance, new object[] { rows }); } catch { }
                lastVisibleRows = rows;
            }

            for (int slot = 0; slot <= 10; slot++) {
                int normalIndex = normalStart + slot;
                if (normalIndex < 0 || normalIndex >= elements.Count) continue;
                object element = elements[normalIndex];
                if (element == null) continue;
                GameObject go = GetElementGameObject(element);
                if (go == null) continue;
                SlotGos[slot] = go;
                if (!go.activeSelf) go.SetActive(true);
                RectTransform rt = go.transform as RectTransform;
                // Moving a cell under the slot root drops its cached position, so the new position
                // is always written after reparenting.
                if (rt.parent != slotRoot) { rt.SetParent(slotRoot, false); LastPositions.Remove(slot); }
                // Top-left anchors and pivot make SlotUiPosition offsets relative to the panel's
                // top-left corner, with y going down as negative.
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                Vector2 pos = SlotUiPosition(slot, sourceTile);
                if (!LastPositions.TryGetValue(slot, out var lastPos) || lastPos != pos) { rt.anchoredPosition = pos; LastPositions[slot] = pos; }
                BindNativeLabel(go, StandaloneInventory.SlotLabel(slot));
                TintCell(go, StandaloneInventory.IsEquipmentSlot(slot));
                // Raised to the end of the slot root so cells draw in loop order.
                go.transform.SetAsLastSibling();
            }

            // Hide the remaining elements of the granted rows.
            for (int extra = normalStart + 11; extra < Math.Min(normalStart + StandaloneInventory.GrantedRows * width, elements.Count); extra++) {
                object element = elements[extra];
                if (element == null) continue;
                GameObject go = GetElementGameObject(element);
                if (go != null && go.activeSelf) go.SetActive(false);
            }
            // Panel visibility follows vanilla inventory visibility after each layout.
            panelObject.SetActive(InventoryGui.IsVisible());
        }

        /// <summary>
        /// Called with the source tile (70 by default): stride 74, left column x 12, right column x
        /// 90+300+18 = 408. Slot 1 lands at (12, −236), slot 7 at (408, −162). Any other slot
        /// number goes to (−5000, −5000).
        /// </summary>
        static Vector2 SlotUiPosition(int slot, float tile) {
            // Left column, top to bottom: slots 0, 3, 5, 1, 2, 4, 6.
            // Right column beyond the preview: slot 10 at the top, then 7, 8, 9 from the third row.
            float stride = tile + 4f;
            float leftColW = tile + 20f;
            float previewW = 300f;
            float top = -14f;
            float xMin = WeightClearancePadding;
            float xMax = leftColW + previewW + 18f;

            switch (slot) {
                case 0: return new Vector2(xMin, top);
                case 3: return new Vector2(xMin, top - stride);
                case 5: return new Vector2(xMin, top - stride * 2f);
                case 1: return new Vector2(xMin, top - stride * 3f);
                case 2: return new Vector2(xMin, top - stride * 4f);
                case 4: return new Vector2(xMin, top - stride * 5f);
                case 6: return new Vector2(xMin, top - stride * 6f);
                case 10: return new Vector2(xMax, top);
                case 7: return new Vector2(xMax, top - stride * 2f);
                case 8: return new Vector2(xMax, top - stride * 3f);
                case 9: return new Vector2(xMax, top - stride * 4f);
                default: return new Vector2(-5000f, -5000f);
            }
        }

        /// <summary>
        /// Tries a Component, then a "gameObject" property, then an "m_go" field; reflection errors
        /// fall through to null.
        /// </summary>
        static GameObject GetElementGameObject(object element) {
            if (element == null) return null;
            Component component = element as Component;
            if (component != null) return component.gameObject;
            try { PropertyInfo pi = element.GetType().GetProperty("gameObject", AllInstance); if (pi != null) { GameObject value = pi.GetValue(element, null) as GameObject; if (value != null) return value; } } catch { }
            try { FieldInfo fi = element.GetType().GetField("m_go", AllInstance); if (fi != null) return fi.GetValue(element) as GameObject; } catch { }
            return null;
        }

        /// <summary>
        /// Reuses the cell's "binding" text child, stretched over the whole cell and auto-sized
        /// between 10 and 14, centred; a null value becomes empty text.
        /// </summary>
        static void BindNativeLabel(GameObject go, string value) {
            if (go == null) return;
            Transform bindingTransform = go.transform.Find("binding");
            if (bindingTransform == null) return;
            TMP_Text binding = bindingTransform.GetComponent<TMP_Text>();
            RectTransform bindingRect = bindingTransform as RectTransform;
            if (binding == null || bindingRect == null) return;
            bindingTransform.gameObject.SetActive(true);
            bindingRect.anchorMin = Vector2.zero; bindingRect.anchorMax = Vector2.one; bindingRect.offsetMin = Vector2.zero; bindingRect.offsetMax = Vector2.zero; bindingRect.sizeDelta = Vector2.zero; bindingRect.anchoredPosition = Vector2.zero;
            binding.enabled = true; binding.overflowMode = TextOverflowModes.Overflow; binding.enableAutoSizing = true; binding.fontSizeMin = 10f; binding.fontSizeMax = 14f;
            binding.text = value ?? string.Empty; binding.horizontalAlignment = HorizontalAlignmentOptions.Center; binding.verticalAlignment = VerticalAlignmentOptions.Middle;
        }

        /// <summary>
        /// The first tint records the cell's colour; equipment slots get a blue tone, the others a
        /// dark brown.
        /// </summary>
        static void TintCell(GameObject go, bool equipment) {
            Image image = go == null ? null : go.GetComponent<Image>();
            if (image == null) return;
            if (!OriginalColors.ContainsKey(go)) OriginalColors[go] = image.color;
            image.color = equipment ? new Color(0.28f, 0.43f, 0.58f, 0.92f) : new Color(0.30f, 0.22f, 0.15f, 0.94f);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
    internal static class StandaloneInventoryGridLayoutPatch {
        /// <summary>
        /// Before vanilla updates the grid, and only for the local player's own inventory,
        /// StandaloneInventory.ProjectEquippedIntoTail runs on that player.
        /// </summary>
        private static void Prefix(Inventory inventory, Player player) {
            if (StandaloneInventory.Active && player != null && ReferenceEquals(player, Player.m_localPlayer) && StandaloneInventory.IsPlayerInventory(inventory))
                StandaloneInventory.ProjectEquippedIntoTail(player);
        }
        /// <summary>
        /// Runs after vanilla has updated the grid, so the elements moved here exist and carry
        /// current contents.
        /// </summary>
        private static void Postfix(InventoryGrid __instance) => StandaloneInventoryUI.LayoutGrid(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class StandaloneInventoryRepairFlashPatch {
        /// <summary>
        /// Each time the inventory opens, the repair button is deactivated; exceptions are
        /// swallowed.
        /// </summary>
        private static void Postfix(InventoryGui __instance) {
            try { if (__instance != null && __instance.m_repairButton != null) __instance.m_repairButton.gameObject.SetActive(false); } catch { }
        }
    }
}
