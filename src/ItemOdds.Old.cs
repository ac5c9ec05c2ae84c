/*
 * Replaces the game's random item roll with the mod's odds. The patch first gives the depot card a
 * chance to hand out a pistol. In Classes mode it then builds a weighted table for the player and
 * draws from it; in other modes the game's own roll runs. Any exception falls back to the game's
 * pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace HoleBuffs
{
    internal static class ItemOdds
    {
        /// <summary>
        /// One generator is shared by the depot roll and the weighted pick.
        /// </summary>
        private static readonly Random rng = new Random();

        // The starting items at weight 1, plus every item of each class the player holds.
        public static List<(ItemType Item, float Weight)> TableFor(PlayerInfo player)
        {
            var rules = Settings.Active;
            var table = new List<(ItemType Item, float Weight)>();
            foreach (var it in Buffs.StartingItems) table.Add((it, 1f));

            foreach (var cls in Buffs.Classes)
            {
                // Skips classes the player holds no stacks of.
                if (BuffSync.StacksFor(player, "cls_" + cls.Id) <= 0) continue;
                foreach (var item in cls.Items)
                    if (!table.Any(t => t.Item == item))
                        table.Add((item, Math.Max(1, rules.ClassItemOdds)));
            }
            return table;
        }

        // A depot card gives one of the two pistols instead, 40% of the time.
        public static bool DepotRoll(PlayerInfo player, out ItemType item)
        {
            item = ItemType.None;
            // Gives up unless the player has a depot stack and NextDouble falls below 0.4; the two
            // guns are then equally likely.
            if (BuffSync.StacksFor(player, "d_depot") <= 0 || rng.NextDouble() >= 0.4) return false;
            item = rng.Next(2) == 0 ? ItemType.DuelingPistol : ItemType.ElephantGun;
            return true;
        }

        public static ItemType Pick(List<(ItemType Item, float Weight)> table)
        {
            float total = table.Sum(t => t.Weight);
            // The roll is uniform in [0, total); e.g. weights 1, 1, 3 give a total of 5, and a
            // roll of 2.7 passes the sums 1 and 2 and lands on the third item at sum 5.
            float roll = (float)rng.NextDouble() * total;
            float sum = 0f;
            foreach (var e in table)
            {
                sum += e.Weight;
                if (roll < sum) return e.Item;
            }
            // Reached only when float rounding leaves the roll at or above the final sum.
            return table[table.Count - 1].Item;
        }
    }

    // The game's own item roll.
    [HarmonyPatch(typeof(ItemSpawnerSettings), nameof(ItemSpawnerSettings.GetRandomItemFor))]
    internal static class ItemOddsPatch
    {
        /// <summary>
        /// Returning false skips the game's roll and keeps __result; returning true lets the game
        /// roll.
        /// </summary>
        private static bool Prefix(PlayerInfo player, ref ItemType __result)
        {
            try
            {
                if (player == null) return true;
                if (ItemOdds.DepotRoll(player, out var item)) { __result = item; return false; }

                if (Settings.Active.Mode != GameMode.Classes) return true;
                __result = ItemOdds.Pick(ItemOdds.TableFor(player));
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HoleBuffs] Item odds failed, using the game's pick: " + e);
                return true;
            }
        }
    }
}
