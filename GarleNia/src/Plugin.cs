/*
 * Adds a status sign to every fermenter and keeps it current on the client. Awake resolves the
 * fermenter and sign members by reflection and then patches Fermenter.Awake, whose postfix
 * attaches a FermenterSign. That component polls every 0.4 seconds and hides its sign while the
 * local player is beyond 12 units; otherwise it formats the text with BrewStatus. The sign is
 * built on first use from the wooden sign prefab's meshes plus a cloned text canvas, sized to the
 * barrel. The static instance field is the shared switch: while it is null, no new signs appear
 * and existing ones remove themselves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GarleNia;

/// <summary>Shows fermenter status on a sign without changing the fermenter's logic.</summary>
[BepInPlugin(Id, "GarleNia", "1.0.7")]
[BepInDependency("com.selmelor.ralrino", "1.0.10")]
public sealed class Plugin : BaseUnityPlugin
{
    private const string Id = "com.selmelor.garlenia";

    /// <summary>
    /// Set only after every reflection lookup succeeds; AttachSign does nothing and each
    /// FermenterSign tears itself down while this is null.
    /// </summary>
    private static Plugin? instance;
    private Harmony? harmony;
    /// <summary>
    /// Maps each original text material to its white-faced copy, so all signs share one copy per
    /// material; the copies are owned here and destroyed in OnDestroy.
    /// </summary>
    private readonly Dictionary<Material, Material> whiteSignMaterials = new();
    private Harmony? wishboneHarmony;
    /// <summary>
    /// Invoked by reflection; Refresh uses only the result's ToString, matched against names such
    /// as "Empty" and "Fermenting".
    /// </summary>
    private static MethodInfo? getStatus;
    private static Func<Fermenter, string>? getContentName;
    private static Func<Fermenter, double>? getElapsedTime;
    private static AccessTools.FieldRef<Fermenter, float>? getDuration;
    /// <summary>
    /// The sign's text widget field and that widget's text property, used to find the prefab's
    /// label and to write text into the cloned one.
    /// </summary>
    private static FieldInfo? nativeTextField;
    private static PropertyInfo? nativeTextProperty;
    private static AccessTools.FieldRef<Fermenter, Transform>? getOutputPoint;

    private void Awake()
    {
        // The client rendering code is unnecessary on dedicated servers.
        if (Application.isBatchMode)
        {
            return;
        }
        // Installed before and apart from the fermenter setup below, so a failure there leaves it
        // in place.
        wishboneHarmony = WishboneFix.Install(Logger);

        // Lookups that find nothing throw, so the catch undoes any patching and leaves instance
        // null; patching starts only after every lookup has succeeded.
        try
        {
            var type = typeof(Fermenter);
            getStatus = AccessTools.Method(type, "GetStatus", Type.EmptyTypes)
                ?? throw new MissingMethodException(type.FullName, "GetStatus");
            getContentName = AccessTools.MethodDelegate<Func<Fermenter, string>>(
                AccessTools.Method(type, "GetContentName", Type.EmptyTypes));
            getElapsedTime = AccessTools.MethodDelegate<Func<Fermenter, double>>(
                AccessTools.Method(type, "GetFermentationTime", Type.EmptyTypes));
            getDuration = AccessTools.FieldRefAccess<Fermenter, float>("m_fermentationDuration");
            nativeTextField = AccessTools.Field(typeof(Sign), "m_textWidget")
                ?? throw new MissingFieldException(nameof(Sign), "m_textWidget");
            nativeTextProperty = nativeTextField.FieldType.GetProperty("text")
                ?? throw new MissingMemberException(nativeTextField.FieldType.FullName, "text");
            getOutputPoint = AccessTools.FieldRefAccess<Fermenter, Transform>("m_outputPoint");

            // Set before patching because the AttachSign postfix returns early while instance is
            // null.
            instance = this;
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Fermenter signs active.");
        }
        catch (Exception exception)
        {
            harmony?.UnpatchSelf();
            instance = null;
            Logger.LogError($"Fermenter sign setup failed: {exception}");
        }
    }

    private void OnDestroy()
    {
        // Clearing instance also makes every live FermenterSign destroy its sign and itself on its
        // next LateUpdate.
        wishboneHarmony?.UnpatchSelf();
        harmony?.UnpatchSelf();
        instance = null;
        // The cached copies were created with new Material, so they are destroyed here rather than
        // left to the originals' owners.
        foreach (var material in whiteSignMaterials.Values)
        {
            Destroy(material);
        }
        whiteSignMaterials.Clear();
    }

    private Material GetWhiteSignMaterial(Material original)
    {
        // Null or destroyed materials, materials without _FaceColor and faces already white are
        // returned unchanged.
        if (!original || !original.HasProperty("_FaceColor") || original.GetColor("_FaceColor") == Color.white)
        {
            return original;
        }

        // The first request for an original creates its white copy; later requests reuse it.
        if (!whiteSignMaterials.TryGetValue(original, out var white))
        {
            white = new Material(original);
            white.SetColor("_FaceColor", Color.white);
            whiteSignMaterials.Add(original, white);
        }

        return white;
    }

    [HarmonyPatch(typeof(Fermenter), "Awake")]
    private static class AttachSign
    {
        /// <summary>
        /// Runs after each fermenter's Awake; a fermenter without a ZNetView gets no sign.
        /// </summary>
        private static void Postfix(Fermenter __instance)
        {
            if (!instance)
            {
                return;
            }
            var view = __instance.GetComponent<ZNetView>();
            if (view)
            {
                __instance.gameObject.AddComponent<FermenterSign>().Initialize(__instance, view);
            }
        }
    }

    public sealed class FermenterSign : MonoBehaviour
    {
        /// <summary>
        /// 12 units squared (144), compared against sqrMagnitude so no square root is needed.
        /// </summary>
        private const float RangeSquared = 12f * 12f;

        private Fermenter? fermenter;
        private ZNetView? view;
        /// <summary>
        /// Built lazily by TryCreateSign on the first in-range refresh; null until then.
        /// </summary>
        private GameObject? sign;
        private Component? nativeLabel;
        private MethodInfo? refreshTextMesh;
        private PropertyInfo? renderedTextBounds;
        /// <summary>
        /// Label scale and position captured right after creation; UpdateSignText resets to them
        /// before measuring, so successive fits never compound.
        /// </summary>
        private Vector3 nativeLabelScale;
        private Vector3 nativeLabelPosition;
        /// <summary>
        /// Sign-space width and height the label may fill, derived in TryCreateSign from the barrel
        /// size.
        /// </summary>
        private Vector2 usableTextArea;
        /// <summary>
        /// Last text written; Refresh skips the mesh rebuild and layout when it is unchanged.
        /// </summary>
        private string? lastText;
        private float nextRefresh;

        /// <summary>
        /// Must run right after AddComponent, since fermenter and view stay null until then.
        /// Example for the offset: an instance ID of -45 gives -45 % 31 = -14, Abs 14, so the first
        /// refresh comes 0.14 s later; offsets span 0 to 0.30 s.
        /// </summary>
        internal void Initialize(Fermenter station, ZNetView netView)
        {
            fermenter = station;
            view = netView;
            // Spread refreshes without allocating per-fermenter scheduling state.
            nextRefresh = Time.unscaledTime + (Math.Abs(GetInstanceID() % 31) * 0.01F);
        }

        private void LateUpdate()
        {
            // With the plugin gone, the sign and this component remove themselves.
            if (!instance)
            {
                if (sign)
                {
                    Destroy(sign);
                }
                Destroy(this);
                return;
            }
            // Unscaled time keeps the 0.4 s cadence independent of the game's time scale.
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            nextRefresh = Time.unscaledTime + 0.4F;
            Refresh();
        }

        private void Refresh()
        {
            var player = Player.m_localPlayer;
            // The sign is hidden, not destroyed, so it is reused when the player returns. Example:
            // a player offset by (10, 0, 8) gives 100 + 64 = 164 > 144, so it hides.
            if (!view || !view.IsValid() || !player || !ZNet.instance
                || (player.transform.position - transform.position).sqrMagnitude > RangeSquared)
            {
                if (sign && sign.activeSelf)
                {
                    sign.SetActive(false);
                }
                return;
            }

            try
            {
                // The brew name is read only when the status is not Empty, and the elapsed time
                // only while Fermenting, otherwise 0.
                var statusValue = getStatus!.Invoke(fermenter, null);
                var status = statusValue!.ToString();
                string? brewName = status == "Empty" ? null : getContentName!(fermenter!);
                if (!string.IsNullOrEmpty(brewName) && Localization.instance != null)
                {
                    brewName = Localization.instance.Localize(brewName);
                }
                var elapsed = status == "Fermenting" ? getElapsedTime!(fermenter!) : 0D;
                // The text is computed before any sign exists, so a failed read never builds one.
                var text = BrewStatus.Format(status, brewName, getDuration!(fermenter!), elapsed);
                // A false result (scene or prefab not loaded yet, barrel too small) leaves sign
                // null, and the next refresh tries again.
                if (!sign && !TryCreateSign())
                {
                    return;
                }
                if (!sign!.activeSelf)
                {
                    sign.SetActive(true);
                }
                if (lastText != text)
                {
                    UpdateSignText(text);
                    lastText = text;
                }
            }
            catch (Exception exception)
            {
                // Any failure, including the throws in TryCreateSign, removes the sign and
                // disables this component, so this fermenter is neither retried nor logged again.
                Plugin.instance!.Logger.LogWarning($"Could not read a fermenter sign: {exception.GetBaseException().Message}");
                if (sign)
                {
                    Destroy(sign);
                }
                enabled = false;
            }
        }

        /// <summary>
        /// Builds the sign under the fermenter from a copy of the prefab's meshes, scaled to the
        /// barrel, and a clone of the prefab's text canvas. Returns false for conditions that may
        /// clear later and throws when the prefab lacks a needed part.
        /// </summary>
        private bool TryCreateSign()
        {
            var scene = ZNetScene.instance;
            if (!scene)
            {
                return false;
            }
            // Tries the "sign" prefab first and falls back to "piece_sign".
            var prefab = scene.GetPrefab("sign");
            if (!prefab)
            {
                prefab = scene.GetPrefab("piece_sign");
            }
            if (!prefab)
            {
                return false;
            }

            // Clone only visual data; the prefab's text widget owns simple updates.
            var visual = new GameObject("Wooden sign");
            if (!CopyVisuals(prefab.transform, visual.transform))
            {
                Destroy(visual);
                throw new InvalidOperationException("The wooden sign prefab has no usable mesh.");
            }

            // CopyVisuals returned true, so meshes has at least one entry; the unparented visual
            // sits at the origin, so these bounds are in the copied prefab's space.
            var meshes = visual.GetComponentsInChildren<MeshRenderer>(true);
            var visualBounds = meshes[0].bounds;
            foreach (var mesh in meshes)
            {
                visualBounds.Encapsulate(mesh.bounds);
            }

            sign = new GameObject("SolvaVik Fermenter Sign");
            var root = sign.transform;
            root.SetParent(transform, false);

            // Derive placement from the owner's actual dimensions and front cap.
            if (!TryGetBarrelBounds(out var barrel))
            {
                Destroy(sign);
                Destroy(visual);
                return false;
            }
            // Faces horizontally from the barrel center toward the output point; with no output
            // point, or one under 0.2 units away horizontally (sqrMagnitude .04), forward is used.
            var outputPoint = getOutputPoint!(fermenter!);
            var direction = outputPoint
                ? transform.InverseTransformPoint(outputPoint.position) - barrel.center
                : Vector3.forward;
            direction.y = 0F;
            direction = direction.sqrMagnitude >= .04F ? direction.normalized : Vector3.forward;

            root.localRotation = Quaternion.LookRotation(direction, Vector3.up);
            // The sign origin sits 0.018 units back along the facing direction from the surface
            // point found on the barrel.
            root.localPosition = FindFrontSurface(barrel, direction) - direction * .018F;

            // Leave a manual margin instead of scaling to the full logical bounds.
            var targetWidth = Mathf.Min(1.32F, Mathf.Min(barrel.size.x, barrel.size.z) * .92F);
            // Example: a barrel 1.0 wide and deep and 1.5 tall gives width min(1.32, 0.92) = 0.92
            // and height min(0.59, 0.54) = 0.54, so the usable text area is 0.79 by 0.41.
            var targetHeight = Mathf.Min(.59F, barrel.size.y * .36F);
            // Reserve side and vertical margins for outlines and font changes.
            usableTextArea = new Vector2(targetWidth * .86F, targetHeight * .76F);
            // The .01 floor avoids dividing by zero, and depth follows the width ratio clamped to
            // 0.65–1.1. Example: a 2.0-wide mesh targeting 0.92 gets x scale 0.46 and z scale
            // 0.65.
            var scale = new Vector3(
                targetWidth / Mathf.Max(visualBounds.size.x, .01F),
                targetHeight / Mathf.Max(visualBounds.size.y, .01F),
                Mathf.Clamp(targetWidth / Mathf.Max(visualBounds.size.x, .01F), .65F, 1.1F));

            visual.transform.SetParent(root, false);
            visual.transform.localScale = scale;

            // The prefab's label is found through the Sign component's text widget field and its
            // enclosing Canvas.
            var sourceSign = prefab.GetComponentInChildren<Sign>(true);
            var sourceLabel = sourceSign ? nativeTextField!.GetValue(sourceSign) as Component : null;
            var sourceCanvas = sourceLabel ? sourceLabel!.GetComponentInParent<Canvas>(true) : null;
            // The canvas must be a strict descendant of the prefab and hold no ZNetView, Sign or
            // Collider, so its clone brings no networking, sign interaction or physics.
            if (!sourceCanvas || sourceCanvas!.transform == prefab.transform
                || !sourceCanvas.transform.IsChildOf(prefab.transform)
                || sourceCanvas.GetComponentInChildren<ZNetView>(true)
                || sourceCanvas.GetComponentInChildren<Sign>(true)
                || sourceCanvas.GetComponentInChildren<Collider>(true))
            {
                throw new InvalidOperationException("The wooden sign prefab has no isolated text canvas.");
            }

            // The label's side of the mesh center picks the text face; the visual is turned 180
            // degrees when needed and offset so that face's scaled center lands on the sign
            // origin.
            var fromFront = prefab.transform.InverseTransformPoint(sourceLabel!.transform.position).z < visualBounds.center.z;
            var visualRotation = fromFront ? Quaternion.Euler(0F, 180F, 0F) : Quaternion.identity;
            var surface = fromFront ? visualBounds.max.z : visualBounds.min.z;
            visual.transform.localRotation = visualRotation;
            visual.transform.localPosition = -(visualRotation * Vector3.Scale(
                new Vector3(visualBounds.center.x, visualBounds.center.y, surface), scale));

            // Recreates the transforms between the prefab root and the canvas under the visual, so
            // the clone keeps the canvas's relative placement.
            var clonedParent = CopyCanvasParent(sourceCanvas.transform.parent, prefab.transform, visual.transform);
            var clonedCanvas = Instantiate(sourceCanvas.gameObject, clonedParent, false).GetComponent<Canvas>();
            clonedCanvas.overrideSorting = false;

            // Map the found label back into the clone instead of assuming a child index.
            nativeLabel = FindClonedLabel(sourceLabel!, sourceCanvas.transform, clonedCanvas.transform);
            if (!nativeLabel)
            {
                throw new InvalidOperationException("Could not locate the cloned wooden sign text.");
            }

            var textType = nativeLabel!.GetType();
            // Looked up on the label's runtime type; a missing member throws and Refresh then
            // disables this sign.
            refreshTextMesh = textType.GetMethod("ForceMeshUpdate", new[] { typeof(bool), typeof(bool) })
                ?? throw new MissingMethodException(textType.FullName, "ForceMeshUpdate");
            renderedTextBounds = textType.GetProperty("textBounds")
                ?? throw new MissingMemberException(textType.FullName, "textBounds");
            SetTextOption(textType, "richText", true);
            // Native wood lettering colors would override the STATUS styling below.
            SetTextOption(textType, "overrideColorTags", false);
            SetTextOption(textType, "enableVertexGradient", false);
            SetTextOption(textType, "color", Color.white);
            if (textType.GetProperty("fontSharedMaterial")?.GetValue(nativeLabel) is Material originalMaterial)
            {
                // Keep the game's TMP outline/soft edge, but remove its sepia tint.
                var material = instance!.GetWhiteSignMaterial(originalMaterial);
                if (material != originalMaterial)
                {
                    SetTextOption(textType, "fontSharedMaterial", material);
                }
            }

            // The cloned raycast target is interactive and must not block the opposite face.
            SetTextOption(textType, "raycastTarget", false);
            // Fixed size and no wrapping mean the fit factor in UpdateSignText alone decides how
            // large the text appears.
            SetTextOption(textType, "enableAutoSizing", false);
            // Text components expose either textWrappingMode or enableWordWrapping; the enum value
            // is parsed by name, so either form is handled.
            var wrappingProperty = textType.GetProperty("textWrappingMode");
            if (wrappingProperty != null && wrappingProperty.CanWrite)
            {
                wrappingProperty.SetValue(nativeLabel, Enum.Parse(wrappingProperty.PropertyType, "NoWrap"));
            }
            else
            {
                SetTextOption(textType, "enableWordWrapping", false);
            }
            var overflowProperty = textType.GetProperty("overflowMode");
            if (overflowProperty != null && overflowProperty.CanWrite)
            {
                overflowProperty.SetValue(nativeLabel, Enum.Parse(overflowProperty.PropertyType, "Overflow"));
            }

            // Baseline for UpdateSignText, captured after all options are applied.
            nativeLabelScale = nativeLabel.transform.localScale;
            nativeLabelPosition = nativeLabel.transform.localPosition;
            clonedCanvas.gameObject.SetActive(true);
            nativeLabel.gameObject.SetActive(true);
            return true;
        }

        /// <summary>
        /// Writes the text, rebuilds the mesh for its real bounds, then scales and recenters the
        /// label in sign space.
        /// </summary>
        private void UpdateSignText(string text)
        {
            // Reset the cached clone so each refresh has deterministic bounds.
            var nativeTransform = nativeLabel!.transform;
            var signSpace = sign!.transform;
            nativeTransform.localPosition = nativeLabelPosition;
            nativeTransform.localScale = nativeLabelScale;

            // Status text is a value and must not become rich-text markup.
            var safeText = text.Replace('<', '＜').Replace('>', '＞');
            // Keep the wood lettering's dark outline while only the face color changes.
            nativeTextProperty!.SetValue(nativeLabel, $"<color=#FFFFFF>{safeText}</color>");
            // Forcing the mesh update makes textBounds reflect the new text immediately.
            refreshTextMesh!.Invoke(nativeLabel, new object[] { true, true });

            var bounds = (Bounds)renderedTextBounds!.GetValue(nativeLabel)!;
            // Maps label-space extents into sign space; summing absolute components gives the
            // axis-aligned size even when the label is rotated or mirrored.
            var localToSign = signSpace.worldToLocalMatrix * nativeTransform.localToWorldMatrix;
            var horizontal = localToSign.MultiplyVector(Vector3.right * bounds.size.x);
            var vertical = localToSign.MultiplyVector(Vector3.up * bounds.size.y);

            // Scale only when needed to fit within the barrel's four edges.
            var fit = Mathf.Min(
                1.6F, // No disproportionate giant text for very short fermentation names.
                usableTextArea.x / Mathf.Max(.001F, Mathf.Abs(horizontal.x) + Mathf.Abs(vertical.x)),
                usableTextArea.y / Mathf.Max(.001F, Mathf.Abs(horizontal.y) + Mathf.Abs(vertical.y)));
            // Example: a 0.79 by 0.41 area and a rendered size of 1.2 by 0.3 give min(1.6, 0.66,
            // 1.37) = 0.66; a short 0.3 by 0.2 label gives min(1.6, 2.63, 2.05) = 1.6.
            nativeTransform.localScale = nativeLabelScale * fit;

            // Recenter after scaling; TMP pivots and alignment vary by state.
            var renderedCenter = signSpace.InverseTransformPoint(nativeTransform.TransformPoint(bounds.center));
            // Moves the label within the sign's x/y plane so the rendered center lands on the sign
            // origin; depth is untouched.
            nativeTransform.position -= signSpace.TransformVector(
                new Vector3(renderedCenter.x, renderedCenter.y, 0F));
        }

        /// <summary>
        /// Missing or read-only properties are skipped silently, since the options differ between
        /// text component types.
        /// </summary>
        private void SetTextOption(Type type, string property, object value)
        {
            var option = type.GetProperty(property);
            if (option != null && option.CanWrite)
            {
                option.SetValue(nativeLabel, value);
            }
        }

        /// <summary>
        /// Records sibling indices from the label up to the canvas, then replays them from the
        /// clone's canvas; this relies on Instantiate keeping child order.
        /// </summary>
        private static Component? FindClonedLabel(Component source, Transform sourceCanvas, Transform clonedCanvas)
        {
            var indices = new Stack<int>();
            for (var current = source.transform; current != sourceCanvas; current = current.parent)
            {
                indices.Push(current.GetSiblingIndex());
            }
            while (indices.Count > 0)
            {
                clonedCanvas = clonedCanvas.GetChild(indices.Pop());
            }
            return clonedCanvas.GetComponent(source.GetType());
        }

        /// <summary>
        /// Recurses to the prefab root first, so parents exist before children, and returns the
        /// deepest copy, which becomes the cloned canvas's parent.
        /// </summary>
        private static Transform CopyCanvasParent(Transform? source, Transform root, Transform destination)
        {
            if (source == root)
            {
                return destination;
            }

            // Preserve any intermediary scaling/mirroring between mesh and canvas.
            var parent = CopyCanvasParent(source!.parent, root, destination);
            var copied = new GameObject(source.name).transform;
            copied.SetParent(parent, false);
            copied.localPosition = source.localPosition;
            copied.localRotation = source.localRotation;
            copied.localScale = source.localScale;
            return copied;
        }

        /// <summary>
        /// Merges the eight corners of each enabled renderer's local bounds, in the fermenter's
        /// local space, skipping the sign's own meshes. Fails when nothing is found or the narrower
        /// horizontal side is under 0.2.
        /// </summary>
        private bool TryGetBarrelBounds(out Bounds barrel)
        {
            barrel = default;
            var found = false;
            foreach (var mesh in GetComponentsInChildren<MeshRenderer>())
            {
                if (!mesh.enabled || mesh.transform.IsChildOf(sign!.transform))
                {
                    continue;
                }
                var source = mesh.localBounds;
                var meshToLocal = transform.worldToLocalMatrix * mesh.localToWorldMatrix;
                // Bits 0, 1 and 2 of corner choose min or max for x, y and z; corner 5 (binary
                // 101) is (max.x, min.y, max.z).
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = meshToLocal.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? source.min.x : source.max.x,
                        (corner & 2) == 0 ? source.min.y : source.max.y,
                        (corner & 4) == 0 ? source.min.z : source.max.z));
                    if (!found)
                    {
                        barrel = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        barrel.Encapsulate(point);
                    }
                }
            }
            return found && Mathf.Min(barrel.size.x, barrel.size.z) >= .2F;
        }

        /// <summary>
        /// Aims at 65% of the barrel's height. A ray from 0.5 units beyond the first estimate
        /// toward the center takes the nearest solid collider hit; with no hit, the estimate
        /// stands.
        /// </summary>
        private Vector3 FindFrontSurface(Bounds barrel, Vector3 front)
        {
            var center = barrel.center;
            center.y = Mathf.Lerp(barrel.min.y, barrel.max.y, .65F);
            // The estimate is where the facing ray meets the ellipse spanned by the horizontal
            // extents: facing +z with a z extent of 0.5 gives 1 / (0, 2).magnitude = 0.5.
            var startDistance = 1F / new Vector2(
                front.x / barrel.extents.x,
                front.z / barrel.extents.z).magnitude;
            var point = center + front * startDistance;
            var outside = transform.TransformPoint(center + front * (startDistance + .5F));
            var inside = transform.TransformPoint(center);
            var ray = new Ray(outside, (inside - outside).normalized);
            var distance = Vector3.Distance(outside, inside);

            // Each closer hit shortens the search distance, so the nearest surface wins; disabled
            // colliders and triggers are ignored.
            foreach (var collider in GetComponentsInChildren<Collider>())
            {
                if (collider.enabled && !collider.isTrigger
                    && collider.Raycast(ray, out var hit, distance) && hit.distance < distance)
                {
                    distance = hit.distance;
                    point = transform.InverseTransformPoint(hit.point);
                }
            }
            return point;
        }

        /// <summary>
        /// Copies mesh filters and enabled renderers into new GameObjects, sharing meshes and
        /// materials and skipping inactive children. Branches that copy no renderer are destroyed,
        /// and the result tells whether anything was copied.
        /// </summary>
        private static bool CopyVisuals(Transform source, Transform destination)
        {
            var copiedRenderer = false;
            var filter = source.GetComponent<MeshFilter>();
            var renderer = source.GetComponent<MeshRenderer>();
            if (filter && filter.sharedMesh && renderer && renderer.enabled)
            {
                // Share immutable meshes and renderer materials.
                destination.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                destination.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                copiedRenderer = true;
            }

            foreach (Transform child in source)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                var copy = new GameObject(child.name).transform;
                copy.SetParent(destination, false);
                copy.localPosition = child.localPosition;
                copy.localRotation = child.localRotation;
                copy.localScale = child.localScale;
                if (CopyVisuals(child, copy))
                {
                    copiedRenderer = true;
                }
                else
                {
                    Destroy(copy.gameObject);
                }
            }
            return copiedRenderer;
        }
    }
}
