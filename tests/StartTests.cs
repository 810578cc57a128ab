/*
 * These tests cover the mod's start and travel. Entering a save patches the game and builds the
 * stop. The ride out builds the town once behind the loading screen, and the ride back turns the
 * town off. Going to the menu tears everything down, and the mod uses its own fading overlay when
 * the game's screen is already open. The remaining tests cover dev keys gated by
 * FortifyApi.DevKeys and the flat facing and area helpers of Place.
 */
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using S2_CM.FybCommon;
using UnityEngine;
using Xunit;

namespace CopperMesaMod.Tests
{
    public class StartTests
    {
        private static Vector3 Me => Player.Local.transform.position;
        private static Il2CppScheduleOne.UI.LoadingScreen GameScreen => Singleton<Il2CppScheduleOne.UI.LoadingScreen>.Instance;

        /// <summary>
        /// The `?.` and `== true` make an unpatched method, which has no patch info, give false.
        /// Otherwise the method must list the mod assembly's name among its patch owners.
        /// </summary>
        private static bool PatchedByMod(System.Reflection.MethodBase m)
            => Harmony.GetPatchInfo(m)?.Owners.Contains(typeof(CopperMesaCore).Assembly.GetName().Name) == true;

        [Fact]
        public void EnteringASavePatchesTheGameAndBuildsTheStop()
        {
            Play.Enter();
            // Three patch targets are expected: SaveManager.Save, the first declared PlayerData
            // constructor, and NPCMovement.Update.
            Assert.True(PatchedByMod(AccessTools.Method(typeof(Il2CppScheduleOne.Persistence.SaveManager), "Save")));
            Assert.True(PatchedByMod(AccessTools.GetDeclaredConstructors(typeof(Il2CppScheduleOne.Persistence.Datas.PlayerData))[0]));
            Assert.True(PatchedByMod(AccessTools.Method(typeof(Il2CppScheduleOne.NPCs.NPCMovement), "Update")));
            Assert.True(Stop.Ready);
            Assert.True(Shell.Ready);
            Assert.Equal("Bus to Copper Mesa", S1API.Map.MapPOIManager.All["cm_bus_stop"].Label);
            // Single requires exactly one light of that name, and it must hang under the stop
            // object.
            var lamp = Object.FindObjectsOfType<Light>().Single(l => l.name == "cm_stop_light");
            Assert.Equal("CopperMesa_BusStop", lamp.transform.parent.name);
            Assert.Equal(Residents.People.Length, Residents.Spawned.Count);
        }

        [Fact]
        public void RidingOutBuildsTheTownBehindTheGamesLoadingScreen()
        {
            Play.Enter();
            Play.At(Stop.Sign);
            Assert.Contains("[E] Ride the bus out to Copper Mesa", World.Screen());
            Play.Key(KeyCode.E);
            bool labelled = false;
            // The loop advances one frame at a time and fails after 3000 frames. On every frame
            // before the build, both the mod's and the game's screens must be open, and the ride
            // label must appear at least once.
            for (int i = 0; !Town.Built; i++)
            {
                Assert.True(i < 3000, "the town was never built");
                Assert.True(LoadScreen.IsOpen && GameScreen.IsOpen);
                labelled |= World.Screen().Contains("loading screen: Riding the bus out to Copper Mesa");
                World.Frame();
            }
            Assert.True(labelled);
            Assert.True(Play.Until(() => !GameScreen.IsOpen, 2f));
            Assert.True(Town.Active);
            Assert.True(Place.FlatDist(Me, Place.Arrive) < 0.01f);
            // In town the far clip plane is 1800; at the stop it is 1000 again.
            Assert.Equal(1800f, Camera.main.farClipPlane);

            // Back to the stop and out again: the same town, no second build.
            var town = Town.Root;
            Play.At(Place.DepartSign);
            Play.Key(KeyCode.E);
            Play.At(Stop.Sign);
            Play.Key(KeyCode.E);
            // The second ride must finish within 0.5 s and keep the same Root, since the built
            // town is reused.
            Assert.True(Play.Until(() => Town.Active && Place.FlatDist(Me, Place.Arrive) < 0.01f, 0.5f));
            Assert.Same(town, Town.Root);
        }

        [Fact]
        public void RidingBackLandsAtTheStopWithTheTownOff()
        {
            Play.Enter();
            Play.RideOut();
            Play.At(Place.DepartSign);
            Assert.Contains("[E] Ride the bus back to Hyland Point", World.Screen());
            Play.Key(KeyCode.E);
            Assert.True(Vector3.Distance(Me, Stop.Arrive) < 0.01f);
            Assert.False(Town.Active);
            // Riding back leaves the town built but inactive.
            Assert.True(Town.Built);
            Assert.Equal(1000f, Camera.main.farClipPlane);
        }

        [Fact]
        public void LeavingToTheMenuTearsTheTownDownAndANewSaveStartsAfresh()
        {
            Play.Enter();
            Play.RideOut();
            World.Menu();
            World.Frame();
            // Leaving to the menu resets every piece: no root, stop and shell not ready, no
            // residents, no map marker, and a far clip of 1000.
            Assert.Null(Town.Root);
            Assert.False(Town.Built);
            Assert.False(Stop.Ready);
            Assert.False(Shell.Ready);
            Assert.Empty(Residents.Spawned);
            Assert.False(S1API.Map.MapPOIManager.All.ContainsKey("cm_bus_stop"));
            Assert.Equal(1000f, Camera.main.farClipPlane);

            Play.Enter();
            // A new save rebuilds the stop and residents at once, but the town waits for the next
            // ride out.
            Assert.True(Stop.Ready && Shell.Ready);
            Assert.False(Town.Built);
            Assert.Equal(Residents.People.Length, Residents.Spawned.Count);
            Play.RideOut();
            Assert.True(Town.Active);
        }

        [Fact]
        public void WithTheGamesScreenAlreadyOpenTheModFadesItsOwnOverlay()
        {
            Play.Enter();
            // The finally closes the game's screen even when an assertion fails, so it is not left
            // open for other tests.
            try
            {
                Play.At(Stop.Sign);
                GameScreen.Open(false);
                Play.Key(KeyCode.E);
                Assert.Contains("COPPER MESA", World.Screen());
                // The overlay shows its title at once but covers only within 1 s, and the town is
                // built after that.
                Assert.False(LoadScreen.Covered);
                Assert.True(Play.Until(() => LoadScreen.Covered, 1f));
                Assert.Null(Town.Root);   // nothing is built before the fade is complete
                Assert.True(Play.Until(() => Town.Active && Place.FlatDist(Me, Place.Arrive) < 0.01f, 60f));
                Assert.Contains("COPPER MESA", World.Screen());   // still fading out
                Assert.True(Play.Until(() => !World.Screen().Contains("COPPER MESA"), 1f));
                Assert.True(GameScreen.IsOpen);   // the game's own screen is not the mod's to close
            }
            finally { GameScreen.Close(); }
        }

        [Fact]
        public void DevKeysDoNothingWithoutTheDevArgument()
        {
            Play.Enter();
            Play.RideOut();
            var at = Me;
            // Without the dev flag, F5, F9 and F10 leave the player where they are and register no
            // press.
            foreach (var k in new[] { KeyCode.F5, KeyCode.F9, KeyCode.F10 }) Play.Key(k);
            Assert.Equal(at, Me);
            Assert.False(Hangouts.DevPress);
        }

        [Fact]
        public void DevKeysTakeThePlayerToASignAndASpotAndPressUseThere()
        {
            // The flag is static, so it is reset in finally to keep other tests from seeing it.
            FortifyApi.DevKeys = true;
            try
            {
                Play.Enter();
                Play.Key(KeyCode.F9);   // no spots before the ride out
                Play.RideOut();
                Play.Key(KeyCode.F5);
                // F5 puts the player within 2.5 m (flat) of some home's sign.
                Assert.Contains(Homes.All, h => Place.FlatDist(Me, h.Sign) < 2.5f);
                // With a jug held, F9 moves the player to the first dev spot and F10 presses use
                // there; a frame later the jug reads 10.
                World.Hold("jug");
                Play.Key(KeyCode.F9);
                Assert.True(Vector3.Distance(Hangouts.DevSpot(0), Me) < 0.1f);
                Play.Key(KeyCode.F10);
                World.Frame();
                var jug = (Il2CppScheduleOne.ItemFramework.WaterContainerInstance)PlayerSingleton<PlayerInventory>.Instance.equippedSlot.ItemInstance;
                Assert.Equal(10f, jug.CurrentFillAmount);
            }
            finally { FortifyApi.DevKeys = false; }
        }

        [Fact]
        public void FacingIsFlatAndTheAreaIsAFlatDisk()
        {
            var from = new Vector3(10f, 2f, 10f);
            // Height is ignored: a target 3 to the right and 50 up gives a forward of +x.
            var f = Place.Facing(from, from + new Vector3(3f, 50f, 0f)) * Vector3.forward;
            Assert.True(Vector3.Distance(f, Vector3.right) < 1e-4f);
            // With a tiny horizontal offset of (0.01, -0.02), the expected forward is plain +z,
            // not that offset's direction.
            f = Place.Facing(from, from + new Vector3(0.01f, 9f, -0.02f)) * Vector3.forward;
            Assert.True(Vector3.Distance(f, Vector3.forward) < 1e-4f);

            // Height is ignored by InArea. From the origin, 1299 along an axis is inside and 1300
            // is outside. The diagonal points (900, 900), about 1273 out, and (920, 920), about
            // 1301 out, fall inside and outside that radius respectively.
            Assert.True(Place.InArea(Place.Origin + new Vector3(-1299f, 500f, 0f)));
            Assert.True(Place.InArea(Place.Origin + new Vector3(900f, -80f, 900f)));
            Assert.False(Place.InArea(Place.Origin + new Vector3(920f, 0f, 920f)));
            Assert.False(Place.InArea(Place.Origin + new Vector3(0f, 0f, 1300f)));
        }
    }
}
