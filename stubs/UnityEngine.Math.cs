// Stand-in for the Unity engine's math types (UnityEngine): vectors, rotations, bounds, colours and Mathf.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Plain value math over System.Math: vectors with the usual arithmetic, quaternions built from
    /// Euler angles and read back as angles in 0 to 360 degrees, bounds kept as center and
    /// half-size, and Mathf helpers.
    /// </summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        /// <summary>
        /// right is internal here, as are magnitude and Cross below, while Unity makes them public.
        /// </summary>
        internal static Vector3 right => new Vector3(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        internal float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public void Normalize()
        {
            float length = magnitude;
            this = length > 1e-5f ? this / length : zero;
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 lhs, Vector3 rhs) => lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        /// <summary>
        /// Private here, while Unity's four-float Quaternion constructor is public.
        /// </summary>
        Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion Euler(float x, float y, float z)
        {
            // The engine turns about z, then x, then y.
            return Multiply(Multiply(Axis(Vector3.up, y), Axis(Vector3.right, x)), Axis(Vector3.forward, z));
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            float pitch = -(float)(Math.Asin(Math.Clamp(forward.y / forward.magnitude, -1, 1)) * 180 / Math.PI);
            float yaw = (float)(Math.Atan2(forward.x, forward.z) * 180 / Math.PI);
            return Euler(pitch, yaw, 0);
        }

        public Vector3 eulerAngles
        {
            get
            {
                double pitch = Math.Asin(Math.Clamp(2 * (w * x - y * z), -1, 1));
                double yaw = Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y));
                double roll = Math.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z));
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 u = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 t = Vector3.Cross(u, point) * 2;
            return point + t * rotation.w + Vector3.Cross(u, t);
        }

        internal static Quaternion Multiply(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>
        /// Internal here and public in Unity; it returns the conjugate, which is the inverse only
        /// for a unit quaternion.
        /// </summary>
        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        static float Degrees(double radians)
        {
            double degrees = radians * 180 / Math.PI;
            return (float)(degrees < 0 ? degrees + 360 : degrees);
        }
    }

    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public struct Bounds
    {
        Vector3 boundsCenter, boundsExtents;

        public Bounds(Vector3 center, Vector3 size)
        {
            boundsCenter = center;
            boundsExtents = size * .5f;
        }

        public Vector3 center => boundsCenter;
        public Vector3 size => boundsExtents * 2;
        public Vector3 extents => boundsExtents;
        public Vector3 min => boundsCenter - boundsExtents;
        /// <summary>
        /// max is internal here and public in Unity.
        /// </summary>
        internal Vector3 max => boundsCenter + boundsExtents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = new Vector3(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
            Vector3 high = new Vector3(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            boundsCenter = (low + high) * .5f;
            boundsExtents = (high - low) * .5f;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        /// <summary>
        /// Private here, unlike Unity's public Color(r, g, b, a) constructor, so outside this
        /// struct only white or default can be had.
        /// </summary>
        Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }
}
