// Stand-in for the Godot engine's player: runs the game, or the res:// scene named as its first
// argument, and reads one command a line from standard input until its end or "quit", stepping
// frames at 60 a second meanwhile.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GodotHost;

public static class Program
{
    public static int Main(string[] args)
    {
        Game game;
        try
        {
            game = Game.Start(args.Length > 0 ? args[0] : ProjectSettings.MainScene);
        }
        catch (InvalidOperationException e)
        {
            Console.Error.WriteLine($"error: {e.Message}");
            return 1;
        }
        game.RealTime = true;

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        using (game)
        {
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out var line))
                {
                    if (!game.Execute(line)) break;
                }
                else
                {
                    game.Step();
                }
            }
        }
        return 0;
    }
}
