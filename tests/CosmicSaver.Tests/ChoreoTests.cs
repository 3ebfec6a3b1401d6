/*
 * xUnit tests that pin Choreo's timeline, beat, tint scaling, palette and pose evaluation to exact
 * numbers. They also check quaternion order and slerp, Curve's arc-length walk, and settings
 * loading. Each Choreo is built with default Settings, so scenes last 30 s.
 */
using System;
using System.IO;
using Xunit;

namespace CosmicSaver {
    public class ChoreoTests {
        private static Choreo Make() { return new Choreo(16f / 9f, new Settings()); }

        [Fact]
        public void TimelineRotatesScenesAndCrossfadesAtTheEnd() {
            Choreo c = Make();
            c.Timeline(10, out int s, out float local, out float bl);
            Assert.Equal((0, 10f, 0f), (s, local, bl));
            // 27.75 s is 2.25 s before the end of the first 30 s scene, and the blend is expected
            // to be exactly 0.5 there.
            c.Timeline(27.75, out s, out local, out bl);
            Assert.Equal(0.5f, bl, 4);
            c.Timeline(41, out s, out local, out bl);
            Assert.Equal((1, 11f, 0f), (s, local, bl));
            // 95 s gives scene 0 again with local time 5, so the scene sequence repeats every 90
            // s.
            c.Timeline(95, out s, out local, out bl);
            Assert.Equal((0, 5f), (s, local));
        }

        [Fact]
        public void BeatRepeatsEachBarAndWrapsNegativeTimes() {
            // The kick is exp(-0.25) at 0.08 s; the next two asserts check that it repeats every
            // BAR, including at negative times.
            Assert.Equal(Math.Exp(-0.25), Choreo.Beat(0.08f), 4);
            Assert.Equal(Choreo.Beat(0.5f), Choreo.Beat(0.5f + Choreo.BAR), 4);
            Assert.Equal(Choreo.Beat(0.08f), Choreo.Beat(0.08f - Choreo.BAR), 4);
        }

        [Fact]
        public void TintScaleKeepsTheMarkAndClampsTheStrength() {
            Assert.Equal(2.425f, Choreo.TintScale(2.85f, 0.5f), 4);
            Assert.Equal(0f, Choreo.TintScale(0.85f, 1f));
            Assert.Equal(4.85f, Choreo.TintScale(4.85f, 2f), 4);
        }

        [Fact]
        public void PaletteWrapsFromDayBackToNight() {
            Choreo c = Make();
            // Just before 90 s the palette must match its value at 0 to 3 places, so the cycle has
            // no jump.
            float[] night = c.Palette(0), day = c.Palette(70), end = c.Palette(90 - 1e-4);
            Assert.Equal(new[] { 0.1f, 0.45f, 1.0f }, night[..3]);
            Assert.Equal(new[] { 0.25f, 0.70f, 1.0f }, day[..3]);
            for (int i = 0; i < 9; i++) Assert.Equal(night[i], end[i], 3);
        }

        [Fact]
        public void EvaluateGivesFinitePosesInEachSceneAndTheCrossfade() {
            Choreo c = Make();
            foreach (double t in new[] { 10.0, 28.0, 40.0, 68.0 }) {
                int n = c.Evaluate(t, out Pose[] p, out float swoop);
                Assert.True(n > 20);
                for (int i = 0; i < n; i++) {
                    Q r = p[i].R;
                    Assert.True(float.IsFinite(p[i].P.Len) && p[i].S >= 0);
                    Assert.Equal(1f, r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W, 3);
                }
                // Of the four sample times, only 68 s has the swoop fully on.
                Assert.Equal(t == 68.0 ? 1f : 0f, swoop, 3);
                if (t == 40.0) {
                    Assert.Equal((0, 2), (c.Kind[0], c.Kind[1]));
                    Assert.InRange(p[0].S, 0.34f, 0.36f);
                }
            }
            // the camera swoop runs on with no jump as the incoming quilt becomes current
            c.Evaluate(59.99, out _, out float fading);
            c.Evaluate(60.01, out _, out float current);
            Assert.InRange(fading, current - 0.05f, current + 0.05f);
        }

        [Fact]
        public void QuaternionsApplyTheRightFactorFirstAndSlerpTheShorterArc() {
            // The z axis has length 2 to exercise normalisation. The right factor turns y to z
            // about x, and the z-axis turn then leaves z in place, giving (0, 0, 1).
            Q q = Q.Axis(new V3(0, 0, 2), 1.5707963f) * Q.Axis(new V3(1, 0, 0), 1.5707963f);
            V3 v = Choreo.Rot(q, new V3(0, 1, 0));
            Assert.Equal((0f, 0f, 1f), ((float)Math.Round(v.X, 4), (float)Math.Round(v.Y, 4), (float)Math.Round(v.Z, 4)));
            // 270° about z equals -90° by the shorter arc, so halfway is -45°, and x maps to
            // (0.7071, -0.7071).
            V3 h = Choreo.Rot(Q.Slerp(Q.Id, Q.Axis(new V3(0, 0, 1), 4.712389f), 0.5f), new V3(1, 0, 0));
            Assert.Equal(0.7071f, h.X, 3);
            Assert.Equal(-0.7071f, h.Y, 3);
        }

        [Fact]
        public void CurveWalksTheClosedOutlineByLength() {
            // The unit square has a perimeter of 4; it is scaled by 2 and shifted up by 0.5.
            Curve c = new Curve(new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }, 2f, 0.5f);
            // u = 1.25 and u = -0.75 both wrap to 0.25, which is d = 1, the corner (1, 0). That
            // becomes (2, 0.5).
            V3 a = c.At(0.125f), b = c.At(0.875f), w = c.At(1.25f), n = c.At(-0.75f);
            Assert.Equal((1f, 0.5f), (a.X, a.Y));
            Assert.Equal((0f, 1.5f), (b.X, b.Y));
            Assert.Equal((2f, 0.5f, 0f), (w.X, w.Y, w.Z));
            Assert.Equal((2f, 0.5f), (n.X, n.Y));
        }

        [Fact]
        public void SettingsLoadFromAFileOrGiveDefaults() {
            string f = Path.GetTempFileName();
            File.WriteAllText(f, "{\"DensityScale\": 1.5, \"Hdr\": true, \"PeakNits\": 600}");
            // The path with ".none" appended does not exist, so the second Load returns the
            // defaults. The temp file is deleted before the asserts run.
            Settings s = Settings.Load(f), d = Settings.Load(f + ".none");
            File.Delete(f);
            Assert.Equal((1.5f, 30f, true, 600f), (s.DensityScale, s.SceneSeconds, s.Hdr, s.PeakNits));
            Assert.Equal((1f, 30f, false, 1000f), (d.DensityScale, d.SceneSeconds, d.Hdr, d.PeakNits));
        }
    }
}
