using System;
using System.Reflection;
using HarmonyLib;
using HoldTheFort;
using S2_CM.FybCommon;
using Il2CppScheduleOne.Persistence.Datas;
using S1API.Map;
using S2_CM.WoodKit;
using UnityEngine;

namespace CopperMesaMod
{
    // If the player is out on Copper Mesa when the game writes its player block, the saved
    // position is set to the Hyland Point stop first, so reloading puts them there every time.
    // A car saved out on Copper Mesa is likewise saved as parked by the stop.
    /// <summary>Keeps saves sane about the place: a save written while you're out on Copper Mesa records you (and any car left out there) at the Hyland stop, so a reload never drops them through the map.</summary>
    internal static class SaveGuard
    {
        /// <summary>
        /// Starting at -100 makes the first message always print, since unscaledTime + 100 is over
        /// 5.
        /// </summary>
        private static float _toldAt = -100f;

        public static void Patch(Harmony h)
        {
            try
            {
                // Only this exact (string, Vector3, float, bool) constructor is patched. As a
                // postfix it runs after the constructor has stored the position, so the overwrite
                // sticks.
                ConstructorInfo ctor = AccessTools.Constructor(typeof(PlayerData), new[] { typeof(string), typeof(Vector3), typeof(float), typeof(bool) });
                // AccessTools returns null rather than throwing when nothing matches, so this
                // turns that into a logged failure.
                if (ctor == null) throw new MissingMethodException("PlayerData(string, Vector3, float, bool)");
                h.Patch(ctor, postfix: new HarmonyMethod(typeof(SaveGuard), nameof(AfterPlayerData)));
            }
            catch (Exception e)
            {
                CopperMesaCore.Log.Error("Copper Mesa: couldn't look after saves (" + e.Message + "). Don't save while out in Copper Mesa.");
            }

            // The car patch has its own try, so a failed player patch does not stop it.
            try
            {
                // Every declared constructor with at least four parameters and a Vector3 third
                // parameter gets the postfix, so more than one may be patched.
                foreach (ConstructorInfo ci in AccessTools.GetDeclaredConstructors(typeof(VehicleData)))
                {
                    ParameterInfo[] ps = ci.GetParameters();
                    if (ps.Length < 4 || ps[2].ParameterType != typeof(Vector3)) continue;
                    h.Patch(ci, postfix: new HarmonyMethod(typeof(SaveGuard), nameof(AfterVehicleData)));
                }
            }
            catch (Exception e)
            {
                CopperMesaCore.Log.Warning("Copper Mesa: couldn't look after saved cars (" + e.Message + ").");
            }
        }

        private static void AfterPlayerData(PlayerData __instance)
        {
            try
            {
                // Only positions inside the town area are moved.
                if (__instance == null || !Place.InArea(__instance.Position)) return;
                __instance.Position = Stop.Arrive;
                // The notice is limited to once per 5 seconds of unscaled time.
                if (Time.unscaledTime - _toldAt > 5f)
                {
                    _toldAt = Time.unscaledTime;
                    CopperMesaCore.Log.Msg("Copper Mesa: saving while out in Copper Mesa, so the save has you at the Hyland Point bus stop "
                        + Place.Fmt(Stop.Arrive) + " (you'll ride back out after loading).");
                }
            }
            catch { }   // a save must never go wrong because of us
        }

        private static void AfterVehicleData(VehicleData __instance)
        {
            try
            {
                if (__instance == null || !Place.InArea(__instance.Position)) return;
                // Position and rotation are both replaced so the car is saved lined up at the
                // stop, not at its old heading.
                __instance.Position = Stop.CarSpot;
                __instance.Rotation = Stop.CarRotation;
                CopperMesaCore.Log.Msg("Copper Mesa: a car out in Copper Mesa is saved as parked by the Hyland Point bus stop.");
            }
            catch { }   // a save must never go wrong because of us
        }
    }
}
