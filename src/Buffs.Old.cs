using System;
using System.Collections.Generic;
using System.Linq;

namespace HoleBuffs
{
    public static class Buffs
    {
        /// <summary>Starting kit: pistol, coffee, shield, boots.</summary>
        public static readonly ItemType[] StartingItems = {
            ItemType.Pistol, ItemType.Coffee, ItemType.Shield, ItemType.FlowerRing
        };

        /// <summary>
        /// Items whose cards are mutually exclusive: at most one owned card per group.
        /// (group key, label, item).
        /// </summary>
        public static readonly (string group, string label, ItemType item)[] ItemGroups = {
            ("pistol", "Pistol",         ItemType.Pistol),
            ("coffee", "Coffee",         ItemType.Coffee),
            ("shield", "Shield",         ItemType.Shield),
            ("boots",  "Spring Boots",   ItemType.FlowerRing),
        };

        /// <summary>Display label of an item group, or the key itself if unknown.</summary>
        public static string GroupName(string group) =>
            ItemGroups.FirstOrDefault(g => g.group == group).label ?? group;

        /// <summary>The class with the given id, or null.</summary>
        public static ClassDef GetClass(string id) => Classes.FirstOrDefault(c => c.Id == id);

        /// <summary>Every class. Its cards are in Pool, matched by Class id.</summary>
        public static readonly List<ClassDef> Classes = new List<ClassDef> {
            new ClassDef
            {
                // A class Id is the string that cards carry in Class or Class2 and that GetClass
                // and AddClass match on. Items lists the item types a class centres on, and
                // classes can share them: Demolition and Big Appetite both list IceCream, and
                // Phantom and Big Appetite both list Elephant.
                Id = "storm", Name = "Storm Front", Icon = "cls_storm", ColorHex = "#3B7DD8",
                Theme = "Weather magic",
                Playstyle = "Call down lightning, ride the wind, wear the shield.",
                Items = new[] { ItemType.Clock, ItemType.Umbrella, ItemType.OrbitalLaser }
            },
            new ClassDef
            {
                Id = "demo", Name = "Demolition", Icon = "cls_demo", ColorHex = "#D9552B",
                Theme = "Bomb squad",
                Playstyle = "Bigger, smarter, cheaper rockets and mines.",
                Items = new[] { ItemType.Rocket, ItemType.Mine, ItemType.IceCream }
            },
            new ClassDef
            {
                Id = "phantom", Name = "Phantom", Icon = "cls_phantom", ColorHex = "#7E57C2",
                Theme = "Stage magician",
                Playstyle = "Vanish, steal, and snipe from the smoke.",
                Items = new[] { ItemType.Smoke, ItemType.Flash, ItemType.Elephant }
            },
            new ClassDef
            {
                Id = "gear", Name = "Gearhead", Icon = "cls_gear", ColorHex = "#E0A21B",
                Theme = "Stunt driver",
                Playstyle = "Faster carts, bigger jumps, and the road as a weapon.",
                Items = new[] { ItemType.GolfCart, ItemType.Rocketdriver, ItemType.Airhorn }
            },
            new ClassDef
            {
                Id = "appetite", Name = "Big Appetite", Icon = "cls_appetite", ColorHex = "#4FA34A",
                Theme = "Competitive eater",
                Playstyle = "Hard to knock out, huge in giant form, hunts big game.",
                Items = new[] { ItemType.JumboBurger, ItemType.IceCream, ItemType.Elephant }
            },
        };

        /// <summary>
        /// Short aliases for the card tiers keep the Pool rows compact. Combo tier is not aliased
        /// because only Combo sets it.
        /// </summary>
        const CardTier Co = CardTier.Common, Un = CardTier.Uncommon, Le = CardTier.Legendary;
        /// <summary>
        /// Short aliases for the stack modes. In MultFor, Compounding gives (1 - per)^n, Flat gives
        /// per * n, and Additive gives 1 + per * n.
        /// </summary>
        const StackMode SAdd = StackMode.Additive, SCmp = StackMode.Compounding, SFlat = StackMode.Flat;

        /// <summary>
        /// The only values passed as the needs argument in Pool, stored unchanged in BuffDef.Needs.
        /// Cards that omit the argument keep null.
        /// </summary>
        const string Host = "host", Everyone = "everyone";

        /// <summary>
        /// Get, ComboFor and OwnedInGroup return the first entry that matches, and Owned and
        /// Summary list cards in Pool order, so the order of this list decides both lookups and
        /// display. Each Value lambda takes a stack count n and builds the card's label. For
        /// example, Tailwind with n = 2 gives Comp(0.20, 2) = 0.8^2 = 0.64, shown as "64%". Storm
        /// Caller with n = 2 gives Math.Min(70, 70) = "70%", and with n = 3 it stays at 70.
        /// </summary>
        public static readonly List<BuffDef> Pool = new List<BuffDef>
        {
            // ---- Storm Front: lightning, wind and shields ----
            C("storm", Co, "s_tailwind", "Tailwind",
              "Wind pushes your ball less.", 0.20f, SCmp, 3,
              n => $"Wind on your ball: {Comp(0.20f, n)}", "Each extra pick takes 20% off what's left",
              icon: "wind", exp: true, needs: Host),
            C("storm", Co, "s_rubber", "Rubber Soles",
              "Lightning, railgun and orbital laser hits knock you back less.", 0.25f, SCmp, 2,
              n => $"{Comp(0.25f, n)} lightning knockback",
              "Each extra pick takes 25% off what's left", item: ItemType.Umbrella, badge: "shield"),
            C("storm", Co, "s_forecast", "Long Forecast",
              "Your Thunderstorms last longer.", 0.25f, SAdd, 2,
              n => $"Storms last +{25 * n}%",
              "+25% more per extra pick", item: ItemType.Clock, badge: "clock", exp: true, needs: Host),
            I("shield", C("storm", Co, "s_capacitor", "Capacitor",
              "Your Electromagnet shield lasts longer.", 0.30f, SAdd, 3,
              n => $"Shield lasts +{30 * n}%",
              "+30% more per extra pick", item: ItemType.Shield, badge: "clock")),
            I("boots", C("storm", Co, "s_updraft", "Updraft",
              "Spring Boots jumps float at the top for longer.", 0.35f, SCmp, 2,
              n => $"Gravity at the peak: {Comp(0.35f, n)}",
              "Each extra pick floats you longer", item: ItemType.FlowerRing, badge: "wind")),

            I("pistol", C("storm", Un, "s_caller", "Storm Caller",
              "Pistol hits can turn into a lightning strike.", 0.35f, SFlat, 2,
              n => $"{Math.Min(70, 35 * n)}% of pistol hits become lightning",
              "+35% more per extra pick (max 70%)", item: ItemType.Pistol, badge: "bolt", needs: Host)),
            I("coffee", C("storm", Un, "s_ionbrew", "Ion Brew",
              "Drinking Coffee wraps you in an Electromagnet shield.", 1.0f, SFlat, 3,
              n => $"{1 + n}s shield per Coffee",
              "+1s more per extra pick", item: ItemType.Coffee, badge: "shield", exp: true)),
            C("storm", Un, "s_conductor", "Conductor",
              "Whoever knocks you out gets struck by lightning. Once every 30s.", 1f, SFlat, 1,
              n => "Active", "One-time card", icon: "qcharge", needs: Host),
            C("storm", Un, "s_voltage", "High Voltage",
              "Your Railgun and Orbital Laser hits knock players farther.", 0.30f, SAdd, 2,
              n => $"+{30 * n}% railgun and laser knockback",
              "+30% more per extra pick", item: ItemType.Umbrella,
              badge: "boom", needs: Everyone),

            C("storm", Le, "s_chain", "Chain Lightning",
              "Your direct lightning hits arc to the nearest other player within 10m.",
              1f, SFlat, 1,
              n => "Active", "Legendary · one-time", icon: "chain", needs: Host),
            C("storm", Le, "s_eye", "Eye of the Storm",
              "20s into every hole, a storm cloud forms over the course leader (never you).",
              1f, SFlat, 1,
              n => "Active", "Legendary · one-time", icon: "eye", needs: Host),

            // ---- Demolition: bigger, smarter, cheaper explosives ----
            C("demo", Co, "d_boom", "Bigger Boom",
              "Your rocket and landmine blasts are wider.", 0.15f, SAdd, 3,
              n => $"Blast radius +{15 * n}%", "+15% more per extra pick",
              item: ItemType.Rocket, badge: "wide", needs: Host),
            C("demo", Co, "d_pads", "Blast Pads",
              "Explosions knock you back less, including your own back blast.", 0.25f, SCmp, 2,
              n => $"{Comp(0.25f, n)} explosion knockback",
              "Each extra pick takes 25% off what's left", item: ItemType.Mine, badge: "shield"),
            C("demo", Co, "d_trigger", "Hair Trigger",
              "Your landmines arm faster.", 0.30f, SCmp, 2,
              n => $"Mines arm in {Comp(0.30f, n)} of the time",
              "Each extra pick takes 30% off what's left", item: ItemType.Mine, badge: "clock", needs: Host),
            C("demo", Co, "d_smart", "Smart Rockets",
              "Your rockets turn sharper while homing.", 0.25f, SAdd, 3,
              n => $"Rockets turn +{25 * n}%", "+25% more per extra pick",
              item: ItemType.Rocket, badge: "up", needs: Host),
            I("pistol", C("demo", Co, "d_rounds", "Explosive Rounds",
              "Your pistol hits knock players farther.", 0.3f, SAdd, 3,
              n => $"+{30 * n}% pistol knockback", "+30% more per extra pick",
              item: ItemType.Pistol, badge: "boom", needs: Everyone)),
            I("boots", C("demo", Co, "d_blastoff", "Blast Off",
              "Spring Boots launch you farther forward.", 0.25f, SAdd, 2,
              n => $"+{25 * n}% Spring Boots distance", "+25% more per extra pick",
              item: ItemType.FlowerRing, badge: "speed")),

            C("demo", Un, "d_rocketjump", "Rocket Jump",
              "Your own back blast launches you into the air instead of knocking you out.",
              1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.Rocket, badge: "jump"),
            C("demo", Un, "d_spare", "Spare Parts",
              "Rockets, Landmines and Freeze Bombs are sometimes not used up.", 0.30f, SFlat, 2,
              n => $"{Math.Min(70, 30 * n)}% chance to keep the use",
              "+30% more per extra pick (max 70%)", item: ItemType.Mine,
              badge: "recycle", needs: Host),
            C("demo", Un, "d_shrapnel", "Shrapnel",
              "Your rockets and landmines knock players farther.", 0.25f, SAdd, 2,
              n => $"+{25 * n}% explosion knockback dealt",
              "+25% more per extra pick", item: ItemType.Rocket, badge: "boom", needs: Everyone),
            I("shield", C("demo", Un, "d_reactive", "Reactive Armor",
              "Your shield's explosion is much bigger.", 0.40f, SAdd, 2,
              n => $"Shield explosion +{40 * n}%", "+40% more per extra pick",
              item: ItemType.Shield, badge: "boom")),
            I("coffee", C("demo", Un, "d_blastbrew", "Blast Brew",
              "While your Coffee boost lasts, explosions knock you back much less.", 0.50f, SCmp, 2,
              n => $"{Comp(0.50f, n)} explosion knockback while boosted",
              "Each extra pick halves it again", item: ItemType.Coffee,
              badge: "shield")),

            C("demo", Le, "d_deadman", "Dead Man's Switch",
              "When you're knocked out, you drop an armed landmine. Once every 20s.", 1f, SFlat, 1,
              n => "Active", "Legendary · one-time", item: ItemType.Mine, badge: "star", needs: Host),
            C("demo", Le, "d_depot", "Ordnance Depot",
              "Item boxes give you a Rocket Launcher or Landmine 40% of the time.", 1f, SFlat, 1,
              n => "Active", "Legendary · one-time", item: ItemType.Rocket,
              badge: "magnet", needs: Host),

            // ---- Phantom: vanish, steal, snipe ----
            C("phantom", Co, "p_feet", "Light Feet",
              "Move faster.", 0.06f, SAdd, 4,
              n => $"+{6 * n}% move speed", "+6% more per extra pick",
              icon: "speed"),
            C("phantom", Co, "p_slip", "Slipstream",
              "The Smoke Bomb's speed boost is stronger.", 0.20f, SAdd, 2,
              n => $"Smoke speed boost +{20 * n}%", "+20% more per extra pick",
              item: ItemType.Smoke, badge: "up"),
            C("phantom", Co, "p_lens", "Wide Lens",
              "Your Flash Camera reaches farther and wider.", 0.20f, SAdd, 2,
              n => $"Flash reach +{20 * n}%", "+20% more per extra pick",
              item: ItemType.Flash, badge: "wide", needs: Host),
            C("phantom", Co, "p_deadeye", "Deadeye",
              "Your Elephant Gun is more accurate.", 0.35f, SCmp, 2,
              n => $"Spread: {Comp(0.35f, n)}", "Each extra pick takes 35% off what's left",
              item: ItemType.Elephant, badge: "eye"),
            I("coffee", C("phantom", Co, "p_darkroast", "Dark Roast",
              "Drinking Coffee makes you invisible for a moment.", 1f, SFlat, 3,
              n => $"{1 + n}s invisible per Coffee",
              "+1s more per extra pick", item: ItemType.Coffee,
              badge: "ghost", exp: true)),

            I("pistol", C("phantom", Un, "p_silencer", "Silencer",
              "Firing a gun no longer breaks your smoke invisibility.", 1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.Pistol, badge: "ghost")),
            C("phantom", Un, "p_vanish", "Vanishing Act",
              "You're invisible for 2s after getting up from a knockout.", 1f, SFlat, 1,
              n => "Active", "One-time card", icon: "ghost", exp: true),
            C("phantom", Un, "p_pickpocket", "Pickpocket",
              "Diving into a player steals a random item from them. Once per player per hole.",
              1f, SFlat, 1,
              n => "Active", "One-time card", icon: "hand", needs: Host),
            I("shield", C("phantom", Un, "p_cloak", "Cloaking Field",
              "While your Electromagnet shield is up, you're invisible too.", 1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.Shield, badge: "ghost", exp: true)),
            I("boots", C("phantom", Un, "p_shadowstep", "Shadow Step",
              "Spring Boots jumps make you invisible for a moment.", 1f, SFlat, 3,
              n => $"{1 + n}s invisible per jump",
              "+1s more per extra pick", item: ItemType.FlowerRing, badge: "ghost", exp: true)),

            C("phantom", Le, "p_mirrors", "Smoke & Mirrors",
              "While invisible, the first hit against you misses.", 1f, SFlat, 1,
              n => "Active", "Legendary · one-time", item: ItemType.Smoke, badge: "shield", exp: true),
            C("phantom", Le, "p_sleight", "Sleight of Hand",
              "Any item you use has a 35% chance not to be used up.", 1f, SFlat, 1,
              n => "Active", "Legendary · one-time", icon: "hand", needs: Host),

            C("gear", Co, "g_turbo", "Turbo",
              "Golf carts you drive go faster.", 0.12f, SAdd, 3,
              n => $"+{12 * n}% cart top speed", "+12% more per extra pick",
              icon: "cart"),
            C("gear", Co, "g_grip", "Grip Tires",
              "Golf carts you drive steer sharper.", 0.15f, SAdd, 2,
              n => $"+{15 * n}% steering", "+15% more per extra pick",
              icon: "steer"),
            C("gear", Co, "g_crumple", "Crumple Zone",
              "Carts and traffic knock you back less.", 0.25f, SCmp, 2,
              n => $"{Comp(0.25f, n)} vehicle knockback",
              "Each extra pick takes 25% off what's left", item: ItemType.GolfCart, badge: "shield"),
            C("gear", Co, "g_horn", "Foghorn",
              "Your Airhorn reaches farther.", 0.25f, SAdd, 2,
              n => $"Airhorn reach +{25 * n}%", "+25% more per extra pick",
              item: ItemType.Airhorn, badge: "wide"),
            I("boots", C("gear", Co, "g_coils", "Spring Coils",
              "Spring Boots jump higher.", 0.2f, SAdd, 3,
              n => $"+{20 * n}% Spring Boots height", "+20% more per extra pick",
              item: ItemType.FlowerRing, badge: "up")),
            I("pistol", C("gear", Co, "g_recoil", "Recoil",
              "Firing the pistol kicks you backward. Use it to dodge or fly.",
              1f, SFlat, 2,
              n => n > 1 ? "Big kick" : "Kick",
              "Extra pick: a bigger kick", item: ItemType.Pistol, badge: "speed")),

            C("gear", Un, "g_nitro", "Nitro",
              "Honking gives your cart a 2s speed boost. 10s cooldown.", 1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.GolfCart, badge: "speed"),
            C("gear", Un, "g_bumper", "Bumper Car",
              "Players you run over fly farther.", 0.40f, SAdd, 2,
              n => $"+{40 * n}% run-over knockback", "+40% more per extra pick",
              item: ItemType.GolfCart, badge: "boom", needs: Everyone),
            C("gear", Un, "g_stunt", "Stunt Driver",
              "Golf cart jumps go higher.", 0.30f, SAdd, 2,
              n => $"+{30 * n}% cart jump height", "+30% more per extra pick",
              icon: "ramp"),
            C("gear", Un, "g_afterburner", "Afterburner",
              "Your Rocket Driver swings hit harder.", 0.2f, SAdd, 2,
              n => $"+{20 * n}% Rocket Driver power", "+20% more per extra pick",
              item: ItemType.Rocketdriver, badge: "up"),
            I("coffee", C("gear", Un, "g_octane", "High Octane",
              "While your Coffee boost lasts, carts you drive go even faster.", 0.15f, SAdd, 2,
              n => $"+{15 * n}% cart speed while boosted", "+15% more per extra pick",
              item: ItemType.Coffee, badge: "cart")),
            I("shield", C("gear", Un, "g_ram", "Force Field Bumper",
              "While your shield is up, players you run over fly 50% farther.", 1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.Shield, badge: "cart", needs: Everyone)),

            C("gear", Le, "g_roadrage", "Road Rage",
              "Traffic can't knock you out and barely moves you.", 1f, SFlat, 1,
              n => "Active", "Legendary · one-time", icon: "roadwar"),
            C("gear", Le, "g_getaway", "Getaway Driver",
              "Bailing out of a moving cart launches you 50% farther, then gives a 3s speed boost.",
              1f, SFlat, 1,
              n => "Active", "Legendary · one-time", icon: "dive"),

            // ---- Big Appetite: hard to knock out, huge in giant, hunts big game ----
            I("coffee", C("appetite", Co, "a_double", "Double Shot",
              "Coffee speed boosts last longer.", 0.25f, SAdd, 3,
              n => $"Coffee lasts +{25 * n}%", "+25% more per extra pick",
              item: ItemType.Coffee, badge: "clock")),
            C("appetite", Co, "a_stomach", "Iron Stomach",
              "Knockouts end sooner.", 0.3f, SFlat, 3,
              n => $"Knockouts {0.3f * n:0.0}s shorter", "-0.3s more per extra pick",
              icon: "quick"),
            C("appetite", Co, "a_skin", "Thick Skin",
              "Every hit knocks you back a little less.", 0.08f, SCmp, 3,
              n => $"{Comp(0.08f, n)} knockback taken",
              "Each extra pick takes 8% off what's left", icon: "tough"),
            C("appetite", Co, "a_windup", "Wind-Up",
              "Every swing hits harder.", 0.05f, SAdd, 3,
              n => $"+{5 * n}% swing power", "+5% more per extra pick",
              icon: "power"),
            I("pistol", C("appetite", Co, "a_sugar", "Sugar Rush",
              "Every pistol hit on a player gives you a speed boost.", 1f, SFlat, 3,
              n => $"{1 + n}s boost per hit", "+1s more per extra pick",
              item: ItemType.Pistol, badge: "speed")),

            C("appetite", Un, "a_doggy", "Doggy Bag",
              "Coffee and Jumbo Burgers are sometimes not used up.", 0.30f, SFlat, 2,
              n => $"{Math.Min(70, 30 * n)}% chance to keep the use",
              "+30% more per extra pick (max 70%)", item: ItemType.JumboBurger,
              badge: "recycle", needs: Host),
            C("appetite", Un, "a_coma", "Food Coma",
              "When giant form ends, you can't be knocked out for 3s.", 1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.JumboBurger, badge: "shield"),
            C("appetite", Un, "a_heavy", "Heavyweight",
              "Your dives knock players farther.", 0.40f, SAdd, 2,
              n => $"+{40 * n}% dive knockback", "+40% more per extra pick",
              icon: "tackle", needs: Everyone),
            C("appetite", Un, "a_biggame", "Big Game Hunter",
              "Your Elephant Gun hits knock players farther.", 0.30f, SAdd, 2,
              n => $"+{30 * n}% Elephant Gun knockback", "+30% more per extra pick",
              item: ItemType.Elephant, badge: "boom", needs: Everyone),
            I("shield", C("appetite", Un, "a_fortified", "Fortified Shield",
              "When your shield ends, you can't be knocked out for 2s.", 1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.Shield, badge: "star")),
            I("boots", C("appetite", Un, "a_pound", "Ground Pound",
              "Landing a Spring Boots jump shoves players around you (never you).", 1f, SFlat, 1,
              n => "Active", "One-time card", item: ItemType.FlowerRing, badge: "boom")),

            C("appetite", Le, "a_buffet", "All You Can Eat",
              "Giant form lasts 50% longer, and your giant dives go 30% farther.", 1f, SFlat, 1,
              n => "Active", "Legendary · one-time", item: ItemType.JumboBurger, badge: "clock"),
            C("appetite", Le, "a_breakfast", "Second Breakfast",
              "Start every hole with a Coffee, and every third hole with a Jumbo Burger.",
              1f, SFlat, 1,
              n => "Active", "Legendary · one-time", icon: "supply", needs: Host),

            // ---- Combos between two classes ----
            // a is Class, b is Class2.
            Combo("storm", "demo", "c_thunderbomb", "Thunder Bomb",
                  "Your rocket explosions also call lightning at the blast.",
                  1f, 5,
                  n => $"{n} bolt{(n > 1 ? "s" : "")} per rocket",
                  "+1 bolt per extra pick", item: ItemType.Rocket,
                  badge: "bolt", needs: Host),
            Combo("storm", "gear", "c_electric", "Electric Car",
                  "Players you run over can get struck by lightning.",
                  0.25f, 5,
                  n => $"{Math.Min(100, 25 + 25 * n)}% chance per run-over",
                  "+25% more per extra pick", item: ItemType.GolfCart,
                  badge: "bolt", needs: Host),
            Combo("storm", "phantom", "c_flashbolt", "Flash Bolt",
                  "Players you blind with the Flash Camera can get struck by lightning.",
                  0.35f, 5,
                  n => $"{Math.Min(100, 35 * n)}% chance per blinded player",
                  "+35% more per extra pick", item: ItemType.Flash,
                  badge: "bolt", needs: Host),
            Combo("storm", "appetite", "c_rod", "Lightning Rod",
                  "In giant form, lightning, railguns and orbital lasers can't knock you out.",
                  1f, 5,
                  n => n > 1 ? $"Immune in giant form, giant form +{n - 1}s"
                             : "Immune in giant form",
                  "Each extra pick: giant form lasts 1s longer",
                  item: ItemType.JumboBurger, badge: "bolt"),
            Combo("demo", "phantom", "c_hidden", "Hidden Mines",
                  "Your planted landmines are invisible to other players.",
                  0.25f, 5,
                  n => n > 1 ? $"Invisible, and arm {25 * (n - 1)}% faster"
                             : "Invisible mines",
                  "Each extra pick: mines arm 25% faster",
                  item: ItemType.Mine, badge: "ghost",
                  exp: true, needs: Everyone),
            Combo("demo", "gear", "c_crashtest", "Crash Test",
                  "While driving, explosions push you less and give you a 2s speed boost.",
                  0.30f, 5,
                  n => $"{Comp(0.30f, n)} explosion knockback in a cart",
                  "Each extra pick takes 30% off what's left",
                  item: ItemType.GolfCart, badge: "shield"),
            Combo("demo", "appetite", "c_bellyflop", "Belly Flop",
                  "Landing a giant-form jump sets off a blast around you (it never hits you).",
                  0.25f, 5,
                  n => n > 1 ? $"Blast, +{25 * (n - 1)}% knockback" : "Blast on landing",
                  "Each extra pick: +25% blast knockback",
                  item: ItemType.JumboBurger, badge: "boom"),
            Combo("phantom", "gear", "c_ghostrider", "Ghost Rider",
                  "Getting out of a golf cart makes you invisible.",
                  1f, 5,
                  n => $"{2 + n}s invisible after leaving a cart",
                  "+1s more per extra pick", item: ItemType.GolfCart,
                  badge: "ghost", exp: true),
            Combo("phantom", "appetite", "c_midnight", "Midnight Snack",
                  "Your first Coffee or Jumbo Burger each hole is free.",
                  1f, 5,
                  n => $"First {n} Coffee/Burger use{(n > 1 ? "s" : "")} each hole free",
                  "+1 free use per extra pick", item: ItemType.Coffee,
                  badge: "recycle", needs: Host),
            Combo("gear", "appetite", "c_drivethru", "Drive-Thru",
                  "Getting into a golf cart gives you a speed boost. 15s cooldown.",
                  1f, 5,
                  n => $"{2 + n}s boost per cart", "+1s more per extra pick",
                  item: ItemType.GolfCart, badge: "coffee"),
        };

        // ----------------------------------------------------------------- helpers

        static string Pct(float x) => $"{x * 100f:0}%";
        /// <summary>The combined total of <paramref name="per"/> taken away n times.</summary>
        static string Comp(float per, int n) => Pct((float)Math.Pow(1f - per, n));

        /// <summary>
        /// Builds one card by copying each argument into a BuffDef. The meaning of per depends on
        /// mode: it is a fraction removed per step for Compounding, a fraction added per step for
        /// Additive, and a raw amount per stack for Flat. max is the stack cap that GainFor and
        /// CanTakeMore read; a value of 0 or below means the card has no cap.
        /// </summary>
        static BuffDef C(string cls, CardTier tier, string id, string name, string desc,
                         float per, StackMode mode, int max, Func<int, string> value,
                         string stack, string icon = null, ItemType item = ItemType.None,
                         string badge = null, bool exp = false, string needs = null)
        {
            return new BuffDef
            {
                Class = cls, Tier = tier, Id = id, Name = name, Description = desc,
                PerStack = per, Mode = mode, MaxStacks = max,
                Value = value, StackText = stack, Icon = icon,
                Item = item, Badge = badge, Experimental = exp, Needs = needs
            };
        }

        /// <summary>A two-class combo card: <paramref name="a"/> becomes its Class,
        /// <paramref name="b"/> its Class2.</summary>
        static BuffDef Combo(string a, string b, string id, string name, string desc,
                             float per, int max, Func<int, string> value, string stack,
                             string icon = null, ItemType item = ItemType.None,
                             string badge = null, bool exp = false,
                             string needs = null)
        {
            // Every combo is forced to CardTier.Combo and StackMode.Flat, whatever it represents.
            // As a result, MultFor returns per * n for a combo; for example, Flash Bolt with 0.35
            // and 2 stacks gives 0.70. Each combo in Pool passes max 5.
            var d = C(a, CardTier.Combo, id, name, desc, per, StackMode.Flat, max,
                      value, stack, icon, item, badge, exp, needs);
            // Class2 holds the second class. ComboFor matches a pair on Class and Class2 in either
            // order, so ("demo", "storm") finds Thunder Bomb too.
            d.Class2 = b;
            // Returns the same instance that C created, now carrying Class2.
            return d;
        }

        /// <summary>Puts a card into an item group.</summary>
        static BuffDef I(string group, BuffDef d)
        {
            // Changes the card in place so the call can wrap a C(...) inline inside the Pool
            // initializer. Cards that share a group key are mutually exclusive through
            // OwnedInGroup and GroupAllows.
            d.ItemGroup = group;
            // Returns the same object it was given, not a copy.
            return d;
        }

        /// <summary>The card with the given id, or null.</summary>
        public static BuffDef Get(string id) => Pool.FirstOrDefault(b => b.Id == id);

        /// <summary>The combo between two classes, in either order.</summary>
        public static BuffDef ComboFor(string a, string b) => Pool.FirstOrDefault(d =>
            d.IsCombo && (d.Class == a && d.Class2 == b || d.Class == b && d.Class2 == a));

        /// <summary>Stacks of a card id (0 if not owned).</summary>
        public static int Stacks(string id) => stacks.TryGetValue(id, out var s) ? s : 0;
        /// <summary>
        /// True for any positive count. A card that was never picked reads 0 and returns false.
        /// </summary>
        public static bool Has(string id) => Stacks(id) > 0;

        /// <summary>Net multiplier: Compounding multiplies steps, Additive adds them, Flat just sums.</summary>
        public static float MultFor(string id, int n)
        {
            // Looks the card up by linear search over Pool, so an id with no entry yields null.
            var def = Get(id);
            // An id with no card always yields a neutral 1, whatever n is.
            if (def == null) return n > 0 ? 1f : 1f;
            // The result depends on the card's Mode. Any mode other than Compounding and Flat
            // falls to the default branch.
            switch (def.Mode)
            {
                // Each stack keeps (1 - PerStack) of what is left. For example, Tailwind at 0.20
                // with n = 3 gives 0.8^3 = 0.512. With n = 0 the result is 1.
                case StackMode.Compounding: return (float)Math.Pow(1f - def.PerStack, n);
                // Sums the per-stack amount rather than scaling around 1, so no stacks gives 0.
                // For example, Iron Stomach at 0.3 with n = 2 gives 0.6.
                case StackMode.Flat: return def.PerStack * n;
                // Additive starts at 1 and adds PerStack for each stack. For example, Bigger Boom
                // at 0.15 with n = 2 gives 1.30, and with n = 0 it gives 1.
                default: return 1f + def.PerStack * n;
            }
        }
        /// <summary>Net multiplier for owned stacks of the given id.</summary>
        public static float Mult(string id) => MultFor(id, Stacks(id));

        /// <summary>
        /// Maps card id to owned stack count. Add writes to it, Clear empties it, and Stacks reads
        /// it with a default of 0. Keys never pass through a Pool check, so Serialize writes every
        /// positive entry, while Owned reports only ids found in Pool.
        /// </summary>
        static readonly Dictionary<string, int> stacks = new Dictionary<string, int>();

        /// <summary>Classes this player has joined.</summary>
        public static readonly List<string> MyClasses = new List<string>();

        /// <summary>
        /// Records that the player joined a class, keeping insertion order in MyClasses.
        /// </summary>
        public static void AddClass(string cls)
        {
            // A null or already-joined id returns before logging or publishing, so MyClasses never
            // holds duplicates and a repeat call changes nothing.
            if (cls == null || MyClasses.Contains(cls)) return;
            // Any non-null string is accepted whether or not it matches an entry in Classes.
            MyClasses.Add(cls);
            // When the id matches no class, GetClass returns null, and the ?. together with string
            // interpolation leaves the name empty in the log line.
            Plugin.Log.LogInfo($"[HoleBuffs] Joined class {GetClass(cls)?.Name}. " +
                               $"Classes: {string.Join(", ", MyClasses)}");
            // Called only after MyClasses has actually changed.
            BuffSync.PublishLocal();
        }

        /// <summary>
        /// Adds stacks of a card. power defaults to 1, and a larger value counts as that many picks
        /// at once. Add does not consult CanTakeMore or GroupAllows itself.
        /// </summary>
        public static void Add(BuffDef def, int power = 1)
        {
            // GainFor caps the gain at the room left under MaxStacks and never goes below 1. For
            // example, with cap 3, 1 owned and power 3, the gain is min(3, 2) = 2. Once the card
            // is at its cap, the Math.Max floor still returns 1. A card with no cap takes power
            // unchanged.
            int gain = GainFor(def, power);
            // Reads the current count through Stacks, so the card's first pick starts from 0
            // without a separate check for a missing key.
            stacks[def.Id] = Stacks(def.Id) + gain;
            // Logged after the write, so the count shown is the new total.
            Plugin.Log.LogInfo($"[HoleBuffs] Picked {def.Name} (+{gain}). Now x{Stacks(def.Id)}.");
            // Called after the stack count has been stored.
            BuffSync.PublishLocal();
        }

        /// <summary>How much a pick really adds: a prime pick is this many picks, but never over the cap.</summary>
        public static int GainFor(BuffDef def, int power) =>
            def.MaxStacks > 0 ? Math.Max(1, Math.Min(power, def.MaxStacks - Stacks(def.Id))) : power;

        /// <summary>False once a card is at its cap, so the draw never offers another pick.</summary>
        public static bool CanTakeMore(BuffDef def) => def.MaxStacks <= 0 || Stacks(def.Id) < def.MaxStacks;

        /// <summary>
        /// Resets all local progress: both the stack counts and the joined classes.
        /// </summary>
        public static void Clear()
        {
            // Emptying the dictionary makes every Stacks call return 0, so Owned, Summary and Has
            // all report nothing afterwards.
            stacks.Clear();
            // Both collections are cleared, so Serialize returns an empty string afterwards.
            MyClasses.Clear();
            Plugin.Log.LogInfo("[HoleBuffs] Buffs cleared (new course).");
            // Called even when there was nothing to clear.
            BuffSync.PublishLocal();
        }

        /// <summary>
        /// Lists cards in Pool order, filtered to ids with a positive count.
        /// </summary>
        public static IEnumerable<BuffDef> Owned() => Pool.Where(b => Stacks(b.Id) > 0);

        /// <summary>The owned card of a group, if any.</summary>
        public static BuffDef OwnedInGroup(string group) =>
            group == null ? null : Pool.FirstOrDefault(b => b.ItemGroup == group && Stacks(b.Id) > 0);

        /// <summary>False when another card of the same item group is already owned.</summary>
        public static bool GroupAllows(BuffDef def)
        {
            // OwnedInGroup returns null for a null group, so a card with no ItemGroup always
            // passes. Otherwise it returns the first owned card in the group, in Pool order.
            var owner = OwnedInGroup(def.ItemGroup);
            // Owning this same card still passes, so it can be stacked again; only a different
            // owned card in the same group blocks it.
            return owner == null || owner == def;
        }

        /// <summary>Owned cards with their stack counts, or "none yet".</summary>
        public static string Summary()
        {
            // Joins each owned card as "Name xCount", in Pool order.
            string line = string.Join("  ·  ", Owned().Select(b => $"{b.Name} x{Stacks(b.Id)}"));
            // With no owned cards the join produces an empty string, which is replaced by "none
            // yet".
            return line.Length == 0 ? "none yet" : line;
        }

        /// <summary>Owned stacks and joined classes as comma-separated "id:count" pairs.</summary>
        public static string Serialize() => string.Join(",",
            stacks.Where(kv => kv.Value > 0).Select(kv => $"{kv.Key}:{kv.Value}")
                  .Concat(MyClasses.Select(c => "cls_" + c + ":1")));

        /// <summary>Reads the output of <see cref="Serialize"/>; malformed entries are skipped.</summary>
        public static Dictionary<string, int> Parse(string data)
        {
            // Builds a new dictionary on each call and does not touch the static state.
            var result = new Dictionary<string, int>();
            // A null or empty input returns an empty dictionary.
            if (string.IsNullOrEmpty(data)) return result;
            // Empty segments, such as one left by a trailing comma, split into a single part and
            // fail the two-part test below. For example, "s_tailwind:2,cls_storm:1" parses to
            // s_tailwind = 2 and cls_storm = 1.
            foreach (var entry in data.Split(','))
            {
                // An entry with no colon, or with more than one, does not give exactly two parts
                // and is skipped. Class entries come back as keys with the "cls_" prefix mixed in
                // with card ids, so the prefix is the only way to tell them apart.
                var parts = entry.Split(':');
                // int.TryParse rejects non-numeric or out-of-range counts. Zero and negative
                // counts are kept as written. A repeated key keeps the last value.
                if (parts.Length == 2 && int.TryParse(parts[1], out var count)) result[parts[0]] = count;
            }
            // Returns every entry that parsed, which may be fewer than the number of commas plus
            // one.
            return result;
        }
    }
}
