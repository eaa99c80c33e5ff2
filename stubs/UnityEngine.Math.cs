// Stand-in for the engine's math types (UnityEngine): vectors, quaternions, matrices, colours,
// Mathf, Bounds and BoneWeight, with the engine's meaning: left-handed, +Y up, +Z forward.
using System;
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        // As in the engine, a vector too short to have a direction normalises to zero.
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float d = Dot(normal, normal);
            return d < 1e-15f ? v : v - normal * (Dot(v, normal) / d);
        }

        // In degrees.
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : MathF.Acos(Math.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // Turns current towards target by at most maxRadiansDelta, and moves its length towards
        // target's by at most maxMagnitudeDelta.
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float from = current.magnitude, length = from + Mathf.Clamp(target.magnitude - from, -maxMagnitudeDelta, maxMagnitudeDelta);
            if (Angle(current, target) * Mathf.Deg2Rad <= maxRadiansDelta) return target.normalized * length;
            var axis = Cross(current, target);
            // Opposite directions: any axis square to current will do.
            if (axis.sqrMagnitude < 1e-12f) axis = Cross(current, Mathf.Abs(current.normalized.x) < 0.9f ? right : up);
            return Quaternion.AngleAxis(maxRadiansDelta * Mathf.Rad2Deg, axis) * current.normalized * length;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var n = axis.normalized;
            float half = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
        }

        // Turns round z, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public Vector3 eulerAngles
        {
            get
            {
                // From the rotation matrix of Ry * Rx * Rz.
                float m12 = 2f * (y * z - w * x), m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                float Wrap(float radians) => (radians * Mathf.Rad2Deg % 360f + 360f) % 360f;
                return new Vector3(Wrap(MathF.Asin(Math.Clamp(-m12, -1f, 1f))), Wrap(MathF.Atan2(m02, m22)), Wrap(MathF.Atan2(m10, m11)));
            }
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            // A zero forward quietly gives identity here; the engine also gives identity but logs
            // that the viewing vector is zero.
            if (f.sqrMagnitude < 0.5f) return identity;
            var r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 0.5f) return FromToRotation(Vector3.forward, f);
            var u = Vector3.Cross(f, r);
            // System.Numerics multiplies row vectors, so the basis goes in as rows.
            var q = N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f));
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f) return AngleAxis(180f, Vector3.Cross(Mathf.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up, a));
            var c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            // The short way round.
            if (d < 0f) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            float wa = 1f - t, wb = t;
            if (d < 0.9995f)
            {
                float angle = MathF.Acos(d), s = MathF.Sin(angle);
                wa = MathF.Sin((1f - t) * angle) / s; wb = MathF.Sin(t * angle) / s;
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        static Quaternion Normalize(Quaternion q)
        {
            float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-12f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public struct Matrix4x4
    {
        // Held transposed: System.Numerics multiplies row vectors, the engine column vectors.
        readonly N.Matrix4x4 n;
        Matrix4x4(N.Matrix4x4 n) { this.n = n; }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4(
            N.Matrix4x4.CreateScale(s.x, s.y, s.z) * N.Matrix4x4.CreateFromQuaternion(new N.Quaternion(q.x, q.y, q.z, q.w))
            * N.Matrix4x4.CreateTranslation(pos.x, pos.y, pos.z));
        public static Matrix4x4 Translate(Vector3 v) => new Matrix4x4(N.Matrix4x4.CreateTranslation(v.x, v.y, v.z));
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.n * a.n);

        public Matrix4x4 inverse { get { N.Matrix4x4.Invert(n, out var i); return new Matrix4x4(i); } }
        public Quaternion rotation => Quaternion.LookRotation(GetColumn(2), GetColumn(1));

        public Vector4 GetColumn(int i) =>
            i == 0 ? new Vector4(n.M11, n.M12, n.M13, n.M14) : i == 1 ? new Vector4(n.M21, n.M22, n.M23, n.M24) :
            i == 2 ? new Vector4(n.M31, n.M32, n.M33, n.M34) : new Vector4(n.M41, n.M42, n.M43, n.M44);

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            var v = N.Vector3.Transform(new N.Vector3(p.x, p.y, p.z), n);
            return new Vector3(v.X, v.Y, v.Z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        // 1 for zero, as in the engine.
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float f, float min, float max) => f < min ? min : f > max ? max : f;
        public static float Clamp01(float f) => Clamp(f, 0f, 1f);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }
}
