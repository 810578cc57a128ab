/*
 * Drives the Copper Mesa hangouts through Play and World as a player would: each test enters a
 * fresh save with set cash, rides out to town, stands at a spot from Hangouts.DevSpot and presses
 * keys, then checks cash, health, movement, the cursor and the screen. The Lucky Lights tests read
 * Machines' private static _pos to learn which lamp a go settled on, and write _pos and _speedLeft
 * to force one. Timing counts frames at thirty to a second, as Play.Until reckons.
 */
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;
using Cash = S1API.Money.Money;

namespace CopperMesaMod.Tests
{
    public class HangoutsTests
    {
        // Hangouts' spots after the ride out: 0 a tap, 3 the bar, 4..7 the wall cabinets
        // (Lucky Lights, Stop the Clock, Lucky Lights Deluxe, Stop the Clock Turbo), 16 the claw.
        private const int Tap = 0, Bar = 3, Lucky = 4, Clock = 5, Turbo = 7, Claw = 16;

        /// <summary>
        /// Every test starts here, so each game opens on a new save already in town with exactly
        /// this cash and no savings.
        /// </summary>
        private static void Out(float cash) { Play.Enter(cash); Play.RideOut(); }

        private static void Open(int spot) { Play.At(Hangouts.DevSpot(spot)); Play.Key(KeyCode.E); }

        private static float Cash0 => Cash.GetCashBalance();

        private static bool CanMove => PlayerSingleton<PlayerMovement>.Instance.canMove;

        /// <summary>
        /// GetField returns null for a missing name, so a renamed field fails with a
        /// NullReferenceException rather than an assertion.
        /// </summary>
        private static FieldInfo F(string name) => typeof(Machines).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        // A go: Space starts it, Space again on the given frame after the one that started it.
        private static void Go(int frames)
        {
            Play.Key(KeyCode.Space);
            // Each Key also steps one frame, so with these frames-1 frames the stopping press
            // lands on the frames-th frame after the start; Go(300) is 10.00 s.
            for (int i = 1; i < frames; i++) World.Frame();
            Play.Key(KeyCode.Space);
        }

        [Fact]
        public void TheBarServesADrinkForCashAndEscapeFreesThePlayer()
        {
            // $10 covers one $6 beer but not a second, leaving $4.
            Out(10f);
            Open(Bar);
            Assert.True(Hangouts.BarOpen);
            Assert.True(Cursor.visible);
            Assert.False(CanMove);
            Assert.Contains("[Cold beer  -  $6]", World.Screen());

            Play.Click("Cold beer");
            Assert.Equal(4f, Cash0);
            Assert.Equal(75f, Player.Local.Health.CurrentHealth);
            Assert.Contains("Ice cold. Rosa slides it down the bar.", World.Screen());

            Play.Click("Cold beer");
            Assert.Equal(4f, Cash0);
            Assert.Equal(75f, Player.Local.Health.CurrentHealth);
            Assert.Contains("You need $6 in cash.", World.Screen());

            // Escape must undo all that opening did: panel, locked movement and shown cursor.
            Play.Key(KeyCode.Escape);
            Assert.False(Hangouts.BarOpen);
            Assert.True(CanMove);
            Assert.False(Cursor.visible);
            Assert.DoesNotContain("THE SALOON", World.Screen());
        }

        [Fact]
        public void LuckyLightsPaysByTheLampItCoastsToAndEscapeClosesIt()
        {
            Out(100f);
            Open(Lucky);
            Assert.True(Machines.Open);
            Assert.False(CanMove);
            Play.Key(KeyCode.Space);
            // The first Space alone charges the $5 go; the second sets the light coasting until
            // the play prompt returns.
            Assert.Equal(95f, Cash0);
            Play.Key(KeyCode.Space);
            Assert.True(Play.Until(() => World.Screen().Contains("Space: play"), 5f));
            // The lamp is floor(_pos) mod 16; _pos 20.7 gives lamp 4 and $10, so cash ends at 105.
            int lamp = Mathf.FloorToInt((float)F("_pos").GetValue(null)) % 16;
            float prize = lamp == 0 ? 40 : lamp == 4 || lamp == 12 ? 10 : lamp == 2 || lamp == 7 || lamp == 10 ? 5 : 0;
            Assert.Equal(95f + prize, Cash0);

            Play.Key(KeyCode.Escape);
            Assert.False(Machines.Open);
            Assert.True(CanMove);
            Assert.DoesNotContain("LUCKY LIGHTS", World.Screen());
        }

        [Fact]
        public void StopTheClockOnTenPaysFiftyAndWalkingAwayClosesIt()
        {
            Out(100f);
            Open(Clock);
            Go(300);
            Assert.Equal(145f, Cash0);
            Assert.Contains("10.00 s.  PERFECT! $50", World.Screen());

            // Stepping four metres along -x is enough to close the cabinet without Escape.
            Play.At(Hangouts.DevSpot(Clock) + new Vector3(-4f, 0f, 0f));
            Assert.False(Machines.Open);
            Assert.True(CanMove);
        }

        [Fact]
        public void TheClawTakesTenAndEndsInOneOfItsThreeResults()
        {
            Out(100f);
            Open(Claw);
            Go(1);   // dropped at the rail's end
            Assert.True(Play.Until(() => World.Screen().Contains("The claw closes on nothing."), 3f));
            Assert.Equal(90f, Cash0);

            Go(27);  // dropped over the bear: the grab is a roll
            Assert.Equal(80f, Cash0);
            string s = null;
            Assert.True(Play.Until(() => (s = World.Screen()).Contains("Space: play"), 3f));
            // A win pays $20, bringing 80 back to 100; a slip pays nothing.
            if (s.Contains("Got one")) Assert.Equal(100f, Cash0);
            else { Assert.Contains("It slipped right out of the claw!", s); Assert.Equal(80f, Cash0); }
        }

        [Fact]
        public void ShortCashOpensNoGameAndPaysForNoGo()
        {
            Out(3f);
            Open(Lucky);
            Assert.False(Machines.Open);
            Assert.Contains("You need $5 in cash to play.", World.Screen());

            World.SetMoney(5f, 0f);
            Play.Key(KeyCode.E);
            Assert.True(Machines.Open);
            // Cash drops below the price after the cabinet is open, so the charge at each go is
            // checked apart from the check at opening.
            World.SetMoney(4f, 0f);
            Play.Key(KeyCode.Space);
            Assert.Equal(4f, Cash0);
            Assert.Contains("Not enough money for a go.", World.Screen());
        }

        [Fact]
        public void TheTapFillsAHeldCanToItsCapacityOnce()
        {
            Out(0f);
            World.Hold("wateringcan");
            Play.At(Hangouts.DevSpot(Tap));
            Assert.Contains("[E] Fill it at the tap", World.Screen());
            Play.Key(KeyCode.E);
            Assert.Contains("Filled up.", World.Screen());
            var can = (WaterContainerInstance)PlayerSingleton<PlayerInventory>.Instance.equippedSlot.ItemInstance;
            Assert.Equal(15f, can.CurrentFillAmount);
            World.Frame();
            Assert.Contains("Water tap: it's already full.", World.Screen());

            World.Hold("nothing");
            World.Frame();
            Assert.Contains("Water tap: hold a watering can or a water jug to fill it.", World.Screen());
        }

        [Fact]
        public void ThePrizeTableAndTheClockThresholds()
        {
            Out(1000f);
            Open(Lucky);
            float[] table = { 40, 0, 5, 0, 10, 0, 0, 5, 0, 0, 5, 0, 10, 0, 0, 0 };
            for (int lamp = 0; lamp < 16; lamp++)
            {
                float before = Cash0;
                Play.Key(KeyCode.Space);
                Play.Key(KeyCode.Space);
                // _pos in the middle of a lamp with no speed left makes the next frame settle
                // there, so each of the 16 lamps is paid once against the table.
                F("_pos").SetValue(null, lamp + 0.5f);   // force the lamp it coasts to
                F("_speedLeft").SetValue(null, 0f);
                World.Frame();
                Assert.Equal(before - 5f + table[lamp], Cash0);
                if (lamp == 0) Assert.Contains("JACKPOT! $40", World.Screen());
            }

            Play.At(Hangouts.DevSpot(Clock) + new Vector3(-4f, 0f, 0f));
            Open(Clock);
            // At thirty frames a second these stop at 10.03, 9.97, 9.93, 9.87 and 9.83 s.
            foreach (var (frames, pays) in new[] { (301, 15f), (299, 15f), (298, 5f), (296, 5f), (295, 0f) })
            {
                float before = Cash0;
                Go(frames);
                Assert.Equal(before - 5f + pays, Cash0);
            }
            float b = Cash0;
            Play.Key(KeyCode.Space);   // never stopped: the clock stops itself at 13 s
            Assert.True(Play.Until(() => World.Screen().Contains("Not even close"), 14f));
            Assert.Equal(b - 5f, Cash0);

            Play.At(Hangouts.DevSpot(Turbo) + new Vector3(-4f, 0f, 0f));
            Open(Turbo);
            b = Cash0;
            // 188 / 30 × 1.6 ≈ 10.03 s, which Turbo pays with $10.
            Go(188);   // 188 frames at 1.6x: 10.03 on the clock
            Assert.Equal(b + 10f, Cash0);
        }
    }
}
