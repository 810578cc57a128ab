using System;
using System.Collections.Generic;
using HoldTheFort;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using S1API.Entities;
using S1API.GameTime;
using S2_CM.FybCommon;
using S1API.Economy;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using MelonLoader;
using S2_CM.WoodKit;
using UnityEngine;
using S1Customer = Il2CppScheduleOne.Economy.Customer;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using DeliveryLocation = Il2CppScheduleOne.Economy.DeliveryLocation;
namespace CopperMesaMod
{
    internal sealed class Road { public string Name; public UnityEngine.Vector2 From, To; public float Width, WalkFrom, WalkTo, WalkWidth; }
    /// <summary>The six people of Copper Mesa - proper game NPCs, styled the way game-authored people wear their clothes: straight up and down, each garment dyed its own colour.</summary>
    internal static class Residents
    {
        /// <summary>
        /// Update rebuilds its NPC cache only when this list's count changes or the first cached
        /// NPC reads as null, so an entry swapped in place at the same count is not picked up by
        /// that check.
        /// </summary>
        internal static readonly System.Collections.Generic.List<CopperMesaResident> Spawned = new();

        /// <summary>
        /// A person's position in this array is their index for Arrive and Walk. With Arrive, index
        /// 0 waits at x 146, z -104.5, index 1 at x 144.8, z -103.0 and index 2 at x 143.6, z
        /// -104.5, so they stand 1.2 apart in two staggered rows.
        /// </summary>
        internal static readonly Person[] People = new[]
        {
            // Rosa Delgado - the garden: greenhouse, shed, flower beds, hammock, cat.
            new Person { Id = "cm_rosa", First = "Rosa", Last = "Delgado", Gender = 1f, Skin = new Color32(184, 132, 96, 255),
                Hair = "Avatar/Hair/longcurly/LongCurly", HairCol = new Color(0.10f, 0.06f, 0.04f),
                Face = "Avatar/Layers/Face/Face_SlightSmile",
                Top = "Avatar/Layers/Top/V-Neck", TopCol = new Color(0.20f, 0.62f, 0.60f),
                BottomCol = new Color(0.16f, 0.20f, 0.32f),
                Shoes = "Avatar/Accessories/Feet/Sandals/Sandals", ShoeCol = new Color(0.45f, 0.30f, 0.20f),
                Waist = "Avatar/Accessories/Waist/Apron/Apron", WaistCol = new Color(0.92f, 0.90f, 0.84f),
                Likes = new PropertyBase[] { Property.Calming, Property.Euphoric },
                Affinities = new[] { (DrugType.Marijuana, 0.8f), (DrugType.Cocaine, 0.2f) },
                MinSpend = 500f, MaxSpend = 1150f, OrderDay = Day.Friday, OrderTime = 1600,
                Home = new Vector2(-8.5f, 30f), Morning = new Vector2(-87f, 7.8f), Afternoon = new Vector2(-80f, 7.8f), Evening = new Vector2(72f, -14f) },
            // Wade Calloway - the auto shop: the four-door near the bay, the work shed, and the chop-saw noise of Saturdays.
            new Person { Id = "cm_wade", First = "Wade", Last = "Calloway", Gender = 0f, Height = 1.02f, Weight = 0.60f, Skin = new Color32(214, 170, 140, 255),
                Hair = "Avatar/Hair/balding/Balding", HairCol = new Color(0.62f, 0.62f, 0.60f),
                Face = "Avatar/Layers/Face/Face_SlightFrown",
                Top = "Avatar/Layers/Top/FlannelButtonUp", TopCol = new Color(0.60f, 0.20f, 0.14f),
                BottomCol = new Color(0.22f, 0.24f, 0.30f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.30f, 0.20f, 0.12f),
                Head = "Avatar/Accessories/Head/FlatCap/FlatCap", HeadCol = new Color(0.36f, 0.30f, 0.22f),
                Likes = new PropertyBase[] { Property.Sedating, Property.Munchies },
                Affinities = new[] { (DrugType.Marijuana, 0.7f) }, Standards = CustomerStandard.Low,
                MinSpend = 400f, MaxSpend = 900f, OrderDay = Day.Sunday, OrderTime = 1100,
                Home = new Vector2(8.5f, 70f), Morning = new Vector2(-45f, 7.8f), Afternoon = new Vector2(72f, -16f), Evening = new Vector2(-45f, 7.8f) },
            // Jolene Pratt - the suburb's only kid, by her own favourite tree, hushing up her own dog.
            new Person { Id = "cm_jolene", First = "Jolene", Last = "Pratt", Gender = 1f, Skin = new Color32(238, 206, 182, 255),
                Hair = "Avatar/Hair/highbun/HighBun", HairCol = new Color(0.86f, 0.72f, 0.42f),
                Face = "Avatar/Layers/Face/Face_SmugPout",
                Top = "Avatar/Layers/Top/Tucked T-Shirt", TopCol = new Color(0.92f, 0.45f, 0.55f),
                Bottom = "Avatar/Layers/Bottom/Jorts", BottomCol = new Color(0.45f, 0.55f, 0.70f),
                Shoes = "Avatar/Accessories/Feet/Flats/Flats", ShoeCol = new Color(0.95f, 0.95f, 0.92f),
                Head = "Avatar/Accessories/Head/LegendSunglasses/LegendSunglasses", HeadCol = new Color(0.05f, 0.05f, 0.05f),
                Likes = new PropertyBase[] { Property.Energizing, Property.Refreshing },
                Affinities = new[] { (DrugType.Methamphetamine, 0.5f), (DrugType.Marijuana, 0.4f) },
                MinSpend = 550f, MaxSpend = 1250f, OrderDay = Day.Saturday, OrderTime = 1900,
                Home = new Vector2(-8.5f, -50f), Morning = new Vector2(-74f, -8f), Afternoon = new Vector2(-26f, -8f), Evening = new Vector2(60f, 7.8f) },
            // Eli Sandoval - the vet by the church, in over his head.
            new Person { Id = "cm_eli", First = "Eli", Last = "Sandoval", Gender = 0f, Skin = new Color32(160, 112, 80, 255),
                Hair = "Avatar/Hair/closebuzzcut/CloseBuzzCut", HairCol = new Color(0.05f, 0.04f, 0.03f),
                Face = "Avatar/Layers/Face/Face_Neutral",
                Top = "Avatar/Layers/Top/T-Shirt", TopCol = new Color(0.90f, 0.88f, 0.84f),
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomCol = new Color(0.30f, 0.32f, 0.26f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.15f, 0.12f, 0.10f),
                Head = "Avatar/Accessories/Head/Cap/Cap", HeadCol = new Color(0.62f, 0.16f, 0.12f),
                Likes = new PropertyBase[] { Property.Focused, Property.Electrifying },
                Affinities = new[] { (DrugType.Methamphetamine, 0.6f), (DrugType.Cocaine, 0.3f) }, Standards = CustomerStandard.High,
                MinSpend = 650f, MaxSpend = 1450f, OrderDay = Day.Tuesday, OrderTime = 1300,
                Home = new Vector2(8.5f, -30f), Morning = new Vector2(-108f, -8f), Afternoon = new Vector2(-104f, -8f), Evening = new Vector2(-45f, 7.8f) },
            // Marcy Quill - the laundromat/tearoom by the water tower, in the well-kept blouse.
            new Person { Id = "cm_marcy", First = "Marcy", Last = "Quill", Gender = 1f, Height = 0.97f, Skin = new Color32(226, 186, 160, 255),
                Hair = "Avatar/Hair/sidepartbob/SidePartBob", HairCol = new Color(0.45f, 0.14f, 0.08f),
                Face = "Avatar/Layers/Face/Face_NeutralPout",
                Top = "Avatar/Layers/Top/Buttonup", TopCol = new Color(0.94f, 0.90f, 0.80f),
                BottomCol = new Color(0.10f, 0.10f, 0.12f),
                Shoes = "Avatar/Accessories/Feet/Flats/Flats", ShoeCol = new Color(0.10f, 0.10f, 0.10f),
                Head = "Avatar/Accessories/Head/RectangleFrameGlasses/RectangleFrameGlasses", HeadCol = new Color(0.10f, 0.10f, 0.10f),
                Likes = new PropertyBase[] { Property.ThoughtProvoking, Property.BrightEyed },
                Affinities = new[] { (DrugType.Cocaine, 0.5f), (DrugType.Marijuana, 0.5f) }, Standards = CustomerStandard.High,
                MinSpend = 700f, MaxSpend = 1600f, OrderDay = Day.Thursday, OrderTime = 2000,
                Home = new Vector2(-8.5f, 70f), Morning = new Vector2(21f, -8f), Afternoon = new Vector2(19f, 7.8f), Evening = new Vector2(60f, 7.8f) },
            // Dusty Harlan - the only one with acreage: the back road's water trough, granary and parked Bandit.
            new Person { Id = "cm_dusty", First = "Dusty", Last = "Harlan", Gender = 0f, Height = 1.04f, Weight = 0.55f, Skin = new Color32(200, 150, 112, 255),
                Hair = "Avatar/Hair/longslicked/LongSlicked", HairCol = new Color(0.36f, 0.24f, 0.14f),
                Face = "Avatar/Layers/Face/Face_SlightSmile",
                Top = "Avatar/Layers/Top/RolledButtonUp", TopCol = new Color(0.30f, 0.42f, 0.60f),
                BottomCol = new Color(0.20f, 0.24f, 0.36f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.40f, 0.26f, 0.14f),
                Head = "Avatar/Accessories/Head/BucketHat/BucketHat", HeadCol = new Color(0.66f, 0.56f, 0.40f),
                Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.40f, 0.28f, 0.18f),
                Likes = new PropertyBase[] { Property.Sneaky, Property.TropicThunder },
                Affinities = new[] { (DrugType.Marijuana, 0.6f), (DrugType.Methamphetamine, 0.3f) },
                MinSpend = 500f, MaxSpend = 1200f, OrderDay = Day.Wednesday, OrderTime = 1500,
                Home = new Vector2(8.5f, -90f), Morning = new Vector2(46f, -8f), Afternoon = new Vector2(100f, -22f), Evening = new Vector2(-45f, 7.8f) },
        };

        // The people on the place, each in their garments; picked up again with the save.
        private static readonly List<NPC> _npcs = new();
        /// <summary>
        /// Starts at -1 so the first Update always rebuilds, since a real count is never negative.
        /// The catch in Update sets it back to -1 to force the same rebuild.
        /// </summary>
        private static int _npcsFor = -1;
        /// <summary>
        /// Cleared on every rebuild so newly cached residents also get the bus-stop override.
        /// </summary>
        private static bool _dealSpotSet;
        /// <summary>
        /// Starts at 0, so the first bench search runs as soon as there is anyone to manage.
        /// </summary>
        private static float _dealSpotAt;
        /// <summary>
        /// Starts false, so the first Park call acts only once the town is switched off.
        /// </summary>
        private static bool _parked;
        /// <summary>
        /// Park acts at most once a second.
        /// </summary>
        private static float _parkAt;

        /// <summary>Where a person waits while the town is switched off - a quiet place with the Copper Mesa button on it.</summary>
        public static Vector3 Arrive(int i) => new(146f - i * 1.2f, 4.2f, -104.50f + (i % 2) * 1.5f);

        /// <summary>Where each person belongs: home, then morning, afternoon and evening - and they come and go on their own plans.</summary>
        public static Vector3[] Walk(int i)
        {
            // The index must be 0 to 5; anything else throws.
            Person p = People[i];
            // Callers read these by position: home, then morning, afternoon and evening.
            return new[] { ToWorld(p.Home), ToWorld(p.Morning), ToWorld(p.Afternoon), ToWorld(p.Evening) };
        }
        /// <summary>
        /// Town-plane coordinates go to Place.W with the Vector2's y as the second argument.
        /// </summary>
        internal static Vector3 ToWorld(Vector2 v) => Place.W(v.x, v.y);

        /// <summary>Dress a resident the way the game dresses its own people: the look's body and face, then each garment in its colour.</summary>
        public static void Dress(NPCPrefabBuilder.AvatarDefaultsBuilder av, Person p)
        {
            av.Gender = p.Gender;
            av.Height = p.Height;
            av.Weight = p.Weight;
            av.SkinColor = p.Skin;   // the arms and legs only read right with SkinColor set explicitly
            av.LeftEyeLidColor = p.Skin;
            av.RightEyeLidColor = p.Skin;
            av.EyeBallTint = Color.white;   // a person with no eyeball/lid tone is a head of (near-)black
            av.PupilDilation = 0.7f;
            // People only uses Gender 0 or 1, so 1 gets the thinner, smaller brows.
            av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
            av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
            av.HairPath = p.Hair ?? "";
            av.HairColor = p.HairCol;
            av.WithFaceLayer(p.Face, Color.black);
            av.WithBodyLayer(p.Top, p.TopCol);
            av.WithBodyLayer(p.Bottom, p.BottomCol);
            av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
            // Optional accessories are layered only when a path is set, and their colour is
            // ignored otherwise.
            if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
            if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
            if (p.Waist != null) av.WithAccessoryLayer(p.Waist, p.WaistCol);
        }

        public static void Init() { _parked = false; _parkAt = 0f; }   // a new save's people are rested again from its first frame

        /// <summary>Per frame, cheaply: refresh the list of residents, rest them while the town is off, keep them in town, and point their deals at the bus stop.</summary>
        public static void Update()
        {
            // Any failure forces a full cache rebuild on the next frame rather than leaving a
            // half-built list.
            try
            {
                if (_npcsFor != Spawned.Count || (_npcs.Count > 0 && _npcs[0] == null))
                {
                    // The count is recorded even when some residents yield no NPC, so those are
                    // not retried until the count changes.
                    _npcsFor = Spawned.Count; _npcs.Clear(); _dealSpotSet = false;
                    // Residents without a game object or NPC component are skipped, so the cache
                    // can be shorter than Spawned.
                    foreach (var s in Spawned) { NPC n = s?.gameObject != null ? s.gameObject.GetComponent<NPC>() : null; if (n != null) _npcs.Add(n); }
                }
                if (_npcs.Count == 0) return;          // nobody spawned yet - nothing to manage
                Park(!Town.Active);                    // toggle off: residents go quiet in their own places; on: they get on with their days
                S2_CM.WoodKit.Locals.Keep(_npcs, "Copper Mesa");     // schedule-independent - the town has to hold its people through nights and keep-in-place mishaps
                Marks.Update(_npcs);
                // The scene-wide bench search repeats at most every 10 seconds until a bench has
                // been found.
                if (!_dealSpotSet && Time.unscaledTime >= _dealSpotAt) { _dealSpotAt = Time.unscaledTime + 10f; SetDealSpot(); }
            }
            catch { _npcsFor = -1; }
        }

        /// <summary>Switch the residents off while Copper Mesa is off: each one's schedule pauses and they idle in place (the town switch should leave nobody walking around).</summary>
        private static void Park(bool park)
        {
            // Calling this every frame is cheap because it returns early when nothing changes or
            // it ran less than a second ago.
            if (park == _parked || Time.unscaledTime < _parkAt)
            {
                return;
            }
            // The stamp is taken before the guest check, so a guest looks again once a second but
            // never flips _parked.
            _parkAt = Time.unscaledTime + 1f;
            if (S2_CM.FybCommon.FortifyApi.IsGuest)
            {
                return; // the host owns the residents - don't fight their schedule or move anyone about on a client
            }
            // The state is committed before the loop, so a resident whose toggle throws is not
            // retried until the town switches again.
            _parked = park;
            int n = 0;
            // This walks Spawned rather than the cache, so schedules toggle even for residents
            // without an NPC component.
            foreach (CopperMesaResident s in Spawned)
            {
                try
                {
                    if (park)
                    {
                        s.Schedule.Disable();
                    }
                    else
                    {
                        s.Schedule.Enable();
                    }
                    NPC npc = s.gameObject?.GetComponent<NPC>();
                    if (park && npc != null && npc.Movement != null && npc.Movement.IsMoving)
                    {
                        npc.Movement.Stop(); // no gliding around after the switch-off - they idle right where they are
                    }
                    // Counts only residents whose schedule toggle did not throw.
                    n++;
                }
                catch { }
            }
            CopperMesaCore.Log.Msg(park
                ? $"Copper Mesa: {n} resident(s) rest while the town is switched off."
                : $"Copper Mesa: {n} resident(s) back on their day plans.");
        }

        /// <summary>Give every resident the bus-stop bench as their preferred meet-up place, so deals happen by the stop and the buyer arrives at the bus.</summary>
        private static void SetDealSpot()
        {
            DeliveryLocation bench = null;
            // This scans every DeliveryLocation in the scene, which is why the caller throttles
            // it.
            foreach (DeliveryLocation dl in UnityEngine.Object.FindObjectsByType<DeliveryLocation>(FindObjectsSortMode.None))
            {
                if (dl == null) continue;
                // Both the location name and the object name are searched, lowercased, and the
                // first label containing the phrase wins.
                string label = (dl.LocationName + " " + dl.gameObject.name).ToLowerInvariant();
                if (label.Contains("suburbs bus stop")) { bench = dl; break; }
            }
            // With no bench found, _dealSpotSet stays false and the search runs again 10 seconds
            // later.
            if (bench == null) return;
            int set = 0;
            foreach (NPC n in _npcs)
            {
                if (n == null) continue;
                // An existing override component is reused so repeated runs never stack a second
                // one.
                var ov = n.gameObject.GetComponent<OverrideCustomerDealLocation>() ?? n.gameObject.AddComponent<OverrideCustomerDealLocation>();
                // Only real changes are counted, so the log line appears only when someone's
                // meet-up place moved.
                if (ov.Location != bench) { ov.Location = bench; set++; }
            }
            _dealSpotSet = true;
            if (set > 0) CopperMesaCore.Log.Msg($"Copper Mesa: {set} resident(s) will meet you for deals at \"{bench.LocationName}\" by the bus stop.");
        }

        /// <summary>Residents who are out of town and headed back into it get their trip issued again, so the way home goes by the bus; anyone mid-deal is left alone.</summary>
        public static void LinesReady()
        {
            int done = 0;
            foreach (NPC n in _npcs)
            {
                try
                {
                    // Only residents currently outside the town area are considered.
                    if (n == null || n.Movement == null || Place.InArea(n.transform.position)) continue;
                    var cust = n.GetComponent<S1Customer>();
                    if (cust != null && cust.CurrentContract != null) continue;   // leave anyone mid-deal alone
                    // Only a destination inside the town is re-issued, so trips elsewhere are left
                    // untouched.
                    Vector3 d = n.Movement.CurrentDestination;
                    if (Place.InArea(d)) { n.Movement.SetDestination(d); done++; } // re-issue the trip home - that puts the bus into their nav
                }
                catch { }
            }
            if (done > 0) CopperMesaCore.Log.Msg($"Copper Mesa: {done} resident(s) catching the bus home.");
        }

        /// <summary>Dev tool: send the nearest resident toward Hyland Point, or pull an absent one back toward Copper Mesa, so the walk and the bus can be seen without waiting on the clock.</summary>
        public static void DevSend(Vector3 me)
        {
            NPC pick = null;
            // Straight-line distance decides, and on a tie the earlier resident in the cache stays
            // picked.
            float best = float.MaxValue;
            foreach (NPC n in _npcs)
            {
                if (n == null) continue;
                float d = Vector3.Distance(me, n.transform.position);
                if (d < best) { best = d; pick = n; }
            }
            if (pick == null) { CopperMesaCore.Log.Msg("Copper Mesa dev: no residents yet."); return; }
            bool here = Place.InArea(pick.transform.position);
            // Someone in town is sent 10 units along -x from Stop.NpcGate, and anyone away is sent
            // to town point (-40, 7.5).
            Vector3 goal = here ? Stop.NpcGate + new Vector3(-10f, 0f, 0f)
                                : Place.W(-40f, 7.5f);
            try { pick.Movement.SetDestination(goal); CopperMesaCore.Log.Msg($"Copper Mesa dev: {pick.FirstName} is heading {(here ? "to the Hyland Point stop" : "out to Copper Mesa")} from {Place.Fmt(pick.transform.position)}."); }
            catch (Exception e) { CopperMesaCore.Log.Msg($"Copper Mesa dev: couldn't send {pick.FirstName} ({e.Message})."); }
        }

        /// <summary>Dev tool: say where each resident is and where their plan sends them.</summary>
        public static void DevLog()
        {
            var sb = new System.Text.StringBuilder("Copper Mesa residents:");
            foreach (NPC n in _npcs)
            {
                if (n == null) continue;
                Vector3 p = n.transform.position;
                string dest = "?";
                // A resident whose destination can't be read shows "?" without stopping the rest
                // of the list.
                try { dest = Place.Fmt(n.Movement.CurrentDestination); } catch { }
                sb.Append($" {n.FirstName} {Place.Fmt(p)}{(Place.InArea(p) ? " (in town)" : "")} going to {dest};");
            }
            CopperMesaCore.Log.Msg(sb.ToString());
        }
    }
}
