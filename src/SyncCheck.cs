/*
 * Every 3 seconds Tick writes this machine's fingerprint to its lobby member data, and every 5
 * seconds it runs a comparison. On the host, Compare republishes the host's version and checks
 * each other player's fingerprint field by field. A client only compares the host's version with
 * its own. Any mismatch goes through Warn, which uses the flaggedNow/flaggedLast pair that Tick
 * swaps on each comparison. Checks other than the version wait for OnCourseStart plus 15 seconds,
 * so they never run if OnCourseStart is never called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;

namespace HoleBuffs
{
    // Every machine publishes a short fingerprint of its version and course rules on its
    // lobby member data. The host compares everyone's against its own and warns about
    // mismatches; clients compare their version with the one the host publishes.
    public static class SyncCheck
    {
        public const string Version = "0.48.0";
        private const string Key = "hb_chk";
        private const string HostVersionKey = "hb_ver";

        private static float nextPublish, nextCompare;

        // When the current course began; rule checks wait until it has settled.
        private static float courseStartedAt = -1f;
        private static readonly Dictionary<string, float> lastWarned = new Dictionary<string, float>();
        private static HashSet<string> flaggedLast = new HashSet<string>();
        private static HashSet<string> flaggedNow = new HashSet<string>();

        public static void OnCourseStart()
        {
            courseStartedAt = Time.unscaledTime;
            lastWarned.Clear();
        }

        private static Lobby? CurrentLobby()
        {
            return Settings.CurrentLobby();
        }

        // A short content string, for comparison.
        private static uint Fnv(string s)
        {
            // This is 32-bit FNV-1a over the string's UTF-16 chars, each XORed in whole, with null
            // hashed the same as "". The result depends only on content, so two machines with
            // equal rules get equal hashes.
            uint h = 2166136261u;
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++) { h ^= t[i]; h *= 16777619u; }
            return h;
        }

        private static string RulesHash(RuleSet r)
        {
            // "x8" gives eight zero-padded lowercase hex digits. With no active rules the field is
            // "0".
            return r != null ? Fnv(r.Serialize()).ToString("x8") : "0";
        }

        // version | seed | rules hash | holes | classes/limit | legendary holes | mode
        private static string Mine()
        {
            // Compare reads these fields by position (0 is the version, 6 is the mode), so a new
            // field has to go at the end to keep older indexes valid. An empty Legendary list
            // joins to "", which Compare shows as "none".
            RuleSet rules = Settings.Active;
            Offers.Sched sched = Offers.Schedule(null, -1);
            return string.Join("|", new[]
            {
                Version,
                (rules != null ? rules.Seed : 0).ToString(),
                RulesHash(rules),
                Offers.CourseHoles().ToString(),
                Buffs.MyClasses.Count + "/" + (rules != null ? rules.ClassCount : 0),
                string.Join(".", sched.Legendary),
                Offers.ClassesMode ? "C" : "R"
            });
        }

        public static void Tick()
        {
            Lobby? lobby = CurrentLobby();
            if (!lobby.HasValue) return;
            float now = Time.unscaledTime;
            if (now >= nextPublish)
            {
                // Both timers use unscaled time, so a changed time scale does not slow publishing
                // or checking.
                nextPublish = now + 3f;
                try { lobby.Value.SetMemberData(Key, Mine()); } catch { }
            }
            if (now < nextCompare) return;
            nextCompare = now + 5f;
            // The set is new for each comparison. Whatever Warn adds becomes flaggedLast
            // afterwards, even if Compare throws partway through.
            flaggedNow = new HashSet<string>();
            try { Compare(lobby.Value); }
            catch (Exception ex) { Plugin.Log.LogWarning("[HoleBuffs] Sync check: " + ex.Message); }
            flaggedLast = flaggedNow;
        }

        // A problem is only reported once it shows up in two checks in a row, and at most every 45s.
        private static void Warn(string key, string text)
        {
            flaggedNow.Add(key);
            // A key shows only if it was also flagged in the previous comparison, so a problem is
            // reported at least one 5-second cycle after it first appears. One that clears within
            // a single cycle is never reported.
            if (!flaggedLast.Contains(key)) return;
            if (lastWarned.TryGetValue(key, out float at) && Time.unscaledTime - at < 45f) return;
            lastWarned[key] = Time.unscaledTime;
            Plugin.Log.LogWarning("[HoleBuffs] SYNC: " + text);
            Minigames.Notice(text);
        }

        private static void Compare(Lobby lobby)
        {
            string[] mine = Mine().Split('|');
            PlayerInfo me = Fx.Me;
            // Before OnCourseStart runs, courseStartedAt is -1, which keeps this false.
            bool settled = courseStartedAt >= 0f && Time.unscaledTime - courseStartedAt > 15f;
            if (!Settings.IsHost)
            {
                string hostVersion = lobby.GetData(HostVersionKey);
                if (!string.IsNullOrEmpty(hostVersion) && hostVersion != Version)
                    Warn("hostver", "The host has HoleBuffs " + hostVersion + ", you have " + Version + ". Everyone needs the same version.");
                return;
            }
            // The host rewrites its version on every comparison, so clients that join later still
            // find it.
            try { lobby.SetData(HostVersionKey, Version); } catch { }
            foreach (PlayerInfo p in Fx.Players())
            {
                if (p == null || p == me || p.PlayerId == null) continue;
                ulong id = p.PlayerId.Guid;
                string name = p.PlayerId.PlayerNameNoRichText;
                // The player's Guid is converted straight into a Steam id to look up that member's
                // data.
                SteamId steamId = id;
                string data = lobby.GetMemberData(new Friend(steamId), Key);
                if (string.IsNullOrEmpty(data))
                {
                    if (settled)
                        Warn("nomod" + id, name + ": no HoleBuffs check received (missing the mod, or an older version?)");
                    continue;
                }
                string[] theirs = data.Split('|');
                // A fingerprint with fewer than seven fields is treated as an older format, and
                // this check comes before any field index is read.
                if (theirs.Length < 7)
                {
                    Warn("old" + id, name + " has an older HoleBuffs. Everyone needs the same version.");
                    continue;
                }
                if (theirs[0] != mine[0])
                    Warn("ver" + id, name + " has HoleBuffs " + theirs[0] + ", you have " + mine[0] + ". Everyone needs the same version.");
                // Until the course has settled, only the version field is compared.
                if (!settled) continue;
                if (theirs[1] != mine[1] || theirs[2] != mine[2])
                    Warn("rules" + id, name + " is using different course rules than the host (out of sync).");
                if (theirs[3] != mine[3])
                    Warn("holes" + id, name + " thinks the course has " + theirs[3] + " holes (host: " + mine[3] + ").");
                if (theirs[5] != mine[5])
                    Warn("leg" + id, name + "'s Legendary rounds are after holes " + (theirs[5] == "" ? "none" : theirs[5]) + " (host: " + (mine[5] == "" ? "none" : mine[5]) + ").");
                string[] cls = theirs[4].Split('/');
                if (cls.Length == 2 && int.TryParse(cls[0], out int have) && int.TryParse(cls[1], out int limit) && have > limit)
                    Warn("cls" + id, name + " has " + have + " classes (the limit is " + limit + ").");
                if (cls.Length == 2 && int.TryParse(cls[0], out int claimed) && !Minigames.CardsOff)
                {
                    // The claimed count is checked against the classes the host can see through
                    // synced "cls_" stacks. A gap usually means the sync has not caught up yet.
                    int seen = Buffs.Classes.Count(c => BuffSync.StacksFor(p, "cls_" + c.Id) > 0);
                    if (seen != claimed)
                        Warn("seen" + id, "The host sees " + seen + " classes for " + name + ", but they have " + claimed + " (their item boxes will be off until it catches up).");
                }
            }
        }
    }
}
