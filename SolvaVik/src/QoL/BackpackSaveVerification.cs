/*
 * Compares serialized inventories and decodes saved backpack stacks. Matches accepts identical
 * bytes. It also accepts arrays of equal length and header where each stack's leading quality int
 * differs only by the allowed rounding and all other item bytes agree. Read decodes the same
 * format directly and checks item count, prefabs, slot positions and quantities. It also widens
 * the caller's grid to cover every stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SolvaVik.QoL;

// Valheim's Inventory.Load can canonicalize Valheim's own quality encoding on its very first save.
// Accept only that first-save float/100 canonical form; any exact-byte hit remains authoritative.
internal static class BackpackSaveComparison {
  internal const int CurrentFormat = 110;
  private const int HeaderSize = 6;

  internal static bool Matches(byte[] expected, byte[] actual) {
    if (expected.Length != actual.Length)
      return false;
    if (expected.AsSpan().SequenceEqual(actual))
      return true;
    // The header is the format int plus the ushort stack count, six bytes, and must be identical.
    if (expected.Length < HeaderSize || !expected.AsSpan(0, HeaderSize).SequenceEqual(actual.AsSpan(0, HeaderSize)))
      return false;

    // Walk the expected package record by record and require every remaining item byte to match.
    ZPackage expectedPackage = new(expected);
    if (expectedPackage.ReadInt() != CurrentFormat)
      return false;
    int stackCount = expectedPackage.ReadUShort();
    for (int i = 0; i < stackCount; i++) {
      // Reading the actual quality at the same offset works because the lengths are equal and
      // every earlier item byte already matched, keeping records aligned.
      int recordStart = expectedPackage.GetPos();
      int expectedQuality = expectedPackage.ReadInt();
      int actualQuality = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(actual.AsSpan(recordStart, 4));
      if (actualQuality != expectedQuality) {
        // A differing quality passes only if it is non-negative, off by at most one, and equal to
        // the expected value after the float scaling; the long cast keeps the subtraction from
        // overflowing.
        if (expectedQuality < 0 || Math.Abs((long)actualQuality - expectedQuality) > 1 ||
            actualQuality != (int)(expectedQuality * 0.01f * 100f))
          return false;
      }
      // Rewinding lets ItemDrop.ItemData.Load parse the whole record so its length is known; the
      // four quality bytes are then excluded from the byte check.
      expectedPackage.SetPos(recordStart);
      int itemId = ItemDrop.ItemData.Load(expectedPackage, (Version.Item)CurrentFormat).Item1;
      int itemStart = recordStart + sizeof(int);
      int itemBytes = expectedPackage.GetPos() - itemStart;
      if (itemId == 0 || !expected.AsSpan(itemStart, itemBytes).SequenceEqual(actual.AsSpan(itemStart, itemBytes)))
        return false;
    }
    // Leftover bytes after the last record fail the match.
    return expectedPackage.GetPos() == expected.Length;
  }
}

internal static class BackpackSavedItems {
  internal static List<ItemDrop.ItemData> Read(byte[] data, ref int width, ref int height) {
    ZPackage pkg = new(data);
    int format = pkg.ReadInt();
    if (format != BackpackSaveComparison.CurrentFormat)
      throw new InvalidOperationException("Saved inventory format " + format + " did not round-trip through Valheim's inventory loader.");
    int count = pkg.ReadUShort();
    // The 4096 limit equals the 64 by 64 slot bound checked below.
    if (count > 4096)
      throw new InvalidOperationException("Saved backpack item count exceeds its supported capacity.");
    List<ItemDrop.ItemData> items = new(count);
    HashSet<(int x, int y)> positions = new();
    for (int i = 0; i < count; i++) {
      (int itemId, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, (Version.Item)format);
      // Resolve the recorded prefab and restore its shared item data.
      GameObject prefab = ObjectDB.instance?.GetItemPrefab(itemId);
      ItemDrop.ItemData.SharedData shared = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
      if (shared is null)
        throw new InvalidOperationException("Missing item prefab " + itemId + " at saved stack " + (i + 1) + " of " + count + ".");
      var pos = (item.m_gridPos.x, item.m_gridPos.y);
      // The positions set rejects two stacks saved in one slot.
      if (pos.x < 0 || pos.x >= 64 || pos.y < 0 || pos.y >= 64 || !positions.Add(pos))
        throw new InvalidOperationException("Saved backpack contains an invalid or duplicate slot at " + pos + ".");
      if (item.m_stack <= 0)
        throw new InvalidOperationException("Saved backpack contains an invalid quantity for " + prefab.name + ".");
      // Each item is linked to the resolved prefab and its shared data before it is returned.
      item.m_dropPrefab = prefab;
      item.m_shared = shared;
      items.Add(item);
      // Width 4 with a stack at x=6 becomes width 7; sizes only grow.
      width = Math.Max(width, pos.x + 1);
      height = Math.Max(height, pos.y + 1);
    }
    if (pkg.GetPos() != data.Length)
      throw new InvalidOperationException("Saved backpack has unrecognized trailing data.");
    return items;
  }
}
