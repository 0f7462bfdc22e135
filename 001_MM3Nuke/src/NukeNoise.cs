/*
 * Deterministic 3D gradient noise, plus two octave sums built on it. The static constructor fills
 * the hash table once, before any lookup, and no later code changes it. Noise hashes the eight
 * corners of the unit cell through that table and blends their gradients. Fbm and Turbulence each
 * call Noise once per octave at rising frequency and falling weight.
 */
using UnityEngine;

namespace MM3Nuke
{
    // Improved Perlin noise. The permutation table is shuffled with a fixed seed so
    // every spawned nuke develops identically.
    public static class NukeNoise
    {
        private static readonly int[] p = new int[512];

        static NukeNoise()
        {
            var basePerm = new int[256];
            for (int i = 0; i < 256; i++) basePerm[i] = i;
            var rng = new System.Random(1945);
            // Fisher–Yates: each slot i swaps with a random slot in 0..i, so each value appears
            // once.
            for (int i = 255; i > 0; i--) {
                int j = rng.Next(i + 1);
                int tmp = basePerm[i]; basePerm[i] = basePerm[j]; basePerm[j] = tmp;
            }
            // The doubled copy lets corner hashing index up to p[511] (255 + 255 + 1) without
            // wrapping.
            for (int i = 0; i < 512; i++) p[i] = basePerm[i & 255];
        }

        /// <summary>
        /// Quintic 6t⁵−15t⁴+10t³ has zero first and second derivatives at 0 and 1, so cell borders
        /// show no creases.
        /// </summary>
        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        private static float Grad(int hash, float x, float y, float z)
        {
            // The low four bits choose which two coordinates are combined and with what signs.
            int h = hash & 15;
            float u = h < 8 ? x : y;
            float v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
            return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
        }

        // 3D Perlin noise, roughly [-1, 1]
        public static float Noise(float x, float y, float z)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y), zi = Mathf.FloorToInt(z);
            // Masking wraps the lattice so the pattern repeats every 256 units; FloorToInt(−0.5) =
            // −1 maps to cell 255.
            int X = xi & 255, Y = yi & 255, Z = zi & 255;
            // x, y, z become positions inside the cell, each in [0, 1).
            x -= xi; y -= yi; z -= zi;
            float u = Fade(x), v = Fade(y), w = Fade(z);

            int A = p[X] + Y, AA = p[A] + Z, AB = p[A + 1] + Z;
            int B = p[X + 1] + Y, BA = p[B] + Z, BB = p[B + 1] + Z;

            return Mathf.Lerp(
                Mathf.Lerp(Mathf.Lerp(Grad(p[AA], x, y, z), Grad(p[BA], x - 1f, y, z), u),
                           Mathf.Lerp(Grad(p[AB], x, y - 1f, z), Grad(p[BB], x - 1f, y - 1f, z), u), v),
                Mathf.Lerp(Mathf.Lerp(Grad(p[AA + 1], x, y, z - 1f), Grad(p[BA + 1], x - 1f, y, z - 1f), u),
                           Mathf.Lerp(Grad(p[AB + 1], x, y - 1f, z - 1f), Grad(p[BB + 1], x - 1f, y - 1f, z - 1f), u), v),
                w);
        }

        // fractal sum with lacunarity 2.03 (slightly off-integer so octaves never align)
        public static float Fbm(float x, float y, float z, int octaves)
        {
            // Weights halve from 0.5, so four octaves total 0.9375 and the sum stays below 1 in
            // magnitude; zero or negative octaves return 0.
            float sum = 0f, amp = 0.5f, freq = 1f;
            for (int i = 0; i < octaves; i++) {
                sum += amp * Noise(x * freq, y * freq, z * freq);
                freq *= 2.03f;
                amp *= 0.5f;
            }
            return sum;
        }

        public static float Turbulence(float x, float y, float z, int octaves)
        {
            float sum = 0f, amp = 0.5f, freq = 1f;
            for (int i = 0; i < octaves; i++) {
                // Taking the absolute value makes every octave non-negative and folds zero
                // crossings into sharp ridges, so the result lies in [0, ~1).
                sum += amp * Mathf.Abs(Noise(x * freq, y * freq, z * freq));
                freq *= 2.03f;
                amp *= 0.5f;
            }
            return sum;
        }
    }
}
