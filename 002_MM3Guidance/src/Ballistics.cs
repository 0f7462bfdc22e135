/*
 * Predicts where a ballistic object lands on a rotating body with an atmosphere, and supplies the
 * frame and heading helpers around that prediction. Predict steps position and velocity with
 * fourth-order Runge-Kutta. Each stage calls Accel, which adds inverse-square gravity to drag
 * against the co-rotating air. Density comes either from a per-body standard table or from a
 * caller-supplied column built by ColumnTable, and is scaled by Mach and thin-air factors.
 * ToLatLon undoes the body's rotation over the elapsed time to turn integrated positions into
 * latitude and longitude. Two static caches are shared by every caller: the standard tables by
 * body name, and the columns by position bin and game time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MM3Guidance
{
   /// <summary>
   /// Result of Predict; valid is set only when the trajectory reaches terrain plus the stop
   /// height, and lat, lon, time and impactSpeed are filled only then.
   /// </summary>
   public class Prediction
   {
      public bool valid;
      public double lat, lon, time, maxAlt, impactSpeed;
      public Vector3d entryDir;
      public bool hasEntry;
      public double entryAlt;
      /// <summary>
      /// Each entry packs latitude, longitude and altitude into x, y and z, not a position.
      /// </summary>
      public List<Vector3d> path;
   }

   public static class Ballistics
   {
      /* body density on a fixed 250 m grid (a log-linear ladder, one Pow per lookup) */
      private const double RhoStep = 250.0;
      /// <summary>
      /// Seconds of game time a cached column is reused before it is rebuilt.
      /// </summary>
      private const double ColumnLife = 120.0;
      /// <summary>
      /// Filled once per body name on first use and never cleared.
      /// </summary>
      private static readonly Dictionary<string, double[]> rhoTables = new Dictionary<string, double[]>();

      public static double Density(CelestialBody b, double alt)
      {
         if (!b.atmosphere || alt >= b.atmosphereDepth)
         {
            return 0.0;
         }
         if (!rhoTables.TryGetValue(b.bodyName, out double[] table))
         {
            // Two extra rows keep the interpolation's upper neighbour inside the table; a 70000 m
            // atmosphere gives 282 rows, covering 0 to 70250 m.
            int n = (int)(b.atmosphereDepth / RhoStep) + 2;
            table = new double[n];
            for (int i = 0; i < n; i++)
            {
               double h = i * RhoStep;
               double p = b.GetPressure(h);
               table[i] = p > 0.0 ? b.GetDensity(p, b.GetTemperature(h)) : 0.0;
            }
            rhoTables[b.bodyName] = table;
         }
         if (alt <= 0.0)
         {
            return table[0];
         }
         double f = alt / RhoStep;
         int i0 = (int)f;
         if (i0 >= table.Length - 1)
         {
            return 0.0;
         }
         double a = table[i0], c = table[i0 + 1];
         // Rows with zero density (pressure gone near the top) cannot take a ratio, so
         // interpolation falls back to linear there.
         if (a <= 0.0 || c <= 0.0)
         {
            return a + (c - a) * (f - i0);
         }
         // Geometric interpolation matches the roughly exponential fall of density; at 1125 m, f =
         // 4.5, so the result is the geometric mean of rows 4 and 5.
         return a * Math.Pow(c / a, f - i0);
      }

      /* surface velocity of a body-fixed point, ground frame */
      public static Vector3d Spin(Vessel v)
      {
         CelestialBody b = v.mainBody;
         Vector3d o = b.angularVelocity;
         if (!b.rotates || o.sqrMagnitude < 1e-24)
         {
            return Vector3d.zero;
         }
         Vector3d r = v.CoMD - b.position;
         Vector3d surf = v.obt_velocity - v.srf_velocity;
         // obt_velocity minus srf_velocity is the ground's own motion at the vessel; if omega × r
         // points against it, the vector's sign convention is opposite and it is negated. Below 1
         // mm/s the check is skipped.
         if (surf.sqrMagnitude > 1e-6 && Vector3d.Dot(Vector3d.Cross(o, r), surf) < 0.0)
         {
            o = -o;
         }
         return o;
      }

      /* Local frame of a surface point. Built from lat/lon rather than from
         terrain-collided surface points, so it is defined over the sea and on
         bodies with no oceans, and is identical for every part of the
         vessel. */
      public static void SurfaceFrame(Vessel v, out Vector3d up, out Vector3d north, out Vector3d east)
      {
         CelestialBody b = v.mainBody;
         double la = v.latitude, lo = v.longitude, a = v.altitude;
         up = (v.CoMD - b.position).normalized;
         Vector3d p0 = b.GetWorldSurfacePosition(la, lo, a);
         // Near the north pole the probe steps south and the difference is negated so it still
         // points north; at 89.6° it samples 89.58°.
         double step = la + 0.02 > 89.5 ? -1.0 : 1.0;
         Vector3d pN = b.GetWorldSurfacePosition(la + step * 0.02, lo, a);
         north = Vector3d.Exclude(up, (pN - p0) * step).normalized;
         Vector3d pE = b.GetWorldSurfacePosition(la, lo + 0.02, a);
         east = Vector3d.Exclude(up, pE - p0).normalized;
      }

      /* compass bearing of a surface-ground-frame direction (descent velocity) */
      public static double HeadingOf(Vessel v, Vector3d dir)
      {
         SurfaceFrame(v, out Vector3d up, out Vector3d north, out Vector3d east);
         Vector3d g = Vector3d.Exclude(up, dir);
         if (g.sqrMagnitude < 1e-9)
         {
            return double.NaN;
         }
         g = g.normalized;
         // atan2(east, north) is a clockwise bearing from north; adding 360 and taking the
         // remainder maps it to 0–360, so due west gives −90 and then 270.
         return (Math.Atan2(Vector3d.Dot(g, east), Vector3d.Dot(g, north)) * (180.0 / Math.PI) + 360.0) % 360.0;
      }

      public static Vector3d RotateAbout(Vector3d p, Vector3d k, double angle)
      {
         double c = Math.Cos(angle), s = Math.Sin(angle);
         // Rodrigues' rotation of p by angle about axis k; k must be a unit vector.
         return p * c + Vector3d.Cross(k, p) * s + k * (Vector3d.Dot(k, p) * (1.0 - c));
      }

      public static void ToLatLon(CelestialBody b, Vector3d spin, Vector3d r, double t, out double lat, out double lon)
      {
         double w = spin.magnitude;
         // Rotating back by −ω·t removes the turn the body made during the flight, so the current
         // world frame gives the ground point under r at time t.
         Vector3d q = w > 0.0 ? RotateAbout(r, spin / w, -w * t) : r;
         Vector3d world = b.position + q;
         lat = b.GetLatitude(world);
         lon = Geo.WrapLon(b.GetLongitude(world));
      }

      /*
       * ---- nonstandard air -----------------------------------------------
       * Density along the vertical above one surface point, with the local
       * temperature offset the game derives from the sun's angle folded into
       * the body's standard pressure. The result is capped to a band around
       * the standard density, so a bad offset keeps the standard value.
       *
       * The column is keyed on a quarter-degree bin and reused for two
       * minutes; the cache is cleared when it grows past 64 entries.
       */
      private class Column
      {
         public double[] table;
         public double ut;
      }
      private static readonly Dictionary<string, Column> columns = new Dictionary<string, Column>();

      /* drag factor against altitude in the thin upper air */
      private static readonly double[] RareAlt = { 25000, 35000, 45000, 55000, 65000, 75000, 85000, 95000 };
      private static readonly double[] RareFac = { 1.0, 0.97, 1.08, 1.48, 2.2, 4.03, 7.59, 14.0 };

      public static double[] ColumnTable(CelestialBody b, double lat, double lon)
      {
         if (b == null || !b.atmosphere || double.IsNaN(lat) || double.IsNaN(lon))
         {
            return null;
         }
         double ut = Planetarium.GetUniversalTime();
         // Quarter-degree bins: latitude 10.1 gives round(40.4) = 40, so nearby points share one
         // column.
         string key = b.bodyName + ":" + Math.Round(lat * 4.0) + ":" + Math.Round(Geo.WrapLon(lon) * 4.0);
         // The absolute difference also rebuilds a column when game time has moved backwards by
         // more than the lifetime.
         if (columns.TryGetValue(key, out Column c) && Math.Abs(ut - c.ut) < ColumnLife)
         {
            return c.table;
         }
         int n = (int)(b.atmosphereDepth / RhoStep) + 2;
         double[] t = new double[n];
         // Passed by ref, so each height's thermal call receives whatever the previous height left
         // in them.
         double dT = 0.0, dFlux = 0.0, dAlbedo = 0.0;
         try
         {
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            for (int i = 0; i < n; i++)
            {
               double h = i * RhoStep;
               double p0 = b.GetPressure(h);
               if (p0 <= 0.0)
               {
                  t[i] = 0.0;
                  continue;
               }
               double t0 = b.GetTemperature(h);
               double r0 = b.GetDensity(p0, t0);
               double r = r0;
               // On the sun itself there is no sun angle, so the standard density stands.
               if (sun != null && sun != b)
               {
                  Vector3d pos = b.GetWorldSurfacePosition(lat, lon, h);
                  Vector3d up = (pos - b.position).normalized;
                  Vector3d toSun = (sun.position - pos).normalized;
                  b.GetAtmoThermalStats(false, sun, toSun, Vector3d.Dot(toSun, up), up, h, ref dT, ref dFlux, ref dAlbedo);
                  double tFull = b.GetFullTemperature(h, dT);
                  if (!double.IsNaN(tFull) && tFull > 1.0)
                  {
                     r = b.GetDensity(p0, tFull);
                  }
               }
               /* the variation parts are slow and never cross zero over the column, so
                  a result outside a factor 1 1/3 of the standard is a wrong-body error */
               if (!(r > 0.75 * r0 && r < 1.33 * r0))
               {
                  r = r0;
               }
               t[i] = r;
            }
         }
         catch (Exception)
         {
            /* odd body constants: the table is discarded unlogged, so a fault
               every tick cannot write the log */
            return null;
         }
         // Clearing before the insert bounds the cache at 65 entries.
         if (columns.Count > 64)
         {
            columns.Clear();
         }
         columns[key] = new Column {table = t, ut = ut};
         /* printed once per new column: the column's density over the
            standard density at a few heights */
         Debug.Log(string.Format(CultureInfo.InvariantCulture,
            "[MM3Guidance] air column {0} at UT {1:F0}: density against the standard at 5/10/20/30/50 km {2:F4} {3:F4} {4:F4} {5:F4} {6:F4}",
            key, ut, Ratio(b, t, 5000.0), Ratio(b, t, 10000.0), Ratio(b, t, 20000.0), Ratio(b, t, 30000.0), Ratio(b, t, 50000.0)));
         return t;
      }

      /// <summary>
      /// Lets callers read a table returned by ColumnTable with the same interpolation Accel uses.
      /// </summary>
      public static double LookupPublic(double[] table, double alt)
      {
         return Lookup(table, alt);
      }

      private static double Ratio(CelestialBody b, double[] table, double alt)
      {
         double s = Density(b, alt);
         // NaN where the standard density is zero, which avoids a division by zero.
         return s > 0.0 ? Lookup(table, alt) / s : double.NaN;
      }

      /// <summary>
      /// Same row spacing and log-linear scheme as Density, applied to any table; it returns 0 at
      /// or beyond the last row.
      /// </summary>
      private static double Lookup(double[] table, double alt)
      {
         if (alt <= 0.0)
         {
            return table[0];
         }
         double f = alt / RhoStep;
         int i = (int)f;
         if (i >= table.Length - 1)
         {
            return 0.0;
         }
         double a = table[i], c = table[i + 1];
         if (a <= 0.0 || c <= 0.0)
         {
            return a + (c - a) * (f - i);
         }
         return a * Math.Pow(c / a, f - i);
      }

      /* Above about 6.8 km/s the drag is scaled toward the thin-air
       * altitude factor, fully from 7.25 km/s; below that the continuum
       * model stands unchanged. */
      public static double ThinAirFactor(double h, double v)
      {
         // Linear ramp from 6800 to 7250 m/s; at 7025 m/s and 55 km, f = 0.5 and the factor is 1 +
         // 0.5·(1.48 − 1) = 1.24.
         double f = Math.Max(0.0, Math.Min(1.0, (v - 6800.0) / 450.0));
         return f <= 0.0 ? 1.0 : 1.0 + f * (AltFactor(h) - 1.0);
      }

      private static double MachFactor(double mach)
      {
         if (mach >= 6.0) { return 1.0; }
         // Falls linearly from 1.08 at Mach 3 to 1.0 at Mach 6; Mach 4.5 gives 1.04.
         if (mach >= 3.0) { return 1.0 + (6.0 - mach) / 3.0 * 0.08; }
         return 1.08;
      }

      /* the drag coefficient's thin-air dependence, interpolated
         geometrically between the table rows above */
      public static double AltFactor(double h)
      {
         if (h <= RareAlt[0])
         {
            return RareFac[0];
         }
         int last = RareAlt.Length;
         if (h >= RareAlt[last - 1])
         {
            return RareFac[last - 1];
         }
         int i = 0;
         // Stops at last − 2 so that i + 1 is always a valid row.
         while (i < last - 2 && h > RareAlt[i + 1])
         {
            i++;
         }
         double f = (h - RareAlt[i]) / (RareAlt[i + 1] - RareAlt[i]);
         // At 50 km, i = 2 and f = 0.5, giving √(1.08 · 1.48) ≈ 1.264.
         return RareFac[i] * Math.Pow(RareFac[i + 1] / RareFac[i], f);
      }

      private struct Ctx
      {
         public CelestialBody body;
         /// <summary>
         /// k is CdA over twice the mass; zero disables drag.
         /// </summary>
         public double mu, R, atm, k;
         public Vector3d spin;
         public double[] rho;
      }

      /* gravity, and drag against the rotating atmosphere */
      private static Vector3d Accel(ref Ctx c, Vector3d r, Vector3d v)
      {
         double rm = r.magnitude;
         Vector3d a = r * (-c.mu / (rm * rm * rm));
         double alt = rm - c.R;
         if (c.k > 0.0 && alt < c.atm)
         {
            double rho = c.rho != null ? Lookup(c.rho, alt) : Density(c.body, alt);
            if (rho > 0.0)
            {
               // Drag acts on the velocity relative to air that turns with the body.
               Vector3d rel = v - Vector3d.Cross(c.spin, r);
               double m = rel.magnitude;
               // rel scaled by ρ·|rel|·k gives ½ρv²·CdA/m against the air-relative velocity, times
               // the Mach and thin-air factors; Mach assumes 300 m/s sound speed.
               a -= rel * (rho * m * c.k * MachFactor(m / 300.0) * ThinAirFactor(alt, m));
            }
         }
         return a;
      }

      public static Prediction Predict(CelestialBody b, Vector3d spin, Vector3d r, Vector3d v, double massKg, double cdA, bool recordPath, double maxTime = 5400.0, double stopHeight = 0.0, double[] rhoColumn = null)
      {
         Prediction res = new Prediction();
         if (recordPath)
         {
            res.path = new List<Vector3d>(256);
         }
         Ctx c = new Ctx
         {
            body = b,
            mu = b.gravParameter,
            R = b.Radius,
            atm = b.atmosphere ? b.atmosphereDepth : 0.0,
            spin = spin,
            k = massKg > 0.0 ? cdA / (2.0 * massKg) : 0.0,
            rho = rhoColumn
         };
         // Terrain is sampled only below 9 km above the stop height, which limits terrain lookups.
         double band = 9000.0 + Math.Max(0.0, stopHeight);
         double t = 0.0, lastPath = -1e9;
         double alt = r.magnitude - c.R;
         res.maxAlt = alt;
         double lastAlt = alt;
         Vector3d lastR = r;
         int steps = 0;
         // Ends at maxTime or after 200000 steps; either way the result stays invalid.
         while (t < maxTime && steps++ < 200000)
         {
            double vr = Vector3d.Dot(v, r) / r.magnitude;
            // Coarse steps far above the air, finer inside it; with 70 km of atmosphere, 150 km
            // altitude takes 4 s steps.
            double dt = alt > c.atm + 50000.0 && alt > 100000.0 ? 4.0 : (alt > c.atm + 1000.0 ? 1.0 : (alt > 20000.0 ? 0.25 : 0.1));
            if (vr < 0.0 && alt < c.atm + 1000.0)
            {
               // While descending, a step covers at most 1/50 of the height above −1000 m; at 9000
               // m and 2000 m/s down, the step is 0.1 s, never below 0.02 s.
               dt = Math.Min(dt, Math.Max(0.02, (alt + 1000.0) / Math.Max(1.0, -vr) / 50.0));
            }
            Vector3d k1 = Accel(ref c, r, v);
            Vector3d k2 = Accel(ref c, r + v * (dt / 2.0), v + k1 * (dt / 2.0));
            Vector3d k3 = Accel(ref c, r + (v + k1 * (dt / 2.0)) * (dt / 2.0), v + k2 * (dt / 2.0));
            Vector3d k4 = Accel(ref c, r + (v + k2 * (dt / 2.0)) * dt, v + k3 * dt);
            lastR = r;
            // Position uses the same stage velocities as the acceleration stages, keeping both
            // updates fourth order.
            r = r + (v + (v + k1 * (dt / 2.0)) * 2.0 + (v + k2 * (dt / 2.0)) * 2.0 + (v + k3 * dt)) * (dt / 6.0);
            v = v + (k1 + k2 * 2.0 + k3 * 2.0 + k4) * (dt / 6.0);
            t += dt;
            alt = r.magnitude - c.R;
            if (alt > res.maxAlt)
            {
               res.maxAlt = alt;
            }
            // Beyond 50 body radii the object is treated as escaping, and the result returns
            // invalid.
            if (alt > 50.0 * c.R)
            {
               return res;
            }
            // Entry is recorded once, at the first step below the atmosphere top while moving
            // inward.
            if (!res.hasEntry && c.atm > 0.0 && alt < c.atm && Vector3d.Dot(v, r) < 0.0)
            {
               res.hasEntry = true;
               res.entryAlt = alt;
               Vector3d rel = v - Vector3d.Cross(c.spin, r);
               // Air-relative direction, or the inertial one when the relative speed is under 1
               // m/s.
               res.entryDir = rel.sqrMagnitude > 1.0 ? rel.normalized : v.normalized;
            }
            if (recordPath && t - lastPath >= 4.0)
            {
               ToLatLon(b, spin, r, t, out double plat, out double plon);
               res.path.Add(new Vector3d(plat, plon, alt));
               lastPath = t;
            }
            /* terrain scan only when near the surface */
            if (alt < band)
            {
               ToLatLon(b, spin, r, t, out double qlat, out double qlon);
               // Clamping at zero treats sea and below-sea terrain as the surface.
               double terrain = Math.Max(0.0, b.TerrainAltitude(qlat, qlon, false));
               double above = alt - terrain - stopHeight;
               if (above <= 0.0)
               {
                  /* interpolate crossing between previous and current points */
                  double f = lastAlt > 0.0 ? lastAlt / (lastAlt - above) : 1.0;
                  Vector3d ri = lastR + (r - lastR) * f;
                  double ti = t - dt + dt * f;
                  ToLatLon(b, spin, ri, ti, out res.lat, out res.lon);
                  res.time = ti;
                  // Air-relative speed at the step's end point, not at the interpolated crossing.
                  res.impactSpeed = (v - Vector3d.Cross(spin, r)).magnitude;
                  res.valid = true;
                  if (recordPath)
                  {
                     res.path.Add(new Vector3d(res.lat, res.lon, terrain + stopHeight));
                  }
                  return res;
               }
               lastAlt = above;
            }
            else
            {
               // Outside the band terrain is ignored, so the next crossing test starts from height
               // above the datum.
               lastAlt = alt - stopHeight;
            }
         }
         return res;
      }
   }
}
