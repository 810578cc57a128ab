/*
 * Runs the mod through MelonLoader's lifecycle. At load it applies the Harmony patches, including
 * a prefix that writes home ownership just before the game's own save. Every scene change clears
 * the ride, realty and hint state and the spawned residents. Entering the scene named Main builds
 * the stop and shell, loads homes and spawns one resident per entry in Residents.People; any other
 * scene resets the parts and closes the realty menu. In Main, OnUpdate drives every part plus the
 * bus stop, OnGUI draws the loading screen, hangouts, realty panel and one hint line, and the
 * static flags link the update, the ride coroutine and the GUI pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S2_CM.FybCommon;
using UnityEngine;

[assembly: MelonInfo(typeof(CopperMesaMod.CopperMesaCore), "Copper Mesa", "1.0.0", "Copper Mesa")]

namespace CopperMesaMod
{
    /// <summary>
    /// The mod as MelonLoader starts it: patches at load, the stop and the residents when a save
    /// is entered, every part each frame, the bus both ways and the realty panel at the stop.
    /// </summary>
    public sealed class CopperMesaCore : MelonMod
    {
        internal static MelonLogger.Instance Log;

        private const string RealtyMenu = "cm_realty";
        /// <summary>
        /// Gates OnUpdate and OnGUI, and is set only in OnSceneWasInitialized, so nothing in the
        /// town runs outside the Main scene.
        /// </summary>
        private static bool _inMain;
        /// <summary>
        /// True while RideOut runs. Bus returns early on it, so pressing the use key again mid-ride
        /// can't start a second ride.
        /// </summary>
        private static bool _riding;
        private static bool _realtyOpen;
        /// <summary>
        /// Rebuilt by Bus every update, and it outranks every other hint in OnGUI.
        /// </summary>
        private static string _busHint;
        /// <summary>
        /// Index of the next hangout spot F9 jumps to. It advances after each jump and wraps to 0
        /// when DevSpot throws.
        /// </summary>
        private static int _devSpot;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            S2_CM.ZenroLix.Kit.Log = Log;
            SaveGuard.Patch(HarmonyInstance);
            Nav.Patch(HarmonyInstance);
            Plots.PatchHouseBuilder(HarmonyInstance);
            // If the method lookup or the patch fails, the mod keeps running and only logs.
            // Type.EmptyTypes picks the parameterless Save overload.
            try
            {
                // Ownership goes into the game's save: Homes.Save runs before the game writes it.
                HarmonyInstance.Patch(AccessTools.Method(typeof(SaveManager), "Save", Type.EmptyTypes),
                    prefix: new HarmonyMethod(typeof(CopperMesaCore), nameof(BeforeSave)));
            }
            catch (Exception e) { Log.Error("Copper Mesa: homes you buy won't be saved (" + e.Message + ")."); }
            Log.Msg("Copper Mesa: patches applied.");
        }

        private static void BeforeSave() => Homes.Save();

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // Reset before either branch, so a scene change that lands mid-ride or with the panel
            // open starts with no stale flags.
            _riding = false; _realtyOpen = false; _busHint = null;
            // Residents are destroyed on every scene change, re-entering Main included, so the
            // spawn loop below never doubles them.
            DropResidents();
            if (sceneName != "Main")
            {
                _inMain = false;
                Town.Discard(); Stop.Reset(); Shell.Reset(); Nav.Reset(); Marks.Reset(); LoadScreen.Reset();
                FortifyApi.CloseMenu(RealtyMenu);
                return;
            }
            _inMain = true;
            Shell.Build(); Stop.Build(); Homes.Load(); Marks.Reset(); LoadScreen.Reset(); Nav.OnLoaded(); Residents.Init();
            // Each resident gets its own try, so one that fails to spawn only logs a warning and
            // the rest still move in.
            for (int i = 0; i < Residents.People.Length; i++)
            {
                try { Residents.Spawned.Add(new CopperMesaResident(i)); }
                catch (Exception e) { Log.Warning("Copper Mesa: " + Residents.People[i].First + " couldn't move in (" + e.Message + ")."); }
            }
        }

        private static void DropResidents()
        {
            foreach (var r in Residents.Spawned) r?.Destroy();
            Residents.Spawned.Clear();
        }

        public override void OnUpdate()
        {
            if (!_inMain) return;
            Town.Update(); Homes.Update(); Plots.Update(); Hangouts.Update(); Nav.Update(); Residents.Update();
            Bus();
            DevKeys();
        }

        public override void OnLateUpdate() => LoadScreen.LateUpdate();

        public override void OnGUI()
        {
            if (!_inMain) return;
            LoadScreen.Draw();
            Hangouts.Draw();
            DrawRealty();
            // Only one hint shows: the bus hint first, then Homes, Plots and Hangouts, and the
            // first non-null one wins. It is hidden while the loading screen is open.
            var hint = _busHint ?? Homes.Hint ?? Plots.Hint ?? Hangouts.Hint;
            if (hint != null && !LoadScreen.IsOpen)
                FortifyApi.UiText(new Rect(Screen.width / 2f - 400f, Screen.height - 140f, 800f, 34f), hint, 20, Color.white, TextAnchor.MiddleCenter, true);
        }

        // ---- the bus and the realty panel at the stop ----

        private static void Bus()
        {
            // Cleared every frame, so the hint lasts only while the player stands within reach in
            // that frame.
            _busHint = null;
            var pl = Player.Local;
            if (pl == null || _riding) return;
            var p = pl.transform.position;
            // At the stop means Place.FlatDist to the stop sign under 3, and only while the town
            // isn't active.
            bool atStop = !Town.Active && Place.FlatDist(p, Stop.Sign) < 3f;
            if (_realtyOpen)
            {
                // The panel closes when the player walks off or presses Escape. The return keeps
                // the ride and realty keys from acting while it is open.
                if (!atStop || FortifyApi.KeyDown(KeyCode.Escape)) CloseRealty();
                return;
            }
            if (atStop)
            {
                _busHint = $"[{FortifyApi.UseKey}] Ride the bus out to Copper Mesa     [R] Copper Mesa Realty";
                // The else-if means a single frame can start the ride or open the panel, never
                // both.
                if (FortifyApi.KeyDown(FortifyApi.UseKey)) MelonCoroutines.Start(RideOut());
                else if (FortifyApi.KeyDown(KeyCode.R)) { _realtyOpen = true; FortifyApi.OpenMenu(RealtyMenu); }
            }
            else if (Town.Active && Place.FlatDist(p, Place.DepartSign) < 3f)
            {
                _busHint = $"[{FortifyApi.UseKey}] Ride the bus back to Hyland Point";
                if (FortifyApi.KeyDown(FortifyApi.UseKey))
                {
                    // The trip back is instant: a teleport and the town switched off in the same
                    // frame, with no loading screen.
                    Place.Teleport(Stop.Arrive, Stop.Face);
                    Town.SetActive(false);
                }
            }
        }

        /// <summary>The ride out: the town is built behind the loading screen, then you get off on Main Street.</summary>
        private static IEnumerator RideOut()
        {
            // The finally clears this when the ride finishes or throws, so Bus responds again.
            _riding = true;
            try
            {
                LoadScreen.Open("Riding the bus out to Copper Mesa...");
                while (!LoadScreen.Covered) yield return null;
                var build = Town.Build();
                // Town.Build advances one step per frame, with the progress bar updated between
                // steps. The Status call after the loop shows the final progress.
                while (build.MoveNext())
                {
                    LoadScreen.Status("Building Copper Mesa", Town.Progress);
                    yield return null;
                }
                LoadScreen.Status("Building Copper Mesa", Town.Progress);
                Town.SetActive(true);
                while (!Place.Teleport(Place.Arrive, Place.W(Place.ArriveFaceLocal))) yield return null;
                LoadScreen.Close();
            }
            finally { _riding = false; }
        }

        private static void CloseRealty()
        {
            _realtyOpen = false;
            FortifyApi.CloseMenu(RealtyMenu);
        }

        private static void DrawRealty()
        {
            if (!_realtyOpen) return;
            List<(int, string, float)> homes = Homes.Listing();
            // The panel grows 48 px per home. With 3 homes it is 120 + 144 = 264 px tall, centred
            // on screen.
            float pw = 440f, ph = 120f + homes.Count * 48f;
            float px = Screen.width / 2f - pw / 2f, py = Screen.height / 2f - ph / 2f;
            FortifyApi.UiFill(new Rect(px, py, pw, ph), new Color(0.06f, 0.03f, 0.02f, 0.92f));
            FortifyApi.UiFrame(new Rect(px, py, pw, ph), new Color(0.78f, 0.42f, 0.2f), 2f);
            FortifyApi.UiText(new Rect(px, py + 10, pw, 30), "COPPER MESA REALTY", 22, new Color(1f, 0.82f, 0.4f), TextAnchor.MiddleCenter, true);
            FortifyApi.UiText(new Rect(px, py + 40, pw, 22), "Cash $" + S1API.Money.Money.GetCashBalance().ToString("N0"), 15, Color.white, TextAnchor.MiddleCenter, true);
            float by = py + 70;
            foreach (var (i, name, price) in homes)
            {
                bool mine = Homes.Owned(i);
                // An owned home's button is disabled, and UiButton returns false when disabled, so
                // only unowned homes reach BuyIndex.
                if (FortifyApi.UiButton(new Rect(px + 20, by, pw - 40, 40f), mine ? $"{name}  -  yours" : $"{name}  -  ${price:N0}", !mine, false, 17))
                    Homes.BuyIndex(i, name, price);
                by += 48f;
            }
            if (FortifyApi.UiButton(new Rect(px + 20, by, pw - 40, 36f), "Done", true, false, 17)) CloseRealty();
        }

        // ---- dev keys (--copper-mesa-dev) ----

        private static void DevKeys()
        {
            if (!FortifyApi.DevKeys) return;
            var pl = Player.Local;
            if (FortifyApi.KeyDown(KeyCode.F5)) Homes.DevNext();
            if (FortifyApi.KeyDown(KeyCode.F6) && pl != null) Residents.DevSend(pl.transform.position);
            if (FortifyApi.KeyDown(KeyCode.F7))
            {
                Residents.DevLog();
                Log.Msg("Copper Mesa dev: " + Nav.Describe());
                Log.Msg("Copper Mesa dev: " + Plots.Dev());
            }
            if (FortifyApi.KeyDown(KeyCode.F8)) Log.Msg("Copper Mesa dev: spots " + Hangouts.DevList() + "| held " + Hangouts.DevHeld());
            if (FortifyApi.KeyDown(KeyCode.F9))
            {
                // If spot 0 also throws, the outer catch reports that there are no spots, and
                // _devSpot is left at 0.
                try
                {
                    // Past the last spot (or with none) it starts again at 0.
                    Vector3 at;
                    try { at = Hangouts.DevSpot(_devSpot); }
                    catch { _devSpot = 0; at = Hangouts.DevSpot(0); }
                    Place.Teleport(at, at + Vector3.forward);
                    // The post-increment logs the current index, then advances. After a wrap it
                    // logs 0 and the next press goes to 1.
                    Log.Msg("Copper Mesa dev: at spot " + _devSpot++ + " " + Place.Fmt(at) + ".");
                }
                catch { Log.Msg("Copper Mesa dev: no spots yet (ride out first)."); }
            }
            // Only a flag for Hangouts to pick up on its own update.
            if (FortifyApi.KeyDown(KeyCode.F10)) Hangouts.DevPress = true;
        }
    }
}
