/*
 * These tests check the bus stop. The realty panel opens with R at the stop sign, sells homes,
 * refuses when money is short and closes on Escape or when the player walks away. A bought home
 * belongs only to its own save, and the stop hides one tree until reset. The stop's placement
 * among candidate spots is read from console output captured by Logged.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Money;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CopperMesaMod.Tests
{
    public class StopTests
    {
        /// <summary>
        /// Inactive objects are searched too, and Single throws unless exactly one object has the
        /// name.
        /// </summary>
        private static GameObject Named(string name)
            => Object.FindObjectsOfType<GameObject>(true).Single(g => g.name == name);

        /// <summary>
        /// Console output is swapped for a StringWriter while the action runs and restored in
        /// finally, even if the action throws. The captured text is returned.
        /// </summary>
        private static string Logged(Action a)
        {
            var log = new StringWriter();
            var was = Console.Out;
            Console.SetOut(log);
            try { a(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }

        private static void OpenRealty()
        {
            Play.At(Stop.Sign);
            Play.Key(KeyCode.R);
        }

        [Fact]
        public void TheRealtyPanelSellsAHomeBeforeAVisitAndRefusesWhenShort()
        {
            // With 20000 cash and 10000 bank, the 24000 Casa Roja empties the bank first (10000 to
            // 0) and takes the remaining 14000 from cash (20000 to 6000).
            Play.Enter(cash: 20000f, bank: 10000f);
            OpenRealty();
            string panel = World.Screen();
            Assert.Contains("COPPER MESA REALTY", panel);
            Assert.Contains("[Casa Roja  -  $24,000]", panel);
            Assert.False(PlayerSingleton<PlayerMovement>.Instance.canMove);

            Play.Click("Casa Roja");
            Assert.Equal(0f, Money.GetOnlineBalance());
            Assert.Equal(6000f, Money.GetCashBalance());
            Assert.True(Homes.Owned(0));
            Assert.Contains("[Casa Roja  -  yours]", World.Screen());

            // Casa Azul at 32000 is more than the 6000 left, so it is refused and the cash is
            // untouched.
            Play.Click("Casa Azul");
            Assert.Contains("notification: Not enough money: Casa Azul costs $32,000.", World.Screen());
            Assert.Equal(6000f, Money.GetCashBalance());
            Assert.False(Homes.Owned(1));

            Play.Key(KeyCode.Escape);
            World.Frame();
            Assert.DoesNotContain("REALTY", World.Screen());
            Assert.True(PlayerSingleton<PlayerMovement>.Instance.canMove);

            OpenRealty();
            // Stepping 6 m from the sign closes the panel and gives movement back, just as Escape
            // does.
            Play.At(Stop.Sign + new Vector3(0f, 0f, 6f));
            World.Frame();
            Assert.DoesNotContain("REALTY", World.Screen());
            Assert.True(PlayerSingleton<PlayerMovement>.Instance.canMove);
        }

        [Fact]
        public void AfterAVisitThePanelSellsAtTheSignsPriceAndNeverOnCredit()
        {
            Play.Enter(cash: 1000f, bank: 20000f);
            Play.RideOut();
            Play.At(Place.DepartSign);
            Play.Key(KeyCode.E);
            OpenRealty();
            Play.Click("Casa Roja  -  $24,000");
            Assert.Contains("notification: Not enough money: Casa Roja costs $24,000.", World.Screen());
            // 1000 cash plus 20000 bank is 21000, short of 24000, so neither balance changes.
            Assert.Equal((1000f, 20000f), (Money.GetCashBalance(), Money.GetOnlineBalance()));
            Assert.False(Homes.Owned(0));
        }

        [Fact]
        public void ABoughtHomeIsKeptWithItsSaveOnly()
        {
            string save = Play.Enter(cash: 0f, bank: 60000f);
            OpenRealty();
            Play.Click("Casa Roja");
            Assert.True(Homes.Owned(0));
            World.Save();
            World.LoadSave(save);
            World.Frame();
            Assert.True(Homes.Owned(0));
            OpenRealty();
            Assert.Contains("[Casa Roja  -  yours]", World.Screen());

            // A fresh save starts without the home, so ownership is not global.
            Play.Enter();
            Assert.False(Homes.Owned(0));
        }

        [Fact]
        public void TheStopClearsTheTreeBesideItUntilReset()
        {
            Play.Enter();
            // Only Tree_1 is hidden; Reset brings it back.
            Assert.False(Named("Tree_1").activeSelf);
            Assert.True(Named("Tree_2").activeSelf);
            Stop.Reset();
            Assert.True(Named("Tree_1").activeSelf);
            Assert.True(Named("Tree_2").activeSelf);
        }

        [Fact]
        public void TheStopStandsOffTheRoadOrFallsBackWhenEverySpotIsBlocked()
        {
            string log = Logged(() => Play.Enter());
            Assert.DoesNotContain("skipped", log);
            Assert.Contains("(spot 1, standing on Map/Terrain)", log);
            // Spot 1 fits and is pulled 4 m out along the shelter's right, still on the terrain.
            Assert.True(Vector3.Distance(Named("CopperMesa_BusStop").transform.position, new Vector3(157.5f, 4.1f, -112.5f)) < 0.01f);

            // A flat road over spot 1, too low to block: only the road rule turns it down.
            var road = new GameObject("Road_Patch");
            road.transform.position = new Vector3(154f, 4.1f, -113f);
            var deck = road.AddComponent<BoxCollider>();
            deck.center = new Vector3(0f, 0.01f, 0f);
            deck.size = new Vector3(12f, 0.02f, 11f);
            // Stop.Build reruns the placement on demand, so the road over spot 1 makes it fall to
            // spot 2.
            log = Logged(Stop.Build);
            Assert.Contains("spot 1.0 skipped (on Road_Patch)", log);
            Assert.Contains("(spot 2, standing on Map/Terrain)", log);
            Object.Destroy(road);

            // A solid wall over every candidate (tall enough that the ground probes start inside it
            // and pass through to the ground).
            var wall = new GameObject("Wall");
            // The box spans x 125 to 185, y 4.5 to 45.5 and z -130 to -80, which covers the
            // candidates near (157.5, -112.5).
            wall.transform.position = new Vector3(155f, 25f, -105f);
            wall.AddComponent<BoxCollider>().size = new Vector3(60f, 41f, 50f);
            log = Logged(Stop.Build);
            // Every candidate is blocked, so the build falls back to spot 1 at a different
            // position from the unblocked case and still counts as Ready.
            Assert.Contains("spot 4.2 skipped (blocked by Wall)", log);
            Assert.Contains("wasn't perfectly clear", log);
            Assert.Contains("(spot 1, standing on Map/Terrain)", log);
            Assert.True(Vector3.Distance(Named("CopperMesa_BusStop").transform.position, new Vector3(153.5f, 4.1f, -114f)) < 0.01f);
            Assert.True(Stop.Ready);
        }
    }
}
