using System;
using System.Linq;
using BepInEx.Logging;

namespace HoleBuffs;

// Buffs that fire off player/hole state and call back via Fx: post-Jumbo-Burger KO
// protection, knockout protection and Afterglow/Cloak after the Electromagnetic
// Shield ends, the zen timers, and on the host the Eye of the Storm and
// start-of-hole items.
internal static class CourseEffects
{
    /// <summary>
    /// Previous-frame states; each is compared with the current frame so an effect fires once, on
    /// the frame a form or shield ends.
    /// </summary>
    private static bool wasGiant;
    private static bool wasInvisible;
    private static bool wasShield;

    private static readonly Random rng = new();
    private static float nextSlowTick;

    // Eye of the Storm triggers this hole, and when the hole went live
    private static int eyeCount;
    /// <summary>
    /// -1 means the hole is not live; the Eye check needs a positive value, so nothing fires before
    /// OnOngoing.
    /// </summary>
    private static float ongoingSince = -1f;

    public static void ResetHole()
    {
        // The mirror flag is cleared per hole as well as at the start of each new invisibility.
        HitContext.MirrorUsed = false;
        HostDivePatch.ResetHole();
        eyeCount = 0;
        ongoingSince = -1f;
    }

    public static void ResetCourse()
    {
        // Cooldowns are cleared only per course; per-hole state is then reset too.
        Fx.ClearCooldowns();
        ResetHole();
    }

    // Marks the moment the current hole started being played
    public static void OnOngoing()
    {
        ongoingSince = UnityEngine.Time.time;
    }

    // Per-frame edge detection; the host-side checks run every 0.5s
    public static void Tick()
    {
        var me = Fx.Me;
        if (me != null)
        {
            var giant = me.IsInJumboBurgerGiantForm;
            if (wasGiant && !giant)
            {
                // Protection grows with stacks: one stack passes 2 to BlockFor, two stacks pass 3.
                var coma = Buffs.Stacks("a_coma");
                if (coma > 0)
                    KnockoutBlockPatch.BlockFor(1f + coma);
            }
            wasGiant = giant;

            var shield = me.IsElectromagnetShieldActive;
            if (wasShield && !shield)
            {
                var guard = Buffs.Stacks("a_fortified");
                if (guard > 0)
                    KnockoutBlockPatch.BlockFor(1f + guard);
            }
            // Afterglow: speed boost once the shield runs out
            var afterglow = Buffs.Stacks("z_afterglow");
            // One stack gives a boost of 3, two give 4; nothing while the peace shield is on.
            if (wasShield && !shield && afterglow > 0 && me.Movement != null && !Zen.PeaceShieldOn)
                SpeedBoost.GiveDirect(me.Movement, 2f + afterglow);
            if (wasShield && !shield && Buffs.Has("p_cloak") && !Zen.PeaceShieldOn)
                Fx.Vanish(2f);
            // Updated only after all three shield-end checks, which all read the old value.
            wasShield = shield;

            Zen.Tick(me);

            // Defensive-dodge race: remember that someone was invisible very recently
            var invisible = me.IsSmokeBombInvisibilityActive;
            if (invisible)
            {
                if (!wasInvisible)
                    HitContext.MirrorUsed = false;
                // Refreshed on every invisible frame, so it holds the last frame of invisibility.
                HitContext.LastInvisibleTime = UnityEngine.Time.time;
            }
            wasInvisible = invisible;
        }

        // Only the host checks below are throttled; the per-frame checks above run every frame.
        if (UnityEngine.Time.time < nextSlowTick) return;
        nextSlowTick = UnityEngine.Time.time + 0.5f;

        // The Eye: once per hole, 20s after it went live, everyone with it calls
        // a storm down on the leading player
        if (Settings.IsHost && ongoingSince > 0 && eyeCount < 1 &&
            UnityEngine.Time.time - ongoingSince > 20f)
        {
            // Counted before the call, so a failure inside doesn't retry every half second.
            eyeCount++;
            EyeOfTheStorm();
        }
    }

    private static void EyeOfTheStorm()
    {
        try
        {
            // Players ordered by course score, highest first; the target is the
            // top one that isn't the owner
            var ranked = System.Linq.Enumerable
                .OrderByDescending(CourseManager.PlayerStates, s => s.courseScore)
                .Select(s => s.playerGuid).ToList();
            // Each owner calls their own storm, so two owners can both hit the same leader.
            foreach (var owner in System.Linq.Enumerable.Where(Fx.Players(), p => BuffSync.StacksFor(p, "s_eye") > 0))
            {
                // The owner is skipped, so a leading owner targets the runner-up; if nobody else
                // is listed, a null target skips the owner.
                var target = Fx.ByGuid(System.Linq.Enumerable.FirstOrDefault(ranked, g => g != owner.PlayerId.Guid));
                if (target == null || owner.Inventory == null) continue;
                ThunderstormManager.ServerCreateThunderstorm(Fx.Pos(target), owner.Inventory,
                    Fx.BonusId(owner, ItemType.Thunderstorm, soft: false));
                Plugin.Log.LogInfo($"[HoleBuffs] Eye of the Storm: {owner.PlayerId?.PlayerName} summons a storm over {target.PlayerId?.PlayerName}");
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Eye of the Storm failed: " + e); }
    }

    // Start-of-hole items from buffs (host only)
    public static void HostGrantStartItems(int holeIndex)
    {
        if (!Settings.IsHost) return;
        foreach (var p in Fx.Players())
        {
            if (p.Inventory == null) continue;
            // Breakfast: a Coffee every hole, a Flash Camera every third
            if (BuffSync.StacksFor(p, "a_breakfast") > 0)
            {
                Give(p, ItemType.Coffee);
                // Hole indices 2, 5, 8 and so on.
                if (holeIndex % 3 == 2) Give(p, ItemType.FlashCamera);
            }
        }
    }

    private static void Give(PlayerInfo player, ItemType item)
    {
        try
        {
            // Give the item's full uses, falling back to one
            int uses = 1;
            if (GameManager.AllItems != null && GameManager.AllItems.TryGetItemData(item, out var data) && data != null)
                uses = data.MaxUses;
            // A full inventory is only logged; the item is not given later.
            bool added = player.Inventory.ServerTryAddItem(item, uses);
            Plugin.Log.LogInfo($"[HoleBuffs] Start-of-hole {item} for {player.PlayerId?.PlayerName}: {(added ? "given" : "inventory full")}");
        }
        catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Couldn't give start item: " + e); }
    }
}
