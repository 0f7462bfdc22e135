/*
 * Builds a particle picture of a nuclear burst under a root transform and animates it over time.
 * The constructor derives environment factors, seeds CPU arrays for each cloud part from one
 * shared random generator, sizes two billboard buffers to hold them all, and creates a fireball
 * sphere. Each Update calls Evaluate to get a CloudState for time t. Each part's updater then
 * turns that state into billboards through AddSmoke and AddGlow, refilling smokeBuf and glowBuf
 * from index zero, and the filled counts are pushed to the two particle systems. Exo-atmospheric
 * bursts use a separate, smaller path. Dispose releases the created materials.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MM3Nuke
{
    /// <summary>The state advanced each frame (root-relative coordinates: y up from ground zero).</summary>
    public class NukeVisuals
    {
        /// <summary>
        /// Overwritten by every Update with the state that frame was drawn from, so readers get the
        /// most recently rendered time.
        /// </summary>
        public CloudState State;

        /// <summary>
        /// Blast model that supplies the timings, radii, temperatures and pressures. The
        /// constructor copies some derived values from it (tw0, tw1, rDustMax, rFrontMax, rFire),
        /// and the per-frame code queries it again each time.
        /// </summary>
        private readonly NukeBlast B;
        private readonly NukeSettings cfg;
        private readonly Transform root;
        /// <summary>
        /// Only the constructor and the Init methods draw from it, so the order of the Init calls
        /// fixes every particle's values for a given seed. Per-frame variation comes from
        /// NukeMath.Hash01 and noise instead.
        /// </summary>
        private readonly System.Random rng;
        /// <summary>
        /// bodyRadius feeds the curvature drop r²/(2·bodyRadius) that sinks distant puffs below the
        /// horizon. hazeDist is the e-folding distance of Haze. humidity and dustiness are 0–1
        /// weights that gate and tint the condensation and dust parts.
        /// </summary>
        private readonly float bodyRadius, hazeDist, humidity, dustiness, gravity;
        private readonly bool ocean, oxygen;

        // prevailing wind: horizontal unit direction + sustained mid-level speed
        private readonly Vector3 windDir;
        /// <summary>
        /// Drift speed at height y is windBase + windShear·clamp01(y/Htop). With cfg.windSpeed = 2
        /// that is 6 m/s at the ground and 34 m/s at or above Htop.
        /// </summary>
        private readonly float windBase, windShear;

        // ---------------- GPU puff BUFFER ----------------
        private ParticleSystem smokePS, glowPS;
        /// <summary>
        /// Rebuilt every frame. The smoke buffer takes alpha-blended puffs and the glow buffer
        /// takes additive ones, and their capacities are fixed in the constructor.
        /// </summary>
        private ParticleSystem.Particle[] smokeBuf, glowBuf;
        /// <summary>
        /// Number of slots filled this frame in smokeBuf and glowBuf. Update resets both to zero,
        /// and they are the counts passed to SetParticles.
        /// </summary>
        private int sc, gc;
        /// <summary>
        /// Sphere mesh object that UpdateFireball moves, scales and hides.
        /// </summary>
        private GameObject fireballGO;
        /// <summary>
        /// Created by the constructor and destroyed by Dispose. UpdateFireball rewrites its tint
        /// and texture offset every frame.
        /// </summary>
        private Material fireballMat;
        /// <summary>
        /// Copied from cfg. It is passed to all three material factories and also multiplies the
        /// fireball tint each frame.
        /// </summary>
        private float tintScale;

        // ---------------- persistent particle state (CPU) ----------------
        private CapP[] cap;
        private StemP[] stem;
        private DustP[] dust;
        private ShellP[] wilson;
        private ShellP[] pileus;
        private RingP[] collar;
        private FireP[] plumes;
        private ShellP[] dome;
        private FrontP[] front;
        private TrailP[] trails;
        /// <summary>
        /// Each valid trail emits exactly this many puffs per frame, and the smoke capacity
        /// reserves that many per trail.
        /// </summary>
        private const int PuffsPerTrail = 90;

        // timescales
        private readonly float tau, pace;
        /// <summary>
        /// Set in InitShock from the 3.5 overpressure range. The shock front is skipped whenever it
        /// is below 50.
        /// </summary>
        private float rFrontMax;
        /// <summary>
        /// Puffs per fire column. They are staggered evenly along the column so it reads as
        /// continuous.
        /// </summary>
        private const int PuffsPerPlume = 14;
        /// <summary>
        /// Two entries each, one per collar ring. A collarTime of −1 means the cloud base never
        /// reached that height and the ring is never drawn.
        /// </summary>
        private float[] collarHeight, collarTime;

        /// <summary>
        /// Outer limit of the ground dust sheet. It is 0 for exo bursts, unless the burst is also a
        /// surface burst, in which case it is 6·Rmax.
        /// </summary>
        private float rDustMax;
        /// <summary>
        /// Start and end of the Wilson-cloud window, scaled by B.WScale. UpdateWilson draws nothing
        /// outside it.
        /// </summary>
        private float tw0, tw1;
        /// <summary>
        /// Largest radius at which the thermal-fluence scan in InitFires still passed. Below 300 no
        /// fires are created.
        /// </summary>
        private float rFire;

        // circulation below tau is that of the RISE itself (head→core), not toroidal
        // roll-up, so the thermal (dust) cloud is sheared more gently than the vortex ring above it
        private const float CirculationFloor = 0.014f;
        /// <summary>
        /// Height of the noise bumps pushed out along the cap normal, as a fraction of bH.
        /// </summary>
        private const float CellBulge = 0.12f;
        private const float CapOpacity = 0.86f;   // thick, opaque head (NTS cloud-top contrast)

        /// <summary>
        /// groundY may be null, in which case fires and trails sit at y = 0. A NaN result marks
        /// that spot as invalid, and its fire or trail is never drawn.
        /// </summary>
        public NukeVisuals(Transform root, NukeBlast blast, NukeSettings cfg, int seed,
            float bodyRadius, float groundKPa, bool ocean, bool oxygen, float gravity,
            Func<float, float, float> groundY)
        {
            this.root = root; B = blast; this.cfg = cfg;
            rng = new System.Random(seed);
            // The 1000 m floor keeps the r²/(2·bodyRadius) horizon drop finite even when a tiny or
            // zero radius is passed.
            this.bodyRadius = Mathf.Max(bodyRadius, 1000f);
            this.ocean = ocean;
            this.oxygen = oxygen;
            this.gravity = gravity;
            // Haze reaches farther in thinner air. At 50 kPa the ratio is 2.03, giving about 101
            // km. At sea level or above it is 50 km, and at 5 kPa or below the ratio hits its cap
            // of 20, giving 1000 km. Max(groundKPa, 1) prevents division by zero.
            hazeDist = 50000 * Mathf.Clamp(101.325f / Mathf.Max(groundKPa, 1), 1f, 20f);
            // A negative configured humidity means automatic: 1 over ocean, 0.55 otherwise.
            humidity = cfg.humidity >= 0 ? Mathf.Clamp01(cfg.humidity) : (ocean ? 1f : 0.55f);
            // Humidity falls linearly under 30 kPa. For example, 15 kPa halves it and 0 kPa
            // removes it, which disables the condensation parts gated below.
            if (groundKPa < 30f) humidity *= Mathf.Clamp01(groundKPa / 30f);
            // An airburst at height Rmax gives 1.0 and one at 4·Rmax gives 0.25. Anything higher
            // bottoms out at a floor of 0.12.
            dustiness = B.SurfaceBurst ? 1f : Mathf.Clamp(1.25f - (float)B.BurstHeight / (4 * B.Rmax), 0.12f, 1f);
            // The wind heading is random but reproducible from the seed.
            float ang = (float)(rng.NextDouble() * Math.PI * 2);
            windDir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            windBase = 3f * cfg.windSpeed;
            windShear = 14f * cfg.windSpeed;
            tintScale = cfg.tintScale;
            // A higher pace shortens tau, which speeds the rise, toroid and flattening in Evaluate
            // and the stem and cap motions.
            pace = Mathf.Clamp(cfg.cloudSpeed, 0.3f, 6f);
            tau = B.Tau / pace;
            float q = Mathf.Clamp(cfg.particleQuality, 0.25f, 3f);
            // With q = 1 the counts are 2300 cap, 650 stem, 750 dust, 900 Wilson, 320 pileus, 440
            // collar and 36 fire puffs. Fire counts stop growing above q = 1.5, where they reach
            // 54.
            int cN = (int)(2300 * q), sN = (int)(650 * q), dN = (int)(750 * q), wN = (int)(900 * q), pN = (int)(320 * q), cN2 = (int)(440 * q), fN = (int)(36 * Mathf.Min(q, 1.5f));
            tw0 = 0.15f * B.WScale; tw1 = 0.65f * B.WScale;
            // Dust extends to the ground range of the 7 overpressure level. Exo bursts get no dust
            // sheet unless the next line applies.
            rDustMax = B.Exo ? 0 : (float)B.GroundRangeForPressure(7);
            if (B.Exo && B.SurfaceBurst) rDustMax = 6 * B.Rmax; // a hull wall of dust swept outward
            // Order matters beyond rng use: InitCollars calls Evaluate, which needs tau and pace,
            // so both are set above.
            InitCap(cN);
            if (!B.Exo) InitStem(sN); else stem = new StemP[0];
            // A dust radius of 50 or less yields an empty dust array, and UpdateDust then returns
            // at once.
            InitDust(rDustMax > 50f ? dN : 0);
            // Wilson needs humidity above 0.05, pileus above 0.2, and collars above 0.25 plus a
            // cloud top above 4 km.
            InitWilson(!B.Exo && humidity > 0.05f ? wN : 0);
            InitPileus(!B.Exo && humidity > 0.2f ? pN : 0);
            InitCollars(!B.Exo && humidity > 0.25f && B.Htop > 4000f ? cN2 : 0);
            InitFires(!B.Exo && oxygen && cfg.groundFires ? fN : 0, groundY);
            var withShock = !B.Exo && cfg.shockStrength > 0;
            // Dome and front arrays are sized together and are empty when shock strength is zero
            // or the burst is exo.
            InitShock(withShock ? (int)(700 * q) : 0, withShock ? (int)(1100 * q) : 0);
            // Eight trails at most, and none for exo bursts or when smoke trails are switched off.
            InitTrails(!B.Exo && cfg.smokeTrails ? 8 : 0, groundY);

            // Sums every puff that can go into smokeBuf in one frame, plus 16 spare slots. Past
            // that, AddSmoke silently drops puffs.
            int smokeMax = cap.Length + stem.Length + dust.Length + wilson.Length + pileus.Length + collar.Length
                           + plumes.Length * PuffsPerPlume + dome.Length + front.Length + trails.Length * PuffsPerTrail + 16;
            // Cap puffs are counted in both buffers: half of them can glow in UpdateCap, and every
            // one adds a glow in the exo shell. The 48 covers the halo sprites.
            int glowMax = cap.Length + plumes.Length + 48;
            smokeBuf = new ParticleSystem.Particle[smokeMax];
            glowBuf = new ParticleSystem.Particle[glowMax];
            // Both systems are children of root in local space, so all positions written later are
            // root-relative.
            glowPS = MakeSystem("MM3Nuke_Glow", NukeAssets.MakeAdditive(NukeAssets.GlowAtlas, 3001, tintScale), glowMax);
            smokePS = MakeSystem("MM3Nuke_Smoke", NukeAssets.MakeAlpha(NukeAssets.SmokeAtlas, 3002, tintScale), smokeMax);

            // Uses a shared sphere mesh with an additive material. No shadows are cast or
            // received, so the glowing sphere does not darken its surroundings.
            fireballGO = new GameObject("MM3Nuke_Fireball");
            fireballGO.transform.SetParent(root, false);
            fireballGO.AddComponent<MeshFilter>().sharedMesh = NukeAssets.Sphere;
            var rend = fireballGO.AddComponent<MeshRenderer>();
            fireballMat = NukeAssets.MakeAdditive(NukeAssets.FireballTex, 3000, tintScale);
            rend.sharedMaterial = fireballMat;
            rend.shadowCastingMode = ShadowCastingMode.Off; rend.receiveShadows = false;
        }

        /// <summary>
        /// Creates a particle system that simulates nothing itself. Emission and shape are off,
        /// speed and gravity are zero, and each frame's content arrives through SetParticles.
        /// Lifetime 1 with a linear frame curve over a 2×2 sheet lets the remainingLifetime written
        /// in Fill choose which of the four tiles a particle shows. AlwaysSimulate keeps the system
        /// updating when it is off-screen.
        /// </summary>
        private ParticleSystem MakeSystem(string name, Material mat, int max)
        {
            var go = new GameObject(name); go.transform.SetParent(root, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Clearing before configuring and then calling Play leaves a running system with no
            // leftover particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main; m.loop = true; m.playOnAwake = false; m.maxParticles = max;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Local;
            m.startLifetime = 1f; m.startSpeed = 0f; m.gravityModifier = 0f;
            m.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var em = ps.emission; em.enabled = false;
            var sh = ps.shape; sh.enabled = false;
            var ts = ps.textureSheetAnimation; ts.enabled = true;
            ts.numTilesX = 2; ts.numTilesY = 2; ts.animation = ParticleSystemAnimationType.WholeSheet;
            ts.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
            ts.cycleCount = 1;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat; pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.sortMode = ParticleSystemSortMode.Distance; pr.minParticleSize = 0f; pr.maxParticleSize = 8f;
            pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Destroys the three materials this object created. Call it when the effect is finished.
        /// </summary>
        public void Dispose()
        {
            if (smokePS != null) UnityEngine.Object.Destroy(smokePS.GetComponent<ParticleSystemRenderer>().sharedMaterial);
            if (glowPS != null) UnityEngine.Object.Destroy(glowPS.GetComponent<ParticleSystemRenderer>().sharedMaterial);
            if (fireballMat != null) UnityEngine.Object.Destroy(fireballMat);
        }

        // ============================ INIT ============================

        private float R01() => (float)rng.NextDouble();

        /// <summary>
        /// phi is the azimuth around the vertical axis and theta is the angle around the toroid
        /// tube. rho is the fraction of the tube radius, w scales the roll-up speed, and cool
        /// scales how fast a puff cools.
        /// </summary>
        private void InitCap(int n)
        {
            cap = new CapP[n];
            for (int i = 0; i < n; i++)
            {
                cap[i].phi = R01() * (float)(Math.PI * 2);
                cap[i].theta = R01() * (float)(Math.PI * 2);
                // The square root pushes samples outward, so rho runs from 0.42 to 1 with most
                // puffs near the surface.
                cap[i].rho = 0.42f + 0.58f * Mathf.Sqrt(R01());
                cap[i].sf = 0.6f + 0.8f * R01();
                cap[i].seed = R01() * 200f;
                cap[i].cool = 0.8f + 0.4f * R01();
                cap[i].w = 0.75f + 0.5f * R01();
                cap[i].rot = R01() * 360f; cap[i].spin = (R01() - 0.5f) * 14f;
                cap[i].tile = (byte)rng.Next(4);
                // Only even-indexed puffs get a glow sprite, which halves the additive draw.
                cap[i].glow = (i & 1) == 0;
            }
        }

        /// <summary>
        /// s is the fractional height along the stem (0 bottom, 1 top). UpdateStem advances it and
        /// wraps it, and spd varies the climb rate by ±30%.
        /// </summary>
        private void InitStem(int n)
        {
            stem = new StemP[n];
            for (int i = 0; i < n; i++)
            {
                stem[i].s = R01();
                stem[i].phi = R01() * (float)(Math.PI * 2);
                stem[i].rho = 0.3f + 0.7f * Mathf.Sqrt(R01());
                stem[i].sf = 0.7f + 0.6f * R01();
                stem[i].seed = R01() * 200f;
                stem[i].spd = 0.7f + 0.6f * R01();
                stem[i].rot = R01() * 360f; stem[i].spin = (R01() - 0.5f) * 10f;
                stem[i].tile = (byte)rng.Next(4);
            }
        }

        /// <summary>
        /// lag (0.8–1) and rmaxF (0.5–1) set how far each puff trails the ground front and where it
        /// stops. r = 0 and tPass = −1 mean the front has not reached it yet. vr and vy are used
        /// only by the exo ballistic path.
        /// </summary>
        private void InitDust(int n)
        {
            dust = new DustP[n];
            for (int i = 0; i < n; i++)
            {
                dust[i].phi = R01() * (float)(Math.PI * 2);
                dust[i].lag = 0.8f + 0.2f * Mathf.Sqrt(R01());
                dust[i].rmaxF = 0.5f + 0.5f * R01();
                dust[i].u = R01();
                dust[i].sf = 0.6f + 0.8f * R01();
                dust[i].seed = R01() * 200f;
                dust[i].r = 0f; dust[i].tPass = -1f; dust[i].rot = R01() * 360f;
                dust[i].tile = (byte)rng.Next(4);
                // Speed scales with sqrt(60·Rmax). At Rmax = 500 that is about 173 m/s, so
                // launches range from 26 to 173 m/s at 25–70° elevation.
                float speed = (0.15f + 0.85f * R01()) * Mathf.Sqrt(Mathf.Max(B.Rmax, 50f) * 60f);
                float ang = (25f + 45f * R01()) * Mathf.Deg2Rad;
                dust[i].vr = speed * Mathf.Cos(ang);
                dust[i].vy = speed * Mathf.Sin(ang);
            }
        }

        /// <summary>
        /// Uniform direction on the unit sphere: a uniform height z in [−1, 1] plus a uniform
        /// azimuth gives equal area density.
        /// </summary>
        private static Vector3 RandomDir(System.Random r)
        {
            float z = (float)r.NextDouble() * 2 - 1;
            float th = (float)r.NextDouble() * (float)(Math.PI * 2);
            float s = Mathf.Sqrt(1 - z * z);
            return new Vector3(s * Mathf.Cos(th), z, s * Mathf.Sin(th));
        }

        /// <summary>
        /// Directions pointing lower than −0.2 are flipped and halved (−0.6 becomes 0.3), so the
        /// shell sits mostly above the burst point. rf of 0.84–0.98 keeps it just inside the shock
        /// radius.
        /// </summary>
        private void InitWilson(int n)
        {
            wilson = new ShellP[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 d = RandomDir(rng); if (d.y < -0.2f) d.y = -d.y * 0.5f;
                wilson[i].dir = d.normalized; wilson[i].rf = 0.84f + 0.14f * R01();
                wilson[i].sf = 0.7f + 0.6f * R01(); wilson[i].seed = R01() * 200f; wilson[i].rot = R01() * 360f;
                wilson[i].tile = (byte)rng.Next(4);
            }
        }

        /// <summary>
        /// The vertical component is forced to 0.3–1, so pileus puffs form only an upper cap.
        /// </summary>
        private void InitPileus(int n)
        {
            pileus = new ShellP[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 d = RandomDir(rng); d.y = 0.3f + 0.7f * Mathf.Abs(d.y);
                pileus[i].dir = d.normalized; pileus[i].rf = 0.95f + 0.1f * R01();
                pileus[i].sf = 0.7f + 0.6f * R01(); pileus[i].seed = R01() * 200f; pileus[i].rot = R01() * 360f;
                pileus[i].tile = (byte)rng.Next(4);
            }
        }

        /// <summary>
        /// Collar heights are 30% and 50% of Htop, for example 3000 m and 5000 m when Htop = 10 km.
        /// Evaluate is sampled every 0.5 s from 1 s to 12·tau, and the first time yBot reaches a
        /// height becomes that ring's time. A height at or below BurstHeight + Rmax, or one never
        /// reached, keeps −1. The two arrays are allocated even when n is 0.
        /// </summary>
        private void InitCollars(int n)
        {
            collar = new RingP[n]; collarHeight = new float[2]; collarTime = new float[2];
            for (int r = 0; r < 2; r++) { collarHeight[r] = (0.30f + 0.20f * r) * B.Htop; collarTime[r] = -1f; }
            for (float t = 1f; t < 12f * tau; t += 0.5f)
            {
                var s = Evaluate(t);
                for (int r = 0; r < 2; r++)
                    if (collarTime[r] < 0 && s.yBot >= collarHeight[r] && collarHeight[r] > B.BurstHeight + B.Rmax) collarTime[r] = t;
            }
            for (int i = 0; i < n; i++)
            {
                // Even indices go to the lower ring and odd indices to the upper one.
                collar[i].ring = i & 1; collar[i].phi = R01() * (float)(Math.PI * 2); collar[i].u = R01();
                collar[i].sf = 0.7f + 0.6f * R01(); collar[i].seed = R01() * 200f; collar[i].rot = R01() * 360f;
                collar[i].tile = (byte)rng.Next(4);
            }
        }

        /// <summary>
        /// rFire is found by stepping outward from 100 m in 5% increments, keeping the last radius
        /// whose fluence is still 400000 or more. If 100 m already fails, rFire stays 0. Ignition
        /// times are 8–78 s and burn lengths 400–1000 s, and plume height scales with WScale/7
        /// clamped to 0.4–1.5.
        /// </summary>
        private void InitFires(int n, Func<float, float, float> groundY)
        {
            rFire = 0;
            for (float r = 100f; r < 200000f; r *= 1.05f)
                if (B.ThermalFluence(r) < 400000) break; else rFire = r;
            if (rFire < 300f) n = 0;
            plumes = new FireP[n];
            for (int i = 0; i < n; i++)
            {
                float th = R01() * (float)(Math.PI * 2);
                // The square root of a uniform value spreads fires evenly by area between the
                // inner bound (the larger of 1.3·Rmax and a quarter of rFire) and rFire.
                float r = Mathf.Lerp(Mathf.Max(B.Rmax * 1.3f, 0.25f * rFire), rFire, Mathf.Sqrt(R01()));
                float gx = r * Mathf.Cos(th), gz = r * Mathf.Sin(th);
                float g = groundY != null ? groundY(gx, gz) : 0f;
                // A NaN ground height marks the fire invalid, and its stored y falls back to 0.
                plumes[i].valid = !float.IsNaN(g);
                plumes[i].basePos = new Vector3(gx, float.IsNaN(g) ? 0f : g, gz);
                plumes[i].tIgnite = 8f + 70f * R01();
                plumes[i].height = (500f + 1200f * R01()) * Mathf.Clamp(B.WScale / 7f, 0.4f, 1.5f);
                plumes[i].sf = 0.7f + 0.6f * R01(); plumes[i].seed = R01() * 200f;
                plumes[i].burn = 400f + 600f * R01();
            }
        }

        // ============================ PHYSICS ============================

        public CloudState Evaluate(float t)
        {
            // Depends only on t and fields fixed at construction. It reads and writes no particle
            // state, which is why InitCollars can call it before rendering starts.
            var s = new CloudState { t = t };
            s.Rfb = B.FireballRadius(t);
            s.kelvin = B.FireballKelvin(t);
            s.glow = NukeMath.GlowIntensity(s.kelvin);
            // Besides the model's luminosity there is an early flash term, exp(−(t/0.22)^1.5). It
            // is 1 at t = 0, about 0.37 at 0.22 s, negligible after about 1 s, and forced to 0 for
            // negative t.
            s.lum = Mathf.Max(B.Luminosity(t), t < 0 ? 0f : Mathf.Exp(-Mathf.Pow(t / 0.22f, 1.5f)));
            float Hb = (float)B.BurstHeight;
            // The fade ramps from 55% of cloudLifetime to the full lifetime. With 600 s it starts
            // at 330 s and is complete at 600 s.
            s.fade = NukeMath.Smooth(cfg.cloudLifetime * 0.55f, cfg.cloudLifetime, t);

            // An exo cloud does not rise. The debris sphere grows linearly with time, for example
            // twice the fireball radius at t = 6 s.
            if (B.Exo)
            {
                s.h = Hb; s.a = 0f;
                s.Rcap = s.Rfb * (1f + t / 6f);
                s.bH = s.Rcap; s.bV = s.Rcap;
                return s;
            }

            // ---- rise & toroid ----
            float cw = tau, tms = B.Tms, u = t / cw;
            // P = 1 − e^(−u)(1+u) is the fraction of the rise completed, with u = t/tau. It is
            // 0.26 at u = 1 and 0.80 at u = 3. vrise on the next lines is its time derivative, (hc
            // − Hb)·u·e^(−u)/tau, which peaks at u = 1.
            float P = 1f - Mathf.Exp(-u) * (1f + u);
            // The cloud centre climbs at least 0.35·Htop above the burst height.
            float hc = Mathf.Max(B.Hcenter, Hb + 0.35f * B.Htop);
            s.h = Hb + (hc - Hb) * P;
            s.vrise = (hc - Hb) * (u / cw) * Mathf.Exp(-u);
            float g = 1f - Mathf.Exp(-t / (1.8f * cw));
            // The cap relaxes toward RcapFinal with time constant 1.8·tau but is never smaller
            // than the current fireball.
            s.Rcap = Mathf.Max(s.Rfb, B.Rmax + (B.RcapFinal - B.Rmax) * g);
            // the head keeps expanding as long as the source column is fed
            if (t > 5 * cw) s.Rcap += 2.5f * (t - 5 * cw);
            // The toroid forms over 0.55·tau starting at 0.8·tms. Once it is complete, the ring
            // radius a is half of Rcap, and so is the tube's horizontal half-width bH.
            s.toroid = NukeMath.Smooth(0.8f * tms, 0.8f * tms + 0.55f * cw, t);
            s.a = 0.5f * s.Rcap * s.toroid;
            s.bH = s.Rcap - s.a;
            s.flat = NukeMath.Smooth(0.3f * cw, 4f * cw, t);
            // As flat goes from 0 (at 0.3·tau) to 1 (at 4·tau), the vertical half-height bV moves
            // from bH down to min(BvFinal, bH).
            s.bV = Mathf.Lerp(s.bH, Mathf.Min(B.BvFinal, s.bH), s.flat);
            // Roll rate is proportional to rise speed over tube height, with bV floored at 50 so a
            // thin tube cannot blow it up. A small extra term spins the cap while it is still
            // round.
            s.omega = 1.3f * s.vrise / Mathf.Max(s.bV, 50f) + 0.004f * (1f - s.flat);
            // Cloud base height. It sets the stem length and triggers the collar rings.
            s.yBot = s.h - 0.75f * s.bV;

            s.stemR = Mathf.Max(0.12f * B.Rmax, 0.16f * s.Rcap) * (0.6f + 0.4f * dustiness);
            // The stem starts growing at 0.4·tms for a surface burst. Otherwise it starts 1.5 s
            // after the blast reaches the ground.
            float tArr = B.SurfaceBurst ? 0.4f * tms : (float)B.TGround + 1.5f;
            s.stemTop = NukeMath.Smooth(tArr, tArr + (B.SurfaceBurst ? 0.6f : 1.6f) * cw, t);
            s.capStem = 0.3f * s.toroid;
            return s;
        }

        /// <summary>
        /// Wind displacement of a point at height y. It is zero for the first 15 s and then grows
        /// linearly. With windSpeed 2 at half of Htop the speed is 20 m/s, so at t = 45 s the shift
        /// is 600 m along windDir.
        /// </summary>
        public Vector3 Drift(float y, float t)
        {
            float w = windBase + windShear * Mathf.Clamp01(y / B.Htop);
            return windDir * (w * Mathf.Max(0f, t - 15f));
        }

        /// <summary>
        /// Fireball and halo follow the drifted cloud centre.
        /// </summary>
        public Vector3 FireCenter(CloudState s) => new Vector3(0, s.h, 0) + Drift(s.h, s.t);

        // ============================ RENDER ============================

        public void Update(float t, NukeEnv e)
        {
            // The fireball goes first because its fade value dims the halo flash. Resetting sc and
            // gc discards last frame's billboards. Dust runs on both paths and the other parts
            // only on one, and the final SetParticles calls upload only the filled prefix of each
            // buffer.
            var s = Evaluate(t);
            State = s;
            sc = 0; gc = 0;
            float fbAlpha = UpdateFireball(s, e);
            AddHalo(s, e, fbAlpha);
            if (B.Exo)
            {
                UpdateExoShell(s, e);
            }
            else
            {
                UpdateCap(s, e);
                UpdateStem(s, e);
                UpdateWilson(s, e);
                UpdatePileus(s, e);
                UpdateCollars(s, e);
                UpdateFires(s, e);
                UpdateShockDome(s, e);
                UpdateShockFront(s, e);
                UpdateTrails(s, e);
            }
            UpdateDust(s, e);
            smokePS.SetParticles(smokeBuf, sc);
            glowPS.SetParticles(glowBuf, gc);
        }

        // ---------------- GPU adders ----------------

        private void AddSmoke(Vector3 p, float size, Color c, float rot, byte tile, float seed)
        {
            // Nearly transparent puffs are skipped, and once the buffer is full further puffs are
            // dropped without error.
            if (c.a < 0.004f || sc >= smokeBuf.Length) return;
            Fill(ref smokeBuf[sc], p, size, c, rot, tile, seed); sc++;
        }

        private void AddGlow(Vector3 p, float size, Color c, float rot, byte tile, float seed)
        {
            // Glow brightness travels in rgb, so near-black glows are dropped and alpha is forced
            // to 1 for the additive material.
            if (c.r + c.g + c.b < 0.01f || gc >= glowBuf.Length) return;
            c.a = 1f;
            Fill(ref glowBuf[gc], p, size, c, rot, tile, seed); gc++;
        }

        private static void Fill(ref ParticleSystem.Particle q, Vector3 p, float size, Color c,
            float rot, byte tile, float seed)
        {
            q.position = p;
            q.velocity = Vector3.zero;
            q.startSize = size;
            // Channels are clamped to 0–1, so the glow added onto shaded smoke saturates instead
            // of exceeding white.
            q.startColor = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a));
            q.rotation = rot;
            q.startLifetime = 1f;
            // This picks the sheet tile. For tile 2 the remaining life is 1 − 2.5·0.25 = 0.375, so
            // the particle sits at age 0.625, and the linear four-frame curve shows frame
            // floor(0.625·4) = 2.
            q.remainingLifetime = 1f - ((tile + 0.5f) * 0.25f);
            q.randomSeed = (uint)(seed * 1000);
        }

        /// <summary>
        /// Half-Lambert shading: dot·0.6 + 0.4 gives 1 facing the sun, 0.4 side-on and 0 facing
        /// away. So the ambient light is always kept and alpha passes through unchanged.
        /// </summary>
        private Color Shade(Color albedo, Vector3 n, NukeEnv e)
        {
            float lambert = Mathf.Clamp01(Vector3.Dot(n, e.sun) * 0.6f + 0.4f);
            return new Color(albedo.r * (e.ambient.r + e.sunColor.r * lambert),
                             albedo.g * (e.ambient.g + e.sunColor.g * lambert),
                             albedo.b * (e.ambient.b + e.sunColor.b * lambert), albedo.a);
        }

        private Color Haze(Color c, Vector3 p, NukeEnv e)
        {
            float dist = (p - e.cam).magnitude;
            // f rises toward 0.85 with distance. At a distance of hazeDist it is about 0.54, and
            // the colour moves that far toward the sky while alpha drops by up to 30%.
            float f = (1 - Mathf.Exp(-dist / hazeDist)) * 0.85f;
            return new Color(Mathf.Lerp(c.r, e.sky.r, f), Mathf.Lerp(c.g, e.sky.g, f),
                             Mathf.Lerp(c.b, e.sky.b, f), c.a * (1 - 0.35f * f));
        }

        /// <summary>
        /// Distant glows fade with a longer length than smoke: at 1.6·hazeDist they keep e^(−1),
        /// about 37%.
        /// </summary>
        private float GlowHaze(Vector3 p, NukeEnv e) => Mathf.Exp(-(p - e.cam).magnitude / (hazeDist * 1.6f));

        /// <summary>
        /// Three noise channels with offset seeds. k sets how fast the offset changes over time,
        /// and callers multiply the result by their own amplitude.
        /// </summary>
        private Vector3 Turb(float seed, float t, float k) =>
            new Vector3(
                NukeNoise.Noise(seed, t * k, 0.5f),
                NukeNoise.Noise(seed + 31.7f, t * k, 1.5f),
                NukeNoise.Noise(seed + 77.1f, t * k, 2.5f));

        // ---------------- FIREBALL ----------------

        private float UpdateFireball(CloudState s, NukeEnv e)
        {
            float tms = B.Tms;
            // The fireball fades out between 1.3·tms and 3.2·tms (0.5 to 4·tms when exo). The
            // returned life value also weights the halo flash.
            float life = B.Exo
                ? 1 - NukeMath.Smooth(0.5f * tms, 4 * tms, s.t)
                : 1 - NukeMath.Smooth(1.3f * tms, 3.2f * tms, s.t);
            // Once faded, the sphere is hidden and 0 is returned, so the halo loses the fireball's
            // share of its flash.
            if (life <= 0.002f) { if (fireballGO.activeSelf) fireballGO.SetActive(false); return 0f; }

            Vector3 c = FireCenter(s);
            fireballGO.transform.localPosition = c;
            fireballGO.transform.localRotation = Quaternion.Euler(s.t * 2.5f, s.t * 6f, 0f);
            // Non-exo fireballs flatten vertically by up to 20% between 0.8·tms and 2.5·tms.
            float flat = B.Exo ? 0f : 0.2f * NukeMath.Smooth(0.8f * tms, 2.5f * tms, s.t);
            fireballGO.transform.localScale = new Vector3(s.Rfb, s.Rfb * (1 - flat), s.Rfb);

            Color c0 = NukeMath.Blackbody(s.kelvin) * Mathf.Clamp01(s.glow * 1.15f + s.lum * 0.6f) * life * GlowHaze(c, e);
            if (B.Exo)
            {
                float pu = NukeMath.Smooth(0.5f, 4f, s.t);
                // Between 0.5 s and 4 s an exo fireball shifts to a violet tint at its peak
                // channel brightness.
                c0 = Color.Lerp(c0, new Color(0.7f, 0.45f, 1f) * c0.maxColorComponent, pu);
            }
            fireballMat.SetColor("_TintColor", c0 * tintScale);
            // A slow horizontal scroll of the texture keeps the surface moving.
            fireballMat.mainTextureOffset = new Vector2(s.t * 0.004f, 0f);
            return life;
        }

        // ---------------- ILLUMINATION ----------------

        private void AddHalo(CloudState s, NukeEnv e, float fbAlpha)
        {
            // The violet sky glow appears only after 0.6·tms, fades out between 15 s and 50 s, and
            // is weakened by daylight and cloud fade. The flash sprite's size grows with camera
            // distance while luminosity is high, so it stays visible from far away. Above
            // luminosity 0.2 two more white and warm sprites are stacked on top.
            Vector3 c = FireCenter(s);
            if (!B.Exo)
            {
                float skyGlow = NukeMath.Smooth(0.6f * B.Tms, 2f * B.Tms, s.t)
                              * (1 - NukeMath.Smooth(15f, 50f, s.t)) * (1 - 0.88f * e.daylight) * (1 - s.fade);
                if (skyGlow > 0.01f)
                    AddGlow(c, 2.4f * Mathf.Max(s.Rcap, s.Rfb),
                        new Color(0.42f, 0.30f, 1f) * (0.32f * skyGlow) * GlowHaze(c, e), 0, 1, 4f);
            }
            var dist = (c - e.cam).magnitude;
            float flash = Mathf.Clamp01(0.5f * s.glow * (0.3f + 0.7f * fbAlpha) + 0.9f * s.lum) * cfg.flashStrength;
            if (flash < 0.01f) return;
            float reach = s.Rfb * (3.2f + 2.5f * s.lum) + dist * 0.3f * s.lum * cfg.flashStrength;
            Color col = Color.Lerp(NukeMath.Blackbody(s.kelvin), Color.white, 0.5f * s.lum)
                        * flash * GlowHaze(c, e);
            AddGlow(c, reach, col, 0, 1, 1f);
            if (s.lum > 0.2f)
            {
                AddGlow(c, Mathf.Max(s.Rfb * 3f, dist * 0.12f * s.lum), Color.white * s.lum, 0, 1, 2f);
                AddGlow(c, Mathf.Max(s.Rfb * 6f, dist * 0.45f * s.lum),
                    new Color(1f, 0.95f, 0.85f) * (0.7f * s.lum) * GlowHaze(c, e), 0, 1, 3f);
            }
        }

        // ---------------- MUSHROOM CAP ----------------

        private void UpdateCap(CloudState s, NukeEnv e)
        {
            // bloom ramps the cap's opacity in over 0.12–0.55·tms. A fully faded cloud exits
            // before any particle state advances.
            float t = s.t, dt = e.dt;
            float bloom = NukeMath.Smooth(0.12f * B.Tms, 0.55f * B.Tms, t);
            float life = 1 - s.fade;
            if (life <= 0f) return;

            // burn runs 0 to 1 between 25/pace and 110/pace seconds and moves the cap colours from
            // rust toward white.
            float burn = NukeMath.Smooth(25f / pace, 110f / pace, t);
            Color underside = new Color(0.52f, 0.31f, 0.18f, 1f); // burned UNDERSIDE: ochre→rust ramp
            Color topside = new Color(0.94f, 0.93f, 0.91f, 1f);   // clean TOP: bright near-white steam
            Color dustTint = new Color(0.46f, 0.38f, 0.30f, 1f);

            // conserved chaotic-eddy roll-up, shared across the wind by the head (mean-wind
            // relative), relaxing into a gentle across-mean "barber pole" with a constant plateau
            float om = Mathf.Max(s.omega, CirculationFloor * pace * (1 - 0.75f * s.fade)
                                 * Mathf.Exp(-t * pace / 900f) + 0.0035f * pace);
            // The erosion sweep moves the noise sample along y over time, so the cauliflower bumps
            // drift across the surface.
            float amb = t * 0.03f * pace;                            // coherent dust-storm erosion sweep
            for (int i = 0; i < cap.Length; i++)
            {
                // theta decreases at om·w radians per second. At t = 0 with pace 1 and no fade, om
                // is at least 0.014 + 0.0035 = 0.0175 rad/s.
                cap[i].theta -= om * dt * cap[i].w;                  // inviscid Rayleigh–Taylor roll-up
                cap[i].phi += 0.002f * dt * cap[i].w;
                cap[i].rot += cap[i].spin * dt;

                float ct = Mathf.Cos(cap[i].theta), st = Mathf.Sin(cap[i].theta);
                float cp = Mathf.Cos(cap[i].phi), sp = Mathf.Sin(cap[i].phi);
                // Torus parameterisation: the horizontal distance is a + rho·bH·cosθ and the
                // height is h + rho·bV·sinθ. Before the toroid forms, a is 0 and the shape is an
                // ellipsoid.
                float ra = s.a + cap[i].rho * s.bH * ct;
                Vector3 crown = new Vector3(s.a * cp, s.h, s.a * sp);
                Vector3 p = new Vector3(ra * cp, s.h + cap[i].rho * s.bV * st, ra * sp);
                Vector3 turb = Turb(cap[i].seed, t, 0.02f * pace);            // slower, bigger cauliflower
                p += turb * (0.16f * s.bH) + Turb(cap[i].seed + 13.3f, t, 0.09f * pace) * (0.06f * s.bH);

                // true surface normal of the oblate ellipsoid + SMALL-scale cauliflower bump
                Vector3 outn = new Vector3((p.x - crown.x) / Mathf.Max(s.bH, 1f),
                                           (p.y - crown.y) / Mathf.Max(s.bV, 1f),
                                           (p.z - crown.z) / Mathf.Max(s.bH, 1f));
                // A puff at the crown centre has no direction, so its normal falls back to
                // straight up.
                outn = outn.sqrMagnitude > 1e-6f ? outn.normalized : Vector3.up;
                float bump = NukeNoise.Noise(cp * (2.2f + 0.8f * ct) + 11.3f, st * 2.4f + amb, sp * (2.2f + 0.8f * ct) + 5.7f)
                           + 0.5f * NukeNoise.Noise(cp * 5.1f + 3.3f, st * 5.3f - amb * 1.7f, sp * 5.1f + 9.1f);
                float bw = Mathf.Clamp01((cap[i].rho - 0.42f) / 0.58f);      // nearly flat on the underside
                // Outer puffs (bw near 1) bulge fully, and those at rho = 0.42 get 35% of the
                // bump.
                p += outn * (CellBulge * s.bH * bump * (0.35f + 0.65f * bw));
                p += Drift(p.y, t);

                // bright cool crown, quick-glowing base
                float cool = Mathf.Lerp(0.6f, 1.6f, (cap[i].rho - 0.42f) / 0.58f) * cap[i].cool
                             * (1f - 0.35f * Mathf.Max(0f, -st));
                // Each puff samples the fireball temperature at a scaled time. Outer, upper puffs
                // use up to 1.6·t and cool sooner. Inner puffs on the underside use about 0.39·t
                // (0.6 × 0.65) and stay hot longer.
                float pk = B.FireballKelvin(t * cool);
                float pg = NukeMath.GlowIntensity(pk);
                Color blk = NukeMath.Blackbody(pk);

                // Gives a slow per-puff size variation between 0.8 and 1.2.
                float n = 0.8f + 0.4f * (0.5f + 0.5f * NukeNoise.Noise(cap[i].seed, t * 0.12f * pace, 4.2f));
                float sz = s.bH * 0.66f * cap[i].sf * (0.85f + 0.3f * (0.5f + 0.5f * turb.x))
                         * n * (1f + 0.18f * Mathf.Clamp(bump, -1f, 1f));
                float opa = NukeMath.Smooth(5200f, 2300f, pk);
                float shadeT = burn * (0.55f + 0.45f * Mathf.Clamp01(st * 0.5f + 0.5f));
                Color cc = Color.Lerp(underside, topside, shadeT);
                // Surface bursts take more dust tint than airbursts, and the tint weakens as burn
                // advances.
                cc = Color.Lerp(cc, dustTint, 0.4f * dustiness * (B.SurfaceBurst ? 1f : 0.4f) * (1f - burn * 0.6f));
                Color col = Shade(cc, outn, e);
                // The self-shading factor darkens the underside (0.36 at the bottom, 1.08 at the
                // top), inner puffs and bump hollows.
                float relight = Mathf.Lerp(0.36f, 1.08f, Mathf.Clamp01(0.5f + 0.5f * st))
                              * Mathf.Lerp(0.62f, 1f, bw) * Mathf.Clamp(1f + 0.3f * bump, 0.6f, 1.3f);
                col = new Color(col.r * relight, col.g * relight, col.b * relight, col.a);   // self-shaded parts
                col += blk * pg * 0.9f;                                      // glowing base reignites the roll
                // The per-index hash adds up to ±20% alpha variation that stays stable across
                // frames.
                col.a = opa * CapOpacity * bloom * life * (0.8f + 0.2f * NukeMath.Hash01(i));
                col = Haze(col, p, e);
                AddSmoke(p, sz, col, cap[i].rot, cap[i].tile, cap[i].seed);

                // Only the even-indexed puffs flagged in InitCap add a glow sprite, and only while
                // their sampled temperature still glows.
                if (cap[i].glow && pg > 0.02f)
                {
                    Color g = blk * pg * 0.85f * (0.6f + 0.4f * bloom) * life;
                    g *= GlowHaze(p, e);
                    AddGlow(p, sz * 1.1f, g, cap[i].rot, (cap[i].tile & 1) == 0 ? (byte)0 : (byte)2, cap[i].seed);
                }
            }
        }

        // ---------------- EXO-ATMOSPHERIC: debris shell ----------------

        private void UpdateExoShell(CloudState s, NukeEnv e)
        {
            // Reuses the cap particles as a debris sphere. θ acts as latitude and rho as a
            // fraction of Rcap. The tint goes white to orange over 0.3–6 s and orange to purple
            // over 6–30 s, and brightness decays as e^(−t/25). Puffs that end up below root height
            // are skipped.
            float t = s.t;
            float hot = Mathf.Exp(-t / 25f) * (1 - s.fade);
            Color white = new Color(1f, 1f, 1f, 1f);
            Color orange = new Color(1f, 0.32f, 0.22f);
            Color purple = new Color(0.55f, 0.25f, 0.9f);
            Color tintHot = t < 6f ? Color.Lerp(white, orange, NukeMath.Smooth(0.3f, 6f, t))
                                   : Color.Lerp(orange, purple, NukeMath.Smooth(6f, 30f, t));
            Vector3 cRoot = new Vector3(0, s.h, 0);
            for (int i = 0; i < cap.Length; i++)
            {
                cap[i].rot += cap[i].spin * e.dt;
                float ct = Mathf.Cos(cap[i].theta), st = Mathf.Sin(cap[i].theta);
                Vector3 d = new Vector3(ct * Mathf.Cos(cap[i].phi), st, ct * Mathf.Sin(cap[i].phi));
                Vector3 p = cRoot + d * (s.Rcap * cap[i].rho) + Turb(cap[i].seed, t, 0.05f) * (0.1f * s.Rcap);
                if (p.y < 0) continue;
                float sz = s.Rcap * 0.35f * cap[i].sf;
                AddGlow(p, sz, tintHot * (0.35f * hot * cap[i].cool), cap[i].rot, 0, cap[i].seed);
            }
        }

        // ---------------- STEM ----------------

        private void UpdateStem(CloudState s, NukeEnv e)
        {
            // Exits when the stem has neither a grown base nor a cap-joined top. Each puff climbs
            // at 70·pace·spd m/s along a stem of length L. With L = 2000 m and spd 1 it crosses in
            // about 29 s, then wraps to the base at a new azimuth hashed from its index and time.
            if (stem.Length == 0 || (s.stemTop <= 0 && s.capStem <= 0)) return;
            float t = s.t, life = 1 - s.fade;
            float L = Mathf.Max(s.yBot, 200f);
            Color dark = new Color(0.47f, 0.40f, 0.33f, 1f);   // dense condensed-vapor stem core
            Color light = new Color(0.82f, 0.81f, 0.79f, 1f);  // pale light media body
            float sBase = 0.5f * (0.35f + 0.65f * dustiness);
            for (int i = 0; i < stem.Length; i++)
            {
                stem[i].s += 70f * pace * stem[i].spd * e.dt / L;
                if (stem[i].s > 1f) { stem[i].s -= 1f; stem[i].phi = NukeMath.Hash01(i + (int)(t * 10)) * (float)(Math.PI * 2); }
                stem[i].phi += (0.04f + 0.06f * stem[i].s) * pace * e.dt;
                stem[i].rot += stem[i].spin * e.dt;
                float su = stem[i].s;
                // A puff is kept if it lies below the growing stemTop or within the top capStem
                // fraction that joins the cap. With capStem 0.3 that is roughly su of 0.7 and
                // above.
                float keep = Mathf.Max(1f - NukeMath.Smooth(s.stemTop - 0.08f, s.stemTop, su),
                                       NukeMath.Smooth(1f - s.capStem, 1f - s.capStem + 0.08f, su));
                if (keep <= 0.01f) continue;
                float y = su * L;
                // The base flares: at su = 0 the radius is 3.4 times stemR, and by su = 0.5 it is
                // only 1.04 times.
                float bell = 1f + 2.4f * Mathf.Pow(1f - su, 6f);
                float toCap = NukeMath.Smooth(0.82f, 1f, su);
                // Over the top 18% the radius widens toward 0.55·bH so the stem merges into the
                // cap.
                float rr = Mathf.Lerp(s.stemR * bell, s.bH * 0.55f, toCap) * stem[i].rho;
                Vector3 turb = Turb(stem[i].seed, t, 0.03f * pace) + 0.4f * Turb(stem[i].seed + 7.7f, t, 0.12f * pace);
                Vector3 p = new Vector3(rr * Mathf.Cos(stem[i].phi), y, rr * Mathf.Sin(stem[i].phi)) + turb * (0.35f * s.stemR);
                Vector3 nrm = new Vector3(Mathf.Cos(stem[i].phi), 0.2f, Mathf.Sin(stem[i].phi)).normalized;
                p += Drift(p.y, t);
                // Bottom = dense grimy stem; top = bright internal puffs along COUNTER-curling
                // axes (quadrature with the cap's roll-up) so the top breaks into separate cells.
                Color cc = Color.Lerp(dark, light, Mathf.Clamp01(su * 0.8f + (1 - dustiness) * 0.45f));
                Color col = Shade(cc, nrm, e);
                float shade = Mathf.Lerp(0.7f, 1f, su);
                col = new Color(col.r * shade, col.g * shade, col.b * shade, col.a);

                // Uses the fireball temperature at 1.4·t, so the stem stops glowing sooner than
                // the fireball. Only the part near the cap glows.
                float livePk = B.FireballKelvin(t * 1.4f);
                float gl = NukeMath.GlowIntensity(livePk) * toCap;
                col += NukeMath.Blackbody(livePk) * gl * 0.5f;
                col.a = sBase * keep * life * (0.7f + 0.3f * NukeMath.Hash01(i * 7));
                col = Haze(col, p, e);
                float size = (s.stemR * 1.15f + 80f) * stem[i].sf * (1f + 0.35f * (bell - 1f)) * (0.8f + 0.4f * su);
                AddSmoke(p, size, col, stem[i].rot, stem[i].tile, stem[i].seed);
            }
        }

        // ---------------- THERMAL CLOUD ----------------

        private void UpdateDust(CloudState s, NukeEnv e)
        {
            // Exo dust flies ballistically. If a puff would go below ground it is placed at y = 0
            // at its full-flight range, vr·2vy/g, and it fades out between 5 s and 60 s.
            // Atmospheric dust appears only once the blast reaches the ground.
            if (dust.Length == 0) return;
            float t = s.t;
            Color grime = B.Exo ? new Color(0.55f, 0.53f, 0.5f, 1f)
                        : ocean ? new Color(0.9f, 0.92f, 0.95f, 1f)
                        : new Color(0.58f, 0.49f, 0.39f, 1f);
            float sizeScale = Mathf.Clamp(B.WScale / 7f, 0.3f, 2f);
            var settleAge = cfg.cloudLifetime * 0.45f;

            if (B.Exo)
            {
                for (int i = 0; i < dust.Length; i++)
                {
                    float age = t * (0.5f + dust[i].u);
                    float r = dust[i].vr * age;
                    float y = dust[i].vy * age - 0.5f * gravity * age * age;
                    if (y < 0) { y = 0; float tApex = 2 * dust[i].vy / Mathf.Max(gravity, 0.01f); r = dust[i].vr * tApex; }
                    Vector3 p = new Vector3(r * Mathf.Cos(dust[i].phi), y - r * r / (2 * bodyRadius), r * Mathf.Sin(dust[i].phi));
                    Color col = Shade(grime, Vector3.up, e);
                    col.a = 0.4f * (1 - NukeMath.Smooth(5f, 60f, t)) * NukeMath.Smooth(0f, 0.3f, t);
                    AddSmoke(p, (60 + 0.04f * r) * dust[i].sf * sizeScale, col, dust[i].rot, dust[i].tile, dust[i].seed);
                }
                return;
            }
            if (t < B.TGround) return;
            float groundRange = (float)B.GroundRange(t);
            for (int i = 0; i < dust.Length; i++)
            {
                // Each puff's radius is pushed out to follow the ground front times its lag, up to
                // its own limit. Once the target hits that limit the puff is settled and is no
                // longer pushed.
                float rLim = rDustMax * dust[i].rmaxF;
                float target = Mathf.Min(groundRange * dust[i].lag, rLim);
                if (!dust[i].settled && dust[i].r < target) dust[i].r = target;
                if (target >= rLim) dust[i].settled = true;
                if (dust[i].r <= 1f) continue;
                if (dust[i].tPass < 0) dust[i].tPass = t;
                // From 10 s after ground arrival, dust drifts back inward, at most 18 m/s and less
                // at small radii. It never moves closer than 0.3·stemR.
                if (t > B.TGround + 10) dust[i].r = Mathf.Max(0.3f * s.stemR,
                    dust[i].r - 18f * Mathf.Exp(-dust[i].r / (1.2f * B.RcapFinal)) * dust[i].r / (dust[i].r + 500f) * e.dt);
                float age = t - dust[i].tPass;
                float r = dust[i].r;
                // Sheet height grows with radius and age, capped at 0.1·Htop. At r = 2000 m,
                // dustiness 1 and age 0 it is 115 m.
                float w = Mathf.Min((25f + 0.045f * r * (0.4f + 0.6f * dustiness)) * (1f + age / 40f), 0.1f * B.Htop);
                // u^1.7 keeps most puffs low in the sheet, and the curvature term drops distant
                // ones below the horizon.
                float y = Mathf.Pow(dust[i].u, 1.7f) * w - r * r / (2 * bodyRadius);
                Vector3 p = new Vector3(r * Mathf.Cos(dust[i].phi), y, r * Mathf.Sin(dust[i].phi));
                p += Turb(dust[i].seed, t, 0.02f) * (0.25f * w + 30f);
                p += Drift(Mathf.Max(y, 0f), t) * 0.5f;
                // Opacity falls off over the outer 45% of the dust range. Leading puffs (lag above
                // 0.96) that have not settled are 35% denser.
                float fromFb = 1f - NukeMath.Smooth(0.55f * rDustMax, rDustMax, r);
                float faster = (dust[i].lag > 0.96f && !dust[i].settled) ? 1.35f : 1f;
                Color col = Shade(grime, new Vector3(0, 1, 0), e);
                col.a = 0.45f * fromFb * faster * NukeMath.Smooth(0f, 0.8f, age)
                      * (1 - NukeMath.Smooth(0.4f * settleAge, settleAge, age))
                      * (0.5f + 0.5f * dustiness + (ocean ? 0.3f : 0f));
                col = Haze(col, p, e);
                float size = (40f + 0.03f * r + 0.6f * w * (0.5f + dust[i].u)) * dust[i].sf * sizeScale;
                AddSmoke(p, size, col, dust[i].rot, dust[i].tile, dust[i].seed);
            }
        }

        // ---------------- WILSON STEAM CONDENSATION RING ----------------

        private void UpdateWilson(CloudState s, NukeEnv e)
        {
            // Drawn only inside the tw0–tw1 window. Opacity rises over the first 20% of the window
            // and falls from 45% to the end. Humidity is floored at 0.35 so even dry air shows a
            // faint ring.
            if (wilson.Length == 0 || s.t < tw0 || s.t > tw1) return;
            float t = s.t;
            float teff = tw1 - tw0;
            float bloom = NukeMath.Smooth(tw0, tw0 + 0.2f * teff, t) *
                          (1 - NukeMath.Smooth(tw0 + 0.45f * teff, tw1, t));
            float a = 0.45f * bloom * Mathf.Max(humidity, 0.35f) * (B.SurfaceBurst ? 0.7f : 1f);
            if (a < 0.005f) return;
            // Puffs sit on a sphere around the burst point at 84–98% of the current shock radius.
            // Those more than 20 m below root height are skipped.
            float rr = (float)B.ShockRadius(t);
            Vector3 o = new Vector3(0, (float)B.BurstHeight, 0);
            var glow = NukeMath.Blackbody(s.kelvin) * s.glow;
            for (int i = 0; i < wilson.Length; i++)
            {
                Vector3 p = o + wilson[i].dir * (rr * wilson[i].rf);
                if (p.y < -20f) continue;
                Color col = Shade(new Color(0.96f, 0.96f, 0.97f, 1f), wilson[i].dir, e);
                col += glow * 0.45f;
                col.a = a * (0.7f + 0.3f * NukeMath.Hash01(i * 3));
                col = Haze(col, p, e);
                AddSmoke(p, rr * 0.17f * wilson[i].sf, col,
                    wilson[i].rot + t * 5f, wilson[i].tile, wilson[i].seed);
            }
        }

        // ---------------- PILEUS ----------------

        private void UpdatePileus(CloudState s, NukeEnv e)
        {
            // Visible from 0.35·tau to 1.8·tau, with x running from 0 to 1 across that window.
            // Opacity fades in over the first 15% and out over the second half.
            if (pileus.Length == 0) return;
            float t = s.t;
            float t0 = 0.35f * tau, t1 = 1.8f * tau;
            if (t < t0 || t > t1) return;
            float x = (t - t0) / (t1 - t0);
            float a = 0.24f * NukeMath.Smooth(0f, 0.15f, x) * (1 - NukeMath.Smooth(0.5f, 1f, x)) * humidity;
            if (a < 0.005f) return;
            // the cap's shockwave-cooled steam condenses in a ring around the top, sinking as
            // it fades — a low hat over the cloud (NTS's pileus), not a drifting haze layer
            Vector3 c = new Vector3(0, s.h, 0);
            // The hat sits just outside the cap. Its half-height shrinks from 1.35·bV to 0.85·bV
            // as x advances, so it sinks onto the cloud.
            float r = s.Rcap * 1.08f, hh = s.bV * (1.35f - 0.5f * x);
            for (int i = 0; i < pileus.Length; i++)
            {
                Vector3 d = pileus[i].dir;
                Vector3 p = c + new Vector3(d.x * r, d.y * hh, d.z * r) * pileus[i].rf;
                p += Drift(p.y, s.t);
                Color col = Shade(new Color(0.97f, 0.97f, 0.98f, 1f), d, e);
                col.a = a * (0.6f + 0.4f * NukeMath.Hash01(i * 5));
                col = Haze(col, p, e);
                AddSmoke(p, s.Rcap * 0.2f * pileus[i].sf, col, pileus[i].rot, pileus[i].tile, pileus[i].seed);
            }
        }

        // ---------------- CONDENSATION COLLARS ----------------

        private void UpdateCollars(CloudState s, NukeEnv e)
        {
            // A ring shows for 130 s after its time, fading in over 6 s and out between 60 s and
            // 130 s. It rises 250 m with time constant 20 s and widens by up to 40% with time
            // constant 25 s. Inner puffs (small u) sit higher.
            if (collar.Length == 0) return;
            for (int i = 0; i < collar.Length; i++)
            {
                int rg = collar[i].ring;
                if (collarTime[rg] < 0) continue;
                float age = s.t - collarTime[rg];
                if (age < 0 || age > 130) continue;
                float a = 0.32f * NukeMath.Smooth(0f, 6f, age) * (1f - NukeMath.Smooth(60f, 130f, age)) * humidity;
                float rho = collar[i].u;
                float rr = s.stemR * (1.25f + 1.7f * rho) * (1 + 0.4f * (1 - Mathf.Exp(-age / 25f)));
                float y = collarHeight[rg] + 250f * (1 - Mathf.Exp(-age / 20f)) - rho * s.stemR * 1.4f;
                Vector3 p = new Vector3(rr * Mathf.Cos(collar[i].phi), y, rr * Mathf.Sin(collar[i].phi));
                p += Turb(collar[i].seed, s.t, 0.03f) * (0.25f * s.stemR);
                p += Drift(y, s.t);
                Vector3 n = new Vector3(Mathf.Cos(collar[i].phi), 0.5f, Mathf.Sin(collar[i].phi)).normalized;
                Color col = Shade(new Color(0.96f, 0.96f, 0.97f, 1f), n, e);
                col.a = a * (0.6f + 0.4f * NukeMath.Hash01(i * 11));
                col = Haze(col, p, e);
                AddSmoke(p, s.stemR * 0.75f * collar[i].sf, col, collar[i].rot, collar[i].tile, collar[i].seed);
            }
        }

        // ---------------- GROUND FIRES ----------------

        private void UpdateFires(CloudState s, NukeEnv e)
        {
            // The night factor is 1 in darkness and 0.25 in full daylight, and it scales only the
            // orange glow parts. Fires ramp in over 20 s and die out over the last 40% of their
            // burn time.
            if (plumes.Length == 0) return;
            float t = s.t;
            float night = 1f - 0.75f * e.daylight;
            for (int i = 0; i < plumes.Length; i++)
            {
                if (!plumes[i].valid) continue;
                float age = t - plumes[i].tIgnite;
                if (age < 0) continue;
                float life = NukeMath.Smooth(0f, 20f, age)
                           * (1 - NukeMath.Smooth(plumes[i].burn * 0.6f, plumes[i].burn, age)) * (1 - s.fade);
                if (life <= 0.01f) continue;
                var pr = plumes[i].basePos;
                pr.y -= (pr.x * pr.x + pr.z * pr.z) / (2 * bodyRadius);   // horizon: plumes beyond it go under
                // the ground burns as a pale rust GLOW (+ lit signature smoke through the loop below)
                Vector3 baseP = pr + Vector3.up * 30f;
                float flick = 0.6f + 0.4f * NukeNoise.Noise(plumes[i].seed, t * 1.5f, 0f);
                AddGlow(baseP, 160f * plumes[i].sf,
                    new Color(1f, 0.45f, 0.12f) * (0.6f * flick * life * night) * GlowHaze(pr, e),
                    0f, 2, plumes[i].seed);
                for (int k = 0; k < PuffsPerPlume; k++)
                {
                    // Each puff cycles up the column every 45 s, offset by k/14. For example, k =
                    // 7 at age 0 starts halfway up.
                    float u = (age / 45f + k / (float)PuffsPerPlume) % 1f;   // continuous column
                    float y = u * plumes[i].height;
                    Vector3 p = pr + new Vector3(0f, y, 0f)
                              + windDir * (u * 45f * (windBase + 0.5f * windShear * Mathf.Clamp01(y / B.Htop)));
                    p += Turb(plumes[i].seed + k * 3.1f, t, 0.05f) * (40f + 0.15f * y);
                    Color col = Shade(new Color(0.20f, 0.19f, 0.18f, 1f), Vector3.up, e);
                    col += new Color(1f, 0.4f, 0.1f) * (0.25f * (1 - NukeMath.Smooth(0f, 0.15f, u)) * night * flick);
                    // Puffs fade in over the bottom 8% of the column and thin out linearly to
                    // nothing at the top.
                    col.a = 0.42f * life * NukeMath.Smooth(0f, 0.08f, u) * (1f - u);
                    col = Haze(col, p, e);
                    AddSmoke(p, (90f + 320f * u) * plumes[i].sf, col,
                        plumes[i].seed * 40f + t * 4f, (byte)(k & 3), plumes[i].seed + k);
                }
            }
        }

        // ---------------- OVERPRESSURE DOME ----------------

        private void InitShock(int nDome, int nFront)
        {
            // Dome directions are folded into the upper hemisphere and lifted by 0.05. Front puffs
            // get u, a fraction of the band width trailing the front, and v, a height fraction
            // biased low by the 1.6 power.
            dome = new ShellP[nDome];
            for (int i = 0; i < nDome; i++)
            {
                Vector3 d = RandomDir(rng); d.y = Mathf.Abs(d.y) * 0.9f + 0.05f;
                dome[i].dir = d.normalized; dome[i].rf = 0.97f + 0.05f * R01();
                dome[i].sf = 0.7f + 0.6f * R01(); dome[i].seed = R01() * 200f; dome[i].rot = R01() * 360f;
                dome[i].tile = (byte)rng.Next(4);
            }
            front = new FrontP[nFront];
            for (int i = 0; i < nFront; i++)
            {
                front[i].phi = R01() * (float)(Math.PI * 2);
                front[i].u = R01(); front[i].v = Mathf.Pow(R01(), 1.6f);
                front[i].sf = 0.7f + 0.6f * R01(); front[i].seed = R01() * 200f; front[i].rot = R01() * 360f;
                front[i].tile = (byte)rng.Next(4);
            }
            rFrontMax = B.Exo ? 0 : (float)B.GroundRangeForPressure(3.5);
        }

        /// <summary>
        /// Drawn only while the free-air overpressure at the shock radius is high. Opacity ramps
        /// with pressure between 1.5 and 12 and with radius between 1.05·Rmax and 1.6·Rmax.
        /// </summary>
        private void UpdateShockDome(CloudState s, NukeEnv e)
        {
            if (dome.Length == 0 || s.t <= 0) return;
            var rr = (float)B.ShockRadius(s.t);
            if (rr < B.Rmax * 1.05f) return;   // the supercharged fireball already represents the shock
            float dp = (float)B.OverpressureFree(rr);
            float a = 0.26f * cfg.shockStrength * NukeMath.Smooth(1.5f, 12f, dp)
                      * NukeMath.Smooth(B.Rmax * 1.05f, B.Rmax * 1.6f, rr);
            if (a < 0.004f) return;
            var o = new Vector3(0, (float)B.BurstHeight, 0);
            Color base_ = Color.Lerp(new Color(0.92f, 0.92f, 0.94f, 1f), NukeMath.Blackbody(s.kelvin), 0.25f * s.glow);
            for (int i = 0; i < dome.Length; i++)
            {
                Vector3 p = o + dome[i].dir * (rr * dome[i].rf);
                // The horizon drop applies here too, and puffs more than 10 m below root height
                // are skipped.
                p.y -= (p.x * p.x + p.z * p.z) / (2 * bodyRadius);   // horizon-clipped shock
                if (p.y < -10f) continue;
                Color col = Shade(base_, dome[i].dir, e);
                col.a = a * (0.6f + 0.4f * NukeMath.Hash01(i * 13));
                col = Haze(col, p, e);
                AddSmoke(p, rr * 0.11f * dome[i].sf, col, dome[i].rot + s.t * 8f, dome[i].tile, dome[i].seed);
            }
        }

        private void UpdateShockFront(CloudState s, NukeEnv e)
        {
            // Needs the blast to have reached the ground and a meaningful front range. The front
            // is drawn until the ground range passes 1.25·rFrontMax, fading over that last
            // quarter.
            if (front.Length == 0 || s.t < B.TGround || rFrontMax < 50f) return;
            float rs = (float)B.GroundRange(s.t);
            if (rs < 1f || rs > rFrontMax * 1.25f) return;
            // a cap/foundation-scale detonation makes a real dust shockfront rolling outward
            float sd = Mathf.Sqrt(rs * rs + (float)(B.BurstHeight * B.BurstHeight));
            float dp = (float)B.Overpressure(sd, true);
            float a = cfg.shockStrength * NukeMath.Smooth(2.5f, 25f, dp) * (1f - NukeMath.Smooth(rFrontMax, rFrontMax * 1.25f, rs));
            if (a < 0.01f) return;
            // Band height grows with range and with pressure. The band length on the next line is
            // 30 m + 5% of the range.
            float w = Mathf.Clamp(40f + 0.07f * rs, 40f, 0.06f * B.Htop) * Mathf.Lerp(0.5f, 1.3f, NukeMath.Smooth(3f, 60f, dp));
            float len = 30f + 0.05f * rs;
            Color col = ocean ? new Color(0.93f, 0.95f, 0.97f, 1f) : new Color(0.62f, 0.53f, 0.43f, 1f);
            float sizeScale = Mathf.Clamp(B.WScale / 7f, 0.3f, 2f);
            for (int i = 0; i < front.Length; i++)
            {
                float r = rs - front[i].u * len;
                if (r < 1) continue;
                float y = front[i].v * w * (1 - 0.5f * front[i].u) - r * r / (2 * bodyRadius);
                Vector3 p = new Vector3(r * Mathf.Cos(front[i].phi), y, r * Mathf.Sin(front[i].phi));
                p += Turb(front[i].seed, s.t, 0.25f) * (0.2f * w);
                Vector3 n = new Vector3(Mathf.Cos(front[i].phi), 0.6f, Mathf.Sin(front[i].phi)).normalized;
                Color c = Shade(col, n, e);
                float near = 1 - front[i].u;
                c.a = 0.6f * a * (0.35f + 0.65f * near) * (1 - 0.6f * front[i].v);
                c = Haze(c, p, e);
                float size = (0.6f * w + 0.4f * len) * front[i].sf * sizeScale * 0.6f + 20f;
                AddSmoke(p, size, c, front[i].rot + s.t * 20f, front[i].tile, front[i].seed);
            }
        }

        // ---------------- GROUND SMOKE TRAILS ----------------

        private void InitTrails(int n, Func<float, float, float> groundY)
        {
            // Trails are spread evenly around the burst with up to 30% of a sector of jitter, at
            // 2.6–7.1·Rmax + 400 m. Tops are 0.35·Htop clamped to 1.2–4.5 km, and each trail
            // starts 4–8 s old.
            trails = new TrailP[n];
            float topBase = Mathf.Clamp(0.35f * B.Htop, 1200f, 4500f);
            for (int i = 0; i < n; i++)
            {
                float th = (i + 0.3f * R01()) * (float)(Math.PI * 2) / Mathf.Max(1, n);
                float rr = B.Rmax * (2.6f + 4.5f * R01()) + 400f;
                float gx = rr * Mathf.Cos(th), gz = rr * Mathf.Sin(th);
                float g = groundY != null ? groundY(gx, gz) : 0f;
                trails[i].valid = !float.IsNaN(g);
                trails[i].basePos = new Vector3(gx, float.IsNaN(g) ? 0f : g, gz);
                trails[i].top = topBase * (0.65f + 0.45f * R01());
                trails[i].sf = 0.8f + 0.4f * R01();
                trails[i].seed = R01() * 200f;
                trails[i].age = 4f + 4f * R01();
            }
        }

        // Friedlander-peak shove + arrival time for the phase that hits at distance d (so the
        // trails respond to the inertial shock flow instead of being a frozen ground artifact)
        private void ShockShove(float d, out float shove, out float tArrive, out float rise)
        {
            // u is the particle velocity behind a shock with ratio of specific heats 1.4 and a
            // sound speed of 340 m/s, where 0.857 = 2.4/2.8. The shove is 0.45·u times the
            // positive-phase duration, capped at a quarter of the distance and scaled by shock
            // strength. rise is a quarter of that duration, at least 0.05 s.
            tArrive = (float)B.TimeForRadius(d);
            double amb = Math.Max(1.0, B.AmbientKPa);
            double dp = B.OverpressureFree(d), u = 340.0 * (dp / (1.4 * amb)) / Math.Sqrt(1 + 0.857 * dp / amb);
            double tp = Math.Max(0.05, B.PositivePhase(d));
            shove = (float)Math.Min(0.25 * d, 0.45 * u * tp) * cfg.shockStrength;
            rise = (float)Math.Max(0.05, 0.25 * tp);
        }

        private void UpdateTrails(CloudState s, NukeEnv e)
        {
            // Trails fade out between 90 s and 240 s.
            if (trails == null || trails.Length == 0) return;
            float t = s.t;
            float life = 1 - NukeMath.Smooth(90f, 240f, t);
            if (life <= 0f) return;
            Vector3 o = new Vector3(0, (float)B.BurstHeight, 0);      // blast origin
            Color smokW = new Color(0.95f, 0.95f, 0.96f, 1f);
            for (int p = 0; p < trails.Length; p++)
            {
                if (!trails[p].valid) continue;
                float age = trails[p].age + Mathf.Max(0f, t);
                for (int i = 0; i < PuffsPerTrail; i++)
                {
                    float u = (i + 0.5f) / PuffsPerTrail;                     // 0 at the ground, 1 at the cloud
                    // The 0.85 power spaces puffs a little closer near the top.
                    float ht = trails[p].top * Mathf.Pow(u, 0.85f);
                    Vector3 pos = trails[p].basePos + new Vector3(0f, ht, 0f);
                    // lateral drift/widening of a real smoke trail as it ages
                    float widen = (6f + 0.6f * age);
                    pos += new Vector3(NukeNoise.Noise(trails[p].seed, u * 4f, 0.3f), 0f,
                                       NukeNoise.Noise(trails[p].seed + 9.1f, u * 4f, 1.7f)) * widen;
                    // shock-coupled: the trail keeps moving outward WITH the phase that passes through it
                    Vector3 dvec = pos - o; float dr = dvec.magnitude;
                    // Each puff is pushed radially from the burst once the shock reaches its own
                    // distance, so lower and higher puffs move at slightly different times.
                    ShockShove(dr, out float shove, out float tArr, out float riseT);
                    float k = NukeMath.Smooth(tArr, tArr + riseT, t);
                    if (k > 0f) pos += dvec / Mathf.Max(dr, 1f) * (shove * k);
                    pos += Drift(pos.y, t) * 0.8f;
                    // The last puff is drawn 1.8 times larger to cap the trail.
                    float sz = (9f + 2.2f * Mathf.Sqrt(age) + 0.15f * age) * trails[p].sf * (i == PuffsPerTrail - 1 ? 1.8f : 1f);
                    Color col = Shade(smokW, new Vector3(pos.x, 0, pos.z).normalized * 0.3f + Vector3.up * 0.7f, e);
                    // The flash and fireball glow light the trail, dimmed by the burst point's
                    // glow haze.
                    col += NukeMath.Blackbody(s.kelvin) * (s.glow * 0.25f + s.lum * 0.6f) * GlowHaze(o, e);
                    // Opacity thins toward the top and declines once age passes 104 s, reaching 0
                    // at 364 s.
                    col.a = 0.78f * life * (1f - 0.35f * u) * Mathf.Clamp01(1.4f - age / 260f);
                    col = Haze(col, pos, e);
                    AddSmoke(pos, sz, col, trails[p].seed * 30f + i * 47f, (byte)(i & 3), trails[p].seed + i);
                }
            }
        }

        // ============================ DATA ============================

        private struct CapP { public float phi, theta, rho, sf, seed, cool, w, rot, spin; public byte tile; public bool glow; }
        /// <summary>
        /// s is the fractional stem height, and spd scales the climb rate.
        /// </summary>
        private struct StemP { public float s, phi, rho, sf, seed, spd, rot, spin; public byte tile; }
        /// <summary>
        /// settled becomes true once a puff's target reaches its limit, after which only the inward
        /// drift changes r.
        /// </summary>
        private struct DustP { public float phi, lag, rmaxF, u, sf, seed, r, tPass, rot, vr, vy; public byte tile; public bool settled; }
        private struct ShellP { public Vector3 dir; public float rf, sf, seed, rot; public byte tile; }
        private struct RingP { public int ring; public float phi, u, sf, seed, rot; public byte tile; }
        /// <summary>
        /// valid is false where groundY returned NaN.
        /// </summary>
        private struct FireP { public Vector3 basePos; public float tIgnite, height, sf, seed, burn; public bool valid; }
        private struct FrontP { public float phi, u, v, sf, seed, rot; public byte tile; }
        /// <summary>
        /// age is the trail's starting age in seconds, to which the current time is added.
        /// </summary>
        private struct TrailP { public Vector3 basePos; public float top, sf, seed, age; public bool valid; }
    }
}
