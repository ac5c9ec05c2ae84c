using System;
using BepInEx.Configuration;
using UnityEngine;

namespace HoleBuffs;

/// <summary>
/// First-place points: the game's points per finishing place are scaled so 1st gets the rules'
/// FirstPlacePoints and every other place keeps the game's spacing. 0 restores the game's own.
/// </summary>
public static class Scoring
{
    private static int[] gameDefault;

    public static void Init(ConfigFile config)
    {
        // The value itself is a rule (Settings); only the game's own table is forgotten here.
        gameDefault = null;
    }

    public static void SafeApply()
    {
        try
        {
            int[] points = GameManager.MatchSettings.PointsPerFinishPosition;
            if (points == null || points.Length == 0) return;
            gameDefault ??= (int[])points.Clone();
            int first = Settings.Active.FirstPlacePoints;
            for (int i = 0; i < points.Length; i++)
                points[i] = first <= 0 || gameDefault[0] <= 0 ? gameDefault[i] : Mathf.RoundToInt(gameDefault[i] * (float)first / gameDefault[0]);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[HoleBuffs] Couldn't apply first place points: " + e.Message);
        }
    }
}
