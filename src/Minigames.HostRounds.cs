/*
 * Runs the host's side of several minigames, reading each player's reported strings and publishing
 * the agreed outcome through lobby keys. In Coin Rush, round-tagged claim reports become coin
 * ownership, and players' drop reports release their coins and place new checkpoint spots.
 * Lightning Dodge strikes come faster as the arena round ages. Target Practice advances through
 * rounds by returning balls, changing the wind and publishing network-timed windows, then waits
 * until modded players have settled. Knockouts are queued with a short delay and later resolved
 * through CourseManager, with a second call tried if the first throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;

namespace HoleBuffs
{
    // Server-side community minigames: each game decides its own winner.
    public static partial class Minigames
    {
        // ---------------- host side ----------------

        // Unclaimed coins go to whoever reported reaching them first.
        static void HostCoins()
        {
            // Limits coin checks to one per 0.2 seconds, so claims and drops are processed at most
            // five times a second.
            if (Time.time < nextCoinCheck) return;
            nextCoinCheck = Time.time + 0.2f;
            HostCoinDrops();

            // Maps each coin index to its earliest claimant this tick; coins already present in
            // coinOwner are skipped during parsing.
            var claims = new Dictionary<int, (ulong guid, double time)>();
            foreach (var g in hostPlayers)
            {
                var r = Member(g, MKeyResult);
                if (string.IsNullOrEmpty(r) || !r.StartsWith(round + ":")) continue;
                foreach (var entry in r.Substring(round.Length + 1).Split(','))
                {
                    var bits = entry.Split('@');
                    if (bits.Length != 2 || !int.TryParse(bits[0], out int c) ||
                        !double.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double t) ||
                        coinOwner.ContainsKey(c)) continue;
                    // The lowest reported time wins across players; on a tie the player enumerated
                    // first keeps the coin.
                    if (!claims.TryGetValue(c, out var prev) || t < prev.time) claims[c] = (g, t);
                }
            }

            // With no new claims nothing is written to the lobby.
            if (claims.Count == 0) return;
            foreach (var kv in claims)
            {
                coinOwner[kv.Key] = kv.Value.guid;
                coinTime[kv.Key] = kv.Value.time;
            }
            // Republishes the whole ownership map as "coin:guid" pairs joined by ';'.
            SetLobby(KeyCoins, string.Join(";", coinOwner.Select(kv => $"{kv.Key}:{kv.Value}")));
        }

        // Players who left their cart mid-round drop their coins near where they stopped.
        static void HostCoinDrops()
        {
            var cps = Checkpoints();
            bool moved = false;

            foreach (var g in hostPlayers)
            {
                var v = Member(g, MKeyDrop);
                // A drop report looks like "<round>:<seq>@<points>", and ParseVectors reads the
                // part after '@'.
                if (string.IsNullOrEmpty(v) || !v.StartsWith(round + ":")) continue;
                var bits = v.Substring(round.Length + 1).Split('@');
                if (bits.Length != 2 || !int.TryParse(bits[0], out int seq)) continue;
                // dropSeen keeps the last sequence handled per player; a missing entry reads as 0,
                // so a repeated or older report never drops coins twice.
                dropSeen.TryGetValue(g, out int prev);
                if (seq <= prev) continue;
                dropSeen[g] = seq;

                // Only the first parsed point is used, as the centre for the new spots.
                var pts = ParseVectors(bits[1]);
                if (pts.Count == 0) continue;
                // The coin list is copied with ToList first because coinOwner is written inside
                // the loop below.
                var drops = coinOwner.Where(kv => kv.Value == g).Select(kv => kv.Key).ToList();
                foreach (int c in drops)
                {
                    // Owner 0 marks the coin as unowned, and its claim time is cleared.
                    coinOwner[c] = 0;
                    coinTime.Remove(c);
                    Vector3 spot = pts[0]; // fallback: where they stopped
                    // Up to 30 random tries in a ring 6 to 18 units around the stop point; the
                    // first spot GoodSpot accepts is used, and if all fail the last candidate is
                    // passed through Ground.
                    for (int tries = 0; tries < 30; tries++)
                    {
                        float a = (float)(dropRng.NextDouble() * Math.PI * 2);
                        float r = 6f + (float)dropRng.NextDouble() * 12f;
                        if (GoodSpot(pts[0] + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r, out Vector3 s)) { spot = s; break; }
                        if (tries == 29) spot = Ground(pts[0] + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r);
                    }
                    cps.Add(spot);
                    moved = true;
                }
                if (drops.Count > 0) Plugin.Log.LogInfo($"[HoleBuffs] Coin Rush: {Fx.ByGuid(g)?.PlayerId?.PlayerNameNoRichText} left their cart and dropped {drops.Count} coins.");
            }

            if (!moved) return;
            // Coordinates use one decimal and the invariant culture, so the separators stay '.'
            // and ',' on any locale.
            SetLobby(KeyCheckpoints, string.Join(";", cps.Select(c => string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0}", c.x, c.y, c.z))));
            SetLobby(KeyCoins, string.Join(";", coinOwner.Select(kv => $"{kv.Key}:{kv.Value}")));
        }

        static void HostLightning()
        {
            var now = Time.time;
            if (now < nextStrikeAt || !TryArena(out Vector3 center, out float radius)) return;
            // age runs from 0 to 1 over DodgeSeconds; the gap between strikes shrinks from 1.4/3 ≈
            // 0.47 s to 0.35/3 ≈ 0.12 s, about 0.29 s halfway.
            float age = Mathf.Clamp01((now - hostOngoingAt) / DodgeSeconds);
            nextStrikeAt = now + Mathf.Lerp(1.4f, 0.35f, age) / 3f;

            // Survivors are players not in hostOut whose player object can still be found.
            var targets = hostPlayers.Where(g => !hostOut.Contains(g)).Select(g => Fx.ByGuid(g)).Where(p => p != null).ToList();
            if (targets.Count == 0) return;

            // Half the bolts chase a random survivor, half land anywhere in the arena.
            Vector3 point;
            if (strikeRng.NextDouble() < 0.5)
            {
                var chase = targets[strikeRng.Next(targets.Count)];
                float a = (float)(strikeRng.NextDouble() * Math.PI * 2);
                // A chasing bolt lands up to 3.5 units from the chosen survivor.
                float d = (float)strikeRng.NextDouble() * 3.5f;
                point = Fx.Pos(chase) + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * d;
            }
            else
            {
                float a = (float)(strikeRng.NextDouble() * Math.PI * 2);
                // Taking the square root of a uniform value spreads the points evenly over the
                // disc's area instead of bunching them at the centre.
                float d = Mathf.Sqrt((float)strikeRng.NextDouble()) * radius;
                point = center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * d;
            }
            point = Ground(point);

            // The strike is attributed to the survivor farthest from it.
            Fx.Strike(point, targets.OrderByDescending(p => Vector3.Distance(Fx.Pos(p), point)).First());
        }

        // ---------------- Target Practice ----------------
        // The host changes the wind at the start of every round.

        // Round 1 is a coin toss between a strong and a light wind; later rounds turn a light wind
        // strong and a strong one light.
        static void HostChangeWind(int n)
        {
            try
            {
                var wm = UnityEngine.Object.FindObjectOfType<WindManager>();
                if (wm == null) return;
                // max is never below 20; with max 40, a strong wind is 30 to 40 and a light one 0
                // to 8.
                int max = Mathf.Max(20, WindManager.MaxPossibleWindSpeed);
                int current = wm.NetworkcurrentWindSpeed;
                // From round 2 on, a current speed below half of max counts as light and becomes
                // strong, and anything else becomes light.
                int speed = (n == 1 ? windRng.NextDouble() < 0.5 : current < max * 0.5f)
                    ? Mathf.RoundToInt(max * (float)(0.75 + windRng.NextDouble() * 0.25))
                    : Mathf.RoundToInt(max * (float)(windRng.NextDouble() * 0.2));
                // A fresh heading, turned 120 to 240 degrees from the current one.
                int angle = (wm.NetworkcurrentWindAngle + 120 + windRng.Next(121)) % 360;
                wm.NetworkcurrentWindSpeed = speed;
                wm.NetworkcurrentWindAngle = angle;
                Plugin.Log.LogInfo($"[HoleBuffs] Target Practice round {n}: wind {speed} km/h at {angle} degrees.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Target Practice: couldn't change the wind: " + e.Message); }
        }

        // Sends every player still in the match back to the start.
        static void HostReturnAllBalls()
        {
            // Without the returnBall method nothing happens; it is invoked on each golfer by
            // reflection, and failures are logged per player, so one failure doesn't stop the
            // rest.
            if (returnBall == null) return;
            foreach (var g in hostPlayers)
            {
                var gl = Fx.ByGuid(g)?.AsGolfer;
                // Players whose match is already resolved keep their ball where it is.
                if (gl == null || gl.IsMatchResolved) continue;
                try
                {
                    returnBall.Invoke(gl, null);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[HoleBuffs] Target Practice: couldn't return a ball: " + e.Message);
                }
            }
        }

        static void HostTargetRound(int n)
        {
            // The balls go back now and again one second later; HostTarget performs that second
            // return.
            tpHostRound = n;
            HostReturnAllBalls();
            tpSecondReturnAt = Time.time + 1f;
            HostChangeWind(n);
            // Round 1 starts 2 seconds ahead and later rounds 2.5, both measured in NetworkTime so
            // every client reads the same window.
            double start = NetworkTime.time + (n == 1 ? 2.0 : 2.5);
            tpHostEnd = start + TargetRoundSeconds;
            // Publishes "round|n|start|end" with the times to three decimals.
            SetLobby(KeyTarget, string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:0.000}|{3:0.000}", round, n, start, tpHostEnd));
        }

        // Host: keep the round list in step with what the network reports, and move on when it's done.
        static void HostTarget()
        {
            if (tpSecondReturnAt > 0 && Time.time >= tpSecondReturnAt)
            {
                // Setting -1 disarms the second return so it runs only once.
                tpSecondReturnAt = -1;
                HostReturnAllBalls();
            }
            if (tpFinished || tpHostRound == 0) return;
            double now = NetworkTime.time;
            // Gives reports a 2 second grace after the round ends before checking them.
            if (now < tpHostEnd + 2.0) return;
            // Only modded players count; one is settled if done, if their last shot came before
            // this round, or if they have scored this round.
            bool settled = hostPlayers.Where(HasMod).All(g =>
            {
                var r = ParseTarget(Member(g, MKeyResult));
                return r.done || r.shotRound < tpHostRound || r.scoredRound >= tpHostRound;
            });
            // Ten seconds after the end the round moves on even if some players are still
            // unsettled.
            if (!settled && now < tpHostEnd + 10.0) return;
            // After TargetShots rounds the game stops advancing.
            if (tpHostRound >= TargetShots) { tpFinished = true; return; }
            HostTargetRound(tpHostRound + 1);
        }

        // A player's latest report for this round.
        static (int points, bool done, int cm, int shotRound, int scoredRound) ParseTarget(string raw)
        {
            // Points of -1 mark a missing report, a report from another round or an unreadable
            // one.
            if (string.IsNullOrEmpty(raw) || !raw.StartsWith(round + ":")) return (-1, false, 0, 0, 0);
            var p = raw.Substring(round.Length + 1).Split(':');
            // A report missing any field doesn't count.
            if (p.Length < 5 || !int.TryParse(p[0], out int points) || !int.TryParse(p[2], out int cm) || !int.TryParse(p[3], out int shotRound) ||
                !int.TryParse(p[4], out int scoredRound)) return (-1, false, 0, 0, 0);
            // The payload is "points:done:cm:shotRound:scoredRound", and done is true only for
            // "1".
            return (points, p[1] == "1", cm, shotRound, scoredRound);
        }

        // ---------------- knockouts ----------------

        static void HostEliminate(ulong guid, EliminationReason reason)
        {
            // HashSet.Add returns false for a player already out, so repeated knockouts are
            // ignored; lastOut is set even if the player object is gone.
            if (!hostOut.Add(guid)) return;
            lastOut = guid;
            var p = Fx.ByGuid(guid);
            if (p == null) return;
            Plugin.Log.LogInfo("[HoleBuffs] " + Title(hostGame) + ": " + p.PlayerId.PlayerNameNoRichText + " is out.");
            // Showdown adds a strike on the player and waits 1.6 seconds; the other games wait
            // 0.3.
            if (hostGame == MiniGame.Showdown)
            {
                Fx.Strike(Fx.Pos(p), p);
                pendingOut.Add((guid, Time.time + 1.6f));
                return;
            }
            pendingOut.Add((guid, Time.time + 0.3f));
        }

        // Takes out the players whose elimination delay has run out.
        static void HostResolvePending()
        {
            // Walking backwards keeps RemoveAt from skipping entries.
            for (int i = pendingOut.Count - 1; i >= 0; i--)
            {
                if (Time.time < pendingOut[i].Item2) continue;
                var p = Fx.ByGuid(pendingOut[i].Item1);
                // The entry is removed before the attempt, so a failed elimination is not retried.
                pendingOut.RemoveAt(i);
                var gl = p != null ? p.AsGolfer : null;
                if (gl == null || gl.IsMatchResolved) continue;
                try
                {
                    // If this throws, InformPlayerEliminated is tried instead.
                    CourseManager.SetPlayerMatchResolution(gl, PlayerMatchResolution.Eliminated);
                }
                catch
                {
                    try
                    {
                        CourseManager.InformPlayerEliminated(gl, null, EliminationReason.None, EliminationReason.None, default(ItemUseId));
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[HoleBuffs] Couldn't take a player out: " + e.Message);
                    }
                }
            }
        }

        public static bool HostNoItemBoxes =>
            HostInMinigame && (hostGame == MiniGame.Showdown || hostGame == MiniGame.Sumo || hostGame == MiniGame.BumperCarts ||
                               hostGame == MiniGame.CoinRush || hostGame == MiniGame.LightningDodge || hostGame == MiniGame.TargetPractice);

        /// <summary>
        /// Uses the local active and game values, not the host's; outside Bumper Carts the factor
        /// is 1.
        /// </summary>
        public static float VehicleKnockbackMult => active && game == MiniGame.BumperCarts ? BumperKnockback : 1f;

        public static float KnockbackMult => active && game == MiniGame.Sumo ? SumoKnockback : 1f;

        // The first recorded spawn for the running game, if any.
        static Vector3? HostSpawn()
        {
            if (!spawns.TryGetValue(hostGame, out var entry) || string.IsNullOrWhiteSpace(entry.Value)) return null;
            // Sumo also needs a Sumo hole to be set before its spawn is used.
            if (hostGame == MiniGame.Sumo && string.IsNullOrWhiteSpace(sumoHole.Value)) return null;
            var pts = ParseVectors(entry.Value);
            if (pts.Count <= 0) return null;
            return pts[0];
        }

        public static void OnHostKnockout(PlayerInfo victim)
        {
            if (!HostInMinigame) return;
            if (hostGame != MiniGame.Showdown && hostGame != MiniGame.Sumo && hostGame != MiniGame.BumperCarts && hostGame != MiniGame.LightningDodge) return;
            // A negative hostOngoingAt means the game hasn't begun, so earlier knockouts are
            // ignored.
            if (victim == null || victim.PlayerId == null || hostOngoingAt < 0f) return;
            HostEliminate(victim.PlayerId.Guid, EliminationReason.None);
        }

        // Cart race checkpoints: reachable spots spread around the tee-to-pin line, kept apart from
        // the tee, the pin and each other.
        static List<Vector3> ScatteredCheckpoints(Vector3 tee, Vector3 pin, int n, System.Random rng, float spacing = 35f, bool mix = true)
        {
            var cps = new List<Vector3>();
            var line = pin - tee;
            line.y = 0f;
            // The line counts as at least 60 units long; for a 200-unit flat distance, halfWidth
            // is 90, within the 50 to 120 clamp.
            float length = Mathf.Max(60f, line.magnitude);
            // When tee and pin nearly coincide horizontally, world forward is used.
            var forward = line.sqrMagnitude > 1f ? line.normalized : Vector3.forward;
            var side = new Vector3(forward.z, 0f, -forward.x);
            float halfWidth = Mathf.Clamp(length * 0.45f, 50f, 120f);
            // Spots more than 8 units below the lower of tee and pin are rejected.
            float floor = Mathf.Min(tee.y, pin.y) - 8f;

            // Stops after 2500 tries (5000 when not mixing) or once n spots are found.
            for (int tries = 0; tries < (mix ? 2500 : 5000) && cps.Count < n; tries++)
            {
                // Spots fall between 8% and 100% of the way along the line.
                float along = (float)(0.08 + rng.NextDouble() * 0.92) * length;
                float across = (float)(rng.NextDouble() * 2 - 1) * halfWidth;
                if (!GoodSpot(tee + forward * along + side * across, out Vector3 spot) || spot.y < floor) continue;
                // A spot must be reachable from either the tee or the pin.
                if (!Reachable(tee, spot) && !Reachable(pin, spot)) continue;
                if (Flat(spot - tee) < (mix ? 30f : 12f)) continue;
                // Mixed runs keep spots 30 units from the tee and 25 from the pin, unmixed runs
                // only 12 and 6.
                if (Flat(spot - pin) < (mix ? 25f : 6f) || cps.Any(c => Flat(c - spot) < spacing)) continue;
                cps.Add(spot);
            }

            if (cps.Count < n) Plugin.Log.LogWarning($"[HoleBuffs] Cart race: only found room for {cps.Count} checkpoints.");
            return mix ? MixedOrder(cps, tee, pin, rng) : cps;
        }
    }
}
