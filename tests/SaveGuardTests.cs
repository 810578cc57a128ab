/*
 * These tests check where a reloaded save puts the player. Saving in town reloads the player at
 * the stop's arrival point with a car at Stop.CarSpot, while saving anywhere else reloads them
 * where they stood. Each test keeps the save name returned by Play.Enter, saves, loads it back and
 * waits one frame before checking.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace CopperMesaMod.Tests
{
    public class SaveGuardTests
    {
        [Fact]
        public void SavingOutInTownRecordsThePlayerAndACarAtTheStop()
        {
            string save = Play.Enter();
            Play.At(Place.W(10f, 40f, 0.2f));
            // A car is parked before saving so the reload has a vehicle to check. The first
            // LandVehicle found is the one tested.
            World.Park();
            World.Save();
            World.LoadSave(save);
            World.Frame();
            // The player is compared with FlatDist against the stop, while the other test uses
            // full 3D distance against its spot.
            Assert.True(Place.FlatDist(Player.Local.transform.position, Stop.Arrive) < 0.01f);
            var car = Object.FindObjectsOfType<Il2CppScheduleOne.Vehicles.LandVehicle>()[0];
            Assert.True(Vector3.Distance(car.transform.position, Stop.CarSpot) < 0.01f);
        }

        [Fact]
        public void SavingElsewhereKeepsThePlayerWhereHeStands()
        {
            string save = Play.Enter();
            var spot = new Vector3(135f, 4.2f, -100f);
            Play.At(spot);
            World.Save();
            World.LoadSave(save);
            World.Frame();
            Assert.True(Vector3.Distance(Player.Local.transform.position, spot) < 0.01f);
        }
    }
}
