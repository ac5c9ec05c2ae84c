using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using HoleBuffs;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Static state and Harmony are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoleBuffs.Tests
{
    /// <summary>
    /// Does the host's part as examples/Host does: a fresh world and course in the game stand-in,
    /// the local player (guid 1001, lobby host when there is a lobby) and one more member (1002),
    /// then the plug-in loaded as BepInEx loads it.
    /// </summary>
    public sealed class Host
    {
        public const ulong MeId = 1001UL, OtherId = 1002UL;
        public PlayerInfo Me, Other;
        public Lobby? Lobby;
        public Plugin Plugin;

        public Host(int holes = 3, bool lobby = true, Action<RuleSet> rules = null, string configDir = null)
        {
            new Harmony("tests").UnpatchAll("com.yourname.holebuffs");
            StandIn.Reset();
            IMGUIDriver.Reset();
            InputDriver.Reset();
            Steamworks.Data.Lobby.StandInClearAll();
            BepInEx.Logging.Logger.Lines.Clear();
            BepInEx.Logging.Logger.EchoToConsole = false;
            BepInEx.Paths.ConfigPath = configDir ?? Path.Combine(Path.GetTempPath(), "holebuffs-tests", Guid.NewGuid().ToString("N"));
            GameManager.StandInSetup(holes);
            SteamClient.SteamId = MeId;
            Me = PlayerInfo.StandInSpawn("Me", MeId, true);
            Other = PlayerInfo.StandInSpawn("Other", OtherId, false, new Vector3(4f, 0f, 0f));
            if (lobby)
            {
                Lobby = Steamworks.Data.Lobby.StandInCreate(MeId, OtherId);
                BNetworkManager.StandInSetLobby(Lobby);
            }
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            if (rules != null) { rules(Settings.Local); Settings.Save(); }
            StandIn.Frames(2);
        }

        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);
        public static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(l => l.Contains(text));

        /// <summary>Runs frames until the condition holds (at most the given game seconds).</summary>
        public static bool RunUntil(Func<bool> done, float seconds = 120f)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                if (done()) return true;
                StandIn.Frame();
            }
            return done();
        }

        /// <summary>Starts the course and runs until hole 1 is being played, picking the first
        /// option of every picker on the way.</summary>
        public void StartAndPlayFirstHole()
        {
            CourseManager.StandInStartCourse();
            Assert.True(RunUntil(() => { if (Plugin.AnyPickOpen) PressNow(Key.Digit1); return CourseManager.MatchState == MatchState.Ongoing; }));
        }

        /// <summary>Presses a key for the next frame and runs it.</summary>
        public static void Press(Key key) { InputDriver.Press(key); StandIn.Frame(); }
        static void PressNow(Key key) => InputDriver.Press(key);
    }
}
