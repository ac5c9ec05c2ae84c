using BepInEx.Configuration;
using Mirror;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace HoleBuffs
{
    // Item-box randomness:
    //   Balance: per-item weight multipliers for class items - one BepInEx config line.
    //   Depot:   40% of rolls give one of two fighter items instead.
    //   Opt-in:  boxed while ahead of your own ball, Spring Boots-only
    //            (uses the game's "ahead of ball" pool; BepInEx config).
    internal static class ItemOdds
    {
        static readonly System.Random rng = new System.Random();

        static ConfigEntry<string> balanceCfg;
        static readonly Dictionary<ItemType, float> balance = new Dictionary<ItemType, float>();
        // Changeable by host. true = boxes you touch while ahead of your ball
        // drop only spring boots.
        public static ConfigEntry<bool> aheadSpringBoots;
        const string DefaultBalance =
            "Thunderstorm=0.8, Landmine=1, Smoke=1, GolfCart=1, Airhorn=1.25, " +
            "FreezeBomb=1, Railgun=1, Rocket=1, ElephantGun=1, RocketDriver=1, FlashCamera=1.25";

        public static void Init(ConfigFile config)
        {
            aheadSpringBoots = config.Bind("ItemBoxes", "AheadOfBallSpringBootsOnly", false,
                "HOST only. true = item boxes you touch while ahead of your ball give only "
                + "Spring Boots (the game's 'ahead of ball' pool). false = every box uses the "
                + "same odds wherever you are.");
            balanceCfg = config.Bind("ItemBoxes", "WeightMultipliersV13", DefaultBalance,
                "Classes mode, HOST only. Multiplies how often each class item drops "
                + "(1 = its common/uncommon chance, 0.8 = 20% rarer, 1.25 = 25% more often). "
                + "Items not listed use 1.");
            Parse();
            // Fires for any setting in the file, not only this key.
            config.SettingChanged += (_, __) => Parse();
        }

        static void Parse()
        {
            // Cleared first so entries removed from the config fall back to 1.
            balance.Clear();
            foreach (string part in (balanceCfg?.Value ?? DefaultBalance).Split(','))
            {
                string[] kv = part.Split('=');
                // Malformed entries are skipped silently. The invariant culture makes "0.8" parse
                // on any locale. Negatives are clamped to 0, and Add then leaves that item out
                // entirely.
                if (kv.Length == 2 && Enum.TryParse(kv[0].Trim(), true, out ItemType item) &&
                    float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float m))
                    balance[item] = Math.Max(0f, m);
            }
        }

        public static float Balance(ItemType t) => balance.TryGetValue(t, out float m) ? m : 1f;

        // Weight of each of the 4 always-included starters: what the classes'
        // own items leave of 100 (at least 5), shared four ways.
        public static float StarterWeight(RuleSet r) =>
            Math.Max(5f, 100f - r.ClassCount * (r.CommonItemPct + r.UncommonItemPct)) / 4f;

        // The full pool: 4 always-included starters + every listed item the
        // player can roll from their own classes (multi-class buffs stack a
        // box's chance, since each class item is its own entry).
        public static List<(ItemType, float)> TableFor(IEnumerable<string> classIds, RuleSet r = null)
        {
            r = r ?? Settings.Active;
            var t = new List<(ItemType, float)>();
            // Starters get what the class items leave of 100, floored at 5, split four ways. With
            // 2 classes at 20% common and 10% uncommon each, that is (100 - 60) / 4 = 10 per
            // starter. With 4 classes it is max(5, -20) / 4 = 1.25.
            float basic = StarterWeight(r);
            foreach (var s in Buffs.StartingItems) t.Add((s, basic));
            foreach (string id in classIds)
            {
                var c = Buffs.GetClass(id);
                if (c == null) continue;
                Add(t, c.CommonItem, r.CommonItemPct * Balance(c.CommonItem));
                Add(t, c.UncommonItem, r.UncommonItemPct * Balance(c.UncommonItem));
            }
            return t;
        }

        static void Add(List<(ItemType, float)> table, ItemType item, float weight)
        {
            // A weight of 0 (balance multiplier 0) keeps the item out of the pool.
            if (weight <= 0f || item == ItemType.None) return;
            int i = table.FindIndex(t => t.Item1 == item);
            if (i >= 0) table[i] = (item, table[i].Item2 + weight);   // shared class item: weights add up
            else table.Add((item, weight));
        }

        // What a player's current classes mean for them, for the menu.
        public static List<(ItemType, float)> TableFor(PlayerInfo player) =>
            TableFor(Buffs.Classes.Where(c => BuffSync.StacksFor(player, "cls_" + c.Id) > 0).Select(c => c.Id));

        public static string Describe(List<(ItemType, float)> table)
        {
            float total = table.Sum(t => t.Item2);
            // Avoids dividing by zero. The rounded percents may not sum to exactly 100.
            if (total <= 0f) return "";
            return string.Join("  ·  ", table.Select(t => $"{Pretty(t.Item1)} {Math.Round(100f * t.Item2 / total)}%"));
        }

        /// <summary>
        /// Other names get a space before each capital that follows a lowercase letter, e.g.
        /// "JumboBurger" becomes "Jumbo Burger".
        /// </summary>
        public static string Pretty(ItemType t) => t switch
        {
            ItemType.Shield => "Shield",
            ItemType.Pistol => "Pistol",
            ItemType.Smoke => "Smoke Bomb",
            ItemType.Rocket => "Rocket Launcher",
            _ => Regex.Replace(t.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
        };

        // Depot: on any item roll, 40% of the time roll one of two
        // items (Rocket Launcher or Landmine) instead.
        public static bool DepotRoll(PlayerInfo player, out ItemType item)
        {
            item = ItemType.None;
            // Without the depot card no random number is drawn. With it, each fighter item comes
            // up 20% of the time.
            if (BuffSync.StacksFor(player, "d_depot") <= 0 || rng.NextDouble() >= 0.4) return false;
            item = rng.Next(2) == 0 ? ItemType.Rocket : ItemType.Landmine;
            return true;
        }

        public static ItemType Pick(List<(ItemType, float)> table)
        {
            float total = table.Sum(t => t.Item2);
            // r lies in [0, total). With weights 10 and 30, r = 25 passes the first entry (acc 10)
            // and lands on the second (acc 40).
            float r = (float)rng.NextDouble() * total, acc = 0f;
            foreach (var t in table)
            {
                acc += t.Item2;
                if (r < acc) return t.Item1;
            }
            // Reached only when float rounding leaves r equal to the last running total. An empty
            // table throws here, and the Prefix catch then falls back to the game's pick.
            return table[table.Count - 1].Item1;
        }
    }

    // Replaces the item-box draw with the player's own classes' pool.
    [HarmonyLib.HarmonyPatch(typeof(ItemSpawnerSettings), "GetRandomItemFor")]
    static class ItemOddsPatch
    {
        // Looked up once; null when the field can't be found.
        static readonly HarmonyLib.AccessTools.FieldRef<ItemSpawnerSettings, bool> hasAheadPool = Ref();
        static HarmonyLib.AccessTools.FieldRef<ItemSpawnerSettings, bool> Ref()
        {
            // Throws when the field is absent. The resulting null turns the ahead-of-ball rule
            // off.
            try { return HarmonyLib.AccessTools.FieldRefAccess<ItemSpawnerSettings, bool>("hasAheadOfBallItemPool"); }
            catch { return null; }
        }

        static bool Prefix(ItemSpawnerSettings __instance, PlayerInfo player, ref ItemType __result)
        {
            try
            {
                // With no player there is no class pool to draw from, so the game's own pick runs.
                if (player == null) return true;
                // Minigames override everything: Cart Race = carts only.
                if (Minigames.HostCartRace) { __result = ItemType.GolfCart; return false; }
                // Host rule, off by default (see ItemOdds.aheadSpringBoots).
                if (ItemOdds.aheadSpringBoots != null && ItemOdds.aheadSpringBoots.Value &&
                    hasAheadPool != null && hasAheadPool.Invoke(__instance) &&
                    player.AsGolfer != null && player.AsGolfer.IsAheadOfBall)
                { __result = ItemType.SpringBoots; return false; }
                // Checked before the mode test, so the depot applies in every mode, not just
                // Classes.
                if (ItemOdds.DepotRoll(player, out ItemType depot)) { __result = depot; return false; }
                // Outside Classes mode the game's own odds are used.
                if (Settings.Active.Mode != GameMode.Classes) return true;

                // Used only for the log line below.
                var classes = Buffs.Classes.Where(c => BuffSync.StacksFor(player, "cls_" + c.Id) > 0).ToList();
                var table = ItemOdds.TableFor(player);
                __result = ItemOdds.Pick(table);
                Plugin.Log.LogInfo($"[HoleBuffs] Item box: {player.PlayerId?.PlayerNameNoRichText} " +
                    $"({(classes.Count > 0 ? string.Join(" + ", classes.Select(c => c.Name)) : "no classes seen")}) got " +
                    $"{ItemOdds.Pretty(__result)}.");
                return false;
            }
            catch (Exception e)
            {
                // Logged as an error so the failure is always visible.
                Plugin.Log.LogError($"[HoleBuffs] Item odds failed, using the game's pick: {e}");
                // True lets the game's original method pick the item.
                return true;
            }
        }
    }

    // Lucky items: with Sleight of Hand a used consumable has a 35% chance to
    // be refunded; with the host's "unlimited pistol" minigame a Pistol use
    // always is. Host-side outcomes only: host dice.
    internal static class LuckyItems
    {
        static readonly System.Random rng = new System.Random();
        // Validated uses whose slot had not been decremented yet.
        static readonly Dictionary<PlayerInventory, HashSet<ulong>> pending = new Dictionary<PlayerInventory, HashSet<ulong>>();

        public enum Result { NotYet, Refunded, NoLuck }

        // Chance a used consumable survives. Pistol is 100% with the host's
        // unlimited-pistol minigame.
        public static float ChanceFor(PlayerInfo player, ItemType item)
        {
            // Checked before the Sleight of Hand card, so the unlimited-pistol minigame refunds
            // Pistols even without it.
            if (item == ItemType.Pistol && Minigames.HostUnlimitedPistol) return 1f;
            if (BuffSync.StacksFor(player, "p_sleight") <= 0) return 0f;
            return 0.35f;
        }

        // Whether a roll should be made at all (so non-lucky players add no cost).
        public static bool AnyRefundCards(PlayerInfo player) =>
            Minigames.HostUnlimitedPistol || BuffSync.StacksFor(player, "p_sleight") > 0;

        public static void AddPending(PlayerInventory inv, ulong hash)
        {
            if (!pending.TryGetValue(inv, out var set)) pending[inv] = set = new HashSet<ulong>();
            set.Add(hash);
        }

        // Retries queued uses once a slot has been decremented; drops every
        // hash whose outcome is decided.
        public static void ProcessPending(PlayerInventory inv)
        {
            if (!pending.TryGetValue(inv, out var set) || set.Count == 0) return;
            // Only NotYet hashes are kept, so each use is rolled at most once.
            set.RemoveWhere(h => TryRefund(inv, h) != Result.NotYet);
        }

        public static void ClearPending() => pending.Clear();

        // Refund one use of the slot a use-hash belongs to, by its value formula.
        public static Result TryRefund(PlayerInventory inv, ulong hash)
        {
            for (int i = 0; i < inv.slots.Count; i++)
            {
                var s = inv.slots[i];
                if (s.itemType == ItemType.None) continue;
                // Matches only after the slot has been decremented, since the hash is taken at the
                // use count it had before. Until then the use reports NotYet.
                if (s.GetUsageValidationHash(s.remainingUses + 1) != hash) continue;
                float chance = ChanceFor(inv.PlayerInfo, s.itemType);
                // NoLuck is final. The hash leaves the pending set and that use is never rolled
                // again.
                if (chance <= 0f || rng.NextDouble() >= chance) return Result.NoLuck;
                s.remainingUses++;                 // un-consume the use
                inv.slots[i] = s;
                inv.ServerReturnItemUse(hash);     // re-arm the hash
                Plugin.Log.LogInfo($"[HoleBuffs] Lucky! {inv.PlayerInfo?.PlayerId?.PlayerName} kept a use of {s.itemType}.");
                return Result.Refunded;
            }
            // A hash that matches no slot stays queued until ClearPending.
            return Result.NotYet;                  // use not consumed yet
        }
    }

    // A validated use is rolled at once; if its slot isn't decremented yet
    // it waits for DecrementUseFromSlotAt.
    [HarmonyLib.HarmonyPatch(typeof(PlayerInventory), "ServerValidateAndConsumeItemUse")]
    static class LuckyValidatePatch
    {
        static void Postfix(PlayerInventory __instance, ulong itemUseHash, bool __result)
        {
            // Nothing is rolled or queued unless validation succeeded on the server and the player
            // has a refund source.
            if (!__result || !__instance.isServer || !LuckyItems.AnyRefundCards(__instance.PlayerInfo)) return;
            if (LuckyItems.TryRefund(__instance, itemUseHash) == LuckyItems.Result.NotYet)
                LuckyItems.AddPending(__instance, itemUseHash);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerInventory), "DecrementUseFromSlotAt")]
    static class LuckyDecrementPatch
    {
        static void Postfix(PlayerInventory __instance)
        {
            if (__instance.isServer) LuckyItems.ProcessPending(__instance);
        }
    }
}
