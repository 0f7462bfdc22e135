/*
 * Draws thruster plumes and plays their looping sounds for one part. LateUpdate calls TryBuild
 * every frame until it succeeds; TryBuild waits for the RCS thruster transforms, then has the
 * static Setup create the shared shaders, textures and quad mesh once for all instances, and
 * builds one quad flame per port plus a cone with a core child on the main engine. Each frame, a
 * level is found for every flame, either from JetFlameDrive or from RCS and engine thrust; Drive
 * eases, scales and tints the flame; ShadeCone reshapes and shades the visible cone meshes toward
 * the camera; and the levels set the two sound volumes. One MaterialPropertyBlock is reused for
 * every renderer, and OnDestroy removes the objects and meshes each instance made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// Thruster plumes and sound for a part: a flame of crossed quads on every attitude port,
    /// scaled by that port's thrust, and a shaded double-sided cone with an inner core cone on the
    /// main engine, scaled by its thrust. Built on the first frame once the RCS modules have their
    /// thruster transforms.
    /// </summary>
    public class MM3JetFlames : PartModule
    {
        /// <summary>
        /// Sizes are in flame-local units: the quad mesh and the cone are both one unit tall and
        /// one unit wide, so Drive's scale turns these values straight into length and width.
        /// </summary>
        [KSPField] public float acsLength = 1.8f;
        [KSPField] public float acsWidth = 0.3f;
        [KSPField] public float mainLength = 5f;
        [KSPField] public float mainWidth = 0.45f;
        /// <summary>
        /// Looked up with FindModelTransform; if no transform has this name, the part gets no main
        /// cone and no main sound.
        /// </summary>
        [KSPField] public string mainTransform = "pbvThrust";
        /// <summary>
        /// When false, the cone is still built, driven and shaded and its sound still plays; only
        /// its two renderers are disabled.
        /// </summary>
        [KSPField] public bool mainFlame = true;
        /// <summary>
        /// Read from GameDatabase; if the clip is missing, neither audio source is created and
        /// Sound ignores the nulls.
        /// </summary>
        [KSPField] public string soundClip = "Squad/Sounds/sound_rocket_mini";
        [KSPField] public float mainVolume = 0.8f;
        [KSPField] public float jetVolume = 0.55f;
        /// <summary>
        /// Nozzle radius in part units; MakeCone divides it by the cone width, so 0.07 / 0.45 gives
        /// a cone-local exit radius of about 0.156.
        /// </summary>
        [KSPField] public float mainExitRadius = 0.07f;

        /// <summary>
        /// Both play the same clip, the main engine at pitch 0.85 and the attitude ports at 1.6.
        /// </summary>
        private AudioSource mainAudio, jetAudio;

        /// <summary>Attitude port flames, grouped by their RCS module in thruster order.</summary>
        private readonly List<KeyValuePair<ModuleRCS, List<Flame>>> acs = new List<KeyValuePair<ModuleRCS, List<Flame>>>();
        /// <summary>
        /// Stays null when the part has no transform named by mainTransform.
        /// </summary>
        private Flame main;
        private ModuleEngines engine;
        /// <summary>
        /// Created only after Setup succeeds, so a null block tells LateUpdate that nothing was
        /// built.
        /// </summary>
        private MaterialPropertyBlock block;

        /// <summary>
        /// Static, so every instance shares these; Setup fills them the first time and returns
        /// early afterwards.
        /// </summary>
        private static Texture2D tex;
        private static Texture2D coneTex;
        private static Texture2D coreTex;
        private static Mesh quads;
        private static Material mat, coneMat, coreMat;
        private static int tintId;

        /// <summary>
        /// Set before building starts, so a failed Setup or an exception is not retried every
        /// frame.
        /// </summary>
        private bool built;

        /// <summary>
        /// In the unit cone, the radius reaches its widest, 0.5, at 38% of the length and narrows
        /// to 0.09 at the tip.
        /// </summary>
        private const float Peak = 0.38f, TipRadius = 0.09f;
        /// <summary>
        /// Number of shock cells, which begin at 5% of the axis.
        /// </summary>
        private const int Diamonds = 6;
        private const float DiamondStart = 0.05f;

        private void TryBuild()
        {
            // Flames are built only in the flight scene.
            if (built || !HighLogic.LoadedSceneIsFlight)
                return;
            var rcs = part.FindModulesImplementing<ModuleRCS>();
            // May be null; the main cone's power then stays at zero.
            engine = part.FindModuleImplementing<ModuleEngines>();
            // Wait until every RCS module has its thruster transforms.
            foreach (var m in rcs)
                if (m.thrusterTransforms == null || m.thrusterTransforms.Count == 0)
                    return;
            // From here on, failures leave the part without flames rather than trying again.
            built = true;
            try
            {
                // A false return leaves block null, so LateUpdate skips all drawing for this part.
                if (!Setup())
                    return;
                block = new MaterialPropertyBlock();
                int n = 0;
                foreach (var m in rcs)
                {
                    var flames = new List<Flame>();
                    // Flames are listed in thruster transform order, so index i lines up with
                    // thrustForces[i] in LateUpdate.
                    foreach (var tf in m.thrusterTransforms)
                        flames.Add(Make(tf, Quaternion.identity, acsLength, acsWidth));
                    acs.Add(new KeyValuePair<ModuleRCS, List<Flame>>(m, flames));
                    n += flames.Count;
                }
                var host = part.FindModelTransform(mainTransform);
                if (host != null)
                {
                    // Turns the cone's Y axis onto the host's forward axis, so the plume points
                    // along the nozzle's Z direction.
                    main = MakeCone(host, Quaternion.FromToRotation(Vector3.up, Vector3.forward),
                        mainLength, mainWidth);
                    if (!mainFlame)
                    {
                        main.r.enabled = false;
                        main.core.r.enabled = false;
                    }
                }
                // A null clip leaves both audio sources null, and the log line reports the missing
                // path.
                var clip = GameDatabase.Instance.GetAudioClip(soundClip);
                if (clip != null)
                {
                    mainAudio = MakeAudio(clip, 0.85f);
                    jetAudio = MakeAudio(clip, 1.6f);
                }
                Debug.Log($"[MM3Guidance] jet flames on {(part.partInfo != null ? part.partInfo.name : part.name)}: " +
                    $"{n} attitude ports, main engine {(main != null ? "yes" : "no")}, sound {(clip != null ? "yes" : "missing " + soundClip)}");
            }
            catch (Exception e)
            {
                // Only the message is logged; built stays true.
                Debug.LogWarning("[MM3Guidance] jet flames: " + e.Message);
            }
        }

        private AudioSource MakeAudio(AudioClip clip, float pitch)
        {
            var go = new GameObject("mm3_jetsound");
            // Parented to the part so the 3D sound follows it and is removed along with it.
            go.transform.SetParent(part.transform, false);
            var a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.loop = true;
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.minDistance = 8f;
            a.maxDistance = 3000f;
            // Doppler is turned off, so fast flight does not shift the pitch.
            a.dopplerLevel = 0f;
            a.pitch = pitch;
            // Starts silent; Sound sets the volume each frame and starts or stops playback.
            a.volume = 0f;
            return a;
        }

        private void Sound(AudioSource a, float level, float volume)
        {
            if (a == null)
                return;
            // Pausing the game gives zero. Otherwise, for example, level 0.5 × volume 0.8 ×
            // SHIP_VOLUME 1 gives 0.4.
            float v = FlightDriver.Pause ? 0f : level * volume * GameSettings.SHIP_VOLUME;
            // Below this threshold the source is stopped rather than left playing at near-zero
            // volume.
            if (v < 0.005f)
            {
                if (a.isPlaying)
                    a.Stop();
                return;
            }
            if (!a.isPlaying)
                a.Play();
            a.volume = v;
        }

        private Flame MakeCone(Transform parent, Quaternion rot, float length, float width)
        {
            // Clamped to 0.02–0.45 so the nozzle stays open and below the 0.5 peak radius; width
            // is floored at 0.05 to avoid dividing by a tiny number.
            float exit = Mathf.Clamp(mainExitRadius / Mathf.Max(0.05f, width), 0.02f, 0.45f);
            // Make provides the object, the renderer and the inactive state; the quad mesh and its
            // material are then swapped for the cone.
            var f = Make(parent, rot, length, width);
            f.mesh = ConeMesh(exit, out f.nrm);
            f.col = new Color[f.mesh.vertexCount];
            f.go.GetComponent<MeshFilter>().sharedMesh = f.mesh;
            f.r.sharedMaterial = coneMat;

            // The core is its own cone with its own noise phase and diamond shock cells (coreTex),
            // so it stands off the outer plume as a distinct jet.
            var core = new GameObject("mm3_jetflame_core");
            core.layer = f.go.layer;
            core.transform.SetParent(f.go.transform, false);
            // The core is 36% as wide and 80% as long as the outer cone, and it is shown and
            // hidden with it as a child.
            core.transform.localScale = new Vector3(0.36f, 0.8f, 0.36f);
            var c = new Flame { go = core, jet = parent, length = length, width = width, seed = f.seed + 7.3f };
            // Dividing by 0.36 keeps the core's nozzle the same real size as the outer one, so
            // 0.156 becomes 0.433, capped at 0.48.
            c.mesh = ConeMesh(Mathf.Min(0.48f, exit / 0.36f), out c.nrm, true);
            c.col = new Color[c.mesh.vertexCount];
            core.AddComponent<MeshFilter>().sharedMesh = c.mesh;
            var cr = core.AddComponent<MeshRenderer>();
            cr.sharedMaterial = coreMat;
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cr.receiveShadows = false;
            c.r = cr;

            f.core = c;
            return f;
        }

        /// <summary>
        /// Shades each cone vertex by how squarely it faces the camera, modulated by noise scrolling
        /// up the flame (and, for the core, a flicker through the diamond region), and sways the
        /// vertices sideways with noise that grows with distance along <paramref name="lengthShare"/>
        /// and shrinks with <paramref name="widthShare"/>. The tint follows
        /// <paramref name="brightness"/> with a slight flicker.
        /// </summary>
        private void ShadeCone(Flame f, Vector3 camPos, float brightness, float time, float lengthShare, float widthShare, bool core)
        {
            // An inactive cone is skipped, so its mesh keeps its last shape until it shows again.
            if (f == null || f.mesh == null || !f.go.activeInHierarchy)
                return;
            if (f.rest == null)
            {
                // The first call caches the rest shape and a working copy; all sway is measured
                // from the rest shape, so offsets never build up.
                f.rest = f.mesh.vertices;
                f.live = (Vector3[])f.rest.Clone();
                var uv = f.mesh.uv;
                f.along = new float[uv.Length];
                f.round = new float[uv.Length];
                for (int i = 0; i < uv.Length; i++)
                {
                    f.along[i] = uv[i].y;
                    f.round[i] = uv[i].x;
                }
                var bounds = f.mesh.bounds;
                // The bounds are set once and not recalculated, so they are widened to cover the
                // sideways sway and keep the mesh from being culled while it is on screen.
                bounds.Expand(new Vector3(0.6f, 0.1f, 0.6f));
                f.mesh.bounds = bounds;
            }
            // The camera direction, rotated into the cone's local frame, so it can be compared
            // with the mesh-local normals.
            var view = Quaternion.Inverse(f.go.transform.rotation) * (camPos - f.go.transform.position).normalized;
            for (int i = 0; i < f.nrm.Length; i++)
            {
                float facing = Mathf.Abs(Vector3.Dot(f.nrm[i], view));
                // Abs makes both faces of the double-sided cone count. The smoothstep curve with a
                // 0.12 floor makes 0.5 stay 0.5, and lifts 0.2, which gives 0.104, up to 0.12.
                facing = Mathf.Max(0.12f, facing * facing * (3f - 2f * facing));
                float along = f.along[i];
                // The noise is sampled on a circle via cos and sin, so the seam column at u=0 and
                // u=1 gets the same value.
                float angle = f.round[i] * 6.2832f;
                float cx = Mathf.Cos(angle);
                float sx = Mathf.Sin(angle);
                // Subtracting time from the axis coordinate makes the noise pattern travel toward
                // the tip.
                float slow = Mathf.PerlinNoise(f.seed + cx * 0.9f + 3f, along * 6f - time * 7.5f + sx * 0.9f);
                float fast = Mathf.PerlinNoise(f.seed + cx * 2.2f + 11f, along * 17f - time * 19f + sx * 2.2f);
                // Scales the facing by a factor between 0.8 and 1.14.
                facing *= 0.8f + 0.26f * slow + 0.08f * fast;
                if (core)
                    facing *= 1f + 0.12f * Mathf.Sin(time * 29f + along * 41f) * DiamondFade(along);
                f.col[i] = new Color(1f, 1f, 1f, facing);

                // The shares express distance and sway in the outer cone's units for the scaled
                // core. At the tip of the outer cone, sway is 0.025, so a vertex moves at most
                // ±0.025 sideways, and not at all at the nozzle.
                float dist = along * lengthShare;
                float sway = 0.025f * dist * dist / widthShare;
                float dx = (Mathf.PerlinNoise(f.seed * 0.37f + 5f, dist * 1.2f - time * 1.6f) - 0.5f) * 2f;
                float dz = (Mathf.PerlinNoise(f.seed * 0.37f + 9f, dist * 1.2f - time * 1.8f) - 0.5f) * 2f;
                var rest = f.rest[i];
                f.live[i] = new Vector3(rest.x + dx * sway, rest.y, rest.z + dz * sway);
            }
            f.mesh.vertices = f.live;
            f.mesh.colors = f.col;
            // Overall tint flicker of about ±5% around 1.
            float flicker = 1f + 0.07f * (Mathf.PerlinNoise(f.seed + 41f, time * 13f) - 0.5f)
                + 0.03f * (Mathf.PerlinNoise(f.seed + 77f, time * 37f) - 0.5f);
            f.r.GetPropertyBlock(block);
            // For the main cone this runs after Drive and replaces the tint Drive set.
            block.SetColor(tintId, new Color(0.9f, 0.9f, 0.9f, 0.9f) * brightness * flicker);
            f.r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Double-sided cone of unit length on the Y axis: the radius eases out from
        /// <paramref name="r0"/> at the nozzle to its widest at <see cref="Peak"/>, then narrows to
        /// <see cref="TipRadius"/> at the tip. When <paramref name="diamonds"/> is set the radius is
        /// pinched by the diamond shock pattern and the axis is divided more finely.
        /// </summary>
        private static Mesh ConeMesh(float r0, out Vector3[] normals, bool diamonds = false)
        {
            const int Sides = 48;
            // The core gets more rings so the narrow diamond pinches are resolved.
            int steps = diamonds ? 72 : 32;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uvs = new List<Vector2>();
            var idx = new List<int>();
            Func<float, float> rad = delegate(float t)
            {
                float r;
                if (t <= Peak)
                {
                    float s = t / Peak;
                    // Ease-out curve that is flat at the peak. For example, with r0=0.156 at
                    // t=0.19, s=0.5 and r=0.156+0.344×0.75≈0.414.
                    r = r0 + (0.5f - r0) * s * (2f - s);
                }
                else
                {
                    float s = (t - Peak) / (1f - Peak);
                    r = 0.5f - (0.5f - TipRadius) * Mathf.Pow(s, 1.4f);
                }
                // Narrows the radius by up to 10% between shock cells, and only where DiamondFade
                // is non-zero.
                return diamonds ? r * (1f - 0.1f * DiamondFade(t) * (1f - Diamond(t))) : r;
            };
            // The first pass faces outward. The second pass repeats the vertices with flipped
            // normals and reversed winding, so the cone is lit and visible from inside.
            for (int side = 0; side < 2; side++)
            {
                int ring = v.Count;
                // steps+1 rings of Sides+1 vertices; the last vertex of each ring repeats the
                // first so that uv.x can run from 0 to 1.
                for (int i = 0; i <= steps; i++)
                {
                    float t = i / (float)steps;
                    float r = rad(t);
                    // Central difference of the radius along the axis, clamped at both ends.
                    float slope = (rad(Mathf.Min(1f, t + 0.01f)) - rad(Mathf.Max(0f, t - 0.01f))) / 0.02f;
                    for (int j = 0; j <= Sides; j++)
                    {
                        float a = j / (float)Sides * Mathf.PI * 2f;
                        var ring1 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        v.Add(ring1 * r + Vector3.up * t);
                        // Tilting the ring direction by the slope makes the normal perpendicular
                        // to the sloped surface.
                        var norm = (ring1 - Vector3.up * slope).normalized;
                        n.Add(side == 0 ? norm : -norm);
                        uvs.Add(new Vector2(j / (float)Sides, t));
                    }
                }
                for (int i = 0; i < steps; i++)
                    for (int j = 0; j < Sides; j++)
                    {
                        // Vertex a is on ring i, b is the same column on ring i+1; two triangles
                        // form each cell.
                        int a = ring + i * (Sides + 1) + j;
                        int b = a + Sides + 1;
                        if (side == 0)
                            idx.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                        else
                            idx.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
            }
            var mesh = new Mesh();
            mesh.name = "mm3_jetcone";
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(idx, 0);
            // Sizes the colour channel so ShadeCone can assign its per-vertex colours.
            mesh.colors = new Color[v.Count];
            mesh.RecalculateBounds();
            // The vertices and colours are rewritten every frame by ShadeCone.
            mesh.MarkDynamic();
            // Handed back separately because ShadeCone reads the normals every frame for the
            // facing term.
            normals = n.ToArray();
            return mesh;
        }

        private Flame Make(Transform parent, Quaternion rot, float length, float width)
        {
            var go = new GameObject("mm3_jetflame");
            // Uses the port's layer so the flame renders with the same cameras.
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = quads;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Starts hidden; Drive shows it once its level reaches 0.02.
            go.SetActive(false);
            // A random seed between 0 and 100 keeps the flames' noise out of step with each other.
            return new Flame { go = go, r = r, jet = parent, length = length, width = width, seed = UnityEngine.Random.value * 100f };
        }

        private void LateUpdate()
        {
            // Retried every frame until the RCS thruster transforms exist.
            if (!built)
                TryBuild();
            if (block == null)
                return;
            float t = Time.time;
            // Sum of all port levels, used for the attitude sound.
            float avail = 0f;
            foreach (var grp in acs)
            {
                var m = grp.Key;
                var flames = grp.Value;
                // Unless driven externally, each port's flame follows its thrust force while the
                // RCS module is enabled.
                bool rcs = m != null && m.thrustForces != null
                    && m.rcsEnabled && m.isEnabled && m.moduleIsEnabled;
                for (int i = 0; i < flames.Count; i++)
                {
                    float p;
                    // When JetFlameDrive has a value for this port's transform, it is used as is.
                    // Otherwise the level is thrust over power, so 0.5 / 1 gives 0.5, with power
                    // floored at 0.001 and out-of-range indices giving 0.
                    if (!JetFlameDrive.Get(flames[i].jet, out p))
                        p = rcs && i < m.thrustForces.Length
                            ? Mathf.Clamp01(m.thrustForces[i] / Mathf.Max(0.001f, m.thrusterPower)) : 0f;
                    Drive(flames[i], p, t, 0.12f);
                    avail += flames[i].level;
                }
            }
            // The square root makes the sound grow more slowly than the port count: one full port
            // gives 0.75, and four full ports give 1.5, clamped to 1.
            Sound(jetAudio, Mathf.Clamp01(Mathf.Sqrt(avail) * 0.75f), jetVolume);
            if (main != null)
            {
                float power = 0f;
                if (engine != null && engine.EngineIgnited && !engine.flameout && engine.maxThrust > 0f)
                    power = Mathf.Clamp01(engine.finalThrust / engine.maxThrust);
                Drive(main, power, t, 0.12f);

                // Falls back to Camera.main when the flight camera is not available.
                var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
                // Shading runs only while Drive keeps the cone shown, that is, at level 0.02 and
                // above.
                if (cam != null && main.go.activeSelf)
                {
                    // From 0.35 at idle to 0.75 at full thrust.
                    float brightness = Mathf.Clamp01(0.35f + 0.4f * main.level);
                    var camPos = cam.transform.position;
                    ShadeCone(main, camPos, brightness, t, 1f, 1f, false);
                    // The 0.8 and 0.36 match the core's length and width scale relative to the
                    // outer cone.
                    ShadeCone(main.core, camPos, brightness, t, 0.8f, 0.36f, true);
                }
                Sound(mainAudio, main.level, mainVolume);
            }
        }

        /// <summary>
        /// Diamond shock pattern along the axis beyond <see cref="DiamondStart"/>: |cos| with
        /// <see cref="Diamonds"/> cells over the rest of the length.
        /// </summary>
        private static float Diamond(float t)
        {
            // depth runs from 0 at DiamondStart to 1 at the tip; |cos| over 6π gives six cells,
            // with peaks of 1 at depth 0, 1/6, 2/6 and so on.
            float depth = Mathf.Clamp01((t - DiamondStart) / (1f - DiamondStart));
            return Mathf.Abs(Mathf.Cos(Mathf.PI * Diamonds * depth));
        }

        /// <summary>
        /// Weight of the diamond pattern along the axis: fades in just past
        /// <see cref="DiamondStart"/> and out again between 0.45 and 0.8.
        /// </summary>
        private static float DiamondFade(float t)
        {
            // Rises from 0 at t=0.05 to 1 at t=0.1, holds until 0.45 and reaches 0 at 0.8; for
            // example, t=0.625 gives 0.5.
            return Mathf.Clamp01((t - DiamondStart) / DiamondStart) * Mathf.Clamp01(1f - (t - 0.45f) / 0.35f);
        }

        private static Texture2D MakeConeTexture(bool core = false)
        {
            // Four texels across and 256 along; the rows follow uv.y, which runs from the nozzle
            // to the tip.
            var t = new Texture2D(4, 256, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[4 * 256];
            // Brightest at the nozzle and fading to the tip: white near the base, then cyan,
            // then blue.
            var white = core ? new Color(0.78f, 0.96f, 1f) : new Color(0.45f, 0.85f, 1f);
            var cyan = core ? new Color(0.45f, 0.86f, 1f) : new Color(0.12f, 0.6f, 1f);
            var blue = core ? new Color(0.22f, 0.68f, 1f) : new Color(0.06f, 0.38f, 0.95f);
            for (int v = 0; v < 256; v++)
            {
                float u = (v + 0.5f) / 256f;
                // Falls off toward the tip, with a short ramp from 70% at the nozzle to full by
                // DiamondStart.
                float b = Mathf.Pow(1f - u, core ? 0.7f : 0.45f) * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(u / DiamondStart));
                var c = u < 0.15f ? Color.Lerp(white, cyan, u / 0.15f) : Color.Lerp(cyan, blue, (u - 0.15f) / 0.85f);
                // The core carries the diamond shock cells as brighter bands.
                if (core)
                    b *= 1f + 0.35f * DiamondFade(u) * Mathf.Pow(Diamond(u), 6f);
                for (int k = 0; k < 4; k++)
                    px[v * 4 + k] = new Color(c.r * b, c.g * b, c.b * b, b);
            }
            t.SetPixels(px);
            // Builds the mipmaps and makes the texture no longer readable from scripts.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Eases the flame's level down from its last value, hides it when nearly out, and scales
        /// and tints it by level with a noise flicker.
        /// </summary>
        private void Drive(Flame f, float level, float t, float flicker)
        {
            // The level jumps up at once but falls by at most 8 per second, so going from full to
            // zero takes 0.125 s.
            f.level = Mathf.Max(level, f.level - Time.deltaTime * 8f);
            if (f.level < 0.02f)
            {
                if (f.go.activeSelf)
                    f.go.SetActive(false);
                return;
            }
            if (!f.go.activeSelf)
                f.go.SetActive(true);
            // Noise in the range −0.5 to 0.5; with flicker 0.12 the length varies by about ±6%.
            float flick = (Mathf.PerlinNoise(f.seed, t * 23f) - 0.5f);
            // Length runs from 45% to 100% of full with the level; for example, level 0.5 gives 5
            // × 0.725 = 3.625 for the main cone.
            float len = f.length * (0.45f + 0.55f * f.level) * (1f + flicker * flick);
            // Width runs from 70% to 100% of full.
            float wid = f.width * (0.7f + 0.3f * f.level);
            f.go.transform.localScale = new Vector3(wid, len, wid);
            float a = Mathf.Clamp01(0.45f + 0.55f * f.level) * (1f + 0.6f * flicker * flick);
            f.r.GetPropertyBlock(block);
            block.SetColor(tintId, new Color(0.9f, 0.9f, 0.9f, 0.9f) * a);
            f.r.SetPropertyBlock(block);
        }

        /// <summary>One plume: its object, renderer, port, size and current level.</summary>
        private class Flame
        {
            public GameObject go;
            public Renderer r;
            /// <summary>
            /// The port transform, used as the key for JetFlameDrive and as the flame's parent.
            /// </summary>
            public Transform jet;
            public float length, width, level, seed;
            /// <summary>Per-vertex shading on a dynamic mesh: the cone's surface.</summary>
            public Mesh mesh;
            public Vector3[] nrm;
            public Color[] col;
            /// <summary>
            /// The inner cone of the main flame; null for port flames.
            /// </summary>
            public Flame core;
            /// <summary>
            /// The rest shape and the swayed shape that ShadeCone writes back to the mesh.
            /// </summary>
            public Vector3[] rest, live;
            /// <summary>
            /// Each vertex's uv.y (position along the axis) and uv.x (position around the ring),
            /// copied by ShadeCone.
            /// </summary>
            public float[] along, round;
        }

        /// <summary>
        /// Destroying a flame object takes its core child with it. The cone meshes were created per
        /// instance and are destroyed one by one, while the shared static quad mesh and materials
        /// stay.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var grp in acs)
                foreach (var f in grp.Value)
                    if (f != null && f.go != null)
                        Destroy(f.go);
            if (main != null && main.go != null)
                Destroy(main.go);
            if (main != null && main.mesh != null)
                Destroy(main.mesh);
            if (main != null && main.core != null && main.core.mesh != null)
                Destroy(main.core.mesh);
            if (mainAudio != null)
                Destroy(mainAudio.gameObject);
            if (jetAudio != null)
                Destroy(jetAudio.gameObject);
        }

        private static bool Setup()
        {
            // Once the shared assets exist, all later instances reuse them.
            if (mat != null)
                return true;
            var shader = Shader.Find("KSP/Particles/Additive");
            if (shader == null)
                shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null)
            {
                Debug.LogWarning("[MM3Guidance] jet flames: no additive particle shader");
                return false;
            }
            // Each renderer's tint is set through the property block under this id.
            tintId = Shader.PropertyToID("_TintColor");
            tex = MakeTexture();
            quads = MakeQuads();
            // Queue 3100 draws in the transparent range; the core's 3101 draws after the outer
            // cone, so it shows through it.
            mat = new Material(shader) { mainTexture = tex, renderQueue = 3100 };
            mat.SetColor(tintId, new Color(0.5f, 0.5f, 0.5f, 0.5f));

            coneTex = MakeConeTexture();
            coneMat = new Material(shader) { mainTexture = coneTex, renderQueue = 3100 };
            coneMat.SetColor(tintId, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            coreTex = MakeConeTexture(true);
            coreMat = new Material(shader) { mainTexture = coreTex, renderQueue = 3101 };
            coreMat.SetColor(tintId, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return true;
        }

        private static Texture2D MakeTexture()
        {
            const int W = 64, H = 256;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[W * H];
            var white = new Color(0.82f, 0.92f, 1f);
            var cyan = new Color(0.12f, 0.42f, 1f);
            var blue = new Color(0.05f, 0.18f, 0.85f);
            for (int v = 0; v < H; v++)
            {
                float u = (v + 0.5f) / H;
                // Half-width of the flame across the texture: it narrows toward the tip and starts
                // at 65% at the nozzle.
                float half = 0.5f * Mathf.Pow(1f - u, 0.6f) * Mathf.Lerp(0.65f, 1f, Mathf.Clamp01(u / 0.08f));
                float brightV = Mathf.Pow(1f - u, 0.9f);
                for (int h = 0; h < W; h++)
                {
                    float x = (h + 0.5f) / W;
                    // Distance from the centre line in half-widths; a vanishing half-width gives
                    // 2, which makes alpha zero.
                    float across = half > 0.0001f ? Mathf.Abs(x - 0.5f) / half : 2f;
                    float a = Mathf.Pow(Mathf.Clamp01(1f - across), 1.5f) * brightV;
                    // White centre band that fades out by u=0.75, where 1.2−1.6u reaches 0.
                    float core = Mathf.Pow(Mathf.Clamp01(1f - across), 3f) * Mathf.Clamp01(1.2f - 1.6f * u);
                    Color c = Color.Lerp(Color.Lerp(blue, cyan, brightV), white, core);
                    px[v * W + h] = new Color(c.r * a, c.g * a, c.b * a, a);
                }
            }
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        private static Mesh MakeQuads()
        {
            var v = new List<Vector3>();
            var u = new List<Vector2>();
            var idx = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                // Three vertical quads set 60° apart around Y, each one unit wide and tall, with
                // their base at the port.
                float a = i * Mathf.PI / 3f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.5f;
                int s = v.Count;
                v.Add(-dir); v.Add(dir); v.Add(dir + Vector3.up); v.Add(-dir + Vector3.up);
                u.Add(new Vector2(0f, 0f)); u.Add(new Vector2(1f, 0f));
                u.Add(new Vector2(1f, 1f)); u.Add(new Vector2(0f, 1f));
                idx.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
                // Each quad is added with both windings so it is visible from either side.
                idx.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            var mesh = new Mesh();
            mesh.name = "mm3_jetflame";
            mesh.SetVertices(v);
            mesh.SetUVs(0, u);
            mesh.SetTriangles(idx, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
