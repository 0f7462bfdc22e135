/*
 * Tracks an arming sequence on each physics step and spawns a detonation through NukeDetonation
 * once a fuze condition is met. FixedUpdate measures height above the terrain, or above sea level
 * over an ocean. It latches apexReached and lowArmed as persistent flags, then predicts, while the
 * part is descending, whether this step's fall crosses the burst height or reaches the ground. A
 * hook on the part's destruction gives a backup detonation on impact, and Update refreshes the
 * status text and locks the fuze fields. NukeDetonation.Vaporizing is raised while this part dies
 * so that the destruction hook ignores it.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace MM3Nuke
{
	/// <summary>
	/// Nuclear warhead part.
	///
	/// The warhead stays safe until it has separated from the bus, has been above the arming apex
	/// and then falls through the lower arming altitude. The airburst fuze, contact with the ground
	/// or a manual command detonates it; an impact while armed sets off a backup detonation.
	/// </summary>
	public class MM3NukeWarhead : PartModule
	{
		/// <summary>have we been above the armed apex</summary>
		[KSPField(isPersistant = true)]
		public bool apexReached;

		/// <summary>fuze settings cannot be changed in flight, and the warhead needs a pre-arm before it arms</summary>
		[KSPField(isPersistant = true)]
		public bool fuzeLocked;

		/// <summary>pre-arm given, required while the fuze is locked</summary>
		[KSPField(isPersistant = true)]
		public bool preArmed;

		/// <summary>dropped below the lower arming altitude on the way down</summary>
		[KSPField(isPersistant = true)]
		public bool lowArmed;

		/// <summary>
		/// Not persisted; it stops Detonate from running twice and makes FixedUpdate and the
		/// destruction hook stand down once it has fired.
		/// </summary>
		private bool detonated;

		/// <summary>the backup detonation on impact only fires below this height above the ground</summary>
		private const double ImpactBackupHeight = 10000.0;

		public override void OnStart(PartModule.StartState state)
		{
			if(HighLogic.LoadedSceneIsFlight)
			{
				// The handler is removed again in OnDestroy, so a destroyed module is not called
				// back.
				this.part.OnJustAboutToBeDestroyed += this.OnAboutToBeDestroyed;
				// Builds the procedural textures and sounds on the first flight start, so they
				// exist before any detonation needs them.
				NukeAssets.Ensure();
			}
		}

		public void OnDestroy()
		{
			if(this.part != null)
				this.part.OnJustAboutToBeDestroyed -= this.OnAboutToBeDestroyed;
		}

		/// <summary>shown in the editor part info</summary>
		public override string GetInfo()
		{
            return "<b>Warhead:</b> W78 (yield selectable, 20 t to 1.2 Mt)\n"
				+ "<b>Fuze:</b> radar airburst, contact or manual\n"
				+ "<b>Arming:</b> after separation from the bus, on the way down below 10 km above the ground\n"
				+ "<color=#ffb347>Physically modelled blast wave, thermal radiation and mushroom cloud.</color>";
		}

		/// <summary>selected yield in kilotons</summary>
		private double YieldKt
		{
			get
			{
				double kt;
				// The invariant culture makes "0.02" parse the same under any locale. Unparsable
				// text falls back to 335, and the result is floored at 0.001 kt, so zero or
				// negative text never reaches Spawn.
				if(!double.TryParse(yieldSetting, NumberStyles.Float, CultureInfo.InvariantCulture, out kt))
					kt = 335.0; // W78
				return Math.Max(1.0e-3, kt);
			}
		}

		/// <summary>separated from the bus: the warhead is the only part left on its vessel</summary>
		private bool Separated
		{
			// Counts the parts on the vessel: the warhead counts as separated once it is alone.
			get { return this.vessel != null && this.vessel.parts.Count <= 1; }
		}

		private bool IsArmed
		{
			// With a locked fuze, a missing pre-arm blocks arming outright. Otherwise the apex
			// must have been reached, unless armAltitude is 0, which waives that step, and
			// lowArmed must be latched.
			get { return armSwitch && !detonated && Separated
				&& (fuzeLocked && !preArmed ? false // not until we've been told to wake up
					: (apexReached || armAltitude <= 0f)
					  && lowArmed); }
		}

		/// <summary>the part is about to burn up on reentry</summary>
		private bool BurnedUp
		{
			// A 97% margin on either the core or the skin temperature counts as burnt up.
			get { return this.part.temperature >= this.part.maxTemp * 0.97
				|| this.part.skinTemperature >= this.part.skinMaxTemp * 0.97; }
		}

		public void FixedUpdate()
		{
			// Packed or unloaded vessels are skipped because their parts are not physically
			// simulated.
			if(!HighLogic.LoadedSceneIsFlight || detonated || this.vessel == null
			   || !this.vessel.loaded || this.vessel.packed) return;
			CelestialBody body = this.vessel.mainBody;
			Vector3d worldPos = (Vector3d)this.part.transform.position;
			double lat = body.GetLatitude(worldPos), lon = body.GetLongitude(worldPos);
			double height = body.GetAltitude(worldPos) - GroundAltitude(body, lat, lon);

			// Latched once and persisted, so a later descent below armAltitude does not undo it.
			if(!apexReached && height >= armAltitude)
				apexReached = true;

			Vector3d up = (worldPos - body.position).normalized;
			Vector3d velocity = this.vessel.srf_velocity;
			// This is the radial part of the surface velocity. A threshold of -0.5 m/s separates
			// descent from hovering or climbing.
			double climb = Vector3d.Dot(velocity, up); // negative when it is coming down

			// Uses the same conditions as IsArmed apart from lowArmed itself. Once set, nothing in
			// this class clears it.
			if(!lowArmed && height <= armBelow && climb < -0.5 && armSwitch && Separated)
				if((!fuzeLocked || preArmed) && (apexReached || armAltitude <= 0f)) {
				lowArmed = true;
				Debug.Log(String.Format(CultureInfo.InvariantCulture,
					"[MM3Nuke] {0}: armed at {1:N0} m above the ground",
					this.vessel.vesselName, height));
			}

			// Manual mode leaves detonation to DetonateNow and the action group.
			if(!IsArmed || fuzeMode == "Manual")
				return;
			if(climb > -0.5)
				return; // the fuzes only act while descending

			// detonate in this frame if the fall during it crosses the burst height or reaches the ground
			double dt = TimeWarp.fixedDeltaTime, fall = -climb * dt;
			// If the warhead is already at or below burstHeight in airburst mode, this falls
			// through to the contact test. The contact test fires when 1.5 steps of fall would
			// bring the height within 2 m of the ground, projecting the point at most one step
			// ahead.
			if(fuzeMode == "Air" && height > burstHeight) {
				double toBurst = height - burstHeight;
				// Example: height 1540, burstHeight 1500, climb -3000 m/s, dt 0.02 s gives a fall
				// of 60 m. Since 1480 ≤ 1500, the burst point is projected 40/3000 s ahead along
				// the velocity.
				if(height - fall <= burstHeight)
					Detonate(worldPos + velocity * (toBurst / -climb), false);
			} else if(height - fall * 1.5 <= 2.0)
				Detonate(worldPos + velocity * (Math.Min(Math.Max(0.0, height) / -climb, dt)), false);
		}

		/// <summary>terrain altitude, sea level over water</summary>
		private static double GroundAltitude(CelestialBody body, double lat, double lon)
		{
			// Terrain below sea level is reported as negative. Over an ocean it is raised to 0, so
			// the height is taken from the water surface.
			double terrain = body.TerrainAltitude(lat, lon, true);
			if(body.ocean && terrain < 0.0)
				return 0.0;
			return terrain;
		}

		/// <summary>backup detonation when an armed warhead is destroyed by impact</summary>
		private void OnAboutToBeDestroyed()
		{
			// Vaporizing is raised while a detonation kills a part, so a part destroyed that way
			// never triggers its own backup burst.
			if(detonated || !HighLogic.LoadedSceneIsFlight || this.vessel == null || NukeDetonation.Vaporizing)
				return;
			if(!IsArmed || fuzeMode == "Manual")
				return;
			// An armed warhead destroyed below 15 m/s does not detonate.
			if(this.vessel.srfSpeed < 15.0)
				return;
			if(!this.vessel.loaded || this.vessel.packed)
				return;

			CelestialBody body = this.vessel.mainBody;
			Vector3d worldPos = (Vector3d)this.part.transform.position;
			// Parts destroyed more than 10 km above the ground do not detonate.
			if(body.GetAltitude(worldPos) - GroundAltitude(body, body.GetLatitude(worldPos), body.GetLongitude(worldPos)) > ImpactBackupHeight)
				return;
			if(BurnedUp) {
				ScreenMessages.PostScreenMessage("Mk12A burnt up on reentry – no detonation", 6f, ScreenMessageStyle.UPPER_CENTER);
				return;
			}
			// Passes true because the part is already being destroyed, so Detonate must not call
			// Die again.
			Detonate((Vector3d)this.part.transform.position, true);
		}

		private void Detonate(Vector3d worldPos, bool partAlreadyDying)
		{
			if(detonated)
				return;
			// Set before spawning, so a re-entry through the destruction hook during Die returns
			// early.
			detonated = true;

			// Copies the configuration fields into the settings handed to the effect; cameraShake
			// is mapped to shake.
			NukeSettings settings = new NukeSettings {
				cloudLifetime = cloudLifetime,
				particleQuality = particleQuality,
				physicsEffects = physicsEffects,
				destroyBuildings = destroyBuildings,
				destroyUnloadedVessels = destroyUnloadedVessels,
				groundFires = groundFires,
				soundVolume = soundVolume,
				flashStrength = flashStrength,
				lightIntensity = lightIntensity,
				humidity = humidity,
				windSpeed = windSpeed,
				cloudSpeed = cloudSpeed,
				shockStrength = shockStrength,
				tintScale = tintScale,
				blastResistance = blastResistance,
				shake = cameraShake,
				cinematicCamera = cinematicCamera,
				smokeTrails = smokeTrails
			};
			// The cinematic camera is only used when this warhead's vessel is the active one.
			bool cinematic = cinematicCamera && FlightGlobals.ActiveVessel == this.vessel;
			// A failure while spawning is logged, so the part is still removed below and stays
			// marked as detonated.
			try {
				NukeDetonation.Spawn(this.vessel.mainBody, worldPos, YieldKt, settings, cinematic);
			} catch(Exception e) {
				Debug.LogException(e);
			}

			if(!partAlreadyDying) {
				// try/finally resets the flag even if Die throws, so later impacts are not
				// silently ignored.
				NukeDetonation.Vaporizing = true;
				try {
					this.part.Die();
				} finally {
					NukeDetonation.Vaporizing = false;
				}
			}
		}

		public void Update()
		{
			if(!HighLogic.LoadedSceneIsFlight)
				return;
			// Locks only the flight controls for fuze mode and burst height; the editor is
			// unaffected.
			SetLocked(this.Fields["fuzeMode"], fuzeLocked);
			SetLocked(this.Fields["burstHeight"], fuzeLocked);

			// The checks follow the arming conditions in order, so the status names the first
			// condition that is still unmet.
			if(detonated)
				status = "Detonated";
			else if(!armSwitch)
				status = "Safe";
			else if(!Separated)
				status = "Awaiting separation";
			else if(fuzeLocked && !preArmed)
				status = "Safe (no pre-arm)";
			else if(!apexReached && armAltitude > 0f)
				status = String.Format("Awaiting {0:N0} m altitude", armAltitude);
			else if(!lowArmed)
				status = String.Format("Safe until {0:N0} m above ground", armBelow);
			else if(fuzeMode == "Manual")
				status = "ARMED (manual)";
			else
				status = "ARMED";

			if(fuzeLocked)
				status += fuzeMode == "Air" ? String.Format(" · airburst {0:N0} m (locked)", burstHeight) : " · fuze locked";

			// Expires a pending confirmation 5 s after the first press and restores the button
			// label.
			if(confirmUntil > 0f && Time.time > confirmUntil) {
				confirmUntil = -1f;
				this.Events["DetonateNow"].guiName = "Detonate now";
			}
		}

		private static void SetLocked(BaseField field, bool locked)
		{
			if(field == null)
				return;
			if(field.uiControlFlight != null)
				field.uiControlFlight.controlEnabled = !locked;
		}

		[KSPEvent(guiActive = true, guiActiveUnfocused = true, unfocusedRange = 100f, guiName = "Detonate now")]
		public void DetonateNow()
		{
			if(!armSwitch) {
				ScreenMessages.PostScreenMessage("Warhead is safed", 3f, ScreenMessageStyle.UPPER_CENTER);
				return;
			}
			// This is a two-press confirmation. The first press opens a 5 s window, and a second
			// press within it detonates because confirmUntil is still non-negative.
			if(confirmUntil < 0f) {
				confirmUntil = Time.time + 5f;
				this.Events["DetonateNow"].guiName = "<color=#ff6040>CONFIRM: detonate</color>";
				return;
			}
			Detonate((Vector3d)this.part.transform.position, false);
		}

		[KSPAction("Detonate")]
		public void DetonateAction(KSPActionParam param)
		{
			// The action group skips the confirmation and the arming state and needs only the
			// safety switch.
			if(armSwitch && !detonated)
				Detonate(this.part.transform.position, false);
		}

		[KSPAction("Toggle safety")]
		public void ToggleArmAction(KSPActionParam param) { armSwitch = !armSwitch; }

		/// <summary>
		/// The option strings are the kiloton values that YieldKt parses.
		/// </summary>
		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Yield")]
		[UI_ChooseOption(scene = UI_Scene.All,
			options = new string[] { "0.02", "1", "15", "50", "100", "170", "335", "475", "1200" },
			display = new string[] { "20 t", "1 kt", "15 kt (Hiroshima)", "50 kt", "100 kt", "170 kt (W62)", "335 kt (W78)", "475 kt (W88)", "1.2 Mt (B83)" })]
		public string yieldSetting = "335";

		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Fuze")]
		[UI_ChooseOption(scene = UI_Scene.All,
			options = new string[] { "Air", "Contact", "Manual" },
			display = new string[] { "Airburst", "Contact", "Manual only" })]
		public string fuzeMode = "Air";

		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Burst height", guiUnits = " m", guiFormat = "F0")]
		[UI_FloatRange(scene = UI_Scene.All, minValue = 50f, maxValue = 5000f, stepIncrement = 50f)]
		public float burstHeight = 1500f;

		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Safety")]
		[UI_Toggle(scene = UI_Scene.All, enabledText = "Armed", disabledText = "Safe")]
		public bool armSwitch = true;

		/// <summary>
		/// A value of 0 waives the apex requirement. The field is editable only in the editor.
		/// </summary>
		[KSPField(isPersistant = true, guiActive = false, guiActiveEditor = true, guiName = "Arm above apex", guiUnits = " m", guiFormat = "F0")]
		[UI_FloatRange(scene = UI_Scene.All, minValue = 0f, maxValue = 70000f, stepIncrement = 1000f)]
		public float armAltitude = 10000f;

		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Cinematic camera")]
		[UI_Toggle(scene = UI_Scene.All, enabledText = "On", disabledText = "Off")]
		public bool cinematicCamera = true;

		/// <summary>
		/// Set only from the part configuration. It is also the height that the status text reports
		/// while waiting for lowArmed.
		/// </summary>
		[KSPField]
		public float armBelow = 10000f;

		[KSPField(guiActive = true, guiName = "Status")]
		public string status = "";

		/// <summary>
		/// These effect parameters come from the part configuration and are passed through
		/// NukeSettings unchanged.
		/// </summary>
		[KSPField]
		public float cloudLifetime = 1500f;

		[KSPField]
		public float particleQuality = 1f;

		[KSPField]
		public bool physicsEffects = true;

		[KSPField]
		public bool destroyBuildings = true;

		[KSPField]
		public bool destroyUnloadedVessels = true;

		[KSPField]
		public bool groundFires = true;

		[KSPField]
		public float soundVolume = 1f;

		[KSPField]
		public float flashStrength = 1f;

		[KSPField]
		public float lightIntensity = 1f;

		[KSPField]
		public float humidity = -1f;

		[KSPField]
		public float windSpeed = 1f;

		[KSPField]
		public float cloudSpeed = 1f;

		[KSPField]
		public float shockStrength = 1f;

		[KSPField]
		public float tintScale = 0.5f;

		[KSPField]
		public float blastResistance = 25f;

		[KSPField]
		public bool cameraShake = true;

		[KSPField]
		public bool smokeTrails = true;

		/// <summary>
		/// A value of -1 means no confirmation is pending; otherwise it holds the Time.time at
		/// which the pending confirmation lapses.
		/// </summary>
		private float confirmUntil = -1f;
	}
}
