using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs
{
    /// <summary>
    /// Golden Lowrider and the other cart effects: gold paint for a driver with the buff,
    /// a lowered centre of mass and wider grip while the local player drives, Bumper Carts
    /// scaling and Ghost Rider hiding.
    /// </summary>
    internal static class Lowrider
    {
        private static readonly FieldInfo settingsField =
            AccessTools.Field(typeof(GolfCartMovement), "settings");

        private static float nextScan;

        public static void Tick()
        {
            // The scan runs at most every 0.4 s of unscaled time, so slowing or pausing game time
            // does not stop it. FindObjectsOfType walks the whole scene each time.
            if (Time.unscaledTime < nextScan) return; nextScan = Time.unscaledTime + 0.4f;
            foreach (var cart in UnityEngine.Object.FindObjectsOfType<GolfCartInfo>())
            {
                if (cart == null) continue;
                PlayerInfo driver = null; bool driving = false;
                // If the driver lookup throws, the cart is treated as undriven, so it loses gold
                // and the local-driver effects.
                try { driving = cart.TryGetDriver(out driver) && driver != null; } catch {}
                bool gold = driving && BuffSync.StacksFor(driver, "g_lowrider") > 0;
                // Each effect has its own try, so one that throws does not skip the others for
                // this cart.
                try { SetGold(cart, gold); } catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Golden Lowrider paint: " + e.Message); }
                try { SetSize(cart, driving && driver == Fx.Me); }
                catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Bumper Carts size: " + e.Message); }
                try { GhostRider(cart); }
                catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Ghost Rider: " + e.Message); }
                if (driving && driver == Fx.Me)
                {
                    // Only the local driver's cart gets its centre of mass and grip changed. Other
                    // carts' rigidbodies are never touched here.
                    try { SetCenterOfMass(cart.Movement, gold || Minigames.CartGame, Minigames.LocalBumperCarts); }
                    catch { }
                }
            }
        }

        // The lowrider uses the cart's own centre of mass with its height scaled by LR_Com.
        // Riding a Bumper Cart lowers it too so the big carts stop tipping over.
        private static void SetCenterOfMass(GolfCartMovement mv, bool lowrider, bool bumper)
        {
            bool want = lowrider || bumper;
            if (mv == null || settingsField == null) return;
            var rb = mv.GetComponent<Rigidbody>();
            var s = settingsField.GetValue(mv) as GolfCartMovementSettings;
            if (rb == null || s == null) return;
            Vector3 orig = s.LocalCenterOfMass;
            // Example: a stock height of 0.5 with LR_Com 0.4 gives 0.2. Only a positive stock
            // height is scaled. Every other case, including neither effect being on, uses
            // CartStabilityPatch.Lower.
            Vector3 want_com = want && orig.y > 0f
                ? new Vector3(orig.x, orig.y * Tuner.V("LR_Com"), orig.z)
                : CartStabilityPatch.Lower(orig);
            // 0.0004 is 0.02 squared, so the rigidbody is written only when it is off by more than
            // 0.02 units.
            if ((rb.centerOfMass - want_com).sqrMagnitude > 0.0004f) rb.centerOfMass = want_com;
            Grip(mv, lowrider);
            Tuner.ApplyDriven(mv, lowrider);
        }

        // Widen the side grip while driving, on the local client only. Stiffness is stored
        // relative to the wheel's stock value, and forward is scaled by a ratio of the side
        // change so a wide cart still turns instead of sliding.
        private static readonly Type wheelType = Type.GetType("UnityEngine.WheelCollider, UnityEngine.VehiclesModule");
        /// <summary>
        /// The stiffness is recorded the first time a wheel is seen, before this code changes it.
        /// Later scaling always starts from that value instead of compounding.
        /// </summary>
        private static readonly Dictionary<Component, (float side, float fwd)> baseGrip = new();

        private static void Grip(GolfCartMovement mv, bool lowrider)
        {
            if (wheelType == null) return;
            // The side multiplier is held to 0.3–4.
            float side = Mathf.Clamp(lowrider ? Tuner.V("LR_GripSide") : Minigames.CartGrip, 0.3f, 4f);
            // Example: side 2 with a ratio of 0.5 gives forward 1.5. At or below 1, forward stays
            // at stock.
            float fwd = side > 1f ? 1f + (side - 1f) * Tuner.V(lowrider ? "LR_GripForwardRatio" : "GripForwardRatio") : 1f;
            foreach (var ws in mv.GetComponentsInChildren(wheelType, true))
            {
                try
                {
                    var sp = wheelType.GetProperty("sidewaysFriction");
                    var fp = wheelType.GetProperty("forwardFriction");
                    var sSide = sp.GetValue(ws); var fFwd = fp.GetValue(ws);
                    // Both friction curves share one type, so a single stiffness property serves
                    // both.
                    var stiffness = sSide.GetType().GetProperty("stiffness");
                    if (!baseGrip.TryGetValue(ws, out var b))
                    {
                        b = ((float)stiffness.GetValue(sSide), (float)stiffness.GetValue(fFwd));
                        baseGrip[ws] = b;
                    }
                    float want_side = b.side * side, want_fwd = b.fwd * fwd;
                    // Wheels already within 0.001 of the target are skipped.
                    if (Mathf.Abs((float)stiffness.GetValue(sSide) - want_side) < 0.001f
                     && Mathf.Abs((float)stiffness.GetValue(fFwd) - want_fwd) < 0.001f) continue;
                    // The friction curve comes back as a boxed copy. The stiffness is set on that
                    // box and then written back to the wheel, or the change would be lost.
                    stiffness.SetValue(sSide, want_side); sp.SetValue(ws, sSide);
                    stiffness.SetValue(fFwd, want_fwd); fp.SetValue(ws, fFwd);
                }
                catch { }
            }
        }

        // Reassert the metallic look on every painted material whenever the tuned values change.
        private static float shownMetal = -1f, shownShine = -1f;
        private static void UpdateGoldShine()
        {
            float m = Tuner.V("LR_Metallic"), f = Tuner.V("LR_Shine");
            // The -1 start values force the first call through. After that, materials are touched
            // only when a tuned value moves.
            if (Mathf.Abs(m - shownMetal) < 0.001f && Mathf.Abs(f - shownShine) < 0.001f) return;
            shownMetal = m; shownShine = f;
            // Distinct, since a material can sit in both maps.
            foreach (var mat in painted.Keys.Concat(paintedTex.Keys).Distinct())
            {
                if (mat == null) continue;
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", m);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", f);
            }
        }

        private static readonly UnityEngine.Color Gold = new UnityEngine.Color(1f, 0.76f, 0.22f);
        private static readonly HashSet<GolfCartInfo> golden = new();
        private static readonly Dictionary<Material, Color> painted = new();        // material -> its original colour
        private static readonly Dictionary<Material, (string prop, Texture tex)> paintedTex = new();
        private static readonly Dictionary<Material, (float metal, float shine)> paintedShine = new();  // material -> its original metallic and smoothness
        private static bool loggedMaterials;

        // The whole cart, panels included, minus windows, lights, glass and emissive parts.
        // Only our own changes are reverted.
        private static void SetGold(GolfCartInfo cart, bool on)
        {
            UpdateGoldShine();
            // Only a change of state repaints; a cart already in the wanted state returns here.
            if (on == golden.Contains(cart)) return;
            if (on) golden.Add(cart); else golden.Remove(cart);
            foreach (var r in cart.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.GetComponentInParent<PlayerInfo>() != null) continue;  // not the cart's driver's skin
                string n = r.name.ToLowerInvariant();
                if (n.Contains("light") || n.Contains("lamp") || n.Contains("glass")
                 || r.GetType().Name.Contains("Particle") || r is LineRenderer || r is TrailRenderer) continue;
                // Materials are logged once, during the first cart pass, which sets the flag at
                // its end.
                if (!loggedMaterials)
                {
                    Plugin.Log.LogInfo($"[HoleBuffs] Cart renderer '{r.name}': " + string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => m.name + " " + (m.HasProperty("_BaseColor") ? ColorUtility.ToHtmlStringRGB(m.GetColor("_BaseColor")) : m.HasProperty("_Color") ? ColorUtility.ToHtmlStringRGB(m.GetColor("_Color")) : "?"))));
                }
                // materials returns this renderer's own instances. The dictionaries key on those
                // instances, and the paint stays on this cart.
                foreach (var m in r.materials)
                {
                    if (m == null) continue;
                    string mn = m.name.ToLowerInvariant();
                    if (mn.Contains("light") || mn.Contains("lamp") || mn.Contains("glass") || mn.Contains("emis") || mn.Contains("window") || m.IsKeywordEnabled("_EMISSION")) continue;
                    // Textured materials get their art repainted; untextured ones get their colour.
                    string texProp = m.HasProperty("_BaseMap") ? "_BaseMap" : m.HasProperty("_MainTex") ? "_MainTex" : null;
                    Texture baseTex = texProp != null ? m.GetTexture(texProp) : null;
                    string colorProp = m.HasProperty("_BaseColor") ? "_BaseColor" : m.HasProperty("_Color") ? "_Color" : null;
                    if (on)
                    {
                        if (baseTex != null)
                        {
                            var goldTex = Paint.Goldify(baseTex, Gold);
                            // A failed repaint is not recorded, so the revert leaves this material
                            // alone.
                            if (goldTex == null) { continue; }  // unreadable or artless: leave it
                            paintedTex[m] = (texProp, baseTex);
                            m.SetTexture(texProp, goldTex);
                        }
                        else
                        {
                            if (colorProp == null) continue;
                            // Only light colours are painted; darker ones keep their tone.
                            var keep = m.GetColor(colorProp);
                            // Example: (0.9, 0.8, 0.7) is painted because its minimum is ≥ 0.68.
                            // (0.9, 0.9, 0.5) keeps its colour.
                            if (Mathf.Min(keep.r, Mathf.Min(keep.g, keep.b)) < 0.68f) continue;
                            painted[m] = keep;
                            m.SetColor(colorProp, new Color(Gold.r, Gold.g, Gold.b, keep.a));  // keep whatever transparency the material was rendering with
                        }
                        paintedShine[m] = (m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f, m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness") : 0f);
                        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Tuner.V("LR_Metallic"));  // metallic reads gold and reflects the course lights
                        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Tuner.V("LR_Shine"));
                    }
                    else
                    {
                        // Only materials recorded while painting are restored, each to the value
                        // saved for it.
                        if (painted.TryGetValue(m, out var orig) && colorProp != null) { m.SetColor(colorProp, orig); painted.Remove(m); }
                        if (paintedTex.TryGetValue(m, out var p)) { m.SetTexture(p.prop, p.tex); paintedTex.Remove(m); }
                        if (paintedShine.TryGetValue(m, out var sh))
                        {
                            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", sh.metal);
                            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", sh.shine);
                            paintedShine.Remove(m);
                        }
                    }
                }
            }
            loggedMaterials = true;
        }

        // ------------------------------------------------------------ bumper carts
        // Bumper Carts: the cart is scaled locally, and the local driver's cart gets a
        // BumperBounce component.
        private static void EnsureBounce(GolfCartInfo cart)
        {
            if (cart.GetComponent<BumperBounce>() == null) cart.gameObject.AddComponent<BumperBounce>();
        }

        // Every cart is scaled while Bumper Carts is on; the driver also gets the collision
        // response while actually driving.
        private static readonly Dictionary<GolfCartInfo, Vector3> baseScale = new();
        private static void SetSize(GolfCartInfo cart, bool iDrive)
        {
            // The scale is held to 0.5–3; with the mode off the target is 1.
            float target = Minigames.LocalBumperCarts ? Mathf.Clamp(Minigames.BumperCartScale, 0.5f, 3f) : 1f;
            if (Minigames.LocalBumperCarts && iDrive) EnsureBounce(cart);
            var t = cart.transform;
            if (!baseScale.TryGetValue(cart, out var b0))
            {
                // A cart never scaled needs no baseline while it stays at normal size.
                if (target == 1f) return;
                b0 = t.localScale;
                baseScale[cart] = b0;
            }
            Vector3 want = b0 * target;
            if ((t.localScale - want).sqrMagnitude < 1e-6f) return;
            // New target relative to the current scale. Example: base 1, current 1, target 2 gives
            // 2 and a lift of 1.2 units. Shrinking from 2 to 1 gives 0.5 and no lift.
            float sizeChange = target / Mathf.Max(0.01f, t.localScale.x / Mathf.Max(0.0001f, b0.x));
            t.localScale = want;
            // A bigger cart would sit buried in the ground: lift the body once on the
            // driver's own client when it grows.
            if (iDrive && sizeChange > 1f)
            {
                var body = cart.GetComponent<Rigidbody>();
                if (body != null) body.position += Vector3.up * (sizeChange - 1f) * 1.2f;
            }
            // Back at stock size, the baseline is dropped, and the next growth captures it again.
            if (target == 1f) baseScale.Remove(cart);
        }

        // Ghost Rider: a passenger newly seen in a cart with Ghost Rider stacks hides the cart
        // for a while. Renderers are switched off locally only; colliders, physics and
        // networking are untouched.
        private static readonly Dictionary<GolfCartInfo, HashSet<ulong>> riders = new();
        private static readonly Dictionary<GolfCartInfo, float> hiddenUntil = new();
        private static readonly HashSet<GolfCartInfo> hidden = new();
        private static readonly HashSet<Renderer> ghosted = new();   // renderers this hide switched off
        private static void GhostRider(GolfCartInfo cart)
        {
            var now = new HashSet<ulong>();
            // The current passenger ids are stored for the next scan, so only new arrivals start a
            // hide.
            try { foreach (var p in cart.passengers) if (p != null && p.PlayerId != null) now.Add(p.PlayerId.Guid); } catch {}
            riders.TryGetValue(cart, out var prev);
            foreach (var p in cart.passengers)
            {
                // On the first sight of a cart, prev is null and every passenger counts as new.
                if (p == null || p.PlayerId == null || (prev != null && prev.Contains(p.PlayerId.Guid))) continue;
                int s = BuffSync.StacksFor(p, "c_ghostrider");
                if (s <= 0) continue;
                float d = 1.5f + s;  // Ghost Rider 5 = 6.5s of vanishing; it wears off, never permanent
                // Max keeps the longest pending hide, so a later, weaker arrival never shortens
                // it.
                hiddenUntil[cart] = Mathf.Max(hiddenUntil.TryGetValue(cart, out var cur) ? cur : 0f, Time.time + d);
                if (p == Fx.Me) Fx.Vanish(d);
            }
            riders[cart] = now;
            bool want = hiddenUntil.TryGetValue(cart, out var until) && Time.time < until;
            // Renderers are touched only when the hidden state flips.
            if (want == hidden.Contains(cart)) return;
            if (want) hidden.Add(cart); else hidden.Remove(cart);
            foreach (var r in cart.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.GetComponentInParent<PlayerInfo>() != null) continue;  // passengers/skins stay visible
                // Only renderers switched off here are switched back on.
                if (want) { if (r.enabled) { r.enabled = false; ghosted.Add(r); } }
                else if (ghosted.Remove(r)) r.enabled = true;
            }
        }

        /// <summary>
        /// Forgets all tracked state. Materials, scales and renderers are left as they currently
        /// are.
        /// </summary>
        public static void Reset()
        {
            golden.Clear(); painted.Clear(); paintedTex.Clear(); paintedShine.Clear();
            baseScale.Clear(); riders.Clear(); hiddenUntil.Clear(); hidden.Clear(); ghosted.Clear();
        }
    }
}
