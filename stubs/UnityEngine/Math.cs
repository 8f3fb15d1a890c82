// Stand-in for Unity's maths types: vectors, quaternions (Unity's Z, X, Y Euler order),
// matrices, bounds, colours and Mathf, with real maths.
using System;
using N = System.Numerics;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector4(Vector2 v) => new(v.x, v.y, 0, 0);
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);
        public static Vector3 right => new(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        /// <summary>
        /// Any index other than 0 or 1 reads or writes z here, whereas Unity throws
        /// IndexOutOfRangeException for any index outside 0 to 2.
        /// </summary>
        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float sqr = normal.sqrMagnitude;
            return sqr < 1e-12f ? v : v - normal * (Dot(v, normal) / sqr);
        }
        public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0);
        internal N.Vector3 Num => new(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    [Serializable]
    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
        /// <summary>
        /// Any index other than 0, 1 or 2 reads or writes w here, whereas Unity throws
        /// IndexOutOfRangeException for any index outside 0 to 3.
        /// </summary>
        public float this[int i]
        {
            get => i switch { 0 => x, 1 => y, 2 => z, _ => w };
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: w = value; break; } }
        }
        public static Vector4 LerpUnclamped(Vector4 a, Vector4 b, float t) => new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector2(Vector4 v) => new(v.x, v.y);
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color LerpUnclamped(Color a, Color b, float t) => Vector4.LerpUnclamped(a, b, t);
        public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new(v.x, v.y, v.z, v.w);
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        internal N.Quaternion Num => new(x, y, z, w);
        internal static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Num * b.Num);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Num, q.Num));
        public static Quaternion AngleAxis(float degrees, Vector3 axis) => From(N.Quaternion.CreateFromAxisAngle(axis.normalized.Num, degrees * Mathf.Deg2Rad));
        // Unity rotates about Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Num));
        public static float Dot(Quaternion a, Quaternion b) => N.Quaternion.Dot(a.Num, b.Num);
        public static float Angle(Quaternion a, Quaternion b) => MathF.Acos(MathF.Min(MathF.Abs(Dot(a, b)), 1f)) * 2f * Mathf.Rad2Deg;
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(N.Quaternion.Slerp(a.Num, b.Num, Mathf.Clamp01(t)));
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegrees)
        {
            float angle = Angle(from, to);
            return angle < 1e-4f ? to : From(N.Quaternion.Slerp(from.Num, to.Num, MathF.Min(1f, maxDegrees / angle)));
        }
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A zero forward vector is not caught here: z and xAxis both come out zero, so
            // FromToRotation(forward, zero) falls back to the axis Cross(forward, right) = (0, 1,
            // 0) and returns a 90-degree turn about Y, whereas Unity logs that the viewing vector
            // is zero and returns identity.
            Vector3 z = forward.normalized, xAxis = Vector3.Cross(up, z).normalized;
            if (xAxis.sqrMagnitude < 1e-6f) return FromToRotation(Vector3.forward, z);
            Vector3 yAxis = Vector3.Cross(z, xAxis);
            return From(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
                xAxis.x, xAxis.y, xAxis.z, 0, yAxis.x, yAxis.y, yAxis.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1))));
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized, axis = Vector3.Cross(a, b);
            float dot = Mathf.Clamp(Vector3.Dot(a, b), -1f, 1f);
            if (axis.sqrMagnitude < 1e-10f)
            {
                if (dot > 0) return identity;
                axis = Vector3.Cross(a, Vector3.right);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(a, Vector3.up);
            }
            return AngleAxis(MathF.Acos(dot) * Mathf.Rad2Deg, axis);
        }
        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2 * (y * z - w * x), m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y);
                float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z);
                static float Wrap(float radians) => Mathf.Repeat(radians * Mathf.Rad2Deg, 360f);
                return new Vector3(Wrap(MathF.Asin(Mathf.Clamp(-m12, -1, 1))), Wrap(MathF.Atan2(m02, m22)), Wrap(MathF.Atan2(m10, m11)));
            }
        }
    }

    /// <summary>Column-vector matrix (M * v) kept as the transposed row-vector System.Numerics matrix.</summary>
    public struct Matrix4x4
    {
        internal N.Matrix4x4 n;
        Matrix4x4(N.Matrix4x4 n) { this.n = n; }
        public static Matrix4x4 identity => new(N.Matrix4x4.Identity);
        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s) =>
            new(N.Matrix4x4.CreateScale(s.Num) * N.Matrix4x4.CreateFromQuaternion(r.Num) * N.Matrix4x4.CreateTranslation(t.Num));
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.n * a.n);
        public Matrix4x4 inverse { get { N.Matrix4x4.Invert(n, out var i); return new(i); } }
        public Matrix4x4 transpose => new(N.Matrix4x4.Transpose(n));
        public float determinant => n.GetDeterminant();
        public Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.From(N.Vector3.Transform(p.Num, n));
        public Vector3 MultiplyVector(Vector3 v) => Vector3.From(N.Vector3.TransformNormal(v.Num, n));
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * .5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * .5f; center = min + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(new(MathF.Min(min.x, p.x), MathF.Min(min.y, p.y), MathF.Min(min.z, p.z)), new(MathF.Max(max.x, p.x), MathF.Max(max.y, p.y), MathF.Max(max.z, p.z)));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI, Epsilon = float.Epsilon;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t); t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), Epsilon * 8f);
        public static float HalfToFloat(ushort bits) => (float)BitConverter.UInt16BitsToHalf(bits);

        /// <summary>
        /// The table is a Fisher-Yates shuffle of 0..255 from System.Random seeded with 0, repeated
        /// to 512 entries so that p[xi + 1] + yi + 1 stays in range; the noise is repeatable, but
        /// its values are not those of Unity's PerlinNoise.
        /// </summary>
        static readonly int[] permutation = BuildPermutation();
        static int[] BuildPermutation()
        {
            var p = new int[512]; var r = new System.Random(0);
            var basis = new int[256];
            for (int i = 0; i < 256; i++) basis[i] = i;
            for (int i = 255; i > 0; i--) { int j = r.Next(i + 1); (basis[i], basis[j]) = (basis[j], basis[i]); }
            for (int i = 0; i < 512; i++) p[i] = basis[i & 255];
            return p;
        }
        /// <summary>2D gradient noise in 0..1, smooth and repeatable.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)MathF.Floor(x) & 255, yi = (int)MathF.Floor(y) & 255;
            float xf = x - MathF.Floor(x), yf = y - MathF.Floor(y);
            static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
            static float Grad(int h, float dx, float dy) => ((h & 1) == 0 ? dx : -dx) + ((h & 2) == 0 ? dy : -dy);
            int[] p = permutation;
            int aa = p[p[xi] + yi], ab = p[p[xi] + yi + 1], ba = p[p[xi + 1] + yi], bb = p[p[xi + 1] + yi + 1];
            float u = Fade(xf), v = Fade(yf);
            float a = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u), b = Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
            // The result is clamped to 0..1, whereas Unity's PerlinNoise can return values
            // slightly below 0 or above 1.
            return Clamp01((a + (b - a) * v) * .5f + .5f);
        }
    }
}
