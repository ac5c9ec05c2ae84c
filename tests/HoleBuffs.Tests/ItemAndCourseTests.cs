/*
 * Checks item boxes, item durations, card effects on the course, ground paint, Focus and scoring.
 * Quiet disables every card in the pool, so only the cards a test adds with Pick are in play.
 * StartAs starts a Classes course with one class and answers the opening pick by pressing 1 until
 * the match runs. Use equips an item the way the use button does. Results are read from the
 * inventory, movement, lobby and member data, terrain layers, and log lines counted by Count. Time
 * moves through StandIn frames and seconds, or through Host.RunUntil, so the expected durations
 * are measured in game time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HoleBuffs;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace HoleBuffs.Tests
{
    // Item boxes, items, course effects, ground paint, Focus, scoring.
    public class ItemAndCourseTests
    {
        // Every card out of the offers, so no random pick gets in the way.
        static Host Quiet(int holes = 3, GameMode mode = GameMode.Regular, Action<RuleSet> more = null) =>
            new Host(holes, rules: r => { r.Mode = mode; r.Disabled = new HashSet<string>(Buffs.Pool.Select(b => b.Id)); more?.Invoke(r); });

        // A one-class course, the class joined at the intro pick.
        static Host StartAs(string cls)
        {
            // One class only, so the class added below is the one that is joined.
            var host = Quiet(mode: GameMode.Classes, more: r => r.ClassCount = 1);
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => Plugin.AnyPickOpen));
            // The class is added before the pick is answered. Digit1 is pressed on every step
            // while a pick is open, until the match is Ongoing.
            Buffs.AddClass(cls);
            Assert.True(Host.RunUntil(() => { if (Plugin.AnyPickOpen) InputDriver.Press(Key.Digit1); return CourseManager.MatchState == MatchState.Ongoing; }));
            return host;
        }

        /// <summary>
        /// Adds one level of each card.
        /// </summary>
        static void Pick(params string[] ids) { foreach (var id in ids) Buffs.Add(Buffs.Get(id)); }

        /// <summary>
        /// −1 when the bag has no such item.
        /// </summary>
        static int SlotOf(PlayerInventory inv, ItemType item) => inv.slots.ToList().FindIndex(s => s.itemType == item);

        // Puts the item in the bag and uses it as the use button does.
        static void Use(PlayerInfo p, ItemType item)
        {
            var inv = p.Inventory;
            // The item is added only if it is missing, and a full bag fails the assert.
            if (SlotOf(inv, item) < 0) Assert.True(inv.ServerTryAddItem(item, 1));
            inv.EquippedItemIndex = SlotOf(inv, item);
            // Spring Boots are used by jumping; every other item goes through TryUseItem.
            Assert.True(item == ItemType.SpringBoots ? p.Movement.TryTriggerJump() : inv.TryUseItem());
        }

        static void Swing(PlayerGolfer g, int chargeFrames)
        {
            // Aim, then charge for the given number of frames, then release; each step must
            // succeed.
            g.StartAimingSwing();
            Assert.True(g.TryStartChargingSwing());
            StandIn.Frames(chargeFrames);
            Assert.True(g.ReleaseSwing());
        }

        /// <summary>
        /// Respawning the ball at the main hole's position is how the tests hole out.
        /// </summary>
        static void HoleOut(PlayerInfo p) => p.AsGolfer.OwnBall.Respawn(GolfHoleManager.MainHole.transform.position);

        static void PlayOn(int holeIndex)
        {
            // Waits for both the new hole index and the Ongoing state, so the hole-start effects
            // have already run when this returns.
            CourseManager.StandInFinishHole();
            Assert.True(Host.RunUntil(() => CourseManager.CurrentHoleCourseIndex == holeIndex && CourseManager.MatchState == MatchState.Ongoing));
        }

        static string Published(Host host, ulong member, string key) => host.Lobby.Value.GetMemberData(new Friend(member), key) ?? "";
        static string LobbyData(Host host, string key) => host.Lobby.Value.GetData(key) ?? "";
        /// <summary>
        /// Counts matching lines over the whole log, so lines from earlier in the same test count
        /// too.
        /// </summary>
        static int Count(string text) => BepInEx.Logging.Logger.Lines.Count(l => l.Contains(text));
        static TerrainLayer Layer(Vector3 at) => TerrainManager.GetDominantGlobalLayerAtPoint(at);

        // ---- Item boxes and lucky items ----

        [Fact]
        public void Item_box_gives_an_item_from_your_classes_odds()
        {
            var host = Quiet(mode: GameMode.Classes);
            host.StartAndPlayFirstHole();
            // Classes mode with the default rules gives exactly one class here.
            var cls = Buffs.GetClass(Assert.Single(Buffs.MyClasses));
            var box = Object.FindObjectOfType<ItemSpawner>();
            host.Me.Movement.Teleport(box.transform.position + Vector3.up * 0.5f, Quaternion.identity, false);
            Assert.True(Host.RunUntil(() => host.Me.Inventory.slots[0].itemType != ItemType.None, 2f));
            ItemType got = host.Me.Inventory.slots[0].itemType;
            // The item is a starting item, or the class's common or uncommon item.
            Assert.Contains(got, Buffs.StartingItems.Concat(new[] { cls.CommonItem, cls.UncommonItem }));
            Assert.True(Host.Logged($"Item box: Me ({cls.Name}) got {ItemOdds.Pretty(got)}."));
        }

        [Fact]
        public void Box_odds_share_what_class_items_leave_and_apply_the_config_multipliers()
        {
            var host = Quiet(mode: GameMode.Classes);
            // Two classes each take 10 + 5 = 15 of the 100.
            var r = new RuleSet { ClassCount = 2, CommonItemPct = 10, UncommonItemPct = 5 };
            var zen = ItemOdds.TableFor(new[] { "zen" }, r).ToDictionary(t => t.Item1, t => t.Item2);
            // (100 - 2 x 15) / 4 a starter; the default multipliers make the Airhorn 25% likelier.
            Assert.All(Buffs.StartingItems, s => Assert.Equal(17.5f, zen[s]));
            // 12.5 is the 10 for a common item, raised by the default multiplier for the Airhorn.
            Assert.Equal(12.5f, zen[ItemType.Airhorn]);
            Assert.Equal(5f, zen[ItemType.FreezeBomb]);
            // A class item two classes share adds up (Phantom's uncommon, Gadgeteer's common).
            Assert.Equal(15f, Assert.Single(ItemOdds.TableFor(new[] { "phantom", "appetite" }, r), t => t.Item1 == ItemType.ElephantGun).Item2);
            // Class items that take more than 95 leave each starter 5 / 4.
            Assert.Equal(1.25f, ItemOdds.TableFor(new[] { "zen" }, new RuleSet { ClassCount = 3, CommonItemPct = 30, UncommonItemPct = 30 })[0].Item2);

            // A multiplier of 2 replaces the default one. A multiplier of 0 drops the item from
            // the table, and an entry without "=" is skipped.
            host.Plugin.Config.Bind("ItemBoxes", "WeightMultipliersV13", "", "").Value = "Airhorn=2, FreezeBomb=0, bogus";
            zen = ItemOdds.TableFor(new[] { "zen" }, r).ToDictionary(t => t.Item1, t => t.Item2);
            // Worked: 10 × 2 = 20.
            Assert.Equal(20f, zen[ItemType.Airhorn]);
            Assert.False(zen.ContainsKey(ItemType.FreezeBomb));
        }

        [Fact]
        public void Host_rules_and_ordnance_depot_override_the_box_draw_and_a_cart_race_overrides_them()
        {
            var host = Quiet(5);
            host.StartAndPlayFirstHole();
            Pick("d_depot");
            var settings = GameManager.ItemSpawnerSettings;
            // The game's 14 items come alike; the depot adds a Rocket or Landmine 40% of the time.
            var draws = Enumerable.Range(0, 600).Select(_ => settings.GetRandomItemFor(host.Me)).ToList();
            // Worked: 0.4 + 0.6 × 2/14 ≈ 0.49, so the share of 600 draws must fall between 0.40
            // and 0.58.
            Assert.InRange(draws.Count(d => d == ItemType.Rocket || d == ItemType.Landmine) / 600.0, 0.40, 0.58);

            host.Plugin.Config.Bind("ItemBoxes", "AheadOfBallSpringBootsOnly", false, "").Value = true;
            host.Me.Movement.Teleport(new Vector3(0f, 1f, 60f), Quaternion.identity, false);
            StandIn.Frames(2);
            Assert.All(Enumerable.Range(0, 30), _ => Assert.Equal(ItemType.SpringBoots, settings.GetRandomItemFor(host.Me)));

            Minigames.Launch(MiniGame.CartRace);
            Assert.True(Host.RunUntil(() => Minigames.HostCartRace && CourseManager.MatchState == MatchState.Ongoing, 60f));
            // In a cart race every draw is a Golf Cart, overriding the Spring Boots rule.
            Assert.All(Enumerable.Range(0, 20), _ => Assert.Equal(ItemType.GolfCart, settings.GetRandomItemFor(host.Me)));
        }

        [Fact]
        public void Sleight_of_hand_hands_back_a_third_of_item_uses_and_showdown_every_pistol_use()
        {
            var host = Quiet();
            // The Showdown bonus round needs a hole by that name in the course list.
            GameManager.AllCourses.allHoles.Add(HoleData.StandInCreate("Showdown", "Showdown", 3));   // the arena's hole
            host.StartAndPlayFirstHole();
            for (int i = 0; i < 20; i++) { Use(host.Me, ItemType.Coffee); StandIn.Frames(2); }
            // With no card, 20 uses keep nothing.
            Assert.Equal(0, Count("Lucky!"));

            Pick("p_sleight");
            for (int i = 0; i < 150; i++) { Use(host.Me, ItemType.Coffee); StandIn.Frames(2); }
            // 35% of 150 is 52.5; a refunded use is used again.
            Assert.InRange(Count("Lucky! Me kept a use of Coffee."), 30, 80);

            // Cards are off in a bonus round, but Showdown keeps every pistol use on its own.
            Minigames.Launch(MiniGame.Showdown);   // cards are off in a bonus round
            Assert.True(Host.RunUntil(() => Minigames.HostUnlimitedPistol && CourseManager.MatchState == MatchState.Ongoing, 60f));
            StandIn.Seconds(1f);
            for (int i = 0; i < 5; i++) { Use(host.Me, ItemType.Pistol); StandIn.Frames(3); }
            // The coffee lines above name Coffee, so they are not counted here.
            Assert.Equal(5, Count("Lucky! Me kept a use of Pistol."));
        }

        // ---- Items and legendary items ----

        [Fact]
        public void Gong_lets_the_airhorn_reach_25_percent_farther_and_boosts_you()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            Pick("z_gong");
            // He stands 11.5 m away.
            host.Other.Movement.Teleport(host.Me.transform.position + new Vector3(11.5f, 0f, 0f), Quaternion.identity, false);
            host.Me.Inventory.ServerTryAddItem(ItemType.Airhorn, 1);
            // Three frames let the airhorn pick him up as a target before it is used.
            StandIn.Frames(3);
            Assert.Contains(host.Other, host.Me.Inventory.AirhornTargets);
            Use(host.Me, ItemType.Airhorn);
            StandIn.Frames(3);
            // 11.5 m is past the horn's 10 m but inside 12.5 m.
            Assert.True(host.Other.Movement.Velocity.x > 1f);
            // The boost has just begun, so between 1.8 and 2 s are left.
            Assert.InRange(host.Me.Movement.SpeedBoostRemainingTime, 1.8f, 2f);
        }

        [Fact]
        public void Duration_transpilers_stretch_shields_storms_and_freezes_by_the_owners_cards()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            Pick("s_capacitor", "s_forecast", "z_deepfreeze");
            // He is sent 60 m away so that the storm and the freeze do not reach him early.
            host.Other.Movement.Teleport(new Vector3(60f, 0.5f, 0f), Quaternion.identity, false);
            Use(host.Me, ItemType.Shield);
            Use(host.Me, ItemType.Thunderstorm);
            float start = Time.time, stormEnd = 0f, shieldEnd = 0f;
            int strikes = 0;
            var storm = Object.FindObjectOfType<Thunderstorm>();
            // Keeps the last time the storm still existed and the shield was still up, and the
            // storm's strike count, until both are gone.
            Host.RunUntil(() =>
            {
                if (storm != null) { strikes = storm.Strikes; stormEnd = Time.time; }
                if (host.Me.IsElectromagnetShieldActive) shieldEnd = Time.time;
                return storm == null && !host.Me.IsElectromagnetShieldActive;
            }, 30f);
            Assert.InRange(shieldEnd - start, 19.4f, 19.6f);              // 15 s x 1.3
            // Worked: 10 s × 1.25 = 12.5 s.
            Assert.InRange(stormEnd - start, 12.4f, 12.6f);               // a third of 30 s, x 1.25
            Assert.True(strikes >= 20, "strikes " + strikes);             // 2 a second more than 1 in 1.5-4 s

            // He is placed 6 m in front of me, in the freeze bomb's path.
            host.Other.Movement.Teleport(host.Me.transform.position + host.Me.transform.forward * 6f, Quaternion.identity, false);
            StandIn.Frames(3);
            Use(host.Me, ItemType.FreezeBomb);
            Assert.True(Host.RunUntil(() => host.Other.Movement.MoveSpeed == 0f, 3f));
            start = Time.time;
            Assert.True(Host.RunUntil(() => host.Other.Movement.MoveSpeed > 0f, 10f));
            // Worked: 4 s × 1.25 = 5 s from frozen to moving again.
            Assert.InRange(Time.time - start, 4.9f, 5.1f);                // 4 s x 1.25
        }

        [Fact]
        public void Legendaries_pay_out_on_the_host_and_safety_net_saves_one_penalty_a_hole()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            var inv = host.Me.Inventory;
            // Empties every slot, so each card below starts from an empty bag.
            void Empty() { for (int i = 0; i < inv.slots.Count; i++) inv.RemoveItemAt(i, false, false); }

            Pick("a_belt");   // Gadget Belt: every 3rd item used gives a new one
            for (int i = 0; i < 3; i++)
            {
                // Every use is a Coffee used straight away, so the second slot stays empty until
                // the third use.
                Assert.Equal(ItemType.None, inv.slots[1].itemType);
                Use(host.Me, ItemType.Coffee);
                StandIn.Seconds(0.6f);
            }
            // After the third use, exactly one new item is in the bag.
            Assert.Equal(1, inv.slots.Count(s => s.itemType != ItemType.None));

            Empty();
            Pick("d_quota");  // Kaboom Quota: a knockout you cause: 3 Landmines or a Rocket
            Assert.True(host.Other.Movement.TryKnockOut(KnockoutType.PowershotHit, host.Me));
            Assert.Contains((inv.slots[0].itemType, inv.slots[0].remainingUses), new[] { (ItemType.Landmine, 3), (ItemType.Rocket, 1) });

            Empty();
            Pick("a_lunchbox");  // Supply Drop: using a shield fills your empty slots
            Use(host.Me, ItemType.Shield);
            // Supply Drop fills every slot within 2 s, and none of the new items is a Shield.
            Assert.True(Host.RunUntil(() => inv.slots.All(s => s.itemType != ItemType.None), 2f));
            Assert.DoesNotContain(inv.slots, s => s.itemType == ItemType.Shield);
            Assert.True(Host.Logged("Packed Lunch: Me got"));

            Pick("a_safetynet");   // Safety Net: once a hole, no penalty stroke for out of bounds
            var ball = host.Me.AsGolfer.OwnBall;
            // The ball is dropped below the course twice.
            for (int i = 0; i < 2; i++) { ball.transform.position = new Vector3(0f, -40f, 5f); StandIn.Frames(3); }
            Assert.True(ball.transform.position.y > 0f);
            // Safety Net saves only the first drop, so the second costs a stroke and the count is
            // 1.
            Assert.Equal(1, CourseManager.GetLocalPlayerState().matchStrokes);
            Assert.Equal(1, Count("Safety Net for Me."));
        }

        [Fact]
        public void Rapid_deployment_makes_the_next_box_give_two_items()
        {
            var host = StartAs("zen");
            Pick("a_cleanplate");
            // The test waits 11 s for the box to come back.
            var box = Object.FindObjectOfType<ItemSpawner>().transform.position;
            var inv = host.Me.Inventory;
            host.Me.Movement.Teleport(box + Vector3.up * 0.5f, Quaternion.identity, false);
            Assert.True(Host.RunUntil(() => inv.slots[0].itemType != ItemType.None, 2f));
            // Stepping 6 m off the box lets the same box be entered again later.
            host.Me.Movement.Teleport(box + new Vector3(6f, 0.5f, 0f), Quaternion.identity, false);
            StandIn.Seconds(0.5f);
            Use(host.Me, inv.slots[0].itemType);
            StandIn.Seconds(11f);   // the box comes back
            for (int i = 0; i < inv.slots.Count; i++) inv.RemoveItemAt(i, false, false);
            host.Me.Movement.Teleport(box + Vector3.up * 0.5f, Quaternion.identity, false);
            // The second slot filling shows that the box gave two items.
            Assert.True(Host.RunUntil(() => inv.slots[1].itemType != ItemType.None, 2f));
            Assert.True(Host.Logged("Extra item for Me:"));
        }

        // ---- Course effects ----

        [Fact]
        public void Afterglow_gives_a_speed_boost_when_your_shield_ends()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            Pick("z_afterglow");
            Use(host.Me, ItemType.Shield);
            // At 14.5 s the shield is still up and there is no boost yet.
            StandIn.Seconds(14.5f);
            Assert.Equal(0f, host.Me.Movement.SpeedBoostRemainingTime);
            Assert.True(Host.RunUntil(() => !host.Me.IsElectromagnetShieldActive, 1f));
            StandIn.Frames(1);
            // Worked: 2 + 1 s at one level, which is a little under 3 s one frame after the shield
            // ends.
            Assert.InRange(host.Me.Movement.SpeedBoostRemainingTime, 2.9f, 3f);   // 2 + 1 s at one level
        }

        [Fact]
        public void Shield_end_and_zen_timers_protect_and_hide_you()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            Pick("a_fortified", "p_cloak", "p_escape", "z_peace");
            Use(host.Me, ItemType.Shield);
            Assert.True(Host.RunUntil(() => !host.Me.IsElectromagnetShieldActive, 16f));
            StandIn.Frames(1);
            // Fortified Shield: no knockout for 1 + 1 s; Cloaking Field: 2 s invisible.
            Assert.False(host.Me.Movement.TryKnockOut(KnockoutType.Railgun, host.Other));
            Assert.True(host.Me.IsSmokeBombInvisibilityActive);
            StandIn.Seconds(2.1f);
            Assert.False(host.Me.IsSmokeBombInvisibilityActive);

            // Escape Artist: getting up after a knockout leaves you invisible for 2 s.
            Assert.True(host.Me.Movement.TryKnockOut(KnockoutType.Railgun, host.Other));
            Assert.True(Host.RunUntil(() => host.Me.IsSmokeBombInvisibilityActive, 6f));
            Assert.False(host.Me.Movement.IsKnockedOutOrRecovering);
            StandIn.Seconds(2.1f);
            Assert.False(host.Me.IsSmokeBombInvisibilityActive);

            // Inner Peace: on the green, a 6 s shield every 10 s.
            host.Me.Movement.Teleport(GolfHoleManager.MainHole.transform.position + new Vector3(2f, 1f, 0f), Quaternion.identity, false);
            Assert.True(Host.RunUntil(() => host.Me.IsElectromagnetShieldActive, 1f));
            StandIn.Seconds(6.1f);
            Assert.False(host.Me.IsElectromagnetShieldActive);
            // The next shield comes within 4 s of the last ending, on a 10 s cycle.
            Assert.True(Host.RunUntil(() => host.Me.IsElectromagnetShieldActive, 4f));
        }

        [Fact]
        public void Host_hole_starts_give_gadget_kits_and_eye_of_the_storm_targets_the_leader_never_you()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            // Gadget kits come at each hole start, and so does Eye of the Storm.
            Pick("a_breakfast", "s_eye");
            HoleOut(host.Me);
            StandIn.Frames(3);
            PlayOn(1);
            // Hole index 1, the second hole, starts with one Coffee in the first slot and nothing
            // else.
            Assert.Equal(new[] { ItemType.Coffee, ItemType.None, ItemType.None }, host.Me.Inventory.slots.Select(s => s.itemType));
            StandIn.Seconds(19f);
            // No storm before 19 s; by 20.5 s it has formed.
            Assert.Empty(Object.FindObjectsOfType<Thunderstorm>());
            StandIn.Seconds(1.5f);
            // You lead, so the storm forms over the runner-up.
            Assert.True(Host.Logged("Eye of the Storm: Me summons a storm over Other"));
            StandIn.Seconds(20f);
            // Twenty more seconds bring no second storm on this hole.
            Assert.Equal(1, Count("Eye of the Storm:"));
            // Index 2 is the third hole, which adds a Flash Camera. The Coffee from the hole
            // before is still there, so there are two.
            PlayOn(2);   // every third hole also a Flash Camera
            Assert.Equal(2, host.Me.Inventory.slots.Count(s => s.itemType == ItemType.Coffee));
            Assert.Contains(host.Me.Inventory.slots, s => s.itemType == ItemType.FlashCamera);
        }

        [Fact]
        public void Hot_streak_powers_the_tee_shot_and_sand_in_the_shoes_slows_you_near_their_ball()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            Pick("z_onaroll");
            // Holes out at once on a par 3, putting me under par.
            HoleOut(host.Me);    // a hole in one on a par 3
            StandIn.Frames(3);
            PlayOn(1);
            var g = host.Me.AsGolfer;
            Swing(g, 30);
            // +10% tee shot power for one hole under par.
            Assert.Equal(40f * g.SwingNormalizedCharge * 1.1f, g.OwnBall.Rigidbody.linearVelocity.magnitude, 3);

            // His Sand in the Shoes is published as his card string.
            host.Lobby.Value.StandInSetMemberData(Host.OtherId, "holebuffs", "z_sand:1");
            StandIn.Seconds(0.6f);
            // Worked: 6 × 0.8 = 4.8 while within 10 m of his ball.
            Assert.Equal(4.8f, host.Me.Movement.MoveSpeed, 3);   // 20% slower within 10 m of their ball
            // 12 m off his ball, the speed goes back to 6.
            host.Me.Movement.Teleport(host.Other.AsGolfer.OwnBall.transform.position + new Vector3(12f, 1f, 0f), Quaternion.identity, false);
            StandIn.Seconds(0.6f);
            Assert.Equal(6f, host.Me.Movement.MoveSpeed, 3);
        }

        // ---- Ground paint ----

        [Fact]
        public void Groundskeeper_turns_the_ground_where_your_ball_lands_into_fairway_for_the_hole()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            Pick("z_groundskeeper");
            // A 38 m disc of rough around z 40 covers both the landing spot and the spot 15 m
            // beside it.
            Object.FindObjectOfType<TerrainManager>().StandInPaint(new Vector3(0f, 0f, 40f), 38f, TerrainLayer.Rough);
            var ball = host.Me.AsGolfer.OwnBall;
            Swing(host.Me.AsGolfer, 30);
            StandIn.Frames(5);
            Assert.True(Host.RunUntil(() => ball.IsStationary, 20f));
            // The paint is applied a moment after the ball stops.
            StandIn.Seconds(0.3f);
            Vector3 at = ball.transform.position;
            Assert.Equal(TerrainLayer.Fairway, Layer(at));
            Assert.Equal(TerrainLayer.Rough, Layer(at + new Vector3(15f, 0f, 0f)));
            // hb_paint is my list of discs, separated by ';'.
            Assert.True(Published(host, Host.MeId, "hb_paint").Split(';').Length >= 2);
            Assert.Contains(Object.FindObjectsOfType<MeshRenderer>(), r => r.name == "HoleBuffs fairway patch");

            // The next hole starts clean (the ball's drop onto the new tee may paint again).
            PlayOn(1);
            // At most one disc remains, and no HoleBuffs renderer stays past z 5.
            Assert.True(Published(host, Host.MeId, "hb_paint").Split(';').Length <= 1);
            Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("HoleBuffs") && r.transform.position.z > 5f);
        }

        [Fact]
        public void Freeze_bomb_ice_beats_fairway_paint_others_paint_is_shared_and_paint_is_capped()
        {
            var host = Quiet();
            host.StartAndPlayFirstHole();
            var terrain = Object.FindObjectOfType<TerrainManager>();
            terrain.StandInPaint(new Vector3(0f, 0f, 60f), 30f, TerrainLayer.Rough);
            Vector3 oob = host.Me.transform.position + host.Me.transform.forward * 9f;
            // A 1 m disc of out-of-bounds tiles 9 m ahead of me, which fairway paint must not
            // cover.
            terrain.StandInPaint(oob, 1f, TerrainLayer.OutOfBoundsTiles);
            Use(host.Me, ItemType.FreezeBomb);
            Assert.True(Host.RunUntil(() => LobbyData(host, "hb_ice") != "", 3f));
            Vector3 ice = host.Me.transform.position + host.Me.transform.forward * 6f;
            // Fairway added on the ice does not replace it.
            GroundPaint.AddFairway(ice, GroundPaint.LandRadius);
            Assert.Equal(TerrainLayer.IceTiles, Layer(ice));
            Assert.Equal(TerrainLayer.OutOfBoundsTiles, Layer(oob));

            // Another player's discs come from their member data.
            host.Lobby.Value.StandInSetMemberData(Host.OtherId, "hb_paint", "0.0,0.0,60.0,6.0");
            StandIn.Seconds(0.3f);
            // 2 m off the disc's centre is inside its 6 m radius; 8 m off is outside it.
            Assert.Equal(TerrainLayer.Fairway, Layer(new Vector3(2f, 0f, 60f)));
            Assert.Equal(TerrainLayer.Rough, Layer(new Vector3(8f, 0f, 60f)));

            // A disc mostly inside one shown adds nothing; past 12 the oldest go.
            GroundPaint.AddFairway(new Vector3(1f, 0f, 60f), 4f);
            // The disc at (1, 0, 60) with radius 4 lies mostly inside his 6 m disc, so only the
            // disc added on the ice remains mine.
            Assert.Single(Published(host, Host.MeId, "hb_paint").Split(';'));
            for (int i = 0; i < 14; i++) GroundPaint.AddFairway(new Vector3(100f + 20f * i, 0f, 0f), 4f);
            var mine = Published(host, Host.MeId, "hb_paint").Split(';');
            Assert.Equal(12, mine.Length);
            // Worked: 1 + 14 = 15 discs, and the 3 oldest go: the ice disc, x 100 and x 120. That
            // leaves x 140 first.
            Assert.StartsWith("140.0,", mine[0]);

            PlayOn(1);
            // The ice entry is cleared when the next hole starts.
            Assert.Equal("", LobbyData(host, "hb_ice"));
        }

        // ---- Classes and Focus ----

        [Fact]
        public void Storm_marks_rivals_near_your_landing_and_their_lightning_knockback_doubles()
        {
            var host = StartAs("storm");
            // A strike 1 m along −x from him, by me, with a normal use id.
            void Strike() => ThunderstormManager.ServerCreateLightningStrike(host.Other.transform.position - Vector3.right, null, host.Me.Inventory,
                new ItemUseId(Host.MeId, 7, ItemType.Thunderstorm, false));
            host.Other.Movement.Teleport(new Vector3(12f, 0.5f, 12f), Quaternion.identity, false);
            StandIn.Frames(3);
            Strike();
            float unmarked = host.Other.Movement.Velocity.x;
            // Unmarked lightning pushes him along +x, which is the baseline for the doubled push.
            Assert.True(unmarked > 1f);

            var ball = host.Me.AsGolfer.OwnBall;
            host.Other.Movement.Teleport(ball.transform.position + new Vector3(3f, 0.6f, 2f), Quaternion.identity, false);
            // A flat swing, so the ball rolls and stops close to him.
            host.Me.AsGolfer.SwingPitch = 0f;
            Swing(host.Me.AsGolfer, 12);
            StandIn.Frames(5);
            Assert.True(Host.RunUntil(() => ball.IsStationary, 10f));
            StandIn.Frames(2);
            // My card string lists the mark as "mk" plus his id.
            Assert.Contains("mk" + Host.OtherId + ":1", Published(host, Host.MeId, "holebuffs"));
            Strike();
            // Marked, the same strike pushes him exactly twice as hard along x.
            Assert.Equal(2f * unmarked, host.Other.Movement.Velocity.x, 3);
        }

        [Fact]
        public void Focus_tracks_lie_tempo_charges_and_hits_while_focus_itself_stays_off()
        {
            var host = StartAs("storm");
            Pick("g_laptime", "s_thunderclap");
            var g = host.Me.AsGolfer;
            var ball = g.OwnBall;
            g.SwingPitch = 0f;
            // A flat 24-frame swing that stops on the fairway.
            Swing(g, 24);
            StandIn.Frames(5);
            Assert.True(Host.RunUntil(() => ball.IsStationary, 10f));
            StandIn.Frames(2);
            Assert.Equal(Lie.Fairway, Focus.BallLie);
            // The status shows the tempo in seconds, my one mark and the Thunderclap charges out
            // of 3.
            Assert.Matches(@"^Tempo \d+s  ·  Marked 1  ·  Charges 0/3$", Focus.Status());

            // On tempo, a perfect full swing: the 3 s Lap Time boost and a Thunderclap charge.
            host.Me.Movement.Teleport(ball.transform.position - host.Me.transform.forward * 0.8f + Vector3.up * 0.4f, host.Me.transform.rotation, false);
            StandIn.Frames(3);
            g.SwingPitch = 35f;
            // A 72-frame charge at 35° pitch gives the perfect full swing.
            Swing(g, 72);
            Assert.InRange(host.Me.Movement.SpeedBoostRemainingTime, 2.9f, 3f);
            Assert.Equal("Marked 1  ·  Charges 1/3", Focus.Status());   // the tempo is used up

            // A hit on you is tallied for its dealer to read.
            host.Me.AsHittable.HitWithItem(ItemType.Pistol, new ItemUseId(Host.OtherId, 3, ItemType.Pistol, false), Vector3.zero, Vector3.forward,
                Vector3.zero, 5f, host.Other.Inventory, false, true, false, 0d, 0UL);
            string mine = Published(host, Host.MeId, "holebuffs");
            // The tally is an "hb" entry keyed by his id in my card string.
            Assert.Contains("hb" + Host.OtherId + ":1", mine);
            Assert.Contains("fx_charge:1", mine);
            Assert.DoesNotContain("fx_focus", mine);
            // Focus itself stays off: no fx_focus entry and level 0.
            Assert.Equal(0, Focus.Level);
        }

        // ---- Scoring ----

        [Fact]
        public void First_place_points_go_to_the_holes_winner_and_scale_the_rest_every_hole()
        {
            var host = Quiet(more: r => r.FirstPlacePoints = 10);
            host.StartAndPlayFirstHole();
            HoleOut(host.Me);
            StandIn.Frames(3);
            HoleOut(host.Other);
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.HoleResults, 2f));
            int Score(ulong id) => CourseManager.PlayerStates.First(s => s.playerGuid == id).courseScore;
            Assert.Equal(10, Score(Host.MeId));
            // Worked: 3 × 10 / 5 = 6.
            Assert.Equal(6, Score(Host.OtherId));   // the game's 3 for second, x 10 / 5
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.Ongoing, 30f));
            HoleOut(host.Other);
            StandIn.Frames(3);
            HoleOut(host.Me);
            Assert.True(Host.RunUntil(() => CourseManager.MatchState == MatchState.HoleResults, 2f));
            // On the second hole the order is reversed, so each player has 10 + 6 = 16.
            Assert.Equal(16, Score(Host.MeId));
            Assert.Equal(16, Score(Host.OtherId));
        }
    }
}
