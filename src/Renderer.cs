/*
 * Renders each frame in three passes: a full-screen background, the bodies, then a post pass to
 * the window. The constructor links three shader programs and uploads one mesh per kind from
 * Models.Build. Draw first sizes a half-float offscreen target, then draws the background without
 * depth. Next it draws the bodies from Choreo's poses, one instanced call per kind. Finally it
 * mipmaps that target and samples it in the post program to the default framebuffer. Every mesh's
 * vertex array reads per-instance data from the single shared buffer inst, so that buffer is
 * refilled for each kind just before that kind's draw.
 */
using System;
using Silk.NET.OpenGL;

namespace CosmicSaver {
    // draws a frame: the sky and the instanced bodies into a float target, then graded to the window
    internal unsafe class Renderer {
        /// <summary>
        /// These are passed unchanged to the post program as the uniforms sat and bloomAmt.
        /// </summary>
        private const float SAT = 1.1f, BLOOM = 0.6f;   // HDR saturation, bloom strength
        /// <summary>
        /// There are 16 floats for a column-major 4x4 matrix, then four shading values. This gives
        /// an 80-byte stride and five vec4 attributes at byte offsets 0, 16, 32, 48 and 64.
        /// </summary>
        private const int INST = 20;                     // floats per instance: i0..i4
        private readonly GL gl;
        private readonly Settings st;
        private readonly Choreo choreo;
        /// <summary>
        /// empty is a vertex array with no attributes, bound for the three-vertex full-screen
        /// draws.
        /// </summary>
        private readonly uint obj, bg, post, empty, inst;
        private readonly Mesh[] meshes = new Mesh[Choreo.KINDS];
        /// <summary>
        /// These stay 0 until the first Target call. tw and th start at 0, so the first frame
        /// always builds the target.
        /// </summary>
        private uint fbo, tex, depth;
        private int tw, th;
        /// <summary>
        /// The array only grows, and each kind's instances are packed from index 0, so its tail may
        /// hold stale data.
        /// </summary>
        private float[] buf = new float[0];

        public Renderer(GL gl, Settings st) {
            this.gl = gl; this.st = st;
            // 16/9 is only a starting aspect; Target replaces it with the real window ratio on the
            // first frame.
            choreo = new Choreo(16f / 9f, st);
            obj = Link(Shaders.ObjVS, Shaders.ObjFS);
            bg = Link(Shaders.BgVS, Shaders.BgFS);
            post = Link(Shaders.BgVS, Shaders.PostFS);
            empty = gl.GenVertexArray();
            inst = gl.GenBuffer();
            // Mesh slots are indexed by kind, matching the kind loop in Draw.
            for (int k = 0; k < Choreo.KINDS; k++) meshes[k] = Upload(Models.Build(k));
        }

        private uint Compile(ShaderType type, string src) {
            uint s = gl.CreateShader(type);
            gl.ShaderSource(s, src);
            gl.CompileShader(s);
            gl.GetShader(s, ShaderParameterName.CompileStatus, out int ok);
            if (ok == 0) throw new InvalidOperationException(type + " compile failed: " + gl.GetShaderInfoLog(s));
            return s;
        }
        private uint Link(string vs, string fs) {
            uint p = gl.CreateProgram(), v = Compile(ShaderType.VertexShader, vs), f = Compile(ShaderType.FragmentShader, fs);
            gl.AttachShader(p, v); gl.AttachShader(p, f);
            gl.LinkProgram(p);
            gl.GetProgram(p, ProgramPropertyARB.LinkStatus, out int ok);
            if (ok == 0) throw new InvalidOperationException("link failed: " + gl.GetProgramInfoLog(p));
            // After a successful link the shader objects can be deleted; the program keeps what it
            // needs.
            gl.DeleteShader(v); gl.DeleteShader(f);
            return p;
        }

        // vertex and index buffers, with the shared instance buffer at locations 4 to 8
        private Mesh Upload(Geo g) {
            // Verts holds the index count, which is the count DrawElementsInstanced needs. Norm is
            // 1 / the largest vertex radius.
            Mesh m = new Mesh { Vao = gl.GenVertexArray(), Vbo = gl.GenBuffer(), Ibo = gl.GenBuffer(), Verts = g.I.Count, Norm = g.Norm };
            gl.BindVertexArray(m.Vao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, m.Vbo);
            gl.BufferData<float>(BufferTargetARB.ArrayBuffer, g.V.ToArray(), BufferUsageARB.StaticDraw);
            int[] size = { 3, 3, 3, 1 };
            // Each Geo vertex is 10 floats (40 bytes). off accumulates 3, 3, 3, 1, giving float
            // offsets 0, 3, 6 and 9 for position, normal, aux and material.
            for (uint a = 0, off = 0; a < 4; off += (uint)size[a], a++) {
                gl.EnableVertexAttribArray(a);
                gl.VertexAttribPointer(a, size[a], VertexAttribPointerType.Float, false, 40, (void*)(off * 4));
            }
            // Binding inst while this vertex array is bound records it for attributes 4 to 8. A
            // divisor of 1 advances them once per instance, not per vertex.
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, inst);
            for (uint a = 0; a < 5; a++) {
                gl.EnableVertexAttribArray(4 + a);
                gl.VertexAttribPointer(4 + a, 4, VertexAttribPointerType.Float, false, INST * 4, (void*)(a * 16));
                gl.VertexAttribDivisor(4 + a, 1);
            }
            // The element buffer binding is stored in the vertex array, so it must be bound before
            // unbinding at the end.
            gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, m.Ibo);
            gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, g.I.ToArray(), BufferUsageARB.StaticDraw);
            gl.BindVertexArray(0);
            return m;
        }

        // RGBA16F scene target with mipmaps and a depth buffer, remade when the size changes
        private void Target(int w, int h) {
            // When the size is unchanged this returns at once; otherwise the old objects are freed
            // and rebuilt, and choreo.Aspect is updated.
            if (w == tw && h == th) return;
            if (fbo != 0) { gl.DeleteFramebuffer(fbo); gl.DeleteTexture(tex); gl.DeleteRenderbuffer(depth); }
            tw = w; th = h;
            choreo.Aspect = (float)w / h;
            tex = gl.GenTexture();
            gl.BindTexture(TextureTarget.Texture2D, tex);
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba16f, (uint)w, (uint)h, 0, PixelFormat.Rgba, PixelType.HalfFloat, null);
            // A mipmapped minification filter needs every level, which Draw regenerates each frame
            // before the post pass samples the texture.
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            depth = gl.GenRenderbuffer();
            gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depth);
            gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24, (uint)w, (uint)h);
            fbo = gl.GenFramebuffer();
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, tex, 0);
            gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, depth);
        }

        /// <summary>
        /// The location is looked up on every call. A name the program lacks gives -1, and GL
        /// ignores uniform calls at -1.
        /// </summary>
        private int U(uint p, string name) { return gl.GetUniformLocation(p, name); }
        /// <summary>
        /// pal must hold at least nine floats: three RGB colours.
        /// </summary>
        private void Colors(uint p, float[] pal) {
            gl.Uniform3(U(p, "c0"), pal[0], pal[1], pal[2]);
            gl.Uniform3(U(p, "c1"), pal[3], pal[4], pal[5]);
            gl.Uniform3(U(p, "c2"), pal[6], pal[7], pal[8]);
        }

        // one frame at t seconds since start, into the default framebuffer of size w x h
        public void Draw(double t, int w, int h) {
            Target(w, h);
            // Only the first n poses are used; poses may be longer.
            int n = choreo.Evaluate(t, out Pose[] poses, out float swoop);
            float[] pal = choreo.Palette(t);
            float T = (float)t, kick = Choreo.Beat(T);

            gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            gl.Viewport(0, 0, (uint)w, (uint)h);
            // The background only fills colour; depth is cleared and enabled after it.
            gl.Disable(EnableCap.DepthTest);
            gl.UseProgram(bg);
            gl.Uniform2(U(bg, "res"), (float)w, (float)h);
            gl.Uniform1(U(bg, "T"), T);
            gl.Uniform2(U(bg, "off"), 0f, 0f);
            Colors(bg, pal);
            gl.BindVertexArray(empty);
            gl.DrawArrays(PrimitiveType.Triangles, 0, 3);

            // camera at (0, 0, camD) looking at the origin; swoop dollies it back
            float camD = Choreo.CAM_D + 0.6f * swoop;
            // f is the projection's focal factor and does not depend on swoop, so dollying camD
            // back shrinks the bodies on screen instead of widening the view.
            float f = Choreo.CAM_D, near = 0.05f, far = 30f, asp = (float)w / h;
            // Column-major: the last column translates the world by -camD in z, which is the same
            // as placing the camera at (0, 0, camD).
            float[] view = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, -camD, 1 };
            // Standard OpenGL perspective: x is divided by the aspect, z from near to far maps to
            // -1 to 1, and the -1 in column three copies -z into w.
            float[] proj = { f / asp, 0, 0, 0, 0, f, 0, 0, 0, 0, (far + near) / (near - far), -1, 0, 0, 2 * far * near / (near - far), 0 };
            // Only depth is cleared, so the background colour stays under the bodies.
            gl.Clear(ClearBufferMask.DepthBufferBit);
            gl.Enable(EnableCap.DepthTest);
            gl.UseProgram(obj);
            gl.UniformMatrix4(U(obj, "view"), 1, false, view);
            gl.UniformMatrix4(U(obj, "proj"), 1, false, proj);
            gl.Uniform1(U(obj, "T"), T);
            gl.Uniform1(U(obj, "kick"), kick);
            gl.Uniform1(U(obj, "camD"), camD);
            Colors(obj, pal);
            if (buf.Length < n * INST) buf = new float[n * INST];
            for (int k = 0; k < Choreo.KINDS; k++) {
                int c = 0;
                for (int i = 0; i < n; i++) {
                    if (choreo.Kind[i] != k) continue;
                    // The body index i is passed as the slot, so a body's hue follows its index
                    // and not its position within its kind.
                    Instance(poses[i], choreo.KindSize(k), i, buf, c * INST);
                    c++;
                }
                if (c == 0) continue;
                Mesh m = meshes[k];
                gl.BindBuffer(BufferTargetARB.ArrayBuffer, inst);
                // This re-specifies inst with just this kind's c instances. Every mesh's vertex
                // array reads inst, so the upload must come before this kind's draw.
                gl.BufferData<float>(BufferTargetARB.ArrayBuffer, new ReadOnlySpan<float>(buf, 0, c * INST), BufferUsageARB.StreamDraw);
                gl.Uniform1(U(obj, "norm"), m.Norm);
                gl.Uniform1(U(obj, "kind"), k);
                gl.BindVertexArray(m.Vao);
                gl.DrawElementsInstanced(PrimitiveType.Triangles, (uint)m.Verts, DrawElementsType.UnsignedInt, null, (uint)c);
            }
            gl.Disable(EnableCap.DepthTest);

            gl.BindTexture(TextureTarget.Texture2D, tex);
            // The mip chain is rebuilt from this frame's scene.
            gl.GenerateMipmap(TextureTarget.Texture2D);
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            gl.UseProgram(post);
            gl.ActiveTexture(TextureUnit.Texture0);
            gl.Uniform1(U(post, "hdr"), 0);
            gl.Uniform2(U(post, "outRes"), (float)w, (float)h);
            // sdr is 1 unless Settings.Hdr is on.
            gl.Uniform1(U(post, "sdr"), st.Hdr ? 0 : 1);
            gl.Uniform1(U(post, "flipY"), 0);
            gl.Uniform1(U(post, "peak"), st.PeakNits);
            gl.Uniform1(U(post, "sat"), SAT);
            gl.Uniform1(U(post, "bloomAmt"), BLOOM);
            gl.BindVertexArray(empty);
            gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        }

        // columns of translate(P) * rotate(R) * scale(S * size), then (hue, Glow, A, Tint)
        private static void Instance(Pose p, float size, int slot, float[] b, int o) {
            // One factor scales all three axis columns, so the body is rotated and scaled
            // uniformly.
            float s = p.S * size;
            V3 x = Choreo.Rot(p.R, new V3(1, 0, 0)) * s, y = Choreo.Rot(p.R, new V3(0, 1, 0)) * s, z = Choreo.Rot(p.R, new V3(0, 0, 1)) * s;
            // The golden-ratio conjugate spreads hues: slots 1, 2 and 3 give 0.618, 0.236 and
            // 0.854.
            float hue = slot * 0.618034f % 1f;   // fixed per body slot
            // The columns are x, y and z with w = 0, then the translation with w = 1. The final
            // vec4 is read by attribute 8.
            Span<float> v = stackalloc float[] { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, p.P.X, p.P.Y, p.P.Z, 1, hue, p.Glow, p.A, p.Tint };
            v.CopyTo(b.AsSpan(o, INST));
        }
    }
}
