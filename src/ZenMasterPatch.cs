using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs;

// Peace: standing on the green gives you a shield every so often.
internal static class Zen
{
    /// <summary>
    /// Knockout state from the previous tick; the vanish fires only on a down-to-up change.
    /// </summary>
    static bool wasDown;

    public static bool OnGreen(PlayerInfo p)
    {
        try
        {
            var b = p != null ? p.LevelBoundsTracker : null;
            // Either the local or the authoritative flag counts as on the green; any exception
            // counts as off.
            return b != null && (b.LocalIsOnGreen || b.AuthoritativeIsOnGreen);
        }
        catch { return false; }
    }

    public static bool Aiming(PlayerInfo p)
    {
        var g = p != null ? p.AsGolfer : null;
        // Aiming and charging a swing both count.
        return g != null && (g.IsAimingSwing || g.IsChargingSwing);
    }

    // Escape Artist: getting back up leaves you transparent for 2 seconds per stack.
    // Polling the knockout flag is simpler than hooking each of the game's ways of getting announced.
    static void EscapeArtist(PlayerInfo me)
    {
        var move = me != null ? me.Movement : null;
        // A player with no movement component counts as standing.
        bool down = move != null && move.IsKnockedOutOrRecovering;
        int n = Buffs.Stacks("p_escape");
        // Staying down or staying up does nothing. Two seconds per stack, so three stacks give 6
        // s.
        if (wasDown && !down && n > 0) Fx.Vanish(2f * n);
        // Updated even without the card, so the state is current whenever the card is gained.
        wasDown = down;
    }

    public static bool PeaceShieldOn => false;

    public static void Tick(PlayerInfo me)
    {
        // Escape Artist runs before the Peace checks, which can return early.
        EscapeArtist(me);
        // OnGreen(null) is false, so the shield flag is never read on a null player. A shield that
        // is already up blocks a new one.
        if (!Buffs.Has("z_peace") || !OnGreen(me) || me.IsElectromagnetShieldActive) return;
        if (Fx.Ready("peace", me, null, 10f)) Fx.Shield(6f);
    }
}

// Calm Aim: the dueling pistol strays less.
[HarmonyPatch]
static class CalmAimPatch
{
    /// <summary>
    /// Patches the Shoot local function inside ShootDuelingPistolRoutine.
    /// </summary>
    static System.Reflection.MethodBase TargetMethod()
        => Fx.FindMethod(typeof(PlayerInventory), "<ShootDuelingPistolRoutine>g__Shoot");

    /// <summary>
    /// Scales the maximum inaccuracy angle: a multiplier of 0.5 halves the spread cone.
    /// </summary>
    static float Scale(float v) => v * Buffs.Mult("z_calmaim");

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "DuelingPistolMaxInaccuracyAngle",
            AccessTools.Method(typeof(CalmAimPatch), nameof(Scale)));
}

// Gong: blowing the airhorn gives you a short speed boost.
[HarmonyPatch]
static class GongPatch
{
    static System.Reflection.MethodBase TargetMethod()
        => Fx.FindMethod(typeof(PlayerInventory), "<BlowAirhornRoutine>g__BlowAirhorn");

    static void Postfix(PlayerInventory __instance)
    {
        var info = __instance.PlayerInfo;
        // Local player only. The 2 s boost goes through GiveDirect, so Overdrive applies but
        // DoubleTime does not.
        if (__instance.isLocalPlayer && Buffs.Has("z_gong") && info != null && info.Movement != null)
            SpeedBoost.GiveDirect(info.Movement, 2f);
    }
}

// Capacitor: a longer shield.
[HarmonyPatch]
static class ShieldDurationPatch
{
    /// <summary>
    /// The duration is read inside ShouldBeActive, so stretching it there keeps the shield up
    /// longer.
    /// </summary>
    static System.Reflection.MethodBase TargetMethod()
        => Fx.FindMethod(typeof(PlayerInfo), "<LocalPlayerUpdateIsElectromagnetShieldActive>g__ShouldBeActive");

    /// <summary>
    /// Capacitor multiplies first, and ItemLegends.ShieldDuration then adjusts the result.
    /// </summary>
    static float Scale(float v)
        => Zen.PeaceShieldOn ? 1e6f : ItemLegends.ShieldDuration(v * Buffs.Mult("s_capacitor"));

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "ElectromagnetShieldDuration",
            AccessTools.Method(typeof(ShieldDurationPatch), nameof(Scale)));
}

// Reactive Armor: a wider shield blast.
[HarmonyPatch]
static class ShieldExplosionPatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var cancel = Fx.FindMethod(typeof(PlayerInfo), "<LocalPlayerCancelElectromagnetShield>g__ExplodeElectromagnetShield");
        var hit = Fx.FindMethod(typeof(PlayerInfo), "<PlayElectromagnetShieldHitInternal>g__PlayExplosion");
        // Both cancelling and being hit trigger the explosion; each method is patched only if it
        // was found.
        if (cancel != null) yield return cancel;
        if (hit != null) yield return hit;
    }

    /// <summary>
    /// OwnerMult reads the stacks of the shield's owner, who need not be the local player.
    /// </summary>
    static void Prefix(PlayerInfo __instance) => Fx.Owner = __instance;

    /// <summary>
    /// Cleared even if the method throws, so a later Scale never sees a stale owner.
    /// </summary>
    static void Finalizer() => Fx.Owner = null;

    static float Scale(float v) => v * Fx.OwnerMult("d_reactive");

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "ElectromagnetShieldExplosionRange",
            AccessTools.Method(typeof(ShieldExplosionPatch), nameof(Scale)));
}

[HarmonyPatch(typeof(PlayerInfo), nameof(PlayerInfo.LocalPlayerActivateElectromagnetShield))]
static class RealShieldPatch
{
    static void Prefix()
    {
        // A bonus shield is the same call —
        // only a card you actually played counts as a real one.
        if (Fx.ActivatingBonusShield) return;
        // Bonus shields return above, so this time marks only shields from a card actually played.
        Fx.LastRealShield = Time.time;
        // A real shield takes over from our own bonus one.
        Fx.ourShield = false;
        try { ItemLegends.OnRealShield(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Shield legendaries: " + e.Message); }
    }
}
[HarmonyPatch(typeof(PlayerInfo), nameof(PlayerInfo.LocalPlayerActivateSmokeBomb))]
static class RealSmokePatch
{
    static void Prefix()
    {
        // An Espresso Shot's vanish is the same call — it keeps its own clock.
        if (Fx.ActivatingBonusSmoke) return;
        // Espresso Shot vanishes return above and never move this time.
        Fx.LastRealSmoke = Time.time;
        // A real smoke bomb takes over from our own vanish.
        Fx.ourVanish = false;
    }
}

// Forecast: the storm's duration, a third of the game's, scaled by the card.
[HarmonyPatch]
static class StormDurationPatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // the server's storm update and the strike both read the duration
        var server = Fx.FindMethod(typeof(Thunderstorm), "<OnBUpdate>g__ServerUpdate");
        var strike = AccessTools.Method(typeof(Thunderstorm), nameof(Thunderstorm.InformLightningStruck));
        if (server != null) yield return server;
        if (strike != null) yield return strike;
    }

    /// <summary>
    /// A storm with no owner leaves Owner null.
    /// </summary>
    static void Prefix(Thunderstorm __instance)
        => Fx.Owner = __instance.Networkowner != null ? __instance.Networkowner.PlayerInfo : null;

    static void Finalizer() => Fx.Owner = null;

    /// <summary>
    /// A 30 s storm becomes 10 s, then Forecast scales it: at 1.5 it lasts 15 s.
    /// </summary>
    static float Scale(float v) => v / 3f * Fx.OwnerMult("s_forecast");

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "ThunderstormDuration",
            AccessTools.Method(typeof(StormDurationPatch), nameof(Scale)));
}

// More lightning: every storm strikes 2 more times per second.
[HarmonyPatch(typeof(Thunderstorm), nameof(Thunderstorm.RandomizeTimeUntilNextLightningStrike))]
static class StormRatePatch
{
    const float ExtraStrikesPerSecond = 2f;

    // time-until-strike → 1 / (1 / time + 2): fewer seconds between strikes.
    static float Faster(float t) => t > 0.0001f ? 1f / (1f / t + ExtraStrikesPerSecond) : t;

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
    {
        var f = AccessTools.Method(typeof(StormRatePatch), nameof(Faster));
        // Both bounds go through the same increasing function, so the minimum stays below the
        // maximum.
        code = Fx.AfterGetter(code, typeof(ItemSettings), "ThunderstormMinTimeBetweenLightningStrikes", f);
        return Fx.AfterGetter(code, typeof(ItemSettings), "ThunderstormMaxTimeBetweenLightningStrikes", f);
    }
}
