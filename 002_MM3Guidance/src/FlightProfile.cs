/*
 * Holds per-planet tuning numbers for ascent, range, reentry and steering, with two ready-made
 * profiles: one for Kerbin and one named for Earth under Realism Overhaul. For chooses between
 * them by the body's radius alone, so any other body gets whichever profile its size falls into.
 */
using UnityEngine;

namespace MM3Guidance
{
    public class FlightProfile
    {
        public string name;
        public bool calibrated;
        public double minRange, ascentLossDv, burnoutAlt, loftBelowRange;
        public double estBurnoutDownrange, estBurnoutPathLag, estReentryDrag;
        public double rvCdA, rvMassKg;
        public double altScale, pitchShape, depressDeg, qAlphaLimit, maxAoA;
        public bool ownAscentControl;
        public double ascentTimeScale;
        public double rangeLossDv;
        public double turnStartAlt, turnFullAlt;
        public bool rotationInRange;

        /// <summary>
        /// These are shared static instances, and readonly fixes only the reference, so changing a
        /// field through either profile changes it for every caller of For.
        /// </summary>
        public static readonly FlightProfile Kerbin = new FlightProfile
        {
            name = "Kerbin",
            calibrated = true,
            minRange = 180000.0,
            ascentLossDv = 1440.0,
            burnoutAlt = 45000.0,
            loftBelowRange = 390000.0,
            estBurnoutDownrange = 40000.0,
            estBurnoutPathLag = 9.0,
            estReentryDrag = 15.0,
            rvCdA = 0.08,
            rvMassKg = 250.0,
            altScale = 1.0,
            pitchShape = 0.5,
            depressDeg = 0.0,
            qAlphaLimit = 160.0,
            maxAoA = 25.0,
            ownAscentControl = false,
            ascentTimeScale = 1.0,
            rangeLossDv = 1440.0,
            rotationInRange = false,
            turnStartAlt = 250.0,
            turnFullAlt = 1400.0
        };

        public static readonly FlightProfile Earth = new FlightProfile
        {
            name = "Earth (Realism Overhaul)",
            calibrated = true,
            minRange = 1.0e6,
            ascentLossDv = 900.0,
            burnoutAlt = 240000.0,
            loftBelowRange = 2.5e6,
            estBurnoutDownrange = 320000.0,
            estBurnoutPathLag = -3.3,
            estReentryDrag = 20.0,
            rvCdA = 0.0219,
            rvMassKg = 270.0,
            altScale = 0.7,
            pitchShape = 0.1,
            depressDeg = 4.0,
            qAlphaLimit = 140.0,
            maxAoA = 8.0,
            ownAscentControl = true,
            ascentTimeScale = 1.140,
            rangeLossDv = 880.0,
            rotationInRange = true,
            turnStartAlt = 100.0,
            turnFullAlt = 600.0
        };

        public static FlightProfile For(CelestialBody body)
        {
            // A radius over 3.0e6 m selects Earth, as with 6.371e6 m; anything smaller, or a null
            // body, falls back to Kerbin.
            return body != null && body.Radius > 3.0e6 ? Earth : Kerbin;
        }
    }
}
