/*
 * Computes, frame by frame, the pose of every body (position, rotation, size, glow, calm, tint and
 * a per-kind animation value) for three procedural scenes that repeat in the order lanes, orbits,
 * quilt. Evaluate is the entry point. It asks Timeline for the current scene and crossfade amount,
 * fills posesA with the outgoing scene and, near the scene end, posesB with the incoming one. It
 * then blends them per body into posesA and calls Finish to add wobble and per-kind spins. posesA,
 * posesB and Kind are shared buffers grown together by Ensure, and a body keeps its kind for as
 * long as its index exists. The constructor builds the rocket outline that the quilt's loop
 * samples.
 */
using System;
using System.Collections.Generic;

namespace CosmicSaver {
    // choreography: three scenes in endless rotation, crossfaded at the boundaries.
    // the third scene is a grid that lifts into a coil, morphs into a rocket outline
    // and settles back into the grid.
    internal class Choreo {
        public const float CAM_D = 3f;
        /// <summary>
        /// Number of body kinds. KSIZE and KWEIGHT each hold one entry per kind, and PickKind walks
        /// exactly this many weights.
        /// </summary>
        public const int KINDS = 10;

        /// <summary>
        /// Besides the crossfade, TRANS sets the base period of Wave and the clock offset Evaluate
        /// gives the quilt when it becomes the current scene.
        /// </summary>
        private const float TRANS = 4.5f;   // scene crossfade length (seconds)
        public const float BAR = 2f;        // beat period (seconds)
        /// <summary>
        /// Quilt timing inside each 19 s cycle: grid until 2.5 s, lift until about 5.5 s, the coil
        /// morphs into the rocket between 8 and 10.5 s, and the return starts at 13.5 s and ends by
        /// 16.5 s.
        /// </summary>
        private const float CYC = 19f;      // length of one quilt cycle (seconds)
        public float Aspect;
        /// <summary>
        /// Spacing in every scene is multiplied by dens and body size is divided by it, so a larger
        /// value gives fewer, larger bodies.
        /// </summary>
        private readonly float dens;
        /// <summary>
        /// Timeline divides by this value, so it has to be positive.
        /// </summary>
        private readonly float sceneLen;

        // outline the quilt morphs into, built once
        private static Curve rocketShape;

        /// <summary>
        /// Per-kind size, handed out only through KindSize.
        /// </summary>
        private static readonly float[] KSIZE = { 1.25f, 1.15f, 1.0f, 0.72f, 0.75f, 0.95f, 1.0f, 1.08f, 1.15f, 0.85f };
        /// <summary>
        /// The weights add up to 1.0, so a hash in [0,1) can land on any kind. PickKind's last-kind
        /// fallback covers a hash that float rounding pushes past the final sum.
        /// </summary>
        private static readonly float[] KWEIGHT = { 0.09f, 0.12f, 0.09f, 0.08f, 0.16f, 0.09f, 0.10f, 0.09f, 0.08f, 0.10f };

        public Choreo(float aspect, Settings st) {
            Aspect = aspect;
            dens = st.DensityScale;
            sceneLen = st.SceneSeconds;
            // The outline is static, so it is built by the first instance and reused by later
            // ones.
            BuildCurves();
        }

        /// <summary>
        /// There is no range check, so k must be in 0..KINDS-1.
        /// </summary>
        public float KindSize(int k) { return KSIZE[k]; }

        // ── small math ──
        private static float Hash(int i, int salt) {
            // The fractional part of a scaled sine gives a repeatable pseudo-random value in [0,1)
            // for each (index, salt) pair. Each call site uses its own salt, so its value varies
            // independently of the other sites for the same body.
            double v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }
        private static float Smooth(float x) {
            // Clamps to [0,1] and applies the smoothstep curve 3x²−2x³, which has zero slope at
            // both ends. For example, 0.25 maps to 0.156.
            x = Math.Max(0f, Math.Min(1f, x));
            return x * x * (3f - 2f * x);
        }
        private static float Sin(double x) { return (float)Math.Sin(x); }
        private static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Returns a remainder in [0, m) even for negative x. For example, Mod(-0.5, 2) is 1.5.
        /// </summary>
        private static float Mod(float x, float m) { float v = x % m; return v < 0 ? v + m : v; }

        // beat envelope: a quick rise and slow decay at each beat
        private static float Env(float x) {
            // Nothing is heard before the beat starts, so negative offsets give zero.
            if (x < 0) return 0f;
            // Rises over 0.08 s, then decays with a 0.32 s time constant. At x=0.08 this gives
            // 1·e^−0.25 ≈ 0.78.
            return Smooth(x / 0.08f) * (float)Math.Exp(-x / 0.32f);
        }
        public static float Beat(float t) {
            float p = Mod(t, BAR);
            // Three hits per 2 s bar: a full one at 0 s, a 0.45 echo at 0.36 s and a 0.25 hit at 1
            // s. Each later hit contributes nothing until its offset is reached.
            return Env(p) + 0.45f * Env(p - 0.36f) + 0.25f * Env(p - 1f);
        }

        // body kinds are picked by weight
        private static int PickKind(float h) {
            int k = 0; float acc = 0f;
            // Walks the running sum of weights and takes the first kind whose sum exceeds h. For
            // example, h=0.25 passes 0.09 and 0.21 and stops at 0.30, giving kind 2.
            for (int j = 0; j < KINDS; j++) { acc += KWEIGHT[j]; if (h < acc) { k = j; break; } if (j == KINDS - 1) k = KINDS - 1; }
            return k;
        }
        /// <summary>
        /// Pointed kinds are the ones the scenes turn to face their direction of travel.
        /// </summary>
        private static bool Pointed(int k) { return k == 1 || k == 5 || k == 8; }
        /// <summary>
        /// Kind 1 gets an extra −π/2 turn about z as the rightmost factor of each orientation that
        /// uses it. Every other kind gets identity.
        /// </summary>
        private static Q NoseX(int k) { return k == 1 ? Q.Axis(new V3(0, 0, 1), -1.5707963f) : Q.Id; }

        // ── palette over the whole cycle: night sky, sunset sky, bright day ──
        public float[] Palette(double t) {
            int sc; float local, bl;
            // The palette follows the same scene clock as the poses, so colours change during the
            // same crossfade.
            Timeline(t, out sc, out local, out bl);
            float[][] P = {
                new float[]{0.1f, 0.45f, 1.0f, 0.05f, 1.0f, 0.9f, 0.008f, 0.020f, 0.060f},   // night, starry
                new float[]{0.22f, 0.32f, 1.0f, 0.65f, 0.25f, 1.0f, 0.010f, 0.016f, 0.060f},  // sunset sky
                new float[]{0.25f, 0.70f, 1.0f, 1.0f, 0.55f, 0.10f, 0.010f, 0.025f, 0.050f}   // bright blue day
            };
            // Row sc is blended toward the next scene's row by the crossfade amount, into a fresh
            // array of 9 values. At blend 0.5 from night to sunset, the first value is 0.16.
            float[] A = P[sc], B = P[(sc + 1) % 3], r = new float[9];
            for (int i = 0; i < 9; i++) r[i] = A[i] + (B[i] - A[i]) * bl;
            return r;
        }

        // ── pose buffers for the outgoing and incoming scene ──
        private Pose[] posesA = new Pose[0], posesB = new Pose[0];
        /// <summary>
        /// Kind of each pose slot. Its length always matches the pose buffer capacity because
        /// Ensure resizes all three together.
        /// </summary>
        public int[] Kind = new int[0];

        private void Ensure(int n) {
            // Capacity only grows and is never reduced.
            if (posesA.Length >= n) return;
            // Capacity at least doubles. For example, needing 130 slots with 100 allocated grows
            // to 200.
            int c = Math.Max(n, posesA.Length * 2);
            Array.Resize(ref posesA, c); Array.Resize(ref posesB, c);
            int old = Kind.Length; Array.Resize(ref Kind, c);
            // Only new slots get a kind. Hash is deterministic, so slots that already existed keep
            // the kind they had.
            for (int i = old; i < c; i++) Kind[i] = PickKind(Hash(i, 1));
            // These are re-applied after every growth, so slots 0 and 1, the orbit scene's
            // presenters, are kinds 0 and 2.
            if (Kind.Length > 0) Kind[0] = 0;
            if (Kind.Length > 1) Kind[1] = 2;
        }

        public void Timeline(double t, out int scene, out float local, out float blend) {
            // b counts whole scenes elapsed since time 0, and the scene repeats modulo 3.
            double b = Math.Floor(t / sceneLen);
            scene = (int)b % 3; local = (float)(t - b * sceneLen);
            // blend stays 0 until the last TRANS seconds of a scene, then eases to 1. With
            // sceneLen 30 and local 28: (28−25.5)/4.5 ≈ 0.56, which smoothsteps to about 0.58.
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
        }

        // rocket outline: right side of the body, mirrored left side, then mirrored fins
        private static void BuildCurves() {
            if (rocketShape != null) return;
            // (x, y) pairs up the right side from the shoulder to the tip at (0, 1.17).
            float[] body = { 0.24f, 0.35f, 0.23f, 0.6f, 0.19f, 0.8f, 0.13f, 0.97f, 0.06f, 1.1f, 0f, 1.17f };
            float[] fin = { 0f, -0.95f, 0.12f, -0.95f, 0.16f, -0.8f, 0.26f, -0.8f, 0.72f, -1.08f, 0.68f, -0.78f, 0.38f, -0.52f, 0.24f, -0.36f };
            List<float> pts = new List<float>();
            // The outline starts at the right corner of the base.
            pts.Add(0.24f); pts.Add(0f);
            pts.AddRange(body);
            // Starting at the second-to-last pair skips the tip, so (0, 1.17) appears once. The
            // left side is then traced downward as x-negated copies.
            for (int j = body.Length / 2 - 2; j >= 0; j--) { pts.Add(-body[2 * j]); pts.Add(body[2 * j + 1]); }
            pts.Add(-0.24f); pts.Add(0f);
            // Left fin traced backward from its inner top, mirrored. Pair 0 is skipped because it
            // lies on x=0 and is added next as the start of the right fin. That gives 28 points in
            // one closed path.
            for (int j = fin.Length / 2 - 1; j >= 1; j--) { pts.Add(-fin[2 * j]); pts.Add(fin[2 * j + 1]); }
            pts.AddRange(fin);
            rocketShape = new Curve(pts.ToArray(), 0.84f, 0f);
        }

        // planet icon in the quilt: 1 = planet body, 2 = tilted ring, 0 = background
        private static int PlanetCell(V3 p) {
            // Rotates the point by −0.32 rad into the ring's frame (u, v).
            float c = Cos(-0.32), s = Sin(-0.32);
            float u = p.X * c - p.Y * s;
            float v = p.X * s + p.Y * c;
            // The planet disc has radius 0.6 (0.6² = 0.36).
            bool body = p.X * p.X + p.Y * p.Y < 0.36f;
            // Elliptical distance, with v stretched by 1/0.27 to flatten the ring.
            float ring = (float)Math.Sqrt(u * u + (v / 0.27f) * (v / 0.27f));
            // Ring cells cover the planet only where v<0, so one half of the ring passes in front
            // of the body and the other half is hidden. For example, (0.9, 0) gives u=0.854,
            // v=−0.283, ring≈1.35, which is a ring cell.
            if (ring > 0.86f && ring < 1.4f && (!body || v < 0f)) return 2;
            if (body) return 1;
            return 0;
        }

        // scene 1 — lanes: rows of bodies streaming sideways, alternating direction
        private int SceneLanes(bool toB, float t) {
            float a = Aspect, laneGap = 0.26f * dens;
            float gap = 0.33f * dens;
            // Enough lanes to span the 2.3 unit height plus one. With dens 1: 2.3/0.26 → 9, plus 1
            // = 10 lanes, from y=−1.15 to 1.19.
            int lanes = (int)Math.Ceiling(2.3f / laneGap) + 1;
            // The wrap width extends 0.45 past each screen edge, so bodies wrap off screen. For
            // aspect 1.778: width 4.46 and 14 bodies per lane, 140 in all.
            float width = 2f * a + 0.9f;
            int per = (int)Math.Ceiling(width / gap);
            int n = lanes * per; Ensure(n);
            Pose[] dst = toB ? posesB : posesA;
            V3 focus = new V3(0.65f * a * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0f);
            const float sigma = (float)(Math.PI / 8);
            // A warped clock whose rate is 1+0.9(1−cos σt), swinging between 1 and 2.8 every 16 s.
            // grow peaks at the same moment, so bodies lift and glow while the lanes run fastest.
            float traveled = t + 0.9f * (t - Sin(sigma * t) / sigma);
            float grow = 0.5f - 0.5f * Cos(sigma * t);
            for (int j = 0; j < lanes; j++) {
                float baseY = -1.15f + j * laneGap;
                float dir = (j % 2 == 0) ? 1f : -1f;
                // Base speed is 0.10–0.15 units per warped second, with the sign set by lane
                // direction.
                float speed = (0.10f + 0.05f * Hash(j, 3)) * dir;
                // Splitting the wrap width evenly keeps the spacing uniform across the seam.
                float spacing = width / per;
                float zj = 0.12f * Sin(j * 2.1) - 0.04f;
                for (int k = 0; k < per; k++) {
                    int i = j * per + k;
                    // Positions wrap into [−width/2, width/2). The per-lane hash offset keeps
                    // lanes from lining up.
                    float x = Mod(k * spacing + traveled * speed + Hash(j, 5) * width, width) - width / 2f;
                    // meandering path: each lane winds around its own corridor
                    float ph = x * 1.8f + j * 1.3f + t * 0.10f;
                    float y = baseY + 0.07f * Sin(ph) + 0.025f * Sin(x * 3.7 - j);
                    // Slope dy/dx of the main sine term only. Below it becomes a roll so bodies
                    // bank with the path: full for pointed kinds, half for the rest.
                    float tang = 0.07f * 1.8f * Cos(ph);
                    // small vertical bob
                    float bob = Sin(t * 1.1 + i * 0.9);
                    V3 p = new V3(x, y + 0.018f * bob, zj);
                    // beat delayed by distance from the focus point: the push travels outward
                    float bv = Beat(t - (p - focus).Len * 0.5f);
                    p = p + new V3(0f, 0f, 0.11f * bv + 0.03f * Sin(t * 0.4 + i) + 0.06f * grow);
                    int kind = Kind[i];
                    // Pointed bodies turn by π about y in leftward lanes so the nose leads. Other
                    // kinds only yaw ±0.3 toward their lane direction plus a sway.
                    Q headQ = Pointed(kind) ? (dir < 0 ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id) * NoseX(kind)
                                            : Q.Axis(new V3(0, 1, 0), dir * 0.3f + 0.15f * Sin(t * 0.30 + i * 0.7));
                    Q r = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(tang) * (Pointed(kind) ? 1f : 0.5f))
                          * Q.Axis(new V3(1, 0, 0), 0.28f * Sin(ph) * dir + 0.08f * Cos(t * 0.37 + i) - 0.10f * bv)
                          * headQ;
                    dst[i].P = p; dst[i].R = r;
                    // Base size 0.105/dens, swelling up to 8% on the beat, with a fixed per-body
                    // factor of 0.92–1.08.
                    dst[i].S = (0.105f / dens) * (1f + 0.08f * bv) * (0.92f + 0.16f * Hash(i, 9));
                    dst[i].Glow = 0.9f * bv + 0.5f * grow;
                    // Calm becomes the wobble damping in Finish (0 keeps full wobble, 1 removes
                    // it).
                    dst[i].Calm = Pointed(kind) ? 0.7f : 0.4f;
                }
            }
            // Slots at index n and beyond keep whatever an earlier scene left there.
            return n;
        }

        // scene 2 — orbits: two large presenters near the focus point, circled by seven
        // staggered rings that each widen over a 16 s lap, tilted and inclined, fading in and out
        private int SceneOrbits(bool toB, float t) {
            float a = Aspect;
            V3 focus = new V3(0.16f * a * Sin(0.07 * t), 0.07f * Sin(0.11 * t + 1), 0f);

            // rings open from rO to rF (just past the screen corner); the ball count
            // follows the circumference at a mid radius
            const float rO = 0.50f;
            // rF is the corner distance plus a margin. For aspect 1.778: 2.04+0.44+0.3 ≈ 2.78, so
            // rMid ≈ 1.75.
            float rF = (float)Math.Sqrt(a * a + 1f) + 0.25f * a + 0.3f;
            float rMid = rO + 0.55f * (rF - rO);
            // Bodies per ring come from the mid-radius circumference over the spacing, with a
            // floor of 8. In the example above: 2π·1.75·0.82/0.27 ≈ 33.5, rounded to 33, so n =
            // 233.
            int perRing = Math.Max(8, (int)Math.Round(2 * Math.PI * rMid * 0.82f / (0.27f * dens)));
            // Slots 0 and 1 are the presenters; ring bodies follow at 2 + m·perRing + k.
            int n = 2 + 7 * perRing; Ensure(n);
            Pose[] dst = toB ? posesB : posesA;
            float beat = Beat(t);
            // the two presenters
            dst[0].P = focus + new V3(-0.10f, -0.04f, 0.25f);
            dst[0].R = Q.Axis(new V3(0, 1, 0), 0.26f * Sin(t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.05f * Sin(t * 0.3));
            // Calm 1 makes Finish remove all wobble from the presenters.
            dst[0].S = 0.34f * (1f + 0.03f * beat); dst[0].Glow = beat; dst[0].Calm = 1f;
            dst[1].P = focus + new V3(0.55f, 0.30f, -0.45f);
            dst[1].R = Q.Axis(new V3(0, 0, 1), 0.12f * Sin(t * 0.21)) * Q.Axis(new V3(0, 1, 0), 0.35f * Sin(t * 0.15));
            dst[1].S = 0.24f * (1f + 0.04f * beat); dst[1].Glow = 0.5f + beat; dst[1].Calm = 1f;

            // seven rings, each on its own 16 s lap, offset evenly in time
            const int ringCount = 7;
            const float cycLen = 16f;
            for (int m = 0; m < ringCount; m++) {
                // Ring m runs m·16/7 ≈ 2.29 s ahead of ring m−1. cycN counts laps, so tilt,
                // inclination, direction and start angle change every lap.
                float cyc = Mod(t + m * cycLen / ringCount, cycLen) / cycLen;   // 0..1 per lap
                int cycN = (int)Math.Floor((t + m * cycLen / ringCount) / cycLen);
                // Expands fast at first and slows toward rF. At cyc 0.5, e = 1−0.5^1.6 ≈ 0.67.
                float e = 1f - (float)Math.Pow(1 - cyc, 1.6);           // eased expansion
                float r = rO + (rF - rO) * e;
                // direction alternates per ring and per lap
                float sign = ((m + cycN) % 2 == 0) ? 1f : -1f;
                // Tilt is full up to radius 1.4 and shrinks toward 40% as the ring widens.
                float ringTilt = 0.55f * Sin(m * 1.9 + cycN * 2.3) * (0.4f + 0.6f * Math.Min(1f, 1.4f / r));
                float incl   = 0.5f * Sin(m * 2.7 + cycN) + 0.05f * t;
                float ct = Cos(ringTilt), stt = Sin(ringTilt), ci = Cos(incl), si = Sin(incl);
                // angular speed scaled so the rim speed stays steady as the ring widens
                float spin = sign * 0.05f * t * (rMid / r) + Hash(cycN * ringCount + m, 7);

                float pulse = Beat(t - 0.25f * r);
                // fade in at the start of the lap and out near its end
                float fade = Smooth(cyc / 0.12f) * (1f - Smooth((cyc - 0.82f) / 0.18f));
                for (int k = 0; k < perRing; k++) {
                    int i = 2 + m * perRing + k;
                    float th = ((float)k / perRing + spin) * (float)(2 * Math.PI);
                    float ringR = r * (1f + 0.02f * pulse);
                    float ox = ringR * Cos(th), oy = ringR * 0.72f * Sin(th);
                    // The derivative of the ellipse with respect to th, flipped by the ring's
                    // direction, so vel points the way the body moves.
                    float ox1 = -ringR * Sin(th) * sign, oy1 = ringR * 0.72f * Cos(th) * sign;
                    // tilt about x, then incline about z
                    V3 pos = new V3(ox, oy * ct, oy * stt);
                    V3 vel = new V3(ox1, oy1 * ct, oy1 * stt);
                    // Applying the same tilt and incline to vel keeps it tangent to the rotated
                    // ring.
                    pos = new V3(pos.X * ci - pos.Y * si, pos.X * si + pos.Y * ci, pos.Z);
                    vel = new V3(vel.X * ci - vel.Y * si, vel.X * si + vel.Y * ci, vel.Z);
                    float breath = Sin(t * 0.9 + k * 0.9 + m);
                    // The lift sin(πe) peaks halfway through the expansion.
                    dst[i].P = focus + pos + new V3(0f, 0.015f * breath, 0.12f * Sin(Math.PI * e) + 0.08f * pulse);
                    int kind = Kind[i];
                    if (Pointed(kind)) {
                        // pointed bodies face along their direction of travel
                        dst[i].R = Q.Axis(new V3(0,0,1), (float)Math.Atan2(vel.Y, vel.X))
                               * Q.Axis(new V3(1,0,0), 0.35f * Sin(th + t * 0.30)) * NoseX(kind);
                    } else {
                        dst[i].R = Q.Axis(new V3(0,0,1), 0.18f * sign * Sin(th + t * 0.25))
                               * Q.Axis(new V3(1,0,0), ringTilt * 0.6f - 0.08f * pulse)
                               * Q.Axis(new V3(0,1,0), sign * 0.25f + 0.20f * Sin(t * 0.45 + k * 1.3 + m));
                    }
                    // bodies grow as the ring widens
                    dst[i].S = (0.105f / dens) * fade * (0.78f + 0.32f * e) * (1f + 0.08f * pulse) * (0.92f + 0.16f * Hash(i, 9));
                    // Adds a glow flash at the start of each lap that fades out over its first
                    // 20%.
                    dst[i].Glow = pulse + 0.5f * (1f - Smooth(cyc / 0.2f));
                    dst[i].Calm = Pointed(kind) ? 0.7f : 0.55f;
                }
            }
            return n;
        }

        /// <summary>
        /// Rotates v by quaternion q using v + 2w(q×v) + q×(2 q×v). The result is a pure rotation
        /// only when q has unit length.
        /// </summary>
        public static V3 Rot(Q q, V3 v) {
            V3 qv = new V3(q.X, q.Y, q.Z);
            V3 tt = V3.Cross(qv, v) * 2f;
            return v + tt * q.W + V3.Cross(qv, tt);
        }

        // the loop: a banded coil (morph=0) blending into the rocket outline (morph=1)
        private static V3 Loop(float th, float morph, float t) {
            float sx = Sin(th), cx = Cos(th);
            V3 coil = new V3(
                1.55f * cx,
                0.62f * sx * (1f + 0.2f * Sin(2 * th + t * 0.6)) + 0.1f * Sin(3 * th - t * 0.8),
                0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            // The outline is sampled by the fraction of a full turn, th/2π.
            V3 outline = rocketShape.At(th / (float)(2 * Math.PI));
            V3 shape = new V3(outline.X, outline.Y, 0.12f * Sin(3 * th));

            // slow tumble of the coil, a slight roll once it is a rocket
            V3 p = V3.Lerp(coil, shape, morph);
            // The tumble drops to 30% as the loop becomes the rocket, and the roll about z appears
            // only with the morph.
            return Rot(Q.Axis(new V3(0.3f, 1f, 0.1f), 0.3f * Sin(t * 0.17) * (1f - 0.7f * morph))
                     * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1f - 0.7f * morph))
                     * Q.Axis(new V3(0, 0, 1), 0.08f * Sin(t * 0.15) * morph), p);
        }

        private static float Morph(float c) {
            // The morph stays at 1 until the cycle ends, so bodies return to the grid from the
            // rocket outline, not from the coil.
            if (c < 8f) return 0f;
            if (c < 10.5f) return Smooth((c - 8f) / 2.5f);
            return 1f;
        }

        public float SwoopAmount(float lt) {
            float cyc = Mod(lt, CYC);
            if (cyc < 2.5f) return 0f;
            // Matches the quilt's lift and return windows. For example, lt=4 gives Smooth(0.5) =
            // 0.5.
            if (cyc < 5.5f) return Smooth((cyc - 2.5f) / 3f);
            if (cyc < 13.5f) return 1f;
            if (cyc < 16.5f) return 1f - Smooth((cyc - 13.5f) / 3f);
            return 0f;
        }

        // scene 3 — quilt: a grid showing a planet icon, which lifts into the loop and settles back
        private int SceneQuilt(bool toB, float t, float lt) {
            // Two scratch poses reused for every body: C is the grid pose and P the loop pose.
            Pose P = default(Pose), C = default(Pose);
            float a = Aspect, inner = 1f;
            float pitch = 0.235f * dens;
            // The grid covers [−a, a] × [−1, 1]. For dens 1 and aspect 1.778: 16 columns × 9 rows
            // = 144 bodies.
            int cols = (int)Math.Ceiling(2 * a / pitch);
            int rows = (int)Math.Ceiling(2 * inner / pitch);
            int n = cols * rows; Ensure(n);
            Pose[] dst = toB ? posesB : posesA;
            const int grp = 3;
            // Bodies go in groups of three per loop point. 144 bodies give 48 points.
            int loopPoints = (n + grp - 1) / grp;
            float cyc = Mod(lt, CYC);
            float morph = Morph(cyc);
            float outerR = (float)Math.Sqrt(a * a + inner * inner);

            for (int i = 0; i < n; i++) {
                int col = i % cols, row = i / cols;
                V3 p = new V3((col - (cols - 1) * .5f) * pitch, (row - (rows - 1) * .5f) * pitch, 0f);
                // Distance from the centre normalised by the corner distance, so r runs from 0 to
                // about 1. It delays the lift outward.
                float r = p.Len / outerR;
                int cell = PlanetCell(p);
                bool planet = cell != 0;

                // a few background cells twinkle
                bool twinkler = cell == 0 && Hash(i, 61) > 0.86f;
                // Raising to the fourth power turns the sine into short, sharp flashes.
                float twinkle = twinkler ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0f;
                float beat = Beat(t - p.Len * 0.6f);
                // colv runs 0..1 across the screen. breath and sway form a wave that travels
                // sideways over time.
                float colv = (p.X + a) / (2f * a);
                float breath = Sin(colv * 6 - t * 1.2 + p.Y * 1.7);
                float sway = Cos(colv * 6 - t * 1.2 + p.Y * 1.7);

                // the grid pose: planet cells stand forward
                C.P = p + new V3(0, 0.02f * breath, (planet ? 0.12f : 0f) + 0.09f * breath + 0.05f * beat);
                C.R = Q.Axis(new V3(0, 1, 0), -0.30f * sway) * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * 0.5 + i));
                C.S = (0.105f / dens) * (planet ? 1.06f + 0.08f * beat : 0.92f + 0.12f * twinkle);
                C.Glow = planet ? 0.45f + 0.5f * beat : 0.15f + 0.9f * twinkle;
                C.A = 0;
                // mark: 1 = planet body, 2 = ring, 3 = background, 4 = twinkling background
                float mark = cell == 2 ? 2f : cell == 1 ? 1f : twinkler ? 4f : 3f;
                // Packs mark and a strength of 0.85 into one value for TintScale. A ring cell
                // gives 4.85.
                C.Tint = 2f * mark + 0.85f;

                // the loop pose: every third body rides the centre line, the others spiral around it
                int slot = i % grp;
                // The three bodies of a group share one angle, and the whole loop advances at 0.16
                // rad/s.
                float th = (float)((float)(i / grp) / loopPoints * 2 * Math.PI + t * 0.16f);
                V3 P0 = Loop(th, morph, t);
                // Finite-difference tangent with a 0.01 rad step.
                V3 T = Loop(th + 0.01f, morph, t) - P0;
                V3 tangent = T.Norm;
                // Crossing with +z gives a normal in the screen plane, and w completes the frame
                // around the tangent.
                V3 u  = V3.Cross(tangent, new V3(0, 0, 1)).Norm;            // normal axis
                V3 w  = V3.Cross(tangent, u);
                if (slot < 2) {
                    float ph = th * 6f + t * 0.8f + slot * 3.14159f;
                    // Slots 0 and 1 circle the centre line half a turn apart, 0.18 away, closing
                    // to 0.03 as the rocket forms. Slot 2 stays on the line.
                    P0 = P0 + (u * Cos(ph) + w * Sin(ph)) * (0.18f - 0.15f * morph);
                }

                P.P = new V3(P0.X * 1.05f, P0.Y, P0.Z - 0.15f);

                // pointed bodies face along the loop
                int kind = Kind[i];
                if (Pointed(kind)) P.R = Q.Axis(new V3(0,0,1), (float)Math.Atan2(tangent.Y, tangent.X))
                                         * Q.Axis(new V3(1,0,0), 0.4f * Sin(th * 2 + t * 0.4)) * NoseX(kind);
                else              P.R = Q.Axis(new V3(0,0,1), -0.2f * (float)Math.Atan2(tangent.Y, tangent.X)*(1-morph))
                                        * Q.Axis(new V3(0,1,0), 0.4f * Sin(th * 2 + t * 0.4))
                                        * Q.Axis(new V3(1,0,0), 0.15f * Sin(t * 0.5 + i));
                // Slot 0 and 1 bodies are slightly larger, and every body shrinks 28% in rocket
                // form.
                P.S  = (slot < 2 ? 0.12f : 0.105f) * (1f - 0.28f * morph) / dens;
                P.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4 - t * 1.6 + slot), 4);
                P.A = 0;
                P.Tint = 0f;

                // timing: grid first, lift outward from the centre, then return with a random delay
                float k;
                // The lift starts at 2.5+1.4r s and takes 1.6 s (r=0.5: from 3.2 to 4.8 s). The
                // return starts at 13.5 s plus a per-body delay of up to 1.3 s and takes 1.7 s.
                if (cyc < 2.5f) k = 0f;
                else if (cyc < 13.5f) k = Smooth((cyc - 2.5f - 1.4f * r) / 1.6f);
                else k = 1f - Smooth((cyc - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);

                // Bodies hop toward +z by up to 0.6 midway between grid and loop.
                dst[i].P = V3.Lerp(C.P, P.P, k) + new V3(0, 0, 0.6f * (float)Math.Sin(Math.PI * k));
                dst[i].R = Q.Slerp(C.R, P.R, k);
                dst[i].S = C.S + (P.S - C.S) * k;
                dst[i].Glow = C.Glow + (P.Glow - C.Glow) * k;
                dst[i].Calm = 0.45f;
                // Tint fades as a body leaves the grid, while the mark stays readable.
                dst[i].Tint = TintScale(C.Tint, 1 - k);
            }
            return n;
        }

        // tint packs 2·mark + strength; scales the strength part and keeps the mark
        public static float TintScale(float w, float k) {
            // m is the mark (floor of w/2), and a non-positive mark yields 0. For example, w=6.85
            // with k=0.5 gives m=3, and the result is 6+0.85·0.5 = 6.425.
            float m = (float)Math.Floor(w / 2);
            return m <= 0f ? 0f : m * 2f + (w - m * 2f) * Math.Max(0f, Math.Min(1f, k));
        }

        private int Scene(int id, bool toB, float t, float lt) {
            Pose[] dst = toB ? posesB : posesA;          // clear tints left by the previous scene
            for (int i = 0; i < dst.Length; i++) dst[i].Tint = 0f;
            // Any id other than 0 or 1 selects the quilt, and only the quilt uses lt.
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneOrbits(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        // evaluates the current scene and, near its end, crossfades into the next
        public int Evaluate(double time, out Pose[] outp, out float swoop) {
            int scene; float local, blend;
            Timeline(time, out scene, out local, out blend);
            float t = (float)time;
            int next = (scene + 1) % 3;
            // The quilt's clock runs 0..TRANS while it fades in (localB). When it becomes current,
            // its clock restarts at TRANS, so its motion continues without a jump. The other
            // scenes use global time.
            float localA = scene == 2 ? local + TRANS : 0f;
            float localB = next == 2 ? Math.Max(0f, local - (sceneLen - TRANS)) : 0f;
            int nA = Scene(scene, false, t, localA);
            // Swoop follows the quilt's SwoopAmount, weighted by how much of the quilt is showing.
            swoop = scene == 2 ? SwoopAmount(localA) * (1f - blend) : next == 2 ? SwoopAmount(localB) * blend : 0f;
            // Without a crossfade, posesA already holds the result.
            if (blend <= 0f) { Finish(nA, t); outp = posesA; return nA; }
            int nB = Scene(next, true, t, localB);
            int n = Math.Max(nA, nB); Ensure(n);
            for (int i = 0; i < n; i++) {
                // a and b are copies taken before posesA[i] is overwritten. A slot that only one
                // scene uses takes that pose at both ends, and its size runs to or from 0 below,
                // so extra bodies shrink or grow into place.
                Pose a = i < nA ? posesA[i] : posesB[i], b = i < nB ? posesB[i] : posesA[i];
                float sa = i < nA ? a.S : 0, sb = i < nB ? b.S : 0;
                // Per-body stagger: a body starts after up to 35% of the blend and takes the
                // remaining 65%. A hash of 0 finishes at blend 0.65, and one near 1 finishes at
                // blend 1.
                float k = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);
                float arc = (float)Math.Sin(Math.PI * k);
                // Bodies arc toward +z and slightly up, and flash, at the midpoint of their move.
                posesA[i].P = V3.Lerp(a.P, b.P, k) + new V3(0, 0.12f * arc * arc, 0.55f * arc);
                posesA[i].R = Q.Slerp(a.R, b.R, k);
                posesA[i].S = sa + (sb - sa) * k;
                posesA[i].Glow = a.Glow + (b.Glow - a.Glow) * k + 0.8f * arc * arc;
                posesA[i].Calm = a.Calm + (b.Calm - a.Calm) * k;
                float ta = i < nA ? a.Tint : 0, tb = i < nB ? b.Tint : 0;
                // The outgoing tint fades over the first half of the move and the incoming tint
                // over the second, so both are at zero strength when k=0.5.
                posesA[i].Tint = k < 0.5f ? TintScale(ta, 1 - 2 * k) : TintScale(tb, 2 * k - 1);
            }
            Finish(n, t);
            outp = posesA;
            return n;
        }

        private static Q Spin(int i, float t) {
            // gentle wobble on three axes, with an occasional full turn about y
            Q r = Q.Axis(new V3(0, 1, 0), 0.34f * Sin(t * (0.40 + 0.30 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0, 0, 1), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            float per = 9f + 8f * Hash(i, 26);
            // x counts periods of 9–17 s. The hash offset desynchronises bodies.
            float x = t / per + Hash(i, 27) * 7f;
            int cy = (int)Math.Floor(x);
            float ph = x - cy;
            // The seed changes every period, so each period decides afresh whether to turn, for
            // how long and which way.
            int sd = cy * 7919 + i * 31;
            float dur = (3f + 1.5f * Hash(sd, 28)) / per;
            // 35% of periods add a full turn about y, eased with a cosine over 3–4.5 s at the
            // start of the period. With per=10 and dur=0.36, the turn fills the first 3.6 s.
            if (Hash(sd, 29) < 0.35f && ph < dur) {
                float s = 0.5f - 0.5f * Cos(Math.PI * ph / dur);
                r = r * Q.Axis(new V3(0, 1, 0), s * 2 * (float)Math.PI * (Hash(sd, 34) < 0.5f ? -1 : 1));
            }
            return r;
        }

        private static float Wave(int i, float t) {
            float per = TRANS + 3f * Hash(i, 46);                 // own period 4.5-7.5 s
            float ph = Mod(t + Hash(i, 47) * per, per);
            // Each period holds 2.6 s of oscillation at 6 rad/s, faded in and out over 0.4 s,
            // followed by rest.
            if (ph > 2.6f) return 0f;
            return Smooth(ph / 0.4f) * Smooth((2.6f - ph) / 0.4f) * Sin(ph * 6);
        }

        /// <summary>
        /// Works on posesA only, so Evaluate calls it once the final poses are there.
        /// </summary>
        private void Finish(int n, float t) {
            for (int i = 0; i < n; i++) {
                int kind = Kind[i];
                Q spin = Spin(i, t);
                // damp the wobble, more for some kinds
                float tame = Math.Max(posesA[i].Calm, 0.3f);
                if (kind == 0 || kind == 9 || kind == 4) tame = Math.Max(tame, 0.6f);
                else if (kind == 2 || kind == 6 || kind == 7) tame = Math.Max(tame, 0.5f);
                spin = Q.Slerp(spin, Q.Id, tame);
                // The wobble and the per-kind turns below are multiplied on the right of the
                // scene's orientation.
                posesA[i].R = posesA[i].R * spin;
                if (kind == 1) posesA[i].R = posesA[i].R * Q.Axis(new V3(0, 1, 0), t * (0.45f + 0.25f * Hash(i, 53)) + Hash(i, 54) * 6.28f); // steady roll
                else if (kind == 3) posesA[i].R = posesA[i].R * Q.Axis(new V3(0, 1, 0), t * 0.22f + Hash(i, 55) * 6.28f);                  // stately spin
                else if (kind == 4) posesA[i].R = posesA[i].R * Q.Axis(new V3(0, 0, 1), 0.35f * Sin(t * 0.5 + Hash(i, 56) * 6.28));       // upright sway
                else if (kind == 6) posesA[i].R = posesA[i].R * Q.Axis(new V3(0, 0, 1), 0.10f * Sin(t * 0.8 + Hash(i, 58) * 6.28));       // slight sway
                // per-kind animation parameter
                if (kind == 0) posesA[i].A = Wave(i, t);
                else if (kind == 4) posesA[i].A = (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.7 + Hash(i, 57) * 40), 6.0);
                else posesA[i].A = 0;
            }
        }
    }
}
