using System;
using S1API.GameTime;
using S1API.Economy;
using S1API.Products;
using S1API.Properties.Interfaces;
using S2_CM.FybCommon;
using UnityEngine;

namespace CopperMesaMod
{
    // One wanted person: their place in the town and everything that makes them them.
    internal sealed class Person
    {
        public string Id, First, Last;
        public float Gender;
        public float Height = 1f, Weight = 0.45f;
        public Color32 Skin = new Color32(200, 160, 130, 255);
        public string Hair;
        public Color HairCol = new Color(0.1f, 0.07f, 0.05f);
        public string Face = "Avatar/Layers/Face/Face_Neutral";
        public string Top = "Avatar/Layers/Top/T-Shirt";
        public Color TopCol = Color.white;
        public string Bottom = "Avatar/Layers/Bottom/Jeans";
        public Color BottomCol = new Color(0.12f, 0.14f, 0.2f);
        public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers";
        public string Head, Chest, Waist;
        public Color ShoeCol = Color.white;
        public Color HeadCol = Color.black, ChestCol = Color.black, WaistCol = Color.black;

        /// <summary>
        /// x is the local x and y holds the local z, in the order W(x, z) takes them.
        /// </summary>
        public Vector2 Home, Morning, Afternoon, Evening; // local spots, x/z

        public PropertyBase[] Likes = Array.Empty<PropertyBase>();          // product properties they prefer
        public (DrugType, float)[] Affinities = new[] { (DrugType.Marijuana, 0.6f) };
        public CustomerStandard Standards = CustomerStandard.Moderate;
        public float MinSpend = 450f, MaxSpend = 1100f;
        public int MinOrders = 2, MaxOrders = 4;
        public Day OrderDay = Day.Friday;
        public int OrderTime = 1600; // 4:00pm
    }

    // Where the town is in the world and how the player is moved there.
    //
    // Everything in town is LOCAL (x/z/yaw straight out of layout.json)
    // and only becomes a world position with +Origin, which lets the whole
    // thing move from this one file.
    //
    // AreaRadius is a disk around Origin: a point is inside the town's area
    // when its flat distance from Origin is below 1300 units.
    //
    // NpcGate is where the NPC bus line ends in town.
    internal static class Place
    {
        /// <summary>
        /// InArea compares squared distances, against 1300² = 1,690,000, so no square root is
        /// needed.
        /// </summary>
        public const float AreaRadius = 1300f;
        public const float WallHalf = 640f;
        public static readonly Vector3 Origin = new Vector3(4000f, 0f, -500f);

        public static readonly Vector3 ArriveLocal = new Vector3(-106f, 0.12f, 7.6f);
        public static readonly Vector3 ArriveFaceLocal = new Vector3(0f, 0f, 7.6f);
        public static readonly Vector3 DepartSignLocal = new Vector3(-110.5f, 1.4f, 6.6f);
        // where the bus line ends in town
        public static readonly Vector3 NpcGateLocal = new Vector3(-118f, 0.05f, 8f);
        public static Vector3 Arrive => W(ArriveLocal);
        public static Vector3 DepartSign => W(DepartSignLocal);
        public static Vector3 NpcGate => W(NpcGateLocal);

        // a point inside town as a world position
        public static Vector3 W(float x, float z, float y = 0f) => new Vector3(Origin.x + x, Origin.y + y, Origin.z + z);
        public static Vector3 W(Vector3 local) => Origin + local;
        /// <summary>
        /// The inverse of W(Vector3): Local(W(v)) is v.
        /// </summary>
        public static Vector3 Local(Vector3 world) => world - Origin;

        public static bool InArea(Vector3 p)
        {
            float dx = p.x - Origin.x, dz = p.z - Origin.z;
            return dx * dx + dz * dz < AreaRadius * AreaRadius;
        }

        public static string Fmt(Vector3 v) => $"({v.x:0.0}, {v.y:0.00}, {v.z:0.0})";
        public static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
        public static float FlatDist(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        // Facing from 'from' toward 'to', flat.
        public static Quaternion Facing(Vector3 from, Vector3 to)
        {
            var f = to - from; f.y = 0;
            // A flat offset with squared length of 0.001 or less (under about 0.03 units) faces
            // world forward instead of a zero direction.
            return Quaternion.LookRotation(f.sqrMagnitude > 1e-3f ? f.normalized : Vector3.forward, Vector3.up);
        }

        // --- teleporting the player --------------------------------------------

        // Move the PLAYER to a world position, facing 'face', with the game's
        // own PlayerMovement.Teleport.  False when the player isn't there yet
        // or the move failed; the caller retries.
        public static bool Teleport(Vector3 to, Vector3 face)
        {
            try
            {
                var pm = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                if (pm == null) return false;
                // face is a point to look at, not a direction. The player turns along the flat
                // line from 'to' toward it.
                pm.Teleport(to, Facing(to, face), true);
                return true;
            }
            catch (Exception e) { CopperMesaCore.Log.Warning("Copper Mesa: couldn't move you (" + e.Message + ")."); return false; }
        }
    }
}
