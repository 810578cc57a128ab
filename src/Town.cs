/*
 * Builds a desert town from an embedded JSON plan. LoadPlan reads roads, lots and optional
 * per-model collider boxes once into static lists. Build runs as a coroutine: it lays the ground,
 * then roads and crossroads, then each lot by kind, merges static scenery into one mesh per
 * material, and lastly scans the merged result for glowing materials. The finished root stays
 * inactive until SetActive(true), which also widens the camera's far clip. Update then polls the
 * game clock every two seconds and swaps the day or night materials and toggles every light made
 * by AddLight, while Discard tears the build down for the next level.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using S2_CM.FybCommon;
using S2_CM.WoodKit;
using S1API.GameTime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CopperMesaMod;

/// <summary>
/// The town: read from the embedded layout plan and built behind the game's
/// loading screen, spread over frames. Once built, its lamps and window glow
/// follow the game's clock, switching on at night and off by day.
/// </summary>
internal static class Town
{
    /// <summary>
    /// Lots and Roads are filled once by LoadPlan and are not cleared by Discard, so later builds
    /// reuse the same plan.
    /// </summary>
    public static readonly List<Lot> Lots = new();
    public static readonly List<Road> Roads = new();
    /// <summary>
    /// Glows holds one entry per renderer that has a night material set; it is rebuilt on every
    /// Build and emptied by Discard.
    /// </summary>
    private static readonly List<Glow> Glows = new();
    /// <summary>
    /// Lights holds every light made through AddLight; Update enables or disables all of them
    /// together.
    /// </summary>
    private static readonly List<Light> Lights = new();
    /// <summary>
    /// Mats seeds it with the lamp lens and NightOf adds to it; Discard does not clear it, so night
    /// materials survive into later builds.
    /// </summary>
    private static readonly Dictionary<string, Material> NightMats = new();   // night material by name ending
    /// <summary>Loaded model templates, by name.</summary>
    private static readonly Dictionary<string, GameObject> Templates = new();
    /// <summary>Models the plan names but the package lacks (they become placeholders).</summary>
    private static readonly HashSet<string> Missing = new();
    private static GameObject _root;                   // made on the main thread
    /// <summary>
    /// Build sets it at fixed milestones, and the lot loop moves it from 0.14 to 0.92.
    /// </summary>
    public static float Progress;                      // 0..1, how far the build has come

    /// <summary>
    /// Set only at the very end of Build and cleared by Discard, so a half-finished root never
    /// counts as Built.
    /// </summary>
    private static bool _done;                         // the whole place, after its loading screen
    /// <summary>
    /// The night state last applied to the materials and lights.
    /// </summary>
    private static bool _night;
    /// <summary>
    /// While this is false, the next Update applies the clock's state even if it matches _night.
    /// </summary>
    private static bool _nightKnown;
    /// <summary>
    /// An unscaled time; setting it to zero makes the next Update read the clock at once.
    /// </summary>
    private static float _checkAt;                     // the reading every two seconds is plenty
    /// <summary>
    /// Mats recreates these at every Build, before any geometry uses them.
    /// </summary>
    private static Material _asphalt, _walk, _boards, _curb, _yellow, _white, _adobe,
        _rock, _scrub, _cactus, _mesa, _metal, _lens, _lensOn;

    /// <summary>Made on the main thread.</summary>
    internal static GameObject Root => _root;

    /// <summary>The whole place exists - built behind the loading screen.</summary>
    public static bool Built => _root != null && _done;
    /// <summary>The place is built and switched on.</summary>
    public static bool Active => _root != null && _done && _root.activeSelf;

    // ----- the plan and its models ---------------------------------------

    /// <summary>
    /// Reads the plan once: the roads, the lots with their footprints, and the
    /// per-model collider boxes if the package carries them.
    /// </summary>
    public static void LoadPlan()
    {
        // Lots serves as the "already read" flag, so a second call does nothing and the lists
        // never get duplicates.
        if (Lots.Count > 0)
            return;
        // layout.json has a "roads" array and an "items" array; a missing required property makes
        // GetProperty throw, and the whole call fails.
        using var doc = JsonDocument.Parse(Embedded("layout.json") !);
        foreach (var r in doc.RootElement.GetProperty("roads").EnumerateArray())
        {
            // The "walk" triple is read as [from, to, width]: the sidewalk runs from WalkFrom to
            // WalkTo along the road axis and is WalkWidth wide.
            var w = r.GetProperty("walk");
            Roads.Add(new Road
            {
                Name = r.GetProperty("name").GetString()!,
                From = new Vector2(r.GetProperty("from")[0].GetSingle(), r.GetProperty("from")[1].GetSingle()),
                To = new Vector2(r.GetProperty("to")[0].GetSingle(), r.GetProperty("to")[1].GetSingle()),
                Width = r.GetProperty("w").GetSingle(),
                WalkFrom = w[0].GetSingle(), WalkTo = w[1].GetSingle(), WalkWidth = w[2].GetSingle()
            });
        }

        // Each item becomes one Lot, and Build later chooses how to place it from its "kind".
        foreach (var e in doc.RootElement.GetProperty("items").EnumerateArray())
        {
            var lot = new Lot
            {
                Model = e.GetProperty("m").GetString()!,
                Kind = e.GetProperty("kind").GetString()!,
                X = e.GetProperty("x").GetSingle(),
                Z = e.GetProperty("z").GetSingle(),
                Yaw = e.GetProperty("yaw").GetSingle()
            };
            // "s", "name" and "yard" are optional, so lots without them keep the Lot's own
            // defaults.
            if (e.TryGetProperty("s", out var s)) { lot.Scale = s.GetSingle(); }
            if (e.TryGetProperty("name", out var n)) { lot.Name = n.GetString(); }
            if (e.TryGetProperty("yard", out var y)) { lot.Yard = y.GetSingle(); }
            // Plan footprints are lot-local: [lxc,lzc,lsx,lsz,lh].
            if (e.TryGetProperty("fp", out var fp))
                foreach (var b in fp.EnumerateArray())
                    lot.Footprints.Add(new[]{b[0].GetSingle(),b[1].GetSingle(),b[2].GetSingle(),
                        b[3].GetSingle(), b[4].GetSingle()});
            // Lots keep plan order, and Build places them in that order.
            Lots.Add(lot);
        }
        // Per-model collider boxes, if the package has them.
        try
        {
            // models.json is optional, so a null result returns early and leaves _cols null, which
            // makes AddColliders report that no model has colliders.
            var cb = Embedded("models.json");
            if (cb == null) { return; }
            // The dictionary is assigned before parsing, so if parsing fails partway, the entries
            // read so far stay in use.
            _cols = new();
            using var mdoc = JsonDocument.Parse(cb);
            // Each top-level property name is a model name; a model with no "cols" array still
            // gets an entry with an empty list.
            foreach (var m in mdoc.RootElement.EnumerateObject())
            {
                var list = new List<float[]>();
                if (m.Value.TryGetProperty("cols", out var cols))
                    foreach (var c in cols.EnumerateArray())
                    {
                        // Each box is [centre x, centre y, centre z, size x, size y, size z] in
                        // the model's own space, as AddColliders applies it.
                        var b = new float[6];
                        for (int i = 0; i < 6; i++) { b[i] = c[i].GetSingle(); }
                        list.Add(b);
                    }
                // A repeated model name keeps only its last entry.
                _cols[m.Name] = list;
            }
        }
        catch (Exception ex)
        {
            // Any failure here is only logged, so roads and lots are still usable without model
            // colliders.
            CopperMesaCore.Log.Msg($"Copper Mesa: model collision list skipped ({ex.Message}).");
        }
    }

    /// <summary>
    /// Model name to baked collider boxes; null when the package has no models.json.
    /// </summary>
    private static Dictionary<string, List<float[]>> _cols;

    /// <summary>
    /// Copies a resource under the "CopperMesaMod.models." prefix into a byte array; it returns
    /// null when Open gives no stream.
    /// </summary>
    private static byte[] Embedded(string file)
    {
        // Both streams are disposed on return, so the caller owns only the returned array.
        using var st = Schedule2.Res.Open("CopperMesaMod.models." + file);
        if (st == null) { return null; }
        using var ms = new System.IO.MemoryStream();
        st.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Instantiates a named model under parent, loading and caching its template on first use;
    /// false means the caller must build a placeholder.
    /// </summary>
    public static bool TryModel(string name, Transform parent, out GameObject go)
    {
        go = null;
        // Names that once failed to load are remembered in Missing, so each missing .glb is looked
        // up only once per session.
        if (Missing.Contains(name)) { return false; }
        // The == null test also catches a cached template that Unity has destroyed, so that
        // template is loaded again.
        if (!Templates.TryGetValue(name, out var template) || template == null)
        {
            // Only FileNotFoundException marks a model missing; any other loader error propagates
            // to the caller, and Build's per-lot catch skips that lot.
            try { template = GltfLoader.LoadEmbedded(name + ".glb", Models.Root); }
            catch (System.IO.FileNotFoundException) { Missing.Add(name); return false; }
            Templates[name] = template;
        }
        // worldPositionStays false keeps the template's local pose relative to parent; callers
        // then set the position and rotation from the lot.
        go = GameObject.Instantiate(template, parent, false);
        // Renaming drops Unity's "(Clone)" suffix, so the instance carries the plain model name.
        go.name = name;
        return true;
    }

    /// <summary>Adds the baked collider boxes for this model, in its own space.
    /// False if the model has none, so the caller falls back to the plan footprints.</summary>
    public static bool AddColliders(string name, Transform t)
    {
        // False when there is no collider table, no entry for the model, or an empty list; PlaceLot
        // then falls back to footprints for solid lots.
        if (_cols == null || !_cols.TryGetValue(name, out var list) || list.Count == 0) { return false; }
        foreach (var b in list)
        {
            // One BoxCollider per listed box, all on the model's root object, so they follow its
            // transform and scale.
            var col = t.gameObject.AddComponent<BoxCollider>();
            col.center = new Vector3(b[0], b[1], b[2]);
            col.size = new Vector3(b[3], b[4], b[5]);
        }
        return true;
    }

    /// <summary>
    /// The whole place, built behind the game's loading screen as a coroutine
    /// spread over frames. <see cref="Progress"/> reports how far along it is;
    /// when it ends, the town is there, still switched off.</summary>
    public static System.Collections.IEnumerator Build()
    {
        // A finished town is kept; the loading screen sees Progress 1 at once and nothing is
        // rebuilt.
        if (Built) { Progress = 1f; yield break; }
        // Discard also clears Homes, Hangouts, Plots and Ground, so a half-built root from an
        // interrupted run is removed before the new one is made.
        Discard();          // anything left from an earlier level goes first
        var t0 = Time.realtimeSinceStartup;
        Progress = 0f;
        // LoadPlan must run before Mats and the lot loop, since both roads and lots come from it.
        LoadPlan();
        Mats();
        // The root is made here, inside the coroutine, which runs on the main thread.
        _root = new GameObject("CopperMesa_Town");
        _root.transform.position = Place.Origin;
        // Deactivating the root before any children are added keeps the whole build invisible, and
        // its components inactive, while it is assembled.
        _root.SetActive(false);     // stays hidden until SetActive(true)
        var root = _root.transform;
        Glows.Clear();
        Lights.Clear();
        // Each yield hands one frame back to the loading screen; the steps between yields are the
        // units of work.
        yield return null;
        Ground.Build(root);
        Progress = 0.08f;
        yield return null;
        BuildRoads(root);
        Progress = 0.14f;
        yield return null;
        // Separate containers let Merge run on buildings, plants and far mesas, while homes and
        // hangouts are never merged.
        var buildings = Shapes.Obj(root, "Buildings").transform;
        var plants    = Shapes.Obj(root, "Plants").transform;
        var far       = Shapes.Obj(root, "Horizon").transform;   // the far mesas
        var homes     = Shapes.Obj(root, "HomesForSale").transform;
        var hangouts  = Shapes.Obj(root, "Hangouts").transform;
        var n = Lots.Count; int i = 0;
        foreach (var lot in Lots)
        {
            // Progress runs linearly across the lots; for example, with 50 lots, the 25th gives
            // 0.14 + 0.78 × 25 / 50 = 0.53.
            Progress = 0.14f + 0.78f * ++i / n;
            try
            {
                // Saloon and theater buildings are sent to Hangouts by model name; any kind not
                // listed, including plain buildings, is placed as a solid lot.
                switch (lot.Kind)
                {
                    case "forsale": Homes.Build(homes, lot); break;
                    case "building" when lot.Model == "cm_saloon": Hangouts.Saloon(hangouts, lot); break;
                    case "building" when lot.Model == "cm_theater": Hangouts.Arcade(hangouts, lot); break;
                    case "plant": PlaceLot(plants, lot, solid: false); break;
                    case "mesa":  PlaceLot(far, lot, solid: false); break;
                    case "lamp": Lamp(buildings, lot); break;
                    default: PlaceLot(buildings, lot, solid: true); break;
                }
            }
            catch (Exception ex) { CopperMesaCore.Log.Warning($"Copper Mesa: {lot.Model} at ({lot.X:0}, {lot.Z:0}) skipped ({ex.Message})."); }
            // For example, with 120 plants the loop yields only 10 times for them, while every
            // other kind yields once per lot.
            if (lot.Kind == "plant" && i % 12 != 0) continue;   // plants are many and small - yield every twelfth
            yield return null;
        }
        // Plots are built into the Hangouts container, after all lots exist.
        try { Plots.Build(hangouts); }
        catch (Exception ex) { CopperMesaCore.Log.Warning("Copper Mesa: plots skipped (" + ex.Message + ")."); }
        // Static scenery is merged into one mesh per material.
        foreach (var container in new[] { plants, far, buildings })
        {
            // A failed merge only logs and leaves that container's separate meshes in place.
            try { Merge(container); }
            catch (Exception ex) { CopperMesaCore.Log.Msg($"Copper Mesa: {container.name} not merged ({ex.Message})."); }
            yield return null;
        }
        // TownStops.Build runs after the merges, so nothing it creates is merged.
        try { TownStops.Build(root); }
        catch (Exception ex) { CopperMesaCore.Log.Msg("Copper Mesa: extra bus stops skipped (" + ex.Message + ")."); }
        Progress = 0.97f; yield return null;
        // ScanGlows must follow the merges, because Merge destroys the original renderers;
        // scanning first would leave Glows pointing at destroyed renderers instead of the merged
        // ones.
        ScanGlows(root);
        // the first Update reads the game's clock and sets the lights
        _nightKnown = false; _checkAt = 0f;
        // _done is set only after every step, so Built and Active stay false until the town is
        // complete.
        _done = true;
        Progress = 1f;
        var secs = Time.realtimeSinceStartup - t0;
        CopperMesaCore.Log.Msg($"Copper Mesa: the town is up ({Lots.Count} pieces, "
            + $"{Glows.Count} lit, {Lights.Count} lights, {secs:0.0} s behind the loading screen).");
    }

    /// <summary>
    /// A model, or (if it is missing) a plain placeholder shape. Models with baked
    /// colliders get them; solid lots without them get a collider per plan footprint.</summary>
    private static void PlaceLot(Transform parent, Lot lot, bool solid)
    {
        // Loaded models get their marker lights; placeholders have no markers, so they get none.
        GameObject go;
        if (TryModel(lot.Model, parent, out go))
            NightLights(go.transform);
        else go = Placeholder(parent, lot);

        // The pose is set after creation, whichever path made the object.
        var t = go.transform;
        t.localPosition = lot.Local;
        t.localRotation = lot.Rot;
        // Scale is left untouched at 1, so a model keeps whatever local scale its template
        // carries.
        if (!Mathf.Approximately(lot.Scale, 1f)) t.localScale = Vector3.one * lot.Scale;

        // The far mesas get no colliders.
        if (!solid && lot.Kind == "mesa") return;

        // The model's own colliders, even on non-solid lots; the footprints only stand in for solid ones.
        if (AddColliders(lot.Model, t) || !solid) return;

        // A footprint [lxc, lzc, lsx, lsz, lh] becomes a box standing on the ground; for example,
        // [2, -1, 8, 6, 4] gives centre (2, 2, -1) and size (8, 4, 6).
        foreach (var b in lot.Footprints)
        {
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(b[0], b[4]*0.5f, b[1]);
            col.size = new Vector3(b[2], b[4], b[3]);
        }
    }

    private static GameObject Placeholder(Transform parent, Lot lot)
    {
        // The container takes the model's name, so the placeholder is found and merged like a real
        // model.
        var go = Shapes.Obj(parent, lot.Model);
        var t = go.transform;
        switch (lot.Kind)
        {
            case "plant":
                // Any model starting with "cm_rock" gets the rock shape.
                if (lot.Model.StartsWith("cm_rock"))
                    Shapes.Ball(t, new Vector3(0, 0.4f, 0), new Vector3(1.8f, 1.1f, 1.4f), _rock, "Rock");
                else if (lot.Model == "cm_bush")
                    Shapes.Ball(t, new Vector3(0, 0.35f, 0), new Vector3(1.2f, 0.8f, 1.2f), _scrub, "Bush");
                else
                    // any other plant: a cactus
                    Shapes.Cyl(t, new Vector3(0, 1.6f, 0), 0.28f, 3.2f, _cactus, false, "Cactus");
                break;
            // The box is centred 40 up, so its 80-high body rests on the ground.
            case "mesa":
                Shapes.Box(t, new Vector3(0, 40f, 0), new Vector3(220, 80, 140), _mesa, 0f, false, "Mesa");
                break;
            // A lot with no footprints gets an empty container and shows nothing.
            default:
                // building / vacant: a plain block per footprint
                foreach (var b in lot.Footprints)
                    Shapes.Box(t, new Vector3(b[0], b[4]*0.5f, b[1]), new Vector3(b[2], b[4], b[3]), _adobe, 0f, false, "Block");
                break;
        }
        return go;
    }

    /// <summary>A street lamp; every other one carries a spot light for the night.</summary>
    private static void Lamp(Transform parent, Lot lot)
    {
        // The lamp model is fixed, so the lot's own Model is not used for lamps.
        if (!TryModel("cm_lamp", parent, out var go))
        {
            // placeholder: pole, arm and lens
            go = Shapes.Obj(parent, "cm_lamp");
            // The placeholder parts are placed so the lens sits under the arm's tip, near where
            // the spot light goes.
            Shapes.Cyl(go.transform, new Vector3(0, 3f, 0), 0.08f, 6f, _metal, false, "Pole");
            Shapes.Box(go.transform, new Vector3(0, 6f, 0.7f), new Vector3(0.1f, .1f, 1.4f), _metal, 0f, false, "Arm");
            Shapes.Box(go.transform, new Vector3(0, 5.92f, 1.3f), new Vector3(0.36f, .08f, .5f), _lens, 0f, false, "Lens");
        }
        // The pose is set after the model or placeholder exists, exactly as in PlaceLot.
        var t = go.transform;
        t.localPosition = lot.Local;
        t.localRotation = lot.Rot;
        // the pole is solid
        var col = go.AddComponent<BoxCollider>();
        // A 6-high box centred at 3 covers the pole from the ground to its top.
        col.center = new Vector3(0, 3f, 0);
        col.size = new Vector3(0.25f, 6f, 0.25f);

        // only about half the lamps get a real light, picked by position
        if (Mathf.Abs(Mathf.RoundToInt(lot.X * 7 + lot.Z * 13)) % 2 == 0)
            AddLight(t, new Vector3(0, 5.7f, 1.3f), LightType.Spot, 18f, 3.4f, new Color(1f, 0.82f, 0.58f), angle: 115f);
    }

    /// <summary>
    /// Night lights from markers in the model: children named
    /// CMLight_r_g_b_range_intensity become point lights, off by day.
    /// </summary>
    private static void NightLights(Transform model)
    {
        // Inactive children are included, so markers under disabled parts still get lights.
        foreach (var tr in model.GetComponentsInChildren<Transform>(true))
        {
            // The model's own root is skipped, so only its children can be markers.
            if (tr == null || tr == model) continue;
            var n = tr.gameObject.name;
            if (n == null || !n.StartsWith("CMLight_", StringComparison.Ordinal)) continue;
            try
            {
                // The prefix "CMLight_" is eight characters; the rest splits on underscores into
                // r, g, b, range and the intensity.
                var p = n.Substring(8).Split('_');
                // A name with fewer than five parts is ignored.
                if (p.Length < 5) continue;
                var intensityPart = p[4];
                var dot = intensityPart.LastIndexOf('.');
                // For example, "CMLight_1_0.8_0.5_10_2.001" gives an intensity part of "2.001"; its
                // dot is followed by three characters, so it is cut to "2", and the intensity is 2.
                if (dot > 0 && intensityPart.Length - dot - 1 == 3) intensityPart = intensityPart.Substring(0, dot);   // clip a duplicate suffix like .001
                // Invariant culture makes "0.8" parse the same on every system locale.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var col = new Color(float.Parse(p[0], inv), float.Parse(p[1], inv), float.Parse(p[2], inv));
                var range = float.Parse(p[3], inv);
                var intensity = float.Parse(intensityPart, inv);
                // The light is parented to the marker at its origin; its range is held to 2–16 and
                // its intensity to 0.2–3, so 10 stays 10 and 40 becomes 16.
                AddLight(tr, Vector3.zero, LightType.Point, Mathf.Clamp(range, 2f, 16f),
                         Mathf.Clamp(intensity, 0.2f, 3f), col);
            }
            catch {
             }
        }
    }


    /// <summary>A point light that is on only at night.</summary>
    public static void AddNightLight(Transform parent, Vector3 local, float range, float intensity, Color col)
        => AddLight(parent, local, LightType.Point, range, intensity, col);

    /// <summary>
    /// Every light made here starts disabled and is registered in Lights, so only Update turns it
    /// on.
    /// </summary>
    private static void AddLight(Transform parent, Vector3 local, LightType type,
        float range, float intensity, Color col, float angle = 0f)
    {
        // Each light gets its own child object, so its pose is independent of the parent's other
        // children.
        var go = Shapes.Obj(parent, "Light");
        go.transform.localPosition = local;
        // Euler(90, 0, 0) turns the light's forward axis from +z to -y, so a spot light points
        // straight down.
        if (type == LightType.Spot)
            go.transform.localRotation = Quaternion.Euler(90, 0, 0);
        var l = go.AddComponent<Light>();
        l.type = type;
        l.range = range;
        l.intensity = intensity;
        l.color = col;
        if (type == LightType.Spot) l.spotAngle = angle;
        l.shadows = LightShadows.None;       // no shadows
        // Lights start off whatever the time; the first Update after activation sets the right
        // state.
        l.enabled = false;                    // off until night
        Lights.Add(l);
    }

    /// <summary>
    /// Assigns the material fields used by roads, placeholders and lamps; Build calls it before any
    /// geometry is made.
    /// </summary>
    private static void Mats()
    {
        _asphalt = Shapes.M("asphalt", new Color(0.21f, 0.2f, 0.2f), 0.15f);
        _walk = Shapes.M("walk", new Color(0.5f, 0.48f, 0.45f), 0.12f);
        _boards = Shapes.M("boards", new Color(0.46f, 0.32f, 0.2f), 0.2f);
        _curb = Shapes.M("curb", new Color(0.5f, 0.5f, 0.48f), 0.12f);
        _yellow = Shapes.M("yellowline", new Color(0.84f, 0.84f, 0.82f), 0.2f);
        _white = Shapes.M("whiteline", new Color(0.66f, 0.66f, 0.63f), 0.2f);
        _adobe = Shapes.M("adobe", new Color(0.78f, 0.55f, 0.38f), 0.1f);
        _rock = Shapes.M("rock", new Color(0.55f, 0.36f, 0.26f), 0.12f);
        _scrub = Shapes.M("scrub", new Color(0.45f, 0.48f, 0.3f), 0.1f);
        _cactus = Shapes.M("cactus", new Color(0.24f, 0.42f, 0.24f), 0.2f);
        _mesa = Shapes.M("mesa", new Color(0.66f, 0.36f, 0.22f), 0.1f);
        // Street lamp: metal pole and arm, and a lens that glows at night.
        _metal = Shapes.M("lampmetal", new Color(0.2f, 0.2f, 0.2f), 0.45f, 0.6f);
        _lens = Shapes.M("lamplens", new Color(0.85f, 0.83f, 0.78f), 0.6f);
        // The lit lens is registered under the ending "cm_lamplens", so any material whose name
        // ends that way swaps to it at night.
        _lensOn = FortifyApi.Emissive("cm_lamplens_on",
            new Color(1f, 0.9f, 0.7f), new Color(3.4f, 2.6f, 1.5f), 0.6f);
        NightMats["cm_lamplens"] = _lensOn;
    }

    // ----- the roads ------------------------------------------------------

    private static void BuildRoads(Transform root)
    {
        // All road geometry shares one "Streets" container, and the crossroads container is added
        // under it.
        var geo = Shapes.Obj(root, "Streets").transform;
        foreach (var road in Roads)
        {
            // The deck is lifted 0.03 above the ground, with the lines and walks stacked above
            // that.
            var a = new Vector3(road.From.x, 0.03f, road.From.y);
            var b = new Vector3(road.To.x, 0.03f, road.To.y);
            var dir = (b - a).normalized;
            // side is dir turned a quarter turn about the vertical; a road running along +x gets
            // side (0, 0, -1).
            var side = new Vector3(dir.z, 0, -dir.x);

            // Deck points are no more than 6 apart, so a long road gets several segments in its
            // strip.
            var deck = Line(a, b, 6f);
            Shapes.MeshObj(geo, road.Name, Shapes.Strip(deck, road.Width, 0.2f),
                new[] { _asphalt }, collide: false);

            // A dashed yellow centre line and white edge lines, broken at the crossing.
            var gap = CrossGap(road);
            // Two spans along the road's axis: from the nearer end to -gap, and from +gap to the
            // far end, so the lines stop gap either side of axis position zero.
            var skirts = new[] { (Mathf.Min(SOf(road, a), SOf(road, b)), -gap),
                                 (gap, Mathf.Max(SOf(road, a), SOf(road, b))) };
            foreach (var (s0, s1) in skirts)
            {
                // A span shorter than 1 is too short to mark and is skipped.
                if (s1 - s0 < 1f) continue;
                var la = Along(road, s0) + new Vector3(0, 0.03f, 0);
                var lb = Along(road, s1) + new Vector3(0, 0.03f, 0);
                // The dashes and edge lines sit another 0.012 higher than the deck, so they draw
                // above it.
                Dashes(geo, la + Vector3.up * 0.012f, lb + Vector3.up * 0.012f, _yellow, 3f, 3f);
                // Edge lines sit 0.35 inside each road edge, one on each side, as 0.12-wide
                // strips.
                foreach (var e in new[] { -1f, 1f })
                    Shapes.MeshObj(geo, "Edge",
                        Shapes.Strip(Line(la + side * e * (road.Width * 0.5f - 0.35f) + Vector3.up * 0.012f,
                                                   lb + side * e * (road.Width * 0.5f - 0.35f) + Vector3.up * 0.012f, 12f),
                                               0.12f, 0f), new[] { _white }, collide: false);
            }

            // Main Street gets boardwalks with a curb, the other road plain pavement;
            // both sides, broken at the crossing.
            var main = road.Name == "Main Street";
            // side2 picks each side of the road in turn, using the same perpendicular as the edge
            // lines.
            foreach (var side2 in new[] { -1f, 1f })
            {
                // The sidewalk centre lies half the road plus half the walk from the centre line;
                // for example, width 12 and walk 4 give 8.
                var off = road.Width * 0.5f + road.WalkWidth * 0.5f;
                if (main)
                {
                    // Main Street's boardwalks end at axis positions -7.2 and 7.2, leaving the
                    // crossing open.
                    foreach ((float c0, float c1) in new[] { (road.WalkFrom, -7.2f), (7.2f, road.WalkTo) })
                    {
                        var pa = new Vector3(0, 0.12f, 0) + Along(road, c0) + side * side2 * off;
                        var pb = new Vector3(0, 0.12f, 0) + Along(road, c1) + side * side2 * off;
                        Shapes.MeshObj(geo, "Boardwalk",
                            Shapes.Strip(Line(pa, pb, 8f), road.WalkWidth, 0.3f), new[] { _boards }, collide: false);
                        // the curb along the boardwalk's road edge
                        var pc = Line(pa - side * side2 * (road.WalkWidth * 0.5f - 0.12f) + Vector3.up * 0.02f,
                                      pb - side * side2 * (road.WalkWidth * 0.5f - 0.12f) + Vector3.up * 0.02f, 8f);
                        Shapes.MeshObj(geo, "Curb", Shapes.Strip(pc, 0.26f, 0.34f),
                            new[] { _curb }, collide: false);
                    }
                }
                else
                {
                    // The other road's pavements stop at axis positions ±9.6 around the crossing.
                    foreach ((float f0, float f1) in new[] { (road.WalkFrom, -9.6f), (9.6f, road.WalkTo) })
                    {
                        var pa = new Vector3(0, 0.1f, 0) + Along(road, f0) + side * side2 * off;
                        var pb = new Vector3(0, 0.1f, 0) + Along(road, f1) + side * side2 * off;
                        Shapes.MeshObj(geo, "Pavement",
                            Shapes.Strip(Line(pa, pb, 8f), road.WalkWidth, 0.25f), new[] { _walk }, collide: false);
                    }
                }
            }
        }

        // The crossroads are optional polish, so a failure there only logs and the roads stay.
        try { Crossroads(geo); }
        catch (Exception ex) { CopperMesaCore.Log.Msg("Copper Mesa: crossroads polish skipped (" + ex.Message + ")."); }
    }

    /// <summary>
    /// Returns the point's coordinate along the road's main axis: x for a road running more along
    /// x, z otherwise.
    /// </summary>
    private static float SOf(Road r, Vector3 p)
        => Mathf.Abs(r.To.x - r.From.x) > Mathf.Abs(r.To.y - r.From.y) ? p.x : p.z;

    /// <summary>
    /// Half of the crossing road's width plus room for its sidewalks;
    /// zero if there is no other road.
    /// </summary>
    private static float CrossGap(Road r)
    {
        // Returns the gap for the first road that is not r, using that road's width; for example,
        // width 10 gives 5 + 4.3 = 9.3.
        foreach (var o in Roads)
            if (o != r)
                return 0.5f * o.Width + 4.3f;
        return 0f;
    }

    /// <summary>
    /// Where the two roads cross: zebra crossings and stop bars on each approach,
    /// and raised sidewalk corners with curbs, merged into one mesh.
    /// </summary>
    private static void Crossroads(Transform parent)
    {
        // Roads are sorted by direction: the last one running more along x becomes main, and the
        // last of the others becomes perp.
        Road main = null, perp = null;
        foreach (var r in Roads)
        {
            if (Mathf.Abs(r.To.x - r.From.x) > Mathf.Abs(r.To.y - r.From.y)) main = r; else perp = r;
        }
        // With only one direction present there is no crossing, and nothing is built.
        if (main == null || perp == null) return;
        // The crossing point comes from perp's x and main's z, the Vector2's y being world z.
        var mx = perp.From.x;
        var pz = main.From.y;
        var halfMain = main.Width * 0.5f;
        var halfPerp = perp.Width * 0.5f;

        var geo = Shapes.Obj(parent, "Crossroads").transform;

        // Zebras across Main Street, either side of the crossing road
        foreach (var s in new[] { -1f, 1f })
        {
            // Zebra rows lie 1.7 beyond each edge of the crossing road.
            var x = mx + s * (halfPerp + 1.7f);
            // For example, halfMain 6 gives stripes at offsets -5.3, -4.2 and on up to 4.6, which
            // makes ten stripes 1.1 apart.
            for (float o = -halfMain + 0.7f; o <= halfMain - 0.6f; o += 1.1f)
                FortifyApi.Part(geo, PrimitiveType.Cube, new Vector3(x, 0.045f, pz + o),
                    new Vector3(2.6f, 0.01f, 0.55f), _white, Vector3.zero, false, "Zebra");
            // stop bar on the approaching lane
            FortifyApi.Part(geo, PrimitiveType.Cube, new Vector3(mx + s * (halfPerp + 3.9f), 0.045f, pz + s * halfMain * 0.5f),
                new Vector3(0.4f, 0.01f, halfMain - 0.4f), _white, Vector3.zero, false, "StopBar");
        }

        // Zebras across the crossing road, either side of Main Street
        foreach (var s in new[] { -1f, 1f })
        {
            // The same layout, turned a quarter: zebras 1.7 beyond Main Street's edges across the
            // crossing road.
            var z = pz + s * (halfMain + 1.7f);
            for (float o = -halfPerp + 0.7f; o <= halfPerp - 0.6f; o += 1.1f)
                FortifyApi.Part(geo, PrimitiveType.Cube, new Vector3(mx + o, 0.045f, z),
                    new Vector3(0.55f, 0.01f, 2.6f), _white, Vector3.zero, false, "Zebra");
            // The stop bar sits 3.9 beyond Main Street's edge, on one half of the crossing road
            // per approach.
            FortifyApi.Part(geo, PrimitiveType.Cube, new Vector3(mx - s * halfPerp * 0.5f, 0.045f, pz + s * (halfMain + 3.9f)),
                new Vector3(halfPerp - 0.4f, 0.01f, 0.4f), _white, Vector3.zero, false, "StopBar");
        }

        // The four sidewalk corners, each with a curb along both roads
        var corner = main.WalkWidth;
        // half is the distance from Main Street's centre to the corner's outer edge: the road half
        // plus the boardwalk width plus 0.1.
        var half = halfMain + corner + 0.1f;
        foreach (var s in new[] { -1f, 1f })
            foreach (var o in new[] { -1f, 1f })
            {
                // Each corner is centred between the crossing road's edge and x offset 7.2, and
                // between Main Street's edge and half.
                var cx = mx + s * (halfPerp + 7.2f) * 0.5f;
                var cz = pz + o * (halfMain + half) * 0.5f;
                // The corner slab is 0.3 high and centred at -0.03.
                FortifyApi.Part(geo, PrimitiveType.Cube, new Vector3(cx, -0.03f, cz),
                    new Vector3(7.2f - halfPerp, 0.3f, half - halfMain),
                    _walk, Vector3.zero, false, "Corner");
                // One curb runs along Main Street's edge and one along the crossing road's edge,
                // both 0.26 wide, for each corner.
                FortifyApi.Part(geo, PrimitiveType.Cube,
                    new Vector3(cx, 0.0f, pz + o * (halfMain + 0.12f)),
                    new Vector3(7.2f - halfPerp, 0.34f, 0.26f), _curb, Vector3.zero, false, "CornerCurb");
                FortifyApi.Part(geo, PrimitiveType.Cube,
                    new Vector3(mx + s * (halfPerp + 0.12f), 0.0f, cz),
                    new Vector3(0.26f, 0.34f, half - halfMain), _curb, Vector3.zero, false, "CornerCurb");
            }

        // The many small cubes made here become one mesh per material; a failure keeps them as
        // separate pieces.
        try
        {
            Merge(geo);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps an axis position s to a point on the road's centre line, keeping the fixed coordinate
    /// from From; y is always zero.
    /// </summary>
    private static Vector3 Along(Road r, float s)
    {
        if (Mathf.Abs(r.To.x - r.From.x) > Mathf.Abs(r.To.y - r.From.y))
            return new Vector3(s, 0, r.From.y);
        return new Vector3(r.From.x, 0, s);
    }

    /// <summary>Points from a to b, no more than step apart.</summary>
    private static List<Vector3> Line(Vector3 a, Vector3 b, float step)
    {
        var span = Vector3.Distance(a, b);
        var pts = new List<Vector3>();
        // For example, a span of 20 with step 6 gives n = 4 and five points 5 apart; a zero span
        // still gives both ends.
        int n = Mathf.Max(1, Mathf.CeilToInt(span / step));
        // The loop includes k = n, so the last point is exactly b.
        for (int k = 0; k <= n; k++)
            pts.Add(Vector3.Lerp(a, b, (float)k / n));
        return pts;
    }

    /// <summary>A dashed line from a to b, merged into one mesh.</summary>
    private static void Dashes(Transform parent, Vector3 a, Vector3 b, Material m, float dash, float gap)
    {
        // Each dashed line gets its own container, which is merged on its own.
        var geo = Shapes.Obj(parent, "Dashes").transform;
        var total = Vector3.Distance(a, b);
        var dir = (b - a).normalized;
        // each dash turned to lie along the line
        float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        // A dash is placed only if it ends before the line does; for example, total 20 with dash 3
        // and gap 3 gives dashes centred at 3, 9 and 15.
        for (float s = gap * 0.5f; s + dash < total; s += dash + gap)
        {
            var p = a + dir * (s + dash * 0.5f);
            FortifyApi.Part(geo, PrimitiveType.Cube, p, new Vector3(0.14f, 0.01f, dash), m,
                new Vector3(0, yaw, 0), false, "Dash");
        }
        try
        {
            Merge(geo);
        }
        catch
        {
        }
    }

    // ----- switching on and off, and the night lights ---------------------

    public static void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing, so the far clip and Homes are touched
        // only on a real change.
        if (_root == null || _root.activeSelf == on) return;
        _root.SetActive(on);
        // Turning on clears the last night reading and timer, so the next Update sets lamps and
        // windows at once.
        if (on) { _nightKnown = false; _checkAt = 0f; Reach(far: true); }   // read the clock again
        else Reach(far: false);
        // Homes is told after the root has changed, on and off alike.
        Homes.TownActive(on);
    }

    /// <summary>
    /// A value of -1 means no clip value is held for restoring.
    /// </summary>
    private static float _farWas = -1f;      // the camera's own far clip, put back later
    /// <summary>
    /// Far true raises the main camera's far clip to 1800 if it is lower and remembers the old
    /// value; far false puts the remembered value back.
    /// </summary>
    private static void Reach(bool far)
    {
        try
        {
            var cam = Camera.main;
            if (cam == null) return;
            if (far)
            {
                // For example, a clip of 1000 is saved and raised to 1800, and SetActive(false)
                // sets it back to 1000; a camera already at 1800 or beyond is left alone.
                if (cam.farClipPlane < 1800f) { _farWas = cam.farClipPlane; cam.farClipPlane = 1800f; }
            }
            else if (_farWas > 0f) { cam.farClipPlane = _farWas; _farWas = -1f; }
        }
        catch { }
    }

    /// <summary>Tears the town down, so the next level builds it anew.</summary>
    public static void Discard()
    {
        // The far clip is restored before the root goes, whether or not the town was ever shown.
        Reach(far: false);   // give the camera its far clip back
        // Unity destroys the root at the end of the frame; the references are cleared straight
        // away, so Built and Active turn false at once.
        if (_root != null) try { UnityEngine.Object.Destroy(_root); } catch { }
        _root = null;
        _done = false;
        // Templates, Missing, NightMats and the plan are kept, so a later build reuses loaded
        // models and night materials.
        Glows.Clear(); Lights.Clear();
        Homes.ClearBuilt();
        Hangouts.Clear();
        Plots.Clear();
        Ground.Reset();
    }

    /// <summary>Same as <see cref="Discard"/>.</summary>
    public static void Reset() => Discard();

    /// <summary>
    /// One renderer and its two material sets; Day is the array read at scan time, and Night is a
    /// copy with the glowing slots replaced.
    /// </summary>
    private sealed class Glow
    {
        public Renderer Renderer;
        public Il2CppReferenceArray<Material> Day, Night;
    }

    /// <summary>
    /// Finds the renderers with glowing materials (glass, neon, bulbs, lamp lenses)
    /// and keeps a day and a night set of materials for each.
    /// </summary>
    private static void ScanGlows(Transform root)
    {
        // Inactive renderers are included, since the root is still inactive when Build scans.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // sharedMaterials keeps the real material objects, so the night copy changes only the
            // slots that glow.
            var day = r.sharedMaterials;
            if (day == null || day.Length == 0) continue;
            Il2CppReferenceArray<Material> night = null;
            for (int i = 0; i < day.Length; i++)
            {
                var m = day[i];
                if (m == null) continue;
                var alt = NightOf(m);
                if (alt == null) continue;
                // The night array is made only when a glowing material is found, so renderers with
                // none never enter Glows.
                if (night == null)
                {
                    // Copying the day array first keeps every slot that does not glow the same in
                    // the night set.
                    night = new Il2CppReferenceArray<Material>(day.Length);
                    for (int k = 0; k < day.Length; k++) night[k] = day[k];
                }
                night[i] = alt;
            }
            if (night != null) Glows.Add(new Glow { Renderer = r, Day = day, Night = night });
        }
    }

    /// <summary>The glowing night version of a material, made once and kept; null if it does not glow.</summary>
    private static Material NightOf(Material m)
    {
        // A material without a name is matched as an empty string.
        string n = m.name ?? "";
        // Both the seeded endings and the full names cached below are checked, so each glowing
        // material is made only once.
        foreach (var k in NightMats) if (n.EndsWith(k.Key, StringComparison.Ordinal)) return k.Value;
        Material alt = null;
        if (n.Contains("cm_glass"))
            alt = FortifyApi.Emissive("cm_n_glass", new Color(0.95f, 0.78f, 0.5f), new Color(1.5f, 1.05f, 0.55f), 0.6f);
        else if (n.Contains("cm_neon"))
        {
            // Neon keeps its own colour and glows at four times it; for example, (0.5, 0.2, 0.1)
            // glows at (2, 0.8, 0.4).
            var c = m.color;
            alt = FortifyApi.Emissive("cm_n_" + n, c, new Color(c.r * 4f, c.g * 4f, c.b * 4f), 0.5f);
        }
        else if (n.Contains("cm_bulb"))
            alt = FortifyApi.Emissive("cm_n_bulb", new Color(1f, 0.9f, 0.7f), new Color(3.2f, 2.5f, 1.4f), 0.6f);
        else return null;
        // The cache key is the full material name, which matches itself on the next EndsWith
        // check.
        NightMats[n] = alt;
        return alt;
    }

    /// <summary>
    /// Every two seconds reads the game's clock, and when night starts or ends
    /// switches the glowing materials and the lights.
    /// </summary>
    public static void Update()
    {
        // Nothing happens while the town is hidden or not built, or before the two-second timer
        // runs out.
        if (!Active || Time.unscaledTime < _checkAt) return;
        _checkAt = Time.unscaledTime + 2f;
        bool night;
        // A clock that throws is read as day, and it is read again two seconds later.
        try { night = TimeManager.IsNight; } catch { night = false; }   // no clock yet: treat as day
        // Materials and lights are swapped only when night starts or ends, or after a reset of
        // _nightKnown.
        if (_nightKnown && night == _night) return;                     // nothing changed
        _nightKnown = true;
        _night = night;
        foreach (var g in Glows)
            if (g.Renderer != null) g.Renderer.sharedMaterials = night ? g.Night : g.Day;
        foreach (var l in Lights)
            if (l != null) l.enabled = night;
    }

    /// <summary>
    /// Combines the readable meshes under root into one mesh per material and
    /// strips the originals of their renderers. Text labels are left alone.
    /// </summary>
    private static void Merge(Transform root)
    {
        // Meshes are grouped by material instance ID, so two materials that share a name are still
        // kept apart.
        var byMat = new Dictionary<int, List<CombineInstance>>();
        var matOf = new Dictionary<int, Material>();
        var old = new List<GameObject>();

        // Each piece's transform is expressed relative to root, since the merged objects are
        // placed under root with an identity local pose.
        var toRoot = root.worldToLocalMatrix;
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            // Meshes that are not readable are left as they are, since their data cannot be
            // combined.
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
            if (mf.GetComponent<Il2CppTMPro.TextMeshPro>() != null) continue;          // labels stay
            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null) continue;
            var mats = mr.sharedMaterials;
            var mesh = mf.sharedMesh;
            // Only submeshes that have a material slot are taken; for example, three submeshes
            // with two materials take submeshes 0 and 1.
            int subs = Mathf.Min(mesh.subMeshCount, mats.Length);
            if (subs == 0) continue;
            var m = toRoot * mf.transform.localToWorldMatrix;
            for (int s = 0; s < subs; s++)
            {
                var mat = mats[s];
                if (mat == null) continue;
                int key = mat.GetInstanceID();
                if (!byMat.TryGetValue(key, out var list))
                {
                    list = byMat[key] = new List<CombineInstance>();
                    matOf[key] = mat;
                }
                list.Add(new CombineInstance { mesh = mesh, subMeshIndex = s, transform = m });
            }
            old.Add(mf.gameObject);
        }
        // With fewer than two pieces there is nothing to gain, and the originals stay untouched.
        if (old.Count < 2) return;

        foreach (var kv in byMat)
        {
            var src = new Il2CppStructArray<CombineInstance>(kv.Value.Count);
            for (int i = 0; i < kv.Value.Count; i++) src[i] = kv.Value[i];

            // Each material gets one new mesh named "cm_merged".
            var mesh = new Mesh { name = "cm_merged" };
            // Indices are 16-bit unless told otherwise, and a merged mesh can
            // easily pass that many vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // The second argument merges all submeshes into one, and the third applies each
            // piece's matrix.
            mesh.CombineMeshes(src, true, true);
            mesh.RecalculateBounds();

            var go = new GameObject("Merged_" + matOf[kv.Key].name);
            // Parenting with worldPositionStays false puts the mesh in root's space, which matches
            // the matrices used.
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = matOf[kv.Key];
        }

        // Only the renderer and filter are destroyed; the objects and their colliders stay, so
        // collision is unchanged.
        foreach (var g in old)
            if (g != null)
            {
                UnityEngine.Object.Destroy(g.GetComponent<MeshRenderer>());
                UnityEngine.Object.Destroy(g.GetComponent<MeshFilter>());
            }
    }
}
