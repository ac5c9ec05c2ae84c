using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Steamworks;

namespace HoleBuffs
{
    /// <summary>
    /// Minigame rounds: the arena pieces and hoops, Closest to the Pin, Target Practice,
    /// Coin Rush's coins and the race standings. Each player's results are shared through
    /// the lobby.
    /// </summary>
    public static partial class Minigames
    {
        private static void Hoop(Vector3 center, float radius, float width, Color color,
                                int segments = 96)
        {
            try
            {
                var verts = new List<Vector3>();
                var tris = new List<int>();

                // The loop runs to segments inclusive, so the last vertex pair repeats the first
                // at 2π and the ring closes without wrapping indices. 96 segments give 194
                // vertices.
                for (int i = 0; i <= segments; i++)
                {
                    float a = i * Mathf.PI * 2f / segments;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Even indices are outer and odd are inner, relative to the object's origin.
                    // Radius 5 and width 1 put them at 5.5 and 4.5.
                    verts.Add(dir * (radius + width / 2f));
                    verts.Add(dir * (radius - width / 2f));
                }

                // Both windings, so the hoop shows from above and below.
                for (int i = 0; i < segments; i++)
                {
                    int o = i * 2;
                    int n = i * 2 + 1;
                    int on = i * 2 + 2;
                    int nn = i * 2 + 3;
                    // Each segment adds 12 indices, the second six with reversed winding. 96
                    // segments give 1152.
                    tris.AddRange(new[] { o, on, nn, o, nn, n,
                                         o, nn, on,   o,  n, nn });
                }

                var mesh = new Mesh { name = "HoleBuffs hoop" };
                mesh.SetVertices(verts);
                mesh.SetTriangles(tris, 0);
                // Every normal points up, so both faces are lit like a floor.
                mesh.SetNormals(verts.Select(v => Vector3.up).ToList());
                mesh.RecalculateBounds();

                var go = new GameObject("HoleBuffs hoop");
                go.transform.position = center;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                Looks.Apply(go.AddComponent<MeshRenderer>(), color);
                markers.Add(go);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Couldn't draw a hoop: " + e.Message);
            }
        }

        /// <summary>A visible block. Frogger's hazards don't need to be solid; river logs do.</summary>
        private static GameObject Block(Vector3 center, Quaternion rot, Vector3 size, Color col,
                                       bool solid = true, bool textured = true)
        {
            // Returns null on failure, so callers have to check the result.
            try
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "HoleBuffs arena piece";
                go.transform.position = center;
                go.transform.rotation = rot;
                go.transform.localScale = size;

                var rend = go.GetComponent<Renderer>();
                if (textured)
                {
                    ApplyArenaLook(rend, new Vector2(size.x, size.z), col);
                }
                else
                {
                    Looks.Apply(rend, col);
                }

                if (solid)
                {
                    // The level's own ground layer, so a ball collides with it like the fairway.
                    go.layer = CachedGroundLayer();
                }
                else
                {
                    // A primitive cube comes with a BoxCollider. Unity's Destroy runs at the end
                    // of the frame, so the collider still exists for the rest of this frame.
                    var col2 = go.GetComponent<Collider>();
                    if (col2 != null) UnityEngine.Object.Destroy(col2);
                }

                markers.Add(go);
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Couldn't build an arena piece: " + e.Message);
                return null;
            }
        }

        // Layers don't change while we're in a level, so look once per level instead of
        // every time.
        private static int CachedGroundLayer()
        {
            string scene = "";
            try { scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }
            // A negative cache means no layer has been looked up yet. The cache is keyed by scene
            // name, so two loads of the same scene share a result.
            if (groundLayerCache < 0 || scene != groundLayerScene)
            {
                groundLayerCache = GroundLayer();
                groundLayerScene = scene;
            }
            return groundLayerCache;
        }

        // ---- the fairway's own texture and tint ------------------------------------------

        /// <summary>
        /// Find the fairway's own texture and the tint Unity puts over it, so the arena can
        /// use them. Done once per level.
        /// </summary>
        private static void FindFairway()
        {
            string scene = "";
            try { scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }
            // The scene is marked as searched before the search runs. A level where the search
            // fails or finds nothing is not searched again until the scene changes, and fairwayTex
            // stays null.
            if (fairwayScene == scene) return;
            fairwayScene = scene;
            fairwayTex = null;

            try
            {
                Type layerType = AccessTools.TypeByName("TerrainLayerSettings");
                Type managerType = AccessTools.TypeByName("TerrainManager");
                if (layerType == null) return;

                // A fairway layer that is actually placed in this level beats one that is
                // merely labelled plain "Fairway".
                var placed = new List<UnityEngine.Object>();
                var man = managerType != null ? UnityEngine.Object.FindObjectOfType(managerType)
                                              : null;
                if (man != null)
                {
                    var arr = AccessTools.Field(managerType, "layersInLevel")?
                        .GetValue(man) as Array;
                    if (arr != null)
                        foreach (var a in arr)
                            if (a is UnityEngine.Object o && o != null) placed.Add(o);
                }

                var layerProp = AccessTools.Property(layerType, "Layer");
                var assetProp = AccessTools.Property(layerType, "LayerAsset");
                UnityEngine.Object best = null;
                int bestScore = -1;
                // FindObjectsOfTypeAll also returns loaded assets that aren't in the scene, which
                // is why placement is checked separately.
                foreach (var l in UnityEngine.Resources.FindObjectsOfTypeAll(layerType))
                {
                    string label = layerProp?.GetValue(l)?.ToString() ?? "";
                    if (label != "Fairway" && label != "FairwayYardage" && label != "FairwayLush")
                        continue;
                    var asset = assetProp?.GetValue(l) as UnityEngine.Object;
                    if (asset == null) continue;

                    // A placed layer outweighs the plain-"Fairway" bonus. On a tied score the
                    // first one found is kept, because the test is strictly greater.
                    int score = (placed.Contains(asset) ? 10 : 0) + (label == "Fairway" ? 1 : 0);
                    if (score > bestScore) { bestScore = score; best = asset; }
                }
                if (best == null) return;

                System.Type t = best.GetType();
                fairwayTex = t.GetProperty("diffuseTexture")?.GetValue(best) as Texture;

                var tile = t.GetProperty("tileSize")?.GetValue(best);
                // A tile size near zero is ignored, and fairwayTile keeps whatever value it
                // already had.
                if (tile is Vector2 ts && ts.x > 0.01f && ts.y > 0.01f) fairwayTile = ts;

                // The terrain renders the texture with its colour remap over it. The arena
                // replaces the terrain, so it has to put that remap back.
                fairwayTint = Color.white;
                var rm = t.GetProperty("diffuseRemapMax")?.GetValue(best);
                if (rm is Vector4 v && v.x > 0.01f && v.x <= 1.5f)
                    fairwayTint = new Color(v.x, v.y, v.z, 1f);

                Plugin.Log.LogInfo($"[HoleBuffs] Arena texture: "
                    + $"{(fairwayTex != null ? fairwayTex.name : "none")} (tile {fairwayTile.x:0.#}m).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Couldn't find the fairway texture: " + e.Message);
            }
        }

        // ---- the arena's look -------------------------------------------------------------

        private static bool LooksShiny(Material m)
        {
            foreach (string p in new[] { "_Smoothness", "_Glossiness", "_Metallic" })
                if (m.HasProperty(p) && m.GetFloat(p) > 0.45f) return true;
            return false;
        }

        /// <summary>
        /// The level's own ground material, taken from the level, not an add-on: the material
        /// that covers the most ground near the pin, preferring one whose name says rock.
        /// Done once per level.
        /// </summary>
        private static Material EnvironmentMaterial()
        {
            string scene = "";
            try { scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; }
            catch { }
            // The cached result is returned even when it is null, so a level with no usable
            // material is only searched once.
            if (envScene == scene) return envBase;
            envScene = scene;
            envBase = null;

            try
            {
                // Without a pin the position is zero, and the 400 m distance filter below is then
                // skipped.
                Vector3 pin = PinPosition() ?? Vector3.zero;

                var area = new Dictionary<Material, float>();
                foreach (var mr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                {
                    if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                    // Pieces this code builds are named "HoleBuffs …". Skipping them stops the
                    // arena from choosing its own material once it exists.
                    if (mr.name.StartsWith("HoleBuffs")) continue; // ours, not the level's

                    Material m = mr.sharedMaterial;
                    if (m == null || m.shader == null) continue;

                    // Overlay things and things that go on top of the flat must not be chosen:
                    // they have a high drawing order, so anything copied from them lands over
                    // the arena.
                    if (m.renderQueue >= 2450) continue;

                    string sh = (m.shader.name + " " + m.name).ToLowerInvariant();
                    if (sh.Contains("unlit") || sh.Contains("ui") || sh.Contains("particle") ||
                        sh.Contains("sprite") || sh.Contains("sky") || sh.Contains("water") ||
                        sh.Contains("terrain") || sh.Contains("hidden") || sh.Contains("error") ||
                        sh.Contains("text") || sh.Contains("glass") || sh.Contains("emiss") ||
                        sh.Contains("flag") || sh.Contains("player") || sh.Contains("ball") ||
                        sh.Contains("cart") || sh.Contains("item") || LooksShiny(m)) continue;

                    Bounds b = mr.bounds;
                    // Bounds are world-aligned boxes, so the area counted is the footprint, summed
                    // over every renderer sharing the material. Two 10×20 pieces give 400 m².
                    if (b.size.x < 2f || b.size.z < 2f) continue; // too small to be the ground
                    if (pin != Vector3.zero && Vector3.Distance(b.center, pin) > 400f) continue;
                    float cur;
                    area.TryGetValue(m, out cur);
                    area[m] = cur + b.size.x * b.size.z;
                }

                if (area.Count > 0)
                {
                    var ranked = area.OrderByDescending(kv => kv.Value).ToList();
                    Plugin.Log.LogInfo("[HoleBuffs] Arena material candidates "
                        + "(set ArenaMaterial to one of these names to use it): "
                        + string.Join(", ", ranked.Take(10).Select(kv =>
                              $"'{kv.Key.name}' ({kv.Value:0} m²)")));

                    // Prefer a material whose name says "rock". Overridable, so a level with no
                    // rock-named material can be pointed at the right one from the config file.
                    string prefer = (arenaMaterial?.Value ?? "").Trim();
                    Material pick = null;
                    // The configured name is tried first, and a blank one is skipped. Each hint
                    // takes the largest candidate whose name contains it, and the first hint that
                    // matches wins.
                    foreach (string hint in new[] { prefer, "rock", "stone", "cliff", "boulder" })
                    {
                        if (hint.Length == 0) continue;
                        pick = ranked.FirstOrDefault(kv => kv.Key.name
                                 .IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0).Key;
                        if (pick != null) break;
                    }
                    // With no name match, the material with the largest total footprint is used.
                    envBase = pick ?? ranked[0].Key;
                    Plugin.Log.LogInfo("[HoleBuffs] Arena material: copying '" + envBase.name
                        + "' (shader '" + envBase.shader.name + "').");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Couldn't find a level material to copy: "
                    + e.Message);
            }

            return envBase;
        }

        // Clears a material's shine so light doesn't glint off the arena. Everything is done
        // by name rather than by knowing each shader's names: the level's own materials come
        // from add-ons, and a shader with no smoothness to switch off is simply left alone.
        private static void MakeMatte(Material mat)
        {
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            // These keywords are switched whether or not the shader uses them. A keyword the
            // shader doesn't know has no effect.
            mat.DisableKeyword("_EMISSION");
            mat.DisableKeyword("_SPECULARHIGHLIGHTS_ON");
            mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");

            try
            {
                Shader sh = mat.shader;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    string name = sh.GetPropertyName(i).ToLowerInvariant();
                    var type = sh.GetPropertyType(i);

                    // Smoothness, gloss, metallic, shine, specular, reflection, rim.
                    if ((type == UnityEngine.Rendering.ShaderPropertyType.Float
                         || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                        && (name.Contains("smooth") || name.Contains("gloss") || name.Contains("metal")
                         || name.Contains("shin") || name.Contains("specular")
                         || name.Contains("reflect") || name.Contains("rim")))
                    {
                        // The original-case name is used here, because the lowercased copy is only
                        // for matching.
                        mat.SetFloat(sh.GetPropertyName(i), 0f);
                    }
                    else if (type == UnityEngine.Rendering.ShaderPropertyType.Color
                             && (name.Contains("emiss") || name.Contains("spec") || name.Contains("rim")))
                    {
                        mat.SetColor(sh.GetPropertyName(i), Color.black);
                    }
                }
            }
            catch { }
        }

        // ---- the level's own colour -------------------------------------------------------

        // What a material actually paints a surface with: its tint times the average of its
        // texture. Cached per material.
        private static Color SolidColorOf(Material m)
        {
            Color cached;
            if (solidCache.TryGetValue(m, out cached)) return cached;

            Color tint = Color.white;
            foreach (string p in ColorProps)
                if (m.HasProperty(p)) { tint = m.GetColor(p); break; }

            Texture tex = null;
            foreach (string p in TexProps)
                if (m.HasProperty(p) && m.GetTexture(p) != null) { tex = m.GetTexture(p); break; }

            // With no texture the result is just the tint. A tint of (0.5, 0.8, 1) over a texture
            // averaging (0.6, 0.5, 0.4) gives (0.3, 0.4, 0.4).
            Color sample = tex != null ? Paint.Average(tex) : Color.white;
            var result = new Color(tint.r * sample.r, tint.g * sample.g, tint.b * sample.b, 1f);
            Plugin.Log.LogInfo("[HoleBuffs] Arena color: #" + ColorUtility.ToHtmlStringRGB(result)
                               + " (from '" + m.name + "').");
            // The log line above only appears the first time a material is computed.
            solidCache[m] = result;
            return result;
        }

        private static bool TryHex(string hex, out Color c)
        {
            c = Color.white;
            // A leading '#' is added when missing, so "4a6b3c" and "#4a6b3c" both parse. A blank
            // value returns false.
            return !string.IsNullOrWhiteSpace(hex) && ColorUtility.TryParseHtmlString(
                hex.Trim().StartsWith("#") ? hex.Trim() : "#" + hex.Trim(), out c);
        }

        /// <summary>
        /// Paint the arena with the level's own colour, as a flat solid. It used to copy the
        /// rock's material and texture, which read as a tiled texture that didn't fit the
        /// floor. Now it's the terrain's average colour drawn flat.
        /// </summary>
        private static void ApplyArenaLook(Renderer rend, Vector2 uvMeters, Color fallback)
        {
            if (rend == null) return;

            // Copy the level's own material rather than building one from a shader, so its
            // properties all come from the same material the ground is drawn with.
            Material copied = EnvironmentMaterial();
            // The level's material is copied, so the changes below never touch the material the
            // level itself draws with.
            Material m = copied != null
                ? new Material(copied)
                : (Looks.Lit != null ? new Material(Looks.Lit) : null);
            // With neither a level material nor Looks.Lit, the renderer keeps its default
            // material.
            if (m == null) return;

            m.name = "HoleBuffs arena";

            // The ball is a white sphere: any shine off this surface is what the player sees it
            // as, and a glint of that white across the ground is exactly the wrong signal.
            MakeMatte(m);

            // Manual brightness switch. 1.0 is the level's own colour; lower darkens it.
            float intensity = Mathf.Clamp(arenaBrightness?.Value ?? 1f, 0.1f, 2f);

            Color tint;
            bool useHex = TryHex(arenaColor?.Value, out tint);
            // A valid ArenaColor hex overrides the level's colour even when a level material was
            // found.
            if (useHex || copied == null)
            {
                if (copied == null)
                {
                    // No level material to lean on: a muted green that won't shout.
                    if (!TryHex(arenaColor?.Value, out tint)) tint = new Color(0.42f, 0.5f, 0.38f);
                }

                // Brightness scales rgb only. The muted green at 0.5 becomes (0.21, 0.25, 0.19).
                tint = new Color(tint.r * intensity, tint.g * intensity, tint.b * intensity, 1f);

                // Hide the texture behind a solid colour, the way Paint does - the texture
                // was what turned the arena into a tiled tile that didn't fit the floor.
                foreach (string p in TexProps)
                    if (m.HasProperty(p))
                        m.SetTexture(p, Texture2D.whiteTexture);
                foreach (string p in ColorProps)
                    if (m.HasProperty(p))
                        m.SetColor(p, tint);
                m.color = tint;
            }
            else
            {
                // The level material's average colour, drawn flat and dimmed with brightness.
                Color solid = SolidColorOf(copied);
                solid = new Color(solid.r * intensity, solid.g * intensity, solid.b * intensity, 1f);
                foreach (string p in TexProps)
                    if (m.HasProperty(p))
                        m.SetTexture(p, Texture2D.whiteTexture);
                foreach (string p in ColorProps)
                    if (m.HasProperty(p))
                        m.SetColor(p, solid);
                m.color = solid;
            }

            // Each call assigns a new material, so every arena piece gets its own copy.
            rend.material = m;
        }

        // The tee marker's position, if the level has one.
        private static Vector3? TeePosition()
        {
            try
            {
                var type = AccessTools.TypeByName("GolfTeeingPlatform");
                var tee = type != null
                    ? UnityEngine.Object.FindObjectOfType(type) as Component : null;
                return tee != null ? (Vector3?)tee.transform.position : null;
            }
            catch { return null; }
        }

        private static bool TryArena(out Vector3 center, out float radius)
        {
            center = Vector3.zero;
            radius = 0f;
            // The lobby holds "x,y,z,r" in invariant culture. "10.5,2,-30,40" gives centre (10.5,
            // 2, -30) and radius 40. An empty value splits into one part and fails, and fields
            // past the fourth are ignored.
            var p = (Lobby(KeyArena) ?? "").Split(',')
                .Select(x => float.TryParse(x, NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var f) ? f : float.NaN)
                .ToArray();
            if (p.Length < 4 || p.Any(float.IsNaN)) return false;
            center = new Vector3(p[0], p[1], p[2]);
            radius = p[3];
            return true;
        }

        public static bool AllowOwnBallSwing()
        {
            if (!active) return true;

            // One shot of your own, and nothing more once it has been taken.
            if (game == MiniGame.ClosestToPin && !shotTaken)
            {
                // The shot is used up at the moment the swing is allowed, not when the ball lands.
                shotTaken = true;
                return true;
            }

            // Target Practice: one shot per round, while the round is open.
            if (game == MiniGame.TargetPractice && !tpDone && TargetWindowOpen
                && tpShotRound < tpRound)
            {
                tpShots++;
                tpShotRound = tpRound;
                // Clearing tpScored lets the coming rest be scored as this shot.
                tpScored = false;
                PublishTarget();
                return true;
            }

            // Unscaled time keeps the 3 s throttle on hints independent of the game's time scale.
            if (Time.unscaledTime > nextNoGolfToast)
            {
                nextNoGolfToast = Time.unscaledTime + 3f;
                Toast(game == MiniGame.ClosestToPin ? "One shot only!" :
                      game == MiniGame.TargetPractice ?
                          (tpDone ? "You're done!" : tpShotRound >= tpRound && tpRound > 0
                              ? "One shot per round!" : "Wait for the round to start...")
                      : "No golf in this round!");
            }
            return false;
        }

        // ---- scoring ---------------------------------------------------------------------

        // One shot, checked when the ball comes to rest: the drive's first landing would be
        // a wrong answer, since a ball carries and bounces before it settles.
        // Target Practice: the ball comes to rest once per shot, and gets scored.
        private static void OnBallStationaryChanged()
        {
            try
            {
                if (active && game == MiniGame.TargetPractice) { ScoreTargetShot(); return; }
                // reported limits each round to one report, and shotTaken makes sure a shot was
                // actually taken.
                if (!active || game != MiniGame.ClosestToPin || !shotTaken || reported) return;
                var ball = Focus.MyBall();
                if (ball == null || !ball.IsStationary) return;
                // Flat distance from the pin.
                var pin = PinPosition();
                if (!pin.HasValue) return;
                Vector3 d = ball.transform.position - pin.Value;
                d.y = 0f;
                // Only flat distance counts, rounded to centimetres. 3.456 m gives 346. "In the
                // hole!" means under 0.5 cm.
                Report(Mathf.RoundToInt(d.magnitude * 100f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Closest to the Pin: " + e.Message);
            }
        }

        private static void Report(int cm)
        {
            reported = true;
            lastDistance = cm / 100f;
            // Published as "round:cm", for example "2:346".
            SetMember(MKeyResult, $"{round}:{cm}");
            Toast(cm == 0 ? "In the hole!" : $"{lastDistance:0.0}m from the pin");
        }

        // ---- Target Practice --------------------------------------------------------------

        private static bool TargetWindowOpen
        {
            get
            {
                double now = Mirror.NetworkTime.time;
                // NetworkTime is Mirror's shared clock, so the host's start and end mean the same
                // moment on every client. The window is [tpStart, tpEnd).
                return tpRound > 0 && now >= tpStart && now < tpEnd;
            }
        }

        // Follows the host's rounds, as published in the lobby.
        private static void TickTargetRound()
        {
            string[] parts = (Lobby(KeyTarget) ?? "").Split('|');
            // Published as "round|n|start|end". A value left from another minigame round, or a
            // round number already seen, is ignored.
            if (parts.Length < 4 || parts[0] != round) return;
            if (!int.TryParse(parts[1], out int n) || n == tpRound) return;
            double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out tpStart);
            double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out tpEnd);
            // The previous round's shot counts as scored once the next round starts.
            if (!tpScored) { tpScored = true; tpScoredRound = tpShotRound; }
            tpRound = n;
            int wind = 0;
            try { wind = WindManager.CurrentWindSpeed; } catch { }
            if (!tpDone) Toast($"Round {n} of {TargetShots}  ·  wind {wind} km/h!", true);
        }

        // My shot came to rest: locate it against the target and score it.
        private static void ScoreTargetShot()
        {
            if (tpShots == 0 || tpScored || tpDone) return;
            var ball = Focus.MyBall();
            if (ball == null || !ball.IsStationary) return;
            var pin = PinPosition();
            if (!pin.HasValue) return;
            Vector3 d = ball.transform.position - pin.Value;
            d.y = 0f;
            float dist = d.magnitude;
            int pts = 0;
            // The first ring that contains the distance wins, so TargetRings must list the
            // smallest ring first. Outside every ring the shot scores 0.
            foreach (var (r, p) in TargetRings) { if (dist <= r) { pts = p; break; } }
            bool matchOver = Fx.Me != null && Fx.Me.AsGolfer != null && Fx.Me.AsGolfer.IsMatchResolved;
            if (matchOver) return;
            tpPoints += pts;
            tpLastPts = pts;
            tpCm += Mathf.RoundToInt(dist * 100f);
            tpScored = true;
            tpScoredRound = tpShotRound;
            // The third scored shot ends Target Practice, matching the "of 3" in the round toast.
            if (tpShotRound >= TargetShots) tpDone = true;
            Toast(pts > 0 ? $"+{pts}  ({dist:0.0}m)  ·  total {tpPoints}"
                          : $"Missed the rings ({dist:0.0}m)  ·  total {tpPoints}", pts >= 5);
            PublishTarget();
        }

        // round:points:done:cm:shotround:scoredround
        private static void PublishTarget()
        {
            SetMember(MKeyResult,
                $"{round}:{tpPoints}:{(tpDone ? 1 : 0)}:{tpCm}:{tpShotRound}:{tpScoredRound}");
        }

        // ---- Coin Rush: coins -------------------------------------------------------------

        private static Dictionary<int, ulong> CoinOwners()
        {
            var d = new Dictionary<int, ulong>();
            // Parts are "index:id" separated by ';'. Malformed parts are skipped, and for a
            // repeated index the last one wins.
            foreach (string part in (Lobby(KeyCoins) ?? "").Split(';'))
            {
                var bits = part.Split(':');
                if (bits.Length == 2 && int.TryParse(bits[0], out int i)
                    && ulong.TryParse(bits[1], out ulong id))
                    d[i] = id;
            }
            return d;
        }

        private static void TickCoins(PlayerInfo me, Vector3 pos)
        {
            var cps = Checkpoints();
            if (cps.Count == 0) return;
            var owners = CoinOwners();

            // Coin visuals are added for checkpoints that appear later, keeping coinRenderers[i]
            // aligned with cps[i].
            if (visualsBuilt && cps.Count > coinRenderers.Count)
                for (int i = coinRenderers.Count; i < cps.Count; i++) AddCoinVisual(cps[i]);
            SpinCoins();

            // Thrown out of the cart: get off and the coins that were with you scatter.
            bool inCart = false;
            try { inCart = me.ActiveGolfCartSeat.IsValid(); } catch { }
            // lastCoinCount still holds the previous tick's count here. A drop is only sent on the
            // tick the player leaves the cart.
            if (wasInCart && !inCart && lastCoinCount > 0)
            {
                dropSeq++;
                SetMember(MKeyDrop, $"{round}:{dropSeq}@"
                    + $"{pos.x.ToString("0.0", CultureInfo.InvariantCulture)},"
                    + $"{pos.y.ToString("0.0", CultureInfo.InvariantCulture)},"
                    + $"{pos.z.ToString("0.0", CultureInfo.InvariantCulture)}");
                Toast($"Out of your cart! Your {lastCoinCount} coins went flying!", true);
            }
            wasInCart = inCart;

            bool grabbed = false;
            for (int i = 0; i < cps.Count; i++)
            {
                // A coin already listed as owned, or already claimed by this player, is never
                // claimed again.
                if (owners.ContainsKey(i) || myCoinClaims.ContainsKey(i)) continue;
                Vector3 d = cps[i] - pos;
                d.y = 0f;
                // A pickup needs to be within CoinRadius across the ground and less than 5 m above
                // or below.
                if (d.magnitude > CoinRadius || Mathf.Abs(cps[i].y - pos.y) >= 5f) continue;
                myCoinClaims[i] = Mirror.NetworkTime.time;
                grabbed = true;
            }
            if (grabbed)
                SetMember(MKeyResult, round + ":" + string.Join(",",
                    myCoinClaims.Select(kv => kv.Key + "@"
                        + kv.Value.ToString("0.000", CultureInfo.InvariantCulture))));

            ulong mine = me.PlayerId != null ? me.PlayerId.Guid : 0;
            // Only ownership listed in the lobby is counted. A player's own claims don't add to
            // the count until they appear there.
            int count = owners.Values.Count(o => o == mine);
            if (count > lastCoinCount) Toast($"Coin! You have {count}");
            lastCoinCount = count;

            // Visibility is refreshed at most every 0.2 s.
            if (Time.time >= nextCoinVisual)
            {
                nextCoinVisual = Time.time + 0.2f;
                for (int i = 0; i < coinRenderers.Count; i++)
                    if (coinRenderers[i] != null)
                        coinRenderers[i].enabled = !owners.ContainsKey(i) && !myCoinClaims.ContainsKey(i);
            }
        }

        private static void AddCoinVisual(Vector3 c)
        {
            var go = Cylinder(c, CoinSize, 0.16f, new Color(1f, 0.78f, 0.12f));
            // A null slot is still added when building fails, so renderer indices stay aligned
            // with checkpoints.
            coinRenderers.Add(go != null ? go.GetComponent<Renderer>() : null);
            if (go == null) return;
            Vector3 o = c + Vector3.up * CoinHeight;
            go.transform.position = o;
            // Phases step 37° per spun coin, wrapping at 360, so the tenth coin sits at 370 % 360
            // = 10°.
            coinSpin.Add((go.transform, o, (coinSpin.Count * 37f) % 360f));
        }

        private static void SpinCoins()
        {
            float t = Time.time;
            foreach (var (tr, o, p) in coinSpin)
            {
                if (tr == null) continue;
                // Stood on edge and turning 90° a second.
                tr.rotation = Quaternion.Euler(0f, p + t * 90f, 0f)
                              * Quaternion.Euler(90f, 0f, 0f);
                // The bob is 0.12 m high with a period of π s.
                tr.position = o + Vector3.up * (0.12f * Mathf.Sin(t * 2f + p));
            }
        }

        // ---- the race's standings, for the HUD --------------------------------------------

        private static void PublishRace()
        {
            // For example "2:5:1:83.250", meaning round, checkpoint, finished, time.
            SetMember(MKeyResult, $"{round}:{checkpoint}:{(finished ? 1 : 0)}"
                + FormattableString.Invariant($":{lastCpTime:0.000}"));
        }

        // ---- the survival end, called from Ctx_TrafficCollision --------------------------

        public static void OnTrafficHit()
        {
            // A hit only counts once the round has started (ongoingAt ≥ 0) and the player isn't
            // already out.
            if (active && game == MiniGame.Frogger && ongoingAt >= 0f && !isOut)
                GoOut("hit by traffic");
        }

        private static void GoOut(string why)
        {
            // Being knocked out happens once per round. The round is published so an out from an
            // earlier round can be told apart.
            if (isOut) return;
            isOut = true;
            outReason = why;
            SetMember(MKeyOut, round);
            Toast($"You're out: {why}!", true);
        }
    }
}
