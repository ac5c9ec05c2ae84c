/*
 * Checks how cards picked for the local player change that player's movement, swing, ball,
 * invisibility and carts, and shows that they leave the other player alone. Each test calls Start
 * first, because Buffs is static and would otherwise carry cards over from an earlier test. Cards
 * are then added by id through Pick. Time advances through StandIn.Seconds, StandIn.Frames or
 * Host.RunUntil before the test reads the game's values. Equip, Swing and DriveOut act through the
 * inventory, swing and seat methods that play itself uses, so card effects are reached by the same
 * calls as in a match.
 */
using System.Linq;
using HoleBuffs;
using UnityEngine;
using Xunit;

namespace HoleBuffs.Tests
{
    // Cards on your own player: each card picked as a pick does, then the game
    // stand-in's own method called as the game calls it.
    public class OwnEffectTests
    {
        // Buffs are the plug-in's static state: every test starts from none, as a new course does.
        static Host Start()
        {
            var host = new Host();
            Buffs.Clear();
            return host;
        }

        /// <summary>
        /// Looks the card up by id and adds it with a level count, so Pick(id, 3) stacks three
        /// levels in one call; levels defaults to one.
        /// </summary>
        static void Pick(string id, int levels = 1) => Buffs.Add(Buffs.Get(id), levels);

        static void Equip(PlayerInfo p, ItemType item, int uses = 1)
        {
            // Adds the uses first, then equips the first slot holding that item type; if no slot
            // holds it, FindIndex gives -1 and that index is stored.
            p.Inventory.ServerTryAddItem(item, uses);
            p.Inventory.EquippedItemIndex = p.Inventory.slots.ToList().FindIndex(s => s.itemType == item);
        }

        /// <summary>
        /// Drops the vertical part, so speed checks measure ground speed only and a jump's or
        /// dive's y velocity cannot inflate the magnitude.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // ---- Movement speed ----

        [Fact]
        public void Sprinter_makes_the_local_player_walk_8_percent_faster()
        {
            var host = Start();
            Pick("g_sprinter");
            host.Me.Movement.MoveInput = new Vector2(0f, 1f);
            // A second of forward input lets velocity settle at the boosted speed, 6 × 1.08 =
            // 6.48, which is checked to two places.
            StandIn.Seconds(1f);
            Assert.Equal(6f * 1.08f, host.Me.Movement.MoveSpeed, 3);
            Assert.Equal(6f * 1.08f, host.Me.Movement.Velocity.z, 2);
            Assert.Equal(6f, host.Other.Movement.MoveSpeed, 3);   // my cards, not the next player's
        }

        [Fact]
        public void Speed_cards_compound_and_hold_only_under_their_conditions()
        {
            var host = Start();
            var m = host.Me.Movement;
            // Paints rough of radius 3 around the origin, where the asserts expect both me and my
            // ball at first; the later positions z = 15 and z = 10 both lie outside it.
            new GameObject("Level").AddComponent<TerrainManager>().StandInPaint(Vector3.zero, 3f, TerrainLayer.Rough);
            Pick("g_sprinter", 2); Pick("g_offroad"); Pick("z_stroll"); Pick("z_stride");
            // The factor is built from whatever CommonLevels reports for two levels, so the test
            // does not fix the stacking rule in a number.
            float sprinter = 1f + 0.04f * Buffs.CommonLevels(2);   // a second level is worth 90% of the first
            StandIn.Seconds(0.5f);                                   // me and my ball in the rough
            // With me and the ball both in rough, only the 1.16 factor joins Sprinter's.
            Assert.Equal(6f * sprinter * 1.16f, m.MoveSpeed, 3);
            host.Me.AsGolfer.OwnBall.Respawn(new Vector3(0f, 0.1f, 15f));
            StandIn.Seconds(0.5f);                                   // my ball on the fairway
            Assert.Equal(6f * sprinter * 1.16f * 1.08f, m.MoveSpeed, 3);
            m.Teleport(new Vector3(0f, 0.5f, 10f), Quaternion.identity, false);
            StandIn.Seconds(0.5f);                                   // me on the fairway
            // Leaving the rough myself drops only the 1.16 factor; the ball is still on fairway,
            // so 1.08 stays.
            Assert.Equal(6f * sprinter * 1.08f, m.MoveSpeed, 3);
            host.Me.AsGolfer.StartAimingSwing();
            StandIn.Frames(2);
            // Aiming a swing multiplies the speed by 1.44, read two frames after aiming begins.
            Assert.Equal(6f * sprinter * 1.08f * 1.44f, m.MoveSpeed, 3);
        }

        [Fact]
        public void Other_players_Sand_and_Sticky_Gadgets_slow_me_down()
        {
            var host = Start();
            var m = host.Me.Movement;
            // Another player's cards arrive as lobby member data under the holebuffs key, as
            // id:level pairs separated by commas; Buffs is empty here, so every effect on me comes
            // from this string.
            host.Lobby.Value.StandInSetMemberData(Host.OtherId, "holebuffs", "z_sand:1,a_sticky:1");
            StandIn.Seconds(2.5f);                                   // their ball lies 4 m from me
            // Only 0.8 applies so far: the Sticky slowdown waits for a knockout, which the second
            // half brings about.
            Assert.Equal(6f * 0.8f, m.MoveSpeed, 3);
            // Moving their ball 40 m away ends the Sand slowdown, which depends on how near their
            // ball lies.
            host.Other.AsGolfer.OwnBall.Respawn(new Vector3(40f, 0.1f, 0f));
            StandIn.Seconds(0.5f);
            Assert.Equal(6f, m.MoveSpeed, 3);

            host.Other.Movement.Teleport(new Vector3(4f, 0.5f, 0f), Quaternion.Euler(0f, -90f, 0f), false);
            Equip(host.Other, ItemType.Pistol);
            Assert.True(host.Other.Inventory.TryUseItem());
            // The first wait is for the hit to knock me out, the second for knockout and recovery
            // both to finish; each must succeed within its limit.
            Assert.True(Host.RunUntil(() => m.IsKnockedOut, 1f));
            Assert.True(Host.RunUntil(() => !m.IsKnockedOutOrRecovering, 10f));
            // A 0.1 s step past recovery falls inside the two-second window, so speed is 6 × 0.7 =
            // 4.2.
            StandIn.Seconds(0.1f);
            Assert.Equal(6f * 0.7f, m.MoveSpeed, 3);                 // for 2 s after getting up
            StandIn.Seconds(2f);
            // 2.1 s after getting up the window has closed, and with their ball far away, speed is
            // back to 6.
            Assert.Equal(6f, m.MoveSpeed, 3);
        }

        [Fact]
        public void Overdrive_lengthens_every_boost_once_and_Double_Shot_only_coffee()
        {
            var host = Start();
            var m = host.Me.Movement;
            Pick("g_overdrive"); Pick("a_double");
            m.InformDrankCoffee();
            // Coffee's 10 s boost is scaled by Double Shot's 1.25 and Overdrive's 1.2: 10 × 1.25 ×
            // 1.2 = 15 s.
            Assert.Equal(10f * 1.25f * 1.2f, m.SpeedBoostRemainingTime, 3);
            Assert.True(Fx.CoffeeActive);
            // Sixteen seconds outlast the 15 s boost, so the next boost starts from zero instead
            // of adding to what is left.
            StandIn.Seconds(16f);
            m.AddSpeedBoost(2f);
            // A plain boost gets Overdrive but not Double Shot: 2 × 1.2 = 2.4 s.
            Assert.Equal(2f * 1.2f, m.SpeedBoostRemainingTime, 3);
            // Three seconds outlast the 2.4 s boost, so the jump's boost is measured alone.
            StandIn.Seconds(3f);
            Pick("g_coils");                                         // a direct boost: 1 + 1 s, Overdrive once
            Equip(host.Me, ItemType.SpringBoots);
            Assert.True(m.TryTriggerJump());
            // The Coils jump gives 2 s, and Overdrive is applied once: 2.4 s rather than 2 × 1.2 ×
            // 1.2 = 2.88 s.
            Assert.Equal(2f * 1.2f, m.SpeedBoostRemainingTime, 3);
        }

        [Fact]
        public void Ion_Brew_shields_and_Green_Tea_guards_for_two_seconds_after_coffee()
        {
            var host = Start();
            var m = host.Me.Movement;
            Pick("s_ionbrew");
            m.InformDrankCoffee();
            StandIn.Seconds(1.9f);                                   // 1 + 1 s, as its value line says
            Assert.True(host.Me.IsElectromagnetShieldActive);
            // At 2.1 s after the sip the shield is down, which bounds its length between 1.9 s and
            // 2.1 s.
            StandIn.Seconds(0.2f);
            Assert.False(host.Me.IsElectromagnetShieldActive);
            // The first sip comes at 0 s and the second at 1 s. The shield then lasts until 3 s,
            // not 2 s, so the second sip restarts the window rather than adding a further two
            // seconds.
            m.InformDrankCoffee();
            StandIn.Seconds(1f);
            m.InformDrankCoffee();                                   // a second sip while the shield is up
            StandIn.Seconds(1.9f);
            Assert.True(host.Me.IsElectromagnetShieldActive);
            StandIn.Seconds(0.2f);
            Assert.False(host.Me.IsElectromagnetShieldActive);       // the newest sip's two seconds
            // Clearing removes Ion Brew, so the knockout checks below measure Green Tea alone.
            Buffs.Clear();
            Pick("z_greentea");
            m.InformDrankCoffee();
            StandIn.Seconds(1.9f);
            // Within the two seconds after coffee, TryKnockOut refuses the hit and returns false.
            Assert.False(m.TryKnockOut(KnockoutType.PowershotHit));
            StandIn.Seconds(0.2f);
            // At 2.1 s the same hit lands.
            Assert.True(m.TryKnockOut(KnockoutType.PowershotHit));
        }

        // ---- Swing ----

        static float Swing(PlayerGolfer g, int frames)
        {
            // The ball is returned first, so every call strikes a ball at the player's feet. The
            // method charges for the given number of frames, releases, and returns the ball's
            // launch speed.
            g.ServerReturnBallToPlayer();
            g.StartAimingSwing();
            Assert.True(g.TryStartChargingSwing());
            StandIn.Frames(frames);
            Assert.True(g.ReleaseSwing());
            return g.OwnBall.Rigidbody.linearVelocity.magnitude;
        }

        [Fact]
        public void Perfect_Strike_hits_a_full_swing_12_percent_harder()
        {
            var host = Start();
            // At a full meter the launch speed is 40 without the card, so Perfect Strike gives 40
            // × 1.12 = 44.8.
            Pick("s_perfect");
            Assert.Equal(40f * 1.12f, Swing(host.Me.AsGolfer, 72), 2);   // 1.2 s: the meter at 100%
            // Half a charge gives 20 and no bonus: the card needs a full meter.
            Assert.Equal(40f * 0.5f, Swing(host.Me.AsGolfer, 36), 2);    // 50%: no bonus
        }

        [Fact]
        public void Swing_meter_Quick_Draw_fills_faster_Sweet_Spot_holds_and_Overclocked_needs_a_boost()
        {
            var host = Start();
            var g = host.Me.AsGolfer;
            float ChargeAfter(int frames)
            {
                // Charge is read before StopAimingSwing, so each call starts a new swing from
                // zero. 30 frames are 0.5 s against a 1.2 s full charge.
                g.StartAimingSwing();
                g.TryStartChargingSwing();
                StandIn.Frames(frames);
                float c = g.SwingNormalizedCharge;
                g.StopAimingSwing();
                return c;
            }
            Pick("s_quickdraw");
            Assert.Equal(0.5f * 1.2f / 1.2f, ChargeAfter(30), 3);   // 0.5 s counts as 0.6 s
            Buffs.Clear();
            Pick("c_overclock");
            // Without a speed boost Overclocked changes nothing: 0.5 / 1.2 ≈ 0.417.
            Assert.Equal(0.5f / 1.2f, ChargeAfter(30), 3);
            host.Me.Movement.AddSpeedBoost(5f);
            // With a speed boost running, the 0.5 s counts as 0.575 s, so charge ≈ 0.479.
            Assert.Equal(0.5f * 1.15f / 1.2f, ChargeAfter(30), 3);
            Buffs.Clear();
            Pick("s_sweet");
            g.StartAimingSwing();
            g.TryStartChargingSwing();
            // Sweet Spot is timed with Time.time from the frame charge first reaches full to the
            // frame it first drops below; the range allows for frame steps.
            Assert.True(Host.RunUntil(() => g.SwingNormalizedCharge >= 0.999f, 2f));
            float full = Time.time;
            Assert.True(Host.RunUntil(() => g.SwingNormalizedCharge < 0.999f, 2f));
            Assert.InRange(Time.time - full, 0.39f, 0.43f);         // held 0.4 s at 100%
        }

        [Fact]
        public void Reading_the_Wind_moves_the_flag_for_head_and_tail_wind()
        {
            var host = Start();
            new GameObject("Hole").AddComponent<GolfHole>().transform.position = new Vector3(0f, 0f, 60f);
            var wind = Object.FindObjectOfType<WindManager>();
            wind.NetworkcurrentWindSpeed = 30;
            var bar = Object.FindObjectOfType<SwingPowerBarUi>();
            float Flag(int angle, bool card)
            {
                // Clearing inside Flag makes each reading independent: the card is present only
                // when asked for, and 0.2 s lets the bar catch up with the new angle.
                Buffs.Clear();
                if (card) Pick("z_readwind");
                wind.NetworkcurrentWindAngle = angle;
                StandIn.Seconds(0.2f);
                return bar.FlagNormalizedSwingSpeed;
            }
            // The baseline is angle 180 without the card; both card readings are compared to it
            // and must differ by more than 5%.
            float still = Flag(180, false);
            Assert.True(Flag(180, true) > still * 1.05f);           // blowing at me: more power
            Assert.True(Flag(0, true) < still * 0.95f);             // behind me: less
        }

        [Fact]
        public void Power_cards_grow_the_club_5_percent_each_up_to_30_and_it_reaches_farther()
        {
            var host = Start();
            var g = host.Me.AsGolfer;
            var club = host.Me.GetComponentInChildren<Equipment>();
            void BallAt(float ahead) => g.OwnBall.Respawn(new Vector3(0f, 0.1f, ahead));
            // Before any card, a ball 2 m ahead is out of reach, so ReleaseSwing returns false.
            g.StartAimingSwing(); g.TryStartChargingSwing(); BallAt(2f);
            Assert.False(g.ReleaseSwing());                          // beyond the 1.6 m hit box
            // These picks add seven levels; at 5% each that would be 35%, which the cap holds to
            // 30%.
            Pick("s_perfect", 3); Pick("z_middlepath"); Pick("c_hiddenpath"); Pick("g_afterburner"); Pick("z_onaroll");
            // 0.6 s lets the club's scale catch up with the new levels.
            StandIn.Seconds(0.6f);
            Assert.Equal(1.3f, club.transform.localScale.x, 3);     // 7 levels: capped at +30%
            // The hit box depth becomes 1.6 × 1.3 = 2.08 m, which reaches the ball at 2 m.
            Assert.Equal(1.6f * 1.3f, GameManager.GolfSettings.GetLocalPlayerEffectiveSwingHitBoxSize().z, 3);
            // A new aim and charge are needed, because the failed release above ended the last
            // swing attempt.
            g.StartAimingSwing(); g.TryStartChargingSwing(); BallAt(2f);
            Assert.True(g.ReleaseSwing());
        }

        [Fact]
        public void Soft_Landing_damps_the_bounce_on_the_green_and_Sticky_Fairway_stops_the_ball_dead()
        {
            var host = Start();
            var ball = host.Me.AsGolfer.OwnBall;
            // Green of radius 8 around (0, 0, 30), where Bounce drops the ball, so each rebound
            // happens on green.
            new GameObject("Level").AddComponent<TerrainManager>().StandInPaint(new Vector3(0f, 0f, 30f), 8f, TerrainLayer.Green);
            float Bounce()
            {
                ball.Respawn(new Vector3(0f, 3f, 30f));
                float up = 0f;
                // The ball is dropped from 3 m; the largest upward velocity over 60 frames is the
                // speed of the first rebound.
                for (int i = 0; i < 60; i++) { StandIn.Frame(); up = Mathf.Max(up, ball.Rigidbody.linearVelocity.y); }
                return up;
            }
            // The plain bounce is measured before the pick, so the ratio isolates the card.
            float plain = Bounce();
            Pick("z_softlanding");
            Assert.InRange(Bounce() / plain, 0.58f, 0.66f);          // 36% less (one step of gravity aside)

            Pick("z_sticky");
            // The ball starts at (-20, 0, 0), well outside the green, and is launched 8 up and 8
            // forward onto plain ground.
            ball.Respawn(new Vector3(-20f, 0.1f, 0f));
            ball.Rigidbody.linearVelocity = new Vector3(0f, 8f, 8f);
            // Half a second first lets the ball leave the ground, so the wait for IsGrounded
            // catches the landing, not the launch.
            StandIn.Seconds(0.5f);
            Assert.True(Host.RunUntil(() => ball.IsGrounded, 3f));
            Vector3 landed = ball.transform.position;
            StandIn.Seconds(1f);
            // The position one second after landing matches the landing point to two places, so
            // the ball did not roll.
            Assert.Equal(0f, Vector3.Distance(landed, ball.transform.position), 2);
        }

        [Fact]
        public void Rough_Rider_eases_the_rough_and_Tailwind_cuts_the_wind_on_my_ball()
        {
            var host = Start();
            var ball = host.Me.AsGolfer.OwnBall;
            // Rough of radius 5 around (20, 0, 0), where the ball is placed next; z = 10 lies
            // outside it.
            new GameObject("Level").AddComponent<TerrainManager>().StandInPaint(new Vector3(20f, 0f, 0f), 5f, TerrainLayer.Rough);
            Pick("g_roughrider");
            ball.Respawn(new Vector3(20f, 0.1f, 0f));
            StandIn.Seconds(0.3f);
            // Base damping is 1.2, and with the card in rough it becomes 1.2 × 0.85 × 0.85 ≈
            // 0.867.
            Assert.Equal(1.2f * 0.85f * 0.85f, ball.Rigidbody.linearDamping, 3);
            ball.Respawn(new Vector3(0f, 0.1f, 10f));
            StandIn.Seconds(0.3f);
            // Outside the rough the card has no effect, and damping returns to 1.2.
            Assert.Equal(1.2f, ball.Rigidbody.linearDamping, 3);

            Object.FindObjectOfType<WindManager>().NetworkcurrentWindSpeed = 30;
            GameManager.GolfBallSettings.LinearAirDragFactor = 1000f;   // the ball takes on the air's speed at once
            Vector3 Drift()
            {
                // Velocity is zeroed before one air damping step, so the result is the wind's pull
                // alone.
                ball.Rigidbody.linearVelocity = Vector3.zero;
                ball.AsEntity.AsHittable.ApplyAirDamping();
                return ball.Rigidbody.linearVelocity;
            }
            Vector3 plain = Drift();
            Pick("s_tailwind");
            // The drift shrinks by 0.87 twice: plain × 0.7569.
            Assert.Equal(plain.magnitude * 0.87f * 0.87f, Drift().magnitude, 3);
        }

        // ---- Jumps, dives, knockouts ----

        [Fact]
        public void High_Jump_raises_an_ordinary_jump_24_percent_but_not_a_giants()
        {
            var host = Start();
            var m = host.Me.Movement;
            Pick("p_highjump");
            Assert.True(m.TryTriggerJump());
            // Speed is scaled by the square root so that height, which goes with the square of
            // speed, rises 24%: 6 × √1.24 ≈ 6.68.
            Assert.Equal(6f * Mathf.Sqrt(1.24f), m.Velocity.y, 3);
            // Two seconds let the first jump land before giant form starts.
            StandIn.Seconds(2f);
            host.Me.LocalPlayerActivateJumboBurgerGiantForm();
            Assert.True(m.TryTriggerJump());
            // In giant form the jump stays at 6, with no card factor.
            Assert.Equal(6f, m.Velocity.y, 3);
        }

        [Fact]
        public void Long_Dive_doubles_the_dive_Belly_Slide_halves_its_damping_and_Phantom_Step_blinks_when_invisible()
        {
            var host = Start();
            var m = host.Me.Movement;
            Pick("p_longdive"); Pick("g_bellyslide");
            Assert.True(m.TryDive());
            // The horizontal dive speed doubles: 9 × 2 = 18.
            Assert.Equal(9f * 2f, Flat(m.Velocity).magnitude, 3);
            Assert.True(Host.RunUntil(() => m.IsGrounded, 2f));
            StandIn.Frames(2);
            // Once the diver has landed, Belly Slide halves the body's damping from 2 to 1, read
            // two frames after landing.
            Assert.Equal(2f / 2f, host.Me.Rigidbody.linearDamping, 3);
            // Forward input brings the diver back up, so the state can return to None before the
            // next part.
            m.MoveInput = new Vector2(0f, 1f);
            Assert.True(Host.RunUntil(() => m.DivingState == DivingState.None, 10f));
            m.MoveInput = Vector2.zero;

            Pick("p_step");
            // Passing default starts smoke-bomb invisibility without an item, which Phantom Step
            // needs.
            host.Me.LocalPlayerActivateSmokeBomb(default);
            Vector3 from = host.Me.transform.position;
            Assert.True(m.TryDive());
            // The blink moves me 15 m across the ground at once.
            Assert.Equal(15f, Flat(host.Me.transform.position - from).magnitude, 2);
            Assert.Equal(9f, Flat(m.Velocity).magnitude, 3);          // the blink replaces the long dive
        }

        [Fact]
        public void Spring_Loaded_Joints_shorten_knockouts_to_a_floor_and_Kip_Up_gets_up_sooner()
        {
            var host = Start();
            var m = host.Me.Movement;
            Pick("a_stomach");
            Assert.True(m.TryKnockOut(KnockoutType.PowershotHit));
            // The 3 s PowershotHit knockout is shortened to 2.6 s: still out at 2.55 s, up at 2.65
            // s.
            StandIn.Seconds(2.55f);
            Assert.True(m.IsKnockedOut);
            StandIn.Seconds(0.1f);
            Assert.False(m.IsKnockedOut);                            // 3 s - 0.4 s
            // Two seconds let recovery finish before the next knockout.
            StandIn.Seconds(2f);
            GameManager.PlayerMovementSettings.KnockoutDuration = 0.3f;
            Assert.True(m.TryKnockOut(KnockoutType.PowershotHit));
            // With a 0.3 s duration, 0.3 − 0.4 would go below zero, so the knockout lasts 0.2 s:
            // out at 0.15 s, up at 0.25 s.
            StandIn.Seconds(0.15f);
            Assert.True(m.IsKnockedOut);
            StandIn.Seconds(0.1f);
            Assert.False(m.IsKnockedOut);                            // never under 0.2 s
            StandIn.Seconds(2f);

            Pick("p_kipup");
            // Kip Up's 0.83 applies twice to both phases: lying 0.6 × 0.6889 ≈ 0.413 s, getting up
            // 0.8 × 0.6889 ≈ 0.551 s, each within ±0.02.
            float kip = 0.83f * 0.83f;
            Assert.True(m.TryDive());
            Assert.True(Host.RunUntil(() => m.DivingState == DivingState.Grounded, 5f));
            m.MoveInput = new Vector2(0f, 1f);
            float lying = Time.time;
            Assert.True(Host.RunUntil(() => m.DivingState == DivingState.GettingUp, 2f));
            Assert.InRange(Time.time - lying, 0.6f * kip - 0.02f, 0.6f * kip + 0.02f);
            float rising = Time.time;
            Assert.True(Host.RunUntil(() => m.DivingState == DivingState.None, 2f));
            Assert.InRange(Time.time - rising, 0.8f * kip - 0.02f, 0.8f * kip + 0.02f);
        }

        [Fact]
        public void Blast_Off_throws_a_Spring_Boots_jump_farther_and_Stormrider_holds_it_up_until_I_jump_again()
        {
            var host = Start();
            var m = host.Me.Movement;
            Pick("d_blastoff"); Pick("s_stormrider");
            Equip(host.Me, ItemType.SpringBoots);
            // A second of walking builds ground speed, then input stops, so the forward jump speed
            // of 6 × 1.3 = 7.8 comes from momentum and the card alone.
            m.MoveInput = new Vector2(0f, 1f);
            StandIn.Seconds(1f);
            m.MoveInput = Vector2.zero;
            Assert.True(m.TryTriggerJump());
            Assert.Equal(14f, m.Velocity.y, 3);
            Assert.Equal(6f * 1.3f, m.Velocity.z, 2);
            // Stormrider.Flying is static state, read directly rather than through the player.
            Assert.True(Host.RunUntil(() => Stormrider.Flying, 3f));
            float height = host.Me.transform.position.y;
            StandIn.Seconds(2f);
            // After two seconds the height matches to two places, so the flight holds me level.
            Assert.Equal(height, host.Me.transform.position.y, 2);
            Assert.Equal(5f * 1.2f, m.MoveSpeed, 3);                  // flying is 20% faster
            Assert.False(m.TryTriggerJump());                        // jumping again drops
            Assert.False(Stormrider.Flying);
            Assert.True(Host.RunUntil(() => m.IsGrounded, 5f));
        }

        // ---- Invisibility ----

        [Fact]
        public void Dark_Roast_coffee_makes_me_invisible_for_two_seconds()
        {
            var host = Start();
            Pick("p_darkroast");
            Equip(host.Me, ItemType.Coffee);
            // Drinking coffee from the inventory starts Dark Roast's invisibility at once.
            Assert.True(host.Me.Inventory.TryUseItem());
            Assert.True(host.Me.IsSmokeBombInvisibilityActive);
            StandIn.Seconds(1.9f);
            Assert.True(host.Me.IsSmokeBombInvisibilityActive);
            StandIn.Seconds(0.2f);
            // Invisibility holds at 1.9 s and is gone at 2.1 s, so it lasts two seconds.
            Assert.False(host.Me.IsSmokeBombInvisibilityActive);
        }

        [Fact]
        public void Long_Shadow_lengthens_card_invisibility_but_never_cuts_a_real_smoke_bomb()
        {
            var host = Start();
            var me = host.Me;
            Pick("p_darkroast"); Pick("p_fade");
            me.Movement.InformDrankCoffee();
            // 2 × 1.2 = 2.4 s: still invisible at 2.3 s, gone at 2.5 s.
            StandIn.Seconds(2.3f);
            Assert.True(me.IsSmokeBombInvisibilityActive);           // 2 s + 20%
            StandIn.Seconds(0.2f);
            Assert.False(me.IsSmokeBombInvisibilityActive);

            me.Movement.InformDrankCoffee();
            StandIn.Seconds(1f);
            // The smoke bomb is used 1 s after the sip. Three seconds later the card's 2.4 s have
            // run out, but the bomb's invisibility goes on, so ending the card's effect does not
            // end the bomb's.
            Equip(me, ItemType.Smoke);
            Assert.True(me.Inventory.TryUseItem());                 // a real one, 8 s
            StandIn.Seconds(3f);
            Assert.True(me.IsSmokeBombInvisibilityActive);
        }

        [Fact]
        public void Silencer_keeps_me_invisible_when_I_fire_and_Phantoms_always_leave_footprints()
        {
            var host = Start();
            var me = host.Me;
            var prints = me.GetComponent<PlayerMovementVfx>();
            Pick("p_silencer");
            me.LocalPlayerActivateSmokeBomb(default);
            // Two uses, so the pistol can fire once with Silencer and once without.
            Equip(me, ItemType.Pistol, 2);
            Assert.True(me.Inventory.TryUseItem());
            StandIn.Seconds(0.3f);
            Assert.True(me.IsSmokeBombInvisibilityActive);
            Assert.Equal(0, prints.FootprintsShown);                 // standing, unseen
            Buffs.AddClass("phantom");
            StandIn.Seconds(0.5f);
            Assert.True(prints.FootprintsShown > 0);
            // Clearing drops both Silencer and the phantom class before the second shot.
            Buffs.Clear();
            Assert.True(me.Inventory.TryUseItem());
            StandIn.Seconds(0.3f);
            Assert.False(me.IsSmokeBombInvisibilityActive);          // no Silencer: the shot gives me away
        }

        // ---- Carts ----

        static GolfCartInfo DriveOut(PlayerInfo p)
        {
            Equip(p, ItemType.GolfCart);
            // Using the cart item and waiting two frames seats the player; the cart comes from
            // that seat.
            Assert.True(p.Inventory.TryUseItem());
            StandIn.Frames(2);
            return p.ActiveGolfCartSeat.golfCart;
        }

        [Fact]
        public void Turbo_carts_I_drive_top_out_16_percent_faster()
        {
            var host = Start();
            Pick("g_turbo");
            var cart = DriveOut(host.Me);
            cart.Movement.ForwardInput = 1f;
            // Five seconds of full throttle reach top speed: 12 × 1.16 = 13.92, compared to one
            // place.
            StandIn.Seconds(5f);
            Assert.Equal(12f * 1.16f, Flat(cart.GetComponent<Rigidbody>().linearVelocity).magnitude, 1);
        }

        [Fact]
        public void Cart_Path_counts_on_short_grass_and_High_Octane_during_coffee()
        {
            var host = Start();
            // Rough of radius 40 around the origin; the wait below until z > 45 puts the cart well
            // outside it.
            new GameObject("Level").AddComponent<TerrainManager>().StandInPaint(Vector3.zero, 40f, TerrainLayer.Rough);
            Pick("c_cartpath"); Pick("g_octane");
            var cart = DriveOut(host.Me);
            float Speed() => Flat(cart.GetComponent<Rigidbody>().linearVelocity).magnitude;
            cart.Movement.ForwardInput = 1f;
            StandIn.Seconds(2f);
            Assert.Equal(12f, Speed(), 1);                           // in the rough, no coffee
            host.Me.Movement.InformDrankCoffee();
            StandIn.Seconds(1f);
            // Coffee brings High Octane's factor: 12 × 1.15 = 13.8.
            Assert.Equal(12f * 1.15f, Speed(), 1);
            Assert.True(Host.RunUntil(() => cart.transform.position.z > 45f, 5f));
            StandIn.Seconds(1f);                                     // on the fairway
            // Off the rough, Cart Path adds 1.35: 12 × 1.15 × 1.35 ≈ 18.6.
            Assert.Equal(12f * 1.15f * 1.35f, Speed(), 1);
            StandIn.Seconds(9f);                                     // the coffee is over
            // Without coffee only Cart Path remains: 12 × 1.35 = 16.2.
            Assert.Equal(12f * 1.35f, Speed(), 1);
        }

        [Fact]
        public void Grip_Tires_and_Nitro_change_only_the_cart_I_drive()
        {
            var host = Start();
            Pick("g_grip"); Pick("g_nitro");
            var mine = DriveOut(host.Me);
            var theirs = DriveOut(host.Other);
            // Both carts get half steering; the wheel collider shows mine at 15 × 1.2 = 18 degrees
            // and theirs at 15.
            mine.Movement.SteeringInput = theirs.Movement.SteeringInput = 0.5f;
            StandIn.Frames(2);
            Assert.Equal(15f * 1.2f, mine.GetComponentInChildren<WheelCollider>().steerAngle, 3);
            Assert.Equal(15f, theirs.GetComponentInChildren<WheelCollider>().steerAngle, 3);
            Assert.True(mine.Movement.TryTriggerJump());
            // The cart jump, like High Jump, uses the square root: 6 × √1.2 ≈ 6.57.
            Assert.Equal(6f * Mathf.Sqrt(1.2f), mine.GetComponent<Rigidbody>().linearVelocity.y, 3);

            host.Me.HonkGolfCart();
            // With Nitro, a honk gives a 2 s speed boost.
            Assert.Equal(2f, host.Me.Movement.SpeedBoostRemainingTime, 3);
            StandIn.Seconds(1f);
            host.Me.HonkGolfCart();                                  // 10 s cooldown
            // The second honk, one second later, falls in the cooldown and adds nothing, so about
            // 1 s of the first boost is left.
            Assert.Equal(1f, host.Me.Movement.SpeedBoostRemainingTime, 1);
        }

        [Fact]
        public void Getaway_Driver_guards_me_after_leaving_and_Ghost_Rider_and_Lowrider_act_on_my_cart()
        {
            var host = Start();
            var me = host.Me;
            Pick("g_getaway"); Pick("c_ghostrider"); Pick("g_lowrider");
            var cart = DriveOut(me);
            // Getting in starts the invisibility within a second.
            Assert.True(Host.RunUntil(() => me.IsSmokeBombInvisibilityActive, 1f));
            StandIn.Seconds(2.4f);
            Assert.True(me.IsSmokeBombInvisibilityActive);           // 1.5 + 1 s on getting in
            StandIn.Seconds(0.2f);
            Assert.False(me.IsSmokeBombInvisibilityActive);
            // Lowrider lowers the centre of mass to a third: 0.4 × 0.33 = 0.132.
            Assert.Equal(0.4f * 0.33f, cart.GetComponent<Rigidbody>().centerOfMass.y, 3);

            me.ExitGolfCart();
            StandIn.Seconds(3.9f);
            // After leaving the cart, knockouts are refused until some time between 3.9 s and 4.1
            // s.
            Assert.False(me.Movement.TryKnockOut(KnockoutType.PowershotHit));
            StandIn.Seconds(0.2f);
            Assert.True(me.Movement.TryKnockOut(KnockoutType.PowershotHit));
        }

        [Fact]
        public void Golden_Lowrider_paints_the_cart_I_drive_and_gives_back_its_look_when_I_get_out()
        {
            var host = Start();
            var cart = DriveOut(host.Me);
            // A cube under the cart carries a Lit material. r.material gives the renderer's own
            // instance, and known metallic and smoothness values are set so that restoring them
            // can be checked.
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.transform.SetParent(cart.transform, false);
            var r = body.GetComponent<Renderer>();
            r.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            Material paint = r.material;
            paint.SetFloat("_Metallic", 0.1f);
            paint.SetFloat("_Smoothness", 0.3f);
            Pick("g_lowrider");
            Assert.True(Host.RunUntil(() => !paint.color.Equals(Color.white), 1f));
            // The metallic value comes from Tuner under the key LR_Metallic rather than from a
            // number in the test.
            Assert.Equal(Tuner.V("LR_Metallic"), paint.GetFloat("_Metallic"));
            host.Me.ExitGolfCart();
            Assert.True(Host.RunUntil(() => paint.color.Equals(Color.white), 1f));
            // Getting out restores both values set before painting, not just the color.
            Assert.Equal(0.1f, paint.GetFloat("_Metallic"));
            Assert.Equal(0.3f, paint.GetFloat("_Smoothness"));
        }
    }
}
