/*
 * Builds scene geometry for the area. Shapes makes materials through FortifyApi, empty and
 * mesh-bearing GameObjects, primitive parts, and two generated meshes: a strip that follows a path
 * and a gable roof. Both meshes pass through Make, which copies managed lists into Il2Cpp lists
 * before filling a Unity Mesh. Shell keeps one static root that holds a floor box collider and
 * four invisible wall colliders, placed from Place.Origin and Place.WallHalf. Build calls Reset
 * first, so rebuilding replaces the previous root instead of adding a second one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CopperMesaMod
{
    /// <summary>
    /// Geometry helpers: materials, empty parents, primitive parts and generated meshes.
    /// Materials come from the shared FortifyApi (S2_CM.FybCommon.FortifyApi.Mat).
    /// </summary>
    internal static class Shapes
    {
        // ---------- materials -----------------------------------------------------------

        public static Material M(string key, Color c, float smooth = 0.25f, float metal = 0f)
            => S2_CM.FybCommon.FortifyApi.Mat("cm_" + key, c, metal, smooth);

        // ---------- empty parents --------------------------------------------------------

        public static GameObject Obj(Transform parent, string name)
        {
            var g = new GameObject(name);
            // Passing false for worldPositionStays places the new object at its parent's origin
            // with identity local rotation and scale.
            g.transform.SetParent(parent, false);
            return g;
        }

        /// <summary>
        /// The collider reuses the render mesh, and mats is indexed by submesh, so its order must
        /// match the triangle lists given to Make.
        /// </summary>
        public static GameObject MeshObj(Transform parent, string name, Mesh mesh, Material[] mats, bool collide)
        {
            var g = Obj(parent, name);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterials = mats;
            if (collide) g.AddComponent<MeshCollider>().sharedMesh = mesh;
            return g;
        }

        // ---------- arbitrary meshes -----------------------------------------------------

        public static Mesh Make(List<Vector3> v, List<Vector2> uv, params List<int>[] subs)
        {
            var m = new Mesh();
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices before any data is set.
            if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(ToIl(v));
            // UV channel 0 is filled only when there is exactly one UV per vertex; otherwise, as
            // in GableRoof, which passes null, the mesh has no UVs.
            if (uv != null && uv.Count == v.Count) m.SetUVs(0, ToIl2(uv));
            // Each triangle list becomes one submesh in argument order, so submesh i is drawn with
            // material i.
            m.subMeshCount = subs.Length;
            for (int i = 0; i < subs.Length; i++) m.SetTriangles(ToIlInt(subs[i]), i);
            // Normals are averaged over shared vertices, so callers that want hard edges emit
            // separate vertices per face, as Strip and GableRoof do.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The Mesh setters in this runtime take Il2CppSystem lists, so each managed list is copied
        /// element by element at its original size.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<Vector3> ToIl(List<Vector3> l)
        {
            var o = new Il2CppSystem.Collections.Generic.List<Vector3>(l.Count);
            foreach (var p in l) o.Add(p);
            return o;
        }

        private static Il2CppSystem.Collections.Generic.List<Vector2> ToIl2(List<Vector2> l)
        {
            var o = new Il2CppSystem.Collections.Generic.List<Vector2>(l.Count);
            foreach (var p in l) o.Add(p);
            return o;
        }

        private static Il2CppSystem.Collections.Generic.List<int> ToIlInt(List<int> l)
        {
            var o = new Il2CppSystem.Collections.Generic.List<int>(l.Count);
            foreach (var i in l) o.Add(i);
            return o;
        }

        // ---------- primitives -----------------------------------------------------------

        public static GameObject Box(Transform parent, Vector3 pos, Vector3 size, Material m, float yaw = 0f, bool collider = false, string name = "box")
            => S2_CM.FybCommon.FortifyApi.Part(parent, PrimitiveType.Cube, pos, size, m, new Vector3(0f, yaw, 0f), collider, name);

        /// <summary>
        /// Unity's built-in cylinder is 1 unit across and 2 units tall, hence radius*2 and
        /// height*0.5; radius 0.5 and height 4 give size (1, 2, 1).
        /// </summary>
        public static GameObject Cyl(Transform parent, Vector3 pos, float radius, float height, Material m, bool collider = false, string name = "cyl")
            => S2_CM.FybCommon.FortifyApi.Part(parent, PrimitiveType.Cylinder, pos, new Vector3(radius * 2f, height * 0.5f, radius * 2f), m, null, collider, name);

        public static GameObject Ball(Transform parent, Vector3 pos, Vector3 size, Material m, string name = "ball")
            => S2_CM.FybCommon.FortifyApi.Part(parent, PrimitiveType.Sphere, pos, size, m, null, false, name);

        /// <summary>
        /// A strip/ribbon that follows a path, laid flat across its width, with an optional
        /// thickness that adds two side edges and a bottom face below it.
        /// </summary>
        public static Mesh Strip(IList<Vector3> pts, float width, float thick, bool closed = false, float uvScale = 0.25f)
        {
            int n = pts.Count;
            // An open path of n points has n-1 segments; a closed one adds a segment from the last
            // point back to the first. An open strip with fewer than two points gets vertices but
            // no triangles.
            int segs = closed ? n : n - 1;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();

            // per-point tangent and the point on each side
            var tl = new Vector3[n]; var tr = new Vector3[n]; var runs = new float[n];
            float run = 0f;
            for (int i = 0; i < n; i++)
            {
                // The tangent is taken from the two neighbours. At the ends of an open path the
                // index clamps to the point itself, giving a one-sided difference; at i=0 the
                // tangent is pts[1]-pts[0].
                int a = closed ? (i - 1 + n) % n : Mathf.Max(0, i - 1);
                int b = closed ? (i + 1) % n : Mathf.Min(n - 1, i + 1);
                // Height is dropped so the strip stays level across its width on slopes. Duplicate
                // or vertically stacked points give a near-zero tangent and fall back to forward.
                var tg = pts[b] - pts[a]; tg.y = 0f;
                if (tg.sqrMagnitude < 1e-6f) tg = Vector3.forward;
                tg.Normalize();
                // This rotates the tangent 90 degrees in the XZ plane: a tangent of (0,0,1) gives
                // side (1,0,0)*width/2, so tl lies at -x and tr at +x.
                var side = new Vector3(tg.z, 0f, -tg.x) * (width * 0.5f);
                // run is the cumulative 3D distance along the path and becomes the V coordinate,
                // so texture repeats follow true length, including climbs.
                if (i > 0) run += Vector3.Distance(pts[i - 1], pts[i]);
                tl[i] = pts[i] - side; tr[i] = pts[i] + side; runs[i] = run;
            }

            Vector3 down = Vector3.down * thick;
            // Each call appends its own n vertex pairs and one quad per segment, so faces share no
            // vertices and keep hard edges after normal recalculation.
            void Deck(System.Func<int, Vector3> a, System.Func<int, Vector3> b, bool flip)
            {
                int b0 = v.Count;
                for (int i = 0; i < n; i++)
                {
                    v.Add(a(i)); v.Add(b(i));
                    // U spans 0 to width*uvScale; a width of 4 with the default 0.25 gives U from
                    // 0 to 1.
                    uv.Add(new Vector2(0f, runs[i] * uvScale));
                    uv.Add(new Vector2(width * uvScale, runs[i] * uvScale));
                }
                for (int s = 0; s < segs; s++)
                {
                    // For a closed strip the modulo joins the last pair back to the first; for an
                    // open strip s+1 is always below n, so it has no effect.
                    int p = b0 + s * 2, q = b0 + ((s + 1) % n) * 2;
                    if (!flip) { tri.Add(p); tri.Add(q); tri.Add(p + 1); tri.Add(p + 1); tri.Add(q); tri.Add(q + 1); }
                    else { tri.Add(p); tri.Add(p + 1); tri.Add(q); tri.Add(p + 1); tri.Add(q + 1); tri.Add(q); }
                }
            }

            Deck(i => tl[i], i => tr[i], false);                                   // top
            // The sides and the bottom are built only for a real thickness, with the bottom wound
            // in reverse by flip so it faces downward.
            if (thick > 0.001f)
            {
                Deck(i => tl[i] + down, i => tl[i], false);                        // left edge
                Deck(i => tr[i], i => tr[i] + down, false);                        // right edge
                Deck(i => tl[i] + down, i => tr[i] + down, true);                  // bottom
            }
            // All faces of the strip end up in a single submesh.
            return Make(v, uv, tri);
        }

        /// <summary>
        /// A gable roof: the two slopes (both sides of each) and the two end triangles.
        /// </summary>
        public static Mesh GableRoof(float w, float d, float rise, float over)
        {
            // rectangle w x d at y=0, ridge at y=rise running along the length axis, both
            // slopes overhang by `over` beyond the walls on every side.
            float hw = w * 0.5f + over, hd = d * 0.5f + over;
            var v = new List<Vector3>();
            void Quad(Vector3 a, Vector3 p, Vector3 q, Vector3 r, List<int> t)
            { int b = v.Count; v.Add(a); v.Add(p); v.Add(q); v.Add(r); t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3); }
            var slopes = new List<int>(); var ends = new List<int>();
            // The ridge runs along z at x=0 from -hd to hd, so it spans the overhang at both ends.
            var ridge = new Vector3(0f, rise, -hd); var ridge2 = new Vector3(0f, rise, hd);
            var bl = new Vector3(-hw, 0f, -hd); var bl2 = new Vector3(-hw, 0f, hd);
            var br = new Vector3(hw, 0f, -hd); var br2 = new Vector3(hw, 0f, hd);
            // Each slope is emitted twice with opposite winding, so it is visible from above and
            // below under single-sided shading.
            Quad(bl, ridge, ridge2, bl2, slopes);     // left slope
            Quad(br2, ridge2, ridge, br, slopes);     // right slope
            Quad(bl2, ridge2, ridge, bl, slopes);     // left slope, other side
            Quad(br, ridge, ridge2, br2, slopes);     // right slope, other side
            // end gables are single triangles
            int eb = v.Count;
            v.Add(new Vector3(-w * 0.5f, 0f, -d * 0.5f));
            // The apex is scaled by (w/2)/hw so the end triangle, which spans only the wall width,
            // keeps the roof pitch. With w=8, over=1 and rise=5, hw is 5 and the apex is 4: both
            // pitches are 1:1.
            v.Add(new Vector3(0f, rise * (w * 0.5f) / hw, -d * 0.5f));
            v.Add(new Vector3(w * 0.5f, 0f, -d * 0.5f));
            ends.Add(eb); ends.Add(eb + 1); ends.Add(eb + 2);
            eb = v.Count;
            v.Add(new Vector3(w * 0.5f, 0f, d * 0.5f));
            v.Add(new Vector3(0f, rise * (w * 0.5f) / hw, d * 0.5f));
            v.Add(new Vector3(-w * 0.5f, 0f, d * 0.5f));
            ends.Add(eb); ends.Add(eb + 1); ends.Add(eb + 2);
            // Slopes become submesh 0 and the gable ends submesh 1, so the caller can give them
            // different materials; there are no UVs.
            return Make(v, null, slopes, ends);
        }
    }

    /// <summary>
    /// The ground under the area: one large floor collider with invisible walls around it,
    /// rebuilt from scratch on every Build.
    /// </summary>
    internal static class Shell
    {
        /// <summary>
        /// Owns every ground collider, so destroying it removes the whole ground at once.
        /// </summary>
        private static GameObject _root;

        /// <summary>
        /// Turns false as soon as Reset runs, even though Unity destroys the object only later in
        /// the frame.
        /// </summary>
        public static bool Ready => _root != null;

        public static void Build()
        {
            Reset();
            _root = new GameObject("CopperMesa_Ground");
            _root.transform.position = Place.Origin;

            // The floor is centred at y=-1 with a height of 2, so its top surface is at local y=0.
            Box("Floor", new Vector3(0f, -1f, 0f), new Vector3(1680f, 2f, 1680f));

            // invisible walls around the whole area, tall enough that a player on high
            // ground still stops at the edge.
            float h = 60f, t = 4f, len = Place.WallHalf * 2f + t * 2f;
            // The centre at h/2-1 puts the wall base at y=-1, level with the floor bottom, and its
            // top at y=59. The inner face sits exactly at WallHalf.
            Box("WallN", new Vector3(0f, h * 0.5f - 1f, Place.WallHalf + t * 0.5f), new Vector3(len, h, t));
            Box("WallS", new Vector3(0f, h * 0.5f - 1f, -Place.WallHalf - t * 0.5f), new Vector3(len, h, t));
            Box("WallE", new Vector3(Place.WallHalf + t * 0.5f, h * 0.5f - 1f, 0f), new Vector3(t, h, len));
            Box("WallW", new Vector3(-Place.WallHalf - t * 0.5f, h * 0.5f - 1f, 0f), new Vector3(t, h, len));

            CopperMesaCore.Log.Msg($"Copper Mesa: the ground out at {Place.Fmt(Place.Origin)} is ready (nothing else is built until someone rides out).");
        }

        /// <summary>
        /// Adds only a BoxCollider and no renderer, which is what keeps the walls invisible. _root
        /// must already be set, as it is in Build.
        /// </summary>
        private static void Box(string name, Vector3 local, Vector3 size)
        {
            var o = new GameObject(name);
            o.transform.SetParent(_root.transform, false);
            o.transform.localPosition = local;
            o.AddComponent<BoxCollider>().size = size;
        }

        public static void Reset()
        {
            // Any exception from Destroy is swallowed, and the reference is cleared either way so
            // the next Build starts fresh.
            if (_root != null) { try { UnityEngine.Object.Destroy(_root); } catch { } }
            _root = null;
        }
    }
}
