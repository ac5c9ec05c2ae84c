/*
 * Tick watches the G key and, when the p_polter buff is held, no screen is open and this hole's
 * use is unspent, moves the local player to the other non-cart player nearest the main hole. The
 * swap is announced through the mover's own lobby member data, carrying the target's id and the
 * mover's old position. Every quarter second Poll reads that key from each other player and
 * teleports the local player there when the id matches. ResetHole re-arms the use.
 */
using Steamworks;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace HoleBuffs
{
    // Pressing G teleports you to the player closest to the hole and signals
    // them via lobby key so they teleport back. One use per hole.
    static class Poltergeist
    {
        /// <summary>
        /// Value format is "targetGuid|x|y|z|seq".
        /// </summary>
        const string Key = "holebuffs_swap";
        static bool usedThisHole;
        /// <summary>
        /// Last value seen per player Guid, so each announcement is acted on once.
        /// </summary>
        static readonly Dictionary<ulong, string> handled = new Dictionary<ulong, string>();
        /// <summary>
        /// Bumped per swap so two swaps from the same spot still yield a different string.
        /// </summary>
        static int seq;
        static float nextPoll;

        public static void ResetHole() => usedThisHole = false;

        public static void Tick()
        {
            var me = Fx.Me;
            if (me == null || me.Movement == null) return;

            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.gKey.wasPressedThisFrame && Buffs.Has("p_polter") && !usedThisHole && !Plugin.AnyScreenOpen) TrySwap(me);

            // Polling runs without the buff, so anyone can be swapped back.
            if (Time.time >= nextPoll) { nextPoll = Time.time + 0.25f; Poll(me); }
        }

        private static void TrySwap(PlayerInfo me)
        {
            GolfHole hole = GolfHoleManager.MainHole;
            if (hole == null) return;
            Vector3 holePos = hole.transform.position;
            PlayerInfo target = Fx.Players().Where(p => p != me && !Local.InCart(p)).OrderBy(p => Vector3.Distance(Fx.Pos(p), holePos)).FirstOrDefault();
            var lobby = Settings.CurrentLobby();
            // Bailing here leaves the hole's use unspent.
            if (target == null || lobby == null || Local.InCart(me)) return;

            Vector3 mine = Fx.Pos(me), theirs = Fx.Pos(target);
            usedThisHole = true; seq++;
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture with two decimals keeps "." as separator for Poll's parse, so
            // 1.234 becomes "1.23".
            lobby.Value.SetMemberData(Key, string.Join("|", target.PlayerId.Guid.ToString(),
                mine.x.ToString("0.00", inv), mine.y.ToString("0.00", inv), mine.z.ToString("0.00", inv), seq.ToString()));
            me.Movement.Teleport(theirs, me.transform.rotation, false);
            Plugin.Log.LogInfo("[HoleBuffs] Poltergeist: swapped with " + target.PlayerId?.PlayerName);
        }

        private static void Poll(PlayerInfo me)
        {
            var lobby = Settings.CurrentLobby();
            if (lobby == null) return;
            ulong mine = me.PlayerId.Guid;
            foreach (var p in Fx.Players())
            {
                if (p == me) continue;
                ulong who = p.PlayerId.Guid;
                string val = lobby.Value.GetMemberData(new Friend(who), Key);
                // The first read only records a baseline, so data already present when polling
                // starts is never applied.
                if (!handled.TryGetValue(who, out string seen)) { handled[who] = val; continue; } // baseline, empty or not: ignore old
                if (seen == val) continue;
                handled[who] = val;
                if (string.IsNullOrEmpty(val)) continue;
                var parts = val.Split('|');
                if (parts.Length < 5 || parts[0] != mine.ToString()) continue;
                if (float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                    float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    // The value is already marked handled, so a request arriving while in a cart
                    // is dropped, not retried.
                    if (Local.InCart(me)) continue;
                    me.Movement.Teleport(new Vector3(x, y, z), me.transform.rotation, false);
                    Plugin.Log.LogInfo("[HoleBuffs] Poltergeist: " + p.PlayerId?.PlayerName + " swapped places with you!");
                }
            }
        }
    }
}
