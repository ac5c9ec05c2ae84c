/*
 * Keeps a set of painted circles, each either ice or fairway, and answers whether a world point
 * lies inside one. This player's fairway circles and, on the host, ice circles are encoded as text
 * and published through Chaos lobby and member values. Rebuild reads every source back, decodes
 * them into the one array that Find scans, and keeps a mesh disc per circle in step with it. Tick
 * throttles this to every quarter second and first rescans the scene's layer slots, which
 * OverrideLevelIndex uses to translate level layer indices. ResetHole clears the local lists, the
 * published text, the array and the discs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace HoleBuffs;

// Ground versions of Freeze Bomb and Groundskeeper: circles of ice or fairway that the
// terrain lookups answer for, shared through the lobby and drawn as discs.
public static class GroundPaint
{
    /// <summary>
    /// Every host ice circle uses IceRadius; LandRadius and StopRadius are passed in by the callers
    /// that paint fairway.
    /// </summary>
    public const float IceRadius = 10f;
    public const float LandRadius = 6f;
    public const float StopRadius = 4f;
    public const int MaxPerPlayer = 12;
    /// <summary>
    /// scanned holds the scene name ScanLevel last read, so the slot scan runs once per scene.
    /// </summary>
    private static string scanned;
    /// <summary>
    /// Tick does nothing while Time.time is below this.
    /// </summary>
    private static float nextRead;

    /// <summary>
    /// A painted circle: centre x, y, z, a horizontal radius r, and whether it is ice. The ice flag
    /// is not encoded; Dec sets it from the channel the text came from.
    /// </summary>
    public struct Circle
    {
        public float x, y, z, r;
        public bool ice;
    }

    // Always a fresh array, never edited in place, so readers need no lock.
    private static volatile Circle[] circles = new Circle[0];
    private static TerrainLayer fairwayLayer = TerrainLayer.Fairway;
    /// <summary>
    /// Level slot indices found by ScanLevel, or -1 when the level has no such layer; levelMap
    /// gives the global layer for each slot index.
    /// </summary>
    private static volatile int fairwayLevelIndex = -1;
    private static volatile int iceLevelIndex = -1;
    private static volatile TerrainLayer[] levelMap = new TerrainLayer[0];

    private static readonly List<Circle> mine = new();     // this player
    private static readonly List<Circle> hostIce = new();  // shared, from Freeze Bomb
    private static string lastMine = "", lastIce = "";
    /// <summary>
    /// The concatenation of every source string at the last Rebuild that applied a change.
    /// </summary>
    private static string lastKey = "";

    /// <summary>
    /// A point counts when it is within r of a circle's centre horizontally and within 8 units
    /// vertically. For a circle at the origin with r 6, the point (3, 2, 4) gives 9 + 16 = 25 ≤ 36
    /// and a height gap of 2, so it is inside. Returns true with ice false when only fairway
    /// circles cover the point.
    /// </summary>
    internal static bool Find(Vector3 p, out bool ice)
    {
        ice = false;
        bool any = false;
        var cs = circles;                    // single immutable array, safe to read unlocked
        for (int i = 0; i < cs.Length; i++)
        {
            var c = cs[i];
            float dx = p.x - c.x, dz = p.z - c.z;
            if (dx*dx + dz*dz > c.r*c.r || Math.Abs(p.y - c.y) > 8f) continue;
            if (c.ice) { ice = true; return true; }   // ice wins over fairway
            any = true;
        }
        return any;
    }

    // Out of bounds is never painted; anything that is not already fairway or green becomes fairway.
    static bool IsOutOfBounds(TerrainLayer l) =>
        l == TerrainLayer.OutOfBoundsTiles || l == TerrainLayer.AddedOutOfBoundsTiles ||
        l == TerrainLayer.IOBTiles;

    static bool IsFairwayOrGreen(TerrainLayer l) =>
        l is TerrainLayer.Fairway or TerrainLayer.TeeTiles or TerrainLayer.Tee_1 or TerrainLayer.Green or
        TerrainLayer.FairwayYardage or TerrainLayer.GreenOld or TerrainLayer.FairwayLush or TerrainLayer.GreenLush;

    /// <summary>
    /// The checks run in this order, so out of bounds stays as it is even under ice, and ice
    /// replaces every other layer, fairway and green included.
    /// </summary>
    internal static TerrainLayer Override(TerrainLayer original, bool ice)
    {
        if (IsOutOfBounds(original)) return original;
        if (ice) return TerrainLayer.IceTiles;
        if (!IsFairwayOrGreen(original)) return fairwayLayer;
        return original;
    }

    // Which level slots hold this level's fairway and ice, read once per scene.
    static void ScanLevel()
    {
        // A failure to read the scene name leaves it empty, which is still compared against the
        // last scanned name.
        string name = ""; try { name = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }
        if (name == scanned) return;
        scanned = name;
        iceLevelIndex = -1;
        fairwayLevelIndex = -1;
        fairwayLayer = TerrainLayer.Fairway;
        var seen = new Dictionary<TerrainLayer, int>();
        var map = new List<TerrainLayer>();
        // Walks at most 24 level slots, recording each slot's global layer and the first slot that
        // holds each layer.
        for (int i = 0; i < 24; i++)
        {
            TerrainLayer g; try { g = TerrainManager.LevelLayerToGlobal(i); }
            catch { break; }                  // past the level's list: stop, keep what we have
            map.Add(g);
            if (!seen.ContainsKey(g)) seen[g] = i;
        }
        levelMap = map.ToArray();
        // Fairway is preferred, then tee, then green. With none of them, fairwayLayer stays
        // Fairway and fairwayLevelIndex stays -1.
        foreach (var c in new[] { TerrainLayer.Fairway, TerrainLayer.TeeTiles,
                                  TerrainLayer.Green })
            if (seen.TryGetValue(c, out int at)) { fairwayLayer = c; fairwayLevelIndex = at; break; }
        if (seen.TryGetValue(TerrainLayer.IceTiles, out int iceAt)) iceLevelIndex = iceAt;
    }

    /// <summary>
    /// Follows the same rules as Override, but on level slot indices through levelMap. An index
    /// outside the map, or a level without an ice or fairway slot, leaves the original index.
    /// </summary>
    internal static int OverrideLevelIndex(int original, bool ice)
    {
        try
        {
            var map = levelMap;
            if (original < 0 || original >= map.Length) return original;
            var layer = map[original];
            if (IsOutOfBounds(layer)) return original;
            if (ice) return iceLevelIndex >= 0 ? iceLevelIndex : original;
            return IsFairwayOrGreen(layer) || fairwayLevelIndex < 0 ? original : fairwayLevelIndex;
        }
        catch
        {
            return original;
        }
    }

    /// <summary>
    /// Writes circles as "x,y,z,r" joined by semicolons, with one decimal and the invariant
    /// culture. A circle at (1.23, 0, -4.56) with r 6 becomes "1.2,0.0,-4.6,6.0"; the ice flag is
    /// dropped.
    /// </summary>
    static string Enc(IEnumerable<Circle> cs) =>
        string.Join(";", cs.Select(c => string.Format(CultureInfo.InvariantCulture,
            "{0:0.0},{1:0.0},{2:0.0},{3:0.0}", c.x, c.y, c.z, c.r)));

    /// <summary>
    /// Null or empty text gives an empty list. An entry without exactly four parseable numbers is
    /// skipped rather than failing the whole string.
    /// </summary>
    static List<Circle> Dec(string s, bool ice)
    {
        var decoded = new List<Circle>();
        foreach (var part in (s ?? "").Split(';'))
        {
            var f = part.Split(',');
            if (f.Length != 4) continue;
            var v = new float[4];
            bool ok = true;
            for (int i = 0; i < 4; i++)
                ok &= float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
            if (ok) decoded.Add(new Circle { x = v[0], y = v[1], z = v[2], r = v[3], ice = ice });
        }
        return decoded;
    }

    // ---- ours ------------------------------------------------------------

    public static void AddFairway(Vector3 at, float radius)
    {
        // Checks against all current fairway circles, whoever painted them. With an existing r 6
        // disc at the origin and a new r 4 disc centred 3 away, 3 + 2 = 5 < 6, so nothing is
        // added.
        foreach (var c in circles)
        {
            // A new disc mostly inside an existing fairway disc adds nothing.
            if (c.ice) continue;
            var d = new Vector2(at.x - c.x, at.z - c.z);
            if (d.magnitude + radius * 0.5f < c.r) return;
        }
        // Only the newest MaxPerPlayer circles are kept, oldest dropped first, and the whole list
        // is republished as this player's member value.
        mine.Add(new Circle { x = at.x, y = at.y, z = at.z, r = radius });
        while (mine.Count > MaxPerPlayer) mine.RemoveAt(0);
        Chaos.SetMine("hb_paint", Enc(mine));
        Rebuild();
    }

    public static void HostIce(Vector3 at)
    {
        // Only the host adds ice. It keeps the 16 newest circles and publishes them as a lobby
        // value that other players read in Rebuild.
        if (!Settings.IsHost) return;
        hostIce.Add(new Circle { x = at.x, y = at.y, z = at.z, r = IceRadius, ice = true });
        while (hostIce.Count > 16) hostIce.RemoveAt(0);
        Chaos.SetLobby("hb_ice", Enc(hostIce));
        Rebuild();
    }

    // ---- life cycle --------------------------------------------------------

    // Clears this player's paint, the host's ice and every disc.
    public static void ResetHole()
    {
        mine.Clear();
        Chaos.SetMine("hb_paint", "");
        if (Settings.IsHost)
        {
            hostIce.Clear();
            Chaos.SetLobby("hb_ice", "");
        }
        circles = new Circle[0];
        // An empty lastKey makes the next Rebuild apply, since its key always holds at least one
        // separator.
        lastKey = "";
        ClearVisuals();
    }

    public static void Tick()
    {
        if (Time.time < nextRead) return;
        nextRead = Time.time + 0.25f;
        ScanLevel();
        Rebuild();
    }

    /// <summary>
    /// The host takes ice from its own list rather than the lobby value. This player's fairway
    /// comes from the local list and other players' from their member values; players without an id
    /// are skipped.
    /// </summary>
    static void Rebuild()
    {
        var all = new List<Circle>();
        var key = new System.Text.StringBuilder();
        string ice = Settings.IsHost ? Enc(hostIce) : Chaos.Lobby("hb_ice");
        all.AddRange(Dec(ice, true));
        key.Append(ice).Append('|');
        foreach (var p in Fx.Players())
        {
            if (p.PlayerId == null) continue;
            string s = Fx.IsMe(p) ? Enc(mine) : Chaos.Member(p.PlayerId.Guid, "hb_paint");
            all.AddRange(Dec(s, false));
            key.Append(s).Append('|');
        }
        // The key is the ice text followed by each player's text in player order, so a change in
        // any source, or in the player list, triggers a rebuild.
        string k = key.ToString();
        if (k == lastKey) return;                 // nothing changed: say nothing, do nothing
        lastKey = k;
        circles = all.ToArray();
        RebuildVisuals(all);
    }

    // ---- visuals ----------------------------------------------------

    static readonly Dictionary<string, GameObject> discs = new();

    static void ClearVisuals()
    {
        // Null entries, left by a failed Disc, are skipped.
        foreach (var d in discs.Values) if (d != null) DestroyDisc(d);
        discs.Clear();
    }

    // A disc's mesh is built for it alone, so it goes with the disc.
    static void DestroyDisc(GameObject d)
    {
        UnityEngine.Object.Destroy(d.GetComponent<MeshFilter>().sharedMesh);
        UnityEngine.Object.Destroy(d);
    }

    static void RebuildVisuals(List<Circle> all)
    {
        // One disc per (kind, x, z, r). The owner is deliberately not part of the key: two
        // players at the same spot, or the host's ice under anyone's fairway, is one patch.
        var want = new HashSet<string>();
        foreach (var c in all)
        {
            // Values are rounded to one decimal and the height is left out, so circles that round
            // alike share one disc.
            string k = $"{c.ice}:{c.x:0.0}:{c.z:0.0}:{c.r:0.0}";
            want.Add(k);
            // Disc can return null; the null is still stored, so the key counts as drawn and is
            // not retried.
            if (!discs.ContainsKey(k)) discs[k] = Disc(c);
        }
        // The stale keys are copied first so entries can be removed while iterating.
        foreach (var k in discs.Keys.Where(k => !want.Contains(k)).ToList())
        {
            if (discs[k] != null) DestroyDisc(discs[k]);
            discs.Remove(k);
        }
    }

    /// <summary>
    /// Stays -1 until Disc computes the mask. If that fails it stays -1, which Raycast treats as
    /// every layer, and the next Disc tries again.
    /// </summary>
    static int groundMask = -1;

    // Drops a disc vertex onto the ground below it, or leaves it level with the centre.
    static UnityEngine.Vector3 Hug(UnityEngine.Vector3 p, UnityEngine.Vector3 center)
    {
        // The ray starts 30 above the centre's height and runs 80 down, so ground from 30 above to
        // 50 below the centre is found. Hits sit 0.04 above the surface.
        if (UnityEngine.Physics.Raycast(new UnityEngine.Vector3(p.x, center.y + 30f, p.z),
                UnityEngine.Vector3.down, out var hit, 80f, groundMask,
                UnityEngine.QueryTriggerInteraction.Ignore))
            return hit.point + UnityEngine.Vector3.up * 0.04f;
        return new UnityEngine.Vector3(p.x, center.y + 0.04f, p.z);
    }

    static GameObject Disc(Circle c)
    {
        try
        {
            if (groundMask == -1)
            {
                groundMask = -1;
                try
                {
                    var ls = GameManager.LayerSettings;
                    groundMask = ls.GolfCartGroundMask.value & ~ls.FoliageMask.value;
                }
                catch { }
            }

            // Eight rings of 36 points plus the centre give 1 + 8 × 36 = 289 vertices. Ring n,
            // segment s sits at index 1 + (n − 1) × 36 + s.
            const int rings = 8, segs = 36;
            var v = new List<Vector3>();
            var t = new List<int>();
            var center = new Vector3(c.x, c.y, c.z);
            v.Add(Hug(center, center));
            for (int ring = 1; ring <= rings; ring++)
            {
                float rr = c.r * ring / rings;
                for (int s = 0; s < segs; s++)
                {
                    float a = s * Mathf.PI * 2f / segs;
                    v.Add(Hug(center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr, center));
                }
            }
            // Centre fan: one triangle per segment between the centre and the first ring, with
            // segment 35 wrapping back to 0.
            for (int s = 0; s < segs; s++)
            {
                t.Add(0); t.Add(1 + (s + 1) % segs); t.Add(1 + s);
            }
            // Each band between ring n and ring n + 1 gets two triangles per segment, 72 per band
            // and 504 over the seven bands.
            for (int ring = 1; ring < rings; ring++)
            {
                int inner = 1 + (ring - 1) * segs, outer = 1 + ring * segs;
                for (int s = 0; s < segs; s++)
                {
                    int s1 = (s + 1) % segs;
                    t.Add(inner + s);  t.Add(inner + s1);  t.Add(outer + s);
                    t.Add(inner + s1); t.Add(outer + s1);  t.Add(outer + s);
                }
            }
            var mesh = new Mesh();
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(c.ice ? "HoleBuffs ice patch" : "HoleBuffs fairway patch");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Looks.Apply(mr, c.ice
                ? new Color(0.72f, 0.88f, 0.97f)
                : new Color(0.35f, 0.58f, 0.22f));
            return go;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[HoleBuffs] Ground patch visual: {e.Message}");
            return null;
        }
    }
}
