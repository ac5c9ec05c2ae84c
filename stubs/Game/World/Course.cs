// Stand-in of the game's course flow (course manager, match states, scores, persistent course data, hole data),
// written from the plug-in's callers (not the real game).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eflatun.SceneReference;
using Mirror;
using UnityEngine;

public enum MatchState { Warmup, EnteringLevel, OverviewCountdown, Preround, Ongoing, HoleResults }

public enum KnockoutType { SlowZone, Backfire, FogOfWar, LightningBoltStrike, Bumblebuzzed, SandTrap, PowershotHit, UmbrellaStand, Dizziness, Thunderstorm, Railgun }

public enum EliminationReason { None, Territory }

public enum PlayerMatchResolution { None, Eliminated }

public enum Team { None }

public partial class MatchSettings
{
    public float HoleOverviewDuration { get; set; } = 3f;
    public float TeeOffCountdownDuration { get; set; } = 3f;
    public float MatchDuration { get; set; } = 300f;
    public float OvertimeDuration { get; set; } = 30f;
    public float StartNextMatchDelay { get; set; } = 8f;
    public float FinishCourseDelay { get; set; } = 10f;
    public int KnockoutPoints { get; set; } = 1;
    // Points for finishing a hole 1st, 2nd, ...; later finishers get the last entry.
    public int[] PointsPerFinishPosition { get; set; } = { 5, 3, 2, 1 };
}

public partial class CourseCollection
{
    public CourseData[] Courses;
    public List<HoleData> allHoles = new List<HoleData>();
}

public partial class CourseData : ScriptableObject
{
    public HoleData[] Holes;
}

public partial class HoleData : ScriptableObject
{
    public sealed class LocalizedText
    {
        public string Text;
        public string GetLocalizedString() => Text;
    }

    public SceneReference Scene { get; set; }
    public LocalizedText LocalizedName { get; set; }
    public int Par { get; set; } = 3;
    // Where the tee and the pin stand in the hole's scene (the level built on load).
    public Vector3 TeePosition { get; set; }
    public Vector3 PinPosition { get; set; } = new Vector3(0f, 0f, 120f);

    // Driver: a hole by scene name, display name and par, its pin 40 m per par away from the tee.
    public static HoleData StandInCreate(string scene, string displayName, int par) => new HoleData
    {
        name = displayName,
        Scene = new SceneReference(scene),
        LocalizedName = new LocalizedText { Text = displayName },
        Par = par,
        PinPosition = new Vector3(0f, 0f, 40f * par),
    };
}

// What the server keeps from hole to hole (scores, bags, streaks) while levels are loaded.
public static partial class ServerPersistentCourseData
{
    public static int nextHoleIndex;
    public static readonly List<CourseManager.PlayerState> playerStates = new List<CourseManager.PlayerState>();
    public static readonly Dictionary<ulong, InventorySlot[]> playerInventories = new Dictionary<ulong, InventorySlot[]>();
    public static readonly Dictionary<CourseManager.PlayerPair, CourseManager.KnockoutStreak> playerKnockoutStreaks = new Dictionary<CourseManager.PlayerPair, CourseManager.KnockoutStreak>();
    public static readonly HashSet<CourseManager.PlayerPair> playerDominations = new HashSet<CourseManager.PlayerPair>();
    public static readonly Dictionary<Team, CourseManager.TeamState> teamStates = new Dictionary<Team, CourseManager.TeamState>();

    public static void SetNextHoleIndex(int index) { nextHoleIndex = index; }

    internal static void Clear()
    {
        nextHoleIndex = 0;
        playerStates.Clear();
        playerInventories.Clear();
        playerKnockoutStreaks.Clear();
        playerDominations.Clear();
        teamStates.Clear();
    }
}

public partial class CourseManager : NetworkBehaviour
{
    public partial struct PlayerState
    {
        public ulong playerGuid;
        public int matchScore;
        public int courseScore;
        public int matchStrokes;
        public int matchKnockouts;
        public int courseStrokesOnFinishedHoles;
        public int courseParOnFinishedHoles;
        public PlayerMatchResolution matchResolution;
        public bool holedOut;
    }

    public partial struct KnockoutStreak { public int count; }

    public partial struct PlayerPair
    {
        public ulong first, second;
        public PlayerPair(ulong first, ulong second) { this.first = first; this.second = second; }
    }

    public partial struct TeamState { public int score; }

    const int DominationStreak = 3;
    static CourseManager instance;
    static MatchState matchState;
    static int currentHoleCourseIndex = -1;
    static readonly SyncList<PlayerState> playerStates = new SyncList<PlayerState>();
    // Who holed out on this hole, in order.
    static readonly List<ulong> finishOrder = new List<ulong>();

    public static event Action<MatchState, MatchState> MatchStateChanged;

    public static MatchState MatchState => matchState;
    public static int CurrentHoleCourseIndex => currentHoleCourseIndex;
    public static SyncList<PlayerState> PlayerStates => playerStates;
    // The hole whose level is loaded (a course hole, or another hole a bonus round loaded by scene name).
    public static HoleData CurrentHole { get; private set; }

    internal static void ResetStatics()
    {
        instance = null;
        matchState = MatchState.Warmup;
        currentHoleCourseIndex = -1;
        playerStates.Clear();
        finishOrder.Clear();
        CurrentHole = null;
        ServerPersistentCourseData.Clear();
    }

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    void SetMatchState(MatchState next)
    {
        MatchState previous = matchState;
        if (previous == next) return;
        matchState = next;
        MatchStateChanged?.Invoke(previous, next);
    }

    // ---- Driver ----

    // Driver: the host starts the course (what the match setup's Start button does). Hole 1 loads in Warmup.
    public static void StandInStartCourse() { ServerStartCourse(); }

    // Driver: the hole being played ends now (as when every player has finished).
    public static void StandInFinishHole() { if (instance != null && matchState == MatchState.Ongoing) instance.ServerEndMatch(); }

    internal static void ServerStartCourse()
    {
        if (instance == null || currentHoleCourseIndex >= 0 || GameManager.CurrentCourse == null) return;
        instance.StopAllCoroutines();
        ServerPersistentCourseData.Clear();
        playerStates.Clear();
        RegisterPlayers();
        instance.ServerStartNextMatch(false);
    }

    // ---- Levels ----

    public void ServerStartNextMatch(bool forceFinishCourse)
    {
        if (!isServer) return;
        StartCoroutine(ServerStartNextMatchRoutine(forceFinishCourse));
    }

    IEnumerator ServerStartNextMatchRoutine(bool forceFinishCourse)
    {
        CourseData course = GameManager.CurrentCourse;
        int next = currentHoleCourseIndex + 1;
        if (forceFinishCourse || course == null || next >= course.Holes.Length)
        {
            EndCourse();
            yield break;
        }
        // Hole 1 loads while the lobby is still in Warmup; a new course starts from zero, with empty bags.
        bool courseStart = currentHoleCourseIndex < 0;
        if (!courseStart) SetMatchState(MatchState.EnteringLevel);
        ServerSavePersistentData(!courseStart);
        string scene = course.Holes[next].Scene.Name;
        ServerPersistentCourseData.SetNextHoleIndex(next);
        yield return null; // the level loads
        ServerOnLevelLoaded(scene);
    }

    void ServerOnLevelLoaded(string scene)
    {
        StandIn.LoadScene(scene);
        foreach (var lobby in DrivingRangeManager.All.ToArray()) if (lobby != null) lobby.gameObject.SetActive(false);
        currentHoleCourseIndex = ServerPersistentCourseData.nextHoleIndex;
        CurrentHole = FindHole(scene) ?? GameManager.CurrentCourse.Holes[currentHoleCourseIndex];
        Level.Build(CurrentHole);
        ServerRestorePersistentData();
        SetMatchState(MatchState.OverviewCountdown);
        StartCoroutine(HoleOverviewAndTeeOffCountdownRoutine());
    }

    static HoleData FindHole(string scene)
    {
        var all = new List<HoleData>();
        var col = GameManager.AllCourses;
        if (GameManager.CurrentCourse != null) all.AddRange(GameManager.CurrentCourse.Holes);
        if (col != null && col.allHoles != null) all.AddRange(col.allHoles);
        if (col != null && col.Courses != null) foreach (var c in col.Courses) if (c != null && c.Holes != null) all.AddRange(c.Holes);
        foreach (var h in all) if (h != null && h.Scene != null && h.Scene.Name == scene) return h;
        return null;
    }

    IEnumerator HoleOverviewAndTeeOffCountdownRoutine()
    {
        MatchSettings settings = GameManager.MatchSettings;
        float remaining = settings.HoleOverviewDuration;
        while (remaining > 0f)
        {
            yield return null;
            remaining -= Time.deltaTime;
        }
        SetMatchState(MatchState.Preround);
        remaining = settings.TeeOffCountdownDuration;
        while (remaining > 0f)
        {
            yield return null;
            remaining -= Time.deltaTime;
        }
        SetMatchState(MatchState.Ongoing);
        MatchEndCountdown.ServerStart(settings.MatchDuration);
    }

    void Update()
    {
        if (!isServer) return;
        RegisterPlayers();
        if (matchState != MatchState.Ongoing) return;
        if (MatchEndCountdown.ServerOvertimeOver() || AllPlayersResolved()) ServerEndMatch();
    }

    static bool AllPlayersResolved()
    {
        if (playerStates.Count == 0) return false;
        foreach (var s in playerStates) if (!s.holedOut && s.matchResolution == PlayerMatchResolution.None) return false;
        return true;
    }

    void ServerEndMatch()
    {
        int par = CurrentHole != null ? CurrentHole.Par : 3;
        int[] table = GameManager.MatchSettings.PointsPerFinishPosition;
        for (int i = 0; i < playerStates.Count; i++)
        {
            PlayerState s = playerStates[i];
            // Finishing the hole earns points by finishing place.
            int place = finishOrder.IndexOf(s.playerGuid);
            int points = place >= 0 && s.matchResolution == PlayerMatchResolution.None && table != null && table.Length > 0
                ? table[Mathf.Min(place, table.Length - 1)] : 0;
            s.matchScore += points;
            s.courseScore += points;
            s.courseStrokesOnFinishedHoles += s.matchStrokes;
            s.courseParOnFinishedHoles += par;
            playerStates[i] = s;
        }
        MatchEndCountdown.ServerHide();
        SetMatchState(MatchState.HoleResults);
        ScoreboardEntry.ShowAll(playerStates);
        StartCoroutine(ServerFinishMatchDelayed());
    }

    IEnumerator ServerFinishMatchDelayed()
    {
        bool lastMatch = IsLastMatchOfCourse();
        MatchSettings settings = GameManager.MatchSettings;
        float delay = lastMatch ? settings.FinishCourseDelay : settings.StartNextMatchDelay;
        for (float waited = 0f; waited < delay; waited += Time.deltaTime) yield return null;
        if (lastMatch) EndCourse();
        else ServerStartNextMatch(false);
    }

    public static bool IsLastMatchOfCourse()
    {
        CourseData course = GameManager.CurrentCourse;
        return course == null || course.Holes == null || currentHoleCourseIndex >= course.Holes.Length - 1;
    }

    // Back to the lobby: the course is over (or was cut short).
    public static void EndCourse()
    {
        if (instance == null) return;
        instance.StopAllCoroutines();
        ServerPersistentCourseData.Clear();
        currentHoleCourseIndex = -1;
        CurrentHole = null;
        MatchEndCountdown.ServerHide();
        foreach (var lobby in DrivingRangeManager.All.ToArray()) if (lobby != null) lobby.gameObject.SetActive(true);
        StandIn.LoadScene(DrivingRangeManager.SceneName);
        instance.SetMatchState(MatchState.Warmup);
    }

    // ---- Players and scores ----

    static void RegisterPlayers()
    {
        foreach (var p in FindObjectsOfType<PlayerInfo>())
        {
            if (p.PlayerId == null || IndexOf(p.PlayerId.Guid) >= 0) continue;
            playerStates.Add(new PlayerState { playerGuid = p.PlayerId.Guid });
        }
    }

    static int IndexOf(ulong guid)
    {
        for (int i = 0; i < playerStates.Count; i++) if (playerStates[i].playerGuid == guid) return i;
        return -1;
    }

    static int IndexOf(PlayerInfo player) => player != null && player.PlayerId != null ? IndexOf(player.PlayerId.Guid) : -1;

    static void Change(PlayerInfo player, Func<PlayerState, PlayerState> change)
    {
        int i = IndexOf(player);
        if (i >= 0) playerStates[i] = change(playerStates[i]);
    }

    public static PlayerState GetLocalPlayerState()
    {
        PlayerInfo local = GameManager.LocalPlayerInfo;
        int i = IndexOf(local);
        return i >= 0 ? playerStates[i] : default;
    }

    // Scores: save before a level loads, take back after (a bonus round swaps these out and in).
    static void ServerSavePersistentData(bool withBags)
    {
        ServerPersistentCourseData.playerStates.Clear();
        ServerPersistentCourseData.playerStates.AddRange(playerStates);
        if (withBags) foreach (var p in FindObjectsOfType<PlayerInfo>())
            if (p.PlayerId != null && p.Inventory != null)
                ServerPersistentCourseData.playerInventories[p.PlayerId.Guid] = p.Inventory.slots.ToArray();
    }

    static void ServerRestorePersistentData()
    {
        playerStates.Clear();
        finishOrder.Clear();
        foreach (var saved in ServerPersistentCourseData.playerStates)
        {
            PlayerState s = saved;
            s.matchScore = s.matchStrokes = s.matchKnockouts = 0;
            s.matchResolution = PlayerMatchResolution.None;
            s.holedOut = false;
            playerStates.Add(s);
        }
        RegisterPlayers();
        foreach (var p in FindObjectsOfType<PlayerInfo>())
        {
            if (p.PlayerId == null || p.Inventory == null) continue;
            ServerPersistentCourseData.playerInventories.TryGetValue(p.PlayerId.Guid, out InventorySlot[] bag);
            var slots = p.Inventory.slots;
            for (int i = 0; i < slots.Count; i++) slots[i] = bag != null && i < bag.Length ? bag[i] : default;
        }
    }

    // A swing (or a putt) of this player's ball.
    public static void InformPlayerStroke(PlayerGolfer golfer)
    {
        Change(golfer != null ? golfer.PlayerInfo : null, s => { s.matchStrokes++; return s; });
    }

    public static void AddPenaltyStroke(PlayerGolfer penalizedPlayer)
    {
        Change(penalizedPlayer != null ? penalizedPlayer.PlayerInfo : null, s => { s.matchStrokes++; return s; });
    }

    // The player's ball is in the hole.
    public static void InformPlayerHoledOut(PlayerGolfer golfer)
    {
        int i = IndexOf(golfer != null ? golfer.PlayerInfo : null);
        if (i < 0 || playerStates[i].holedOut) return;
        PlayerState s = playerStates[i];
        s.holedOut = true;
        playerStates[i] = s;
        finishOrder.Add(s.playerGuid);
    }

    public static void InformPlayerKnockedOutInternal(PlayerMovement knockedOutPlayer, PlayerInfo responsiblePlayer, KnockoutType knockoutType, out bool knockoutCounted)
    {
        PlayerInfo victim = knockedOutPlayer != null ? knockedOutPlayer.PlayerInfo : null;
        knockoutCounted = victim != null && responsiblePlayer != null && responsiblePlayer != victim
            && matchState == MatchState.Ongoing && IndexOf(responsiblePlayer) >= 0;
        if (!knockoutCounted) return;
        int points = GameManager.MatchSettings.KnockoutPoints;
        Change(responsiblePlayer, s => { s.matchKnockouts++; s.matchScore += points; s.courseScore += points; return s; });
        // Knocking out the same player again and again makes a streak; the victim's own streak on the attacker ends.
        var pair = new PlayerPair(responsiblePlayer.PlayerId.Guid, victim.PlayerId.Guid);
        var streaks = ServerPersistentCourseData.playerKnockoutStreaks;
        streaks.TryGetValue(pair, out KnockoutStreak streak);
        streak.count++;
        streaks[pair] = streak;
        streaks.Remove(new PlayerPair(pair.second, pair.first));
        ServerPersistentCourseData.playerDominations.Remove(new PlayerPair(pair.second, pair.first));
        if (streak.count >= DominationStreak) ServerPersistentCourseData.playerDominations.Add(pair);
    }

    public static void SetPlayerMatchResolution(PlayerGolfer golfer, PlayerMatchResolution resolution)
    {
        Change(golfer != null ? golfer.PlayerInfo : null, s => { s.matchResolution = resolution; return s; });
    }

    public static void InformPlayerEliminated(PlayerGolfer eliminatedPlayer, PlayerInfo responsiblePlayer, EliminationReason reason, EliminationReason secondaryReason, ItemUseId itemUseId)
    {
        SetPlayerMatchResolution(eliminatedPlayer, PlayerMatchResolution.Eliminated);
    }

    // ---- Items placed by the server ----

    public static void ServerSpawnLandmine(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity,
        LandmineArmType armType, ItemUseId itemUseId, PlayerInventory owner)
    {
        var go = new GameObject("Landmine");
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<Landmine>().ServerInitialize(owner, velocity, angularVelocity, armType, itemUseId);
    }
}

public partial class ScoreboardEntry : MonoBehaviour
{
    // The text labels of one row.
    public sealed class Label
    {
        public string text { get; set; } = "";
    }

    public new Label name = new Label();
    public Label score = new Label();

    public void PopulateWith(CourseManager.PlayerState playerState)
    {
        PlayerInfo.playerInfoPerPlayerGuid.TryGetValue(playerState.playerGuid, out PlayerInfo player);
        name.text = player != null && player.PlayerId != null ? player.PlayerId.PlayerName : playerState.playerGuid.ToString();
        score.text = playerState.courseScore + " (" + (playerState.matchScore >= 0 ? "+" : "") + playerState.matchScore + ")";
    }

    // The scoreboard: one row per player, filled in order of course score.
    internal static void ShowAll(IEnumerable<CourseManager.PlayerState> states)
    {
        var rows = FindObjectsOfType<ScoreboardEntry>();
        var ordered = states.OrderByDescending(s => s.courseScore).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            ScoreboardEntry row = i < rows.Length ? rows[i] : new GameObject("ScoreboardEntry").AddComponent<ScoreboardEntry>();
            row.PopulateWith(ordered[i]);
        }
        for (int i = ordered.Count; i < rows.Length; i++) Destroy(rows[i].gameObject);
    }
}

public partial class MatchEndCountdown : NetworkBehaviour
{
    static MatchEndCountdown instance;
    static float remaining;
    static float overtimeLeft;
    bool isVisible;
    bool isInOvertime;

    public static float DisplayedTime => Mathf.Max(0f, Mathf.CeilToInt(remaining));
    public bool NetworkisVisible { get => isVisible; set => isVisible = value; }
    public bool NetworkisInOvertime { get => isInOvertime; set => isInOvertime = value; }

    void Awake() { instance = this; }

    internal static void ServerStart(float seconds)
    {
        remaining = seconds;
        overtimeLeft = GameManager.MatchSettings.OvertimeDuration;
        if (instance == null) return;
        instance.isVisible = true;
        instance.isInOvertime = false;
    }

    internal static void ServerHide()
    {
        if (instance == null) return;
        instance.isVisible = false;
        instance.isInOvertime = false;
    }

    // True once the match time and the overtime after it have run out.
    internal static bool ServerOvertimeOver() => instance != null && instance.isInOvertime && overtimeLeft <= 0f;

    void Update()
    {
        if (!isVisible) return;
        if (remaining > 0f) { remaining -= Time.deltaTime; return; }
        isInOvertime = true;
        overtimeLeft -= Time.deltaTime;
    }
}
