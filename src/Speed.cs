using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs;

// Gives a speed boost straight through the game's inner boost routine, per player.
internal static class SpeedBoost
{
    /// <summary>
    /// Per-thread flag, set in CoffeePatch's Prefix and read by AddSpeedBoostPatch within the same
    /// InformDrankCoffee call.
    /// </summary>
    [ThreadStatic] internal static bool FromCoffee;

    // compiler-generated local function of AddSpeedBoost
    static MethodInfo direct;

    public static void GiveDirect(PlayerMovement movement, float seconds)
    {
        try
        {
            // Looked up once by name and cached. Invoking this inner function skips AddSpeedBoost
            // and its patch, which is why Overdrive is applied here instead. The fallback goes
            // through the patch, which applies it there.
            direct ??= AccessTools.GetDeclaredMethods(typeof(PlayerMovement))
                .FirstOrDefault(m => m.Name.StartsWith("<AddSpeedBoost>g__AddSpeedBoostAtEndOfFrame"));

            if (direct != null && movement != null && movement.isLocalPlayer)
                seconds *= Buffs.Mult("g_overdrive");

            // Errors are logged and swallowed, so a failed boost does not break the caller.
            if (direct != null)
                direct.Invoke(movement, new object[] { seconds });
            else
                AccessTools.Method(typeof(PlayerMovement), nameof(PlayerMovement.AddSpeedBoost))
                    ?.Invoke(movement, new object[] { seconds });
        }
        catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Speed boost failed: " + e); }
    }
}

// DoubleTime lengthens coffee boosts, Overdrive every boost — for the local player only.
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.AddSpeedBoost))]
static class AddSpeedBoostPatch
{
    static void Prefix(PlayerMovement __instance, ref float duration)
    {
        if (!__instance.isLocalPlayer) return;   // scale your own speed, not the next player's
        // FromCoffee is true only inside InformDrankCoffee, so DoubleTime lengthens coffee boosts
        // only.
        if (SpeedBoost.FromCoffee) duration *= Buffs.Mult("a_double");

        // Overdrive multiplies on top: with DoubleTime at 1.5 and Overdrive at 1.2, a coffee boost
        // lasts 1.8 times as long.
        duration *= Buffs.Mult("g_overdrive");

        Focus.OnSpeedBoost();
    }
}

// Marks boosts that come from coffee, and applies the coffee cards.
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.InformDrankCoffee))]
static class CoffeePatch
{
    static void Prefix() { SpeedBoost.FromCoffee = true; }
    /// <summary>
    /// The Finalizer clears the flag even if the game method throws, so later boosts are never
    /// counted as coffee.
    /// </summary>
    static void Finalizer() { SpeedBoost.FromCoffee = false; }

    static void Postfix(PlayerMovement __instance)
    {
        if (!__instance.isLocalPlayer) return;
        // DoubleTime extends Coffee itself, so everything tied to it is one card.
        Fx.CoffeeUntil = Time.time + GameManager.ItemSettings.CoffeeEffectDuration
                                    * Buffs.Mult("a_double");
        // Ionic Brew: the fizz gives a few seconds of shield — plus a little more per stack.
        int ion = Buffs.Stacks("s_ionbrew");
        if (ion > 0) Fx.Shield(1f + ion);
        // Espresso Shot: the caffeine fizz makes you transparent for a few seconds.
        int es = Buffs.Stacks("p_darkroast");
        if (es > 0) Fx.Vanish(1f + es);
        // Guard: a sip of green tea gives a few seconds of no-knockout protection.
        int gt = Buffs.Stacks("z_greentea");
        if (gt > 0) KnockoutBlockPatch.BlockFor(1f + gt);
    }
}

// Buffet and Coma lengthen the giant form.
[HarmonyPatch]
static class GiantDurationPatch
{
    /// <summary>
    /// Patches the body of the activation routine, where the giant-form duration is read.
    /// </summary>
    static MethodBase TargetMethod()
        => Fx.FindMoveNext(typeof(PlayerInfo), nameof(PlayerInfo.LocalPlayerActivateJumboBurgerGiantForm));

    /// <summary>
    /// Buffet multiplies first, then each Coma stack adds one: a base of 10 with Buffet and 2 Coma
    /// stacks gives 17.
    /// </summary>
    static float Scale(float v)
        => (Buffs.Has("a_buffet") ? v * 1.5f : v) + Buffs.Stacks("a_coma");

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "JumboBurgerGiantFormDuration",
            AccessTools.Method(typeof(GiantDurationPatch), nameof(Scale)));
}

// And the same number on the timer bar, so it drains over the longer span.
[HarmonyPatch(typeof(PlayerInfo), "get_NormalizedJumboBurgerGiantFormRemainingTime")]
static class GiantTimerUiPatch
{
    /// <summary>
    /// Owner makes Scale read the stacks of the player whose bar is shown. The formula must match
    /// GiantDurationPatch, or the bar drains at a different rate from the real timer.
    /// </summary>
    static void Prefix(PlayerInfo __instance) { Fx.Owner = __instance; }
    static void Finalizer() { Fx.Owner = null; }

    static float Scale(float v)
        => (Fx.OwnerStacks("a_buffet") > 0 ? v * 1.5f : v) + Fx.OwnerStacks("a_coma");

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
        => Fx.AfterGetter(code, typeof(ItemSettings), "JumboBurgerGiantFormDuration",
            AccessTools.Method(typeof(GiantTimerUiPatch), nameof(Scale)));
}
