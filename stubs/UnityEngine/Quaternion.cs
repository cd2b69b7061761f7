// Stand-in for Unity's Quaternion: left-handed, degrees, Euler angles applied Z, then X, then Y.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Builds rotations from half-angle sine and cosine, combines them with the Hamilton product
    /// and turns them back into Unity-style Euler angles. Slerp falls back to a normalised linear
    /// blend when the two rotations are nearly equal (dot product at least 0.9995).
    /// </summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        internal Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double h = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Unity's decomposition of R = Ry * Rx * Rz, each angle in [0, 360).
        internal Vector3 eulerAngles
        {
            get
            {
                float m12 = 2f * (y * z - x * w);
                double ex, ey, ez;
                if (Math.Abs(m12) < 0.9999f)
                {
                    ex = Math.Asin(-m12);
                    ey = Math.Atan2(2f * (x * z + y * w), 1f - 2f * (x * x + y * y));
                    ez = Math.Atan2(2f * (x * y + z * w), 1f - 2f * (x * x + z * z));
                }
                else
                {
                    ex = Math.PI / 2 * -Math.Sign(m12);
                    ey = Math.Atan2(-2f * (x * z - y * w), 1f - 2f * (y * y + z * z));
                    ez = 0;
                }
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
        }

        static float Deg(double r)
        {
            float d = (float)(r * 180.0 / Math.PI);
            return d < 0f ? d + 360f : d;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (d < 0f) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            float ka = 1f - t, kb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                ka = (float)(Math.Sin(ka * th) / s);
                kb = (float)(Math.Sin(t * th) / s);
            }
            var q = new Quaternion(a.x * ka + b.x * kb, a.y * ka + b.y * kb, a.z * ka + b.z * kb, a.w * ka + b.w * kb);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        // Up is Vector3.up; looking straight up or down keeps the x axis as it is.
        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude == 0f) return identity;
            var r = Vector3.Cross(Vector3.up, f);
            r = r.sqrMagnitude < 1e-12f ? Vector3.right : r.normalized;
            var u = Vector3.Cross(f, r);
            float tr = r.x + u.y + f.z, s;
            if (tr > 0f) { s = (float)Math.Sqrt(tr + 1f) * 2f; return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f); }
            if (r.x > u.y && r.x > f.z) { s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f; return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
            if (u.y > f.z) { s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f; return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s); }
            s = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, s / 4f, (r.y - u.x) / s);
        }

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
    }
}
