using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MM3Guidance {
	// The launch tube is a scene placement carrying four markers: spawn (where the missile is seated), door, mask (a quad in the
	// tube mouth, given a depth-mask shader so terrain it covers stops drawing) and umbilical. This class finds the placement,
	// queues the missile's renderers before the mask, draws the mask, and seats the missile in the tube.

	public class SiloFacility {
		const string SpawnName = "mm3silo_spawn";
		const string DoorName = "mm3silo_door";
		const string MaskName = "mm3silo_mask";
		const string UmbilicalName = "mm3silo_umbilical";
		const float SearchRadius = 80f;      // around the vessel's CoM
		public readonly Transform root;      // the launcher root, whatever the spawn marker is parented under
		public readonly Transform spawn;
		public readonly Transform door;
		public readonly Transform umbilical;
		private readonly Transform mask;
		private bool maskTried;
		private bool maskOk;
		private bool seated;
		private bool clear;
		private int offRailsFrames;
		private int reseats;
		private int seatedFrame;
		private Part basePart;
		private int framesSeen;
		private const float TerrainRadius = 100f;
		private const int FoundFrames = 50;                // loaded frames before the first seating
		private const int VisibleQueue = 1990;             // opaque, drawn before the mask
		private const int MaskQueue = 1995;
		private const double ClearHeight = 45d;            // missile has cleared the tube, restore queues
		private const int SettleFrames = 25;               // off-rails frames before seating
		private const int TiltCheckFrames = 25;            // frames after seating before judging the tilt
		private const double InTubeHeight = 12d;
		private const float MaxTilt = 3f;                 // degrees of lean before seating again
		private const int MaxReseats = 5;
		private const float TubeTop = 1.2f;                       // lowest point over the pad at which the flames stop
		private const float FlameRadius = 1.45f;                  // inside the tube mouth
		const string HoldName = "MM3_silo_hold";
		private bool launching;
		private int renewLogs;
		private readonly HashSet<long> ignored = new HashSet<long>();
		private readonly HashSet<Renderer> queued = new HashSet<Renderer>();
		private readonly List<KeyValuePair<Material, int>> partQueues = new List<KeyValuePair<Material, int>>();
		private readonly List<FxTimer> flames = new List<FxTimer>();
		private readonly List<Rigidbody> held = new List<Rigidbody>();
		// terrain colliders seen this tick, last tick and ever: pairs are ignored again when a collider comes back into the scene
		private HashSet<int> terrainSeen = new HashSet<int>();
		private HashSet<int> terrainNow = new HashSet<int>();
		private readonly HashSet<int> terrainEver = new HashSet<int>();

		SiloFacility(Transform spawn) {
			this.spawn = spawn;
			// A spawn marker with no parent serves as its own root.
			root = (spawn.parent != null) ? spawn.parent : spawn;
			door = FindDeep(root, DoorName);
			mask = FindDeep(root, MaskName);
			umbilical = FindDeep(root, UmbilicalName);
			SetGuides(true);
			// Walks backwards because DestroyImmediate removes the child from the list at once.
			for (int i = root.childCount - 1; i >= 0; i--) {
				if (root.GetChild(i).name == HoldName) { UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject); }
			}
		}

		public bool Clear { get { return clear; } }

		// False once the placement has been destroyed or deactivated.
		public bool Valid {
			get { return spawn != null && root != null && spawn.gameObject.activeInHierarchy; }
		}

		// The spawn marker nearest the vessel's centre of mass, within the search radius, becomes this vessel's tube.
		public static SiloFacility Find(Vessel v) {
			Transform best = null;
			// Only markers strictly closer than 80 m count, measured from the marker's parent, not
			// the marker.
			double bestD = SearchRadius;
			foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) {
				if (t.name != SpawnName || t.parent == null) { continue; }
				double d = ((Vector3d)t.parent.position - v.CoMD).magnitude;
				if (d < bestD) { bestD = d; best = t; }
			}
			return (best == null) ? null : new SiloFacility(best);
		}

		public static Transform FindDeep(Transform t, string name) {
			if (t.name == name) { return t; }
			for (int i = 0; i < t.childCount; i++) {
				Transform f = FindDeep(t.GetChild(i), name);
				if (f != null) { return f; }
			}
			return null;
		}

		/// <summary>
		/// Signed distance along the tube axis; it is negative below the pad.
		/// </summary>
		double HeightOverPad(Vector3d p) { return Vector3d.Dot(p - (Vector3d)root.position, (Vector3d)root.up); }

		public void Tick(Vessel v, bool onPad, Action<string> log) {
			if (clear || root == null) {
				return;
			}
			if (!v.loaded || v.packed) {
				// The settle count restarts on every return to physics, and a vessel on the pad is
				// seated again.
				offRailsFrames = 0;
				DropHold();
				if (onPad) { seated = false; }
				return;
			}
			offRailsFrames++;
			SetupMask();
			IgnoreTerrain(v);
			foreach (Part ep in v.parts) {
				CollisionEnhancer ce = ep.GetComponent<CollisionEnhancer>();
				// Only raises framesToSkip, never lowers it: at least 5 every tick, at least 100
				// after seating.
				if (ce != null) { ce.framesToSkip = Math.Max(ce.framesToSkip, 5); }
			}
			if (maskOk) {
				DrawBeforeMask(v);
			}
			// The tilt is judged only after 25 frames have passed since seating, with at most 5
			// reseats in total.
			if (onPad && seated && basePart != null && reseats < MaxReseats && offRailsFrames - seatedFrame > TiltCheckFrames
				&& Vector3.Angle(basePart.transform.up, root.up) > MaxTilt) {
				// still leaning after seating: seat it again
				reseats++;
				seated = false;
				Debug.Log(string.Format(CultureInfo.InvariantCulture, "[MM3Guidance] launch facility: {0} leaning {1:F1} deg on the platform, touching {2}", basePart.partInfo != null ? basePart.partInfo.name : basePart.name, Vector3.Angle(basePart.transform.up, root.up), Touching(v)));
			}
			framesSeen++;
			// offRailsFrames resets when the vessel is packed, but framesSeen never resets. The
			// first seating needs 50 loaded frames in total and 25 in a row.
			if (onPad && !seated && offRailsFrames >= SettleFrames && framesSeen >= FoundFrames) {
				// seat on a calm physics frame: gravity easing is over and no part is kinematic
				if (Holding || PhysicsReady(v)) {
					Seat(v, log);
					// Runs a second time this tick, after the vessel has been moved.
					IgnoreTerrain(v);
					foreach (Part ep in v.parts) {
						CollisionEnhancer ce = ep.GetComponent<CollisionEnhancer>();
						if (ce != null) { ce.framesToSkip = Math.Max(ce.framesToSkip, 100); }
					}
				}
			}
			// The flames stop once the lowest collider estimate rises more than 1.2 m over the
			// pad.
			if (flames.Count > 0 && LowestOverPad(v) > TubeTop) { StopFlames(); }
			// Once clear is set, Tick returns at the top for good.
			if (!onPad && HeightOverPad(v.CoMD) > ClearHeight) { LeaveTube(); }
		}

		static bool PhysicsReady(Vessel v) {
			if (v.precalc != null && v.precalc.isEasingGravity) { return false; }
			foreach (Part p in v.parts) {
				if (p.Rigidbody == null || p.Rigidbody.isKinematic) { return false; }
			}
			return true;
		}

		public bool InTube(Vessel v) {
			return !clear && root != null && HeightOverPad(v.CoMD) < InTubeHeight;
		}

		float LowestOverPad(Vessel v) {
			Vector3 up = root.up;
			float lowest = float.MaxValue;
			foreach (Part p in v.parts) {
				foreach (Collider c in p.GetComponentsInChildren<Collider>()) {
					if (!c.enabled || c.isTrigger) { continue; }
					Bounds b = c.bounds;
					// Approximate low point: bounds centre minus half the half-diagonal. Extents
					// (1,2,2) give magnitude 3, so the point is 1.5 m below the centre.
					lowest = Math.Min(lowest, Vector3.Dot(b.center - root.position, up) - b.extents.magnitude * 0.5f);
				}
			}
			return lowest;
		}

		public void StartLaunchBlast() {
			try {
				// six flame sprays around the tube mouth, a light and muzzle smoke; each effect stops and destroys itself on a timer
				for (int i = 0; i < 6; i++) {
					// Six flames 60° apart, at radius 1.45 m and 0.9 m up.
					double ang = i * Math.PI / 3;
					Vector3 p = new Vector3((float)(FlameRadius * Math.Cos(ang)), 0.9f, (float)(FlameRadius * Math.Sin(ang)));
					var fx = Fx("fx_exhaustFlame_yellow", p, 1.6f, 1.5f, 1.4f, 8f, 4f);
					// Fx returns null when the effect resource isn't found, and the remaining
					// effects still play.
					if (fx != null) { flames.Add(fx); }
				}
				var lamp = Fx("fx_exhaustLight_yellow", new Vector3(0f, 2f, 0f), 1f, 1f, 1f, 8f, 2f);
				if (lamp != null) { flames.Add(lamp); }
				Fx("fx_smokeTrail_veryLarge", new Vector3(0f, 1f, 0f), 2.2f, 2.5f, 0.8f, 5f, 40f);
				for (int i = 0; i < 3; i++) {
					// Three smoke columns 120° apart, turned 0.5 rad, at radius 2.6 m.
					double ang = i * Math.PI * 2 / 3 + 0.5;
					Fx("fx_smokeTrail_large", new Vector3((float)(2.6 * Math.Cos(ang)), 0.8f, (float)(2.6 * Math.Sin(ang))), 2f, 2f, 0.5f, 3.5f, 35f);
				}
			} catch (Exception e) {
				Debug.LogWarning("[MM3Guidance] launch blast: " + e.Message);
			}
		}

		void StopFlames() {
			foreach (var fx in flames) {
				if (fx != null) { fx.StopIn(0.25f); }
			}
			flames.Clear();
		}

		// KSP emitters spray along their localVelocity axis - turn the first emitter's axis onto dir
		public static void AimEmitters(GameObject go, Vector3 dir) {
			foreach (KSPParticleEmitter em in go.GetComponentsInChildren<KSPParticleEmitter>(true)) {
				Vector3 lv = em.localVelocity;
				// An emitter with no velocity gives no direction. Only the first emitter that has
				// one turns the whole object.
				if (lv.sqrMagnitude < 0.0001f) { continue; }
				Vector3 world = em.transform.TransformDirection(lv.normalized);
				go.transform.rotation = Quaternion.FromToRotation(world, dir.normalized) * go.transform.rotation;
				return;
			}
		}

		FxTimer Fx(string name, Vector3 local, float sizeMul, float emitMul, float speedMul, float stopAfter, float destroyAfter) {
			var src = Resources.Load("Effects/" + name) as GameObject;
			if (src == null) { return null; }
			// The object's up starts pointing down the tube; AimEmitters then turns the spray to
			// root.up.
			var go = UnityEngine.Object.Instantiate(src, root.TransformPoint(local), Quaternion.FromToRotation(Vector3.up, -root.up));
			go.transform.parent = root;
			go.SetActive(true);
			AimEmitters(go, root.up);
			foreach (var em in go.GetComponentsInChildren<KSPParticleEmitter>(true)) {
				em.emit = true;
				em.minSize *= sizeMul; em.maxSize *= sizeMul;
				// The floors of 1 and 2 keep a small multiplier from switching emission off.
				em.minEmission = (int)Math.Max(1, em.minEmission * emitMul);
				em.maxEmission = (int)Math.Max(2, em.maxEmission * emitMul);
				em.localVelocity *= speedMul; em.rndVelocity *= speedMul;
			}
			foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) { ps.Play(); }
			foreach (var lt in go.GetComponentsInChildren<Light>(true)) { lt.enabled = true; lt.range *= 3f; lt.intensity *= 2f; }
			var t = go.AddComponent<FxTimer>();
			t.StopIn(stopAfter);
			// Destroyed after stop plus destroy time; a flame lasts 8 + 4 = 12 s.
			UnityEngine.Object.Destroy(go, destroyAfter + stopAfter);
			return t;
		}

		public void ReleaseForLaunch(Vessel v, Action<string> log) {
			// Set before anything else so a later Seat does not hold the missile again.
			launching = true;
			DropHold();
			int shoes = SetGuides(false);
			Debug.Log("[MM3Guidance] launch facility: hold released, " + shoes + " guide colliders off for the launch");
		}

		// Switches the launcher's guide colliders (col_shoe*, col_guide*) and returns how many there are.
		int SetGuides(bool on) {
			int n = 0;
			// Includes inactive colliders, so the count covers all of them.
			foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) {
				if (c.name.StartsWith("col_shoe", StringComparison.Ordinal) || c.name.StartsWith("col_guide", StringComparison.Ordinal)) { c.enabled = on; n++; }
			}
			return n;
		}

		bool Holding { get { return held.Count > 0; } }

		void Hold(Vessel v) {
		}

		void DropHold() {
			foreach (Rigidbody rb in held) {
				if (rb == null) { continue; }
				rb.isKinematic = false;
				rb.velocity = Vector3.zero;
				rb.angularVelocity = Vector3.zero;
			}
			held.Clear();
		}

		// Where the missile's lowest collider point sits over the spawn marker, along the tube axis. Readable mesh colliders are
		// scanned vertex by vertex, all others by the corners of their bounds; triggers are skipped.
		float Lowest(Vessel v, out Part lowestPart) {
			Vector3 up = root.up;
			float lowest = float.MaxValue;
			lowestPart = null;
			foreach (Part p in v.parts) {
				foreach (Collider c in p.GetComponentsInChildren<Collider>()) {
					if (!c.enabled || c.isTrigger) { continue; }
					MeshCollider mc = c as MeshCollider;
					if (mc != null && mc.sharedMesh != null && mc.sharedMesh.isReadable) {
						Vector3 localUp = c.transform.InverseTransformDirection(up);
						Vector3[] vs = mc.sharedMesh.vertices;
						float lowGap = float.MaxValue;
						int lowVertex = -1;
						for (int i = 0; i < vs.Length; i++) {
							// The vertex is scaled first, so the lowest vertex is chosen by its
							// scaled height. Its exact world height is then taken through
							// TransformPoint.
							float g = Vector3.Dot(Vector3.Scale(vs[i], c.transform.lossyScale), localUp);
							if (g < lowGap) { lowGap = g; lowVertex = i; }
						}
						if (lowVertex >= 0) {
							float l = Vector3.Dot(c.transform.TransformPoint(vs[lowVertex]) - spawn.position, up);
							if (l < lowest) { lowest = l; lowestPart = p; }
						}
					} else {
						Bounds b = c.bounds;
						for (int i = 0; i < 8; i++) {
							// Bits 0–2 of i pick each axis's sign, covering all 8 corners; i = 5
							// gives (+,-,+).
							float l = Vector3.Dot(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)) - spawn.position, up);
							if (l < lowest) { lowest = l; lowestPart = p; }
						}
					}
				}
			}
			return lowest;
		}

		// Turn the missile upright along the tube axis, move it so its lowest point rests on the spawn marker's plane and its base
		// part sits on the tube axis, then null its motion.
		void Seat(Vessel v, Action<string> log) {
			seated = true;
			seatedFrame = offRailsFrames;
			DropHold();
			Vector3 up = root.up;
			Part part;
			// With no usable collider, seated stays true and nothing moves.
			if (Lowest(v, out part) == float.MaxValue) { return; }
			basePart = part;
			// orient: the base part's original up axis along the tube
			Quaternion orgToVessel = v.rootPart.transform.rotation;
			// The base part's up axis as built, carried into the world by the root part's current
			// rotation. rollOff turns it onto the tube axis.
			Vector3 should = orgToVessel * (basePart.orgRot * Vector3.up);
			float tilt = Vector3.Angle(basePart.transform.up, up);
			Quaternion rollOff = Quaternion.FromToRotation(should, up);
			v.SetRotation(rollOff * orgToVessel, true);
			// Colliders must follow the rotation before the second Lowest reads their bounds.
			Physics.SyncTransforms();
			float low = Lowest(v, out part);
			Vector3 lateral = Vector3.ProjectOnPlane(basePart.transform.position - spawn.position, up);
			// Drops the lowest point onto the spawn plane and moves the base part onto the axis.
			// With low 2.0 and lateral 0.3, the vessel moves 2 m down and 0.3 m across.
			Vector3 off = -low * up - lateral;
			v.SetPosition((Vector3d)(v.rootPart.transform.position + off), true);
			Physics.SyncTransforms();
			if (off.magnitude > 0.05f || tilt > 0.5f) {
				log(string.Format(CultureInfo.InvariantCulture, "Missile seated on the launcher platform, {0:F1} m down the tube{1}.", off.magnitude, tilt > 0.5f ? string.Format(CultureInfo.InvariantCulture, ", set upright ({0:F1}° off)", tilt) : ""));
			}
			foreach (Part p in v.parts) {
				if (p.Rigidbody != null) {
					p.Rigidbody.velocity = Vector3.zero;
					p.Rigidbody.angularVelocity = Vector3.zero;
				}
			}
			// Keeps the jump from SetPosition from counting as g-force for 20 frames.
			v.IgnoreGForces(20);
			if (!launching) { Hold(v); }
			Debug.Log(string.Format(CultureInfo.InvariantCulture, "[MM3Guidance] launch facility: seated on {0}, {1} parts, axis {2:F2} deg off after seating, held by {3}", basePart.partInfo != null ? basePart.partInfo.name : basePart.name, v.parts.Count, Vector3.Angle(basePart.transform.up, up), "on the ring and guides"));
		}

		// Ignore collisions between the missile's colliders and the scenery colliders around the launcher, again for a collider
		// that comes back into the scene.
		void IgnoreTerrain(Vessel v) {
			Collider[] terrain = Physics.OverlapSphere(root.position, TerrainRadius, 32768); // layer 15
			List<Collider> ours = null;
			terrainNow.Clear();
			int renewed = 0;
			string where = null;
			foreach (Collider t in terrain) {
				// The launcher's own colliders are skipped, so the guides still touch the missile.
				if (t.transform.IsChildOf(root)) { continue; }
				// The missile's colliders are gathered only when some scenery collider is in
				// range.
				if (ours == null) {
					ours = new List<Collider>();
					foreach (Part q in v.parts) {
						foreach (Collider c in q.GetComponentsInChildren<Collider>()) { if (!c.isTrigger) { ours.Add(c); } }
					}
				}
				int tid = t.GetInstanceID();
				terrainNow.Add(tid);
				// A collider is back when it was absent last tick but seen before.
				bool back = !terrainSeen.Contains(tid) && terrainEver.Contains(tid);
				foreach (Collider c in ours) {
					// The scenery id goes in the high 32 bits and the missile collider id in the
					// low 32. The uint cast stops a negative id from sign-extending over the high
					// half.
					long key = ((long)tid << 32) ^ (uint)c.GetInstanceID();
					bool recorded = !ignored.Add(key);
					// Skipped only when the pair is recorded, not back, and still ignored by
					// physics.
					if (recorded && !back && Physics.GetIgnoreCollision(c, t)) { continue; } // pair already ignored
					Physics.IgnoreCollision(c, t, true);
					if (recorded) { renewed++; where = t.name; }
				}
				terrainEver.Add(tid);
			}
			// The sets are swapped rather than reallocated; terrainNow is cleared at the next
			// call.
			HashSet<int> last = terrainSeen;
			terrainSeen = terrainNow;
			terrainNow = last;
			if (renewed > 0 && renewLogs < 20) { // log the first few renewals
				renewLogs++;
				Debug.Log(string.Format(CultureInfo.InvariantCulture, "[MM3Guidance] launch facility: terrain {0} back in the scene, {1} collider pairs ignored again", where, renewed));
			}
		}

		private string Touching(Vessel v) {
			List<string> found = new List<string>();
			HashSet<Collider> seen = new HashSet<Collider>();
			foreach (Part p in v.parts) {
				foreach (Collider c in p.GetComponentsInChildren<Collider>()) {
					if (!c.enabled || c.isTrigger) { continue; }
					Bounds b = c.bounds;
					// The 5 cm padding catches near contacts. ComputePenetration then keeps only
					// real overlaps, and seen reports each collider once, stopping at six.
					foreach (Collider o in Physics.OverlapBox(b.center, b.extents + Vector3.one * 0.05f)) {
						if (o.isTrigger || seen.Contains(o)) { continue; }
						if (o.attachedRigidbody != null && o.attachedRigidbody.GetComponent<Part>() != null
							&& o.attachedRigidbody.GetComponent<Part>().vessel == v) { continue; }
						if (Physics.GetIgnoreCollision(c, o)) { continue; }
						Vector3 d;
						float dist;
						if (!Physics.ComputePenetration(c, c.transform.position, c.transform.rotation, o, o.transform.position, o.transform.rotation, out d, out dist)) { continue; }
						seen.Add(o);
						found.Add(string.Format(CultureInfo.InvariantCulture, "{0} (layer {1}{2}, {3:F2} m into {4}, {5:F1} m over the pad)", o.name, o.gameObject.layer,
							o.transform.IsChildOf(root) ? ", facility" : "", dist, p.partInfo != null ? p.partInfo.name : p.name, HeightOverPad(o.bounds.ClosestPoint(c.bounds.center))));
						if (found.Count >= 6) { return string.Join("; ", found.ToArray()); }
					}
				}
			}
			return found.Count > 0 ? string.Join("; ", found.ToArray()) : "nothing found";
		}

		// The mask quad's shader is swapped for "DepthMask" so it writes only depth, hiding terrain behind the tube mouth;
		// the launcher's own renderers are queued before it.
		void SetupMask() {
			if (maskTried) { return; }
			maskTried = true;
			Renderer r = (mask != null) ? mask.GetComponent<Renderer>() : null;
			Shader s = Shader.Find("DepthMask");
			if (r == null || s == null) {
				if (r != null) { r.enabled = false; }
				Debug.LogWarning("[MM3Guidance] launch facility: no depth mask (" + (r == null ? "mask object missing" : "DepthMask shader not found") + "), the terrain shows in the tube mouth");
				return;
			}
			foreach (Renderer d in root.GetComponentsInChildren<Renderer>(true)) {
				if (d == r) { continue; }
				foreach (Material m in d.materials) { m.renderQueue = VisibleQueue; }
			}
			r.material.shader = s;
			r.material.renderQueue = MaskQueue;
			maskOk = true;
		}

		// Each of the missile's opaque materials is queued before the mask once, its original queue kept for LeaveTube.
		void DrawBeforeMask(Vessel v) {
			foreach (Part p in v.parts) {
				foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true)) {
					if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) { continue; }
					// Recording a renderer twice would store 1990 as its original queue, so each
					// renderer is handled only once.
					if (!queued.Add(r)) { continue; }
					foreach (Material m in r.materials) {
						partQueues.Add(new KeyValuePair<Material, int>(m, m.renderQueue));
						// Every original queue is saved, but only queues up to 2500 are moved;
						// transparent materials keep their order.
						if (m.renderQueue <= 2500) { m.renderQueue = VisibleQueue; }
					}
				}
			}
		}

		// The missile has left the tube: drop the hold and restore the parts' render queues.
		void LeaveTube() {
			clear = true;
			DropHold();
			foreach (var kv in partQueues) {
				if (kv.Key != null) { kv.Key.renderQueue = kv.Value; }
			}
			partQueues.Clear();
			queued.Clear();
		}
	}
}
