/*
 * Spawns chaff clouds as Unity particle systems at a part's "chaffPort" transforms and keeps each
 * cloud pinned to a vessel. Deploy builds one large cloud per port that follows a separate vessel
 * rv and drifts with the part's velocity relative to it. Packet builds one smaller cloud at a
 * single port that follows the part's own vessel. Both go through Build, which sets up the
 * particles and uses one shared, lazily drawn texture. Each frame LateUpdate re-pins the cloud by
 * its stored offset; once the vessel drops low in an atmosphere, the cloud fades, slides back
 * along the flight path and destroys itself along with its material.
 */
using UnityEngine;

namespace MM3Guidance
{
    public class ChaffCloud : MonoBehaviour
    {
        /// <summary>
        /// Particle budget for each port in Deploy; Packet uses the smaller PerPacket instead.
        /// </summary>
        private const int PerDispenser = 400;
        private const int PerPacket = 160;
        /// <summary>
        /// Centre of the randomized start speed: Build uses 0.6x to 1.4x of it, which gives 2.7 to
        /// 6.3 m/s.
        /// </summary>
        private const float EjectSpeed = 4.5f;
        private const float Spread = 1.8f;
        /// <summary>
        /// Seconds from the start of the fade until LateUpdate destroys the cloud.
        /// </summary>
        private const float FadeTime = 6f;
        /// <summary>
        /// The fade starts once altitude falls below atmosphereDepth times this; for an atmosphere
        /// 100000 m deep that is about 43543 m.
        /// </summary>
        public const double StripFraction = 0.43542857142857144;

        private Vessel rv;
        /// <summary>
        /// Cloud position relative to rv's transform; LateUpdate reapplies it every frame and
        /// shifts it during the fade.
        /// </summary>
        private Vector3 offset;
        private ParticleSystem ps;
        private Material mat;
        /// <summary>
        /// Negative means the cloud is not fading; otherwise it holds the Time.time at which the
        /// fade began.
        /// </summary>
        private float fadeFrom = -1f;
        /// <summary>
        /// Shared by every cloud and never destroyed here; OnDestroy frees only each cloud's own
        /// material.
        /// </summary>
        private static Texture2D dot;

        public static int Deploy(Part bus, Vessel rv)
        {
            if (bus == null || rv == null) return 0;
            Transform[] ports = bus.FindModelTransforms("chaffPort");
            // A part with no chaff ports yields zero clouds rather than an error.
            if (ports == null || ports.Length == 0) return 0;
            int n = 0;
            foreach (Transform p in ports)
            {
                // If one port fails, the failure is logged and that port is skipped, so n counts
                // only the clouds actually built.
                try
                {
                    ChaffCloud c = new GameObject("MM3_chaff").AddComponent<ChaffCloud>();
                    c.transform.position = p.position;
                    c.transform.rotation = Quaternion.LookRotation(p.forward);
                    c.rv = rv;
                    c.offset = p.position - rv.transform.position;
                    // Bus velocity minus rv velocity becomes the centre of each particle's
                    // world-space drift, so the strips keep the bus's motion while the cloud rides
                    // with rv; with no bus vessel they drift about zero.
                    c.Build(bus.vessel != null ? (Vector3)(bus.vessel.obt_velocity - rv.obt_velocity) : Vector3.zero,
                        PerDispenser, EjectSpeed, Spread, 3.5f, true);
                    n++;
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[MM3Guidance] chaff: " + e.Message);
                }
            }
            return n;
        }

        public static ChaffCloud Packet(Part bus, int n)
        {
            if (bus == null || bus.vessel == null || !bus.vessel.loaded) return null;
            Transform[] ports = bus.FindModelTransforms("chaffPort");
            if (ports == null || ports.Length == 0) return null;
            // Successive n values cycle through the ports; for example, n = 5 with 3 ports uses
            // port 2.
            Transform p = ports[n % ports.Length];
            try
            {
                ChaffCloud c = new GameObject("MM3_chaff_packet").AddComponent<ChaffCloud>();
                c.transform.position = p.position;
                c.transform.rotation = Quaternion.LookRotation(p.forward);
                // A packet follows the dispensing vessel itself, so its relative velocity is zero.
                c.rv = bus.vessel;
                c.offset = p.position - bus.vessel.transform.position;
                c.Build(Vector3.zero, PerPacket, EjectSpeed, Spread, 3.5f, true);
                return c;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MM3Guidance] chaff: " + e.Message);
                return null;
            }
        }

        private void Build(Vector3 relVel, int count, float eject, float spread, float limit, bool cone)
        {
            ps = gameObject.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing, and Unity rejects some main-module
            // changes such as duration while playing, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 1f;
            // A lifetime of 15 to 20 minutes keeps the strips in place until the object is
            // destroyed or they finally expire.
            main.startLifetime = new ParticleSystem.MinMaxCurve(900f, 1200f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(eject * 0.6f, eject * 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.22f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.78f, 0.82f, 0.9f), new Color(1f, 1f, 1f, 1f));
            // In local space the particles move with the transform, which LateUpdate re-pins to
            // rv.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = count;
            main.gravityModifier = 0f;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // Two bursts fill the budget: for 400, that is 240 at once and 160 after 0.35 s; for
            // 160, it is 96 and 64. The short casts truncate.
            em.SetBursts(new[] {
                new ParticleSystem.Burst(0f, (short)(count * 0.6f)),
                new ParticleSystem.Burst(0.35f, (short)(count * 0.4f)) });
            var shape = ps.shape;
            if (cone)
            {
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 28f;
                shape.radius = 0.04f;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.6f;
            }
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Each axis picks a drift within relVel plus or minus spread, which is 1.8 m/s from
            // both callers.
            vel.x = new ParticleSystem.MinMaxCurve(relVel.x - spread, relVel.x + spread);
            vel.y = new ParticleSystem.MinMaxCurve(relVel.y - spread, relVel.y + spread);
            vel.z = new ParticleSystem.MinMaxCurve(relVel.z - spread, relVel.z + spread);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            // Speeds above limit (3.5 from both callers) are damped gradually toward it, so the
            // strips slow down rather than stop dead.
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = limit;
            lim.dampen = 0.02f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha eases to 0.85 by 70% of the lifetime, then falls to zero at the end.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.88f, 0.92f), 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var r = GetComponent<ParticleSystemRenderer>();
            Shader sh = Shader.Find("KSP/Particles/Additive");
            // If the game's own shader is not found, the code falls back to Unity's legacy
            // additive particle shader.
            if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Additive");
            mat = new Material(sh);
            mat.mainTexture = Dot();
            // 3050 sits in Unity's transparent queue range, just after the default 3000.
            mat.renderQueue = 3050;
            r.material = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // Keeps each billboard at least this fraction of the screen, so distant strips stay
            // visible.
            r.minParticleSize = 0.0008f;
            ps.Play();
        }

        private static Texture2D Dot()
        {
            // Drawn once on first use and reused by every later cloud.
            if (dot != null) return dot;
            int s = 32;
            dot = new Texture2D(s, s, TextureFormat.RGBA32, true);
            dot.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // Pixel centres map to -1..1; at pixel (16, 16), dx = dy = 0.03125, so rr is about
                // 0.044 and alpha about 0.91.
                float dx = (x + 0.5f) / s * 2f - 1f;
                float dy = (y + 0.5f) / s * 2f - 1f;
                float rr = Mathf.Sqrt(dx * dx + dy * dy);
                float dd = Mathf.Clamp01(1f - rr);
                float a = dd * dd;
                // Adds a faint cross: |dx| below 1/14 covers only columns 15 and 16, at half
                // strength and fading along its length; Max keeps the brighter of the disc and the
                // bars.
                a = Mathf.Max(a, Mathf.Clamp01(1f - Mathf.Abs(dx) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(dy)) * 0.5f);
                a = Mathf.Max(a, Mathf.Clamp01(1f - Mathf.Abs(dy) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(dx)) * 0.5f);
                dot.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            // Uploads the pixels and regenerates the mipmaps requested in the constructor.
            dot.Apply(true);
            return dot;
        }

        private void LateUpdate()
        {
            // If rv is lost, rv unloads or the particle system is missing, the cloud is removed at
            // once.
            if (rv == null || !rv.loaded || ps == null)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = rv.transform.position + offset;

            CelestialBody b = rv.mainBody;
            // The fade starts only once; fadeFrom stays fixed afterwards, even if the altitude
            // rises again.
            if (fadeFrom < 0f && b != null && b.atmosphere && rv.altitude < b.atmosphereDepth * StripFraction)
                fadeFrom = Time.time;

            if (fadeFrom >= 0f)
            {
                // t runs from 1 down to 0 over FadeTime; 3 s into a 6 s fade gives t = 0.5.
                float t = 1f - (Time.time - fadeFrom) / FadeTime;
                if (t <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }
                if (mat != null) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f * t));
                // The offset slides opposite the surface velocity at 40*(1-t) m/s, which is 20 m/s
                // at t = 0.5, so the cloud trails further behind as it fades.
                offset += -((Vector3)rv.srf_velocity).normalized * Time.deltaTime * 40f * (1f - t);
            }
        }

        private void OnDestroy()
        {
            // Each cloud owns the material made in Build.
            if (mat != null) Destroy(mat);
        }
    }
}
