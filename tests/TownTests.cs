/*
 * These tests check the town built on the ride out. Plan lots in Town.Lots stand as models or as
 * placeholders named after their model, and static scenery is merged into one mesh per material.
 * Lamps and lens materials follow the clock, and a .glb loads with its nodes while its CMLight
 * markers become point lights. Town's private helpers NightLights, Line and Dashes are called
 * through reflection, and the vertex layout of Shapes.Strip is checked directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne;
using UnityEngine;
using Xunit;

namespace CopperMesaMod.Tests
{
    public class TownTests
    {
        private static Transform[] All(Transform t) => t.GetComponentsInChildren<Transform>(true);
        private static Transform Named(Transform t, string name) => All(t).FirstOrDefault(x => x.gameObject.name == name);
        /// <summary>
        /// The method is found by name among Town's non-public statics; a wrong name leaves
        /// GetMethod null and the call throws.
        /// </summary>
        private static object Call(string method, params object[] args) =>
            typeof(Town).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 1e-3f, $"{want} != {got}");

        [Fact]
        public void RidingOutBuildsTheTownFromThePlan()
        {
            Play.Enter();
            Play.RideOut();
            var root = Town.Root.transform;
            Assert.NotNull(Named(root, "CM_Saloon"));
            Assert.NotNull(Named(root, "CM_Arcade"));
            Assert.NotNull(Named(root, "CM_Station"));
            // DevList is space-separated, and 13 of its entries contain ':cab@'.
            Assert.Equal(13, Hangouts.DevList().Split(' ').Count(s => s.Contains(":cab@")));
            Assert.Equal(3, Homes.All.Count);
            Assert.Equal(2, Plots.All.Count);

            // every plan model without a .glb stands as a placeholder named after it
            foreach (var lot in Town.Lots.Where(l => l.Kind is "plant" or "mesa" or "vacant" ||
                     l.Kind == "building" && l.Model != "cm_saloon" && l.Model != "cm_theater"))
                Assert.NotNull(Named(root, lot.Model));
            // the vacant lot's footprint [4, -3, 5, 4, 2.5] is its collider
            var shed = Named(root, "cm_lot_shed").GetComponent<BoxCollider>();
            // The footprint [4, -3, 5, 4, 2.5] gives a centre of (4, 2.5 / 2 = 1.25, -3) and a
            // size of (5, 2.5, 4).
            Near(new Vector3(4f, 1.25f, -3f), shed.center);
            Near(new Vector3(5f, 2.5f, 4f), shed.size);

            // static scenery merged: one mesh per material, the originals without renderers
            foreach (var name in new[] { "Buildings", "Plants" })
            {
                var c = Named(root, name);
                // Each container must hold at least one merged object with a renderer, while the
                // named originals lose theirs.
                Assert.Contains(All(c), t => t.gameObject.name.StartsWith("Merged_") && t.GetComponent<MeshRenderer>() != null);
                Assert.All(All(c).Where(t => t.gameObject.name is "Block" or "Rock" or "Bush" or "Cactus"),
                    t => Assert.Null(t.GetComponent<MeshRenderer>()));
            }
            Assert.NotNull(Named(Named(root, "Buildings"), "Merged_cm_adobe"));
        }

        [Fact]
        public void LampsAndLensesFollowTheClock()
        {
            Play.Enter();
            Play.RideOut();
            var root = Town.Root.transform;
            // Lamps are the lights under a cm_lamp parent, and lenses are found by material name.
            var lamps = root.GetComponentsInChildren<Light>(true).Where(l => l.transform.parent.gameObject.name == "cm_lamp").ToList();
            var lenses = root.GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterial?.name == "cm_lamplens").ToList();
            Assert.NotEmpty(lamps);
            Assert.NotEmpty(lenses);
            Assert.All(lamps, l => Assert.False(l.enabled));

            // At 2100 the lamps turn on and lenses swap to cm_lamplens_on within 2.5 s; at 1200
            // both switch back.
            World.SetTime(2100);
            World.Wait(2.5f);
            Assert.All(lamps, l => Assert.True(l.enabled));
            Assert.All(lenses, r => Assert.Equal("cm_lamplens_on", r.sharedMaterial.name));

            World.SetTime(1200);
            World.Wait(2.5f);
            Assert.All(lamps, l => Assert.False(l.enabled));
            Assert.All(lenses, r => Assert.Equal("cm_lamplens", r.sharedMaterial.name));
        }

        [Fact]
        public void AGlbLoadsWithItsNodesAndItsMarkerBecomesANightLight()
        {
            Play.Enter();
            var holder = new GameObject("holder").transform;
            Assert.True(Town.TryModel("cm_testlamp", holder, out var go));
            Assert.Equal("cm_testlamp", go.name);
            Assert.NotNull(Named(go.transform, "CMLight_1_0.8_0.5_10_2.001"));
            var mf = go.GetComponentsInChildren<MeshFilter>(true).Single();
            Assert.Equal(24, mf.sharedMesh.vertexCount);
            Assert.Equal("cm_glass_test", mf.GetComponent<MeshRenderer>().sharedMaterial.name);
            Object.Destroy(holder.gameObject);

            // placed by the ride as a plan lot
            var lot = new Lot { Model = "cm_testlamp", Kind = "plant", X = 60f, Z = 60f };
            Town.Lots.Add(lot);
            try { Play.RideOut(); }
            finally { Town.Lots.Remove(lot); }
            var marker = Named(Town.Root.transform, "CMLight_1_0.8_0.5_10_2.001");
            // The marker's fields are expected to give a point light of colour (1, 0.8, 0.5),
            // range 10 and intensity 2.
            var light = marker.GetComponentsInChildren<Light>(true).Single();
            Assert.Equal(LightType.Point, light.type);
            Assert.Equal(new Color(1f, 0.8f, 0.5f), light.color);
            Assert.Equal(10f, light.range);
            Assert.Equal(2f, light.intensity);
        }

        [Fact]
        public void MarkerNamesAreParsedAndClamped()
        {
            Play.Enter();
            var model = new GameObject("CMLight_1_1_1_5_1").transform;   // the model's own root is no marker
            Transform Marker(string n) { var g = new GameObject(n); g.transform.SetParent(model, false); return g.transform; }
            var high = Marker("CMLight_1_1_1_40_9");
            var low = Marker("CMLight_1_1_1_0.5_0.01");
            var four = Marker("CMLight_1_1_1_10");
            var tenths = Marker("CMLight_1_1_1_10_2.5");
            Call("NightLights", model);
            Light L(Transform t) => t.GetComponentsInChildren<Light>(true).SingleOrDefault();
            // Range clamps to 2..16 and intensity to 0.2..3: 40 becomes 16, 9 becomes 3, 0.5
            // becomes 2 and 0.01 becomes 0.2.
            Assert.Equal((16f, 3f), (L(high).range, L(high).intensity));
            Assert.Equal((2f, 0.2f), (L(low).range, L(low).intensity));
            // A marker with only four fields gets no light, so three lights exist in all.
            Assert.Null(L(four));
            Assert.Equal(2.5f, L(tenths).intensity);
            Assert.Equal(3, model.GetComponentsInChildren<Light>(true).Length);
            Object.Destroy(model.gameObject);
        }

        [Fact]
        public void StripHasTwoSidesPerPointAndDecksForThickness()
        {
            var pts = new List<Vector3> { Vector3.zero, new Vector3(0, 0, 5), new Vector3(0, 0, 10) };
            // Width 4 puts two vertices per point, 2 to each side, giving 6; the two segments need
            // 2 triangles each, for 12 indices.
            var thin = Shapes.Strip(pts, 4f, 0f);
            Assert.Equal(6, thin.vertexCount);
            Assert.Equal(12, thin.GetTriangles(0).Length);
            Near(new Vector3(-2, 0, 0), thin.vertices[0]);
            Near(new Vector3(2, 0, 10), thin.vertices[5]);

            var thick = Shapes.Strip(pts, 4f, 4f);
            // A thickness of 4 quadruples the counts, and the second set starts at index 6, 4
            // below the top.
            Assert.Equal(24, thick.vertexCount);
            Assert.Equal(48, thick.GetTriangles(0).Length);
            Near(new Vector3(-2, -4, 0), thick.vertices[6]);
        }

        [Fact]
        public void LinesAndDashesAreSpacedEvenly()
        {
            Play.Enter();
            var b = new Vector3(20, 0, 0);
            // Twenty units with a step of at most 6 split into 4 segments of 5, giving 5 points
            // that end exactly at b. Equal endpoints still give two points.
            var pts = (List<Vector3>)Call("Line", Vector3.zero, b, 6f);
            Assert.Equal(5, pts.Count);
            for (int k = 0; k < 5; k++) Near(new Vector3(5 * k, 0, 0), pts[k]);
            Assert.Equal(b, pts[4]);
            Assert.Equal(new[] { b, b }, (List<Vector3>)Call("Line", b, b, 6f));

            var parent = new GameObject("dash parent").transform;
            // Both length arguments are 3, so over 20 units the dashes sit at z 3, 9 and 15, and
            // none falls at 21, past the end.
            Call("Dashes", parent, Vector3.zero, new Vector3(0, 0, 20), null, 3f, 3f);
            var dashes = All(parent).Where(t => t.gameObject.name == "Dash").Select(t => t.localPosition.z).ToArray();
            Assert.Equal(new[] { 3f, 9f, 15f }, dashes);
            Object.Destroy(parent.gameObject);
        }
    }
}
