/*
 * Plays bonus rounds end to end against a Host. Each test starts a round on the schedule or
 * through the F8 launcher. The other player is acted out by writing its lobby member data. The
 * test then reads back the lobby keys the host publishes: round id, winner, spots, ring and start
 * area. Picking presses 1 whenever a card pick is open, so no run stalls on a pick screen, and
 * BackToCourse waits for the course to resume. Launched rounds run under a comma-decimal culture,
 * which Dispose undoes, so every shared number is checked for invariant formatting.
 */
using System;
using System.Globalization;
using System.Linq;
using HoleBuffs;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace HoleBuffs.Tests
{
    /// <summary>The bonus rounds (scheduled and from the F8 launcher), one test per rule set, and their guards.</summary>
    public class MinigameTests : IDisposable
    {
        // From here on the host runs on a system whose decimal mark is a comma: what it shares
        // must read the same.
        static void CommaDecimals()
        {
            // Cloning the invariant culture keeps every other format as it was, so only the
            // decimal mark differs; CurrentCulture is set on the running thread.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
        }
        /// <summary>
        /// Captured when xUnit builds the class for a test, before any test switches culture, so
        /// Dispose can put it back and the comma setting does not carry into later tests on the
        /// same thread.
        /// </summary>
        readonly CultureInfo culture = CultureInfo.CurrentCulture;
        public void Dispose() => CultureInfo.CurrentCulture = culture;

        /// <summary>
        /// Data reads the lobby-wide values the host writes, Mine reads the local player's member
        /// values, and OtherSays writes member values as the other player.
        /// </summary>
        static string Data(Host h, string key) => h.Lobby.Value.GetData(key);
        static string Mine(Host h, string key) => h.Lobby.Value.GetMemberData(new Friend(Host.MeId), key);
        static void OtherSays(Host h, string key, string value) => h.Lobby.Value.StandInSetMemberData(Host.OtherId, key, value);
        /// <summary>
        /// The round id is the first pipe-separated field of "hb_mg"; every other key's value is
        /// matched against it.
        /// </summary>
        static string Round(Host h) => Data(h, "hb_mg").Split('|')[0];
        /// <summary>
        /// The player is lifted half a metre and two frames pass, so the host's per-frame checks
        /// have seen the new spot before the test reads anything.
        /// </summary>
        static void MoveMe(Host h, Vector3 to) { h.Me.Movement.Teleport(to + Vector3.up * 0.5f, Quaternion.identity, false); StandIn.Frames(2); }
        /// <summary>
        /// Parsing is invariant and demands exactly three parts per entry. If the comma-decimal
        /// host wrote "1,5", that entry would split into too many numbers and throw
        /// FormatException.
        /// </summary>
        static Vector3[] Spots(Host h) => Data(h, "hb_mgcp").Split(';').Select(v => v.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).Select(f => f.Length == 3 ? new Vector3(f[0], f[1], f[2]) : throw new FormatException("not x,y,z")).ToArray();
        /// <summary>
        /// A network time of 10.25 with later = 1 gives "11.250": always three decimals with a dot,
        /// whatever the current culture.
        /// </summary>
        static string Stamp(double later) => (Mirror.NetworkTime.time + later).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// First throws when no state has that guid, so a missing player fails the test at once.
        /// </summary>
        static CourseManager.PlayerState State(ulong guid) => CourseManager.PlayerStates.First(s => s.playerGuid == guid);

        /// <summary>
        /// On every poll, an open pick is answered with the first card. The result is true only if
        /// done becomes true within the timeout, 120 s by default.
        /// </summary>
        static bool Picking(Func<bool> done, float seconds = 120f) =>
            Host.RunUntil(() => { if (Plugin.AnyPickOpen) InputDriver.Press(Key.Digit1); return done(); }, seconds);

        /// <summary>
        /// The hole argument is the zero-based course index, so BackToCourse(2) means hole 3. All
        /// three conditions must hold at once: out of the minigame, on that hole, and in its
        /// overview countdown.
        /// </summary>
        static void BackToCourse(int hole) =>
            Assert.True(Picking(() => !Minigames.HostInMinigame && CourseManager.CurrentHoleCourseIndex == hole && CourseManager.MatchState == MatchState.OverviewCountdown));

        /// <summary>Hole 1 of a 4-hole course (par 3, 4, 5, 3) on a comma-decimal host, then the round picked with F8 and
        /// its number key.</summary>
        static Host Launched(MiniGame game, string extraHole = null, int extraPar = 4, (string key, string value) setting = default)
        {
            // Set before the Host is built, so everything the host writes from the start runs
            // under the comma culture.
            CommaDecimals();
            var host = new Host(4);
            // The hole's id is its name without spaces, so "Rush Hour" becomes "RushHour". It is
            // added to the course list before the match starts.
            if (extraHole != null) GameManager.AllCourses.allHoles.Add(HoleData.StandInCreate(extraHole.Replace(" ", ""), extraHole, extraPar));
            // The setting goes into the plug-in's "Minigames" config section before the match
            // starts.
            if (setting.key != null) host.Plugin.Config.Bind("Minigames", setting.key, "", "").Value = setting.value;
            host.StartAndPlayFirstHole();
            Host.Press(Key.F8);
            // The number key is the game's place in Rotation: index 0 is Digit1, index 1 is
            // Digit2, and so on.
            Host.Press(Key.Digit1 + Array.IndexOf(Minigames.Rotation, game));
            Assert.True(Host.RunUntil(() => Minigames.Game == game && CourseManager.MatchState == MatchState.Ongoing));
            StandIn.Frames(2);
            OtherSays(host, "holebuffs", "cls_zen:1");   // the other player runs the plug-in too
            return host;
        }

        [Fact]
        public void Every_second_hole_the_host_runs_a_bonus_round_and_the_closest_shot_wins_a_free_card()
        {
            // MinigamesOff is a bitmask of disabled games. Inverting the single ClosestToPin bit
            // disables all others, so the scheduled round is certain. MinigameEvery = 2 places it
            // after hole 2.
            var host = new Host(4, rules: r => { r.Minigames = true; r.MinigameEvery = 2; r.MinigamesOff = ~(1 << (int)MiniGame.ClosestToPin); });
            host.StartAndPlayFirstHole();
            CourseManager.StandInFinishHole();
            // Index 1 is hole 2; no bonus round may have begun in between.
            Assert.True(Picking(() => CourseManager.CurrentHoleCourseIndex == 1 && CourseManager.MatchState == MatchState.Ongoing));
            Assert.False(Minigames.Active);   // not after hole 1
            // An airhorn is added before the round so the test can see the bag emptied during the
            // round and refilled afterwards.
            host.Me.Inventory.ServerTryAddItem(ItemType.Airhorn, 1);
            CourseManager.StandInFinishHole();
            Assert.True(Picking(() => Minigames.Active && CourseManager.MatchState == MatchState.Ongoing));

            OtherSays(host, "holebuffs", "cls_zen:1");   // the other player runs the plug-in too
            Assert.True(Host.Logged("Bonus round after hole 2: Closest to the Pin"));
            Assert.Equal("1", Data(host, "hb_mg").Split('|')[1]);
            var card = Buffs.Owned().First().Id;
            Assert.Equal(0, Buffs.Stacks(card));   // cards are off in the round
            Assert.All(host.Me.Inventory.slots, s => Assert.Equal(ItemType.None, s.itemType));   // empty bags
            int score = State(Host.MeId).courseScore;
            // A knockout during the round still adds one to the course score. The check at the end
            // shows the score is restored once the round is over.
            CourseManager.InformPlayerKnockedOutInternal(host.Other.Movement, host.Me, KnockoutType.PowershotHit, out _);
            Assert.Equal(score + 1, State(Host.MeId).courseScore);

            var golfer = host.Me.AsGolfer;
            golfer.StartAimingSwing();
            Assert.True(golfer.TryStartChargingSwing());
            StandIn.Seconds(0.5f);
            // Half a second of charge, then release, gives the host a real shot to measure.
            Assert.True(golfer.ReleaseSwing());
            string round = Round(host);
            // The result is the round id, a colon, then a whole number, which is read as cm.
            Assert.True(Host.RunUntil(() => Mine(host, "hb_mgr").StartsWith(round + ":"), 20f));
            int cm = int.Parse(Mine(host, "hb_mgr").Split(':')[1]);
            StandIn.Seconds(2f);
            Assert.Equal("", Data(host, "hb_mgw"));   // the other player's shot is still to come
            // The other player reports cm + 100, a larger number than mine, and the host then
            // names me the winner.
            OtherSays(host, "hb_mgr", round + ":" + (cm + 100));
            // The free-card pick opens only once the host has settled the round.
            Assert.True(Host.RunUntil(() => Plugin.AnyPickOpen, 5f));
            Assert.Equal(round + "|1001|Me", Data(host, "hb_mgw"));
            Assert.True(Host.Logged("You won the bonus round: free card!"));

            BackToCourse(2);   // hole 3: the bonus round took no course hole
            Assert.Equal("", Data(host, "hb_mg"));
            Assert.Equal(score, State(Host.MeId).courseScore);   // scores and bags as before the round
            Assert.Contains(host.Me.Inventory.slots, s => s.itemType == ItemType.Airhorn);
            Assert.True(Buffs.Stacks(card) > 0);
        }

        [Fact]
        public void F8_launcher_starts_the_chosen_round_from_the_lobby_where_a_sumo_dive_hits_10x_and_F9_F10_log_positions()
        {
            var host = new Host(4);
            // Two F9 presses record x,z corners and log them as a FroggerZone pair; the y of 0.5
            // is dropped. After F10, the next F9 logs the full position, numbered, under
            // DrivingRange.
            Host.Press(Key.F9);
            host.Me.Movement.Teleport(new Vector3(5f, 0.5f, 2f), Quaternion.identity, false);
            Host.Press(Key.F9);
            Assert.True(Host.Logged("FroggerZone = 0.0,0.0;5.0,2.0"));
            Host.Press(Key.F10);
            Host.Press(Key.F9);
            Assert.True(Host.Logged("Position 1 in DrivingRange: x=5.0 y=0.5 z=2.0"));

            // The comma culture is switched on only here, so the launcher and the round below run
            // with comma decimals.
            CommaDecimals();
            Host.Press(Key.F8);
            Assert.True(Minigames.LauncherOpen);
            Host.Press(Key.Escape);
            Assert.False(Minigames.LauncherOpen);
            Host.Press(Key.F8);
            // Ten presses pin the cursor on the last row; four presses up from there land on Sumo
            // Dive.
            for (int i = 0; i < 10; i++) Host.Press(Key.DownArrow);   // stops at the last row
            for (int i = 0; i < 4; i++) Host.Press(Key.UpArrow);
            Host.Press(Key.Enter);   // row 5: Sumo Dive
            Assert.True(Host.RunUntil(() => Minigames.Game == MiniGame.Sumo && CourseManager.MatchState == MatchState.Ongoing));
            Assert.False(Minigames.LauncherOpen);
            StandIn.Frames(2);
            // The ring's radius comes out as "36.0" with a dot even though the host's decimal mark
            // is now a comma.
            Assert.Equal("36.0", Data(host, "hb_mgar").Split(',')[3]);   // the ring as x,y,z,radius

            // Sumo: a dive hits 10x harder; knocked out is out, and the last one standing wins.
            host.Other.AsHittable.CmdHitWithDive(Vector3.forward, host.Me.Movement);
            Assert.Equal(72f, host.Other.Movement.Velocity.z, 2);   // 12 m/s x 0.6 x 10
            Assert.True(Host.RunUntil(() => Host.Logged("You won the bonus round: free card!"), 5f));
            Assert.True(Host.Logged("Sumo Dive: Other is out."));
            Assert.Equal(PlayerMatchResolution.Eliminated, State(Host.OtherId).matchResolution);
            Assert.Equal(Round(host) + "|1001|Me", Data(host, "hb_mgw"));
            // Picking answers the free-card pick. A round started from the lobby returns to Warmup
            // rather than to a course hole.
            Assert.True(Picking(() => CourseManager.MatchState == MatchState.Warmup, 30f));
            Assert.True(Host.Logged("Launcher test over. Back to the lobby."));
            Assert.True(Minigames.InLobby());
            Assert.Equal("", Data(host, "hb_mg"));
        }

        [Fact]
        public void Elimination_rounds_frogger_traffic_5x_takes_you_out_and_showdown_keeps_pistols_until_you_fall_off_the_ring()
        {
            var host = Launched(MiniGame.Frogger, "Rush Hour", setting: ("FroggerSpawn", "3.5,0,2.5"));
            // 3.5 + 2.5 = 6, so my start lies on the spawn's circle along x.
            Assert.Equal(6f, host.Me.transform.position.x, 1);   // everyone starts round the spawn, 2.5 m out
            Assert.StartsWith("3.5,0.0,2.5,", Data(host, "hb_mgs"));   // and the start area is there
            // The road sits 30 m back along -x and faces +x, so its traffic heads straight at the
            // player.
            var road = new GameObject("Road");
            road.transform.position = host.Me.transform.position + new Vector3(-30f, 0f, 0f);
            road.transform.rotation = Quaternion.LookRotation(Vector3.right);
            road.AddComponent<TrafficSpawner>();
            StandIn.Frames(2);
            // Five times 12, divided by 3.6 for km/h to m/s, gives about 16.67 m/s for the spawned
            // car.
            Assert.Equal(12f * 5f / 3.6f, road.GetComponentInChildren<Rigidbody>().linearVelocity.magnitude, 2);
            // The host writes the round id into "hb_mgo" for a player who is out.
            Assert.True(Host.RunUntil(() => Mine(host, "hb_mgo") == Round(host), 5f));   // run over
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgw") != "", 3f));
            Assert.True(Host.Logged("Frogger: Me is out."));
            Assert.Equal(Round(host) + "|1002|Other", Data(host, "hb_mgw"));
            Assert.False(Plugin.AnyPickOpen);   // no free card for the loser
            OtherSays(host, "hb_mgd", Round(host));   // the winner has picked
            BackToCourse(1);

            // A hole named Showdown is added to the course list, then the launcher's fourth row
            // starts that round.
            GameManager.AllCourses.allHoles.Add(HoleData.StandInCreate("Showdown", "Showdown", 4));
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing));
            Host.Press(Key.F8);
            Host.Press(Key.Digit4);
            Assert.True(Host.RunUntil(() => Minigames.Game == MiniGame.Showdown && host.Me.transform.position.y > 10f, 15f));   // on the ring above the pin
            var bag = host.Me.Inventory;
            Assert.Contains(bag.slots, s => s.itemType == ItemType.Pistol);
            // The pistol is taken out to act as an emptied gun; within a second the host must have
            // put one back.
            bag.RemoveItemAt(bag.slots.ToList().FindIndex(s => s.itemType == ItemType.Pistol), false, false);   // shot empty
            Assert.True(Host.RunUntil(() => bag.slots.Any(s => s.itemType == ItemType.Pistol), 1f));
            // Dropping 20 m puts me off the ring, which ends my round.
            host.Me.Movement.Teleport(host.Me.transform.position - Vector3.up * 20f, Quaternion.identity, false);
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgw") != "", 5f));
            Assert.True(Host.Logged("Showdown: Me is out."));
            Assert.Equal(Round(host) + "|1002|Other", Data(host, "hb_mgw"));
            OtherSays(host, "hb_mgd", Round(host));
            BackToCourse(2);
        }

        [Fact]
        public void Bumper_carts_hands_everyone_a_cart_whose_hits_are_3x_and_the_run_over_player_is_out()
        {
            var host = Launched(MiniGame.BumperCarts, "Showdown");
            var bag = host.Me.Inventory;
            Assert.Contains(host.Other.Inventory.slots, s => s.itemType == ItemType.GolfCart);
            // Equipping and using the cart seats me in it, and ActiveGolfCartSeat then leads to
            // the cart.
            bag.EquippedItemIndex = bag.slots.ToList().FindIndex(s => s.itemType == ItemType.GolfCart);
            Assert.True(bag.TryUseItem());
            var cart = host.Me.ActiveGolfCartSeat.golfCart;
            Assert.NotNull(cart);

            // I drive into the other player at 8 m/s: a full-strength hit, less the game's 20% for vehicles, x3.
            var other = host.Other;
            // The other player starts at rest, so the velocity after the hit is the knockback
            // alone.
            other.Rigidbody.linearVelocity = Vector3.zero;
            cart.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 8f;
            // OnCollisionEnter is private, so it is called by reflection with a Collision built
            // from the cart's collider and an 8 m/s forward contact.
            typeof(PlayerMovement).GetMethod("OnCollisionEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(other.Movement, new object[] { new Collision(cart.GetComponent<BoxCollider>(), Vector3.forward * 8f) });
            // Forward: 12 × 0.8 × 3 = 28.8 m/s. Up: 5 × 0.8 × 3 = 12 m/s.
            Assert.Equal(12f * 0.8f * 3f, other.Rigidbody.linearVelocity.z, 2);
            Assert.Equal(5f * 0.8f * 3f, other.Rigidbody.linearVelocity.y, 2);
            Assert.True(Host.RunUntil(() => Host.Logged("You won the bonus round: free card!"), 5f));
            Assert.True(Host.Logged("Bumper Carts: Other is out."));
            Assert.Equal(PlayerMatchResolution.Eliminated, State(Host.OtherId).matchResolution);
            Assert.Equal(Round(host) + "|1001|Me", Data(host, "hb_mgw"));
            BackToCourse(1);
            Assert.Equal(1f, Minigames.VehicleKnockbackMult);   // x3 only in the round
        }

        [Fact]
        public void Lightning_dodge_storm_circle_is_22m_round_the_host_with_1m_slack_and_leaving_it_puts_you_out()
        {
            // Before the host's first bolt (3 s in): the bolts' spots come from an unseeded random.
            var host = Launched(MiniGame.LightningDodge);
            var c = host.Me.transform.position;
            // The ring is centred on my start with a radius of 22 m, written invariantly whatever
            // the culture.
            Assert.Equal(FormattableString.Invariant($"{c.x:0.0},{c.y:0.0},{c.z:0.0},22.0"), Data(host, "hb_mgar"));
            // 22.8 m is inside the 22 m radius plus 1 m of slack. 0.7 s gives the host time to
            // check it.
            MoveMe(host, c + Vector3.right * 22.8f);
            StandIn.Seconds(0.7f);
            Assert.Equal("", Mine(host, "hb_mgo"));   // within the slack
            // 23.5 m is past 23 m, so the host must mark me out within 1.5 s.
            MoveMe(host, c + Vector3.right * 23.5f);
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgw") != "", 1.5f));
            Assert.Equal(Round(host), Mine(host, "hb_mgo"));
            Assert.True(Host.Logged("Lightning Dodge: Me is out."));
            Assert.Equal(Round(host) + "|1002|Other", Data(host, "hb_mgw"));
            OtherSays(host, "hb_mgd", Round(host));
            BackToCourse(1);
        }

        [Fact]
        public void Cart_race_counts_checkpoints_in_order_and_the_first_to_finish_wins_while_boxes_only_boost()
        {
            // Hole 3 is listed as a water hole, which leaves the added Dry Five as the par 5 the
            // round can use.
            var host = Launched(MiniGame.CartRace, "Dry Five", 5, ("WaterHoles", "Hole3"));   // the course's own par 5 has water
            Assert.True(Host.Logged("Bonus round hole: Dry Five"));
            string round = Round(host);
            var gates = Spots(host);
            // "hb_mgcp" holds the five gates in order as x,y,z entries.
            Assert.Equal(5, gates.Length);
            Assert.Contains(host.Me.Inventory.slots, s => s.itemType == ItemType.GolfCart);

            // Standing on an item box changes only the cart boost multiplier; the bag still holds
            // just the cart.
            MoveMe(host, UnityEngine.Object.FindObjectOfType<ItemSpawner>().transform.position);
            Assert.Equal(1.3f, Minigames.CartBoostMult, 3);   // a box is a speed boost ...
            Assert.Single(host.Me.Inventory.slots, s => s.itemType != ItemType.None);   // ... and no item

            MoveMe(host, gates[1]);
            // Reaching a gate out of order writes no result at all.
            Assert.Equal("", Mine(host, "hb_mgr"));   // gate 2 before gate 1 doesn't count
            for (int i = 0; i < gates.Length; i++) MoveMe(host, gates[i]);
            // The fields after the round id are gates passed, a 0/1 flag for reaching the green,
            // and a three-decimal time with a dot.
            Assert.Matches("^" + round + @":5:0:\d+\.\d{3}$", Mine(host, "hb_mgr"));   // the time of my last gate, as clients parse it
            // The other player has a faster time but a green flag of 0, so the host names no
            // winner yet.
            OtherSays(host, "hb_mgr", round + ":5:0:1.000");   // all gates, earlier, but not on the green
            StandIn.Seconds(1f);
            Assert.Equal("", Data(host, "hb_mgw"));
            MoveMe(host, GolfHoleManager.MainHole.transform.position + Vector3.forward * 3f);
            Assert.StartsWith(round + ":5:1:", Mine(host, "hb_mgr"));
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgw") == round + "|1001|Me", 2f));
            BackToCourse(1);
        }

        [Fact]
        public void Coin_rush_gives_each_coin_to_the_first_claim_and_a_tie_to_who_reached_the_count_first()
        {
            var host = Launched(MiniGame.CoinRush);
            string round = Round(host);
            var coins = Spots(host);
            // Thirty coins, so 15 each is the tie this test builds.
            Assert.Equal(30, coins.Length);
            MoveMe(host, UnityEngine.Object.FindObjectOfType<ItemSpawner>().transform.position);
            Assert.Single(host.Me.Inventory.slots, s => s.itemType != ItemType.None);   // boxes hand out nothing: just the cart

            for (int i = 1; i <= 14; i++)
            {
                MoveMe(host, coins[i]);
                // "hb_mgco" lists coin:owner entries; each of coins 1 to 14 must go to my entry in
                // turn.
                Assert.True(Host.RunUntil(() => Data(host, "hb_mgco").Split(';').Contains(i + ":1001"), 1f));
            }
            // Right after the host's pass both claim coin 0: I reach it now, the other player says a second later.
            host.Me.Movement.Teleport(coins[0] + Vector3.up * 0.5f, Quaternion.identity, false);
            OtherSays(host, "hb_mgr", round + ":0@" + Stamp(1));
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgco").Split(';').Any(c => c.StartsWith("0:")), 1f));
            // My own result lists claims as coin@time joined by commas; coin 0 must be among them.
            Assert.Contains(",0@", Mine(host, "hb_mgr"));
            // The earlier stamp wins coin 0, so the coin is mine.
            Assert.Contains("0:1001", Data(host, "hb_mgco").Split(';'));
            Assert.Equal("", Data(host, "hb_mgw"));   // coins are left
            // The other player claims the remaining 15 coins, 15 to 29, all stamped later. Both
            // reach 15, and the tie goes to whoever reached the count first.
            OtherSays(host, "hb_mgr", round + ":" + string.Join(",", Enumerable.Range(15, 15).Select(c => c + "@" + Stamp(1))));
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgw") != "", 2f));
            Assert.Equal(round + "|1001|Me", Data(host, "hb_mgw"));   // 15 each: mine were all in first
            BackToCourse(1);
        }

        /// <summary>
        /// Takes the last log line for that round and parses the whole number that follows " wind
        /// ".
        /// </summary>
        static int Wind(int round) => int.Parse(Host.Log.Split('\n').Last(l => l.Contains("Target Practice round " + round + ": wind")).Split(" wind ")[1].Split(' ')[0]);

        /// <summary>Once the host has started the round: stands me 0.8 m + `before` short of the pin and waits for the host to hand my ball back.</summary>
        static void ReadyToPutt(Host host, int round, float before)
        {
            // The second field of "hb_mgtp" is the round number; the host may need up to 40 s to
            // reach it.
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgtp").Split('|')[1] == round.ToString(), 40f));
            // The pin is 0.8 m plus before ahead along +z, lifted half a metre.
            host.Me.Movement.Teleport(GolfHoleManager.MainHole.transform.position - Vector3.forward * (0.8f + before) + Vector3.up * 0.5f, Quaternion.identity, false);
            StandIn.Seconds(1.2f);   // the second ball return
            // Checked to one decimal: the returned ball must lie before metres from the pin.
            Assert.Equal(before, Vector3.Distance(host.Me.AsGolfer.OwnBall.transform.position, GolfHoleManager.MainHole.transform.position), 1);
        }

        /// <summary>A soft putt straight ahead; true when my ball moved.</summary>
        static bool Putt(Host host)
        {
            var golfer = host.Me.AsGolfer;
            var ball = golfer.OwnBall.transform.position;
            // A pitch of zero keeps it a ground putt, and 0.1 s of charge keeps it soft.
            golfer.SwingPitch = 0f;
            golfer.StartAimingSwing();
            golfer.TryStartChargingSwing();
            StandIn.Seconds(0.1f);
            golfer.ReleaseSwing();
            StandIn.Frames(3);
            // Any change of position after three frames counts as a shot.
            return golfer.OwnBall.transform.position != ball;
        }

        [Fact]
        public void Target_practice_scores_rings_per_round_and_a_hole_in_one_with_the_wind_turned_each_round()
        {
            var host = Launched(MiniGame.TargetPractice);
            string round = Round(host);
            ReadyToPutt(host, 1, 3f);
            Assert.False(Putt(host));   // the round's window isn't open yet
            // The third field of "hb_mgtp" is the network time at which the round's window opens;
            // it is parsed invariantly.
            Assert.True(Host.RunUntil(() => Mirror.NetworkTime.time >= double.Parse(Data(host, "hb_mgtp").Split('|')[2], System.Globalization.CultureInfo.InvariantCulture), 3f));
            Assert.True(Putt(host));
            // Five points and a done flag of 0 after the first round.
            Assert.True(Host.RunUntil(() => Mine(host, "hb_mgr").StartsWith(round + ":5:0:"), 10f));   // inner ring: 5
            Assert.False(Putt(host));   // one shot a round

            OtherSays(host, "hb_mgr", round + ":15:1:900:2:2");   // 15 points, done, 9 m off in all
            ReadyToPutt(host, 2, 0.5f);
            Assert.True((Wind(1) < 15) != (Wind(2) < 15));   // light turns strong, strong turns light
            Assert.True(Host.RunUntil(() => Mirror.NetworkTime.time >= double.Parse(Data(host, "hb_mgtp").Split('|')[2], System.Globalization.CultureInfo.InvariantCulture), 3f));
            Assert.True(Putt(host));
            // The other player's 15 points and done flag are matched.
            Assert.True(Host.RunUntil(() => Mine(host, "hb_mgr").StartsWith(round + ":15:1:"), 10f));   // 5 + a hole-in-one's 10, and done
            Assert.True(Host.RunUntil(() => Data(host, "hb_mgw") != "", 2f));
            Assert.Equal(round + "|1001|Me", Data(host, "hb_mgw"));   // a points tie goes to the shorter total distance
            BackToCourse(1);
        }

        [Fact]
        public void Guards_one_own_shot_no_other_balls_no_jump_or_dive_and_one_next_hole_start()
        {
            var host = Launched(MiniGame.ClosestToPin);
            var me = host.Me.Movement;
            // Jump and dive are refused for the local player during the round.
            Assert.False(me.TryTriggerJump());
            Assert.False(me.TryDive());
            Assert.True(host.Other.Movement.TryTriggerJump());   // only the local player is held

            var mine = host.Me.AsGolfer.OwnBall;
            var theirs = host.Other.AsGolfer.OwnBall;
            Vector3 theirsAt = theirs.transform.position;
            me.Teleport(theirsAt - Vector3.forward * 0.8f + Vector3.up * 0.35f, Quaternion.identity, false);
            // Fails if the putt moved my ball or theirs.
            Assert.False(Putt(host) || theirs.transform.position != theirsAt);   // nobody else's ball
            me.Teleport(mine.transform.position - Vector3.forward * 0.8f + Vector3.up * 0.35f, Quaternion.identity, false);
            Assert.True(Putt(host));   // my one shot
            // The ball must come to rest before the next try, so a ball still rolling cannot pass
            // for a refused second shot.
            Assert.True(Host.RunUntil(() => mine.IsStationary, 10f));
            me.Teleport(mine.transform.position - Vector3.forward * 0.8f + Vector3.up * 0.35f, Quaternion.identity, false);
            Assert.False(Putt(host));

            var course = UnityEngine.Object.FindObjectOfType<CourseManager>();
            // Two starts in a row: the host must run only the first and log that it skipped the
            // second.
            course.ServerStartNextMatch(false);
            course.ServerStartNextMatch(false);
            Assert.True(Host.Logged("Next hole already starting; skipped a second start."));
            BackToCourse(1);
            StandIn.Seconds(1f);
            // Exactly one log line of hole 2 entering its overview proves that one start ran.
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("Hole 2: EnteringLevel -> OverviewCountdown"));
        }
    }
}
