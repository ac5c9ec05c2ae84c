/*
 * Records who is delivering a hit while one of Hittable's internal hit methods runs, so code
 * called during that method can read the attacker, item, dive and bonus flags. Each patch's Prefix
 * first lets Smoke & Mirrors cancel a hit on the local player and skip the game's method.
 * Otherwise it fills the context with Set, and its Finalizer clears the context afterwards. The
 * per-hit fields are thread-static, while the mirror flag and the last invisibility time are
 * ordinary shared statics.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    // Who is hitting, and with what, while one of the game's hit methods runs.
    internal static class HitContext
    {
        /// <summary>
        /// Thread-static, so a hit running on one thread never sees another thread's context; the
        /// value is meaningful only between a patch's Prefix and its Finalizer.
        /// </summary>
        [ThreadStatic] internal static PlayerInfo Attacker;
        [ThreadStatic] internal static bool IsDive;
        [ThreadStatic] internal static bool IsBackBlast;
        [ThreadStatic] internal static ItemType Item;
        [ThreadStatic] internal static bool Bonus;
        [ThreadStatic] internal static bool SoftBonus;

        /// <summary>
        /// Set by the first blocked hit and never cleared in this class, so after one block
        /// MirrorBlocks keeps returning false.
        /// </summary>
        internal static bool MirrorUsed;
        /// <summary>
        /// Starts far in the past so that no hit falls inside the 0.3 s window before any
        /// invisibility has been recorded.
        /// </summary>
        internal static float LastInvisibleTime = -100f;

        internal static void Set(PlayerInfo p, ItemType item = ItemType.None, bool dive = false,
            bool backBlast = false, bool bonus = false, bool soft = false)
        {
            Attacker = p;
            Item = item;
            IsDive = dive;
            IsBackBlast = backBlast;
            Bonus = bonus;
            SoftBonus = soft;
        }

        /// <summary>
        /// Calling Set with only null leaves Item as None and every flag false.
        /// </summary>
        internal static void Clear() => Set(null);

        internal static bool IsMyPlayer(Hittable h)
        {
            Entity entity = h != null ? h.AsEntity : null;
            return entity != null && entity.IsPlayer && Fx.IsMe(entity.PlayerInfo);
        }

        // Smoke & Mirrors: the first hit within 0.3s of going invisible misses.
        internal static bool MirrorBlocks(Hittable h)
        {
            if (!Buffs.Has("p_mirrors") || MirrorUsed || !IsMyPlayer(h)) return false;
            // E.g. after going invisible at 10.0 s, a hit at 10.25 s is blocked but one at 10.4 s
            // is not.
            if (Time.time - LastInvisibleTime > 0.3f) return false;
            MirrorUsed = true;
            Plugin.Log.LogInfo("[HoleBuffs] Smoke & Mirrors: the hit missed!");
            return true;
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwingInternal")]
    internal static class Ctx_Swing
    {
        private static bool Prefix(Hittable __instance, PlayerGolfer hitter)
        {
            // Returning false skips the game's hit method; the Finalizer still runs.
            if (HitContext.MirrorBlocks(__instance)) return false;
            HitContext.Set(hitter != null ? hitter.PlayerInfo : null);
            return true;
        }

        /// <summary>
        /// A Finalizer runs whether the original method finished, was skipped or threw, so the
        /// context never outlives the call.
        /// </summary>
        private static void Finalizer() => HitContext.Clear();
    }

    [HarmonyPatch(typeof(Hittable), "HitWithSwingProjectileInternal")]
    internal static class Ctx_Projectile
    {
        private static bool Prefix(Hittable __instance, PlayerGolfer responsiblePlayer)
        {
            if (HitContext.MirrorBlocks(__instance)) return false;
            HitContext.Set(responsiblePlayer != null ? responsiblePlayer.PlayerInfo : null);
            return true;
        }

        private static void Finalizer() => HitContext.Clear();
    }

    [HarmonyPatch(typeof(Hittable), "HitWithDiveInternal")]
    internal static class Ctx_Dive
    {
        private static bool Prefix(Hittable __instance, PlayerMovement hitter)
        {
            if (HitContext.MirrorBlocks(__instance)) return false;
            // The third argument marks this context as a dive hit.
            HitContext.Set(hitter != null ? hitter.PlayerInfo : null, ItemType.None, true);
            return true;
        }

        private static void Finalizer() => HitContext.Clear();
    }

    [HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
    internal static class Ctx_Item
    {
        private static bool Prefix(Hittable __instance, ItemType itemType, ItemUseId itemUseId, PlayerInventory itemUser)
        {
            PlayerInfo user = itemUser != null ? itemUser.PlayerInfo : null;
            bool bonus = Fx.IsBonus(itemUseId);
            // A bonus use never hits its own user.
            if (bonus && user != null && HitContext.IsMyPlayer(__instance) && Fx.IsMe(user)) return false;
            if (HitContext.MirrorBlocks(__instance)) return false;
            // Both bonus flags are derived from the item use id.
            HitContext.Set(user, itemType, false, false, bonus, Fx.IsSoftBonus(itemUseId));
            return true;
        }

        private static void Finalizer() => HitContext.Clear();
    }
}
