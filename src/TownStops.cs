using UnityEngine;

namespace CopperMesaMod
{
    // The town's end of the bus line: a shelter on Main Street's north boardwalk, by the
    // departure sign, open to the street, with a sign for the bus back.
    internal static class TownStops
    {
        // Just west of the departure sign, clear of where riders arrive (x -106) and of the
        // NPC gate (x -118); the slab spans x -114.6 to -109.4 and z 6.1 to 9.3.
        private static readonly Vector3 At = new Vector3(-112f, 0.12f, 8f);

        public static void Build(Transform root)
        {
            var t = Shapes.Obj(root, "CM_Station").transform;
            t.localPosition = At;
            // The shelter's open side is its +z (the bench backs onto -z); turned half round,
            // it faces -z, across the boardwalk to the street at z 0.
            t.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Stop.BuildShelter(t);

            // A board hung under the front of the canopy, read from the street.
            var m = Shapes.M("station_board", new Color(0.1f, 0.24f, 0.32f), 0.35f);
            Shapes.Box(t, new Vector3(0f, 2.3f, 1.2f), new Vector3(1.8f, 0.5f, 0.05f), m, 0f, false, "StationBoard");
            Stop.Label(t, "BUS TO\n<size=60%>HYLAND POINT</size>", new Vector3(0f, 2.3f, 1.23f), Quaternion.identity, new Vector2(1.7f, 0.45f));
            CopperMesaCore.Log.Msg("Copper Mesa: the station is on Main Street at " + Place.Fmt(Place.W(At)) + ".");
        }
    }
}
