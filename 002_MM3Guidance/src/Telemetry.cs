/*
 * Records flight data to a CSV file in the game's root folder. Begin overwrites the file with a
 * comment line and the column header, and it must run first, because Sample, Note and Flush do
 * nothing while no path is set. Sample skips calls less than Interval after the last kept sample.
 * It reads the vessel and the GuidanceComputer into one row in a shared buffer and writes that
 * buffer to disk every FlushEvery rows. Note adds '#' lines to the same buffer. Any exception sets
 * a flag that silences the instance for good.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
namespace MM3Guidance {
    public class Telemetry {
        public const double Interval = 0.1; // Abtastrate in Missionssekunden (10 Hz)
        const int FlushEvery = 40;          // Zeilen gepuffert schreiben (4 s)
        /// <summary>
        /// The order must match the Append chain in Sample exactly. There, the missPred_km column
        /// receives the local tgtRange (aim point to predicted impact), while tgtRange_km receives
        /// aimRange in km.
        /// </summary>
        static readonly string[] Columns = new[]{
            "met","phase","alt","radarAlt","srfSpeed","vertSpeed","mach","q_kPa","lat","lon","mass_t",
            "pitchCmd","pitchAct","pitchRef","proPitch","aoa","attErr",
            "hdgCmd","hdgAct","pitchTrim","rangePred_km","rangeErr_km","tgtRange_km",
            "ctrlPitch","ctrlYaw","ctrlRoll","ctrlZ","throttle","rcs","sas","angVel_deg_s",
            "gimbalMax","gimbalAct","torqueAvail","thrust_kN",
            "busDv","predLat","predLon","missPred_km","xPlaneVel","tGo" };
        readonly StringBuilder buf = new StringBuilder();
        string path;
        /// <summary>
        /// Once set, every method returns early; nothing in this class clears it, not even Begin.
        /// </summary>
        bool broken;
        double nextSample;
        int pending;

        public string Path { get { return path; } } // Speicherort

        public void Begin(string vesselName) {
            if (broken) return;
            try {
                string dir = KSPUtil.ApplicationRootPath ?? ".";
                // Fixed file name written with WriteAllText, so each Begin replaces the previous
                // run's log.
                path = System.IO.Path.Combine(dir, "MM3_telemetry.csv"); // neu je Durchlauf
                buf.Length = 0;
                buf.Append("# Minuteman III ").Append(vesselName).Append(' ').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append('\n');
                buf.Append(string.Join(",", Columns)).Append('\n');
                File.WriteAllText(path, buf.ToString());
                buf.Length = 0;
                nextSample = 0; pending = 0;
            } catch (Exception e) { broken = true; Debug.LogWarning("[MM3Guidance] Telemetrie aus: " + e.Message); }
        }

        /// <summary>
        /// NaN and infinities become empty fields. The invariant culture forces '.' decimals, so a
        /// comma locale cannot split fields. Example: F(12.34567, 2) gives "12.35".
        /// </summary>
        static string F(double v, int digits = 3) {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "";
            return Math.Round(v, digits).ToString(CultureInfo.InvariantCulture);
        }

        public void Sample(GuidanceComputer gc, double met) {
            if (broken || path == null || met < nextSample) return;
            // The next slot is counted from the actual met, not the previous slot, so jitter
            // accumulates: a sample at 0.13 sets the next at 0.23.
            nextSample = met + Interval;
            try {
                Vessel v = gc.vessel;
                Vector3d toUp = (v.CoMD - v.mainBody.position).normalized;
                Vector3d up = v.ReferenceTransform.up;
                double pitch = Vector3d.Angle(toUp, up);
                Vector3d vel = v.srf_velocity;
                double aoa = vel.magnitude > 1.0 ? Vector3d.Angle(vel.normalized, up) : 0.0;
                double heading = Heading(v, up);
                FlightCtrlState cs = v.ctrlState;
                double thrust = 0, gMax = 0, gAct = 0, torque = 0;
                int gimbaled = 0;
                foreach (Part p in v.parts) {
                    var eng = p.FindModuleImplementing<ModuleEngines>();
                    if (eng != null && eng.EngineIgnited) thrust += eng.finalThrust;
                    var gim = p.FindModuleImplementing<ModuleGimbal>();
                    if (gim != null && gim.gimbalActive) {
                        // Limiter is a percentage, so range 6 at limiter 50 counts as 3; the
                        // totals are divided by the gimbal count when written.
                        gMax += gim.gimbalRange * gim.gimbalLimiter / 100f;
                        gAct += new Vector2(gim.actuation.x, gim.actuation.y).magnitude;
                        gim.GetPotentialTorque(out Vector3 tpos, out Vector3 tneg);
                        // For each gimbal, the larger of the positive and negative potential
                        // torque magnitudes is summed.
                        torque += Mathf.Max(tpos.magnitude, tneg.magnitude);
                        gimbaled++;
                    }
                }
                Prediction pr = gc.prediction;
                // Both distances are in km and stay NaN without a valid prediction, which F turns
                // into an empty field; the second also needs aimRange > 0.
                double rangePred = pr != null && pr.valid ? Geo.Distance(v.mainBody.Radius, gc.launchLat, gc.launchLon, pr.lat, pr.lon) / 1000.0 : double.NaN;
                double tgtRange = pr != null && pr.valid && gc.aimRange > 0 ? Geo.Distance(v.mainBody.Radius, gc.aimLat, gc.aimLon, pr.lat, pr.lon) / 1000.0 : double.NaN;
                // rcs and sas are written as 1/0, angular velocity is converted from rad/s to
                // deg/s, and missing ctrlState values are logged as 0.
                buf.Append(F(met, 2)).Append(',').Append(gc.phase).Append(',')
                   .Append(F(v.altitude, 1)).Append(',').Append(F(v.radarAltitude, 1)).Append(',').Append(F(v.srfSpeed, 2)).Append(',').Append(F(v.verticalSpeed, 2)).Append(',')
                   .Append(F(v.mach, 3)).Append(',').Append(F(v.dynamicPressurekPa, 3)).Append(',').Append(F(v.latitude, 5)).Append(',').Append(F(Geo.WrapLon(v.longitude), 5)).Append(',').Append(F(v.totalMass, 4)).Append(',')
                   .Append(F(gc.pitchCmd, 2)).Append(',').Append(F(pitch, 2)).Append(',').Append(F(gc.pitchRef, 2)).Append(',').Append(F(vel.magnitude > 1.0 ? Vector3d.Angle(toUp, vel.normalized) : 0.0, 2)).Append(',').Append(F(aoa, 2)).Append(',').Append(F(gc.lastAttitudeError, 2)).Append(',')
                   .Append(F(gc.headingCmd, 2)).Append(',').Append(F(heading, 2)).Append(',').Append(F(gc.pitchTrim, 2)).Append(',').Append(F(rangePred, 2)).Append(',').Append(F(double.IsNaN(gc.rangeError) ? double.NaN : gc.rangeError / 1000.0, 2)).Append(',').Append(F(gc.aimRange / 1000.0, 2)).Append(',')
                   .Append(F(cs != null ? cs.pitch : 0, 3)).Append(',').Append(F(cs != null ? cs.yaw : 0, 3)).Append(',').Append(F(cs != null ? cs.roll : 0, 3)).Append(',').Append(F(cs != null ? cs.Z : 0, 3)).Append(',').Append(F(cs != null ? cs.mainThrottle : 0, 3)).Append(',')
                   .Append(v.ActionGroups[KSPActionGroup.RCS] ? 1 : 0).Append(',').Append(v.ActionGroups[KSPActionGroup.SAS] ? 1 : 0).Append(',').Append(F(v.angularVelocityD.magnitude * 180.0 / Math.PI, 2)).Append(',').Append(F(gimbaled > 0 ? gMax / gimbaled : 0, 2)).Append(',').Append(F(gimbaled > 0 ? gAct / gimbaled : 0, 3)).Append(',').Append(F(torque, 1)).Append(',')
                   .Append(F(thrust, 2)).Append(',').Append(F(gc.BusDvRemaining(), 1)).Append(',').Append(F(pr != null && pr.valid ? pr.lat : double.NaN, 5)).Append(',').Append(F(pr != null && pr.valid ? pr.lon : double.NaN, 5)).Append(',').Append(F(tgtRange, 2)).Append(',').Append(F(gc.xPlaneVel, 2)).Append(',').Append(F(gc.tGo, 1)).Append('\n');
                // At 10 Hz, 40 rows means a disk write about every 4 mission seconds.
                if (++pending >= FlushEvery) Flush();
            } catch (Exception e) { broken = true; Debug.LogWarning("[MM3Guidance] Telemetrie aus: " + e.Message); }
        }

        static double Heading(Vessel v, Vector3d dir) { return Ballistics.HeadingOf(v, dir); }

        public void Flush() {
            if (broken || path == null || buf.Length == 0) return;
            // The buffer is cleared only after a successful append; on failure it is kept but
            // never written again.
            try { File.AppendAllText(path, buf.ToString()); buf.Length = 0; pending = 0; }
            catch (Exception e) { broken = true; Debug.LogWarning("[MM3Guidance] Telemetrie aus: " + e.Message); }
        }

        public void Note(string text) { // Ereigniszeile ins CSV schreiben (lesbarer Missionsverlauf); Ereignisse werden nachgereicht
            if (broken || path == null) return;
            // Newlines are flattened so the note stays one '#' line. It lands between rows in call
            // order and reaches disk with the next flush.
            buf.Append("# ").Append(text.Replace('\n', ' ')).Append('\n');
        }
    }
}
