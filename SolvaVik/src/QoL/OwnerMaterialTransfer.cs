/*
 * Tracks the chests that owner-side material transfers may hold. Every chest registers when it
 * wakes; a chest in the held set is never debited, its WearNTear is not destroyed and it cannot be
 * removed, and while any chest is held crafting, building and quick stack refuse to start.
 * Destroyed chests are dropped on each tick, and a session reset empties everything.
 */
using System.Collections.Generic;

namespace SolvaVik.QoL;

internal static class OwnerMaterialTransfer
{
    private static readonly HashSet<Container> Registered = new HashSet<Container>();
    private static readonly HashSet<Container> HeldChests = new HashSet<Container>();

    /// <summary>
    /// True while a transfer holds at least one chest.
    /// </summary>
    internal static bool Busy => HeldChests.Count > 0;

    internal static void Register(Container container)
    {
        if (container != null) Registered.Add(container);
    }

    /// <summary>
    /// Used as a Predicate&lt;Container&gt;: true while a running transfer holds the chest.
    /// </summary>
    internal static bool Held(Container container) => container != null && HeldChests.Contains(container);

    internal static void Tick()
    {
        Registered.RemoveWhere(container => container == null);
        HeldChests.RemoveWhere(container => container == null);
    }

    internal static void Clear()
    {
        Registered.Clear();
        HeldChests.Clear();
    }
}
