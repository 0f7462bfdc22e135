/*
 * Mutable per-object record for one released RV: the part or vessel it is, its index, target and
 * predictions, plus flags, timestamps, positions and drag accumulators carried across frames. The
 * Vessel property prefers the vessel field and falls back to the part's current vessel, returning
 * null when neither is available.
 */
using UnityEngine;

namespace MM3Guidance
{
    public class ReleasedRV
    {
        public Part part;
        public Vessel vessel;
        public Vessel Vessel
        {
            get
            {
                if (vessel != null) return vessel;
                return part != null ? part.vessel : null;
            }
        }
        public int index;
        public TargetPoint target;
        public Prediction prediction;
        public bool impactLogged;
        /// <summary>
        /// impactMiss, preUT, vacUT, lastHeading and impactUT start as NaN, so every ordered
        /// comparison against them is false until they are set.
        /// </summary>
        public double impactMiss = double.NaN;
        public double nextAirNoteAlt = 80000.0;
        public double preUT = double.NaN;
        public double vacUT = double.NaN;
        /// <summary>
        /// Starts at -1.0e9 rather than NaN, so it compares as an ordinary, very early time.
        /// </summary>
        public double vacStepUT = -1.0e9;
        public double lastHeading = double.NaN;
        public double burstHeight;
        public double releaseUT;
        public double fxUntil;
        public bool spunUp;
        public bool chaffDone;
        public bool hasLast;
        public double lastLat, lastLon, lastRadarAlt, lastVs;
        public double predUT;
        public double nextNoteUT;
        public double impactUT = double.NaN;
        public Vector3d preVel;
        public Vector3d noseAxis, radialAxis;
        public bool kickMeasured;
        public bool railCoast;
        public Vector3d vacVel, vacPos;
        public double vacRemoved, vacMoved;
        public double vacStep;
        public int vacFixes, vacInARow;
        public bool vacOff;
        public Vessel vacActive;
        public bool vacLogged;
        public bool hasAim;
        public double aimLat, aimLon;
        public Prediction groundPrediction;
        /// <summary>
        /// The seven Mach slots match the seven MachBins; readonly fixes the arrays themselves, not
        /// their contents.
        /// </summary>
        public readonly double[] cdAMachSum = new double[7];
        public readonly double[] cdAMachWeight = new double[7];
        /// <summary>
        /// The nine altitude slots match the nine AltBins.
        /// </summary>
        public readonly double[] cdAAltSum = new double[9];
        public readonly double[] cdAAltWeight = new double[9];
        public Vector3d prevVel;
        public double prevUT;
        public double cdASum, cdAWeight;
        public bool warpNoted;
        public bool reentryLogged;
        public bool armLogged;

        /// <summary>
        /// Bin edges run from high to low and end at 0.
        /// </summary>
        public static readonly double[] MachBins = { 25.0, 20.0, 15.0, 10.0, 6.0, 3.0, 0.0 };
        public static readonly double[] AltBins = { 90000.0, 80000.0, 70000.0, 60000.0, 50000.0, 40000.0, 30000.0, 20000.0, 0.0 };
    }
}
