// The host's part, and no more: builds a 3-hole course in the game stand-in (the local player as
// lobby host and one more member), loads the plug-in the way BepInEx does, runs frames, moves the
// match through its states hole by hole, picks with the number keys and prints the plug-in's log
// and what its screens draw.
using System;
using System.IO;
using HoleBuffs;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;

StandIn.Reset();
BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "holebuffs-host", Guid.NewGuid().ToString("N"));
GameManager.StandInSetup(3);
SteamClient.SteamId = 1001UL;
PlayerInfo.StandInSpawn("Host", 1001UL, true);
PlayerInfo.StandInSpawn("Guest", 1002UL, false, new Vector3(4f, 0f, 0f));
BNetworkManager.StandInSetLobby(Lobby.StandInCreate(1001UL, 1002UL));

// BepInEx: a GameObject with the plug-in component; AddComponent runs Awake.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
StandIn.Frames(10);

CourseManager.StandInStartCourse();
MatchState last = CourseManager.MatchState;
int holesPlayed = 0;
bool wasOpen = false;
float ongoingSince = 0f;
for (int frame = 0; frame < 60 * 60 * 15 && holesPlayed < 3; frame++)
{
    StandIn.Frame();
    bool open = Plugin.AnyPickOpen;
    if (open && !wasOpen)
    {
        Console.WriteLine("---- screen ----\n" + IMGUIDriver.DrawnText() + "\n----------------");
        InputDriver.Press(Key.Digit1);
    }
    else if (open && frame % 30 == 0) InputDriver.Press(Key.Digit1);
    wasOpen = open;

    MatchState now = CourseManager.MatchState;
    if (now != last && last == MatchState.Ongoing) holesPlayed++;
    if (now != last && now == MatchState.Ongoing) ongoingSince = Time.time;
    last = now;
    // Everyone holes out 20 s into each hole.
    if (now == MatchState.Ongoing && Time.time - ongoingSince > 20f) CourseManager.StandInFinishHole();
}
StandIn.Seconds(5f);
Console.WriteLine("Course over: " + holesPlayed + " holes played, state " + CourseManager.MatchState + ".");
Console.WriteLine("Your cards: " + Buffs.Serialize());
