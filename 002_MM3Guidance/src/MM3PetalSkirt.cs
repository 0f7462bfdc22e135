/*
 * Petals are found by name, swung open on hinges about the base, then drifted outward and tumbled
 * once the part's decoupler has fired. OnStart collects each petal's rest pose, hinge axis and
 * randomised lag, drift and spin, all in parallel lists indexed alike. When jettisonNode is set,
 * FixedUpdate waits for the separation decoupler, then fires the jettison decoupler after
 * jettisonDelay; otherwise it does nothing. Update watches the jettison decoupler and runs the
 * animation from Time.time.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace MM3Guidance {
	// Petals around the base that swing open and are thrown clear once the decoupler has fired.
	public class MM3PetalSkirt : PartModule {
		[KSPField] public string petalPrefix = "petal";
		[KSPField] public int petalCount = 4;
		[KSPField] public float openAngle = 105f;           // degrees
		[KSPField] public float openTime = 1.4f;
		[KSPField] public float delay = 0.1f;               // start delay
		/// <summary>
		/// Persisted so a reloaded part is posed open by OnStart instead of replaying the
		/// animation.
		/// </summary>
		[KSPField(isPersistant = true)] public bool opened;
		[KSPField] public string jettisonNode = "";
		[KSPField] public float jettisonDelay = 1f;         // seconds from separation to jettison

		private readonly List<Transform> petals = new List<Transform>();
		private readonly List<Quaternion> rest = new List<Quaternion>();
		private readonly List<Vector3> axes = new List<Vector3>();
		private readonly List<float> lag = new List<float>();
		private readonly List<Vector3> restPos = new List<Vector3>();
		private readonly List<Vector3> outward = new List<Vector3>();
		private readonly List<Vector3> tumbleAxis = new List<Vector3>();
		private readonly List<float> tumble = new List<float>();
		private readonly List<float> speed = new List<float>();
		[KSPField] public float driftSpeed = 3.5f;       // m/s
		[KSPField] public float tumbleRate = 70f;        // deg/s max, signed per petal
		private ModuleDecouple decoupler;
		private ModuleDecouple separation;
		private double separatedAt = -1;
		private float openedAt = -1f;

		public override void OnStart(StartState state) {
			decoupler = part.FindModuleImplementing<ModuleDecouple>();
			if (!string.IsNullOrEmpty(jettisonNode)) {
				foreach (var d in part.FindModulesImplementing<ModuleDecouple>()) {
					// The decoupler whose explosive node matches jettisonNode throws the petals;
					// any other one is taken as separation, the last seen winning.
					if (d.explosiveNodeID == jettisonNode) {
						decoupler = d;
					} else {
						separation = d;
					}
				}
			}
			for (int i = 0; i < petalCount; i++) {
				Transform t = part.FindModelTransform(petalPrefix + i);
				// Missing petals are skipped, so list indices follow the found petals, not the
				// numbers in their names.
				if (t == null) {
					continue;
				}
				petals.Add(t);
				rest.Add(t.localRotation);
				Vector3 radial = new Vector3(t.localPosition.x, 0, t.localPosition.z);
				// A petal sitting on the centre axis has no horizontal offset to normalise, so it
				// falls back to Vector3.right.
				radial = radial.sqrMagnitude > 1e-6f ? radial.normalized : Vector3.right;
				// hinge axis around the base (local Y is up)
				axes.Add(Vector3.Cross(Vector3.up, radial));
				// Staggers the petals: petal 2 waits 0.1 s plus up to 0.08 s more.
				lag.Add(0.05f * i + UnityEngine.Random.Range(0f, 0.08f));
				restPos.Add(t.localPosition);
				outward.Add((radial + Vector3.down * UnityEngine.Random.Range(0.1f, 0.35f)).normalized);
				speed.Add(driftSpeed * UnityEngine.Random.Range(0.8f, 1.2f));
				tumbleAxis.Add((axes[axes.Count - 1] + UnityEngine.Random.insideUnitSphere * 0.6f).normalized);
				tumble.Add(tumbleRate * UnityEngine.Random.Range(0.6f, 1.3f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f));
			}
			if (opened) {
				Pose(1f);
			}
		}

		private void Pose(float f) {
			for (int i = 0; i < petals.Count; i++) {
				// ease-out on open
				float e = Mathf.Clamp01(f);
				// Ease-out: at f = 0.5 the petal has turned 0.75 of openAngle.
				e = 1f - (1f - e) * (1f - e);
				petals[i].localRotation = Quaternion.AngleAxis(openAngle * e, axes[i]) * rest[i];
			}
		}

		private void FixedUpdate() {
			if (!HighLogic.LoadedSceneIsFlight || separation == null || decoupler == null || decoupler.isDecoupled) {
				return;
			}
			if (!separation.isDecoupled) {
				return;
			}
			if (separatedAt < 0) {
				separatedAt = Planetarium.GetUniversalTime();
			}
			// Universal time is used, so the delay follows game time and time warp.
			if (Planetarium.GetUniversalTime() - separatedAt >= jettisonDelay) {
				decoupler.Decouple();
			}
		}

		private void Update() {
			if (!HighLogic.LoadedSceneIsFlight || petals.Count == 0) {
				return;
			}
			// open once the decoupler has fired
			if (!opened && decoupler != null && decoupler.isDecoupled) {
				opened = true;
				openedAt = Time.time;
			}
			if (openedAt < 0) {
				return;
			}
			// each petal swings open, then drifts outward and down while tumbling
			for (int i = 0; i < petals.Count; i++) {
				// Before delay plus lag has passed, t is negative and f clamps to 0, holding the
				// rest pose.
				float t = Time.time - openedAt - delay - lag[i];
				float f = Mathf.Clamp01(t / Mathf.Max(0.05f, openTime));
				float e = f;
				e = 1f - (1f - e) * (1f - e);
				Quaternion pose = Quaternion.AngleAxis(openAngle * e, axes[i]) * rest[i];
				// Drift and tumble begin halfway through the opening, for example 0.7 s in with
				// openTime 1.4.
				float g = Mathf.Max(0f, t - 0.5f * openTime);
				petals[i].localRotation = Quaternion.AngleAxis(tumble[i] * g, tumbleAxis[i]) * pose;
				petals[i].localPosition = restPos[i] + outward[i] * (speed[i] * g);
			}
			// After 120 s the petals stay where they are, and opened stays true, so the animation
			// never restarts.
			if (Time.time - openedAt > 120f) {
				openedAt = -1; // animation plays once only
			}
		}
	}
}
