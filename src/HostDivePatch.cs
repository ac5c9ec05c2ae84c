/*
 * Harmony postfix on the server's dive-hit command: when a diver holding the "p_pickpocket" card
 * hits another player, one random filled slot moves from the victim's inventory into the diver's.
 * A set of "robber>victim" netId keys limits this to once per pair each hole, and
 * CourseEffects.ResetHole clears it through ResetHole. The item is added to the robber before it
 * is removed from the victim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;

namespace HoleBuffs;

[HarmonyPatch(typeof(Hittable), "UserCode_CmdHitWithDive__Vector3__PlayerMovement__NetworkConnectionToClient")]
internal static class HostDivePatch
{
    private static readonly MethodInfo removeItemAt = AccessTools.Method(
        typeof(PlayerInventory), "RemoveItemAt", new[] { typeof(int), typeof(bool), typeof(bool) });

    /// <summary>At most once per robber and victim a hole.</summary>
    private static readonly HashSet<string> robbedThisHole = new();

    private static readonly System.Random rng = new();

    public static void ResetHole() => robbedThisHole.Clear();

    private static void Postfix(Hittable __instance, PlayerMovement hitter)
    {
        try
        {
            var victimEntity = __instance.AsEntity;
            var robber = hitter != null ? hitter.PlayerInfo : null;
            if (victimEntity == null || !victimEntity.IsPlayer || robber == null) return;
            if (removeItemAt == null) return;

            var loser = victimEntity.PlayerInfo;
            if (loser == null || loser == robber || loser.Inventory == null
                || robber.Inventory == null) return;
            if (BuffSync.StacksFor(robber, "p_pickpocket") <= 0) return;

            // The key has a direction, so A robbing B doesn't stop B from robbing A in the same
            // hole.
            string key = robber.netId + ">" + loser.netId;
            if (robbedThisHole.Contains(key)) return;

            // only filled slots are worth robbing
            var slots = loser.Inventory.slots;
            var filled = Enumerable.Range(0, slots.Count)
                .Where(i => slots[i].itemType != ItemType.None).ToList();
            if (filled.Count == 0) return;

            // With slots [None, X, None, Y], filled is [1, 3] and one of those two indexes is
            // picked at random.
            int index = filled[rng.Next(filled.Count)];
            var item = slots[index];

            // Adding first means a full bag leaves both inventories as they were and leaves the
            // pair's key unused, so a later dive can try again.
            if (!robber.Inventory.ServerTryAddItem(item.itemType, item.remainingUses))
                return;                  // robber's bag is full; nothing moves

            removeItemAt.Invoke(loser.Inventory, new object[] { index, false, false });
            robbedThisHole.Add(key);

            Plugin.Log.LogInfo("[HoleBuffs] Pickpocket: "
                + robber.PlayerId?.PlayerName + " stole " + item.itemType
                + " from " + loser.PlayerId?.PlayerName);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Pickpocket failed: " + e);
        }
    }
}
