/*
 * Small vector and quaternion maths, plus a walk along a closed 2D outline by arc length. V3
 * supplies the arithmetic that Q.Axis and Curve.At use. Q composes rotations and blends them along
 * the shorter arc. Pose bundles a body's placement with its shading values. Curve measures its
 * outline once in the constructor, and At then maps any real u onto it.
 */
using System;

namespace CosmicSaver {
    // 3-vector
    internal struct V3 {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// The vector must be nonzero: with Len 0 the factor 1 / Len is infinite.
        /// </summary>
        public V3 Norm { get { return this * (1f / Len); } }
        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }

    // unit quaternion; a * b applies b first
    internal struct Q {
        public float X, Y, Z, W;
        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Q Id { get { return new Q(0, 0, 0, 1); } }

        public static Q Axis(V3 axis, float angle) {
            // Half-angle form (sin(angle/2)·n, cos(angle/2)). The axis is normalised first, so any
            // length works: (0, 0, 2) with angle π/2 gives (0, 0, 0.7071, 0.7071).
            V3 n = axis.Norm * (float)Math.Sin(angle * 0.5);
            return new Q(n.X, n.Y, n.Z, (float)Math.Cos(angle * 0.5));
        }
        public static Q operator *(Q a, Q b) {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
        // spherical interpolation along the shorter arc
        public static Q Slerp(Q a, Q b, float t) {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and -q are the same rotation, so flipping b when the dot product is negative makes
            // the blend take the shorter arc.
            if (d < 0) { b = new Q(-b.X, -b.Y, -b.Z, -b.W); d = -d; }
            float ka, kb;
            // Near d = 1 the angle th and sin(th) approach 0, and the division below would blow
            // up.
            if (d > 0.9995f) { ka = 1f - t; kb = t; }   // nearly equal: a normalised lerp
            else {
                double th = Math.Acos(d), s = Math.Sin(th);
                // Weights sin((1-t)th)/sin(th) and sin(t·th)/sin(th); at t = 0.5 the two are
                // equal.
                ka = (float)(Math.Sin((1 - t) * th) / s); kb = (float)(Math.Sin(t * th) / s);
            }
            Q r = new Q(a.X * ka + b.X * kb, a.Y * ka + b.Y * kb, a.Z * ka + b.Z * kb, a.W * ka + b.W * kb);
            // The result is renormalised because the linear branch and float rounding leave its
            // length off 1.
            float l = 1f / (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return new Q(r.X * l, r.Y * l, r.Z * l, r.W * l);
        }
    }

    // one body's pose: position, rotation, size and shading values
    internal struct Pose {
        public V3 P;
        public Q R;
        /// <summary>
        /// S multiplies the kind's size in Renderer.Instance; Glow, A and Tint become the last
        /// three instance floats.
        /// </summary>
        public float S, Glow, Calm, A, Tint;
    }

    // closed outline through xy pairs, the last point joining the first; At(u) walks it by length
    internal class Curve {
        /// <summary>
        /// acc has n + 1 entries, and acc[n] is the whole perimeter, including the closing edge
        /// back to point 0.
        /// </summary>
        private readonly float[] xy, acc;   // acc[i]: outline length up to point i
        private readonly float scale, dy;

        public Curve(float[] xy, float scale, float dy) {
            this.xy = xy; this.scale = scale; this.dy = dy;
            int n = xy.Length / 2;
            acc = new float[n + 1];
            for (int i = 0; i < n; i++) {
                // The modulo makes the last edge run from point n-1 back to point 0.
                int j = (i + 1) % n;
                float ex = xy[2 * j] - xy[2 * i], ey = xy[2 * j + 1] - xy[2 * i + 1];
                acc[i + 1] = acc[i] + (float)Math.Sqrt(ex * ex + ey * ey);
            }
        }

        public V3 At(float u) {
            int n = xy.Length / 2;
            // Only the fractional part of u counts, so 1.25 and -0.75 both become 0.25. On a unit
            // square the perimeter is 4, so that gives d = 1.
            float d = (u - (float)Math.Floor(u)) * acc[n];
            int i = 0;
            while (i < n - 1 && acc[i + 1] <= d) i++;
            int j = (i + 1) % n;
            // An edge of zero length gives f = 0 instead of dividing by zero.
            float seg = acc[i + 1] - acc[i], f = seg > 0 ? (d - acc[i]) / seg : 0f;
            float x = xy[2 * i] + (xy[2 * j] - xy[2 * i]) * f, y = xy[2 * i + 1] + (xy[2 * j + 1] - xy[2 * i + 1]) * f;
            // Both axes are scaled, then y is shifted by dy. For the unit square with scale 2 and
            // dy 0.5, u = 0.125 lands at (0.5, 0) and returns (1, 0.5, 0).
            return new V3(x * scale, y * scale + dy, 0f);
        }
    }
}
