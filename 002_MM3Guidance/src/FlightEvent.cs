/*
 * Declares a double-precision 2D vector with length, normalization, addition, subtraction and
 * scaling, plus a plain record that pairs a met time with title and detail text.
 */
using System;
using UnityEngine;

namespace MM3Guidance
{
    public struct V2
    {
        public double x;
        public double y;

        public V2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double magnitude => Math.Sqrt(x * x + y * y);

        public V2 normalized
        {
            get
            {
                double m = magnitude;
                // A zero-length vector normalizes to zero instead of dividing by zero.
                return m > 0.0 ? new V2(x / m, y / m) : zero;
            }
        }

        public static V2 operator +(V2 a, V2 b) => new V2(a.x + b.x, a.y + b.y);
        public static V2 operator -(V2 a, V2 b) => new V2(a.x - b.x, a.y - b.y);
        public static V2 operator *(V2 a, double s) => new V2(a.x * s, a.y * s);

        public static readonly V2 zero = new V2(0.0, 0.0);
    }

    public class FlightEvent
    {
        public double met;
        public string title;
        public string detail;
    }
}
