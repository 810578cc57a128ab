using System;
using System.Collections.Generic;
using Il2CppTMPro;
using MelonLoader;
using S1API.Map;
using S2_CM.FybCommon;
using UnityEngine;

namespace CopperMesaMod
{
    // The bus stop: a glass shelter with a route board, a bench and a
    // timetable, on level ground off the road, with the trees cleared around it.
    internal static class Stop
    {
        private const string MarkerId = "cm_bus_stop";
        private static UnityEngine.GameObject _root;
        private static UnityEngine.Material _post, _steel, _glass, _board, _copper, _bench, _slab;

        /// <summary>
        /// This only shows that a shelter root exists. It says nothing about whether the lamp,
        /// marker or clearing were made.
        /// </summary>
        public static bool Ready => _root != null;

        public static void Build()
        {
            // Clear any earlier stop first, so a rebuild never leaves a second shelter, map marker
            // or tree clearing behind.
            Reset();
            // The town plan first, so the stop can be placed like the rest of it.
            try { Town.LoadPlan(); }
            catch (System.Exception e) { CopperMesaCore.Log.Warning("Copper Mesa: the town plan couldn't be read (" + e.Message + ")."); }
            // Somewhere flat and level off the road. Try a few spots until one
            // fits; if none does, still put the stop at the first one rather
            // than nowhere.
            int chosen = -1; float y = 0f;
            Vector3 at = Spots[0];
            // The first spot that fits wins, and chosen >= 0 ends both loops. Each candidate is
            // tried at 0, 1.5 and 3 m back along its yaw.
            for (int i = 0; i < Spots.Length && chosen < 0; i++)
            {
                Vector3 back = Quaternion.Euler(0f, Yaws[i], 0f) * Vector3.back;
                for (int s = 0; s < 3 && chosen < 0; s++)
                {
                    Vector3 spot = Spots[i] + back * (1.5f * s);
                    if (Fits(spot, Yaws[i], out y, out var why)) { chosen = i; at = spot; }
                    else CopperMesaCore.Log.Msg("Copper Mesa: bus stop spot " + (i + 1) + "." + s + " skipped (" + why + ").");
                }
            }
            if (chosen < 0)
            {
                // No spot fitted, so fall back to spot 0, 1.5 m back. The height comes from the
                // ground there, or Fallback.y (4.1) if the ray hits nothing.
                chosen = 0;
                at = Spots[0] + Quaternion.Euler(0f, Yaws[0], 0f) * Vector3.back * 1.5f;
                if (!GroundAt(at, out y)) y = Fallback.y;
                CopperMesaCore.Log.Msg("Copper Mesa: the bus stop's spot wasn't perfectly clear; using the side of the turning circle anyway.");
            }

            // Try moving the spot sideways, starting furthest out and coming
            // in small steps, so the shelter sits well beside the road.
            var outward = Quaternion.Euler(0f, Yaws[chosen], 0f) * Vector3.right;
            // This tries pulls of 4, 2.75 and 1.5 m. Those steps are exact in float, so the 1.5 m
            // try does run. If none fits, the spot and its height stay as they were.
            for (float pull = 4f; pull >= 1.5f; pull -= 1.25f)
            {
                var test = at + outward * pull;
                if (Fits(test, Yaws[chosen], out var ty, out _)) { at = test; y = ty; break; }
            }
            var pos = new Vector3(at.x, y, at.z);
            float yaw = Yaws[chosen];
            var rot = Quaternion.Euler(0f, yaw, 0f);
            var fwd = rot * Vector3.forward;            // along the shelter
            var east = rot * Vector3.right;             // across it

            string standingOn = "?";
            // The ground probe here is only for the log line. If it fails, the log shows "?".
            try { GroundAt(pos, out _, out var gc); standingOn = Path(gc); } catch { }

            // One group for everything (shelter, lamp post, light).
            _root = new GameObject("CopperMesa_BusStop");
            _root.transform.position = pos;
            _root.transform.rotation = rot;

            BuildShelter(_root.transform);

            // A tall street-light pole beside the shelter so the driver can
            // see the stop from down the road.
            try
            {
                // The lamp has its own try, so a failure here still leaves the rider, sign and car
                // points set below.
                var pole = FortifyApi.Mat("cm_stop_lamppole", new Color(0.20f, 0.21f, 0.22f), 0.5f, 0.4f);
                var head = FortifyApi.Emissive("cm_stop_lamphead", new Color(1.0f, 0.92f, 0.75f),
                    new Color(1.0f, 0.85f, 0.55f) * 0.9f, 0.4f);
                var rootT = _root.transform;
                FortifyApi.Part(rootT, PrimitiveType.Cylinder, new Vector3(-3.4f, 2.4f, 1.2f),
                    new Vector3(0.14f, 2.4f, 0.14f), pole, collider: true);          // tall pole
                FortifyApi.Part(rootT, PrimitiveType.Cube, new Vector3(-2.85f, 4.75f, 1.2f),
                    new Vector3(1.2f, 0.08f, 0.08f), pole);                           // arm reaching over the road
                FortifyApi.Part(rootT, PrimitiveType.Cube, new Vector3(-2.3f, 4.65f, 1.2f),
                    new Vector3(0.38f, 0.12f, 0.26f), head);                          // lit head
                // a real light casting a pool onto the shelter
                var hl = new GameObject("cm_stop_light");
                hl.transform.SetParent(rootT, false);
                hl.transform.localPosition = new Vector3(-2.3f, 4.45f, 1.2f);
                var lt = hl.AddComponent<Light>();
                lt.type = LightType.Point;
                // The head is about 4.45 m up, so a 12 m range reaches the ground and the shelter.
                lt.range = 12f; lt.intensity = 1.6f;
                lt.color = new Color(1f, 0.88f, 0.7f);
                lt.shadows = LightShadows.None;
            }
            catch { }

            // Where people stand to catch it, the sign the driver looks for,
            // and a point to drive to to wait.
            Sign = pos + east * 2.6f + fwd * 0.9f + Vector3.up * 1.2f;
            // A couple of metres in front of the shelter.
            Arrive = pos + fwd * 2.4f + Vector3.up * 0.1f;
            Face = pos + fwd * 20f; // the direction the road runs
            NpcGate = pos + fwd * 1.6f - east * 2.6f; // the doorway a rider walks up the path to
            CarSpot = pos + fwd * 9f + Vector3.up * 0.3f;
            // The car faces across the shelter, towards its left side (-east).
            CarRotation = Quaternion.LookRotation(-east, Vector3.up);

            // The whole area around the stop stays clear of trees.
            try { FortifyApi.AddTreeClearing(MarkerId, pos, 5.0f); } catch { }

            try
            {
                new MapPOIBuilder(MarkerId).WithLabel("Bus to Copper Mesa").WithPosition(pos).Build();
            }
            catch (System.Exception e) { CopperMesaCore.Log.Msg("Copper Mesa: no map marker for the bus stop (" + e.Message + ")."); }
            CopperMesaCore.Log.Msg("Copper Mesa: the bus stop is at " + Place.Fmt(pos) + " (spot " + (chosen + 1) + ", standing on " + standingOn + ").");
        }

        public static void Reset()
        {
            if (_root != null) { try { UnityEngine.Object.Destroy(_root); } catch { } }
            _root = null;
            // Failures are ignored so Reset also works when nothing was ever added.
            try { MapPOIManager.Remove(MarkerId); } catch { }
            try { FortifyApi.RemoveTreeClearing(MarkerId); } catch { }
        }

        // Find the ground under a spot.
        private static bool GroundAt(Vector3 p, out float y)
            => GroundAt(p, out y, out _);

        private static bool GroundAt(Vector3 p, out float y, out Collider col)
        {
            y = 0f; col = null;
            // The ray starts at a height of 40 and runs 80 m down, so it only finds surfaces
            // between 40 and -40. It takes the first non-trigger collider on any layer, which may
            // be a roof rather than the ground.
            if (!Physics.Raycast(new Vector3(p.x, 40f, p.z), Vector3.down, out var hit, 80f, ~0, QueryTriggerInteraction.Ignore))
                return false;
            y = hit.point.y;
            col = hit.collider;
            return true;
        }

        // Is a surface a road? Roads, intersections and tracks - never verges.
        private static bool IsRoad(Collider c)
        {
            if (c == null) return false;
            for (var t = c.transform; t != null; t = t.parent)
            {
                string n = (t.name ?? "").ToLowerInvariant();
                if (n.Contains("road") || n.Contains("intersection") || n.Contains("street")
                    || n.Contains("gravel") || n.Contains("dirt") || n.Contains("track")
                    || n.Contains("path") || n.Contains("driveway") || n.Contains("asphalt")) return true;
                // Stop at the level's root so names further up never count as road.
                if (n == "hyland point" || n == "map") break; // past the level, stop
            }
            return false;
        }

        // Is it some kind of ambient/sound zone (not something solid)?
        private static bool IsSoundZone(Collider c)
        {
            // No null check here, because Fits only passes colliders returned by OverlapBox that
            // it has already checked.
            for (var t = c.transform; t != null; t = t.parent)
            {
                string n = (t.name ?? "").ToLowerInvariant();
                if (n.Contains("sound") || n.Contains("audio") || n.Contains("ambien")) return true;
            }
            return false;
        }

        // A short "where am I" path for logging - the object under a spot and
        // up to three parents, so the chosen spot says what it landed on.
        private static string Path(Collider c)
        {
            // A missing collider logs as "nothing". Otherwise the name has up to three parents in
            // front, as in "A/B/C/col".
            if (c == null) return "nothing";
            string name = c.name ?? "?";
            var t = c.transform.parent;
            for (int depth = 0; depth < 3 && t != null; depth++, t = t.parent)
                name = t.name + "/" + name;
            return name;
        }

        // Would the whole shelter, stood at this spot and yaw, sit on level
        // ground off the road with nothing solid and fixed in its way?
        private static bool Fits(Vector3 at, float yaw, out float y, out string why)
        {
            y = 0f; why = "";
            if (!GroundAt(at, out y, out var centreCol)) { why = "no ground"; return false; }
            // Ground outside -6 to 20 is taken as a wrong hit, not a place to build.
            if (y < -6f || y > 20f) { why = "too low or high"; return false; }
            if (IsRoad(centreCol)) { why = "on " + Path(centreCol); return false; }

            var rot = Quaternion.Euler(0f, yaw, 0f);
            // These are the four corners of a 5.2 x 4 m footprint (z from -1.6 to 2.4) plus the
            // back and front middles. Each must be ground within 0.8 m of the centre height and
            // not road.
            foreach (var (ex, ez) in new[] { (-2.6f, -1.6f), (2.6f, -1.6f), (-2.6f, 2.4f), (2.6f, 2.4f), (0f, -1.6f), (0f, 1.2f) })
            {
                if (!GroundAt(at + rot * new Vector3(ex, 0f, ez), out var gy, out var gc) || Mathf.Abs(gy - y) > 0.8f)
                { why = "not level"; return false; }
                if (IsRoad(gc)) { why = "a corner on " + Path(gc); return false; }
            }

            // Anything solid and fixed standing in the footprint blocks this
            // spot. Trees, bushes, grass, terrain, sound zones and loose bits
            // with a rigidbody don't.
            var half = new Vector3(2.8f, 1.1f, 2.2f); // half-size of the clearance box
            // The box is 5.6 x 2.2 x 4.4 m, from 0.3 to 2.5 m above the ground, and shifted 0.4 m
            // forward. Bumps lower than 0.3 m don't block it.
            var center = new Vector3(at.x, y + 1.4f, at.z) + rot * new Vector3(0f, 0f, 0.4f);
            foreach (var col in Physics.OverlapBox(center, half, rot, ~0, QueryTriggerInteraction.Ignore))
            {
                // Anything with a rigidbody is treated as loose and never blocks.
                if (col == null || col.attachedRigidbody != null) continue;
                string n = (col.gameObject.name ?? "").ToLowerInvariant();
                if (n.Contains("terrain") || n.Contains("ground") || n.StartsWith("tree")
                    || n.Contains("bush") || n.Contains("grass") || IsSoundZone(col)) continue;
                // Terrain colliders may have other names, so the Il2Cpp type is checked as well.
                // If the lookup fails, the collider is treated as solid.
                try { if (col.GetIl2CppType().Name == "TerrainCollider") continue; } catch { }
                why = "blocked by " + Path(col);
                return false;
            }
            return true;
        }

        // ---- shelter materials ----
        private static void Mats()
        {
            _post = Shapes.M("stop_post", new Color(0.18f, 0.19f, 0.2f), 0.4f, 0.6f);
            _steel = Shapes.M("stop_steel", new Color(0.55f, 0.57f, 0.6f), 0.5f, 0.7f);
            _glass = Shapes.M("stop_glass", new Color(0.55f, 0.68f, 0.72f), 0.9f, 0.1f);
            _board = Shapes.M("stop_board", new Color(0.1f, 0.24f, 0.32f), 0.35f, 0f);
            _copper = Shapes.M("stop_copper", new Color(0.78f, 0.42f, 0.2f), 0.55f, 0.75f);
            _bench = Shapes.M("stop_bench", new Color(0.50f, 0.32f, 0.18f), 0.3f, 0f);
            _slab = Shapes.M("stop_slab", new Color(0.62f, 0.61f, 0.58f), 0.12f, 0f);
        }

        // A modern glass shelter with a roof and seating, a route board on an
        // outrigger post and a printed timetable panel.
        internal static void BuildShelter(Transform t)
        {
            // All materials are made together, so checking _post stands for the whole set.
            if (_post == null) Mats();

            // A ready-made model if the town has one, else the primitive shelter.
            if (Town.TryModel("cm_busstop", t, out var model))
            {
                Town.AddColliders("cm_busstop", model.transform);
                return;
            }

            // Concrete slab
            Shapes.Box(t, new Vector3(0f, 0.08f, 0.3f), new Vector3(5.2f, 0.16f, 3.2f), _slab, collider: true, name: "Slab");
            // A post at each corner and a glazed side panel at each end
            foreach (float x in new[] { -2.3f, 2.3f })
            {
                Shapes.Box(t, new Vector3(x, 1.35f, -0.9f), new Vector3(0.12f, 2.5f, 0.12f), _post, name: "Post");
                Shapes.Box(t, new Vector3(x, 1.35f, 0.9f), new Vector3(0.12f, 2.5f, 0.12f), _post, name: "Post");
                Shapes.Box(t, new Vector3(x, 1.35f, 0f), new Vector3(0.05f, 2.2f, 1.7f), _glass, collider: true, name: "SidePanel");
            }
            // Back glazed panel
            Shapes.Box(t, new Vector3(0f, 1.35f, -0.95f), new Vector3(4.5f, 2.3f, 0.06f), _glass, collider: true, name: "BackPanel");
            // Canted canopy roof with the brand bar along the front edge
            Shapes.Box(t, new Vector3(0f, 2.68f, 0f), new Vector3(5f, 0.12f, 2.6f), _steel, collider: true, name: "Roof").transform.localRotation = Quaternion.Euler(-4f, 0f, 0f);
            Shapes.Box(t, new Vector3(0f, 2.62f, 1.28f), new Vector3(5f, 0.22f, 0.08f), _copper, name: "Trim");
            // A bench with a backrest
            Shapes.Box(t, new Vector3(0f, 0.48f, -0.55f), new Vector3(3.2f, 0.07f, 0.45f), _bench, collider: true, name: "Seat");
            Shapes.Box(t, new Vector3(0f, 0.85f, -0.8f), new Vector3(3.2f, 0.4f, 0.05f), _bench, name: "Back");
            foreach (float x in new[] { -1.4f, 1.4f })
                Shapes.Box(t, new Vector3(x, 0.24f, -0.55f), new Vector3(0.07f, 0.48f, 0.4f), _post, name: "Leg");

            // Route board on an outrigger post, readable from the road.
            var sp = new Vector3(2.6f, 0f, 0.9f);
            Shapes.Cyl(t, sp + new Vector3(0f, 1.5f, 0f), 0.05f, 3.0f, _post, collider: true, name: "SignPole");
            Shapes.Box(t, sp + new Vector3(0f, 2.55f, 0f), new Vector3(0.06f, 0.75f, 1.1f), _board, name: "SignBoard");
            Shapes.Box(t, sp + new Vector3(0f, 2.90f, 0f), new Vector3(0.07f, 0.14f, 1.12f), _copper, name: "SignBand");
            // The board is 6 cm thick. The two labels sit 4.5 cm either side of its centre and
            // face opposite ways, so the board reads from both sides.
            Label(t, "COPPER MESA\n<size=60%>EXPRESS</size>", sp + new Vector3(0.045f, 2.52f, 0f), Quaternion.Euler(0f, 90f, 0f), new Vector2(1.0f, 0.62f));
            Label(t, "COPPER MESA\n<size=60%>EXPRESS</size>", sp + new Vector3(-0.045f, 2.52f, 0f), Quaternion.Euler(0f, -90f, 0f), new Vector2(1.0f, 0.62f));

            // Printed timetable panel in the shelter.
            Shapes.Box(t, new Vector3(-1.4f, 1.6f, -0.9f), new Vector3(1.1f, 0.8f, 0.04f), _board, name: "Timetable");
            // The panel's front face is at z -0.88, and the text sits 5 mm in front of it so it
            // isn't hidden inside.
            Label(t, "COPPER MESA\n<size=55%>BUSES ALL DAY AND NIGHT\nOUT PAST THE HILLS</size>", new Vector3(-1.4f, 1.6f, -0.875f), Quaternion.identity, new Vector2(1.0f, 0.7f));
        }

        internal static void Label(Transform parent, string text, Vector3 local, Quaternion localRot, Vector2 size)
        {
            try
            {
                var go = new GameObject("Text"); go.transform.SetParent(parent, false);
                go.transform.localPosition = local;
                go.transform.localRotation = localRot * Quaternion.Euler(0f, 180f, 0f); // text faces the other way by default
                var tmp = go.AddComponent<TextMeshPro>();
                // Auto sizing fits the text to the rect set below, anywhere from 0.2 to 30 pt.
                tmp.text = text; tmp.enableAutoSizing = true; tmp.fontSizeMin = 0.2f; tmp.fontSizeMax = 30f;
                tmp.alignment = TextAlignmentOptions.Center; tmp.color = new Color(1f, 0.96f, 0.88f);
                tmp.fontStyle = FontStyles.Bold; tmp.textWrappingMode = TextWrappingModes.NoWrap;
                tmp.rectTransform.sizeDelta = size;
            }
            catch (System.Exception e) { CopperMesaCore.Log.Msg("Copper Mesa: sign text skipped (" + e.Message + ")."); }
        }

        // Candidate spots beside the turning circle, tried in order; each
        // shelter axis runs along its yaw.
        private static readonly Vector3[] Spots =
        {
            new(153.5f, 0f, -112.5f),
            new(153.5f, 0f, -96.5f),
            new(158f, 0f, -97f),
            new(156f, 0f, -104.5f),
        };
        /// <summary>
        /// Yaws is matched to Spots by index and read as Yaws[i] for every i below Spots.Length, so
        /// both arrays must always have the same length.
        /// </summary>
        private static readonly float[] Yaws = { 0f, 180f, -150f, -90f };
        /// <summary>
        /// These defaults hold until Build runs, and they stay in use if Build never does. Face
        /// starts 10 m along -x from Fallback.
        /// </summary>
        private static readonly Vector3 Fallback = new(152.5f, 4.1f, -104.5f);
        public static Vector3 Sign = Fallback;
        public static Vector3 Arrive = Fallback;
        public static Vector3 Face = Fallback + Vector3.left * 10f;
        public static Vector3 NpcGate = Fallback;
        public static Vector3 CarSpot = new(140f, 4.4f, -104.5f);
        public static Quaternion CarRotation = Quaternion.Euler(0f, -90f, 0f);
    }
}
