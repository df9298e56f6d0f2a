using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LevelDown.Example;
using Unity.Netcode;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LevelDown.Tests;

/// <summary>
/// One host session of the start in a fresh config and save folder, with its printed output
/// captured. Disposing quits the session.
/// </summary>
public sealed class Game : IDisposable
{
    public const string HostId = "76561198000000001", BotId = "76561198000000002";

    public readonly string Root;
    public readonly Session Session;
    private readonly StringWriter _output = new();
    private readonly TextWriter _originalOut = Console.Out;

    /// <param name="config">lines of the plug-in's .cfg file, e.g. "[Progression]", "LevelingMode = Free"</param>
    /// <param name="save">ES3 entries of LCSaveFile1: key to "__type"/"value" JSON, see Save</param>
    public Game(string[] config = null, IDictionary<string, string> save = null, int seed = 1, bool casino = false, int players = 2)
    {
        Root = Directory.CreateTempSubdirectory("leveldown-").FullName;
        var options = new SessionOptions
        {
            ConfigDirectory = Path.Combine(Root, "config"),
            SaveDirectory = Path.Combine(Root, "saves"),
            Seed = seed,
            Casino = casino,
            Players = players
        };
        Directory.CreateDirectory(options.ConfigDirectory);
        Directory.CreateDirectory(options.SaveDirectory);
        if (config != null)
            File.WriteAllLines(ConfigPath, config);
        if (save != null)
            File.WriteAllText(SavePath, "{\n" + string.Join(",\n", save.Select(pair => $"  \"{pair.Key}\": {pair.Value}")) + "\n}");
        Console.SetOut(_output);
        Session = Session.Start(options);
    }

    public string ConfigPath => Path.Combine(Root, "config", "dev.evdefen.leveldown.cfg");
    public string SavePath => Path.Combine(Root, "saves", Session.SaveFileName);
    public string Output => _output.ToString();

    /// <summary>A ServerRpc's parameters as they arrive from the Bot's client.</summary>
    public static readonly ServerRpcParams FromBot = new() { Receive = new ServerRpcReceiveParams { SenderClientId = 1 } };

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] commands) => Capture(() =>
    {
        foreach (string command in commands)
            Session.Execute(command);
    });

    /// <summary>Runs the action and returns what it printed.</summary>
    public string Capture(Action action)
    {
        int start = _output.GetStringBuilder().Length;
        action();
        return _output.ToString().Substring(start);
    }

    public void Dispose()
    {
        if (!Session.Quit)
            Session.Execute("quit");
        Console.SetOut(_originalOut);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// Save-file entries in the ES3 stand-in's format, written as a player's save would hold them.
/// </summary>
public static class Save
{
    public static string Int(long value) => $"{{\"__type\":\"System.Int32\",\"value\":{value}}}";
    public static string Long(long value) => $"{{\"__type\":\"System.Int64\",\"value\":{value}}}";
    public static string Bool(bool value) => $"{{\"__type\":\"System.Boolean\",\"value\":{(value ? "true" : "false")}}}";

    /// <summary>A SkillSet: attribute ids (STR, DEX, CON, LUC) and capability ids with levels.</summary>
    public static string Skills(IEnumerable<(string Id, int Level)> attributes, IEnumerable<(string Id, int Level)> capabilities = null) =>
        "{\"__type\":\"LevelDown.Core.SkillSet\",\"value\":{\"_attributes\":[" + Pairs(attributes) + "],\"_capabilities\":[" +
        Pairs(capabilities ?? Array.Empty<(string, int)>()) + "]}}";

    private static string Pairs(IEnumerable<(string Id, int Level)> pairs) =>
        string.Join(",", pairs.Select(p => $"{{\"key\":{{\"id\":\"{p.Id}\"}},\"value\":{p.Level}}}"));

    /// <summary>The entries of one player (by Steam id) at a level with the given skills.</summary>
    public static Dictionary<string, string> Player(string steamId, int level, string skills, long experience = 0)
    {
        string key = $"LevelDown_Players_{steamId}_";
        return new Dictionary<string, string>
        {
            [key + "Level"] = Int(level),
            [key + "Skills"] = skills,
            [key + "Experience64"] = Long(experience),
        };
    }

    /// <summary>The Host's entries holding the given capabilities at the given levels.</summary>
    public static Dictionary<string, string> HostWith(params (string Id, int Level)[] capabilities) =>
        Player(Game.HostId, 1, Skills(Array.Empty<(string, int)>(), capabilities));
}
