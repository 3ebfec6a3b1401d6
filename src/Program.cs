using System;
using System.Diagnostics;
using SDL;
using Silk.NET.OpenGL;
using static SDL.SDL3;

namespace CosmicSaver {
    // start: a full-screen window, the renderer and the loop, ended by input as a screensaver is
    internal static unsafe class Program {
        private static int Main() {
            Settings st = Settings.Load();
            if (!SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO)) { Console.Error.WriteLine(SDL_GetError()); return 1; }
            SDL_DisplayMode* dm = SDL_GetDesktopDisplayMode(SDL_GetPrimaryDisplay());
            if (dm == null) { Console.Error.WriteLine(SDL_GetError()); return 1; }
            SDL_Window* win = Open(dm->w, dm->h, SDL_WindowFlags.SDL_WINDOW_FULLSCREEN, out GL gl);
            SDL_HideCursor();
            SDL_GL_SetSwapInterval(1);
            Renderer r = new Renderer(gl, st);
            long t0 = Stopwatch.GetTimestamp();
            float mx = float.NaN, my = 0;
            for (bool run = true; run; ) {
                SDL_Event e;
                while (SDL_PollEvent(&e)) if (Ends(e, ref mx, ref my)) run = false;
                int w, h;
                SDL_GetWindowSizeInPixels(win, &w, &h);
                r.Draw(Stopwatch.GetElapsedTime(t0).TotalSeconds, w, h);
                SDL_GL_SwapWindow(win);
            }
            SDL_DestroyWindow(win);
            SDL_Quit();
            return 0;
        }

        // an OpenGL window of w x h with a current GL 3.3 core context (SDL video is up)
        internal static SDL_Window* Open(int w, int h, SDL_WindowFlags flags, out GL gl) {
            SDL_GL_SetAttribute(SDL_GLAttr.SDL_GL_CONTEXT_MAJOR_VERSION, 3);
            SDL_GL_SetAttribute(SDL_GLAttr.SDL_GL_CONTEXT_MINOR_VERSION, 3);
            SDL_GL_SetAttribute(SDL_GLAttr.SDL_GL_CONTEXT_PROFILE_MASK, (int)SDL_GLProfile.SDL_GL_CONTEXT_PROFILE_CORE);
            SDL_Window* win = SDL_CreateWindow("CosmicSaver", w, h, flags | SDL_WindowFlags.SDL_WINDOW_OPENGL);
            if (win == null || SDL_GL_CreateContext(win) == null) throw new InvalidOperationException(SDL_GetError());
            gl = GL.GetApi(n => SDL_GL_GetProcAddress(n));
            return win;
        }

        // a key, a mouse button or quit ends it; so does a mouse move, but not the motion SDL reports
        // as the window appears, which only marks where the pointer is (mx, my)
        internal static bool Ends(SDL_Event e, ref float mx, ref float my) {
            switch ((SDL_EventType)e.type) {
                case SDL_EventType.SDL_EVENT_QUIT:
                case SDL_EventType.SDL_EVENT_KEY_DOWN:
                case SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN:
                    return true;
                case SDL_EventType.SDL_EVENT_MOUSE_MOTION:
                    if (float.IsNaN(mx)) { mx = e.motion.x; my = e.motion.y; return false; }
                    return Math.Abs(e.motion.x - mx) + Math.Abs(e.motion.y - my) > 2f;
            }
            return false;
        }
    }
}
