using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Mirror;
using System.Linq;

namespace HoleBuffs
{
    /// <summary>
    /// Quick Recovery / To Your Feet / One More Thing: extra immunity is added at its source, whenever the local player's
    /// knockout immunity duration is checked.
    /// </summary>
    [HarmonyPatch]
    static class ImmunityPatch
    {
        static FieldInfo ownerField;
        static MethodBase TargetMethod()
        {
            foreach (var t in typeof(PlayerMovement).GetNestedTypes(BindingFlags.NonPublic))
            {
                // Looks for the local function inside StartKnockoutImmunity. Its closure's
                // <>4__this field holds the owning PlayerMovement.
                var m = AccessTools.GetDeclaredMethods(t).FirstOrDefault(x => x.Name.StartsWith("<StartKnockoutImmunity>g__IsStillInPlayerAggressionImmunity"));
                if (m == null) continue;
                ownerField = AccessTools.Field(t, "<>4__this");
                return m;
            }
            // Throwing makes patching fail visibly instead of leaving immunity unchanged.
            throw new System.Exception("[HoleBuffs] Couldn't find IsStillInPlayerAggressionImmunity");
        }

        static void Prefix(object __instance, ref float duration)
        {
            if (Buffs.ExtraImmunitySeconds <= 0f) return;
            var owner = ownerField.GetValue(__instance) as PlayerMovement;
            // Only the local player's immunity is extended.
            if (owner != null && owner.isLocalPlayer)
                duration += Buffs.ExtraImmunitySeconds;
        }
    }

    /// <summary>
    /// Quick Recovery, lying side: once the scaled minimum ground time has passed, the local player may start getting up
    /// as soon as they move or want to play an emote.
    /// </summary>
    [HarmonyPatch]
    static class GetUpStartPatch
    {
        static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(PlayerMovement))
            .First(m => m.Name.StartsWith("<UpdateDivingState>g__ShouldStartGettingUp"));

        static void Postfix(PlayerMovement __instance, ref bool __result)
        {
            // Can only turn false into true. It never cancels a get-up the game already decided.
            if (__result || !__instance.isLocalPlayer || Buffs.GetUpTimeMult == 1f) return;
            if (__instance.DivingState != DivingState.Recovering) return;
            // For example, a mult of 0.5 lets the player rise after half the normal minimum ground
            // time.
            float minGroundTime = GameManager.PlayerMovementSettings.DiveMinGroundTimeToGetUp * Buffs.GetUpTimeMult;
            if (Time.timeAsDouble - __instance.DivingStateTimestamp < minGroundTime) return;   // we only act early
            var info = __instance.PlayerInfo;
            __result = __instance.RawMoveVectorMagnitude > 0.1f || (info != null && info.WantsToPlayEmote);
        }
    }

    /// <summary>
    /// Quick Recovery, getting-up side: the local player returns to normal once the scaled getting-up duration has passed
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), "UpdateDivingState")]
    static class GetUpFinishPatch
    {
        static readonly MethodInfo setDivingState = AccessTools.Method(typeof(PlayerMovement), "SetDivingState");
        static void Postfix(PlayerMovement __instance)
        {
            if (!__instance.isLocalPlayer || Buffs.GetUpTimeMult == 1f) return;
            if (__instance.DivingState != DivingState.GettingUp) return;
            float duration = GameManager.PlayerMovementSettings.DiveGetUpDuration * Buffs.GetUpTimeMult;
            // Runs after the original. With a mult above 1, the game's own transition comes first,
            // so this only shortens.
            if (Time.timeAsDouble - __instance.DivingStateTimestamp >= duration)
                setDivingState.Invoke(__instance, new object[] { DivingState.Normal });
        }
    }
}
