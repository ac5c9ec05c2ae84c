// Stand-in of the game's managers and level objects (game manager, network manager, menus, lobby, hole, tee,
// hazards, wind), written from the plug-in's callers (not the real game).
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Steamworks.Data;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public static CourseCollection AllCourses { get; private set; }
    public static CourseData CurrentCourse { get; private set; }
    public static AllItemsData AllItems { get; private set; }
    public static Camera Camera { get; private set; }
    public static GolfBallSettings GolfBallSettings { get; private set; }
    public static GolfSettings GolfSettings { get; private set; }
    public static ItemSettings ItemSettings { get; private set; }
    public static LayerSettings LayerSettings { get; private set; }
    public static PlayerMovementSettings PlayerMovementSettings { get; private set; }
    public static MatchSettings MatchSettings { get; private set; }
    public static ItemSpawnerSettings ItemSpawnerSettings { get; private set; }
    public static GolfCartMovementSettings GolfCartMovementSettings { get; private set; }
    public static TrafficSettings TrafficSettings { get; private set; }

    public static PlayerInfo LocalPlayerInfo
    {
        get
        {
            foreach (var p in FindObjectsOfType<PlayerInfo>()) if (p.isLocalPlayer) return p;
            return null;
        }
    }

    // Driver: as the host, builds the game's managers and settings, a course of `holes` holes (par 3, 4, 5, ...)
    // and the lobby (driving range) the course starts from. Run after StandIn.Reset; returns the course manager.
    public static CourseManager StandInSetup(int holes = 3)
    {
        CourseManager.ResetStatics();
        DrivingRangeManager.All.Clear();
        BNetworkManager.StandInSetLobby(null);
        NetworkServer.active = true;
        GolfBallSettings = new GolfBallSettings();
        GolfSettings = new GolfSettings();
        ItemSettings = new ItemSettings();
        LayerSettings = new LayerSettings();
        PlayerMovementSettings = new PlayerMovementSettings();
        MatchSettings = new MatchSettings();
        ItemSpawnerSettings = new ItemSpawnerSettings();
        GolfCartMovementSettings = new GolfCartMovementSettings();
        TrafficSettings = new TrafficSettings();
        AllItems = AllItemsData.CreateDefault();
        TerrainManager.Settings = TerrainManagerSettings.CreateDefault();

        var course = new CourseData { name = "Stand-in Course" };
        course.Holes = Enumerable.Range(1, holes).Select(i => HoleData.StandInCreate("Hole" + i, "Hole " + i, 3 + (i - 1) % 3)).ToArray();
        AllCourses = new CourseCollection { Courses = new[] { course }, allHoles = new List<HoleData>(course.Holes) };
        CurrentCourse = course;

        var root = new GameObject("GameManager");
        root.AddComponent<GameManager>();
        root.AddComponent<BNetworkManager>();
        root.AddComponent<WindManager>();
        root.AddComponent<MatchEndCountdown>();
        root.AddComponent<ThunderstormManager>();
        var courseManager = root.AddComponent<CourseManager>();
        Camera = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.transform.position = new Vector3(0f, 3f, -6f);
        var lobby = new GameObject("DrivingRange");
        lobby.AddComponent<DrivingRangeManager>();
        lobby.AddComponent<MatchSetupMenu>();
        StandIn.LoadScene(DrivingRangeManager.SceneName);
        return courseManager;
    }
}

// The objects of a hole's level, built when its scene loads.
internal static class Level
{
    static GameObject root;

    internal static void Build(HoleData hole)
    {
        if (root != null) Object.Destroy(root);
        foreach (var mine in Object.FindObjectsOfType<Landmine>()) Object.Destroy(mine.gameObject);
        foreach (var storm in Object.FindObjectsOfType<Thunderstorm>()) Object.Destroy(storm.gameObject);
        foreach (var cart in Object.FindObjectsOfType<GolfCartInfo>()) Object.Destroy(cart.gameObject);
        root = new GameObject("Level " + hole.Scene.Name);
        var terrain = root.AddComponent<TerrainManager>();
        terrain.StandInPaint(hole.TeePosition, 3f, TerrainLayer.TeeTiles);
        terrain.StandInPaint(hole.PinPosition, 8f, TerrainLayer.Green);
        root.AddComponent<MainOutOfBoundsHazard>();
        Place<GolfTeeingPlatform>("Tee", hole.TeePosition);
        Place<GolfHole>("Hole", hole.PinPosition);
        Place<ItemSpawner>("ItemBox", hole.TeePosition + (hole.PinPosition - hole.TeePosition) * 0.5f);
        WindManager.ServerRandomizeWind();
        // Everyone starts the hole at the tee, side by side, facing the pin.
        Vector3 toPin = hole.PinPosition - hole.TeePosition;
        toPin.y = 0f;
        Quaternion facing = toPin.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPin) : Quaternion.identity;
        int i = 0;
        foreach (var p in Object.FindObjectsOfType<PlayerInfo>())
        {
            if (p.Movement == null) continue;
            p.Movement.Teleport(hole.TeePosition + facing * Vector3.right * (1.5f * i++) + Vector3.up, facing, false);
        }
    }

    static void Place<T>(string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.transform.position = position;
        go.AddComponent<T>();
    }
}

public partial class BNetworkManager : NetworkManager
{
    static Lobby steamLobby;
    static bool hasSteamLobby;

    public static bool IsSteamLobbyValid() => hasSteamLobby;

    // Driver: the lobby this player is in (null: none).
    public static void StandInSetLobby(Lobby? lobby)
    {
        hasSteamLobby = lobby.HasValue;
        steamLobby = lobby ?? default;
    }
}

public partial class MainMenu : MonoBehaviour
{
    const float IntroDuration = 2f;
    float introTime;
    bool finishedIntro;

    void Update()
    {
        if (finishedIntro) return;
        introTime += Time.deltaTime;
        finishedIntro = introTime >= IntroDuration;
    }
}

// The lobby's match setup: its Start button starts the course; pressed again, it ends the running one.
public partial class MatchSetupMenu : MonoBehaviour
{
    public void StartOrCancelMatch()
    {
        if (CourseManager.MatchState == MatchState.Warmup && CourseManager.CurrentHoleCourseIndex < 0) CourseManager.ServerStartCourse();
        else CourseManager.EndCourse();
    }
}

// The driving range, where the lobby waits before a course.
public partial class DrivingRangeManager : MonoBehaviour
{
    internal const string SceneName = "DrivingRange";
    internal static readonly List<DrivingRangeManager> All = new List<DrivingRangeManager>();

    void Awake() { All.Add(this); }
    void OnDestroy() { All.Remove(this); }
}

public partial class LayerSettings
{
    public LayerMask PlayerGroundableMask { get; set; } = 1;
    public LayerMask GolfCartGroundMask { get; set; } = 1;
    public LayerMask FoliageMask { get; set; } = 1 << 8;
    public LayerMask GunHittablesMask { get; set; } = ~(1 << 8);
}

public partial class GolfTeeingPlatform : MonoBehaviour
{
}

public partial class GolfHole : MonoBehaviour
{
}

public static partial class GolfHoleManager
{
    public static GolfHole MainHole => Object.FindObjectOfType<GolfHole>();
}

public enum OutOfBoundsHazardType { None, Water }

// The level's main out-of-bounds volume: everything below Height is out (water when Type is Water).
public partial class MainOutOfBoundsHazard : MonoBehaviour
{
    static MainOutOfBoundsHazard instance;
    public OutOfBoundsHazardType type;
    public float height = -10f;

    public static OutOfBoundsHazardType Type => instance != null ? instance.type : OutOfBoundsHazardType.None;
    public static float Height => instance != null ? instance.height : float.NegativeInfinity;

    void Awake() { instance = this; }
}

// A further out-of-bounds area of the level (a pond, a pit), its colliders on child objects.
public partial class SecondaryOutOfBoundsHazard : MonoBehaviour
{
    public OutOfBoundsHazardType Type { get; set; }
}

public partial class WindManager : NetworkBehaviour
{
    const float KmhToMetresPerSecond = 1f / 3.6f;
    static WindManager instance;
    int currentWindSpeed;
    int currentWindAngle;

    public static int MaxPossibleWindSpeed => 30;
    public static int CurrentWindSpeed => instance != null ? instance.currentWindSpeed : 0;
    public int NetworkcurrentWindSpeed { get => currentWindSpeed; set => currentWindSpeed = value; }
    public int NetworkcurrentWindAngle { get => currentWindAngle; set => currentWindAngle = value; }

    // The wind's velocity in metres per second: blowing towards its angle (degrees around up, 0 = +z).
    public static Vector3 Wind => instance == null ? Vector3.zero
        : Quaternion.Euler(0f, instance.currentWindAngle, 0f) * Vector3.forward * (instance.currentWindSpeed * KmhToMetresPerSecond);

    void Awake() { instance = this; }

    // A new wind for each hole.
    internal static void ServerRandomizeWind()
    {
        if (instance == null) return;
        instance.currentWindSpeed = Random.Range(0, MaxPossibleWindSpeed + 1);
        instance.currentWindAngle = Random.Range(0, 360);
    }
}
