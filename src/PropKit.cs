using System;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace Schedule2.Game
{
    /// <summary>
    /// Hands the mod's own places to the game as properties, so the game lists them with the
    /// rest: each with its code, name, footprint under its root, owner check and delivery dock.
    /// </summary>
    internal static class PropKit
    {
        /// <summary>
        /// Adds a property, or replaces the one with the same id, since every town build
        /// registers its homes and plots again. The footprint is a box in the root's own space:
        /// centred on centre's x and z, width along x, depth along z, from centre.y up height.
        /// Ownership is asked through owned each time the game wants it.
        /// </summary>
        public static void Register(string id, string name, Func<Transform> root, Vector3 centre,
            float width, float depth, Func<bool> owned, float height, bool business)
        {
            var list = PropertyManager.Properties;
            var p = new Property
            {
                PropertyCode = id, PropertyName = name, RootOf = root, OwnedOf = owned,
                Centre = centre, Width = width, Depth = depth, Height = height, IsBusiness = business
            };
            int at = list.FindIndex(x => x.PropertyCode == id);
            if (at >= 0) list[at] = p; else list.Add(p);
        }

        /// <summary>Where deliveries come to, in the property root's own space; unknown ids are ignored.</summary>
        public static void SetDock(string id, Vector3 position, float yaw)
        {
            var p = PropertyManager.Find(id);
            if (p == null) return;
            p.HasDock = true;
            p.DockPosition = position;
            p.DockYaw = yaw;
        }
    }
}
