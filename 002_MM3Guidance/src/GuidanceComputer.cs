/*
 * Flies one missile from the pad or a silo through three solid stages, a coast and shroud
 * jettison, then runs the post-boost bus. The bus aims, trims and releases each reentry vehicle in
 * turn, and afterwards each released vehicle is tracked to impact. FixedUpdate dispatches each
 * physics frame on the phase field. Each phase method steers through Steer, sets throttle through
 * SetThrottle and moves on with Enter, which stamps phaseUT for InPhase timing. FlyByWire, hooked
 * by AttachControl, turns the stored throttle, translation and attitude target into control
 * inputs. Launch starts a flight by filling the aim point, burn times, RV queue and target
 * assignment that every later phase reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// All flight state is per instance except rvCdA and Flights, which are static and shared by
    /// every flight in the scene.
    /// </summary>
    public class GuidanceComputer
    {
        // Role of a part, with the MM3RO- variants mapped to their MM3- names
        public static string Role(Part p)
        {
            // A null part, or one without partInfo, has no role, so IsRole never matches it for
            // any real role name.
            if (p == null || p.partInfo == null) return null;
            string n = p.partInfo.name;
            // Substring(6) drops the six characters of the prefix, so "MM3RO-Stage1" comes back as
            // "MM3-Stage1" and matches PartS1; any other name is returned unchanged.
            if (n.StartsWith("MM3RO-")) return "MM3-" + n.Substring(6);
            return n;
        }
        public static bool IsRole(Part p, string role) { return Role(p) == role; }

        /// <summary>
        /// Static drag area used by every prediction made through PredictNow. Launch overwrites it
        /// from the flight profile, so all flights share the value of the most recent launch.
        /// </summary>
        public static double rvCdA = 0.08;
        /// <summary>
        /// Launch adds each flight here once, checked with Contains; FlightOf walks the list from
        /// the newest entry backwards.
        /// </summary>
        public static readonly List<GuidanceComputer> Flights = new List<GuidanceComputer>();

        // Part names in the assembly
        public const string PartS1 = "MM3-Stage1";
        public const string PartS2 = "MM3-Stage2";
        public const string PartS3 = "MM3-Stage3";
        public const string PartIS12 = "MM3-Interstage12";
        public const string PartIS23 = "MM3-Interstage23";
        public const string PartRing = "MM3-SepRing";
        public const string PartShroud = "MM3-Shroud";
        public const string PartRV = "MM3-Mk12A";
        public const string PartSkirt = "MM3-Skirt12";

        /// <summary>
        /// PitchProgram holds the pitch command at zero until this many seconds after s1UT, and
        /// also while speed is under 15 m/s or height above terrain is under 80 m.
        /// </summary>
        private const double VerticalRise = 2;     // stay on the pad roughly this long

        // Aerodynamic limits, as dynamic pressure times angle of attack
        private const double QAlphaLimit = 160;   // kPa deg

        /// <summary>
        /// Gain on the gap between the programmed pitch pitchRef and the present prograde pitch; at
        /// 1.0 a 5° gap asks for 5° of correction, before the height blend and the ±20° clamp.
        /// </summary>
        private const double ThetaGain = 1.0;

        // Pitch trim to hit the programmed range
        private const double TrimGain = 0.05;
        /// <summary>
        /// With TrimGain 0.05, a predicted 100 km overshoot asks for −0.05 × 100 = −5° of trim. The
        /// request is capped at ±20° here and approached at 2.5°/s, so a full swing from −20° to
        /// +20° takes 16 s.
        /// </summary>
        private const double TrimLimit = 20;       // deg of pitch
        private const double TrimSlew = 2.5;        // deg per second

        /// <summary>
        /// Chosen once in the constructor from the body the vessel starts on; the private range,
        /// loss and drag properties further down only read its fields.
        /// </summary>
        public readonly FlightProfile prof;

        // Event times of the real flight, scaled by this vehicle's stage 1 burn
        private const double RealS1Burn = 62;
        /// <summary>
        /// Real-flight seconds are multiplied by TimeScale = t1Burn / RealS1Burn. With a 31 s stage
        /// 1 burn the scale is 0.5, so the skirt separation set at 78 s happens 39 s after launch.
        /// </summary>
        private const double RealPitchOver = 3;
        private const double RealRoll1 = 10;
        private const double RealRoll2 = 45;
        private const double RealSkirtSep = 78;

        private const double Roll1Angle = 45;     // deg
        private const double Roll2Angle = 90;     // deg
        private const double RollSlew = 12;       // deg per second

        /// <summary>
        /// Ascent shroud jettison needs dynamic pressure below this and altitude above
        /// ShroudAltFraction of the atmosphere depth. TrackReleased uses the same fraction as the
        /// height below which it stops physics warp for a descending RV.
        /// </summary>
        private const double ShroudQ = 0.08;      // kPa
        private const double ShroudAltFraction = 0.6;

        /// <summary>
        /// SepForward is both the forward velocity the solvers assume each RV gains on release
        /// (SepPushNow) and the push HoldRvAttitude spreads over SepBurn seconds once the spin
        /// motors fire. SpinRate is the spin about the nose that ramps up over that same window.
        /// </summary>
        public const double SepForward = 1;        // m/s of RV separation push
        public const double SpinRate = 13;        // rad/s, applied on the RV after separation
        public const double SepBurn = 1.0;       // s of RV separation motor firing
        /// <summary>
        /// Length of the backaway translation in BusBrake, counted from brakeT0, which restarts if
        /// the thrust direction has to be reversed.
        /// </summary>
        public const double BusBrakeTime = 5;    // s of backaway thrust after separation

        /// <summary>
        /// BusSeparation keeps the bus on prograde this long after the ring fires before it records
        /// the retro and hold directions.
        /// </summary>
        private const double SepBoostDelay = 0.4;

        // Retro burn on stage 3 right after separation
        private const double RetroDv = 3.0;       // m/s
        /// <summary>
        /// The stage 3 retro is simulated as RetroDv spread over RetroBurn: each physics frame adds
        /// RetroDv × dt / RetroBurn, so a 0.02 s step gives 0.075 m/s per frame over 40 frames.
        /// </summary>
        private const double RetroBurn = 0.8;     // s

        /// <summary>
        /// BusSepBurn waits at least SepCoast seconds and until the spent stage is SepGap metres
        /// away before planning; once 15 s have passed in the phase it goes on whatever the gap.
        /// </summary>
        private const double SepCoast = 4.0;
        private const double SepGap = 8.0;

        /// <summary>
        /// The vessel this flight steers; every Find by role searches only the parts still attached
        /// to it.
        /// </summary>
        public readonly Vessel vessel;
        /// <summary>
        /// Part carrying the post-boost engine and, when present, the bus thrusters, chaff
        /// dispensers and guidance module. Its vessel is compared with vessel to tell whether the
        /// bus is still attached.
        /// </summary>
        public Part busPart;
        public readonly uint vesselPid;
        private readonly CelestialBody body;
        /// <summary>
        /// Current state of the flight machine. Enter is the only method here that changes it, and
        /// FixedUpdate dispatches on it. Several checks compare phases with &gt;= and &lt;, so they
        /// depend on the order of the enum.
        /// </summary>
        public Phase phase = Phase.Idle;

        // Guidance outputs
        public TargetPoint[] targets;
        public Prediction prediction;
        /// <summary>
        /// Refreshed by RefreshBusPath no more than every PathInterval seconds, and cleared once no
        /// RV is attached any more.
        /// </summary>
        public List<Vector3d> busPath;   // planned trajectory, metres, for the map view
        private double lastPathUT = 0;
        private const double PathInterval = 0.25;
        /// <summary>
        /// First aim point, chosen in Launch as the nearest enabled target. Ascent range error,
        /// pitch planning and the azimuth plane all use it; each RV later aims at its own assigned
        /// target.
        /// </summary>
        public double aimLat, aimLon; // aim point
        public double aimRange;       // surface range to aim point
        /// <summary>
        /// Slewed by UpdateAzimuth at AzSlew degrees per second towards the heading that removes
        /// cross-plane velocity; starts at headingInit.
        /// </summary>
        public double headingCmd;     // commanded compass heading
        public double headingInit;
        /// <summary>
        /// Added to the pitch correction only in stage 3, and held at zero while the maximum-range
        /// profile is on.
        /// </summary>
        public double pitchTrim;      // accumulated pitch trim
        public double pitchCmd;       // last commanded pitch from vertical
        public double pitchRef;       // nominal pitch programme value
        /// <summary>
        /// All ascent range errors are measured as ground distance from this point, so a positive
        /// rangeError means the predicted impact lies farther than aimRange.
        /// </summary>
        public double launchLat, launchLon;
        public double lastAttitudeError;

        // Post-boost vehicle manoeuvres
        public Vector3d burnDv;
        private double launchUT;
        /// <summary>
        /// s1UT gates the vertical rise; upperUT marks stage 2 ignition so the skirt is not fired
        /// within the first 3 s of the upper stage.
        /// </summary>
        private double s1UT, upperUT;
        /// <summary>
        /// Set by Enter on every phase change; InPhase measures the time since.
        /// </summary>
        private double phaseUT;
        /// <summary>
        /// Timestamps of the last azimuth and trim updates; both methods clamp the step since then
        /// to 0–0.5 s.
        /// </summary>
        private double lastAzUT = 0;        // for azimuth slew
        private double lastTrimUT = 0;      // for pitch trim slew
        /// <summary>
        /// TrackReleased counts its calls here and refreshes each RV's full prediction only on
        /// every tenth call.
        /// </summary>
        private int trackFrame = 0;         // for infrequent prediction updates
        /// <summary>
        /// Time of the range error stored in prevErr, so Ascent can divide the change in error by
        /// the real elapsed time.
        /// </summary>
        private double prevErrUT = 0;       // timestamp of previous prediction

        // Terminal guidance state
        private bool cutNextFrame = false;    // thrust termination already committed for next frame
        /// <summary>
        /// Counts active FixedUpdate calls; predictions and the reach check are spread over frames
        /// with frame % n.
        /// </summary>
        private int frame = 0;

        /// <summary>
        /// Index into rvQueue of the RV being worked on. It only moves forward: in BusBrake after a
        /// release and in CurrentRV past destroyed parts.
        /// </summary>
        private int rvIndex = 0;
        /// <summary>
        /// RV parts in release order, built in Launch; entries go null when the part is destroyed.
        /// </summary>
        private List<Part> rvQueue;

        // Last solution, to use as the warm start for the next solve
        private V2 solveX;
        /// <summary>
        /// Time of the last miss evaluation in BusBurn, which re-evaluates only when more than 0.25
        /// s have passed. solveX, just above, is passed by reference into Solve as its starting
        /// point and receives the converged velocity change.
        /// </summary>
        private double lastSolveUT = double.MinValue;

        /// <summary>
        /// A released RV gets its reentry event the first time it is below this altitude and
        /// descending.
        /// </summary>
        private const double EntryInterface = 121920;                // m, 400,000 ft
        /// <summary>
        /// Residual miss under which the status reads on track and the burn event reports being on
        /// target.
        /// </summary>
        private const double OnTrackMiss = 500;                // m
        private const double FtPerM = 3.28084;
        private const double MPerNmi = 1852;

        /// <summary>
        /// One-shot flags so the pitch, Mach 1 and Mach 3 events are recorded once per launch;
        /// Launch clears them.
        /// </summary>
        private bool pitchLogged = false, mach1Logged = false, mach3Logged = false;
        /// <summary>
        /// Target per RV index, built by AssignTargets; while it is null, TargetForRV falls back to
        /// the target list.
        /// </summary>
        private TargetPoint[] rvTargets;

        /// <summary>
        /// WantImpactUT puts each further RV on a target this many seconds after the latest one
        /// already released onto it.
        /// </summary>
        private const double TimeOnTargetSpacing = 20; // s
        /// <summary>
        /// In SolveTimed the arrival-time error is multiplied by this before it joins the two miss
        /// components, so arriving 2 s late weighs as much as a 100 m miss.
        /// </summary>
        private const double TimeWeight = 50; // impact miss equivalent of 1 s of timing error
        /// <summary>
        /// BurnedOut writes off an ignited motor that has not reached 5% of its max thrust within
        /// this many seconds.
        /// </summary>
        private const double IgnitionTimeout = 4;

        /// <summary>
        /// TargetAngAccel = BaseAngAccel + AngAccelPerQ × q, with q capped at 60 kPa: 22 deg/s² at
        /// rest, 44 at 20 kPa, 88 at the cap.
        /// </summary>
        private const double BaseAngAccel = 22;
        private const double AngAccelPerQ = 1.1;
        /// <summary>
        /// Parameters of the SAS steering path in Steer. SteerSlew limits how fast the filtered
        /// target moves (deg/s); the two rate gates give hysteresis on body rate; MaxAttErr is the
        /// most the locked attitude may lead the nose; MaxTurnRate is the body rate at which that
        /// lead reaches its minimum.
        /// </summary>
        private const double SteerSlew = 6;
        private const double RateGateOn = 20;
        private const double RateGateOff = 6;
        private const double MaxAttErr = 8;
        private const double MaxTurnRate = 3;
        /// <summary>
        /// Rate-limited attitude target used by both Steer paths; a squared length under 0.5 means
        /// unset, and it is then seeded from the new command.
        /// </summary>
        private Vector3d steerSmoothed;
        /// <summary>
        /// True while the SAS path holds the current nose because body rate rose above RateGateOn;
        /// cleared once it falls below RateGateOff.
        /// </summary>
        private bool damping;
        /// <summary>
        /// Body rate in degrees per second, refreshed on every Steer call.
        /// </summary>
        public double rateDeg;
        public double rollCmd;
        public double rollAct;
        private bool rollLogged1;
        private bool rollLogged2;
        private double lastRollUT;

        /// <summary>
        /// Name of the warhead part module whose fields (fuzeMode, burstHeight, fuzeLocked,
        /// preArmed, armSwitch) this class reads and writes by name.
        /// </summary>
        private const string WarheadModule = "MM3NukeWarhead";
        /// <summary>
        /// Radar altitude below which the armed event is recorded for an RV already past reentry.
        /// </summary>
        private const double ArmHeight = 10000;
        /// <summary>
        /// PlanPitchFinal switches to the optimal-angle profile when the reach arc is more than
        /// this share of the longest arc the vehicle can fly.
        /// </summary>
        private const double EdgeFraction = 0.92;
        /// <summary>
        /// Set by PlanPitchFinal or CheckReachInFlight; while set, stage 3 pitch trim is held at
        /// zero. Stage 3 thrust termination still watches the range error in this mode.
        /// </summary>
        private bool maxRangeMode;
        /// <summary>
        /// Set in Launch so the fuzes are read and locked once, after the RV queue has been built.
        /// </summary>
        private bool fuzesPending;

        /// <summary>
        /// Seconds from the launch command to the door actuator. Together with DoorOpenTime and
        /// DoorToIgnition, ignition comes 5 + 2.4 + 1 = 8.4 s after the command, which is the time
        /// SiloDoorPhase waits for.
        /// </summary>
        public const double SiloCountdown = 5;
        private const double DoorOpenTime = 2.4;
        private const double DoorToIgnition = 1;
        /// <summary>
        /// Name of the scene transform FindSiloDoor looks for within 60 m of the vessel.
        /// </summary>
        private const string DoorName = "mm3silo_door";
        private Transform siloDoor;
        private bool doorOpenLogged;
        private bool umbilicalLogged;
        /// <summary>
        /// Launch facility found by SiloTick; when set, Launch takes the door and umbilical from it
        /// instead of searching the scene.
        /// </summary>
        private SiloFacility silo;
        /// <summary>
        /// SiloTick searches for a facility on every 25th call while on the pad, at most 40 times;
        /// siloSearches and siloFrame count these.
        /// </summary>
        private int siloSearches;
        private int siloFrame;

        /// <summary>
        /// CheckReachInFlight switches to maximum range only when the best arc is no more than 8%
        /// longer than the arc still to go.
        /// </summary>
        private const double ReachMargin = 1.08;
        /// <summary>
        /// The stage 2/3 interstage fired at stage 2 burnout; Ascent logs its separation once the
        /// part belongs to another vessel, then clears it.
        /// </summary>
        private Part is23Part;
        private bool skirtDone;
        /// <summary>
        /// Decoupled shroud whose ejection motor TickShroudMotor lights at shroudIgniteUT.
        /// </summary>
        private Part shroudMotor;
        private double shroudIgniteUT;
        private const double ShroudMotorDelay = 0.1;

        /// <summary>
        /// UpdateAzimuth yaws off the plane by xPlaneVel / (AzTau × lateral acceleration), capped
        /// at sin(MaxYaw), and moves headingCmd by at most AzSlew degrees per second.
        /// </summary>
        private const double AzTau = 8;
        private const double MaxYaw = 20;
        private const double AzSlew = 3;
        /// <summary>
        /// Flight time planned in Launch; TimeToGo falls back on it when no usable prediction
        /// exists.
        /// </summary>
        private double tofPlanned;
        /// <summary>
        /// Terrain height at the aim point, floored at zero, so PlaneDirection aims at the surface
        /// point rather than at sea level.
        /// </summary>
        private double aimAlt;
        /// <summary>
        /// Orbital velocity across the plane to the target, in m/s; UpdateAzimuth steers to remove
        /// it.
        /// </summary>
        public double xPlaneVel;
        /// <summary>
        /// Time to go used for the plane, from the prediction or the planned flight time.
        /// </summary>
        public double tGo;

        /// <summary>
        /// Stage 3 part remembered just before separation, so the retro push and flames can find
        /// the spent stage's new vessel.
        /// </summary>
        private Part stage3Part;
        /// <summary>
        /// retroDir points opposite the bus nose at the start of the retro; sepHold is the nose
        /// direction the bus holds during it.
        /// </summary>
        private Vector3d retroDir;
        private Vector3d sepHold;
        private double retroDelivered;
        private double retroTime;
        private bool retroLogged;

        /// <summary>
        /// Largest angle, in degrees, PsreGimbal turns any nozzle away from its rest direction.
        /// </summary>
        private const float PsreGimbalRange = 12f;
        private ModuleEngines gimbalEngine;
        /// <summary>
        /// Local rotations of the bus engine's thrust transforms at first use; they are put back
        /// whenever the bus gimbal is off.
        /// </summary>
        private Quaternion[] gimbalRest;
        private float gimbalNow;
        /// <summary>
        /// Largest nozzle angle seen while the bus engine burns; reset in BusTurn and reported at
        /// the end of the burn.
        /// </summary>
        private float gimbalMaxBurn;

        /// <summary>
        /// Share of the full bus propellant load held back from every delta-v budget for attitude
        /// control; 9% of capacity, not of what is left.
        /// </summary>
        private const double AcsReserveFraction = 0.09;
        /// <summary>
        /// After a burn, a miss above CoarseMiss starts another plan-turn-burn pass, at most
        /// MaxCoarsePasses times, and only while each pass cuts the baseline miss by at least 10%.
        /// </summary>
        private const double CoarseMiss = 5000;
        private const int MaxCoarsePasses = 3;
        private int coarsePass;
        private double burnDelivered;
        private double burnTime;
        /// <summary>
        /// Hysteresis on nose error in BusBurn: the engine goes off beyond 12° and back on under
        /// 4°, and each cut is counted in engineCuts.
        /// </summary>
        private const double BurnCutAngle = 12;
        private const double BurnRelightAngle = 4;
        private int engineCuts = 0;
        /// <summary>
        /// Most delta-v this burn may deliver, re-aims included: the allowance for this RV, or less
        /// when the solution needs less.
        /// </summary>
        private double burnAllow;
        private double lastReAim = 0;
        /// <summary>
        /// True when the solution needed more than the allowance; the burn then follows the best
        /// fixed-size direction rather than the Newton solution.
        /// </summary>
        private bool limitedBurn;
        /// <summary>
        /// ReAimBurn runs only on burns larger than 40 m/s, every 15 s of burn time, and not in the
        /// last 5 m/s.
        /// </summary>
        private const double ReAimAbove = 40;
        private const double ReAimInterval = 15;
        /// <summary>
        /// False while every warhead is still on the bus after the first correction; BusAlign then
        /// sends the bus to BusCruise instead of releasing.
        /// </summary>
        private bool deployStarted = false;

        /// <summary>
        /// DeployTimeNeeded = (RVs left − 1) × 100 + 60 + 160 s: with three RVs left that is 200 +
        /// 60 + 160 = 420 s before the atmosphere.
        /// </summary>
        private const double DeployTimePerRV = 100;
        private const double DeployTimeLast = 60;
        /// <summary>
        /// BusCruise recomputes its hold attitude at most every 5 s.
        /// </summary>
        private const double CruiseAimEvery = 5;
        private const bool LateRelease = true;
        /// <summary>
        /// The last RV is released once it is this many seconds from the atmosphere.
        /// </summary>
        private const double LateReleaseAt = 100;
        private const double FinalAimLead = 60;
        /// <summary>
        /// BusHold ends and the final aim begins under 160 s from the air. LateReleaseGuard,
        /// LateFinalBurnTime and LateFinalTurnReserve are the times to air under which alignment,
        /// further burns and turns are given up.
        /// </summary>
        private const double LateHoldLead = 160;
        private const double LateReleaseGuard = 25;
        private const double LateFinalBurnTime = 80;
        private const double LateFinalTurnReserve = 60;
        /// <summary>
        /// True from the end of BusHold until the last RV is off; it switches SepPushNow and
        /// AimLine from the held-RV case to the release case.
        /// </summary>
        private bool lateFinal;
        /// <summary>
        /// Set when the last RV is aligned and trimmed but still more than LateReleaseAt from the
        /// air; BusAlign then waits.
        /// </summary>
        private bool finalReady;
        /// <summary>
        /// Next Time.time at which the warp notice may be shown again, so it appears at most every
        /// 10 s.
        /// </summary>
        private float nextWarpNote;
        /// <summary>
        /// Attitude held in cruise and hold; a squared length under 0.5 means it is recomputed on
        /// the next frame.
        /// </summary>
        private Vector3d holdFixed;
        private double holdCheckUT;
        private int holdFixes;
        /// <summary>
        /// CheckHoldDrift compares the miss every 20 s during BusHold and sends the bus back to
        /// planning when it has grown by 3 km over the first reading, at most twice.
        /// </summary>
        private const double HoldCheckInterval = 20;
        private const double HoldFixMiss = 3000;
        private const int MaxHoldFixes = 2;
        /// <summary>
        /// Highest physics-warp index taken away during precision phases, given back later by
        /// LateReleaseWarpGuard.
        /// </summary>
        private int trimWarpIndex;

        /// <summary>
        /// Reference values for BrakeProgress: bus speed and RV opening speed along brakeDir when
        /// the backaway started.
        /// </summary>
        private double brakeStartSpeed;
        private double brakeStartRel;
        /// <summary>
        /// Time of the one-off check that the backaway pushes the right way, and whether it has
        /// been done.
        /// </summary>
        private double brakeSignCheckUT;
        private bool brakeSignChecked;
        /// <summary>
        /// Direction in which separation between bus and RV is measured during the backaway.
        /// </summary>
        private Vector3d brakeDir;
        /// <summary>
        /// Forward translation input that FlyByWire writes while non-zero; BusBrake sets it to
        /// brakeSign.
        /// </summary>
        private float translateZ;
        /// <summary>
        /// Throttle FlyByWire applies on every active frame, whether or not this vessel is the one
        /// the player controls.
        /// </summary>
        private float throttleCmd;
        private const float BrakeThrottle = 0.5f;

        /// <summary>
        /// Created by FlyByWire the first time a bus phase runs with the bus attached; when Ok it
        /// drives every bus thruster itself.
        /// </summary>
        private BusJets busJets;                 // bus thrusters, when the part has them
        /// <summary>
        /// Rate error in world axes handed to busJets as the turn demand.
        /// </summary>
        private Vector3 turnErrorWorld;
        /// <summary>
        /// Velocity still to deliver during BusTrim, handed to busJets.
        /// </summary>
        private Vector3 trimDemandWorld;
        /// <summary>
        /// Length of each full thruster pulse PulseJets emits, in seconds; inputs are accumulated
        /// until they add up to one pulse.
        /// </summary>
        private const float PulseLength = 0.08f;

        /// <summary>
        /// Direction AttitudeControl turns the nose onto, written by Steer whenever own attitude
        /// control is in use.
        /// </summary>
        private Vector3d attTarget;
        /// <summary>
        /// True when Steer chose own attitude control, so FlyByWire runs AttitudeControl instead of
        /// leaving it to SAS.
        /// </summary>
        private bool ownAttitude;
        /// <summary>
        /// Bus and ascent gain sets for AttitudeControl: maximum commanded rate (deg/s),
        /// proportional rate gain, braking acceleration that caps the rate so the turn can stop on
        /// target, and gain from rate error to control input.
        /// </summary>
        private const float BusMaxRate = 5f;
        /// <summary>
        /// BusTurn and BusAlign proceed after this many seconds even if the nose never settles.
        /// </summary>
        private const double TurnTimeout = 120;
        private const float BusRateGain = 0.6f;
        private const float BusBrakeAccel = 4f;
        private const float BusCtrlGain = 6f;
        /// <summary>
        /// BusAngleDeadband is the angle error ignored in the precise phases; the drift and rate
        /// tolerances are rate errors under which the bus jets get no turn demand.
        /// </summary>
        private const float BusAngleDeadband = 0.8f;
        private const float BusDriftTolerance = 0.25f;
        private const float BusRateTolerance = 0.15f;
        /// <summary>
        /// Smallest rate commanded towards the target outside the deadband on the bus, so small
        /// errors still close.
        /// </summary>
        private const float MinInwardRate = 0.03f;
        /// <summary>
        /// Cap on commanded rate while holding or cruising within 2° of the target, with a tighter
        /// rate tolerance.
        /// </summary>
        private const float HoldDriftRate = 0.1f;
        private const float HoldRateTolerance = 0.06f;
        /// <summary>
        /// Attitude error ignored while holding or cruising, so the coast does not burn thruster
        /// propellant on small errors.
        /// </summary>
        private const float CoastDeadband = 5f;
        /// <summary>
        /// Control inputs smaller than this are zeroed on the bus.
        /// </summary>
        private const float BusInputDeadband = 0.04f;
        private const float AscMaxRate = 4f;
        private const float AscRateGain = 1f;
        private const float AscBrakeAccel = 10f;
        private const float AscCtrlGain = 5f;
        /// <summary>
        /// AscentSlew limits how fast the ascent attitude target moves, in degrees per second.
        /// </summary>
        private const double AscentSlew = 4;
        private bool ascentGains;
        /// <summary>
        /// Last shaped control input, last raw input before sign correction, and last body rate;
        /// CheckAxisSigns compares them across frames.
        /// </summary>
        private Vector3 lastU;
        private Vector3 lastURaw;
        private Vector3 lastW;
        /// <summary>
        /// CheckAxisSigns ignores the first 2 s after any Fire call or staging event, when body
        /// rates are disturbed by the separation.
        /// </summary>
        private const double SignQuietAfterStaging = 2;

        /// <summary>
        /// Set on the first BusRelease frame once the release is recorded and the RV fired, so
        /// later frames only wait for it to come off.
        /// </summary>
        private bool releaseFired = false;
        /// <summary>
        /// Number of re-plans from BusAlign for the current RV, at most two.
        /// </summary>
        private int retrim;
        /// <summary>
        /// Fine-trim limits: aim for under 40 m, at most 3 trims per RV, at most 1.5 m/s each, stop
        /// once less than 0.004 m/s is left, and use at most half translation input.
        /// </summary>
        private const double FineGoal = 40;
        private const int MaxFineTrims = 3;
        private const double TrimMaxDv = 1.5;
        private const double TrimTimeout = 40;
        private const double TrimDone = 0.004;
        private const float TrimAuthority = 0.5f;
        private const double TrimAccel = 0.25;
        /// <summary>
        /// Trims made for the current RV; set to the maximum when no trim can gain anything.
        /// </summary>
        private int fineTrims;
        /// <summary>
        /// Direction held during trim and alignment; StartTrim turns it onto the trim direction for
        /// a full trim.
        /// </summary>
        private Vector3d holdCmd;
        /// <summary>
        /// Trim velocity planned, trim delivered so far, and the velocity seen on the previous
        /// frame.
        /// </summary>
        private Vector3d trimDv;
        private Vector3d trimDelivered;
        private Vector3d trimPrevVel;
        /// <summary>
        /// Per-window sums of commanded and delivered translation, used to learn translation signs
        /// during the first three 1 s windows.
        /// </summary>
        private Vector3d winCmd;
        private Vector3d winDv;
        private bool trimHavePrev;
        private double winStart;
        private int signWindows;
        private Vector3 transCmd;
        /// <summary>
        /// A trim must improve the miss by at least 8 m to be worth starting.
        /// </summary>
        private const double TrimMinGain = 8;
        /// <summary>
        /// BusPlan skips the burn when the miss is under 400 m and timing is within 2 s; after
        /// three fine trims BusAlign re-plans only above 150 m instead of 800 m.
        /// </summary>
        private const double NoBurnMiss = 400;
        private const double ShortBurnMiss = 150;
        /// <summary>
        /// Start of the current backaway, reset when its direction is reversed.
        /// </summary>
        private double brakeT0;

        /// <summary>
        /// Chaff is deployed round each RV this many seconds after its release.
        /// </summary>
        private const double ChaffDelay = 4;
        /// <summary>
        /// Path length between heavy chaff packets, scaled down on bodies smaller than the
        /// reference radius.
        /// </summary>
        private const double ChaffInterval = 27780;
        /// <summary>
        /// The bus vessel remembered at the first chaff deployment; BusChaff follows its descent
        /// from then on.
        /// </summary>
        private Vessel chaffBus;
        private double busChaffPath;
        private double busChaffPrevUT;
        private int busChaffPackets;
        private bool busChaffEnded;

        /// <summary>
        /// Nose-to-flight-path turn rate per degree of error, and its cap in degrees per second,
        /// used on released RVs outside dense air.
        /// </summary>
        private const float RvTurnGain = 1.5f;
        private const float RvMaxTurn = 15f;
        /// <summary>
        /// Above this dynamic pressure HoldRvAttitude only keeps the spin and leaves pointing to
        /// the air.
        /// </summary>
        private const double DenseAirKPa = 1;
        /// <summary>
        /// The spin motors fire this many seconds after release.
        /// </summary>
        public const double SpinDelay = 5;
        /// <summary>
        /// Unload distance KeepUnderPhysics gives separated vessels so they stay loaded.
        /// </summary>
        private const float PhysicsRange = 1e6f;
        private const double RailLead = 60;
        /// <summary>
        /// With this false, UpdateRailCoast keeps every RV off rails.
        /// </summary>
        private const bool UseRails = false;
        /// <summary>
        /// KeepBallistic treats a deviation above 2 m or 0.05 m/s from the propagated arc, shortly
        /// after a physics step change, as a jump to undo.
        /// </summary>
        private const double JumpPos = 2;
        private const double JumpVel = 0.05;

        /// <summary>
        /// Read-only views of the flight profile for the body.
        /// </summary>
        private double MinRange { get { return prof.minRange; } }
        private double AscentLossDv { get { return prof.ascentLossDv; } }
        private double BurnoutAlt { get { return prof.burnoutAlt; } }
        private double LoftBelowRange { get { return prof.loftBelowRange; } }
        private double DefaultRvMass { get { return prof.rvMassKg; } }
        private double EstBurnoutDownrange { get { return prof.estBurnoutDownrange; } }
        private double EstBurnoutPathLag { get { return prof.estBurnoutPathLag; } }
        private double EstReentryDrag { get { return prof.estReentryDrag; } }

        public CelestialBody Body { get { return body; } }

        /// <summary>
        /// Game universal time, read fresh on every use.
        /// </summary>
        private double UT { get { return Planetarium.GetUniversalTime(); } }
        /// <summary>
        /// Mission elapsed time; negative during a silo countdown, since launchUT then lies ahead.
        /// </summary>
        public double Met { get { return UT - launchUT; } }
        public double S1BurnTime { get { return t1Burn; } }
        /// <summary>
        /// Technical log, trimmed to the newest 400 lines by Log.
        /// </summary>
        public readonly List<string> log = new List<string>();

        // The flight in brief: a few dozen headline events, kept apart from the technical log
        public readonly List<FlightEvent> events = new List<FlightEvent>();
        /// <summary>
        /// One entry per released RV in release order; tracking, time-on-target spacing and kick
        /// measurement all read it.
        /// </summary>
        public readonly List<ReleasedRV> released = new List<ReleasedRV>();

        /// <summary>
        /// Defaults until Launch plans the flight: pitchFinal is the angle from vertical the
        /// programme reaches at burnout, vReq the speed at which it gets there.
        /// </summary>
        public double pitchFinal = 60;
        public double pitchMid = 33;
        public double vReq = 1500;
        /// <summary>
        /// Signed ascent range error in metres, NaN while there is no valid prediction.
        /// </summary>
        public double rangeError = double.NaN;
        public string warning = "";
        /// <summary>
        /// Latest predicted miss of the current RV in metres; NaN before any bus solve.
        /// </summary>
        public double lastSolveMiss = double.NaN;
        public readonly Telemetry telemetry = new Telemetry();
        /// <summary>
        /// Stage 1 burn time; Launch replaces the default with the measured value and TimeScale
        /// derives every event time from it.
        /// </summary>
        private double t1Burn = 25.4;
        private double tUpperBurn = 52.9;
        /// <summary>
        /// Previous range error, reset to NaN at stage 3 ignition so the first rate estimate is
        /// zero.
        /// </summary>
        private double prevErr = double.NaN;  // previous predicted range error, for the derivative term
        /// <summary>
        /// Time each engine part was first seen ignited, and which parts have shown real thrust,
        /// keyed by persistentId; BurnedOut uses both to tell a dead motor from one still lighting.
        /// </summary>
        private readonly Dictionary<uint, double> ignitionSeenUT = new Dictionary<uint, double>();
        private readonly HashSet<uint> thrustSeen = new HashSet<uint>();
        /// <summary>
        /// Suffix added to the burnout log line, such as the stage being lost or the motor failing
        /// to ignite.
        /// </summary>
        private string burnoutNote = "";
        /// <summary>
        /// Last gimbal limiter percentage set by ScheduleGimbals.
        /// </summary>
        public double gimbalLimit = 100;
        /// <summary>
        /// Burst height per RV persistentId, read at launch; a missing entry means zero, aiming at
        /// the ground.
        /// </summary>
        private readonly Dictionary<uint, double> rvBurst = new Dictionary<uint, double>();
        /// <summary>
        /// Last range error from a valid prediction; stage 3 termination compares it when the
        /// prediction turns invalid.
        /// </summary>
        private double lastValidRangeErr = double.NaN;
        /// <summary>
        /// Separation push along the RV nose and outward from the bus axis, averaged over earlier
        /// releases; NaN until the first measurement.
        /// </summary>
        private double kickNose = double.NaN;
        private double kickRadial = double.NaN;
        /// <summary>
        /// Miss with no burn at planning time, the baseline for the coarse-pass improvement test.
        /// </summary>
        private double planMiss = double.NaN;
        /// <summary>
        /// Engine on/off gate for the nose-error hysteresis in BusBurn.
        /// </summary>
        private bool engineGate = true;
        private Vector3d burnDir = Vector3d.zero;
        /// <summary>
        /// Smallest miss seen during the current burn, for the parked test.
        /// </summary>
        private double burnBestMiss = double.MaxValue;
        private double cruiseAimUT = -1e9;                  // last shaping of the cruise attitude
        /// <summary>
        /// Miss at the first drift check of a hold; NaN until taken.
        /// </summary>
        private double holdBaseMiss = double.NaN;
        /// <summary>
        /// Last time a precision phase was seen; warp is only given back 8 s after it.
        /// </summary>
        private double releaseSettleUT = -1e9;
        /// <summary>
        /// Sign of the backaway translation, reversed once if the first second shows no separation.
        /// </summary>
        private double brakeSign = 1;
        /// <summary>
        /// Per-axis state of PulseJets, indexed pitch, yaw, roll, X, Y, Z: accumulated input, pulse
        /// time left and pulse sign.
        /// </summary>
        private readonly float[] pulseAcc = new float[6];
        private readonly float[] pulseLeft = new float[6];
        private readonly float[] pulseSign = new float[6];
        /// <summary>
        /// Sign applied to each attitude axis output; Launch sets it from the profile and
        /// CheckAxisSigns may flip an unlocked axis once.
        /// </summary>
        private Vector3 axisSign = Vector3.one;
        /// <summary>
        /// Running correlation sums, normalisers and sample counts per attitude axis for
        /// CheckAxisSigns, and whether each axis is settled.
        /// </summary>
        private readonly float[] signCorr = new float[3];
        private readonly float[] signNorm = new float[3];
        private readonly int[] signSamples = new int[3];
        private readonly bool[] signLocked = new bool[3];
        /// <summary>
        /// Last time Fire ran or a separation was seen; CheckAxisSigns keeps quiet for 2 s after
        /// it.
        /// </summary>
        private double lastFireUT = -1e9;
        /// <summary>
        /// Timeout of the current trim: 40 s by default, 60 s for a full cross-axis trim.
        /// </summary>
        private double trimTimeout = TrimTimeout;
        /// <summary>
        /// Learnt sign per translation axis, applied to trim commands when the bus thrusters are
        /// not driven by busJets.
        /// </summary>
        private Vector3 transSign = Vector3.one;

        /// <summary>
        /// Only captures the vessel, bus, target list and body profile; no planning happens until
        /// Launch.
        /// </summary>
        public GuidanceComputer(Vessel v, Part bus, TargetPoint[] t)
        {
            vessel = v;
            busPart = bus;
            vesselPid = v.persistentId;
            body = v.mainBody;
            prof = FlightProfile.For(body);
            targets = t;
        }

        public bool Active
        {
            // In progress means started and neither finished nor aborted.
            get { return phase != Phase.Idle && phase != Phase.Done && phase != Phase.Aborted; }
        }

        public string BusStatus
        {
            // Status text for the bus phases, null outside them; the hold-to-release phases report
            // the last miss against OnTrackMiss.
            get
            {
                switch (phase)
                {
                    case Phase.BusSeparation:
                    case Phase.BusSepBurn:
                    case Phase.BusPlan:
                    case Phase.BusTurn:
                    case Phase.BusBurn:
                    case Phase.BusAlign:
                    case Phase.BusTrim:
                        return "PBV BURN PHASE";
                    case Phase.BusCruise:
                        return "PBV COAST - DEPLOYMENT AT " + Geo.FormatDistance(DeployRange).ToUpperInvariant() + " TO TARGET";
                    case Phase.BusHold:
                    case Phase.BusBrake:
                    case Phase.BusRelease:
                        if (double.IsNaN(lastSolveMiss)) return "PBV BURN COMPLETE";
                        if (lastSolveMiss < OnTrackMiss) return "ON TRACK TO TARGET";
                        return "PBV BURN COMPLETE, RESIDUAL " + Geo.FormatDistance(lastSolveMiss).ToUpperInvariant();
                    default:
                        return null;
                }
            }
        }

        public int RvCount
        {
            // Counts in order of preference: the queue built at launch, then the number of targets
            // while the vessel is not loaded, then RV parts on the vessel.
            get
            {
                if (rvQueue != null && rvQueue.Count > 0) return rvQueue.Count;
                if (vessel == null || !vessel.loaded) return targets.Length;
                return vessel.parts.Count(p => IsRole(p, PartRV));
            }
        }

        public bool RVsAttached
        {
            get
            {
                // True while at least one queued RV is still part of this vessel.
                if (rvQueue == null || vessel == null) return false;
                for (int i = 0; i < rvQueue.Count; i++)
                    if (rvQueue[i] != null && rvQueue[i].vessel == vessel) return true;
                return false;
            }
        }

        public static GuidanceComputer FlightOf(Vessel v)
        {
            // Finds the flight whose bus vessel or any released RV vessel is v, searching from the
            // newest flight.
            if (v == null) return null;
            for (int i = Flights.Count - 1; i >= 0; i--)
            {
                GuidanceComputer flight = Flights[i];
                if (flight.vessel == v) return flight;
                foreach (ReleasedRV r in flight.released)
                    if (r.Vessel == v) return flight;
            }
            return null;
        }

        public void Log(string msg)
        {
            // Mission time for the prefix: zero while launchUT is unset, negative during a silo
            // countdown, so 3 s before ignition reads "T-   3.0s".
            double met = launchUT > 0 ? UT - launchUT : 0;
            if (Math.Abs(met) < 0.05) met = 0; // no -0,0 s lines
            // {1,6:F1} pads the time to six characters, so 12.34 s gives "T+  12.3s  " before the
            // message.
            log.Add(string.Format(CultureInfo.InvariantCulture, "T{0}{1,6:F1}s  {2}", met < 0 ? "-" : "+", Math.Abs(met), msg));
            // Keeps only the newest 400 lines.
            if (log.Count > 400) log.RemoveAt(0);
            // The same line goes to the game log and, in the same order, to telemetry, which is
            // flushed after each line.
            Debug.Log("[MM3Guidance] " + msg);
            // Same events, same order, to the telemetry stream
            telemetry.Note(string.Format(CultureInfo.InvariantCulture, "T{0}{1:F1}s {2}", met < 0 ? "-" : "+", Math.Abs(met), msg));
            telemetry.Flush();
        }

        // A headline for the flight summary. Keep the list short.
        public void Event(string title, string detail = null)
        {
            // Same elapsed-time rule as Log; the list keeps the newest 60 events.
            double met = launchUT > 0 ? UT - launchUT : 0;
            events.Add(new FlightEvent { met = met, title = title, detail = detail });
            if (events.Count > 60) events.RemoveAt(0);
        }

        /// <summary>
        /// Metres to whole feet with thousands separators: 1000 m gives "3,281 ft".
        /// </summary>
        private static string Ft(double m) { return string.Format(CultureInfo.InvariantCulture, "{0:N0} ft", m * FtPerM); }

        // Short distances in feet, longer ones in nautical miles
        private static string Imperial(double m)
        {
            // Below one nautical mile (1852 m) the text is in feet; 5556 m becomes "3.0 nautical
            // miles".
            return m < MPerNmi ? Ft(m) : (m / MPerNmi).ToString("N1", CultureInfo.InvariantCulture) + " nautical miles";
        }

        private string AltFt(Vessel v) { return Ft(v.altitude) + " alt"; }

        private string Where(Vessel v)
        {
            // Ground distance from the launch point, not from the target.
            double range = Geo.Distance(Body.Radius, launchLat, launchLon, v.latitude, v.longitude);
            return string.Format(CultureInfo.InvariantCulture,
                "{0:N0} nautical miles - {1}", range / MPerNmi, AltFt(v));
        }

        public List<TargetPoint> ActiveTargets()
        {
            return targets.Where(t => t.enabled).ToList();
        }

        // RV-n's aim point
        private TargetPoint TargetForRV(int i)
        {
            // An assigned target wins; otherwise the same-index target if enabled, else the first
            // enabled one, and null when none is enabled.
            if (rvTargets != null && i >= 0 && i < rvTargets.Length && rvTargets[i] != null)
                return rvTargets[i];
            // Fallback: first enabled target in the list
            if (i < targets.Length && targets[i].enabled) return targets[i];
            return targets.FirstOrDefault(t => t.enabled);
        }

        // Nearest aim point first, the warheads go down the flight path
        private void AssignTargets()
        {
            // Enabled targets sorted by ground distance from the launch point, so the release
            // order runs outward along the flight.
            List<TargetPoint> ordered = ActiveTargets()
                .OrderBy(t => Geo.Distance(Body.Radius, launchLat, launchLon, t.lat, t.lon)).ToList();
            // At least one slot even when no RV was found, sized by the launch queue when it has
            // entries.
            int count = Math.Max(1, rvQueue != null && rvQueue.Count > 0 ? rvQueue.Count : RvCount);
            rvTargets = new TargetPoint[count];
            // No enabled target leaves rvTargets null, so TargetForRV falls back to the target
            // list.
            if (ordered.Count == 0)
            {
                rvTargets = null;
                return;
            }
            // With more RVs than targets the extra RVs go to the farthest target: three RVs and
            // two targets give RV1 → nearest, RV2 and RV3 → second; three RVs and five targets use
            // the three nearest.
            for (int i = 0; i < count; i++)
            {
                if (ordered.Count == 1) rvTargets[i] = ordered[0];
                else if (ordered.Count == 2) rvTargets[i] = i == 0 ? ordered[0] : ordered[1];
                else rvTargets[i] = ordered[Math.Min(i, ordered.Count - 1)];
            }
            // Only logged when there is more than one RV.
            if (count > 1)
                Log("Warheads assigned down the flight path: "
                    + string.Join(", ", rvTargets.Select((t, i) => "RV" + (i + 1) + " → " + t.name).ToArray()) + ".");
        }

        // The UT the next warhead should come down at: a fixed gap behind the latest
        // warhead already released on the same target, NaN when there is none
        private double WantImpactUT(int i)
        {
            // Latest impact plus spacing over every released RV on the same target: impacts at
            // 1000 and 1030 give 1050. Released RVs without an impact time are ignored.
            var target = TargetForRV(i);
            double want = double.NaN;
            foreach (var r in released)
                if (r.target == target && !double.IsNaN(r.impactUT))
                    want = double.IsNaN(want) ? r.impactUT + TimeOnTargetSpacing : Math.Max(want, r.impactUT + TimeOnTargetSpacing);
            return want;
        }
        private Part Find(string name)
        {
            // First attached part with the role, null when none is left on this vessel.
            foreach (var p in vessel.parts) if (Role(p) == name) return p;
            return null;
        }

        private static ModuleEngines Engine(Part p)
        {
            // First engine module on the part, null for a null part.
            if (p == null) return null;
            return p.FindModuleImplementing<ModuleEngines>();
        }

        private static double Fuel(Part p, string res)
        {
            if (p == null || !p.Resources.Contains(res)) return 0;
            return p.Resources[res].amount;
        }

        // The first of the engine's own propellants that the part carries
        private static PartResource MotorPropellant(Part p)
        {
            // Follows the order of the engine's propellant list; null when the part has no engine
            // or carries none of its propellants.
            ModuleEngines e = Engine(p);
            if (e == null || e.propellants == null) return null;
            for (int i = 0; i < e.propellants.Count; i++)
            {
                string name = e.propellants[i].name;
                if (p.Resources.Contains(name)) return p.Resources[name];
            }
            return null;
        }
        private bool BurnedOut(Part p)
        {
            ModuleEngines e = Engine(p);
            // A missing engine counts as burned out at once, noting whether the stage itself is
            // gone; an engine not yet ignited never counts.
            if (e == null) { burnoutNote = p == null ? " (stage lost)" : ""; return true; }
            if (!e.EngineIgnited) return false;

            uint pid = p.persistentId;
            // The first ignited sighting is remembered by persistentId, so the light-up timeout
            // runs from real ignition.
            if (!ignitionSeenUT.ContainsKey(pid)) ignitionSeenUT[pid] = UT;
            // Thrust above 5% of max marks the motor as lit; only then is burnout judged on
            // propellant or flameout.
            if (e.finalThrust > 0.05f * e.maxThrust) thrustSeen.Add(pid);

            PartResource prop = MotorPropellant(p);
            // Empty means below the larger of 0.05 units or 0.05% of capacity: a 1000-unit tank
            // counts as empty under 0.5.
            bool empty = prop == null || prop.amount < Math.Max(0.05, 0.0005 * prop.maxAmount);

            if (thrustSeen.Contains(pid))
            {
                burnoutNote = "";
                // Burned out once empty, or flamed out with thrust under 2% of max.
                return empty || (e.flameout && e.finalThrust < 0.02f * e.maxThrust);
            }
            // Never produced thrust: give a few seconds for light-up, then write it off rather than waiting forever
            if (UT - ignitionSeenUT[pid] > IgnitionTimeout) { burnoutNote = " (failed to ignite)"; return true; }
            // Ignited but not yet lit and still within the timeout.
            return false;
        }

        private void Fire(params Part[] parts)
        {
            // lastFireUT is stamped even when nothing is left to fire, which pauses CheckAxisSigns
            // for the next 2 s.
            lastFireUT = UT;
            // Null entries are dropped, so callers may pass parts that no longer exist.
            var list = parts.Where(p => p != null).ToList();   // reentry vehicles may be gone already
            if (list.Count == 0) return;
            int next = KSP.UI.Screens.StageManager.CurrentStage - 1;
            // When every given part sits in the next stage, the staging stack is advanced;
            // force_activate then covers any part the staging did not fire or that sits in another
            // stage.
            if (list.All(p => p.inverseStage == next)) KSP.UI.Screens.StageManager.ActivateNextStage();
            foreach (var p in list) if (!HasFired(p)) p.force_activate();
        }

        private static bool HasFired(Part p)
        {
            // Decouplers count as fired once decoupled, engines once ignited, anything else once
            // out of the IDLE state.
            var d = p.FindModuleImplementing<ModuleDecouple>();
            if (d != null) return d.isDecoupled;
            var e = Engine(p);
            if (e != null) return e.EngineIgnited;
            return p.State != PartStates.IDLE;
        }

        // Time for the motor to empty at max thrust and vacuum Isp
        private static double BurnTime(Part p)
        {
            // t = propellant mass × vacuum Isp × 9.80665 / max thrust; tonnes and kilonewtons
            // cancel to seconds. 10 t at 250 s Isp and 100 kN burns about 245 s. Zero when the
            // part has no engine, no propellant or no thrust.
            ModuleEngines e = Engine(p);
            PartResource prop = MotorPropellant(p);
            if (e == null || prop == null || prop.info == null || e.maxThrust <= 0) return 0;
            double isp = e.atmosphereCurve.Evaluate(0f);
            return prop.maxAmount * prop.info.density * isp * 9.80665 / e.maxThrust;
        }

        private double RvMassKg()
        {
            // First attached RV, else the first released one, else the profile default; part mass
            // is in tonnes, hence × 1000.
            Part p = Find(PartRV);
            if (p == null && released.Count > 0) p = released[0].part;
            if (p == null) return DefaultRvMass;
            return (p.mass + p.GetResourceMass()) * 1000.0;
        }

        /// <summary>
        /// Unit radial vector from the body centre through the vessel's centre of mass.
        /// </summary>
        private Vector3d Up { get { return (vessel.CoMD - Body.position).normalized; } }

        private void LocalFrame(out Vector3d up, out Vector3d north, out Vector3d east)
        {
            Ballistics.SurfaceFrame(vessel, out up, out north, out east);
        }

        // Direction at heading (deg clockwise from north) and angle from vertical (deg)
        private Vector3d HeadingVector(double headingDeg, double fromVerticalDeg)
        {
            // Heading 90° with 0° from vertical gives straight up; with 90° from vertical it gives
            // due east in the local horizontal.
            Vector3d up, north, east;
            LocalFrame(out up, out north, out east);
            double h = headingDeg * Math.PI / 180.0;
            double fv = fromVerticalDeg * Math.PI / 180.0;
            Vector3d horiz = north * Math.Cos(h) + east * Math.Sin(h);
            return (up * Math.Cos(fv) + horiz * Math.Sin(fv)).normalized;
        }

        /// <summary>
        /// Floored at 0.05 so event times never collapse to zero when stage 1 has no measured burn.
        /// </summary>
        public double TimeScale { get { return Math.Max(0.05, t1Burn / RealS1Burn); } }
        private double EventTime(double realSeconds) { return realSeconds * TimeScale; }

        public void Steer(Vector3d nose)
        {
            // Two control paths. On the bus, or in ascent on profiles with own ascent control, SAS
            // is switched off and attTarget is stored for AttitudeControl in the fly-by-wire hook;
            // otherwise SAS holds a locked rotation built here. Bus phases are those from
            // BusSeparation up to, not including, Done in enum order.
            bool busPhase = phase >= Phase.BusSeparation && phase < Phase.Done;
            bool ascentControl = prof.ownAscentControl && (phase == Phase.Ascent1 || phase == Phase.Ascent2 || phase == Phase.Ascent3);
            if (busPhase || ascentControl)
            {
                // Own attitude control: SAS off
                if (vessel.ActionGroups[KSPActionGroup.SAS]) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
                nose = nose.normalized;
                if (ascentControl)
                {
                    // An unset smoothed target is seeded with the command so the filter starts
                    // without a jump.
                    if (steerSmoothed.sqrMagnitude < 0.5) steerSmoothed = nose;
                    // Ascent steering moves at most AscentSlew degrees per second; the floor keeps
                    // the step non-zero at a zero time step.
                    double limit = AscentSlew * Math.Max(0.001, TimeWarp.fixedDeltaTime);
                    double sep = Vector3d.Angle(steerSmoothed, nose);
                    steerSmoothed = sep <= limit || sep < 1e-6 ? nose : Slerp(steerSmoothed, nose, limit / sep);
                    attTarget = steerSmoothed;
                    // Gimbal limits are rescheduled every steering call, since thrust, mass and
                    // dynamic pressure keep changing.
                    ScheduleGimbals();
                }
                else
                {
                    attTarget = nose;
                }
                ascentGains = ascentControl;
                ownAttitude = true;
                rateDeg = vessel.angularVelocityD.magnitude * 180.0 / Math.PI;
                // The reported error is taken against the filtered target, not the raw command.
                lastAttitudeError = Vector3d.Angle(vessel.ReferenceTransform.up, attTarget);
                return;
            }
            // From here SAS does the flying; FlyByWire no longer runs AttitudeControl.
            ownAttitude = false;
            // SAS on, in stability assist, with a locked rotation
            if (!vessel.ActionGroups[KSPActionGroup.SAS]) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            if (vessel.Autopilot.Mode != VesselAutopilot.AutopilotMode.StabilityAssist) vessel.Autopilot.SetMode(VesselAutopilot.AutopilotMode.StabilityAssist);
            Transform rt = vessel.ReferenceTransform;

            nose = nose.normalized;
            rateDeg = vessel.angularVelocityD.magnitude * 180.0 / Math.PI;

            // Hysteresis on the rate: above the upper gate the command holds the current nose
            if (damping) { if (rateDeg < RateGateOff) damping = false; }
            else if (rateDeg > RateGateOn) damping = true;
            // While damping, the command is the current nose, so SAS only kills rate.
            if (damping) nose = rt.up;

            // Rate-limited filter to this attitude command
            if (steerSmoothed.sqrMagnitude < 0.5) steerSmoothed = nose;
            // Same rate-limited filter as the ascent path at SteerSlew degrees per second; a 0.02
            // s step moves at most 0.12°.
            double maxStep = SteerSlew * Math.Max(0.001, TimeWarp.fixedDeltaTime);
            double sepAngle = Vector3d.Angle(steerSmoothed, nose);
            steerSmoothed = sepAngle <= maxStep || sepAngle < 1e-6
                ? nose : Slerp(steerSmoothed, nose, maxStep / sepAngle);

            Vector3d nowDir = rt.up;
            lastAttitudeError = Vector3d.Angle(nowDir, steerSmoothed);

            // Lead the nose by at most this much, less as the rates grow
            double rateMargin = Math.Max(0.0,
                1.0 - rateDeg / MaxTurnRate);
            // The lead shrinks with body rate: rateMargin = 1 − rate/3, so at 1.5°/s the lead is 8
            // × 0.25 = 2°, and at 3°/s or more it bottoms out at 8 × 0.05 = 0.4°.
            double deadband = MaxAttErr * Math.Max(0.05, rateMargin * rateMargin);
            // SAS is handed a point at most deadband degrees from the current nose on the way to
            // the target, so it never sees a large step.
            Vector3 command = ((Vector3)(lastAttitudeError > deadband && lastAttitudeError > 1e-6
                ? Slerp(nowDir, steerSmoothed, deadband / lastAttitudeError)
                : steerSmoothed)).normalized;
            // The roll reference is the vessel's forward axis projected off the command, keeping
            // the present roll; the right axis is used when forward lies along the command.
            Vector3 roof = Vector3.ProjectOnPlane(rt.forward, command);
            if (roof.sqrMagnitude < 0.0001f) roof = Vector3.ProjectOnPlane(rt.right, command);
            vessel.Autopilot.SAS.LockRotation(Quaternion.LookRotation(roof.normalized, command));
            ScheduleGimbals();
        }

        private static double SignedRoll(Transform rt, Vector3d refRoof, Vector3d axis)
        {
            Vector3d roof = -(Vector3d)rt.forward;
            roof = Vector3d.Exclude(axis, roof);
            if (roof.sqrMagnitude < 1e-8) return 0;
            roof = roof.normalized;
            double angle = Vector3d.Angle(refRoof, roof);
            return Vector3d.Dot(Vector3d.Cross(refRoof, roof), axis) < 0 ? -angle : angle;
        }

        private void UpdateRollProgram()
        {
            double met = UT - launchUT;
            double target = 0;
            if (met >= EventTime(RealRoll2)) target = Roll2Angle;
            else if (met >= EventTime(RealRoll1)) target = Roll1Angle;
            if (target > 0 && !rollLogged1 && met >= EventTime(RealRoll1))
            {
                rollLogged1 = true;
                Log(string.Format(CultureInfo.InvariantCulture, "First roll manoeuvre, {0:F0}° about the long axis.", Roll1Angle));
                Event("First roll maneuver", string.Format(CultureInfo.InvariantCulture, "{0:F0} degrees on longitudinal axis", Roll1Angle));
            }
            if (target >= Roll2Angle && !rollLogged2)
            {
                rollLogged2 = true;
                Log(string.Format(CultureInfo.InvariantCulture, "Second roll manoeuvre, {0:F0}° about the long axis.", Roll2Angle));
                Event("Second roll maneuver", AltFt(vessel));
            }
            double dt = Math.Max(0, Math.Min(0.5, UT - lastRollUT));
            lastRollUT = UT;
            double step = RollSlew * dt;
            rollCmd += Math.Max(-step, Math.Min(step, target - rollCmd));
        }

        /// <summary>
        /// Angular acceleration the gimbal schedule aims for, rising with dynamic pressure up to 60
        /// kPa.
        /// </summary>
        public double TargetAngAccel { get { return BaseAngAccel + AngAccelPerQ * Math.Min(60, vessel.dynamicPressurekPa); } }

        // Gimbal limits scaled so each burning engine gives about the target angular acceleration
        private void ScheduleGimbals()
        {
            Vector3 moi = vessel.MOI;
            // The larger of the two transverse moments of inertia, tonne·m² to kg·m²; under 1
            // nothing is scheduled.
            double inertia = Math.Max(moi.x, moi.z) * 1000.0;
            if (inertia < 1) return;
            // Wanted torque = target angular acceleration in rad/s² × inertia.
            double wantTorque = TargetAngAccel * Math.PI / 180.0 * inertia;
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part part = vessel.parts[i];
                ModuleGimbal gimbal = part.FindModuleImplementing<ModuleGimbal>();
                if (gimbal == null) continue;
                ModuleEngines engine = part.FindModuleImplementing<ModuleEngines>();
                // Only ignited engines with thrust contribute.
                if (engine == null || !engine.EngineIgnited || engine.finalThrust <= 0.01f) continue;
                // Lever arm from the part's origin to the centre of mass, at least 0.3 m.
                double arm = Math.Max(0.3, ((Vector3d)part.transform.position - vessel.CoMD).magnitude);
                // Torque at full gimbal: thrust (kN × 1000) × sin(gimbal range) × arm.
                double fullTorque = engine.finalThrust * 1000.0 * Math.Sin(gimbal.gimbalRange * Math.PI / 180.0) * arm;
                if (fullTorque < 1) continue;
                // Limiter percentage = 100 × wanted / full, within 3–100: 10 kN·m wanted against
                // 40 kN·m available gives 25%. gimbalLimit ends up holding the value for the last
                // engine processed.
                gimbalLimit = Math.Max(3, Math.Min(100, 100 * wantTorque / fullTorque));
                gimbal.gimbalLimiter = (float)gimbalLimit;
            }
        }

        private double NoseError(Vector3d dir)
        {
            // Angle between the vessel's nose and the given direction, in degrees.
            return Vector3d.Angle(vessel.ReferenceTransform.up, dir);
        }

        private void SetThrottle(float t)
        {
            // FlyByWire applies throttleCmd to this vessel either way; the shared input is written
            // only when this is the active vessel.
            throttleCmd = t;
            if (vessel != null && vessel == FlightGlobals.ActiveVessel && FlightInputHandler.state != null)
                FlightInputHandler.state.mainThrottle = t;
        }

        public Prediction PredictNow(bool path, Vector3d extraDv = default(Vector3d))
        {
            // Starts from the vessel's centre of mass and orbital velocity, moved to the current
            // RV's own position and velocity while it is attached, so the prediction is for the
            // warhead rather than the whole bus. extraDv lets the solvers test a velocity change
            // without applying it.
            Vector3d pos = vessel.CoMD - Body.position;
            Vector3d vel = vessel.obt_velocity + extraDv;
            Vector3d dpos, dvel;
            if (RvOffset(out dpos, out dvel))
            {
                pos += dpos;
                vel += dvel;
            }
            // Uses the RV's mass and the shared drag area, its burst height as the end condition,
            // and the air column over its target.
            return Ballistics.Predict(Body, Ballistics.Spin(vessel), pos, vel, RvMassKg(), rvCdA, path, 5400, CurrentBurst(), AimColumn());
        }

        // Position and velocity of the current RV relative to the vessel's centre of mass
        private bool RvOffset(out Vector3d dpos, out Vector3d dvel)
        {
            // Only valid while the RV is attached and the vessel unpacked; offsets beyond 20 m or
            // 5 m/s are dropped, leaving the prediction at the vessel's centre.
            dpos = dvel = Vector3d.zero;
            Part rv = CurrentRV();
            if (rv == null || rv.vessel != vessel || rv.Rigidbody == null || vessel.rootPart == null
                || vessel.rootPart.Rigidbody == null || vessel.packed) return false;
            dpos = (Vector3d)rv.Rigidbody.worldCenterOfMass - vessel.CoMD;
            dvel = rv.Rigidbody.velocity - vessel.rootPart.Rigidbody.velocity;
            if (dpos.magnitude > 20 || dvel.magnitude > 5)
            {
                dpos = dvel = Vector3d.zero;
                return false;
            }
            return true;
        }

        private double[] AimColumn()
        {
            // Air column table over the current RV's target, else over the launch aim point once
            // aimRange is set, else null.
            var tgt = targets != null ? TargetForRV(rvIndex) : null;
            if (tgt != null) return Ballistics.ColumnTable(Body, tgt.lat, tgt.lon);
            if (aimRange > 0) return Ballistics.ColumnTable(Body, aimLat, aimLon);
            return null;
        }

        private double BurstFor(Part rv)
        {
            double h;
            // Zero for a null part or one with no entry, meaning a ground aim.
            if (rv == null || !rvBurst.TryGetValue(rv.persistentId, out h)) return 0;
            return h;
        }

        private double CurrentBurst()
        {
            if (rvQueue == null) return 0;
            Part rv = CurrentRV();
            // With the queue built but every RV gone, the burst height is zero.
            if (rv == null && rvQueue.Count > 0) return 0;
            return BurstFor(rv);
        }

        private void ReadAndLockFuzes()
        {
            // Rebuilds the burst table from scratch for the queue built in Launch.
            rvBurst.Clear();
            if (rvQueue == null) return;
            for (int i = 0; i < rvQueue.Count; i++)
            {
                Part rv = rvQueue[i];
                if (rv == null || !rv.Modules.Contains(WarheadModule)) continue;
                PartModule module = rv.Modules[WarheadModule];
                try
                {
                    // Fields are read by name; a missing field or wrong type throws and is logged
                    // below, leaving that RV at burst height zero.
                    string mode = module.Fields.GetValue<string>("fuzeMode");
                    float height = module.Fields.GetValue<float>("burstHeight");
                    // Only the "Air" mode gives a burst height; contact and manual fuzes aim at
                    // the ground.
                    double burst = mode == "Air" ? height : 0;
                    rvBurst[rv.persistentId] = burst;
                    BaseField locked = module.Fields["fuzeLocked"];
                    // Locks the fuze settings for the flight; UnlockFuzes clears the lock on
                    // abort.
                    if (locked != null) locked.SetValue(true, module);
                    Log(burst > 0
                        ? string.Format(CultureInfo.InvariantCulture, "RV{0}: airburst at {1:N0} m, burst point aimed over the target, fuze locked.", i + 1, burst)
                        : string.Format(CultureInfo.InvariantCulture, "RV{0}: {1} fuze, aimed at the ground, fuze locked.", i + 1, mode == "Contact" ? "contact" : "manual"));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[MM3Guidance] warhead settings: " + ex.Message);
                }
            }
        }

        private void PreArm(Part rv, int index, ReleasedRV info)
        {
            // Parts without the warhead module or the preArmed field are left alone.
            if (rv == null || !rv.Modules.Contains(WarheadModule)) return;
            PartModule module = rv.Modules[WarheadModule];
            BaseField field = module.Fields["preArmed"];
            if (field == null) return;
            string reason = null;
            // The only check is a valid predicted reentry; preArmed is set true when it passes and
            // false otherwise.
            if (!info.prediction.valid) reason = "no reentry on the predicted trajectory";
            field.SetValue(reason == null, module);
            if (reason == null)
            {
                Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: flight safety checks passed, warhead pre-armed.", index + 1));
                Event("RV" + (index + 1) + " pre-armed", "Flight safety checks passed");
                return;
            }
            Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: not pre-armed ({1}), the warhead stays safe.", index + 1, reason));
            Event("RV" + (index + 1) + " safed", "No pre-arm - " + reason);
        }

        private void LogWarheadArmed(ReleasedRV r)
        {
            Part rv = r.part;
            if (rv == null || !rv.Modules.Contains(WarheadModule)) return;
            PartModule module = rv.Modules[WarheadModule];
            try
            {
                // An event is recorded only when both preArmed and armSwitch read true; a missing
                // field throws and is logged.
                if (module.Fields["preArmed"] == null || !module.Fields.GetValue<bool>("preArmed")) return;
                if (!module.Fields.GetValue<bool>("armSwitch")) return;
                Event("RV" + (r.index + 1) + " fuzing enabled", r.burstHeight > 0
                    ? "Arms at " + Ft(ArmHeight) + " - airburst at " + Ft(r.burstHeight)
                    : "Arms at " + Ft(ArmHeight) + " - contact fuze");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MM3Guidance] warhead arming: " + ex.Message);
            }
        }

        private void UnlockFuzes()
        {
            // Clears fuzeLocked on every queued RV that still exists.
            if (rvQueue == null) return;
            foreach (Part rv in rvQueue)
            {
                if (rv == null || !rv.Modules.Contains(WarheadModule)) continue;
                PartModule module = rv.Modules[WarheadModule];
                BaseField locked = module.Fields["fuzeLocked"];
                if (locked != null) locked.SetValue(false, module);
            }
        }

        public string CheckLaunch()
        {
            // Returns the first failing condition as a message, or null when launch may go ahead;
            // Launch copies it into warning.
            if (!vessel.LandedOrSplashed) return "Missile must be on the ground.";
            if (Find(PartS1) == null || Find(PartS2) == null || Find(PartS3) == null) return "Stages 1-3 not found.";
            if (ActiveTargets().Count == 0) return "Enable at least one target.";
            double lat, lon;
            // The minimum range is checked against the centroid of all enabled targets, not
            // against each one.
            Geo.Centroid(ActiveTargets(), out lat, out lon);
            if (Geo.Distance(Body.Radius, vessel.latitude, vessel.longitude, lat, lon) < MinRange)
                return "Target too close (" + Geo.FormatDistance(MinRange) + " minimum).";
            return null;
        }

        private double EstimateBurnoutSpeed()
        {
            // v = √(Δv² − 2gh), Δv being the ideal three-stage figure less the profile's ascent
            // losses: Δv 7000 m/s, g 9.81 and h 200 km give √(49e6 − 3.92e6) ≈ 6714 m/s. Floors
            // keep Δv at 100 m/s or more and the result at 100 m/s or more.
            double dv = Math.Max(100, IdealAscentDv() - AscentLossDv);
            double g = Body.gravParameter / (Body.Radius * Body.Radius);
            return Math.Sqrt(Math.Max(10000, dv * dv - 2 * g * BurnoutAlt));
        }

        private double RotationAlong(double lat, double headingDeg)
        {
            // Zero unless the profile counts body rotation in range and the body rotates;
            // otherwise equatorial surface speed × cos(latitude) × sin(heading), the eastward
            // ground speed along the heading.
            if (!prof.rotationInRange || !Body.rotates) return 0;
            return 2 * Math.PI * Body.Radius / Body.rotationPeriod
                * Math.Cos(lat * Math.PI / 180.0) * Math.Sin(headingDeg * Math.PI / 180.0);
        }

        private double RangeBurnoutSpeed(double lat, double headingDeg)
        {
            // Same as EstimateBurnoutSpeed with the profile's range losses, plus the ground's own
            // motion along the heading.
            double dv = Math.Max(100, IdealAscentDv() - prof.rangeLossDv);
            double g = Body.gravParameter / (Body.Radius * Body.Radius);
            return Math.Sqrt(Math.Max(10000, dv * dv - 2 * g * BurnoutAlt)) + RotationAlong(lat, headingDeg);
        }

        // Arc from burnout to the target as it will be when the warhead gets there
        private double BurnoutArc(double lat0, double lon0, double tLat, double tLon, out double tof)
        {
            // Iterates four times: the flight time sets how far the target turns with the body,
            // the turned target gives the arc after the burnout downrange, and SolveArc gives a
            // new flight time.
            double range = Geo.Distance(Body.Radius, lat0, lon0, tLat, tLon);
            double r0 = Body.Radius + BurnoutAlt;
            double gamma = 0.3839724354387525;
            double ascent = AscentTimeEstimate();
            // First guess of 180 s plus 0.85 s per km: 5000 km starts at 4430 s.
            tof = 180 + range / 1000 * 0.85;
            double psi = Math.Max(0.002, (range - EstBurnoutDownrange) / Body.Radius);
            for (int i = 0; i < 4; i++)
            {
                // Degrees the body turns during tof, added to the target's longitude.
                double spin = Body.rotates ? tof / Body.rotationPeriod * 360 : 0;
                double angle = Geo.Angle(lat0, lon0, tLat, Geo.WrapLon(tLon + spin));
                psi = Math.Max(0.002, angle - EstBurnoutDownrange / Body.Radius);
                double apo, time;
                // An unreachable arc stops the iteration and keeps the last psi.
                if (!SolveArc(Body.gravParameter, Body.Radius, r0, gamma, psi, out apo, out time)) break;
                tof = ascent + time + EstReentryDrag;
            }
            return psi;
        }

        private double PlanPitchFinal(double range, double psi, double vEst, double psiReach, double vReach, out bool edge, out double psiMax)
        {
            edge = false;
            double gammaOpt;
            // Longest reachable arc with the stages plus the bus's Δv; psiMax is filled even when
            // the short-range branch returns early.
            bool reachable = MaxRangeArc(vReach + PbvDvEstimate(), out gammaOpt, out psiMax);
            if (range < LoftBelowRange) return FinalPitchFor(psi, vEst);
            // Default programme: 45° plus a quarter of the arc in degrees plus the profile's
            // depression; a 0.5 rad (28.6°) arc gives 45 + 7.2 = 52.2° from vertical before
            // depression.
            double pitch = 45 + psi * 180 / Math.PI / 4 + prof.depressDeg;
            // Near the edge the angle comes from the optimal flight path angle plus the burnout
            // path lag; with rotation in range it is never lower than the default programme at the
            // longest arc.
            if (reachable && psiReach > EdgeFraction * psiMax)
            {
                edge = true;
                pitch = 90 - gammaOpt * 180 / Math.PI + EstBurnoutPathLag;
                if (prof.rotationInRange)
                    pitch = Math.Max(pitch, 45 + psiMax * 180 / Math.PI / 4 + prof.depressDeg);
            }
            // Clamped to 45–85° from vertical.
            return Math.Max(45, Math.Min(85, pitch));
        }

        private bool MaxRangeArc(double v, out double gammaOpt, out double psiMax)
        {
            return MaxRangeArc(v, Body.Radius + BurnoutAlt, out gammaOpt, out psiMax);
        }

        private bool MaxRangeArc(double v, double r0, out double gammaOpt, out double psiMax)
        {
            // Sweeps flight path angles of 3°–45° in 0.5° steps and keeps the one with the longest
            // ground arc; false when no angle gives a descending arc.
            gammaOpt = Math.PI / 4;
            psiMax = 0;
            for (double deg = 3; deg <= 45; deg += 0.5)
            {
                double range, apo, time;
                if (KeplerArc(Body.gravParameter, Body.Radius, r0, v, deg * Math.PI / 180, out range, out apo, out time) && range > psiMax)
                {
                    psiMax = range;
                    gammaOpt = deg * Math.PI / 180;
                }
            }
            return psiMax > 0;
        }

        private double PbvDvEstimate()
        {
            // Rocket equation on the bus's usable propellant with every attached RV as payload,
            // derated by 10%; usable means what is aboard less the ACS reserve.
            ModuleEngines e = Engine(busPart);
            if (e == null || busPart == null) return 0;
            double propKg = 0;
            double mass = busPart.mass + busPart.GetResourceMass();
            // Only resources the bus engine burns are counted, each once.
            foreach (PartResource r in busPart.Resources)
                if (r.info != null)
                    for (int i = 0; i < e.propellants.Count; i++)
                        if (e.propellants[i].name == r.info.name) { propKg += r.amount * r.info.density; break; }
            foreach (Part p in vessel.parts)
                if (IsRole(p, PartRV)) mass += p.mass + p.GetResourceMass();
            propKg = Math.Max(0, propKg - AcsReserve(e));
            if (propKg <= 0 || mass - propKg <= 0.01) return 0;
            return 0.9 * e.atmosphereCurve.Evaluate(0f) * 9.80665 * Math.Log(mass / (mass - propKg));
        }

        private double AscentTimeEstimate()
        {
            double s1 = BurnTime(Find(PartS1));
            double s2 = BurnTime(Find(PartS2));
            double s3 = BurnTime(Find(PartS3));
            // Full stage 1 and 2 burns plus three quarters of stage 3, scaled by the profile; 95 s
            // is returned when the sum is 10 s or less.
            double t = (s1 + s2 + 0.75 * s3) * prof.ascentTimeScale;
            return t > 10 ? t : 95;
        }

        public FlightEstimate Estimate(double tLat, double tLon)
        {
            // Pre-launch estimate for one target from where the vessel stands; an invalid default
            // comes back when unloaded or closer than 20 km.
            FlightEstimate est = default(FlightEstimate);
            if (vessel == null || !vessel.loaded) return est;
            double lat0 = vessel.latitude;
            double lon0 = Geo.WrapLon(vessel.longitude);
            est.range = Geo.Distance(Body.Radius, lat0, lon0, tLat, tLon);
            if (est.range < 20000) return est;
            double psi = est.range / Body.Radius;
            est.lofted = est.range < LoftBelowRange;
            double psiMax, tofReach, psiReach, vReach;
            ReachFor(lat0, lon0, tLat, tLon, psi, out psiReach, out vReach, out tofReach);
            // Same pitch planning as Launch, so the estimate matches the profile that would be
            // flown.
            double pitch = PlanPitchFinal(est.range, psi, EstimateBurnoutSpeed(), psiReach, vReach, out est.atLimit, out psiMax);
            est.maxRange = MaxGroundRange(est.range, psiReach, psiMax);
            // Flight path angle above the horizon = 90 − pitch, plus the burnout path lag unless
            // lofted, clamped to 5–85°.
            double gamma = 90 - pitch + (est.lofted ? 0 : EstBurnoutPathLag);
            gamma = Math.Max(5, Math.Min(85, gamma)) * Math.PI / 180;
            double ascent = AscentTimeEstimate();
            double r0 = Body.Radius + BurnoutAlt;
            double tof = 180 + est.range / 1000 * 0.85;
            // Same four-pass rotation iteration as BurnoutArc; a failed arc returns the estimate
            // with valid still false.
            for (int i = 0; i < 4; i++)
            {
                double spin = Body.rotates ? tof / Body.rotationPeriod * 360 : 0;
                double angle = Geo.Angle(lat0, lon0, tLat, Geo.WrapLon(tLon + spin));
                double arc = Math.Max(0.002, angle - EstBurnoutDownrange / Body.Radius);
                double apo, time;
                if (!SolveArc(Body.gravParameter, Body.Radius, r0, gamma, arc, out apo, out time)) return est;
                est.apogee = apo;
                tof = ascent + time + EstReentryDrag;
            }
            est.flightTime = tof;
            est.valid = true;
            return est;
        }

        private void ReachFor(double lat0, double lon0, double tLat, double tLon, double psiGround, out double psiReach, out double vReach, out double tof)
        {
            tof = 0;
            // Without rotation in range the plain ground arc and burnout speed are used; with it,
            // the rotation-adjusted arc and the speed including the ground's motion along the
            // bearing, plus that arc's flight time.
            if (!prof.rotationInRange)
            {
                psiReach = psiGround;
                vReach = EstimateBurnoutSpeed();
                return;
            }
            psiReach = BurnoutArc(lat0, lon0, tLat, tLon, out tof);
            vReach = RangeBurnoutSpeed(lat0, Geo.Bearing(lat0, lon0, tLat, tLon));
        }

        private double MaxGroundRange(double range, double psiReach, double psiMax)
        {
            // Without rotation this is the longest arc as a distance.
            if (!prof.rotationInRange) return psiMax * Body.Radius;
            double lead = EstBurnoutDownrange;
            // With rotation, range × (longest + lead) / (reach + lead): 8000 km of range, a 9000
            // km reach, a 10 000 km longest arc and a 200 km lead give 8000 × 10 200 / 9200 ≈ 8870
            // km, at most half the circumference.
            return Math.Min(Math.PI * Body.Radius,
                range * (psiMax * Body.Radius + lead) / Math.Max(1, psiReach * Body.Radius + lead));
        }

        // Burnout speed that covers the arc psi at flight path angle gamma, by bisection
        private static bool SolveArc(double mu, double R, double r0, double gamma, double psi, out double apo, out double time)
        {
            // Bisects burnout speed between 50 m/s and 99.9% of escape speed at r0; when even the
            // top speed falls short of psi it returns false.
            apo = time = 0;
            double lo = 50;
            double hi = Math.Sqrt(2 * mu / r0) * 0.999;
            double range, a, t;
            if (!KeplerArc(mu, R, r0, hi, gamma, out range, out a, out t) || range < psi) return false;
            for (int i = 0; i < 60; i++)
            {
                double mid = 0.5 * (lo + hi);
                // hi stays on the side whose arc reaches psi; an arc that no longer comes down to
                // R also counts as too fast. After 60 halvings the bracket is negligible, so the
                // final call at hi gives the apoapsis and time for the speed that just covers the
                // arc.
                if (!KeplerArc(mu, R, r0, mid, gamma, out range, out a, out t) || range > psi) hi = mid;
                else lo = mid;
            }
            return KeplerArc(mu, R, r0, hi, gamma, out range, out apo, out time);
        }

        // Ground arc, apoapsis height and flight time of a ballistic arc from radius r0 down to radius R
        private static bool KeplerArc(double mu, double R, double r0, double v, double gamma, out double range, out double apo, out double time)
        {
            range = apo = time = 0;
            // vh and vr split the speed by the flight path angle; p is the semi-latus rectum (r0 ·
            // vh)² / μ from the angular momentum.
            double vh = v * Math.Cos(gamma);
            double vr = v * Math.Sin(gamma);
            double p = r0 * vh * (r0 * vh) / mu;
            double energy = v * v / 2 - mu / r0;
            // An unbound orbit has no impact.
            if (energy >= 0) return false;
            double sma = -mu / (2 * energy);
            double ecc = Math.Sqrt(Math.Max(1e-12, 1 - p / sma));
            // True anomaly at burnout from r = p / (1 + e cos ν), made negative when descending.
            double nu0 = Math.Acos(Math.Max(-1, Math.Min(1, (p / r0 - 1) / ecc)));
            if (vr < 0) nu0 = -nu0;
            double cosImpact = (p / R - 1) / ecc;
            // The conic never comes down to radius R, so there is no impact.
            if (cosImpact > 1) return false;
            // Impact is the descending crossing of R, between π and 2π.
            double nuImpact = 2 * Math.PI - Math.Acos(Math.Max(-1, cosImpact));
            // Ground arc is the true-anomaly sweep from burnout to impact, in radians.
            range = nuImpact - nu0;
            // Apoapsis height above R.
            apo = sma * (1 + ecc) - R;
            Func<double, double> meanAnomaly = nu =>
            {
                // Eccentric anomaly from true anomaly by the half-angle form, then Kepler's
                // equation for the mean anomaly.
                double E = 2 * Math.Atan2(Math.Sqrt(1 - ecc) * Math.Sin(nu / 2), Math.Sqrt(1 + ecc) * Math.Cos(nu / 2));
                return E - ecc * Math.Sin(E);
            };
            double m0 = meanAnomaly(nu0);
            double m1 = meanAnomaly(nuImpact);
            // The impact's mean anomaly is moved past the burnout's so the time comes out
            // positive.
            if (m1 < m0) m1 += 2 * Math.PI;
            // Time = change in mean anomaly / mean motion √(μ/a³).
            time = (m1 - m0) / Math.Sqrt(mu / (sma * sma * sma));
            return true;
        }

        public void Launch()
        {
            // A failed check only sets warning; no state changes.
            string problem = CheckLaunch();
            if (problem != null)
            {
                warning = problem;
                return;
            }
            warning = "";
            List<TargetPoint> active = ActiveTargets();
            launchLat = vessel.latitude;
            launchLon = vessel.longitude;
            // The nearest enabled target is the ascent's aim point; the others are reached by the
            // bus.
            TargetPoint first = active.OrderBy(t => Geo.Distance(Body.Radius, launchLat, launchLon, t.lat, t.lon)).First();
            aimLat = first.lat;
            aimLon = first.lon;
            aimRange = Geo.Distance(Body.Radius, launchLat, launchLon, aimLat, aimLon);
            double psi = Geo.Angle(launchLat, launchLon, aimLat, aimLon);
            // vReq = √(μ/R × 2s/(1+s)) with s = sin(ψ/2): a 60° arc gives s = 0.5 and vReq = √(2/3
            // · μ/R). It is then capped by the estimated burnout speed.
            double s = Math.Sin(psi / 2);
            vReq = Math.Sqrt(Body.gravParameter / Body.Radius * 2 * s / (1 + s));
            double vEst = EstimateBurnoutSpeed();
            double psiMax, psiReach, vReach, tofReach;
            ReachFor(launchLat, Geo.WrapLon(launchLon), aimLat, aimLon, psi, out psiReach, out vReach, out tofReach);
            // Also sets maxRangeMode when the target is near the edge of reach.
            pitchFinal = PlanPitchFinal(aimRange, psi, vEst, psiReach, vReach, out maxRangeMode, out psiMax);
            double maxRange = MaxGroundRange(aimRange, psiReach, psiMax);
            vReq = Math.Min(vReq, vEst);
            pitchTrim = 0;
            FlightEstimate est = Estimate(aimLat, aimLon);
            tofPlanned = est.valid ? est.flightTime : 180 + aimRange / 1000 * 0.85;
            aimAlt = Math.Max(0, Body.TerrainAltitude(aimLat, aimLon, false));
            lastAzUT = 0;
            xPlaneVel = 0;
            lastValidRangeErr = double.NaN;
            Vector3d plane;
            // Initial heading along the plane through the target as it will have turned by
            // tofPlanned; the great-circle bearing is used when that plane is undefined.
            headingInit = PlaneDirection(tofPlanned, out plane)
                ? Ballistics.HeadingOf(vessel, plane)
                : Geo.Bearing(launchLat, launchLon, aimLat, aimLon);
            headingCmd = headingInit;
            // Measured burn times replace the defaults; t1Burn also rescales every event time.
            t1Burn = BurnTime(Find(PartS1));
            tUpperBurn = BurnTime(Find(PartS2)) + BurnTime(Find(PartS3));
            // RVs in descending inverseStage, the order in which staging would release them.
            rvQueue = vessel.parts.Where(p => IsRole(p, PartRV)).OrderByDescending(p => p.inverseStage).ToList();
            released.Clear();
            deployStarted = false;
            // Profiles with own ascent control start with all three attitude axes reversed and
            // locked, so CheckAxisSigns leaves them alone; otherwise the signs are learnt in
            // flight.
            axisSign = prof.ownAscentControl ? -Vector3.one : Vector3.one;
            for (int i = 0; i < 3; i++) signLocked[i] = prof.ownAscentControl;
            rvCdA = prof.rvCdA;
            skirtDone = false;
            busPath = null;
            lastPathUT = 0;
            retroLogged = false;
            lateFinal = false;
            finalReady = false;
            holdFixes = 0;
            stage3Part = null;
            // Registered once, so FlightOf and the tracking can find this flight.
            if (!Flights.Contains(this)) Flights.Add(this);
            fuzesPending = true;
            rvIndex = 0;
            log.Clear();
            events.Clear();
            pitchLogged = mach1Logged = mach3Logged = false;
            releaseFired = false;
            telemetry.Begin(vessel.vesselName);
            // A door found through the facility, or within 60 m, turns the launch into a timed
            // countdown; without one the missile ignites at once.
            siloDoor = silo != null && silo.door != null ? silo.door : FindSiloDoor();
            if (siloDoor != null)
            {
                doorOpenLogged = false;
                umbilicalLogged = false;
                // launchUT lies 8.4 s ahead, so the log reads negative time during the countdown
                // and the door and umbilical animations are scheduled against it.
                launchUT = UT + SiloCountdown + DoorOpenTime + DoorToIgnition;
                SiloDoorDrive.For(siloDoor).Schedule(UT + SiloCountdown, launchUT);
                Transform umbilical = silo != null
                    ? silo.umbilical
                    : siloDoor.parent != null ? SiloFacility.FindDeep(siloDoor.parent, "mm3silo_umbilical") : null;
                // The umbilical retracts over the last half second before ignition.
                if (umbilical != null) SiloUmbilicalDrive.For(umbilical).Schedule(launchUT - 0.5, launchUT);
                s1UT = launchUT;
                SetThrottle(0f);
                Enter(Phase.SiloDoor);
            }
            else
            {
                Ignite();
            }
            // Read after the queue is built so each RV gets its burst height and locked fuze.
            if (fuzesPending)
            {
                fuzesPending = false;
                ReadAndLockFuzes();
            }
            Log(string.Format(CultureInfo.InvariantCulture, "Flight profile: {0}{1}.", prof.name, prof.calibrated ? "" : " (first estimates, not yet calibrated)"));
            if (maxRangeMode)
                Log(string.Format(CultureInfo.InvariantCulture, "Target near the limit (about {0} with all stages and the PBV): maximum-range profile, stage 3 burns out, the PBV does the rest.", Geo.FormatDistance(maxRange)));
            Log(string.Format(CultureInfo.InvariantCulture, "Launch. Target {0} away at {1}, heading {2:F1}°, burnout attitude {3:F1}° from vertical.",
                Geo.FormatDistance(aimRange), Geo.FormatLatLon(aimLat, aimLon), headingInit, pitchFinal));
            // The footprint is described for as many RVs as there are, capped at the number of
            // targets.
            MirvFootprint footprint = MirvFootprint.Of(Body.Radius, launchLat, launchLon, targets, Math.Max(1, Math.Min(targets.Length, RvCount)));
            if (footprint.valid) Log(footprint.Describe());
            // Assigned after the queue exists, so the RV count is the launch count.
            AssignTargets();
            // The two opening events go to the head of the list, before anything the countdown or
            // ignition already added.
            events.Insert(0, new FlightEvent
            {
                met = UT - launchUT,
                title = "Launch command",
                detail = string.Format(CultureInfo.InvariantCulture, "Target {0:N0} nautical miles downrange, azimuth {1:F1}°", aimRange / MPerNmi, headingInit)
            });
            events.Insert(1, new FlightEvent { met = UT - launchUT, title = "Combat readiness check", detail = "Guidance set retested, flight program entered" });
        }

        public void SiloTick()
        {
            if (vessel == null) return;
            // Only searches while idle on the pad, on every 25th call, at most 40 times.
            bool onPad = phase == Phase.Idle
                && (vessel.situation == Vessel.Situations.PRELAUNCH || vessel.situation == Vessel.Situations.LANDED);
            if (silo == null)
            {
                if (!onPad || siloSearches >= 40 || siloFrame++ % 25 != 0) return;
                siloSearches++;
                silo = SiloFacility.Find(vessel);
                if (silo == null) return;
                Debug.Log("[MM3Guidance] standing in a launch facility");
            }
            // A cleared facility needs no more ticking.
            if (silo.Clear) return;
            // A facility no longer in the scene is dropped and the search budget reset.
            if (!silo.Valid)
            {
                Debug.Log("[MM3Guidance] launch facility no longer in the scene, looking for it again");
                silo = null;
                siloSearches = 0;
                return;
            }
            silo.Tick(vessel, onPad, Log);
        }

        public double CountdownLeft
        {
            // Seconds left to ignition, zero outside the silo countdown.
            get { return phase != Phase.SiloDoor ? 0 : launchUT - UT; }
        }

        private Transform FindSiloDoor()
        {
            // Scans every transform in the scene for the door name and keeps the nearest within 60
            // m of the vessel; null when none.
            Transform best = null;
            double bestDist = 60;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t.name != DoorName) continue;
                double dist = ((Vector3d)t.position - vessel.CoMD).magnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = t;
                }
            }
            return best;
        }

        private void SiloDoorPhase()
        {
            SetThrottle(0f);
            // Time since the launch command, which entered this phase.
            double t = InPhase;
            if (!doorOpenLogged && t >= SiloCountdown)
            {
                doorOpenLogged = true;
                Log("Launcher closure door: gas actuator fired, door running back.");
                Event("Launcher closure door removed", "Ballistic actuator gas generators fired");
            }
            // 7.9 s is half a second before ignition, matching the umbilical schedule set in
            // Launch.
            if (!umbilicalLogged && t >= 7.9)
            {
                umbilicalLogged = true;
                Log("Upper umbilical retracted, missile on internal power.");
                Event("Upper umbilical retracted", "Critical lead disconnect - missile on internal power");
            }
            // 8.4 s = SiloCountdown + DoorOpenTime + DoorToIgnition.
            if (t >= 8.4) Ignite();
        }

        private void Ignite()
        {
            // launchUT moves to the actual ignition, so elapsed times count from here rather than
            // from the schedule.
            launchUT = UT;
            s1UT = UT;
            Event("Stage 1 ignition", siloDoor != null ? "Missile away from the launch facility" : null);
            if (siloDoor != null && silo != null) silo.ReleaseForLaunch(vessel, Log);
            SetThrottle(1f);
            // Steering points straight up before stage 1 is fired.
            Steer(Up);
            Fire(Find(PartS1));
            Enter(Phase.Ascent1);
            if (siloDoor != null)
            {
                Log("Ignition, launch out of the tube. The door closes again a minute from now.");
                if (silo != null) silo.StartLaunchBlast();
            }
        }

        public void Abort()
        {
            // Does nothing unless a flight is in progress; unlocks the fuzes first.
            if (!Active) return;
            UnlockFuzes();
            Enter(Phase.Aborted);
            SetThrottle(0f);
            Log("Aborted by operator. Guidance off.");
            Event("Abort", "Guidance off");
        }

        private void Enter(Phase p)
        {
            phase = p;
            // InPhase counts from here.
            phaseUT = UT;
            // On the terminal phases the bus nozzles return to rest, telemetry is flushed and the
            // bus thrusters are handed back.
            if (p == Phase.Done || p == Phase.Aborted)
            {
                PsreGimbal(false);
                telemetry.Flush();
                if (busJets != null) busJets.TakeOver(false);
            }
        }

        // UT at which the current phase started, as elapsed time
        private double InPhase { get { return UT - phaseUT; } }

        public void FixedUpdate()
        {
            // Runs only while active with the vessel loaded and unpacked.
            if (!Active || vessel == null || !vessel.loaded || vessel.packed) return;
            frame++;
            // Telemetry is sampled before the phase logic changes anything this frame.
            telemetry.Sample(this, UT - launchUT);
            TickShroudMotor();
            // Bus nozzles are aimed through the centre of mass every frame in the bus phases and
            // put back to rest otherwise.
            PsreGimbal(OnBus);
            switch (phase)
            {
                case Phase.SiloDoor: SiloDoorPhase(); break;
                case Phase.Ascent1: Ascent(1); break;
                case Phase.Ascent2: Ascent(2); break;
                case Phase.Ascent3: Ascent(3); break;
                case Phase.Coast: Coast(); break;
                case Phase.ShroudJettison: ShroudJettison(); break;
                case Phase.BusSeparation: BusSeparation(); break;
                case Phase.BusSepBurn: BusSepBurn(); break;
                case Phase.BusPlan: BusPlan(); break;
                case Phase.BusTurn: BusTurn(); break;
                case Phase.BusBurn: BusBurn(); break;
                case Phase.BusAlign: BusAlign(); break;
                case Phase.BusHold: BusHold(); break;
                case Phase.BusCruise: BusCruise(); break;
                case Phase.BusTrim: BusTrim(); break;
                case Phase.BusBrake: BusBrake(); break;
                case Phase.BusRelease: BusRelease(); break;
            }
            // The path is refreshed only if the phase logic did not just end the flight.
            if (Active) RefreshBusPath();
        }

        private void RefreshBusPath()
        {
            if (!RVsAttached)
            {
                busPath = null;
                return;
            }
            // At most one path prediction per PathInterval.
            if (UT - lastPathUT < PathInterval) return;
            lastPathUT = UT;
            Prediction p = PredictNow(true, default(Vector3d));
            busPath = p.valid ? p.path : null;
            // During ascent the prediction belongs to Ascent's range logic; the path refresh only
            // replaces it once the bus phases begin.
            if (phase >= Phase.BusSeparation) prediction = p;
        }

        public double MaxPitchForAltitude()
        {
            // Height above terrain divided by the profile's altitude scale; the cap grows
            // piecewise linearly: 15° up to 1 km, 30° at 3 km, 45° at 8 km, 65° at 15 km, 88° from
            // 25 km. At 5 km it is 30 + 2/5 × 15 = 36°.
            double h = (vessel.altitude - vessel.terrainAltitude) / prof.altScale;
            if (h <= 1000) return 15;
            if (h <= 3000) return 15 + (h - 1000) / 2000 * 15;
            if (h <= 8000) return 30 + (h - 3000) / 5000 * 15;
            if (h <= 15000) return 45 + (h - 8000) / 7000 * 20;
            if (h <= 25000) return 65 + (h - 15000) / 10000 * 23;
            return 88;
        }

        // Rocket equation over the three stages, dropping each spent stage and its interstage
        public double IdealAscentDv()
        {
            // Starts from the whole vessel and applies the rocket equation stage by stage with
            // vacuum Isp, then removes the spent stage's propellant, dry mass, interstage and,
            // after stage 1, the skirt.
            double mass = vessel.totalMass;
            double dv = 0;
            string[] stages = { PartS1, PartS2, PartS3 };
            string[] interstages = { PartIS12, PartIS23, null };
            Part skirt = Find(PartSkirt);
            for (int i = 0; i < stages.Length; i++)
            {
                Part stage = Find(stages[i]);
                ModuleEngines engine = Engine(stage);
                PartResource prop = MotorPropellant(stage);
                // Missing stages are skipped, so after staging only the stages still attached
                // count.
                if (stage == null || engine == null || prop == null) continue;
                double propMass = prop.amount * (prop.info != null ? prop.info.density : 0.0075);
                if (propMass <= 0 || mass - propMass <= 0.01) continue;
                dv += engine.atmosphereCurve.Evaluate(0f) * 9.80665 * Math.Log(mass / (mass - propMass));
                mass -= propMass + stage.mass;
                Part inter = interstages[i] != null ? Find(interstages[i]) : null;
                if (inter != null) mass -= inter.mass;
                if (i == 0 && skirt != null) mass -= skirt.mass;
            }
            return dv;
        }

        private double FinalPitchFor(double psi, double vEst)
        {
            // Fallback is the plain 45° + ψ/4 programme.
            double fallback = 45 + psi * 180 / Math.PI / 4;
            // ν = v² / (μ/R), burnout speed over circular speed squared; at 1.9 or more, or at
            // zero, the fallback is returned.
            double nu = vEst * vEst / (Body.gravParameter / Body.Radius);
            if (nu <= 0 || nu >= 1.9) return fallback;
            // Looks for the flight path angle g where ν sin g cos g / (1 − ν cos²g) equals
            // tan(ψ/2), scanning from 45° − ψ/4 upwards in 0.25° steps and taking the first sign
            // change.
            double want = Math.Tan(psi / 2);
            double start = 45 - psi * 180 / Math.PI / 4;
            double prev = double.NaN;
            for (double deg = start; deg <= 86; deg += 0.25)
            {
                double g = deg * Math.PI / 180;
                double denom = 1 - nu * Math.Cos(g) * Math.Cos(g);
                // A near-zero denominator or a non-positive value breaks the bracket, so the next
                // step cannot count as a crossing.
                if (Math.Abs(denom) < 1e-9)
                {
                    prev = double.NaN;
                    continue;
                }
                double value = nu * Math.Sin(g) * Math.Cos(g) / denom;
                if (value <= 0)
                {
                    prev = double.NaN;
                    continue;
                }
                if (!double.IsNaN(prev) && (prev - want) * (value - want) <= 0)
                    return Math.Max(20, Math.Min(82, 90 - deg));
                // A crossing converts to pitch from vertical, clamped to 20–82°.
                prev = value;
            }
            return fallback;
        }

        private double ProgradePitch()
        {
            Vector3d v = vessel.srf_velocity;
            // Angle of surface velocity from vertical; zero below 20 m/s.
            if (v.magnitude < 20) return 0;
            return Vector3d.Angle(Up, v.normalized);
        }

        private double PitchProgram(int stage)
        {
            double prograde = ProgradePitch();
            // Vertical until VerticalRise has passed and the vehicle is moving and clear of the
            // ground.
            if (UT - s1UT < VerticalRise || vessel.srfSpeed < 15 || vessel.altitude - vessel.terrainAltitude < 80)
                return pitchCmd = 0;
            // pitchRef grows with speed towards pitchFinal: with pitchFinal 60°, speed at half of
            // vReq and shape 1 it is 30°.
            pitchRef = pitchFinal * Math.Pow(Math.Min(1, vessel.srfSpeed / Math.Max(1, vReq)), prof.pitchShape);
            double correction = ThetaGain * (pitchRef - prograde);
            if (stage >= 3) correction += pitchTrim;
            double agl = vessel.altitude - vessel.terrainAltitude;
            // The correction fades in linearly between the profile's turn start and full-turn
            // heights.
            double blend = Math.Max(0, Math.Min(1, (agl - prof.turnStartAlt) / (prof.turnFullAlt - prof.turnStartAlt)));
            correction *= blend;
            correction = Math.Max(-20, Math.Min(20, correction));
            if (!pitchLogged)
            {
                pitchLogged = true;
                Event("Pitch maneuver", "Missile aimed toward target");
            }
            // Command is prograde plus correction, at least 2° and at most the altitude cap.
            return pitchCmd = Math.Max(2, Math.Min(MaxPitchForAltitude(), prograde + correction));
        }

        // Switch to the maximum-range profile when the target turns out to be near the limit in flight
        private void CheckReachInFlight()
        {
            // Estimates the best speed still reachable: current orbital speed plus stage 3's
            // remaining Δv, less gravity loss over the remaining burn while climbing, plus 80% of
            // the bus Δv.
            Part s3 = Find(PartS3);
            ModuleEngines engine = Engine(s3);
            PartResource prop = MotorPropellant(s3);
            if (engine == null || prop == null) return;
            double mass = vessel.totalMass;
            double propMass = prop.amount * (prop.info != null ? prop.info.density : 0.0075);
            double isp = engine.atmosphereCurve.Evaluate(0f);
            double dv = propMass > 0 && mass - propMass > 0.01 ? isp * 9.80665 * Math.Log(mass / (mass - propMass)) : 0;
            Vector3d r = vessel.CoMD - Body.position;
            double flow = engine.maxThrust / Math.Max(1, isp * 9.80665);
            double burnLeft = flow > 0 ? propMass / flow : 0;
            double climb = Vector3d.Dot(vessel.obt_velocity.normalized, r.normalized);
            // Gravity loss = burn time left × local g × the climbing share of the velocity.
            dv -= burnLeft * Body.gravParameter / r.sqrMagnitude * Math.Max(0, climb);
            double v = vessel.obt_velocity.magnitude + Math.Max(0, dv) + 0.8 * PbvDvEstimate();
            double gammaOpt, psiMax;
            if (!MaxRangeArc(v, r.magnitude, out gammaOpt, out psiMax)) return;
            double tof = 1200;
            double psiToGo = 0;
            // Three passes turn the target by the body rotation during the optimal arc's flight
            // time, starting from 1200 s.
            for (int i = 0; i < 3; i++)
            {
                double spin = Body.rotates ? tof / Body.rotationPeriod * 360 : 0;
                psiToGo = Geo.Angle(vessel.latitude, Geo.WrapLon(vessel.longitude), aimLat, Geo.WrapLon(aimLon + spin));
                double apo, time;
                if (!SolveArc(Body.gravParameter, Body.Radius, r.magnitude, gammaOpt, psiToGo, out apo, out time)) break;
                tof = time + EstReentryDrag;
            }
            // The plan stays as it is while the best arc exceeds the arc to go by more than 8%.
            if (psiMax > ReachMargin * psiToGo) return;
            maxRangeMode = true;
            pitchTrim = 0;
            double pitch = 90 - gammaOpt * 180 / Math.PI;
            // With rotation in range the pitch is never set below the planned final pitch.
            if (prof.rotationInRange) pitch = Math.Max(pitch, pitchFinal);
            pitchFinal = Math.Max(45, Math.Min(85, pitch));
            Log(string.Format(CultureInfo.InvariantCulture, "Target near the limit from here (best arc {0} for {1} still to go): maximum-range profile, flight path to {2:F1}° above the horizon, stage 3 burns out.",
                Geo.FormatDistance(psiMax * Body.Radius), Geo.FormatDistance(psiToGo * Body.Radius), gammaOpt * 180 / Math.PI));
        }

        private void UpdatePitchTrim()
        {
            // Trim works only in stage 3 with a known range error.
            if (phase != Phase.Ascent3 || double.IsNaN(rangeError)) return;
            if (maxRangeMode)
            {
                pitchTrim = 0;
                return;
            }
            double want = Math.Max(-TrimLimit, Math.Min(TrimLimit, -TrimGain * rangeError / 1000));
            // Step clamped to 0–0.5 s so a pause cannot cause a large jump.
            double dt = Math.Max(0, Math.Min(0.5, UT - lastTrimUT));
            lastTrimUT = UT;
            double step = TrimSlew * dt;
            pitchTrim += Math.Max(-step, Math.Min(step, want - pitchTrim));
        }

        private Vector3d LimitAoA(Vector3d nose)
        {
            double q = vessel.dynamicPressurekPa;
            if (vessel.srfSpeed < 15 || q < 0.3) return nose;
            // Allowed angle of attack = qα limit / q, between 2° and the profile maximum: 160
            // kPa·deg at 40 kPa allows 4°. Below 15 m/s or 0.3 kPa no limit applies.
            double maxAoA = Math.Max(2, Math.Min(prof.maxAoA, prof.qAlphaLimit / q));
            Vector3d prograde = vessel.srf_velocity.normalized;
            double aoa = Vector3d.Angle(prograde, nose);
            if (aoa <= maxAoA) return nose;
            // The nose is pulled back along the great circle to the allowed angle from prograde.
            return Slerp(prograde, nose, maxAoA / aoa);
        }

        public static Vector3d Slerp(Vector3d a, Vector3d b, double t)
        {
            // Spherical interpolation between unit directions; nearly parallel inputs return b.
            a = a.normalized;
            b = b.normalized;
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(a, b))));
            if (angle < 1e-5) return b;
            double s = Math.Sin(angle);
            if (s < 1e-9) return b;
            return (a * (Math.Sin((1 - t) * angle) / s) + b * (Math.Sin(t * angle) / s)).normalized;
        }

        private void Ascent(int stage)
        {
            // The interstage has gone once its part belongs to another vessel.
            if (is23Part != null && is23Part.vessel != vessel)
            {
                is23Part = null;
                lastFireUT = UT;
                Log("Stage 2/3 interstage skirt jettisoned.");
                Event("Ordnance ignites", "Stage 2-3 skirt removal");
            }
            // Burnout hands over by firing the next interstage and stage together and entering the
            // next phase in the same frame.
            if (stage == 1 && BurnedOut(Find(PartS1)))
            {
                Fire(Find(PartIS12), Find(PartS2));
                upperUT = UT;
                Enter(Phase.Ascent2);
                Log("Stage 1 burnout" + burnoutNote + ", separation, stage 2 ignition.");
                Event("Stage 1 separation", Where(vessel) + " · stage 2 ignition");
                return;
            }
            if (stage == 2 && BurnedOut(Find(PartS2)))
            {
                is23Part = Find(PartIS23);
                Fire(is23Part, Find(PartS3));
                Enter(Phase.Ascent3);
                // The range-rate estimate and any pending cut start fresh for stage 3.
                prevErr = double.NaN;
                cutNextFrame = false;
                Log("Stage 2 burnout" + burnoutNote + ", separation, stage 3 ignition.");
                Event("Stage 2 separation", Where(vessel) + " · stage 3 ignition");
                return;
            }
            if (!mach1Logged && vessel.mach >= 1)
            {
                mach1Logged = true;
                Event("Mach 1", string.Format(CultureInfo.InvariantCulture, "{0:N0} ft per sec - {1}", vessel.srfSpeed * FtPerM, AltFt(vessel)));
            }
            if (!mach3Logged && vessel.mach >= 3)
            {
                mach3Logged = true;
                Event("Mach 3", AltFt(vessel));
            }
            // Stage 3 predicts every frame once the error is known and no more than 25% short;
            // otherwise every fifth frame.
            if ((stage == 3 && !double.IsNaN(rangeError) && rangeError > -0.25 * aimRange) || frame % 5 == 0)
            {
                prediction = PredictNow(false);
                UpdateRange();
            }
            // Azimuth steering starts once above the profile's turn start height.
            if (vessel.altitude - vessel.terrainAltitude > prof.turnStartAlt) UpdateAzimuth();
            if (stage >= 2) AscentJettisons();
            if (stage == 3)
            {
                Part s3 = Find(PartS3);
                // A prediction turning invalid after a valid error no more than 15% short ends
                // stage 3 at once.
                if (prediction != null && !prediction.valid && !double.IsNaN(lastValidRangeErr) && lastValidRangeErr > -0.15 * aimRange)
                {
                    Event("Stage 3 thrust termination", Where(vessel));
                    TerminateThrust(s3);
                    Log(string.Format(CultureInfo.InvariantCulture, "Stage 3 thrust termination: trajectory stopped coming down ({0:F1} km before that). Burnout at {1:F1} km.",
                        lastValidRangeErr / 1000, vessel.altitude / 1000));
                    Enter(Phase.Coast);
                    return;
                }
                if (prediction != null && prediction.valid && !double.IsNaN(rangeError))
                {
                    double rate = 0;
                    // The range rate from the last two predictions gives the error expected one
                    // physics step later.
                    if (!double.IsNaN(prevErr) && UT > prevErrUT) rate = (rangeError - prevErr) / (UT - prevErrUT);
                    prevErr = rangeError;
                    prevErrUT = UT;
                    double nextStep = rate * TimeWarp.fixedDeltaTime;
                    // cutNextFrame carries a decision from the previous frame to cut now without
                    // re-deciding.
                    bool cut = cutNextFrame;
                    // Cut on this frame or the next, whichever leaves less error: at −50 m now and
                    // +350 m next, cut now; at −300 m now and +100 m next, cut on the next frame.
                    if (!cut && rangeError + nextStep >= 0)
                    {
                        // Cut on whichever frame leaves the smaller range error
                        if (-rangeError <= rangeError + nextStep) cut = true;
                        else cutNextFrame = true;
                    }
                    if (cut)
                    {
                        Event("Stage 3 thrust termination", Where(vessel));
                        TerminateThrust(s3);
                        Log(string.Format(CultureInfo.InvariantCulture, "Stage 3 thrust termination ({0:F1} km residual). Burnout at {1:F1} km.",
                            rangeError / 1000, vessel.altitude / 1000));
                        Enter(Phase.Coast);
                        return;
                    }
                }
                // Normal burnout when the termination logic never fired.
                if (BurnedOut(s3))
                {
                    Event("Stage 3 burnout", Where(vessel));
                    if (!double.IsNaN(rangeError) && rangeError < -2000)
                        Log(string.Format(CultureInfo.InvariantCulture, "Stage 3 burnout, still {0:F0} km short.", -rangeError / 1000));
                    else
                        Log("Stage 3 burnout" + burnoutNote + ".");
                    Enter(Phase.Coast);
                    return;
                }
            }
            // Reach check on every 25th frame of stage 3 until maximum-range mode is on.
            if (stage == 3 && !maxRangeMode && frame % 25 == 0) CheckReachInFlight();
            double pitch = PitchProgram(stage);
            Vector3d dir = HeadingVector(headingCmd, pitch);
            // Heading and pitch programme, then the angle-of-attack limit, make the steering
            // command.
            Steer(LimitAoA(dir));
        }

        private void AscentJettisons()
        {
            // The skirt goes at its scaled event time but never within 3 s of stage 2 ignition;
            // once fired it is not looked for again.
            Part skirt = skirtDone ? null : Find(PartSkirt);
            if (skirt != null && UT - launchUT >= EventTime(RealSkirtSep) && UT - upperUT > 3)
            {
                Fire(skirt);
                skirtDone = true;
                lastFireUT = UT;
                Log("Stage 1/2 skirt separated.");
                Event("Ordnance ignites", "Stage 1-2 skirt separation");
            }
            Part shroud = Find(PartShroud);
            // The shroud needs an atmosphere here; on bodies without one it goes in Coast.
            if (shroud != null && Body.atmosphere && vessel.altitude > ShroudAltFraction * Body.atmosphereDepth && vessel.dynamicPressurekPa < ShroudQ)
                JettisonShroud(shroud);
        }

        private void JettisonShroud(Part shroud)
        {
            // With a decoupler the clamp is released now and the ejection motor lit
            // ShroudMotorDelay later; without one the part is fired through staging.
            ModuleDecouple decoupler = shroud.FindModuleImplementing<ModuleDecouple>();
            if (decoupler == null)
            {
                Fire(shroud);
                return;
            }
            if (!decoupler.isDecoupled) decoupler.Decouple();
            shroudMotor = shroud;
            shroudIgniteUT = UT + ShroudMotorDelay;
            lastFireUT = UT;
            Log(string.Format(CultureInfo.InvariantCulture, "Shroud V-band clamp released at {0:F0} km.", vessel.altitude / 1000));
            Event("RV shroud jettisoned", "V-band clamp released - " + AltFt(vessel));
        }

        private void TickShroudMotor()
        {
            // Lights every engine on the shroud once its time has come, then forgets the part.
            if (shroudMotor == null || UT < shroudIgniteUT) return;
            foreach (ModuleEngines e in shroudMotor.FindModulesImplementing<ModuleEngines>())
                if (!e.EngineIgnited) e.Activate();
            shroudMotor = null;
            Log("Shroud ejection motor ignited.");
        }

        private void TerminateThrust(Part s3)
        {
            // Empties the motor's propellant and shuts it down, which also makes BurnedOut report
            // empty.
            ModuleEngines e = Engine(s3);
            if (e == null) return;
            if (e.propellants != null)
                foreach (Propellant prop in e.propellants)
                    if (s3.Resources.Contains(prop.name)) s3.Resources[prop.name].amount = 0;
            e.thrustPercentage = 0f;
            e.Shutdown();
        }

        private void UpdateRange()
        {
            // An invalid prediction sets the error to NaN but keeps lastValidRangeErr, which the
            // termination check needs.
            if (prediction == null || !prediction.valid)
            {
                rangeError = double.NaN;
                UpdatePitchTrim();
                return;
            }
            double range = Geo.Distance(Body.Radius, launchLat, launchLon, prediction.lat, prediction.lon);
            // Signed error as a difference of ground ranges from launch: positive long, negative
            // short; crossrange is not part of it.
            rangeError = range - aimRange;
            lastValidRangeErr = rangeError;
            UpdatePitchTrim();
        }

        private double TimeToGo()
        {
            // The prediction's time is used only while it is valid and no more than 30% short;
            // otherwise the planned flight time less elapsed time, at least 30 s.
            if (prediction != null && prediction.valid && !double.IsNaN(rangeError) && rangeError > -0.3 * aimRange)
                return prediction.time;
            return Math.Max(30, tofPlanned - (UT - launchUT));
        }

        // Horizontal direction of the plane through the vessel and the target as it will be in tGoSec
        private bool PlaneDirection(double tGoSec, out Vector3d dir)
        {
            dir = Vector3d.zero;
            Vector3d pos = vessel.CoMD - Body.position;
            Vector3d up = pos.normalized;
            Vector3d target = Body.GetWorldSurfacePosition(aimLat, aimLon, aimAlt) - Body.position;
            Vector3d spin = Ballistics.Spin(vessel);
            double rate = spin.magnitude;
            // Target position turned about the body's spin axis by rate × tGo.
            Vector3d targetLater = rate > 0 ? Ballistics.RotateAbout(target, spin / rate, rate * tGoSec) : target;
            // No plane within 8° of the antipode, where it is ill defined.
            if (Vector3d.Angle(up, targetLater) > 172) return false;
            Vector3d horiz = Vector3d.Exclude(up, targetLater);
            // Nor when the target's horizontal offset is under 1 m.
            if (horiz.sqrMagnitude < 1) return false;
            dir = horiz.normalized;
            return true;
        }

        private void UpdateAzimuth()
        {
            // Step clamped to 0–0.5 s.
            double dt = Math.Max(0, Math.Min(0.5, UT - lastAzUT));
            lastAzUT = UT;
            tGo = TimeToGo();
            Vector3d plane;
            if (!PlaneDirection(tGo, out plane)) return;
            Vector3d up = Up;
            Vector3d cross = Vector3d.Cross(up, plane).normalized;
            // Velocity across the plane to the target.
            xPlaneVel = Vector3d.Dot(vessel.obt_velocity, cross);
            double thrust = 0;
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                ModuleEngines e = vessel.parts[i].FindModuleImplementing<ModuleEngines>();
                if (e != null && e.EngineIgnited) thrust += e.finalThrust;
            }
            // Lateral share of thrust, at least 0.35.
            double lateral = Math.Max(0.35, Math.Sin(Vector3d.Angle(up, vessel.ReferenceTransform.up) * Math.PI / 180));
            double accel = thrust / Math.Max(0.05, vessel.totalMass) * lateral;
            double yaw = 0;
            if (accel > 0.5)
            {
                double limit = Math.Sin(MaxYaw * Math.PI / 180);
                // Yaw fraction removes cross velocity over AzTau: 40 m/s at 10 m/s² gives 40/80 =
                // 0.5, capped at sin 20° ≈ 0.34. Below 0.5 m/s² no yaw is used.
                yaw = Math.Max(-limit, Math.Min(limit, xPlaneVel / (AzTau * accel)));
            }
            // Unit direction tilted from the plane against the cross-plane velocity.
            Vector3d dir = plane * Math.Sqrt(1 - yaw * yaw) - cross * yaw;
            double heading = Ballistics.HeadingOf(vessel, dir);
            if (double.IsNaN(heading)) return;
            double maxStep = AzSlew * dt;
            // The step is the wrapped heading difference limited to AzSlew × dt.
            double step = Math.Max(-maxStep, Math.Min(maxStep, Geo.WrapAngle(heading - headingCmd)));
            headingCmd = (headingCmd + step + 360) % 360;
        }

        private void Coast()
        {
            // Prograde hold while coasting.
            Steer(vessel.obt_velocity.normalized);
            if (frame % 10 == 0) prediction = PredictNow(false);
            bool high = vessel.altitude > Math.Min(45000, Body.atmosphereDepth * 0.65);
            // After 1.5 s of coast the shroud goes once the vehicle is high or already descending.
            if (InPhase > 1.5 && (high || vessel.verticalSpeed < 0))
            {
                Part shroud = Find(PartShroud);
                if (shroud != null) JettisonShroud(shroud);
                Enter(Phase.ShroudJettison);
            }
        }

        private void ShroudJettison()
        {
            Steer(vessel.obt_velocity.normalized);
            // 3 s after the shroud goes, stage 3 is separated and the bus comes alive.
            if (InPhase < 3) return;
            SetThrottle(0f);
            // Remembered before separation so the retro can find stage 3's new vessel.
            stage3Part = Find(PartS3);
            Part ring = Find(PartRing);
            ModuleEngines busEngine = Engine(busPart);
            if (ring != null)
            {
                // The ring is staged when it sits in the next stage, otherwise activated directly.
                int next = KSP.UI.Screens.StageManager.CurrentStage - 1;
                if (ring.inverseStage == next) KSP.UI.Screens.StageManager.ActivateNextStage();
                else ring.force_activate();
            }
            if (busEngine != null && !busEngine.EngineIgnited) busEngine.Activate();
            vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
            // Pair jets on unless busJets handles the thrusters.
            SetPairJets(true);
            Log("Stage 3 separated, PBV live, attitude control on.");
            Event("Stage 3 separation", "PBV active - " + Where(vessel));
            Enter(Phase.BusSeparation);
        }

        private void BusSeparation()
        {
            SetThrottle(0f);
            Steer(vessel.obt_velocity.normalized);
            if (InPhase < SepBoostDelay) return;
            // Retro direction is opposite the bus nose; the bus holds its present nose during the
            // retro.
            retroDir = -((Vector3d)vessel.ReferenceTransform.up).normalized;
            sepHold = ((Vector3d)vessel.ReferenceTransform.up).normalized;
            retroDelivered = 0;
            retroTime = 0;
            retroLogged = false;
            Vessel s3 = stage3Part != null ? stage3Part.vessel : null;
            if (s3 != null && s3 != vessel) StartRetroFx(s3);
            Enter(Phase.BusSepBurn);
        }

        private void StartRetroFx(Vessel s3)
        {
            // Visual only; any failure is logged and the flight goes on.
            try
            {
                GameObject prefab = Resources.Load("Effects/fx_exhaustFlame_yellow_small") as GameObject;
                if (prefab == null) return;
                Transform[] ports = stage3Part != null ? stage3Part.FindModelTransforms("ttPort") : null;
                if (ports != null && ports.Length != 0)
                {
                    foreach (Transform port in ports) RetroFlame(prefab, port.position, port.forward, port);
                    return;
                }
                // No ports on the model: four flames round the forward end of the spent stage
                Vector3 aft = -(Vector3)retroDir;
                // Reach is the farthest collider extent along aft from the spent stage's centre of
                // mass, marking its forward end.
                float reach = float.MinValue;
                Vector3 com = s3.CoMD;
                foreach (Part part in s3.parts)
                    foreach (Collider col in part.GetComponentsInChildren<Collider>())
                        if (col.enabled && !col.isTrigger)
                            reach = Math.Max(reach, Vector3.Dot(col.bounds.center - com, aft) + col.bounds.extents.magnitude * 0.4f);
                if (reach == float.MinValue) return;
                Vector3 side = Vector3.Cross(aft, Vector3.up);
                if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(aft, Vector3.right);
                side.Normalize();
                Vector3 side2 = Vector3.Cross(aft, side);
                Transform root = s3.rootPart.transform;
                for (int i = 0; i < 4; i++)
                {
                    // Four flames at 45°, 135°, 225° and 315° round the axis, 0.62 m out.
                    float angle = i * Mathf.PI / 2f + Mathf.PI / 4f;
                    Vector3 offset = side * Mathf.Cos(angle) + side2 * Mathf.Sin(angle);
                    RetroFlame(prefab, com + aft * (reach - 0.1f) + offset * 0.62f, aft, root);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MM3Guidance] stage 3 retro flames: " + ex.Message);
            }
        }

        private static void RetroFlame(GameObject prefab, Vector3 pos, Vector3 dir, Transform parent)
        {
            // The flame's up axis points against dir; emission stops after 0.8 s and the object is
            // destroyed at 4.8 s.
            GameObject flame = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.FromToRotation(Vector3.up, -dir));
            flame.transform.parent = parent;
            flame.SetActive(true);
            SiloFacility.AimEmitters(flame, dir);
            foreach (KSPParticleEmitter emitter in flame.GetComponentsInChildren<KSPParticleEmitter>(true))
                emitter.emit = true;
            foreach (ParticleSystem ps in flame.GetComponentsInChildren<ParticleSystem>(true))
                ps.Play();
            flame.AddComponent<FxTimer>().StopIn(0.8f);
            UnityEngine.Object.Destroy(flame, 4.8f);
        }

        private void BusSepBurn()
        {
            SetThrottle(0f);
            Steer(sepHold);
            Vessel s3 = stage3Part != null ? stage3Part.vessel : null;
            // The push is applied only while stage 3 is a separate, loaded, unpacked vessel.
            bool s3Live = s3 != null && s3 != vessel && s3.loaded && !s3.packed;
            if (retroTime < RetroBurn && s3Live)
            {
                double step = Math.Min(TimeWarp.fixedDeltaTime, RetroBurn - retroTime);
                retroTime += step;
                // A velocity change on every rigidbody of the spent stage, so it moves as a whole
                // regardless of mass.
                Vector3 push = retroDir * (RetroDv * step / RetroBurn);
                foreach (Part p in s3.parts)
                    if (p.Rigidbody != null) p.Rigidbody.AddForce(push, ForceMode.VelocityChange);
                retroDelivered += RetroDv * step / RetroBurn;
                return;
            }
            if (!retroLogged)
            {
                retroLogged = true;
                Log(string.Format(CultureInfo.InvariantCulture, "Stage 3 retro motors: {0:F1} m/s off the spent stage in {1:F1} s; the PBV holds its attitude on its jets.", retroDelivered, retroTime));
            }
            double gap = s3Live ? (s3.CoMD - vessel.CoMD).magnitude : double.MaxValue;
            // Waits at least SepCoast and for an 8 m gap, but no longer than 15 s in the phase.
            if (InPhase < SepCoast || (gap < SepGap && InPhase < 15)) return;
            if (s3Live) Log(string.Format(CultureInfo.InvariantCulture, "Stage 3 now {0:F0} m behind.", gap));
            // Plan state reset for the first correction.
            solveX = V2.zero;
            coarsePass = 0;
            retrim = 0;
            fineTrims = 0;
            Enter(Phase.BusPlan);
        }

        // The next RV still to release, skipping lost ones
        private Part CurrentRV()
        {
            // Advances rvIndex past destroyed RVs, so lost warheads are skipped for good.
            if (rvQueue == null) return null;
            while (rvIndex < rvQueue.Count && rvQueue[rvIndex] == null) rvIndex++;
            if (rvIndex >= rvQueue.Count) return null;
            return rvQueue[rvIndex];
        }

        // Newton solve for the horizontal velocity change that puts the impact on the target
        private double Solve(TargetPoint tgt, ref V2 x, out Vector3d dv, double tolerance = 50)
        {
            // Unknowns x are velocity changes along-track and cross-track in the local horizontal;
            // the miss function predicts with x plus the release push and returns downrange and
            // crossrange miss in metres.
            Vector3d up = Up;
            Vector3d along = Vector3d.Exclude(up, vessel.obt_velocity).normalized;
            Vector3d across = Vector3d.Cross(up, along).normalized;
            Vector3d sep = SepPushNow();
            Func<V2, V2> missOf = xx =>
            {
                Prediction p = PredictNow(false, along * xx.x + across * xx.y + sep);
                if (!p.valid) return new V2(double.NaN, double.NaN);
                double downrange, crossrange;
                Geo.Miss(Body.Radius, tgt.lat, tgt.lon, p.lat, p.lon, out downrange, out crossrange);
                return new V2(downrange, crossrange);
            };
            V2 miss = missOf(x);
            // When no impact is predicted, tries slowing by 25, 50, … up to 500 m/s along-track
            // until the trajectory comes down.
            for (int i = 1; i <= 20 && double.IsNaN(miss.x); i++)
            {
                x = new V2(-25.0 * i, 0);
                miss = missOf(x);
            }
            for (int iter = 0; iter < 12 && !double.IsNaN(miss.x); iter++)
            {
                // Stops once under the tolerance; at most 12 Newton steps.
                if (miss.magnitude < tolerance) break;
                V2 px = missOf(x + new V2(5, 0));
                V2 mx = missOf(x - new V2(5, 0));
                V2 py = missOf(x + new V2(0, 5));
                V2 my = missOf(x - new V2(0, 5));
                if (double.IsNaN(px.x) || double.IsNaN(mx.x) || double.IsNaN(py.x) || double.IsNaN(my.x)) break;
                // Jacobian by central differences of ±5 m/s, hence division by 10.
                double j11 = (px.x - mx.x) / 10;
                double j21 = (px.y - mx.y) / 10;
                double j12 = (py.x - my.x) / 10;
                double j22 = (py.y - my.y) / 10;
                double det = j11 * j22 - j12 * j21;
                if (Math.Abs(det) < 1e-9) break;
                // The 2×2 inverse applied to the miss gives the Newton step.
                V2 step = new V2((j22 * miss.x - j12 * miss.y) / det, (-j21 * miss.x + j11 * miss.y) / det);
                // Steps are capped at 150 m/s.
                if (step.magnitude > 150) step = step.normalized * 150;
                V2 next = x - step;
                V2 nextMiss = missOf(next);
                int halvings = 0;
                // Backtracking: halve the step up to four times while the miss is worse or
                // undefined; the last try is kept even if still worse.
                while ((double.IsNaN(nextMiss.x) || nextMiss.magnitude > miss.magnitude) && halvings++ < 4)
                {
                    step *= 0.5;
                    next = x - step;
                    nextMiss = missOf(next);
                }
                x = next;
                miss = nextMiss;
            }
            dv = along * x.x + across * x.y;
            // Infinity when no trajectory was found; dv is returned anyway.
            return double.IsNaN(miss.x) ? double.PositiveInfinity : miss.magnitude;
        }

        // As Solve, with a vertical component and the arrival time as a third condition
        private double SolveTimed(TargetPoint tgt, double wantUT, out Vector3d dv)
        {
            // Three unknowns: along-track, cross-track and vertical velocity change; the third
            // error is arrival time × TimeWeight.
            Vector3d up = Up;
            Vector3d along = Vector3d.Exclude(up, vessel.obt_velocity).normalized;
            Vector3d across = Vector3d.Cross(up, along).normalized;
            Vector3d sep = SepPushNow();
            Func<Vector3d, Vector3d> errorOf = xx =>
            {
                Prediction p = PredictNow(false, along * xx.x + across * xx.y + up * xx.z + sep);
                if (!p.valid) return new Vector3d(double.NaN, double.NaN, double.NaN);
                double downrange, crossrange;
                Geo.Miss(Body.Radius, tgt.lat, tgt.lon, p.lat, p.lon, out downrange, out crossrange);
                return new Vector3d(downrange, crossrange, (UT + p.time - wantUT) * TimeWeight);
            };
            // Always starts from zero rather than a warm start.
            Vector3d x = Vector3d.zero;
            Vector3d err = errorOf(x);
            for (int iter = 0; iter < 12 && !double.IsNaN(err.x); iter++)
            {
                // The 50 m tolerance applies to the weighted three-part error.
                if (err.magnitude < 50) break;
                double[,] jac = new double[3, 3];
                bool failed = false;
                for (int axis = 0; axis < 3 && !failed; axis++)
                {
                    Vector3d d = Vector3d.zero;
                    d[axis] = 5;
                    Vector3d plus = errorOf(x + d);
                    Vector3d minus = errorOf(x - d);
                    if (double.IsNaN(plus.x) || double.IsNaN(minus.x))
                    {
                        failed = true;
                        break;
                    }
                    for (int row = 0; row < 3; row++) jac[row, axis] = (plus[row] - minus[row]) / 10;
                }
                Vector3d step;
                if (failed || !Solve3(jac, err, out step)) break;
                if (step.magnitude > 150) step = step.normalized * 150;
                Vector3d next = x - step;
                Vector3d nextErr = errorOf(next);
                int halvings = 0;
                while ((double.IsNaN(nextErr.x) || nextErr.magnitude > err.magnitude) && halvings++ < 4)
                {
                    step *= 0.5;
                    next = x - step;
                    nextErr = errorOf(next);
                }
                x = next;
                err = nextErr;
            }
            dv = along * x.x + across * x.y + up * x.z;
            // Only the ground miss is returned; the timing part is left out.
            return double.IsNaN(err.x) ? double.PositiveInfinity : Math.Sqrt(err.x * err.x + err.y * err.y);
        }

        // Cramer's rule for a 3x3 system
        private static bool Solve3(double[,] a, Vector3d b, out Vector3d x)
        {
            // Cramer's rule: each column is replaced with b in turn; a determinant under 1e-12
            // fails.
            x = Vector3d.zero;
            Func<double[,], double> det = m =>
                m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            double d = det(a);
            if (Math.Abs(d) < 1e-12) return false;
            for (int col = 0; col < 3; col++)
            {
                double[,] m = (double[,])a.Clone();
                for (int row = 0; row < 3; row++) m[row, col] = b[row];
                x[col] = det(m) / d;
            }
            return true;
        }

        private double TimingErrorNow(double wantUT)
        {
            // Positive means the RV would arrive after wantUT.
            Prediction p = PredictNow(false, SepPushNow());
            if (!p.valid) return double.NaN;
            return UT + p.time - wantUT;
        }

        private double SolveFor(TargetPoint tgt, ref V2 x, out Vector3d dv)
        {
            // Timed solve when an earlier RV on the same target has an impact time; an untimed
            // solve otherwise or when the timed one finds nothing.
            double wantUT = WantImpactUT(rvIndex);
            if (!double.IsNaN(wantUT))
            {
                double miss = SolveTimed(tgt, wantUT, out dv);
                if (!double.IsInfinity(miss)) return miss;
            }
            return Solve(tgt, ref x, out dv, 50);
        }

        // Velocity the RV gains on release, none while the last one is still held
        private Vector3d SepPushNow()
        {
            // The last RV stays aboard until lateFinal, so no release push is assumed for it
            // before then.
            if (!lateFinal && IsLastRV()) return Vector3d.zero;
            // Otherwise SepForward along the current flight path plus the decoupler kick.
            return vessel.obt_velocity.normalized * SepForward + DecouplerKickVector();
        }

        private Vector3d DecouplerKickVector()
        {
            Part rv = CurrentRV();
            // Zero once the RV is off the bus.
            if (rv == null || rv.vessel != vessel) return Vector3d.zero;
            // Uses the nose and outward pushes measured on an earlier release, when there are any.
            double nose = kickNose;
            double radial = double.IsNaN(kickRadial) ? 0 : kickRadial;
            // Before any measurement the nose kick is estimated from the decoupler's ejection
            // force and the RV's mass.
            if (double.IsNaN(nose))
            {
                ModuleDecouple decoupler = rv.FindModuleImplementing<ModuleDecouple>();
                double mass = rv.mass + rv.GetResourceMass();
                nose = decoupler != null && mass > 0 ? 0.5 * decoupler.ejectionForce * 0.02 / mass : 0;
            }
            Vector3d rvAxis = ((Vector3d)rv.transform.up).normalized;
            Vector3d aim = AimLine();
            // The outward direction is turned by the rotation that would bring the RV axis onto
            // the aim line.
            Vector3d radialDir = Quaternion.FromToRotation(rvAxis, aim) * (Vector3)KickRadial(rv);
            return aim * nose + radialDir * radial;
        }

        private Vector3d KickRadial(Part rv)
        {
            // RV offset from the bus part perpendicular to the bus axis, normalised; under 5 cm,
            // or NaN, gives zero.
            if (rv == null || busPart == null) return Vector3d.zero;
            Vector3d offset = Vector3d.Exclude(((Vector3d)vessel.ReferenceTransform.up).normalized,
                rv.transform.position - busPart.transform.position);
            if (!(offset.magnitude > 0.05)) return Vector3d.zero;
            return offset.normalized;
        }

        private double MissWith(TargetPoint t, Vector3d dv)
        {
            // Ground distance between the predicted impact, with dv and the release push added,
            // and the target; infinity when nothing comes down.
            Prediction p = PredictNow(false, dv + SepPushNow());
            if (!p.valid) return double.PositiveInfinity;
            return Geo.Distance(Body.Radius, p.lat, p.lon, t.lat, t.lon);
        }

        // Point the bus engine's nozzles through the centre of mass
        private void PsreGimbal(bool on)
        {
            // Only for a bus engine with thrust transforms.
            var rocket = busPart != null ? Engine(busPart) : null;
            if (rocket == null || rocket.thrustTransforms == null
                || rocket.thrustTransforms.Count == 0) return;

            // Rest rotations are captured on first use, or when the engine or the number of
            // nozzles changes.
            if (gimbalEngine != rocket || gimbalRest == null
                || gimbalRest.Length != rocket.thrustTransforms.Count)
            {
                gimbalEngine = rocket;
                gimbalRest = rocket.thrustTransforms.Select(t => t.localRotation).ToArray();
            }
            gimbalNow = 0f;
            Vector3 com = vessel.CoM;
            // Active only when asked and the bus is still attached.
            bool live = on && busPart.vessel == vessel;
            for (int i = 0; i < rocket.thrustTransforms.Count; i++)
            {
                var t = rocket.thrustTransforms[i];
                if (t == null) continue;
                if (!live)
                {
                    t.localRotation = gimbalRest[i];
                    continue;
                }
                Quaternion restWorld = t.parent != null
                    ? t.parent.rotation * gimbalRest[i] : gimbalRest[i];
                Vector3 axisD = restWorld * Vector3.forward;
                Vector3 toCom = t.position - com;
                if (toCom.sqrMagnitude < 1e-6f) { t.localRotation = gimbalRest[i]; continue; }
                // The wanted nozzle axis is the line to the centre of mass, on the same side as
                // the rest axis.
                Vector3 wantedAxis = (Vector3.Dot(axisD, toCom) >= 0 ? toCom : -toCom).normalized;
                float delta = Vector3.Angle(axisD, wantedAxis);
                Quaternion corr = Quaternion.FromToRotation(axisD, wantedAxis);
                // Corrections beyond 12° are cut to 12° by slerping the rotation.
                if (delta > PsreGimbalRange)
                {
                    corr = Quaternion.Slerp(Quaternion.identity, corr,
                        PsreGimbalRange / delta);
                    delta = PsreGimbalRange;
                }
                t.rotation = corr * restWorld;
                gimbalNow = Mathf.Max(gimbalNow, delta);
            }
            // Largest angle while the bus engine actually burns, for the end-of-burn log.
            if (phase == Phase.BusBurn && throttleCmd > 0f)
                gimbalMaxBurn = Mathf.Max(gimbalMaxBurn, gimbalNow);
        }

        private double BusAccel()
        {
            var e = Engine(busPart);
            if (e == null) return 0;
            // Full-thrust acceleration of the whole vessel; zero without an engine.
            return e.maxThrust / Math.Max(0.05, vessel.totalMass);
        }

        // Share of the bus propellant kept back for attitude control
        private double AcsReserve(ModuleEngines e)
        {
            // 9% of the bus's full load of the engine's propellants, in tonnes.
            double full = 0;
            foreach (PartResource r in busPart.Resources)
                if (r.info != null)
                    for (int i = 0; i < e.propellants.Count; i++)
                        if (e.propellants[i].name == r.info.name)
                        { full += r.maxAmount * r.info.density; break; }

            return AcsReserveFraction * full;
        }

        public double BusDvRemaining()
        {
            // Rocket equation on the whole vessel, with usable bus propellant (aboard less the
            // reserve) as the burnt mass; zero when none is usable.
            var e = Engine(busPart);
            if (e == null || busPart == null) return 0;
            double propKg = 0;
            foreach (PartResource r in busPart.Resources)
                if (r.info != null)
                    for (int i = 0; i < e.propellants.Count; i++)
                        if (e.propellants[i].name == r.info.name) { propKg += r.amount * r.info.density; break; }

            propKg = Math.Max(0, propKg - AcsReserve(e));

            double m0 = vessel.totalMass;
            double m1 = m0 - propKg;
            if (m1 <= 0.01 || propKg <= 0) return 0;
            return e.atmosphereCurve.Evaluate(0f) * 9.80665 * Math.Log(m0 / m1);
        }

        private void BusPlan()
        {
            SetThrottle(0f);
            // No RV left ends the flight.
            if (CurrentRV() == null) { Enter(Phase.Done); Log("All reentry vehicles released."); Event("All RVs released", null); return; }

            var tgt = TargetForRV(rvIndex);
            // Each plan starts the Newton solve from zero.
            solveX = V2.zero;
            Vector3d dv;
            lastSolveMiss = SolveFor(tgt, ref solveX, out dv);
            double initialMiss = lastSolveMiss;
            lastSolveUT = UT;

            double budget = BusDvRemaining();
            double needed = dv.magnitude;
            // Keep part of the budget for the warheads still to come
            double deployReserve = rvQueue != null && rvQueue.Count > rvIndex + 1 ? budget * 0.6 : budget;
            limitedBurn = needed > deployReserve && needed > 0.01;
            // A solution larger than the allowance is replaced by the best direction for a burn of
            // exactly that size.
            if (limitedBurn)
            {
                Vector3d scaled = dv * (deployReserve / needed);
                double scaledMiss = MissWith(tgt, scaled);
                double pitch, yaw;
                dv = BestLimitedDv(tgt, deployReserve, scaled, out lastSolveMiss, out pitch, out yaw);
                warning = string.Format(CultureInfo.InvariantCulture, "Target {0} beyond the PBV: {1:F0} m/s needed, {2:F0} m/s available, {3} will remain.",
                    tgt.name, needed, deployReserve, Geo.FormatDistance(lastSolveMiss));
                Log(warning);
                Log(string.Format(CultureInfo.InvariantCulture, "PBV short of range: all {0:F0} m/s burnt where they gain the most, {1:F1}° above the horizon and {2:F1}° across the track, leaving {3} (the full solution cut down to size would have left {4}).",
                    deployReserve, pitch, yaw, Geo.FormatDistance(lastSolveMiss), Geo.FormatDistance(scaledMiss)));
                Event("PBV limit", tgt.name + " beyond reach, residual " + Imperial(lastSolveMiss));
                initialMiss = lastSolveMiss;
            }
            burnDv = dv;
            burnDir = dv.sqrMagnitude > 1e-6 ? dv.normalized : vessel.obt_velocity.normalized;
            burnBestMiss = double.MaxValue;
            burnDelivered = 0;
            burnTime = 0;
            // Allowance for the whole burn, later re-aims included.
            burnAllow = Math.Min(deployReserve, Math.Max(needed, dv.magnitude));
            lastReAim = 0;
            // lastSolveMiss becomes the miss with no burn, the baseline for the skip test and the
            // coarse-pass improvement test.
            lastSolveMiss = MissWith(tgt, Vector3d.zero); planMiss = lastSolveMiss;
            double wantUT = WantImpactUT(rvIndex);
            double predicted = double.IsNaN(wantUT) ? 0 : TimingErrorNow(wantUT);
            if (!double.IsNaN(wantUT) && !double.IsNaN(predicted))
                Log(string.Format(CultureInfo.InvariantCulture,
                    "RV{0} on {1}: to come down {2:F0} s after the warhead before it there ({3:+0.0;-0.0} s on the present arc).",
                    rvIndex + 1, tgt.name, TimeOnTargetSpacing, predicted));
            // Under 400 m off, with timing within 2 s or no timing requirement, no burn is made.
            if (lastSolveMiss < NoBurnMiss)
            {
                if (double.IsNaN(predicted) || Math.Abs(predicted) < 2)
                {
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "RV{0} → {1}: trajectory is {2} off, no correction burn needed.",
                        rvIndex + 1, tgt.name, Geo.FormatDistance(lastSolveMiss)));
                    Enter(Phase.BusAlign);
                    return;
                }
            }
            Log(string.Format(CultureInfo.InvariantCulture,
                "RV{0} → {1}: correction burn of {2:F1} m/s, trajectory {3} off, solution leaves {5} (budget {4:F0} m/s).",
                rvIndex + 1, tgt.name, dv.magnitude, Geo.FormatDistance(lastSolveMiss), budget, Geo.FormatDistance(initialMiss)));
            // Corrections under 0.4 m/s go straight to alignment.
            if (dv.magnitude < 0.4) { Enter(Phase.BusAlign); return; }
            Enter(Phase.BusTurn);
        }

        private void AfterBurn(TargetPoint tgt)
        {
            double miss = MissWith(tgt, Vector3d.zero);
            lastSolveMiss = miss;
            // In the final aim with under 80 s to air, no further passes.
            if (lateFinal && TimeToAir() < LateFinalBurnTime)
            {
                Enter(Phase.BusAlign);
                return;
            }
            // A pass counts as improving on the first pass, with no baseline, or when the miss is
            // under 90% of the baseline.
            bool improving = !double.IsInfinity(miss) && (coarsePass == 0 || double.IsNaN(planMiss) || miss < planMiss * 0.9);
            if (miss > CoarseMiss && coarsePass < MaxCoarsePasses && improving && BusDvRemaining() > 1)
            {
                coarsePass++;
                Log(string.Format(CultureInfo.InvariantCulture, "Still {0} off, correcting again before turning to the release attitude ({1}/{2}).",
                    Geo.FormatDistance(miss), coarsePass, MaxCoarsePasses));
                Enter(Phase.BusPlan);
                return;
            }
            if (miss > CoarseMiss)
                Log(string.Format(CultureInfo.InvariantCulture, "{0} off and nothing more to gain from the PBV, going on to release.", Geo.FormatDistance(miss)));
            Enter(Phase.BusAlign);
        }

        private void BusTurn()
        {
            SetThrottle(0f);
            Steer(burnDir);
            // In the final aim, under 60 s to air abandons the turn.
            if (lateFinal && TimeToAir() < LateFinalTurnReserve)
            {
                Enter(Phase.BusAlign);
                return;
            }
            // The burn starts once within 3° and nearly still, or after the 120 s timeout.
            if ((NoseError(burnDir) < 3 && vessel.angularVelocityD.magnitude < 0.05) || InPhase > TurnTimeout)
            {
                engineGate = true;
                engineCuts = 0;
                gimbalMaxBurn = 0f;
                Enter(Phase.BusBurn);
            }
        }

        private void BusBurn()
        {
            var tgt = TargetForRV(rvIndex);
            var e = Engine(busPart);
            // No engine, a flameout or a non-operational engine ends the burn.
            bool flame = e == null || e.flameout || !e.isOperational;
            double dt = TimeWarp.fixedDeltaTime;
            burnTime += dt;
            // Delivered Δv integrated from engine thrust over mass, per physics step.
            if (e != null) burnDelivered += e.finalThrust / Math.Max(0.05, vessel.totalMass) * dt;

            // solution every 0.25 s
            double totalBurn = burnDv.magnitude;
            // Parked: after 30% of the burn, a miss grown past the best by more than max(1 km,
            // 10%) ends the burn, since more thrust only adds to it.
            bool parked = false;
            if (UT - lastSolveUT > 0.25)
            {
                lastSolveUT = UT;
                double miss = MissWith(tgt, Vector3d.zero);
                if (!double.IsNaN(miss) && !double.IsInfinity(miss))
                {
                    lastSolveMiss = miss;
                    if (miss < burnBestMiss) burnBestMiss = miss;
                    else if (burnDelivered > 0.3 * totalBurn && miss > burnBestMiss + Math.Max(1000, 0.1 * burnBestMiss)) parked = true;
                }
            }
            if (totalBurn > ReAimAbove && burnTime - lastReAim > ReAimInterval && burnDelivered < totalBurn - 5)
            {
                lastReAim = burnTime;
                ReAimBurn(tgt);
                totalBurn = burnDv.magnitude;
            }

            bool timeOut = lateFinal && TimeToAir() < LateFinalTurnReserve;

            // Ends on any of: within 80 m, full Δv delivered, parked, flameout, 300 s of burn, or
            // out of time in the final aim.
            if (lastSolveMiss < 80 || burnDelivered >= totalBurn || parked || flame || burnTime > 300 || timeOut)
            {
                SetThrottle(0f);
                if (flame) warning = "PBV propellant exhausted.";
                if (flame) Event("PBV propellant exhausted");
                Event("PBV burn complete", lastSolveMiss < OnTrackMiss ? "On track to target" : "Residual " + Imperial(lastSolveMiss));
                Log(string.Format(CultureInfo.InvariantCulture, "PBV burn complete: {0:F1} of {1:F1} m/s in {2:F0} s, trajectory {3} from target (PSRE gimballed up to {4:F1}°, {5} attitude cut-outs).",
                    burnDelivered, totalBurn, burnTime, Geo.FormatDistance(lastSolveMiss), gimbalMaxBurn, engineCuts));
                AfterBurn(tgt);
                return;
            }

            // follow the correction direction
            Steer(burnDir);
            double err = NoseError(burnDir);

            double a = Math.Max(0.1, BusAccel());
            double remaining = Math.Max(0, totalBurn - burnDelivered);
            double missRatio = lastSolveMiss / NoBurnMiss;
            // Throttle is the smaller of remaining Δv / acceleration and (miss / 400 m) / (2 ×
            // acceleration): 10 m/s left at 2 m/s² with 800 m to go gives min(5, 0.5) = 0.5.
            double throttle = Math.Min(remaining / a, missRatio / (a * 2));

            // Engine off while the nose is far from the burn direction
            if (engineGate && err > BurnCutAngle) { engineGate = false; engineCuts++; }
            else if (!engineGate && err < BurnRelightAngle) engineGate = true;
            // Clamped to 5–100% while the gate is open.
            SetThrottle(engineGate ? (float)Math.Max(0.05, Math.Min(1.0, throttle)) : 0f);
        }

        // Best direction for a burn of fixed size: coarse pitch sweep, then pattern search
        private Vector3d BestLimitedDv(TargetPoint tgt, double size, Vector3d start,
            out double bestMiss, out double pitchDeg, out double yawDeg)
        {
            Vector3d up = Up;
            Vector3d h = Vector3d.Exclude(up, vessel.obt_velocity).normalized;
            Vector3d c = Vector3d.Cross(up, h).normalized;

            // dirOf(pitch, yaw) gives a vector of the given size, pitched above the local
            // horizontal and yawed across the track.
            Func<double, double, Vector3d> dirOf = (pz, py) =>
            {
                double pr = pz * Math.PI / 180;
                double ry = py * Math.PI / 180;
                return (h * (Math.Cos(pr) * Math.Cos(ry))
                      + up * (Math.Sin(pr) * Math.Cos(ry))
                      + c * Math.Sin(ry)) * size;
            };
            // Starting angles come from the scaled solution.
            double startPitch = Math.Atan2(Vector3d.Dot(start, up), Vector3d.Dot(start, h)) * 180 / Math.PI;
            double startYaw = Math.Asin(Math.Max(-1.0,
                Math.Min(1.0, Vector3d.Dot(start.normalized, c)))) * 180 / Math.PI;
            if (double.IsNaN(startPitch) || double.IsNaN(startYaw)) { startPitch = 0; startYaw = 0; }
            double bestPitch = startPitch, bestYaw = startYaw;
            bestMiss = MissWith(tgt, dirOf(startPitch, startYaw));

            // Coarse pitch sweep from −40° to 80° in 10° steps at the starting yaw.
            for (double pz = -40; pz <= 80; pz += 10)
            {
                double m = MissWith(tgt, dirOf(pz, startYaw));
                if (m < bestMiss) { bestMiss = m; bestPitch = pz; bestYaw = startYaw; }
            }

            // Pattern search: try ±step in pitch and yaw, halve the step when none improves, until
            // under 0.25°; yaw stays within ±60° and pitch within −60° to 89°.
            double step = 8;
            while (step >= 0.25)
            {
                bool moved = false;
                double[,] offs = { { step, 0 }, { -step, 0 }, { 0, step }, { 0, -step } };
                for (int o = 0; o < 4; o++)
                {
                    double pz = bestPitch + offs[o, 0];
                    double py = Math.Max(-60, Math.Min(60, bestYaw + offs[o, 1]));
                    if (pz < -60 || pz > 89) continue;
                    double m = MissWith(tgt, dirOf(pz, py));
                    if (m < bestMiss) { bestMiss = m; bestPitch = pz; bestYaw = py; moved = true; }
                }
                if (!moved) step *= 0.5;
            }
            pitchDeg = bestPitch;
            yawDeg = bestYaw;
            return dirOf(bestPitch, bestYaw);
        }

        private void ReAimBurn(TargetPoint tgt)
        {
            // Limited burn: re-optimise the direction for what is left of the allowance and reset
            // best-miss tracking.
            if (limitedBurn)
            {
                double remain = Math.Max(0, burnAllow - burnDelivered);
                if (remain < 1) return;
                double m;
                double pitch, yaw;
                Vector3d dir = BestLimitedDv(tgt, remain, burnDir * remain, out m, out pitch, out yaw);
                burnDir = dir.normalized;
                burnDv = burnDir * (burnDelivered + remain);
                burnBestMiss = double.MaxValue;
                return;
            }
            // Full burn: re-solve from zero, cap to what is left, and accept the new direction
            // only within 45° of the present one.
            V2 x = V2.zero;
            Vector3d dv;
            if (double.IsInfinity(SolveFor(tgt, ref x, out dv)) || dv.sqrMagnitude < 1e-6) return;
            double remainFull = Math.Max(0, burnAllow - burnDelivered);
            if (dv.magnitude > remainFull && remainFull > 0.01) dv *= remainFull / dv.magnitude;
            if (Vector3d.Angle(dv, burnDir) > 45) return;
            burnDir = dv.normalized;
            burnDv = burnDir * (burnDelivered + dv.magnitude);
            burnBestMiss = double.MaxValue;
        }

        private Vector3d AimLine()
        {
            // The last warhead is aimed along the flight path it will have at release
            if (!lateFinal && IsLastRV())
            {
                // ReleaseIn is the time until that release.
                Vector3d dir = FlightDirectionAt(ReleaseIn);
                if (dir.sqrMagnitude > 0.5) return dir;
            }
            return vessel.obt_velocity.normalized;
        }

        // Flight-path direction the given time from now, zero where there is no orbit or no speed
        private Vector3d FlightDirectionAt(double secondsAhead)
        {
            // Zero when there is no orbit, a negative or NaN time, or too little speed.
            Orbit o = vessel != null ? vessel.orbit : null;
            if (o == null || secondsAhead < 0 || double.IsNaN(secondsAhead)) return Vector3d.zero;
            // Orbit velocities are converted to world axes with the xzy swizzle.
            Vector3d velNow = o.getOrbitalVelocityAtUT(UT).xzy;
            Vector3d velLater = o.getOrbitalVelocityAtUT(UT + secondsAhead).xzy;
            if (velNow.sqrMagnitude < 1 || velLater.sqrMagnitude < 1 || vessel.obt_velocity.sqrMagnitude < 1) return Vector3d.zero;
            // Rotate the later direction by how far the orbit's own frame differs from the vessel's velocity now
            var swing = Quaternion.FromToRotation(velNow.normalized, vessel.obt_velocity.normalized);
            return ((Vector3d)(swing * (Vector3)velLater.normalized)).normalized;
        }

        private double DeployRange
        {
            get
            {
                // Distances are scaled down on bodies smaller than the reference radius, never up.
                double worldScale = Math.Min(1.0, Body != null ? Body.Radius / 6371000.0 : 1.0);
                if (MirvLoad)
                {
                    float leadKm = DeployLeadKm;
                    // A multi-RV bus without a guidance module has no deploy range; MaxValue makes
                    // deployment start at once.
                    if (leadKm < 0) return double.MaxValue;
                    return leadKm * 1000.0 * worldScale;
                }
                // A single RV uses 2000 km × the scale.
                return 2000000.0 * worldScale;
            }
        }
        private bool MirvLoad { get { return rvQueue != null && rvQueue.Count > 1; } }

        private float DeployLeadKm
        {
            get
            {
                // Lead from the bus's guidance module, −1 when the bus part or module is missing.
                var mm = busPart != null ? busPart.FindModuleImplementing<MM3GuidanceModule>() : null;
                return mm != null ? mm.deployLeadKm : -1f;
            }
        }
        private double NearestTargetDistance()
        {
            // Checks the targets of the RVs not yet released; with no queue the current index is
            // still checked once.
            double best = double.MaxValue;
            int total = rvQueue != null ? rvQueue.Count : 0;
            for (int i = Math.Max(0, rvIndex); i < Math.Max(total, rvIndex + 1); i++)
            {
                var t = TargetForRV(i);
                if (t == null) continue;
                best = Math.Min(best, Geo.Distance(Body.Radius,
                    vessel.latitude, Geo.WrapLon(vessel.longitude), t.lat, t.lon));
            }
            return best;
        }

        private double DeployTimeNeeded()
        {
            // With three RVs left: 2 × 100 + 60 + 160 = 420 s.
            return ((rvQueue != null ? Math.Max(1, rvQueue.Count - Math.Max(0, rvIndex)) : 1) - 1)
                * DeployTimePerRV + DeployTimeLast + LateHoldLead;
        }
        private double TimeToDeploy()
        {
            // The earlier of reaching DeployRange at current horizontal speed (at least 100 m/s)
            // and being DeployTimeNeeded from the air: 500 km beyond the deploy range at 5 km/s is
            // 100 s.
            double speed = Math.Max(100, vessel.horizontalSrfSpeed);
            double byRange = (NearestTargetDistance() - DeployRange) / speed;
            double air = TimeToAir();
            double byAir = air > 1e8 ? double.MaxValue : air - DeployTimeNeeded();
            return Math.Max(0, Math.Min(byRange, byAir));
        }

        private Vector3d CruiseAttitude()
        {
            // Flight direction at the moment deployment is due, so the cruise attitude is already
            // lined up.
            Vector3d dir = FlightDirectionAt(TimeToDeploy());
            return dir.sqrMagnitude > 0.5 ? dir.normalized : vessel.obt_velocity.normalized;
        }

        private void BusCruise()
        {
            SetThrottle(0f);
            transCmd = Vector3.zero;
            // The hold attitude is renewed on entry, when unset, or every CruiseAimEvery seconds.
            if (InPhase < 0.1 || holdFixed.sqrMagnitude < 0.5 || UT - cruiseAimUT > CruiseAimEvery)
            {
                holdFixed = CruiseAttitude();
                cruiseAimUT = UT;
            }
            Steer(holdFixed);
            double dist = NearestTargetDistance();
            double toAir = TimeToAir();
            // Deployment also starts early when the air is closer than the time all releases need.
            bool airSoon = toAir < 1e8 && toAir < DeployTimeNeeded();
            if (dist > DeployRange && !airSoon) return;
            if (dist > DeployRange)
                Log(string.Format(CultureInfo.InvariantCulture, "{0} to the nearest target, but the air only {1:F0} s away: deployment begins early, it needs about {2:F0} s.",
                    Geo.FormatDistance(dist), toAir, DeployTimeNeeded()));
            deployStarted = true;
            // Clearing the hold attitude makes the next hold recompute it.
            holdFixed = Vector3d.zero;
            fineTrims = 0;
            retrim = 0;
            coarsePass = 0;
            Log(string.Format(CultureInfo.InvariantCulture, "{0} to the nearest target: deployment begins, the bus brings itself to each release point.", Geo.FormatDistance(dist)));
            Event("PBV deployment", string.Format(CultureInfo.InvariantCulture, "{0} to target - {1}", Imperial(dist), AltFt(vessel)));
            Enter(Phase.BusPlan);
        }

        private void BusAlign()
        {
            SetThrottle(0f);
            // The first alignment after the first correction sends the bus to cruise while still
            // beyond the deploy range.
            if (!deployStarted)
            {
                double dist = NearestTargetDistance();
                if (dist > DeployRange)
                {
                    Log(string.Format(CultureInfo.InvariantCulture, "First correction done, {0} to the nearest target: coasting with all warheads until {1}, lined up along the flight path towards the targets.",
                        Geo.FormatDistance(dist), Geo.FormatDistance(DeployRange)));
                    Event("PBV coast", "All RVs on board until deployment at " + Imperial(DeployRange));
                    Enter(Phase.BusCruise);
                    return;
                }
                deployStarted = true;
            }
            Vector3d aim = AimLine();
            Part rv = CurrentRV();
            Vector3d cmd = aim;
            double offAngle;
            // With the RV attached, the bus is turned so the RV's axis, not the bus's, lies on the
            // aim line.
            if (rv != null && rv.vessel == vessel)
            {
                // Turn the bus so the RV's own axis lies on the aim line
                Vector3d rvAxis = ((Vector3d)rv.transform.up).normalized;
                Vector3d busAxis = ((Vector3d)vessel.ReferenceTransform.up).normalized;
                cmd = ((Vector3d)(Quaternion.FromToRotation(rvAxis, aim) * (Vector3)busAxis)).normalized;
                offAngle = Vector3d.Angle(rvAxis, aim);
            }
            else
            {
                offAngle = NoseError(aim);
            }
            Steer(cmd);
            holdCmd = cmd;
            // Under 25 s to air in the final aim, the RV goes without further alignment.
            if (lateFinal && TimeToAir() < LateReleaseGuard)
            {
                Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: {1:F0} s to the atmosphere, released as it is ({2:F1}° off its flight path).", rvIndex + 1, TimeToAir(), offAngle));
                transCmd = Vector3.zero;
                Enter(Phase.BusRelease);
                return;
            }
            // A ready last RV waits here until 100 s to air, then gets a fresh trim round.
            if (finalReady)
            {
                if (TimeToAir() > LateReleaseAt) return;
                finalReady = false;
                fineTrims = 0;
            }
            // Aligned when within 2° and nearly still, or after the turn timeout.
            if ((offAngle < 2 && vessel.angularVelocityD.magnitude < 0.05) || InPhase > TurnTimeout)
            {
                TargetPoint tgt = TargetForRV(rvIndex);
                if (tgt != null)
                {
                    double miss = MissWith(tgt, Vector3d.zero);
                    // Fine trim first when the miss is above 40 m and trims remain.
                    if (miss > FineGoal && miss < 1e7 && fineTrims < MaxFineTrims && StartTrim(tgt, miss)) return;
                    // Re-plan threshold: 800 m normally, 150 m once the trims are used up; at most
                    // two re-plans per RV.
                    double limit = fineTrims >= MaxFineTrims ? ShortBurnMiss : 800;
                    if (retrim < 2 && miss > limit && miss < 1e7 && BusDvRemaining() > 1)
                    {
                        if (!lateFinal || TimeToAir() > LateFinalBurnTime)
                        {
                            retrim++;
                            fineTrims = 0;
                            Log(string.Format(CultureInfo.InvariantCulture, "Trajectory {0} off before release, re-correcting.", Geo.FormatDistance(miss)));
                            Enter(Phase.BusPlan);
                            return;
                        }
                    }
                    if (fineTrims > 0)
                        Log(string.Format(CultureInfo.InvariantCulture, "RV{0} trajectory {1} from the aim point before release.", rvIndex + 1, Geo.FormatDistance(miss)));
                }
                if (rv != null)
                    Log(string.Format(CultureInfo.InvariantCulture, "RV{0} aligned prograde, {1:F2}° residual.", rvIndex + 1, offAngle));
                // The last RV is held on the bus until the descent rather than released now.
                if (!lateFinal && IsLastRV())
                {
                    Log(string.Format(CultureInfo.InvariantCulture, "RV{0} stays on the bus until the descent, about {1:F0} s before the atmosphere.", rvIndex + 1, LateReleaseAt));
                    Enter(Phase.BusHold);
                    return;
                }
                if (lateFinal && TimeToAir() > LateReleaseAt)
                {
                    finalReady = true;
                    Log(string.Format(CultureInfo.InvariantCulture, "RV{0} ready, released at T-0 in {1:F0} s.", rvIndex + 1, TimeToAir() - LateReleaseAt));
                    return;
                }
                Enter(Phase.BusRelease);
            }
        }

        public bool FinalAimRunning { get { return lateFinal; } }
        public bool FinalAimReady { get { return finalReady; } }

        private bool IsLastRV()
        {
            // False with no queue.
            return rvQueue != null && rvIndex == rvQueue.Count - 1;
        }

        private double TimeToAirFromOrbit()
        {
            return TimeToAirOf(vessel);
        }

        // Time along the Kepler orbit until the top of the atmosphere, NaN when the orbit never gets there
        private static double TimeToAirOf(Vessel ves)
        {
            // Zero when already inside the atmosphere radius; NaN for unbound orbits, nearly
            // circular ones, and orbits that never cross the atmosphere radius.
            if (ves == null || ves.mainBody == null) return double.NaN;
            CelestialBody b = ves.mainBody;
            double mu = b.gravParameter;
            double rAir = b.Radius + (b.atmosphere ? b.atmosphereDepth : 0);
            Vector3d r = ves.CoMD - b.position;
            Vector3d v = ves.obt_velocity;
            double rMag = r.magnitude;
            if (rMag <= rAir) return 0;
            double energy = v.sqrMagnitude / 2 - mu / rMag;
            if (energy >= 0) return double.NaN;
            double sma = -mu / (2 * energy);
            // Eccentricity vector from r and v.
            Vector3d eVec = ((v.sqrMagnitude - mu / rMag) * r - Vector3d.Dot(r, v) * v) / mu;
            double ecc = eVec.magnitude;
            if (ecc < 1e-6 || sma * (1 - ecc) > rAir || sma * (1 + ecc) < rAir) return double.NaN;
            double p = sma * (1 - ecc * ecc);
            // Current true anomaly, negative when descending.
            double nuNow = Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(eVec, r) / (ecc * rMag))));
            if (Vector3d.Dot(r, v) < 0) nuNow = -nuNow;
            // The descending crossing of the atmosphere radius, with negative true anomaly.
            double nuAir = -Math.Acos(Math.Max(-1, Math.Min(1, (p / rAir - 1) / ecc)));
            double n = Math.Sqrt(mu / (sma * sma * sma));
            double dM = MeanAnomaly(nuAir, ecc) - MeanAnomaly(nuNow, ecc);
            // The mean anomaly difference is wrapped into [0, 2π), so the next crossing ahead is
            // used.
            dM -= 2 * Math.PI * Math.Floor(dM / (2 * Math.PI));
            return dM / n;
        }

        private static double MeanAnomaly(double nu, double e)
        {
            // Eccentric anomaly from true anomaly through the tangent half-angle form, then
            // Kepler's equation.
            double E = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(nu / 2));
            return E - e * Math.Sin(E);
        }

        public double ReleaseIn
        {
            get {
                // Seconds until the last RV's release at 100 s to air; −1 when no hold is in
                // progress or the air is not coming.
                if (vessel == null) return -1;
                bool holding = phase == Phase.BusHold
                    || (IsLastRV() && (phase == Phase.BusPlan || phase == Phase.BusTurn
                        || phase == Phase.BusBurn || phase == Phase.BusAlign
                        || phase == Phase.BusTrim || phase == Phase.BusRelease));
                if (!holding) return -1;
                double t = TimeToAir();
                return t > 1e8 ? -1 : Math.Max(0, t - LateReleaseAt);
            }
        }
        private double TimeToAir()
        {
            // Kepler time first; otherwise a straight fall at the current vertical speed, or 1e9
            // when not sinking faster than 1 m/s.
            double t = TimeToAirFromOrbit();
            if (!double.IsNaN(t)) return t;

            double airTop = Body.atmosphere ? Body.atmosphereDepth : 0;
            double vs = vessel.verticalSpeed;
            if (vs > -1.0) return 1e9;
            return Math.Max(0, (vessel.altitude - airTop) / -vs);
        }

        private void BusHold()
        {
            SetThrottle(0f);
            transCmd = Vector3.zero;
            // The attitude at entry is held through the coast.
            if (InPhase < 0.1 || holdFixed.sqrMagnitude < 0.5)
                holdFixed = ((Vector3d)vessel.ReferenceTransform.up).normalized;
            Steer(holdFixed);
            // Until 160 s from the air the bus just holds and watches for drift.
            if (TimeToAir() > LateHoldLead)
            {
                CheckHoldDrift();
                return;
            }
            lateFinal = true;
            finalReady = false;
            fineTrims = 0;
            retrim = 0;
            Log(string.Format(CultureInfo.InvariantCulture, "Descending, {0:F0} s to the atmosphere at {1:F0} km: final aim and release of RV{2}.",
                TimeToAir(), vessel.altitude / 1000, rvIndex + 1));
            holdFixed = Vector3d.zero;
            Enter(Phase.BusAlign);
        }

        private void CheckHoldDrift()
        {
            if (InPhase < 0.1)
            {
                // Entry schedules the first drift check 20 s on and clears the baseline.
                holdCheckUT = UT + HoldCheckInterval;
                holdBaseMiss = double.NaN;
                return;
            }
            if (UT < holdCheckUT || holdFixes >= MaxHoldFixes) return;
            holdCheckUT = UT + HoldCheckInterval;
            // No corrections within 310 s of the air.
            if (TimeToAirFromOrbitOrAir() < 310) return;
            TargetPoint tgt = TargetForRV(rvIndex);
            if (tgt == null) return;
            double miss = MissWith(tgt, Vector3d.zero);
            if (double.IsNaN(miss) || miss > 1e7) return;
            // The first reading becomes the baseline.
            if (double.IsNaN(holdBaseMiss))
            {
                holdBaseMiss = miss;
                return;
            }
            // Growth of 3 km over the baseline sends the bus back to planning.
            if (miss - holdBaseMiss < HoldFixMiss) return;
            holdFixes++;
            fineTrims = 0;
            retrim = 0;
            coarsePass = 0;
            holdFixed = Vector3d.zero;
            Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: trajectory drifted {1} off on the coast, correcting now ({2}/{3}).",
                rvIndex + 1, Geo.FormatDistance(miss), holdFixes, MaxHoldFixes));
            Enter(Phase.BusPlan);
        }

        private double TimeToAirFromOrbitOrAir()
        {
            double t = TimeToAir();
            return double.IsNaN(t) ? 1e9 : t;
        }

        public void LateReleaseWarpGuard()
        {
            if (vessel == null) return;
            bool physicsWarp = TimeWarp.WarpMode == TimeWarp.Modes.LOW;
            // In precision phases physics warp is stopped and its rate remembered.
            if (PrecisionPhase)
            {
                if (physicsWarp && TimeWarp.CurrentRateIndex > 0)
                {
                    trimWarpIndex = Math.Max(trimWarpIndex, TimeWarp.CurrentRateIndex);
                    TimeWarp.SetRate(0, true, true);
                }
            }
            else if (trimWarpIndex > 0 && UT - releaseSettleUT > 8)
            {
                // Give back the physics warp taken away for the precision work
                if ((OnBus || phase == Phase.BusBrake) && TimeWarp.CurrentRateIndex == 0 && WarheadsClearOfAir())
                {
                    // 8 s after the last precision phase the remembered physics warp comes back,
                    // at most index 3, if the bus is still working and no released warhead is near
                    // the air.
                    TimeWarp.fetch.Mode = TimeWarp.Modes.LOW;
                    TimeWarp.SetRate(Math.Min(trimWarpIndex, 3), true, true);
                }
                trimWarpIndex = 0;
            }
            // Nothing more to do at normal speed.
            if (TimeWarp.CurrentRate <= 1f) return;
            if (phase == Phase.BusCruise)
            {
                double toDeploy = TimeToDeploy();
                // Rails warp in cruise stops when deployment is less than 30 s plus half the warp
                // rate away.
                if (!physicsWarp && toDeploy < 30 + 0.5 * TimeWarp.CurrentRate)
                {
                    TimeWarp.SetRate(0, true, true);
                    ScreenMessages.PostScreenMessage("Minuteman III: on-rails warp stopped, the bus begins deploying its warheads – physics warp up to 4x carries on", 6f, ScreenMessageStyle.UPPER_LEFT);
                }
                return;
            }
            // Rails warp is not allowed during active bus work.
            if (OnBus && phase != Phase.BusHold && TimeWarp.WarpMode == TimeWarp.Modes.HIGH)
            {
                TimeWarp.SetRate(0, true, true);
                if (Time.time > nextWarpNote)
                {
                    nextWarpNote = Time.time + 10f;
                    ScreenMessages.PostScreenMessage("Minuteman III: the bus is correcting – on-rails warp held off, physics warp (Alt + . ) keeps it working", 6f, ScreenMessageStyle.UPPER_LEFT);
                }
                return;
            }
            if (phase != Phase.BusHold || physicsWarp) return;
            // In the hold, rails warp stops 190 s plus half the rate before the air: 240 s at
            // 100×.
            double lead = 190 + 0.5 * TimeWarp.CurrentRate;
            if (TimeToAir() < lead)
            {
                TimeWarp.SetRate(0, true, true);
                ScreenMessages.PostScreenMessage("Minuteman III: on-rails warp stopped, the warhead is released shortly before reentry – physics warp up to 4x carries on", 6f, ScreenMessageStyle.UPPER_LEFT);
            }
        }

        private bool PrecisionPhase
        {
            get
            {
                // Reading this property also stamps releaseSettleUT whenever it is true.
                bool precise = phase == Phase.BusTrim || phase == Phase.BusAlign || phase == Phase.BusRelease;
                if (precise) releaseSettleUT = UT;
                return precise;
            }
        }

        private bool WarheadsClearOfAir()
        {
            // False if any RV without a logged impact is within 30 s of falling to the atmosphere
            // top at its present sink rate.
            foreach (ReleasedRV r in released)
            {
                if (r.impactLogged) continue;
                Vessel v = r.Vessel;
                if (v == null || v.mainBody == null || !v.mainBody.atmosphere) continue;
                double top = v.mainBody.atmosphereDepth;
                if (v.altitude < top + 30 * Math.Max(0, -v.verticalSpeed)) return false;
            }
            return true;
        }

        private double BrakeProgress()
        {
            // Opening speed along brakeDir from the last released RV since the brake began; when
            // that RV is not loaded separately, the bus's own speed loss is used instead.
            Vessel rv = released.Count > 0 ? released[released.Count - 1].Vessel : null;
            if (rv == null || rv == vessel || !rv.loaded) return brakeStartSpeed - vessel.obt_velocity.magnitude;
            return Vector3d.Dot(rv.obt_velocity - vessel.obt_velocity, brakeDir) - brakeStartRel;
        }

        private void BusBrake()
        {
            SetThrottle(0f);
            Steer(brakeDir);
            double progress = BrakeProgress();
            // One second in, a backaway that has gained under 0.01 m/s is reversed and restarted
            // from new baselines.
            if (!brakeSignChecked && UT >= brakeSignCheckUT)
            {
                brakeSignChecked = true;
                if (progress < 0.01)
                {
                    brakeSign = -brakeSign;
                    brakeT0 = UT;
                    Log("Backaway thrust was pushing the wrong way, reversed.");
                    brakeStartSpeed = vessel.obt_velocity.magnitude;
                    Vessel rv = released.Count > 0 ? released[released.Count - 1].Vessel : null;
                    brakeStartRel = rv != null && rv != vessel && rv.loaded
                        ? Vector3d.Dot(rv.obt_velocity - vessel.obt_velocity, brakeDir) : 0;
                    progress = 0;
                }
            }
            // Ends after BusBrakeTime from brakeT0, or after 30 s in the phase.
            if ((brakeSignChecked && UT - brakeT0 >= BusBrakeTime) || InPhase > 30)
            {
                translateZ = 0f;
                SetPairJets(true);
                if (busJets != null && busJets.Ok)
                    Log(string.Format(CultureInfo.InvariantCulture, "Backaway burn on the forward thrusters: {0:+0.00;-0.00} m/s apart from the warhead in {1:F1} s ({2:F2} m/s of thrust, {3} jet-frames fired, {4} without propellant).",
                        progress, InPhase, busJets.BackawayImpulse / Math.Max(0.05, vessel.GetTotalMass()), busJets.BackawayFired, busJets.BackawayStarved));
                else
                    Log(string.Format(CultureInfo.InvariantCulture, "Backaway burn on the forward thrusters: {0:+0.00;-0.00} m/s in {1:F1} s.", progress, InPhase));
                // Next RV; every per-RV counter and the final-aim flags are reset.
                rvIndex++;
                releaseFired = false;
                retrim = 0;
                fineTrims = 0;
                lateFinal = false;
                finalReady = false;
                coarsePass = 0;
                if (CurrentRV() != null)
                    Log(string.Format(CultureInfo.InvariantCulture, "Next warhead: RV{0} of {1}.", rvIndex + 1, rvQueue != null ? rvQueue.Count : 0));
                Enter(Phase.BusPlan);
                return;
            }
            translateZ = (float)brakeSign;
        }

        private void SetPairJets(bool on)
        {
            if (busPart == null) return;
            // Nothing to toggle when busJets drives the thrusters.
            if (busJets != null && busJets.Ok) return;
            // Only thrusters named RCSthruster are toggled.
            foreach (ModuleRCS rcs in busPart.FindModulesImplementing<ModuleRCS>())
                if (rcs.thrusterTransformName == "RCSthruster") rcs.rcsEnabled = on;
        }

        private void FlyByWire(FlightCtrlState s)
        {
            if (!Active) return;
            s.mainThrottle = throttleCmd;
            if (translateZ != 0f) s.Z = translateZ;
            // Trim translation takes over from translateZ.
            if (transCmd != Vector3.zero)
            {
                s.X = transCmd.x;
                s.Y = transCmd.y;
                s.Z = transCmd.z;
            }
            // AttitudeControl writes the rotation inputs when own control is on.
            if (ownAttitude) AttitudeControl(s);
            // During the backaway only Z translation is kept.
            if (phase == Phase.BusBrake)
            {
                s.pitch = 0f;
                s.yaw = 0f;
                s.roll = 0f;
                s.X = 0f;
                s.Y = 0f;
            }
            if (!OnBus) return;
            // Bus thrusters are set up the first time a bus phase runs with the bus attached.
            if (busJets == null && busPart != null && busPart.vessel == vessel)
            {
                busJets = new BusJets(busPart);
                if (busJets.Ok) busJets.TakeOver(true);
            }
            if (busJets != null && busJets.Ok)
            {
                Vector3 trimDemand = phase == Phase.BusTrim ? trimDemandWorld : Vector3.zero;
                bool backaway = phase == Phase.BusBrake && translateZ != 0f;
                busJets.EngineBurning = phase == Phase.BusBurn && throttleCmd > 0f;
                // busJets gets the turn demand only while this class does the attitude control,
                // and takes over every rotation and translation axis.
                busJets.Tick(vessel, ownAttitude ? turnErrorWorld : Vector3.zero, trimDemand, backaway, TimeWarp.fixedDeltaTime);
                s.pitch = 0f;
                s.yaw = 0f;
                s.roll = 0f;
                s.X = 0f;
                s.Y = 0f;
                s.Z = 0f;
                return;
            }
            // Otherwise the game's RCS gets pulsed inputs.
            PulseJets(s);
        }

        private bool OnBus
        {
            get
            {
                // Every bus phase from separation to release, cruise included.
                return phase == Phase.BusSeparation || phase == Phase.BusSepBurn || phase == Phase.BusPlan
                    || phase == Phase.BusTurn || phase == Phase.BusBurn || phase == Phase.BusAlign
                    || phase == Phase.BusTrim || phase == Phase.BusHold || phase == Phase.BusBrake
                    || phase == Phase.BusRelease || phase == Phase.BusCruise;
            }
        }

        // Turn proportional inputs into fixed-length full pulses
        private void PulseJets(FlightCtrlState s)
        {
            float dt = TimeWarp.fixedDeltaTime;
            bool braking = phase == Phase.BusBrake;
            for (int axis = 0; axis < 6; axis++)
            {
                // During braking Z is left as set, not pulsed.
                if (axis == 5 && braking) continue;
                float input;
                switch (axis)
                {
                    case 0: input = s.pitch; break;
                    case 1: input = s.yaw; break;
                    case 2: input = s.roll; break;
                    case 3: input = s.X; break;
                    case 4: input = s.Y; break;
                    default: input = s.Z; break;
                }
                float output;
                if (pulseLeft[axis] > 0f)
                {
                    output = pulseSign[axis];
                    pulseLeft[axis] -= dt;
                }
                else
                {
                    // Idle input slowly bleeds off the accumulator.
                    if (Math.Abs(input) < 0.0001f) pulseAcc[axis] *= 0.9f;
                    // Accumulated input × time, clamped to ±0.16.
                    pulseAcc[axis] = Mathf.Clamp(pulseAcc[axis] + input * dt, -0.16f, 0.16f);
                    // A pulse fires each time 0.08 has built up: input 0.5 at 0.02 s adds 0.01 a
                    // frame, so about every eight frames a four-frame full pulse follows.
                    if (Math.Abs(pulseAcc[axis]) >= PulseLength)
                    {
                        pulseSign[axis] = Math.Sign(pulseAcc[axis]);
                        pulseAcc[axis] -= pulseSign[axis] * PulseLength;
                        pulseLeft[axis] = PulseLength - dt;
                        output = pulseSign[axis];
                    }
                    else
                    {
                        output = 0f;
                    }
                }
                switch (axis)
                {
                    case 0: s.pitch = output; break;
                    case 1: s.yaw = output; break;
                    case 2: s.roll = output; break;
                    case 3: s.X = output; break;
                    case 4: s.Y = output; break;
                    default: s.Z = output; break;
                }
            }
        }

        private float BusDeadbandNow()
        {
            // Tight deadband in the precise phases, looser while burning, widest in hold and
            // cruise.
            switch (phase)
            {
                case Phase.BusAlign:
                case Phase.BusTrim:
                case Phase.BusRelease:
                    return BusAngleDeadband;
                case Phase.BusBurn:
                    return 1.2f;
                case Phase.BusHold:
                case Phase.BusCruise:
                    return CoastDeadband;
                default:
                    return BusAngleDeadband;
            }
        }

        // Rate command towards the attitude target, braked so it stops on it
        private void AttitudeControl(FlightCtrlState s)
        {
            // While stage 1 is still in the silo tube all inputs are zero.
            if (phase == Phase.Ascent1 && silo != null && silo.InTube(vessel))
            {
                s.pitch = s.roll = s.yaw = 0f;
                lastU = lastURaw = Vector3.zero;
                return;
            }
            Transform rt = vessel.ReferenceTransform;
            // Single rotation from the nose to the target; roll about the nose is not commanded.
            Quaternion turn = Quaternion.FromToRotation(rt.up, ((Vector3)attTarget).normalized);
            float angle;
            Vector3 axis;
            turn.ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            float maxRate = ascentGains ? AscMaxRate : BusMaxRate;
            float rateGain = ascentGains ? AscRateGain : BusRateGain;
            float brakeAccel = ascentGains ? AscBrakeAccel : BusBrakeAccel;
            float ctrlGain = ascentGains ? AscCtrlGain : BusCtrlGain;
            // Ascent uses no deadband.
            float deadband = ascentGains ? 0f : BusDeadbandNow();
            bool settled = float.IsNaN(axis.x) || axis.sqrMagnitude < 0.5f || Mathf.Abs(angle) < deadband;
            if (settled)
            {
                axis = Vector3.zero;
                angle = 0f;
            }
            float err = Mathf.Max(0f, Mathf.Abs(angle) - deadband);
            // Rate command = min(max rate, gain × error, 0.8 √(2 × brake accel × error)): on the
            // bus, 10° beyond the deadband gives min(5, 6, 7.2) = 5°/s, and 1° beyond gives
            // 0.6°/s.
            float rate = Mathf.Min(maxRate, Mathf.Min(rateGain * err, 0.8f * Mathf.Sqrt(2f * brakeAccel * err)));
            // At least 0.03°/s inwards outside the deadband on the bus.
            if (!ascentGains && !settled) rate = Mathf.Max(rate, MinInwardRate);
            bool holding = phase == Phase.BusHold || phase == Phase.BusCruise;
            if (holding && err < 2f) rate = Mathf.Min(rate, HoldDriftRate);
            Vector3 wantWorld = axis * (Mathf.Sign(angle) * rate * Mathf.Deg2Rad);
            Vector3 want = Quaternion.Inverse(rt.rotation) * wantWorld;
            Rigidbody rb = vessel.rootPart != null ? vessel.rootPart.Rigidbody : null;
            if (rb == null) return;
            Vector3 w = Quaternion.Inverse(rt.rotation) * rb.angularVelocity;
            Vector3 rateErr = want - w;
            // The y axis, along the nose, is only damped.
            rateErr.y = -w.y;
            float tolerance = (holding ? HoldRateTolerance : settled ? BusDriftTolerance : BusRateTolerance) * Mathf.Deg2Rad;
            // Rate errors under the tolerance give the bus jets no demand.
            turnErrorWorld = rateErr.magnitude < tolerance ? Vector3.zero : rt.rotation * rateErr;
            float inputDeadband = ascentGains ? 0f : BusInputDeadband;
            // Rate error × gain, clamped to ±1 with small inputs zeroed.
            Vector3 u = new Vector3(Shape(rateErr.x * ctrlGain, inputDeadband), Shape(rateErr.y * ctrlGain, inputDeadband), Shape(rateErr.z * ctrlGain, inputDeadband));
            CheckAxisSigns(w);
            lastURaw = u;
            // Learnt axis signs are applied after the raw input is recorded for the sign check.
            u = Vector3.Scale(u, axisSign);
            s.pitch = u.x;
            s.roll = u.y;
            s.yaw = u.z;
            lastU = u;
        }

        // Correlate the inputs with the body rate response and flip an axis that answers backwards
        private void CheckAxisSigns(Vector3 w)
        {
            // Correlates the last raw input with the change in body rate that followed it, per
            // axis, when the input is at least 0.08.
            Vector3 dw = w - lastW;
            lastW = w;
            bool quiet = UT - lastFireUT < SignQuietAfterStaging;
            for (int axis = 0; axis < 3; axis++)
            {
                if (quiet || signLocked[axis] || Mathf.Abs(lastURaw[axis]) < 0.08f) continue;
                signCorr[axis] += lastURaw[axis] * dw[axis];
                signNorm[axis] += Mathf.Abs(lastURaw[axis] * dw[axis]);
                // Judged every 20 samples: correlation above 0.3 confirms and locks the sign,
                // below −0.6 flips and locks it, anything between starts a new batch.
                if (++signSamples[axis] < 20 || signNorm[axis] < 1e-6f) continue;
                float corr = signCorr[axis] / signNorm[axis];
                if (corr > 0.3f)
                {
                    signLocked[axis] = true;
                }
                else if (corr < -0.6f)
                {
                    axisSign[axis] = -axisSign[axis];
                    signLocked[axis] = true;
                    Log("Attitude control: " + (axis == 0 ? "pitch" : axis == 1 ? "roll" : "yaw") + " axis responded reversed, sign flipped.");
                }
                signCorr[axis] = signNorm[axis] = 0f;
                signSamples[axis] = 0;
            }
        }

        private static float Shape(float u, float deadband)
        {
            // Clamped to ±1; values inside the deadband become zero.
            u = Mathf.Clamp(u, -1f, 1f);
            return Mathf.Abs(u) < deadband ? 0f : u;
        }

        public void AttachControl()
        {
            if (vessel == null) return;
            // Removing first keeps the handler from being added twice.
            vessel.OnFlyByWire -= FlyByWire;
            vessel.OnFlyByWire += FlyByWire;
        }

        public void DetachControl()
        {
            if (vessel != null) vessel.OnFlyByWire -= FlyByWire;
        }

        private bool StartTrim(TargetPoint tgt, double miss)
        {
            Vector3d trim;
            // With bus thrusters, a trim purely along the hold axis is tried first, then a full
            // horizontal solve to 10 m; the full one wins if usable and at least 8 m better.
            if (busJets != null && busJets.Ok)
            {
                Vector3d axis = holdCmd.sqrMagnitude > 0.5 ? holdCmd.normalized : ((Vector3d)vessel.ReferenceTransform.up).normalized;
                double axialMiss;
                double axial = BestAxialTrim(tgt, axis, out axialMiss);
                // Axial trim counts as usable between 0.002 and 1.455 m/s and when at least 8 m
                // better than now.
                bool axialOk = !double.IsNaN(axial) && Math.Abs(axial) >= 0.002 && Math.Abs(axial) < 1.455 && axialMiss <= miss - TrimMinGain;
                Vector3d full = Vector3d.zero;
                double fullMiss = double.PositiveInfinity;
                if (!axialOk || axialMiss > FineGoal)
                {
                    V2 x = V2.zero;
                    fullMiss = Solve(tgt, ref x, out full, 10);
                }
                bool fullOk = !double.IsInfinity(fullMiss) && full.magnitude > 0.002 && full.magnitude <= TrimMaxDv && fullMiss <= miss - TrimMinGain;
                if (fullOk && (!axialOk || fullMiss < axialMiss - TrimMinGain))
                {
                    // Angle the bus must turn so the trim lies along its axis, either way round.
                    double turn = Math.Min(Vector3d.Angle(full, axis), Vector3d.Angle(full, -axis));
                    fineTrims++;
                    holdCmd = full.normalized;
                    trimDv = full;
                    trimDelivered = Vector3d.zero;
                    trimHavePrev = false;
                    winCmd = winDv = Vector3d.zero;
                    winStart = UT;
                    signWindows = 0;
                    // Full trims get 60 s instead of the default 40.
                    trimTimeout = 60;
                    vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
                    Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: fine trim across the axis, {1:F3} m/s for {2} off (leaves {3}), the bus turned {4:F0}° onto it ({5}/{6}).",
                        rvIndex + 1, full.magnitude, Geo.FormatDistance(miss), Geo.FormatDistance(fullMiss), turn, fineTrims, MaxFineTrims));
                    Enter(Phase.BusTrim);
                    return true;
                }
                if (!axialOk)
                {
                    Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: {1} off and no trim gains: along the axis it would leave {2}, the full correction {3} ({4:F3} m/s).",
                        rvIndex + 1, Geo.FormatDistance(miss), double.IsNaN(axialMiss) ? "—" : Geo.FormatDistance(axialMiss),
                        double.IsInfinity(fullMiss) ? "—" : Geo.FormatDistance(fullMiss), full.magnitude));
                    // With no usable trim either way, the count is maxed so BusAlign stops asking.
                    fineTrims = MaxFineTrims;
                    return false;
                }
                trimTimeout = TrimTimeout;
                trim = axis * axial;
            }
            else
            {
                V2 x = V2.zero;
                // Without bus thrusters the full solution is used if between 0.002 and 1.5 m/s.
                if (double.IsInfinity(SolveFor(tgt, ref x, out trim)) || trim.magnitude > TrimMaxDv || trim.magnitude < 0.002) return false;
                trimTimeout = TrimTimeout;
            }
            fineTrims++;
            trimDv = trim;
            trimDelivered = Vector3d.zero;
            trimHavePrev = false;
            winCmd = winDv = Vector3d.zero;
            winStart = UT;
            signWindows = 0;
            vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
            Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: fine trim on the attitude thrusters, {1:F3} m/s for {2} off ({3}/{4}).",
                rvIndex + 1, trim.magnitude, Geo.FormatDistance(miss), fineTrims, MaxFineTrims));
            Enter(Phase.BusTrim);
            return true;
        }

        // Golden-section search for the best velocity change along one axis
        private double BestAxialTrim(TargetPoint tgt, Vector3d axis, out double best)
        {
            // Golden-section search over −1.5 to +1.5 m/s along the axis for the smallest miss;
            // stops after 28 steps or once the bracket is under 1 mm/s.
            double lo = -TrimMaxDv;
            double hi = TrimMaxDv;
            double ratio = (Math.Sqrt(5) - 1) / 2;
            double x1 = hi - ratio * (hi - lo);
            double x2 = lo + ratio * (hi - lo);
            double m1 = MissWith(tgt, axis * x1);
            double m2 = MissWith(tgt, axis * x2);
            for (int i = 0; i < 28 && hi - lo > 0.001; i++)
            {
                if (m1 < m2)
                {
                    hi = x2;
                    x2 = x1;
                    m2 = m1;
                    x1 = hi - ratio * (hi - lo);
                    m1 = MissWith(tgt, axis * x1);
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    m1 = m2;
                    x2 = lo + ratio * (hi - lo);
                    m2 = MissWith(tgt, axis * x2);
                }
            }
            double mid = (lo + hi) / 2;
            best = MissWith(tgt, axis * mid);
            // NaN when the midpoint gives no impact.
            return double.IsInfinity(best) ? double.NaN : mid;
        }

        private void BusTrim()
        {
            SetThrottle(0f);
            Steer(holdCmd);
            double dt = TimeWarp.fixedDeltaTime;
            Vector3d vel = vessel.obt_velocity;
            Vector3d delivered = Vector3d.zero;
            // Delivered velocity this frame = change in velocity minus gravity × dt.
            if (trimHavePrev) delivered = vel - trimPrevVel - FlightGlobals.getGeeForceAtPosition(vessel.CoMD) * dt;
            trimPrevVel = vel;
            trimHavePrev = true;
            trimDelivered += delivered;
            Transform rt = vessel.ReferenceTransform;
            Vector3d right = rt.right;
            Vector3d forward = rt.forward;
            Vector3d up = rt.up;
            // Per-window delivered velocity in the bus's right, forward and up axes.
            winDv += new Vector3d(Vector3d.Dot(delivered, right), Vector3d.Dot(delivered, forward), Vector3d.Dot(delivered, up));
            // Every second, without busJets, the first three windows compare commanded and
            // delivered direction per axis and reverse any axis that pushed backwards.
            if (UT - winStart >= 1 && (busJets == null || !busJets.Ok))
            {
                // Over the first windows, flip a translation axis that moved the wrong way
                if (signWindows < 3)
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        double cmd = winCmd[axis];
                        double got = winDv[axis];
                        if (Math.Abs(cmd) > 0.05 && Math.Abs(got) > 0.002 && cmd * got < 0)
                        {
                            transSign[axis] = -transSign[axis];
                            Log("Fine trim: translation axis " + "XYZ"[axis] + " pushed the wrong way, reversed.");
                        }
                    }
                }
                signWindows++;
                winCmd = winDv = Vector3d.zero;
                winStart = UT;
            }
            Vector3d left = trimDv - trimDelivered;
            bool axialDone = false;
            // With busJets only the part along the held axis is trimmed, and only while steady
            // within 2°.
            if (busJets != null && busJets.Ok)
            {
                Vector3d axis = holdCmd.normalized;
                Steer(axis);
                double along = Vector3d.Dot(trimDv, axis) - Vector3d.Dot(trimDelivered, axis);
                bool steady = NoseError(axis) < 2 && vessel.angularVelocityD.magnitude < 0.01;
                trimDemandWorld = steady ? (Vector3)(axis * along) : Vector3.zero;
                axialDone = Math.Abs(along) < TrimDone;
            }
            else
            {
                trimDemandWorld = left;
            }
            // Ends when under 0.004 m/s is left, the axial part is done, the timeout passes or, in
            // the final aim, under 25 s to air.
            if (left.magnitude < TrimDone || axialDone || InPhase > trimTimeout || (lateFinal && TimeToAir() < LateReleaseGuard))
            {
                transCmd = Vector3.zero;
                Log(string.Format(CultureInfo.InvariantCulture, "Fine trim done: {0:F3} of {1:F3} m/s in {2:F1} s.",
                    Vector3d.Dot(trimDelivered, trimDv.normalized), trimDv.magnitude, InPhase));
                Enter(Phase.BusAlign);
                return;
            }
            // Authority ramps down below 0.15 m/s left: 0.03 m/s gives 0.2 × 0.5 = 0.1.
            double authority = Math.Min(1, left.magnitude / 0.15) * TrimAuthority;
            Vector3d local = new Vector3d(Vector3d.Dot(left, right), Vector3d.Dot(left, forward), Vector3d.Dot(left, up));
            Vector3d command = local.normalized * authority;
            winCmd += command * dt;
            // Learnt translation signs applied per axis.
            transCmd = new Vector3((float)command.x * transSign.x, (float)command.y * transSign.y, (float)command.z * transSign.z);
        }

        private void BusRelease()
        {
            Part rv = CurrentRV();
            // With no RV left, the plan phase ends the flight.
            if (rv == null)
            {
                Enter(Phase.BusPlan);
                return;
            }
            Steer(vessel.obt_velocity.normalized);
            // First frame: record the release, predict the impact and aim point, pre-arm and fire
            // the decoupler.
            if (!releaseFired)
            {
                ReleasedRV info = new ReleasedRV
                {
                    part = rv,
                    index = rvIndex,
                    target = TargetForRV(rvIndex),
                    releaseUT = UT,
                    burstHeight = BurstFor(rv)
                };
                info.prediction = PredictNow(true, default(Vector3d));
                if (info.prediction.valid) info.impactUT = UT + info.prediction.time;
                if (info.prediction.valid)
                {
                    // Aim point including the release push; the plain prediction is used when this
                    // one fails.
                    Prediction aim = PredictNow(false, vessel.obt_velocity.normalized * SepForward + DecouplerKickVector());
                    Vector3d dpos, dvel;
                    RvOffset(out dpos, out dvel);
                    // Velocity of the RV itself before release, the baseline for the kick
                    // measurement.
                    info.preVel = vessel.obt_velocity + dvel;
                    info.preUT = UT;
                    info.noseAxis = ((Vector3d)rv.transform.up).normalized;
                    info.radialAxis = KickRadial(rv);
                    if (!aim.valid) aim = info.prediction;
                    info.hasAim = true;
                    info.aimLat = aim.lat;
                    info.aimLon = aim.lon;
                }
                released.Add(info);
                releaseFired = true;
                PreArm(rv, rvIndex, info);
                Fire(rv);
                info.predUT = UT;
                string missText = info.prediction.valid
                    ? Geo.FormatDistance(Geo.Distance(Body.Radius, info.prediction.lat, info.prediction.lon, info.target.lat, info.target.lon))
                    : "no impact";
                Log(string.Format(CultureInfo.InvariantCulture, "RV{0} released (target {1}), predicted {2} {3} from it.",
                    rvIndex + 1, info.target.name, info.burstHeight > 0 ? "burst point" : "impact", missText));
                Event("RV" + (rvIndex + 1) + " released", "Target " + info.target.name + " - " + AltFt(vessel));
                return;
            }
            ReleasedRV last = released[released.Count - 1];
            // Still attached after 5 s counts as a failed release and moves on to the backaway.
            if (last.part == null || last.part.vessel == null || last.part.vessel == vessel)
            {
                if (InPhase > 5)
                {
                    Log("RV did not come off the bus.");
                    Event("RV release failure", null);
                    Enter(Phase.BusBrake);
                }
                return;
            }
            last.vessel = last.part.vessel;
            last.vessel.vesselName = "Mk12A RV-" + (last.index + 1) + " (" + last.target.name + ")";
            last.vessel.vesselType = VesselType.Probe;
            // Both vessels get wider physics ranges.
            KeepUnderPhysics(last.vessel);
            KeepUnderPhysics(vessel);
            brakeStartSpeed = vessel.obt_velocity.magnitude;
            // Backaway along the bus nose with busJets, along the velocity otherwise.
            brakeDir = busJets == null || !busJets.Ok
                ? vessel.obt_velocity.normalized
                : ((Vector3d)vessel.ReferenceTransform.up).normalized;
            brakeStartRel = Vector3d.Dot(last.vessel.obt_velocity - vessel.obt_velocity, brakeDir);
            if (busJets != null)
            {
                busJets.BackawayImpulse = 0;
                busJets.BackawayFired = busJets.BackawayStarved = 0;
            }
            // Without busJets the direction is checked after 1 s; with them it is taken as given.
            brakeSignChecked = busJets != null && busJets.Ok;
            brakeSignCheckUT = UT + 1;
            brakeT0 = UT;
            SetPairJets(false);
            Enter(Phase.BusBrake);
        }

        private void DeployChaff(ReleasedRV r, Vessel v)
        {
            // Marked done first so it is tried once per RV; nothing happens while bus and RV are
            // the same vessel or the bus is gone.
            r.chaffDone = true;
            if (busPart == null || busPart.vessel == null || busPart.vessel == v) return;
            if (chaffBus == null) chaffBus = busPart.vessel;
            int dispensers = ChaffCloud.Deploy(busPart, v);
            if (dispensers == 0) return;
            Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: chaff deployed from {1} dispensers round its path.", r.index + 1, dispensers));
            Event("Chaff deployment", "Penetration aids round RV" + (r.index + 1));
        }

        private double ChaffFloor(Vessel v)
        {
            // Fixed fractions of the atmosphere depth bound the chaff band; zero without
            // atmosphere.
            CelestialBody b = v.mainBody;
            if (b == null || !b.atmosphere) return 0;
            return b.atmosphereDepth * 0.43542857142857144;
        }

        private double ChaffTop(Vessel v)
        {
            CelestialBody b = v.mainBody;
            if (b == null || !b.atmosphere) return 0;
            return b.atmosphereDepth * 0.8708571428571429;
        }

        // Heavy chaff packets from the bus at fixed path intervals on its descent
        private void BusChaff()
        {
            if (busChaffEnded) return;
            Vessel bus = chaffBus;
            // ReferenceEquals sees a field never set; the overloaded == below also treats a
            // destroyed Unity object as null.
            if (ReferenceEquals(bus, null)) return;
            if (bus == null || bus.state == Vessel.State.DEAD || bus.mainBody == null || bus.orbit == null)
            {
                EndBusChaff(null);
                return;
            }
            Orbit o = bus.orbit;
            double alt = o.altitude;
            // Dropping below the floor ends the chaff run.
            if (alt < ChaffFloor(bus))
            {
                EndBusChaff(bus);
                return;
            }
            double dt = busChaffPrevUT > 0 ? UT - busChaffPrevUT : 0;
            busChaffPrevUT = UT;
            bool descending = Vector3d.Dot(o.pos, o.vel) < 0;
            // Packets only while descending inside the band.
            if (alt > ChaffTop(bus) || !descending || dt <= 0) return;
            double interval = ChaffInterval * Math.Min(1, bus.mainBody.Radius / 6371000.0);
            busChaffPath += o.vel.magnitude * dt;
            // The first packet comes at once, then one per interval of path; the leftover path
            // carries over.
            if (busChaffPackets > 0 && busChaffPath < interval) return;
            busChaffPath = busChaffPackets > 0 ? busChaffPath % interval : 0;
            // The packet is only shown when the bus is loaded and still holds the bus part; the
            // count advances regardless.
            if (bus.loaded && !bus.packed && busPart != null && busPart.vessel == bus)
                ChaffCloud.Packet(busPart, busChaffPackets);
            if (busChaffPackets++ == 0)
            {
                Log(string.Format(CultureInfo.InvariantCulture, "PBV: heavy chaff from its dispensers every {0:F0} km of its descent, from {1:F0} km down to {2:F0} km.",
                    interval / 1000, ChaffTop(bus) / 1000, ChaffFloor(bus) / 1000));
                Event("Heavy chaff", string.Format(CultureInfo.InvariantCulture, "PBV dispensers, every {0} - {1} alt", Imperial(interval), Ft(alt)));
            }
        }

        private void EndBusChaff(Vessel bus)
        {
            // Runs once; the summary is logged only if packets were laid.
            if (busChaffEnded) return;
            busChaffEnded = true;
            if (busChaffPackets == 0) return;
            Log(string.Format(CultureInfo.InvariantCulture, "PBV: chaff floor reached, {0} heavy chaff packets laid.", busChaffPackets));
            Event("Chaff floor", string.Format(CultureInfo.InvariantCulture, "{0} packets laid - {1} alt",
                busChaffPackets, Ft(bus != null && bus.mainBody != null ? ChaffFloor(bus) : 60960)));
        }

        private void FireSeparationMotors(ReleasedRV r, Part p, Rigidbody rb)
        {
            // Only marks the spin-up and its end time; HoldRvAttitude applies push and spin.
            r.spunUp = true;
            r.fxUntil = UT + SepBurn;
            Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: spin motors, {1:F1} m/s forward, {2:F1} rev/s spin, firing {3:F1} s.",
                r.index + 1, SepForward, SpinRate / (2 * Math.PI), SepBurn));
        }

        // Spin up the RV and keep its nose on the flight path until the air takes over
        private void HoldRvAttitude(ReleasedRV r, Vessel v, Part p)
        {
            Rigidbody rb = p.Rigidbody;
            if (rb == null) return;
            if (!r.spunUp && UT >= r.releaseUT + SpinDelay) FireSeparationMotors(r, p, rb);
            if (!r.chaffDone && UT >= r.releaseUT + ChaffDelay) DeployChaff(r, v);
            float spin = 0f;
            if (r.spunUp)
            {
                // Spin ramps linearly from zero to SpinRate over SepBurn.
                double ramp = Math.Max(0, Math.Min(1, (UT - (r.fxUntil - SepBurn)) / SepBurn));
                spin = (float)(SpinRate * ramp);
                if (UT < r.fxUntil)
                {
                    Vector3 nose = p.transform.up;
                    // The push is spread over SepBurn as a velocity change per step.
                    double step = Math.Min(TimeWarp.fixedDeltaTime, r.fxUntil - UT) / SepBurn;
                    rb.AddForce(nose * (float)(SepForward * step), ForceMode.VelocityChange);
                }
            }
            // Under warp above the air and more than 60 s out, rotation is stopped entirely.
            if (r.spunUp && UT > r.fxUntil && TimeWarp.CurrentRate > 1f && v.mainBody.atmosphere && v.altitude > v.mainBody.atmosphereDepth)
            {
                double toAir = TimeToAirOf(v);
                if (!double.IsNaN(toAir) && toAir > 60)
                {
                    rb.angularVelocity = Vector3.zero;
                    return;
                }
            }
            // In air means inside the atmosphere and faster than 50 m/s; the flight path is then
            // surface velocity.
            bool inAir = v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth && v.srfSpeed > 50;
            Vector3d flight = inAir ? v.srf_velocity : v.obt_velocity;
            if (flight.sqrMagnitude < 1) return;
            Vector3 axis = p.transform.up;
            // In dense air only the spin about the nose is set.
            if (inAir && v.dynamicPressurekPa > DenseAirKPa)
            {
                Vector3 w = rb.angularVelocity;
                if (spin > 0f)
                {
                    rb.maxAngularVelocity = Mathf.Max(rb.maxAngularVelocity, 26f);
                    rb.angularVelocity = w - axis * Vector3.Dot(w, axis) + axis * spin;
                }
                return;
            }
            Quaternion turn = Quaternion.FromToRotation(axis, ((Vector3)flight).normalized);
            float angle;
            Vector3 turnAxis;
            turn.ToAngleAxis(out angle, out turnAxis);
            if (angle > 180f) angle -= 360f;
            if (float.IsNaN(turnAxis.x) || turnAxis.sqrMagnitude < 0.5f)
            {
                turnAxis = Vector3.zero;
                angle = 0f;
            }
            // Turn rate 1.5 × error in deg/s, capped at 15 deg/s, plus spin about the nose.
            float rate = Mathf.Clamp(angle * RvTurnGain, -RvMaxTurn, RvMaxTurn) * Mathf.Deg2Rad;
            rb.maxAngularVelocity = Mathf.Max(rb.maxAngularVelocity, 26f);
            rb.angularVelocity = turnAxis * rate + axis * spin;
        }

        public void DriveSeparationFx()
        {
            // The separation effect is on for queued RVs while their burn runs.
            double now = UT;
            if (rvQueue != null)
            {
                for (int i = 0; i < rvQueue.Count; i++)
                {
                    Part rv = rvQueue[i];
                    if (rv == null) continue;
                    bool burning = false;
                    for (int j = 0; j < released.Count; j++)
                    {
                        if (released[j].part == rv && now <= released[j].fxUntil)
                        {
                            burning = true;
                            break;
                        }
                    }
                    try { rv.Effect("sepburn", burning ? 1f : 0f, -1); }
                    catch { }
                }
            }
            // RV parts not in the queue get the effect off.
            for (int i = 0; vessel != null && vessel.loaded && i < vessel.parts.Count; i++)
            {
                Part p = vessel.parts[i];
                if (p == null || !IsRole(p, PartRV)) continue;
                if (rvQueue == null || !rvQueue.Contains(p))
                {
                    try { p.Effect("sepburn", 0f, -1); }
                    catch { }
                }
            }
        }

        private static void KeepUnderPhysics(Vessel v)
        {
            KeepUnderPhysics(v, false);
        }

        // Wider load and pack ranges so separated vessels stay under physics
        private static void KeepUnderPhysics(Vessel v, bool rails)
        {
            // Applied to flying, sub-orbital, orbit and escaping ranges alike.
            if (v == null || v.vesselRanges == null) return;
            VesselRanges ranges = v.vesselRanges;
            // With rails the pack distance is 2 m, so the vessel packs almost at once; otherwise
            // 850–1050 km.
            float unpack = rails ? 1f : 850000f;
            float pack = rails ? 2f : 1.05e6f;
            foreach (VesselRanges.Situation s in new[] { ranges.flying, ranges.subOrbital, ranges.orbit, ranges.escaping })
            {
                if (s == null) continue;
                // Rewritten only when the values differ.
                if (s.unload < PhysicsRange || s.unpack != unpack || s.pack != pack)
                {
                    s.unpack = unpack;
                    s.load = 900000f;
                    s.unload = PhysicsRange;
                    s.pack = pack;
                }
            }
        }

        private void UpdateRailCoast(ReleasedRV r)
        {
            // Without an atmosphere there is no coast to put on rails.
            Vessel v = r.Vessel;
            if (v == null || v.mainBody == null || !v.mainBody.atmosphere)
            {
                r.railCoast = false;
                return;
            }
            double toAir = TimeToAirOf(v);
            bool aboveAir = v.altitude > v.mainBody.atmosphereDepth && !double.IsNaN(toAir);
            bool coast = UseRails && aboveAir;
            if (coast == r.railCoast) return;
            r.railCoast = coast;
            Log(string.Format(CultureInfo.InvariantCulture,
                coast ? "RV{0}: on rails for the coast, {1:F0} s to the air." : "RV{0}: back under physics, {1:F0} s to the air.",
                r.index + 1, toAir));
        }

        public void TrackReleased()
        {
            // Bus chaff is advanced first, then physics ranges, then each RV.
            trackFrame++;
            BusChaff();
            if (released.Count > 0)
            {
                if (busPart != null) KeepUnderPhysics(busPart.vessel);
                foreach (ReleasedRV r in released)
                {
                    if (r.impactLogged) continue;
                    UpdateRailCoast(r);
                    KeepUnderPhysics(r.Vessel, r.railCoast);
                }
            }
            foreach (ReleasedRV r in released)
            {
                if (r.impactLogged) continue;
                Vessel v = r.Vessel;
                // A vanished RV is logged as an impact if it was near the ground, else as lost.
                if (v == null)
                {
                    if (r.hasLast && NearGround(r)) LogImpactNear(r);
                    else if (r.hasLast) LogImpact(r, r.lastLat, r.lastLon, false);
                    continue;
                }
                // Still on the bus: not tracked yet.
                if (v == vessel) continue;
                if (v.LandedOrSplashed)
                {
                    LogImpact(r, v.latitude, Geo.WrapLon(v.longitude), true);
                    continue;
                }
                // Unloaded or packed: only the near-ground check, and arc keeping resets.
                if (!v.loaded || v.packed)
                {
                    if (NearGround(r)) LogImpactNear(r);
                    r.vacUT = double.NaN;
                    continue;
                }
                // Reentry below EntryInterface while descending; the armed event below ArmHeight
                // after that.
                if (!r.reentryLogged && v.altitude < EntryInterface && v.verticalSpeed < 0)
                {
                    r.reentryLogged = true;
                    Event("RV" + (r.index + 1) + " reentry", string.Format(CultureInfo.InvariantCulture, "{0:N0} ft per sec - 400,000 ft alt", v.srfSpeed * FtPerM));
                    LogWarheadArmed(r);
                }
                if (r.reentryLogged && !r.armLogged && v.radarAltitude < ArmHeight && v.verticalSpeed < 0)
                {
                    r.armLogged = true;
                    Event("RV" + (r.index + 1) + " warhead armed", "Arming and fuzing assembly - " + Ft(v.radarAltitude) + " above ground");
                }
                // Physics warp stops once a warhead descends below 60% of the atmosphere depth.
                if (TimeWarp.CurrentRate > 1f && TimeWarp.WarpMode == TimeWarp.Modes.LOW && v.mainBody.atmosphere
                    && v.altitude < v.mainBody.atmosphereDepth * ShroudAltFraction)
                {
                    TimeWarp.SetRate(0, true, true);
                    if (!r.warpNoted)
                    {
                        r.warpNoted = true;
                        ScreenMessages.PostScreenMessage("Minuteman III: reentry – physics warp off, the warhead needs the full physics rate in the dense air", 6f, ScreenMessageStyle.UPPER_LEFT);
                        Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: physics warp stopped at {1:F0} km for the reentry.", r.index + 1, v.altitude / 1000));
                    }
                }
                // A fast descent that suddenly stops more than 5 m up counts as impact at the last
                // position.
                if (r.hasLast && r.lastVs < -20 && v.srfSpeed < 1 && r.lastRadarAlt > 5)
                {
                    LogImpactNear(r);
                    continue;
                }
                r.hasLast = true;
                r.lastLat = v.latitude;
                r.lastLon = Geo.WrapLon(v.longitude);
                r.lastRadarAlt = v.radarAltitude;
                r.lastVs = v.verticalSpeed;
                // Burst band is at least 50 m or two frames of descent.
                double band = Math.Max(50, -v.verticalSpeed * TimeWarp.fixedDeltaTime * 2);
                if (v.verticalSpeed < -20 && v.radarAltitude - r.burstHeight < band)
                {
                    double lat, lon;
                    BurstCrossing(v, r.burstHeight, out lat, out lon);
                    LogImpact(r, lat, lon, true);
                    continue;
                }
                Part rp = r.part != null ? r.part : v.parts.Count > 0 ? v.parts[0] : null;
                if (rp == null) continue;
                // Kick measured once, 2–4.5 s after release.
                if (!r.kickMeasured && !double.IsNaN(r.preUT) && UT - r.preUT >= 2)
                {
                    r.kickMeasured = true;
                    if (UT - r.preUT < 4.5 && r.preVel.sqrMagnitude > 1)
                    {
                        // Velocity the separation gave the RV, gravity taken out
                        Vector3d kick = v.obt_velocity - r.preVel - FlightGlobals.getGeeForceAtPosition(v.CoMD) * (UT - r.preUT);
                        double alongPath = Vector3d.Dot(kick, r.preVel.normalized);
                        double alongNose = Vector3d.Dot(kick, r.noseAxis);
                        double outward = r.radialAxis.sqrMagnitude > 0.5 ? Vector3d.Dot(kick, r.radialAxis) : double.NaN;
                        Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: separation push {1:F3} m/s along the flight path, {2:F3} m/s across; {3:F3} along its nose, {4:F3} outward from the bus axis.",
                            r.index + 1, alongPath, Vector3d.Exclude(r.preVel.normalized, kick).magnitude, alongNose, double.IsNaN(outward) ? 0 : outward));
                        // Kicks over 2 m/s are ignored; otherwise averaged with earlier ones.
                        if (kick.magnitude < 2)
                        {
                            kickNose = double.IsNaN(kickNose) ? alongNose : 0.5 * (kickNose + alongNose);
                            if (!double.IsNaN(outward)) kickRadial = double.IsNaN(kickRadial) ? outward : 0.5 * (kickRadial + outward);
                        }
                    }
                }
                HoldRvAttitude(r, v, rp);
                KeepBallistic(r, v, rp);
                double mass = (rp.mass + rp.GetResourceMass()) * 1000;
                Vector3d vel = v.obt_velocity;
                // Drag area from the measured deceleration, weighted by dynamic pressure
                if (r.prevUT > 0 && UT > r.prevUT && v.atmDensity > 1e-5 && v.srfSpeed > 300)
                {
                    double dt = UT - r.prevUT;
                    // Deceleration along the surface velocity with gravity removed.
                    double decel = -Vector3d.Dot((vel - r.prevVel) / dt - FlightGlobals.getGeeForceAtPosition(v.CoMD), v.srf_velocity.normalized);
                    double q = 0.5 * v.atmDensity * v.srfSpeed * v.srfSpeed;
                    if (q > 300 && decel > 0)
                    {
                        // CdA = mass × deceleration / q, kept only between 0.003 and 1 m².
                        double cdA = mass * decel / q;
                        if (cdA > 0.003 && cdA < 1)
                        {
                            // Altitude bins hold q-weighted sums; the Mach bins and overall value
                            // use only samples above 2 kPa.
                            int altBin = 0;
                            while (altBin < ReleasedRV.AltBins.Length - 1 && v.altitude < ReleasedRV.AltBins[altBin]) altBin++;
                            r.cdAAltSum[altBin] += cdA * q;
                            r.cdAAltWeight[altBin] += q;
                            if (q > 2000)
                            {
                                r.cdASum += cdA * q;
                                r.cdAWeight += q;
                                int machBin = 0;
                                while (machBin < ReleasedRV.MachBins.Length - 1 && v.mach < ReleasedRV.MachBins[machBin]) machBin++;
                                r.cdAMachSum[machBin] += cdA * q;
                                r.cdAMachWeight[machBin] += q;
                            }
                        }
                    }
                }
                r.prevVel = vel;
                r.prevUT = UT;
                // Air note every 10 km of descent.
                if (v.atmDensity > 0 && v.altitude < r.nextAirNoteAlt)
                {
                    r.nextAirNoteAlt = Math.Floor(v.altitude / 10000) * 10000;
                    double[] overTarget = r.target != null ? Ballistics.ColumnTable(v.mainBody, r.target.lat, r.target.lon) : null;
                    double[] here = Ballistics.ColumnTable(v.mainBody, v.latitude, v.longitude);
                    Log(string.Format(CultureInfo.InvariantCulture, "RV{0} air at {1:F1} km: density {2:G4} kg/m³ ({3:F0} K), model over the target {4:G4}, here {5:G4}, standard {6:G4}.",
                        r.index + 1, v.altitude / 1000, v.atmDensity, v.atmosphericTemperature,
                        overTarget != null ? Ballistics.LookupPublic(overTarget, v.altitude) : double.NaN,
                        here != null ? Ballistics.LookupPublic(here, v.altitude) : double.NaN,
                        Ballistics.Density(v.mainBody, v.altitude)));
                }
                // Measured drag once its weight exceeds 10 000, otherwise the model value.
                double measuredCdA = r.cdAWeight > 10000 ? r.cdASum / r.cdAWeight : rvCdA;
                if (v.srfSpeed > 50) r.lastHeading = Ballistics.HeadingOf(v, v.srf_velocity);
                // Prediction every tenth call; airburst RVs also get a ground prediction.
                if (trackFrame % 10 == 0 && v.obt_velocity.sqrMagnitude > 1)
                {
                    double[] column = r.target != null ? Ballistics.ColumnTable(v.mainBody, r.target.lat, r.target.lon) : null;
                    r.prediction = Ballistics.Predict(v.mainBody, Ballistics.Spin(v), v.CoMD - v.mainBody.position, v.obt_velocity, mass, measuredCdA, true, 5400, r.burstHeight, column);
                    if (r.burstHeight > 0)
                        r.groundPrediction = Ballistics.Predict(v.mainBody, Ballistics.Spin(v), v.CoMD - v.mainBody.position, v.obt_velocity, mass, measuredCdA, false, 5400, 0, column);
                    r.predUT = UT;
                }
                if (UT >= r.nextNoteUT && r.prediction != null && v.obt_velocity.sqrMagnitude > 1)
                {
                    // Status log every 60 s above the air, every 5 s inside.
                    r.nextNoteUT = UT + (v.altitude > Body.atmosphereDepth ? 60 : 5);
                    string missText = r.prediction.valid
                        ? Geo.FormatDistance(Geo.Distance(Body.Radius, r.prediction.lat, r.prediction.lon, r.target.lat, r.target.lon))
                        : "no impact";
                    Vector3d nose = rp.transform.up;
                    Vector3d path = v.altitude < Body.atmosphereDepth ? v.srf_velocity : v.obt_velocity;
                    Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: {1:F1} km, {2:N0} m/s, {3:F1}° off its flight path, q {4:F1} kPa, {5} {6} from target.",
                        r.index + 1, v.altitude / 1000, path.magnitude, Vector3d.Angle(nose, path), v.dynamicPressurekPa,
                        r.burstHeight > 0 ? "predicted burst point" : "predicted impact", missText));
                }
            }
        }

        private static void BurstCrossing(Vessel v, double burstHeight, out double lat, out double lon)
        {
            // Extrapolates along surface velocity for the time to reach burst height, clamped to
            // −0.5 to 1 s.
            double above = v.radarAltitude - burstHeight;
            double vs = v.verticalSpeed;
            double t = vs < -1 ? Math.Max(-0.5, Math.Min(1, above / -vs)) : 0;
            Vector3d pos = v.CoMD + v.srf_velocity * t;
            lat = v.mainBody.GetLatitude(pos, false);
            lon = Geo.WrapLon(v.mainBody.GetLongitude(pos, false));
        }

        // Above the atmosphere, hold the RV on its Kepler arc against jumps after a physics step change
        private void KeepBallistic(ReleasedRV r, Vessel v, Part rp)
        {
            // Only in vacuum 10 km above the atmosphere, in an inertial frame, after the spin burn
            // and with the same active vessel as last frame; otherwise the state is reset.
            bool vacuum = v.mainBody.atmosphere && v.altitude > v.mainBody.atmosphereDepth + 10000;
            if (FlightGlobals.RefFrameIsRotating) vacuum = false;
            if (r.vacOff || !vacuum || !r.spunUp || UT < r.fxUntil + 0.5 || rp.Rigidbody == null || FlightGlobals.ActiveVessel != r.vacActive)
            {
                r.vacUT = double.NaN;
                r.vacActive = FlightGlobals.ActiveVessel;
                return;
            }
            Vector3d pos = v.CoMD - v.mainBody.position;
            Vector3d vel = v.obt_velocity;
            if (!double.IsNaN(r.vacUT))
            {
                double dt = UT - r.vacUT;
                if (dt > 0 && dt < 1)
                {
                    Vector3d g = FlightGlobals.getGeeForceAtPosition(r.vacPos + v.mainBody.position);
                    // Expected state one step on: velocity plus gravity × dt, position by the
                    // trapezoid rule.
                    Vector3d wantVel = r.vacVel + g * dt;
                    Vector3d wantPos = r.vacPos + (r.vacVel + wantVel) * (dt / 2);
                    Vector3d posErr = pos - wantPos;
                    Vector3d velErr = vel - wantVel;
                    // A change of step length stamps vacStepUT; jumps count only within 0.5 s
                    // after it.
                    if (Math.Abs(TimeWarp.fixedDeltaTime - r.vacStep) > 1e-5 || Math.Abs(dt - r.vacStep) > 0.0001)
                        r.vacStepUT = UT;
                    bool afterStepChange = UT - r.vacStepUT < 0.5;
                    bool posJump = afterStepChange && posErr.magnitude > JumpPos;
                    bool velJump = afterStepChange && velErr.magnitude > JumpVel;
                    if (posJump || velJump)
                    {
                        // More than 10 jumps in a row turns arc keeping off.
                        if (++r.vacInARow > 10)
                        {
                            r.vacOff = true;
                            Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: arc keeping off, {1:F1} m and {2:F3} m/s off on every frame.",
                                r.index + 1, posErr.magnitude, velErr.magnitude));
                            return;
                        }
                    }
                    if (!posJump && !velJump) r.vacInARow = 0;
                    if (posJump || velJump)
                    {
                        // Position is moved back and the velocity error removed on every part.
                        if (posJump) v.SetPosition(v.transform.position - (Vector3)posErr, true);
                        if (velJump)
                            foreach (Part p in v.parts)
                                if (p.Rigidbody != null) p.Rigidbody.AddForce(-(Vector3)velErr, ForceMode.VelocityChange);
                        r.vacFixes++;
                        r.vacRemoved += velErr.magnitude;
                        r.vacMoved += posErr.magnitude;
                        if (r.vacFixes <= 3 || r.vacFixes % 20 == 0)
                            Log(string.Format(CultureInfo.InvariantCulture, "RV{0}: kept on its arc in vacuum, {1:F1} m and {2:F3} m/s off after a step of {3:F3} s ({4} so far, {5:F0} m / {6:F2} m/s in all).",
                                r.index + 1, posErr.magnitude, velErr.magnitude, dt, r.vacFixes, r.vacMoved, r.vacRemoved));
                        // The stored state becomes the expected one.
                        if (posJump) pos = wantPos;
                        if (velJump) vel = wantVel;
                    }
                }
            }
            r.vacUT = UT;
            r.vacPos = pos;
            r.vacVel = vel;
            r.vacStep = TimeWarp.fixedDeltaTime;
        }

        private bool NearGround(ReleasedRV r)
        {
            // Near means within 3 km of burst height, under 10 s to it, or past the predicted time
            // less 10 s.
            if (!r.hasLast) return false;
            double above = r.lastRadarAlt - r.burstHeight;
            if (above < 3000) return true;
            if (r.lastVs < -50 && above / -r.lastVs < 10) return true;
            return r.prediction != null && r.prediction.valid && UT - r.predUT > r.prediction.time - 10;
        }

        private void LogImpactNear(ReleasedRV r)
        {
            // Close to the ground or without a valid prediction, the last position is used;
            // otherwise the predicted impact.
            if (r.lastRadarAlt - r.burstHeight < 3000 || r.prediction == null || !r.prediction.valid)
            {
                LogImpact(r, r.lastLat, r.lastLon, true);
                return;
            }
            LogImpact(r, r.prediction.lat, r.prediction.lon, true);
        }

        private void LogImpact(ReleasedRV r, double lat, double lon, bool atGround)
        {
            // Marked first so each RV is logged once.
            r.impactLogged = true;
            if (!atGround)
            {
                Log(string.Format(CultureInfo.InvariantCulture, "RV{0} lost at {1:N0} m above ground (out of range or destroyed).", r.index + 1, r.lastRadarAlt));
                Event("RV" + (r.index + 1) + " lost", "Out of range or destroyed at " + Ft(r.lastRadarAlt) + " above ground");
                return;
            }
            r.impactMiss = Geo.Distance(Body.Radius, lat, lon, r.target.lat, r.target.lon);
            string predictionOff = r.prediction != null && r.prediction.valid
                ? Geo.FormatDistance(Geo.Distance(Body.Radius, lat, lon, r.prediction.lat, r.prediction.lon))
                : "none";
            string split = "";
            if (!double.IsNaN(r.lastHeading) && r.impactMiss > 1)
            {
                // Miss split along and across the last heading.
                double rel = (Geo.Bearing(r.target.lat, r.target.lon, lat, lon) - r.lastHeading) * Math.PI / 180;
                split = string.Format(CultureInfo.InvariantCulture, " ({0:+0.00;-0.00} km along the track, {1:+0.00;-0.00} km across)",
                    r.impactMiss * Math.Cos(rel) / 1000, r.impactMiss * Math.Sin(rel) / 1000);
            }
            string fromAim = r.hasAim ? Geo.FormatDistance(Geo.Distance(Body.Radius, lat, lon, r.aimLat, r.aimLon)) : "unknown";
            string drag = r.cdAWeight > 10000
                ? string.Format(CultureInfo.InvariantCulture, " Drag measured on the way down: CdA {0:F4} m² (model {1:F4}).", r.cdASum / r.cdAWeight, prof.rvCdA)
                : "";
            if (r.burstHeight > 0)
            {
                string groundMiss = r.groundPrediction != null && r.groundPrediction.valid
                    ? Geo.FormatDistance(Geo.Distance(Body.Radius, r.groundPrediction.lat, r.groundPrediction.lon, r.target.lat, r.target.lon))
                    : "unknown";
                Log(string.Format(CultureInfo.InvariantCulture, "RV{0} airburst at about {1:N0} m over {2}: {3} from the target{4}, {5} from the burst point computed at release; the trajectory would have hit the ground {6} from the target. Last prediction was off by {7}.{8}",
                    r.index + 1, r.burstHeight, Geo.FormatLatLon(lat, lon), Geo.FormatDistance(r.impactMiss), split, fromAim, groundMiss, predictionOff, drag));
                Event("RV" + (r.index + 1) + " detonation", Ft(r.burstHeight) + " over " + r.target.name + " - miss " + Imperial(r.impactMiss));
            }
            else
            {
                Log(string.Format(CultureInfo.InvariantCulture, "RV{0} impacted at {1}. Miss distance {2}{3}, {4} from the impact point computed at release, prediction was off by {5}.{6}",
                    r.index + 1, Geo.FormatLatLon(lat, lon), Geo.FormatDistance(r.impactMiss), split, fromAim, predictionOff, drag));
                Event("RV" + (r.index + 1) + " impact", r.target.name + " - miss " + Imperial(r.impactMiss));
            }
            StringBuilder sb = new StringBuilder();
            // Mach bins under 1000 weight and altitude bins under 100 are left out.
            for (int i = 0; i < ReleasedRV.MachBins.Length; i++)
            {
                if (r.cdAMachWeight[i] < 1000) continue;
                string label = i == 0
                    ? "M>" + ReleasedRV.MachBins[0]
                    : "M" + ReleasedRV.MachBins[i] + "-" + ReleasedRV.MachBins[i - 1];
                sb.Append(sb.Length > 0 ? ", " : "").Append(label).Append(' ')
                    .Append((r.cdAMachSum[i] / r.cdAMachWeight[i]).ToString("F4", CultureInfo.InvariantCulture));
            }
            if (sb.Length > 0) Log("RV" + (r.index + 1) + " drag by Mach number, CdA m²: " + sb + ".");
            sb.Length = 0;
            for (int i = 0; i < ReleasedRV.AltBins.Length; i++)
            {
                if (r.cdAAltWeight[i] < 100) continue;
                string label = i == 0
                    ? ">" + (ReleasedRV.AltBins[0] / 1000)
                    : (ReleasedRV.AltBins[i] / 1000) + "-" + (ReleasedRV.AltBins[i - 1] / 1000);
                sb.Append(sb.Length > 0 ? ", " : "").Append(label).Append(" km ")
                    .Append((r.cdAAltSum[i] / r.cdAAltWeight[i]).ToString("F4", CultureInfo.InvariantCulture));
            }
            if (sb.Length > 0) Log("RV" + (r.index + 1) + " drag by height, CdA m²: " + sb + ".");
        }
    }
}
