// The game's part and no more: loads the mod through the MelonLoader stand-in, then reads the
// player's commands from standard input, one a line, and runs the world a frame after each.
using System;
using System.Globalization;
using Il2CppScheduleOne;
using UnityEngine;

static class Program
{
    static void Main()
    {
        // The mod's assembly, found through its core type, is booted before any command is read.
        World.Boot(typeof(CopperMesaMod.CopperMesaCore).Assembly);
        Console.WriteLine("Ready. Commands: new NAME, load NAME, save, menu, go X Y Z, press KEY, click TEXT, wait SECONDS, time HHMM, money CASH BANK, hold wateringcan|jug|nothing, park, build X Y Z, screen, status, quit.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits into at most two parts, the command and the rest as one argument, so "click
            // Buy now" keeps "Buy now" whole. A blank line gives no parts and is skipped.
            var w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            string arg = w.Length > 1 ? w[1].Trim() : "";
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    // Returning ends the program. End of input, when ReadLine gives null, also
                    // ends the loop.
                    case "quit": return;
                    case "new": World.NewSave(arg); break;
                    case "load": World.LoadSave(arg); break;
                    case "save": World.Save(); break;
                    case "menu": World.Menu(); break;
                    case "go": World.Go(Vec(arg)); break;
                    case "press": World.Press(Enum.Parse<KeyCode>(arg, true)); break;
                    case "click": World.Click(arg); break;
                    // continue skips the World.Frame at the end of the try, so wait, screen and
                    // unknown commands don't get the extra frame the others do.
                    case "wait": World.Wait(Num(arg)); continue;
                    case "time": World.SetTime(int.Parse(arg, CultureInfo.InvariantCulture)); break;
                    // Needs two numbers: "money 500 1200" sets 500 and 1200. With fewer parts m[1]
                    // throws, and the catch reports it.
                    case "money": { var m = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries); World.SetMoney(Num(m[0]), Num(m[1])); break; }
                    case "hold": World.Hold(arg.ToLowerInvariant()); break;
                    case "park": World.Park(); break;
                    case "build": Console.WriteLine(World.Build(Vec(arg))); break;
                    case "screen": Console.WriteLine(World.Screen()); continue;
                    case "status":
                        Console.WriteLine(World.Status());
                        foreach (var p in Il2CppScheduleOne.Property.PropertyManager.Properties)
                            Console.WriteLine("  " + p.PropertyName + (p.IsOwned ? " (owned)" : " (for sale)"));
                        break;
                    default: Console.WriteLine("Unknown command: " + w[0] + "."); continue;
                }
                // Reached only by commands that break, so their effects take a frame before the
                // next line is read.
                World.Frame();
            }
            catch (Exception e)
            {
                // A parse or world error is reported and the loop goes on. The failed command gets
                // no frame.
                Console.WriteLine("Couldn't do \"" + line.Trim() + "\" (" + e.Message + ").");
            }
        }
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same in any locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static Vector3 Vec(string s)
    {
        var p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Needs at least three numbers. Extra ones are ignored, and fewer throw.
        return new Vector3(Num(p[0]), Num(p[1]), Num(p[2]));
    }
}
