using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HoleBuffs;

// The Long Putter (and its family): each copy is a bigger hit box. Stacks to a cap.
public static class Clubs
{
    public const float PerLevel = 0.05f;
    public const float MaxLong = 0.30f;
    public const float SledgeMult = 2f;

    public static readonly string[] PowerCards =
    {
        "s_perfect", "z_middlepath", "c_hiddenpath", "c_thunderbelly",
        "g_afterburner", "z_onaroll", "s_clutch",
    };

    /// <summary>
    /// Power-card stacks add 0.05 each, capped at +0.30. Four stacks give 1.20, six or more give
    /// 1.30, and Sledge doubles the result to 2.6.
    /// </summary>
    public static float ScaleFor(PlayerInfo p)
    {
        // With no player the club keeps its normal size.
        if (p == null) return 1f;
        int total = 0;
        foreach (var id in PowerCards) total += BuffSync.StacksFor(p, id);
        float s = 1f + Mathf.Min(MaxLong, PerLevel * total);
        if (BuffSync.StacksFor(p, "d_sledge") > 0) s *= SledgeMult;
        return s;
    }

    static readonly Dictionary<Equipment, Vector3> baseScale = new Dictionary<Equipment, Vector3>();
    static float nextUpdate;

    // Apply every half second: rescaling per frame would fight the animation's own scaling.
    public static void Tick()
    {
        if (Time.time < nextUpdate) return;
        // nextUpdate starts at zero, so the first call runs at once.
        nextUpdate = Time.time + 0.5f;

        foreach (var p in Fx.Players())
        {
            try
            {
                var cosmetics = p.GetComponentInChildren<PlayerCosmeticsSwitcher>(true);
                var club = cosmetics != null && cosmetics.rightHand != null
                    ? cosmetics.rightHand.GetEquipment(EquipmentType.Golfclub) : null;
                if (club == null) continue;

                // The first time a club is seen, its scale is stored as its base; every later read
                // would already include this scaling.
                if (!baseScale.TryGetValue(club, out var baseS))
                {
                    baseS = club.transform.localScale;     // remember the club's own size
                    baseScale[club] = baseS;
                }
                var want = baseS * ScaleFor(p);
                // Writes are skipped when the club is already within 0.001 of the wanted size.
                if ((club.transform.localScale - want).sqrMagnitude > 1e-6f)
                    club.transform.localScale = want;
            }
            catch { }
        }

        // Clubs come and go with the player; forget the dead ones.
        foreach (var k in baseScale.Keys.Where(k => k == null).ToList()) baseScale.Remove(k);
    }
}

// The local player's swing hit box.
[HarmonyPatch(typeof(GolfSettings), nameof(GolfSettings.GetLocalPlayerEffectiveSwingHitBoxSize))]
static class LongClubHitBoxPatch
{
    static void Postfix(ref Vector3 __result)
    {
        try
        {
            // The local player's hit box grows by the same factor as the visible club.
            __result *= Clubs.ScaleFor(GameManager.LocalPlayerInfo);
        }
        catch { }
    }
}
