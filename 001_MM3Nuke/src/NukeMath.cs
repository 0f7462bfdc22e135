/*
 * Pure static helpers with no shared state: a smoothstep ramp, a scaled-overpressure curve, a
 * temperature-to-colour approximation with a matching glow ramp, and an integer hash mapped to [0,
 * 1).
 */
using UnityEngine;

namespace MM3Nuke
{
    public static class NukeMath
    {
        public const double SeaLevelKPa = 101.325;

        public static float Smooth(float e0, float e1, float x)
        {
            // Equal edges would divide by zero, so the ramp becomes a hard step: 0 below e0,
            // otherwise 1.
            if (e0 == e1) return x < e0 ? 0f : 1f;
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            // Cubic 3t²−2t³ with flat ends; Smooth(0, 10, 5) gives t = 0.5 and 0.25 × 2 = 0.5.
            return t * t * (3f - 2f * t);
        }

        // Kinney & Graham scaled overpressure (1 kt, sea level): P/Pa = 808 (1 + (z/4.5)^2) /
        // sqrt((1 + (z/0.048)^2) (1 + (z/0.32)^2) (1 + (z/1.35)^2)).
        public static double KinneyRatio(double z)
        {
            // At z = 0 every factor is 1, so the ratio peaks at 808 and falls as z grows.
            double a = z / 4.5, b = z / 0.048, c = z / 0.32, d = z / 1.35;
            return 808.0 * (1.0 + a * a)
                 / System.Math.Sqrt((1 + b * b) * (1 + c * c) * (1 + d * d));
        }

        public static Color Blackbody(float kelvin)
        {
            // The clamp keeps t in 8..400; t = 66 (6600 K) is where red and green switch formulas.
            float t = Mathf.Clamp(kelvin, 800f, 40000f) / 100f;
            float r, g, b;
            if (t <= 66f) {
                r = 1f;
                g = Mathf.Clamp01((99.4708f * Mathf.Log(t) - 161.11957f) / 255f);
            } else {
                r = Mathf.Clamp01((329.69873f * Mathf.Pow(t - 60f, -0.13320476f)) / 255f);
                g = Mathf.Clamp01((288.12216f * Mathf.Pow(t - 60f, -0.075514846f)) / 255f);
            }
            // Blue is full from 6600 K up, zero at or below 1900 K, and follows a log curve in
            // between.
            if (t >= 66f) b = 1f;
            else if (t <= 19f) b = 0f;
            else b = Mathf.Clamp01((138.51773f * Mathf.Log(t - 10f) - 305.0448f) / 255f);
            return new Color(r, g, b, 1f);
        }

        /// <summary>
        /// Zero at or below 850 K and saturates at 6050 K; at 3450 K this gives 0.5^0.85 ≈ 0.555.
        /// </summary>
        public static float GlowIntensity(float kelvin)
            => Mathf.Pow(Mathf.Clamp01((kelvin - 850f) / 5200f), 0.85f);

        public static float Hash01(int n)
        {
            // unchecked lets the multiply and add wrap instead of throwing.
            uint u = unchecked((uint)(n * 747796405 + -1403630843));
            u = (u >> (int)((u >> 28) + 4u) ^ u) * 277803737u;
            u = (u >> 22) ^ u;
            // Keeping 24 bits and dividing by 2^24 gives exactly representable steps strictly
            // below 1.
            return (u & 0xffffff) / 16777216f;
        }
    }
}
