// Plays the mod as the loader runs it: the game stand-in's World boots it once, every test
// enters a save of its own, and the world runs frame by frame as the player acts.
using System;
using System.IO;
using Il2CppScheduleOne;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CopperMesaMod.Tests
{
    internal static class Play
    {
        private static int _saves;

        /// <summary>A fresh save, entered: scene "Main" loaded, the stop built, the residents spawned.</summary>
        public static string Enter(float cash = 0f, float bank = 0f)
        {
            World.Boot(typeof(CopperMesaCore).Assembly);
            World.SavesRoot = Path.Combine(Path.GetTempPath(), "copper-mesa-tests-" + Environment.ProcessId);
            World.SetGuest(false);
            World.SetTime(1200);
            string name = "save" + ++_saves;
            World.NewSave(name);
            World.SetMoney(cash, bank);
            World.Frame();
            return name;
        }

        /// <summary>Frames until the condition holds, at most the given seconds of game time.</summary>
        public static bool Until(Func<bool> done, float seconds = 20f)
        {
            for (int i = 0; i < seconds * 30f; i++) { if (done()) return true; World.Frame(); }
            return done();
        }

        public static void At(Vector3 p) { World.Go(p); World.Frame(); }

        public static void Key(KeyCode k) { World.Press(k); World.Frame(); }

        public static void Click(string text) { World.Click(text); World.Frame(); World.Frame(); }

        /// <summary>At the stop's sign, the use key, and the whole ride until the player is off the bus in town.</summary>
        public static void RideOut()
        {
            At(Stop.Sign);
            Key(KeyCode.E);
            if (!Until(() => Town.Active && !LoadScreen.IsOpen && Place.FlatDist(Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position, Place.Arrive) < 0.5f, 60f))
                throw new InvalidOperationException("the ride out never arrived");
        }
    }
}
