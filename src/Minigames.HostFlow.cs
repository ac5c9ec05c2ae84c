/*
 * Runs the host side of a HoleBuffs bonus round: it sets aside the persistent course data while
 * the round runs, chooses the hole a minigame is played on, records whether the current hole has
 * water, and drives the round tick by tick. HostTick advances through shared static state
 * (hostItemsGiven, hostOngoingAt, hostWinner, hostEnding) as the match state moves from entering
 * the level to ongoing. Along the way it hands out items, publishes the round's geometry and
 * results as lobby keys, and finally starts the next hole. SaveCourseData has to come before
 * RestoreCourseData, because a restore does nothing unless a save is pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace HoleBuffs
{
    public static partial class Minigames
    {
        /// <summary>
        /// Copies every persistent course table into a new collection, cloning each inventory
        /// array. It then empties only the live inventory table, so the round starts with empty
        /// bags. Player states, streaks, dominations and team states stay live while the round runs
        /// and are overwritten on restore.
        /// </summary>
        static void SaveCourseData() { savedStates = new List<CourseManager.PlayerState>(ServerPersistentCourseData.playerStates); savedInventories = ServerPersistentCourseData.playerInventories.ToDictionary(kv => kv.Key, kv => kv.Value == null ? null : (InventorySlot[])kv.Value.Clone()); savedStreaks = new Dictionary<CourseManager.PlayerPair, CourseManager.KnockoutStreak>(ServerPersistentCourseData.playerKnockoutStreaks); savedDominations = new HashSet<CourseManager.PlayerPair>(ServerPersistentCourseData.playerDominations); savedTeams = new Dictionary<Team, CourseManager.TeamState>(ServerPersistentCourseData.teamStates); ServerPersistentCourseData.playerInventories.Clear(); }
        static void RestoreCourseData()
        {
            // savedStates serves as the "save pending" marker. It is nulled at the end, so a
            // second restore in a row is a no-op. The other saved fields are left set but are only
            // read behind this check.
            if (savedStates == null) return;
            ServerPersistentCourseData.playerStates.Clear(); ServerPersistentCourseData.playerStates.AddRange(savedStates);
            // The saved inventory arrays are put back as they are, not copied again.
            ServerPersistentCourseData.playerInventories.Clear(); foreach (var kv in savedInventories) ServerPersistentCourseData.playerInventories[kv.Key] = kv.Value;
            ServerPersistentCourseData.playerKnockoutStreaks.Clear(); foreach (var kv in savedStreaks) ServerPersistentCourseData.playerKnockoutStreaks[kv.Key] = kv.Value;
            ServerPersistentCourseData.playerDominations.Clear(); foreach (var p in savedDominations) ServerPersistentCourseData.playerDominations.Add(p);
            ServerPersistentCourseData.teamStates.Clear(); foreach (var kv in savedTeams) ServerPersistentCourseData.teamStates[kv.Key] = kv.Value;
            savedStates = null;
        }

        // ── map helpers ─────────────────────────────────────────────────
        static IEnumerable<HoleData> AllHoles()
        {
            // Prefers the flat allHoles list and walks the per-course lists only when that list is
            // null or empty. Null entries are skipped in both cases.
            var ac = GameManager.AllCourses;
            if (ac == null) yield break;
            if (ac.allHoles != null && ac.allHoles.Count > 0) { foreach (var h in ac.allHoles) if (h != null) yield return h; yield break; }
            if (ac.Courses == null) yield break;
            foreach (var c in ac.Courses)
                if (c != null && c.Holes != null)
                    foreach (var h in c.Holes)
                        if (h != null) yield return h;
        }
        /// <summary>
        /// Collects the scene names of the current course's holes. Any exception ends the scan and
        /// returns whatever was gathered so far, possibly an empty set.
        /// </summary>
        static HashSet<string> CourseScenes()
        {
            var s = new HashSet<string>();
            try { var course = GameManager.CurrentCourse; if (course != null && course.Holes != null)
                foreach (var h in course.Holes) { var n = h != null ? SceneName(h) : null; if (!string.IsNullOrEmpty(n)) s.Add(n); } } catch { }
            return s;
        }
        /// <summary>
        /// Builds the candidate holes for each game. Par 3 is used for the aiming and dodging
        /// games, the fixed named holes for Frogger and the Showdown family, and either the
        /// configured hole or any par 3 for Sumo. Coin Rush and Cart Race return straight from
        /// their own Pick chains, so the warning below is never logged for them. Any other game
        /// gets null.
        /// </summary>
        static HoleData PickHole(MiniGame g, System.Random rng, string nextScene, bool forced = false)
        {
            // If the active scene can't be read, here stays empty, which excludes nothing because
            // Pick already drops holes with empty scene names.
            string here = ""; try { here = SceneManager.GetActiveScene().name; } catch { }
            List<HoleData> candidates;
            switch (g)
            {
                case MiniGame.ClosestToPin: candidates = AllHoles().Where(h => h.Par == 3).ToList(); break;
                case MiniGame.LightningDodge: case MiniGame.TargetPractice: candidates = AllHoles().Where(h => h.Par == 3).ToList(); break;
                case MiniGame.CoinRush:
                {
                    var longHoles = AllHoles().Where(h => h.Par >= 4).ToList();
                    var wet = NameSet(waterHoles.Value);
                    // If no unused par-4+ hole is listed as wet, any remaining par-4+ hole is
                    // taken instead.
                    return Pick(longHoles.Where(h => wet.Contains(SceneName(h))).ToList(), rng, here, nextScene, true, forced) ?? Pick(longHoles, rng, here, nextScene, true, forced);   // (first preference: a hole with water — the lake is where the coins are)
                }
                case MiniGame.CartRace:
                {
                    var wide = AllHoles().Where(h => h.Par == 5).ToList();
                    var wet = NameSet(waterHoles.Value);
                    var dry = NameSet(dryHoles.Value);
                    // The second choice includes holes that were never scanned, since they are in
                    // neither list. If every par-5 hole left is listed wet, the result is null.
                    return Pick(wide.Where(h => dry.Contains(SceneName(h))).ToList(), rng, here, nextScene, true, forced) ?? Pick(wide.Where(h => !wet.Contains(SceneName(h))).ToList(), rng, here, nextScene, true, forced);   // prefer a 5-par checked dry; else any 5-par without water
                }
                case MiniGame.Frogger: candidates = AllHoles().Where(h => NameMatches(h, FroggerHole)).ToList(); break;
                case MiniGame.Showdown: case MiniGame.BumperCarts: candidates = AllHoles().Where(h => NameMatches(h, ShowdownHole)).ToList(); break;
                case MiniGame.Sumo:
                    candidates = string.IsNullOrWhiteSpace(sumoHole.Value)
                        ? AllHoles().Where(h => h.Par == 3).ToList()
                        : AllHoles().Where(h => NameMatches(h, sumoHole.Value)).ToList();
                    break;
                default: return null;
            }
            // Only these games log their pick. Sumo logs only when no hole is configured.
            bool randomHole = g == MiniGame.ClosestToPin || g == MiniGame.CartRace || g == MiniGame.CoinRush || g == MiniGame.LightningDodge || g == MiniGame.TargetPractice || (g == MiniGame.Sumo && string.IsNullOrWhiteSpace(sumoHole.Value));   // these pick among many holes → log the pick
            // Forcing skips only the used-this-season filter. The current and next scenes are
            // still excluded.
            bool forcedHole = g == MiniGame.Showdown || g == MiniGame.BumperCarts;   // …while Showdown-family ones have only one hole and may always reuse it
            var pick = Pick(candidates, rng, here, nextScene, randomHole, forced || forcedHole);   // holes not played this season, unless forced
            if (pick == null) Plugin.Log.LogWarning("[HoleBuffs] " + Title(g) + ": no hole left that hasn't been used (or is the one just played / next).");
            return pick;
        }

        /// <summary>Picks one hole of a candidate set for a bonus round: never one built on the hole that was just played or is up next, and unless <paramref name="forced"/> none already played this season. With <paramref name="randomHole"/> the pick is logged. Returns null when nothing is left.</summary>
        static HoleData Pick(List<HoleData> list, System.Random rng, string here, string nextScene, bool randomHole, bool forced)
        {
            // Keeps the first hole per scene name and drops holes without one. For example, holes
            // with scenes A, A, B become A, B.
            list = list.GroupBy(SceneName).Select(x => x.First()).Where(h => !string.IsNullOrEmpty(SceneName(h))).ToList();   // (in case the deck has duplicates)
            var filtered = list.Where(h => SceneName(h) != here && SceneName(h) != nextScene).ToList();   // never the same site twice in a row
            if (!forced) filtered = filtered.Where(h => !usedScenes.Contains(SceneName(h))).ToList();
            if (filtered.Count == 0) return null;
            // Uniform draw from the filtered list using the caller's rng, so the same seed and
            // list give the same hole.
            var pick = filtered[rng.Next(filtered.Count)];
            if (randomHole) Plugin.Log.LogInfo($"[HoleBuffs] Bonus round hole: {DisplayName(pick)} (picked at random from {filtered.Count}).");
            return pick;
        }
        /// <summary>
        /// Builds a case-insensitive set from a comma list, trimming entries and dropping blanks.
        /// For example, " Lake1, ,lake1 " yields one entry.
        /// </summary>
        static HashSet<string> NameSet(string csv) => new HashSet<string>((csv ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);

        /// <summary>Works out whether the hole being played has water (a water hazard, or the water level of the out-of-bounds volume below the stretch between tee and pin) and remembers it in the water/dry hole lists.</summary>
        static void ScanForWater()
        {
            string here;
            try { here = SceneManager.GetActiveScene().name; } catch { return; }
            // Each scene is checked once, and never while the host is inside a minigame.
            if (string.IsNullOrEmpty(here) || here == scannedScene || hostInMinigame) return;
            var pin = PinPosition(); var tee = TeePosition();
            if (pin == null || tee == null) return;
            // scannedScene is set only after the pin and tee were found, so a hole whose markers
            // aren't ready yet is retried on a later call.
            scannedScene = here;
            bool water = false;
            try
            {
                // (1) any secondary hazard of the water type → water
                var t = AccessTools.TypeByName("SecondaryOutOfBoundsHazard");
                // Any single secondary hazard whose Type prints as "Water" is enough.
                if (t != null) foreach (var h in UnityEngine.Object.FindObjectsOfType(t)) { var ty = AccessTools.Property(t, "Type")?.GetValue(h); if (ty != null && ty.ToString() == "Water") { water = true; break; } }
                // (2) the primary (out-of-bounds) volume is water → cast down from above the stretch between the pin and the tee and look for that water level
                var main = AccessTools.TypeByName("MainOutOfBoundsHazard");
                if (!water && main != null)
                {
                    // Both accessors are invoked with a null target, so they are read as static
                    // properties of the main hazard type.
                    var ty = AccessTools.Method(main, "get_Type")?.Invoke(null, null);
                    var ht = AccessTools.Method(main, "get_Height")?.Invoke(null, null);
                    if (ty != null && ty.ToString() == "Water" && ht is float waterLevel)
                    {
                        // Samples a grid of 21 points along tee to pin (i/20 from 0 to 1) times 5
                        // side offsets of -24, -12, 0, 12 and 24 m, which is 105 rays. If tee and
                        // pin share x and z, the direction is zero and every sample lands on the
                        // tee.
                        var t0 = tee.Value; var p0 = pin.Value;
                        var along = p0 - t0; along.y = 0f;
                        var side = Vector3.Cross(Vector3.up, along.normalized);
                        for (int i = 0; i <= 20 && !water; i++)
                        for (int k = -2; k <= 2 && !water; k++)
                        {
                            var at = t0 + along * (i / 20f) + side * (k * 12f);
                            // Each ray starts 150 m above the higher of tee and pin and reaches
                            // 400 m down through all layers, ignoring triggers. Ground found below
                            // the water level plus 0.3 m counts as water.
                            if (Physics.Raycast(new Vector3(at.x, Mathf.Max(t0.y, p0.y) + 150f, at.z), Vector3.down, out var hit, 400f, ~0, QueryTriggerInteraction.Ignore) && hit.point.y < waterLevel + 0.3f) water = true;
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Water check failed: " + e.Message); return; }   // don't call it dry (and skip a race) just because the check failed
            // The check result is merged into the two config lists.
            var wet = NameSet(waterHoles.Value); var dry = NameSet(dryHoles.Value);
            // For water, the non-short-circuit | makes sure the hole is both added to wet and
            // removed from dry. For dry, a hole already listed wet stays wet and is not added to
            // dry. The config strings are rewritten, sorted, only when a set changed.
            if (water ? wet.Add(here) | dry.Remove(here) : !wet.Contains(here) && dry.Add(here))
            { waterHoles.Value = string.Join(", ", wet.OrderBy(x => x)); dryHoles.Value = string.Join(", ", dry.OrderBy(x => x)); }
            Plugin.Log.LogInfo("[HoleBuffs] Water check for " + here + ": " + (water ? "water (the cart race will skip it)" : "dry") + ".");
        }
        /// <summary>
        /// Lowercases and keeps only letters and digits, so "Hole 7-B" becomes "hole7b".
        /// </summary>
        static string Norm(string s) { return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()); }
        /// <summary>
        /// A hole matches if its display name equals the wanted name after normalising, or if its
        /// scene name contains it.
        /// </summary>
        static bool NameMatches(HoleData h, string name) { var want = Norm(name); return Norm(DisplayName(h)) == want || Norm(SceneName(h)).Contains(want); }
        // ── HoleData accessors via reflection (compile-safe against name variants) ─
        public static string SceneName(HoleData h)
        {
            // Reads HoleData.Scene and then its Name by reflection. It returns null if either is
            // missing or anything throws.
            try { var scene = AccessTools.Property(typeof(HoleData), "Scene")?.GetValue(h); var p = scene?.GetType().GetProperty("Name"); return p?.GetValue(scene) as string; } catch { return null; }
        }
        public static string DisplayName(HoleData h)
        {
            // Calls the parameterless GetLocalizedString on LocalizedName. Any failure or
            // non-string result gives "".
            try { var ln = AccessTools.Property(typeof(HoleData), "LocalizedName")?.GetValue(h); var m = ln?.GetType().GetMethod("GetLocalizedString", Type.EmptyTypes); return (m?.Invoke(ln, null)) as string ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Runs once per host tick in four stages. Items and layout are set up when the level is
        /// entered, participants are captured once the round is ongoing, per-game hazards run every
        /// tick, and elimination and winner checks are throttled to every 0.5 s. A failure to read
        /// the match state skips the whole tick.
        /// </summary>
        private static void HostTick()
        {
            MatchState state;
            try { state = CourseManager.MatchState; } catch { return; }
            // After items are handed out, carts and pistols are topped up on every tick while the
            // hole is loading or being played.
            if ((hostGame == MiniGame.CartRace || hostGame == MiniGame.CoinRush) && hostItemsGiven && (state == MatchState.EnteringLevel || state == MatchState.Ongoing)) HostKeepCarts();
            if (hostGame == MiniGame.Showdown && hostItemsGiven && (state == MatchState.EnteringLevel || state == MatchState.Ongoing)) HostKeepPistols();

            if (!hostItemsGiven)
            {
                if (state == MatchState.EnteringLevel || state == MatchState.Ongoing)
                {
                    // The flag is set before handing out, so a failed add is logged and not
                    // retried on later ticks.
                    hostItemsGiven = true;
                    // everyone gets the tool for this round. PlayerInventory.ServerTryAddItem is what the
                    // game uses to put an item in the bag (it syncs to the owner): a Minigolf Cart for the
                    // cart games, a pistol + a bullet for the Showdown.
                    foreach (var p in Fx.Players())
                    {
                        var inv = p.Inventory; if (inv == null) continue;
                        try
                        {
                            if (hostGame == MiniGame.CartRace || hostGame == MiniGame.BumperCarts || hostGame == MiniGame.CoinRush) inv.ServerTryAddItem(ItemType.GolfCart, 1);
                            if (hostGame == MiniGame.Showdown) { inv.ServerTryAddItem(ItemType.Pistol, 1); inv.ServerTryAddItem(ItemType.Bullet, 1); }
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Minigame items: " + e.Message); }
                    }
                    // the disc fight: the ring sits above the pin, sized by the distance to the tee (or the host), facing the tee
                    if (UsesRing(hostGame) && Fx.Me != null) { var pin = PinPosition(); if (pin != null) { var tee0 = TeePosition() ?? Fx.Pos(Fx.Me);
                        // The outer radius is half of Flat(pin - tee), at least 10. A result of 60
                        // gives 30, and 12 gives 10.
                        float outer = Mathf.Max(10f, Flat(pin.Value - tee0) / 2f);
                        // The yaw points from the pin toward the tee, with Atan2(x, z) turned into
                        // degrees. It falls back to 0 when the tee is nearly straight above the
                        // pin.
                        var c0 = pin.Value + Vector3.up * RingHeight; var toTee = tee0 - pin.Value; toTee.y = 0f; float yaw = toTee.sqrMagnitude > 0.01f ? Mathf.Atan2(toTee.x, toTee.z) * Mathf.Rad2Deg : 0f;
                        float variant = arenaTiers.Value ? 1f : 0f;
                        float scale = hostGame == MiniGame.BumperCarts ? BumperArenaScale : 1f;
                        // Invariant culture keeps '.' as the decimal mark, since fields are
                        // separated by commas. Bumper Carts halves both radii, and the scale
                        // itself is sent as the last field.
                        SetLobby(KeyRing, string.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00},{3:0.00},{4:0.00},{5:0.0},{6:0.00},{7:0.00}", c0.x, c0.y, c0.z, outer * LowerOuterScale * scale, outer * RingInnerFraction * scale, yaw, variant, scale));
                        // These radii are logged without the scale factor.
                        Plugin.Log.LogInfo($"[HoleBuffs] Showdown ring: center ({c0.x:0.0}, {c0.y:0.0}, {c0.z:0.0}), outer radius {outer * LowerOuterScale:0.0}m, inner {outer * RingInnerFraction:0.0}m.");
                    } }
                    // Ring games publish no spawn point. For the others, HostSpawn may also return
                    // null, in which case no spawn key is sent.
                    var spawn = UsesRing(hostGame) ? null : HostSpawn();
                    // The last field is the spawn spread. For Sumo it is min(radius × 0.55, 7): a
                    // radius of 10 gives 5.5 and a radius of 20 gives 7. Every other game uses
                    // 2.5.
                    if (spawn != null) SetLobby(KeySpawn, FormattableString.Invariant($"{spawn.Value.x:0.0},{spawn.Value.y:0.0},{spawn.Value.z:0.0},{(hostGame == MiniGame.Sumo ? Mathf.Min(sumoRadius.Value * 0.55f, 7f) : 2.5f):0.0}"));
                    // The Sumo arena is centred on the spawn point, or on the host when there is
                    // none.
                    if (hostGame == MiniGame.Sumo && Fx.Me != null) { var c0 = spawn ?? Fx.Pos(Fx.Me); SetLobby(KeyArena, FormattableString.Invariant($"{c0.x:0.0},{c0.y:0.0},{c0.z:0.0},{sumoRadius.Value:0.0}")); }
                }
            }

            // once the round is ongoing, snapshot who's playing right now
            if (state == MatchState.Ongoing && hostOngoingAt < 0f)
            {
                // hostOngoingAt below zero means "not started yet". Setting it makes this block
                // run once per round.
                hostOngoingAt = Time.time;
                hostPlayers.Clear();
                // Only players present at this moment take part. Anyone joining later is never
                // checked for elimination below.
                foreach (var p in Fx.Players()) if (p.PlayerId != null && !Spectating(p)) hostPlayers.Add(p.PlayerId.Guid);   // spectators sit this round out
                var me0 = Fx.Me; var pin0 = PinPosition();
                if (hostGame == MiniGame.CartRace && me0 != null && pin0 != null)
                {
                    // The seed mixes the course seed with hostAfterHole, so a given course and
                    // hole always produce the same checkpoint layout.
                    var cps = ScatteredCheckpoints(Fx.Pos(me0), pin0.Value, CartCheckpoints, new System.Random(Settings.CourseSeed() ^ hostAfterHole), 35f, true);
                    SetLobby(KeyCheckpoints, string.Join(";", cps.Select(v => FormattableString.Invariant($"{v.x:0.0},{v.y:0.0},{v.z:0.0}"))));
                    Plugin.Log.LogInfo($"[HoleBuffs] Cart race: {cps.Count} checkpoints.");
                }
                if (hostGame == MiniGame.CoinRush && me0 != null && pin0 != null)
                {
                    // The extra XOR constant gives coins a different layout from the race
                    // checkpoints for the same course and hole.
                    var cps = ScatteredCheckpoints(Fx.Pos(me0), pin0.Value, CoinCount, new System.Random(Settings.CourseSeed() ^ hostAfterHole ^ 0x5EED), 14f, false);
                    SetLobby(KeyCheckpoints, string.Join(";", cps.Select(v => FormattableString.Invariant($"{v.x:0.0},{v.y:0.0},{v.z:0.0}"))));
                    // Clears the coin ownership and timing tables from any earlier round and
                    // publishes an empty coin list.
                    coinOwner.Clear(); coinTime.Clear(); dropSeen.Clear(); SetLobby(KeyCoins, "");
                    Plugin.Log.LogInfo($"[HoleBuffs] Coin Rush: {cps.Count} coins.");
                }
                if (hostGame == MiniGame.LightningDodge && me0 != null)
                { var t = Fx.Pos(me0); SetLobby(KeyArena, FormattableString.Invariant($"{t.x:0.0},{t.y:0.0},{t.z:0.0},{DodgeRadius:0.0}")); nextStrikeAt = Time.time + 3f; }
                if (hostGame == MiniGame.TargetPractice) { tpHostRound = 0; tpFinished = false; HostTargetRound(1); }
                if (hostGame == MiniGame.Frogger && me0 != null)
                {
                    var sc = HostSpawn() ?? Fx.Pos(me0);
                    SetLobby(KeyStart, FormattableString.Invariant($"{sc.x:0.0},{sc.y:0.0},{sc.z:0.0},{StartZoneRadius.Value:0.0},{StartZoneSeconds.Value:0.0}"));
                    SetLobby(KeyZone, froggerZone.Value ?? "");
                }
            }

            // Runs on every tick, including before the round is ongoing.
            HostResolvePending();   // delayed eliminations
            if (hostOngoingAt >= 0f && hostWinner == 0UL)
            {
                if (hostGame == MiniGame.LightningDodge) HostLightning();
                if (hostGame == MiniGame.CoinRush) HostCoins();
                if (hostGame == MiniGame.TargetPractice) HostTarget();
            }

            // host: run HoleBuffs-owned rounds (Frogger, arena, Lightning Dodge, Coin Rush, Target Practice, and the racing and disc rounds), then run the winner flow
            if (hostOngoingAt < 0f || Time.time < nextHostCheck) return;
            nextHostCheck = Time.time + 0.5f;
            if (hostGame == MiniGame.Frogger || hostGame == MiniGame.Sumo || hostGame == MiniGame.LightningDodge || UsesRing(hostGame))
            {
                foreach (var guid in hostPlayers)
                {
                    if (hostOut.Contains(guid)) continue;
                    // A player counts as out when their member key carries the current round
                    // number. Players already out are skipped, so each one is eliminated once.
                    if (Member(guid, MKeyOut) == round) HostEliminate(guid, EliminationReason.Territory);   // self-elimination (Frogger/Sumo/Showdown/Bumper/Lightning)
                }
            }
            if (hostWinner == 0UL)
            {
                // The flag tells DecideWinner whether the time limit has passed. If there is still
                // no winner 5 s after the limit, the round ends with nobody.
                ulong w = DecideWinner(Time.time - hostOngoingAt > Limit);
                if (w != 0UL)
                {
                    hostWinner = w; hostWinnerAt = Time.time;
                    var wp = Fx.ByGuid(w);
                    SetLobby(KeyWin, $"{round}|{w}|{(wp != null ? wp.PlayerId.PlayerNameNoRichText : "?")}");
                    Plugin.Log.LogInfo("[HoleBuffs] " + Title(hostGame) + " winner: " + (wp != null ? wp.PlayerId.PlayerNameNoRichText : w.ToString()));
                }
                else if (Time.time - hostOngoingAt > Limit + 5f)
                {
                    // The value 1 acts as the "nobody" winner, which ReadyToLeave accepts at once.
                    // The back-dated time makes any elapsed-time check pass as well.
                    hostWinner = 1UL; hostWinnerAt = Time.time - 999f;   // sentinel: nobody — move on immediately
                    SetLobby(KeyWin, $"{round}|0|nobody");
                }
            }
            else if (!hostEnding && ReadyToLeave)
            {
                // hostEnding makes this branch run once. Outside a lobby test, the next hole is
                // started only when the state isn't EnteringLevel.
                hostEnding = true;
                if (testFromLobby) { EndTestRun(); }
                else if (state != MatchState.EnteringLevel) StartNextHole();
            }
        }

        /// <summary>
        /// Gives the time limit for the current game. With timeLimit set to 90, Coin Rush gets 75,
        /// Target Practice 120, Closest to Pin and Lightning Dodge min(DodgeSeconds, 90), and the
        /// rest 90.
        /// </summary>
        static float Limit => hostGame == MiniGame.ClosestToPin ? Mathf.Min(DodgeSeconds, timeLimit.Value) : hostGame == MiniGame.CoinRush ? Mathf.Min(75f, timeLimit.Value) : hostGame == MiniGame.LightningDodge ? Mathf.Min(DodgeSeconds, timeLimit.Value) : hostGame == MiniGame.TargetPractice ? Mathf.Max(120f, timeLimit.Value) : timeLimit.Value;
        /// <summary>
        /// True once a winner exists and any of these holds: the winner is the nobody value 1, the
        /// winner has marked this round done, PickTime + 8 s have passed, or the winner can no
        /// longer be found.
        /// </summary>
        public static bool ReadyToLeave => hostWinner != 0UL && (hostWinner == 1UL || Member(hostWinner, MKeyDone) == round || Time.time - hostWinnerAt > Settings.Active.PickTime + 8f || Fx.ByGuid(hostWinner) == null);


        /// <summary>
        /// Calls CourseManager.ServerStartNextMatch(false) by reflection on the scene's
        /// CourseManager. It does nothing if either can't be found, and any exception is logged as
        /// an error.
        /// </summary>
        static void StartNextHole()
        {
            try
            {
                var cm = UnityEngine.Object.FindObjectOfType<CourseManager>();
                var startNext = AccessTools.Method(typeof(CourseManager), "ServerStartNextMatch");
                if (cm != null && startNext != null) startNext.Invoke(cm, new object[] { false });   // move on normally
            }
            catch (Exception e) { Plugin.Log.LogError("[HoleBuffs] Couldn't start the next hole after the bonus round: " + e); }
        }
    }
}
