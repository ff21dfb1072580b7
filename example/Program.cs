/*
 * The start: `dotnet run --project example -- <folder>` runs the game on <folder> with the plug-in
 * loaded, then reads commands from standard input, one a line. The end of input quits.
 */
using System;
using UnityEngine;

/// <summary>
/// Reads commands from standard input until the input ends or a command has made the application
/// quit, then makes sure the game has quit before returning 0.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed once at start and again for any unknown command, and for a counted command whose
    /// count is missing, negative or not a number, since such a line misses its guarded case and
    /// falls to the default.
    /// </summary>
    private const string Help = "commands: spawn N, edit N, destroy N, explore N, pin NAME, frames N, autosave, " +
                                "save, character, wait, logout, quit, status";

    public static int Main(string[] args)
    {
        // Exactly one argument, the data folder, is accepted; any other count prints the usage and
        // exits with code 2 before the game is started.
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- <data folder>");
            return 2;
        }
        var host = Host.Start(args[0]);
        Console.WriteLine(Help);
        string line;
        while (!Application.hasQuit && (line = Console.ReadLine()) != null)
        {
            // Splits into at most two parts, the command and the rest of the line, so a pin name
            // may contain spaces.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            int n = 0;
            // A failed parse leaves n at 0, but counted is then false, so that 0 is never used.
            bool counted = parts.Length > 1 && int.TryParse(parts[1], out n) && n >= 0;
            bool worldCommand = parts[0] != "quit" && parts[0] != "status" && parts[0] != "frames";
            // After a logout, Game.instance is null and InWorld is false, so commands that reach
            // into Game, ZDOMan or Minimap are refused here; frames, status and quit work without
            // a world.
            if (worldCommand && !host.InWorld)
            {
                Console.WriteLine("No world is loaded; only frames, status and quit work now.");
                continue;
            }
            switch (parts[0])
            {
                case "spawn" when counted: Console.WriteLine($"Spawned {n} objects ({host.Spawn(n)} portals)."); break;
                case "edit" when counted: Console.WriteLine($"Edited {host.Edit(n)} objects."); break;
                case "destroy" when counted: Console.WriteLine($"Destroyed {host.Destroy(n)} objects."); break;
                case "explore" when counted: host.Explore(n); Console.WriteLine($"Explored {n} map pixels."); break;
                case "pin" when parts.Length > 1: host.Pin(parts[1]); Console.WriteLine($"Pinned '{parts[1]}'."); break;
                case "frames" when counted: host.Frames(n); Console.WriteLine($"Ran {n} frames."); break;
                case "autosave": host.Autosave(); break;
                case "save": host.Save(); break;
                case "character": host.Character(); break;
                case "wait": Console.WriteLine($"No save in flight after {host.Wait()} frame(s)."); break;
                case "logout": Console.WriteLine($"Logged out after {host.Logout()} frame(s); back at the start menu."); break;
                case "quit": Console.WriteLine($"Quit after {host.Quit()} frame(s)."); break;
                case "status": Console.WriteLine(host.Status()); break;
                default: Console.WriteLine(Help); break;
            }
        }
        // On end of input without an earlier quit, the host quits the game the way the menu does,
        // running frames until the application has quit, so the game's quit handling still runs.
        if (!Application.hasQuit) Console.WriteLine($"End of input: quit after {host.Quit()} frame(s).");
        return 0;
    }
}
