using UnityEngine;
using UnityEngine.InputSystem;

namespace HoleBuffs
{
    /// <summary>Gamepad navigation for the mod's menus: d-pad or left stick flicks as
    /// one-shot directions, face and shoulder buttons as actions.</summary>
    internal static class Pad
    {
        /// <summary>
        /// Last frame's stick position, used to detect when the threshold is crossed.
        /// </summary>
        static float prevX;
        static float prevY;
        static bool left;
        static bool right;
        static bool up;
        static bool down;

        /// <summary>
        /// Starts far in the past so Recent is false until the pad is touched.
        /// </summary>
        public static float LastUsed = -100f;

        static Gamepad G { get { return Gamepad.current; } }

        public static bool Present { get { return G != null; } }

        /// <summary>A pad is connected and was used within the last minute.</summary>
        public static bool Recent { get { return G != null && Time.unscaledTime - LastUsed < 60f; } }

        /// <summary>Call once per frame, before reading the directions.</summary>
        public static void Tick()
        {
            // Directions are valid for one frame only. Tick resets them before anything reads
            // them.
            left = right = up = down = false;
            var pad = G;
            if (pad == null) return;
            Vector2 stick = pad.leftStick.ReadValue();
            // A stick direction fires once, on the frame it crosses the threshold.
            left = pad.dpad.left.wasPressedThisFrame || (stick.x < -0.6f && prevX >= -0.6f);
            right = pad.dpad.right.wasPressedThisFrame || (stick.x > 0.6f && prevX <= 0.6f);
            up = pad.dpad.up.wasPressedThisFrame || (stick.y > 0.6f && prevY <= 0.6f);
            down = pad.dpad.down.wasPressedThisFrame || (stick.y < -0.6f && prevY >= -0.6f);
            prevX = stick.x;
            prevY = stick.y;
            if (left || right || up || down || Confirm || Back || Alt || Menu || TabLeft || TabRight)
                LastUsed = Time.unscaledTime;
        }

        public static bool Left { get { return left; } }
        public static bool Right { get { return right; } }
        public static bool Up { get { return up; } }
        public static bool Down { get { return down; } }

        public static bool Confirm { get { return G != null && G.buttonSouth.wasPressedThisFrame; } }
        public static bool Back { get { return G != null && G.buttonEast.wasPressedThisFrame; } }
        public static bool Alt { get { return G != null && G.buttonWest.wasPressedThisFrame; } }
        public static bool Menu { get { return G != null && G.selectButton.wasPressedThisFrame; } }
        public static bool TabLeft { get { return G != null && G.leftShoulder.wasPressedThisFrame; } }
        public static bool TabRight { get { return G != null && G.rightShoulder.wasPressedThisFrame; } }

        /// <summary>Scroll speed from the right stick, or full speed while the d-pad is held.</summary>
        public static float Scroll
        {
            get
            {
                var pad = G;
                if (pad == null) return 0f;
                // Negated so pushing the stick up gives a negative value. The d-pad overrides the
                // stick, and up wins when both are held.
                float v = -pad.rightStick.ReadValue().y;
                if (pad.dpad.down.isPressed) v = 1f;
                if (pad.dpad.up.isPressed) v = -1f;
                // Dead zone: stick values under 0.2 don't scroll or mark the pad as used.
                if (Mathf.Abs(v) < 0.2f) return 0f;
                LastUsed = Time.unscaledTime;
                // Stick 0.5 up gives -450, and a held d-pad gives ±900.
                return v * 900f;
            }
        }
    }
}
