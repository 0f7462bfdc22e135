using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MM3Guidance
{
    /// <summary>
    /// Turns the target rows into the one-line string kept in the module's persistent targetData
    /// field, and back. The line is the rows joined by ';', each row "enabled,lat,lon,name" with
    /// enabled as 1 or 0, lat and lon round-trip decimals, and the name percent-escaped (UTF-8
    /// bytes as %XX) wherever a character could upset a .cfg value: controls, spaces, non-ASCII,
    /// and % , ; = / \ { }. A row without the name field has no name (null). For example:
    /// "1,55.7539,37.6208,Moscow%20Kremlin;0,0,0,;0,0,0".
    /// </summary>
    public static class TargetCodec
    {
        /// <summary>Rows in a target list: one per warhead of a MIRV load.</summary>
        private const int Rows = 3;

        /// <summary>
        /// Always three rows, none null; a row that cannot be read, or is missing, comes back as a
        /// new, disabled row at 0°, 0°. The texts are synced to the coordinates.
        /// </summary>
        public static TargetPoint[] Decode(string data)
        {
            TargetPoint[] targets = new TargetPoint[Rows];
            string[] rows = (data ?? "").Split(';');
            for (int i = 0; i < Rows; i++)
            {
                targets[i] = (i < rows.Length ? DecodeRow(rows[i]) : null) ?? new TargetPoint();
                targets[i].SyncText();
            }
            return targets;
        }

        /// <summary>One line with every row; a null row is written empty and decodes as a new row.</summary>
        public static string Encode(TargetPoint[] targets)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; targets != null && i < targets.Length; i++)
            {
                if (i > 0) sb.Append(';');
                TargetPoint t = targets[i];
                if (t == null) continue;
                sb.Append(t.enabled ? '1' : '0').Append(',');
                sb.Append(t.lat.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                sb.Append(t.lon.ToString("R", CultureInfo.InvariantCulture));
                if (t.name != null) sb.Append(',').Append(Escape(t.name));
            }
            return sb.ToString();
        }

        /// <summary>The row, or null when the text is not one.</summary>
        private static TargetPoint DecodeRow(string row)
        {
            string[] f = row.Split(',');
            if (f.Length < 3 || f.Length > 4) return null;
            string on = f[0].Trim();
            if (on != "0" && on != "1") return null;
            // The window's own rule: off-globe, NaN or infinite coordinates make no usable row.
            TargetPoint t = new TargetPoint { enabled = on == "1", latText = f[1], lonText = f[2] };
            if (!t.ParseText()) return null;
            if (f.Length == 4)
            {
                t.name = Unescape(f[3]);
                if (t.name == null) return null;
            }
            return t;
        }

        private static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if (b > 0x20 && b < 0x7F && "%,;=/\\{}".IndexOf(c) < 0) sb.Append(c);
                else sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>The escaped text back to the name; null for a broken escape.</summary>
        private static string Unescape(string s)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '%')
                {
                    // Only ASCII is written unescaped.
                    if (s[i] > 0x7F) return null;
                    bytes.Add((byte)s[i]);
                    continue;
                }
                byte b;
                if (i + 2 >= s.Length || !byte.TryParse(s.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out b))
                    return null;
                bytes.Add(b);
                i += 2;
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
