/*
 * Harmony patches that hook game methods to apply buff effects, reading the local player's buffs
 * through Buffs and any player's buffs through BuffSync. Most patches rewrite a method body with
 * Fx.AfterGetter, passing an ItemSettings or WindHittableSettings property name and a
 * float-to-float Scale method that multiplies its input by a buff multiplier. Where the multiplier
 * depends on who owns the object, a Prefix stores that player in the shared Fx.Owner before the
 * method runs and a Finalizer clears it afterwards. Harmony runs the Finalizer even when the
 * patched method throws, so an owner is not left behind for the next call. Other patches add
 * Postfix or Prefix side effects such as blasts, strikes, speed boosts and vanishing, mostly gated
 * by Fx.Ready with an effect key and a number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
[HarmonyPatch(typeof(PlayerMovement), "PlayJumboBurgerGiantFormLandingEffectsForAllClients")]
internal static class GiantLandingPatch
{
    /// <summary>
    /// Fires only for the local player holding c_bellyflop, and only when the landing speed
    /// magnitude is at least 4 (either sign, thanks to Mathf.Abs). The blast reuses the landmine
    /// explosion range rather than a value of its own.
    /// </summary>
    private static void Postfix(PlayerMovement __instance, Vector3 worldPosition, float verticalSpeed)
    {
        if (!__instance.isLocalPlayer || !Buffs.Has("c_bellyflop")) return;
        if (Mathf.Abs(verticalSpeed) < 4f || !Fx.Ready("bellyflop", Fx.Me, null, 1.5f)) return;
        Fx.LocalBlast(worldPosition, GameManager.ItemSettings.LandmineExplosionRange, false, "bellyflop");
    }
}

[HarmonyPatch]
internal static class ShieldDurationPatch
{
    /// <summary>
    /// The target is looked up by its generated local-function name through Fx.FindMethod; Scale
    /// uses Buffs.Mult, the local player's multiplier, with no owner lookup.
    /// </summary>
    private static MethodBase TargetMethod() => Fx.FindMethod(typeof(PlayerInfo), "<LocalPlayerUpdateIsElectromagnetShieldActive>g__ShouldBeActive");
    private static float Scale(float v) => v * Buffs.Mult("s_capacitor");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "ElectromagnetShieldDuration", AccessTools.Method(typeof(ShieldDurationPatch), "Scale"));
}

[HarmonyPatch]
internal static class ShieldExplosionPatch
{
    /// <summary>
    /// Patches both shield explosion paths; each lookup that returns null is left out so the other
    /// can still be patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase explode = Fx.FindMethod(typeof(PlayerInfo), "<LocalPlayerCancelElectromagnetShield>g__ExplodeElectromagnetShield");
        MethodBase hit = Fx.FindMethod(typeof(PlayerInfo), "<PlayElectromagnetShieldHitInternal>g__PlayExplosion");
        if (explode != null) yield return explode;
        if (hit != null) yield return hit;
    }
    private static void Prefix(PlayerInfo __instance) => Fx.Owner = __instance;
    private static void Finalizer() => Fx.Owner = null;
    /// <summary>
    /// Scale gives the shield owner's d_reactive multiplier, using the PlayerInfo that Prefix
    /// stored in Fx.Owner.
    /// </summary>
    private static float Scale(float v) => v * Fx.OwnerMult("d_reactive");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "ElectromagnetShieldExplosionRange", AccessTools.Method(typeof(ShieldExplosionPatch), "Scale"));
}

[HarmonyPatch(typeof(PlayerInfo), "LocalPlayerActivateElectromagnetShield")]
internal static class RealShieldPatch
{
    /// <summary>
    /// Records only shields the player really activated: bonus activations flagged by
    /// Fx.ActivatingBonusShield are skipped so they do not update LastRealShield.
    /// </summary>
    private static void Prefix()
    {
        if (Fx.ActivatingBonusShield) return;
        Fx.LastRealShield = Time.time;
        // The cloak lasts as long as the shield, with the same s_capacitor multiplier that
        // ShieldDurationPatch applies to the duration getter.
        if (Buffs.Has("p_cloak")) Fx.Vanish(GameManager.ItemSettings.ElectromagnetShieldDuration * Buffs.Mult("s_capacitor"));
    }
}

[HarmonyPatch(typeof(PlayerInfo), "LocalPlayerActivateSmokeBomb")]
internal static class RealSmokePatch
{
    private static void Prefix()
    {
        // Same rule as RealShieldPatch: a bonus smoke activation leaves LastRealSmoke unchanged.
        if (!Fx.ActivatingBonusSmoke) Fx.LastRealSmoke = Time.time;
    }
}

[HarmonyPatch]
internal static class StormDurationPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase serverUpdate = Fx.FindMethod(typeof(Thunderstorm), "<OnBUpdate>g__ServerUpdate");
        MethodInfo struck = AccessTools.Method(typeof(Thunderstorm), "InformLightningStruck");
        if (serverUpdate != null) yield return serverUpdate;
        if (struck != null) yield return struck;
    }
    /// <summary>
    /// A storm with no Networkowner gets a null owner.
    /// </summary>
    private static void Prefix(Thunderstorm __instance) => Fx.Owner = __instance.Networkowner != null ? __instance.Networkowner.PlayerInfo : null;
    private static void Finalizer() => Fx.Owner = null;
    private static float Scale(float v) => v * Fx.OwnerMult("s_forecast");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "ThunderstormDuration", AccessTools.Method(typeof(StormDurationPatch), "Scale"));
}

[HarmonyPatch(typeof(Hittable), "ApplyAirDamping")]
internal static class TailwindPatch
{
    /// <summary>
    /// Fx.Owner is reset first so a hittable that is not a golf ball, or a ball with no owner,
    /// leaves it null.
    /// </summary>
    private static void Prefix(Hittable __instance)
    {
        Fx.Owner = null;
        Entity entity = __instance.AsEntity;
        if (entity == null || !entity.IsGolfBall) return;
        GolfBall ball = __instance.GetComponent<GolfBall>();
        PlayerGolfer golfer = ball != null ? ball.Owner : null;
        Fx.Owner = golfer != null ? golfer.PlayerInfo : null;
    }
    private static void Finalizer() => Fx.Owner = null;
    private static float Scale(float v) => v * Fx.OwnerMult("s_tailwind");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        MethodInfo scale = AccessTools.Method(typeof(TailwindPatch), "Scale");
        // The same Scale is applied to both WindFactor and CrossWindFactor, so the s_tailwind
        // multiplier scales both head and cross wind by the same amount.
        return Fx.AfterGetter(Fx.AfterGetter(code, typeof(WindHittableSettings), "WindFactor", scale), typeof(WindHittableSettings), "CrossWindFactor", scale);
    }
}

[HarmonyPatch]
internal static class RocketRangePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Both the server explosion and the explosion effect are patched, so each scales the range
        // by the launcher's d_boom multiplier.
        yield return AccessTools.Method(typeof(Rocket), "ServerExplode");
        yield return AccessTools.Method(typeof(Rocket), "OnExploded");
    }
    private static void Prefix(Rocket __instance) => Fx.Owner = __instance.Networklauncher;
    private static void Finalizer() => Fx.Owner = null;
    private static float Scale(float v) => v * Fx.OwnerMult("d_boom");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "RocketExplosionRange", AccessTools.Method(typeof(RocketRangePatch), "Scale"));
}

[HarmonyPatch]
internal static class LandmineRangePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Landmine), "ServerExplode");
        yield return AccessTools.Method(typeof(Landmine), "OnExploded");
    }
    /// <summary>
    /// Shares the d_boom key with RocketRangePatch; a mine with no Owner gets a null owner.
    /// </summary>
    private static void Prefix(Landmine __instance) => Fx.Owner = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
    private static void Finalizer() => Fx.Owner = null;
    private static float Scale(float v) => v * Fx.OwnerMult("d_boom");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "LandmineExplosionRange", AccessTools.Method(typeof(LandmineRangePatch), "Scale"));
}

[HarmonyPatch]
internal static class RocketHomingPatch
{
    /// <summary>
    /// Scales the per-second rotation limit of rocket homing by the launcher's d_smart multiplier.
    /// </summary>
    private static MethodBase TargetMethod() => Fx.FindMethod(typeof(Rocket), "<OnFixedBUpdate>g__ApplyHoming");
    private static void Prefix(Rocket __instance) => Fx.Owner = __instance.Networklauncher;
    private static void Finalizer() => Fx.Owner = null;
    private static float Scale(float v) => v * Fx.OwnerMult("d_smart");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "RocketMaxVelocityRotationPerSecond", AccessTools.Method(typeof(RocketHomingPatch), "Scale"));
}

[HarmonyPatch(typeof(Landmine), "ServerInitialize")]
internal static class LandmineArmPatch
{
    /// <summary>
    /// The owner comes from the ServerInitialize argument.
    /// </summary>
    private static void Prefix(PlayerInventory owner) => Fx.Owner = owner != null ? owner.PlayerInfo : null;
    private static void Finalizer() => Fx.Owner = null;
    /// <summary>
    /// Applied to the planting delay and to both tossing delays. After the d_trigger multiplier,
    /// c_hidden adds a further 0.75 factor per stack beyond the first: one stack changes nothing,
    /// three stacks give 0.75^2 = 0.5625.
    /// </summary>
    private static float Scale(float v)
    {
        v *= Fx.OwnerMult("d_trigger");
        int hidden = Fx.OwnerStacks("c_hidden");
        if (hidden > 1) v *= Mathf.Pow(0.75f, hidden - 1);
        return v;
    }
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        MethodInfo scale = AccessTools.Method(typeof(LandmineArmPatch), "Scale");
        code = Fx.AfterGetter(code, typeof(ItemSettings), "LandminePlantingArmDelay", scale);
        code = Fx.AfterGetter(code, typeof(ItemSettings), "LandmineTossingMinArmDelay", scale);
        return Fx.AfterGetter(code, typeof(ItemSettings), "LandmineTossingMaxArmDelay", scale);
    }
}

[HarmonyPatch(typeof(Landmine), "CanExplodeOnCollisionWith")]
internal static class BonusMineOwnerPatch
{
    /// <summary>
    /// Stops a bonus landmine from exploding on its own owner: when the colliding entity is the
    /// owner's player and the mine's use id passes Fx.IsBonus, __result is set to false and
    /// returning false skips the original. In every other case, including a missing itemUseId
    /// field, the original check runs.
    /// </summary>
    private static bool Prefix(Landmine __instance, Entity hitEntity, ref bool __result)
    {
        if (useIdField == null || hitEntity == null || !hitEntity.IsPlayer) return true;
        ItemUseId useId = (ItemUseId)useIdField.GetValue(__instance);
        PlayerInfo owner = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
        if (!Fx.IsBonus(useId) || owner == null || hitEntity.PlayerInfo != owner) return true;
        __result = false;
        return false;
    }
    private static readonly FieldInfo useIdField = AccessTools.Field(typeof(Landmine), "itemUseId");
}

[HarmonyPatch(typeof(Rocket), "ServerExplode")]
internal static class ThunderBombPatch
{
    /// <summary>
    /// Calls one Fx.Strike per c_thunderbomb stack on the launcher. The first lands at the
    /// explosion point and the rest sit evenly around a circle of radius 3. For example, with 3
    /// stacks the strikes land at the centre, at 120 degrees and at 240 degrees.
    /// </summary>
    private static void Postfix(Rocket __instance, Vector3 worldPosition)
    {
        PlayerInfo launcher = __instance.Networklauncher;
        int count = launcher != null ? BuffSync.StacksFor(launcher, "c_thunderbomb") : 0;
        for (int i = 0; i < count; i++)
        {
            Vector3 offset = i == 0 ? Vector3.zero : Quaternion.Euler(0f, 360f * i / count, 0f) * Vector3.forward * 3f;
            Fx.Strike(worldPosition + offset, launcher);
        }
    }
}

[HarmonyPatch]
internal static class FlashRangePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Patches the flash use, the target indicators and the hit check, so all three see the
        // same scaled range and yaw.
        foreach (string name in new[] { "<UseFlashCameraRoutine>g__UseCamera", "<OnBUpdate>g__LocalPlayerUpdateFlashCameraTargetIndicators" })
        {
            MethodBase m = Fx.FindMethod(typeof(PlayerInventory), name);
            if (m != null) yield return m;
        }
        yield return AccessTools.Method(typeof(PlayerInventory), "CanHitWithFlashCamera");
    }
    private static void Prefix(PlayerInventory __instance) => Fx.Owner = __instance.PlayerInfo;
    private static void Finalizer() => Fx.Owner = null;
    private static float Scale(float v) => v * Fx.OwnerMult("p_lens");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        MethodInfo scale = AccessTools.Method(typeof(FlashRangePatch), "Scale");
        return Fx.AfterGetter(Fx.AfterGetter(code, typeof(ItemSettings), "FlashCameraMaxRange", scale), typeof(ItemSettings), "FlashCameraHalfMaxYaw", scale);
    }
}

[HarmonyPatch]
internal static class AirhornRangePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Patches both the airhorn blast and its target indicators, so the range shown matches the
        // range used.
        foreach (string name in new[] { "<BlowAirhornRoutine>g__BlowAirhorn", "<OnBUpdate>g__LocalPlayerUpdateAirhornTargetIndicators" })
        {
            MethodBase m = Fx.FindMethod(typeof(PlayerInventory), name);
            if (m != null) yield return m;
        }
    }
    private static void Prefix(PlayerInventory __instance) => Fx.Owner = __instance.PlayerInfo;
    private static void Finalizer() => Fx.Owner = null;
    private static float Scale(float v) => v * Fx.OwnerMult("g_horn");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "AirhornRange", AccessTools.Method(typeof(AirhornRangePatch), "Scale"));
}

[HarmonyPatch]
internal static class SilencerShootPatch
{
    /// <summary>
    /// ThreadStatic, so the flag is per thread. It is set while any of the patched Shoot methods
    /// runs, and SilencerCancelPatch reads it.
    /// </summary>
    [ThreadStatic] internal static bool Shooting;
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "<ShootDuelingPistolRoutine>g__Shoot", "<ShootElephantGunRoutine>g__Shoot", "<ShootRocketLauncherRoutine>g__Shoot", "<ChargeAndShootRailgunRoutine>g__Shoot" })
        {
            MethodBase m = Fx.FindMethod(typeof(PlayerInventory), name);
            if (m != null) yield return m;
        }
    }
    private static void Prefix() => Shooting = true;
    private static void Finalizer() => Shooting = false;
}

[HarmonyPatch(typeof(PlayerInfo), "LocalPlayerCancelSmokeBombInvisibility")]
internal static class SilencerCancelPatch
{
    /// <summary>
    /// Returning false skips the original, so smoke invisibility is not cancelled by a shot fired
    /// while the local player has p_silencer. Cancels made outside a Shoot call still go through.
    /// </summary>
    private static bool Prefix() => !SilencerShootPatch.Shooting || !Buffs.Has("p_silencer");
}

[HarmonyPatch(typeof(PlayerInfo), "HonkGolfCart")]
internal static class NitroPatch
{
    /// <summary>
    /// Boosts only the local player in seat 0. If reading ActiveGolfCartSeat throws, the catch
    /// treats the player as ineligible and returns.
    /// </summary>
    private static void Postfix(PlayerInfo __instance)
    {
        if (!__instance.isLocalPlayer || !Buffs.Has("g_nitro") || __instance.Movement == null) return;
        try
        {
            if (__instance.ActiveGolfCartSeat.seat != 0) return;
        }
        catch
        {
            return;
        }
        if (Fx.Ready("nitro", __instance, null, 10f)) SpeedBoost.GiveDirect(__instance.Movement, 2f);
    }
}

[HarmonyPatch(typeof(PlayerMovement), "InformEnteredGolfCart")]
internal static class EnterCartPatch
{
    private static void Postfix(PlayerMovement __instance)
    {
        if (!__instance.isLocalPlayer) return;
        int stacks = Buffs.Stacks("c_drivethru");
        // The boost grows with stacks: one c_drivethru stack gives 2 + 1 = 3.
        if (stacks > 0 && Fx.Ready("drivethru", Fx.Me, null, 15f)) SpeedBoost.GiveDirect(__instance, 2f + stacks);
    }
}

[HarmonyPatch(typeof(PlayerMovement), "InformExitedGolfCart")]
internal static class ExitCartPatch
{
    private static void Postfix(PlayerMovement __instance)
    {
        if (!__instance.isLocalPlayer) return;
        int ghost = Buffs.Stacks("c_ghostrider");
        // The Vanish argument grows with stacks: one c_ghostrider stack gives 3.
        if (ghost > 0) Fx.Vanish(2f + ghost);
        if (!Buffs.Has("g_getaway") || Plugin.Instance == null) return;
        Plugin.Instance.StartCoroutine(Getaway(__instance));
    }

    /// <summary>
    /// Waits one frame first, so it reads the velocity after the exit has taken effect. Horizontal
    /// speed under 5 gets nothing. Otherwise x and z are each scaled by sqrt(1.5) ≈ 1.22 while y is
    /// kept, so 10 m/s becomes about 12.2. After 1.2 seconds a speed boost of 3 follows if the
    /// movement object still exists.
    /// </summary>
    private static IEnumerator Getaway(PlayerMovement m)
    {
        yield return null;
        Rigidbody rb = m != null && m.PlayerInfo != null ? m.PlayerInfo.Rigidbody : null;
        if (rb == null) yield break;
        Vector3 v = rb.linearVelocity;
        Vector3 flat = new Vector3(v.x, 0f, v.z);
        if (flat.magnitude < 5f) yield break;
        float k = Mathf.Sqrt(1.5f);
        rb.linearVelocity = new Vector3(v.x * k, v.y, v.z * k);
        yield return new WaitForSeconds(1.2f);
        if (m != null) SpeedBoost.GiveDirect(m, 3f);
    }
}

[HarmonyPatch]
internal static class RecoilPatch
{
    private static MethodBase TargetMethod() => Fx.FindMethod(typeof(PlayerInventory), "<ShootDuelingPistolRoutine>g__Shoot");
    /// <summary>
    /// Pushes the local shooter backwards and up unless they are in a cart. One g_recoil stack adds
    /// 7 back and 4 up; each further stack adds 4 back and 2 up, so 3 stacks give 15 back and 8 up.
    /// </summary>
    private static void Postfix(PlayerInventory __instance)
    {
        int stacks = Buffs.Stacks("g_recoil");
        PlayerInfo player = __instance.PlayerInfo;
        if (stacks <= 0 || !__instance.isLocalPlayer || player == null || player.Movement == null || Local.InCart(player)) return;
        try
        {
            // The facing is flattened and normalised so that looking up or down does not change
            // the backward push.
            Vector3 back = -player.transform.forward;
            back.y = 0f;
            back.Normalize();
            Vector3 velocity = player.Movement.Velocity + back * (7f + 4f * (stacks - 1)) + Vector3.up * (4f + 2f * (stacks - 1));
            // Velocity is written through a reflected property setter. Any exception is logged
            // rather than thrown out of the pistol routine.
            setVelocity?.Invoke(player.Movement, new object[] { velocity });
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Recoil failed: " + e);
        }
    }
    private static readonly MethodInfo setVelocity = AccessTools.PropertySetter(typeof(PlayerMovement), "Velocity");
}

[HarmonyPatch(typeof(Hittable), "HitWithItem")]
internal static class SugarRushPatch
{
    /// <summary>
    /// Rewards the local player for hitting another player with a non-bonus dueling pistol shot,
    /// with a boost of 1 + stacks.
    /// </summary>
    private static void Prefix(Hittable __instance, ItemType itemType, ItemUseId itemUseId, PlayerInventory itemUser)
    {
        int stacks = Buffs.Stacks("a_sugar");
        if (stacks <= 0 || itemType != ItemType.DuelingPistol || Fx.IsBonus(itemUseId) || itemUser == null || !itemUser.isLocalPlayer) return;
        Entity target = __instance.AsEntity;
        if (target == null || !target.IsPlayer || Fx.IsMe(target.PlayerInfo)) return;
        PlayerInfo user = itemUser.PlayerInfo;
        if (user != null && user.Movement != null && Fx.Ready("sugar", user, null, 1f)) SpeedBoost.GiveDirect(user.Movement, 1f + stacks);
    }
}

[HarmonyPatch]
internal static class DeadeyePatch
{
    private static MethodBase TargetMethod() => Fx.FindMethod(typeof(PlayerInventory), "<ShootElephantGunRoutine>g__Shoot");
    private static float Scale(float v) => v * Buffs.Mult("p_deadeye");
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        Fx.AfterGetter(code, typeof(ItemSettings), "ElephantGunMaxInaccuracyAngle", AccessTools.Method(typeof(DeadeyePatch), "Scale"));
}

[HarmonyPatch(typeof(PlayerMovement), "ApplyGravity")]
internal static class UpdraftPatch
{
    private static void Prefix(PlayerMovement __instance) => Fx.Owner = __instance.isLocalPlayer ? __instance.PlayerInfo : null;
    private static void Finalizer() => Fx.Owner = null;
    /// <summary>
    /// Fx.Owner is set only for the local player, so other players' movement keeps the unscaled
    /// gravity.
    /// </summary>
    private static float Gravity(float v) => Fx.Owner != null ? v * Buffs.Mult("s_updraft") : v;
    /// <summary>
    /// Widens the linger window by 50% per s_updraft stack: 2 stacks multiply the start speed by 2.
    /// </summary>
    private static float Window(float v) => Fx.Owner != null && Buffs.Has("s_updraft") ? v * (1f + 0.5f * Buffs.Stacks("s_updraft")) : v;
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        code = Fx.AfterGetter(code, typeof(ItemSettings), "SpringBootsJumpPeakLingerGravityFactor", AccessTools.Method(typeof(UpdraftPatch), "Gravity"));
        return Fx.AfterGetter(code, typeof(ItemSettings), "SpringBootsJumpPeakLingerStartSpeed", AccessTools.Method(typeof(UpdraftPatch), "Window"));
    }
}

[HarmonyPatch(typeof(PlayerMovement), "SetIsInSpringBootsJump")]
internal static class GroundPoundPatch
{
    private static void Prefix(PlayerMovement __instance, bool isInJump, bool fromLanding)
    {
        // As a Prefix, this runs before the state changes, so IsInSpringBootsJump still reports
        // the jump that is ending. Only a landing exit from a spring boots jump triggers the
        // blast.
        if (isInJump || !fromLanding || !__instance.isLocalPlayer || !Buffs.Has("a_pound") || !__instance.IsInSpringBootsJump) return;
        if (!Fx.Ready("pound", Fx.Me, null, 1.5f)) return;
        Fx.LocalBlast(__instance.transform.position, 4f, true, "pound");
    }
}

[HarmonyPatch(typeof(CourseManager), "InformPlayerKnockedOutInternal")]
internal static class HostKnockoutPatch
{
    /// <summary>
    /// Runs for every knockout, on any player, using each player's synced stacks. byOther excludes
    /// knockouts with no responsible player and self-knockouts, and three of the four effects
    /// require it. Exceptions are logged so a failing effect does not escape the knockout handling.
    /// </summary>
    private static void Postfix(PlayerMovement knockedOutPlayer, PlayerInfo responsiblePlayer, KnockoutType knockoutType)
    {
        try
        {
            PlayerInfo victim = knockedOutPlayer != null ? knockedOutPlayer.PlayerInfo : null;
            if (victim == null) return;
            bool byOther = responsiblePlayer != null && responsiblePlayer != victim;
            // With s_conductor, the victim strikes back at the player responsible.
            if (byOther && BuffSync.StacksFor(victim, "s_conductor") > 0 && Fx.Ready("conductor", victim, null, 30f)) Fx.StrikePlayer(responsiblePlayer, victim);
            if (byOther && knockoutType == KnockoutType.Lightning && BuffSync.StacksFor(responsiblePlayer, "s_chain") > 0 && Fx.Ready("chain", responsiblePlayer, null, 2f))
            {
                // A lightning knockout by a player with s_chain strikes the nearest other player
                // within 10 of the victim, leaving out both the attacker and the victim.
                PlayerInfo next = Fx.Nearest(Fx.Pos(victim), 10f, new[] { responsiblePlayer, victim });
                if (next != null) Fx.StrikePlayer(next, responsiblePlayer);
            }
            if (byOther && knockoutType == KnockoutType.ElectromagnetShield)
            {
                int electric = BuffSync.StacksFor(responsiblePlayer, "c_electric");
                // The chance is 0.25 + 0.25 per c_electric stack, capped at 1: one stack gives
                // 0.5, three or more always roll true.
                if (electric > 0 && Fx.Roll(Mathf.Min(1f, 0.25f + 0.25f * electric)) && Fx.TargetReady(responsiblePlayer, victim)) Fx.StrikePlayer(victim, responsiblePlayer);
            }
            // The dead man's mine is planted 0.3 above the victim with a bonus use id and the
            // victim's inventory as owner, so BonusMineOwnerPatch keeps it from exploding on the
            // victim.
            if (BuffSync.StacksFor(victim, "d_deadman") > 0 && victim.Inventory != null && Fx.Ready("deadman", victim, null, 20f))
                CourseManager.ServerSpawnLandmine(Fx.Pos(victim) + Vector3.up * 0.3f, Quaternion.identity, Vector3.zero, Vector3.zero,
                    LandmineArmType.Planted, Fx.BonusId(victim, ItemType.Landmine, false), victim.Inventory);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Knockout effects failed: " + e);
        }
    }
}

[HarmonyPatch(typeof(Hittable), "UserCode_CmdHitWithItem__ItemType__ItemUseId__Vector3__Vector3__Vector3__Single__PlayerInventory__Boolean__Boolean__Boolean__Double__UInt64__NetworkConnectionToClient")]
internal static class HostItemHitPatch
{
    /// <summary>
    /// Runs before the hit command is handled, for a player hitting another player. Returning true
    /// lets the normal hit proceed, including after a logged exception.
    /// </summary>
    private static bool Prefix(Hittable __instance, ItemType itemType, PlayerInventory itemUser, bool isReflected)
    {
        try
        {
            Entity entity = __instance.AsEntity;
            if (entity == null || !entity.IsPlayer || itemUser == null) return true;
            PlayerInfo target = entity.PlayerInfo;
            PlayerInfo user = itemUser.PlayerInfo;
            if (target == null || user == null || target == user) return true;
            if (!isReflected && itemType == ItemType.DuelingPistol)
            {
                int caller = BuffSync.StacksFor(user, "s_caller");
                // The chance is 0.35 per s_caller stack, capped at 0.7. On success the pistol hit
                // is replaced by a strike, and returning false skips the original handler.
                if (caller > 0 && Fx.Roll(Mathf.Min(0.7f, 0.35f * caller)) && Fx.Ready("caller", user, target, 1f))
                {
                    Fx.StrikePlayer(target, user);
                    return false;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Item hit effects failed: " + e);
        }
        return true;
    }
}

[HarmonyPatch(typeof(PlayerInventory), "UserCode_CmdInformUsedFlashCamera__Hittable[]__Single[]__UInt64__NetworkConnectionToClient")]
internal static class HostFlashPatch
{
    /// <summary>
    /// Runs before the flash command is handled and edits its arrays in place. With a p_lens
    /// multiplier above 1, every reported distance is divided by it: a distance of 30 with a
    /// multiplier of 1.5 becomes 20.
    /// </summary>
    private static void Prefix(PlayerInventory __instance, Hittable[] hitHittables, float[] hitHittableDistances)
    {
        try
        {
            PlayerInfo user = __instance.PlayerInfo;
            if (user == null || hitHittables == null) return;
            float lens = BuffSync.MultFor(user, "p_lens");
            if (lens > 1f && hitHittableDistances != null)
            {
                for (int i = 0; i < hitHittableDistances.Length; i++) hitHittableDistances[i] /= lens;
            }
            int flashbolt = BuffSync.StacksFor(user, "c_flashbolt");
            if (flashbolt <= 0) return;
            foreach (Hittable hittable in hitHittables)
            {
                Entity entity = hittable != null ? hittable.AsEntity : null;
                if (entity == null || !entity.IsPlayer || entity.PlayerInfo == user) continue;
                // Each other player in the hit list is rolled for separately at 0.35 per
                // c_flashbolt stack, capped at 1, and is struck only if Fx.TargetReady also allows
                // it.
                if (Fx.Roll(Mathf.Min(1f, 0.35f * flashbolt)) && Fx.TargetReady(user, entity.PlayerInfo)) Fx.StrikePlayer(entity.PlayerInfo, user);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[HoleBuffs] Flash effects failed: " + e);
        }
    }
}
}
