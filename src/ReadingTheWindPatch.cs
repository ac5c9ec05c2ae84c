using HarmonyLib;
using UnityEngine;

namespace HoleBuffs
{
    /*
     * Read the Wind. Scales the flag on the swing power bar by how much the wind changes the
     * power a shot needs to reach the hole.
     */
    [HarmonyPatch(typeof(SwingPowerBarUi), nameof(SwingPowerBarUi.SetFlagIcon))]
    internal static class ReadingTheWindPatch
    {
        private static readonly System.Reflection.FieldInfo settingsField =
            AccessTools.Field(typeof(Hittable), "settings");
        private static float nextCalc;
        private static float factor = 1f;

        static void Prefix(ref float flagNormalizedSwingSpeed)
        {
            // A zero or negative flag speed is passed through unchanged.
            if (!Buffs.Has("z_readwind") || flagNormalizedSwingSpeed <= 0) return;

            if (Time.unscaledTime >= nextCalc)
            {
                // The launch model is re-run at most every 0.15 s of real time, and the result is
                // reused in between. Unscaled time keeps the refresh going while game time is
                // slowed or paused.
                nextCalc = Time.unscaledTime + 0.15f;
                factor = Factor();
            }

            flagNormalizedSwingSpeed *= factor;
        }

        /*
         * The power needed to carry the own ball to the hole in the current wind, over the power
         * needed in still air. Both are found by bisecting a simple launch model at the golfer's
         * current swing pitch.
         */
        private static float Factor()
        {
            try
            {
                PlayerInfo p = Fx.Me;
                PlayerGolfer g = p != null ? p.AsGolfer : null;
                GolfBall ball = g != null ? g.OwnBall : null;
                GolfHole hole = GolfHoleManager.MainHole;
                // The ball is null whenever the player is null, so p is only read once it is known
                // to exist.
                if (ball == null || hole == null || p.IsInJumboBurgerGiantForm) return 1f;
                // The chainsaw overrides club aim, so no Read the Wind power on top of it
                if (p.Inventory != null && p.Inventory.GetEffectivelyEquippedItem(true) == ItemType.Chainsaw) return 1f;

                float pitch = g.SwingPitch;
                if (pitch <= 0.01f) return 1f;

                Hittable hittable = ball.AsEntity != null ? ball.AsEntity.AsHittable : null;
                HittableSettings hs = hittable != null && settingsField != null
                    ? settingsField.GetValue(hittable) as HittableSettings : null;
                WindHittableSettings wind = hs != null ? hs.Wind : null;
                if (wind == null || !wind.IsAffectedByWind) return 1f;

                Vector3 w = WindManager.Wind;
                if (w.sqrMagnitude < 0.0001f) return 1f;

                // The height difference to.y goes to the model as the landing height, and only the
                // flat distance is used as the target.
                Vector3 to = hole.transform.position - ball.transform.position;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                float distance = flat.magnitude;
                // Under one unit from the hole the flag is left alone.
                if (distance < 1f) return 1f;
                Vector3 dir = flat / distance;
                float maxSpeed = hittable.SwingSettings.MaxPowerSwingHitSpeed * SwingMath.BallMult;
                float drag = GameManager.GolfBallSettings.LinearAirDragFactor;

                float calm = Solve(distance, to.y, dir, pitch, maxSpeed, drag,
                    Vector3.zero, wind.WindFactor, wind.CrossWindFactor);
                float windy = Solve(distance, to.y, dir, pitch, maxSpeed, drag,
                    w, wind.WindFactor, wind.CrossWindFactor);

                // Solve returns -1 when the hole is out of reach, and the factor then falls back
                // to 1.
                if (calm <= 0f || windy <= 0f) return 1f;
                // For example, windy 0.6 over calm 0.5 gives 1.2, moving the flag 20% further. The
                // result always stays within 0.5 to 1.6.
                return Mathf.Clamp(windy / calm, 0.5f, 1.6f);
            }
            catch { return 1f; }
        }

        /*
         * Bisects the fraction of full-power speed that carries the ball the given distance.
         * Returns -1 when even 1.6 times full power falls short.
         */
        private static float Solve(float distance, float dh, Vector3 dir, float pitchDeg,
            float maxSpeed, float drag, Vector3 wind, float wf, float cwf)
        {
            // The search spans 0.02 to 1.6 of full power. 22 halvings narrow that 1.58 range to
            // about 4e-7.
            float lo = 0.02f, hi = 1.6f;
            // If carry at the top of the range still falls short, no fraction inside it can reach,
            // so there is nothing to bisect.
            if (Carry(hi * maxSpeed, dh, dir, pitchDeg, drag, wind, wf, cwf) < distance) return -1f;
            for (int i = 0; i < 22; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Carry(mid * maxSpeed, dh, dir, pitchDeg, drag, wind, wf, cwf) < distance) lo = mid;
                else hi = mid;
            }
            return (lo + hi) * 0.5f;
        }

        private static float Carry(float speed, float dh, Vector3 dir, float pitchDeg,
            float drag, Vector3 wind, float wf, float cwf)
        {
            float a = pitchDeg * Mathf.Deg2Rad;
            Vector3 v = dir * (Mathf.Cos(a) * speed) + Vector3.up * (Mathf.Sin(a) * speed);
            Vector3 pos = Vector3.zero;
            // The step has a floor of 0.01 s. At the common 0.02 s physics step, 3000 steps cover
            // 60 s of flight.
            float dt = Mathf.Max(0.01f, Time.fixedDeltaTime);
            Vector3 gravity = Physics.gravity;
            bool hasWind = wind.sqrMagnitude > 0.000001f;

            for (int i = 0; i < 3000; i++)
            {
                v += gravity * dt;
                Vector3 ws = Vector3.zero;
                if (hasWind)
                {
                    // Wind along the ball's velocity is scaled by the wind factor, and the part
                    // across it by the cross-wind factor.
                    Vector3 along = Vector3.Project(wind, v);
                    ws = along * wf + (wind - along) * cwf;
                }
                Vector3 rel = v - ws;
                // Clamping to 1 means drag can at most bring the ball to the air's velocity, never
                // past it, even at high speed or with a large step.
                float dragAlpha = Mathf.Clamp01(drag * rel.sqrMagnitude * dt);
                v -= rel * dragAlpha;
                pos += v * dt;
                // The loop stops only on the way down, so rising through the landing height does
                // not count as landing.
                if (v.y < 0f && pos.y <= dh) break;
            }
            // Carry is measured along the aim line, so sideways drift adds nothing.
            return Vector3.Dot(pos, dir);
        }
    }
}
