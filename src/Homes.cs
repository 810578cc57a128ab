/*
 * Builds up to three adobe houses on town lots, records which ones the player owns, and drives
 * them each frame. Build is called once per lot. It makes the geometry and the point lights and
 * queues the sign texts, which TownActive(true) turns into TextMeshPro objects. Load and
 * TownActive clear each home's Applied flag, so the next Update calls Apply, which registers or
 * removes the yard build area and the indoor shelter to match ownership. Update also shows the
 * purchase hint near a sign, buys on the use key, swings doors for the owner and swaps materials
 * and lights at night. Buy and BuyIndex take payment from the bank first, then from cash, and add
 * the index to State.Owned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CopperMesaMod;

/// <summary>
/// Homes for sale on Mesa Avenue. Each is built on its lot with a FOR SALE sign in the yard; buying one
/// makes the yard a build area and the inside a shelter, opens the front door as you walk up and turns
/// the lights on at night.
/// </summary>
internal static class Homes
{
    /// <summary>
    /// Storage key for the ownership record, shared by Load and Save through FortifyApi GetData and
    /// SetData.
    /// </summary>
    private const string SaveKey = "CopperMesaHomes";

    /// <summary>
    /// Prompt for a player standing near a sign. Update resets it to null at the start of every
    /// call, so it stays set only while the player is within 3 units of a sign.
    /// </summary>
    public static string Hint;
    /// <summary>
    /// Set by Load. Until then Update returns early and SetSign treats every home as unowned, so
    /// all signs read FOR SALE.
    /// </summary>
    private static bool _ready;
    private static bool _night;
    /// <summary>
    /// When false, the next night check re-applies materials and lights even if day or night hasn't
    /// changed. ClearBuilt, TownActive and Apply clear it.
    /// </summary>
    private static bool _nightKnown;
    /// <summary>
    /// Unscaled time of the next night check, pushed 2 seconds ahead each time the check runs.
    /// </summary>
    private static float _checkAt;
    /// <summary>
    /// Zero means the one-time note timer hasn't started yet. Update sets it 30 seconds ahead on
    /// its first eligible frame.
    /// </summary>
    private static float _noteAt;
    /// <summary>
    /// Counts Build calls and supplies each home's index and price slot. It still increments for
    /// the fourth and later lots, which get no house.
    /// </summary>
    private static int _built;

    /// <summary>
    /// Created once by Mats on the first Build, which checks _glass for null.
    /// </summary>
    private static Material _glass, _glassLit, _lampOff, _lampOn, _trim, _floor, _rug, _sign;
    private static float _signCheckAt;
    private static Material _band, _post;
    private static Material _wall, _roof, _door, _beam, _blue;

    /// <summary>
    /// Both balances read as 0 if the S1API call throws, so a failing lookup makes a home look
    /// unaffordable instead of raising an error.
    /// </summary>
    private static float Bank { get { try { return S1API.Money.Money.GetOnlineBalance(); } catch { return 0f; } } }
    private static float Cash { get { try { return S1API.Money.Money.GetCashBalance(); } catch { return 0f; } } }

    /// <summary>
    /// Prices by build order: the first built home costs 24,000, the second 32,000 and the third
    /// 28,000. Listing uses the same slots.
    /// </summary>
    private static readonly float[] Prices = { 24000f, 32000f, 28000f };

    /// <summary>
    /// Built homes in build order. Index is taken from _built, and ClearBuilt resets both the list
    /// and the counter together.
    /// </summary>
    public static readonly List<Home> All = new();
    /// <summary>
    /// Owned indices and the Told flag. Load replaces the whole record.
    /// </summary>
    public static HomesSave State = new();

    /// <summary>
    /// Ownership is by index, the build-order slot, not by lot name.
    /// </summary>
    public static bool Owned(int i) => State.Owned.Contains(i);

    /// <summary>
    /// Starts from an empty record, so a missing or empty save, a null result from deserializing,
    /// or a read error all mean nothing is owned. Clearing Applied afterwards makes Update re-run
    /// Apply for every home with the loaded ownership.
    /// </summary>
    public static void Load()
    {
        State = new HomesSave();
        try { string json = S2_CM.FybCommon.FortifyApi.GetData(SaveKey); if (!string.IsNullOrEmpty(json)) State = System.Text.Json.JsonSerializer.Deserialize<HomesSave>(json) ?? new HomesSave(); }
        catch (Exception e) { CopperMesaCore.Log.Warning("Copper Mesa: couldn't read which homes you own (" + e.Message + ")."); State = new HomesSave(); }
        _ready = true;
        foreach (var h in All) h.Applied = false;
    }

    /// <summary>
    /// Serializes the whole State. A failure is only logged.
    /// </summary>
    public static void Save()
    {
        try { S2_CM.FybCommon.FortifyApi.SetData(SaveKey, System.Text.Json.JsonSerializer.Serialize(State)); }
        catch (Exception e) { CopperMesaCore.Log.Warning("Copper Mesa: couldn't save your homes (" + e.Message + ")."); }
    }

    /// <summary>
    /// Makes the sign texts queued by Build, once the town is active.
    /// </summary>
    private static void MakeTexts()
    {
        // Called on each town activation. An empty queue returns at once.
        if (_pending.Count == 0) return;
        foreach (var t in _pending)
        {
            // A Unity parent that compares equal to null has been destroyed since Build, so its
            // text is skipped.
            if (t.Parent == null) continue;
            var tmp = Text(t.Parent, t.Text, t.Local, t.Size, t.Color);
            // Only the main board entry carries a Home. It was queued with empty text, and SetSign
            // fills in FOR SALE or SOLD. If Text returned null, SetSign returns early for that
            // home.
            if (t.Home != null) { t.Home.Text = tmp; SetSign(t.Home); }
        }
        // Cleared so a later activation doesn't create the texts a second time.
        _pending.Clear();
    }

    /// <summary>
    /// Build adds three entries per home, MakeTexts drains the queue, and ClearBuilt discards it.
    /// </summary>
    private static readonly List<PendingText> _pending = new();
    private struct PendingText
    {
        public Home Home;
        public Transform Parent;
        public string Text;
        public Vector3 Local;
        public Vector2 Size;
        public Color Color;
    }

    /// <summary>
    /// Runtime data for one house. W and D are the footprint, Front is the yard depth in front of
    /// the house, and Sign is the world point used for the purchase distance test.
    /// </summary>
    public sealed class Home
    {
        public int Index;
        public string Name;
        public float Price;
        public Transform Root;
        public Transform Hinge;
        public float W;
        public float D;
        /// <summary>
        /// Yard depth taken from the lot. It sets the path length, the yard wall position and how
        /// far forward InYard reaches.
        /// </summary>
        public float Front;
        public float WallHeight;
        public float BaseY;
        public Il2CppTMPro.TextMeshPro Text;
        public Vector3 Sign;
        public GameObject SignRoot;
        /// <summary>
        /// Door progress from 0 (closed) to 1 (open). Update eases it and rotates Hinge to match.
        /// </summary>
        public float Open;
        /// <summary>
        /// True once Apply has matched the build area and shelter to ownership. Clearing it makes
        /// Update re-apply.
        /// </summary>
        public bool Applied;
        /// <summary>
        /// Cached sign state: -1 not yet set, 0 sold and board hidden, 1 for sale. Update compares
        /// it with ownership to decide when to call SetSign.
        /// </summary>
        public int SignShown = -1;
        /// <summary>
        /// Outer window panes plus the ceiling and porch fittings. Update tells bulbs from glass by
        /// whether the object name contains "Light".
        /// </summary>
        public readonly List<Renderer> Lit = new();
        public readonly List<Light> Lights = new();
    }

    /// <summary>
    /// Removes the build area and shelter for every home, then forgets the homes. Resetting _built
    /// makes the next Build start again at index 0 and the first price. State and _ready are left
    /// as they are.
    /// </summary>
    public static void ClearBuilt()
    {
        _pending.Clear();
        foreach (var h in All)
        {
            S2_CM.FybCommon.FortifyApi.RemoveBuildArea("coppermesa_home_" + h.Index);
            S2_CM.FybCommon.FortifyApi.RemoveShelter("coppermesa_home_" + h.Index);
        }
        All.Clear();
        Hint = null;
        _nightKnown = false;
        _noteAt = 0f;
        _built = 0;
    }

    /// <summary>
    /// Clearing Applied either way lets the next Update re-register owned homes. On deactivation
    /// the areas are removed at once, and _nightKnown is reset so lights are re-applied on the next
    /// check.
    /// </summary>
    public static void TownActive(bool on)
    {
        // Sign texts are made when the town becomes active rather than while it is built.
        if (on) { try { MakeTexts(); } catch (Exception e) { CopperMesaCore.Log.Msg("Copper Mesa: sign text skipped (" + e.Message + ")."); } }
        foreach (var h in All) h.Applied = false;
        if (!on)
            foreach (var h in All)
            {
                S2_CM.FybCommon.FortifyApi.RemoveBuildArea("coppermesa_home_" + h.Index);
                S2_CM.FybCommon.FortifyApi.RemoveShelter("coppermesa_home_" + h.Index);
            }
        _nightKnown = false;
    }

    private static void Mats()
    {
        _glass = Shapes.M("home_glass", new Color(0.16f, 0.20f, 0.25f), 0.85f, 0.1f);
        // Lit variants of the window glass and the lamp fittings, used at night in owned houses.
        _glassLit = S2_CM.FybCommon.FortifyApi.Emissive("cm_home_glasslit", new Color(0.95f, 0.8f, 0.55f), new Color(1.6f, 1.15f, 0.6f), 0.6f);
        _lampOff = Shapes.M("home_lampoff", new Color(0.85f, 0.85f, 0.8f), 0.6f, 0f);
        _lampOn = S2_CM.FybCommon.FortifyApi.Emissive("cm_home_lampon", new Color(1.0f, 0.92f, 0.75f), new Color(3.2f, 2.6f, 1.6f), 0.6f);
        _trim = Shapes.M("home_trim", new Color(0.93f, 0.90f, 0.84f), 0.25f, 0f);
        _floor = Shapes.M("home_tiles", new Color(0.66f, 0.36f, 0.24f), 0.35f, 0f);
        _rug = Shapes.M("home_rug", new Color(0.20f, 0.42f, 0.50f), 0.05f, 0f);
        _sign = Shapes.M("home_sign", new Color(0.95f, 0.94f, 0.9f), 0.3f, 0f);
        _band = Shapes.M("home_signband", new Color(0.72f, 0.36f, 0.16f), 0.3f, 0f);
        _post = Shapes.M("home_post", new Color(0.3f, 0.22f, 0.15f), 0.2f, 0f);
        _wall = Shapes.M("home_adobe", new Color(0.86f, 0.66f, 0.48f), 0.1f, 0f);
        _roof = Shapes.M("home_roof", new Color(0.55f, 0.45f, 0.36f), 0.1f, 0f);
        _door = Shapes.M("home_door", new Color(0.42f, 0.25f, 0.13f), 0.3f, 0f);
        _beam = Shapes.M("home_viga", new Color(0.36f, 0.24f, 0.14f), 0.15f, 0f);
        _blue = Shapes.M("home_blue", new Color(0.16f, 0.42f, 0.6f), 0.3f, 0f);
    }

    /// <summary>
    /// Builds one house in the lot's own frame: the adobe house, its yard wall and path, and the
    /// FOR SALE sign in the yard.
    /// </summary>
    public static void Build(Transform parent, Lot lot)
    {
        // Materials are made on first use only, keyed on _glass.
        if (_glass == null) Mats();
        // The index is taken before the limit check, so with three prices a fourth lot advances
        // _built to 4 and returns without a house.
        int i = _built++;
        if (i >= Prices.Length) return;
        float w = 10f, d = 8.5f;
        // Without a lot name the first home is called "Home 1". Price comes from the build slot.
        var h = new Home { Index = i, Name = lot.Name ?? "Home " + (i + 1), Price = Prices[i], W = w, D = d, Front = lot.Yard, WallHeight = 3.4f, BaseY = 0.35f };
        var root = Shapes.Obj(parent, "Home_" + h.Name.Replace(" ", "")).transform;
        root.localPosition = lot.Local; root.localRotation = lot.Rot; h.Root = root;
        // Registers the house with PropKit as cm_home plus the index. The root and the ownership
        // test are passed as lambdas, so they are read when PropKit calls them, and a later
        // purchase is picked up without re-registering. The area passed is 9.3 by 7.8 and the
        // height 3.3.
        Schedule2.Game.PropKit.Register("cm_home" + i, "Copper Mesa - " + h.Name,
            () => h.Root, new Vector3(0f, h.BaseY + 0.02f, 0f), w - 0.7f, d - 0.7f,
            () => Owned(h.Index), h.WallHeight - 0.1f, false);
        // Dock point in the yard: x = -4.2 and z = 4.25 + Front / 2 with the default 10 by 8.5
        // footprint.
        Schedule2.Game.PropKit.SetDock("cm_home" + i, new Vector3(-w * 0.42f, 0.05f, d * 0.5f + h.Front * 0.5f), 0f);
        Hangouts.Tap(root, new Vector3(w * 0.5f + 0.1f, 0.95f, d * 0.2f), 90f);

        // slab is the wall thickness and fz = 4.25 is the front face, half the depth.
        float Wh = h.WallHeight, fd = h.BaseY, slab = 0.3f, fz = d * 0.5f;
        Shapes.Box(root, new Vector3(0f, fd * 0.5f, 0f), new Vector3(w + 0.3f, fd, d + 0.3f), _roof, 0f, true, "Foundation");
        Shapes.Box(root, new Vector3(0f, fd + 0.01f, 0f), new Vector3(w - slab * 2f, 0.02f, d - slab * 2f), _floor, 0f, false, "Tiles");
        Shapes.Box(root, new Vector3(0f, fd + 0.025f, -d * 0.05f), new Vector3(w * 0.4f, 0.012f, d * 0.38f), _rug, 0f, false, "Rug");
        // Back wall. Side walls. Front walls with the door gap.
        Shapes.Box(root, new Vector3(0f, fd + Wh * 0.5f, -fz + slab * 0.5f), new Vector3(w, Wh, slab), _wall, 0f, true, "BackWall");
        foreach (float dx in new[] { -1f, 1f })
            Shapes.Box(root, new Vector3(dx * (w * 0.5f - slab * 0.5f), fd + Wh * 0.5f, 0f), new Vector3(slab, Wh, d), _wall, 0f, true, "SideWall");
        float doorW = 1.3f, doorH = 2.3f, doorX = -w * 0.15f;
        // With doorX = -1.5 the gap spans -2.15 to -0.85. The left front piece is 2.85 wide from x
        // = -5 and the right piece 5.85 wide to x = 5. The lintel then fills the gap from 2.3 up
        // to the 3.4 wall top.
        float left = doorX - doorW * 0.5f - -w * 0.5f, right = w * 0.5f - (doorX + doorW * 0.5f);
        Shapes.Box(root, new Vector3(-w * 0.5f + left * 0.5f, fd + Wh * 0.5f, fz - slab * 0.5f), new Vector3(left, Wh, slab), _wall, 0f, true, "FrontWall");
        Shapes.Box(root, new Vector3(w * 0.5f - right * 0.5f, fd + Wh * 0.5f, fz - slab * 0.5f), new Vector3(right, Wh, slab), _wall, 0f, true, "FrontWall");
        Shapes.Box(root, new Vector3(doorX, fd + doorH + (Wh - doorH) * 0.5f, fz - slab * 0.5f), new Vector3(doorW, Wh - doorH, slab), _wall, 0f, true, "Lintel");
        // The door: a frame piece and a hinged leaf so it opens when you walk up.
        Shapes.Box(root, new Vector3(doorX, fd + doorH + 0.08f, fz + 0.03f), new Vector3(doorW + 0.3f, 0.16f, 0.08f), _beam, 0f, false, "DoorBeam");
        // The hinge sits at the door's left edge, and the leaf is offset half its width from it,
        // so rotating the hinge about Y swings the door around that edge.
        var hinge = Shapes.Obj(root, "Hinge").transform; hinge.localPosition = new Vector3(doorX - doorW * 0.5f + 0.04f, fd, fz - slab * 0.5f); h.Hinge = hinge;
        Shapes.Box(hinge, new Vector3(doorW * 0.5f - 0.04f, doorH * 0.5f, 0f), new Vector3(doorW - 0.1f, doorH - 0.04f, 0.08f), _door, 0f, true, "Door");
        Shapes.Box(hinge, new Vector3(doorW - 0.3f, 1.0f, 0.06f), new Vector3(0.07f, 0.07f, 0.06f), _band, 0f, false, "Handle");
        // Flat roof with a low parapet, and a ceiling.
        Shapes.Box(root, new Vector3(0f, fd + Wh + 0.08f, 0f), new Vector3(w + 0.1f, 0.16f, d + 0.1f), _roof, 0f, true, "Roof");
        Shapes.Box(root, new Vector3(0f, fd + Wh - 0.06f, 0f), new Vector3(w - 0.4f, 0.12f, d - 0.4f), _trim, 0f, false, "Ceiling");
        foreach (float side in new[] { -1f, 1f })
            Shapes.Box(root, new Vector3(side * (w * 0.5f - 0.15f), fd + Wh + 0.45f, 0f), new Vector3(0.3f, 0.6f, d + 0.1f), _wall, 0f, false, "Parapet");
        Shapes.Box(root, new Vector3(0f, fd + Wh + 0.45f, fz - 0.15f), new Vector3(w + 0.1f, 0.6f, 0.3f), _wall, 0f, false, "Parapet");
        Shapes.Box(root, new Vector3(0f, fd + Wh + 0.45f, -fz + 0.15f), new Vector3(w + 0.1f, 0.6f, 0.3f), _wall, 0f, false, "Parapet");
        // Vigas sticking out of the front wall below the roof.
        for (int b = 0; b < 6; b++)
        {
            // Six vigas spread evenly from x = -4.1 to 4.1 in steps of (10 - 1.8) / 5 = 1.64.
            float bx = -w * 0.5f + 0.9f + b * (w - 1.8f) / 5f;
            var vv = Shapes.Cyl(root, new Vector3(bx, fd + Wh - 0.25f, fz + 0.25f), 0.11f, 0.8f, _beam, false, "Viga");
            // Cylinders are turned 90 degrees about X so they stick out of the front wall along z.
            vv.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }
        // A front window, one each side and one at the back, then the ceiling and porch lights.
        float winH = 1.2f;
        foreach (float wx in new[] { w * 0.22f })
            Window(h, root, new Vector3(wx, fd + 1.55f, fz), Vector3.forward, 1.3f, winH, slab);
        foreach (float side in new[] { -1f, 1f })
            Window(h, root, new Vector3(side * w * 0.5f, fd + 1.55f, -d * 0.1f), new Vector3(side, 0f, 0f), 1.1f, 1.1f, slab);
        Window(h, root, new Vector3(0f, fd + 1.55f, -fz), Vector3.back, 1.2f, 1.1f, slab);
        var bulb = Shapes.Box(root, new Vector3(0f, fd + Wh - 0.16f, 0f), new Vector3(0.5f, 0.08f, 0.5f), _lampOff, 0f, false, "CeilingLight");
        // Both fittings are named with "Light", so Update gives them the lamp materials rather
        // than glass.
        h.Lit.Add(bulb.GetComponent<Renderer>());
        var porch = Shapes.Box(root, new Vector3(doorX + doorW * 0.5f + 0.4f, fd + 2.1f, fz + 0.12f), new Vector3(0.2f, 0.3f, 0.16f), _lampOff, 0f, false, "PorchLight");
        h.Lit.Add(porch.GetComponent<Renderer>());
        // The ceiling light has range 9 and the porch light range 5. Both start disabled until a
        // night check turns them on.
        AddLight(h, root, new Vector3(0f, fd + Wh - 0.4f, 0f), 9f, 1.4f);
        AddLight(h, root, new Vector3(doorX + doorW * 0.5f + 0.4f, fd + 2f, fz + 0.6f), 5f, 0.8f);

        // The front doorstep and the path to the street.
        Shapes.Box(root, new Vector3(doorX, 0.15f, fz + 0.45f), new Vector3(doorW + 0.5f, 0.3f, 0.7f), _roof, 0f, true, "Step");
        // The path runs from 0.8 in front of the wall to the yard front, Front - 0.8 long plus 0.3
        // of overlap, centred halfway along.
        Shapes.Box(root, new Vector3(doorX, 0.03f, fz + 0.8f + (h.Front - 0.8f) * 0.5f), new Vector3(doorW - 0.1f, 0.06f, h.Front - 0.8f + 0.3f), _roof, 0f, false, "Path");

        // A low adobe yard wall across the front with a gap for the path.
        float wallZ = fz + h.Front - 0.6f, gapL = doorX - 0.9f, gapR = doorX + 0.9f, sideX = -w * 0.5f - 1.5f, sideR = w * 0.5f + 1.5f;
        Shapes.Box(root, new Vector3((sideX + gapL) * 0.5f, 0.45f, wallZ), new Vector3(gapL - sideX, 0.9f, 0.35f), _wall, 0f, true, "YardWall");
        Shapes.Box(root, new Vector3((gapR + sideR) * 0.5f, 0.45f, wallZ), new Vector3(sideR - gapR, 0.9f, 0.35f), _wall, 0f, true, "YardWall");
        // The FOR SALE sign on a post inside the yard wall.
        var signAt = new Vector3(w * 0.3f, 0f, wallZ - 0.7f);
        var signP = Shapes.Obj(root, "ForSaleSign").transform;
        // Every sign part is parented under SignRoot so SetSign can hide them all with one
        // SetActive.
        h.SignRoot = signP.gameObject;
        Shapes.Box(signP, signAt + new Vector3(0f, 0.06f, 0f), new Vector3(0.36f, 0.12f, 0.36f), _wall, 0f, false, "SignFoot");
        Shapes.Box(signP, signAt + new Vector3(0f, 0.95f, 0f), new Vector3(0.1f, 1.9f, 0.10f), _post, 0f, false, "SignPost");
        Shapes.Box(signP, signAt + new Vector3(0f, 1.93f, 0f), new Vector3(0.16f, 0.06f, 0.16f), _band, 0f, false, "SignCap");
        // The board hangs from an arm on two hooks, with a band across the top and a rider below.
        Shapes.Box(signP, signAt + new Vector3(0.7f, 1.78f, 0f), new Vector3(1.45f, 0.07f, 0.08f), _post, 0f, false, "SignArm");
        Shapes.Box(signP, signAt + new Vector3(0.36f, 1.74f, 0f), new Vector3(0.04f, 0.08f, 0.04f), _post, 0f, false, "SignHook");
        Shapes.Box(signP, signAt + new Vector3(1.0f, 1.74f, 0f), new Vector3(0.04f, 0.08f, 0.04f), _post, 0f, false, "SignHook");
        Shapes.Box(signP, signAt + new Vector3(0.68f, 1.28f, 0f), new Vector3(1.22f, 0.84f, 0.06f), _band, 0f, false, "SignFrame");
        Shapes.Box(signP, signAt + new Vector3(0.68f, 1.28f, 0f), new Vector3(1.10f, 0.72f, 0.075f), _sign, 0f, false, "SignBoard");
        Shapes.Box(signP, signAt + new Vector3(0.68f, 1.56f, 0f), new Vector3(1.10f, 0.15f, 0.085f), _band, 0f, false, "SignBand");
        Shapes.Box(signP, signAt + new Vector3(0.68f, 0.76f, 0f), new Vector3(0.8f, 0.2f, 0.05f), _sign, 0f, false, "SignRider");
        Shapes.Box(signP, signAt + new Vector3(0.38f, 0.89f, 0f), new Vector3(0.02f, 0.08f, 0.02f), _post, 0f, false, "RiderLink");
        Shapes.Box(signP, signAt + new Vector3(0.98f, 0.89f, 0f), new Vector3(0.02f, 0.08f, 0.02f), _post, 0f, false, "RiderLink");
        // A world point near the board centre, captured at build time. Update's 3-unit hint test
        // measures from it.
        h.Sign = root.TransformPoint(signAt + new Vector3(0.68f, 1.2f, 0f));
        // The texts are queued and made when the town becomes active.
        _pending.Add(new PendingText { Home = h, Parent = signP, Text = "", Local = signAt + new Vector3(0.68f, 1.24f, 0.04f), Size = new Vector2(0.98f, 0.50f), Color = new Color(0.12f, 0.12f, 0.14f) });
        _pending.Add(new PendingText { Parent = signP, Text = "COPPER MESA REALTY", Local = signAt + new Vector3(0.68f, 1.56f, 0.045f), Size = new Vector2(1.0f, 0.12f), Color = Color.white });
        _pending.Add(new PendingText { Parent = signP, Text = "WALK IN  -  MOVE IN", Local = signAt + new Vector3(0.68f, 0.76f, 0.03f), Size = new Vector2(0.72f, 0.12f), Color = new Color(0.55f, 0.27f, 0.10f) });
        All.Add(h);
        // Text is still null here, so this only sets SignShown and hides the board if the home is
        // already owned.
        SetSign(h);
    }

    /// <summary>
    /// The normal's axis picks the orientation. For x-facing windows the thin size goes on x,
    /// otherwise on z. The frame sits 0.03 out and the outer pane 0.06 out, in front of the frame.
    /// The inner pane sits behind the wall at th + 0.01, so it shows from inside. Only the outer
    /// pane joins Lit, so only the outside swaps to the lit glass.
    /// </summary>
    private static void Window(Home home, Transform t, Vector3 at, Vector3 normal, float w, float h, float th)
    {
        bool onX = Mathf.Abs(normal.x) > 0.5f;
        var frame = onX ? new Vector3(0.08f, h + 0.22f, w + 0.22f) : new Vector3(w + 0.22f, h + 0.22f, 0.08f);
        var pane = onX ? new Vector3(0.05f, h, w) : new Vector3(w, h, 0.05f);
        Shapes.Box(t, at + normal * 0.03f, frame, _blue, 0f, false, "Frame");
        home.Lit.Add(Shapes.Box(t, at + normal * 0.06f, pane, _glass, 0f, false, "Glass").GetComponent<Renderer>());
        Shapes.Box(t, at - normal * (th + 0.01f), pane, _glass, 0f, false, "GlassIn");
    }

    /// <summary>
    /// A shadowless warm point light that starts disabled. Update's night check turns it on. If
    /// creating it throws, the home simply has no Light and the fitting material still changes.
    /// </summary>
    private static void AddLight(Home home, Transform t, Vector3 at, float range, float intensity)
    {
        try
        {
            var o = new GameObject("Light");
            o.transform.SetParent(t, false);
            o.transform.localPosition = at;
            var l = o.AddComponent<Light>();
            l.type = LightType.Point; l.range = range; l.intensity = intensity; l.color = new Color(1f, 0.85f, 0.65f); l.shadows = LightShadows.None;
            l.enabled = false;
            home.Lights.Add(l);
        }
        catch { /* no light, the bulb still reads as lit */ }
    }

     /// <summary>
     /// Turned 180 degrees about Y so it reads from the street side, matching the +z offsets of the
     /// queued positions. With auto sizing between 0.3 and 30 and no wrapping, each line shrinks to
     /// fit the sizeDelta box. Returns null on failure.
     /// </summary>
     private static Il2CppTMPro.TextMeshPro Text(Transform parent, string text, Vector3 local, Vector2 size, Color col)
     {
         try
         {
             var go = new GameObject("Text"); go.transform.SetParent(parent, false);
             go.transform.localPosition = local; go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
             var t = go.AddComponent<Il2CppTMPro.TextMeshPro>();
             t.text = text; t.enableAutoSizing = true; t.fontSizeMin = 0.3f; t.fontSizeMax = 30f;
             t.alignment = Il2CppTMPro.TextAlignmentOptions.Center; t.color = col; t.fontStyle = Il2CppTMPro.FontStyles.Bold;
             t.textWrappingMode = Il2CppTMPro.TextWrappingModes.NoWrap; t.rectTransform.sizeDelta = size;
             t.ForceMeshUpdate(false, false);
             return t;
         }
         catch (Exception e) { CopperMesaCore.Log.Msg("Copper Mesa: sign text skipped (" + e.Message + ")."); return null; }
     }

    private static void SetSign(Home h)
    {
        try
        {
            // A home counts as owned only after Load has run.
            bool mine = _ready && Owned(h.Index);
            // The board disappears once the house is yours.
            h.SignShown = mine ? 0 : 1;
            // The board is hidden when owned, but the text is still rewritten to SOLD below.
            if (h.SignRoot != null) h.SignRoot.SetActive(!mine);
            if (h.Text == null) return;
            // For sale at 24,000 this reads "FOR SALE" and then the upper-cased name with
            // "$24,000" at 60% size. N0 uses the current culture's separators.
            h.Text.text = mine ? "SOLD\n<size=60%>" + h.Name.ToUpperInvariant() + "</size>"
                : $"FOR SALE\n<size=60%>{h.Name.ToUpperInvariant()}  ${h.Price:N0}</size>";
            h.Text.color = mine ? new Color(0.1f, 0.45f, 0.2f) : new Color(0.12f, 0.12f, 0.14f);
        }
        catch { /* a sold house just has a plainer sign */ }
    }

    /// <summary>
    /// Yard test in the home's local frame with the default size: |x| &lt;= 6.4, z from -6.75 (2.5
    /// behind the house) to 4.25 + Front, and y from -1.5 to 7.75. It includes the house itself.
    /// </summary>
    private static bool InYard(Home h, Vector3 p)
    {
        if (h.Root == null) return false;
        var l = h.Root.InverseTransformPoint(p);
        return Mathf.Abs(l.x) <= h.W * 0.5f + 1.4f
            && l.z >= -h.D * 0.5f - 2.5f && l.z <= h.D * 0.5f + h.Front
            && l.y > -1.5f && l.y < h.BaseY + h.WallHeight + 4f;
    }

    /// <summary>
    /// Interior test with the default size: |x| &lt; 4.85, |z| &lt; 4.1 and 0 &lt; y &lt; 3.75,
    /// strictly inside these bounds.
    /// </summary>
    private static bool InHouse(Home h, Vector3 p)
    {
        if (h.Root == null) return false;
        var l = h.Root.InverseTransformPoint(p);
        return Mathf.Abs(l.x) < h.W * 0.5f - 0.15f && Mathf.Abs(l.z) < h.D * 0.5f - 0.15f
            && l.y > 0f && l.y < h.BaseY + h.WallHeight;
    }

    private static void Apply(Home h)
    {
        // Marked applied before any registration, so Update won't call this again until Load or
        // TownActive clears the flag.
        h.Applied = true;
        SetSign(h);
        string area = "coppermesa_home_" + h.Index;
        // An unowned home has both areas removed under its name.
        if (!Owned(h.Index)) { S2_CM.FybCommon.FortifyApi.RemoveBuildArea(area); S2_CM.FybCommon.FortifyApi.RemoveShelter(area); return; }
        // The yard is where you build, and the inside is sheltered from the weather.
        S2_CM.FybCommon.FortifyApi.AddBuildArea(area, p => InYard(h, p), h.Root);
        S2_CM.FybCommon.FortifyApi.AddShelter(area, p => InHouse(h, p));
        // Forces the next night check to re-apply lights for the newly owned home. That check
        // still waits for _checkAt.
        _nightKnown = false;
    }

    /// <summary>
    /// The homes as (index, name, price). Before the lots are built the answer comes from the town plan's
    /// "forsale" lots.
    /// </summary>
    internal static List<(int, string, float)> Listing()
    {
        // Once homes are built they are listed directly, with their own indices and prices.
        var r = new List<(int, string, float)>();
        if (All.Count > 0) { foreach (var h in All) r.Add((h.Index, h.Name, h.Price)); return r; }
        try
        {
            Town.LoadPlan();
            int i = 0;
            foreach (var l in Town.Lots)
            {
                // Before building, indices count the "forsale" lots in plan order, capped at the
                // number of prices. Any failure gives an empty list.
                if (l.Kind != "forsale") continue;
                if (i >= Prices.Length) break;
                r.Add((i, l.Name ?? "Home " + (i + 1), Prices[i]));
                i++;
            }
        }
        catch { /* no plan, no listing */ }
        return r;
    }

    /// <summary>
    /// Buys a home by its listing index. If the lot is already built this is Buy() once savings and cash
    /// cover the price; otherwise the money is taken, bank first then cash, and the home is marked as owned
    /// before it is built.
    /// </summary>
    internal static void BuyIndex(int i, string name, float price)
    {
        // An index already owned does nothing.
        if (Owned(i)) return;
        foreach (var h in All)
            if (h.Index == i)
            {
                // For a built home the Home's own price is used and the price argument is ignored.
                // Buy takes the payment.
                if (Bank + Cash < h.Price) S2_CM.FybCommon.FortifyApi.Notify("Not enough money", name + " costs $" + h.Price.ToString("N0") + ".");
                else Buy(h);
                return;
            }
        // Unbuilt home: with price 28,000, bank 10,000 and cash 20,000, an online transaction of
        // -10,000 is made, then cash drops by 18,000.
        float bank = Bank;
        try
        {
            if (bank >= price) S1API.Money.Money.CreateOnlineTransaction("Copper Mesa Realty", -price, 1f, name + " in Copper Mesa");
            else
            {
                // This reads cash straight from S1API rather than through Cash, so a failure here
                // goes to the catch and counts as a failed payment.
                if (bank + S1API.Money.Money.GetCashBalance() < price)
                { S2_CM.FybCommon.FortifyApi.Notify("Not enough money", name + " costs $" + price.ToString("N0") + "."); return; }
                if (bank > 0f) S1API.Money.Money.CreateOnlineTransaction("Copper Mesa Realty", -bank, 1f, name + " in Copper Mesa");
                S1API.Money.Money.ChangeCashBalance(-(price - bank), true, true);
            }
        }
        catch (Exception e) { CopperMesaCore.Log.Warning("Copper Mesa: the payment didn't go through (" + e.Message + ")."); return; }
        // Only ownership is recorded. There is no Home to apply yet, so once it is built and
        // Update runs, Apply registers its areas.
        if (!State.Owned.Contains(i)) State.Owned.Add(i);
        S2_CM.FybCommon.FortifyApi.Notify(name + " is yours", "Take the bus out to Copper Mesa: the front door opens as you walk up. Build and grow in it like any of your properties.");
        CopperMesaCore.Log.Msg($"Copper Mesa: bought {name} for ${price:N0} (before visiting).");
    }

    /// <summary>
    /// Takes the deed. The money goes to Copper Mesa Realty, savings first, then cash.
    /// </summary>
    internal static void Buy(Home h)
    {
        // There is no balance check here. The sign prompt and BuyIndex call this only when bank
        // plus cash cover the price.
        float bank = Bank, price = h.Price;
        try
        {
            // A bank balance that covers the price pays it all online.
            if (bank >= price) S1API.Money.Money.CreateOnlineTransaction("Copper Mesa Realty", -price, 1f, h.Name + " in Copper Mesa");
            else
            {
                // Otherwise the whole bank balance is spent first and cash covers the rest. If
                // Bank read 0 after an error, the whole price comes from cash.
                if (bank > 0f) S1API.Money.Money.CreateOnlineTransaction("Copper Mesa Realty", -bank, 1f, h.Name + " in Copper Mesa");
                S1API.Money.Money.ChangeCashBalance(-(price - bank), true, true);
            }
        }
        catch (Exception e) { CopperMesaCore.Log.Warning("Copper Mesa: the payment didn't go through (" + e.Message + ")."); return; }
        // Ownership is recorded only after the payment steps finish without throwing.
        if (!State.Owned.Contains(h.Index)) State.Owned.Add(h.Index);
        // Applied straight away, so the build area, shelter and SOLD sign don't wait for Update's
        // clocks.
        Apply(h);
        S2_CM.FybCommon.FortifyApi.Notify(h.Name + " is yours", S2_CM.FybCommon.FortifyApi.Linked
            ? "The front door opens as you walk up. Furnish it with Fortify Your Base items, inside and out in the yard."
            : "The front door opens as you walk up, and the lights come on at night. Make it yours.");
        CopperMesaCore.Log.Msg($"Copper Mesa: bought {h.Name} for ${price:N0}.");
    }

    /// <summary>Dev: stand at the next home's sign each time, facing the house.</summary>
    private static int _devNext;
    /// <summary>
    /// Cycles through the homes with a modulo, so repeated calls wrap round.
    /// </summary>
    public static void DevNext()
    {
        if (All.Count == 0) return;
        var h = All[_devNext++ % All.Count];
        // Stands at x = 3.68, in line with the board centre, 1 unit past the yard front, looking
        // at the house root.
        Place.Teleport(h.Root.TransformPoint(new Vector3(h.W * 0.3f + 0.68f, 0.2f, h.D * 0.5f + h.Front + 1f)), h.Root.position);
        CopperMesaCore.Log.Msg($"Copper Mesa dev: at {h.Name}'s sign {Place.Fmt(h.Sign)} (owned {Owned(h.Index)}).");
    }

    public static void Update()
    {
        Hint = null;
        // Nothing runs until Load has set _ready, a home is built and FortifyApi reports its data
        // is ready.
        if (!_ready || All.Count == 0 || !S2_CM.FybCommon.FortifyApi.DataReady) return;
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        if (player == null) return;

        // Signs follow ownership on a slow clock.
        if (Time.unscaledTime >= _signCheckAt)
        {
            // Signs are checked every 1.5 seconds of unscaled time, and only homes whose cached
            // state differs from ownership are redrawn.
            _signCheckAt = Time.unscaledTime + 1.5f;
            foreach (var h in All) if (h.SignShown != (Owned(h.Index) ? 0 : 1)) SetSign(h);
        }

        bool guest = S2_CM.FybCommon.FortifyApi.IsGuest;
        var p = player.transform.position;
        // Doors swing open as the owner nears and close behind them.
        foreach (var h in All)
        {
            if (h.Root == null) continue;
            // Runs once per home after a Load or TownActive has cleared the flag.
            if (!h.Applied) Apply(h);
            bool mine = Owned(h.Index);
            // If several signs are within 3 units, a later home in All overwrites the hint. Guests
            // only see the price, and only the non-guest player can buy, with the use key, when
            // bank plus cash cover the price.
            if (Vector3.Distance(p, h.Sign) < 3f)
            {
                if (mine) Hint = h.Name + ": your home in Copper Mesa.";
                else if (guest) Hint = h.Name + ": $" + h.Price.ToString("N0") + ". The host can buy it.";
                else
                {
                    float total = Bank + Cash;
                    Hint = total >= h.Price ? $"[{S2_CM.FybCommon.FortifyApi.UseKey}] Buy {h.Name} in Copper Mesa (${h.Price:N0})" : $"{h.Name}: ${h.Price:N0} (you have ${total:N0})";
                    if (total >= h.Price && S2_CM.FybCommon.FortifyApi.KeyDown(S2_CM.FybCommon.FortifyApi.UseKey)) Buy(h);
                }
            }
            // Same point as the door gap: x = -w * 0.15, 1 unit above the floor, on the front
            // face.
            var door = h.Root.TransformPoint(new Vector3(-h.W * 0.15f, h.BaseY + 1f, h.D * 0.5f));
            // Only an owner within 2.6 units opens the door. Everyone else leaves it closing.
            float want = mine && Vector3.Distance(p, door) < 2.6f ? 1f : 0f;
            if (!Mathf.Approximately(h.Open, want))
            {
                // At 1.6 per second a full swing takes about 0.625 seconds. SmoothStep eases it to
                // -100 degrees about Y. Approximately stops updates once the door settles.
                h.Open = Mathf.MoveTowards(h.Open, want, Time.deltaTime * 1.6f);
                if (h.Hinge != null) h.Hinge.localRotation = Quaternion.Euler(0f, -100f * Mathf.SmoothStep(0f, 1f, h.Open), 0f);
            }
        }

        // One quiet note at the start shows the homes exist without a heading or a quest.
        if (!guest && !State.Told)
        {
            // The first eligible frame only starts a 30-second timer. Told then keeps the note
            // from repeating, while ClearBuilt resets only the timer.
            if (_noteAt <= 0f) _noteAt = Time.unscaledTime + 30f;
            else if (Time.unscaledTime >= _noteAt)
            {
                State.Told = true;
                S2_CM.FybCommon.FortifyApi.Notify("Homes for sale in Copper Mesa",
                    $"Three adobe houses on Mesa Avenue, ${Prices[0]:N0} to ${Prices[1]:N0}. Buy one at its Copper Mesa Realty sign, then build inside it like any of your properties.");
            }
        }

        if (Time.unscaledTime < _checkAt) return;
        // Day and night are checked every 2 seconds. A read error counts as day.
        _checkAt = Time.unscaledTime + 2f;
        bool night;
        try { night = S1API.GameTime.TimeManager.IsNight; } catch { night = false; }
        // Materials are touched only when night changes or _nightKnown was cleared.
        if (_nightKnown && night == _night) return;
        _nightKnown = true; _night = night;
        // Owned houses lit at night; everything else, or daytime, back to the plain fittings.
        foreach (var h in All)
        {
            bool lit = night && Owned(h.Index);
            foreach (var r in h.Lit)
            {
                if (r == null) continue;
                // "CeilingLight" and "PorchLight" match and get the lamp materials. Panes named
                // "Glass" switch between plain and lit glass.
                bool bulb = r.gameObject.name.Contains("Light");
                r.sharedMaterial = bulb ? (lit ? _lampOn : _lampOff) : (lit ? _glassLit : _glass);
            }
            foreach (var l in h.Lights) if (l != null) l.enabled = lit;
        }
    }
}
