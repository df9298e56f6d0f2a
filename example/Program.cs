using System;

namespace LevelDown.Example;

/// <summary>
/// The start: plays the host, then reads game events as commands from standard input.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        SessionOptions options;
        try
        {
            options = SessionOptions.Parse(args);
        }
        catch (ArgumentException error)
        {
            Console.Error.WriteLine(error.Message);
            Console.Error.WriteLine("usage: example [--config DIR] [--saves DIR] [--seed N] [--casino] [--players N]");
            return 2;
        }
        Session session = Session.Start(options);
        string line;
        while (!session.Quit && (line = Console.ReadLine()) != null)
            session.Execute(line);
        if (!session.Quit)
            session.Execute("quit");
        return 0;
    }
}
