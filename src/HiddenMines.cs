/*
 * Hides, on each client, the renderers of planted landmines owned by another player who holds the
 * "c_hidden" card, and shows them again once that stops being true. A dictionary remembers the
 * visibility last applied to each mine, so renderers are only touched when the wanted state
 * changes. CourseEffects.Tick calls this every half second.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HoleBuffs;

internal static class HiddenMines
{
    private static readonly Dictionary<Landmine, bool> hidden = new();

    public static void Tick()
    {
        try
        {
            // invisibility is a pure client visual: each client hides the
            // planted mines of *other* players who hold the card; you still
            // see and avoid your own
            foreach (var mine in UnityEngine.Object
                         .FindObjectsByType<Landmine>(UnityEngine.FindObjectsSortMode.None))
            {
                var owner = mine.Owner != null ? mine.Owner.PlayerInfo : null;
                bool shouldHide = owner != null
                    && !Fx.IsMe(owner)
                    && mine.IsPlanted
                    && BuffSync.StacksFor(owner, "c_hidden") > 0;

                // A mine not yet in the dictionary always falls through, so its renderers get set
                // once.
                if (hidden.TryGetValue(mine, out bool current) && current == shouldHide)
                    continue;

                // Passing true also reaches child renderers that are currently inactive.
                foreach (var r in mine.GetComponentsInChildren<UnityEngine.Renderer>(true))
                    r.enabled = !shouldHide;
                hidden[mine] = shouldHide;
            }

            // Destroyed Unity objects compare equal to null, so this drops them; ToList is needed
            // because the keys can't be removed while they are being enumerated.
            foreach (var stale in hidden.Keys
                         .Where(k => k == null)
                         .ToList())
                hidden.Remove(stale);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[HoleBuffs] Hidden Mines: " + e.Message);
        }
    }
}
