/*
 * Checks the meshes that Models.Build produces for each kind, reading the vertex array as ten
 * floats per vertex: position at offset 0, a three-float vector at offset 6 and the material
 * number at offset 9. The first test checks every kind for a closed surface, its exact material
 * set, and a farthest vertex that Norm scales to radius 1. The second test checks the offset-6
 * values of flame vertices (material 6) in kinds 1, 5 and 8, and which vertices of kind 0 have a
 * nonzero offset-6 vector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CosmicSaver {
    public class ModelTests {
        /// <summary>
        /// Expected distinct material numbers in ascending order, indexed by kind, so it needs at
        /// least Choreo.KINDS entries.
        /// </summary>
        private static readonly int[][] MATS = {
            new[] { 0, 1, 4 }, new[] { 1, 2, 3, 5, 6, 14 }, new[] { 2, 5, 15, 16 }, new[] { 7, 8 }, new[] { 10 },
            new[] { 0, 5, 6, 15 }, new[] { 9 }, new[] { 2, 12, 13 }, new[] { 1, 6, 11, 14 }, new[] { 1, 4, 17 }
        };

        private static V3 At(Geo g, int v, int o = 0) { return new V3(g.V[v * 10 + o], g.V[v * 10 + o + 1], g.V[v * 10 + o + 2]); }

        [Fact]
        public void EachKindIsClosedWithItsMaterialsAndFitsRadiusOne() {
            for (int k = 0; k < Choreo.KINDS; k++) {
                Geo g = Models.Build(k);
                Assert.True(g.I.Count > 0 && g.I.Count % 3 == 0);
                // closed: every directed edge, by position, is matched by its reverse
                var edges = new Dictionary<((int, int, int), (int, int, int)), int>();
                (int, int, int) Key(uint v) { V3 p = At(g, (int)v) * 1e4f; return ((int)Math.Round(p.X), (int)Math.Round(p.Y), (int)Math.Round(p.Z)); }
                // Each triangle adds three directed edges (a→b, b→c, c→a), keyed by rounded
                // position so split vertices at the same point match.
                for (int i = 0; i < g.I.Count; i += 3)
                    for (int e = 0; e < 3; e++) {
                        var d = (Key(g.I[i + e]), Key(g.I[i + (e + 1) % 3]));
                        edges[d] = edges.GetValueOrDefault(d) + 1;
                    }
                // In a closed, consistently wound mesh, every edge's count equals its reverse's
                // count; a hole or a flipped triangle breaks that.
                foreach (var e in edges) Assert.True(edges.GetValueOrDefault((e.Key.Item2, e.Key.Item1)) == e.Value, $"kind {k} open at {e.Key}");
                int n = g.V.Count / 10;
                Assert.Equal(MATS[k], Enumerable.Range(0, n).Select(v => (int)g.V[v * 10 + 9]).Distinct().OrderBy(m => m));
                // The farthest vertex times Norm must equal 1 to four decimals.
                Assert.Equal(1f, Enumerable.Range(0, n).Max(v => At(g, v).Len) * g.Norm, 4);
            }
        }

        [Fact]
        public void FlamesStartAtTheNozzleAndOnlyTheRaisedArmWaves() {
            Geo r = Models.Build(1);
            var flame = Enumerable.Range(0, r.V.Count / 10).Where(v => r.V[v * 10 + 9] == 6).ToList();
            // The flame's highest vertex, its nozzle, sits at y = -0.69.
            Assert.Equal(-0.69f, flame.Max(v => At(r, v).Y), 4);
            foreach (int v in flame) {
                V3 p = At(r, v), a = At(r, v, 6);
                // The X component grows linearly below the nozzle: 0 at y = -0.69, and 1 at y =
                // -0.69 - 0.53 = -1.22.
                Assert.Equal((-0.69f - p.Y) / 0.53f, a.X, 4);
                Assert.Equal(0f, a.Y);
            }
            Assert.Equal(1f, flame.Max(v => At(r, v, 6).X), 4);
            // In kinds 5 and 8, every flame vertex instead has 1 in the Y component.
            foreach (int k in new[] { 5, 8 }) {
                Geo g = Models.Build(k);
                Assert.All(Enumerable.Range(0, g.V.Count / 10).Where(v => g.V[v * 10 + 9] == 6), v => Assert.Equal(1f, At(g, v, 6).Y));
            }
            Geo robot = Models.Build(0);
            var waving = Enumerable.Range(0, robot.V.Count / 10).Where(v => At(robot, v, 6).Len > 0).ToList();
            Assert.NotEmpty(waving);
            // Only vertices with x > 0.3 and y > 0.22 may carry a nonzero offset-6 vector.
            Assert.All(waving, v => Assert.True(At(robot, v).X > 0.3f && At(robot, v).Y > 0.22f));
        }
    }
}
