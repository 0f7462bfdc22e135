using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace MM3Guidance {
    // Raeumliches Muster aller freigegebenen Ziele: die Ellipse (200 x 50 mi, laengs der Flugrichtung), in der der PBV
    // seine Sprengkoepfe verteilen kann. Geprueft wird, ob alle Ziele darin liegen (Kontrolle der MIRV-Slot-Auswahl).
    public class MirvFootprint {
        public const double LengthMi = 200, WidthMi = 50, Mile = 1609.344;
        public bool valid, fits;
        public double lat, lon, heading, a, b, worst; // Ellipsenmitte, Flugrichtung (0=Nord), Halbachsen (m), max Abweichungsfaktor
        public string worstName;
        double radius;
        // oLat/oLon: Bezugspunkt der Flugrichtung. valid=false bei weniger als zwei freigegebenen Zielen
        // oder wenn der Bezugspunkt weniger als 1 km vom Schwerpunkt der Ziele liegt.
        public static MirvFootprint Of(double radius, double oLat, double oLon, IList<TargetPoint> targets, int slots) {
            MirvFootprint f = new MirvFootprint(){radius = radius};
            List<TargetPoint> sel = new List<TargetPoint>();
            // Only the first `slots` entries count, and disabled ones among them are skipped.
            for (int s = 0; s < slots && s < targets.Count; s++) if (targets[s].enabled) sel.Add(targets[s]);
            if (sel.Count < 2) return f;
            // On a body smaller than Earth the ellipse shrinks in proportion, and it is never
            // enlarged. With radius 600000, s2 ≈ 0.0942, a ≈ 15.2 km and b ≈ 3.8 km.
            double s2 = Math.Min(1.0, radius / 6371000.0); // Muster ist auf der Erde vermessen
            f.a = MirvFootprint.LengthMi / 2 * Mile * s2; f.b = MirvFootprint.WidthMi / 2 * Mile * s2;
            // Flugrichtung: vom Bezugspunkt zum Schwerpunkt der Ziele; die lange Achse der Ellipse liegt laengs dazu
            Geo.Centroid(sel, out double cLat, out double cLon);
            // Closer than 1 km the direction is ill-defined, so valid stays false.
            if (Geo.Distance(radius, oLat, oLon, cLat, cLon) < 1000) return f;
            // The reversed bearing from the centroid back to the origin is the travel direction at
            // the centroid. This differs from the initial bearing at the origin on long
            // great-circle paths.
            f.heading = (Geo.Bearing(cLat, cLon, oLat, oLon) + 180.0) % 360.0;
            double h = f.heading * Math.PI / 180.0, hc = Math.Cos(h), hs = Math.Sin(h);
            double mn = double.MaxValue, mx = double.MinValue, ln = double.MaxValue, lx = double.MinValue;
            List<double[]> rel = new List<double[]>();
            foreach (TargetPoint t in sel) {
                Geo.Miss(radius, cLat, cLon, t.lat, t.lon, out double north, out double east);
                // Rotates north/east into along-track and cross-track components relative to
                // heading.
                double along = north * hc + east * hs, across = -north * hs + east * hc;
                rel.Add(new double[]{ along, across });
                if (along < mn) mn = along; if (along > mx) mx = along;
                if (across < ln) ln = across; if (across > lx) lx = across;
            }
            // The ellipse is centred on the middle of the extent, not on the centroid.
            double sMid = (mn + mx) / 2, lMid = (ln + lx) / 2; // Mitte der Ausdehnung laengs und quer
            // Rotates the centre back into north/east metres.
            Geo.Offset(radius, cLat, cLon, sMid * hc - lMid * hs, sMid * hs + lMid * hc, out f.lat, out f.lon);
            f.worst = 0;
            for (int i = 0; i < rel.Count; i++) { // jeder Abweichungsfaktor traegt seinen Namen
                // Normalised elliptic distance, where k ≤ 1 means inside. Along 0.6a and across
                // 0.8b gives k = 1.0, on the edge.
                double als = (rel[i][0] - sMid) / f.a, qls = (rel[i][1] - lMid) / f.b, k = Math.Sqrt(als * als + qls * qls);
                // On equal k the earlier target keeps the name.
                if (k > f.worst) { f.worst = k; f.worstName = sel[i].name; }
            }
            f.valid = true; f.fits = f.worst <= 1.0;
            return f;
        }
        /// <summary>
        /// t = 0 is the forward tip along heading; 0..2π traces the whole outline.
        /// </summary>
        public void Edge(double t, out double la, out double lo) { // Punkt auf der Ellipse, t Bogenmass
            double h = heading * Math.PI / 180.0, u = a * Math.Cos(t), v = b * Math.Sin(t); // Formel: Geo.Offset in Ost/Nord mit N = u*hc - v*hs, E = u*hs + v*hc
            Geo.Offset(radius, lat, lon, u * Math.Cos(h) - v * Math.Sin(h), u * Math.Sin(h) + v * Math.Cos(h), out la, out lo);
        }
        public string Describe() {
            // Returns null when not valid, so callers must handle that.
            if (!valid) return null;
            string size = string.Format(CultureInfo.InvariantCulture, "{0:N0} × {1:N0} mi", 2 * a / Mile, 2 * b / Mile);
            if (!fits) return string.Format(CultureInfo.InvariantCulture, "MIRV footprint: the targets do not fit the bus's {0} ellipse along the flight path ({1} lies {2:F1}× out). The PBV cannot spread its warheads that far apart; move the targets closer together, nearer the line of flight.", size, worstName, worst);
            // worst 0.73 is shown as 73 percent of reach.
            return string.Format(CultureInfo.InvariantCulture, "MIRV footprint: all targets inside the bus's {0} ellipse ({1:P0} of its reach used).", size, worst);
        }
    }
}
