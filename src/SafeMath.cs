/*
 * Small float helpers for the sound synthesis: trig and Exp forward to MathF, the rest are written
 * inline.
 */
using System;

namespace EndOfTheWorld
{
    internal static class SafeMath
    {
        public const float PI = 3.14159274f;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        public static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
        /// <summary>
        /// t is clamped first, so Lerp never extrapolates: Lerp(900, 450, 0.5) gives 675.
        /// </summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// Wraps with floor, so negatives wrap too: Repeat(-0.25, 1) gives 0.75.
        /// </summary>
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }
}
