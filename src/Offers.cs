using System;
using System.Collections.Generic;
using System.Linq;

namespace HoleBuffs
{
    /// <summary>
    /// One upgrade offer. Cards holds the hand. ComboRound is set only when a combo card was
    /// actually added. StarterClass is set only on starter offers, which use hole 0.
    /// </summary>
    public class Offer
    {
        public List<BuffDef> Cards = new List<BuffDef>();
        public OfferKind Kind;
        public int HoleNumber;
        public bool ComboRound;
        public string StarterClass;
    }

    /// <summary>
    /// Rolls upgrade offers per hole. Card draws use a local unseeded Random, so hands differ
    /// between clients. Only the combo-round decision comes from the shared course seed.
    /// </summary>
    public static class Offers
    {
        static readonly Random rng = new Random();

        // How many rerolls the local player has used this course.
        public static int RerollsUsed;
        public const double ChallengeWeight = 0.7;      // weight of a challenge vs a plain card when drawn

        public static int RerollsLeft
        {
            // A setting of 99 or more means unlimited and always reports 99. Otherwise the count
            // is clamped at 0, so going over never shows a negative number.
            get { return Settings.Active.Rerolls >= 99 ? 99 : Math.Max(0, Settings.Active.Rerolls - RerollsUsed); }
        }

        public static void ResetCourse() { RerollsUsed = 0; }

        // Course length for the schedule math. One definition so the roll and the HUD agree.
        // A pinned length wins; otherwise it follows the course's own hole count, and 0 when
        // that isn't known. Callers fall back to a fixed schedule when this returns 0.
        public static int CourseHoles()
        {
            int pinned = Settings.Active != null ? Settings.Active.CourseHoles : 0;
            return pinned > 0 ? pinned : GameCourseHoles();
        }
        public static int GameCourseHoles()
        {
            // Any failure reading the game's course state counts as unknown (0), so callers switch
            // to the fixed schedule.
            try { var c = GameManager.CurrentCourse; return c != null && c.Holes != null ? c.Holes.Length : 0; }
            catch { return 0; }
        }

        // What unlocks where, for this course length and rule set.
        // Fixed schedule (AutoSchedule off): Uncommon from UncommonFrom, Duo from ComboFrom,
        // legendaries at the two explicit holes.
        public class Sched
        {
            public int Holes;                              // course length this was built for
            public int UncommonFrom;
            public int ComboFrom;
            public List<int> Legendary = new List<int>();  // holes with a legendary pick
        }
        public static Sched Schedule(RuleSet r = null, int holes = -1)
        {
            r = r ?? Rules;
            if (holes < 0) holes = CourseHoles();
            var s = new Sched { Holes = holes };
            if (!r.AutoSchedule || holes <= 0)
            {
                s.UncommonFrom = r.UncommonFrom;
                s.ComboFrom = r.ComboFrom;
                foreach (int h in new[] { r.LegendaryAt1, r.LegendaryAt2 })
                    if (h > 0 && !s.Legendary.Contains(h)) s.Legendary.Add(h);
                return s;
            }
            // ~22% into the course, with a floor of hole 2.
            s.UncommonFrom = Math.Max(2, (int)Math.Round(holes * 0.22));
            // Combos always open at least one hole after uncommons. For 18 holes: UncommonFrom =
            // max(2, round(3.96)) = 4, and ComboFrom = max(5, round(5.04)) = 5.
            s.ComboFrom = Math.Max(s.UncommonFrom + 1, (int)Math.Round(holes * 0.28));
            // Legendaries: none on very short courses, otherwise up to 3, evenly spaced and late-weighted.
            int n = holes < 6 ? 0 : Math.Max(1, Math.Min(3, holes / 7));
            for (int i = 1; i <= n; i++)
            {
                // Dividing by n + 0.5 keeps even the last pick short of the final hole. For 18
                // holes, n = 2, so the picks are round(7.2) = 7 and round(14.4) = 14.
                int h = (int)Math.Round(holes * i / (n + 0.5));
                h = Math.Max(s.UncommonFrom + 1, Math.Min(holes - 1, h));   // never before uncommons open or on the last hole
                // The clamp can push two picks onto the same hole on short courses. The duplicate
                // is dropped, so the list can end up shorter than n.
                if (!s.Legendary.Contains(h)) s.Legendary.Add(h);
            }
            return s;
        }

        public static bool IsLegendaryRound(int holeNumber)
        {
            // The schedule is rebuilt on every call, so a change to the settings or course length
            // takes effect at once.
            return holeNumber > 0 && Schedule().Legendary.Contains(holeNumber);
        }

        static List<T> Shuffle<T>(IEnumerable<T> items)
        {
            // Order-by-random, fine for small lists.
            return items.OrderBy(_ => rng.Next()).ToList();
        }

        // Honours the lobby-agreed disabled list.
        static bool Enabled(BuffDef b) { return !Settings.Active.Disabled.Contains(b.Id); }

        static RuleSet Rules { get { return Settings.Active; } }

        /// <summary>Classes mode: you pick your classes and the offers
        /// match them, instead of whatever the pool happens to roll that hole.</summary>
        public static bool ClassesMode { get { return Rules.Mode == GameMode.Classes; } }
        /// <summary>True while the player still has fewer classes than the rules ask for.</summary>
        public static bool NeedsClassPick { get { return ClassesMode && Buffs.MyClasses.Count < Rules.ClassCount; } }

        /// <summary>The class cards to show on the class-choice offer: up to Rules.ClassesOffered
        /// classes the player doesn't own yet, in random order.</summary>
        public static List<ClassDef> RollClasses()
        {
            // Returns fewer than ClassesOffered, or none, when the player already owns most
            // classes.
            return Shuffle(Buffs.Classes.Where(c => !Buffs.MyClasses.Contains(c.Id))).Take(Rules.ClassesOffered).ToList();
        }

        // What this player can actually be offered right now: not combos (those come via
        // the combo round), enabled, not at its cap, allowed by its group, and, in classes
        // mode, from a class they own. Challenge cards only show in classes mode.
        static IEnumerable<BuffDef> MyPool()
        {
            return Buffs.Pool.Where(b => !b.IsCombo && Enabled(b) && Buffs.CanTakeMore(b)
                && Buffs.GroupAllows(b) && (ClassesMode ? Buffs.MyClasses.Contains(b.Class) : !b.IsChallenge));
        }

        /// <summary>Same result on every client without a wire format: it's a pure function of
        /// the course seed and the hole.</summary>
        static uint Mix(int seed, int hole)
        {
            unchecked
            {
                // A deterministic integer mix of seed and hole. Unchecked lets the multiplications
                // wrap instead of throwing, and every client computes the same value.
                uint x = (uint)(seed ^ (hole * unchecked((int)0x9E3779B1)));
                x = (x ^ (x >> 16)) * 0x7feb352d;
                x = (x ^ (x >> 15)) * 0x846ca68b;
                return x ^ (x >> 16);
            }
        }

        /// <summary>True if this hole adds a combo card to the normal offer.</summary>
        public static bool IsComboRound(int holeNumber)
        {
            var r = Rules;
            if (r.ComboChance <= 0 || holeNumber < Schedule().ComboFrom) return false;
            // Legendary rounds take precedence, so a hole is never both.
            if (IsLegendaryRound(holeNumber)) return false; // one round, one special reward
            // ComboChance is a percentage: the mix mod 100 gives 0..99, so 0 never fires and 100
            // or more always fires.
            return Mix(Settings.CourseSeed(), holeNumber) % 100 < r.ComboChance;
        }

        // A combo this player is allowed to take (enabled, not at its cap). In classes mode
        // both of its classes must be ones the player owns.
        static BuffDef PickCombo()
        {
            var pool = Buffs.Pool.Where(b => b.IsCombo && Enabled(b) && Buffs.CanTakeMore(b));
            if (ClassesMode) pool = pool.Where(b => Buffs.MyClasses.Contains(b.Class) && Buffs.MyClasses.Contains(b.Class2));
            var combos = pool.ToList();
            // Returns null when no combo qualifies. The caller then fills that slot from the
            // normal pool.
            return combos.Count > 0 ? combos[rng.Next(combos.Count)] : null;
        }

        /// <summary>The starter offer for a class: common and challenge cards of that class only.</summary>
        public static Offer RollStarter(string cls)
        {
            var o = new Offer { Kind = OfferKind.Starter, HoleNumber = 0, StarterClass = cls };
            var cards = MyPool().Where(b => b.Class == cls && (b.Tier == CardTier.Common || b.Tier == CardTier.Challenge)).ToList();
            // Stops early when the class runs out of cards, so a starter hand can be smaller than
            // CardsOffered.
            while (o.Cards.Count < Rules.CardsOffered && cards.Count > 0)
            {
                var pick = Weighted(cards); o.Cards.Add(pick); cards.Remove(pick);
            }
            o.Cards = Shuffle(o.Cards);
            return o;
        }

        public static Offer Roll(int holeNumber)
        {
            var r = Rules;
            var offer = new Offer { HoleNumber = holeNumber };

            // Legendary round: a wide hand, legendary-tier only, nothing normal to fall back on.
            if (IsLegendaryRound(holeNumber))
            {
                // Hand size is CardsOffered clamped to 4..6 and limited by the pool. CardsOffered
                // 3 gives 4 cards, and 8 gives 6.
                var legendaries = Shuffle(MyPool().Where(b => b.Tier == CardTier.Legendary)).Take(Math.Max(r.CardsOffered, 4)).Take(6).ToList();
                if (legendaries.Count > 0)
                {
                    offer.Kind = OfferKind.Legendary;
                    offer.Cards = legendaries;
                    return offer;
                }
                // pool has no legendaries to show. fall through to the normal offer.
            }

            offer.Kind = OfferKind.Normal;
            int wanted = r.CardsOffered;

            // Combo round: normal pool at normal size, but ONE card is a combo. It counts
            // towards the hand like any other card. (If no combo is affordable the slot's
            // just filled from the normal pool.)
            if (IsComboRound(holeNumber))
            {
                var combo = PickCombo();
                if (combo != null) { offer.Cards.Add(combo); offer.ComboRound = true; }
            }
            // Common and challenge cards are always in; Uncommon only once the schedule opens it.
            bool uncommonOpen = holeNumber >= Schedule().UncommonFrom;
            // Each pick is removed from this list, so one offer never shows the same card twice.
            var remaining = MyPool().Where(b => b.Tier == CardTier.Common || b.Tier == CardTier.Challenge || (uncommonOpen && b.Tier == CardTier.Uncommon)).ToList();

            // In classes mode, rotate through the player's own classes card by card,
            // so a multi-class build gets options from each class per level-up.
            var classes = ClassesMode ? Shuffle(Buffs.MyClasses) : new List<string> { null };
            int cycle = 0;
            while (offer.Cards.Count < wanted && remaining.Count > 0)
            {
                // Guards against classes mode with no owned classes. That case falls back to no
                // filter.
                string cls = classes.Count > 0 ? classes[cycle % classes.Count] : null;
                // Sub-weight Uncommon cards so they're rarer than a Common or Challenge draw
                // even once both pools are open at once (weight isn't tier-aware on its own).
                bool wantUncommon = uncommonOpen && rng.NextDouble() < 0.4;
                var fromClass = remaining.Where(b => cls == null || b.Class == cls).ToList();
                // If the current class has nothing left, any remaining card can be drawn, so the
                // hand still fills.
                if (fromClass.Count == 0) fromClass = remaining;
                var sub = fromClass.Where(b => (b.Tier == CardTier.Uncommon) == wantUncommon).ToList();
                // The tier split is a preference. When the wanted tier is empty, the whole class
                // list is used.
                if (sub.Count > 0) fromClass = sub;
                var pick = Weighted(fromClass);
                offer.Cards.Add(pick); remaining.Remove(pick);
                cycle++;
            }

            // Shuffled so the combo card, added first, doesn't always sit in the first slot.
            offer.Cards = Shuffle(offer.Cards);
            return offer;
        }

        /// <summary>
        /// The list must be non-empty. An empty one reaches cards[-1] and throws. With two plain
        /// cards and one challenge, the total is 2.7, so the challenge comes up 0.7 / 2.7 ≈ 26% of
        /// the time.
        /// </summary>
        static BuffDef Weighted(List<BuffDef> cards)
        {
            double total = cards.Sum(b => b.IsChallenge ? ChallengeWeight : 1.0);
            double roll = rng.NextDouble() * total;
            foreach (var b in cards)
            {
                roll -= b.IsChallenge ? ChallengeWeight : 1.0;
                if (roll <= 0) return b;
            }
            // Reached only when floating-point rounding leaves roll slightly above 0.
            return cards[cards.Count - 1];
        }

        public static void OnPicked(BuffDef card)
        {
            int gain = Buffs.GainFor(card, Rules.CardPower);
            Buffs.Add(card, gain);
        }

        public static bool StillAllowed(BuffDef card)
        {
            return Buffs.CanTakeMore(card) && Buffs.GroupAllows(card);
        }

        /// <summary>What the picker shows: which classes this player is building.</summary>
        public static string ClassSummary()
        {
            if (!ClassesMode) return null;
            var names = Buffs.MyClasses.Select(id => Buffs.GetClass(id)?.Name).ToList();
            return names.Count > 0 ? string.Join("  +  ", names) : "(class to pick)";
        }

        /// <summary>One line for the waiting room on when the special rounds happen.</summary>
        public static string ScheduleText()
        {
            var s = Schedule();
            string text = $"Uncommon cards unlock after hole {s.UncommonFrom}.";
            if (s.Legendary.Count > 0)
                text += "  Legendary pick" + (s.Legendary.Count > 1 ? "s" : "") + " after hole "
                    + string.Join(" and ", s.Legendary.OrderBy(h => h).ToList()) + ".";
            if (Rules.ComboChance > 0 && Rules.Mode == GameMode.Classes && Rules.ClassCount > 1)
                text += $"  Duo cards from hole {s.ComboFrom}.";
            return text;
        }
    }
}
