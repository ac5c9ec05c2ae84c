// Stand-in of the engine's Time, Random, Screen and Cursor, written from the plug-in's callers (not the real engine).
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        // Advanced by StandIn.Frame.
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static partial class Random
    {
        /// <summary>
        /// The fixed seed makes every run draw the same numbers, unlike Unity, which seeds itself
        /// differently each run.
        /// </summary>
        internal static System.Random rng = new System.Random(12345);

        /// <summary>
        /// NextDouble never returns 1, so this value is always below 1, unlike Unity's
        /// Random.value, which can be 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), t = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(1f - z * z);
                return new Vector3(r * MathF.Cos(t), r * MathF.Sin(t), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Quaternion rotation
        {
            get
            {
                float u = value, v = Range(0f, 2f * MathF.PI), w = Range(0f, 2f * MathF.PI);
                float a = MathF.Sqrt(1f - u), b = MathF.Sqrt(u);
                return new Quaternion(a * MathF.Sin(v), a * MathF.Cos(v), b * MathF.Sin(w), b * MathF.Cos(w));
            }
        }
    }

    public static partial class Screen
    {
        // A host may set the window size through these (driver).
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
