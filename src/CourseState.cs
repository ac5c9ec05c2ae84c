using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>
    /// Per-course and per-hole bookkeeping for buffs that aren't simple "multiply something by a number".
    /// </summary>
    static class CourseState
    {
        public static int         Knockouts;         // knockouts i have scored this course (Momentum)
        public static int         HolesFinished;     // holes i have finished this course (Momentum)
        public static bool        UnbreakableUsed;   // this hole
        /// <summary>
        /// Keyed by inventory, so each inventory gets at most one free item use per hole. ResetHole
        /// clears it.
        /// </summary>
        static readonly HashSet<PlayerInventory> freeItemUsed = new();   // this hole
        static readonly System.Random rng = new();

        /// <summary>
        /// Each knockout and each finished hole adds 5%. For example, 3 knockouts and 2 holes give
        /// 1 + 0.05 × 5 = 1.25. Without the buff this is always 1.
        /// </summary>
        public static float MomentumMult => Buffs.Has("momentum") ? 1f + 0.05f * (Knockouts + HolesFinished) : 1f;

        public static void ResetCourse()
        {
            Knockouts      = 0;
            HolesFinished  = 0;
            // A new course also starts a new hole, so the per-hole flags are cleared as well.
            ResetHole();
        }

        public static void ResetHole()
        {
            UnbreakableUsed = false;
            freeItemUsed.Clear();
        }

        /// <summary>
        /// True only the first time for a given inventory this hole. Later calls return false until
        /// ResetHole.
        /// </summary>
        public static bool HostClaimFreeItemUse(PlayerInventory inv) => freeItemUsed.Add(inv);

        public static void OnHoleEnded()
        {
            if (!Buffs.Has("momentum")) return;
            try
            {
                // Only a Finished resolution counts. If the state lookup throws, the exception is
                // swallowed and the tally stays unchanged.
                if (CourseManager.GetLocalPlayerState().matchResolution == PlayerMatchResolution.Finished) HolesFinished++;
            }
            catch { }
        }

        /// <summary>
        /// Starting-items buffs: grant items at the start of every hole.
        /// </summary>
        public static void HostGrantStartItems()
        {
            // Only the host grants items, so they are never handed out twice.
            if (!Settings.IsHost) return;
            var allTypes = System.Enum.GetValues(typeof(ItemType))
                .Cast<ItemType>()
                .Where(t => t != ItemType.None)
                .ToList();

            // Iterates a snapshot, so changes to the dictionary while items are given can't break
            // the loop.
            foreach (var player in PlayerInfo.playerInfoPerPlayerGuid.Values.ToList())
            {
                if (player == null || player.Inventory == null) continue;
                // Pocketcart and supply are checked separately, so a player with both gets two
                // items.
                if (BuffSync.StacksFor(player, "pocketcart") > 0)
                    Give(player, ItemType.RewindFunnel);
                if (BuffSync.StacksFor(player, "supply") > 0)
                {
                    // The random pick is made only among items allowed for this player. If none
                    // are allowed, supply gives nothing.
                    var allowed = allTypes.Where(t => ItemOdds.IsAllowed(player, t)).ToList();
                    if (allowed.Count > 0)
                        Give(player, allowed[rng.Next(allowed.Count)]);
                }
            }
        }

        static void Give(PlayerInfo player, ItemType item)
        {
            // Errors are caught per item, so one failed grant doesn't stop the remaining players
            // or items.
            try
            {
                // Falls back to a single use when the item data can't be found. Otherwise the item
                // comes with its full MaxUses.
                int count = 1;
                ItemData data = null;
                if (GameManager.AllItems != null && GameManager.AllItems.TryGetItemData(item, ref data) && data != null)
                    count = data.MaxUses;
                // A full inventory is only logged. The item is not retried or queued.
                bool added = player.Inventory.ServerTryAddItem(item, count);
                Plugin.Log.LogInfo($"[HoleBuffs] Start-of-hole item {item} for {player.PlayerId?.PlayerName}: {(added ? "given" : "inventory full")}");
            }
            catch (Exception e) { Plugin.Log.LogError($"[HoleBuffs] Couldn't give start item: {e}"); }
        }
    }

    /// <summary>
    /// Marks speed boosts granted while the coffee drink effect runs as coming from coffee.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.InformDrankCoffee))]
    static class CoffeeScopePatch
    {
        static void Prefix() => SpeedBoost.FromCoffee = true;
        /// <summary>
        /// A finalizer runs even if the original throws, so the flag can't stay set.
        /// </summary>
        static void Finalizer() => SpeedBoost.FromCoffee = false;
    }

    /// <summary>
    /// The knockout RPC: marks speed boosts granted while it runs as coming from a knockout.
    /// Also tallies a Momentum knockout for the local player.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "UserCode_RpcInformKnockedOutOtherPlayer__PlayerInfo__Boolean")]
    static class KnockoutRewardPatch
    {
        static void Prefix(PlayerMovement __instance, PlayerInfo knockedOutPlayer)
        {
            // Set before the original runs so speed boosts granted inside it see the flag. The
            // finalizer clears it.
            SpeedBoost.FromKnockout = true;

            // Only knockouts the local player scores count, and only with a known victim.
            if (__instance.isLocalPlayer && knockedOutPlayer != null && Buffs.Has("momentum"))
                CourseState.Knockouts++;
        }
        static void Finalizer() => SpeedBoost.FromKnockout = false;
    }

    /// <summary>
    /// Scales the local player's swing charge rate, and lets Sweet Spot hold the meter at full power a little longer
    /// </summary>
    [HarmonyPatch(typeof(PlayerGolfer), nameof(PlayerGolfer.UpdateSwingNormalizedPower))]
    static class SwingMeterPatch
    {
        static readonly FieldInfo timestamp = AccessTools.Field(typeof(PlayerGolfer), "swingPowerTimestamp");
        internal static float sweetHeld;     // seconds the peak has been held this swing: capped at SweetExtra
        const float SweetExtra = 0.3f;

        static void Prefix(PlayerGolfer __instance, bool forSwingRelease)
        {
            if (forSwingRelease || !__instance.isLocalPlayer || !__instance.IsChargingSwing) return;
            float mult = Buffs.ChargeSpeedMult;
            bool sweet = Buffs.Has("sweet");
            if (mult == 1f && !sweet) return;
            double stamp = (double)timestamp.GetValue(__instance);
            double elapsed = Time.timeAsDouble - stamp;
            float full = GameManager.GolfSettings.ChargeTimeForRegularFullCharge;
            float dt = Time.deltaTime;
            if (elapsed < full && mult > 1f)
                stamp -= dt * (mult - 1f);          // charge rate × mult: the meter reaches 100% sooner
            else if (elapsed >= full && sweet && sweetHeld < SweetExtra)
            {
                // Moving the start forward by dt keeps elapsed constant, which freezes the meter.
                // At most SweetExtra (0.3 s) per swing.
                stamp += dt;        // hold at the peak, then the overcharge fall resumes
                sweetHeld += dt;
            }
            timestamp.SetValue(__instance, stamp);
        }
    }

    [HarmonyPatch(typeof(PlayerGolfer), nameof(PlayerGolfer.TryStartChargingSwing))]
    static class SwingStartPatch
    {
        /// <summary>
        /// Resets the sweet-spot hold only when charging actually began.
        /// </summary>
        static void Postfix(bool __result) { if (__result) SwingMeterPatch.sweetHeld = 0f; }
    }

    /// <summary>
    /// Unbreakable: once per hole, a knockout attempt on the local player fails outright and the knockout-blocked effect plays.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryKnockOut))]
    static class UnbreakablePatch
    {
        // plays the knockout-blocked effect
        static readonly MethodInfo blockedFx = AccessTools.Method(typeof(PlayerMovement), "PlayKnockoutBlockedEffectForAllClients");

        static bool Prefix(PlayerMovement __instance, ref bool __result)
        {
            if (!__instance.isLocalPlayer || !Buffs.Has("unbreak")) return true;
            // One block per hole. ResetHole re-arms it.
            if (CourseState.UnbreakableUsed) return true;
            if (__instance.IsKnockedOutOrRecovering || __instance.KnockoutImmunityStatus.hasImmunity) return true;   // would have failed anyway; don't waste the charge
            CourseState.UnbreakableUsed = true;
            // With __result false and the original skipped, the knockout attempt fails.
            __result = false;
            Plugin.Log.LogInfo("[HoleBuffs] Unbreakable blocked a knockout!");
            try
            {
                // A failure to play the effect is swallowed and doesn't undo the block.
                if (blockedFx != null)
                {
                    var type = blockedFx.GetParameters()[0].ParameterType;
                    blockedFx.Invoke(__instance, new object[] { System.Enum.ToObject(type, 0) });
                }
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Knockout bonus: Bully (+1) and Bounty Hunter (+3 on the lead's knockout), added on top of the base point.
    /// Prefix captures the current lead guid; after the original runs, knockoutCounted tells us whether the base point
    /// was actually granted, so we never pay a bonus on its own.
    /// </summary>
    [HarmonyPatch(typeof(CourseManager), "InformPlayerKnockedOutInternal")]
    static class KnockoutPointsPatch
    {
        static void Prefix(out ulong __state)
        {
            // 0 stands for "no lead known", and bounty is then never paid.
            __state = 0;
            try { __state = CourseManager.GetFirstPlaceState().playerGuid; } catch { }
        }
        static void Postfix(PlayerMovement knockedOutPlayer, PlayerInfo responsiblePlayer, ref bool knockoutCounted, ulong __state)
        {
            if (!knockoutCounted || responsiblePlayer == null || knockedOutPlayer == null) return;
            int bonus = 0;
            if (BuffSync.StacksFor(responsiblePlayer, "bully") > 0) bonus++;
            var victim = knockedOutPlayer.PlayerInfo;
            // Compared with the lead captured before this knockout's points were applied. Bully
            // plus bounty gives +4.
            if (BuffSync.StacksFor(responsiblePlayer, "bounty") > 0 && victim != null && __state != 0 && victim.PlayerId.Guid == __state) bonus += 3;
            if (bonus > 0) AddPoints(responsiblePlayer, bonus);
        }

        static void AddPoints(PlayerInfo player, int points)
        {
            // server-side: mutate the SyncList so the score change and its popup replicate, exactly like base knockout points
            var states = CourseManager.PlayerStates;
            ulong guid = player.PlayerId.Guid;
            for (int i = 0; i < states.Count; i++)
            {
                var s = states[i];
                if (s.playerGuid != guid) continue;
                s.matchScore  += points;
                s.courseScore += points;
                // Writing the element back through the indexer is what makes the SyncList
                // replicate the change.
                states[i] = s;
                player.RpcPopUp(PlayerTextPopupType.PlayerScore, points);
                Plugin.Log.LogInfo($"[HoleBuffs] +{points} knockout bonus for {player.PlayerId.PlayerName}");
                // Only the first matching state is updated. With no match, nothing is added and no
                // popup is shown.
                return;
            }
        }
    }
}
