using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

// Tailwind: scale how hard the course's own wind pushes your ball.
[HarmonyPatch(typeof(Hittable), nameof(Hittable.ApplyAirDamping))]
static class TailwindPatch
{
    // Remember whose golf ball is being damped.
    static void Prefix(Hittable __instance)
    {
        // Cleared first, so a Hittable that is not a golf ball never inherits a previous owner.
        Fx.Owner = null;
        var e = __instance.AsEntity;
        if (e == null || !e.IsGolfBall) return;
        var ball = __instance.GetComponent<GolfBall>();
        var golfer = ball != null ? ball.Owner : null;
        Fx.Owner = golfer != null ? golfer.PlayerInfo : null;
    }

    static void Finalizer() => Fx.Owner = null;

    static float Scale(float v)
    {
        if (Fx.OwnerStacks(Focus.NoWindKey) > 0) return 0f;             // Non-Windy: no wind on your ball
        if (Chaos.IgnoresWind(Fx.Owner)) return 0f;             // Preferential Treatment
        // Each Glider stack removes 20%: two stacks leave 0.6, and five or more clamp to 0.
        float glide = 1f - 0.20f * Fx.OwnerStacks(Focus.StreakKey); // Glider: less wind per stack
        return v * Fx.OwnerMult("s_tailwind") * Mathf.Max(0f, glide);
    }

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> code)
    {
        var f = AccessTools.Method(typeof(TailwindPatch), nameof(Scale));
        // Head wind and cross wind are scaled the same way.
        return Fx.AfterGetter(
            Fx.AfterGetter(code, typeof(WindHittableSettings), "WindFactor", f),
            typeof(WindHittableSettings), "CrossWindFactor", f);
    }
}
