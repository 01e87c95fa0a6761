/*
 * STAND-IN: a plain game executable that only records that it started. It appends one line (UTC
 * time, working directory, arguments) to started.log beside itself and exits.
 */
using System;
using System.IO;

internal static class StubGame
{
    private static void Main(string[] args)
    {
        string log = Path.Combine(Path.GetDirectoryName(typeof(StubGame).Assembly.Location), "started.log");
        File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
