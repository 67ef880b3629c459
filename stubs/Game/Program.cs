// The game stand-in's start: dotnet run --project stubs/Game [-- --host | --join] [--no-mods].
// Builds the scene, loads the plug-in, then runs about 60 frames a second and reads commands from
// stdin: a key name (F8, F9) presses it for one frame; hold KEY / release KEY; despawn / spawn;
// dump; quit.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace StandInGame
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool host = Array.IndexOf(args, "--host") >= 0;
            bool join = Array.IndexOf(args, "--join") >= 0;

            Scene.Build();
            if (host || join) Scene.StartNetwork(host);
            if (Array.IndexOf(args, "--no-mods") < 0) Scene.LoadMod();
            Console.WriteLine("Game running. Commands: F8, F9, hold KEY, release KEY, despawn, spawn, dump, quit.");

            var commands = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Enqueue(line.Trim());
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                while (commands.TryDequeue(out var command))
                {
                    if (command == "quit") { Engine.Quit(); return; }
                    Run(command);
                }
                double now = clock.Elapsed.TotalSeconds;
                Engine.Step((float)(now - last));
                last = now;
                Thread.Sleep(16);
            }
        }

        private static void Run(string command)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            switch (words[0])
            {
                case "dump": Scene.Dump(Console.Out); return;
                case "despawn": Scene.DespawnPlayer(); return;
                case "spawn": Scene.SpawnPlayer(); return;
                case "hold" when words.Length > 1 && Enum.TryParse(words[1], true, out KeyCode held): Engine.Hold(held); return;
                case "release" when words.Length > 1 && Enum.TryParse(words[1], true, out KeyCode released): Engine.Release(released); return;
            }
            if (words.Length == 1 && Enum.TryParse(words[0], true, out KeyCode key)) Engine.Press(key);
            else Console.WriteLine($"Unknown command: {command}");
        }
    }
}
