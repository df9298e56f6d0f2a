/*
 * Turns command-line arguments into session settings: each known flag overwrites one public
 * default, while an unknown flag, a flag with no value after it, or a player count outside 1 to 4
 * throws ArgumentException.
 */
using System;

namespace LevelDown.Example;

public class SessionOptions
{
    public string ConfigDirectory = "./BepInEx/config";
    public string SaveDirectory = "./saves";
    public int? Seed;
    public bool Casino;
    public int Players = 2;

    public static SessionOptions Parse(string[] args)
    {
        var options = new SessionOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Next pre-increments the loop's own i, so the next iteration skips the value it
            // returns; e.g. --seed 7 uses both entries.
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--config": options.ConfigDirectory = Next(); break;
                case "--saves": options.SaveDirectory = Next(); break;
                case "--seed": options.Seed = int.Parse(Next()); break;
                case "--casino": options.Casino = true; break;
                case "--players":
                    options.Players = int.Parse(Next());
                    if (options.Players < 1 || options.Players > 4) throw new ArgumentException("--players takes 1 to 4");
                    break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }
        return options;
    }
}
