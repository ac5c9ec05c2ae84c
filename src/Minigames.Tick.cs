using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace HoleBuffs
{
    public static partial class Minigames
    {
        // ---- Ground/position helpers ---------------------------------------

        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
        /// <summary>
        /// Errors count as unplayable.
        /// </summary>
        private static bool Playable(Vector3 p)
        {
            try
            {
                var l = TerrainManager.GetDominantGlobalLayerAtPoint(p);
                return l != TerrainLayer.Water && l != TerrainLayer.Quicksand && l != TerrainLayer.Rocks && l != TerrainLayer.TreeCollision;
            }
            catch { return false; }
        }
        private static bool OnFairway(Vector3 p)
        {
            // Only this check snaps to the ground first.
            try { var l = TerrainManager.GetDominantGlobalLayerAtPoint(Ground(p)); return l == TerrainLayer.Fairway || l == TerrainLayer.TeeTiles || l == TerrainLayer.Tee_1; }
            catch { return false; }
        }
        private static bool OnGreen(Vector3 p)
        {
            try { var l = TerrainManager.GetDominantGlobalLayerAtPoint(p); return l == TerrainLayer.Green || l == TerrainLayer.GreenOld || l == TerrainLayer.GreenLush; }
            catch { return false; }
        }

        // The game's own layer setup: ground = GolfCartGroundMask minus FoliageMask, and the
        // water lives in two places - MainOutOfBoundsHazard.Height and SecondaryOutOfBoundsHazard boxes.
        private static void PrepareSpots()
        {
            string sc = ""; try { sc = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }
            // Results are cached per scene name. If the name can't be read, the empty string still
            // acts as a key.
            if (spotScene == sc) return;
            spotScene = sc;
            // Everything is reset before re-reading. If a lookup fails, the mask stays 0 (all
            // layers get used) and there is no water plane.
            spotMask = 0; waterY = float.NegativeInfinity; waterBoxes.Clear();
            try
            {
                var ls = GameManager.LayerSettings;
                spotMask = ls.GolfCartGroundMask.value & ~ls.FoliageMask.value;
            }
            catch { }
            try
            {
                var hazT = AccessTools.TypeByName("MainOutOfBoundsHazard");
                if (hazT != null) AccessTools.Method(hazT, "get_Type")?.Invoke(null, null);   // touches Instance
                var height = hazT != null ? AccessTools.Method(hazT, "get_Height")?.Invoke(null, null) : null;
                if (height is float wy) waterY = wy;
                var secT = AccessTools.TypeByName("SecondaryOutOfBoundsHazard");
                if (secT != null)
                {
                    foreach (var o in UnityEngine.Object.FindObjectsOfType(secT))
                    {
                        if (!(o is Component c)) continue;
                        // The true argument also collects colliders on inactive children.
                        foreach (var col in c.GetComponentsInChildren<UnityEngine.Collider>(true)) waterBoxes.Add(col.bounds);
                    }
                }
            }
            catch { }
        }
        // True if p is over water: below the water surface, or inside a hazard box (grown by a metre for edge shots).
        private static bool InHazard(Vector3 g)
        {
            // Anything within 0.4 m above the water height also counts as water.
            if (g.y < waterY + 0.4f) return true;
            // Bounds is a struct, so expanding the copy leaves the stored box unchanged. A point
            // half a metre above is checked too.
            foreach (var b in waterBoxes) { var e = b; e.Expand(1f); if (e.Contains(g) || e.Contains(g + Vector3.up * 0.5f)) return true; }
            return false;
        }

        // A spot a ball can sit on: a walkable up-facing surface, nothing overhead, and not water.
        private static bool GoodSpot(Vector3 p, out Vector3 g)
        {
            PrepareSpots();
            g = p;
            // The ray starts 200 m above p and runs 600 m, so it finds ground up to 400 m below p.
            if (!Physics.Raycast(new Vector3(p.x, p.y + 200f, p.z), Vector3.down, out var h, 600f, spotMask != 0 ? spotMask : ~0, QueryTriggerInteraction.Ignore)) return false;
            g = h.point;
            // A normal.y of 0.8 is about 36.9 degrees from flat.
            if (h.normal.y < 0.8f) return false;                                  // a lip / slope
            // Any collider within 6 m overhead rejects the spot, whatever its layer.
            if (Physics.Raycast(g + Vector3.up * 0.3f, Vector3.up, 6f, ~0, QueryTriggerInteraction.Ignore)) return false;
            return Playable(g) && !InHazard(g);
        }

        // Could a ball roll or fly from a to b? Walk the straight line in short steps and
        // demand an unbroken ground path: each step must snap down onto the ground
        // (max 2 m of height change - no cliffs, walls or ledges) and stay off water and
        // unplayable terrain.
        private static bool Reachable(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a; d.y = 0f;
            // Steps are at most 3 m long; for example, 10 m gives 4 steps of 2.5 m. The endpoint b
            // is checked, but a is not.
            int steps = Mathf.Max(1, Mathf.CeilToInt(d.magnitude / 3f));
            float y = a.y;
            for (int i = 1; i <= steps; i++)
            {
                var p = a + d * ((float)i / steps);
                // The cast starts above the higher endpoint, so uphill steps aren't missed.
                if (!Physics.Raycast(new Vector3(p.x, Mathf.Max(a.y, b.y) + 200f, p.z), Vector3.down, out var h, 800f, spotMask != 0 ? spotMask : ~0, QueryTriggerInteraction.Ignore)) return false;
                var g = h.point;
                if (InHazard(g) || !Playable(g)) return false;
                // The height change is measured from the previous step, not from a, so a gentle
                // long climb passes.
                if (Mathf.Abs(g.y - y) > 2f) return false;
                y = g.y;
            }
            return true;
        }

        private static Vector3 Ground(Vector3 p)
        {
            // This cast uses all layers, foliage included. On a miss, p comes back unchanged.
            if (Physics.Raycast(new Vector3(p.x, p.y + 200f, p.z), Vector3.down, out var h, 600f, ~0, QueryTriggerInteraction.Ignore)) return h.point;
            return p;
        }

        private static Vector3? PinPosition()
        {
            try { var h = GolfHoleManager.MainHole; return h != null ? (Vector3?)h.transform.position : null; }
            catch { return null; }
        }
        // The item-box boost: 1.3x for 4 s, rate-limited (a box respawns every half a second or so).
        public static float CartBoostMult => active && game == MiniGame.CartRace && Time.time < boostUntil ? 1.3f : 1f;
        // Fires when YOUR char just entered an item box (only you get it).
        // Rate-limited so a box respawning doesn't stack it.
        public static void OnItemBoxPickup()
        {
            if (!active || game != MiniGame.CartRace) return;
            // Pickups less than 1 s apart are ignored.
            if (Time.time - lastBoostAt < 1f) return;
            lastBoostAt = Time.time;
            // A new pickup restarts the 4 s window rather than adding to it.
            boostUntil = Time.time + CartBoostSeconds;
            Toast($"Item box: +{CartBoostPct}% speed for {CartBoostSeconds:0}s!", false);
        }
        // ---- The loop ------------------------------------------------------

        public static void Tick()
        {
            HandlePositionTool();
            HandleLauncherKeys();
            // Unscaled time keeps the refresh going when timeScale changes.
            if (Time.unscaledTime >= nextRefresh) Refresh();

            // Only the host scans, only between minigames, and every 2 s.
            if (Settings.IsHost && !active && Time.unscaledTime >= nextWaterScan)
            {
                nextWaterScan = Time.unscaledTime + 2f;
                try { if (CourseManager.MatchState == MatchState.Ongoing) ScanForWater(); } catch { }
            }

            if (!active) return;

            if (Settings.IsHost && hostInMinigame)
            {
                // Host errors are logged and swallowed so the client part below still runs.
                try { HostTick(); }
                catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Minigame (host): " + e.Message); }
            }
            PlayerInfo me = Fx.Me;
            if (me == null) return;

            // == Client side from here on (everyone runs this, host included).
            MatchState state; try { state = CourseManager.MatchState; } catch { return; }
            // A negative ongoingAt means the match hasn't started. Every rule check below waits
            // for it.
            if (state == MatchState.Ongoing && ongoingAt < 0f) ongoingAt = Time.time;   // a fresh (re)match
            EnsureVisuals();
            TrySpawnTeleport(me, state);

            var pos = Fx.Pos(me);
            switch (game)
            {
                case MiniGame.ClosestToPin:
                    if (shotTaken && !reported && me.AsGolfer != null && me.AsGolfer.IsMatchResolved) Report(0);
                    break;

                case MiniGame.CartRace:
                    // A marked course of checkpoints, then touch the green to finish.
                    if (ongoingAt >= 0f && !finished)
                    {
                        var cps = Checkpoints();
                        // The i == checkpoint condition limits the test to the current target, so
                        // checkpoints count only in order. The loop goes on in the same frame only
                        // if checkpoint has moved to the next index.
                        for (int i = checkpoint; i < cps.Count && i == checkpoint; i++)
                        {
                            if (collected.Contains(i)) continue;
                            var d = cps[i] - pos; d.y = 0f;
                            if (d.magnitude <= CheckpointRadius && Mathf.Abs(cps[i].y - pos.y) < 10f)
                            {
                                collected.Add(i);
                                // The count of collected indices is taken, not i + 1, so a
                                // repeated index can't push the counter past what was really
                                // collected.
                                checkpoint = collected.Count;
                                // This is Mirror's network time, so the stamp can be compared
                                // between machines, unlike the Time.time values used for the local
                                // timers.
                                lastCpTime = NetworkTime.time;
                                Toast(checkpoint < cps.Count ? $"Checkpoint {checkpoint}! Next: {checkpoint + 1}" : "All checkpoints! Now touch the green!", false);
                                PublishRace();
                                RecolorCheckpoints();
                            }
                        }
                        // All checkpoints hit and now on the green? Done.
                        if (cps.Count > 0 && checkpoint >= cps.Count && OnGreen(pos))
                        {
                            finished = true; lastCpTime = NetworkTime.time;
                            Toast("Finished!", false);
                            PublishRace();
                        }
                    }
                    break;

                case MiniGame.Showdown:
                case MiniGame.BumperCarts:   // same ring logic
                    // Falling more than 3 m below the ring centre for over 0.5 s counts as out.
                    // Coming back up resets the timer.
                    if (ongoingAt >= 0f && !isOut && TryRing(out var rc, out _, out _))
                    {
                        if (pos.y < rc.y - 3f)
                        {
                            if (outsideSince < 0f) outsideSince = Time.time;
                            if (Time.time - outsideSince > 0.5f) GoOut("fell off the ring");
                        }
                        else outsideSince = -1f;
                    }
                    break;

                case MiniGame.Sumo:
                    // Knock the OTHER cart out of the ring.
                    if (ongoingAt >= 0f && !isOut && TryArena(out var ac, out var ar))
                    {
                        var o = pos - ac; o.y = 0f;
                        if (o.magnitude > ar)
                        {
                            if (outsideSince < 0f) outsideSince = Time.time;
                            if (Time.time - outsideSince > 0.5f) GoOut("out of the ring");
                        }
                        else outsideSince = -1f;
                    }
                    break;

                case MiniGame.CoinRush:
                    if (ongoingAt >= 0f) TickCoins(me, pos);
                    break;

                case MiniGame.LightningDodge:
                    if (ongoingAt >= 0f && !isOut && TryArena(out var sc, out var sr))
                    {
                        var sd = pos - sc; sd.y = 0f;
                        // There is 1 m of slack beyond the storm radius.
                        if (sd.magnitude > sr + 1f)
                        {
                            if (outsideSince < 0f) outsideSince = Time.time;
                            if (Time.time - outsideSince > 0.5f) GoOut("left the storm circle");
                        }
                        else outsideSince = -1f;
                    }
                    break;

                case MiniGame.TargetPractice:
                    // A hole in one ends the whole round; its flat bonus replaces that shot's points.
                    TickTargetRound();
                    // tpHoled allows only one hole-in-one bonus per round.
                    if (tpShots > 0 && !tpHoled && me.AsGolfer != null && me.AsGolfer.IsMatchResolved)
                    {
                        if (tpScored) tpPoints -= tpLastPts;   // a holed shot's shot score is replaced by the HIO bonus, not added to it
                        tpPoints += HoleInOnePoints; tpScored = true; tpDone = true; tpHoled = true;
                        tpScoredRound = tpShotRound;
                        Toast($"HOLE IN ONE! +{HoleInOnePoints}", true);
                        PublishTarget();
                    }
                    break;

                case MiniGame.Frogger:
                    if (ongoingAt >= 0f && !isOut)
                    {
                        // The start area only starts closing after the grace period.
                        if (TryStartZone(out var stc, out var str, out var grace) && Time.time - ongoingAt > grace)
                        {
                            var s = pos - stc; s.y = 0f;
                            if (s.magnitude < str)
                            {
                                if (inStartSince < 0f) inStartSince = Time.time;
                                if (Time.time - inStartSince > 1.5f) GoOut("the start area closed");
                            }
                            else inStartSince = -1f;
                        }
                        var pts = Zone();
                        // With fewer than 3 points there is no polygon, and the play-area check is
                        // off.
                        if (pts.Count >= 3)
                        {
                            if (!InPolygon(pts, pos))
                            {
                                if (outsideSince < 0f) outsideSince = Time.time;
                                if (Time.time - outsideSince > 3f) GoOut("left the play area");
                            }
                            else outsideSince = -1f;
                        }
                    }
                    break;
            }

            // The winner's reward rides the hole they just finished.
            var w = WinData();
            // A winner of 0 means none has been chosen. winnerHandled makes this run once per
            // round.
            if (w.round == round && !winnerHandled && w.winner != 0)
            {
                winnerHandled = true;
                bool mine = me.PlayerId != null && me.PlayerId.Guid == w.winner;
                Toast(mine ? "You win a free card!" : w.winnerName + " wins a free card!", true);
                if (mine) Plugin.GrantFreeOffer(afterHole);
                else donePublished = true;   // the winner writes their own done flag
            }

            // Announce we're finished once no pick is open.
            if (winnerHandled && !donePublished && !Plugin.AnyPickOpen)
            {
                donePublished = true;
                SetMember(MKeyDone, round);
            }
        }

        // ---- Placement (client) --------------------------------------------

        // Drop the avatar on its start spot: spread around the host's ring, or around the
        // host's shared spawn point.
        private static void TrySpawnTeleport(PlayerInfo me, MatchState state)
        {
            if (spawnDone || (state != MatchState.Preround && state != MatchState.Ongoing)) return;
            // Once the match has run past 4 s, the player keeps their current place.
            if (ongoingAt > 0f && Time.time - ongoingAt > 4f) { spawnDone = true; return; }   // too late to take the spot - stay where you are
            if (UsesRing(game))
            {
                // Placement needs both the lobby entry and the built ring.
                if (!TryRing(out var c, out var outer, out var inner, out var yaw12, out var upper) || !ringBuilt) return;   // wait for the host's ring
                spawnDone = true;
                // Sorting by Guid gives every client the same order without messaging, so each one
                // works out its own distinct index. If the player isn't in the list, the index is
                // clamped to 0.
                var all = Fx.Players().Where(p => p.PlayerId != null).Select(p => p.PlayerId.Guid).OrderBy(g => g).ToList();
                int icnt = Math.Max(0, all.IndexOf(me.PlayerId.Guid));
                if (game == MiniGame.BumperCarts && upper > 0f)   // spots on the three landings, one per clock position per round of 3
                {
                    var tl = Layout(outer, inner, upper);
                    // Slots for the tiered arena: clk is the landing, ri the row outward and li
                    // the fan column. For example, icnt 7 gives landing 1, row 0, fan +11; icnt 13
                    // gives landing 1, row 1, fan -11. The slots repeat after 27 players.
                    int clk = icnt % 3, rank = icnt / 3;
                    int ri = rank / 3 % 3, li = rank % 3;
                    float[] fan = { 0f, -11f, 11f };
                    var dirC = ClockDir(yaw12, clk); var bC = Vector3.Cross(Vector3.up, dirC);
                    // The distance out is landingInner plus 7 m, plus 11 m for each row, scaled.
                    var spot = c + dirC * (tl.landingInner + (7f + ri * 11f) * arenaK)
                        + bC * (fan[li] * arenaK) + Vector3.up * (LandingHeight + 0.6f);
                    Teleport(me, spot, c + Vector3.up * (LandingHeight + 0.6f));
                    return;
                }
                // The multiply comes before the integer divide, which spreads N players evenly
                // over RingSpawns slots. The slot is then turned into an angle in sixteenths of a
                // turn.
                float rAng = (all.Count > 0 ? icnt * RingSpawns / all.Count % RingSpawns : 0) * Mathf.PI * 2f / RingSpawns;   // 16 positions around the ring
                // Spawns sit just inside the outer edge, by at most 2 m or a quarter of the ring
                // width. For example, outer 20 and inner 10 give 18; outer 12 and inner 10 give
                // 11.5.
                float rr = outer - Mathf.Min(2f, (outer - inner) * 0.25f);
                var local = new Vector3(Mathf.Cos(rAng), 0f, Mathf.Sin(rAng)) * rr;
                // The spot is raised onto a landing when it falls on one.
                var spot2 = c + local + Vector3.up * (0.6f + LandingTopAt(local, outer, inner, yaw12, upper));
                Teleport(me, spot2, c);
                return;
            }
            var flat = (Lobby(KeySpawn) ?? "").Split(',').Select(x => float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
            // The entry must hold x, y, z and a radius. Any value that fails to parse becomes NaN
            // and rejects it.
            if (flat.Length < 4 || flat.Any(float.IsNaN)) return;   // wait for the host's placement to sync
            spawnDone = true;
            var spot3 = new Vector3(flat[0], flat[1], flat[2]);
            var ids = Fx.Players().Where(p => p.PlayerId != null).Select(p => p.PlayerId.Guid).OrderBy(g => g).ToList();
            int index = Math.Max(0, ids.IndexOf(me.PlayerId.Guid));
            float ang = ids.Count > 0 ? index * Mathf.PI * 2f / ids.Count : 0f;
            // A single player stands on the point itself. The spot is snapped to the ground and
            // lifted 0.3 m.
            var spot4 = Ground(spot3 + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (ids.Count > 1 ? flat[3] : 0f)) + Vector3.up * 0.3f;
            Teleport(me, spot4, null);
        }

        // Put the player controller where it needs to be and turn it toward lookAt (null = keep current facing).
        // Moves the Rigidbody directly.
        private static void Teleport(PlayerInfo me, Vector3 spot, Vector3? lookAt)
        {
            try
            {
                var rb = me.Rigidbody;
                // Reset the whole rigidbody, not just its position, so a stale velocity doesn't carry over.
                if (rb != null) { rb.position = spot; rb.linearVelocity = Vector3.zero; }
                me.transform.position = spot;
                if (me.Movement != null && setVelocity != null) setVelocity.Invoke(me.Movement, new object[] { Vector3.zero });
                if (lookAt != null)
                {
                    var dir = lookAt.Value - spot; dir.y = 0f;
                    // Under 0.1 m of horizontal offset, the current facing is kept.
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        // Atan2(x, z) gives a yaw where 0 means +Z.
                        float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                        var rot = Quaternion.Euler(0f, yaw, 0f);
                        if (rb != null) rb.rotation = rot;
                        me.transform.rotation = rot;
                        // The two yaw writes have separate try blocks, so one failing doesn't stop
                        // the other.
                        try { if (me.Movement != null && setYaw != null) setYaw.Invoke(me.Movement, new object[] { yaw }); } catch { }
                        try { if (me.Movement != null && targetYawField != null) targetYawField.SetValue(me.Movement, yaw); } catch { }
                    }
                }
                Plugin.Log.LogInfo($"[HoleBuffs] Moved to the minigame start spot ({spot.x:0.0}, {spot.y:0.0}, {spot.z:0.0}).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Couldn't move to the start spot: " + e.Message); }
        }

        // The ring's lobby entry: center x,y,z, outer, inner[, yaw12, upper[, arenaK]].
        // yaw12/upper describe the tiered layout (3 landings at clock positions yaw12+120n and an
        // upper ring `upper` high); a 0 upper means a flat ring. arenaK is the host's scale of the
        // shared ring this round.
        private static bool TryRing(out Vector3 center, out float outer, out float inner)
        { return TryRing(out center, out outer, out inner, out _, out _); }
        private static bool TryRing(out Vector3 center, out float outer, out float inner, out float yaw12, out float upper)
        {
            center = Vector3.zero; outer = inner = yaw12 = upper = 0f;
            var p = (Lobby(KeyRing) ?? "").Split(',').Select(x => float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
            // The first five values must all parse.
            if (p.Length < 5 || p.Take(5).Any(float.IsNaN)) return false;
            center = new Vector3(p[0], p[1], p[2]); outer = p[3]; inner = p[4];
            // yaw12 and upper are only taken as a pair.
            if (p.Length >= 7 && !float.IsNaN(p[5]) && !float.IsNaN(p[6])) { yaw12 = p[5]; upper = p[6]; }
            // arenaK is a shared static that every TryRing call overwrites, and it falls back to 1
            // when the eighth value is missing or not above 0.05. LandingSize, LandingHeight,
            // Layout and the tier builders all read it, so call TryRing before using them in a
            // round.
            arenaK = p.Length >= 8 && !float.IsNaN(p[7]) && p[7] > 0.05f ? p[7] : 1f;
            return true;
        }

        // Tier dimensions, all scaled by this round's arenaK.
        private static float LandingSize => BaseLandingSize * arenaK;
        private static float LandingHeight => BaseLandingHeight * arenaK;
        private static float RidgeHeight => BaseRidgeHeight * arenaK;
        private static float UpperRingHeight => BaseUpperRingHeight * arenaK;
        private static float UpRampGap => BaseUpRampGap * arenaK;
        /// <summary>
        /// The two ramps and the gap between them together fill the landing's width exactly.
        /// </summary>
        private static float UpRampWidth => (LandingSize - UpRampGap) / 2f;
        private static TierLayout Layout(float outer, float inner, float upper)
        {
            float ao = outer / LowerOuterScale;   // the ridge (top tier)
            var tl = new TierLayout { upperOuter = ao * 0.5f, upperInner = ao * 0.25f };
            float outerGap = UpRampGap / 2f + UpRampWidth;           // the ramps' outer rail
            float innerGap = UpRampGap / 2f;
            // This is where a line offset innerGap sideways from the clock direction crosses the
            // upper ring's outer circle. For example, a radius of 20 with innerGap 5 gives
            // sqrt(400 - 25) ≈ 19.36.
            tl.rampEnd = Mathf.Sqrt(Mathf.Max(0f, tl.upperOuter * tl.upperOuter - innerGap * innerGap));   // ramps run up to where their inner rail meets the ring
            // This is the same crossing for the ramps' outer rail, pulled 1 m inward and clamped
            // at 0. The gap between padEnd and rampEnd is filled by the lip block.
            tl.padEnd = Mathf.Max(0f, Mathf.Sqrt(Mathf.Max(0f, tl.upperOuter * tl.upperOuter - outerGap * outerGap)) - 1f);
            tl.downEnd = outer - 1f;
            // The down-slope is set to 30 degrees. A LandingHeight of 2 puts the landing 2 / tan
            // 30° ≈ 3.46 m beyond downEnd.
            tl.landingInner = tl.downEnd + LandingHeight / Mathf.Tan(DownRampAngle * Mathf.Deg2Rad);
            tl.upperY = UpperRingHeight;
            return tl;
        }
        // Clock positions yaw12+120n.
        private static Vector3 ClockDir(float yaw12, int k) { float ang = (yaw12 + k * 120f) * Mathf.Deg2Rad; return new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)); }
        private static float LandingTopAt(Vector3 local, float outer, float inner, float yaw12, float upper)
        {
            // An upper of 0 or less means a flat ring with no landings.
            if (upper <= 0f) return 0f;
            var tl = Layout(outer, inner, upper);
            for (int n = 0; n < 3; n++)
            {
                var dir = ClockDir(yaw12, n); var side = Vector3.Cross(Vector3.up, dir);
                float along = Vector3.Dot(local, dir);
                // Each landing footprint gets a 0.5 m tolerance on every side.
                if (Mathf.Abs(Vector3.Dot(local, side)) <= LandingSize / 2f + 0.5f && along >= tl.landingInner - 0.5f && along <= tl.landingInner + LandingSize + 0.5f)
                    return LandingHeight;
            }
            return 0f;
        }

        // Bumper Carts' tiered arena: the ridge, an upper ring, and at each of the three clock
        // positions a landing pad with two up-ramps to the upper ring and a slope down to the floor.
        private static void BuildTiers(Vector3 c, float outer, float inner, float yaw12, float upper, Color col)
        {
            var tl = Layout(outer, inner, upper);
            // The built height always comes from Layout (UpperRingHeight). The lobby's upper value
            // only selects the tiered layout over the flat one.
            upper = tl.upperY;
            BuildRidge(c, outer, inner, new Color(0.5f, 0.55f, 0.66f), 128);
            BuildRing(c + Vector3.up * upper, tl.upperOuter, tl.upperInner, ThinPlate, new Color(0.78f, 0.8f, 0.86f), 128);
            for (int n = 0; n < 3; n++)
            {
                var dir = ClockDir(yaw12, n);
                var side = Vector3.Cross(Vector3.up, dir);
                // The pad.
                float padCentre = (tl.landingInner + tl.landingInner + LandingSize) / 2f;
                Block(c + dir * padCentre + Vector3.up * (LandingHeight - 0.75f), Quaternion.LookRotation(dir),
                    new Vector3(LandingSize, RingThickness, LandingSize), col, true, true);
                // The up-ramps, each with a lip under the upper ring's edge.
                float rampOffset = UpRampGap / 2f + UpRampWidth / 2f;
                // The ramp centres sit gap/2 + width/2 to each side, so their inner rails lie
                // gap/2 off the centre line. Layout's innerGap assumes this.
                foreach (var sign in new[] { -rampOffset, rampOffset })
                {
                    Plate(c + side * sign + dir * tl.landingInner + Vector3.up * LandingHeight, c + side * sign + dir * tl.rampEnd + Vector3.up * upper, UpRampWidth, col, false);
                    float lip = tl.rampEnd - tl.padEnd;
                    // The lip is skipped when it would be 5 cm or shorter. Its top sits level with
                    // the upper ring.
                    if (lip > 0.05f) Block(c + side * sign + dir * ((tl.rampEnd + tl.padEnd) / 2f) + Vector3.up * (upper - 0.15f), Quaternion.LookRotation(dir), new Vector3(UpRampWidth, ThinPlate, lip), col, true, true);
                }
                // The slope from the pad down to the floor.
                Plate(c + dir * tl.landingInner + Vector3.up * LandingHeight, c + dir * tl.downEnd, UpRampGap - 0.4f, col, true);
            }
            Plugin.Log.LogInfo($"[HoleBuffs] Built the tiered arena: upper ring {tl.upperOuter:0.0}/{tl.upperInner:0.0}m at +{upper:0.0}m, landings from {tl.landingInner:0.0}m out, ramps up end at {tl.rampEnd:0.0}m.");
        }

        // A flat slab from a to b, lying along the line; it reaches 0.3 m past a and, if extendTop, 0.3 m past b.
        private static void Plate(Vector3 a, Vector3 b, float width, Color col, bool extendTop = true)
        {
            var d = b - a;
            float len = d.magnitude;
            // Very short plates are dropped because LookRotation needs a usable direction.
            if (len < 0.1f) return;
            var dir = d / len;
            var rot = Quaternion.LookRotation(dir, Vector3.up);
            var slabUp = rot * Vector3.up;
            float back = 0.3f;
            float front = extendTop ? 0.3f : 0f;
            // The block is centred on the midpoint of the extended ends and lowered by half its
            // 0.3 m thickness, so its top face lies on the a–b line.
            Block((a - dir * back + b + dir * front) / 2f - slabUp * 0.15f, rot, new Vector3(width, ThinPlate, len + back + front), col, true, true);
        }

        // The arena ridge: a ring whose cross-section rises from the floor at inner+run to RidgeHeight at inner.
        private static void BuildRidge(Vector3 c, float outer, float inner, Color color, int segments = 128)
        {
            // The ridge rises 0.3 m per metre of run; a RidgeHeight of 2 gives a run of about 6.67
            // m. If that is more than 60% of the ring width, the height shrinks to keep the slope.
            // For example, outer 20 and inner 15 give a run of 3 and a height of about 0.9.
            float run = RidgeHeight / RidgeGrade;
            float height = RidgeHeight;
            float maxRun = (outer - inner) * 0.6f;
            if (run > maxRun) { height *= maxRun / run; run = maxRun; }
            // The profile holds (radius, height) pairs. The outer edge sits 2 cm above the floor
            // and the base 0.2 m below it.
            var profile = new[] { new Vector2(inner, height), new Vector2(inner + run, 0.02f), new Vector2(inner + run, -0.2f), new Vector2(inner, -0.2f) };
            var v = new List<Vector3>(); var t = new List<int>();
            int pc = profile.Length;
            // segments + 1 rings are built, so the last ring repeats the first and closes the
            // seam.
            for (int i = 0; i <= segments; i++)
            {
                float ang = i * Mathf.PI * 2f / segments;
                var d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                foreach (var pt in profile) v.Add(d * pt.x + Vector3.up * pt.y);
            }
            for (int i = 0; i < segments; i++)
            {
                for (int j = 0; j < pc; j++)
                {
                    // The modulo joins the last profile point back to the first, closing the
                    // cross-section.
                    int a = i * pc + j, b = i * pc + (j + 1) % pc;
                    int a2 = (i + 1) * pc + j, b2 = (i + 1) * pc + (j + 1) % pc;
                    // Both windings, so every face is solid from either side.
                    t.AddRange(new[] { a, a2, b2, a, b2, b, a, b2, a2, a, b, b2 });
                }
            }
            try
            {
                var mesh = new Mesh { name = "HoleBuffs ridge" };
                mesh.SetVertices(v); mesh.SetTriangles(t, 0);
                mesh.SetUVs(0, v.Select(p => new Vector2(p.x, p.z)).ToList());
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                var go = new GameObject("HoleBuffs arena ridge");
                go.transform.position = c;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                ApplyArenaLook(go.AddComponent<MeshRenderer>(), Vector2.one, color);
                // The collider shares the same mesh, so collision matches what is drawn.
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                go.layer = GroundLayer();
                markers.Add(go);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Couldn't build the ridge: " + e.Message);
            }
        }
    }
}
