/*
 * Plain value holding an estimate's validity flags, range, apogee, flight time and maximum range.
 */
using UnityEngine;
namespace MM3Guidance {
    public struct FlightEstimate { public bool valid, lofted; public double range, apogee, flightTime, maxRange; public bool atLimit; }
}
