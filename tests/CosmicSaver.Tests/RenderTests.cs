/*
 * Draws real frames through Renderer into a 320×180 SDL window, reads them back as RGBA bytes and
 * compares the images. It also feeds synthetic SDL events to Program.Ends. Frames starts SDL video
 * before Program.Open and destroys the window in a finally block, so a failing draw still releases
 * it. The results are indexed [settings][time], and each time picks a different scene.
 */
using System;
using System.Linq;
using SDL;
using Silk.NET.OpenGL;
using Xunit;
using static SDL.SDL3;

namespace CosmicSaver {
    // draws real frames through the Renderer in a GL window (the test command runs under Xvfb)
    public unsafe class RenderTests {
        private const int W = 320, H = 180;

        // one frame at each time t for each settings, read back as RGBA bytes
        private static byte[][][] Frames(Settings[] sets, double[] times) {
            Assert.True(SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO), SDL_GetError());
            SDL_Window* win = Program.Open(W, H, 0, out GL gl);
            try {
                return sets.Select(st => {
                    // Each Settings gets its own Renderer, which draws all the times in the given
                    // order.
                    Renderer r = new Renderer(gl, st);
                    return times.Select(t => {
                        byte[] px = new byte[W * H * 4];
                        r.Draw(t, W, H);
                        // ReadPixels runs right after Draw, so it reads the frame that call
                        // produced.
                        fixed (byte* p = px) gl.ReadPixels(0, 0, W, H, PixelFormat.Rgba, PixelType.UnsignedByte, p);
                        return px;
                    }).ToArray();
                }).ToArray();
            } finally { SDL_DestroyWindow(win); }
        }

        /// <summary>
        /// Returns the fraction of pixels whose summed absolute RGB difference exceeds 40, ignoring
        /// alpha. For example, (10,20,30) against (30,40,40) gives 20+20+10 = 50, so that pixel
        /// counts.
        /// </summary>
        private static double Differ(byte[] a, byte[] b) {
            int n = 0;
            for (int i = 0; i < a.Length; i += 4)
                if (Math.Abs(a[i] - b[i]) + Math.Abs(a[i + 1] - b[i + 1]) + Math.Abs(a[i + 2] - b[i + 2]) > 40) n++;
            return (double)n / (a.Length / 4);
        }

        /// <summary>
        /// Returns the largest R, G or B value over all pixels.
        /// </summary>
        private static int Brightest(byte[] a) {
            int m = 0;
            for (int i = 0; i < a.Length; i += 4) m = Math.Max(m, Math.Max(a[i], Math.Max(a[i + 1], a[i + 2])));
            return m;
        }

        [Fact]
        public void EachSceneShowsTheSkyWithBodiesAndHdrSendsThePqSignal() {
            // density 100 leaves the sky nearly empty of bodies, at the same palette and time
            Settings sdr = new Settings(), bare = new Settings { DensityScale = 100 }, hdr = new Settings { Hdr = true };
            byte[][][] f = Frames(new[] { sdr, bare, hdr }, new[] { 10.0, 40.0, 68.0 });
            for (int s = 0; s < 3; s++) {
                // The index s is the time index, so f[0][s], f[1][s] and f[2][s] are the SDR, bare
                // and HDR frames of the same scene.
                byte[] img = f[0][s];
                // Reading each RGBA quad as one int gives one value per pixel. More than 500
                // distinct values means the image is not nearly flat.
                Assert.True(Enumerable.Range(0, W * H).Select(i => BitConverter.ToInt32(img, i * 4)).Distinct().Count() > 500, $"scene {s} flat");
                Assert.True(Differ(img, f[1][s]) > 0.04, $"scene {s}: bodies do not show");
                // PQ caps at the peak: 1000 nits codes to 0.7518, where the SDR image reaches white
                Assert.InRange(Brightest(f[2][s]), 150, 193);
                Assert.True(Brightest(img) > 240);
                // The PQ encoding must change more than a fifth of the pixels compared with SDR.
                Assert.True(Differ(img, f[2][s]) > 0.2);
            }
        }

        [Fact]
        public void InputEndsItButNotTheFirstMotion() {
            // mx starts as NaN, so the first motion only records the position. A 1-pixel move then
            // does not end the run, but a 40-pixel move does.
            float mx = float.NaN, my = 0;
            SDL_Event e = default;
            e.type = (uint)SDL_EventType.SDL_EVENT_MOUSE_MOTION; e.motion.x = 100; e.motion.y = 50;
            Assert.False(Program.Ends(e, ref mx, ref my));
            e.motion.x = 101;
            Assert.False(Program.Ends(e, ref mx, ref my));
            e.motion.x = 140;
            Assert.True(Program.Ends(e, ref mx, ref my));
            // A key press, a mouse button press or a quit request ends the run. A key release,
            // checked below, does not.
            foreach (var t in new[] { SDL_EventType.SDL_EVENT_KEY_DOWN, SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN, SDL_EventType.SDL_EVENT_QUIT }) {
                e = default; e.type = (uint)t;
                Assert.True(Program.Ends(e, ref mx, ref my));
            }
            e = default; e.type = (uint)SDL_EventType.SDL_EVENT_KEY_UP;
            Assert.False(Program.Ends(e, ref mx, ref my));
        }
    }
}
