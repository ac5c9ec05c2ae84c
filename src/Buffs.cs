/*
 * Holds the static card catalogue and the local player's card state. Classes, ItemGroups and Pool
 * describe every class and card, built through the small factories C, I, D and Ch, while the
 * private stacks dictionary and MyClasses record what the player owns and joined. Reads go through
 * Level (raw) or Stacks (0 while Minigames.CardsOff), then Effective turns a level count into
 * Focus-boosted effective levels, and MultFor turns those into a number chosen by the card's
 * StackMode; Mult chains the three. Add, AddClass and Clear change the state and then call
 * BuffSync.PublishLocal, and Serialize and Parse convert the state to and from comma-separated
 * "key:value" text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HoleBuffs
{
    /// <summary>
    /// Every member is static, so the catalogue and the owned levels are shared by all callers in
    /// the process. Clear is the method here that resets the owned state; the catalogue itself is
    /// built once by the field initializers and never rebuilt.
    /// </summary>
    public static class Buffs
    {
        /// <summary>
        /// Not read within Buffs itself. It lists the same four items as ItemGroups, in the same
        /// order, so a change to one list should be weighed against the other.
        /// </summary>
        public static readonly ItemType[] StartingItems =
        {
            ItemType.Pistol, ItemType.Coffee, ItemType.Shield, ItemType.SpringBoots,
        };

        /// <summary>
        /// Each tuple's Id is the group key that I() writes into a card's ItemGroup, and Name is
        /// the text GroupName returns for it. The "itemlegend" group has no entry here, and
        /// GroupName handles it separately.
        /// </summary>
        public static readonly (string Id, string Name, ItemType Item)[] ItemGroups =
        {
            ("pistol", "Pistol", ItemType.Pistol), ("coffee", "Coffee", ItemType.Coffee),
            ("shield", "Shield", ItemType.Shield), ("boots", "Spring Boots", ItemType.SpringBoots),
        };

        // Common: the first level counts double, then each next level is worth 90% of the last.
        public const string FocusLossAll = "Focus never drops during a hole. When a new hole starts you lose half (rounded up)";
        /// <summary>
        /// First term of the geometric series in CommonLevels: one level of a Focus-boosted card is
        /// worth 2 effective levels.
        /// </summary>
        public const float CommonFirst = 2f;
        /// <summary>
        /// Ratio of that series. With 0.9 the second level adds 1.8 and the third adds 1.62, and
        /// the total can never exceed CommonFirst / (1 - 0.9) = 20, however many levels are owned.
        /// </summary>
        public const float CommonFalloff = 0.9f;

        /// <summary>
        /// Short aliases that keep the Pool entries compact. Co, Un and Le are tier values, and
        /// passing Le to C forces MaxStacks to 1 whatever max the entry gives.
        /// </summary>
        const CardTier Co = CardTier.Common, Un = CardTier.Uncommon, Le = CardTier.Legendary;
        /// <summary>
        /// Stacking-mode aliases. The mode chosen for a card decides which formula MultFor applies
        /// to its effective levels, so switching a card between them changes its number even when
        /// PerStack stays the same.
        /// </summary>
        const StackMode SAdd = StackMode.Additive, SCmp = StackMode.Compounding, SFlat = StackMode.Flat;
        /// <summary>
        /// Strings passed as the needs argument of C and D and stored in BuffDef.Needs; this class
        /// only stores them and never branches on them.
        /// </summary>
        const string Host = "host", Everyone = "everyone";
        /// <summary>
        /// A class Id is the key shared by GetClass, ChallengeId and the first argument of every C
        /// and D call in Pool, so renaming an Id here needs the same change in each of that class's
        /// cards. Gains is joined into the challenge card's description by Ch, and CommonItem and
        /// UncommonItem are stored per class.
        /// </summary>
        public static readonly List<ClassDef> Classes = new List<ClassDef>
        {
            new ClassDef { Id = "zen", Name = "Zen", Short = "ZEN", Icon = "cls_zen", ColorHex = "#2BA89A",
                Mechanic = "Stay on the fairway",
                Gains = new[] { "Strongest while you and your ball stay on the fairway and green",
                                "Airhorn and Freeze Bomb keep people off your back" }, CommonItem = ItemType.Airhorn, UncommonItem = ItemType.FreezeBomb },
            new ClassDef { Id = "demo", Name = "Demolition", Short = "DEMO", Icon = "cls_demo", ColorHex = "#D9552B",
                Mechanic = "Hit people",
                Gains = new[] { "Hits and knockouts set off your cards",
                                "Landmines and the Rocket Launcher" }, CommonItem = ItemType.Landmine, UncommonItem = ItemType.Rocket },
            new ClassDef { Id = "phantom", Name = "Phantom", Short = "PHANTOM", Icon = "cls_phantom", ColorHex = "#7E57C2",
                Mechanic = "Strike unseen",
                Gains = new[] { "Turn invisible, strike from behind",
                                "Smoke Bomb and Elephant Gun" }, CommonItem = ItemType.Smoke, UncommonItem = ItemType.ElephantGun },
            new ClassDef { Id = "gear", Name = "Gearhead", Short = "GEAR", Icon = "cls_gear", ColorHex = "#E0A21B",
                Mechanic = "Keep the tempo",
                Gains = new[] { "Speed boosts, golf carts and quick shots",
                                "Golf Cart and Rocket Driver" }, CommonItem = ItemType.GolfCart, UncommonItem = ItemType.RocketDriver },
            new ClassDef { Id = "appetite", Name = "Gadgeteer", Short = "GADGET", Icon = "cls_appetite", ColorHex = "#4FA34A",
                Mechanic = "Grab gadgets, use them fast",
                Gains = new[] { "Item pick-ups and item uses power your cards",
                                "Elephant Gun and Flash Camera" }, CommonItem = ItemType.ElephantGun, UncommonItem = ItemType.FlashCamera },
            new ClassDef { Id = "storm", Name = "Storm Front", Short = "STORM", Icon = "cls_storm", ColorHex = "#3B7DD8",
                Mechanic = "Thunder and perfect swings",
                Gains = new[] { "Lightning, railguns and 100% swings",
                                "Thunderstorm and Railgun" }, CommonItem = ItemType.Thunderstorm, UncommonItem = ItemType.Railgun },
        };

        /// <summary>
        /// Formats with at most one decimal and drops a trailing zero, using the current culture's
        /// decimal separator: 4f gives "4", 3.8f gives "3.8", 5.42f gives "5.4". Card values can
        /// receive fractional effective levels, which this keeps short.
        /// </summary>
        static string F(float x) => x.ToString("0.#");

        /// <summary>
        /// Fraction to percent text through F: 0.25 becomes "25%", and 0.125 becomes "12.5%".
        /// </summary>
        static string Pct(float x) => F(x * 100f) + "%";

        /// <summary>
        /// Total reduction after n compounding levels of per each, shown as a percent. Less(0.10,
        /// 2) = 1 - 0.9^2 = 0.19, shown "19%"; Less(0.17, 2) = 1 - 0.6889 ≈ 0.311, shown "31.1%".
        /// It is one minus the factor that the Compounding branch of MultFor returns for the same
        /// per and n.
        /// </summary>
        static string Less(float per, float n) => F((1f - (float)Math.Pow(1f - per, n)) * 100f) + "%";

        /// <summary>
        /// Turns a card's ItemGroup key into display text for that group.
        /// </summary>
        public static string GroupName(string group)
        {
            // "itemlegend" is checked before the lookup because ItemGroups has no entry for it.
            // Its text states the one-card-per-group rule that OwnedInGroup and GroupAllows
            // enforce.
            if (group == "itemlegend") return "Item Legendary (you can own only one)";
            // With no match, FirstOrDefault yields a default tuple whose Name is null, so the ??
            // falls back to the raw key: GroupName("boots") gives "Spring Boots", and
            // GroupName("xyz") gives "xyz". A null group also falls through and returns null.
            return ItemGroups.FirstOrDefault(g => g.Id == group).Name ?? group;
        }

        /// <summary>
        /// Sum of the first `levels` terms of 2, 1.8, 1.62 and so on: 1 level gives 2, 2 give 2 *
        /// 0.19 / 0.1 = 3.8, 3 give 5.42, and 4 give about 6.88. Zero or negative input returns 0
        /// rather than the formula's negative value. Fractional input is accepted, since Math.Pow
        /// takes any exponent.
        /// </summary>
        public static float CommonLevels(float levels) =>
            levels <= 0f ? 0f : CommonFirst * (1f - (float)Math.Pow(CommonFalloff, levels)) / (1f - CommonFalloff);

        /// <summary>
        /// Challenge card ids are derived, not stored: "zen" gives "ch_zen". Ch uses this as the
        /// card id, so a challenge card can be found from a class id alone.
        /// </summary>
        public static string ChallengeId(string cls) => "ch_" + cls;

        /// <summary>
        /// Linear search by Id that returns null for an unknown id. Ch dereferences the result
        /// without a check, while AddClass reads it through ?. instead.
        /// </summary>
        public static ClassDef GetClass(string id) => Classes.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// Builds one card, and every Pool entry goes through here. MaxStacks is forced to 1 for
        /// Legendary whatever max is passed, so GainFor and CanTakeMore treat those cards as single
        /// picks. value receives a float level count and returns the card's live text. item stays
        /// default(ItemType) when a card is keyed by icon instead.
        /// </summary>
        static BuffDef C(string cls, CardTier tier, string id, string name, string desc, string flavor,
            float per, StackMode mode, int max, Func<float, string> value,
            string icon = null, ItemType item = default, string badge = null, bool exp = false, string needs = null) =>
            new BuffDef { Class = cls, Tier = tier, Id = id, Name = name, Description = desc, Flavor = flavor,
                PerStack = per, Mode = mode, MaxStacks = tier == CardTier.Legendary ? 1 : max, Value = value,
                Icon = icon, Item = item, Badge = badge, Experimental = exp, Needs = needs };

        /// <summary>
        /// Changes the card it is given and returns that same instance, so it can wrap a C call
        /// inline. The card then joins the one-card-per-group check in GroupAllows.
        /// </summary>
        static BuffDef I(string group, BuffDef d) { d.ItemGroup = group; return d; }

        /// <summary>
        /// Builds a card that belongs to two classes: a is stored as Class and b as Class2.
        /// </summary>
        static BuffDef D(string a, string b, string id, string name, string desc, string flavor,
            float per, StackMode mode, Func<float, string> value,
            string icon = null, ItemType item = default, string badge = null, bool exp = false, string needs = null)
        {
            // Combo cards take no max argument and always get MaxStacks 3 through C, since Combo
            // is not Legendary and so is not capped at 1.
            var d = C(a, CardTier.Combo, id, name, desc, flavor, per, mode, 3, value, icon, item, badge, exp, needs);
            // Class2 is set after construction because C has no parameter for it.
            d.Class2 = b; return d;
        }

        // The pick that unlocks your class. Not in the draw pool.
        static BuffDef Ch(string cls, string name, string flavor)
        {
            // cls must be an Id in Classes. An unknown id leaves c null, and the c.Name read below
            // then throws.
            var c = GetClass(cls);
            // The description is assembled from the class data. For "zen" it reads "Unlocks your
            // Focus bar for Zen. Gain Focus: ", followed by that class's two Gains joined with ";
            // " with any "+1 " removed, then the closing sentence. PerStack 1, Flat mode and a cap
            // of 1 make it a single pick, and its value text is always "Active".
            return C(cls, CardTier.Challenge, ChallengeId(cls), name,
                "Unlocks your Focus bar for " + c.Name + ". Gain Focus: " +
                    string.Join("; ", c.Gains.Select(g => g.Replace("+1 ", ""))) +
                    ". Focus makes your Common cards stronger.",
                flavor, 1f, StackMode.Flat, 1, On, c.Icon);
        }
        /// <summary>
        /// Value formatter for cards whose text does not change with level; it ignores n.
        /// </summary>
        static string On(float n) => "Active";

        /// <summary>
        /// Filtered anew each time it is enumerated, so it keeps Pool order and reflects each
        /// card's IsCombo flag at that moment.
        /// </summary>
        public static IEnumerable<BuffDef> Duos => Pool.Where(b => b.IsCombo);

        // The card you own in an item group, if any. You can own one per group.
        public static BuffDef OwnedInGroup(string group)
        {
            // Cards outside any group have a null ItemGroup. Returning null here is what makes
            // GroupAllows accept them.
            if (group == null) return null;
            // Uses Level rather than Stacks, so a card still counts as owned while
            // Minigames.CardsOff makes Stacks report 0. The first owned match in Pool order is
            // returned.
            return Pool.FirstOrDefault(b => b.ItemGroup == group && Level(b.Id) > 0);
        }

        // Whether the card's item group still allows taking it. See OwnedInGroup above.
        public static bool GroupAllows(BuffDef def)
        {
            // owned is null when nothing in the group is owned, and also when the card has no
            // group.
            var owned = OwnedInGroup(def.ItemGroup);
            // Allowed when nothing in the group is owned yet, or when the owned card is this same
            // def, so an owned group card can still be leveled up. Any other card in that group is
            // refused.
            return owned == null || owned == def;
        }

        /// <summary>
        /// Each entry reads C(class, tier, id, name, description, flavor, perStack, mode,
        /// maxStacks, value) plus optional named arguments; D entries omit maxStacks. Ids must be
        /// unique, since Get, Level and Serialize key by them and Get returns the first match.
        /// PerStack and Mode feed MultFor, while value rebuilds the text from effective levels. For
        /// example, Straight and Narrow's value at 2 levels shows "-19% curve on your shots", and
        /// at 3.8 effective levels shows 1 - 0.9^3.8 ≈ 33%.
        /// </summary>
        public static readonly List<BuffDef> Pool = new List<BuffDef>
        {
            C("zen", Un, "z_middlepath", "The Middle Path", "Each ball you leave on the fairway or green: +6% swing power, up to +18%. Bigger club.",
                "Stay on the short grass and the universe pays you. In power. Not money. I checked.", 1f, SFlat, 1, On, "power"),
            C("demo", Un, "d_quota", "Kaboom Quota", "Each knockout you cause: 3 Landmines or a Rocket Launcher. Every 30s.",
                "Ye knocked one over? Here's somethin' tae knock over the next one. Quota's a quota, laddie.", 1f, SFlat, 1, On, "boom", needs: Host),
            C("phantom", Un, "p_witness", "No Witnesses", "Hit someone while invisible or from behind: +2s invisible.",
                "Strike from the shadows. Then stay there. The shadows have excellent dental.", 1f, SFlat, 1, On, "ghost"),
            C("gear", Un, "g_laptime", "Lap Time", "Shoot before your tempo clock runs out: 3s speed boost.",
                "The Gear Wars were never about the gears, man. They were about lap times. Beat the clock.", 1f, SFlat, 1, On, "clock"),
            C("appetite", Un, "a_cleanplate", "Rapid Deployment", "Use an item within 5s of grabbing it: your next item box gives 2.",
                "Gadget deployed! Gadget... re-deployed? Gadget, please come back out of my hat.", 1f, SFlat, 1, On, "supply", needs: Host),
            C("storm", Un, "s_trial", "Trial of Thunder", "100% full swings: 25% chance to strike the nearest player with lightning.",
                "Strike true, and the heavens strike with thee! Usually at whoever is standing closest. Sorry, Gary.", 1f, SFlat, 1, On, "bolt", needs: Host),

            // ---------- Zen ---------- peace, positioning, the long game
            C("zen", Co, "z_straight", "Straight and Narrow", "Your shots curve 19% less.",
                "The ball wants to wander. So did I, once. Then I found pie, and the straight path to it.", 0.10f, SCmp, 4,
                n => "-" + Less(0.10f, n) + " curve on your shots", icon: "aim"),
            C("zen", Co, "z_stroll", "Fairway Stroll", "+8% move speed while your ball is on the fairway or green.",
                "Walk the fairway slowly. Or quickly. The fairway doesn't mind. I asked it.", 0.04f, SAdd, 4,
                n => "+" + F(4 * n) + "% speed while your ball lies well", icon: "speed"),
            C("zen", Co, "z_stride", "Steady Stride", "+44% move speed while aiming or charging a swing.",
                "Breathe in. Breathe out. Walk faster. Monks are allowed to hurry. Nobody checks.", 0.22f, SAdd, 3,
                n => "+" + F(22 * n) + "% speed while aiming", icon: "aim"),
            C("zen", Co, "z_secondcut", "Second Cut", "Rough within 5m of the fairway counts as fairway for your Zen cards.",
                "The rough is just fairway that skipped its haircut. Be kind to it.", 2.5f, SFlat, 3,
                n => "Rough within " + F(2.5f * n) + "m counts as fairway", icon: "wide"),
            C("zen", Co, "z_softlanding", "Soft Landing", "Your ball bounces 36% less on the green. Roll is unchanged.",
                "The ball arrives on the green like a leaf on a pond. It stays where it lands. Unlike my nephew.", 0.20f, SCmp, 3,
                n => "-" + Less(0.20f, n) + " bounce on the green", icon: "sweet", needs: Everyone),
            I("pistol", C("zen", Un, "z_calmaim", "Calm Aim", "Pistol spread 45% smaller.",
                "Aim with your heart. Then aim with your eyes, because hearts are terrible at aiming.", 0.45f, SCmp, 2,
                n => "Pistol spread -" + Less(0.45f, n), item: ItemType.Pistol, badge: "eye")),
            I("coffee", C("zen", Un, "z_greentea", "Green Tea", "Drinking Coffee: can't be knocked out for 2s.",
                "Tea first. Then enlightenment. Then a second tea. Enlightenment is thirsty work.", 1f, SFlat, 3,
                n => F(1 + n) + "s knockout immunity per Coffee", item: ItemType.Coffee, badge: "shield")),
            I("shield", C("zen", Un, "z_afterglow", "Afterglow", "When your shield ends: 2s speed boost.",
                "When your shield fades, do not be sad. Run. Running cures sadness and also danger.", 1f, SFlat, 3,
                n => F(2 + n) + "s boost after your shield", item: ItemType.Shield, badge: "speed")),
            I("boots", C("zen", Un, "z_feather", "Featherweight", "Land a Spring Boots jump on the fairway or green: 2s speed boost.",
                "I once landed so lightly a bird asked me for directions. I sent it to the green.", 1f, SFlat, 3,
                n => F(1 + n) + "s boost landing on short grass", item: ItemType.SpringBoots, badge: "speed")),
            C("zen", Un, "z_gong", "Gong", "Airhorn reaches 25% farther, and blowing it gives a 2s speed boost.",
                "Inner peace is very quiet. Outer peace is very, very loud.", 0.25f, SAdd, 2,
                n => "Airhorn reach +" + F(25 * n) + "%, 2s boost", item: ItemType.Airhorn, badge: "speed"),
            C("zen", Un, "z_deepfreeze", "Deep Freeze", "Players you freeze stay frozen 25% longer.", "Sit still and reflect on your choices. You have no choice. You are an ice cube.", 0.25f, SAdd, 3,
                n => "Freezes last +" + F(25 * n) + "%", item: ItemType.FreezeBomb, badge: "clock", exp: true, needs: Host),
            C("zen", Un, "z_coldsnap", "Cold Snap", "Players you freeze get an Ice Ball: their next shot is iced over and skates across the ground.",
                "Cool your mind. Cool your ball. Cool it so much it forgets how to stop.", 1f, SFlat, 1,
                n => "Frozen players' next ball is iced", icon: "tough", needs: Everyone),
            C("zen", Un, "z_sand", "Sand in the Shoes", "Other players within 10m of your ball move 20% slower.",
                "Patience, friend. Walk slowly past my ball. Slower. Feel the sand. The sand is everywhere. It's a lesson.", 0.10f, SAdd, 2,
                n => "-" + F(10 + 10 * n) + "% speed for others near your ball", icon: "tough", needs: Everyone),
            C("zen", Un, "z_onaroll", "Hot Streak", "Each hole in a row under par: +10% tee shot power, up to 3 holes. Bigger club.",
                "One birdie is luck. Two is a habit. Three and the universe starts taking notes.", 0.05f, SAdd, 2,
                n => "+" + F(5 + 5 * n) + "% tee power per hole under par in a row", icon: "power"),
            C("zen", Un, "z_sticky", "Sticky Fairway", "Your ball stops dead the first time it lands on the fairway.",
                "The fairway is where the ball belongs. The ball agrees. The ball has decided to stay.", 1f, SFlat, 1,
                n => "Stops dead on the fairway", icon: "aim", needs: Everyone),
            C("zen", Un, "z_ego", "Ego Check", "Players your ball hits get a Big Head: +50% knockback taken for 8s.",
                "Pride swells the head. My ball deflates it. Gently. Then very much not gently.", 0.25f, SAdd, 2,
                n => "Big Head: +" + F(25 + 25 * n) + "% knockback taken", icon: "tough", needs: Everyone),
            C("zen", Le, "z_groundskeeper", "Groundskeeper", "Wherever your ball lands, the ground turns into fairway for the rest of the hole.",
                "Rough is just fairway that hasn't met me yet.", 1f, SFlat, 1, n => "Your ball makes its own fairway", icon: "aim", needs: Everyone),
            C("zen", Le, "z_peace", "Inner Peace", "On the green: a 6s shield every 10s.",
                "On the green I am calm, protected, and thinking about pie. Mostly pie.", 1f, SFlat, 1, On, item: ItemType.Shield, badge: "star", exp: true),
            C("zen", Le, "z_untouchable", "Untouchable", "Ball on the fairway or green: block the first item knockout every 20s.",
                "The storm passes around me. I asked it nicely. And promised it pie.", 1f, SFlat, 1, On, "shield"),
            I("itemlegend", C("zen", Le, "z_evergreen", "Evergreen", "Shields used on the fairway or green last until you step off (up to 30s).",
                "The grass does not end. The shield does not end. Only you can end it. By wandering into the rough. Again.", 1f, SFlat, 1, On, item: ItemType.Shield, badge: "shield", exp: true)),
            C("zen", Le, "z_readwind", "Reading the Wind", "Your swing meter's flag accounts for headwind and tailwind.",
                "The wind told me a secret. It was mostly about you hitting it into the lake.", 1f, SFlat, 1, On, "wind", exp: true),

            // ---------- Demolition ---------- boom
            C("demo", Co, "d_slugger", "Slugger", "Club hits knock players 30% farther.",
                "Who needs a bomb when ye've got a nine-iron and a dream? ...Ah still want the bomb.", 0.15f, SAdd, 4,
                n => "+" + F(15 * n) + "% club knockback", icon: "power", needs: Everyone),
            C("demo", Un, "d_yeet", "Yeet", "Club hits launch players straight up into the sky.",
                "Up! Up! Up! Where they land is a problem for gravity.", 0.4f, SAdd, 2,
                n => n <= 1 ? "Club hits launch players up" : "Club hits launch players up, +" + F(40 * (n - 1)) + "% higher", icon: "power", needs: Everyone),
            C("demo", Un, "d_shellshock", "Shell Shock", "Players your explosions hit get Noodle Arms: they flop over after their next swing.",
                "Ringing ears. Wobbly knees. Arms like overcooked spaghetti. Fore!", 1f, SFlat, 1,
                n => "Explosion victims flop after their next swing", icon: "boom", needs: Everyone),
            C("demo", Co, "d_crowd", "Crowd Control", "Hits knock players 30% farther for each other player within 6m of them.",
                "One's a target. Two's a party. Three's a proper explosion, lads!", 0.15f, SAdd, 3,
                n => "+" + F(15 * n) + "% knockback per bystander", icon: "wide", needs: Everyone),
            C("demo", Co, "d_ram", "Battering Ram", "Dives knock players 50% farther.",
                "Why throw a bomb when ye can BE the bomb? Ye can't, legally. But ye can run very hard.", 0.25f, SAdd, 3,
                n => "+" + F(25 * n) + "% dive knockback", icon: "tackle", needs: Everyone),
            C("demo", Co, "d_concuss", "Concussion", "Players your ball or items hit: 15% slower for 1s after they get up.",
                "Ye'll feel that in the mornin'. And the afternoon. Possibly Tuesday.", 0.08f, SCmp, 3,
                n => string.Format("-{0} speed for {1}s after they get up", Less(0.08f, n), n), icon: "tough", needs: Everyone),
            C("demo", Co, "d_wreckingball", "Wrecking Ball", "Golf balls you hit knock players 30% farther.",
                "It's no' a golf ball. It's a wee cannonball with dimples and a grudge.", 0.15f, SAdd, 3,
                n => "+" + F(15 * n) + "% ball knockback", icon: "boom", needs: Everyone),
            I("pistol", C("demo", Un, "d_rounds", "Explosive Rounds", "Pistol hits knock players 50% farther.",
                "Ah put a wee bit of powder in every bullet. And a wee bit more. And then a lot more.", 0.5f, SAdd, 3,
                n => "+" + F(50 * n) + "% pistol knockback", item: ItemType.Pistol, badge: "boom", needs: Everyone)),
            I("coffee", C("demo", Un, "d_blastbrew", "Loaded Brew", "Drinking Coffee: your next ball or item hit knocks 50% farther.",
                "Coffee, a wee splash of gunpowder, stir well. Breakfast of champions and fire departments.", 0.5f, SAdd, 2,
                n => "Next hit after Coffee +" + F(50 * n) + "%", item: ItemType.Coffee, badge: "boom", needs: Everyone)),
            I("shield", C("demo", Un, "d_reactive", "Reactive Armor", "Shield explosion 50% bigger.",
                "A shield that blocks things is fine. A shield that blows up is FANTASTIC.", 0.5f, SAdd, 2,
                n => "Shield explosion +" + F(50 * n) + "%", item: ItemType.Shield, badge: "boom")),
            I("boots", C("demo", Un, "d_blastoff", "Blast Off", "Spring Boots launch you 30% farther forward. Taller legs.",
                "Point yer boots at the sky and light the fuse. Landin' is a problem for future ye.", 0.3f, SAdd, 2,
                n => "+" + F(30 * n) + "% Spring Boots distance", item: ItemType.SpringBoots, badge: "speed")),
            C("demo", Un, "d_trigger", "Hair Trigger", "Landmines arm 30% faster and blast 15% wider.",
                "Ah taught these mines to arm themselves faster. Clever wee things. Don't step on 'em.", 0.3f, SCmp, 3,
                n => "Arm -" + Less(0.3f, n) + " time, blast +" + F(15 * n) + "%", item: ItemType.Landmine, badge: "clock", needs: Host),
            C("demo", Un, "d_smart", "Smart Rockets", "Rockets turn 25% sharper and knock 20% farther.", "These rockets have more brains than me. Which isnae sayin' much, but still.", 0.25f, SAdd, 3,
                n => "Turn +" + F(25 * n) + "%, knockback +" + F(20 * n) + "%", item: ItemType.Rocket, badge: "up", needs: Everyone),
            I("itemlegend", C("demo", Le, "d_deadeye", "Dead Eye", "Pistol shots lock onto the player nearest your crosshair.",
                "Aim? Ah don't aim, laddie. Ah point in the general direction o' trouble and trouble comes tae me.",
                1f, SFlat, 1, On, item: ItemType.Pistol, badge: "aim", exp: true)),
            C("demo", Le, "d_deadman", "Dead Man's Switch", "When you're knocked out, you drop 2 armed landmines beside you. Every 20s.",
                "If ah'm goin' down, ah'm takin' the whole fairway with me! And the sand trap! And Gary!", 1f, SFlat, 1,
                On, item: ItemType.Landmine, badge: "star", needs: Host),
            C("demo", Le, "d_depot", "Ordnance Depot", "Item boxes give a Rocket Launcher or Landmine 40% of the time.",
                "Ah asked for a present. They gave me explosives. Best birthday ever, every single hole.", 1f, SFlat, 1,
                On, item: ItemType.Rocket, badge: "magnet", needs: Host),
            C("demo", Le, "d_grenade", "Holy Hand Grenade", "Your stopped ball is a live grenade: the first player to walk up to it sets it off.",
                "One, two... FIVE! Three, sir. Three. The ball counts to three. Then it goes boom.", 1f, SFlat, 1,
                n => "Your ball explodes when it stops", icon: "boom", needs: Everyone),
            C("demo", Le, "d_rocketjump", "Rocket Jump", "Your own back blast launches you instead of knocking you out.",
                "It's no' a misfire, it's a shortcut! Ah meant to fly. Mostly. Partly.", 1f, SFlat, 1,
                On, item: ItemType.Rocket, badge: "jump"),

            // ---------- Phantom ---------- unseen, unheard
            C("phantom", Co, "p_evasion", "Evasion", "10% chance a hit on you misses.",
                "They swung. They hit air. The air did not appreciate it. Neither did they.", 0.05f, SAdd, 3,
                n => F(5 * n) + "% chance to dodge a hit", icon: "ghost"),
            C("phantom", Co, "p_longdive", "Long Dive", "Dives go twice as far (+100% per level).",
                "When in doubt, dive. When not in doubt, also dive. Diving is always the answer.", 1f, SAdd, 3,
                n => "+" + F(100 * n) + "% dive distance", icon: "dive"),
            C("phantom", Co, "p_highjump", "High Jump", "Jumps go 24% higher. Taller legs.",
                "Higher ground means a better view. Mostly of other people's terrible golf.", 0.12f, SAdd, 3,
                n => "+" + F(12 * n) + "% jump height", icon: "jump"),
            C("phantom", Co, "p_kipup", "Kip-Up", "Get up 31% faster after a dive.",
                "Lying on the ground isn't stealth. It's napping. Get up.", 0.17f, SCmp, 3,
                n => "Get up -" + Less(0.17f, n) + " time", icon: "kipup"),
            C("phantom", Co, "p_fade", "Long Shadow", "Card invisibility lasts 20% longer.",
                "Kept you waiting, huh? No. You just couldn't see me. I've been here the whole time.", 0.1f, SAdd, 3,
                n => "+" + F(10 * n) + "% invisibility time", icon: "ghost"),
            I("pistol", C("phantom", Un, "p_silencer", "Silencer", "Firing a gun doesn't break your invisibility.",
                "Shh. The bullet is sneaking too.", 1f, SFlat, 1, On, item: ItemType.Pistol, badge: "ghost")),
            I("coffee", C("phantom", Un, "p_darkroast", "Dark Roast", "Drinking Coffee: 2s invisible.",
                "Coffee and shadows. The two things an operative can't live without. Three if you count boxes.", 1f, SFlat, 3,
                n => F(1 + n) + "s invisible per Coffee", item: ItemType.Coffee, badge: "ghost", exp: true)),
            I("shield", C("phantom", Un, "p_cloak", "Cloaking Field", "When your shield ends: 2s invisible.",
                "The shield drops. The smoke clears. I am already gone. Usually into a tree.", 1f, SFlat, 1,
                On, item: ItemType.Shield, badge: "ghost", exp: true)),
            I("boots", C("phantom", Un, "p_shadowstep", "Shadow Step", "Spring Boots jumps: 2s invisible.",
                "Jump in plain sight. Land in plain... nowhere. Where did I go? Exactly.", 2f, SFlat, 3,
                n => F(2 * n) + "s invisible per jump", item: ItemType.SpringBoots, badge: "ghost", exp: true)),
            C("phantom", Un, "p_escape", "Escape Artist", "Getting up after a knockout: 2s invisible.",
                "They knocked me down. When they looked again, I was gone. That's not losing. That's tactical napping.", 2f, SFlat, 3,
                n => F(2 * n) + "s invisible after a knockout", icon: "ghost"),
            C("phantom", Un, "p_lens", "Ghost Rifle", "Firing the Elephant Gun: 2s invisible.",
                "Big gun. Small footprint. They'll hear the bang and see nothing. Like a cardboard box with a cannon.", 2f, SFlat, 3,
                n => F(2 * n) + "s invisible per shot", item: ItemType.ElephantGun, badge: "ghost"),
            C("phantom", Un, "p_spook", "Spooked", "Hit someone from behind or while invisible: their next swing meter is 40% faster.",
                "Boo. That's all. Just boo. Now try to putt.", 0.20f, SAdd, 2,
                n => "Victims' next meter +" + F(20 + 20 * n) + "% faster", icon: "ghost", needs: Everyone),
            C("phantom", Un, "p_slipstream", "Slipstream", "Run close behind someone: up to +25% speed.",
                "Stay close. Stay quiet. Let them break the wind. Let them do all the work.", 0.10f, SAdd, 2,
                n => "Up to +" + F(15 + 10 * n) + "% speed behind someone", icon: "speed"),
            C("phantom", Un, "p_banana", "Banana Peel", "Dives drop a banana peel. Anyone else who steps on it slips and falls.",
                "I was never here. But my lunch was. Watch your step.", 1f, SFlat, 1,
                n => "Dives drop banana peels", icon: "dive", needs: Everyone),
            I("itemlegend", C("phantom", Le, "p_hiddenhand", "Hidden Hand", "Pistol hits while invisible or from behind blind the target: their screen goes dark purple for 3s.",
                "Bang. Lights out. By the time they can see again, I was never here.", 1f, SFlat, 1,
                On, item: ItemType.Pistol, badge: "ghost", exp: true, needs: Everyone)),
            C("phantom", Le, "p_step", "Phantom Step", "Dive while invisible: blink 15m forward first. Every 2s.",
                "Now you see me. Now you don't. Now you see me again, over there. That's three tricks for the price of one.", 1f, SFlat, 1,
                On, "ghost", exp: true),
            C("phantom", Le, "p_sleight", "Sleight of Hand", "35% chance an item isn't used up.",
                "Supplies are limited. Not for me, though. I just put them back in my pocket.", 1f, SFlat, 1,
                On, "hand", needs: Host),
            C("phantom", Le, "p_lonewolf", "Lone Wolf", "Shoot with nobody within 20m: 8s invisible.",
                "No backup. No contact. No friends. That last part wasn't my choice.", 1f, SFlat, 1,
                On, "ghost", exp: true),

            // ---------- Gearhead ---------- the tempo clock
            C("gear", Co, "g_turbo", "Turbo", "Carts you drive go 16% faster.",
                "I reground every gear in this cart myself. With my teeth. Don't ask how.", 0.08f, SAdd, 3,
                n => "+" + F(8 * n) + "% cart top speed", icon: "cart"),
            C("gear", Co, "g_grip", "Grip Tires", "Carts you drive steer 20% sharper.",
                "In the Gear Wars, traction saved my life. That and a cog named Steve. Rest easy, Steve.", 0.10f, SAdd, 3,
                n => "+" + F(10 * n) + "% steering", icon: "steer"),
            C("gear", Co, "g_offroad", "Off-Road Tires", "+16% move speed on rough, sand and snow.",
                "Roads are a suggestion. Grass is a suggestion. Gears are the LAW. ...I put tire treads on my shoes.", 0.08f, SAdd, 3,
                n => "+" + F(8 * n) + "% speed off the fairway", icon: "speed"),
            C("gear", Co, "g_roughrider", "Rough Rider", "Your ball slows down 28% less in the rough.",
                "Rough? I don't see rough. I see a shortcut with long grass.", 0.15f, SCmp, 3,
                n => "-" + Less(0.15f, n) + " slowdown in the rough", icon: "cart", needs: Everyone),
            C("gear", Un, "g_trampoline", "Trampoline Club", "Your club hits bounce players: they pop up and keep bouncing 3 times.",
                "Boing. Boing. Boing. I call it suspension testing.", 1f, SFlat, 1,
                n => "Club hits bounce players 3 times", icon: "power", needs: Everyone),
            C("gear", Co, "g_bellyslide", "Belly Slide", "Dives slide twice as far along the ground (+100% per level).",
                "Wheels are great. Bellies are free. A greased belly is basically a wheel.", 1f, SAdd, 3,
                n => "+" + F(100 * n) + "% slide", icon: "dive"),
            C("gear", Co, "g_sprinter", "Sprinter", "+8% move speed on foot.",
                "Legs are just gears with knees. Knees are just gears with feelings.", 0.04f, SAdd, 4,
                n => "+" + F(4 * n) + "% move speed", icon: "speed"),
            C("gear", Co, "g_overdrive", "Overdrive", "Speed boosts last 20% longer.",
                "More boost is just more gears. More gears is just more gears. I love gears.", 0.10f, SAdd, 3,
                n => "Speed boosts last +" + F(10 * n) + "%", icon: "clock"),
            I("pistol", C("gear", Un, "g_recoil", "Recoil", "Firing the pistol kicks you backward. Dodge or fly with it.",
                "Every action has an equal and opposite gear reaction. Newton was a Gearhead. Look it up.", 1f, SFlat, 2,
                n => n > 1 ? "Big kick" : "Kick", item: ItemType.Pistol, badge: "speed")),
            I("coffee", C("gear", Un, "g_octane", "High Octane", "During a Coffee boost, carts you drive go 15% faster.",
                "Coffee for me, premium for the cart. We're both vibrating. That's how you know it works.", 0.15f, SAdd, 2,
                n => "+" + F(15 * n) + "% cart speed while boosted", item: ItemType.Coffee, badge: "cart")),
            I("shield", C("gear", Un, "g_ram", "Force Field Bumper", "Shield up: players you run over fly 50% farther.",
                "It's a bumper, but angrier. Like me when somebody says 'sprocket' wrong.", 1f, SFlat, 1,
                On, item: ItemType.Shield, badge: "cart", needs: Everyone)),
            I("boots", C("gear", Un, "g_coils", "Spring Coils", "Spring Boots jumps: 2s speed boost.",
                "Springs are just gears that got bored of going in circles. I respect that.", 1f, SFlat, 3,
                n => F(1 + n) + "s boost per Spring Boots jump", item: ItemType.SpringBoots, badge: "speed")),
            C("gear", Un, "g_nitro", "Nitro", "Honk for a 2s cart boost (10s cooldown). Cart jumps 20% higher.",
                "Honk once for hello. Honk twice for NITRO. I have never honked once.", 0.20f, SAdd, 3,
                n => "2s honk boost, cart jumps +" + F(20 * n) + "%", item: ItemType.GolfCart, badge: "speed"),
            C("gear", Un, "g_afterburner", "Afterburner", "Rocket Driver swings hit 20% harder. Bigger club.",
                "Strap a rocket to a club. They said it was overkill. They were right. It's great.", 0.20f, SAdd, 2,
                n => "+" + F(20 * n) + "% Rocket Driver power", item: ItemType.RocketDriver, badge: "up"),
            I("itemlegend", C("gear", Le, "g_pogo", "Pogo Boots", "Spring Boots jumps bounce 5 more times, shoving players on each landing. Dive to stop. Taller legs.",
                "I took the springs out of a golf cart seat and put them in my shoes. The cart is fine. The cart is not fine.", 1f, SFlat, 1,
                On, item: ItemType.SpringBoots, badge: "jump", exp: true)),
            C("gear", Le, "g_lowrider", "Golden Lowrider", "Your carts sit low and almost never flip. Gold paint.",
                "Lower. Wider. Shinier. If it's not scraping the fairway, it's not a real ride.", 1f, SFlat, 1,
                On, item: ItemType.GolfCart, badge: "cart", exp: true),
            C("gear", Le, "g_getaway", "Getaway Driver", "Leaving a cart: can't be knocked out for 4s.",
                "Bail out, roll, walk away cool. Never look back at the explosion. Or the cart. Or the bill.", 1f, SFlat, 1,
                On, "dive"),
            C("gear", Le, "g_bumper", "Bumper Car", "Players you run over fly three times as far.",
                "The Gear Wars were never about the gears. They were about running people over.", 1f, SFlat, 1,
                On, item: ItemType.GolfCart, badge: "boom", needs: Everyone),

            // ---------- Gadgeteer ----------
            C("appetite", Co, "a_stomach", "Spring-Loaded Joints", "Knockouts end 0.4s sooner.",
                "Knocked flat? Not a problem! My knees have springs. My elbows have springs. My hat has a small umbrella.", 0.2f, SFlat, 3,
                n => "Knockouts " + F(0.2f * n) + "s shorter", icon: "quick"),
            C("appetite", Co, "a_skin", "Shock Absorbers", "Hits knock you back 12% less.",
                "Reinforced trench coat. Twelve layers. Eleven of them are pockets.", 0.06f, SCmp, 3,
                n => "-" + Less(0.06f, n) + " knockback taken", icon: "tough"),
            C("appetite", Co, "a_gravy", "Gadget Rush", "Grabbing an item: 1s speed boost.",
                "A new gadget! I must test it immediately. While running. Into things.", 0.5f, SFlat, 4,
                n => F(0.5f * n) + "s boost per item picked up", icon: "speed"),
            C("appetite", Co, "a_zoom", "Zoom Lens", "Flash Camera reaches 30% farther.",
                "Extendable lens! It extends. And extends. Somebody please tell it to stop extending.", 0.15f, SAdd, 3,
                n => "+" + F(15 * n) + "% Flash Camera range", item: ItemType.FlashCamera, badge: "eye", needs: Host),
            C("appetite", Co, "a_fullbelly", "Loaded Pockets", "+8% move speed while holding an item.",
                "With a full set of gadgets I simply move with purpose. They clank. The clanking is motivating.", 0.04f, SAdd, 4,
                n => "+" + F(4 * n) + "% speed while holding an item", icon: "speed"),
            I("pistol", C("appetite", Un, "a_sugar", "Recoil Booster", "Pistol hits on players: 1s speed boost.",
                "Every shot pushes me forward! The pistol says that is not how pistols work. The pistol is wrong.", 1f, SFlat, 3,
                n => F(1 + n) + "s boost per hit", item: ItemType.Pistol, badge: "speed")),
            I("coffee", C("appetite", Un, "a_double", "Double Shot", "Coffee boosts last 25% longer.",
                "One coffee for me, and one for my backup brain. The backup brain is also me. We share a mug.", 0.25f, SAdd, 3,
                n => "Coffee lasts +" + F(25 * n) + "%", item: ItemType.Coffee, badge: "clock")),
            I("shield", C("appetite", Un, "a_fortified", "Fortified Shield", "When your shield ends: can't be knocked out for 1s.",
                "When the shield runs out, the trench coat takes over. It has been waiting all day for this.", 1f, SFlat, 3,
                n => F(1 + n) + "s knockout immunity", item: ItemType.Shield, badge: "star")),
            I("boots", C("appetite", Un, "a_pound", "Ground Pound", "Landing a Spring Boots jump shoves players within 3m.",
                "Landing gear deployed! The landing gear did not deploy. I am the landing gear.", 1f, SFlat, 3,
                n => "Shove within " + F(3 + n) + "m", item: ItemType.SpringBoots, badge: "boom")),
            C("appetite", Un, "a_photofinish", "Photo Finish", "Using the Flash Camera: 2s speed boost.",
                "Say cheese! And now say goodbye, because I am already over there. Possibly in a hedge.", 1f, SFlat, 3,
                n => F(1 + n) + "s boost per photo", item: ItemType.FlashCamera, badge: "speed"),
            C("appetite", Un, "a_biggame", "Big Game Hunter", "Elephant Gun spread 35% smaller, hits knock 30% farther.",
                "Extendable barrel, retractable scope, collapsible aim. Mostly the aim collapses.", 0.3f, SAdd, 2,
                n => "Spread -" + Less(0.35f, n) + ", knockback +" + F(30 * n) + "%", item: ItemType.ElephantGun, badge: "boom", needs: Everyone),
            C("appetite", Un, "a_cube", "Cube Ball", "Players your items hit: their next shot is a tumbling cube.",
                "A square ball! Go-go gadget geometry. Hmm. It doesn't roll. That's a feature.", 1f, SFlat, 1,
                n => "Item victims' next shot is a cube", icon: "hand", needs: Everyone),
            C("appetite", Un, "a_safetynet", "Safety Net", "Once a hole: no penalty stroke for out of bounds or water.",
                "Spring-loaded, net-deployed, wouldn't you know it, a second chance! The net smells of fish. Don't ask.", 1f, SFlat, 1,
                n => "One free out-of-bounds a hole", icon: "supply", needs: Host),
            C("appetite", Un, "a_pinata", "Piñata", "Players you knock out burst into confetti and drop you an item. Every 20s.",
                "Whack it, crack it, out pops a prize! Go-go gadget party favors. The other player is fine. Mostly confetti.", 1f, SFlat, 1,
                n => "Your knockouts drop you an item", icon: "supply", needs: Host),
            C("appetite", Un, "a_sticky", "Sticky Gadgets", "Players your items hit: 30% slower for 2s after they get up.",
                "Glue-coated, wouldn't you know it! Golly, that's sticky. Nobody touch the shoes.", 1f, SFlat, 2,
                n => "Item victims 30% slower for " + F(1 + n) + "s", icon: "hand", needs: Everyone),
            I("itemlegend", C("appetite", Le, "a_lunchbox", "Supply Drop", "Using a shield fills your empty item slots.",
                "Emergency supply drop! From my own hat. It is a very large hat, and I do not know what else is in there.", 1f, SFlat, 1,
                On, item: ItemType.Shield, badge: "supply", exp: true)),
            C("appetite", Le, "a_belt", "Gadget Belt", "Every 3rd item you use gives you a new one.",
                "For every gadget I use, the belt makes another one. I don't know how the belt works. Nobody knows how the belt works.", 1f, SFlat, 1,
                On, "supply", needs: Host),
            C("appetite", Le, "a_breakfast", "Gadget Kit", "Start every hole with a Coffee, every third hole with a Flash Camera.",
                "Coffee for the brain, camera for the evidence. A good inspector is always prepared. Mostly. Sometimes.", 1f, SFlat, 1,
                On, "supply", needs: Host),
            C("appetite", Le, "a_pickpocket", "Pickpocket", "Dive into a player to steal a random item. Twice per player per hole.",
                "Confiscated! For evidence. The evidence is now mine. Case closed.", 1f, SFlat, 1,
                On, "hand", needs: Host),

            // ---------- Thunder God ----------
            C("storm", Co, "s_sweet", "Sweet Spot", "Your swing meter holds at 100% for 0.4s longer.",
                "Hold the swing at its peak, as one holds a hammer aloft. Then drop it on somebody's toe.", 0.2f, SFlat, 3,
                n => "Holds at 100% for +" + F(0.2f * n) + "s", icon: "sweet"),
            C("storm", Co, "s_quickdraw", "Quick Draw", "Your swing meter fills 20% faster.",
                "A god of thunder does not wait! Unless there is cake. Then he waits very politely.", 0.1f, SAdd, 3,
                n => "Meter fills " + F(10 * n) + "% faster", icon: "qcharge"),
            C("storm", Co, "s_perfect", "Perfect Strike", "100% swings hit 12% harder. Bigger club.",
                "Strike true, mortal! Then tell everyone you saw it. Twice.", 0.06f, SAdd, 3,
                n => "+" + F(6 * n) + "% power on 100% swings", icon: "perfect"),
            C("storm", Co, "s_tailwind", "Tailwind", "Wind pushes your ball 24% less.",
                "The winds bend to my will. They are my cousins. We do not speak at family dinners.", 0.13f, SCmp, 3,
                n => "-" + Less(0.13f, n) + " wind on your ball", icon: "wind", exp: true, needs: Host),
            C("storm", Co, "s_static", "Static Charge", "100% full swings: 1s speed boost.",
                "After every perfect strike my hair stands up. It is magnificent. You may look.", 0.5f, SFlat, 3,
                n => F(0.5f * n) + "s boost per perfect swing", icon: "bolt"),
            I("pistol", C("storm", Un, "s_caller", "Storm Caller", "35% of your pistol hits call lightning.",
                "Why fire a bullet when you could fire a bolt? Bullets have no sense of drama.", 0.35f, SFlat, 2,
                n => F(System.Math.Min(70, 35 * n)) + "% of pistol hits become lightning", item: ItemType.Pistol, badge: "bolt", needs: Host)),
            I("coffee", C("storm", Un, "s_ionbrew", "Ion Brew", "Drinking Coffee: 1s shield.",
                "This Midgardian drink is delicious! I shall smash the cup, as is tradition. Oh. It is paper.", 1f, SFlat, 3,
                n => F(1 + n) + "s shield per Coffee", item: ItemType.Coffee, badge: "shield", exp: true)),
            I("shield", C("storm", Un, "s_capacitor", "Capacitor", "Shields last 30% longer.",
                "My shield lasts as long as my ego. Which is to say: a very, very long time.", 0.3f, SAdd, 3,
                n => "Shield lasts +" + F(30 * n) + "%", item: ItemType.Shield, badge: "clock")),
            I("boots", C("storm", Un, "s_updraft", "Updraft", "Spring Boots jumps hang 35% longer at the top. Taller legs.",
                "Leap! And let the sky decide when you come down. The sky is slow to decide.", 0.35f, SCmp, 2,
                n => "-" + Less(0.35f, n) + " gravity at the peak", item: ItemType.SpringBoots, badge: "wind")),
            C("storm", Un, "s_thunderclap", "Thunderclap", "90%+ swings store Charges (up to 3). Your next lightning knockout fires one extra bolt per Charge.",
                "Every mighty swing fills my hammer with thunder. I do not have a hammer. I have a nine-iron. It is enough.", 1f, SFlat, 2,
                n => "Up to " + F(2 + n) + " Charges", item: ItemType.Thunderstorm, badge: "bolt", exp: true, needs: Host),
            C("storm", Un, "s_forecast", "Long Forecast", "Thunderstorms last 25% longer.",
                "My storms do not pass. They linger. Like a houseguest who brought a hammer.", 0.25f, SAdd, 3,
                n => "Storms last +" + F(25 * n) + "%", item: ItemType.Thunderstorm, badge: "clock", exp: true, needs: Host),
            C("storm", Un, "s_arc", "Arc Rail", "Railgun hits arc lightning to the nearest player within 8m.",
                "One railgun shot, two victims. Mortals call this efficiency. I call it Tuesday.", 4f, SFlat, 3,
                n => "Arcs to a player within " + F(4 + 4 * n) + "m", item: ItemType.Railgun, badge: "chain", needs: Host),
            C("storm", Un, "s_shock", "Static Shock", "Players your lightning hits are Shaky: their next full swing maxes at 80%.",
                "Their hands buzz. Their teeth hum. Their drive goes about two-thirds of where they wanted. Science.", 0.10f, SFlat, 2,
                n => "Lightning victims' next swing max " + F(90 - 10 * n) + "%", icon: "bolt", needs: Everyone),
            C("storm", Un, "s_crosswind", "Crosswind", "Players your ball hits get a Wild Shot: their next shot hooks hard left or right.",
                "The wind has opinions. Today its opinion is: not straight.", 1f, SFlat, 1,
                n => "Ball victims' next shot hooks", icon: "wind", needs: Everyone),
            C("storm", Un, "s_helium", "Helium", "Players your lightning hits float up like balloons for 3s.",
                "The air is charged. The air is light. The air would like you to come up here and have a chat.", 1f, SFlat, 2,
                n => "Lightning victims float for " + F(2 + n) + "s", icon: "bolt", needs: Everyone),
            C("storm", Un, "s_clutch", "Clutch", "Last 30s of the hole timer: +15% swing power and speed. Bigger club.",
                "Pressure makes diamonds. Pressure makes lightning. Pressure makes me hit it a mile.", 0.10f, SAdd, 2,
                n => "Last 30s: +" + F(5 + 10 * n) + "% power and speed", icon: "clock"),
            C("storm", Le, "s_gale", "Gale Force", "Using a Thunderstorm: 10s of full wind for everyone. Your ball ignores it.",
                "I asked the sky for a breeze. The sky asked how big. I said yes.", 1f, SFlat, 1,
                n => "Thunderstorms bring a 10s gale", icon: "wind", needs: Host),
            C("storm", Le, "s_chain", "Chain Lightning", "Lightning knockouts arc to the nearest player within 12m, then once more.",
                "Lightning never strikes twice. Mine strikes three times, then asks for a high five.", 1f, SFlat, 1,
                On, "chain", needs: Host),
            C("storm", Le, "s_eye", "Eye of the Storm", "20s into every hole, a storm forms over the course leader (never you).",
                "To the one who leads: the heavens have noticed you. The heavens are a bit petty.", 1f, SFlat, 1,
                On, "eye", needs: Host),
            C("storm", Le, "s_rod", "Lightning Rod", "Lightning can't knock you out. Getting struck gives a 3s speed boost.",
                "The sky strikes at me and I strike back with SPEED! Also my hair is now permanently like this.", 1f, SFlat, 1,
                On, "bolt"),
            I("itemlegend", C("storm", Le, "s_stormrider", "Stormrider", "Spring Boots jumps don't come down: you fly, 20% faster. Jump again to drop.",
                "Why fall when you can simply refuse? Gravity is a suggestion. I have suggested otherwise.", 1f, SFlat, 1,
                On, item: ItemType.SpringBoots, badge: "wind", exp: true)),

            // -------- Duos --------
            D("zen", "demo", "c_pinseeker", "Pin Seeker", "Your ball reaching the green from off it shoves players within 10m.",
                "MONK: Find the green with peace. SCOTSMAN: Then find the people on it with a wee shove. MONK: ...fine.", 1f, SFlat,
                n => "Shove within " + F(9 + n) + "m when you hit the green", item: ItemType.Landmine, badge: "boom"),
            D("zen", "phantom", "c_hiddenpath", "Hidden Path", "Fairway swings with nobody within 15m: +15% power. Bigger club.",
                "MONK: The quiet path is the true path. OPERATIVE: Also nobody can see you shank it.", 0.15f, SAdd,
                n => "+" + F(15 * n) + "% power: fairway, alone", "power"),
            D("zen", "gear", "c_cartpath", "Cart Path", "Carts you drive go 35% faster on the fairway or green.",
                "MONK: Respect the fairway. GEARHEAD: I'm respecting it at 40 miles an hour.", 0.35f, SAdd,
                n => "+" + F(35 * n) + "% cart speed on short grass", "cart"),
            D("zen", "appetite", "c_picnic", "Field Test", "Use an item on the fairway or green: 3s speed boost.",
                "MONK: Use your tools mindfully. GADGETEER: I am very mindful. Mostly of the toaster in my sleeve.", 1f, SFlat,
                n => F(2 + n) + "s boost per item on short grass", "supply"),
            D("zen", "storm", "c_tourpro", "Tour Pro", "A 100% full swing from the fairway ignores the wind.",
                "THUNDER GOD: Behold my perfect strike! MONK: Very nice. Now do it from the fairway. THUNDER GOD: ...behold my second perfect strike!", 1f, SFlat,
                n => "100% from the fairway: no wind", "perfect", needs: Everyone),
            D("demo", "phantom", "c_ambush", "Ambush", "Hits while invisible knock players 30% farther.",
                "OPERATIVE: Stay hidden. Strike from the shadows. SCOTSMAN: Ah'm in the shadows. Ah just cannae stop yellin' KABOOM.", 0.3f, SAdd,
                n => "+" + F(30 * n) + "% knockback while invisible", "ghost", needs: Everyone),
            D("demo", "gear", "c_hitrun", "Hit and Run", "Hit a player with your ball or an item: 3s speed boost.",
                "GEARHEAD: Hit 'em and floor it. SCOTSMAN: Floor what? GEARHEAD: Everything, my man. Floor everything.", 1f, SFlat,
                n => F(2 + n) + "s boost per player hit", "speed"),
            D("demo", "appetite", "c_foodfight", "Gadget Barrage", "Items knock players 30% farther.",
                "SCOTSMAN: Throw the bomb! GADGETEER: I threw a gadget. SCOTSMAN: ...it exploded? GADGETEER: They usually do.", 0.3f, SAdd,
                n => "+" + F(30 * n) + "% item knockback", "boom", needs: Everyone),
            D("demo", "storm", "c_stormball", "Thunderball", "Your ball hitting a player calls lightning on them. Every 10s per player.",
                "THUNDER GOD: My strike is true! SCOTSMAN: Yer strike hit Gary. THUNDER GOD: And then the sky hit Gary. Gary has had a day.", 1f, SFlat,
                n => string.Format("Ball hits call lightning (every {0}s per player)", UnityEngine.Mathf.Max(4f, 12f - 2f * n)), "bolt", needs: Everyone),
            D("phantom", "gear", "c_ghostrider", "Ghost Rider", "Getting into a cart: you and the cart are invisible for 2.5s.",
                "GEARHEAD: Who's driving the cart? OPERATIVE: Nobody. GEARHEAD: Then why is it chasing me? OPERATIVE: Also nobody.", 1f, SFlat,
                n => F(1.5f + n) + "s invisible cart", "ghost", exp: true, needs: Everyone),
            D("phantom", "appetite", "c_midnight", "Night Shift", "Use an item with nobody within 15m: 3s invisible.",
                "OPERATIVE: Move in silence. GADGETEER: *whirr* OPERATIVE: Silence. GADGETEER: *louder whirr*", 1f, SFlat,
                n => F(2 + n) + "s invisible per item, alone", "ghost", exp: true),
            D("phantom", "storm", "c_silentstrike", "Silent Thunder", "Lightning hits while invisible: +2s invisible.",
                "THUNDER GOD: I must announce my thunder to the realms! OPERATIVE: Or... don't. THUNDER GOD: I... don't understand.", 1f, SFlat,
                n => F(1 + n) + "s more invisible per lightning hit", "ghost", exp: true),
            D("gear", "appetite", "c_drivethru", "Drive-Thru", "Drive through an item box: 1 extra item.",
                "GEARHEAD: Welcome to the drive-thru, what'll it be? GADGETEER: Yes. GEARHEAD: Yes what? GADGETEER: All of it, please.", 1f, SFlat,
                n => "+" + F(n) + " item per box from a cart", "cart", needs: Host),
            D("gear", "storm", "c_overclock", "Overclocked", "While speed-boosted, your swing meter fills 15% faster.",
                "GEARHEAD: Your swing needs more gears. THUNDER GOD: My swing is divine! GEARHEAD: Divine and SLOW, buddy.", 0.15f, SAdd,
                n => "Meter " + F(15 * n) + "% faster while boosted", "qcharge"),
            D("appetite", "storm", "c_thunderbelly", "Power Cell", "Using an item: your next full swing gets +35% power. Bigger club.",
                "GADGETEER: I plugged my gadget into a thunderstorm. THUNDER GOD: You cannot plug into a- GADGETEER: *sparks* THUNDER GOD: ...respect.", 0.35f, SAdd,
                n => "Next swing +" + F(35 * n) + "% after an item", "bolt"),
        };

        /// <summary>
        /// Card id to owned level for the local player. Only Add writes to it and Clear empties it.
        /// Ids never picked are simply absent, which Level reads as 0.
        /// </summary>
        static readonly Dictionary<string, int> stacks = new Dictionary<string, int>();
        /// <summary>
        /// Joined class ids in join order. AddClass skips duplicates, and Serialize writes each one
        /// as "cls_&lt;id&gt;:1".
        /// </summary>
        public static readonly List<string> MyClasses = new List<string>();

        /// <summary>
        /// Linear search of Pool that returns null for an unknown id. MultFor and Effective both
        /// handle that null.
        /// </summary>
        public static BuffDef Get(string id) => Pool.FirstOrDefault(b => b.Id == id);

        /// <summary>
        /// The level read by Has, Mult and EffectiveNow. It is 0 for every card while
        /// Minigames.CardsOff is set, and the stored level otherwise. The ownership checks
        /// (OwnedInGroup, GainFor, CanTakeMore, Owned) use Level instead, so turning cards off does
        /// not change what counts as owned.
        /// </summary>
        public static int Stacks(string id) => Minigames.CardsOff ? 0 : Level(id);

        /// <summary>
        /// Raw stored level, ignoring Minigames.CardsOff; it is 0 for any id never added.
        /// </summary>
        public static int Level(string id) => stacks.TryGetValue(id, out int level) ? level : 0;

        /// <summary>
        /// True only when Stacks is positive, so every card reads as absent while cards are off.
        /// </summary>
        public static bool Has(string id) => Stacks(id) > 0;

        /// <summary>
        /// Converts a whole level count into effective levels, the float that MultFor and card
        /// value texts take. focusLevel and mindfulLevels are passed in rather than read here, so a
        /// card can be evaluated for any state; Mult and EffectiveNow supply the current values.
        /// </summary>
        public static float Effective(BuffDef def, int levels, int focusLevel, int mindfulLevels = 0)
        {
            // Zero or negative levels come back unchanged as a float. A null def returns the raw
            // count with no curve applied.
            if (def == null || levels <= 0) return levels;
            // Cards with FocusBoosted off use their level count as is, so 3 levels give 3.
            if (!def.FocusBoosted) return levels;
            // Boosted cards go through the Common curve first, so 2 levels become 3.8.
            float baseLevels = CommonLevels(levels);
            // With no Focus the curve result is final. Focus only ever multiplies on top of the
            // curve and never replaces it.
            if (focusLevel <= 0) return baseLevels;
            // Focus.Pct is a fraction, applied once per Focus level on the final line.
            float pct = Focus.Pct;
            // Each effective level of z_mindful adds 0.02 to that fraction, and its own effective
            // level is found by calling back into this method. Skipping the bonus when def is
            // z_mindful itself keeps that recursive call from recursing again. If Get finds no
            // card with that id, the null check at the top returns mindfulLevels unchanged.
            if (mindfulLevels > 0 && def.Id != "z_mindful")
                pct += 0.02f * Effective(Get("z_mindful"), mindfulLevels, focusLevel);
            // Example: 2 levels give a base of 3.8. With Focus.Pct 0.05 and focusLevel 4, the
            // result is 3.8 * (1 + 0.2) = 4.56.
            return baseLevels * (1f + pct * focusLevel);
        }

        /// <summary>
        /// Turns effective levels n into a single number chosen by the card's Mode.
        /// </summary>
        public static float MultFor(string id, float n)
        {
            var def = Get(id);
            // An id not in Pool gives 1, the neutral value for the Additive and Compounding forms.
            if (def == null) return 1f;
            // Mode comes from the card definition in Pool; callers cannot choose a different
            // formula per call.
            switch (def.Mode)
            {
                // Compounding returns a factor that shrinks toward 0. PerStack 0.10 with n 2 gives
                // 0.9^2 = 0.81, and n 0 gives 1.
                case StackMode.Compounding: return (float)Math.Pow(1f - def.PerStack, n);
                // Flat returns an amount rather than a multiplier, and it is 0 at zero levels.
                // Sweet Spot's 0.2 with n 3 gives 0.6, the same figure its text shows.
                case StackMode.Flat: return def.PerStack * n;
                // Additive, and any other mode, gives 1 + per * n. Slugger's 0.15 with n 2 gives
                // 1.3.
                default: return 1f + def.PerStack * n;
            }
        }

        /// <summary>
        /// Current value for a card id: its Stacks, passed through Effective with the live
        /// Focus.Level and the player's own z_mindful stacks, then MultFor. With no stacks or with
        /// cards off, Effective returns 0, so Additive and Compounding cards give 1 and Flat cards
        /// give 0.
        /// </summary>
        public static float Mult(string id) =>
            MultFor(id, Effective(Get(id), Stacks(id), Focus.Level, Stacks("z_mindful")));

        /// <summary>
        /// The same effective levels Mult uses, without the MultFor step. def must not be null,
        /// because def.Id is read before Effective's own null check.
        /// </summary>
        public static float EffectiveNow(BuffDef def) =>
            Effective(def, Stacks(def.Id), Focus.Level, Stacks("z_mindful"));

        /// <summary>
        /// Records that the local player joined a class.
        /// </summary>
        public static void AddClass(string cls)
        {
            // A null id, or one already joined, is ignored with no log and no publish, so
            // repeating the call is harmless.
            if (cls == null || MyClasses.Contains(cls)) return;
            // Appended in order, so MyClasses[0] is the first class joined.
            MyClasses.Add(cls);
            // GetClass(cls)?.Name prints an empty name for an id not in Classes; the id is still
            // added.
            Plugin.Log.LogInfo("[HoleBuffs] Joined class " + GetClass(cls)?.Name + ".");
            // Runs after the class is in MyClasses, so Serialize already includes its "cls_" entry
            // by the time BuffSync.PublishLocal is called. Add and Clear end the same way.
            BuffSync.PublishLocal();
        }

        /// <summary>
        /// power is the number of levels to try to add in this one pick.
        /// </summary>
        public static void Add(BuffDef def, int power = 1)
        {
            // GainFor clamps power to the room left under MaxStacks, but never below 1.
            int gain = GainFor(def, power);
            // Because the gain is at least 1, a call on a card already at MaxStacks still raises
            // its level past the cap; CanTakeMore is the check that reports the cap. Item groups
            // are not checked here either; GroupAllows does that.
            stacks[def.Id] = Level(def.Id) + gain;
            // The level is read back after the write, so the log shows the new total rather than
            // the old one.
            Plugin.Log.LogInfo($"[HoleBuffs] Picked {def.Name} (+{gain}). Now level {Level(def.Id)}.");
            // Published after the level is stored, the same order AddClass and Clear use.
            BuffSync.PublishLocal();
        }

        /// <summary>
        /// Number of levels a pick of the given power would add to this card.
        /// </summary>
        public static int GainFor(BuffDef def, int power)
        {
            // MaxStacks of 0 or less means no cap, and power is returned as given, even if it is 0
            // or negative.
            if (def.MaxStacks <= 0) return power;
            // Example with MaxStacks 3: at level 0, power 2 gives 2; at level 2, power 2 gives
            // min(2, 1) = 1; at level 3 the min is 0, and Math.Max lifts it to 1.
            return Math.Max(1, Math.Min(power, def.MaxStacks - Level(def.Id)));
        }

        /// <summary>
        /// Uses Level, so the answer ignores Minigames.CardsOff. Legendary cards, capped at 1 by C,
        /// return false once owned.
        /// </summary>
        public static bool CanTakeMore(BuffDef def) => def.MaxStacks <= 0 || Level(def.Id) < def.MaxStacks;

        /// <summary>
        /// Resets all owned cards and all classes at once; Focus state is not touched here.
        /// </summary>
        public static void Clear()
        {
            // Card levels go first. After this, Level returns 0 for every id and every item group
            // in GroupAllows is open again.
            stacks.Clear();
            // Classes are cleared too, so a Serialize after Clear has no "cls_" entries.
            MyClasses.Clear();
            // The log calls this a new course; nothing here checks why Clear was called.
            Plugin.Log.LogInfo("[HoleBuffs] Buffs cleared (new course).");
            // Published after both collections are empty, so the next Serialize carries only the
            // Focus entries.
            BuffSync.PublishLocal();
        }

        /// <summary>
        /// Returns cards in Pool order where the raw Level is positive. Ids in stacks that match no
        /// Pool card are not returned.
        /// </summary>
        public static IEnumerable<BuffDef> Owned() => Pool.Where(b => Level(b.Id) > 0);

        /// <summary>
        /// Produces "id:level" for each positive level, then "cls_&lt;class&gt;:1" for each joined
        /// class in join order, then Focus.SyncEntries(), all joined by commas, e.g.
        /// "g_sprinter:2,cls_gear:1" followed by the Focus entries. Card entries follow dictionary
        /// enumeration, which has no defined order. Ids must not contain ',' or ':', because Parse
        /// splits on both.
        /// </summary>
        public static string Serialize() =>
            string.Join(",", stacks.Where(kv => kv.Value > 0).Select(kv => kv.Key + ":" + kv.Value)
                .Concat(MyClasses.Select(c => "cls_" + c + ":1"))
                .Concat(Focus.SyncEntries()));

        /// <summary>
        /// Reads the Serialize format back into one flat dictionary. Class entries come back under
        /// keys such as "cls_gear" and Focus entries under their own keys, next to the card ids.
        /// </summary>
        public static Dictionary<string, int> Parse(string data)
        {
            // A fresh dictionary on each call; the stored stacks and MyClasses are not changed.
            var result = new Dictionary<string, int>();
            // Null or empty input gives an empty result rather than a single malformed entry.
            if (string.IsNullOrEmpty(data)) return result;
            // An empty segment between two commas fails the checks below and is skipped.
            foreach (var entry in data.Split(','))
            {
                // An entry with a missing or extra ':' splits into a length other than 2 and is
                // dropped.
                var parts = entry.Split(':');
                // Only whole integers are kept, negative ones included, so "a:x" is skipped. A
                // repeated key keeps its last value because of the indexer assignment.
                if (parts.Length == 2 && int.TryParse(parts[1], out int value))
                    result[parts[0]] = value;
            }
            // Never null; bad input gives fewer entries, never an exception.
            return result;
        }
    }
}
