// Stands in for the Unity engine (UnityEngine, UnityEngine.Rendering): a plain in-memory replacement.
// Objects live in a static registry, poses are computed from the parent chain, the maths is real,
// and the host (World in Game.cs) drives Time, Input and the GUI record through their static hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2
    }

    // ---------- maths ----------------------------------------------------------------------

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({Vector3.F(x, "F2")}, {Vector3.F(y, "F2")})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException();
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException(); }
        }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 left => new(-1, 0, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => $"({F(x, format)}, {F(y, format)}, {F(z, format)})";
        internal static string F(float f, string format) => f.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion AngleAxis(float deg, Vector3 axis)
        {
            axis = axis.normalized; float h = deg * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }
        // Unity's order: z around Z, then x around X, then y around Y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public Vector3 eulerAngles
        {
            get
            {
                var m = Matrix4x4.Rotate(this);
                float sx = Mathf.Clamp(-m.m12, -1f, 1f), ex = MathF.Asin(sx), ey, ez;
                if (MathF.Abs(sx) < 0.99999f) { ey = MathF.Atan2(m.m02, m.m22); ez = MathF.Atan2(m.m10, m.m11); }
                else { ey = MathF.Atan2(-m.m20, m.m00); ez = 0f; }
                static float D(float r) { float d = r * Mathf.Rad2Deg % 360f; return d < 0 ? d + 360f : d + 0f; }
                return new Vector3(D(ex), D(ey), D(ez));
            }
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            var r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Vector3.forward, f).sqrMagnitude > 1e-10f ? Vector3.Cross(Vector3.forward, f).normalized : Vector3.right;
            var u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }
        internal static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z, t = m00 + m11 + m22;
            Quaternion q;
            if (t > 0) { float s = MathF.Sqrt(t + 1) * 2; q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4); }
            else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1 + m00 - m11 - m22) * 2; q = new(s / 4, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { float s = MathF.Sqrt(1 + m11 - m00 - m22) * 2; q = new((m01 + m10) / s, s / 4, (m12 + m21) / s, (m02 - m20) / s); }
            else { float s = MathF.Sqrt(1 + m22 - m00 - m11) * 2; q = new((m02 + m20) / s, (m12 + m21) / s, s / 4, (m10 - m01) / s); }
            return q;
        }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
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
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public float this[int r, int c]
        {
            get => (r * 4 + c) switch
            {
                0 => m00, 1 => m01, 2 => m02, 3 => m03, 4 => m10, 5 => m11, 6 => m12, 7 => m13,
                8 => m20, 9 => m21, 10 => m22, 11 => m23, 12 => m30, 13 => m31, 14 => m32, 15 => m33, _ => throw new IndexOutOfRangeException()
            };
            set
            {
                switch (r * 4 + c)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new()
            {
                m00 = 1 - 2 * (y * y + z * z), m01 = 2 * (x * y - z * w), m02 = 2 * (x * z + y * w),
                m10 = 2 * (x * y + z * w), m11 = 1 - 2 * (x * x + z * z), m12 = 2 * (y * z - x * w),
                m20 = 2 * (x * z - y * w), m21 = 2 * (y * z + x * w), m22 = 1 - 2 * (x * x + y * y), m33 = 1
            };
        }
        public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
        {
            var m = Rotate(q);
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) m[r, c] *= s[c];
            m.m03 = p.x; m.m13 = p.y; m.m23 = p.z;
            return m;
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting; a singular matrix gives zero, as in Unity.
                var a = this; var inv = identity;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (MathF.Abs(a[r, c]) > MathF.Abs(a[p, c])) p = r;
                    if (MathF.Abs(a[p, c]) < 1e-12f) return new Matrix4x4();
                    for (int k = 0; k < 4; k++) { (a[c, k], a[p, k]) = (a[p, k], a[c, k]); (inv[c, k], inv[p, k]) = (inv[p, k], inv[c, k]); }
                    float d = a[c, c];
                    for (int k = 0; k < 4; k++) { a[c, k] /= d; inv[c, k] /= d; }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        float f = a[r, c];
                        for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inv[r, k] -= f * inv[c, k]; }
                    }
                }
                return inv;
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float d) => new(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color operator *(float d, Color x) => x * d;
        public static Color operator /(Color x, float d) => new(x.r / d, x.g / d, x.b / d, x.a / d);
        public static bool operator ==(Color x, Color y) => MathF.Abs(x.r - y.r) + MathF.Abs(x.g - y.g) + MathF.Abs(x.b - y.b) + MathF.Abs(x.a - y.a) < 1e-5f;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public static Color Lerp(Color x, Color y, float t) => x + (y - x) * Mathf.Clamp01(t);
        public static Color HSVToRGB(float h, float s, float v)
        {
            h = (h % 1f + 1f) % 1f * 6f;
            int i = (int)MathF.Floor(h) % 6; float f = h - MathF.Floor(h), p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            return i switch { 0 => new(v, t, p), 1 => new(q, v, p), 2 => new(p, v, t), 3 => new(p, q, v), 4 => new(t, p, v), _ => new(v, p, q) };
        }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c)
        {
            static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
            return new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        }
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float cur, float target, float maxDelta) => MathF.Abs(target - cur) <= maxDelta ? target : cur + MathF.Sign(target - cur) * maxDelta;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float PingPong(float t, float len) { float l2 = len * 2f; t -= MathF.Floor(t / l2) * l2; return len - MathF.Abs(t - len); }
        public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1E-06f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 1.1920929E-07f * 8f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
    }

    // ---------- objects, game objects, components --------------------------------------------

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _dead;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._dead, bn = b is null || b._dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is null ? _dead : o is Object x && this == x;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>
        /// Does nothing here, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        /// <summary>
        /// Destruction takes effect at once, whereas Unity waits until the end of the current
        /// frame. A Transform is silently left alone, whereas Unity refuses to destroy it and logs
        /// an error.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o._dead) return;
            if (o is GameObject g) g.Kill();
            else if (o is Component c && c is not Transform) { c.gameObject.comps.Remove(c); c._dead = true; }
            else if (o is not Component) o._dead = true;
        }

        /// <summary>A copy with its own instance ID (shallow: shared references stay shared).</summary>
        internal Object CloneRaw() { var c = (Object)MemberwiseClone(); c._id = ++_nextId; c.NewPointer(); return c; }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                var src = original as GameObject ?? ((Component)(Object)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var copy = src.CloneTree(map);
                foreach (var o in map.Values) if (o is Component c) RemapFields(c, map);
                copy.name = src.name + "(Clone)";
                if (worldPositionStays)
                {
                    var t = copy.transform;
                    t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; t.localScale = src.transform.lossyScale;
                }
                copy.transform.SetParent(parent, worldPositionStays);
                return (T)map[original];
            }
            // Any other object but a Material is a MemberwiseClone, so its reference fields start
            // out shared with the original and its name gets no "(Clone)". A Mesh's vertex and
            // index lists are among those shared fields. Unity gives such a copy its own data and
            // the suffix.
            return original is Material m ? (T)(Object)new Material(m) { name = m.name + "(Clone)" } : (T)original.CloneRaw();
        }

        // Fields of the copied components that point into the copied tree are pointed at the copies, as Unity does.
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (var ty = c.GetType(); ty != typeof(Object); ty = ty.BaseType)
                foreach (var f in ty.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out var n) && f.Name != "<gameObject>k__BackingField")
                        f.SetValue(c, n);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var res = new List<T>();
            foreach (var g in GameObject.Live)
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (g is T gt) res.Add(gt);
                foreach (var c in g.comps) if (c is T ct) res.Add(ct);
            }
            return res.ToArray();
        }
        /// <summary>
        /// The sort mode is ignored. Results come in game object creation order, each game object's
        /// components in the order they were added, even when InstanceID is asked for; Unity sorts
        /// by instance ID in that case.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>(false);
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> _all = new();
        private static bool _dirty;
        /// <summary>Host hook: a snapshot of every live game object, in creation order.</summary>
        public static GameObject[] Live
        {
            get { if (_dirty) { _all.RemoveAll(g => g._dead); _dirty = false; } return _all.ToArray(); }
        }
        internal List<Component> comps = new();
        private bool _active = true;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            _all.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent to the components, as Unity
        /// would.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        private Component Attach(Component c) { c.gameObject = this; comps.Add(c); return c; }
        /// <summary>
        /// The new component gets no Awake or OnEnable call, unlike Unity.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var res = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                foreach (var c in t.gameObject.comps) if (c is T x) res.Add(x);
                foreach (var ch in t.children) Walk(ch);
            }
            if (includeInactive || activeInHierarchy) Walk(transform);
            return res.ToArray();
        }
        /// <summary>
        /// Inactive game objects are searched too, whereas Unity's GetComponentInParent without
        /// includeInactive skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        /// <summary>
        /// Every primitive here is a box mesh with a BoxCollider of the same size: a sphere is a
        /// 1×1×1 cube and a plane a flat 10×0×10 slab. Unity builds the real shapes and gives
        /// spheres a SphereCollider, capsules and cylinders a CapsuleCollider, and planes and quads
        /// a MeshCollider. The mesh of each type is made once and shared by every later primitive
        /// of that type.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var size = type switch
            {
                PrimitiveType.Cube or PrimitiveType.Sphere => Vector3.one,
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => new Vector3(1f, 2f, 1f),
            };
            if (!Mesh.Primitives.TryGetValue(type, out var mesh)) Mesh.Primitives[type] = mesh = Mesh.Box(size, type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }

        internal void Kill()
        {
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Kill();
            transform.parent?.children.Remove(transform);
            foreach (var c in comps) c._dead = true;
            _dead = true; _dirty = true;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var g = (GameObject)CloneRaw();
            map[this] = g;
            g.comps = new List<Component>();
            foreach (var c in comps)
            {
                var n = (Component)c.CloneRaw();
                n.gameObject = g; g.comps.Add(n); map[c] = n;
            }
            g.transform = (Transform)map[transform];
            g.transform.parent_ = null;
            g.transform.children = new List<Transform>();
            foreach (var ch in transform.children)
            {
                var cg = ch.gameObject.CloneTree(map);
                cg.transform.parent_ = g.transform; g.transform.children.Add(cg.transform);
            }
            _all.Add(g);
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => this as Transform ?? gameObject?.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject is null) base.name = value; else gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parent_;
        internal List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parent_; set => SetParent(value, true); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, lossy = lossyScale; Quaternion rot = rotation;
            parent_?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            if (p is not null) { var ps = p.lossyScale; localScale = new Vector3(Div(lossy.x, ps.x), Div(lossy.y, ps.y), Div(lossy.z, ps.z)); }
            else localScale = lossy;
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, localRotation, localScale); return parent_ is null ? m : parent_.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent_ is null ? localPosition : parent_.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent_ is null ? value : parent_.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parent_ is null ? localRotation : parent_.rotation * localRotation;
            set => localRotation = parent_ is null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
        public Vector3 lossyScale => parent_ is null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    // ---------- time, input, screen ---------------------------------------------------------

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>Host hook: one frame of dt seconds passes.</summary>
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            // Not capped: Unity keeps deltaTime at or below Time.maximumDeltaTime, a third of a
            // second by default.
            deltaTime = dt * timeScale;
            frameCount++;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new();
        public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
        /// <summary>Host hook: k is down for the coming frame.</summary>
        public static void Press(KeyCode k) => _down.Add(k);
        /// <summary>Host hook: the frame is over; pressed keys are up again.</summary>
        public static void EndFrame() => _down.Clear();
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stored; Unity shows, hides or locks the real cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 whatever the window; Unity reports the real screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class AsyncOperation
    {
        private readonly int _doneFrame;
        /// <summary>Done once Time.frameCount reaches the frame `frames` frames from now.</summary>
        internal AsyncOperation(int frames) { _doneFrame = Time.frameCount + frames; }
        public bool isDone => Time.frameCount >= _doneFrame;
        /// <summary>
        /// Jumps from 0 to 1 at completion; Unity reports the progress in between.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }

    // ---------- assets ----------------------------------------------------------------------

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _found = new();
        internal HashSet<string> props;
        /// <summary>
        /// Never null: any name makes a shader. Names starting with "Universal Render Pipeline/"
        /// get the _BaseColor/_BaseMap property set and all others the _Color/_MainTex set. Unity
        /// gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (_found.TryGetValue(name, out var s)) return s;
            s = new Shader { name = name };
            s.props = name.StartsWith("Universal Render Pipeline/")
                ? new() { "_BaseColor", "_BaseMap", "_Metallic", "_Smoothness", "_EmissionColor" }
                : new() { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor" };
            return _found[name] = s;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, object> _props = new();
        private HashSet<string> _keywords = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            _props = new(source._props); _keywords = new(source._keywords);
        }
        private static Material _default;
        internal static Material Default => _default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        private string MainColor => shader != null && shader.props.Contains("_BaseColor") ? "_BaseColor" : "_Color";
        private string MainTex => shader != null && shader.props.Contains("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        /// <summary>
        /// Also true for any name set on this material through SetColor, SetFloat or SetTexture,
        /// even one its shader lacks; Unity answers from the shader alone.
        /// </summary>
        public bool HasProperty(string n) => _props.ContainsKey(n) || (shader != null && shader.props.Contains(n));
        public void SetColor(string n, Color c) => _props[n] = c;
        /// <summary>
        /// An unset colour gives white for the main colour property and black for any other name,
        /// whereas Unity gives the shader's own default for that property.
        /// </summary>
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : n == MainColor ? Color.white : Color.black;
        public void SetFloat(string n, float f) => _props[n] = f;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pix;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            _pix = new Color32[width * height];
        }
        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(_white._pix, new Color32(255, 255, 255, 255));
                return _white;
            }
        }
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (colors.Length != _pix.Length) throw new ArgumentException("SetPixels32: wrong number of pixels");
            for (int i = 0; i < _pix.Length; i++) _pix[i] = colors[i];
        }
        /// <summary>
        /// Does nothing: the pixels are only kept in memory, whereas Unity uploads them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object { }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class Mesh : Object
    {
        internal static readonly Dictionary<PrimitiveType, Mesh> Primitives = new();
        private List<Vector3> _v = new(), _n = new();
        private List<Vector2> _uv = new();
        private List<List<int>> _sub = new() { new() };
        public Mesh() { name = ""; }
        /// <summary>
        /// Only stored: a UInt16 mesh here takes any number of vertices, whereas Unity limits it to
        /// 65535.
        /// </summary>
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => _v.Count;
        public Bounds bounds { get; set; }
        public Il2CppStructArray<Vector3> vertices { get => new(_v.ToArray()); set => _v = Read(value); }
        public int subMeshCount
        {
            get => _sub.Count;
            set { while (_sub.Count < value) _sub.Add(new()); if (_sub.Count > value) _sub.RemoveRange(value, _sub.Count - value); }
        }
        private static List<T> Read<T>(Il2CppStructArray<T> a) where T : struct
        {
            var l = new List<T>(a.Length);
            for (int i = 0; i < a.Length; i++) l.Add(a[i]);
            return l;
        }
        private static List<T> Read<T>(Il2CppSystem.Collections.Generic.List<T> a)
        {
            var l = new List<T>(a.Count);
            for (int i = 0; i < a.Count; i++) l.Add(a[i]);
            return l;
        }
        public void SetVertices(Il2CppSystem.Collections.Generic.List<Vector3> v) => _v = Read(v);
        /// <summary>
        /// Only channel 0 is kept and UVs for any other channel are dropped, whereas Unity stores
        /// several UV channels.
        /// </summary>
        public void SetUVs(int channel, Il2CppSystem.Collections.Generic.List<Vector2> uvs) { if (channel == 0) _uv = Read(uvs); }
        /// <summary>
        /// The bounds are left as they were, whereas Unity's SetTriangles recalculates them by
        /// default. The indices are not checked against the vertex count, which Unity rejects when
        /// out of range.
        /// </summary>
        public void SetTriangles(Il2CppSystem.Collections.Generic.List<int> tris, int submesh)
        {
            _sub[submesh] = Read(tris);
        }
        public Il2CppStructArray<int> GetTriangles(int submesh) => new(_sub[submesh].ToArray());
        public void RecalculateBounds()
        {
            if (_v.Count == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Count];
            foreach (var s in _sub)
                for (int i = 0; i + 2 < s.Count; i += 3)
                {
                    var f = Vector3.Cross(_v[s[i + 1]] - _v[s[i]], _v[s[i + 2]] - _v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            _n = n.Select(x => x.normalized).ToList();
        }
        /// <summary>
        /// Normals are dropped rather than carried over from the source meshes as Unity does, so
        /// RecalculateNormals is needed before any lighting data exists.
        /// </summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var sub = new List<List<int>>();
            bool anyUv = false;
            for (int k = 0; k < combine.Length; k++) anyUv |= combine[k].mesh != null && combine[k].mesh._uv.Count > 0;
            for (int k = 0; k < combine.Length; k++)
            {
                var ci = combine[k]; var m = ci.mesh;
                if (m == null) continue;
                int baseIdx = v.Count;
                foreach (var p in m._v) v.Add(useMatrices ? ci.transform.MultiplyPoint3x4(p) : p);
                if (anyUv) uv.AddRange(m._uv.Count == m._v.Count ? m._uv : Enumerable.Repeat(Vector2.zero, m._v.Count));
                var tris = m._sub[ci.subMeshIndex].Select(i => i + baseIdx);
                if (mergeSubMeshes && sub.Count > 0) sub[0].AddRange(tris); else sub.Add(tris.ToList());
            }
            _v = v; _uv = uv; _n = new(); _sub = sub.Count > 0 ? sub : new() { new() };
        }

        internal static Mesh Box(Vector3 size, string name)
        {
            var m = new Mesh { name = name };
            m._sub[0] = new();
            foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                var a = new Vector3(d.y, d.z, d.x); var b = Vector3.Cross(d, a);
                int i = m._v.Count;
                for (int k = 0; k < 4; k++)
                {
                    float su = k == 1 || k == 2 ? 1 : -1, sv = k >= 2 ? 1 : -1;
                    m._v.Add(Vector3.Scale(d + a * su + b * sv, size * 0.5f));
                    m._uv.Add(new Vector2((su + 1) / 2, (sv + 1) / 2));
                }
                m._sub[0].AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    // ---------- rendering components -----------------------------------------------------------

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new((Material[])_mats.Clone());
            set { _mats = new Material[value?.Length ?? 0]; for (int i = 0; i < _mats.Length; i++) _mats[i] = value[i]; }
        }
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; else _mats = (Material[])_mats.Clone(); _mats[0] = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        private static Camera _main;
        /// <summary>
        /// Made on demand when none is remembered, so this is never null; Unity returns the first
        /// enabled camera tagged MainCamera, or null when there is none.
        /// </summary>
        public static Camera main => _main != null ? _main : (_main = new GameObject("Main Camera").AddComponent<Camera>());
        /// <summary>Host hook: forget (and destroy) the main camera; the next Camera.main makes a new one.</summary>
        public static void ResetMain() { if (_main != null) Destroy(_main.gameObject); _main = null; }
    }

    // ---------- physics -------------------------------------------------------------------------

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Has no state and is never simulated; here it only matters by being found through
    /// Collider.attachedRigidbody.
    /// </summary>
    public class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        private const int AllLayers = -1, DefaultRaycastLayers = -5;

        // The enabled box colliders of active objects that the trigger setting lets through (all
        // objects are on the default layer, which every mask the callers pass includes).
        private static IEnumerable<BoxCollider> Boxes(QueryTriggerInteraction q)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;   // the global default hits triggers
            foreach (var g in GameObject.Live)
            {
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.comps)
                    if (c is BoxCollider b && b.enabled && (triggers || !b.isTrigger)) yield return b;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        /// <summary>
        /// Only BoxColliders are tested, so a MeshCollider is never hit, whereas Unity tests every
        /// collider shape. OverlapBox works on the same set of boxes.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            float best = maxDistance; bool found = false;
            foreach (var b in Boxes(q))
            {
                // The ray in the box's local space: t stays a world distance since dir is a unit vector.
                var w2l = b.transform.worldToLocalMatrix;
                Vector3 o = w2l.MultiplyPoint3x4(origin) - b.center, d = w2l.MultiplyVector(dir), h = b.size * 0.5f;
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity; int axis = -1; bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (MathF.Abs(d[i]) < 1e-12f) { miss = MathF.Abs(o[i]) > h[i]; continue; }
                    float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tMin) { tMin = t1; axis = i; }
                    tMax = MathF.Min(tMax, t2);
                    miss = tMin > tMax;
                }
                if (miss || axis < 0 || tMin < 0f || tMin > best) continue;
                var n = Vector3.zero; n[axis] = d[axis] > 0 ? -1f : 1f;
                best = tMin; found = true;
                hitInfo = new RaycastHit { point = origin + dir * tMin, distance = tMin, collider = b, normal = b.transform.localToWorldMatrix.MultiplyVector(n).normalized };
            }
            return found;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var res = new List<Collider>();
            Vector3[] ax = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            foreach (var b in Boxes(q))
            {
                var m = b.transform.localToWorldMatrix; var s = b.size * 0.5f;
                // The collider as a world box: centre, three axes and half sizes along them.
                Vector3 bc = m.MultiplyPoint3x4(b.center);
                Vector3[] bx = new Vector3[3]; var bh = new Vector3();
                for (int i = 0; i < 3; i++) { var e = Vector3.zero; e[i] = 1f; var wv = m.MultiplyVector(e); bh[i] = wv.magnitude * MathF.Abs(s[i]); bx[i] = wv.normalized; }
                if (!Separated(center, ax, halfExtents, bc, bx, bh)) res.Add(b);
            }
            return res.ToArray();
        }

        // Separating-axis test of two oriented boxes (face normals of both, then the nine edge crosses).
        private static bool Separated(Vector3 ca, Vector3[] a, Vector3 ha, Vector3 cb, Vector3[] b, Vector3 hb)
        {
            var axes = new List<Vector3>(a); axes.AddRange(b);
            foreach (var x in a) foreach (var y in b) axes.Add(Vector3.Cross(x, y));
            var t = cb - ca;
            foreach (var l in axes)
            {
                if (l.sqrMagnitude < 1e-8f) continue;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += ha[i] * MathF.Abs(Vector3.Dot(a[i], l)); rb += hb[i] * MathF.Abs(Vector3.Dot(b[i], l)); }
                if (MathF.Abs(Vector3.Dot(t, l)) > ra + rb) return true;
            }
            return false;
        }
    }

    // ---------- immediate-mode GUI ----------------------------------------------------------------

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new() { wordWrap = true, richText = true };
        public GUIStyle button { get; set; } = new() { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        private static string _queued, _armed;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new();
        /// <summary>Host hook: this frame's drawn labels and buttons ("[label]"), in draw order.</summary>
        public static readonly List<string> Drawn = new();
        /// <summary>Host hook: a new frame; clears Drawn and arms any click queued with Click.</summary>
        public static void BeginFrame() { Drawn.Clear(); _armed = _queued; _queued = null; }
        /// <summary>Host hook: next frame, the first enabled button whose label contains text is clicked.</summary>
        public static void Click(string text) => _queued = text;

        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text)) Drawn.Add(text); }
        public static bool Button(Rect r, string text) => Button(r, text, skin.button);
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            Drawn.Add("[" + text + "]");
            if (!enabled || _armed == null || text == null || !text.Contains(_armed)) return false;
            _armed = null;
            return true;
        }
        /// <summary>
        /// Draws nothing and adds no entry to Drawn; Unity draws the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
    }
}
