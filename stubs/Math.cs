// A stand-in for the Unity engine: the vector, quaternion and random math that the game's scripts call.
using System;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0, 0);
    public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 right => new Vector3(1, 0, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public float magnitude => Num.Length();
    public static Vector3 operator +(Vector3 a, Vector3 b) => Of(a.Num + b.Num);
    public static Vector3 operator -(Vector3 a, Vector3 b) => Of(a.Num - b.Num);
    public static Vector3 operator *(Vector3 a, float f) => Of(a.Num * f);
    public static Vector3 operator *(float f, Vector3 a) => Of(a.Num * f);
    public static Vector3 operator /(Vector3 a, float f) => Of(a.Num / f);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object other) => other is Vector3 v && v == this;
    public override int GetHashCode() => Num.GetHashCode();
    public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => Of(N.Vector3.Lerp(a.Num, b.Num, Mathf.Clamp(t, 0, 1)));
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    internal N.Vector3 Num => new N.Vector3(x, y, z);
    internal static Vector3 Of(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
}

public struct Quaternion
{
    internal N.Quaternion q;
    const float Radians = MathF.PI / 180;

    Quaternion(N.Quaternion q) { this.q = q; }
    public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
    public static Quaternion AngleAxis(float angle, Vector3 axis) => new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.Num), angle * Radians));
    // Unity's order: z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Radians, x * Radians, z * Radians));
    public static Quaternion Euler(Vector3 angles) => Euler(angles.x, angles.y, angles.z);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
    public static Vector3 operator *(Quaternion a, Vector3 v) => Vector3.Of(N.Vector3.Transform(v.Num, a.q));
    internal Quaternion inverse => new Quaternion(N.Quaternion.Inverse(q));

    public Vector3 eulerAngles
    {
        get
        {
            Vector3 f = this * Vector3.forward, r = this * Vector3.right, u = this * Vector3.up;
            return new Vector3(Degrees(MathF.Asin(Math.Clamp(-f.y, -1, 1))), Degrees(MathF.Atan2(f.x, f.z)), Degrees(MathF.Atan2(r.y, u.y)));
        }
    }

    static float Degrees(float radians) => (radians / Radians + 360) % 360;
}

public struct Matrix4x4
{
    internal N.Matrix4x4 m;
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
}

public static class Random
{
    static System.Random random = new System.Random();

    /// <summary>
    /// A seed gives a repeatable sequence, but not the one Unity's generator gives for the same
    /// seed.
    /// </summary>
    public static void InitState(int seed) => random = new System.Random(seed);

    public static int Range(int min, int max) => random.Next(min, max);
    /// <summary>
    /// Never returns max, whereas Unity's float Range can return it.
    /// </summary>
    public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    public static float value => (float)random.NextDouble();
}
