using System;
using System.Collections.Generic;

namespace CosmicSaver {
    // vertices (pos 3, nrm 3, aux 3, mat 1) and triangles of one body, built without GL
    internal class Geo {
        public readonly List<float> V = new List<float>();
        public readonly List<uint> I = new List<uint>();
        private V3 at; private Q rot = Q.Id;   // placement of the parts added next

        // 1 / the largest vertex distance from the origin: the body fits radius 1
        public float Norm {
            get {
                float m = 0f;
                for (int i = 0; i < V.Count; i += 10) m = Math.Max(m, new V3(V[i], V[i + 1], V[i + 2]).Len);
                return 1f / m;
            }
        }

        public Geo Place(V3 p, Q r) { at = p; rot = r; return this; }
        public Geo Place(V3 p) { return Place(p, Q.Id); }

        // one vertex at local p; aux gets the placed position and the fraction round a lathe
        private uint Vert(V3 p, V3 n, int mat, Func<V3, float, V3> aux, float u) {
            p = Choreo.Rot(rot, p) + at; n = Choreo.Rot(rot, n);
            V3 a = aux == null ? new V3(0, 0, 0) : aux(p, u);
            V.AddRange(new[] { p.X, p.Y, p.Z, n.X, n.Y, n.Z, a.X, a.Y, a.Z, (float)mat });
            return (uint)(V.Count / 10 - 1);
        }
        private V3 Pos(uint i) { return new V3(V[(int)i * 10], V[(int)i * 10 + 1], V[(int)i * 10 + 2]); }
        private V3 Nrm(uint i) { return new V3(V[(int)i * 10 + 3], V[(int)i * 10 + 4], V[(int)i * 10 + 5]); }

        // a triangle wound to face along its vertex normals; one with no area is left out
        private void Tri(uint a, uint b, uint c) {
            V3 f = V3.Cross(Pos(b) - Pos(a), Pos(c) - Pos(a));
            if (f.Len < 1e-9f) return;
            V3 n = Nrm(a) + Nrm(b) + Nrm(c);
            if (f.X * n.X + f.Y * n.Y + f.Z * n.Z < 0) { uint t = b; b = c; c = t; }
            I.Add(a); I.Add(b); I.Add(c);
        }

        // surface of revolution about local y through (r, y) pairs: open from pole to pole, or a closed loop
        // wound counter-clockwise; normals are smooth across gentle bends and split at sharp ones
        public Geo Lathe(float[] ry, int seg, int mat, bool loop = false, Func<V3, float, V3> aux = null) {
            int m = ry.Length / 2, segs = loop ? m : m - 1;
            float[] nr = new float[segs], ny = new float[segs];
            for (int s = 0; s < segs; s++) {
                int e = (s + 1) % m;
                float dr = ry[2 * e] - ry[2 * s], dy = ry[2 * e + 1] - ry[2 * s + 1], l = (float)Math.Sqrt(dr * dr + dy * dy);
                nr[s] = dy / l; ny[s] = -dr / l;
            }
            for (int s = 0; s < segs; s++) {
                uint[][] ring = new uint[2][];
                for (int end = 0; end < 2; end++) {
                    int pi = (s + end) % m, o = end == 0 ? s - 1 : s + 1;
                    if (loop) o = (o + segs) % segs;
                    float cr = nr[s], cy = ny[s];
                    if (o >= 0 && o < segs && nr[s] * nr[o] + ny[s] * ny[o] > 0.77f) {
                        cr += nr[o]; cy += ny[o];
                        float l = (float)Math.Sqrt(cr * cr + cy * cy); cr /= l; cy /= l;
                    }
                    if (!loop && ry[2 * pi] == 0f) { cr = 0f; cy = cy >= 0 ? 1f : -1f; }   // pole
                    ring[end] = new uint[seg + 1];
                    for (int k = 0; k <= seg; k++) {
                        double f = 2 * Math.PI * k / seg;
                        float c = (float)Math.Cos(f), sn = (float)Math.Sin(f), r = ry[2 * pi];
                        ring[end][k] = Vert(new V3(r * c, ry[2 * pi + 1], r * sn), new V3(cr * c, cy, cr * sn), mat, aux, (float)k / seg);
                    }
                }
                for (int k = 0; k < seg; k++) {
                    Tri(ring[0][k], ring[1][k], ring[1][k + 1]);
                    Tri(ring[0][k], ring[1][k + 1], ring[0][k + 1]);
                }
            }
            return this;
        }

        // ellipsoid with radius rx about y and ry along it
        public Geo Ball(float rx, float ry, int seg, int mat, Func<V3, float, V3> aux = null) {
            int rows = seg / 2;
            float[] p = new float[2 * rows + 2];
            for (int j = 0; j <= rows; j++) {
                double f = Math.PI * j / rows;
                p[2 * j] = j == 0 || j == rows ? 0f : rx * (float)Math.Sin(f); p[2 * j + 1] = -ry * (float)Math.Cos(f);
            }
            return Lathe(p, seg, mat, false, aux);
        }

        // ring about y: radius R, tube radius r
        public Geo Torus(float R, float r, int seg, int mat, Func<V3, float, V3> aux = null) {
            const int tube = 8;
            float[] p = new float[2 * tube];
            for (int j = 0; j < tube; j++) {
                double f = 2 * Math.PI * j / tube;
                p[2 * j] = R + r * (float)Math.Cos(f); p[2 * j + 1] = r * (float)Math.Sin(f);
            }
            return Lathe(p, seg, mat, true, aux);
        }

        // flat facet with its own normal; a, b, c counter-clockwise seen from outside
        public Geo Facet(V3 a, V3 b, V3 c, int mat, Func<V3, float, V3> aux = null) {
            V3 n = V3.Cross(b - a, c - a).Norm;
            Tri(Vert(a, n, mat, aux, 0), Vert(b, n, mat, aux, 0), Vert(c, n, mat, aux, 0));
            return this;
        }

        // outline (xy pairs, counter-clockwise, star-shaped about its mean) extruded from z = -d to d
        public Geo Prism(float[] xy, float d, int mat) {
            int m = xy.Length / 2;
            V3 c = new V3(0, 0, 0);
            for (int i = 0; i < m; i++) c = c + new V3(xy[2 * i], xy[2 * i + 1], 0) * (1f / m);
            for (int i = 0; i < m; i++) {
                int j = (i + 1) % m;
                V3 a = new V3(xy[2 * i], xy[2 * i + 1], 0), b = new V3(xy[2 * j], xy[2 * j + 1], 0), dz = new V3(0, 0, d);
                Facet(c + dz, a + dz, b + dz, mat).Facet(c - dz, b - dz, a - dz, mat);
                Facet(a - dz, b - dz, b + dz, mat).Facet(a - dz, b + dz, a + dz, mat);
            }
            return this;
        }

        public Geo Box(float hx, float hy, float hz, int mat) {
            return Prism(new[] { -hx, -hy, hx, -hy, hx, hy, -hx, hy }, hz, mat);
        }
    }

    // the ten body kinds, each from a few primitives; material codes as ObjFS names them
    internal static class Models {
        private static readonly Q ToX = Q.Axis(new V3(0, 0, 1), -1.5707963f);   // local +y to +x
        private static readonly Q ToZ = Q.Axis(new V3(1, 0, 0), 1.5707963f);    // local +y to +z

        public static Geo Build(int kind) {
            Geo g = new Geo();
            switch (kind) {
                case 0: Robot(g); break;
                case 1: Rocket(g); break;
                case 2: Saucer(g); break;
                case 3: GasGiant(g); break;
                case 4: Star(g); break;
                case 5: Shuttle(g); break;
                case 6: g.Ball(1f, 1f, 28, 9); break;
                case 7: Satellite(g); break;
                case 8: Starship(g); break;
                default: Drone(g); break;
            }
            return g;
        }

        // robot with its right arm raised; only that arm has aux, a sideways sweep growing with height
        private static void Robot(Geo g) {
            g.Place(new V3(0, 0.02f, 0)).Box(0.3f, 0.3f, 0.19f, 0);
            g.Place(new V3(0, -0.31f, 0)).Box(0.24f, 0.05f, 0.16f, 1);
            g.Place(new V3(0, 0.36f, 0)).Lathe(new[] { 0f, 0f, 0.08f, 0f, 0.08f, 0.1f, 0f, 0.1f }, 10, 1);
            g.Place(new V3(0, 0.56f, 0)).Box(0.21f, 0.15f, 0.17f, 0);
            g.Place(new V3(0, 0.59f, 0.16f)).Box(0.16f, 0.05f, 0.03f, 4);
            g.Place(new V3(0, 0.7f, 0)).Lathe(new[] { 0f, 0f, 0.015f, 0f, 0.015f, 0.16f, 0f, 0.16f }, 6, 1);
            g.Place(new V3(0, 0.88f, 0)).Ball(0.04f, 0.04f, 8, 4);
            for (int s = -1; s <= 1; s += 2) {
                g.Place(new V3(0.14f * s, -0.56f, 0)).Box(0.09f, 0.22f, 0.11f, 1);
                g.Place(new V3(0.14f * s, -0.8f, 0.04f)).Box(0.1f, 0.04f, 0.15f, 0);
            }
            g.Place(new V3(-0.38f, 0.22f, 0)).Lathe(new[] { 0f, -0.42f, 0.06f, -0.42f, 0.07f, 0f, 0f, 0f }, 10, 1);
            g.Place(new V3(-0.38f, -0.24f, 0)).Ball(0.08f, 0.08f, 10, 0);
            // raised arm: shoulder at (0.38, 0.22), tilted outward
            Func<V3, float, V3> sweep = (p, u) => new V3(0.55f * Math.Max(0f, p.Y - 0.22f), 0, 0);
            Q tilt = Q.Axis(new V3(0, 0, 1), -0.25f);
            g.Place(new V3(0.38f, 0.22f, 0), tilt).Lathe(new[] { 0f, 0f, 0.07f, 0f, 0.06f, 0.42f, 0f, 0.42f }, 10, 1, false, sweep);
            g.Place(new V3(0.38f, 0.22f, 0) + Choreo.Rot(tilt, new V3(0, 0.48f, 0)), tilt).Ball(0.08f, 0.08f, 10, 0, sweep);
        }

        // rocket, nose +y; the flame runs from the nozzle at y = -0.69 (w = 0) to its tail (w = 1)
        private static void Rocket(Geo g) {
            g.Lathe(new[] { 0f, -0.55f, 0.18f, -0.55f, 0.23f, -0.35f, 0.25f, 0.05f, 0.22f, 0.4f, 0f, 0.4f }, 20, 3);
            g.Lathe(new[] { 0f, 0.4f, 0.22f, 0.4f, 0.17f, 0.66f, 0.09f, 0.86f, 0f, 0.97f }, 20, 2);
            g.Lathe(new[] { 0f, -0.69f, 0.17f, -0.69f, 0.15f, -0.6f, 0.11f, -0.5f, 0f, -0.5f }, 16, 1);
            g.Lathe(new[] { 0f, -1.22f, 0.06f, -1.07f, 0.1f, -0.93f, 0.13f, -0.8f, 0.14f, -0.69f, 0f, -0.69f }, 16, 6, false,
                    (p, u) => new V3((-0.69f - p.Y) / 0.53f, 0, 0));
            for (int f = 0; f < 3; f++)
                g.Place(new V3(0, 0, 0), Q.Axis(new V3(0, 1, 0), f * 2.0943951f))
                 .Prism(new[] { 0.18f, -0.25f, 0.2f, -0.55f, 0.46f, -0.74f, 0.44f, -0.5f }, 0.018f, 14);
            g.Place(new V3(0, 0.12f, 0.2f), ToZ).Ball(0.08f, 0.05f, 14, 5);
            g.Place(new V3(0, 0.12f, 0.215f), ToZ).Torus(0.085f, 0.018f, 14, 2);
        }

        // flying saucer; the rim lights' aux.x is the fraction round the rim
        private static void Saucer(Geo g) {
            g.Lathe(new[] { 0f, -0.2f, 0.5f, -0.17f, 0.97f, -0.03f, 0.97f, 0f, 0f, 0f }, 28, 15);
            g.Lathe(new[] { 0f, 0f, 0.97f, 0f, 0.9f, 0.06f, 0.5f, 0.15f, 0f, 0.19f }, 28, 2);
            g.Place(new V3(0, 0.12f, 0)).Ball(0.38f, 0.3f, 20, 5);
            g.Torus(0.97f, 0.035f, 36, 16, (p, u) => new V3(u, 0, 0));
        }

        // gas giant: aux is the unit position with y in z; ring in xz, aux.x across it, aux.y round it
        private static void GasGiant(Geo g) {
            g.Ball(0.62f, 0.62f, 28, 7, (p, u) => { V3 n = p.Norm; return new V3(n.X, n.Z, n.Y); });
            const float r0 = 0.8f, r1 = 1.25f;
            g.Lathe(new[] { r0, -0.012f, r1, -0.012f, r1, 0.012f, r0, 0.012f }, 40, 8, true,
                    (p, u) => new V3((new V3(p.X, 0, p.Z).Len - r0) / (r1 - r0), u, 0));
        }

        // five-point star of flat facets in xy, thickest at its centre
        private static void Star(Geo g) {
            V3 front = new V3(0, 0, 0.28f), back = new V3(0, 0, -0.28f);
            for (int i = 0; i < 10; i++) {
                V3 a = StarPt(i), b = StarPt(i + 1);
                g.Facet(a, b, front, 10).Facet(b, a, back, 10);
            }
        }
        private static V3 StarPt(int i) {
            double f = Math.PI / 2 + Math.PI * i / 5;
            float r = i % 2 == 0 ? 1f : 0.42f;
            return new V3(r * (float)Math.Cos(f), r * (float)Math.Sin(f), 0);
        }

        // shuttle, nose +x, with a blue flame (aux.y = 1) behind
        private static void Shuttle(Geo g) {
            g.Place(new V3(0, 0, 0), ToX).Lathe(new[] { 0f, -0.72f, 0.16f, -0.72f, 0.2f, -0.5f, 0.2f, 0.35f, 0.14f, 0.62f, 0.06f, 0.78f, 0f, 0.85f }, 20, 0);
            g.Place(new V3(0, -0.08f, 0), ToZ).Prism(new[] { -0.7f, -0.68f, 0.32f, -0.16f, 0.32f, 0.16f, -0.7f, 0.68f }, 0.025f, 15);
            g.Place(new V3(0, 0, 0)).Prism(new[] { -0.7f, 0.1f, -0.45f, 0.1f, -0.62f, 0.5f, -0.72f, 0.5f }, 0.02f, 0);
            g.Place(new V3(0.42f, 0.14f, 0), ToX).Ball(0.08f, 0.2f, 14, 5);
            g.Place(new V3(0, 0, 0), ToX).Lathe(new[] { 0f, -1.1f, 0.05f, -0.98f, 0.1f, -0.85f, 0.13f, -0.72f, 0f, -0.72f }, 14, 6, false,
                    (p, u) => new V3((-0.72f - p.X) / 0.38f, 1, 0));
        }

        // satellite: gold body, panels flat in xy on both sides, a dish on top
        private static void Satellite(Geo g) {
            g.Box(0.22f, 0.24f, 0.22f, 13);
            g.Place(new V3(0, 0, 0), ToX).Lathe(new[] { 0f, -0.32f, 0.02f, -0.32f, 0.02f, 0.32f, 0f, 0.32f }, 6, 2);
            for (int s = -1; s <= 1; s += 2) g.Place(new V3(0.64f * s, 0, 0)).Box(0.34f, 0.2f, 0.012f, 12);
            g.Place(new V3(0, 0.24f, 0)).Lathe(new[] { 0f, 0f, 0.03f, 0f, 0.03f, 0.12f, 0.24f, 0.26f, 0.27f, 0.32f, 0.22f, 0.3f, 0f, 0.18f }, 20, 2);
        }

        // starship, nose +x: hull, accent stripes, two plasma pods, a blue flame
        private static void Starship(Geo g) {
            g.Place(new V3(0, 0, 0), ToX).Lathe(new[] { 0f, -0.78f, 0.18f, -0.78f, 0.23f, -0.5f, 0.22f, 0.3f, 0.1f, 0.72f, 0f, 0.88f }, 20, 1);
            g.Place(new V3(0.05f, 0, 0), ToX).Torus(0.225f, 0.025f, 20, 14);
            g.Place(new V3(-0.35f, 0, 0), ToX).Torus(0.235f, 0.025f, 20, 14);
            for (int s = -1; s <= 1; s += 2) {
                g.Place(new V3(-0.35f, -0.05f, 0.38f * s), ToX).Ball(0.09f, 0.34f, 14, 11);
                g.Place(new V3(-0.35f, -0.03f, 0.26f * s)).Box(0.14f, 0.02f, 0.1f, 1);
            }
            g.Place(new V3(0, 0, 0), ToX).Lathe(new[] { 0f, -1.14f, 0.06f, -1.02f, 0.12f, -0.9f, 0.15f, -0.78f, 0f, -0.78f }, 14, 6, false,
                    (p, u) => new V3((-0.78f - p.X) / 0.36f, 1, 0));
        }

        // drone: dark body, a glowing eye facing +z, a halo ring about y
        private static void Drone(Geo g) {
            g.Ball(0.42f, 0.32f, 20, 1);
            g.Place(new V3(0, 0.02f, 0.3f)).Ball(0.13f, 0.13f, 12, 4);
            g.Place(new V3(0, 0.06f, 0)).Torus(0.78f, 0.05f, 36, 17);
            for (int s = -1; s <= 1; s += 2) g.Place(new V3(0.58f * s, 0.06f, 0)).Box(0.2f, 0.02f, 0.03f, 1);
        }
    }
}
