// Stand-in of the game's terrain model (ground layers of a level, their settings, the layer under a point),
// written from the plug-in's callers (not the real game).
using System.Collections.Generic;
using UnityEngine;

// Terrain: ordinary ground (the plug-in names only None and BoundaryWall).
public enum TerrainType { None, BoundaryWall, Terrain }

public enum TerrainLayer
{
    Fairway, FairwayYardage, FairwayLush, Green, GreenOld, GreenLush, TeeTiles, Tee_1, Rough, RoughLush, RoughOld, Sand,
    GlobalSand, GlobalTrapSand, IceTiles, OutOfBoundsTiles, AddedOutOfBoundsTiles, IOBTiles, Water, Quicksand, Rocks, TreeCollision,
}

public partial class TerrainLayerSettings : ScriptableObject
{
    public TerrainLayer Layer { get; set; }
    public UnityEngine.TerrainLayer LayerAsset { get; set; }
    public bool DoesOverridePlayerDrag { get; set; }
    public bool DoesOverridePlayerDiveDamping { get; set; }
}

public partial class TerrainManagerSettings
{
    public Dictionary<TerrainLayer, TerrainLayerSettings> LayerSettings = new Dictionary<TerrainLayer, TerrainLayerSettings>();

    // One settings asset per layer; sand, ice and water change how players slide.
    internal static TerrainManagerSettings CreateDefault()
    {
        var settings = new TerrainManagerSettings();
        for (var layer = TerrainLayer.Fairway; layer <= TerrainLayer.TreeCollision; layer++)
        {
            bool slippery = layer == TerrainLayer.IceTiles || layer == TerrainLayer.Water;
            bool heavy = layer == TerrainLayer.Sand || layer == TerrainLayer.GlobalSand || layer == TerrainLayer.GlobalTrapSand || layer == TerrainLayer.Quicksand;
            var asset = new UnityEngine.TerrainLayer { name = layer + " layer", diffuseTexture = new Texture2D(4, 4) };
            settings.LayerSettings[layer] = new TerrainLayerSettings
            {
                name = layer.ToString(), Layer = layer, LayerAsset = asset,
                DoesOverridePlayerDrag = slippery || heavy, DoesOverridePlayerDiveDamping = slippery,
            };
        }
        return settings;
    }
}

// The level's ground: a flat floor whose layer is the level's first (fairway) except where areas of other layers lie.
public partial class TerrainManager : MonoBehaviour
{
    static TerrainManager instance;
    public static TerrainManagerSettings Settings { get; internal set; }

    readonly List<TerrainLayer> levelLayers = new List<TerrainLayer> { TerrainLayer.Fairway, TerrainLayer.Rough, TerrainLayer.Green, TerrainLayer.TeeTiles };
    readonly List<(Vector3 center, float radius, int index)> areas = new List<(Vector3, float, int)>();
    public UnityEngine.TerrainLayer[] layersInLevel = new UnityEngine.TerrainLayer[0];

    void Awake()
    {
        instance = this;
        var floor = gameObject.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(2000f, 1f, 2000f);
        UpdateLayersInLevel();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void UpdateLayersInLevel()
    {
        layersInLevel = new UnityEngine.TerrainLayer[levelLayers.Count];
        for (int i = 0; i < levelLayers.Count; i++)
            layersInLevel[i] = Settings != null && Settings.LayerSettings.TryGetValue(levelLayers[i], out var s) ? s.LayerAsset : null;
    }

    // Driver (and level building): a disc of the given layer on the ground, on top of the areas before it.
    public void StandInPaint(Vector3 center, float radius, TerrainLayer layer)
    {
        int index = levelLayers.IndexOf(layer);
        if (index < 0) { levelLayers.Add(layer); index = levelLayers.Count - 1; UpdateLayersInLevel(); }
        areas.Add((center, radius, index));
    }

    public int GetDominantLevelLayerIndexAtPoint(Vector3 worldPoint)
    {
        for (int i = areas.Count - 1; i >= 0; i--)
        {
            Vector3 d = worldPoint - areas[i].center;
            d.y = 0f;
            if (d.magnitude <= areas[i].radius) return areas[i].index;
        }
        return 0;
    }

    public static TerrainLayer LevelLayerToGlobal(int levelLayerIndex)
    {
        if (instance == null) throw new System.InvalidOperationException("No level is loaded.");
        return instance.levelLayers[levelLayerIndex];
    }

    public static TerrainLayer GetDominantGlobalLayerAtPoint(Vector3 worldPoint) =>
        instance == null ? TerrainLayer.Fairway : LevelLayerToGlobal(instance.GetDominantLevelLayerIndexAtPoint(worldPoint));

    public TerrainLayerSettings GetDominantLayerSettingsAtPoint(Vector3 worldPoint) =>
        Settings != null && Settings.LayerSettings.TryGetValue(LevelLayerToGlobal(GetDominantLevelLayerIndexAtPoint(worldPoint)), out var s) ? s : null;
}
