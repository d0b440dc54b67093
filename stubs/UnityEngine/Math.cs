// Stand-in for Unity's maths types: real arithmetic in memory, no GPU.
using System;
using System.Linq;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0, 0);
    public static Vector2 one => new Vector2(1, 1);
    public static Vector2 up => new Vector2(0, 1);
    public static Vector2 right => new Vector2(1, 0);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) : this(x, y, 0) { }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 one => new Vector3(1, 1, 1);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 right => new Vector3(1, 0, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    // Approximate, as in Unity.
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
    public override int GetHashCode() => (x, y, z).GetHashCode();
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    public override bool Equals(object other) => other is Vector4 v && x == v.x && y == v.y && z == v.z && w == v.w;
    public override int GetHashCode() => (x, y, z, w).GetHashCode();
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2 * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static float Angle(Quaternion a, Quaternion b)
    {
        float dot = Math.Min(Math.Abs(Dot(a, b)), 1);
        return dot > 0.999999f ? 0 : (float)Math.Acos(dot) * 2 * Mathf.Rad2Deg;
    }
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        float half = angle * Mathf.Deg2Rad / 2, s = (float)Math.Sin(half);
        Vector3 n = axis.normalized;
        return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
    }
    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 from = fromDirection.normalized, to = toDirection.normalized;
        float dot = Vector3.Dot(from, to);
        if (dot < -0.999999f)
        {
            Vector3 axis = Vector3.Cross(Vector3.right, from);
            return AngleAxis(180, axis.sqrMagnitude < 1e-6f ? Vector3.Cross(Vector3.up, from) : axis);
        }
        Vector3 c = Vector3.Cross(from, to);
        return Normalize(new Quaternion(c.x, c.y, c.z, 1 + dot));
    }
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f).normalized;
        return r == Vector3.zero ? FromToRotation(Vector3.forward, f) : FromBasis(r, Vector3.Cross(f, r), f);
    }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    static Quaternion Normalize(Quaternion q)
    {
        float m = (float)Math.Sqrt(Dot(q, q));
        return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }
    // The rotation whose matrix has the orthonormal columns r, u, f.
    internal static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
    {
        float trace = r.x + u.y + f.z;
        if (trace > 0) { float s = (float)Math.Sqrt(trace + 1) * 2; return Normalize(new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4)); }
        if (r.x > u.y && r.x > f.z) { float s = (float)Math.Sqrt(1 + r.x - u.y - f.z) * 2; return Normalize(new Quaternion(s / 4, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s)); }
        if (u.y > f.z) { float s = (float)Math.Sqrt(1 + u.y - r.x - f.z) * 2; return Normalize(new Quaternion((u.x + r.y) / s, s / 4, (f.y + u.z) / s, (f.x - r.z) / s)); }
        float t = (float)Math.Sqrt(1 + f.z - r.x - u.y) * 2;
        return Normalize(new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4, (r.y - u.x) / t));
    }
}

public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
    {
        m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w; m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
        m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w; m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
    }
    public static Matrix4x4 identity => new Matrix4x4(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));
    /// <summary>
    /// Any index other than 0, 1 or 2 gives the fourth column here, whereas Unity throws an
    /// IndexOutOfRangeException for an index outside 0 to 3.
    /// </summary>
    public Vector4 GetColumn(int index) => index switch
    {
        0 => new Vector4(m00, m10, m20, m30), 1 => new Vector4(m01, m11, m21, m31),
        2 => new Vector4(m02, m12, m22, m32), _ => new Vector4(m03, m13, m23, m33)
    };
    Vector4 Row(int index) => index switch
    {
        0 => new Vector4(m00, m01, m02, m03), 1 => new Vector4(m10, m11, m12, m13),
        2 => new Vector4(m20, m21, m22, m23), _ => new Vector4(m30, m31, m32, m33)
    };
    public Matrix4x4 transpose => new Matrix4x4(Row(0), Row(1), Row(2), Row(3));
    public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
        m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w, m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
        m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w, m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) =>
        new Matrix4x4(a * b.GetColumn(0), a * b.GetColumn(1), a * b.GetColumn(2), a * b.GetColumn(3));
    public Vector3 MultiplyPoint(Vector3 point)
    {
        Vector4 v = this * new Vector4(point.x, point.y, point.z, 1);
        return new Vector3(v.x / v.w, v.y / v.w, v.z / v.w);
    }
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4(
        q * Vector3.right * s.x, q * Vector3.up * s.y, q * Vector3.forward * s.z, new Vector4(pos.x, pos.y, pos.z, 1));
    public Vector3 lossyScale => new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
    public Quaternion rotation => Quaternion.FromBasis(((Vector3)GetColumn(0)).normalized, ((Vector3)GetColumn(1)).normalized, ((Vector3)GetColumn(2)).normalized);
    // Inverse of an affine matrix (what TRS and the Transform chain produce).
    public Matrix4x4 inverse
    {
        get
        {
            // The bottom row is taken as 0,0,0,1 and never read, so a projection matrix gets a
            // wrong inverse here, unlike Unity, which inverts any invertible 4x4 matrix.
            Vector3 a = GetColumn(0), b = GetColumn(1), c = GetColumn(2), t = GetColumn(3);
            float det = Vector3.Dot(a, Vector3.Cross(b, c));
            Vector3 r0 = Vector3.Cross(b, c) / det, r1 = Vector3.Cross(c, a) / det, r2 = Vector3.Cross(a, b) / det;
            return new Matrix4x4(new Vector4(r0.x, r0.y, r0.z, -Vector3.Dot(r0, t)), new Vector4(r1.x, r1.y, r1.z, -Vector3.Dot(r1, t)),
                new Vector4(r2.x, r2.y, r2.z, -Vector3.Dot(r2, t)), new Vector4(0, 0, 0, 1)).transpose;
        }
    }
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size { get => extents * 2; set => extents = value * 0.5f; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void Encapsulate(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
        hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
        center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f;
    }
}

// Points p on the plane satisfy Dot(normal, p) + distance == 0.
public struct Plane
{
    public Vector3 normal;
    public float distance;
    public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }
}

public static class GeometryUtility
{
    // Normals point into the frustum: 0 left, 1 right, 2 bottom, 3 top, 4 near, 5 far.
    public static Plane[] CalculateFrustumPlanes(Camera camera)
    {
        // Planes come only from the camera's transform, field of view and aspect, always as a
        // perspective frustum; Unity builds them from the camera's projection and view matrices,
        // so orthographic or custom projections differ.
        Transform t = camera.transform;
        Vector3 eye = t.position, f = t.forward;
        float v = (float)Math.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2), h = v * camera.aspect;
        Plane Side(float x, float y, float z) { Vector3 n = (t.rotation * new Vector3(x, y, z)).normalized; return new Plane(n, -Vector3.Dot(n, eye)); }
        return new[] { Side(1, 0, h), Side(-1, 0, h), Side(0, 1, v), Side(0, -1, v),
            new Plane(f, -Vector3.Dot(f, eye + f * camera.nearClipPlane)), new Plane(-f, Vector3.Dot(f, eye + f * camera.farClipPlane)) };
    }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1) { }
    public static Color clear => new Color(0, 0, 0, 0);
    public static Color white => new Color(1, 1, 1, 1);
    public float maxColorComponent => Math.Max(Math.Max(r, g), b);
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
    {
        Color c = rgbColor;
        if (c.b > c.g && c.b > c.r) ToHSV(4, c.b, c.r, c.g, out H, out S, out V);
        else if (c.g > c.r) ToHSV(2, c.g, c.b, c.r, out H, out S, out V);
        else ToHSV(0, c.r, c.g, c.b, out H, out S, out V);
    }
    static void ToHSV(float offset, float dominant, float c1, float c2, out float H, out float S, out float V)
    {
        V = dominant; H = S = 0;
        if (V == 0) return;
        float diff = V - Math.Min(c1, c2);
        S = diff == 0 ? 0 : diff / V;
        H = (offset + (diff == 0 ? c1 - c2 : (c1 - c2) / diff)) / 6;
        if (H < 0) H += 1;
    }
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
    static byte Byte(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255);
}

public static class Mathf
{
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180, Rad2Deg = 1 / Deg2Rad;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0, 1);
    public static float Abs(float f) => Math.Abs(f);
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Max(params float[] values) => values.Length == 0 ? 0 : values.Max();
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Atan(float f) => (float)Math.Atan(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int NextPowerOfTwo(int value)
    {
        value--;
        value |= value >> 1; value |= value >> 2; value |= value >> 4; value |= value >> 8; value |= value >> 16;
        return value + 1;
    }
}
