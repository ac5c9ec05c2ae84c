using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs
{
    /*
     * Small helpers shared by the effects.
     */
    internal static class Fx
    {
        private static readonly System.Random rng = new System.Random();
        /// <summary>
        /// Time.time is never negative, so -1 keeps the coffee effect off until it is set.
        /// </summary>
        public static float CoffeeUntil = -1f;

        /*
         * Bonus effects carry their own use index, so they never collide with an item's real
         * uses and can be told apart from them.
         */
        public const int BonusUseIndex = 295968;
        public const int SoftBonusUseIndex = 295969;

        /*
         * Cooldowns keyed by effect name and the two players involved.
         */
        private static readonly Dictionary<string, float> lastUse = new Dictionary<string, float>();

        public static PlayerInfo Me => GameManager.LocalPlayerInfo;
        public static bool IsMe(PlayerInfo p) => p != null && p == GameManager.LocalPlayerInfo;

        public static IEnumerable<PlayerInfo> Players()
        {
            Dictionary<ulong, PlayerInfo> map = PlayerInfo.playerInfoPerPlayerGuid;
            // The list is a snapshot, so callers can loop over it while the map changes.
            return map == null
                ? Enumerable.Empty<PlayerInfo>()
                : map.Values.Where(p => p != null).ToList();
        }

        public static Vector3 Pos(PlayerInfo p) => p.transform.position;

        /// <summary>
        /// Returns null when no player outside the exclusions is within range.
        /// </summary>
        public static PlayerInfo Nearest(Vector3 from, float maxDistance, params PlayerInfo[] exclude)
        {
            return Players()
                .Where(p => !exclude.Contains(p) && Vector3.Distance(Pos(p), from) <= maxDistance)
                .OrderBy(p => Vector3.Distance(Pos(p), from))
                .FirstOrDefault();
        }

        public static PlayerInfo ByGuid(ulong guid)
        {
            return PlayerInfo.playerInfoPerPlayerGuid != null
                && PlayerInfo.playerInfoPerPlayerGuid.TryGetValue(guid, out PlayerInfo p)
                    ? p : null;
        }

        /// <summary>
        /// A chance of 0 or less never hits, and 1 or more always does.
        /// </summary>
        public static bool Roll(float chance) => chance > 0f && rng.NextDouble() < chance;

        /// <summary>
        /// With no owner or player id, the use is attributed to guid 0.
        /// </summary>
        public static ItemUseId BonusId(PlayerInfo owner, ItemType item, bool soft = false) =>
            new ItemUseId(owner != null && owner.PlayerId != null ? owner.PlayerId.Guid : 0UL,
                soft ? SoftBonusUseIndex : BonusUseIndex, item, false);

        public static bool IsBonus(ItemUseId id) =>
            id.useIndex == BonusUseIndex || id.useIndex == SoftBonusUseIndex;
        public static bool IsSoftBonus(ItemUseId id) => id.useIndex == SoftBonusUseIndex;

        public static bool CoffeeActive => Time.time < CoffeeUntil;

        public static bool Ready(string effect, PlayerInfo a, PlayerInfo b, float seconds)
        {
            // The key is ordered, so "proc:12:34" and "proc:34:12" are separate cooldowns. A
            // missing player counts as 0.
            string key = effect + ":" + (a != null ? a.netId : 0u) + ":" + (b != null ? b.netId : 0u);
            float now = Time.time;
            // A successful check records the use, so asking Ready starts the cooldown.
            if (lastUse.TryGetValue(key, out float t) && now - t < seconds) return false;
            lastUse[key] = now;
            return true;
        }

        public static void ClearCooldowns() => lastUse.Clear();

        /// <summary>One cooldown for per-target procs, since several of them ride the same shots.</summary>
        public static bool TargetReady(PlayerInfo owner, PlayerInfo target) =>
            Ready("proc", owner, target, 8f);

        public static void Strike(Vector3 position, PlayerInfo owner)
        {
            // Only the host spawns lightning; on clients this does nothing.
            if (!Settings.IsHost) return;
            try
            {
                ThunderstormManager.ServerCreateLightningStrike(
                    position, null, owner != null ? owner.Inventory : null, BonusId(owner, ItemType.Thunderstorm));
            }
            catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Lightning strike failed: " + e); }
        }

        public static void StrikePlayer(PlayerInfo target, PlayerInfo owner)
        {
            if (target != null) Strike(Pos(target), owner);
        }

        /// <summary>
        /// The rocket's explosion at an arbitrary point, hitting every other player in range
        /// from the local client.
        /// </summary>
        public static void LocalBlast(Vector3 center, float radius, bool soft, string cooldownKey, float cooldown = 8f)
        {
            PlayerInfo owner = Me;
            if (owner == null || owner.Inventory == null) return;
            ItemUseId id = BonusId(owner, ItemType.Rocket, soft);
            foreach (PlayerInfo p in Players())
            {
                if (p == owner) continue;
                Hittable h = p.AsHittable;
                if (h == null) continue;
                // Distance is taken from 0.6 above the player's position, not from the feet.
                Vector3 at = Pos(p) + Vector3.up * 0.6f;
                float d = Vector3.Distance(at, center);
                if (d > radius) continue;
                // Range is checked first, so players out of reach do not use up their cooldown.
                if (!Ready(cooldownKey, owner, p, cooldown)) continue;

                try
                {
                    Transform t = h.transform;
                    h.HitWithItem(ItemType.Rocket, id,
                        t.InverseTransformPoint(at),
                        (at - center).normalized,
                        t.InverseTransformPoint(center),
                        d, owner.Inventory,
                        false, false, true, NetworkTime.time, 0UL);
                }
                catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Blast hit failed: " + e); }
            }
        }

        public static void Vanish(float seconds)
        {
            PlayerInfo me = Me;
            if (me == null || Plugin.Instance == null) return;
            seconds *= Buffs.Mult("p_fade");
            // Each call takes a new token, so only the latest vanish may end the invisibility.
            Plugin.Instance.StartCoroutine(VanishRoutine(me, seconds, ++vanishToken));
        }

        /*
         * Bonus smoke bomb invisibility. Tracks whether the current invisibility is ours, so a
         * real smoke bomb is never cut short by a bonus one ending.
         */
        internal static bool ActivatingBonusSmoke;
        internal static float LastRealSmoke = -100f;
        // A run of strikes would otherwise be a chain of stacking coroutines each clearing the
        // others' effect when their own time came up.
        private static int vanishToken;
        internal static bool ourVanish;

        private static IEnumerator VanishRoutine(PlayerInfo me, float seconds, int token)
        {
            bool already = me.IsSmokeBombInvisibilityActive;
            // With no invisibility active, nothing is ours any more.
            if (!already) ourVanish = false;
            // A run of triggers extends the one vanish already in effect instead of stacking a
            // second smoke bomb state on top of it
            bool real = already && !ourVanish;
            float started = Time.time;
            if (!already)
            {
                try
                {
                    // The flag is raised only for the duration of the activation call, so code it
                    // reaches can tell a bonus from a real smoke bomb. The finally block clears it
                    // even when the call throws.
                    ActivatingBonusSmoke = true;
                    me.LocalPlayerActivateSmokeBomb(BonusId(me, ItemType.Smoke));
                    ourVanish = true;
                }
                catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Vanish failed: " + e); }
                finally { ActivatingBonusSmoke = false; }
            }
            yield return new WaitForSeconds(seconds);

            // A real smoke bomb used from half a second before this vanish began onward is left to
            // run its own course.
            if (real || token != vanishToken || me == null || LastRealSmoke >= started - 0.5f) yield break;
            // Only invisibility this code started is cancelled.
            if (me.IsSmokeBombInvisibilityActive && ourVanish) me.LocalPlayerCancelSmokeBombInvisibility();
            ourVanish = false;
        }

        /// <summary>
        /// Bonus electromagnet shield for the local player.
        /// </summary>
        internal static bool ActivatingBonusShield;
        internal static float LastRealShield = -100f;
        private static int shieldToken;
        internal static bool ourShield;

        public static void Shield(float seconds)
        {
            PlayerInfo me = Me;
            if (me == null || Plugin.Instance == null) return;
            // As with vanish, a newer shield call makes earlier ones skip switching off.
            Plugin.Instance.StartCoroutine(ShieldRoutine(me, seconds, ++shieldToken));
        }

        private static IEnumerator ShieldRoutine(PlayerInfo me, float seconds, int token)
        {
            bool already = me.IsElectromagnetShieldActive;
            // As with vanish, a shield already up is the player's own item unless a bonus call
            // raised it.
            if (!already) ourShield = false;
            bool real = already && !ourShield;
            float started = Time.time;
            if (!already)
            {
                try
                {
                    ActivatingBonusShield = true;
                    me.LocalPlayerActivateElectromagnetShield(BonusId(me, ItemType.Shield));
                    ourShield = true;
                }
                catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Shield failed: " + e); }
                finally { ActivatingBonusShield = false; }
            }
            yield return new WaitForSeconds(seconds);

            // Switching off underneath the player's own item would be wrong, and once a run of
            // strikes has started only the last one may speak, or each end would switch off early
            if (real || token != shieldToken || me == null || LastRealShield > started) yield break;
            if (me.IsElectromagnetShieldActive && ourShield) me.LocalPlayerCancelElectromagnetShield(false);
            ourShield = false;
        }

        /// <summary>
        /// The first method in the type or any of its nested types whose name starts with the prefix.
        /// </summary>
        public static MethodBase FindMethod(Type root, string namePrefix)
        {
            foreach (Type t in AllNested(root))
            {
                // Returns the first declared method with a matching name, searching the root type
                // first and then its nested types depth-first.
                MethodInfo m = AccessTools.GetDeclaredMethods(t).FirstOrDefault(x => x.Name.StartsWith(namePrefix));
                if (m != null) return m;
            }
            return null;
        }

        public static MethodBase FindMoveNext(Type root, string fragment)
        {
            foreach (Type t in AllNested(root))
            {
                if (!t.Name.Contains(fragment)) continue;
                // Finds the MoveNext of the first nested type whose name contains the fragment,
                // such as a type backing an iterator.
                MethodInfo m = AccessTools.Method(t, "MoveNext");
                if (m != null) return m;
            }
            return null;
        }

        private static IEnumerable<Type> AllNested(Type root)
        {
            yield return root;
            foreach (Type child in root.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                foreach (Type t in AllNested(child)) yield return t;
        }

        /// <summary>
        /// Insert a call to <paramref name="scaler"/> after every invocation of a settings
        /// property getter, so the scaler receives the value the getter left on the stack.
        /// </summary>
        public static IEnumerable<CodeInstruction> AfterGetter(
            IEnumerable<CodeInstruction> code, Type settingsType, string property, MethodInfo scaler)
        {
            MethodInfo getter = AccessTools.PropertyGetter(settingsType, property);
            int found = 0;
            foreach (CodeInstruction ci in code)
            {
                // The original instruction is passed on first, so the inserted call takes the
                // getter's result off the stack and leaves its own result in its place. The scaler
                // must accept and return the property's type.
                yield return ci;
                if (getter != null
                    && (ci.opcode == System.Reflection.Emit.OpCodes.Call
                        || ci.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                    && ci.operand is MethodInfo m && m == getter)
                {
                    found++;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, scaler);
                }
            }
            // The warning can only fire once the whole method body has been enumerated.
            if (found == 0)
                Plugin.Log.LogWarning("[HoleBuffs] Couldn't find " + settingsType.Name + "." + property
                    + " to scale. That card may not work after a game update.");
        }

        /// <summary>The ball's owner's bonus multiplier, or 1 for balls with no owner.</summary>
        public static float OwnerMult(string id) => Owner != null ? BuffSync.MultFor(Owner, id) : 1f;
        public static int OwnerStacks(string id) => Owner != null ? BuffSync.StacksFor(Owner, id) : 0;

        public static object Field(object obj, string name)
        {
            // Returns null when the object is null or its runtime type has no field by that name.
            return obj == null ? null : AccessTools.Field(obj.GetType(), name)?.GetValue(obj);
        }

        /// <summary>
        /// The owner whose bonuses a ball's effects are scaled by.
        /// </summary>
        [ThreadStatic] internal static PlayerInfo Owner;
    }
}
