/*
 * Gives spent item uses back, on the server, to players with refund cards. After the game
 * validates a use, the validate patch looks for the slot whose use count one higher hashes to that
 * use, then rolls the refund chance. A hash that matches no slot yet waits in a per-inventory
 * pending set, which the decrement patch retries after the count drops. A refund raises the slot's
 * remaining uses and has the inventory return the use. ClearPending empties the pending hashes and
 * the free-snack counts together.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace HoleBuffs
{
    // Cards that give an item use back: spare ammo for the guns, a doggy bag for
    // snacks, free midnight snacks, and sleight of hand on top of the rest.
    internal static class LuckyItems
    {
        /// <summary>
        /// Cap on the spare-ammo and doggy-bag chance before sleight of hand is applied.
        /// </summary>
        public const float MaxChance = 0.7f;

        private static readonly Random rng = new Random();

        /// <summary>
        /// Hashes that have been validated but not yet matched to a slot, kept per inventory.
        /// </summary>
        private static readonly Dictionary<PlayerInventory, HashSet<ulong>> pending =
            new Dictionary<PlayerInventory, HashSet<ulong>>();

        /// <summary>
        /// Free midnight-snack uses already given per inventory, compared against the current
        /// c_midnight stacks.
        /// </summary>
        private static readonly Dictionary<PlayerInventory, int> freeSnacks =
            new Dictionary<PlayerInventory, int>();

        public enum Result
        {
            /// <summary>
            /// No slot matches the hash yet, so it should be tried again later.
            /// </summary>
            NotYet = 0,
            Refunded = 1,
            NoLuck = 2,
        }

        private static bool IsSnack(ItemType item) => item == ItemType.Coffee || item == ItemType.JumboBurger;

        public static float ChanceFor(PlayerInfo player, ItemType item)
        {
            float chance = 0f;
            bool gun = item == ItemType.DuelingPistol || item == ItemType.ElephantGun
                || item == ItemType.RocketLauncher;
            // The card's multiplier is used directly as the chance, capped at 0.7.
            if (gun) chance = UnityEngine.Mathf.Min(MaxChance, BuffSync.MultFor(player, "d_spare"));
            else if (IsSnack(item)) chance = UnityEngine.Mathf.Min(MaxChance, BuffSync.MultFor(player, "a_doggy"));
            // Sleight removes 35% of the remaining miss chance for any item: 0.5 becomes 1 − 0.5 ×
            // 0.65 = 0.675, and 0 becomes 0.35.
            if (BuffSync.StacksFor(player, "p_sleight") > 0) chance = 1f - (1f - chance) * 0.65f;
            return chance;
        }

        // Each midnight stack makes one snack use free.
        private static bool TakeFreeSnack(PlayerInventory inv, ItemType item)
        {
            if (!IsSnack(item)) return false;
            int free = BuffSync.StacksFor(inv.PlayerInfo, "c_midnight");
            // An inventory with no entry counts as zero used.
            freeSnacks.TryGetValue(inv, out int used);
            // E.g. two midnight stacks give two free snack uses per inventory until ClearPending
            // runs.
            if (used >= free) return false;
            freeSnacks[inv] = used + 1;
            return true;
        }

        public static bool AnyRefundCards(PlayerInfo player)
            => BuffSync.StacksFor(player, "d_spare") > 0 || BuffSync.StacksFor(player, "a_doggy") > 0
            || BuffSync.StacksFor(player, "p_sleight") > 0 || BuffSync.StacksFor(player, "c_midnight") > 0;

        // Finds the slot whose last spent use matches the hash and rolls for it.
        public static Result TryRefund(PlayerInventory inv, ulong hash)
        {
            for (int i = 0; i < inv.slots.Count; i++)
            {
                var slot = inv.slots[i];
                if (slot.itemType == ItemType.None) continue;
                // Hashing remainingUses + 1, the count before the spend, identifies the slot that
                // use came from; before the decrement no slot matches.
                if (slot.GetUsageValidationHash(slot.remainingUses + 1) != hash) continue;

                // The free snack is counted before the roll, so a free use skips the random
                // chance.
                bool free = TakeFreeSnack(inv, slot.itemType);
                float chance = ChanceFor(inv.PlayerInfo, slot.itemType);
                // NoLuck is final: the caller drops the hash instead of retrying it.
                if (!free && (chance <= 0f || rng.NextDouble() >= chance)) return Result.NoLuck;

                slot.remainingUses++;
                inv.slots[i] = slot;
                inv.ServerReturnItemUse(hash);
                Plugin.Log.LogInfo($"[HoleBuffs] Lucky! {inv.PlayerInfo?.PlayerId?.PlayerName} kept a use of {slot.itemType}.");
                return Result.Refunded;
            }
            return Result.NotYet;
        }

        public static void AddPending(PlayerInventory inv, ulong hash)
        {
            if (!pending.TryGetValue(inv, out var hashes))
                pending[inv] = hashes = new HashSet<ulong>();
            hashes.Add(hash);
        }

        public static void ProcessPending(PlayerInventory inv)
        {
            if (!pending.TryGetValue(inv, out var hashes) || hashes.Count == 0) return;
            // Drops every hash that got a final result; NotYet hashes stay for the next decrement.
            hashes.RemoveWhere(h => TryRefund(inv, h) != Result.NotYet);
        }

        public static void ClearPending()
        {
            pending.Clear();
            freeSnacks.Clear();
        }
    }

    // A use is validated before its slot's count drops; a hash that matches no
    // slot yet is kept and tried again once the count has dropped.
    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.ServerValidateAndConsumeItemUse))]
    internal static class LuckyValidatePatch
    {
        private static void Postfix(PlayerInventory __instance, ulong itemUseHash, bool __result)
        {
            // Acts only on the server, only for a use the game accepted, and only for a player
            // holding at least one refund card.
            if (!__result || !__instance.isServer || !LuckyItems.AnyRefundCards(__instance.PlayerInfo)) return;
            if (LuckyItems.TryRefund(__instance, itemUseHash) == LuckyItems.Result.NotYet)
                LuckyItems.AddPending(__instance, itemUseHash);
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "DecrementUseFromSlotAt")]
    internal static class LuckyDecrementPatch
    {
        private static void Postfix(PlayerInventory __instance)
        {
            // Runs after the slot count has dropped, which is when pending hashes can first match.
            if (__instance.isServer) LuckyItems.ProcessPending(__instance);
        }
    }
}
