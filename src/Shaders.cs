/*
 * Holds the GLSL 3.30 source for a three-stage renderer. The background and object passes write
 * linear, unclamped light into a texture named hdr. The post pass then adds bloom from that
 * texture's mip levels and encodes the result for SDR or HDR10. The object vertex outputs match
 * the object fragment inputs by name, and in_mat reaches the fragment stage flat as the material
 * code. The uniforms T (seconds), kick and the palette c0, c1, c2 are shared, so they should be
 * set to the same values for every pass. Because the post pass samples LODs 3, 4.5 and 6, hdr
 * needs mipmaps built at least that deep before it runs.
 */
namespace CosmicSaver {
    /// <summary>
    /// Holds only verbatim string constants, so each string's text is passed unchanged to the GL
    /// compiler and its #version line must stay first. The stage pairs are ObjVS with ObjFS and
    /// BgVS with BgFS. PostFS reads no varyings, only gl_FragCoord and uniforms, so any vertex
    /// stage that covers the screen can feed it.
    /// </summary>
    static class Shaders {
        /// <summary>
        /// Instanced vertex stage. i0 to i3 are the columns of the model matrix, since
        /// mat4(vec4,...) takes columns. i4 packs hue, a weight, an amplitude A and the quilt
        /// value. When kind is 0, the vertex moves along in_aux by A. When kind is 1, only exhaust
        /// vertices (in_mat 6) stretch about y0 = -0.69 and widen in xz by the weight in_aux.x. For
        /// example, with T=0, ph=0 and i4.y=0.5, fl = 1.04, so y = -1.69 moves to -1.73. Position
        /// is scaled by norm, then by view*model. v_pos stays in view space so the fragment stage
        /// can use -v_pos as the view vector. The raw object position and normal are passed on so
        /// surface patterns stay fixed to the object.
        /// </summary>
        public const string ObjVS =
@"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a; out float v_t;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z, ph = i4.x*40.0;
    if (kind == 0) p += in_aux*A;
    if (kind == 1 && in_mat > 5.5 && in_mat < 6.5) {             // exhaust: a soft flicker along its length
        float y0 = -0.69, w = in_aux.x;
        float fl = 1.0 + 0.10*sin(T*13.0 + ph) + 0.06*sin(T*21.0 + ph*1.7) + 0.08*i4.y;
        p.y = y0 + (p.y - y0)*fl;
        p.xz *= 1.0 + 0.05*sin(T*17.0 + ph + w*6.0)*w;
    }
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A; v_t = i4.w;
    gl_Position = proj*q;
}";

        /// <summary>
        /// Picks a material by comparing the flat v_mat against half-integer bounds, so code 3
        /// takes the candy paint branch. shade sums four directional lights through a GGX, Schlick
        /// Fresnel and Smith geometry model, then adds an environment reflection and an ambient
        /// term. glint and glitter multiply by about 30 to produce HDR peaks well above 1. Quilt
        /// code is floor(v_t/2) and the amount is the remainder: v_t = 4.5 gives cyan with mix
        /// weight 0.46. Depth fade with camD = 5 leaves depth 5.8 at full strength and dims depth 8
        /// and beyond to 0.35.
        /// </summary>
        public const string ObjFS =
@"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD, norm;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a; in float v_t;
out vec4 frag;
const vec3 KEY = vec3(0.4472, 0.7454, 0.4969);
const vec3 KEY2 = vec3(-0.62, 0.45, 0.64);
const vec3 GLD = vec3(1.0, 0.74, 0.26);
// saturated space-age blues
vec3 blues(float s){
    int k = int(floor(fract(s)*5.0));
    if (k == 0) return vec3(0.02, 0.22, 1.0);
    if (k == 1) return vec3(0.0, 0.55, 1.0);
    if (k == 2) return vec3(0.22, 0.10, 1.0);
    if (k == 3) return vec3(0.0, 0.80, 0.95);
    return vec3(0.05, 0.38, 0.85);
}
// bright accents: tangerine, magenta, cyan, gold, violet
vec3 accent(float s){
    int k = int(floor(fract(s)*5.0));
    if (k == 0) return vec3(1.0, 0.32, 0.02);
    if (k == 1) return vec3(1.0, 0.08, 0.55);
    if (k == 2) return vec3(0.0, 0.92, 1.0);
    if (k == 3) return vec3(1.0, 0.72, 0.05);
    return vec3(0.62, 0.15, 1.0);
}
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.3, mix(c0, vec3(0.7, 0.8, 1.0), 0.3)*0.7, smoothstep(0.2, 1.0, y)) + c1*0.5*pow(max(R.z, 0.0), 3.0);
    e += vec3(11.0, 12.0, 13.0)*pow(max(dot(R, KEY), 0.0), 300.0);
    e += vec3(1.0, 4.0, 12.0)*pow(max(dot(R, normalize(vec3(-0.8, 0.1, 0.5))), 0.0), 140.0);    // blue and cyan studio strips
    e += vec3(1.0, 8.0, 9.0)*pow(max(dot(R, normalize(vec3(0.8, -0.1, 0.5))), 0.0), 140.0);
    e += vec3(2.0, 2.4, 3.0)*smoothstep(0.97, 1.0, abs(sin(R.y*9.0 + 1.0)))*smoothstep(0.0, 0.4, R.z);   // hangar light bars
    e += c1*2.5*smoothstep(0.985, 1.0, abs(sin(atan(R.y, R.x)*3.0 + T*0.4)))*smoothstep(0.0, 0.3, R.z);
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0 - k) + k))*(NdV/(NdV*(1.0 - k) + k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, KEY, vec3(1.55, 1.55, 1.6), alb, rough, metal);
    col += light(N, V, normalize(KEY2), vec3(0.85, 0.92, 1.05)*0.9, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*2.2*(1.0 + 1.2*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c1*1.4, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2, c0, N.y*0.5 + 0.5)*0.16;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
// a hot specular glint off the key lights that reaches the 2000-nit peak; tint keeps it coloured
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw) + 0.6*pow(max(dot(R, normalize(KEY2)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*30.0*sp*(1.0 + tw);
}
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
vec3 metalSteel(vec3 N, vec3 V, vec3 alb, float rough, float gl, float rim, float pulse){
    float br = 0.5 + 0.5*sin(v_obj.y*260.0 + v_obj.x*15.0);                    // brushed grain
    vec3 c = shade(N, V, alb*(0.92 + 0.08*br), rough*(0.85 + 0.3*br), 1.0);
    return c + glint(N, V, 70.0, v_hue, mix(c0, vec3(1.0), 0.75))*gl + mix(c0, c1, 0.3)*rim*0.9*pulse;
}
// gas giant colours chosen per planet
void planetCols(float s, out vec3 a, out vec3 b, out vec3 d){
    int k = int(floor(fract(s)*4.0));
    if (k == 0) { a = vec3(0.45, 0.25, 1.0); b = vec3(0.10, 0.80, 1.0); d = vec3(1.0, 0.35, 0.80); }
    else if (k == 1) { a = vec3(0.05, 0.35, 1.0); b = vec3(0.55, 0.95, 1.0); d = vec3(0.10, 1.0, 0.75); }
    else if (k == 2) { a = vec3(1.0, 0.45, 0.10); b = vec3(1.0, 0.85, 0.45); d = vec3(0.70, 0.18, 0.05); }
    else { a = vec3(0.0, 0.75, 0.70); b = vec3(0.20, 0.30, 1.0); d = vec3(0.85, 1.0, 1.0); }
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    vec3 glowC = mix(vec3(0.0, 0.50, 1.0), c1, 0.2);
    vec3 col;
    if (m < 0.5) {                                   // brushed steel
        col = metalSteel(N, V, vec3(0.64, 0.69, 0.78), 0.30, 0.55, rim, pulse);
    } else if (m < 1.5) {                            // dark gunmetal
        col = metalSteel(N, V, vec3(0.20, 0.23, 0.29), 0.36, 0.35, rim*0.6, pulse);
    } else if (m < 2.5) {                            // mirror chrome with HDR glints
        col = shade(N, V, vec3(0.95, 0.97, 1.0), 0.06, 1.0) + glint(N, V, 160.0, v_hue, vec3(0.9, 0.95, 1.0))*1.1 + c0*rim*0.8*pulse;
    } else if (m < 3.5) {                            // candy-blue metal-flake paint, clear-coated
        vec3 bc = blues(v_hue*3.0);
        vec3 fl = vec3(h13(floor(v_obj*70.0)), h13(floor(v_obj*70.0) + 3.1), h13(floor(v_obj*70.0) + 7.7)) - 0.5;
        vec3 Nf = normalize(N + 0.18*fl);
        col = shade(Nf, V, bc, 0.30, 0.55)*0.8 + shade(N, V, bc*0.2, 0.04, 0.0)*0.6 + bc*rim*2.2*pulse;
        col += glint(N, V, 220.0, v_hue, mix(bc, vec3(1.0), 0.55))*0.9 + glitter(v_obj, 80.0, 0.05, mix(bc, vec3(1.0), 0.5))*0.2;
    } else if (m < 4.5) {                            // glowing lights and visors, with a scanning sweep
        float scan = pow(0.5 + 0.5*sin(v_obj.x*9.0 - T*2.4 + v_hue*20.0), 8.0);
        col = glowC*(1.8 + 1.8*kick + 1.2*v_w + 2.2*scan) + glint(N, V, 120.0, v_hue, vec3(0.8, 1.0, 1.0))*0.4;
    } else if (m < 5.5) {                            // tinted glass: deep blue, strong reflections, a faint inner glow
        vec3 F = fresnel(vec3(0.06), nv);
        col = c2*0.6 + c0*0.12*(1.0 + kick) + env(reflect(-V, N))*(F + 0.08) + glint(N, V, 260.0, v_hue, vec3(0.9, 0.97, 1.0))*1.2 + c1*rim*1.2;
    } else if (m < 6.5) {                            // rocket exhaust: blue-white core, orange plume, red tip
        float w = v_aux.x;
        vec3 hot = vec3(0.55, 0.80, 1.0), mid = vec3(1.0, 0.48, 0.06), tip = vec3(1.0, 0.12, 0.02);
        vec3 fc = w < 0.35 ? mix(hot, mid, smoothstep(0.0, 0.35, w)) : mix(mid, tip, smoothstep(0.35, 1.0, w));
        if (v_aux.y > 0.5) fc = mix(vec3(0.5, 0.75, 1.0), vec3(0.2, 0.45, 1.0), w);
        float fl = 0.85 + 0.15*sin(T*19.0 + v_obj.y*30.0 + v_hue*60.0);
        col = fc*(9.0*(1.0 - w)*(1.0 - w) + 1.2)*fl*(0.55 + 0.45*pow(nv, 0.6))*(1.0 + 0.5*v_w);
    } else if (m < 7.5) {                            // gas giant: swirling bands, a storm, an atmosphere rim
        vec3 pa, pb, pd; planetCols(v_hue*2.0, pa, pb, pd);
        vec3 q = v_aux;
        float lon = atan(q.y, q.x) + T*0.06;
        float lat = q.z;
        float turb = 0.35*sin(lon*3.0 + lat*8.0) + 0.2*sin(lon*7.0 - lat*13.0 + T*0.2);
        float band = 0.5 + 0.5*sin(lat*16.0 + turb + v_hue*10.0);
        vec3 c = mix(pa, pb, smoothstep(0.2, 0.8, band));
        c = mix(c, pd, smoothstep(0.85, 1.0, sin(lat*7.0 + 2.0*turb))*0.6);
        float storm = length(vec2(mod(lon + 1.0, 2.0*PI) - PI, (lat + 0.35)*3.0));
        c = mix(c, pd, smoothstep(0.55, 0.15, storm));
        col = shade(N, V, c, 0.55, 0.0) + c*0.22 + mix(c, vec3(0.3, 0.7, 1.0), 0.3)*rim*1.1*pulse + glint(N, V, 40.0, v_hue, c)*0.08;
    } else if (m < 8.5) {                            // planetary ring: banded ice with sparkle
        float r = v_aux.x;
        float bands = 0.55 + 0.25*sin(r*70.0) + 0.20*sin(r*23.0 + 1.0);
        bands *= smoothstep(0.0, 0.05, r)*smoothstep(1.0, 0.92, r)*(1.0 - 0.85*smoothstep(0.05, 0.0, abs(r - 0.58)));
        vec3 pa, pb, pd; planetCols(v_hue*2.0, pa, pb, pd);
        vec3 c = mix(vec3(0.75, 0.88, 1.0), pb, 0.45)*bands;
        col = shade(N, V, c, 0.35, 0.0) + c*(0.35 + 0.4*kick) + glitter(vec3(v_aux.x*40.0, v_aux.y*400.0, 0.0), 1.0, 0.04, vec3(0.8, 0.95, 1.0))*0.8;
    } else if (m < 9.5) {                            // moon regolith: blue-grey, mottled maria, a cool rim
        float mot = h13(floor(v_obj*9.0))*0.5 + h13(floor(v_obj*23.0))*0.3 + h13(floor(v_obj*61.0))*0.2;
        float maria = smoothstep(0.35, 0.65, 0.5 + 0.5*sin(v_obj.x*3.1 + 1.0)*sin(v_obj.y*2.7 - 0.5)*sin(v_obj.z*3.3 + 2.0) * 2.0);
        vec3 c = mix(vec3(0.52, 0.58, 0.70), vec3(0.22, 0.28, 0.42), maria)*(0.82 + 0.25*mot);
        col = shade(N, V, c, 0.85, 0.0) + mix(c0, vec3(0.6, 0.8, 1.0), 0.3)*rim*0.6*pulse;
    } else if (m < 10.5) {                           // faceted glowing star
        vec3 sc = fract(v_hue*5.0) < 0.6 ? vec3(1.0, 0.70, 0.08) : fract(v_hue*5.0) < 0.8 ? vec3(0.10, 0.85, 1.0) : vec3(1.0, 0.25, 0.75);
        col = sc*(1.4 + 1.6*v_a + 1.0*kick + 0.8*v_w) + shade(N, V, sc, 0.12, 0.6) + glint(N, V, 60.0, v_hue, mix(sc, vec3(1.0), 0.4))*0.9;
    } else if (m < 11.5) {                           // plasma energy cells, flowing
        vec3 ec = fract(v_hue*3.0) < 0.5 ? vec3(1.0, 0.08, 0.80) : vec3(0.05, 0.95, 1.0);
        float flow = 0.65 + 0.35*sin(v_obj.x*30.0 + v_obj.y*12.0 - T*5.0);
        col = ec*(3.0 + 2.5*kick + 1.5*v_w)*flow + vec3(1.0)*0.6*pow(flow, 8.0);
    } else if (m < 12.5) {                           // solar panels: deep blue cells, silver grid, rainbow sheen
        vec2 g = fract(v_obj.xy*vec2(16.0, 16.0));
        float line = max(step(0.92, g.x), step(0.92, g.y));
        vec3 iri = 0.5 + 0.5*cos(6.2831*(nv*1.5 + vec3(0.0, 0.33, 0.67)));
        vec3 c = mix(vec3(0.02, 0.06, 0.38), vec3(0.75, 0.8, 0.9), line);
        col = shade(N, V, c, mix(0.08, 0.3, line), line) + iri*0.25*rim + glint(N, V, 140.0, v_hue, vec3(0.6, 0.8, 1.0))*0.8;
    } else if (m < 13.5) {                           // crinkled gold insulation foil
        vec3 Nc = normalize(N + 0.30*(vec3(h13(floor(v_obj*45.0)), h13(floor(v_obj*45.0) + 3.1), h13(floor(v_obj*45.0) + 7.7)) - 0.5));
        col = shade(Nc, V, GLD, 0.15, 1.0) + glint(Nc, V, 80.0, v_hue, vec3(1.0, 0.78, 0.35)) + vec3(1.4, 0.9, 0.2)*rim*0.6*pulse;
        col += glitter(v_obj, 50.0, 0.10, vec3(1.0, 0.85, 0.5));
    } else if (m < 14.5) {                           // bright accent paint (fins, rings)
        vec3 ac = accent(v_hue*4.0);
        col = shade(N, V, ac, 0.20, 0.0) + ac*rim*2.0*pulse + glint(N, V, 150.0, v_hue, mix(ac, vec3(1.0), 0.5))*0.8 + ac*0.12;
    } else if (m < 15.5) {
        col = shade(N, V, vec3(0.02, 0.022, 0.03), 0.5, 0.0) + c0*rim*0.3;
    } else if (m < 16.5) {                           // saucer rim lights chasing round
        float on = pow(0.5 + 0.5*cos(6.2831853*(v_aux.x*3.0 - T*0.7)), 6.0);
        vec3 lc = fract(v_aux.x*9.0 + 0.01) < 0.34 ? vec3(1.0, 0.75, 0.1) : fract(v_aux.x*9.0 + 0.01) < 0.67 ? vec3(0.1, 0.9, 1.0) : vec3(1.0, 0.15, 0.6);
        col = lc*(0.8 + 10.0*on)*(1.0 + 0.5*kick) + glint(N, V, 100.0, v_hue, vec3(1.0))*0.3;
    } else {                                         // drone halo: chrome ring with chasing light dashes
        float ang = atan(v_obj.z, v_obj.x)/(2.0*PI);
        float dash = smoothstep(0.35, 0.5, abs(fract(ang*12.0 - T*0.6) - 0.5)*2.0);
        col = shade(N, V, vec3(0.85, 0.92, 1.0), 0.1, 1.0) + glowC*dash*(4.0 + 3.0*kick) + glint(N, V, 120.0, v_hue, vec3(0.9, 1.0, 1.0))*0.6;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5) {                               // starfield quilt: each object washed in its quilt colour
        vec3 tc = tcode < 1.5 ? vec3(0.80, 0.28, 1.0) : tcode < 2.5 ? vec3(0.10, 0.95, 1.0) : tcode < 3.5 ? vec3(0.22, 0.42, 0.95) : vec3(1.0, 0.78, 0.10);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        tc = tc*tc;
        col = mix(col, tc*(0.12 + 1.1*lum) + tc*rim*(1.4 + 1.5*v_w), 0.92*tamt);
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";

        /// <summary>
        /// Builds one triangle from gl_VertexID with no vertex buffers. Vertices 0, 1 and 2 land at
        /// (-1,-1), (3,-1) and (-1,3), which covers the whole clip square, so a three-vertex draw
        /// fills the screen and every pixel runs the fragment stage once.
        /// </summary>
        public const string BgVS =
@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";

        /// <summary>
        /// q centres the pixel and divides by height, so y spans -0.5 to 0.5 and x spans ±ar/2. off
        /// is subtracted first, which lets a viewport with an offset still centre correctly. Each
        /// star layer tests at most one star per grid cell, lit only when its hash is at least
        /// 1-dens, and the layers scroll at different speeds. The planet's centre at y = -1.22 with
        /// radius 0.95 leaves only its top cap, above -0.27, in view. Its shading uses a sphere
        /// normal rebuilt from the disc position. The comet repeats every 23 seconds of T: at T =
        /// 11.5, cp = 0.5 and the head sits at (0.1·ar, 0.295). It fades in over the first tenth of
        /// each cycle and out over the last 15 percent. The last step darkens the corners radially.
        /// </summary>
        public const string BgFS =
@"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 5; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
vec3 stars(vec2 q, float sc, float spd, float bright, float dens){
    vec2 g = (q + vec2(T*spd, 0.0))*sc; vec2 c = floor(g);
    float h = h21(c);
    if (h < 1.0 - dens) return vec3(0.0);
    vec2 j = vec2(h21(c + 4.1), h21(c + 7.7))*0.6 + 0.2;
    vec2 d = fract(g) - j;
    float r = length(d);
    float tw = 0.65 + 0.35*sin(T*(1.0 + 2.0*h) + h*90.0);
    vec3 sc3 = h > 1.0 - dens*0.15 ? vec3(0.6, 0.8, 1.0) : h > 1.0 - dens*0.3 ? vec3(1.0, 0.85, 0.6) : vec3(0.85, 0.9, 1.0);
    float core = exp(-r*r*900.0/ (1.0 + bright));
    float spike = (exp(-abs(d.x)*90.0)*exp(-abs(d.y)*9.0) + exp(-abs(d.y)*90.0)*exp(-abs(d.x)*9.0))*step(0.985, h)*0.5;
    return sc3*(core + spike)*bright*tw;
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    // steel-blue space gradient
    vec3 col = mix(c2*1.3 + vec3(0.004, 0.010, 0.022), c2*0.45, smoothstep(-0.5, 0.6, q.y));
    // nebula: two warped cloud layers in the scene colours, with darker dust lanes
    vec2 w = vec2(fbm(q*1.6 + T*0.008), fbm(q*1.6 + 7.3 - T*0.006));
    float n1 = fbm(q*2.2 + w*1.4 + vec2(T*0.004, 0.0));
    float n2 = fbm(q*3.5 - w*1.1 + 11.0);
    vec3 neb = c0*0.16*smoothstep(0.45, 0.85, n1) + c1*0.10*smoothstep(0.55, 0.9, n2);
    neb *= 1.0 - 0.6*smoothstep(0.55, 0.75, fbm(q*6.0 + w*2.0 + 3.0));
    col += neb*(0.7 + 0.3*sin(T*0.05));
    // drifting starfield: far, middle, near
    col += stars(q, 90.0, 0.004, 0.35, 0.10);
    col += stars(q + 3.1, 45.0, 0.009, 0.9, 0.07);
    col += stars(q + 7.7, 22.0, 0.018, 3.0, 0.035);
    // a giant banded planet rising at the bottom right, its atmosphere glowing blue at the limb
    vec2 pc = vec2(0.55*ar, -1.22);
    float pr = 0.95;
    float d = length(q - pc);
    if (d < pr) {
        vec2 lq = (q - pc)/pr;
        float lat = lq.y + 0.15*lq.x;
        float bands = 0.5 + 0.5*sin(lat*28.0 + 2.0*fbm(lq*vec2(3.0, 12.0) + T*0.01));
        vec3 pcol = mix(vec3(0.015, 0.035, 0.09), mix(c0, vec3(0.5, 0.6, 0.75), 0.6)*0.22, bands);
        float lit = clamp(dot(normalize(vec3(lq, sqrt(max(0.0, 1.0 - dot(lq, lq))))), normalize(vec3(-0.5, 0.7, 0.4))), 0.0, 1.0);
        col = pcol*(0.15 + 0.85*lit);
        col += mix(c0, vec3(0.5, 0.9, 1.0), 0.4)*0.5*pow(d/pr, 12.0)*(0.3 + 0.7*lit);
    } else {
        col += mix(c0, vec3(0.4, 0.8, 1.0), 0.4)*0.35*exp(-(d - pr)*14.0);
    }
    // a faint orbital ring arc round that planet
    float ra = abs(length((q - pc)*vec2(1.0, 2.6)) - 1.75);
    col += mix(c0, c1, 0.3)*0.05*exp(-ra*80.0)*step(pr, d);
    // a comet now and then, streaking slowly across the upper sky
    float cp = mod(T, 23.0)/23.0;
    vec2 ch = vec2(mix(-0.9, 1.1, cp)*ar, 0.42 - 0.25*cp);
    vec2 dir = normalize(vec2(1.0, -0.25/(2.0*ar)));
    vec2 rel = q - ch;
    float along = dot(rel, dir), across = dot(rel, vec2(-dir.y, dir.x));
    float tail = step(along, 0.0)*exp(along*6.0)*exp(-across*across*9000.0/(1.0 + along*along*60.0))*smoothstep(0.0, 0.1, cp)*smoothstep(1.0, 0.85, cp);
    col += mix(vec3(0.6, 0.85, 1.0), c1, 0.3)*(1.2*tail + 4.0*exp(-dot(rel, rel)*8000.0)*smoothstep(0.0, 0.1, cp)*smoothstep(1.0, 0.85, cp));
    col *= 1.0 - 0.30*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";

        /// <summary>
        /// uv is gl_FragCoord/outRes, so this pass must draw at outRes, and flipY mirrors the read.
        /// The three bloom weights sum to 1, and bloomAmt scales the total. When sdr is 1, colour
        /// gets 1.1 exposure, a rational filmic curve, a clamp and 1/2.2 gamma. Otherwise scene 1.0
        /// maps to 203 nits and is softly compressed by nits/(1+nits/(4·peak)): with peak 1000, an
        /// input of 5 gives 1015 nits, which becomes about 810. The column-major matrix converts
        /// BT.709 primaries to BT.2020. sat scales chroma around BT.2020 luminance, values are
        /// hard-clipped at peak, and the result is divided by 10000 and encoded with the SMPTE ST
        /// 2084 PQ curve.
        /// </summary>
        public const string PostFS =
@"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
vec2 uv;
vec3 blur(float lod){            // 9-tap tent on a mip level, so the wide glow has no blocky texel edges
    vec2 ts = 1.0/vec2(textureSize(hdr, int(lod)));
    vec3 s = textureLod(hdr, uv, lod).rgb*0.25;
    s += (textureLod(hdr, uv + ts*vec2(1.0, 0.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, 0.0), lod).rgb +
          textureLod(hdr, uv + ts*vec2(0.0, 1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(0.0, 1.0), lod).rgb)*0.125;
    s += (textureLod(hdr, uv + ts, lod).rgb + textureLod(hdr, uv - ts, lod).rgb +
          textureLod(hdr, uv + ts*vec2(1.0, -1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, -1.0), lod).rgb)*0.0625;
    return s;
}
void main(){
    uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = blur(3.0)*0.25 + blur(4.5)*0.35 + blur(6.0)*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}";
    }
}
