/*
 * Damps upward bounces of a player's own ball on the green. It keeps the previous step's vertical
 * speed for each ball and scales the rebound when the ball flips from falling to rising.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

// Soft Landing: damp your own ball's bounce on the green.
[HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
static class SoftLandingPatch
{
    static readonly Dictionary<GolfBall, (float at, bool on)> greenCache
        = new Dictionary<GolfBall, (float, bool)>();
    static readonly Dictionary<GolfBall, float> lastVy = new Dictionary<GolfBall, float>();

    static void Postfix(GolfBall __instance)
    {
        try
        {
            var info = __instance.Owner != null ? __instance.Owner.PlayerInfo : null;
            if (info == null || BuffSync.StacksFor(info, "z_softlanding") <= 0) return;
            var rb = __instance.Rigidbody;
            if (rb == null || rb.isKinematic) return;

            var v = rb.linearVelocity;
            lastVy.TryGetValue(__instance, out float prevVy);
            lastVy[__instance] = v.y;

            // A bounce means falling faster than 1 last step and rising faster than 0.2 now, for
            // example −5 followed by +4.
            if (prevVy >= -1f || v.y <= 0.2f) return;        // not a bounce off the ground
            // The on-green check is cached per ball and refreshed after 0.2 s, so it isn't
            // recomputed on every bounce step.
            if (!greenCache.TryGetValue(__instance, out var g) || Time.time - g.at > 0.2f)
            {
                g = (Time.time, Focus.BallOnGreen(__instance));
                greenCache[__instance] = g;
            }
            if (!g.on) return;

            float keep = BuffSync.MultFor(info, "z_softlanding");   // 0..1
            if (keep <= 0f || keep >= 1f) return;
            // With keep at 0.5, a rebound of +4 becomes +2. Storing the damped value means the
            // next step compares against what was actually applied.
            rb.linearVelocity = new Vector3(v.x, v.y * keep, v.z);
            lastVy[__instance] = v.y * keep;
        }
        catch { }
    }
}
