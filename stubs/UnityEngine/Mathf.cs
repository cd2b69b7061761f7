// Stand-in for Unity's Mathf and Random: the same formulas as Unity, so textures painted in code come out alike.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Mathf casts System.Math results to float and follows Unity's clamping and wrapping rules;
    /// Random draws from the shared System.Random.
    /// </summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        internal const float Deg2Rad = PI * 2f / 360f;
        public const float Rad2Deg = 1f / Deg2Rad;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

        public static float PingPong(float t, float length)
        {
            t = Repeat(t, length * 2f);
            return length - Abs(t - length);
        }

        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }

        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        // Gradient noise around 0.5; Unity's own permutation differs, and nothing relies on its exact values.
        public static float PerlinNoise(float x, float y)
        {
            int ix = FloorToInt(x), iy = FloorToInt(y);
            float fx = x - ix, fy = y - iy, u = Fade(fx), v = Fade(fy);
            float n = Lerp(Lerp(Grad(ix, iy, fx, fy), Grad(ix + 1, iy, fx - 1f, fy), u),
                           Lerp(Grad(ix, iy + 1, fx, fy - 1f), Grad(ix + 1, iy + 1, fx - 1f, fy - 1f), u), v);
            return n * 0.5f + 0.5f;
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        static float Grad(int x, int y, float dx, float dy)
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h & 1) == 0 ? dx : -dx) + ((h & 2) == 0 ? dy : -dy);
        }
    }

    public static class Random
    {
        /// <summary>
        /// NextDouble gives [0, 1) and never 1, so value and the float Range never reach their
        /// upper end, unlike Unity, where both are inclusive.
        /// </summary>
        public static float value => (float)System.Random.Shared.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => minInclusive < maxExclusive ? System.Random.Shared.Next(minInclusive, maxExclusive) : minInclusive;
    }
}
