/*
 * Renders a live picture of the local player's current look into the standalone inventory's
 * preview pane without touching the player itself. Show, Hide and DestroyAll are driven by Harmony
 * patches on InventoryGui, while Tick re-renders at most every quarter second whenever the preview
 * is dirty and the inventory is visible. A refresh rebuilds a snapshot: each visible mesh under
 * the player's Visual transform is copied onto layer 31 beneath a root placed at PreviewBase. A
 * disabled camera sees only that layer, is framed from the snapshot's bounds and is rendered once
 * by hand into a 512x640 texture shown by a RawImage. Any failure leaves the image transparent,
 * keeps the preview dirty and sets a half-second retry delay.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SolvaVik.QoL
{
    /// <summary>
    /// Offscreen 3D character preview pane shown inside the standalone inventory's preview area.
    ///
    /// Approach
    /// ========
    /// Builds a snapshot copy of the real player's visible meshes on a private render layer, parented under a
    /// disposable preview root far below the world (so the player's actual body and gear are never altered).
    /// A dedicated preview camera looks at the snapshot and writes its output to a RenderTexture, which is then
    /// displayed in the preview pane. The camera's culling mask is a single layer nothing else uses, so the
    /// world is invisible to it - nothing else in the scene changes.
    ///
    /// Why copy rather than reposition the real player? Copying means the real player never leaves the
    /// world and never interferes with NetView / position replication.
    /// The snapshot is rebuilt whenever the preview is shown or marked dirty.
    /// </summary>
    internal static class CharacterPreview
    {
        /// <summary>
        /// UI child of StandaloneInventoryUI.PreviewRoot that carries the RawImage; it is created
        /// once and reused until DestroyAll.
        /// </summary>
        private static GameObject renderObject;
        /// <summary>
        /// Starts fully transparent and turns opaque white only after a successful render, so a
        /// failed or pending refresh shows nothing.
        /// </summary>
        private static RawImage rawImage;
        private static GameObject cameraObject;
        private static Camera previewCamera;
        private static RenderTexture renderTexture;
        private static GameObject lightObjectA;
        private static GameObject lightObjectB;
        /// <summary>
        /// Parent of every copied mesh; it is destroyed and recreated on each rebuild.
        /// </summary>
        private static GameObject snapshotRoot;
        /// <summary>
        /// Meshes created by BakeMesh belong to this class and must be destroyed explicitly. Meshes
        /// taken from a MeshFilter are shared with the player and are never added here.
        /// </summary>
        private static readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// The snapshot copies, the camera's culling mask and both lights' culling masks all use
        /// this single layer, which keeps the camera and the world from seeing each other.
        /// </summary>
        private const int PreviewLayer = 31;
        private static bool dirty = true;
        /// <summary>
        /// Unscaled time before which Tick skips refreshing. Success adds 0.25 s and failure adds
        /// 0.5 s.
        /// </summary>
        private static float nextRefresh;
        private static readonly Vector3 PreviewBase = new Vector3(0f, -1000f, 0f);
        /// <summary>
        /// Equals 512 / 640, the render texture size, so the camera, the texture and the UI fitter
        /// all share one shape.
        /// </summary>
        private const float PreviewTextureAspect = 0.8f;

        internal static void MarkDirty()
        {
            dirty = true;
        }

        internal static void Show()
        {
            // The preview exists only in standalone inventory mode; otherwise the vanilla
            // inventory is left alone.
            if (!StandaloneInventory.Active)
            {
                return;
            }

            // The UI is shown before EnsureRender because EnsureRender needs
            // StandaloneInventoryUI.PreviewRoot and returns false while it is null.
            StandaloneInventoryUI.Show();

            if (!EnsureRender())
            {
                return;
            }

            renderObject.SetActive(true);
            // Forces a full rebuild on each open, so gear changed while the inventory was closed
            // is picked up at once.
            dirty = true;
            RefreshNow();
        }

        internal static void Hide()
        {
            StandaloneInventoryUI.Hide();

            if (renderObject != null)
            {
                renderObject.SetActive(false);
            }

            // The camera is only switched on around a manual render, so this just guarantees that
            // it stays off.
            if (previewCamera != null)
            {
                previewCamera.enabled = false;
            }
        }

        internal static void Tick()
        {
            // A successful refresh clears dirty, so nothing renders again until MarkDirty, Show or
            // a failure sets it.
            if (!StandaloneInventory.Active || !dirty)
            {
                return;
            }

            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                return;
            }

            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            // Throttles rebuilds. For example, MarkDirty calls at 10.00 s and 10.10 s cause one
            // refresh at 10.00 s and the next no earlier than 10.25 s.
            nextRefresh = Time.unscaledTime + 0.25f;
            RefreshNow();
        }

        internal static void DestroyAll()
        {
            // The snapshot root and the baked meshes go first, since they are separate from the
            // camera, lights and UI objects below.
            DestroySnapshot();

            if (cameraObject != null)
            {
                UnityEngine.Object.Destroy(cameraObject);
            }

            if (lightObjectA != null)
            {
                UnityEngine.Object.Destroy(lightObjectA);
            }

            if (lightObjectB != null)
            {
                UnityEngine.Object.Destroy(lightObjectB);
            }

            cameraObject = null;
            lightObjectA = null;
            lightObjectB = null;
            previewCamera = null;

            if (renderTexture != null)
            {
                // Release frees the GPU memory, and Destroy then removes the texture object
                // itself.
                renderTexture.Release();
                UnityEngine.Object.Destroy(renderTexture);
                renderTexture = null;
            }

            if (renderObject != null)
            {
                UnityEngine.Object.Destroy(renderObject);
            }

            renderObject = null;
            rawImage = null;
            // Leaves the state so that the next Show recreates every object from scratch.
            dirty = true;
            StandaloneInventoryUI.DestroyAll();
        }

        private static bool EnsureRender()
        {
            RectTransform previewRoot = StandaloneInventoryUI.PreviewRoot;

            if (previewRoot == null)
            {
                return false;
            }

            if (renderObject != null)
            {
                // The object may survive a rebuild of the preview root elsewhere, so it is
                // reattached to the current root instead of being duplicated.
                if (renderObject.transform.parent != previewRoot)
                {
                    renderObject.transform.SetParent(previewRoot, false);
                }

                return true;
            }

            renderObject = new GameObject("BRAVARO Character", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage), typeof(AspectRatioFitter));

            RectTransform rect = renderObject.GetComponent<RectTransform>();
            rect.SetParent(previewRoot, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // Only a starting size; the AspectRatioFitter below resizes the rect to match the
            // parent.
            rect.sizeDelta = new Vector2(256f, 320f);

            AspectRatioFitter fitter = renderObject.GetComponent<AspectRatioFitter>();
            // EnvelopeParent grows the image until it covers the whole parent while keeping the
            // 0.8 texture aspect. Any overflow is clipped by the RectMask2D added next.
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = PreviewTextureAspect;

            if (previewRoot.GetComponent<RectMask2D>() == null)
            {
                previewRoot.gameObject.AddComponent<RectMask2D>();
            }

            rawImage = renderObject.GetComponent<RawImage>();
            rawImage.color = new Color(1f, 1f, 1f, 0f);
            // The image must not swallow clicks meant for the inventory slots underneath.
            rawImage.raycastTarget = false;
            // Drawn after, and so on top of, the other children of the preview root.
            renderObject.transform.SetAsLastSibling();

            return true;
        }

        private static void EnsureCamera()
        {
            if (previewCamera == null)
            {
                cameraObject = new GameObject("BRAVARO Character Preview Camera");
                previewCamera = cameraObject.AddComponent<Camera>();
                // A transparent solid clear lets the pane's own background show around the
                // character.
                previewCamera.clearFlags = CameraClearFlags.SolidColor;
                previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                previewCamera.cullingMask = 1 << PreviewLayer;
                previewCamera.renderingPath = RenderingPath.UsePlayerSettings;
                previewCamera.useOcclusionCulling = false;
                previewCamera.allowHDR = false;
                previewCamera.allowMSAA = false;
                previewCamera.nearClipPlane = 0.05f;
                previewCamera.farClipPlane = 12f;
                previewCamera.fieldOfView = 30f;
                // The camera is never left enabled, so it never renders on its own each frame;
                // RefreshNow calls Render directly.
                previewCamera.enabled = false;

                lightObjectA = new GameObject("BRAVARO Preview Key Light");
                Light lightA = lightObjectA.AddComponent<Light>();
                lightA.type = LightType.Point;
                lightA.intensity = 3.0f;
                lightA.range = 6.0f;
                // The lights affect only the preview layer, so they neither light the world nor
                // pick up world lighting.
                lightA.cullingMask = 1 << PreviewLayer;

                lightObjectB = new GameObject("BRAVARO Preview Fill Light");
                Light lightB = lightObjectB.AddComponent<Light>();
                lightB.type = LightType.Point;
                lightB.intensity = 1.8f;
                lightB.range = 6.0f;
                lightB.cullingMask = 1 << PreviewLayer;
            }

            // Rebuilds the texture when it is missing or has any size other than 512x640.
            if (renderTexture == null || renderTexture.width != 512 || renderTexture.height != 640)
            {
                if (renderTexture != null)
                {
                    // The texture is detached from the camera before it is released, so the camera
                    // never points at a destroyed texture.
                    if (previewCamera != null && previewCamera.targetTexture == renderTexture)
                    {
                        previewCamera.targetTexture = null;
                    }

                    renderTexture.Release();
                    UnityEngine.Object.Destroy(renderTexture);
                }

                renderTexture = new RenderTexture(512, 640, 24, RenderTextureFormat.ARGB32);
                renderTexture.name = "BRAVARO Character Preview RT";
                renderTexture.useMipMap = false;
                renderTexture.autoGenerateMips = false;
                renderTexture.wrapMode = TextureWrapMode.Clamp;
                renderTexture.filterMode = FilterMode.Bilinear;
                renderTexture.Create();
            }

            // Reapplied on every call, so a camera that survived a texture rebuild targets the new
            // texture.
            previewCamera.targetTexture = renderTexture;
            previewCamera.aspect = PreviewTextureAspect;
            previewCamera.fieldOfView = 30f;
            // Drops any custom projection so Unity rebuilds it from the aspect and field of view
            // just set.
            previewCamera.ResetProjectionMatrix();

            if (rawImage != null)
            {
                rawImage.texture = renderTexture;
                rawImage.uvRect = new Rect(0f, 0f, 1f, 1f);
            }
        }

        private static void RefreshNow()
        {
            // Cleared first so that a success stays clean, while every failure path through
            // FailTransparent sets it again.
            dirty = false;
            Player player = Player.m_localPlayer;

            if (player == null || !EnsureRender())
            {
                return;
            }

            // The vanilla Visual transform holds the body, head, every equipped slot mesh,
            // and hand-held item meshes. Prefer the direct child, otherwise the first
            // Visual found under the player root.
            Transform sourceVisual = FindVisual(player.transform);

            if (sourceVisual == null)
            {
                FailTransparent("player Visual not found");
                return;
            }

            EnsureCamera();

            // Guards against the camera or texture being unavailable after EnsureCamera.
            if (previewCamera == null || renderTexture == null)
            {
                FailTransparent("preview camera unavailable");
                return;
            }

            Bounds bounds;
            int rendererCount = BuildSnapshot(sourceVisual, out bounds);

            if (rendererCount <= 0)
            {
                FailTransparent("no visible renderer snapshot could be built");
                return;
            }

            Vector3 targetPoint = bounds.center;
            // Minimum sizes keep a tiny or partial snapshot from being framed too close.
            float height = Mathf.Max(1.4f, bounds.size.y);
            float width = Mathf.Max(0.7f, bounds.size.x);

            // Fit the complete snapshot inside the texture: the camera distance is the larger of
            // the distances needed to fit the height and the width, with a small margin.
            float verticalHalf = Mathf.Max(10f, previewCamera.fieldOfView) * Mathf.Deg2Rad * 0.5f;
            // The 1.12 factor adds a 12% margin. For example, a height of 1.8 gives 1.8 × 0.5 ×
            // 1.12 = 1.008, and 1.008 / 0.2679 ≈ 3.76.
            float distanceForHeight = (height * 0.5f * 1.12f) / Mathf.Max(0.05f, Mathf.Tan(verticalHalf));
            // This holds the full horizontal field of view, which the next line halves. With
            // aspect 0.8 it is 2 × atan(0.2679 × 0.8) ≈ 24.2°.
            float horizontalHalf = 2f * Mathf.Atan(Mathf.Tan(verticalHalf) * Mathf.Max(0.2f, previewCamera.aspect));
            // With the minimum width of 0.7, this gives 0.392 / tan(12.1°) ≈ 0.392 / 0.2143 ≈
            // 1.83.
            float distanceForWidth = (width * 0.5f * 1.12f) / Mathf.Max(0.05f, Mathf.Tan(horizontalHalf * 0.5f));
            // Continuing the example, max(2.0, 3.76, 1.83) puts the camera 3.76 units away, so
            // height decides the distance there.
            float distance = Mathf.Max(2.0f, Mathf.Max(distanceForHeight, distanceForWidth));

            // The camera sits on the -Z side of the target and looks toward +Z, where
            // BuildSnapshot turned the character to face it.
            previewCamera.transform.position = targetPoint + new Vector3(0f, 0f, -distance);
            previewCamera.transform.rotation = Quaternion.LookRotation(targetPoint - previewCamera.transform.position, Vector3.up);
            previewCamera.nearClipPlane = 0.05f;
            // For the example above this gives 3.76 + 7.2 = 10.96, far enough to include the whole
            // snapshot behind its centre.
            previewCamera.farClipPlane = distance + (height * 4f);

            if (lightObjectA != null)
            {
                // Key light: right of and above the centre on the camera side.
                lightObjectA.transform.position = targetPoint + new Vector3(1.5f, height * 0.35f, -1.3f);
            }

            if (lightObjectB != null)
            {
                // Fill light: left of and behind the character, at centre height.
                lightObjectB.transform.position = targetPoint + new Vector3(-1.4f, 0f, 1.1f);
            }

            try
            {
                RenderTexture previous = RenderTexture.active;
                // Clears the texture to transparent and then restores the previously active
                // target, so other rendering keeps its target.
                RenderTexture.active = renderTexture;
                GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
                RenderTexture.active = previous;
                previewCamera.Render();

                if (rawImage != null)
                {
                    rawImage.texture = renderTexture;
                    rawImage.color = Color.white;
                }

                if (Plugin.Instance != null)
                {
                    Plugin.Instance.LogPreview("Character preview snapshot rendered " + rendererCount + " renderer(s).");
                }
            }
            catch (Exception exception)
            {
                FailTransparent("render failed: " + exception.Message);
                return;
            }
            finally
            {
                // Runs on success and failure alike, so the camera can never stay on and render
                // every frame.
                previewCamera.enabled = false;
            }
        }

        private static int BuildSnapshot(Transform sourceRoot, out Bounds bounds)
        {
            // Removes the previous snapshot and its baked meshes before copying again, so copies
            // never pile up.
            DestroySnapshot();
            // The out value holds a defined box near PreviewBase until the first copied renderer
            // replaces it.
            bounds = new Bounds(PreviewBase + Vector3.up, Vector3.one);
            bool initialized = false;
            int count = 0;

            snapshotRoot = new GameObject("BRAVARO Character Snapshot");
            snapshotRoot.layer = PreviewLayer;
            snapshotRoot.transform.position = PreviewBase;
            // Rotates the snapshot 180° about Y so the character's front faces -Z, toward the
            // preview camera.
            snapshotRoot.transform.rotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            snapshotRoot.transform.localScale = Vector3.one;

            // Inactive children are included here, but IsPreviewRenderer then drops anything not
            // active in the hierarchy.
            Renderer[] renderers = sourceRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer source = renderers[i];
                if (!IsPreviewRenderer(source))
                {
                    continue;
                }

                GameObject copy = null;
                Mesh bakedMesh = null;
                SkinnedMeshRenderer skinned = source as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    if (skinned.sharedMesh == null)
                    {
                        continue;
                    }

                    try
                    {
                        bakedMesh = new Mesh();
                        bakedMesh.name = "BRAVARO Preview " + skinned.sharedMesh.name;
                        // BakeMesh captures the current pose into a new static mesh, so animation
                        // keeps going on the real player without moving the copy.
                        skinned.BakeMesh(bakedMesh);
                        // An empty bake is destroyed at once, because it is not yet tracked in
                        // ownedMeshes.
                        if (bakedMesh.vertexCount <= 0)
                        {
                            UnityEngine.Object.Destroy(bakedMesh);
                            continue;
                        }

                        copy = new GameObject("BRAVARO Preview Skinned Mesh", typeof(MeshFilter), typeof(MeshRenderer));
                        copy.GetComponent<MeshFilter>().sharedMesh = bakedMesh;
                        MeshRenderer copyRenderer = copy.GetComponent<MeshRenderer>();
                        copyRenderer.sharedMaterials = skinned.sharedMaterials;
                        CopyPropertyBlock(skinned, copyRenderer);
                        // The mesh is tracked only after the copy has been fully built; the catch
                        // below destroys anything that failed before this point.
                        ownedMeshes.Add(bakedMesh);
                    }
                    catch
                    {
                        if (bakedMesh != null)
                        {
                            UnityEngine.Object.Destroy(bakedMesh);
                        }
                        if (copy != null)
                        {
                            UnityEngine.Object.Destroy(copy);
                        }
                        continue;
                    }
                }
                else
                {
                    MeshRenderer meshRenderer = source as MeshRenderer;
                    if (meshRenderer == null)
                    {
                        continue;
                    }

                    MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }

                    copy = new GameObject("BRAVARO Preview Mesh", typeof(MeshFilter), typeof(MeshRenderer));
                    // The player's mesh asset is shared rather than copied, which is why it is not
                    // put into ownedMeshes.
                    copy.GetComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer copyRenderer = copy.GetComponent<MeshRenderer>();
                    copyRenderer.sharedMaterials = meshRenderer.sharedMaterials;
                    CopyPropertyBlock(meshRenderer, copyRenderer);
                }

                if (copy == null)
                {
                    continue;
                }

                // Each copy needs the layer itself, because the culling mask checks each
                // renderer's own layer and not its parent's.
                copy.layer = PreviewLayer;
                // The false keeps world values out of the child, so the copy functions below can
                // set its local transform directly.
                copy.transform.SetParent(snapshotRoot.transform, false);

                // Skinned meshes are already baked in their renderer's local space,
                // so retain the local position/rotation and reset only scale.
                if (skinned != null)
                {
                    // Position and rotation are mapped relative to the player root, so the copy
                    // sits under the snapshot root as it sits under the player.
                    CopyBakedSkinnedTransform(sourceRoot, source.transform, copy.transform);
                }
                else
                {
                    CopyRelativeTransform(sourceRoot, source.transform, copy.transform);
                }

                Renderer copiedRenderer = copy.GetComponent<Renderer>();
                if (copiedRenderer == null)
                {
                    UnityEngine.Object.Destroy(copy);
                    continue;
                }

                // Bounds are read after reparenting, so they describe the copy at its preview
                // position and not the player in the world.
                if (!initialized)
                {
                    bounds = copiedRenderer.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(copiedRenderer.bounds);
                }

                count++;
            }

            // With no renderer copied, an empty root is not kept and the caller gets zero, which
            // it reports as a failure.
            if (!initialized)
            {
                bounds = new Bounds(PreviewBase + Vector3.up, Vector3.one * 2f);
                DestroySnapshot();
                return 0;
            }

            return count;
        }

        private static bool IsPreviewRenderer(Renderer source)
        {
            if (source == null || !source.enabled || !source.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (!(source is SkinnedMeshRenderer) && !(source is MeshRenderer))
            {
                return false;
            }

            // LOD groups hold several versions of one mesh. Only the renderers in the first and
            // most detailed level pass, so the versions do not overlap in the preview.
            LODGroup group = source.GetComponentInParent<LODGroup>();
            if (group == null)
            {
                return true;
            }

            try
            {
                LOD[] lods = group.GetLODs();
                // A group with no levels, or with an empty first level, does not filter anything.
                if (lods == null || lods.Length == 0)
                {
                    return true;
                }

                Renderer[] firstLodRenderers = lods[0].renderers;
                if (firstLodRenderers == null || firstLodRenderers.Length == 0)
                {
                    return true;
                }

                for (int i = 0; i < firstLodRenderers.Length; i++)
                {
                    // Casting to object compares references and skips UnityEngine.Object's
                    // overloaded equality.
                    if ((object)firstLodRenderers[i] == (object)source)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                // If the LOD data cannot be read, the renderer is included instead of being
                // dropped.
                return true;
            }
        }

        private static void CopyPropertyBlock(Renderer source, Renderer destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            try
            {
                // Copies per-renderer shader overrides, such as tints, that sharedMaterials alone
                // would not carry over.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                source.GetPropertyBlock(block);
                destination.SetPropertyBlock(block);
            }
            catch
            {
                // Preview reconstruction is best-effort. Material fallbacks may lose custom shader colors,
                // but should never throw in the panel refresh path.
            }
        }

        private static void CopyRelativeTransform(Transform sourceRoot, Transform source, Transform destination)
        {
            if (sourceRoot == null || source == null || destination == null)
            {
                return;
            }

            // Turns the source's world position into the player root's local space. Set as a local
            // position under the snapshot root, it gives the same placement relative to that root.
            destination.localPosition = sourceRoot.InverseTransformPoint(source.position);
            destination.localRotation = Quaternion.Inverse(sourceRoot.rotation) * source.rotation;

            Vector3 rootScale = sourceRoot.lossyScale;
            Vector3 sourceScale = source.lossyScale;
            // Divides out the root's scale, so a player root scaled 2 with a source scaled 2
            // yields a copy of scale 1.
            destination.localScale = new Vector3(
                SafeDivide(sourceScale.x, rootScale.x),
                SafeDivide(sourceScale.y, rootScale.y),
                SafeDivide(sourceScale.z, rootScale.z));
        }

        private static void CopyBakedSkinnedTransform(Transform sourceRoot, Transform source, Transform destination)
        {
            if (sourceRoot == null || source == null || destination == null)
            {
                return;
            }

            destination.localPosition = sourceRoot.InverseTransformPoint(source.position);
            destination.localRotation = Quaternion.Inverse(sourceRoot.rotation) * source.rotation;
            // Only position and rotation are carried over; scale stays at one.
            destination.localScale = Vector3.one;
        }

        private static float SafeDivide(float a, float b)
        {
            // A near-zero divisor returns the numerator unchanged, so dividing 2 by 0 gives 2
            // rather than infinity.
            return Mathf.Abs(b) < 0.0001f ? a : a / b;
        }

        private static void DestroySnapshot()
        {
            if (snapshotRoot != null)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame, and
                // until then the old copies could otherwise still be rendered.
                snapshotRoot.SetActive(false);
                UnityEngine.Object.Destroy(snapshotRoot);
            }

            snapshotRoot = null;

            for (int i = 0; i < ownedMeshes.Count; i++)
            {
                if (ownedMeshes[i] != null)
                {
                    // The baked meshes are not part of the snapshot hierarchy, so destroying the
                    // root does not free them.
                    UnityEngine.Object.Destroy(ownedMeshes[i]);
                }
            }

            ownedMeshes.Clear();
        }

        private static void FailTransparent(string reason)
        {
            if (rawImage != null)
            {
                rawImage.color = new Color(1f, 1f, 1f, 0f);
            }

            // Keeps the preview dirty so Tick retries, though no sooner than half a second from
            // now.
            dirty = true;
            nextRefresh = Time.unscaledTime + 0.5f;

            if (Plugin.Instance != null)
            {
                Plugin.Instance.LogPreview("Character preview waiting: " + reason);
            }
        }

        private static Transform FindVisual(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            // For a standard player, Visual is the render root parented directly under Player.transform.
            // Prefer that exact child first so modded characters with additional Visual-named helper
            // descendants do not capture the preview.
            Transform direct = root.Find("Visual");

            if (direct != null)
            {
                return direct;
            }

            // Fallback: a search through every descendant, inactive ones included, that returns
            // the first transform named "Visual".
            Transform[] all = root.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == "Visual")
                {
                    return all[i];
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Drives the character preview alongside vanilla inventory's lifecycle.
    /// Show on InventoryGui.Show (postfix), Hide on InventoryGui.Hide (postfix),
    /// and DestroyAll before InventoryGui.OnDestroy (prefix).
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class CharacterPreviewShowPatch
    {
        private static void Postfix()
        {
            CharacterPreview.Show();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class CharacterPreviewHidePatch
    {
        private static void Postfix()
        {
            CharacterPreview.Hide();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
    internal static class CharacterPreviewDestroyPatch
    {
        /// <summary>
        /// A prefix, so the preview objects are torn down before InventoryGui's own OnDestroy runs.
        /// </summary>
        private static void Prefix()
        {
            CharacterPreview.DestroyAll();
        }
    }
}
