/*
 * Builds and tears down the in-world markers for each bonus-round minigame, reads the round's
 * shared settings and results from Steam lobby data, and draws the bonus-round HUD panel. Lobby
 * strings are parsed into cached lists, and Checkpoints and Zone re-parse only when the raw string
 * changes. When they do, they call ClearVisuals, so the next EnsureVisuals rebuilds markers from
 * the fresh data. Every marker GameObject goes into the shared markers list, which ClearVisuals
 * empties along with the checkpoint and coin renderer lists and the visualsBuilt and ringBuilt
 * flags. EnsureVisuals returns without setting visualsBuilt when its data isn't in the lobby yet,
 * so repeated calls retry until a build succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Steamworks;
using UnityEngine;
using HarmonyLib;

namespace HoleBuffs
{
    public static partial class Minigames
    {
        /// <summary>
        /// Only closest-to-pin and target practice freeze movement, and only while a round is
        /// active locally.
        /// </summary>
        public static bool FreezeMovement =>
            active && (game == MiniGame.ClosestToPin || game == MiniGame.TargetPractice);

        public static bool UnlimitedPistol => active && game == MiniGame.Showdown;

        public static bool HostUnlimitedPistol => HostInMinigame && hostGame == MiniGame.Showdown;

        #region The setup's small numbers

        /// <summary>
        /// Hands back the cached list object itself; a new list replaces it only when the lobby
        /// string differs from the last one seen, and that change also clears the built markers.
        /// </summary>
        static List<Vector3> Checkpoints()
        {
            var raw = Lobby(KeyCheckpoints);
            if (raw != cpRaw)
            {
                cpRaw = raw;
                cpCache = ParseVectors(raw);
                ClearVisuals();
            }
            return cpCache;
        }
        static List<Vector2> Zone()
        {
            var raw = Lobby(KeyZone);
            if (raw != zoneRaw)
            {
                zoneRaw = raw;
                zoneCache = new List<Vector2>();
                // A missing key gives one empty pair, which fails parsing, so the zone is empty.
                // Each pair is read as x then z, so the Vector2's y holds world z.
                foreach (var pair in (raw ?? "").Split(';'))
                {
                    var n = pair.Split(',');
                    if (n.Length >= 2 &&
                        float.TryParse(n[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                        float.TryParse(n[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                        zoneCache.Add(new Vector2(x, z));
                }
                ClearVisuals();
            }
            return zoneCache;
        }
        // The zone's center, size and when it closes
        static bool TryStartZone(out Vector3 center, out float radius, out float closeAfter)
        {
            center = Vector3.zero;
            radius = 0f;
            closeAfter = 0f;
            // Each non-numeric field becomes NaN and any NaN rejects the whole string, even one
            // past the fifth field, which is otherwise ignored. For "0,2,0,15,30" the centre is
            // (0,2,0), radius 15 and closeAfter 30.
            var n = (Lobby(KeyStart) ?? "").Split(',')
                .Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN)
                .ToArray();
            if (n.Length < 5 || n.Any(float.IsNaN)) return false;
            center = new Vector3(n[0], n[1], n[2]);
            radius = n[3];
            closeAfter = n[4];
            return true;
        }
        static (string round, ulong winner, string winnerName) WinData()
        {
            // Only p[2] is kept as the name, so a name containing '|' is cut at that pipe.
            var p = (Lobby(KeyWin) ?? "").Split('|');
            // Expects "round|winner guid|winner name". A bad guid yields empty strings and guid 0.
            if (p.Length < 3 || !ulong.TryParse(p[1], out var guid)) return ("", 0, "");
            return (p[0], guid, p[2]);
        }
        static List<Vector3> ParseVectors(string raw)
        {
            var list = new List<Vector3>();
            // A segment with fewer than three numbers or any unparsable field is dropped, so
            // "1,2,3;;4,5" yields just (1,2,3); fields past the third are ignored.
            foreach (var seg in (raw ?? "").Split(';'))
            {
                var n = seg.Split(',')
                    .Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN)
                    .ToArray();
                if (n.Length >= 3 && !n.Any(float.IsNaN))
                    list.Add(new Vector3(n[0], n[1], n[2]));
            }
            return list;
        }
        // A plain number stored under a round name ("round:value")
        static int ParseInt(string raw, string forRound)
        {
            var p = (raw ?? "").Split(':');
            // -1 stands for no value: no colon, another round, or a non-integer. "r3:7" read for
            // round "r3" gives 7, for "r4" gives -1.
            return p.Length < 2 || p[0] != forRound || !int.TryParse(p[1], out var v) ? -1 : v;
        }
        static (int checkpoints, bool over, double sec) ParseRace(string raw)
        {
            var p = (raw ?? "").Split(':');
            // Expects "round:checkpoints:over:sec" for the current round only. over is true only for "1",
            // and an unparsable time becomes 0.
            if (p.Length < 4 || p[0] != round || !int.TryParse(p[1], out var checkpoints))
                return (-1, false, 0);
            double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var sec);
            return (checkpoints, p[2] == "1", sec);
        }
        #endregion
        #region Lobby data

        /// <summary>
        /// Even-odd ray test on the XZ plane: a ray from p toward +x flips inside at each edge it
        /// crosses, with the Vector2 y as world z and p.y ignored. Edges with equal z at both ends
        /// fail the first test, so the division never sees zero. For the square
        /// (0,0),(10,0),(10,10),(0,10) and p at x=5, z=5, only the edge at x=10 lies right of p:
        /// one crossing, inside. Empty or two-point polygons give false.
        /// </summary>
        static bool InPolygon(List<Vector2> poly, Vector3 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.y > p.z) != (b.y > p.z) &&
                    p.x < (b.x - a.x) * (p.z - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }
        static bool Spectating(PlayerInfo p)
        {
            // Any exception while reading spectator state counts as not spectating.
            try { return p.AsSpectator != null && p.AsSpectator.IsSpectating; }
            catch { return false; }
        }
        /// <summary>
        /// A player counts as running the mod when their member data holds a non-empty holebuffs
        /// value.
        /// </summary>
        static bool HasMod(ulong guid) => !string.IsNullOrEmpty(Member(guid, "holebuffs"));
        /// <summary>
        /// Writes are dropped silently when there is no lobby or the call throws; null is stored as
        /// an empty string.
        /// </summary>
        static void SetLobby(string key, string value)
        {
            try
            {
                var lobby = Settings.CurrentLobby();
                if (lobby != null) lobby.Value.SetData(key, value ?? "");
            }
            catch { }
        }
        /// <summary>
        /// With no lobby, or if the call throws, reads give an empty string, so callers can't tell
        /// a missing key from an empty one.
        /// </summary>
        static string Lobby(string key)
        {
            try
            {
                var lobby = Settings.CurrentLobby();
                return lobby == null ? "" : lobby.Value.GetData(key) ?? "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// SetMemberData writes the local player's own member data, which others read back through
        /// Member with this player's id.
        /// </summary>
        static void SetMember(string key, string value)
        {
            try
            {
                var lobby = Settings.CurrentLobby();
                if (lobby != null) lobby.Value.SetMemberData(key, value ?? "");
            }
            catch { }
        }
        static string Member(ulong guid, string key)
        {
            try
            {
                var lobby = Settings.CurrentLobby();
                return lobby == null ? "" :
                    lobby.Value.GetMemberData(new Friend(guid), key) ?? "";
            }
            catch { return ""; }
        }
        #endregion

        /// <summary>
        /// The renderer lists and coin spin data are cleared with the markers because they refer to
        /// the destroyed objects, and resetting both flags lets the next EnsureVisuals build again.
        /// </summary>
        static void ClearVisuals()
        {
            foreach (var m in markers)
            {
                if (m == null) continue;
                // Meshes built at run time (ring, ridges, hoops) go with their objects.
                var mf = m.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("HoleBuffs")) UnityEngine.Object.Destroy(mf.sharedMesh);
                UnityEngine.Object.Destroy(m);
            }
            markers.Clear();
            cpRenderers.Clear();
            coinRenderers.Clear();
            coinSpin.Clear();
            visualsBuilt = false;
            ringBuilt = false;
        }

        /// <summary>
        /// Builds a flat solid annulus whose top lies at center.y and whose bottom sits thickness
        /// below it, with a MeshCollider so it can be stood on.
        /// </summary>
        static GameObject BuildRing(Vector3 center, float outer, float inner, float thickness, Color color, int segments = 128)
        {
            try
            {
                var verts = new List<Vector3>();
                var tris = new List<int>();
                // Each quad is emitted twice with opposite winding, 12 indices in all, so every
                // face renders from both sides.
                void Quad(int q0, int q1, int q2, int q3)
                {
                    tris.Add(q0);
                    tris.Add(q1);
                    tris.Add(q2);
                    tris.Add(q0);
                    tris.Add(q2);
                    tris.Add(q3);
                    tris.Add(q0);
                    tris.Add(q2);
                    tris.Add(q1);
                    tris.Add(q0);
                    tris.Add(q3);
                    tris.Add(q2);
                }
                // Four vertices per step: outer top, inner top, outer bottom, inner bottom. The
                // loop runs segments + 1 times so the last step repeats angle 0 and the final
                // quads close the ring without index wrap-around; 128 segments give 516 vertices
                // and 6,144 indices.
                for (var i = 0; i <= segments; i++)
                {
                    var a = i * Mathf.PI * 2f / segments;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    float ty = 0f;
                    float by = -thickness;
                    verts.Add(d * outer + Vector3.up * ty);
                    verts.Add(d * inner + Vector3.up * ty);
                    verts.Add(d * outer + Vector3.up * by);
                    verts.Add(d * inner + Vector3.up * by);
                }
                for (var i = 0; i < segments; i++)
                {
                    var a = 4 * i;
                    var b = 4 * (i + 1);
                    Quad(a, b, b + 1, a + 1); // top
                    Quad(a + 2, a + 3, b + 3, b + 2); // bottom
                    Quad(a, a + 2, b + 2, b); // outer wall
                    Quad(a + 1, b + 1, b + 3, a + 3); // inner wall
                }
                var mesh = new Mesh { name = "HoleBuffs ring" };
                mesh.SetVertices(verts);
                mesh.SetTriangles(tris, 0);
                // UVs are the local x and z, so texture tiling follows distance on the ground, not
                // the ring's proportions.
                mesh.SetUVs(0, verts.Select(v => new Vector2(v.x, v.z)).ToList());
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                var go = new GameObject("HoleBuffs Showdown ring");
                go.transform.position = center;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                ApplyArenaLook(go.AddComponent<MeshRenderer>(), Vector2.one, color);
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                go.layer = GroundLayer();
                markers.Add(go);
                Plugin.Log.LogInfo($"[HoleBuffs] Built the Showdown ring on layer {go.layer}.");
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[HoleBuffs] Couldn't build the Showdown ring: {e.Message}");
                // Null tells EnsureVisuals that no ring exists, so ringBuilt stays false and no
                // tiers are built.
                return null;
            }
        }

        /// <summary>
        /// Picks a layer for walkable geometry: the layer of whatever lies under the pin, else the
        /// lowest layer in the game's groundable mask, else 0. The mask is read by reflection from
        /// GameManager.LayerSettings.PlayerGroundableMask, and any failure leaves it 0.
        /// </summary>
        static int GroundLayer()
        {
            int mask = 0;
            try
            {
                object settings = AccessTools.Property(typeof(GameManager), "LayerSettings")?.GetValue(null);
                object groundable = settings != null
                    ? AccessTools.Property(settings.GetType(), "PlayerGroundableMask")?.GetValue(settings) : null;
                if (groundable is LayerMask lm) mask = lm.value;
            }
            catch { }
            // ...and which layer's under the pin, from the world itself
            try
            {
                var pin = PinPosition();
                // The ray starts 50 above the pin and reaches 150 below it, ignores triggers, and
                // uses all layers when no mask was found.
                if (pin != null &&
                    Physics.Raycast(pin.Value + Vector3.up * 50f, Vector3.down, out var hit, 200f,
                        mask != 0 ? mask : Physics.AllLayers, QueryTriggerInteraction.Ignore))
                    return hit.collider.gameObject.layer;
            }
            catch { }
            // Lowest set bit of the mask: with bits 3 and 6 set this returns 3.
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
            return 0;
        }

        static void EnsureVisuals()
        {
            // Each branch below returns before setting visualsBuilt when its lobby data or pin is
            // missing, so later calls retry.
            if (visualsBuilt) return;
            if (game == MiniGame.CartRace)
            {
                var cps = Checkpoints();
                if (cps.Count == 0) return;
                visualsBuilt = true;
                foreach (var cp in cps)
                {
                    // Renderers go in beacon, pole pairs, with null kept for a failed cylinder,
                    // because RecolorCheckpoints maps index i to checkpoint i / 2.
                    var beacon = Cylinder(cp + Vector3.up * 0.05f, CheckpointRadius, 0.15f, CpLater);
                    var pole = Cylinder(cp, 0.6f, 40f, CpLater);
                    cpRenderers.Add(beacon != null ? beacon.GetComponent<Renderer>() : null);
                    cpRenderers.Add(pole != null ? pole.GetComponent<Renderer>() : null);
                }
                RecolorCheckpoints();
            }
            else if (UsesRing(game))
            {
                if (!TryRing(out var rc, out var radius, out var innerR, out var yaw12, out float upper)) return;
                visualsBuilt = true;
                ringBuilt = BuildRing(rc, radius, innerR, RingThickness,
                    new Color(0.62f, 0.66f, 0.74f), 128) != null;
                // Tiers need a ring that exists and a positive upper; a tier failure is logged
                // without removing the ring.
                if (ringBuilt && upper > 0)
                    try { BuildTiers(rc, radius, innerR, yaw12, upper, new Color(0.55f, 0.6f, 0.7f)); }
                    catch (Exception x) { Plugin.Log.LogWarning($"[HoleBuffs] Couldn't build the upper tier: {x.Message}"); }
            }
            else if (game == MiniGame.Sumo)
            {
                if (!TryArena(out var c, out var r)) return;
                visualsBuilt = true;
                // For r = 20, round(50) gives 50 segments; the clamp keeps it between 48 and 240.
                int segs = Mathf.Clamp(Mathf.RoundToInt(r * 2.5f), 48, 240);
                for (int i = 0; i < segs; i++)
                {
                    var a = i * Mathf.PI * 2f / segs;
                    var a2 = (i + 1) * Mathf.PI * 2f / segs;
                    // Both ends are snapped to the ground so each edge strip follows the terrain;
                    // near-zero chords are skipped because LookRotation needs a direction.
                    var p1 = Ground(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r);
                    var p2 = Ground(c + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * r);
                    var d = p2 - p1;
                    if (d.sqrMagnitude < 0.0001f) continue;
                    Block((p1 + p2) / 2f + Vector3.up * 0.15f, Quaternion.LookRotation(d.normalized, Vector3.up),
                        new Vector3(0.6f, 0.3f, d.magnitude + 0.1f), Danger, solid: false, textured: false);
                }
                float lo = c.y - 40f, hi = c.y + 60f;
                // Hoops every 6 units from 40 below to 60 above the centre: 17 in all, the highest
                // at 56 above.
                for (float y = lo; y <= hi; y += 6f) Hoop(new Vector3(c.x, y, c.z), r, 0.35f, Danger, 96);
                // Posts roughly 9 apart. For r = 20 that gives round(13.96) = 14, clamped to
                // [16, 64].
                int sides = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * r / 9f), 16, 64);
                for (int i = 0; i < sides; i++)
                {
                    var a = i * Mathf.PI * 2f / sides;
                    Block(new Vector3(c.x + Mathf.Cos(a) * r, (lo + hi) / 2f, c.z + Mathf.Sin(a) * r),
                        Quaternion.identity, new Vector3(0.25f, hi - lo, 0.25f), Danger, solid: false, textured: false);
                }
            }
            else if (game == MiniGame.CoinRush)
            {
                var cps = Checkpoints();
                if (cps.Count == 0) return;
                visualsBuilt = true;
                foreach (var cp in cps) AddCoinVisual(cp);
            }
            else if (game == MiniGame.LightningDodge)
            {
                if (!TryArena(out var c, out var r)) return;
                visualsBuilt = true;
                // Wall segments about 2.5 apart: for r = 20 that is round(50.27) = 50, kept within
                // 32 to 120.
                int posts = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * r / 2.5f), 32, 120);
                for (int i = 0; i < posts; i++)
                {
                    var a = i * Mathf.PI * 2f / posts;
                    var a2 = (i + 1) * Mathf.PI * 2f / posts;
                    var p1 = Ground(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (r + 0.5f));
                    var p2 = Ground(c + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * (r + 0.5f));
                    var d = p2 - p1;
                    // Zeroing the height difference keeps each solid wall upright, and its height
                    // runs from 3 below the lower end to 7 above the higher end so it covers
                    // sloped ground.
                    d.y = 0f;
                    if (d.sqrMagnitude < 0.0001f) continue;
                    float minY = Mathf.Min(p1.y, p2.y) - 3f;
                    float maxY = Mathf.Max(p1.y, p2.y) + 7f;
                    var mid = (p1 + p2) / 2f;
                    mid.y = (minY + maxY) / 2f;
                    Block(mid, Quaternion.LookRotation(d.normalized, Vector3.up),
                        new Vector3(1f, maxY - minY, d.magnitude + 0.3f), new Color(0.35f, 0.38f, 0.55f),
                        solid: true, textured: false);
                }
                // A thin non-solid danger strip just inside the wall, using the same segment
                // count.
                for (int i = 0; i < posts; i++)
                {
                    var a = i * Mathf.PI * 2f / posts;
                    var a2 = (i + 1) * Mathf.PI * 2f / posts;
                    var p1 = Ground(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (r - 0.4f));
                    var p2 = Ground(c + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * (r - 0.4f));
                    var d = p2 - p1;
                    if (d.sqrMagnitude < 0.0001f) continue;
                    Block((p1 + p2) / 2f + Vector3.up * 0.1f, Quaternion.LookRotation(d.normalized, Vector3.up),
                        new Vector3(0.5f, 0.2f, d.magnitude + 0.1f), Danger, solid: false, textured: false);
                }
                // Blue hoops every 6 units from 10 to 40 above the centre, at the wall's radius.
                for (float y = c.y + 10f; y <= c.y + 40f; y += 6f)
                    Hoop(new Vector3(c.x, y, c.z), r + 0.5f, 0.3f, new Color(0.55f, 0.6f, 1f), 96);
            }
            else if (game == MiniGame.TargetPractice)
            {
                var pin = PinPosition();
                if (pin == null) return;
                visualsBuilt = true;
                // Colours cycle red, amber, blue by ring index, so a fourth ring would be red
                // again.
                var rc = new[] { new Color(1f, 0.25f, 0.2f), new Color(1f, 0.75f, 0.2f), new Color(0.3f, 0.75f, 1f) };
                for (int i = 0; i < TargetRings.Length; i++)
                    GroundRing(pin.Value, TargetRings[i].Item1, 0.45f, rc[i % rc.Length]);
            }
            else if (game == MiniGame.Frogger)
            {
                if (!TryStartZone(out var c, out var radius, out var closeAfter)) return;
                var zone = Zone();   // read first: a changed zone clears the visuals
                // Had Zone run after this line, the ClearVisuals it triggers would reset this flag
                // and destroy the start cylinder.
                visualsBuilt = true;
                Cylinder(Ground(c) + Vector3.up * 0.05f, radius, 0.12f, Danger);
                // Each zone point becomes a 25-tall post placed at the start height and then
                // snapped to the ground, with the Vector2 y used as world z.
                foreach (var p in zone)
                    Cylinder(Ground(new Vector3(p.x, c.y, p.y)), 0.5f, 25f, Danger);
            }
            else visualsBuilt = true;
        }

        static void GroundRing(Vector3 center, float radius, float width, Color col)
        {
            // For radius 5, round(20) rises to the minimum of 24 segments; each strip is lifted
            // 0.06 and lengthened 0.05 so neighbouring strips overlap.
            int segs = Mathf.Clamp(Mathf.RoundToInt(radius * 4f), 24, 160);
            for (int i = 0; i < segs; i++)
            {
                var a = i * Mathf.PI * 2f / segs;
                var a2 = (i + 1) * Mathf.PI * 2f / segs;
                var p1 = Ground(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
                var p2 = Ground(center + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * radius);
                var d = p2 - p1;
                if (d.sqrMagnitude < 0.0001f) continue;
                Block((p1 + p2) / 2f + Vector3.up * 0.06f, Quaternion.LookRotation(d.normalized, Vector3.up),
                    new Vector3(width, 0.08f, d.magnitude + 0.05f), col, solid: false, textured: false);
            }
        }

        // Cart race beacons: passed ones are hidden, the rest recoloured
        static void RecolorCheckpoints()
        {
            // checkpoint is the number passed: with checkpoint = 2, renderers 0 to 3 are hidden
            // and 4 and 5 get CheckpointColor(0), the next target.
            for (int i = 0; i < cpRenderers.Count; i++)
            {
                int cp = i / 2;
                if (cpRenderers[i] == null) continue;
                bool ahead = cp >= checkpoint;
                cpRenderers[i].enabled = ahead;
                if (ahead) SetColor(cpRenderers[i], CheckpointColor(cp - checkpoint));
            }
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 tall and 1 across at unit scale, so y scale is height /
        /// 2 and x, z are the diameter; it is raised by half its height so its base sits at
        /// groundPos. The collider is removed so markers don't collide with anything.
        /// </summary>
        static GameObject Cylinder(Vector3 groundPos, float radius, float height, Color color)
        {
            try
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                var col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                go.name = "HoleBuffs marker";
                go.transform.position = groundPos + Vector3.up * (height / 2f);
                go.transform.localScale = new Vector3(radius * 2f, height / 2f, radius * 2f);
                Looks.Apply(go.GetComponent<Renderer>(), color);
                markers.Add(go);
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[HoleBuffs] Marker: {e.Message}");
                return null;
            }
        }

        static void SetColor(Renderer r, Color c)
        {
            Looks.Apply(r, c);
        }
        #region Running the games

        public static void Notice(string text) => Toast(text);

        /// <summary>
        /// Only the latest four toasts are kept, dropping the oldest first; times use unscaled
        /// time, so Time.timeScale doesn't affect them.
        /// </summary>
        static void Toast(string text, bool big = false)
        {
            toasts.Add(new ToastMsg { Text = text, Time = Time.unscaledTime, Big = big });
            if (toasts.Count > 4) toasts.RemoveAt(0);
        }
        public static void DrawHud()
        {
            // When no round is active only the toasts are drawn.
            if (!active) { DrawToastsOnly(); return; }
            Ui.Ensure();
            float w = Mathf.Min(Screen.width * 0.4f, Ui.Px(440f));
            var title = "BONUS ROUND  ·  " + Title(game);
            var status = StatusLine();
            var headerStyle = Ui.Style(24, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter, wrap: true);
            var bodyStyle = Ui.Style(16, FontStyle.Normal, Color.white, TextAnchor.MiddleCenter, wrap: true);
            // All three heights are measured before drawing so the panel can be sized and centred
            // at 42% of the screen height; the title is measured with headerStyle but drawn with a
            // gold style of the same size and weight.
            float th = Ui.Height(title, headerStyle, w - Ui.Px(24f));
            float rh = Ui.Height(RulesText(game), bodyStyle, w - Ui.Px(24f));
            float sh = string.IsNullOrEmpty(status) ? 0f : Ui.Height(status, headerStyle, w - Ui.Px(24f));
            float ph = th + rh + sh + Ui.Px(28f);
            var panel = new Rect(Ui.Px(16f), Screen.height * 0.42f - ph / 2f, w, ph);
            Ui.Round(panel, Ui.RoundSmall, new Color(0.1f, 0.12f, 0.18f, 0.85f));
            // y is passed by ref to each text call, so title, rules and status share one running
            // position.
            float y = panel.y + Ui.Px(8f);
            Ui.Text(new Rect(panel.x + Ui.Px(12f), 0, w - Ui.Px(24f), 0), ref y, title,
                Ui.Style(24, FontStyle.Bold, new Color(1f, 0.85f, 0.3f), TextAnchor.MiddleCenter, wrap: true));
            Ui.Text(new Rect(panel.x + Ui.Px(12f), 0, w - Ui.Px(24f), 0), ref y, RulesText(game), bodyStyle);
            if (!string.IsNullOrEmpty(status))
            {
                y += Ui.Px(4f);
                Ui.Text(new Rect(panel.x + Ui.Px(12f), 0, w - Ui.Px(24f), 0), ref y, status, headerStyle);
            }
            if (game == MiniGame.CartRace) DrawCheckpointPointer();
            // Toasts start just below the panel.
            DrawToasts(panel.yMax + Ui.Px(8f));
        }
        #endregion
    }
}
