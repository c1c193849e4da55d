/*
 * Patches the inventory add-on and the game's equip methods so that the treasure-finding trinket
 * is never equipped by the add-on's own routines, while equips the player starts still go through.
 * BeginAutomatic and EndAutomatic wrap the add-on's reconcile routines in a shared counter, and
 * the equip prefixes read that counter to tell automatic equips from player ones. The unequip
 * postfixes record the trinket in pendingMove. CheckEquipment then runs on a throttled player
 * update: it clears stale equip references, removes the trinket's status effect when none is worn,
 * and moves the queued item to a free slot. Install must succeed before any patch runs, because
 * every delegate and field ref is resolved there.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GarleNia
{
    internal sealed class WishboneFix
    {
        private const string PatchId = "com.selmelor.garlenia.wishbone";

        /// <summary>
        /// These field refs and delegates reach into the game and the add-on. Install fills them
        /// all, and the patches and CheckEquipment call them without null checks.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> mainUtility;
        private static AccessTools.FieldRef<ItemDrop.ItemData> extraUtility;
        private static Func<Player, ItemDrop.ItemData> getExtraUtility;
        private static Func<Inventory, Vector2i, int> slotIndex;
        private static Func<Inventory, bool, Vector2i> emptyNormal;
        private static Action<Inventory> notifyInventory;
        private static AccessTools.FieldRef<InventoryGui, GameObject> dragObject;
        private static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> dragItem;
        /// <summary>
        /// Nesting depth of the add-on's reconcile routines. Nonzero means an equip happening now
        /// was started by them. A counter rather than a flag stays correct if one routine runs
        /// inside the other.
        /// </summary>
        private static int automaticEquip;
        /// <summary>
        /// Unscaled-time deadline for the next full pass of CheckEquipment.
        /// </summary>
        private static float nextCheck;
        /// <summary>
        /// Last local player seen. When it changes, pendingMove and the throttle are reset so that
        /// no state carries over to a new player object.
        /// </summary>
        private static Player previousPlayer;
        /// <summary>
        /// Trinket waiting to be moved out of its equipment slot. The unequip postfixes set it, and
        /// CheckEquipment clears it once the move is done or no longer applies.
        /// </summary>
        private static ItemDrop.ItemData pendingMove;

        internal static Harmony Install(ManualLogSource logger)
        {
            Harmony harmony = new(PatchId);
            // A missing type, field or method throws inside this block, so the fix is applied
            // all-or-nothing.
            try
            {
                var type = AccessTools.TypeByName("SolvaVik.QoL.StandaloneInventory")
                           ?? throw new TypeLoadException("SolvaVik QoL equipment routines");
                mainUtility = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
                extraUtility = AccessTools.StaticFieldRefAccess<ItemDrop.ItemData>(AccessTools.Field(type, "extraUtilityEquipped"));
                getExtraUtility = Bind<Func<Player, ItemDrop.ItemData>>(type, "GetExtraUtility");
                slotIndex = Bind<Func<Inventory, Vector2i, int>>(type, "SlotIndexForPosition");
                emptyNormal = Bind<Func<Inventory, bool, Vector2i>>(type, "FindEmptyNormal");
                notifyInventory = Bind<Action<Inventory>>(type, "NotifyInventory");
                dragObject = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
                dragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

                // The prefix increments the counter and the finalizer decrements it. A finalizer
                // runs even when the routine throws, so the counter cannot stay raised after an
                // exception.
                harmony.Patch(Require(type, "ReconcileAll"),
                    new HarmonyMethod(typeof(WishboneFix), nameof(BeginAutomatic)),
                    finalizer: new HarmonyMethod(typeof(WishboneFix), nameof(EndAutomatic)));
                harmony.Patch(Require(type, "EnsureDedicatedSlotEquipment"),
                    new HarmonyMethod(typeof(WishboneFix), nameof(BeginAutomatic)),
                    finalizer: new HarmonyMethod(typeof(WishboneFix), nameof(EndAutomatic)));
                harmony.Patch(Require(type, "TryAutoEquipAddedItem"),
                    new HarmonyMethod(typeof(WishboneFix), nameof(PickupPrefix)));
                harmony.Patch(Require(type, "EquipExtraUtility"),
                    new HarmonyMethod(typeof(WishboneFix), nameof(ExtraEquipPrefix)));
                harmony.Patch(Require(type, "TryHandleExtraUtilityUnequip"),
                    new HarmonyMethod(typeof(WishboneFix), nameof(ExtraUnequipPrefix)),
                    new HarmonyMethod(typeof(WishboneFix), nameof(ExtraUnequipPostfix)));
                // Priority.First places this prefix ahead of other patches' prefixes on EquipItem.
                harmony.Patch(Require(typeof(Humanoid), nameof(Humanoid.EquipItem)),
                    new HarmonyMethod(typeof(WishboneFix), nameof(EquipPrefix)) { priority = Priority.First });
                harmony.Patch(Require(typeof(Humanoid), nameof(Humanoid.UnequipItem)),
                    new HarmonyMethod(typeof(WishboneFix), nameof(UnequipPrefix)),
                    new HarmonyMethod(typeof(WishboneFix), nameof(UnequipPostfix)));
                harmony.Patch(Require(typeof(Player), nameof(Player.Update)),
                    postfix: new HarmonyMethod(typeof(WishboneFix), nameof(CheckEquipment)));

                logger.LogInfo("Wishbone equip and lingering-effect fixes active.");
                return harmony;
            }
            catch (Exception problem)
            {
                // Removes any patches applied before the failure, and returns null so the caller
                // can tell that setup did not complete.
                harmony.UnpatchSelf();
                logger.LogError($"Wishbone fix setup failed: {problem}");
                return null;
            }
        }

        private static MethodInfo Require(Type type, string method)
        {
            return AccessTools.Method(type, method)
                   ?? throw new MissingMethodException(type.FullName, method);
        }

        private static T Bind<T>(Type type, string method) where T : Delegate
        {
            return AccessTools.MethodDelegate<T>(Require(type, method));
        }

        private static bool IsWishbone(ItemDrop.ItemData item)
        {
            // Matches by the shared name token or else by the drop prefab name. The (bool) cast
            // uses Unity's object test, so a null or destroyed prefab counts as false, and a null
            // item yields false.
            return item?.m_shared?.m_name == "$item_wishbone"
                   || (bool)item?.m_dropPrefab && item.m_dropPrefab.name == "Wishbone";
        }

        private static void BeginAutomatic()
        {
            automaticEquip++;
        }

        private static void EndAutomatic()
        {
            automaticEquip--;
        }

        /// <summary>
        /// Harmony passes the add-on method's second argument as __1. For the trinket, the original
        /// is skipped and false is reported.
        /// </summary>
        private static bool PickupPrefix(ItemDrop.ItemData __1, ref bool __result)
        {
            if (!IsWishbone(__1))
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static bool EquipPrefix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            // Only an automatic equip by the local player of a trinket that is not yet equipped is
            // blocked. Player-started equips, and equips of a trinket already worn, pass through.
            if (__instance != Player.m_localPlayer || !IsWishbone(__0)
                || automaticEquip == 0 || __0.m_equipped)
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static bool ExtraEquipPrefix(Player __0, ItemDrop.ItemData __1)
        {
            if (__0 != Player.m_localPlayer || !IsWishbone(__1))
            {
                return true;
            }

            // For the trinket, the extra-slot equip runs only if the item is still held and either
            // no reconcile routine is active or the item is already equipped. For example, with
            // automaticEquip at 1 and m_equipped false, this returns false and skips the original.
            return __0.GetInventory().ContainsItem(__1)
                   && (automaticEquip == 0 || __1.m_equipped);
        }

        private static bool ExtraUnequipPrefix(Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            // When the trinket sits in the main utility slot, the extra-slot unequip is skipped
            // with a false result, and the unequip is left to Humanoid.UnequipItem, whose patches
            // queue the move.
            if (__0 != Player.m_localPlayer || !IsWishbone(__1) || mainUtility(__0) != __1)
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static void ExtraUnequipPostfix(Humanoid __0, ItemDrop.ItemData __1, bool __result)
        {
            // Only a successful extra-slot unequip queues the move.
            if (__result && __0 == Player.m_localPlayer && IsWishbone(__1))
            {
                pendingMove = __1;
            }
        }

        private static void UnequipPrefix(Humanoid __instance, ItemDrop.ItemData __0, out bool __state)
        {
            // The check is made before the original runs and reaches the postfix through __state.
            __state = __instance == Player.m_localPlayer && IsWishbone(__0);
        }

        private static void UnequipPostfix(ItemDrop.ItemData __0, bool __state)
        {
            if (__state)
            {
                pendingMove = __0;
            }
        }

        private static void CheckEquipment(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            if (previousPlayer != __instance)
            {
                previousPlayer = __instance;
                pendingMove = null;
                nextCheck = 0f;
            }
            // Limits work to one pass every 0.2 seconds of unscaled time, which is unaffected by
            // the game's time scale.
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            nextCheck = Time.unscaledTime + 0.2f;

            Inventory inventory = __instance.GetInventory();
            if (inventory == null)
            {
                return;
            }
            ItemDrop.ItemData mainItem = mainUtility(__instance);
            // A trinket still referenced as equipped but no longer in the inventory is unequipped
            // from the main slot. In the extra slot, its reference and equipped flag are cleared
            // directly.
            if (IsWishbone(mainItem) && !inventory.ContainsItem(mainItem))
            {
                __instance.UnequipItem(mainItem, false);
            }
            ItemDrop.ItemData extra = extraUtility();
            if (IsWishbone(extra) && !inventory.ContainsItem(extra))
            {
                extra.m_equipped = false;
                extraUtility() = null;
            }

            ItemDrop.ItemData currentMain = mainUtility(__instance);
            ItemDrop.ItemData currentExtra = getExtraUtility(__instance);
            // The effect is left alone only while a trinket in either slot is both equipped and
            // still held.
            bool active = (IsWishbone(currentMain) && currentMain.m_equipped && inventory.ContainsItem(currentMain))
                          || (IsWishbone(currentExtra) && currentExtra.m_equipped
                              && inventory.ContainsItem(currentExtra));
            if (!active && ObjectDB.instance)
            {
                // The status effect is read from the item prefab, not from a worn item, so it can
                // be found even when nothing is equipped. Removal goes by name hash.
                GameObject prefab = ObjectDB.instance.GetItemPrefab("Wishbone");
                StatusEffect effect = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_equipStatusEffect : null;
                if (effect)
                {
                    int statusHash = effect.NameHash();
                    SEMan manager = __instance.GetSEMan();
                    if (manager != null && manager.HaveStatusEffect(statusHash))
                    {
                        manager.RemoveStatusEffect(statusHash, true);
                    }
                }
            }

            ItemDrop.ItemData item = pendingMove;
            if (item == null)
            {
                return;
            }
            // Drops the pending move if the item was re-equipped, has left the inventory, or
            // SlotIndexForPosition gives a negative index for its position.
            if (item.m_equipped || !inventory.ContainsItem(item) || slotIndex(inventory, item.m_gridPos) < 0)
            {
                pendingMove = null;
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            // While the player is dragging this item, the move waits and is retried on a later
            // pass.
            if (gui && dragObject(gui) && dragItem(gui) == item)
            {
                return;
            }
            // If no free slot is found (x negative), pendingMove stays set, so the move is retried
            // every pass.
            Vector2i destination = emptyNormal(inventory, true);
            if (destination.x < 0)
            {
                return;
            }
            pendingMove = null;
            // Only the item's grid position changes, and the add-on is then notified of the
            // inventory change.
            item.m_gridPos = destination;
            notifyInventory(inventory);
        }
    }
}
