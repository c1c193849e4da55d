/*
 * Gates opening and saving of marked backpack containers on a verified load of their saved item
 * bytes. TryLoad checks the marker, ownership, archive flag and player id, then decodes the saved
 * bytes into a scratch inventory. When the game's loader cannot reproduce those bytes, it falls
 * back to BackpackSavedItems.Read. It then resizes the live inventory and reloads or replaces its
 * contents until they save back to the same bytes. Bags that pass are kept in Ready, which
 * IsWritable requires; the SetInUse patch runs TryLoad on open and Forget on close, and the Save
 * patch refuses saves from bags that are not writable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

// Validates the saved items, dimensions, and ownership before a backpack is opened.
internal static class BackpackOpenSafety {
  /// <summary>
  /// The same three keys are hashed in BackpackTravel, so both classes read the same ZDO entries.
  /// </summary>
  private static readonly int Marker = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack");
  private static readonly int PlayerKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Player");
  private static readonly int Archived = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Archived");
  /// <summary>
  /// Reflection handles to non-public members; if Load, Revision, Loading or Width resolves to
  /// null, TryLoad throws and blocks the open, and a null NotifyChanged blocks it when live
  /// contents must be replaced.
  /// </summary>
  private static readonly MethodInfo Load = AccessTools.DeclaredMethod(typeof(Container), "Load");
  private static readonly FieldInfo Revision = AccessTools.Field(typeof(Container), "m_lastRevision");
  private static readonly FieldInfo Loading = AccessTools.Field(typeof(Container), "m_loading");
  private static readonly MethodInfo NotifyChanged = AccessTools.DeclaredMethod(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
  private static readonly FieldInfo Width = AccessTools.Field(typeof(Inventory), "m_width");
  /// <summary>
  /// Containers that passed TryLoad; entries are removed on close, at the start of every new load
  /// attempt, or by Clear.
  /// </summary>
  private static readonly HashSet<Container> Ready = new();
  /// <summary>
  /// ZDO ids already warned about, so a bag that keeps failing logs one warning until a later load
  /// succeeds and removes its id.
  /// </summary>
  private static readonly HashSet<ZDOID> Reported = new();

  internal static bool IsBackpack(Container bag) => bag != null && bag.GetComponent<ZNetView>() is { } view && view.IsValid() &&
    view.GetZDO().GetBool(Marker);

  internal static void Clear() {
    Ready.Clear();
    Reported.Clear();
  }

  internal static void Forget(Container bag) => Ready.Remove(bag);

  // A verified bag stays writable only while this player owns it and it is not archived.
  internal static bool IsWritable(Container bag) => Ready.Contains(bag) && bag != null &&
    bag.GetComponent<ZNetView>() is { } view && view != null && view.IsValid() && view.IsOwner() && !view.GetZDO().GetBool(Archived) &&
    Player.m_localPlayer != null && view.GetZDO().GetLong(PlayerKey) == Player.m_localPlayer.GetPlayerID();

  /// <summary>
  /// Returns true only when the bag may be opened and written. Width and height start at the larger
  /// of the live grid and the saved size, and grow further when Read finds a stack beyond them; a
  /// live 4x4 grid with a saved stack at x=5 becomes 6 wide.
  /// </summary>
  internal static bool TryLoad(Container bag) {
    if (bag == null || bag.GetInventory() is null)
      return false;
    if (!IsBackpack(bag))
      return false;
    // An already open bag stays usable only while it is still writable for this player.
    if (bag.IsInUse())
      return IsWritable(bag);
    // Write access is withdrawn for the whole check, so any failure leaves the bag unwritable and
    // the Save patch refuses to save it.
    Ready.Remove(bag);
    ZNetView view = bag.GetComponent<ZNetView>();
    ZDO zdo = view.GetZDO();
    if (!view.IsOwner() || zdo.GetBool(Archived) || Player.m_localPlayer == null || zdo.GetLong(PlayerKey) != Player.m_localPlayer.GetPlayerID())
      return false;
    Inventory inventory = bag.GetInventory();
    // A null array means nothing was ever saved; that case is accepted only when the live
    // inventory is empty.
    byte[] savedBytes = zdo.GetByteArray(ZDOVars.s_items);
    try {
      // The slot count defaults to 16 when not stored; saved Container.m_width and m_height values
      // override the sizes derived from it.
      BackpackCapacityRules.GetBackpackInventorySize(zdo.GetInt("RHSQOL_RustyBackpack_Slots", 16), out int definedWidth,
        out int definedHeight);
      int width = Math.Max(inventory.GetWidth(), zdo.GetInt("Container.m_width", definedWidth));
      int height = Math.Max(inventory.GetHeight(), zdo.GetInt("Container.m_height", definedHeight));
      // Sizes above 64 are refused, the same bound Read applies to stack positions.
      if (width <= 0 || height <= 0 || width > 64 || height > 64 || Load is null ||
          Revision is null || Loading is null || Width is null)
        throw new InvalidOperationException("Saved backpack dimensions or load hooks are unavailable.");

      if (savedBytes is not null) {
        // Valheim's own decoder proves its format, counts, and lengths cover every expanded byte.
        Inventory restored = new("Rusty Backpack verification", null, width, height);
        restored.Load(new ZPackage(savedBytes));
        List<ItemDrop.ItemData> parsedItems = null;
        if (!MatchesSavedBytes(restored, savedBytes)) {
          // Read the saved stacks directly and require them to reproduce the saved bytes.
          parsedItems = BackpackSavedItems.Read(savedBytes, ref width, ref height);
          restored.GetAllItems().Clear();
          restored.GetAllItems().AddRange(parsedItems);
          if (!MatchesSavedBytes(restored, savedBytes))
            throw new InvalidOperationException("Saved backpack could not be reconstructed without altering item data.");
        }

        // The live grid is widened before it is compared, so stacks saved beyond the old grid have
        // slots to land in.
        Width.SetValue(inventory, width);
        StandaloneInventory.SetRawHeight(inventory, height);
        bag.m_width = width;
        bag.m_height = height;
        // parsedItems is set only when the game's decoder could not reproduce the bytes, so the
        // live contents are replaced directly instead of reloaded.
        if (!MatchesSavedBytes(inventory, savedBytes) && parsedItems is not null) {
          if (NotifyChanged is null)
            throw new InvalidOperationException("Backpack inventory refresh hook is unavailable.");
          // Replace the live contents with the reconstructed stacks while the container is marked as loading.
          Loading.SetValue(bag, true);
          try {
            inventory.GetAllItems().Clear();
            inventory.GetAllItems().AddRange(parsedItems);
            NotifyChanged.Invoke(inventory, new object[] { false, false });
            // Storing the current revision marks this data as already loaded, the counterpart of
            // the rewind used in the other branch.
            Revision.SetValue(bag, zdo.DataRevision);
          }
          finally { Loading.SetValue(bag, false); }
          Plugin.Instance?.LogBackpackInfo("Restored all " + parsedItems.Count + " saved stacks from backpack " + zdo.m_uid + ".");
        } else if (!MatchesSavedBytes(inventory, savedBytes)) {
          // Rewind the revision so Container.Load reloads the saved data into the widened grid.
          Revision.SetValue(bag, zdo.DataRevision - 1);
          try { Load.Invoke(bag, null); }
          finally { Loading.SetValue(bag, false); }
        }
        // Both the live inventory and the stored bytes must still match the snapshot taken before
        // loading, or the open fails.
        if (!MatchesSavedBytes(inventory, savedBytes) || !(zdo.GetByteArray(ZDOVars.s_items)?.SequenceEqual(savedBytes) ?? false))
          throw new InvalidOperationException("The backpack or its saved data changed during loading.");
      } else if (inventory.NrOfItems() != 0) {
        // A bag with no saved contents should have no live contents.
        throw new InvalidOperationException("The live backpack contains items without a matching save.");
      }

      // Ownership may have changed while loading.
      if (!view.IsOwner())
        return false;
      Ready.Add(bag);
      Reported.Remove(zdo.m_uid);
      return true;
    } catch (Exception ex) {
      // GetBaseException unwraps reflection invocation wrappers, so the logged message is the
      // underlying cause.
      if (Reported.Add(zdo.m_uid))
        Plugin.Instance?.LogWarning("[RHQOL Backpack] Open blocked to preserve bag " + zdo.m_uid + ": " + ex.GetBaseException().Message);
      return false;
    }
  }

  /// <summary>
  /// Serializes the inventory with its own Save and compares through BackpackSaveComparison, which
  /// also accepts the first-save quality form.
  /// </summary>
  private static bool MatchesSavedBytes(Inventory inventory, byte[] expected) {
    ZPackage actualPackage = new();
    inventory.Save(actualPackage);
    return BackpackSaveComparison.Matches(expected, actualPackage.GetArray());
  }
}

// A backpack is saved only while it is writable for this player.
[HarmonyPatch(typeof(Container), "Save")]
internal static class BackpackGuardSavePatch {
  /// <summary>
  /// Containers without the backpack marker always save normally.
  /// </summary>
  private static bool Prefix(Container __instance) => !BackpackOpenSafety.IsBackpack(__instance) || BackpackOpenSafety.IsWritable(__instance);
}

// Opening a backpack requires a successful verified load; closing it revokes write access.
[HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
internal static class BackpackGuardUsePatch {
  /// <summary>
  /// __0 is the in-use flag; only opening a backpack is gated, and a false TryLoad cancels the call
  /// so the bag never becomes in use.
  /// </summary>
  private static bool Prefix(Container __instance, bool __0) =>
    !__0 || !BackpackOpenSafety.IsBackpack(__instance) || BackpackOpenSafety.TryLoad(__instance);

  /// <summary>
  /// Runs on every close, including non-backpacks; Forget on a container not in Ready changes
  /// nothing.
  /// </summary>
  private static void Postfix(Container __instance, bool __0) {
    if (!__0)
      BackpackOpenSafety.Forget(__instance);
  }
}
