/*
 * Drives one detonation from spawn to teardown. Spawn adds this component to a new GameObject, and
 * Init fixes the burst site as latitude, longitude and ground altitude, then builds the NukeBlast
 * model, the NukeVisuals, the lights and the audio, and registers the instance with Active, the
 * pause events and the camera render hooks. FixedUpdate damages loaded parts, unloaded vessels and
 * buildings as the shock radius grows. Sets of IDs make sure each target is judged only once. It
 * stops for good once the shock has passed the effect radius. LateUpdate re-anchors to the
 * surface, feeds camera and sun data to the visuals, then updates lights, ambient, flash, boom,
 * shake and the optional cinematic camera, and destroys the object after cloudLifetime. OnDestroy
 * undoes the registrations and the scene changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MM3Nuke
{
    /// <summary>
    /// One detonation instance: drives the blast model and the cloud visuals, applies damage,
    /// lights and sound, and optionally runs a cinematic camera.
    /// </summary>
    public class NukeDetonation : MonoBehaviour
    {
        /// <summary>
        /// Each instance adds itself here at the end of Init and removes itself in OnDestroy, so
        /// the list holds every detonation that has finished Init and is not yet destroyed.
        /// </summary>
        public static readonly List<NukeDetonation> Active = new List<NukeDetonation>();
        /// <summary>
        /// True while this class is destroying or exploding parts itself.
        /// </summary>
        public static bool Vaporizing;

        /// <summary>
        /// Seconds since detonation in universal time. FixedUpdate does nothing while it is
        /// negative, and LateUpdate clamps it to zero before passing it to the visuals.
        /// </summary>
        public double T => Planetarium.GetUniversalTime() - ut0;
        public NukeBlast Blast => blast;

        // ---- blast ----
        private CelestialBody body;
        /// <summary>
        /// The site is kept as surface coordinates, so UpdateRoot and BurstWorld can recompute
        /// world positions from the body every frame.
        /// </summary>
        private double lat, lon;
        /// <summary>Ground altitude at the site (0 over water); the height of burst is relative to it.</summary>
        private double groundAlt;
        /// <summary>
        /// Universal time at detonation, the zero point of T.
        /// </summary>
        private double ut0;
        private NukeBlast blast;

        // ---- visuals ----
        private NukeVisuals vis;
        private NukeSettings cfg;
        /// <summary>
        /// Set at the very end of Init. FixedUpdate and LateUpdate return early until it is true.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Radius beyond which the shock no longer matters for physics: the larger of the 1 kPa
        /// range and three maximum fireball radii. For example, with a 1 kPa range of 8000 m and
        /// Rmax of 500 m it is 8000 m.
        /// </summary>
        private double rEffect;
        /// <summary>
        /// One-way latch. Once true, FixedUpdate returns at once for the rest of this object's
        /// life.
        /// </summary>
        private bool physicsDone;

        // ---- scene light & audio ----
        private Light dirLight;
        private Light pointLight;
        private AudioSource srcNear, srcFar;
        /// <summary>
        /// Set once, when the shock radius first reaches the camera.
        /// </summary>
        private bool boomDone;
        /// <summary>
        /// T at that moment; the shake decay is timed from it.
        /// </summary>
        private double tBoom;
        /// <summary>
        /// Short shake with a 1.6 s decay constant; the rumble below uses a 12 s constant.
        /// </summary>
        private float shakeAmp;
        private float rumbleAmp;
        /// <summary>
        /// Opacity of the white overlay drawn in OnGUI.
        /// </summary>
        private float flashAlpha;
        /// <summary>Scene ambient without the cloud's glow, restored on destroy.</summary>
        private Color ambientBase, ambientSet;
        /// <summary>
        /// True while RenderSettings.ambientLight holds ambientSet as written by this instance.
        /// </summary>
        private bool ambientTouched;

        // ---- camera ----
        private bool cinematic;
        /// <summary>
        /// Latched once the player changes distance or pitch. From then on the cinematic no longer
        /// steers that axis.
        /// </summary>
        private bool userZoom, userPitch;
        private Transform camAnchor;
        /// <summary>
        /// Values the cinematic last wrote. They are compared with the camera's current values to
        /// detect player input.
        /// </summary>
        private float lastDist, lastPitch;
        private float cineStart;
        /// <summary>
        /// -1 means nothing is saved. RestoreCamera only writes back positive values and then
        /// resets the field to -1.
        /// </summary>
        private float savedMaxDist = -1f;
        private float savedMaxDistDestroy = -1f;
        /// <summary>
        /// Clamped T of the previous LateUpdate, used to derive the frame step handed to the
        /// visuals.
        /// </summary>
        private float lastT;
        /// <summary>
        /// Seconds left before flashAlpha may start to decay.
        /// </summary>
        private float flashHold;
        private Quaternion shakeQ = Quaternion.identity;

        /// <summary>
        /// Hold time at full flash. UpdateFlash scales it by the flash target, so a 0.5 flash holds
        /// for 0.8 s.
        /// </summary>
        private const float FlashHold = 1.6f;
        /// <summary>
        /// Time constant of the exponential fade that follows the hold.
        /// </summary>
        private const float FlashFade = 1.8f;

        // ---- targeted damage sweep ----
        private readonly HashSet<int> shocked = new HashSet<int>();
        /// <summary>
        /// Together with the ID set above it and buildingsDone, this marks targets already reached
        /// by the shock. Each one is judged once, at first contact.
        /// </summary>
        private readonly HashSet<Guid> unloadedDone = new HashSet<Guid>();
        private readonly HashSet<int> buildingsDone = new HashSet<int>();
        /// <summary>
        /// Per-part cache of the last raycast time and result, used by LineOfSight.
        /// </summary>
        private readonly Dictionary<int, float> losTime = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> losClear = new Dictionary<int, bool>();
        /// <summary>
        /// These three lists are filled during the scan, acted on only after it, and cleared at the
        /// start of the next FixedUpdate.
        /// </summary>
        private readonly List<Part> vaporize = new List<Part>();
        private readonly List<Part> blow = new List<Part>();
        private readonly List<Vessel> killVessels = new List<Vessel>();
        /// <summary>
        /// Stays empty unless building destruction is enabled and facilities are destructible. It
        /// is filled once, in Init.
        /// </summary>
        private DestructibleBuilding[] buildings = new DestructibleBuilding[0];
        /// <summary>
        /// Direction points away from the burst. f0 is the peak force, t0 the start in T seconds,
        /// and dur the positive-phase length.
        /// </summary>
        private struct Impulse { public Part part; public Vector3 dir; public float f0; public double t0, dur; }
        /// <summary>
        /// Kept across FixedUpdate calls until each entry's phase ends or its part is gone.
        /// </summary>
        private readonly List<Impulse> impulses = new List<Impulse>();

        // ============================================================ spawn

        public static NukeDetonation Spawn(CelestialBody body, Vector3d worldPos, double yieldKt,
            NukeSettings cfg, bool cinematic)
        {
            // Each detonation gets its own GameObject. Destroying it ends the detonation and runs
            // OnDestroy.
            var go = new GameObject("MM3Nuke_Detonation");
            var d = go.AddComponent<NukeDetonation>();
            d.Init(body, worldPos, yieldKt, cfg);
            // The cinematic runs as a coroutine that first waits two frames.
            if (cinematic) d.StartCoroutine(d.CinematicStart());
            return d;
        }

        private void Init(CelestialBody body, Vector3d worldPos, double yieldKt, NukeSettings cfg)
        {
            this.body = body;
            this.cfg = cfg;
            // Must run before CreateAudio reads NukeAssets.BoomNear and BoomFar.
            NukeAssets.Ensure();

            lat = body.GetLatitude(worldPos);
            lon = body.GetLongitude(worldPos);
            double alt = body.GetAltitude(worldPos);
            double terrain = body.TerrainAltitude(lat, lon, true);
            // Over an ocean whose terrain lies below the datum, the ground level is taken as 0
            // (sea level).
            bool ocean = body.ocean && terrain < 0;
            groundAlt = ocean ? 0 : terrain;
            // Height of burst above the ground. A point below the terrain is clamped to 0, a
            // surface burst. Example: alt 1200 m over terrain 200 m gives 1000 m.
            double hob = Math.Max(0, alt - groundAlt);

            // Pressures are 0 on airless bodies. The burst pressure feeds the blast model, and the
            // ground pressure feeds the visuals.
            double p0 = body.atmosphere ? FlightGlobals.getStaticPressure(alt, body) : 0;
            double pGround = body.atmosphere ? FlightGlobals.getStaticPressure(groundAlt, body) : 0;
            blast = new NukeBlast(yieldKt, p0, hob,
                body.atmosphere ? body.atmosphereDepth : 0);

            // ut0 and the transform must be set before NukeVisuals is built on this transform.
            ut0 = Planetarium.GetUniversalTime();
            UpdateRoot();

            float gSurf = (float)(body.gravParameter / (body.Radius * body.Radius));
            // Seed taken from the detonation time in tenths of a second, mixed with a fixed
            // constant, so separate detonations differ.
            int seed = (int)(ut0 * 10.0) ^ 0x2545F491;
            vis = new NukeVisuals(transform, blast, cfg, seed,
                (float)body.Radius, (float)pGround, ocean, body.atmosphereContainsOxygen, gSurf,
                GroundY);
            rEffect = Math.Max(blast.RadiusForPressure(1.0, true), blast.Rmax * 3.0);

            // Buildings are gathered once here. Buildings created later are not swept.
            if (cfg.destroyBuildings && !IndestructibleFacilities())
                buildings = FindObjectsOfType<DestructibleBuilding>();
            CreateLights();
            CreateAudio();
            // Captured before any glow is added, so OnDestroy can restore the scene ambient.
            ambientBase = RenderSettings.ambientLight;

            Active.Add(this);
            // Pausing the game pauses both boom sources; unpausing resumes them.
            GameEvents.onGamePause.Add(OnPause);
            GameEvents.onGameUnpause.Add(OnUnpause);

            // camera shake is applied around each camera's render
            Camera.onPreCull += PreCull;
            Camera.onPostRender += PostRender;

            // Set last, so the update loops never see a half-built instance.
            ready = true;
            string where = blast.Exo ? "exoatmospheric"
                : blast.SurfaceBurst ? (ocean ? "water surface burst" : "surface burst")
                : $"{hob:N0} m above ground";
            ScreenMessages.PostScreenMessage(
                $"<color=#ffb347>DETONATION</color>   {YieldText(yieldKt)}   –   {where}", 8f,
                ScreenMessageStyle.UPPER_LEFT);
            Debug.Log($"[MM3Nuke] detonation {yieldKt} kt at {lat:F4}/{lon:F4}, HOB {hob:F0} m, " +
                      $"P {p0:F1} kPa, Rmax {blast.Rmax:F0} m, cloud top {blast.Htop:F0} m, " +
                      $"35 kPa ground range {blast.GroundRangeForPressure(35):F0} m");
        }

        /// <summary>
        /// Examples: 0.5 gives "500 t TNT", 15 gives "15 kt", 2500 gives "2.5 Mt".
        /// </summary>
        public static string YieldText(double kt)
        {
            if (kt < 1.0) return $"{kt * 1000.0:N0} t TNT";
            if (kt < 1000.0) return $"{kt:N0} kt";
            return $"{kt / 1000.0:N1} Mt";
        }

        private static bool IndestructibleFacilities()
        {
            // Any exception reads as "not indestructible", so buildings stay destructible.
            try { return HighLogic.CurrentGame != null && HighLogic.CurrentGame.Parameters.Difficulty.IndestructibleFacilities; }
            catch { return false; }
        }

        // ============================================================ ground

        /// <summary>
        /// Terrain height at a local point relative to the burst-site datum; NaN over water.
        /// </summary>
        private float GroundY(float x, float z)
        {
            // The local point (x, 0, z) lies on the ground plane of the site. For example, terrain
            // at 350 m with groundAlt 200 m returns 150.
            Vector3d w = transform.TransformPoint(new Vector3(x, 0f, z));
            double la = body.GetLatitude(w), lo = body.GetLongitude(w);
            double terrain = body.TerrainAltitude(la, lo, true);
            if (body.ocean && terrain < 0) return float.NaN; // no column over water
            return (float)(terrain - groundAlt);
        }

        private void UpdateRoot()
        {
            // Places the transform at the ground point under the burst. Up is the body's radial
            // direction, and forward points toward increasing latitude.
            Vector3d pos = body.GetWorldSurfacePosition(lat, lon, groundAlt);
            Vector3d up = (pos - body.position).normalized;
            // Above 89.9° latitude the probe steps south instead, and the result is negated to
            // keep the same north sense.
            bool pole = lat > 89.9;
            Vector3 fwd = Vector3.ProjectOnPlane(
                (Vector3)(body.GetWorldSurfacePosition(pole ? lat - 0.01 : lat + 0.01, lon, groundAlt) - pos),
                (Vector3)up);
            if (pole) fwd = -fwd;
            // Fallback for a degenerate forward vector: the world forward projected onto the
            // ground plane.
            if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.ProjectOnPlane(Vector3.forward, (Vector3)up);
            transform.SetPositionAndRotation((Vector3)pos, Quaternion.LookRotation(fwd.normalized, (Vector3)up));
        }

        private Vector3d BurstWorld()
        {
            // The burst point sits BurstHeight above the ground datum, recomputed from the stored
            // coordinates.
            return body.GetWorldSurfacePosition(lat, lon, groundAlt + blast.BurstHeight);
        }

        // ============================================================ physics (FixedUpdate, loaded only)

        private void FixedUpdate()
        {
            if (!ready || physicsDone) return;
            // With physics effects off, the latch is set on the first call and no damage is ever
            // applied.
            if (!cfg.physicsEffects)
            {
                physicsDone = true;
                return;
            }
            // The site is re-anchored before any distance is measured, so burst and part positions
            // share one frame.
            UpdateRoot();
            double t = T;
            if (t < 0) return;

            Vector3d burst = BurstWorld();
            double rShock = blast.ShockRadius(t);
            // parts inside the fireball are vaporized while it is still growing
            double rFireball = t < blast.Tms * 1.5 ? blast.FireballRadius((float)t) * 0.92 : 0;
            // During the first half second the vaporizing radius is at least 30 m.
            if (t < 0.5) rFireball = Math.Max(rFireball, 30.0); // the flash itself

            // thermal pulse weight at this time
            double pulse = blast.ThermalPulse(t);
            vaporize.Clear(); blow.Clear(); killVessels.Clear();
            var vessels = FlightGlobals.VesselsLoaded;
            for (int vi = 0; vi < vessels.Count; vi++)
            {
                Vessel v = vessels[vi];
                // Packed vessels and vessels around other bodies are skipped.
                if (v == null || v.packed || v.mainBody != body) continue;
                // Landed or splashed vessels, or any vessel under 500 m radar altitude, use the
                // true mode of Overpressure.
                bool lowAndSlow = v.LandedOrSplashed || v.radarAltitude < 500;
                for (int k = 0; k < v.parts.Count; k++)
                {
                    Part p = v.parts[k];
                    if (p == null) continue;
                    Vector3d off = (Vector3d)p.transform.position - burst;
                    double r = off.magnitude;
                    int id = p.GetInstanceID();
                    // A vaporized part skips the shock and thermal checks for this step.
                    if (r < rFireball) { vaporize.Add(p); continue; }

                    // shocked.Add is false for a part already judged, so each part gets one
                    // overpressure check, when the front first covers it. Exoatmospheric bursts
                    // skip this entirely.
                    if (!blast.Exo && r <= rShock && shocked.Add(id))
                    {
                        double pk = blast.Overpressure(r, lowAndSlow);
                        // per-part scatter of the crush threshold
                        double crit = CritPressure(p) * (0.8 + 0.45 * NukeMath.Hash01(id));
                        if (pk > crit)
                        {
                            blow.Add(p);
                            continue;
                        }
                        else
                        {
                            // impulse from overpressure plus dynamic pressure over the part's facing area
                            double impulse = (0.5 * pk + blast.DynamicPressure(pk)) * 1.1 * Area(p);
                            // The direction is the unit offset from the burst. Max(r, 1) keeps the
                            // division bounded for parts right at the burst point.
                            if (impulse > 0.01)
                                impulses.Add(new Impulse { part = p, dir = (Vector3)(off / Math.Max(r, 1)),
                                    f0 = (float)impulse, t0 = t, dur = blast.PositivePhase(r) });
                        }
                    }

                    if (pulse > 0)
                    {
                        // q is the fluence weighted by the pulse. For example, q = 1000 on a 2 m²
                        // area adds 1000 × 2 × 0.6 / 1000 = 1.2 of skin flux.
                        double q = blast.ThermalFluence(r) * pulse;
                        // skin flux only, and only with a clear line of sight to the burst
                        if (q > 100.0 && LineOfSight(p, id, burst, r))
                            p.AddSkinThermalFlux(q * Area(p) * 0.6 / 1000.0);
                    }
                }
            }

            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = impulses.Count - 1; i >= 0; i--) // decaying triangular positive phase
            {
                Impulse im = impulses[i];
                double age = t - im.t0;
                // An entry is dropped once its part or rigidbody is gone, or its positive phase
                // has ended.
                if (im.part == null || im.part.Rigidbody == null || age > im.dur) { impulses.RemoveAt(i); continue; }
                // Force falls linearly from f0 to 0 over dur. At half the duration, half of f0 is
                // applied.
                float mag = im.f0 * (float)(1.0 - age / im.dur);
                im.part.AddForce((Vector3d)(im.dir * mag));
            }

            // unloaded vessels and buildings: range-only treatment
            if (!blast.Exo)
            {
                if (cfg.destroyUnloadedVessels)
                {
                    var all = FlightGlobals.Vessels;
                    for (int vi = 0; vi < all.Count; vi++)
                    {
                        Vessel v = all[vi];
                        // Loaded vessels are handled by the part scan above. Space objects are
                        // never destroyed here.
                        if (v == null || v.loaded || v.mainBody != body || v.vesselType == VesselType.SpaceObject) continue;
                        if (unloadedDone.Contains(v.id)) continue;
                        double r = (v.GetWorldPos3D() - burst).magnitude;
                        // A vessel is marked done only once the front reaches it, so it is judged
                        // once, at first contact.
                        if (r > rShock) continue;
                        unloadedDone.Add(v.id);
                        // A vessel dies if the overpressure exceeds vesselKillKPa, or if it lies
                        // within 1.1 Rmax whatever the pressure.
                        if (blast.Overpressure(r, true) > cfg.vesselKillKPa || r < blast.Rmax * 1.1)
                            killVessels.Add(v);
                    }
                }
                for (int i = 0; i < buildings.Length; i++)
                {
                    DestructibleBuilding b = buildings[i];
                    if (b == null) continue;
                    int id = b.GetInstanceID();
                    if (buildingsDone.Contains(id)) continue;
                    double r = ((Vector3d)b.transform.position - burst).magnitude;
                    if (r > rShock) continue;
                    buildingsDone.Add(id);
                    // Marked done whether or not it is demolished. Only intact buildings above
                    // buildingKillKPa are demolished.
                    if (b.IsIntact && blast.Overpressure(r, true) > cfg.buildingKillKPa) b.Demolish();
                }
            }

            // destroy vaporized parts, explode crushed ones, then remove killed vessels
            Vaporizing = true;
            // Order: vaporized parts die, crushed parts explode, then whole unloaded vessels die.
            // The null checks cover anything already destroyed by an earlier call.
            try
            {
                for (int i = 0; i < vaporize.Count; i++) if (vaporize[i] != null) vaporize[i].Die();
                for (int i = 0; i < blow.Count; i++) if (blow[i] != null) blow[i].explode();
                for (int i = 0; i < killVessels.Count; i++) if (killVessels[i] != null) killVessels[i].Die();
            }
            catch (Exception ex) { Debug.LogException(ex); }
            finally { Vaporizing = false; }

            // Physics ends when the shock has outrun rEffect (or at once for exo bursts), t
            // exceeds 15 Tmax and the fireball window, and no impulse is still active.
            if ((blast.Exo || rShock > rEffect) && t > 15 * blast.Tmax && impulses.Count == 0
                && t > blast.Tms * 1.5)
                physicsDone = true;
        }

        private double CritPressure(Part p)
        {
            // EVA kerbals get a fixed 70 kPa threshold.
            if (p.FindModuleImplementing<KerbalEVA>() != null) return 70.0;
            // Crash tolerance below 1 counts as 1. Example with blastResistance 40: tolerance 8
            // gives 40 kPa, and 32 gives 80 kPa.
            double ct = Math.Max(1.0, p.crashTolerance);
            // clamped to 8..400 kPa
            return Math.Max(8.0, Math.Min(400.0, cfg.blastResistance * Math.Sqrt(ct / 8.0)));
        }

        private static double Area(Part p)
        {
            // Example: radiativeArea 8 gives 2 m².
            double a = p.radiativeArea * 0.25; // facing panel, not the full surface
            // parts without a usable area get 1 m²
            if (double.IsNaN(a) || a <= 0.01) a = 1.0;
            // The result is held between 0.05 and 200.
            return Math.Max(0.05, Math.Min(200.0, a));
        }

        /// <summary>Segment test burst→part, with the raycast result cached for half a second per part.</summary>
        private bool LineOfSight(Part p, int id, Vector3d burst, double d)
        {
            float t = Time.time;
            // A cached result younger than 0.5 s of Time.time is reused without a raycast.
            if (losTime.TryGetValue(id, out float t0) && t - t0 < 0.5f) return losClear[id];
            Vector3 o = p.transform.position, dvec = (Vector3)(burst - (Vector3d)o).normalized;
            // The ray starts 3 m from the part and stops 6 m short of the full distance, leaving 3
            // m untested at each end. Only colliders on layer 15 can block it.
            bool clear = !Physics.Raycast(o + dvec * 3f, dvec, (float)Math.Max(0, d - 6), 1 << 15);
            losTime[id] = t; losClear[id] = clear;
            return clear;
        }

        // ============================================================ frame

        private void LateUpdate()
        {
            if (!ready) return;
            double t = T;
            // Past cloudLifetime the object is destroyed, and OnDestroy does the cleanup.
            if (t > cfg.cloudLifetime) { Destroy(gameObject); return; }
            UpdateRoot();
            float ts = (float)Math.Max(0, t);
            // dt is never negative, even if T moves backwards.
            float dt = Mathf.Max(0, ts - lastT);
            lastT = ts;

            Camera cam = MainCamera();
            // With no camera, the site itself stands in as the viewpoint.
            Vector3 camW = cam != null ? cam.transform.position : transform.position;
            NukeEnv env = BuildEnv(camW, dt);
            vis.Update(ts, env);

            CloudState s = vis.State;
            // Fireball centre in world space. D, the camera's distance from it, scales the light
            // and flash falloff.
            Vector3 fireW = transform.TransformPoint(vis.FireCenter(s));
            float D = (fireW - camW).magnitude;
            UpdateLights(s, fireW, camW, D);
            UpdateFlash(s, cam, fireW, D);
            UpdateBoom(t, camW);
            UpdateCinematic(s);
        }

        private static Camera MainCamera()
        {
            // Prefers the flight camera, else Camera.main. The result can be null, and callers
            // check for it.
            if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
                return FlightCamera.fetch.mainCamera;
            return Camera.main;
        }

        private NukeEnv BuildEnv(Vector3 camW, float dt)
        {
            var env = new NukeEnv
            {
                dt = dt,
                cam = transform.InverseTransformPoint(camW),
            };
            // FlightGlobals.Bodies[0] is treated as the light source for the sun direction.
            Vector3 sunDir = ((Vector3)(FlightGlobals.Bodies[0].position - (Vector3d)transform.position)).normalized;
            env.sun = transform.InverseTransformDirection(sunDir);
            float alt = env.sun.y;
            // Daylight ramps from sun elevation −0.12 to 0.2 on the local up axis.
            env.daylight = NukeMath.Smooth(-0.12f, 0.2f, alt); // first light is a little below the horizon
            // Sun colour goes from orange at the horizon to near white by 0.35, then is scaled by
            // daylight.
            env.sunColor = Color.Lerp(new Color(1f, 0.55f, 0.32f), new Color(1.0f, 0.96f, 0.9f),
                NukeMath.Smooth(0f, 0.35f, alt)) * env.daylight;
            env.ambient = Color.Lerp(new Color(0.035f, 0.04f, 0.06f), new Color(0.36f, 0.4f, 0.48f), env.daylight);
            env.sky = Color.Lerp(new Color(0.03f, 0.04f, 0.07f), new Color(0.6f, 0.7f, 0.84f), env.daylight);
            // Airless bodies get 40% of the ambient, and their sky matches it.
            if (!body.atmosphere) env.ambient *= 0.4f;
            if (!body.atmosphere) env.sky = env.ambient;

            // the cloud's own glow adds to the ambient light
            CloudState s = vis.State;
            // The glow counts in proportion to fireball size. For example, at Rfb = 0.5 Rmax with
            // glow 1 the shine is at least 0.25.
            float size = Mathf.Clamp01(s.Rfb / blast.Rmax);
            float shine = Mathf.Max(s.lum, 0.5f * s.glow * size);
            env.ambient += NukeMath.Blackbody(s.kelvin) * (0.8f * shine);
            // Alpha is forced to 1 after the colour sum.
            env.ambient.a = 1f;
            return env;
        }

        // ============================================================ scene light & flash

        private void CreateLights()
        {
            // Both lights are created off with zero intensity. UpdateLights switches them on when
            // they are bright enough.
            var lgo = new GameObject("MM3Nuke_FlashLight");
            lgo.transform.SetParent(transform, false);
            dirLight = lgo.AddComponent<Light>();
            dirLight.type = LightType.Directional;
            dirLight.shadows = LightShadows.None;
            dirLight.renderMode = LightRenderMode.ForcePixel;
            dirLight.intensity = 0f;
            dirLight.enabled = false;
            // a shadowless point light at the fireball
            var pgo = new GameObject("MM3Nuke_FireLight");
            pgo.transform.SetParent(transform, false);
            pointLight = pgo.AddComponent<Light>();
            pointLight.type = LightType.Point;
            pointLight.shadows = LightShadows.None;
            pointLight.renderMode = LightRenderMode.ForcePixel;
            // range scales with the fireball's maximum radius
            pointLight.range = blast.Rmax * 30f;
            pointLight.intensity = 0f;
            pointLight.enabled = false;
        }

        private void UpdateLights(CloudState s, Vector3 fireW, Vector3 camW, float D)
        {
            // brightness follows the fireball's emission and fades out with the cloud
            float lum = Mathf.Max(s.lum, 0.35f * s.glow * Mathf.Clamp01(s.Rfb / blast.Rmax))
                      * cfg.lightIntensity * (1f - s.fade);
            // Falloff is 1/(1+d²) with d in units of 30 Rmax. At D = 30 Rmax, near is 0.5; at 60
            // Rmax, 0.2.
            float d = D / (30f * blast.Rmax);
            float near = 1f / (1f + d * d);
            Color col = NukeMath.Blackbody(s.kelvin);

            dirLight.intensity = Mathf.Min(8f, 8f * lum * near);
            // A light stays disabled while its intensity is 0.002 or below.
            dirLight.enabled = dirLight.intensity > 0.002f;
            if (dirLight.enabled)
            {
                dirLight.color = col;
                Vector3 toCam = camW - fireW;
                // The directional light points from the fireball toward the camera. It is left
                // unchanged when they are within 1 m.
                if (toCam.sqrMagnitude > 1f)
                    dirLight.transform.rotation = Quaternion.LookRotation(toCam.normalized);
            }

            // The point light ignores the distance falloff and relies on its own range instead.
            pointLight.intensity = Mathf.Min(8f, 8f * lum);
            pointLight.enabled = pointLight.intensity > 0.002f;
            if (pointLight.enabled)
            {
                pointLight.color = col;
                pointLight.transform.position = fireW;
            }

            // ambient glow from the cloud's own emission, added on top of the scene's ambient
            Color prev = RenderSettings.ambientLight;
            // If anything else changed the ambient since it was last written here, that change
            // is added to the base, so outside changes are kept rather than overwritten and this
            // cloud's own earlier glow is not counted twice.
            if (!ambientTouched) ambientBase = prev; else ambientBase += prev - ambientSet;
            Color add = col * (1.1f * lum * near);
            // When the glow becomes negligible, the base is written back once and this instance
            // stops touching the ambient.
            if (add.maxColorComponent > 0.002f)
            {
                ambientSet = ambientBase + add;
                RenderSettings.ambientLight = ambientSet;
                ambientTouched = true;
            }
            else if (ambientTouched)
            {
                RenderSettings.ambientLight = ambientBase;
                ambientTouched = false;
            }
        }

        /// <summary>
        /// Fullscreen flash overlay, driven by the fireball's emission, the view direction
        /// and the distance to the fireball.
        /// </summary>
        private void UpdateFlash(CloudState s, Camera cam, Vector3 fireW, float D)
        {
            float target = 0f;
            if (cam != null && s.lum > 0.001f)
            {
                Vector3 toSrc = (fireW - cam.transform.position).normalized;
                // stronger when looking toward the fireball
                float ang = NukeMath.Smooth(0.1f, 0.8f, Vector3.Dot(cam.transform.forward, toSrc));
                // Falloff uses 55 Rmax, so the flash reaches farther than the lights.
                float d = D / (55f * blast.Rmax), near = 1f / (1f + d * d);
                target = Mathf.Clamp01(s.lum * (0.45f + 0.55f * ang) * near * 1.7f) * cfg.flashStrength;
            }
            // snap up instantly, hold briefly, then decay
            float dt = Time.unscaledDeltaTime;
            // A brighter target raises the alpha at once and restarts the hold. For example, 0.5
            // holds for 0.8 s, then fades by about half every 1.25 s.
            if (target >= flashAlpha)
            {
                flashAlpha = target;
                flashHold = FlashHold * target;
            }
            else if (flashHold > 0f)
                flashHold -= dt;
            else
                flashAlpha = Mathf.Max(target, flashAlpha * Mathf.Exp(-dt / FlashFade));
        }

        private void OnGUI()
        {
            // Draws only on Repaint events, and only when the flash is visible.
            if (flashAlpha < 0.003f || Event.current.type != EventType.Repaint) return;
            GUI.depth = -1000; // drawn over other GUI
            Color prev = GUI.color;
            GUI.color = new Color(1f, 0.97f, 0.92f, flashAlpha);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        // ============================================================ audio & shake

        private void CreateAudio()
        {
            var go = new GameObject("MM3Nuke_Audio");
            go.transform.SetParent(transform, false);
            srcNear = MakeSource(go, NukeAssets.BoomNear);
            srcFar = MakeSource(go, NukeAssets.BoomFar);
        }

        private static AudioSource MakeSource(GameObject go, AudioClip clip)
        {
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.loop = false;
            // 2D sound with no doppler, so volume comes only from UpdateBoom. Priority 0 is
            // Unity's highest.
            src.spatialBlend = 0f; // 2D
            src.dopplerLevel = 0f;
            src.priority = 0;
            src.volume = 0f;
            return src;
        }

        private void UpdateBoom(double t, Vector3 camW)
        {
            // Exoatmospheric bursts produce no boom and no shake.
            if (blast.Exo) return;
            if (!boomDone)
            {
                Vector3d burst = BurstWorld();
                double d = ((Vector3d)camW - burst).magnitude;
                // The boom is triggered once, when the shock radius reaches the camera, so distant
                // viewers hear it later.
                if (blast.ShockRadius(t) >= d)
                {
                    boomDone = true;
                    tBoom = t;
                    // A camera within 2000 m of ground level uses the surface mode of
                    // Overpressure.
                    bool surface = body.GetAltitude((Vector3d)camW) - groundAlt < 2000.0;
                    double pk = blast.Overpressure(d, surface);
                    if (pk > 0.02)
                    {
                        // loudness on a log scale of the overpressure; the near sound takes over close in
                        float far = Mathf.Clamp01((float)(Math.Log10(pk * 1000.0) - 1.3) / 2.4f);
                        float near = NukeMath.Smooth(0.5f, 8f, (float)pk);
                        float vol = GameSettings.SHIP_VOLUME * cfg.soundVolume;
                        // The far sound drops to 40% as the near sound takes over between 0.5 and
                        // 8.
                        srcFar.volume = far * (1f - 0.6f * near) * vol;
                        srcNear.volume = far * near * vol;
                        if (srcFar.volume > 0.001f) srcFar.Play();
                        if (srcNear.volume > 0.001f) srcNear.Play();
                        // Example: pk 10 gives a shake of 2.2 and a rumble of 0.2, both scaled by
                        // shockStrength.
                        shakeAmp = Mathf.Clamp((float)pk * 0.22f, 0.15f, 4.5f) * cfg.shockStrength;
                        rumbleAmp = Mathf.Clamp((float)pk * 0.02f, 0.04f, 0.5f) * cfg.shockStrength;
                    }
                }
            }
            if (boomDone && cfg.shake)
            {
                float age = (float)(t - tBoom);
                // Sum of a fast-decaying shake and a slow rumble. Below 0.005 the shake resets to
                // identity.
                float amp = shakeAmp * Mathf.Exp(-age / 1.6f) + rumbleAmp * Mathf.Exp(-age / 12f);
                if (amp > 0.005f)
                {
                    // One noise time drives all three axes with different offsets. Roll gets 40%
                    // of the amplitude.
                    float s = Time.time * 23f;
                    shakeQ = Quaternion.Euler(NukeNoise.Noise(s, 0.3f, 0f) * amp,
                        NukeNoise.Noise(s, 5.1f, 0f) * amp, NukeNoise.Noise(s, 9.7f, 0f) * amp * 0.4f);
                }
                else shakeQ = Quaternion.identity;
            }
        }

        private void PreCull(Camera c)
        {
            // Runs before every camera's cull, but only the named cameras are rotated. Their
            // original rotation is stored first.
            if (c == null || shakeQ == Quaternion.identity) return;
            string nm = c.name;
            if (nm != "Camera 00" && nm != "Camera 01" && nm != "Camera ScaledSpace" && nm != "GalaxyCamera") return;
            savedRot[c] = c.transform.rotation;
            c.transform.rotation = c.transform.rotation * shakeQ;
        }

        private void PostRender(Camera c)
        {
            // Puts back the rotation saved in PreCull, so the shake never builds up in the
            // camera's own orientation.
            if (c != null && savedRot.TryGetValue(c, out Quaternion r))
            {
                c.transform.rotation = r;
                savedRot.Remove(c);
            }
        }

        /// <summary>
        /// Holds each rotated camera's original rotation between PreCull and PostRender.
        /// </summary>
        private readonly Dictionary<Camera, Quaternion> savedRot = new Dictionary<Camera, Quaternion>();

        private void OnPause()
        {
            if (srcNear != null) srcNear.Pause();
            if (srcFar != null) srcFar.Pause();
        }

        private void OnUnpause()
        {
            if (srcNear != null) srcNear.UnPause();
            if (srcFar != null) srcFar.UnPause();
        }

        // ============================================================ cinematic camera

        private IEnumerator CinematicStart()
        {
            yield return null;
            yield return null; // after the flight camera's own setup
            FlightCamera fc = FlightCamera.fetch;
            // Gives up if there is no flight camera or Init has not completed.
            if (fc == null || !ready) yield break;

            var ago = new GameObject("MM3Nuke_CameraAnchor");
            camAnchor = ago.transform;
            camAnchor.SetParent(transform, false);
            // The anchor is placed before the camera targets it, so the first frame is framed
            // correctly.
            PlaceAnchor(vis.State);

            // allow zooming out far enough for the whole cloud
            savedMaxDist = fc.maxDistance;
            fc.maxDistance = Mathf.Max(fc.maxDistance, 250000f);
            savedMaxDistDestroy = fc.maxDistOnDestroy;
            fc.maxDistOnDestroy = Mathf.Max(fc.maxDistOnDestroy, 250000f);

            // The camera follows the anchor, a child of this object that moves with the cloud.
            fc.SetTargetTransform(camAnchor);
            float dist = CineDistance(vis.State);
            fc.SetDistanceImmediate(dist);
            lastDist = dist;
            float pitch = CinePitch(fc, dist);
            fc.camPitch = pitch;
            lastPitch = pitch;
            // Turning cinematic on lets LateUpdate steer the camera through UpdateCinematic.
            cinematic = true;
            cineStart = Time.time;
        }

        private void PlaceAnchor(CloudState s)
        {
            // Lowest centre height is the burst height. For exo bursts the anchor stays there.
            float floor = (float)blast.BurstHeight;
            // The centre blends from the fireball's height toward the midpoint of s.h and s.bV as
            // s.toroid goes from 0 to 1.
            float centerY = blast.Exo ? floor
                : Mathf.Lerp(Mathf.Max(floor, 0.5f * s.Rfb), 0.5f * (s.h + s.bV), s.toroid);
            camAnchor.localPosition = new Vector3(0f, centerY, 0f) + vis.Drift(centerY, s.t);
            camAnchor.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Pull back as the cloud grows so the whole structure stays in frame.
        /// </summary>
        private float CineDistance(CloudState s)
        {
            // Exo example: Rcap 1000 m gives 6000 m.
            if (blast.Exo) return Mathf.Clamp(6f * s.Rcap, 3000f, 150000f);
            // Example: Rmax 300 m and a small cloud give 4200 m. The result is held between 2.5 km
            // and 60 km.
            float dGround = Mathf.Max(14f * blast.Rmax, 2.6f * (s.h + s.bV));
            return Mathf.Clamp(dGround, 2500f, 60000f);
        }

        private float CinePitch(FlightCamera fc, float d)
        {
            // Example: d = 4000 aims at 370 m; with the anchor at 170 m, pitch = asin(200/4000) ≈
            // 0.05.
            float want = 250f + 0.03f * d; // keep the bottom of the stem in view as it rises
            float anchorY = camAnchor.localPosition.y;
            // The ratio is held to ±0.9 before Asin, then the angle is clamped to the camera's
            // pitch limits.
            float pitch = Mathf.Asin(Mathf.Clamp((want - anchorY) / Mathf.Max(d, 1f), -0.9f, 0.9f));
            return Mathf.Clamp(pitch, fc.minPitch, fc.maxPitch);
        }

        private void UpdateCinematic(CloudState s)
        {
            if (!cinematic) return;
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null) { cinematic = false; return; }
            // The camera target changed since the last frame.
            if (fc.Target != camAnchor)
            {
                // Without an active vessel shortly after the start, take the camera back;
                // any other change of target ends the cinematic.
                if (FlightGlobals.ActiveVessel == null && Time.time - cineStart < 5f)
                    fc.SetTargetTransform(camAnchor);
                else
                {
                    cinematic = false;
                    RestoreCamera();
                    return;
                }
            }
            PlaceAnchor(s);
            // Per-frame blend fraction with a 2.5 s time constant, about 0.0067 at 60 fps.
            float follow = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 0.4f);
            if (!userZoom)
            {
                // A distance change of more than 4% plus 10 m counts as the player zooming. At
                // 5000 m that is 210 m.
                if (Mathf.Abs(fc.Distance - lastDist) > 0.04f * lastDist + 10f) userZoom = true;
                else
                {
                    float d = Mathf.Lerp(lastDist, CineDistance(s), follow);
                    fc.SetDistanceImmediate(d);
                    lastDist = d;
                }
            }
            if (!userPitch)
            {
                // A pitch change above 0.03 since the last write counts as the player tilting the
                // view.
                if (Mathf.Abs(fc.camPitch - lastPitch) > 0.03f) userPitch = true;
                else
                {
                    float pitch = Mathf.Lerp(lastPitch, CinePitch(fc, fc.Distance), follow);
                    fc.camPitch = pitch;
                    lastPitch = pitch;
                }
            }
        }

        /// <summary>
        /// Restore the camera's distance limits and, only if the camera still follows the
        /// anchor, hand it back to the active vessel (or to no target).
        /// </summary>
        private void RestoreCamera()
        {
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null) return;
            // Limits are restored even when the camera no longer follows the anchor.
            if (savedMaxDist > 0f) { fc.maxDistance = savedMaxDist; savedMaxDist = -1f; }
            if (savedMaxDistDestroy > 0f) { fc.maxDistOnDestroy = savedMaxDistDestroy; savedMaxDistDestroy = -1f; }
            if (camAnchor == null || fc.Target != camAnchor) return; // player moved on
            if (FlightGlobals.ActiveVessel != null) fc.SetTargetVessel(FlightGlobals.ActiveVessel);
            else fc.SetTargetNone();
        }

        // ============================================================ teardown

        private void OnDestroy()
        {
            // Cleanup mirrors Init: list entry, pause events and camera hooks. After this, PreCull
            // and PostRender are no longer called.
            Active.Remove(this);
            GameEvents.onGamePause.Remove(OnPause);
            GameEvents.onGameUnpause.Remove(OnUnpause);
            Camera.onPreCull -= PreCull;
            Camera.onPostRender -= PostRender;
            // The ambient goes back to the base without this cloud's glow.
            if (ambientTouched) RenderSettings.ambientLight = ambientBase;
            // Restores the camera if the cinematic is still running or limits are still saved.
            if (cinematic || savedMaxDist > 0f) RestoreCamera();
            // Releases the visuals created in Init.
            if (vis != null) vis.Dispose();
        }
    }
}
