/*
 * Holds the mod's tunable numbers for character bodies, golf carts and lowrider carts, saves them
 * in the BepInEx config, and draws an F2 panel of sliders for editing them. The host publishes
 * every value that differs from its default as one lobby string, and other players rebuild their
 * values from that string. Callers ask V or On for a value by key. ApplyDriven scales a cart's
 * movement settings, mass and wheel suspension from values cached the first time each object is
 * seen. Tick, HandleKeys and Draw are meant to be called repeatedly: Tick syncs about once a
 * second, and Draw renders the panel while IsOpen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HoleBuffs
{
    public static class Tuner
    {
        /// <summary>
        /// One tunable value: its config section and key, the panel label and tooltip, the slider
        /// range, and its bound config entry.
        /// </summary>
        public class Param
        {
            public string Section, Key, Label, Help;
            public float Min, Max, Default;
            public bool Toggle;
            public ConfigEntry<float> Entry;
            /// <summary>
            /// Before Init binds Entry, this falls back to Default, so V works even before the
            /// config exists.
            /// </summary>
            public float Value => Entry == null ? Default : Entry.Value;
        }
        /// <summary>
        /// Registration order is the order rows appear on each panel tab and in Dump.
        /// </summary>
        private static readonly List<Param> all = new();
        private static readonly Dictionary<string, Param> byKey = new();
        // Players who aren't hosting follow whatever the host tuned.
        private static readonly Dictionary<string, float> hostValues = new();
        /// <summary>
        /// The last lobby string a client parsed, so Tick only rebuilds hostValues when the string
        /// changes.
        /// </summary>
        private static string lastRead;
        /// <summary>
        /// Unscaled time of the next allowed sync, so the throttle keeps running while game time is
        /// paused or slowed.
        /// </summary>
        private static float nextSync;

        /// <summary>
        /// Registers a value in both collections. A repeated key would replace the earlier entry in
        /// byKey while both stayed in all. Toggle values are stored as 0 or 1.
        /// </summary>
        private static void P(string section, string key, string label, float min, float max, float def, string help, bool toggle = false)
        {
            var p = new Param { Section = section, Key = key, Label = label, Help = help, Min = min, Max = max, Default = def, Toggle = toggle };
            all.Add(p);
            byKey[key] = p;
        }

        /// <summary>
        /// Lowrider keys are the Cart keys with an "LR_" prefix, because ApplySettings and
        /// ApplyDriven build lowrider lookups by adding that prefix to the stat name.
        /// </summary>
        static Tuner()
        {
            P("Body", "PreviewHead", "Preview Big Head on me", 0f, 1f, 0f, "Show Big Head on yourself, just on your screen.", true);
            P("Body", "PreviewNoodle", "Preview Noodle Arms on me", 0f, 1f, 0f, "Show Noodle Arms on yourself, just on your screen.", true);
            P("Body", "PreviewLegs", "Preview legs on me", 1f, 2.5f, 1f, "Leg size to show on yourself (1 = off).");
            P("Body", "HeadScale", "Big Head size", 1f, 4f, 2.1f, "How big a Big Head is.");
            P("Body", "HeliumHead", "Helium: head size at the top", 1f, 4f, 2.5f, "How big a floating player's head gets (it shrinks back after).");
            P("Body", "HeliumGrowSeconds", "Helium: seconds to inflate", 0.5f, 6f, 3f, "How long the head takes to reach full size while floating.");
            P("Body", "ArmLength", "Noodle arm length", 1f, 3f, 1.8f, "How long Noodle Arms stretch.");
            P("Body", "ArmWobble", "Noodle wobble amount", 0f, 0.4f, 0.08f, "How much Noodle Arms wobble.");
            P("Body", "ArmWobbleSpeed", "Noodle wobble speed", 0f, 25f, 9f, "How fast they wobble.");
            P("Body", "LegsPerLevel", "Legs: growth per jump-card level", 0f, 0.6f, 0.2f, "Taller legs per level of High Jump, Blast Off, Updraft, Pogo Boots.");
            P("Body", "LegsMax", "Legs: most growth", 0f, 1.5f, 0.6f, "The cap on taller legs (0.6 = +60%).");
            P("Body", "HipLift", "Legs: lift the body", 0f, 2f, 1f, "How far the body is raised to keep longer legs out of the ground (1 = exactly the extra length).");
            P("Body", "LegSmoothing", "Legs: steadiness", 0.5f, 20f, 4f, "How slowly the body's lift follows the legs. Lower = steadier (less bobbing), higher = follows dives and falls faster.");
            P("Cart", "ComDrop", "Center of mass drop (m)", 0f, 2f, 0f, "How much lower the center of mass sits on carts you drive. Lower = harder to flip.");
            P("Cart", "ComMinFraction", "Center of mass: lowest (fraction)", 0f, 1f, 0.5f, "The drop never goes below this fraction of the cart's own center height.");
            P("Cart", "GripSide", "Tire grip, sideways", 0.3f, 4f, 1f, "Sideways grip (1 = the game's). Higher = less sliding in turns.");
            P("Cart", "GripForwardRatio", "Tire grip, forward (share of sideways)", 0f, 1f, 0.5f, "Forward grip gets this share of the sideways boost.");
            P("Cart", "TorqueExponent", "Speed cards: wheel push", 0f, 1f, 1f, "How much of a speed bonus goes into the wheels (0 = none, 0.5 = square root, 1 = all). Too much spins the wheels.");
            P("Cart", "BumperScale2", "Bumper Carts: cart size", 0.5f, 3f, 2f, "How much bigger carts are in Bumper Carts.");
            P("Cart", "BumperBounce", "Bumper Carts: bounce", 0f, 4f, 1f, "How hard carts bounce off each other in Bumper Carts (0 = the game's normal crash).");
            P("Cart", "SpeedX", "Top speed x", 0.3f, 3f, 1f, "Multiplies the game's top speed.");
            P("Cart", "AccelX", "Acceleration x", 0.3f, 3f, 1f, "Multiplies the engine's push.");
            P("Cart", "SteerX", "Steering angle x", 0.3f, 2f, 1f, "Multiplies how far the front wheels turn.");
            P("Cart", "BrakeX", "Brakes x", 0.3f, 3f, 1f, "Multiplies braking.");
            P("Cart", "WheelDampX", "Wheel drag x", 0.2f, 3f, 1f, "Multiplies the wheels' rolling drag.");
            P("Cart", "JumpX", "Cart jump x", 0.3f, 3f, 1f, "Multiplies cart jump speed.");
            P("Cart", "MassX", "Weight x", 0.3f, 4f, 1f, "Multiplies the cart's weight. Heavier = harder to push around, slower to turn.");
            P("Cart", "SpringX", "Suspension stiffness x", 0.3f, 3f, 1f, "Multiplies the springs. Stiffer = less body roll, more bounce.");
            P("Cart", "DamperX", "Suspension damping x", 0.3f, 3f, 1f, "Multiplies the shocks. More = settles faster.");
            P("Lowrider", "LR_Com", "Center of mass height (fraction)", 0.05f, 1f, 0.33f, "How low the center of mass sits (1 = normal). Lower = almost impossible to flip.");
            P("Lowrider", "LR_GripSide", "Tire grip, sideways", 0.3f, 4f, 1.71f, "Sideways grip (1 = the game's).");
            P("Lowrider", "LR_GripForwardRatio", "Tire grip, forward (share of sideways)", 0f, 1f, 1f, "Forward grip gets this share of the sideways boost.");
            P("Lowrider", "LR_SpeedX", "Top speed x", 0.3f, 3f, 2f, "Multiplies top speed.");
            P("Lowrider", "LR_AccelX", "Acceleration x", 0.3f, 3f, 1.5f, "Multiplies the engine's push.");
            P("Lowrider", "LR_SteerX", "Steering angle x", 0.3f, 2f, 1.5f, "Multiplies how far the front wheels turn.");
            P("Lowrider", "LR_BrakeX", "Brakes x", 0.3f, 3f, 3f, "Multiplies braking.");
            P("Lowrider", "LR_WheelDampX", "Wheel drag x", 0.2f, 3f, 3f, "Multiplies the wheels' rolling drag.");
            P("Lowrider", "LR_JumpX", "Cart jump x", 0.3f, 3f, 2.04f, "Multiplies cart jump speed.");
            P("Lowrider", "LR_MassX", "Weight x", 0.3f, 4f, 1f, "Multiplies the cart's weight.");
            P("Lowrider", "LR_SpringX", "Suspension stiffness x", 0.3f, 3f, 3f, "Multiplies the springs.");
            P("Lowrider", "LR_DamperX", "Suspension damping x", 0.3f, 3f, 3f, "Multiplies the shocks.");
            P("Lowrider", "LR_Metallic", "Gold paint: metal", 0f, 1f, 0.6f, "How metallic the gold looks.");
            P("Lowrider", "LR_Shine", "Gold paint: shine", 0f, 1f, 0.5f, "How glossy the gold is.");
        }

        // Which cart fields the panel's stats drive.
        private static readonly (string field, string stat)[] cartFields = {
            ("<MaxForwardSpeed>k__BackingField", "SpeedX"),
            ("<MaxBackwardSpeed>k__BackingField", "SpeedX"),
            ("<MaxForwardAccelerationTorque>k__BackingField", "AccelX"),
            ("<MaxBackwardAccelerationTorque>k__BackingField", "AccelX"),
            ("<MaxSteeringAngle>k__BackingField", "SteerX"),
            ("<ActiveBrakeTorque>k__BackingField", "BrakeX"),
            ("<NoForwardInputBrakeTorque>k__BackingField", "BrakeX"),
            ("<DefaultWheelDamping>k__BackingField", "WheelDampX"),
            ("<ActiveForwardInputWheelDamping>k__BackingField", "WheelDampX"),
            ("<JumpSpeed>k__BackingField", "JumpX"),
        };
        /// <summary>
        /// The private "settings" field on GolfCartMovement, read by reflection in ApplyDriven. If
        /// it can't be found, the null-conditional read there skips settings scaling.
        /// </summary>
        private static readonly System.Reflection.FieldInfo settingsField = AccessTools.Field(typeof(GolfCartMovement), "settings");
        /// <summary>
        /// First-seen value of each settings field, keyed by settings object and field name.
        /// Scaling always starts from this value, so repeated calls don't compound.
        /// </summary>
        private static readonly Dictionary<(object, string), float> origSetting = new();
        /// <summary>
        /// Resolved by assembly-qualified name. It is null if that module can't be loaded, and then
        /// ApplyDriven skips suspension tuning.
        /// </summary>
        private static readonly Type wheelType = Type.GetType("UnityEngine.WheelCollider, UnityEngine.VehiclesModule");
        /// <summary>
        /// The mass each rigidbody had when first seen, used as the base for MassX.
        /// </summary>
        private static readonly Dictionary<Rigidbody, float> origMass = new();
        /// <summary>
        /// The first-seen spring and damper of each wheel collider, the base for SpringX and
        /// DamperX.
        /// </summary>
        private static readonly Dictionary<Component, (float spring, float damper)> origSusp = new();

        /// <summary>
        /// Must run before the panel can edit anything. Rows with a null Entry are drawn as blank
        /// space, and V returns Default for them.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Every value goes in the "Tuning" config section whatever its panel section, and the
            // config clamps it to Min..Max.
            foreach (var p in all)
                p.Entry = config.Bind("Tuning", p.Key, p.Default, new ConfigDescription(p.Help, new AcceptableValueRange<float>(p.Min, p.Max)));

            var defaultsVersion = config.Bind("Tuning", "DefaultsVersion", 0,
                "Internal: which set of defaults the [Tuning] values were last reset to.");

            // Each step runs at most once per config file. A file still at 0 gets both resets in
            // turn: Cart values go back to defaults and the version becomes 2, then Lowrider
            // values are reset and it becomes 3.
            if (defaultsVersion.Value < 2)
            {
                foreach (var p in all) if (p.Section == "Cart" && p.Entry != null) p.Entry.Value = p.Default;
                defaultsVersion.Value = 2;
            }
            if (defaultsVersion.Value < 3)
            {
                foreach (var p in all) if (p.Section == "Lowrider" && p.Entry != null) p.Entry.Value = p.Default;
                defaultsVersion.Value = 3;
            }
        }

        // Every player who isn't hosting the lobby uses the host's numbers instead of their own.
        // The preview switches stay local, since they only change how you see yourself.
        public static float V(string key)
        {
            // An unknown key reads as 1, which leaves any multiplier unchanged.
            if (!byKey.TryGetValue(key, out var p)) return 1f;
            // Keys starting with "Preview" always use the local value. A non-host uses the host's
            // copy only if Tick has filled one in.
            if (!p.Key.StartsWith("Preview") && !Settings.IsHost && hostValues.TryGetValue(key, out var hv)) return hv;
            return p.Value;
        }

        /// <summary>
        /// The host writes its changed values to the "hb_tune" lobby field, and everyone else reads
        /// that field back into hostValues. Any exception ends the tick quietly.
        /// </summary>
        public static void Tick()
        {
            // Runs at most once per second.
            if (Time.unscaledTime < nextSync) return;
            nextSync = Time.unscaledTime + 1f;
            try
            {
                if (Settings.IsHost)
                {
                    // Only values more than 0.0001 away from their default are sent, written with
                    // invariant culture. For example, host SpeedX 1.5 with everything else at
                    // default gives the string "SpeedX=1.5".
                    string s = string.Join(";", all.Where(p => !p.Key.StartsWith("Preview") && Mathf.Abs(p.Value - p.Default) > 0.0001f)
                        .Select(p => p.Key + "=" + p.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
                    // Lobby data is written only when the lobby doesn't hold this string: it
                    // changed, the lobby is new, or a write failed.
                    if (s != Chaos.Lobby("hb_tune")) Chaos.SetLobby("hb_tune", s);
                    hostValues.Clear(); // hosts don't need these, but never follow a stale one
                    return;
                }
                var cur = Chaos.Lobby("hb_tune");
                // Parsing only happens when the string differs from what was read last time.
                if (cur == lastRead) return;
                lastRead = cur;
                hostValues.Clear();
                // Every key starts at its default, so a key the host left out counts as default on
                // this client, not as whatever the client set locally.
                foreach (var p in all) if (!p.Key.StartsWith("Preview")) hostValues[p.Key] = p.Default;
                // A null lobby value is treated as empty. Splitting an empty string gives one
                // empty piece, which fails the two-part check, so only the defaults remain.
                foreach (string pair in (cur ?? "").Split(';'))
                {
                    var kv = pair.Split('=');
                    // A pair is skipped if it doesn't split into exactly one key and one value, if
                    // the key isn't registered, or if the number won't parse.
                    if (kv.Length == 2 && byKey.ContainsKey(kv[0]) && float.TryParse(kv[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                        hostValues[kv[0]] = v;
                }
                // With no lobby there is no host to follow, so V goes back to the player's own
                // values.
                if (Settings.CurrentLobby() == null) hostValues.Clear();
            }
            catch { }
        }

        // One line with every non-preview value, for the log and the clipboard.
        public static string Dump() => "HoleBuffs tuning: " +
            string.Join(", ", all.Where(p => !p.Key.StartsWith("Preview")).Select(p => $"{p.Key}={p.Value:0.###}"));

        /// <summary>
        /// Toggles store 0 or 1, so 0.5 splits them. A non-toggle such as PreviewLegs at 1 would
        /// also read as on.
        /// </summary>
        public static bool On(string key) => V(key) >= 0.5f;

        // Scale the game's movement settings by the panel's multipliers, from the values first seen.
        private static void ApplySettings(GolfCartMovementSettings st, bool lowrider)
        {
            // Each mapped float field is set to its first-seen value times the matching
            // multiplier, using the "LR_" key when lowrider is true.
            if (st == null) return;
            foreach (var (field, stat) in cartFields)
            {
                var f = AccessTools.Field(typeof(GolfCartMovementSettings), field);
                // Fields that are missing or aren't float are skipped, so one mismatch doesn't
                // stop the rest.
                if (f == null || f.FieldType != typeof(float)) continue;
                // Example: a first-seen top speed of 10 with SpeedX at 1.5 gives 15. The next call
                // still starts from 10, so the result stays 15 rather than growing.
                if (!origSetting.TryGetValue((st, field), out var orig)) { orig = (float)f.GetValue(st); origSetting[(st, field)] = orig; }
                float want = orig * V(lowrider ? "LR_" + stat : stat);
                // Writes only when the field is off target by more than 0.00001, so a repeated
                // call changes nothing once the value is set.
                if (Mathf.Abs((float)f.GetValue(st) - want) > 0.00001f) f.SetValue(st, want);
            }
        }

        /// <summary>
        /// Applies to one cart the multipliers from either the Cart or the Lowrider tab. Each part
        /// is handled separately, so a failure while scaling settings doesn't stop mass or
        /// suspension.
        /// </summary>
        public static void ApplyDriven(GolfCartMovement mv, bool lowrider)
        {
            if (mv == null) return;
            string pre = lowrider ? "LR_" : "";

            try
            {
                if (settingsField?.GetValue(mv) is GolfCartMovementSettings st) ApplySettings(st, lowrider);
            }
            catch { }

            var rb = mv.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // The first-seen mass is cached per rigidbody, so MassX scales from the original
                // weight. Example: 200 with MassX 1.5 gives 300 on every call.
                if (!origMass.TryGetValue(rb, out var om)) { om = rb.mass; origMass[rb] = om; }
                float mWant = om * V(pre + "MassX");
                if (Mathf.Abs(rb.mass - mWant) > 0.001f) rb.mass = mWant;
            }

            if (wheelType == null) return;
            // Wheel colliders are handled by reflection on the resolved type. Inactive children
            // are included, so disabled wheels get tuned too.
            var pSpring = wheelType.GetProperty("suspensionSpring");
            foreach (var wc in mv.GetComponentsInChildren(wheelType, true))
            {
                try
                {
                    // The suspension spring comes back as a boxed struct copy. Changing its fields
                    // edits only that box, so the box has to be written back through the property
                    // setter afterwards.
                    object s = pSpring.GetValue(wc);
                    var fSpring = s.GetType().GetField("spring");
                    var fDamper = s.GetType().GetField("damper");
                    if (!origSusp.TryGetValue(wc, out var o)) { o = ((float)fSpring.GetValue(s), (float)fDamper.GetValue(s)); origSusp[wc] = o; }
                    float spr = o.spring * V(pre + "SpringX"), dam = o.damper * V(pre + "DamperX");
                    // If both spring and damper are already within 0.001 of their targets, nothing
                    // is written.
                    if (Mathf.Abs((float)fSpring.GetValue(s) - spr) < 0.001f && Mathf.Abs((float)fDamper.GetValue(s) - dam) < 0.001f) continue;
                    fSpring.SetValue(s, spr); fDamper.SetValue(s, dam);
                    pSpring.SetValue(wc, s);
                }
                catch { }
            }
        }

        // ---- panel ----

        public static bool IsOpen;

        /// <summary>
        /// F2 toggles the panel only for the host or when there is no lobby. A non-host in a lobby
        /// gets a notice instead, and the line after closes a panel left open, for example after
        /// joining someone's lobby.
        /// </summary>
        public static void HandleKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.f2Key.wasPressedThisFrame)
            {
                if (Settings.IsHost || Settings.CurrentLobby() == null) IsOpen = !IsOpen;
                else Minigames.Notice("Only the host can open the tuning panel");
            }
            // A player in someone else's lobby can't keep the panel open.
            if (IsOpen && !Settings.IsHost && Settings.CurrentLobby() != null) IsOpen = false;
            // Escape only closes the panel; it never opens it.
            if (IsOpen && kb.escapeKey.wasPressedThisFrame) IsOpen = false;
        }

        private static string tab = "Body";
        private static Vector2 scroll;
        /// <summary>
        /// Starting rect; Draw replaces it with scaled values the first time the panel is shown.
        /// </summary>
        private static Rect win = new Rect(40f, 80f, 560f, 720f);
        /// <summary>
        /// Set once, so later drags of the window aren't undone by the first-time sizing.
        /// </summary>
        private static bool placed;

        public static void Draw()
        {
            if (!IsOpen) return;
            Ui.Ensure();
            if (!placed)
            {
                placed = true;
                // Sized in Ui-scaled pixels. Height is the smaller of 860 and the screen height
                // minus 120, so the window fits short screens.
                win = new Rect(Ui.Px(40), Ui.Px(80), Ui.Px(600), Mathf.Min(Screen.height - Ui.Px(120), Ui.Px(860)));
            }
            // GUI.Window returns the rect after any drag, so storing it keeps the window's
            // position. GUIStyle.none leaves all background drawing to DrawWindow.
            win = GUI.Window(18615, win, DrawWindow, "", GUIStyle.none);
        }

        private static void DrawWindow(int id)
        {
            // Everything below is laid out by hand, top to bottom, with y moving down past each
            // part it places.
            float w = win.width, h = win.height, pad = Ui.Px(14f);
            var box = new Rect(0, 0, w, h);
            Ui.PanelBox(box);

            float y = pad;
            GUI.Label(new Rect(pad, y, w - 2 * pad, Ui.Px(30)), "Tuning (F2)", Ui.Style(24, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft));
            if (Ui.Button(new Rect(w - pad - Ui.Px(40), y, Ui.Px(40), Ui.Px(30)), "X", Ui.Muted, Color.white, 18)) IsOpen = false;
            y += Ui.Px(36);
            var small = Ui.Style(14, FontStyle.Italic, Ui.Muted, TextAnchor.UpperLeft, true);
            string note = tab == "Lowrider"
                ? "Golden Lowrider, Cart Race, Coin Rush and Bumper Carts use this instead of the Golf cart tab."
                : "Your values apply to everyone in your lobby (preview switches are just you). Saved as you go.";
            GUI.Label(new Rect(pad, y, w - 2 * pad, Ui.Px(20)), note, small);
            y += Ui.Px(24);

            // Three tabs share the inner width minus two 8-pixel gaps. At scale 1, a width of 600
            // and padding of 14 give (600 − 28 − 16) / 3 ≈ 185 per tab.
            float tw = (w - 2 * pad - Ui.Px(16)) / 3f;
            var tabs = new (string t, string label, int i)[] { ("Body", "Character", 0), ("Cart", "Golf cart", 1), ("Lowrider", "Lowrider & cart games", 2) };
            foreach (var tb in tabs)
            {
                if (Ui.Button(new Rect(pad + tb.i * (tw + Ui.Px(8)), y, tw, Ui.Px(34)), tb.label, tab == tb.t ? Ui.Gold : Ui.Muted, Color.white, 16)) tab = tb.t;
            }
            y += Ui.Px(44);

            // The Golf cart tab, with its live readout on top
            if (tab == "Cart")
            {
                string drive = "";
                // If the readout throws, the line is left empty and the panel still draws.
                try { drive = CartReadout(); } catch { }
                GUI.Label(new Rect(pad, y, w - 2 * pad, Ui.Px(22)), drive, Ui.Style(15, FontStyle.Normal, Ui.Ink, TextAnchor.UpperLeft));
                y += Ui.Px(26);
            }

            // sliders for the current tab
            var rows = all.Where(p => p.Section == tab).ToList();
            float rowH = Ui.Px(52);
            // The scroll area ends 60 pixels above the bottom, leaving room for the tooltip line
            // and the two buttons.
            var view = new Rect(pad, y, w - 2 * pad, h - y - Ui.Px(60));
            // Content is 20 pixels narrower than the view so the scrollbar doesn't cover the
            // sliders, and its height is one 52-pixel row per value.
            var content = new Rect(0, 0, view.width - Ui.Px(20), rows.Count * rowH);
            scroll = GUI.BeginScrollView(view, scroll, content);
            var labelStyle = Ui.Style(16, FontStyle.Bold, Ui.Ink, TextAnchor.MiddleLeft);
            var valStyle = Ui.Style(16, FontStyle.Normal, Ui.Ink, TextAnchor.MiddleRight);
            float ry = 0;
            foreach (var p in rows)
            {
                // An unbound value still takes up its row, so the rows after it keep their place.
                if (p.Entry == null) { ry += rowH; continue; }
                var r = new Rect(0, ry, content.width, rowH);
                // The Help text is passed as a tooltip, which appears as GUI.tooltip near the
                // bottom of the window.
                GUI.Label(new Rect(r.x, r.y, r.width * 0.7f, Ui.Px(22)), new GUIContent(p.Label, p.Help), labelStyle);
                if (p.Toggle)
                {
                    // A toggle is on when its value is 0.5 or more, and a click writes it back as
                    // exactly 0 or 1.
                    bool on = p.Entry.Value >= 0.5f;
                    if (Ui.Button(new Rect(r.xMax - Ui.Px(90), r.y + Ui.Px(2), Ui.Px(90), Ui.Px(28)), on ? "ON" : "off", on ? Ui.Gold : Ui.Muted, Color.white, 15)) p.Entry.Value = on ? 0f : 1f;
                }
                else
                {
                    GUI.Label(new Rect(r.x + r.width * 0.55f, r.y, r.width * 0.45f - Ui.Px(46), Ui.Px(22)), p.Entry.Value.ToString("0.00"), valStyle);
                    // The reset arrow only appears when the value is more than 0.0001 away from
                    // its default.
                    if (Mathf.Abs(p.Entry.Value - p.Default) > 0.0001f && Ui.Button(new Rect(r.xMax - Ui.Px(40), r.y, Ui.Px(40), Ui.Px(22)), "↺", Ui.Muted, Color.white, 13)) p.Entry.Value = p.Default;
                    float nv = GUI.HorizontalSlider(new Rect(r.x, r.y + Ui.Px(28), r.width, Ui.Px(18)), p.Entry.Value, p.Min, p.Max);
                    // Slider output is rounded to hundredths. For example, 1.23456 is stored as
                    // 1.23.
                    nv = Mathf.Round(nv * 100f) / 100f;
                    // Writes only on a real change, so the config entry isn't written on every
                    // frame the slider is drawn.
                    if (Mathf.Abs(nv - p.Entry.Value) > 0.0001f) p.Entry.Value = nv;
                }
                ry += rowH;
            }
            GUI.EndScrollView();

            float by = h - Ui.Px(48), bw = (w - 2 * pad - Ui.Px(8)) / 2f;
            // Resets only the values on the current tab.
            if (Ui.Button(new Rect(pad, by, bw, Ui.Px(36)), "Reset this tab", Ui.Muted, Color.white, 16))
                foreach (var p in rows) if (p.Entry != null) p.Entry.Value = p.Default;
            if (Ui.Button(new Rect(pad + bw + Ui.Px(8), by, bw, Ui.Px(36)), "Copy values (paste to Claude)", Ui.Muted, Color.white, 16))
            {
                // Copies the same line to the clipboard and to the log.
                string dump = Dump();
                GUIUtility.systemCopyBuffer = dump;
                Plugin.Log.LogInfo("[HoleBuffs] " + dump);
                Minigames.Notice("Tuning values copied to the clipboard");
            }
            // Shows the hovered row's help text just above the bottom buttons.
            if (!string.IsNullOrEmpty(GUI.tooltip))
                GUI.Label(new Rect(pad, by - Ui.Px(26), w - 2 * pad, Ui.Px(24)), GUI.tooltip, small);

            // Only the top 40-pixel strip drags the window, so sliders and buttons below still get
            // their clicks.
            GUI.DragWindow(new Rect(0, 0, w, Ui.Px(40)));
        }

        /// <summary>
        /// Builds the live status line for the Golf cart tab, or a hint when the local player isn't
        /// in a cart or isn't driving.
        /// </summary>
        private static string CartReadout()
        {
            try
            {
                var me = Fx.Me;
                if (me == null || !me.ActiveGolfCartSeat.IsValid()) return "Get in a cart to see it live: speed, center of mass, grip.";
                var mv = me.GetComponentInParent<GolfCartMovement>();
                // If the player isn't parented under the cart, every cart in the scene is checked
                // for one the local player is driving.
                if (mv == null) foreach (var m in UnityEngine.Object.FindObjectsOfType<GolfCartMovement>()) if (Local.IAmDriving(m)) { mv = m; break; }
                var rb = mv != null ? mv.GetComponent<Rigidbody>() : null;
                if (rb == null) return "In a cart (you're not driving).";
                // Speed is in m/s, so multiplying by 3.6 gives km/h. For example, 10 m/s shows as
                // 36 km/h.
                return $"Speed {rb.linearVelocity.magnitude * 3.6f:0} km/h  ·  center of mass y {rb.centerOfMass.y:0.00}m  ·  weight {rb.mass:0}";
            }
            catch { return ""; }
        }
    }
}
