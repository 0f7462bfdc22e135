// Stand-in for KSP (not KSP's code): the double-precision Vector3d, written from the plug-ins' callers.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double this[int index]
    {
        get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException("Invalid Vector3d index!");
        set
        {
            if (index == 0) x = value;
            else if (index == 1) y = value;
            else if (index == 2) z = value;
            else throw new IndexOutOfRangeException("Invalid Vector3d index!");
        }
    }

    public static Vector3d zero => new Vector3d(0, 0, 0);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public Vector3d normalized
    {
        get
        {
            double m = magnitude;
            return m > 1e-5 ? this / m : zero;
        }
    }

    /// <summary>y and z swapped (KSP's orbit frame to world axis order and back).</summary>
    public Vector3d xzy => new Vector3d(x, z, y);

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) =>
        new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    /// <summary>Angle in degrees.</summary>
    public static double Angle(Vector3d from, Vector3d to) =>
        Math.Acos(Math.Max(-1.0, Math.Min(1.0, Dot(from.normalized, to.normalized)))) * 180.0 / Math.PI;

    /// <summary>fromThat minus its projection on excludeThis.</summary>
    public static Vector3d Exclude(Vector3d excludeThis, Vector3d fromThat)
    {
        double s = Dot(excludeThis, excludeThis);
        return s < 1e-300 ? fromThat : fromThat - excludeThis * (Dot(fromThat, excludeThis) / s);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}
