/*
 * Builds a walk-in saloon, an arcade hall and water taps out of primitive shapes under a given
 * parent, and records each usable place as a Spot with a world position and reach. Update runs the
 * interaction side. It clears Hint, creates any sign text that is queued, and steps the minigame
 * system. Then it picks the nearest Spot in reach, shows a prompt, and on the use key opens the
 * drink menu, starts a cabinet's game or fills a held water container. Draw paints the minigame, a
 * short message and the drink panel. Spots, Cabinets, the text queue and the bar flag are shared
 * static state, and Clear resets them before a rebuild.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ItemFramework;
using Il2CppTMPro;
using S2_CM.FybCommon;

namespace CopperMesaMod;

// HANGOUTS: the Copper Mesa Saloon and the Mesa Arcade, on Main Street, walk up, no quest.
// At the Saloon you step up to the bar and order; cash comes out and your health goes up.
// In the Arcade every cabinet runs a minigame on screen and you play it, plus a claw machine.
// And a water tap: hold a watering can or a water jug at it and it fills to the top.
internal static class Hangouts
{
    /// <summary>
    /// Set to null at the start of every Update and filled only while a Spot is in reach, so a
    /// reader sees a prompt only for the current call.
    /// </summary>
    public static string Hint;
    /// <summary>
    /// While true, Update does nothing but decide whether to close the menu, and Draw paints the
    /// drink panel.
    /// </summary>
    private static bool _barOpen;
    /// <summary>
    /// _msg is shown by Draw until the unscaled time passes _msgT; Say sets both, and the text is
    /// never cleared, only no longer drawn.
    /// </summary>
    private static string _msg;
    private static float _msgT;

    /// <summary>
    /// Filled once by Mats, and shared by every building made afterwards.
    /// </summary>
    private static Material _wood, _woodDark, _plank, _sign, _trim, _brass, _carpet, _wall;
    private static Material _neonPink, _neonBlue, _neonGold, _glass, _black, _felt;

    /// <summary>
    /// Kind is "bar", "cab" or "tap" as added in this file; Index is only set for "cab" and points
    /// into Cabinets.
    /// </summary>
    private sealed class Spot { public Vector3 At; public float Reach; public string Kind; public int Index; }

    // WHAT YOU CAN DRINK AT THE SALOON. Cash in, your health back. No quest, no standing.
    private sealed class Drink { public string Name; public int Price; public float Heal; public string Says; }
    /// <summary>
    /// Array order is the button order on the drink panel; Price is checked against cash and taken,
    /// and Heal is passed to RecoverHealth.
    /// </summary>
    private static readonly Drink[] Drinks = new[]
    {
        new Drink() { Name = "Cold beer", Price = 6, Heal = 5f, Says = "Ice cold. Rosa slides it down the bar." },
        new Drink() { Name = "Whiskey, neat", Price = 12, Heal = 8f, Says = "It burns the whole way down." },
        new Drink() { Name = "Tequila shot", Price = 10, Heal = 6f, Says = "Salt, shot, lime. Wade cheers from the end of the bar." },
        new Drink() { Name = "Copper Mesa Mule", Price = 15, Heal = 12f, Says = "Served in a copper mug, the house special." },
        new Drink() { Name = "Sarsaparilla", Price = 4, Heal = 10f, Says = "Sweet, fizzy, no buzz." },
    };

    /// <summary>
    /// World positions, taken with TransformPoint at the moment each piece is built.
    /// </summary>
    private static readonly List<Spot> Spots = new();
    /// <summary>
    /// A cabinet's position here equals the Index stored on its Spot, since each Add is followed by
    /// a Spot using Count - 1.
    /// </summary>
    private static readonly List<ArcadeGame> Cabinets = new();

    internal static bool BarOpen => _barOpen;

    /// <summary>
    /// Spots are emptied, so Update returns early until something is built again; the materials are
    /// kept and reused.
    /// </summary>
    public static void Clear()
    {
        _pending.Clear(); Spots.Clear(); Cabinets.Clear(); Hint = null;
        // Goes through CloseBar so the menu opened with OpenMenu is closed as well as the flag
        // cleared.
        if (_barOpen) CloseBar();
        // Any exception from closing the minigame is swallowed so the rest of the reset is not
        // blocked.
        try { Machines.Close(); } catch { }
    }

    private static void Mats()
    {
        // _wood doubles as the guard: once set, later builds skip all the material setup.
        if (_wood != null) return;
        _wood = Shapes.M("cm_hang_wood", new Color(0.52f, 0.33f, 0.18f), 0.2f, 0f);
        _woodDark = Shapes.M("cm_hang_wooddark", new Color(0.30f, 0.18f, 0.10f), 0.35f, 0f);
        _plank = Shapes.M("cm_hang_plank", new Color(0.62f, 0.45f, 0.28f), 0.15f, 0f);
        _sign = Shapes.M("cm_hang_sign", new Color(0.18f, 0.10f, 0.06f), 0.2f, 0f);
        _trim = Shapes.M("cm_hang_trim", new Color(0.90f, 0.84f, 0.70f), 0.2f, 0f);
        _brass = Shapes.M("cm_hang_brass", new Color(0.80f, 0.62f, 0.25f), 0.7f, 0.8f);
        _carpet = Shapes.M("cm_hang_carpet", new Color(0.20f, 0.06f, 0.22f), 0.05f, 0f);
        _wall = Shapes.M("cm_hang_wall", new Color(0.78f, 0.60f, 0.44f), 0.1f, 0f);
        _glass = Shapes.M("cm_hang_glass", new Color(0.12f, 0.15f, 0.18f), 0.85f, 0.1f);
        _black = Shapes.M("cm_hang_black", new Color(0.04f, 0.04f, 0.05f), 0.4f, 0f);
        _felt = Shapes.M("cm_hang_felt", new Color(0.08f, 0.35f, 0.16f), 0.05f, 0f);
        _neonPink = FortifyApi.Emissive("cm_hang_neonpink", new Color(1f, 0.3f, 0.7f), new Color(3f, 0.7f, 2f), 0.5f);
        _neonBlue = FortifyApi.Emissive("cm_hang_neonblue", new Color(0.3f, 0.8f, 1f), new Color(0.6f, 2f, 3f), 0.5f);
        _neonGold = FortifyApi.Emissive("cm_hang_neongold", new Color(1f, 0.8f, 0.3f), new Color(3f, 2.2f, 0.6f), 0.5f);
    }

    // A Main Street fronted building: board wall on the three sides, a real doorway to the
    // street, a tall false front with a sign board, and a boardwalk out to the street.
    private static Transform Shell(Transform parent, Lot lot, string name, float w, float d, float h, Material wallM, Material floorM, string title, Material titleBack, Color titleColor)
    {
        // Everything below is placed in the lot's own frame: x runs across the frontage, the front
        // face sits at z 0, the room goes toward negative z and the boardwalk toward positive z.
        var root = Shapes.Obj(parent, name).transform;
        root.localPosition = lot.Local;
        root.localRotation = lot.Rot;
        // T is the wall thickness; dw is the doorway width and lintel the doorway height above the
        // floor top.
        float T = 0.3f;
        float dw = 2.4f; float lintel = 2.9f;

        // The floor is 0.3 thick with its top at y 0.3, which is why every wall is centred at 0.3
        // + h/2.
        Shapes.Box(root, new Vector3(0, 0.15f, -d * 0.5f), new Vector3(w, 0.3f, d), floorM, 0f, true, "Floor");
        Shapes.Box(root, new Vector3(0, 0.3f + h * 0.5f, -d + T * 0.5f), new Vector3(w, h, T), wallM, 0f, true, "BackWall");
        foreach (float s in new[] { -1f, 1f })
            Shapes.Box(root, new Vector3(s * (w * 0.5f - T * 0.5f), 0.3f + h * 0.5f, -d * 0.5f), new Vector3(T, h, d), wallM, 0f, true, "SideWall");
        // Front wall with the doorway.
        float pier = (w - dw) * 0.5f;
        foreach (float s in new[] { -1f, 1f })
        {
            Shapes.Box(root, new Vector3(s * (dw * 0.5f + pier * 0.5f), 0.3f + h * 0.5f, -T * 0.5f), new Vector3(pier, h, T), wallM, 0f, true, "FrontWall");
            // Windows sit just in front of the wall face at z 0.02, each 55% as wide as the pier.
            Shapes.Box(root, new Vector3(s * (dw * 0.5f + pier * 0.5f), 1.9f, 0.02f), new Vector3(pier * 0.55f, 1.4f, 0.06f), _glass, 0f, false, "Window");
        }
        // Closes the wall above the doorway; for the saloon, h 4.2 gives a block 1.3 tall centred
        // at 0.3 + 2.9 + 0.65 = 3.85.
        Shapes.Box(root, new Vector3(0, 0.3f + lintel + (h - lintel) * 0.5f, -T * 0.5f), new Vector3(dw, h - lintel, T), wallM, 0f, true, "Lintel");
        // Roof and a flat ceiling so the box reads as a building.
        Shapes.Box(root, new Vector3(0, 0.3f + h + 0.15f, -d * 0.5f), new Vector3(w + 0.4f, 0.3f, d + 0.4f), _woodDark, 0f, true, "Roof");
        Shapes.Box(root, new Vector3(0, 0.3f + h - 0.05f, -d * 0.5f), new Vector3(w - 0.6f, 0.1f, d - 0.6f), _trim, 0f, false, "Ceiling");
        // FALSE FRONT rising above the roofline, with the sign.
        float fh = 2.6f;
        // The false front stands at z 0.1, just in front of the front wall (which spans z -0.3 to
        // 0), and rises fh above the wall tops; the sign board and text step further out to 0.27
        // and 0.31.
        Shapes.Box(root, new Vector3(0, 0.3f + h + fh * 0.5f, 0.1f), new Vector3(w + 0.6f, fh, 0.3f), wallM, 0f, true, "FalseFront");
        Shapes.Box(root, new Vector3(0, 0.3f + h + fh * 0.5f, 0.27f), new Vector3(w * 0.7f, fh * 0.62f, 0.06f), titleBack, 0f, false, "SignBoard");
        // Only queues the sign text; it is made later by FlushTexts once the building is active.
        Text(root, title, new Vector3(0, 0.3f + h + fh * 0.5f, 0.31f), new Vector2(w * 0.66f, fh * 0.5f), titleColor);
        // Boardwalk out to the street, awning, posts.
        Shapes.Box(root, new Vector3(0, 0.15f, 1.6f), new Vector3(w, 0.3f, 3.2f), _plank, 0f, true, "Boardwalk");
        Shapes.Box(root, new Vector3(0, 3.4f, 1.6f), new Vector3(w, 0.15f, 3.3f), _woodDark, 0f, false, "Awning");
        // Five posts spread evenly along the boardwalk's outer edge; for w 18 the spacing is 17.4
        // / 4 = 4.35, from x -8.7 to 8.7.
        for (int i = 0; i < 5; i++)
            Shapes.Box(root, new Vector3(-w * 0.5f + 0.3f + i * (w - 0.6f) / 4f, 1.85f, 3.05f), new Vector3(0.18f, 3.1f, 0.18f), _wood, 0f, true, "Post");
        return root;
    }

    public static void Saloon(Transform parent, Lot lot)
    {
        Mats();
        // Width, depth and wall height of the saloon shell, in metres of the lot frame.
        float w = 18f, d = 15.5f, h = 4.2f;
        var bld = Shell(parent, lot, "CM_Saloon", w, d, h, _wall, _plank, "SALOON", _sign, new Color(1f, 0.85f, 0.45f));

        // BATWING DOORS out front: two wooden flap doors either side of the opening.
        foreach (float s in new[] { -1f, 1f })
            Shapes.Box(bld, new Vector3(s * (1.2f * 0.5f), 1.5f, 0.05f), new Vector3(2.2f * 0.5f, 1.1f, 0.05f), _wood, 0f, false, "BatwingDoor");

        // Front-to-back position of the bar counter, 3.2 in from the back wall: -15.5 + 3.2 =
        // -12.3.
        float bz = -d + 3.2f;
        // THE BAR: a counter across the back of the room, with a brass foot rail.
        Shapes.Box(bld, new Vector3(0, 0.85f, bz), new Vector3(10f, 1.1f, 0.8f), _woodDark, 0f, true, "Bar");
        Shapes.Box(bld, new Vector3(0, 1.44f, bz), new Vector3(10.3f, 0.08f, 1f), _wood, 0f, false, "BarTop");
        Shapes.Box(bld, new Vector3(0, 0.45f, bz + 0.5f), new Vector3(10f, 0.06f, 0.06f), _brass, 0f, false, "FootRail");

        // BACK BAR: a wall of bottles and a mirror behind the bar.
        float bbz = -d + 0.6f;
        Shapes.Box(bld, new Vector3(0, 1.3f, bbz), new Vector3(9f, 2f, 0.5f), _woodDark, 0f, true, "BackBar");
        Shapes.Box(bld, new Vector3(0, 2.75f, bbz + 0.02f), new Vector3(6f, 1.1f, 0.05f), _glass, 0f, false, "Mirror");
        var bottleColors = new[] {
            new Color(0.35f, 0.18f, 0.06f), new Color(0.15f, 0.40f, 0.15f), new Color(0.85f, 0.70f, 0.35f),
            new Color(0.70f, 0.75f, 0.80f), new Color(0.50f, 0.10f, 0.10f) };
        // Two shelves of 14 bottles each, from x -4.1 to -4.1 + 13 × 0.63 = 4.09.
        for (int tier = 0; tier < 2; tier++)
        {
            for (int j = 0; j < 14; j++)
            {
                float x = -4.1f + j * 0.63f;
                // The colour index (j + tier) % 5 shifts the second shelf by one colour; the
                // material name carries the same index, so only five bottle names are used.
                var m = Shapes.M("cm_hang_bottle" + ((j + tier) % bottleColors.Length), bottleColors[(j + tier) % bottleColors.Length], 0.8f, 0f);
                Shapes.Cyl(bld, new Vector3(x, 1.5f + tier * 0.62f + 0.17f, bbz + 0.32f), 0.05f, 0.34f, m, false, "Bottle");
            }
            Shapes.Box(bld, new Vector3(0, 1.5f + tier * 0.62f - 0.02f, bbz + 0.32f), new Vector3(9f, 0.04f, 0.25f), _wood, 0f, false, "Shelf");
        }

        // BAR STOOLS facing the counter.
        for (int i = 0; i < 7; i++)
        {
            // Seven stools from x -4.2 to 4.2, 1.4 apart, set 1.05 in front of the bar's centre
            // line.
            float x = -4.2f + i * 1.4f;
            Shapes.Cyl(bld, new Vector3(x, 0.65f, bz + 1.05f), 0.04f, 0.7f, _brass, false, "StoolLeg");
            Shapes.Cyl(bld, new Vector3(x, 1.02f, bz + 1.05f), 0.22f, 0.08f, _woodDark, true, "Stool");
        }

        // TABLES with chairs around them, scattered for walking through.
        var spots = new[] { new Vector2(-5.5f, -3.4f), new Vector2(0f, -4.2f), new Vector2(5.5f, -3.4f), new Vector2(-5.8f, -7.6f), new Vector2(5.8f, -7.6f) };
        foreach (var s in spots)
        {
            Shapes.Cyl(bld, new Vector3(s.x, 0.68f, s.y), 0.08f, 0.76f, _woodDark, false, "TableLeg");
            Shapes.Cyl(bld, new Vector3(s.x, 1.08f, s.y), 0.65f, 0.06f, _wood, true, "Table");
            for (int i = 0; i < 4; i++)
            {
                // Four chairs 90° apart, turned 0.4 rad (about 23°) off the axes, each 1.05 from
                // the table centre; the back sits 0.2 further out along the same angle.
                float a = i * Mathf.PI * 0.5f + 0.4f;
                Vector3 cp = new Vector3(s.x + Mathf.Cos(a) * 1.05f, 0.55f, s.y + Mathf.Sin(a) * 1.05f);
                Shapes.Box(bld, cp, new Vector3(0.45f, 0.06f, 0.45f), _wood, a * Mathf.Rad2Deg, false, "ChairSeat");
                Shapes.Box(bld, cp + new Vector3(Mathf.Cos(a) * 0.2f, 0.4f, Mathf.Sin(a) * 0.2f), new Vector3(0.45f, 0.8f, 0.05f), _wood, 90f - a * Mathf.Rad2Deg, false, "ChairBack");
            }
        }

        // The piano and a card table off in the corner.
        Shapes.Box(bld, new Vector3(-w * 0.5f + 0.75f, 0.95f, -10.6f), new Vector3(0.7f, 1.3f, 1.6f), _black, 0f, true, "Piano");
        Shapes.Box(bld, new Vector3(-w * 0.5f + 1.15f, 1.0f, -10.6f), new Vector3(0.25f, 0.05f, 1.4f), _trim, 0f, false, "Keys");
        Shapes.Box(bld, new Vector3(w * 0.5f - 2.2f, 1.06f, -11.2f), new Vector3(1.6f, 0.06f, 1.1f), _felt, 0f, true, "CardTable");

        // Two interior point lights over the front and back halves of the room, plus a night light
        // out over the boardwalk.
        Light(bld, new Vector3(0f, h - 0.3f, -4f), 11f, 1.3f, new Color(1f, 0.78f, 0.5f));
        Light(bld, new Vector3(0f, h - 0.3f, -11f), 11f, 1.4f, new Color(1f, 0.78f, 0.5f));
        Town.AddNightLight(bld, new Vector3(0f, 3.1f, 2.4f), 8f, 1.2f, new Color(1f, 0.8f, 0.55f));

        // One Spot serves the whole bar: 0.9 in front of the counter's centre, with a 5.2 reach,
        // so most of the counter front is inside it.
        Spots.Add(new Spot { At = bld.TransformPoint(new Vector3(0f, 1.0f, bz + 0.9f)), Reach = 5.2f, Kind = "bar" });
        CopperMesaCore.Log.Msg("Copper Mesa: the Saloon is open on Main Street.");
    }

    public static void Arcade(Transform parent, Lot lot)
    {
        Mats();
        float w = 20f, d = 17f, h = 4.6f;
        // The arcade shell uses the black material for its walls and carpet for its floor.
        var bld = Shell(parent, lot, "CM_Arcade", w, d, h, _black, _carpet, "ARCADE", _black, new Color(1f, 0.35f, 0.75f));

        // Neon tubing across the back and running down each side wall, and a marquee border.
        foreach (float y in new[] { 1f, h - 0.4f })
        {
            Shapes.Box(bld, new Vector3(0, y, -d + 0.34f), new Vector3(w - 0.8f, 0.07f, 0.04f), y < 2f ? _neonBlue : _neonPink, 0f, false, "Neon");
            foreach (float s in new[] { -1f, 1f })
                Shapes.Box(bld, new Vector3(s * (w * 0.5f - 0.34f), y, -d * 0.5f), new Vector3(0.04f, 0.07f, d - 0.8f), y < 2f ? _neonBlue : _neonPink, 0f, false, "Neon");
        }
        Text(bld, "MESA", new Vector3(0f, 0.3f + h + 2.55f, 0.36f), new Vector2(4f, 0.7f), new Color(0.4f, 0.9f, 1f));
        Shapes.Box(bld, new Vector3(0, 0.3f + h + 0.42f, 0.32f), new Vector3(w * 0.72f, 0.06f, 0.04f), _neonGold, 0f, false, "Marquee");
        Shapes.Box(bld, new Vector3(0, 0.3f + h + 2.18f, 0.32f), new Vector3(w * 0.72f, 0.06f, 0.04f), _neonGold, 0f, false, "Marquee");

        // THE LIVE CABINETS. Each one runs its own minigame; walk up to one to play.
        var scr = new[] { _neonPink, _neonBlue, _neonGold, _neonBlue };
        // k numbers the cabinets in build order and picks each one's game: left wall 0 to 3, right
        // wall 4 to 7, middle aisle 8 to 11.
        int k = 0;
        // Two long rows from the front of the hall back, both walls lined with cabinets.
        foreach (float s in new[] { -1f, 1f })
            for (int i = 0; i < 4; i++)
            {
                // Wall cabinets run from z -3.2 back to -11.0, 2.6 apart.
                float z = -3.2f - i * 2.6f;
                // x is ±(10 - 0.85) = ±9.15, with the yaw turning each cabinet toward the room;
                // screen and controls are offset by -s, toward the centre.
                float x = s * (w * 0.5f - 0.85f);
                float yaw = s < 0 ? 90f : -90f;
                Shapes.Box(bld, new Vector3(x, 1.25f, z), new Vector3(0.9f, 1.9f, 0.85f), _black, yaw, true, "Cabinet");
                Shapes.Box(bld, new Vector3(x - s * 0.44f, 1.62f, z), new Vector3(0.02f, 0.55f, 0.62f), scr[k % scr.Length], 0f, false, "Screen");
                Shapes.Box(bld, new Vector3(x - s * 0.5f, 1.05f, z), new Vector3(0.22f, 0.06f, 0.75f), _trim, 0f, false, "Controls");
                Shapes.Box(bld, new Vector3(x - s * 0.44f, 2.12f, z), new Vector3(0.02f, 0.16f, 0.7f), scr[(k + 1) % scr.Length], 0f, false, "CabinetSign");
                Cabinets.Add(Machines.ForCabinet(k));
                // The Spot stands 1.0 into the room from the cabinet centre, where a player faces
                // its screen.
                Spots.Add(new Spot { At = bld.TransformPoint(new Vector3(x - s * 1.0f, 1f, z)), Reach = 1.6f, Kind = "cab", Index = Cabinets.Count - 1 });
                k++;
            }
        // Four cabinets back to back down the middle aisle, screens facing out to each side.
        for (int i = 0; i < 2; i++)
            foreach (float s in new[] { -1f, 1f })
            {
                float z = -6.2f - i * 2.8f;
                float x = s * 0.48f;
                Shapes.Box(bld, new Vector3(x, 1.25f, z), new Vector3(0.9f, 1.9f, 0.85f), _black, 0f, true, "Cabinet");
                Shapes.Box(bld, new Vector3(x + s * 0.46f, 1.62f, z), new Vector3(0.02f, 0.55f, 0.62f), scr[k % scr.Length], 0f, false, "Screen");
                Shapes.Box(bld, new Vector3(x + s * 0.52f, 1.05f, z), new Vector3(0.22f, 0.06f, 0.75f), _trim, 0f, false, "Controls");
                Shapes.Box(bld, new Vector3(x + s * 0.46f, 2.12f, z), new Vector3(0.02f, 0.16f, 0.7f), scr[(k + 1) % scr.Length], 0f, false, "CabinetSign");
                Cabinets.Add(Machines.ForCabinet(k));
                // The paired Spots land at x ±1.48, about 3 apart, so each side of the aisle has
                // its own cabinet.
                Spots.Add(new Spot { At = bld.TransformPoint(new Vector3(x + s * 1.0f, 1f, z)), Reach = 1.5f, Kind = "cab", Index = Cabinets.Count - 1 });
                k++;
            }

        // Two AIR HOCKEY tables towards the back, a mallet at each end.
        foreach (float s in new[] { -1f, 1f })
        {
            var c = new Vector3(s * 4.6f, 0, -12.6f);
            Shapes.Box(bld, c + new Vector3(0, 0.45f, 0), new Vector3(1.2f, 0.9f, 2.2f), _neonBlue, 0f, true, "AirHockey");
            Shapes.Box(bld, c + new Vector3(0, 0.92f, 0), new Vector3(1.1f, 0.04f, 2.1f), _trim, 0f, false, "AirHockeyTop");
            Shapes.Cyl(bld, c + new Vector3(0, 0.96f, 0.6f), 0.09f, 0.04f, _neonPink, false, "Mallet");
            Shapes.Cyl(bld, c + new Vector3(0, 0.96f, -0.6f), 0.09f, 0.04f, _neonGold, false, "Mallet");
        }

        // NEON strips painted along the floor.
        foreach (float s in new[] { -1f, 1f })
            Shapes.Box(bld, new Vector3(s * 3f, 0.31f, -d * 0.5f), new Vector3(0.08f, 0.01f, d - 2f), _neonPink, 0f, false, "FloorNeon");

        // THE CLAW MACHINE on its own plinth, down the end of the room.
        var claw = new Vector3(0f, 0, -d + 1.4f);
        Shapes.Box(bld, claw + new Vector3(0, 0.75f, 0), new Vector3(1.4f, 1.2f, 1.2f), _neonPink, 0f, true, "ClawBase");
        Shapes.Box(bld, claw + new Vector3(0, 1.95f, 0), new Vector3(1.4f, 1.2f, 1.2f), _glass, 0f, true, "ClawGlass");
        // Six prizes in a 3 × 2 grid 0.4 apart, with hues spaced a sixth of the colour wheel
        // apart.
        for (int i = 0; i < 6; i++)
        {
            var m = Shapes.M("cm_hang_prize" + i, Color.HSVToRGB(i / 6f, 0.7f, 0.95f), 0.3f, 0f);
            Shapes.Ball(bld, claw + new Vector3(-0.4f + (i % 3) * 0.4f, 1.48f, -0.2f + (i / 3) * 0.4f), new Vector3(0.3f, 0.3f, 0.3f), m, "Prize");
        }
        // The claw is added after the twelve cabinets, so with Cabinets empty beforehand it sits
        // at index 12 and the log reports 13 machines.
        Cabinets.Add(Machines.Claw);
        // The Spot is 1.2 in front of the claw's centre, on the side facing the room.
        Spots.Add(new Spot { At = bld.TransformPoint(claw + new Vector3(0, 1f, 1.2f)), Reach = 1.7f, Kind = "cab", Index = Cabinets.Count - 1 });

        // The change counter by the door.
        Shapes.Box(bld, new Vector3(-3.5f, 0.85f, -2.2f), new Vector3(2.2f, 1.1f, 0.7f), _neonBlue, 0f, true, "Counter");
        Light(bld, new Vector3(0f, h - 0.3f, -5f), 12f, 1.1f, new Color(0.85f, 0.6f, 1f));
        Light(bld, new Vector3(0f, h - 0.3f, -12f), 12f, 1.1f, new Color(0.6f, 0.8f, 1f));
        Town.AddNightLight(bld, new Vector3(0f, 3.1f, 2.4f), 8f, 1.2f, new Color(1f, 0.6f, 0.9f));
        CopperMesaCore.Log.Msg($"Copper Mesa: the Mesa Arcade is open on Main Street ({Cabinets.Count} machines).");
    }

    // A water tap: hold a watering can or a water jug at it to fill it.
    public static void Tap(Transform t, Vector3 local, float yaw)
    {
        // Needed for the brass parts; the red handle and the stone drain get their own materials
        // inline.
        Mats();
        var bld = Shapes.Obj(t, "WaterTap").transform;
        bld.localPosition = local; bld.localRotation = Quaternion.Euler(0f, yaw, 0f);
        Shapes.Box(bld, new Vector3(0, 0, 0), new Vector3(0.12f, 0.12f, 0.16f), _brass, 0f, false, "Valve");
        Shapes.Box(bld, new Vector3(0, -0.12f, 0.10f), new Vector3(0.05f, 0.18f, 0.05f), _brass, 0f, false, "Spout");
        Shapes.Box(bld, new Vector3(0, 0.10f, 0.02f), new Vector3(0.16f, 0.03f, 0.03f), Shapes.M("cm_hang_red", new Color(0.75f, 0.1f, 0.08f), 0.4f, 0f), 0f, false, "Handle");
        Shapes.Box(bld, new Vector3(0, -0.78f, 0.25f), new Vector3(0.45f, 0.06f, 0.45f), Shapes.M("cm_hang_stone", new Color(0.55f, 0.52f, 0.50f), 0.1f, 0f), 0f, false, "Drain");
        // The Spot is 0.5 in front of the valve and 0.3 below it, where a held can would be.
        Spots.Add(new Spot { At = bld.TransformPoint(new Vector3(0, -0.30f, 0.50f)), Reach = 1.8f, Kind = "tap" });
    }

    // ---- INTERACTION ----

    public static void Update()
    {
        // Cleared first so a prompt from the previous call never stays on screen.
        Hint = null;
        // Each step has its own try, so a failure in one still lets the rest of Update run.
        try { FlushTexts(); } catch { }
        try { Machines.Update(); } catch { }
        // A game is on the screen. Nothing else takes your key while its running.
        if (Machines.Open) return;
        var player = Player.Local;
        // Nothing to do until a player exists and at least one building or tap has been built.
        if (player == null || Spots.Count == 0) return;
        Vector3 pp = player.transform.position;

        if (_barOpen)
        {
            bool nearBar = false;
            // The menu stays open up to 1 m beyond the bar's reach (6.2 m), so standing at the
            // edge of reach does not flicker it shut.
            foreach (var s in Spots) if (s.Kind == "bar" && Vector3.Distance(pp, s.At) < s.Reach + 1f) nearBar = true;
            if (!nearBar || Input.GetKeyDown(KeyCode.Escape)) CloseBar();
            return;
        }
        Spot best = null; float bd = float.MaxValue;
        // Picks the closest Spot among those within their own reach; for example, 1.2 m from one
        // wall cabinet's Spot and 1.4 m from its neighbour's picks the first.
        foreach (var s in Spots) { float d = Vector3.Distance(pp, s.At); if (d < s.Reach && d < bd) { bd = d; best = s; } }
        if (best == null) return;
        if (best.Kind == "bar")
        {
            Hint = $"[{FortifyApi.UseKey}] Order a drink at the bar";
            // Without a press the prompt stays up and nothing else happens.
            if (!Use()) return;
            _barOpen = true;
            // Paired with CloseMenu in CloseBar under the same "cm_bar" name.
            FortifyApi.OpenMenu("cm_bar");
        }
        else if (best.Kind == "cab")
        {
            var g = Cabinets[best.Index];
            Hint = $"[{FortifyApi.UseKey}] Play {g.Name} (${g.Cost:0})";
            if (!Use()) return;
            // Cash is only checked here; this method takes no money itself.
            if (S1API.Money.Money.GetCashBalance() < g.Cost)
            {
                Say($"You need ${g.Cost:0} in cash to play.");
                return;
            }
            // Walk away and it stops.
            Vector3 at = best.At; float reach = best.Reach + 1.2f;
            Machines.StillHere = () => Player.Local != null && Vector3.Distance(Player.Local.transform.position, at) < reach;
            Machines.Start(g);
        }
        else if (best.Kind == "tap")
        {
            // The tap only reacts while the equipped item casts to a water container.
            var held = Held();
            if (held == null) { Hint = "Water tap: hold a watering can or a water jug to fill it."; return; }
            // If the capacity can't be read it stays 0, and the item then never counts as full.
            float capacity = 0f; try { capacity = held.WaterContainerDefinition.Capacity; } catch { }
            // Counts as full within 0.01 of capacity, which avoids a useless prompt from float
            // drift.
            if (capacity > 0f && held.CurrentFillAmount >= capacity - 0.01f) { Hint = "Water tap: it's already full."; return; }
            Hint = $"[{FortifyApi.UseKey}] Fill it at the tap";
            if (!Use()) return;
            // Whatever you are holding, watering can or jug, gets filled to the top.
            try
            {
                // Fills to capacity; with no readable capacity it adds 5 to the current amount
                // instead, e.g. 2.0 becomes 7.0.
                held.SetFillAmount(capacity > 0 ? capacity : held.CurrentFillAmount + 5f);
                Say("Filled up.");
            }
            catch (Exception e) { CopperMesaCore.Log.Msg($"Copper Mesa: tap ({e.Message})."); }
        }
    }

    // Set to fake one press of the use key.
    internal static bool DevPress;

    private static bool Use()
    {
        // Cleared before returning, so one set gives exactly one simulated press.
        if (DevPress) { DevPress = false; return true; }
        return FortifyApi.KeyDown(FortifyApi.UseKey);
    }

    /// <summary>
    /// Each entry reads "index:kind@position", with one decimal place, in Spots order.
    /// </summary>
    internal static string DevList()
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < Spots.Count; i++) sb.Append(i + ":" + Spots[i].Kind + "@" + Spots[i].At.ToString("F1") + " ");
        return sb.ToString();
    }
    /// <summary>
    /// i must be a valid index into Spots, such as one listed by DevList.
    /// </summary>
    internal static Vector3 DevSpot(int i) => Spots[i].At;

    internal static string DevHeld()
    {
        var h = Held();
        // Shows the held container's fill as current/capacity to two decimals, or "nothing".
        return h == null ? "nothing" : h.Name + " " + h.CurrentFillAmount.ToString("F2") + "/" + h.WaterContainerDefinition.Capacity.ToString("F2");
    }

    // Whatever youre holding, if its a water container.
    private static WaterContainerInstance Held()
    {
        try
        {
            // Any null along the chain from the inventory to the equipped item gives null, as does
            // an item that is not a water container.
            var slot = PlayerSingleton<PlayerInventory>.Instance?.equippedSlot;
            return slot?.ItemInstance?.TryCast<WaterContainerInstance>();
        }
        catch { return null; }
    }

    /// <summary>
    /// The flag is cleared before the menu call, so the bar counts as closed even if CloseMenu
    /// throws.
    /// </summary>
    private static void CloseBar()
    {
        _barOpen = false;
        try { FortifyApi.CloseMenu("cm_bar"); } catch { }
    }

    /// <summary>
    /// Uses unscaled time, so the 3.5 s display still runs out if the game's time scale is changed.
    /// </summary>
    private static void Say(string m) { _msg = m; _msgT = Time.unscaledTime + 3.5f; }

    public static void Draw()
    {
        // The minigame is drawn first, then the message, then the drink panel.
        try { Machines.Draw(); } catch { }
        if (_msg != null && Time.unscaledTime < _msgT)
            FortifyApi.UiText(new Rect(Screen.width / 2f - 300, Screen.height - 190, 600, 30), _msg, 18, Color.white, TextAnchor.MiddleCenter, true);

        if (!_barOpen) return;
        // The panel grows 48 px per drink: with five drinks it is 120 + 240 = 360 tall, centred on
        // screen.
        float pw = 440f, ph = 120f + Drinks.Length * 48f;
        float px = Screen.width / 2f - pw / 2f, py = Screen.height / 2f - ph / 2f;
        FortifyApi.UiFill(new Rect(px, py, pw, ph), new Color(0.06f, 0.03f, 0.02f, 0.92f));
        FortifyApi.UiFrame(new Rect(px, py, pw, ph), new Color(0.95f, 0.75f, 0.35f), 2f);
        FortifyApi.UiText(new Rect(px, py + 10, pw, 30), "THE SALOON", 22, new Color(1f, 0.82f, 0.4f), TextAnchor.MiddleCenter, true);
        FortifyApi.UiText(new Rect(px, py + 40, pw, 22), "Cash $" + S1API.Money.Money.GetCashBalance().ToString("N0"),
            15, Color.white, TextAnchor.MiddleCenter, true);
        // The first button is 70 px below the top; each row is a 40 px button and an 8 px gap.
        float by = py + 70;
        foreach (var d in Drinks)
        {
            if (FortifyApi.UiButton(new Rect(px + 20, by, pw - 40, 40f), $"{d.Name}  -  ${d.Price}", true, false, 17))
            {
                // Cash is checked again at the click, because the balance can change while the
                // menu is open.
                if (S1API.Money.Money.GetCashBalance() < d.Price) Say($"You need ${d.Price} in cash.");
                else
                {
                    S1API.Money.Money.ChangeCashBalance(-d.Price, true, true);
                    // Money is already taken at this point; a failure to heal is ignored.
                    try { Player.Local?.Health?.RecoverHealth(d.Heal); } catch { }
                    Say(d.Says);
                }
            }
            by += 48f;
        }
        // With five drinks the Done button starts at py + 310 and ends at py + 346, inside the 360
        // px panel.
        if (FortifyApi.UiButton(new Rect(px + 20, by, pw - 40, 36f), "Done", true, false, 17)) CloseBar();
    }

    /// <summary>
    /// A shadowless point light placed in the parent's local frame; any failure just leaves the
    /// room without that light.
    /// </summary>
    private static void Light(Transform t, Vector3 local, float range, float intensity, Color c)
    {
        try
        {
            var go = new GameObject("Light");
            go.transform.SetParent(t, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<UnityEngine.Light>();
            l.type = LightType.Point; l.range = range; l.intensity = intensity; l.color = c;
            l.shadows = LightShadows.None;
        }
        catch { }
    }

    /// <summary>
    /// Nothing is created here; the entry waits in _pending until FlushTexts finds its parent
    /// active.
    /// </summary>
    internal static void Text(Transform parent, string text, Vector3 local, Vector2 size, Color col)
    {
        _pending.Add((parent, text, local, size, col));
    }

    private static readonly List<(Transform parent, string text, Vector3 local, Vector2 size, Color col)> _pending = new();

    /// <summary>
    /// Works on a copy and clears the queue first. Entries whose parent is still inactive are put
    /// back to wait, and entries whose parent has been destroyed are dropped.
    /// </summary>
    private static void FlushTexts()
    {
        if (_pending.Count == 0) return;
        var rest = new List<(Transform parent, string text, Vector3 local, Vector2 size, Color col)>();
        var copy = new List<(Transform parent, string text, Vector3 local, Vector2 size, Color col)>(_pending);
        _pending.Clear();
        foreach (var item in copy)
        {
            // Unity's null check is also true for a destroyed Transform, so those entries fall out
            // of the queue.
            if (item.parent != null && item.parent.gameObject.activeInHierarchy)
                MakeText(item.parent, item.text, item.local, item.size, item.col);
            else if (item.parent != null) rest.Add(item);
        }
        _pending.AddRange(rest);
    }

    private static void MakeText(Transform parent, string text, Vector3 local, Vector2 size, Color col)
    {
        try
        {
            var go = new GameObject("Title");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            // Turned 180° about Y so the text reads from the street side, positive z in the lot
            // frame.
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var t = go.AddComponent<TextMeshPro>();
            t.text = text;
            // One line that fits its sign, whatever the font is like on the day.
            t.enableAutoSizing = true;
            t.fontSizeMin = 0.5f;
            t.fontSizeMax = 40f;
            t.alignment = TextAlignmentOptions.Center;
            t.color = col;
            t.fontStyle = FontStyles.Bold;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // Kept in its own try so a failure on this setting alone doesn't skip the whole sign.
            try { t.enableWordWrapping = false; } catch { }
            t.rectTransform.sizeDelta = size;
            // Builds the text mesh now rather than waiting for the next render update.
            t.ForceMeshUpdate(false, false);
        }
        catch (Exception e)
        {
            // A failed sign is only logged and is not put back in the queue.
            CopperMesaCore.Log.Msg($"Copper Mesa: sign text skipped ({e.Message}).");
        }
    }

}
