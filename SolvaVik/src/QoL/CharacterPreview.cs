/*
 * Builds a still portrait of the local player for the inventory window's preview area. Show and
 * Tick call RefreshNow, which clones the player's visible renderers into a fresh set on layer 31
 * far below the world, frames that set with a private camera and two lights, renders once into a
 * 512x640 texture, and fades the RawImage in. Any failed step hides the image and leaves the
 * preview dirty, so Tick tries again later. The static fields hold every object this class
 * creates, and DestroyAll releases them all when the game destroys its inventory GUI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace SolvaVik.QoL
{
    /// <summary>
    /// Live model preview painted through an isolated active layer cloned from
    /// Valheim's actual player model. The preview root is parked off screen and
    /// hidden from the main camera; a dedicated camera/render texture presents
    /// the model in the standalone character window.
    /// </summary>
    internal static class CharacterPreview
    {
        /// <summary>
        /// UI object that carries the RawImage. It is created once under the window's preview root
        /// and reused on later shows.
        /// </summary>
        private static GameObject renderObject;
        private static RawImage rawImage;
        private static GameObject cameraObject;
        private static Camera previewCamera;
        private static RenderTexture renderTexture;
        private static GameObject lightObjectA;
        private static GameObject lightObjectB;
        /// <summary>
        /// Parent of the current cloned renderers. Each refresh replaces it through
        /// DestroySnapshot.
        /// </summary>
        private static GameObject snapshotRoot;
        /// <summary>
        /// Meshes baked from skinned renderers. This class creates them, so it must destroy them;
        /// shared meshes copied from plain MeshRenderers belong to the game and are never added
        /// here.
        /// </summary>
        private static readonly List<Mesh> ownedMeshes = new List<Mesh>();
        // Put the isolated preview set well below the walkable terrain. The active
        // layer check keeps the normal game from rendering or colliding with it.
        private static readonly Vector3 PreviewBase = new Vector3(0f, -1000f, 0f);
        /// <summary>
        /// Only bit 31 is set in int.MinValue, which is the culling mask used by the camera and
        /// both lights, so they see just this layer.
        /// </summary>
        private const int PreviewLayer = 31;
        /// <summary>
        /// Starts true so the first Show or Tick builds a picture.
        /// </summary>
        private static bool dirty = true;
        /// <summary>
        /// Earliest unscaled time at which Tick may refresh again. It is 0.25 s after a refresh and
        /// 0.5 s after a failure.
        /// </summary>
        private static float nextRefresh = 0f;
        /// <summary>
        /// Width over height of the preview. It matches the 512x640 texture (512/640 = 0.8), the
        /// camera aspect and the fitter ratio.
        /// </summary>
        private const float PreviewTextureAspect = 0.8f;

        /// <summary>
        /// Asks for a rebuild; Tick performs it at most once per quarter second while the inventory
        /// is visible.
        /// </summary>
        internal static void MarkDirty()
        {
            dirty = true;
        }

        internal static void Show()
        {
            // Does nothing unless the stand-alone inventory mode is on, so the game's normal
            // inventory keeps its own look.
            if (!StandaloneInventory.Active) return;

            StandaloneInventoryUI.Show();
            if (!EnsureRender()) return;

            renderObject.SetActive(true);
            // Forces an immediate render on open instead of waiting for Tick's throttle, so the
            // window does not first show an old pose.
            dirty = true;
            RefreshNow();
        }

        internal static void Hide()
        {
            StandaloneInventoryUI.Hide();
            if (renderObject != null) renderObject.SetActive(false);
            // The camera only ever renders on demand, so this just keeps it off.
            if (previewCamera != null) previewCamera.enabled = false;
        }

        internal static void Tick()
        {
            if (!StandaloneInventory.Active) return;
            if (!dirty) return;
            if (InventoryGui.instance == null) return;
            if (!InventoryGui.IsVisible()) return;
            // Throttles rebuilds: with nextRefresh set 0.25 s ahead, many MarkDirty calls in a
            // burst cause one refresh.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            RefreshNow();
        }

        internal static void DestroyAll()
        {
            // Clears the snapshot and its baked meshes first, so no cloned renderer outlives the
            // camera and lights.
            DestroySnapshot();

            if (cameraObject != null) GameObject.Destroy(cameraObject);
            if (lightObjectA != null) GameObject.Destroy(lightObjectA);
            if (lightObjectB != null) GameObject.Destroy(lightObjectB);
            cameraObject = lightObjectA = lightObjectB = null;
            previewCamera = null;

            if (renderTexture != null)
            {
                renderTexture.Release();
                GameObject.Destroy(renderTexture);
                renderTexture = null;
            }
            if (renderObject != null) GameObject.Destroy(renderObject);
            renderObject = null;
            rawImage = null;
            // Leaves the next Show or Tick to build everything from scratch.
            dirty = true;
            StandaloneInventoryUI.DestroyAll();
        }

        private static bool EnsureRender()
        {
            // Returns false while the window has no preview root, so callers skip rendering until
            // it exists.
            RectTransform host = StandaloneInventoryUI.PreviewRoot;
            if (host == null) return false;

            if (renderObject != null)
            {
                // Re-parents the existing image if the window rebuilt its preview root, keeping
                // local layout values (false).
                if (renderObject.transform.parent != host) renderObject.transform.SetParent(host, false);
                return true;
            }

            renderObject = new GameObject("BRAVARO Character",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage),
                typeof(AspectRatioFitter));
            RectTransform rt = renderObject.GetComponent<RectTransform>();
            rt.SetParent(host, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(256f, 320f);

            AspectRatioFitter fitter = renderObject.GetComponent<AspectRatioFitter>();
            // EnvelopeParent keeps the 0.8 ratio and grows the image until it covers the host, so
            // any overflow is cut by the mask added below.
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = PreviewTextureAspect;

            // Prevent the tall FOV-30 preview from spilling outside the Character
            // body. The other Character cells stay visible; this is not a window mask.
            if (host.GetComponent<RectMask2D>() == null) host.gameObject.AddComponent<RectMask2D>();

            rawImage = renderObject.GetComponent<RawImage>();
            // Fully transparent until a render succeeds, so an empty texture never shows as a
            // white box.
            rawImage.color = new Color(1f, 1f, 1f, 0f);
            // The picture must not swallow clicks meant for inventory cells under it.
            rawImage.raycastTarget = false;
            // Draws the picture above the host's other children.
            renderObject.transform.SetAsLastSibling();
            return true;
        }

        private static void EnsureCamera()
        {
            if (previewCamera == null)
            {
                cameraObject = new GameObject("BRAVARO Character Preview Camera");
                previewCamera = cameraObject.AddComponent<Camera>();
                previewCamera.clearFlags = CameraClearFlags.SolidColor;
                previewCamera.backgroundColor = new Color(0f,0f,0f,0f);
                // Disabled so that it renders only when RefreshNow calls Render, once per refresh.
                previewCamera.cullingMask = int.MinValue;
                previewCamera.renderingPath = RenderingPath.UsePlayerSettings;
                previewCamera.useOcclusionCulling = false;
                previewCamera.allowHDR = false;
                previewCamera.allowMSAA = false;
                previewCamera.nearClipPlane = 0.05f;
                // Replaced per refresh with a far plane fitted to the model.
                previewCamera.farClipPlane = 12f;
                previewCamera.fieldOfView = 30f;
                previewCamera.enabled = false;

                lightObjectA = new GameObject("BRAVARO Preview Key Light");
                Light keyLight = lightObjectA.AddComponent<Light>();
                keyLight.type = LightType.Point;
                keyLight.intensity = 3f;
                keyLight.range = 6f;
                // The lights use the same single-layer mask, so they brighten only the clones and
                // the clones get no world lighting.
                keyLight.cullingMask = int.MinValue;

                lightObjectB = new GameObject("BRAVARO Preview Fill Light");
                Light fillLight = lightObjectB.AddComponent<Light>();
                fillLight.type = LightType.Point;
                fillLight.intensity = 1.8f;
                fillLight.range = 6f;
                fillLight.cullingMask = int.MinValue;
            }

            // Creates the texture on first use, or again if the current one is not 512x640.
            if (renderTexture == null || renderTexture.width != 512 || renderTexture.height != 640)
            {
                if (renderTexture != null)
                {
                    // Unhooks the camera before the old texture is released, so it never points at
                    // a destroyed texture.
                    if (previewCamera != null && previewCamera.targetTexture == renderTexture)
                        previewCamera.targetTexture = null;
                    renderTexture.Release();
                    GameObject.Destroy(renderTexture);
                }
                // 24-bit depth buffer so the clones sort correctly; ARGB32 keeps alpha, so the
                // cleared background stays see-through in the UI.
                renderTexture = new RenderTexture(512, 640, 24, RenderTextureFormat.ARGB32);
                renderTexture.name = "BRAVARO Character Preview RT";
                renderTexture.useMipMap = false;
                renderTexture.autoGenerateMips = false;
                renderTexture.wrapMode = TextureWrapMode.Clamp;
                renderTexture.filterMode = FilterMode.Bilinear;
                renderTexture.Create();
            }

            previewCamera.targetTexture = renderTexture;
            previewCamera.aspect = PreviewTextureAspect;
            previewCamera.fieldOfView = 30f;
            // After aspect and field of view change, this returns the camera to the projection
            // built from them.
            previewCamera.ResetProjectionMatrix();
            if (rawImage != null)
            {
                rawImage.texture = renderTexture;
                rawImage.uvRect = new Rect(0f, 0f, 1f, 1f);
            }
        }

        private static void RefreshNow()
        {
            // Cleared first; every failure path below except a missing player or host goes through
            // FailTransparent, which sets it again.
            dirty = false;
            Player player = Player.m_localPlayer;
            if (player == null || !EnsureRender()) return;
            Transform visual = FindVisual(player.transform);
            if (visual == null) { FailTransparent("player Visual not found"); return; }
            EnsureCamera();
            if (previewCamera == null || renderTexture == null) { FailTransparent("preview camera unavailable"); return; }

            // Replaces the old snapshot with one of the current pose and returns the clone count
            // plus their combined world bounds.
            int rendererCount = BuildSnapshot(visual, out Bounds bounds);
            if (rendererCount <= 0) { FailTransparent("no visible renderer snapshot could be built"); return; }

            Vector3 center = bounds.center;
            // Floors of 1.4 m tall and 0.7 m wide keep the camera from zooming very close on a
            // small or partly built model.
            float height = Mathf.Max(1.4f, bounds.size.y);
            float width = Mathf.Max(0.7f, bounds.size.x);
            // Half the vertical field of view in radians; with 30 degrees this is 15 degrees,
            // whose tangent is about 0.268.
            float halfVertical = Mathf.Max(10f, previewCamera.fieldOfView) * Mathf.Deg2Rad * 0.5f;
            // Distance at which the height, with a 12% margin, fills the view. For height 1.9: 1.9
            // * 0.5 * 1.12 / 0.268 = about 3.97.
            float distForHeight = (height * 0.5f * 1.12f) / Mathf.Max(0.05f, Mathf.Tan(halfVertical));
            // Horizontal field of view from the aspect: tan 15 degrees * 0.8 = 0.214, so about
            // 24.2 degrees across.
            float horizontal = 2f * Mathf.Atan(Mathf.Tan(halfVertical) * Mathf.Max(0.2f, previewCamera.aspect));
            float distForWidth = (width * 0.5f * 1.12f) / Mathf.Max(0.05f, Mathf.Tan(horizontal * 0.5f));
            // Uses the larger of the two fits with a 2 m minimum. Width 0.7 needs 0.392 / 0.214 =
            // about 1.83, so the height wins at about 3.97.
            float distance = Mathf.Max(2f, Mathf.Max(distForHeight, distForWidth));
            // The camera sits straight back along -Z, the side the snapshot root faces.
            previewCamera.transform.position = center + new Vector3(0f, 0f, -distance);
            previewCamera.transform.rotation = Quaternion.LookRotation(center - previewCamera.transform.position, Vector3.up);
            previewCamera.nearClipPlane = 0.05f;
            // The far plane reaches well past the model: 3.97 + 1.9 * 4 = about 11.6.
            previewCamera.farClipPlane = distance + height * 4f;

            // Key light up and to the side in front of the model, fill light low behind the
            // opposite side.
            if (lightObjectA != null) lightObjectA.transform.position = center + new Vector3(1.5f, height * 0.35f, -1.3f);
            if (lightObjectB != null) lightObjectB.transform.position = center + new Vector3(-1.4f, 0f, 1.1f);

            try
            {
                RenderTexture previousActive = RenderTexture.active;
                // Clears the target to transparent black with depth, then restores the previous
                // active texture so other rendering is not redirected.
                RenderTexture.active = renderTexture;
                GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
                RenderTexture.active = previousActive;
                // Renders on demand even though the camera is disabled.
                previewCamera.Render();
                if (rawImage != null)
                {
                    rawImage.texture = renderTexture;
                    // Shows the picture only after a render that did not throw.
                    rawImage.color = Color.white;
                }
                if (Plugin.Instance != null) Plugin.Instance.LogPreview(
                    "Character preview snapshot rendered " + rendererCount + " renderer(s).");
            }
            catch (Exception ex)
            {
                FailTransparent("render failed: " + ex.Message);
            }
            finally
            {
                // Runs on both success and failure, so the camera is never left on to render every
                // frame.
                previewCamera.enabled = false;
            }
        }

        private static int BuildSnapshot(Transform sourceRoot, out Bounds bounds)
        {
            // Drops the previous snapshot and its baked meshes before building a new one.
            DestroySnapshot();
            bounds = new Bounds(PreviewBase + Vector3.up, Vector3.one);
            // Set true by the first clone; until then bounds is a placeholder that the first
            // clone's bounds replace.
            bool found = false;
            int count = 0;

            snapshotRoot = new GameObject("BRAVARO Character Snapshot");
            snapshotRoot.layer = PreviewLayer;
            snapshotRoot.transform.position = PreviewBase;
            // Turns the set 180 degrees about Y, so its local forward is world -Z, toward the
            // camera that RefreshNow places there.
            snapshotRoot.transform.rotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            snapshotRoot.transform.localScale = Vector3.one;

            // Includes inactive children; IsPreviewRenderer then drops disabled and inactive
            // renderers.
            Renderer[] sources = sourceRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                Renderer source = sources[i];
                if (!IsPreviewRenderer(source)) continue;

                GameObject clone = null;
                Mesh bakedMesh = null;
                if (source is SkinnedMeshRenderer skinned)
                {
                    if (skinned.sharedMesh == null) continue;
                    try
                    {
                        bakedMesh = new Mesh();
                        bakedMesh.name = "BRAVARO Preview " + skinned.sharedMesh.name;
                        // Captures the current animated pose as a static mesh, so the clone shows
                        // the pose without its bones.
                        skinned.BakeMesh(bakedMesh);
                        // An empty bake adds nothing to the picture, so the mesh is destroyed at
                        // once and not kept.
                        if (bakedMesh.vertexCount <= 0)
                        {
                            GameObject.Destroy(bakedMesh);
                            continue;
                        }

                        clone = new GameObject("BRAVARO Preview Skinned Mesh",
                            typeof(MeshFilter), typeof(MeshRenderer));
                        clone.GetComponent<MeshFilter>().sharedMesh = bakedMesh;
                        MeshRenderer meshRenderer = clone.GetComponent<MeshRenderer>();
                        meshRenderer.sharedMaterials = skinned.sharedMaterials;
                        CopyPropertyBlock(skinned, meshRenderer);
                        // Recorded only after the clone is built. On an exception the catch
                        // destroys both objects here instead.
                        ownedMeshes.Add(bakedMesh);
                    }
                    catch
                    {
                        if (bakedMesh != null) GameObject.Destroy(bakedMesh);
                        if (clone != null) GameObject.Destroy(clone);
                        continue;
                    }
                }
                else if (source is MeshRenderer meshSource)
                {
                    MeshFilter filter = meshSource.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    clone = new GameObject("BRAVARO Preview Mesh",
                        typeof(MeshFilter), typeof(MeshRenderer));
                    // Shares the game's mesh rather than copying it; it is never added to
                    // ownedMeshes, so it is not destroyed.
                    clone.GetComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer meshRenderer = clone.GetComponent<MeshRenderer>();
                    meshRenderer.sharedMaterials = meshSource.sharedMaterials;
                    CopyPropertyBlock(meshSource, meshRenderer);
                }
                if (clone == null) continue;

                // Puts each clone on the preview layer, the only layer the camera and lights use;
                // the root's layer does not pass to children.
                clone.layer = PreviewLayer;
                // Parents with local values kept, so the copied transforms below are relative to
                // the snapshot root.
                clone.transform.SetParent(snapshotRoot.transform, false);
                if (source is SkinnedMeshRenderer)
                    CopyBakedSkinnedTransform(sourceRoot, source.transform, clone.transform);
                else
                    CopyRelativeTransform(sourceRoot, source.transform, clone.transform);

                Renderer cloneRenderer = clone.GetComponent<Renderer>();
                if (cloneRenderer == null) { GameObject.Destroy(clone); continue; }

                // Grows the bounds with each clone's world bounds, which already include the set's
                // new position below the world.
                if (!found) { bounds = cloneRenderer.bounds; found = true; }
                else bounds.Encapsulate(cloneRenderer.bounds);
                count++;
            }

            if (!found)
            {
                // With no clones, bounds fall back to a 2 m box and the empty root is removed; the
                // 0 return makes RefreshNow fail.
                bounds = new Bounds(PreviewBase + Vector3.up, Vector3.one * 2f);
                DestroySnapshot();
                return 0;
            }
            return count;
        }

        private static bool IsPreviewRenderer(Renderer source)
        {
            if (source == null || !source.enabled || !source.gameObject.activeInHierarchy) return false;
            // Only mesh and skinned mesh renderers can be cloned; particle, line and other
            // renderers are skipped.
            if (!(source is SkinnedMeshRenderer) && !(source is MeshRenderer)) return false;

            // Valheim's player has LOD objects; use the highest-detail group only,
            // otherwise the snapshot would stack every LOD copy on top of itself.
            LODGroup group = source.GetComponentInParent<LODGroup>();
            if (group == null) return true;
            try
            {
                LOD[] lods = group.GetLODs();
                // With no LOD data or an empty first level, any renderer is accepted.
                if (lods == null || lods.Length == 0) return true;
                Renderer[] rendererList = lods[0].renderers;
                if (rendererList == null || rendererList.Length == 0) return true;
                for (int i = 0; i < rendererList.Length; i++)
                    if (rendererList[i] == source) return true;
                return false;
            }
            catch { return true; }
        }

        private static void CopyPropertyBlock(Renderer source, Renderer destination)
        {
            if (source == null || destination == null) return;
            try
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Carries per-renderer overrides such as tint onto the clone; any exception leaves
                // the clone with its materials alone.
                source.GetPropertyBlock(block);
                destination.SetPropertyBlock(block);
            }
            catch { }
        }

        private static void CopyRelativeTransform(Transform sourceRoot, Transform source, Transform destination)
        {
            if (sourceRoot == null || source == null || destination == null) return;
            // Position and rotation relative to the player's Visual root, with the player's world
            // placement and facing removed.
            destination.localPosition = sourceRoot.InverseTransformPoint(source.position);
            destination.localRotation = Quaternion.Inverse(sourceRoot.rotation) * source.rotation;
            Vector3 rootScale = sourceRoot.lossyScale;
            Vector3 childScale = source.lossyScale;
            // Scale relative to the root: with the root at 2 and a child at 4, the clone's local
            // scale is 2.
            destination.localScale = new Vector3(
                SafeDivide(childScale.x, rootScale.x),
                SafeDivide(childScale.y, rootScale.y),
                SafeDivide(childScale.z, rootScale.z));
        }

        private static void CopyBakedSkinnedTransform(Transform sourceRoot, Transform source, Transform destination)
        {
            // BakeMesh already applies bind poses and scale. Do not also apply
            // nested scale, or the preview becomes huge/tiny in odd ways.
            if (sourceRoot == null || source == null || destination == null) return;
            destination.localPosition = sourceRoot.InverseTransformPoint(source.position);
            destination.localRotation = Quaternion.Inverse(sourceRoot.rotation) * source.rotation;
            // Scale is set to one because the baked mesh already has its size.
            destination.localScale = Vector3.one;
        }

        private static float SafeDivide(float a, float b)
        {
            // If the divisor is near zero, the numerator is returned unchanged: SafeDivide(3, 0)
            // gives 3.
            return Mathf.Abs(b) < 0.0001f ? a : a / b;
        }

        private static void DestroySnapshot()
        {
            if (snapshotRoot != null)
            {
                // Destroy runs at the end of the frame, so deactivating first keeps the old set
                // out of any render in the same frame.
                snapshotRoot.SetActive(false);
                GameObject.Destroy(snapshotRoot);
            }
            snapshotRoot = null;
            for (int i = 0; i < ownedMeshes.Count; i++)
                if (ownedMeshes[i] != null) GameObject.Destroy(ownedMeshes[i]);
            ownedMeshes.Clear();
        }

        private static void FailTransparent(string reason)
        {
            // Hides the image, marks the preview dirty and delays the next try by 0.5 s, so Tick
            // keeps retrying without hammering.
            if (rawImage != null) rawImage.color = new Color(1f, 1f, 1f, 0f);
            dirty = true;
            nextRefresh = Time.unscaledTime + 0.5f;
            if (Plugin.Instance != null) Plugin.Instance.LogPreview("Character preview waiting: " + reason);
        }

        private static Transform FindVisual(Transform root)
        {
            if (root == null) return null;
            // Looks for a direct child named Visual first.
            Transform exact = root.Find("Visual");
            if (exact != null) return exact;

            // Last-resort fallback only. Avoid root bounds: equipment can include
            // weapons/VFX/effects anywhere relative to the visible model.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
                if (transforms[i] != null && transforms[i].name == "Visual") return transforms[i];
            return null;
        }
    }

    /// <summary>
    /// Prefix runs before the GUI's own teardown, so the preview objects go while the window still
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
    internal static class CharacterPreviewDestroyPatch
    {
        private static void Prefix() => CharacterPreview.DestroyAll();
    }

    /// <summary>
    /// Postfix after the game hides its inventory: hides the window and picture.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class CharacterPreviewHidePatch
    {
        private static void Postfix() => CharacterPreview.Hide();
    }

    /// <summary>
    /// Postfix after the game shows its inventory: opens the window and renders at once.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class CharacterPreviewShowPatch
    {
        private static void Postfix() => CharacterPreview.Show();
    }
}
