using System;
using System.Globalization;

namespace MM3Guidance
{
    /// <summary>
    /// One target row: a name, a point on the body in degrees, whether the row is in use, and the
    /// latitude and longitude as typed in the window. A class, so every holder of a row (the
    /// window, the computer, a released RV) sees the same instance.
    /// </summary>
    public class TargetPoint
    {
        public string name;
        /// <summary>Latitude and longitude in degrees.</summary>
        public double lat, lon;
        public bool enabled;
        /// <summary>The text boxes' contents, turned into lat and lon by ParseText.</summary>
        public string latText, lonText;

        /// <summary>
        /// Reads latText and lonText (decimal degrees, invariant culture) into lat and lon. False,
        /// with lat and lon left as they were, when either text does not parse or is off the globe
        /// (latitude beyond ±90°, longitude beyond ±180°).
        /// </summary>
        public bool ParseText()
        {
            double la, lo;
            if (!TryDegrees(latText, 90.0, out la) || !TryDegrees(lonText, 180.0, out lo)) return false;
            lat = la;
            lon = lo;
            return true;
        }

        /// <summary>
        /// Writes lat and lon into the text boxes, at six decimals (about 0.1 m) so the longest
        /// value, -179.999999, stays inside the boxes' 12 characters.
        /// </summary>
        public void SyncText()
        {
            latText = lat.ToString("0.######", CultureInfo.InvariantCulture);
            lonText = lon.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static bool TryDegrees(string text, double limit, out double value)
        {
            // A null text fails TryParse. NaN and infinities fail the range test.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            return Math.Abs(value) <= limit;
        }
    }
}
