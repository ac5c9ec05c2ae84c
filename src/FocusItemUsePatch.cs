using System;
using HarmonyLib;
using Mirror;

namespace HoleBuffs
{
    /*
     * Reports each item use by the local player, with the item in that slot and whether the
     * slot is a free one.
     */
    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.DecrementUseFromSlotAt))]
    internal static class FocusItemUsePatch
    {
        /// <summary>
        /// Counts how deep the patched call is nested on this thread, so an inner call made while
        /// an outer one runs is not reported again.
        /// </summary>
        [ThreadStatic] private static int depth;

        static void Prefix(PlayerInventory __instance, int index)
        {
            // Nested calls count as one use
            depth++;
            // The count goes up before any early return, so the finalizer's decrement always has
            // an increment to match.
            if (depth != 1) return;
            if (!__instance.isLocalPlayer) return;

            ItemType item = ItemType.None;
            try { if (index >= 0 && index < __instance.slots.Count) item = __instance.slots[index].itemType; }
            catch { }

            Focus.OnItemUsed(item, ItemLegends.IsFreeSlot(index));
        }

        /// <summary>
        /// A finalizer runs even when the original method throws, so the count cannot drift upward;
        /// the floor at zero guards against a stray decrement.
        /// </summary>
        static void Finalizer() => depth = Math.Max(0, depth - 1);
    }
}
