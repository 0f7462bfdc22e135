/*
 * Spherical helpers in degrees for a body of given radius. Angle is the haversine central angle
 * that Distance scales by radius. Bearing and Destination are the forward and inverse great-circle
 * steps from a start point. Miss and Offset are a flat local approximation around a reference
 * point: they convert coordinates to north/east metres and back, so they hold only for offsets
 * small against the radius. Centroid averages unit vectors, not raw degrees.
 */
using System;
using System.Collections.Generic;
namespace MM3Guidance {
    public static class Geo {
        const double D2R = Math.PI / 180;
        /// <summary>
        /// Shifts into 0..360 before subtracting 180; C# % keeps the dividend's sign, hence the
        /// fix-up: -190 gives -10, then 350, then 170.
        /// </summary>
        public static double WrapLon(double lon) { lon = (lon + 180.0) % 360.0; if (lon < 0) lon += 360.0; return lon - 180.0; }
        public static double WrapAngle(double a) { a = (a + 180.0) % 360.0; if (a < 0) a += 360.0; return a - 180.0; }
        // Zentriwinkel (rad) via Haversine
        public static double Angle(double lat1, double lon1, double lat2, double lon2) {
            double p1 = lat1 * D2R, p2 = lat2 * D2R, dl = (lon2 - lon1) * D2R;
            double sdl = Math.Sin((p2 - p1) / 2), sdo = Math.Sin(dl / 2);
            double a = sdl * sdl + Math.Cos(p1) * Math.Cos(p2) * sdo * sdo;
            // Rounding can push sqrt(a) just above 1, which would make Asin return NaN; the clamp
            // keeps the result in 0..π.
            return 2 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }
        public static double Distance(double radius, double lat1, double lon1, double lat2, double lon2) { return radius * Angle(lat1, lon1, lat2, lon2); }
        // Anfangsrichtung von 1 nach 2 in Grad (0 = Nord, 90 = Ost), 0..360
        public static double Bearing(double lat1, double lon1, double lat2, double lon2) {
            double p1 = lat1 * D2R, p2 = lat2 * D2R, dl = (lon2 - lon1) * D2R;
            double y = Math.Sin(dl) * Math.Cos(p2);
            double x = Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl);
            // Atan2 yields -180..180; adding 360 and taking the remainder maps e.g. -90 to 270.
            return (Math.Atan2(y, x) / D2R + 360.0) % 360.0;
        }
        // Abstand Ziel(1) -> Punkt(2) auf der Ebene, in Nord/Ost-Metern
        public static void Miss(double radius, double latT, double lonT, double lat, double lon, out double north, out double east) {
            north = (lat - latT) * D2R * radius;
            // WrapAngle keeps the east offset short across the ±180° meridian: lon 179 against
            // target lon -179 gives -2° rather than 358°.
            east = WrapAngle(lon - lonT) * D2R * radius * Math.Cos(latT * D2R);
        }
        // gemeinsamer Schwerpunkt vieler Ziele
        public static void Centroid(List<TargetPoint> pts, out double lat, out double lon) {
            double x = 0, y = 0, z = 0;
            foreach (TargetPoint t in pts) {
                double p = t.lat * D2R, l = t.lon * D2R, cp = Math.Cos(p);
                x += cp * Math.Cos(l);
                y += cp * Math.Sin(l);
                z += Math.Sin(p);
            }
            // An empty list leaves all sums zero, and Atan2(0,0) returns 0, so the result is 0°,
            // 0°.
            lon = Math.Atan2(y, x) / D2R;
            lat = Math.Atan2(z, Math.Sqrt(x * x + y * y)) / D2R;
        }
        // Umkehrung: Koordinate aus Nord/Ost-Metern relativ zu (lat,lon)
        public static void Offset(double radius, double lat, double lon, double north, double east, out double lat2, out double lon2) {
            lat2 = lat + north / radius / D2R;
            lon2 = WrapLon(lon + east / (radius * Math.Max(1e-6, Math.Cos(lat * D2R))) / D2R);
        }
        // Endpunkt: Fixpunkt lat/lon mit Peilung und Entfernung (grosskreis)
        public static void Destination(double radius, double lat, double lon, double bearingDeg, double dist, out double lat2, out double lon2) {
            double d = dist / radius;
            double b = bearingDeg * D2R;
            double p1 = lat * D2R, l1 = lon * D2R;
            double p2 = Math.Asin(Math.Sin(p1) * Math.Cos(d) + Math.Cos(p1) * Math.Sin(d) * Math.Cos(b));
            double l2 = l1 + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(p1), Math.Cos(d) - Math.Sin(p1) * Math.Sin(p2));
            lat2 = p2 / D2R; lon2 = WrapLon(l2 / D2R);
        }
        /// <summary>
        /// Under 10 km two decimals, otherwise whole kilometres with group separators: 9500 gives
        /// "9.50 km", 1234567 gives "1,235 km".
        /// </summary>
        public static string FormatDistance(double m) { return m < 10000 ? (m / 1000).ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " km" : (m / 1000).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " km"; }
        public static string FormatLatLon(double lat, double lon) {
            string ns = lat >= 0 ? "N" : "S", ew = lon >= 0 ? "E" : "W";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F3}° {1}, {2:F3}° {3}", Math.Abs(lat), ns, Math.Abs(lon), ew);
        }
    }
}
