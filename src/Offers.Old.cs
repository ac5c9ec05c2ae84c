/*
 * Rolls the card offers: class choices, starter cards, and normal, combo and legendary rounds,
 * plus text describing the schedule and the chosen classes. Each roll draws from MyPool, which
 * filters the buff pool by disabled ids, stack limits and group rules, and in Classes mode by the
 * player's classes. Whether a hole is a combo round comes from a hash of the course seed and the
 * hole number, so all players agree, while card choice uses a local Random. RerollsUsed is shared
 * state that ResetCourse zeroes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HoleBuffs
{
    public class Offer
    {
        public OfferKind Kind;
        public int HoleNumber;
        public bool ComboRound;
        public string StarterClass;
        public List<BuffDef> Cards = new List<BuffDef>();
    }

    // All card rolling lives here; the patches just ask.
    public static class Offers
    {
        private static readonly System.Random rng = new System.Random();

        public static int RerollsUsed;

        /// <summary>
        /// A setting of 99 or more counts as unlimited and always reports 99.
        /// </summary>
        public static int RerollsLeft => Settings.Active.Rerolls >= 99
            ? 99 : Math.Max(0, Settings.Active.Rerolls - RerollsUsed);

        public static void ResetCourse() => RerollsUsed = 0;

        private static List<T> Shuffle<T>(IEnumerable<T> items)
        { return items.OrderBy(_ => rng.Next()).ToList(); }

        private static bool Enabled(BuffDef b) => !Settings.Active.Disabled.Contains(b.Id);

        private static RuleSet Rules => Settings.Active;
        public static bool ClassesMode => Rules.Mode == GameMode.Classes;
        public static bool NeedsClassPick => ClassesMode && Buffs.MyClasses.Count < Rules.ClassCount;

        public static List<ClassDef> RollClasses()
        {
            return Shuffle(Buffs.Classes.Where(c => !Buffs.MyClasses.Contains(c.Id)))
                .Take(Rules.ClassesOffered).ToList();
        }

        private static IEnumerable<BuffDef> MyPool()
        {
            // Combo cards are left out here and come only from PickCombo.
            return Buffs.Pool.Where(b => !b.IsCombo && Enabled(b)
                && Buffs.CanTakeMore(b) && Buffs.GroupAllows(b)
                && (!ClassesMode || Buffs.MyClasses.Contains(b.Class)));
        }

        // One course per seed, so combo rounds land on the same holes for
        // everyone. A 32-bit mix rather than System.Random.
        private static uint Mix(int seed, int hole)
        {
            // Mixes the hole with a fixed multiplier into the seed, then runs shift, xor and
            // multiply rounds so that neighbouring holes give unrelated values.
            uint h = (uint)(seed ^ (hole * unchecked((int)0x9E3779B1)));
            h ^= h >> 16; h *= 0x7FEB352D; h ^= h >> 15; h *= 0x846CA68B; h ^= h >> 16;
            return h;
        }

        public static bool IsComboRound(int holeNumber)
        {
            var rules = Rules;
            // No combos when the chance is 0 or before ComboFrom, and never on a legendary round.
            if (rules.ComboChance <= 0 || holeNumber < rules.ComboFrom) return false;
            if (rules.IsLegendaryRound(holeNumber)) return false;
            // ComboChance acts as a percentage: with 35, hash values whose remainder mod 100 is
            // below 35 qualify.
            return Mix(Settings.CourseSeed(), holeNumber) % 100 < rules.ComboChance;
        }

        private static BuffDef PickCombo()
        {
            var pool = Buffs.Pool.Where(b => b.IsCombo && Enabled(b)
                && Buffs.CanTakeMore(b));
            // In classes mode a combo needs both of its classes.
            if (ClassesMode) pool = pool.Where(b => Buffs.MyClasses.Contains(b.Class)
                && Buffs.MyClasses.Contains(b.Class2));
            var all = pool.ToList();
            // Returns null when nothing qualifies, and Roll then gives a round with no combo.
            return all.Count > 0 ? all[rng.Next(all.Count)] : null;
        }

        public static Offer RollStarter(string cls)
        {
            var offer = new Offer
            {
                Kind = OfferKind.Starter, HoleNumber = 0, StarterClass = cls,
                Cards = Shuffle(MyPool().Where(b => b.Class == cls && b.Tier == CardTier.Common))
                    .Take(Rules.CardsOffered).ToList(),
            };
            return offer;
        }

        public static Offer Roll(int holeNumber)
        {
            var rules = Rules;
            var offer = new Offer { HoleNumber = holeNumber };

            if (rules.IsLegendaryRound(holeNumber))
            {
                var legendaries = Shuffle(MyPool().Where(b => b.Tier == CardTier.Legendary))
                    .Take(Math.Max(rules.CardsOffered, 4)).Take(6).ToList();
                if (legendaries.Count > 0)
                {
                    offer.Kind = OfferKind.Legendary;
                    offer.Cards = legendaries;
                    return offer;
                }
                // Nothing to offer: fall through to a normal round.
            }

            offer.Kind = OfferKind.Normal;
            int count = rules.CardsOffered;
            if (IsComboRound(holeNumber))
            {
                var combo = PickCombo();
                // The combo card fills one of the count slots.
                if (combo != null) { offer.Cards.Add(combo); offer.ComboRound = true; }
            }

            bool uncommonOpen = holeNumber >= rules.UncommonFrom;
            var remaining = MyPool().Where(b => b.Tier == CardTier.Common
                || uncommonOpen && b.Tier == CardTier.Uncommon).ToList();

            // Outside Classes mode, a single null entry means no class filter.
            var classes = ClassesMode ? Shuffle(Buffs.MyClasses) : new List<string> { null };

            // One pass of classes so every chosen class shows up in a round of 3.
            for (int i = 0; offer.Cards.Count < count && remaining.Count > 0; i++)
            {
                string cls = classes.Count > 0 ? classes[i % classes.Count] : null;
                // Once uncommons unlock, each card aims for an uncommon 40% of the time; if no
                // card of the wanted tier is left, the whole pool is used.
                bool wantUncommon = uncommonOpen && rng.NextDouble() < 0.4;
                var pool = remaining.Where(b => cls == null || b.Class == cls).ToList();
                // A class with nothing left falls back to cards of any class.
                if (pool.Count == 0) pool = remaining;
                var tiered = pool.Where(b => (b.Tier == CardTier.Uncommon) == wantUncommon).ToList();
                if (tiered.Count > 0) pool = tiered;
                var pick = pool[rng.Next(pool.Count)];
                offer.Cards.Add(pick);
                // Removing each pick keeps one offer free of duplicates.
                remaining.Remove(pick);
            }
            // A final shuffle keeps the combo and the class order from showing in card position.
            offer.Cards = Shuffle(offer.Cards);
            return offer;
        }

        /// <summary>
        /// The stack gain comes from Buffs.GainFor using the CardPower rule.
        /// </summary>
        public static void OnPicked(BuffDef card) => Buffs.Add(card, Buffs.GainFor(card, Rules.CardPower));

        public static bool StillAllowed(BuffDef card) => Buffs.CanTakeMore(card) && Buffs.GroupAllows(card);

        public static string ClassSummary()
        {
            if (!ClassesMode) return null;
            var names = Buffs.MyClasses.Select(id => Buffs.GetClass(id)?.Name).ToList();
            // Adds placeholders for unpicked classes: one of two picked gives "Name  +  (class to
            // pick)".
            for (int i = names.Count; i < Rules.ClassCount; i++) names.Add("(class to pick)");
            return string.Join("  +  ", names);
        }

        public static string ScheduleText()
        {
            var rules = Rules;
            string text = $"Uncommon cards unlock after hole {rules.UncommonFrom}.";
            var legendary = new[] { rules.LegendaryAt1, rules.LegendaryAt2 }
                .Where(h => h > 0).Distinct().OrderBy(h => h).ToList();
            if (legendary.Count > 0)
                text = text + "  Legendary picks after hole " + string.Join(" and ", legendary) + ".";
            if (rules.ComboChance > 0) text += $"  Combo cards from hole {rules.ComboFrom}.";
            return text;
        }
    }
}
