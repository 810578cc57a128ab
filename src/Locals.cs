using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace S2_CM.WoodKit
{
    // Keeps a place's own people where they belong: in its region, switched on, above ground.
    internal static class Locals
    {
        /// <summary>
        /// Below this height an NPC has fallen through the world.
        /// </summary>
        private const float FloorY = -20f;
        // Each NPC's last spot above FloorY, by its pointer.
        private static readonly Dictionary<System.IntPtr, Vector3> Stood = new Dictionary<System.IntPtr, Vector3>();

        public static void Keep(IList<NPC> npcs, string region)
        {
            foreach (var n in npcs)
            {
                if (n == null) continue;
                n.Region = region;
                // something switched them off: back on
                if (!n.gameObject.activeSelf) n.gameObject.SetActive(true);
                if (!n.enabled) n.enabled = true;
                Vector3 p = n.transform.position;
                if (p.y >= FloorY) { Stood[n.Pointer] = p; continue; }
                // fell through the world: back where they last stood, if known
                if (Stood.TryGetValue(n.Pointer, out var back)) n.transform.position = back;
            }
        }
    }
}
