// Stand-in for the Unity engine's math types (Vector3, Quaternion, Matrix4x4, Bounds, Ray, Mathf, Random, Color), computed with System.Numerics.
using System;
using System.Globalization;
using SN = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        internal SN.Vector3 N => new SN.Vector3(x, y, z);
        internal static Vector3 From(SN.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => ToString("F2");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", "
            + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        internal SN.Quaternion N => new SN.Quaternion(x, y, z, w);
        internal static Quaternion From(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);

        // The engine turns about Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            From(SN.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            From(SN.Quaternion.CreateFromAxisAngle(axis.normalized.N, angle * Mathf.Deg2Rad));

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                Vector3 eje = Vector3.Cross(Vector3.right, a);
                if (eje.sqrMagnitude < 1e-6f) eje = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, eje);
            }
            Vector3 c = Vector3.Cross(a, b);
            return From(SN.Quaternion.Normalize(new SN.Quaternion(c.x, c.y, c.z, 1f + d)));
        }

        public static Quaternion Inverse(Quaternion q) => From(SN.Quaternion.Inverse(q.N));

        public Vector3 eulerAngles
        {
            get
            {
                SN.Matrix4x4 m = SN.Matrix4x4.CreateFromQuaternion(N);
                float ex = (float)Math.Asin(Math.Clamp(-m.M32, -1f, 1f));
                float ey = (float)Math.Atan2(m.M31, m.M33);
                float ez = (float)Math.Atan2(m.M12, m.M22);
                return new Vector3(Grados(ex), Grados(ey), Grados(ez));
            }
        }

        /// <summary>
        /// Angles are rounded to three decimals here, and a negative zero becomes 0 through the
        /// added 0f; Unity returns eulerAngles unrounded.
        /// </summary>
        static float Grados(float rad)
        {
            double g = Math.Round(rad * 180.0 / Math.PI, 3) % 360.0;
            return (float)(g < 0.0 ? g + 360.0 : g) + 0f;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.N * b.N);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(SN.Vector3.Transform(v.N, q.N));
        public override string ToString() => eulerAngles.ToString("F1");
    }

    public struct Matrix4x4
    {
        // Kept in System.Numerics' row-vector form: a point is mapped by Vector3.Transform(p, m).
        internal SN.Matrix4x4 m;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4
        {
            m = SN.Matrix4x4.CreateScale(s.N) * SN.Matrix4x4.CreateFromQuaternion(q.N) * SN.Matrix4x4.CreateTranslation(pos.N)
        };

        public Matrix4x4 inverse { get { SN.Matrix4x4.Invert(m, out SN.Matrix4x4 i); return new Matrix4x4 { m = i }; } }

        // a * b maps by b first, then a.
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };

        public Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.From(SN.Vector3.Transform(p.N, m));
        public Vector3 MultiplyVector(Vector3 v) => Vector3.From(SN.Vector3.TransformNormal(v.N, m));
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        void Poner(Vector3 min, Vector3 max) { center = (min + max) * 0.5f; extents = (max - min) * 0.5f; }
        public void Encapsulate(Vector3 p) => Poner(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);

        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        internal bool Intersects(Bounds b) =>
            min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;

        // Slab test; a ray starting inside hits at distance 0.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            distance = Math.Max(tmin, 0f);
            return tmax >= tmin && tmax >= 0f;
        }

        // The world box around this local box seen through a transform.
        internal static Bounds Through(Bounds local, Matrix4x4 m)
        {
            Bounds b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int s = 0; s < 8; s++)
            {
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((s & 1) == 0 ? -1 : 1, (s & 2) == 0 ? -1 : 1, (s & 4) == 0 ? -1 : 1))));
            }
            return b;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        // The sRGB transfer curve.
        public static float LinearToGammaSpace(float v) =>
            v <= 0.0031308f ? v * 12.92f : 1.055f * (float)Math.Pow(v, 1.0 / 2.4) - 0.055f;
    }

    public static class Random
    {
        static readonly System.Random azar = new System.Random();
        public static float value => (float)azar.NextDouble();
        /// <summary>
        /// Unity's float Range can return max, but this one never does, since NextDouble stays
        /// below 1.
        /// </summary>
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => "RGBA(" + r.ToString("F3", CultureInfo.InvariantCulture) + ", "
            + g.ToString("F3", CultureInfo.InvariantCulture) + ", " + b.ToString("F3", CultureInfo.InvariantCulture) + ", "
            + a.ToString("F3", CultureInfo.InvariantCulture) + ")";
    }
}
