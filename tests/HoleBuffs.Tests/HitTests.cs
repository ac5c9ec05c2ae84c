using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror;
using Steamworks;
using UnityEngine;
using Xunit;

namespace HoleBuffs.Tests
{
    /// <summary>Jobs 17, 18 and 22: knockback and knockout protection, host-side reactions to hits, chaos cards.</summary>
    public class HitTests
    {
        // A full hit (strength 1) pushes 12 along the hit and 5 up; the hits below all come along +z.
        static readonly Vector3 B = new Vector3(0f, 5f, 12f);

        static Host Play(string otherCards = null, float matchSeconds = 0f)
        {
            var host = new Host(rules: r => r.Mode = GameMode.Regular);
            if (matchSeconds > 0f) GameManager.MatchSettings.MatchDuration = matchSeconds;
            host.StartAndPlayFirstHole();
            if (otherCards != null) Publish(host, otherCards);
            return host;
        }

        // Another player's cards, as BuffSync reads them from his lobby member data.
        static void Publish(Host host, string cards) => host.Lobby.Value.StandInSetMemberData(Host.OtherId, "holebuffs", cards);
        static string Member(Host host, ulong id, string key) => host.Lobby.Value.GetMemberData(new Friend(id), key) ?? "";
        static void Own(string id, int levels = 1) => Buffs.Add(Buffs.Get(id), levels);

        static Vector3 Push(PlayerInfo victim, Action hit)
        {
            victim.Rigidbody.linearVelocity = Vector3.zero;
            hit();
            return victim.Rigidbody.linearVelocity;
        }

        static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.02f, $"want {want}, got {got}");
        static void Swing(PlayerInfo by, PlayerInfo at) => at.AsHittable.HitWithGolfSwing(by.AsGolfer, SwingType.Normal, 1f, 0f);
        static void Ball(PlayerInfo by, PlayerInfo at, float speed = 20f) => at.AsHittable.HitWithSwingProjectile(by.AsGolfer, Vector3.forward * speed);

        static void Item(PlayerInfo by, PlayerInfo at, ItemType item, bool bonus = false) =>
            at.AsHittable.HitWithItem(item, bonus ? Fx.BonusId(by, item) : new ItemUseId(by.PlayerId.Guid, 7, item, false), Vector3.zero,
                Vector3.forward, Vector3.zero, 2f, by.Inventory, false, true, false, NetworkTime.time, 0UL);

        static PlayerInfo Spawn(ulong id, float x, float z) => PlayerInfo.StandInSpawn("P" + id, id, false, new Vector3(x, 0f, z));
        static Transform Bone(PlayerInfo p, string name) => p.GetComponentInChildren<PlayerCosmeticsSwitcher>().bodyRenderer.bones.First(b => b.name == name);
        static bool Recover(PlayerInfo p) => Host.RunUntil(() => !p.Movement.IsKnockedOutOrRecovering, 6f);

        // ---------------- 17. Knockback and knockout protection ----------------

        [Fact]
        public void A_club_hit_pushes_me_by_the_attackers_Slugger_and_my_Shock_Absorbers()
        {
            var host = Play("d_slugger:1");
            Own("a_skin");
            // Slugger: 30% farther; Shock Absorbers: 12% less (0.94 for each of a Common card's two levels).
            Near(B * 1.3f * 0.94f * 0.94f, Push(host.Me, () => Swing(host.Other, host.Me)));
            Assert.True(host.Me.Movement.IsKnockedOut);
        }

        [Fact]
        public void Offense_cards_count_for_their_own_kind_of_hit_never_on_oneself_and_marks_double_lightning()
        {
            var host = Play("d_slugger:1,d_ram:1,d_wreckingball:1,d_rounds:1,d_smart:1");
            PlayerInfo me = host.Me, other = host.Other;
            Near(B * 0.6f * 1.5f, Push(me, () => me.AsHittable.CmdHitWithDive(Vector3.forward, other.Movement)));   // Battering Ram
            Near(B * 1.3f, Push(me, () => Ball(other, me)));                                                        // Wrecking Ball
            Near(B * 1.5f, Push(me, () => Item(other, me, ItemType.Pistol)));                                        // Explosive Rounds
            Near(B, Push(me, () => Item(other, me, ItemType.Pistol, bonus: true)));                                  // not on a bonus shot
            Near(B * 1.4f * 1.2f, Push(me, () => Item(other, me, ItemType.Rocket)));                                 // Smart Rockets
            Near(B * 1.4f, Push(other, () => Item(other, other, ItemType.Rocket)));                                  // his own rocket: none
            Vector3 bolt = Push(me, () => Item(other, me, ItemType.Thunderstorm));
            Publish(host, "mk" + Host.MeId + ":1");                                                                // his Storm mark on me
            Near(bolt * 2f, Push(me, () => Item(other, me, ItemType.Thunderstorm)));
        }

        [Fact]
        public void Yeet_launches_a_club_hit_straight_up()
        {
            var host = Play("d_yeet:1");
            // 35% of the push stays sideways, its whole strength goes up.
            Near(new Vector3(0f, B.magnitude, 12f * 0.35f), Push(host.Me, () => Swing(host.Other, host.Me)));
        }

        [Fact]
        public void Evasion_dodges_some_hits_with_one_roll_for_each_impact()
        {
            var host = Play();
            Own("p_evasion", 3);
            int dodged = 0;
            for (int i = 0; i < 30; i++)
            {
                bool club = Push(host.Me, () => Swing(host.Other, host.Me)) == Vector3.zero;
                bool ball = Push(host.Me, () => Ball(host.Other, host.Me)) == Vector3.zero;
                Assert.Equal(club, ball);
                if (club) dodged++;
                StandIn.Frames(15);
            }
            Assert.InRange(dodged, 1, 29);
        }

        [Fact]
        public void Rocket_Jump_launches_me_off_my_own_back_blast_while_another_players_blast_still_pushes()
        {
            var host = Play();
            Own("d_rocketjump");
            Near(new Vector3(9f, 13f, 0f), Push(host.Me, () => host.Me.AsHittable.HitWithRocketLauncherBackBlast(Vector3.right, host.Me.Inventory)));
            Assert.True(Host.Logged("Rocket Jump!"));
            Near(new Vector3(12f, 5f, 0f) * 0.6f, Push(host.Me, () => host.Me.AsHittable.HitWithRocketLauncherBackBlast(Vector3.right, host.Other.Inventory)));
            Assert.False(host.Me.Movement.IsKnockedOutOrRecovering);
        }

        // The engine tells the player of the cart that ran into him.
        static void RunOver(PlayerInfo p, GolfCartInfo cart)
        {
            cart.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 8f;
            typeof(PlayerMovement).GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(p.Movement, new object[] { new Collision(cart.GetComponent<BoxCollider>(), Vector3.forward * 8f) });
        }

        [Fact]
        public void Bumper_Car_and_a_shielded_Force_Field_Bumper_send_run_over_players_farther_but_not_the_carts_owner()
        {
            var host = Play("g_bumper:1");
            PlayerInfo me = host.Me;
            var cart = GolfCartInfo.ServerSpawn(new Vector3(4f, 1f, 6f), Quaternion.identity, host.Other);
            Vector3 plain = B * 0.8f; // 8 m/s is a full-strength hit, less the game's 20% for vehicles
            Near(plain * 3f, Push(me, () => RunOver(me, cart)));
            Assert.True(me.Movement.IsKnockedOut);
            Publish(host, "g_ram:1");
            Near(plain, Push(me, () => RunOver(me, cart)));
            host.Other.LocalPlayerActivateElectromagnetShield(default);
            Near(plain * 1.5f, Push(me, () => RunOver(me, cart)));
            // My own cart, running loose after I stepped out, gets none of my Bumper Car.
            Own("g_bumper");
            var mine = GolfCartInfo.ServerSpawn(new Vector3(-4f, 1f, 6f), Quaternion.identity, me);
            me.ExitGolfCart();
            Near(plain, Push(me, () => RunOver(me, mine)));
        }

        // A knockout hit a little before the window ends is blocked (and shows it); one after it lands.
        static void BlockedFor(Host host, float seconds, int blockedBefore, bool thenLand)
        {
            PlayerMovement m = host.Me.Movement;
            StandIn.Seconds(seconds - 0.15f);
            Swing(host.Other, host.Me);
            Assert.False(m.IsKnockedOut);
            Assert.Equal(blockedBefore + 1, m.KnockoutBlockedEffectCount);
            StandIn.Seconds(0.3f);
            if (!thenLand) return;
            Swing(host.Other, host.Me);
            Assert.True(m.IsKnockedOut);
            Assert.True(Recover(host.Me));
        }

        [Fact]
        public void Getaway_Driver_Green_Tea_and_Fortified_Shield_open_windows_without_knockouts()
        {
            var host = Play();
            PlayerInfo me = host.Me;
            Own("g_getaway"); Own("z_greentea"); Own("a_fortified");
            GolfCartInfo.ServerSpawn(new Vector3(0f, 1f, 6f), Quaternion.identity, me);
            me.ExitGolfCart();
            BlockedFor(host, 4f, 0, true);                 // leaving a cart: 4s
            me.Movement.InformDrankCoffee();
            BlockedFor(host, 2f, 1, false);                // Green Tea: 2s per Coffee
            me.LocalPlayerActivateElectromagnetShield(default);
            StandIn.Frame();
            me.LocalPlayerCancelElectromagnetShield(false);
            StandIn.Frame();
            BlockedFor(host, 2f, 2, true);                 // Fortified Shield: 1 + 1s after the shield ends
        }

        [Fact]
        public void Untouchable_blocks_one_item_knockout_every_20s_on_a_good_lie_and_Lightning_Rod_turns_lightning_into_speed()
        {
            var host = Play();
            PlayerMovement m = host.Me.Movement;
            Own("z_untouchable");
            host.Me.AsGolfer.OwnBall.transform.position = new Vector3(0f, 0.2f, 30f);
            Assert.True(Host.RunUntil(() => Focus.BallLiesWell, 3f));
            Item(host.Other, host.Me, ItemType.Railgun);
            Assert.False(m.IsKnockedOut);
            Assert.Equal(1, m.KnockoutBlockedEffectCount);
            Item(host.Other, host.Me, ItemType.Railgun);
            Assert.True(m.IsKnockedOut);
            Assert.True(Recover(host.Me));
            Own("s_rod");
            Item(host.Other, host.Me, ItemType.Thunderstorm);
            Assert.False(m.IsKnockedOut);
            Assert.Equal(3f, m.SpeedBoostRemainingTime, 2);
            Assert.Equal(1, m.KnockoutBlockedEffectCount);
        }
    }
}
