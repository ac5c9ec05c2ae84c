/*
 * Runs a host game with two players, Me and Other, and checks how a hit moves its victim, who gets
 * knocked out, and what the host writes to the lobby for every client to read. Play starts the
 * first hole, and the other player's cards are published only after that. Cards come either from
 * Own, which adds them on this machine, or from Publish, which sets his whole "holebuffs" member
 * data. Push zeroes the victim's velocity, runs the hit and returns the velocity that remains.
 * Expected pushes are FullHit scaled by the card multipliers and compared by Near. Timers and host
 * reactions are checked by moving time forward with StandIn frames or seconds, or by
 * Host.RunUntil.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Mirror;
using Steamworks;
using UnityEngine;
using Xunit;

namespace HoleBuffs.Tests
{
    // Knockback and knockout protection, host-side reactions, chaos cards.
    public class HitTests
    {
        // A full hit (strength 1) pushes 12 along the hit and 5 up; the hits below all come along +z.
        static readonly Vector3 FullHit = new Vector3(0f, 5f, 12f);

        /// <summary>
        /// Builds a Regular-mode host and plays its first hole. A matchSeconds of 0 or less keeps
        /// the game's match length; any other value is set before the hole starts. The Clutch test
        /// passes 31.5 s, so its last-30 s window opens 1.5 s into the hole.
        /// </summary>
        static Host Play(string otherCards = null, float matchSeconds = 0f)
        {
            var host = new Host(rules: r => r.Mode = GameMode.Regular);
            if (matchSeconds > 0f) GameManager.MatchSettings.MatchDuration = matchSeconds;
            host.StartAndPlayFirstHole();
            // Null leaves the other player with no cards at all.
            if (otherCards != null) Publish(host, otherCards);
            return host;
        }

        // Another player's cards, as BuffSync reads them from his lobby member data.
        static void Publish(Host host, string cards) => host.Lobby.Value.StandInSetMemberData(Host.OtherId, "holebuffs", cards);
        /// <summary>
        /// Gives "" for a key that was never set, so Contains and Equal checks never see null.
        /// </summary>
        static string Member(Host host, ulong id, string key) => host.Lobby.Value.GetMemberData(new Friend(id), key) ?? "";
        static void Own(string id, int levels = 1) => Buffs.Add(Buffs.Get(id), levels);

        /// <summary>
        /// Zeroing first makes the returned velocity the hit's push alone. A dodged hit therefore
        /// returns exactly Vector3.zero, which the Evasion test relies on.
        /// </summary>
        static Vector3 Push(PlayerInfo victim, Action hit)
        {
            victim.Rigidbody.linearVelocity = Vector3.zero;
            hit();
            return victim.Rigidbody.linearVelocity;
        }

        /// <summary>
        /// Compares the length of the difference vector, so all three axes must together be within
        /// 0.02.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.02f, $"want {want}, got {got}");
        /// <summary>
        /// A Normal swing at strength 1, which with no cards gives exactly FullHit.
        /// </summary>
        static void Swing(PlayerInfo by, PlayerInfo at) => at.AsHittable.HitWithGolfSwing(by.AsGolfer, SwingType.Normal, 1f, 0f);
        /// <summary>
        /// The ball travels along +z at the given speed, 20 unless a test passes something else,
        /// such as 4 for a soft ball.
        /// </summary>
        static void Ball(PlayerInfo by, PlayerInfo at, float speed = 20f) => at.AsHittable.HitWithSwingProjectile(by.AsGolfer, Vector3.forward * speed);

        /// <summary>
        /// A normal item use by that player with the fixed index 7. Cards that ignore bonus shots
        /// tell it apart from Fx.BonusId.
        /// </summary>
        static ItemUseId Use(PlayerInfo by, ItemType item) => new ItemUseId(by.PlayerId.Guid, 7, item, false);
        /// <summary>
        /// With bonus set, the hit carries Fx.BonusId in place of a normal use id. That is how the
        /// Explosive Rounds check shows a bonus pistol shot getting no extra push.
        /// </summary>
        static void Item(PlayerInfo by, PlayerInfo at, ItemType item, bool bonus = false) => at.AsHittable.HitWithItem(item,
            bonus ? Fx.BonusId(by, item) : Use(by, item), Vector3.zero, Vector3.forward, Vector3.zero, 2f, by.Inventory, false, true, false, NetworkTime.time, 0UL);

        /// <summary>
        /// Extra players are named "P" plus their id and stand on the ground at (x, 0, z). The
        /// tests give them ids from 1003 up.
        /// </summary>
        static PlayerInfo Spawn(ulong id, float x, float z) => PlayerInfo.StandInSpawn("P" + id, id, false, new Vector3(x, 0f, z));
        /// <summary>
        /// First throws when the body has no bone of that name, so a missing bone fails the test
        /// outright.
        /// </summary>
        static Transform Bone(PlayerInfo p, string name) => p.GetComponentInChildren<PlayerCosmeticsSwitcher>().bodyRenderer.bones.First(b => b.name == name);
        /// <summary>
        /// False when the knockout and the recovery have not both ended within 6 s; callers assert
        /// on it.
        /// </summary>
        static bool Recover(PlayerInfo p) => Host.RunUntil(() => !p.Movement.IsKnockedOutOrRecovering, 6f);
        /// <summary>
        /// Counts every live object named "HoleBuffs burst". The Piñata test expects one shower of
        /// 36, and the Holy Hand Grenade test expects one blast of 14.
        /// </summary>
        static int Bursts() => UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == "HoleBuffs burst");

        // ---------------- Knockback and knockout protection ----------------

        [Fact]
        public void A_club_hit_pushes_me_by_the_attackers_Slugger_and_my_Shock_Absorbers()
        {
            // The other player owns Slugger, and Me owns Shock Absorbers.
            var host = Play("d_slugger:1");
            Own("a_skin");
            // Slugger: 30% farther; Shock Absorbers: 12% less (0.94 for each of a Common card's two levels).
            Near(FullHit * 1.3f * 0.94f * 0.94f, Push(host.Me, () => Swing(host.Other, host.Me)));
            // The same club hit that pushes also knocks out.
            Assert.True(host.Me.Movement.IsKnockedOut);
        }

        [Fact]
        public void Offense_cards_count_for_their_own_kind_of_hit_never_on_oneself_and_marks_double_lightning()
        {
            // He holds one card for each kind of hit, so each line below checks that only the
            // matching card applies.
            var host = Play("d_slugger:1,d_ram:1,d_wreckingball:1,d_rounds:1,d_smart:1");
            PlayerInfo me = host.Me, other = host.Other;
            // A dive pushes at 0.6 of a full hit; Battering Ram then adds 1.5, giving (0, 4.5,
            // 10.8). Slugger does not count here.
            Near(FullHit * 0.6f * 1.5f, Push(me, () => me.AsHittable.CmdHitWithDive(Vector3.forward, other.Movement)));  // Battering Ram
            Near(FullHit * 1.3f, Push(me, () => Ball(other, me)));  // Wrecking Ball
            Near(FullHit * 1.5f, Push(me, () => Item(other, me, ItemType.Pistol)));  // Explosive Rounds
            // A bonus pistol shot gets no Explosive Rounds, so only the plain FullHit remains.
            Near(FullHit, Push(me, () => Item(other, me, ItemType.Pistol, bonus: true)));  // not on a bonus shot
            // A rocket pushes at 1.4 of a full hit, and Smart Rockets adds 1.2 on top.
            Near(FullHit * 1.4f * 1.2f, Push(me, () => Item(other, me, ItemType.Rocket)));  // Smart Rockets
            // His rocket hitting himself keeps the rocket's 1.4 and gets no Smart Rockets.
            Near(FullHit * 1.4f, Push(other, () => Item(other, other, ItemType.Rocket)));  // his own rocket: none
            // An unmarked bolt is measured first, so the marked one can be compared with it
            // whatever a bolt's own push is.
            Vector3 bolt = Push(me, () => Item(other, me, ItemType.Thunderstorm));
            // The mark is an "mk" entry keyed by my id in his card string. This Publish also
            // removes his offense cards.
            Publish(host, "mk" + Host.MeId + ":1");  // his Storm mark on me
            Near(bolt * 2f, Push(me, () => Item(other, me, ItemType.Thunderstorm)));
        }

        [Fact]
        public void Yeet_launches_a_club_hit_straight_up()
        {
            // Worked: FullHit's length is √(5² + 12²) = 13. So Yeet gives (0, 13, 4.2), since 12 ×
            // 0.35 = 4.2.
            var host = Play("d_yeet:1");
            // 35% of the push stays sideways, its whole strength goes up.
            Near(new Vector3(0f, FullHit.magnitude, 12f * 0.35f), Push(host.Me, () => Swing(host.Other, host.Me)));
        }

        [Fact]
        public void Evasion_dodges_some_hits_with_one_roll_for_each_impact()
        {
            var host = Play();
            // Three levels of Evasion, enough that some of the 30 rounds dodge.
            Own("p_evasion", 3);
            int dodged = 0;
            for (int i = 0; i < 30; i++)
            {
                // A dodged hit leaves the zeroed velocity untouched, so zero means it was dodged.
                bool club = Push(host.Me, () => Swing(host.Other, host.Me)) == Vector3.zero;
                bool ball = Push(host.Me, () => Ball(host.Other, host.Me)) == Vector3.zero;
                // The club and the ball of one round must both land or both be dodged.
                Assert.Equal(club, ball);
                if (club) dodged++;
                // 15 frames pass between rounds before the next pair of hits.
                StandIn.Frames(15);
            }
            // At least one dodge and at least one hit, so never dodging and always dodging both
            // fail.
            Assert.InRange(dodged, 1, 29);
        }

        [Fact]
        public void Rocket_Jump_launches_me_off_my_own_back_blast_but_not_off_another_players()
        {
            var host = Play();
            // Rocket Jump is Me's card, and the back blast comes along +x.
            Own("d_rocketjump");
            // My own back blast gives (9, 13, 0) and logs "Rocket Jump!".
            Near(new Vector3(9f, 13f, 0f), Push(host.Me, () => host.Me.AsHittable.HitWithRocketLauncherBackBlast(Vector3.right, host.Me.Inventory)));
            Assert.True(Host.Logged("Rocket Jump!"));
            // Another player's blast gives the plain (12, 5, 0) × 0.6 = (7.2, 3, 0) and no
            // knockout.
            Near(new Vector3(12f, 5f, 0f) * 0.6f, Push(host.Me, () => host.Me.AsHittable.HitWithRocketLauncherBackBlast(Vector3.right, host.Other.Inventory)));
            Assert.False(host.Me.Movement.IsKnockedOutOrRecovering);
        }

        // The engine tells the player of the cart that ran into him.
        static void RunOver(PlayerInfo p, GolfCartInfo cart)
        {
            // The cart's own velocity is set to 8 m/s as well as the collision's relative
            // velocity.
            cart.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 8f;
            // Calls PlayerMovement's private OnCollisionEnter through reflection with a collision
            // against the cart's BoxCollider. If that method is not found, GetMethod returns null
            // and Invoke throws, which fails the test.
            typeof(PlayerMovement).GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(p.Movement, new object[] { new Collision(cart.GetComponent<BoxCollider>(), Vector3.forward * 8f) });
        }

        [Fact]
        public void Bumper_Car_and_a_shielded_Force_Field_Bumper_send_run_over_players_farther_but_not_the_owner()
        {
            var host = Play("g_bumper:1");
            PlayerInfo me = host.Me;
            // The cart belongs to the other player, whose Bumper Car is in play.
            var cart = GolfCartInfo.ServerSpawn(new Vector3(4f, 1f, 6f), Quaternion.identity, host.Other);
            // Worked: FullHit × 0.8 = (0, 4, 9.6).
            Vector3 plain = FullHit * 0.8f; // 8 m/s is a full-strength hit, less the game's 20% for vehicles
            // Bumper Car triples it, to (0, 12, 28.8).
            Near(plain * 3f, Push(me, () => RunOver(me, cart)));
            Assert.True(me.Movement.IsKnockedOut);
            Publish(host, "g_ram:1");
            // Publishing "g_ram:1" replaces his Bumper Car, so the push goes back to plain.
            Near(plain, Push(me, () => RunOver(me, cart)));
            host.Other.LocalPlayerActivateElectromagnetShield(default);
            // Force Field Bumper needs his shield to be up; with it, the push is 1.5 × plain.
            Near(plain * 1.5f, Push(me, () => RunOver(me, cart)));
            // My own cart, running loose after I stepped out, gets none of my Bumper Car.
            Own("g_bumper");
            var mine = GolfCartInfo.ServerSpawn(new Vector3(-4f, 1f, 6f), Quaternion.identity, me);
            me.ExitGolfCart();
            Near(plain, Push(me, () => RunOver(me, mine)));
        }

        [Fact]
        public void Untouchable_blocks_an_item_knockout_every_20s_and_Lightning_Rod_turns_lightning_into_speed()
        {
            var host = Play();
            PlayerMovement m = host.Me.Movement;
            Own("z_untouchable");
            // The ball is moved to lie at z 30, and the test waits until Focus.BallLiesWell is
            // true before the first railgun hit.
            host.Me.AsGolfer.OwnBall.transform.position = new Vector3(0f, 0.2f, 30f);
            Assert.True(Host.RunUntil(() => Focus.BallLiesWell, 3f));
            // The first item knockout is blocked and counted in KnockoutBlockedEffectCount.
            Item(host.Other, host.Me, ItemType.Railgun);
            Assert.False(m.IsKnockedOut);
            Assert.Equal(1, m.KnockoutBlockedEffectCount);
            // A second railgun hit, well within 20 s of the first, does knock out.
            Item(host.Other, host.Me, ItemType.Railgun);
            Assert.True(m.IsKnockedOut);
            Assert.True(Recover(host.Me));
            Own("s_rod");
            // With Lightning Rod, a lightning hit gives a 3 s speed boost and no knockout. The
            // count stays at 1, so this is not counted as an Untouchable block.
            Item(host.Other, host.Me, ItemType.Thunderstorm);
            Assert.False(m.IsKnockedOut);
            Assert.Equal(3f, m.SpeedBoostRemainingTime, 2);
            Assert.Equal(1, m.KnockoutBlockedEffectCount);
        }

        // ---------------- Host-side reactions ----------------

        static void Strike(Vector3 at, PlayerInfo by) => ThunderstormManager.ServerCreateLightningStrike(at, null, by.Inventory, Use(by, ItemType.Thunderstorm));

        [Fact]
        public void Chain_Lightning_jumps_twice_within_12m_of_the_last_player_struck_and_only_off_lightning()
        {
            var host = Play();
            Own("s_chain");
            // The three extra players stand 10 m apart along x = 4: third at z 8, fourth at z 18,
            // fifth at z 28.
            PlayerInfo third = Spawn(1003, 4f, 8f), fourth = Spawn(1004, 4f, 18f), fifth = Spawn(1005, 4f, 28f);
            // A club knockout must set off no chain, so third stays up.
            Swing(host.Me, host.Other);
            Assert.True(host.Other.Movement.IsKnockedOut);
            Assert.False(third.Movement.IsKnockedOut);
            Assert.True(Recover(host.Other));
            // The strike on Other chains to third and then, 10 m on, to fourth. Fifth, another 10
            // m past fourth, is beyond the two jumps, and the caster is never struck.
            Strike(Fx.Pos(host.Other), host.Me);
            Assert.True(third.Movement.IsKnockedOut);
            Assert.True(fourth.Movement.IsKnockedOut);
            Assert.False(fifth.Movement.IsKnockedOut);
            Assert.False(host.Me.Movement.IsKnockedOut);
        }

        [Fact]
        public void Thunderclap_charges_fire_one_bolt_each_on_a_3m_ring_round_the_knocked_out_player()
        {
            // He has two Thunderclap charges, which fire when his strike knocks me out.
            var host = Play("fx_charge:2");
            PlayerInfo north = Spawn(1003, 0f, 3f), south = Spawn(1004, 0f, -3f);
            // This strike lands 2.5 m west of me. Each charge's bolt on the 3 m ring reaches one
            // of north or south, at z +3 and z −3.
            Strike(Fx.Pos(host.Me) + new Vector3(-2.5f, 0f, 0f), host.Other);  // reaches me, not them
            Assert.True(host.Me.Movement.IsKnockedOut);
            Assert.True(north.Movement.IsKnockedOut);
            Assert.True(south.Movement.IsKnockedOut);
        }

        [Fact]
        public void Dead_Mans_Switch_drops_two_of_his_mines_4m_beside_him_once_every_20s()
        {
            // Me is moved to z −10 before hitting him.
            var host = Play("d_deadman:1");
            host.Me.transform.position = new Vector3(0f, 0.5f, -10f);
            Swing(host.Me, host.Other);
            var mines = UnityEngine.Object.FindObjectsOfType<Landmine>();
            Assert.Equal(2, mines.Length);
            foreach (var mine in mines)
            {
                // The mines belong to the knocked-out player's inventory, not to the one who hit
                // him.
                Assert.Same(host.Other.Inventory, mine.Owner);
                Vector3 d = mine.transform.position - Fx.Pos(host.Other);
                // Only the horizontal distance is checked, so the height of the mines does not
                // matter.
                Assert.Equal(4f, new Vector3(d.x, 0f, d.z).magnitude, 2);
            }
            Assert.True(Recover(host.Other));
            // The second knockout comes well within 20 s. He is still knocked out, but the mine
            // count stays at 2.
            Swing(host.Me, host.Other);
            Assert.True(host.Other.Movement.IsKnockedOut);
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Landmine>().Length);
        }

        [Fact]
        public void Pinata_and_Kaboom_Quota_reward_his_knockout_with_confetti_and_items()
        {
            // The other player owns Piñata and Kaboom Quota, and knocks me out with a club.
            var host = Play("a_pinata:1,d_quota:1");
            Swing(host.Other, host.Me);
            var items = host.Other.Inventory.slots.Where(s => s.itemType != ItemType.None).ToList();
            Assert.Equal(2, items.Count);
            // Kaboom Quota gives a Rocket, or a Landmine with 3 uses.
            Assert.Contains(items, s => s.itemType == ItemType.Rocket || (s.itemType == ItemType.Landmine && s.remainingUses == 3));
            Vector3 me = host.Me.transform.position;   // confetti where I fell, for every client
            // hb_confetti ends with "|x,y,z", written with two decimals in the invariant culture.
            Assert.EndsWith(FormattableString.Invariant($"|{me.x:0.00},{me.y:0.00},{me.z:0.00}"), host.Lobby.Value.GetData("hb_confetti"));
            // hb_note carries the id of the player it is meant for between pipes, then his
            // message.
            Assert.Contains("|" + Host.OtherId + "|Piñata! You got", host.Lobby.Value.GetData("hb_note"));
            StandIn.Seconds(0.5f);
            Assert.Equal(36, Bursts());   // one shower: the host's lobby read doesn't play its own again
        }

        [Fact]
        public void Arc_Rail_arcs_a_railgun_hit_within_8m_and_Storm_Caller_turns_a_pistol_shot_into_a_strike()
        {
            // Near is 6 m away, inside the Arc Rail's 8 m; far is 9 m away, outside it.
            var host = Play("s_arc:1");
            PlayerInfo near = Spawn(1003, 0f, 6f), far = Spawn(1004, 0f, -9f);
            Item(host.Other, host.Me, ItemType.Railgun);
            Assert.True(near.Movement.IsKnockedOut);
            Assert.False(far.Movement.IsKnockedOut);
            // The new card string replaces Arc Rail with two levels of Storm Caller.
            Publish(host, "s_caller:2");
            // Worked: (0, 5, −12) × 1.4 = (0, 7, −16.8).
            Vector3 bolt = new Vector3(0f, 5f, -12f) * 1.4f;  // a bolt at my feet pushes me backwards, harder than a bullet
            // Not every pistol shot becomes a strike. Up to 20 shots, 1.05 s apart, are fired
            // until one pushes like a bolt, and Near fails if none did.
            for (int i = 0; i < 20 && (bolt - Push(host.Me, () => Item(host.Other, host.Me, ItemType.Pistol))).magnitude > 0.02f; i++)
                StandIn.Seconds(1.05f);
            Near(bolt, host.Me.Rigidbody.linearVelocity);
        }

        [Fact]
        public void Pickpocket_dives_steal_an_item_twice_per_player_per_hole()
        {
            // Me holds three items and is dived on three times by the Pickpocket.
            var host = Play("a_pickpocket:1");
            foreach (var item in new[] { ItemType.Coffee, ItemType.Shield, ItemType.Smoke }) host.Me.Inventory.ServerTryAddItem(item, 1);
            for (int i = 0; i < 3; i++) host.Me.AsHittable.CmdHitWithDive(Vector3.forward, host.Other.Movement);
            // Only two of the three dives steal, so one item stays with Me and two go to him.
            Assert.Equal(1, host.Me.Inventory.slots.Count(s => s.itemType != ItemType.None));
            Assert.Equal(2, host.Other.Inventory.slots.Count(s => s.itemType != ItemType.None));
            Assert.True(Host.Logged("Pickpocket: Other stole"));
        }

        [Fact]
        public void Thunderball_strikes_the_player_my_ball_hit_once_every_10s()
        {
            var host = Play();
            Own("c_stormball");
            // Thunderball is mine, and 20 frames pass before his client's counter is published.
            StandIn.Frames(20);
            // "hk" plus my id is his count of my ball's hits on him. The host strikes when the
            // count goes up.
            Publish(host, "hk" + Host.MeId + ":1");  // his client counts my ball's hit on him
            Assert.True(Host.RunUntil(() => host.Other.Movement.IsKnockedOut, 1f));
            Assert.True(Recover(host.Other));
            // The count rises again within 10 s of the first strike, so no new strike comes.
            Publish(host, "hk" + Host.MeId + ":2");
            StandIn.Seconds(1f);
            Assert.False(host.Other.Movement.IsKnockedOut);
        }

        [Fact]
        public void Gale_Force_blows_full_wind_for_10s_from_a_real_Thunderstorm_that_the_casters_ball_ignores()
        {
            var host = Play("s_gale:1");
            var wind = UnityEngine.Object.FindObjectOfType<WindManager>();
            // A known wind of 5 at 90° is set, so both the change and the restore can be checked.
            wind.NetworkcurrentWindSpeed = 5; wind.NetworkcurrentWindAngle = 90;
            // The storms form far from both players.
            Vector3 away = new Vector3(300f, 0f, 300f);
            // A bonus Thunderstorm leaves the wind alone.
            ThunderstormManager.ServerCreateThunderstorm(away, host.Other.Inventory, Fx.BonusId(host.Other, ItemType.Thunderstorm));
            Assert.Equal(5, wind.NetworkcurrentWindSpeed);
            ThunderstormManager.ServerCreateThunderstorm(away, host.Other.Inventory, Use(host.Other, ItemType.Thunderstorm));
            // A real one raises the wind to 30.
            Assert.Equal(30, wind.NetworkcurrentWindSpeed);
            StandIn.Seconds(0.5f);
            // Only the caster's ball ignores the wind.
            Assert.True(Chaos.IgnoresWind(host.Other));
            Assert.False(Chaos.IgnoresWind(host.Me));
            StandIn.Seconds(10f);
            // After 10 s, the speed and the angle are both back where they were.
            Assert.Equal(5, wind.NetworkcurrentWindSpeed);
            Assert.Equal(90, wind.NetworkcurrentWindAngle);
            Assert.False(Chaos.IgnoresWind(host.Other));
        }

        // ---------------- Chaos cards ----------------

        static string Mine(Host host) => Member(host, Host.MeId, "holebuffs");
        /// <summary>
        /// Hits my own ball with my own golfer; power is the swing strength from 0 to 1.
        /// </summary>
        static void SwingMyBall(Host host, float power) =>
            host.Me.AsGolfer.OwnBall.AsEntity.AsHittable.HitWithGolfSwing(host.Me.AsGolfer, SwingType.Normal, power, 0f);

        [Fact]
        public void A_ball_from_an_Ego_Check_player_gives_me_a_Big_Head_for_8s()
        {
            var host = Play("z_ego:1");
            Ball(host.Other, host.Me);
            // His ball gives me a Big Head, published in my card string as "fx_bighead:1".
            Assert.Contains("fx_bighead:1", Mine(host));
            // Big Head: 1.5 × FullHit = (0, 7.5, 18).
            Near(FullHit * 1.5f, Push(host.Me, () => Swing(host.Other, host.Me)));  // +50% knockback taken
            // The head is scaled one frame after the status arrives.
            StandIn.Frame();
            Assert.Equal(Tuner.V("HeadScale"), Bone(host.Me, "Head").localScale.y, 3);
            // After 8 s, the status, the head scale and the extra knockback have all gone.
            StandIn.Seconds(8f);
            Assert.DoesNotContain("fx_bighead", Mine(host));
            Assert.Equal(1f, Bone(host.Me, "Head").localScale.y, 3);
            Near(FullHit, Push(host.Me, () => Swing(host.Other, host.Me)));
        }

        [Fact]
        public void Hits_bring_the_attackers_statuses_by_kind_of_hit()
        {
            // He holds one card for each status, so each hit below shows which kind of hit brings
            // which status.
            var host = Play("d_shellshock:1,s_crosswind:1,z_coldsnap:1,s_helium:1,s_shock:1,a_cube:1,a_sticky:1,p_spook:1");
            PlayerInfo me = host.Me, other = host.Other;
            Swing(other, me);  // a club hit from the side brings none
            Assert.DoesNotContain("fx_", Mine(host));
            // Cube Ball is not queued by a club hit.
            Assert.False(Statuses.CubeNext);
            Item(other, me, ItemType.Rocket);  // Shell Shock; any item: Cube Ball, Sticky
            Assert.Contains("fx_wobbly:1", Mine(host));
            // Any item hit queues Cube Ball, whatever the item.
            Assert.True(Statuses.CubeNext);
            Ball(other, me);  // Crosswind
            Assert.Contains("fx_wild:1", Mine(host));
            // A Wild Shot from his ball leaves the swing cap at 1; only Static Shock lowers it.
            Assert.Equal(1f, Statuses.ShakyCap);
            Item(other, me, ItemType.Thunderstorm);  // Static Shock: next swing maxes at 80%
            Assert.Equal(0.8f, Statuses.ShakyCap, 3);
            Assert.Equal(1f, Statuses.JitterMult);
            // He is moved 3 m behind me, so the next club hit comes from behind.
            other.transform.position = new Vector3(0f, 0.5f, -3f);
            Swing(other, me);  // Spooked from behind: meter 40% faster
            Assert.Equal(1.4f, Statuses.JitterMult, 3);
            StandIn.Seconds(1f);
            Assert.Contains("fx_helium:1", Mine(host));  // Helium: floating up
            Assert.True(me.Rigidbody.linearVelocity.y > 1f);
            Item(other, me, ItemType.FreezeBomb);  // Cold Snap
            Assert.Contains("fx_icenext:1", Mine(host));
            Assert.True(Recover(me));
            StandIn.Seconds(0.5f);
            Assert.Equal(0.7f, Statuses.SpeedMult, 3);  // Sticky: 30% slower once up
        }

        [Fact]
        public void After_Noodle_Arms_a_Wild_Shot_and_an_Ice_Ball_my_next_swing_hooks_iced_and_I_flop()
        {
            var host = Play("d_shellshock:1,s_crosswind:1,z_coldsnap:1");
            // The rocket, the freeze bomb and the slow ball bring Noodle Arms, Ice Next and Wild
            // Shot.
            Item(host.Other, host.Me, ItemType.Rocket);
            Item(host.Other, host.Me, ItemType.FreezeBomb);
            Ball(host.Other, host.Me, 4f);
            Assert.True(Recover(host.Me));
            // Me is moved to stand behind the ball, so the swing hits it.
            host.Me.transform.position = new Vector3(0f, 0.5f, -1f);  // back behind my ball
            SwingMyBall(host, 0.5f);
            // The swing uses up the Wild Shot and turns Ice Next into an Ice Ball.
            Assert.DoesNotContain("fx_wild", Mine(host));
            Assert.Contains("fx_iceball:1", Mine(host));
            StandIn.Seconds(0.6f);
            // Noodle Arms makes me flop into a dive about 0.6 s after the swing.
            Assert.Equal(DivingState.Diving, host.Me.Movement.DivingState);
            GolfBall ball = host.Me.AsGolfer.OwnBall;
            // A hook shows as sideways ball speed of more than 0.5.
            Assert.True(Mathf.Abs(ball.Rigidbody.linearVelocity.x) > 0.5f);
            Assert.Contains(ball.GetComponentsInChildren<Transform>(), t => t.name == "HoleBuffs ice shell");
        }

        [Fact]
        public void Hidden_Hand_blinds_me_for_3s_and_a_Wild_Shot_hangs_a_swirl_over_my_head()
        {
            var host = Play("p_hiddenhand:1,s_crosswind:1");
            // Hidden Hand needs the hit to come from behind; he stands 3 m back.
            host.Other.transform.position = new Vector3(0f, 0.5f, -3f);  // behind me
            Item(host.Other, host.Me, ItemType.Pistol);
            StandIn.Frame();
            // The blind is a full-screen texture drawn almost fully opaque.
            Assert.Contains(IMGUIDriver.DrawnTextures, t => t.rect.width == Screen.width && t.rect.height == Screen.height && t.color.a > 0.9f);
            StandIn.Seconds(3f);
            // After 3 s, no full-width texture is drawn at all.
            Assert.DoesNotContain(IMGUIDriver.DrawnTextures, t => t.rect.width == Screen.width);
            Ball(host.Other, host.Me, 4f);
            StandIn.Frame();
            Transform head = host.Me.GetComponentInChildren<PlayerCosmeticsSwitcher>().headRoot;
            // The swirl hangs above the head by 0.75 of the head's scale plus 0.35.
            Vector3 s = Camera.main.WorldToScreenPoint(head.position + Vector3.up * (0.75f * head.lossyScale.y + 0.35f));
            // IMGUI's y runs down from the top of the screen, and WorldToScreenPoint's y runs up,
            // so y is flipped before comparing.
            Assert.Contains(IMGUIDriver.DrawnTextures, t => (t.rect.center - new Vector2(s.x, Screen.height - s.y)).magnitude < 1f);
        }

        [Fact]
        public void Holy_Hand_Grenade_arms_where_my_ball_stops_and_blows_up_the_first_player_to_come_near()
        {
            var host = Play();
            Own("d_grenade");
            // A soft swing at 0.15 power, so the ball stops near the tee.
            SwingMyBall(host, 0.15f);
            // hb_armed is set once the ball has stopped and the grenade is armed.
            Assert.True(Host.RunUntil(() => Member(host, Host.MeId, "hb_armed") != "", 20f));
            Assert.False(host.Other.Movement.IsKnockedOut);
            // He walks to within 1 m of the armed ball.
            host.Other.transform.position = host.Me.AsGolfer.OwnBall.transform.position + new Vector3(1f, 0.5f, 0f);
            StandIn.Frame();
            Assert.True(host.Other.Movement.IsKnockedOut);
            // The blast clears hb_armed and publishes hb_boom, starting with the blast count, 1.
            Assert.Equal("", Member(host, Host.MeId, "hb_armed"));
            Assert.StartsWith("1|", Member(host, Host.MeId, "hb_boom"));

            StandIn.Seconds(1f);
            // His hb_boom takes the form "count|x,y,z". A new count makes this client show his
            // blast of 14 bursts.
            host.Lobby.Value.StandInSetMemberData(Host.OtherId, "hb_boom", "1|3.00,0.00,7.00");   // his first blast
            Assert.True(Host.RunUntil(() => Bursts() == 14, 0.5f));
        }

        [Fact]
        public void Banana_Peel_dives_drop_my_peels_and_I_slip_on_his_but_never_on_mine()
        {
            var host = Play();
            Own("p_banana");
            PlayerMovement m = host.Me.Movement;
            Assert.True(m.TryDive());
            // hb_peels takes the form "count@x,y,z@expiry", which gives three parts.
            string[] peel = Member(host, Host.MeId, "hb_peels").Split('@');
            Assert.Equal(3, peel.Length);
            // The peel is read only once my dive has ended, so standing on it can be checked from
            // rest.
            Assert.True(Host.RunUntil(() => m.DivingState == DivingState.None, 8f));
            float[] at = peel[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            host.Me.transform.position = new Vector3(at[0], 0.5f, at[2]);
            StandIn.Seconds(1f);
            Assert.Equal(DivingState.None, m.DivingState);
            // His peel at the same spot, set to expire 40 s from now, makes me slip.
            host.Lobby.Value.StandInSetMemberData(Host.OtherId, "hb_peels", "1@" + peel[1] + "@" + (NetworkTime.time + 40).ToString(CultureInfo.InvariantCulture));
            StandIn.Seconds(1f);
            Assert.Equal(DivingState.Diving, m.DivingState);
        }

        [Fact]
        public void Trampoline_Club_pops_me_up_and_my_next_three_landings_bounce_9_7_5()
        {
            var host = Play("g_trampoline:1");
            // Trampoline Club makes the hit's upward push exactly 6.
            Assert.Equal(6f, Push(host.Me, () => Swing(host.Other, host.Me)).y, 3);
            var bounces = new List<float>();
            // Starting last at 6 keeps the first pop out of the count; only a rise from 4 or below
            // through 4 counts as a bounce.
            float last = 6f;
            Host.RunUntil(() =>
            {
                float y = host.Me.Rigidbody.linearVelocity.y;
                // Rounding to two places makes the exact comparison with 9, 7 and 5 possible.
                if (y > 4f && last <= 4f) bounces.Add((float)Math.Round(y, 2));
                last = y;
                return bounces.Count == 3;
            }, 10f);
            Assert.Equal(new[] { 9f, 7f, 5f }, bounces);
        }

        [Fact]
        public void Clutch_in_the_last_30s_and_a_full_Slipstream_behind_a_runner_raise_my_speed()
        {
            // A 31.5 s match, so after 2 s less than 30 s remain and Clutch applies.
            var host = Play(matchSeconds: 31.5f);
            Own("s_clutch"); Own("p_slipstream");
            PlayerMovement m = host.Me.Movement;
            StandIn.Seconds(2f);
            // Worked: the base move speed of 6 × 1.15 = 6.9.
            Assert.Equal(6f * 1.15f, m.MoveSpeed, 2);  // Clutch: +15%
            // He runs 5.5 m ahead of me along the same line.
            host.Other.transform.position = new Vector3(0f, 0.5f, 5.5f);
            host.Other.Movement.MoveInput = m.MoveInput = new Vector2(0f, 1f);
            StandIn.Frames(115, 0.02f);  // one physics step a frame: 2.3s of drafting
            // Worked: 6.9 × 1.25 = 8.625 once the draft is full.
            Assert.Equal(6f * 1.15f * 1.25f, m.MoveSpeed, 2);  // Slipstream: up to +25%
        }

        [Fact]
        public void Big_Head_Noodle_Arms_and_jump_cards_reshape_a_body_by_the_Tuner_values()
        {
            // The cards are on the other player's body; Me's body must stay unchanged.
            var host = Play("fx_bighead:1,fx_wobbly:1,p_highjump:2");
            StandIn.Seconds(2f);
            PlayerInfo o = host.Other;
            Assert.Equal(Tuner.V("HeadScale"), Bone(o, "Head").localScale.y, 3);
            // The arm bone's x offset is divided by −0.12 to give the arm length factor. The range
            // allows the wobble on either side of ArmLength.
            float arm = Bone(o, "LeftArm").localPosition.x / -0.12f, wobble = Tuner.V("ArmWobble") * Tuner.V("ArmLength");
            Assert.InRange(arm, Tuner.V("ArmLength") - wobble - 0.001f, Tuner.V("ArmLength") + wobble + 0.001f);
            // Worked for two levels of High Jump: 1 + 2 × LegsPerLevel, read from the upper leg's
            // x offset divided by −0.1.
            Assert.Equal(1f + 2f * Tuner.V("LegsPerLevel"), Bone(o, "LeftUpLeg").localPosition.x / -0.1f, 3);
            Assert.True(Bone(o, "Hips").position.y > o.transform.position.y + 0.05f);  // lifted onto the longer legs
            Assert.Equal(1f, Bone(host.Me, "Head").localScale.y, 3);
        }
    }
}
