namespace HoleBuffs;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

internal static class CourseEffects
{
    private static readonly System.Random rng = new();

    private static float ongoingSince = -1f;
    private static bool wasGiant;
    private static bool wasInvisible;
    private static bool wasShield;
    private static float nextSlowTick;
    private static bool eyeDone;

    /// <summary>
    /// Clears the per-hole state: the mirror flag, the pickpocket record and the storm trigger,
    /// which waits for the next OnOngoing.
    /// </summary>
    public static void ResetHole()
    {
        HitContext.MirrorUsed = false;
        HostDivePatch.ResetHole();
        eyeDone = false;
        ongoingSince = -1f;
    }

    /// <summary>
    /// Cooldowns last for the whole course, so only a new course clears them along with the hole
    /// state.
    /// </summary>
    public static void ResetCourse()
    {
        Fx.ClearCooldowns();
        ResetHole();
    }

    public static void OnOngoing() => ongoingSince = UnityEngine.Time.time;

    /// <summary>
    /// Edge checks on the local player run every frame; mines and the storm are polled at most
    /// every 0.5 seconds.
    /// </summary>
    public static void Tick()
    {
        // cancelling a state by any route just drops its flags back to false,
        // so comparing against the previous frame catches all of them
        var me = Fx.Me;
        if (me != null)
        {
            bool giant = me.IsInJumboBurgerGiantForm;
            // Leaving giant form with the coma card grants 3 seconds of knockout immunity.
            if (wasGiant && !giant && Buffs.Has("a_coma"))
                KnockoutBlockPatch.BlockFor(3f);
            wasGiant = giant;

            bool shield = me.IsElectromagnetShieldActive;
            // Losing the shield with the fortified card grants 2 seconds of knockout immunity.
            if (wasShield && !shield && Buffs.Has("a_fortified"))
                KnockoutBlockPatch.BlockFor(2f);
            wasShield = shield;

            bool invisible = me.IsSmokeBombInvisibilityActive;
            if (invisible)
            {
                // fresh smoke clears the debt
                if (!wasInvisible) HitContext.MirrorUsed = false;
                // Refreshed every frame while invisible, so it ends up holding the last moment the
                // player was hidden.
                HitContext.LastInvisibleTime = UnityEngine.Time.time;
            }
            wasInvisible = invisible;
        }

        // Throttle: with the next slot set to now + 0.5, the work below runs at most twice a
        // second.
        if (UnityEngine.Time.time < nextSlowTick) return;
        nextSlowTick = UnityEngine.Time.time + 0.5f;

        HiddenMines.Tick();

        // once the course has been running for a while, every holder of the
        // card calls a storm down on the top-ranked player other than themselves
        if (Settings.IsHost && !eyeDone && ongoingSince > 0f
            && UnityEngine.Time.time - ongoingSince > 20f)
        {
            // Set before the call, so a failing storm is not retried on every tick.
            eyeDone = true;
            EyeOfTheStorm();
        }
    }

    private static void EyeOfTheStorm()
    {
        try
        {
            // Guids ordered by course score, highest first; ties keep their enumeration order.
            var ranked = CourseManager.PlayerStates
                .OrderByDescending(s => s.courseScore)
                .Select(s => s.playerGuid)
                .ToList();

            foreach (var owner in Fx.Players()
                .Where(p => BuffSync.StacksFor(p, "s_eye") > 0))
            {
                // The top player other than the owner; if nobody else is ranked, FirstOrDefault
                // yields 0 and ByGuid most likely finds no one, so the owner is skipped.
                var top = ranked.FirstOrDefault(g => g != owner.PlayerId.Guid);
                var target = Fx.ByGuid(top);
                if (target == null || owner.Inventory == null) continue;

                // The storm is credited to the owner's inventory with a bonus use ID, so it counts
                // as the owner's but not as a real item use.
                ThunderstormManager.ServerCreateThunderstorm(
                    Fx.Pos(target), owner.Inventory,
                    Fx.BonusId(owner, ItemType.ThunderstormBoardgame));
                Plugin.Log.LogInfo("[HoleBuffs] Eye of the Storm: "
                    + owner.PlayerId?.PlayerName + " summons a storm over "
                    + target.PlayerId?.PlayerName);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Eye of the Storm failed: " + e);
        }
    }

    /// <summary>
    /// Start of a hole, and the host's job: hand out the items that the
    /// breakfast card pays out every hole.
    /// </summary>
    public static void HostGrantStartItems(int holeIndex)
    {
        if (!Settings.IsHost) return;

        foreach (var player in Fx.Players())
        {
            if (player.Inventory == null) continue;

            if (BuffSync.StacksFor(player, "a_breakfast") > 0)
            {
                Give(player, ItemType.Modifier_DoubleUse);
                // Every third hole adds a teleport: holeIndex 2, 5, 8 and so on.
                if (holeIndex % 3 == 2) Give(player, ItemType.Modifier_Teleport);
            }
        }
    }

    private static void Give(PlayerInfo player, ItemType item)
    {
        try
        {
            // Falls back to a single use if the item's data cannot be found.
            int uses = 1;
            ItemData data = null;
            if (GameManager.AllItems != null
                && GameManager.AllItems.TryGetItemData(item, out data) && data != null)
                uses = data.MaxUses;

            // A full inventory just drops the item; it is logged and not retried.
            bool ok = player.Inventory.ServerTryAddItem(item, uses);
            Plugin.Log.LogInfo($"[HoleBuffs] Start-of-hole {item} for {player.PlayerId?.PlayerName}: "
                + (ok ? "given" : "inventory full"));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Couldn't give start item: " + e);
        }
    }
}

internal static class Fx
{
    public static PlayerInfo Me => GameManager.LocalPlayerInfo;

    /// <summary>
    /// Only true for the local client's own player; null is never "me".
    /// </summary>
    public static bool IsMe(PlayerInfo p) => p != null && p == GameManager.LocalPlayerInfo;

    /// <summary>
    /// Returns a snapshot list, so callers may iterate while players join or leave.
    /// </summary>
    public static IEnumerable<PlayerInfo> Players()
    {
        var map = PlayerInfo.playerInfoPerPlayerGuid;
        return map != null
            ? map.Values.Where(p => p != null).ToList()
            : Enumerable.Empty<PlayerInfo>();
    }

    public static Vector3 Pos(PlayerInfo p) => p.transform.position;

    public static PlayerInfo Nearest(Vector3 from, float maxDistance, params PlayerInfo[] exclude)
        => Players()
            .Where(p => !exclude.Contains(p) && Vector3.Distance(Pos(p), from) <= maxDistance)
            .OrderBy(p => Vector3.Distance(Pos(p), from))
            .FirstOrDefault();

    public static PlayerInfo ByGuid(ulong guid)
    {
        return PlayerInfo.playerInfoPerPlayerGuid != null
            && PlayerInfo.playerInfoPerPlayerGuid.TryGetValue(guid, out var p) ? p : null;
    }

    /// <summary>
    /// A chance of 0 or less never succeeds; 1 or more always does, since NextDouble is below 1.
    /// </summary>
    public static bool Roll(float chance) => chance > 0f && rng.NextDouble() < chance;

    /// <summary>
    /// Item uses this mod adds on top of the game's own have an ID that
    /// never occurs in normal play, so they can be told apart from real ones.
    /// </summary>
    public const int BonusUseIndex = 295968;
    public const int SoftBonusUseIndex = 295969;

    /// <summary>
    /// A null owner or PlayerId gives guid 0. The soft flag picks the second index so handlers can
    /// treat soft bonus hits differently.
    /// </summary>
    public static ItemUseId BonusId(
        PlayerInfo owner, ItemType item, bool soft = false)
        => new(
            owner != null && owner.PlayerId != null ? owner.PlayerId.Guid : 0UL,
            soft ? SoftBonusUseIndex : BonusUseIndex,
            item,
            false);

    public static bool IsBonus(ItemUseId id) => id.useIndex == BonusUseIndex
        || id.useIndex == SoftBonusUseIndex;

    public static bool IsSoftBonus(ItemUseId id) => id.useIndex == SoftBonusUseIndex;

    public static float CoffeeUntil = -1f;

    public static bool CoffeeActive => UnityEngine.Time.time < CoffeeUntil;

    private static readonly System.Random rng = new();

    private static readonly Dictionary<string, float> lastUse = new();

    /// <summary>
    /// The key is effect plus both netIds, e.g. "proc:12:7", so the cooldown is separate per effect
    /// and per ordered pair; a null side uses 0. A true result also starts the cooldown.
    /// </summary>
    public static bool Ready(string effect, PlayerInfo a, PlayerInfo b, float seconds)
    {
        var key = effect + ":"
            + (a != null ? a.netId : 0u) + ":"
            + (b != null ? b.netId : 0u);
        float now = UnityEngine.Time.time;

        if (lastUse.TryGetValue(key, out float was) && now - was < seconds)
            return false;

        lastUse[key] = now;
        return true;
    }

    public static void ClearCooldowns() => lastUse.Clear();

    public static bool TargetReady(PlayerInfo owner, PlayerInfo target)
        => Ready("proc", owner, target, 8f);

    public static void Strike(Vector3 position, PlayerInfo owner)
    {
        // Lightning is spawned by the host only; on clients this does nothing.
        if (!Settings.IsHost) return;
        try
        {
            // null storm: a lone strike that isn't part of any storm
            ThunderstormManager.ServerCreateLightningStrike(position, null,
                owner != null ? owner.Inventory : null,
                BonusId(owner, ItemType.ThunderstormBoardgame));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Lightning strike failed: " + e);
        }
    }

    public static void StrikePlayer(PlayerInfo target, PlayerInfo owner)
    {
        if (target != null) Strike(Pos(target), owner);
    }

    /// <summary>
    /// Hits every other player within radius of center with a bonus item hit
    /// from the local player, at most once per cooldownKey and target every
    /// 8 seconds.
    /// </summary>
    public static void LocalBlast(
        Vector3 center, float radius, bool soft, string cooldownKey)
    {
        var me = Me;
        if (me == null || me.Inventory == null) return;

        var id = BonusId(me, ItemType.IceAxe, soft);
        foreach (var target in Players())
        {
            if (target == me) continue;
            var h = target.AsHittable;
            if (h == null) continue;

            // Aims 0.6 units above the player's position, and the radius is measured from that
            // point.
            var point = Pos(target) + Vector3.up * 0.6f;
            float dist = Vector3.Distance(point, center);
            if (dist > radius || !Ready(cooldownKey, me, target, 8f)) continue;

            try
            {
                var t = h.transform;
                h.HitWithItem(
                    ItemType.IceAxe, id,
                    t.InverseTransformPoint(point),
                    (point - center).normalized,
                    t.InverseTransformPoint(center),
                    dist,
                    me.Inventory,
                    false,
                    false,
                    true,
                    Mirror.NetworkTime.time,
                    0uL);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Blast hit failed: " + e);
            }
        }
    }

    /// <summary>
    /// Makes the local player invisible with a bonus smoke bomb and cancels it
    /// after the given number of seconds, unless it was already active or a
    /// real smoke bomb took over in the meantime.
    /// </summary>
    public static void Vanish(float seconds)
    {
        var me = Me;
        if (me == null || Plugin.Instance == null) return;

        // Each call takes a new token, so only the most recent vanish may cancel the invisibility;
        // older coroutines exit without acting.
        Plugin.Instance.StartCoroutine(VanishRoutine(me, seconds, Interlocked.Increment(ref vanishToken)));
    }

    private static int vanishToken;

    private static IEnumerator VanishRoutine(PlayerInfo me, float seconds, int token)
    {
        // If the player was already invisible, that smoke isn't ours and is never cancelled.
        bool already = me.IsSmokeBombInvisibilityActive;
        float started = UnityEngine.Time.time;

        if (!already)
        {
            try
            {
                // The flag is raised only for the duration of the activation call, and the finally
                // block lowers it even if the call throws.
                ActivatingBonusSmoke = true;
                me.LocalPlayerActivateSmokeBomb(BonusId(me, ItemType.SmokeBombBoardgame));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Vanish failed: " + e);
            }
            finally
            {
                ActivatingBonusSmoke = false;
            }
        }

        yield return new WaitForSeconds(seconds);

        if (already || token != vanishToken || me == null) yield break;

        // a real smoke bomb handed over mid-vanish is the player's, not ours
        if (LastRealSmoke > started) yield break;

        if (me.IsSmokeBombInvisibilityActive)
            me.LocalPlayerCancelSmokeBombInvisibility();
    }

    internal static bool ActivatingBonusSmoke;

    /// <summary>Gives the local player a bonus electromagnet shield for the given number of seconds.</summary>
    public static void Shield(float seconds)
    {
        var me = Me;
        if (me == null || Plugin.Instance == null) return;
        // Same token scheme as Vanish: only the latest call may end the shield.
        Plugin.Instance.StartCoroutine(ShieldRoutine(me, seconds, Interlocked.Increment(ref shieldToken)));
    }

    private static int shieldToken;

    private static IEnumerator ShieldRoutine(PlayerInfo me, float seconds, int token)
    {
        bool already = me.IsElectromagnetShieldActive;
        float started = UnityEngine.Time.time;
        if (!already)
        {
            try
            {
                ActivatingBonusShield = true;
                me.LocalPlayerActivateElectromagnetShield(
                    BonusId(me, ItemType.Modifier_ElectromagneticShield));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Shield failed: " + e);
            }
            finally
            {
                ActivatingBonusShield = false;
            }
        }

        yield return new WaitForSeconds(seconds);

        if (already || token != shieldToken || me == null) yield break;
        // a real shield taken over mid-bonus is the player's, not ours
        if (LastRealShield > started) yield break;
        if (me.IsElectromagnetShieldActive)
        {
            me.LocalPlayerCancelElectromagnetShield(false);
        }
    }

    internal static bool ActivatingBonusShield;
    internal static float LastRealSmoke = -100f;
    internal static float LastRealShield = -100f;

    /// <summary>
    /// One value per thread, holding the player whose card is being evaluated right now; outside
    /// that it is null.
    /// </summary>
    [ThreadStatic]
    internal static PlayerInfo Owner;

    /// <summary>Multiplier and stacks of the running Player's own card. 1 and 0 outside one.</summary>
    public static float OwnerMult(string id) => Owner == null ? 1f : BuffSync.MultFor(Owner, id);

    public static int OwnerStacks(string id) => Owner == null ? 0 : BuffSync.StacksFor(Owner, id);

    /// <summary>
    /// Inserts a call to <paramref name="scaler"/> right after every call to
    /// the property's getter in a transpiled method, and warns when there is none.
    /// </summary>
    public static IEnumerable<HarmonyLib.CodeInstruction> AfterGetter(
        IEnumerable<HarmonyLib.CodeInstruction> code,
        Type settingsType, string property,
        MethodInfo scaler)
    {
        // When the getter can't be resolved, nothing is inserted and the warning below fires.
        var getter = HarmonyLib.AccessTools.PropertyGetter(settingsType, property);
        int found = 0;

        foreach (var ci in code)
        {
            yield return ci;

            if (getter != null && (ci.opcode == System.Reflection.Emit.OpCodes.Call || ci.opcode == System.Reflection.Emit.OpCodes.Callvirt) && ci.operand is MethodInfo m && m == getter)
            {
                found++;
                // The scaler gets the getter's result on the stack and must leave a value of the
                // same type, as it replaces the original value.
                yield return new HarmonyLib.CodeInstruction(
                    System.Reflection.Emit.OpCodes.Call, scaler);
            }
        }

        // This only runs after the caller has enumerated every instruction, since the method is a
        // lazy iterator.
        if (found == 0)
            Plugin.Log.LogWarning("[HoleBuffs] Couldn't find " + settingsType.Name + "." + property
                + " to scale. That card may not work after a game update.");
    }

    /// <summary>Finds the first declared method whose name starts with the prefix, in a type or its nested types.</summary>
    public static MethodBase FindMethod(Type root, string namePrefix)
    {
        // Depth first: the root's own methods come before those of its nested types, so the first
        // match wins.
        foreach (var t in AllNested(root))
        {
            var method = HarmonyLib.AccessTools.GetDeclaredMethods(t)
                .FirstOrDefault(x => x.Name.StartsWith(namePrefix));
            if (method != null) return method;
        }
        return null;
    }

    /// <summary>Finds an async state machine's <c>MoveNext</c> by its compiler mangled fragment.</summary>
    public static MethodBase FindMoveNext(Type root, string fragment)
    {
        foreach (var t in AllNested(root))
        {
            if (!t.Name.Contains(fragment)) continue;

            var mn = HarmonyLib.AccessTools.Method(t, "MoveNext");
            if (mn != null) return mn;
        }
        return null;
    }

    /// <summary>
    /// Recursive, so types nested at any depth are included.
    /// </summary>
    private static IEnumerable<Type> AllNested(Type root)
    {
        yield return root;
        foreach (var t in root.GetNestedTypes(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        foreach (var x in AllNested(t)) yield return x;
    }

    public static object Field(object obj, string name)
        => obj == null ? null
            : HarmonyLib.AccessTools.Field(obj.GetType(), name)?.GetValue(obj);
}
