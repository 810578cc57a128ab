using UnityEngine;

namespace CopperMesaMod
{
    /// <summary>
    /// One arcade machine's game: its name, the price of a go, which minigame it runs
    /// (0 the ring of lights, 1 the clock, 2 the claw) and its colour on screen.
    /// </summary>
    internal sealed class ArcadeGame
    {
        public string Name;
        public float Cost;
        public int Kind;
        public Color Color;
    }
}
