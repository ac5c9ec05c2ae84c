using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HoleBuffs
{
    // Host: who won the running bonus round, and the cart race's driving order.
    public static partial class Minigames
    {
        // Called every 0.5 s while a round runs. 0 means not decided yet; the caller turns that
        // into "nobody" 5 s after the time limit.
        static ulong DecideWinner(bool timeUp)
        {
            switch (hostGame)
            {
                case MiniGame.ClosestToPin: return ClosestWinner(timeUp);
                case MiniGame.CartRace: return RaceWinner(timeUp);
                case MiniGame.CoinRush: return CoinWinner(timeUp);
                case MiniGame.TargetPractice: return TargetWinner(timeUp);
                // The games that knock players out through hostOut.
                case MiniGame.Frogger: case MiniGame.Sumo: case MiniGame.LightningDodge:
                case MiniGame.Showdown: case MiniGame.BumperCarts: return LastStanding();
                default: return 0UL;
            }
        }

        // Last one standing wins; if everyone is out, the last one out. Nothing is decided while
        // an elimination is still pending, so players going out together all count. Survivors at
        // the time limit have no measure between them, so nobody wins then.
        static ulong LastStanding()
        {
            if (pendingOut.Count > 0) return 0UL;
            var standing = hostPlayers.Where(g => !hostOut.Contains(g)).ToList();
            if (standing.Count == 1 && hostPlayers.Count > 1) return standing[0];   // a lone player can only be the last one out
            if (standing.Count == 0 && hostPlayers.Contains(lastOut)) return lastOut;
            return 0UL;
        }

        // Closest to the Pin: reports are "round:cm" (0 = holed). Decided once every modded
        // player has reported, or at the time limit. Fewest cm wins; a tie goes to the player
        // listed first.
        static ulong ClosestWinner(bool timeUp)
        {
            if (!timeUp && !hostPlayers.Where(HasMod).All(g => ParseInt(Member(g, MKeyResult), round) >= 0)) return 0UL;
            ulong best = 0UL; int bestCm = int.MaxValue;
            foreach (var g in hostPlayers)
            {
                int cm = ParseInt(Member(g, MKeyResult), round);
                if (cm >= 0 && cm < bestCm) { best = g; bestCm = cm; }
            }
            return best;
        }

        // Cart race: reports are "round:checkpoint:finished:time" (network time). The first to
        // finish wins at once; at the time limit, the most checkpoints, reached first.
        static ulong RaceWinner(bool timeUp)
        {
            ulong best = 0UL; (int checkpoints, bool over, double sec) top = (0, false, 0);
            foreach (var g in hostPlayers)
            {
                var r = ParseRace(Member(g, MKeyResult));
                if (r.checkpoints <= 0) continue;   // no checkpoint yet (or no report)
                bool ahead = best == 0UL || (r.over != top.over ? r.over : r.checkpoints != top.checkpoints ? r.checkpoints > top.checkpoints : r.sec < top.sec);
                if (ahead) { best = g; top = r; }
            }
            return best != 0UL && (top.over || timeUp) ? best : 0UL;
        }

        // Coin Rush: most coins when time is up or no coin is left (coins left = checkpoints
        // minus owner entries, as the HUD counts them). Owner 0 is a dropped coin. A tie goes
        // to whoever reached that count first (the latest of their coinTime stamps).
        static ulong CoinWinner(bool timeUp)
        {
            int total = Checkpoints().Count;
            if (!timeUp && (total == 0 || coinOwner.Count < total)) return 0UL;
            ulong best = 0UL; int most = 0; double at = double.MaxValue;
            foreach (var g in hostPlayers)
            {
                var mine = coinOwner.Where(kv => kv.Value == g).Select(kv => kv.Key).ToList();
                if (mine.Count == 0) continue;
                double last = mine.Max(c => coinTime.TryGetValue(c, out var t) ? t : double.MaxValue);
                if (mine.Count > most || (mine.Count == most && last < at)) { best = g; most = mine.Count; at = last; }
            }
            return best;
        }

        // Target Practice: reports are "round:points:done:cm:shotRound:scoredRound", so
        // ParseTarget reads them into points, done, cm, shotRound and scoredRound. Decided after the
        // host's third round, once every modded player is done, or at the time limit. Most
        // points wins (0 points wins nothing); a tie goes to the lower total distance.
        static ulong TargetWinner(bool timeUp)
        {
            if (!timeUp && !tpFinished && !hostPlayers.Where(HasMod).All(g => ParseTarget(Member(g, MKeyResult)).done)) return 0UL;
            ulong best = 0UL; int pts = 0, cm = int.MaxValue;
            foreach (var g in hostPlayers)
            {
                var r = ParseTarget(Member(g, MKeyResult));
                if (r.points > pts || (r.points == pts && pts > 0 && r.cm < cm)) { best = g; pts = r.points; cm = r.cm; }
            }
            return best;
        }

        // Cart race order: the checkpoints zig-zag around the hole, switching sides of the
        // tee-to-pin line at every gate, each side in a shuffled order so the route runs back
        // and forth rather than straight from tee to pin. Only rng decides, so the same seed
        // always gives the same route.
        static List<Vector3> MixedOrder(List<Vector3> cps, Vector3 tee, Vector3 pin, System.Random rng)
        {
            var line = pin - tee; line.y = 0f;   // the same axis and side as ScatteredCheckpoints
            var forward = line.sqrMagnitude > 1f ? line.normalized : Vector3.forward;
            var side = new Vector3(forward.z, 0f, -forward.x);
            var a = cps.Where(c => Vector3.Dot(c - tee, side) >= 0f).OrderBy(_ => rng.Next()).ToList();
            var b = cps.Where(c => Vector3.Dot(c - tee, side) < 0f).OrderBy(_ => rng.Next()).ToList();
            // The bigger side goes first so the sides alternate as long as they can; rng breaks a tie.
            if (b.Count > a.Count || (b.Count == a.Count && rng.Next(2) == 0)) { var t = a; a = b; b = t; }
            var order = new List<Vector3>();
            for (int i = 0; i < a.Count; i++)
            {
                order.Add(a[i]);
                if (i < b.Count) order.Add(b[i]);
            }
            return order;
        }
    }
}
