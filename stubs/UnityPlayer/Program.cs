// Stand-in for the Unity player: loads the game scene (or, with --scene menu, the menu scene) and runs the player
// loop at about 60 frames a second until `quit` on standard input, Ctrl+C or --seconds N. Standard input also takes
// the mouse (`down X Y [button] [clicks]`, `drag X Y`, `up X Y`, in screen pixels from the top left) and `screen`,
// which prints the texts on screen; on exit the texts on screen in the last frame are printed.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    internal static class Program
    {
        private const string Usage = "usage: UnityPlayer [--scene game|menu] [--seconds N]";
        private static readonly ConcurrentQueue<string> InputLines = new ConcurrentQueue<string>();
        private static volatile bool _quit;
        private static int _button;

        private static int Main(string[] args)
        {
            var scene = "game";
            double? seconds = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--scene" && i + 1 < args.Length && (args[i + 1] == "game" || args[i + 1] == "menu"))
                {
                    scene = args[++i];
                }
                else if (args[i] == "--seconds" && i + 1 < args.Length
                    && double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                {
                    seconds = s;
                    i++;
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                _quit = true;
            };
            new Thread(ReadInput) { IsBackground = true }.Start();

            if (scene == "menu")
            {
                Scenes.LoadMenu();
            }
            else
            {
                Scenes.LoadGame();
            }

            var frame = TimeSpan.FromSeconds(1.0 / 60.0);
            var clock = Stopwatch.StartNew();
            var next = TimeSpan.Zero;
            while (!_quit)
            {
                HandleInput();
                if (_quit)
                {
                    break;
                }

                Engine.RunFrame();
                if (seconds.HasValue && clock.Elapsed.TotalSeconds >= seconds.Value)
                {
                    break;
                }

                next += frame;
                var wait = next - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    Thread.Sleep(wait);
                }
                else
                {
                    next = clock.Elapsed;
                }
            }

            PrintScreen();
            Engine.Quit();
            return 0;
        }

        /// <summary>Standard input may be closed or absent: its end only stops the reading.</summary>
        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                InputLines.Enqueue(line);
            }
        }

        private static void HandleInput()
        {
            while (InputLines.TryDequeue(out var line))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                var numbers = new int[parts.Length - 1];
                var numeric = true;
                for (var i = 1; i < parts.Length; i++)
                {
                    numeric &= int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[i - 1]);
                }

                switch (parts[0])
                {
                    case "quit":
                        _quit = true;
                        return;
                    case "screen":
                        PrintScreen();
                        break;
                    case "down" when numeric && numbers.Length >= 2 && numbers.Length <= 4:
                        _button = numbers.Length > 2 ? numbers[2] : 0;
                        Mouse(EventType.MouseDown, numbers, numbers.Length > 3 ? numbers[3] : 1);
                        break;
                    case "drag" when numeric && numbers.Length == 2:
                        Mouse(EventType.MouseDrag, numbers, 0);
                        break;
                    case "up" when numeric && numbers.Length == 2:
                        Mouse(EventType.MouseUp, numbers, 1);
                        break;
                    default:
                        Console.WriteLine("commands: down X Y [button] [clicks] | drag X Y | up X Y | screen | quit");
                        break;
                }
            }
        }

        private static void Mouse(EventType type, int[] numbers, int clickCount)
        {
            Engine.QueueMouseEvent(type, new Vector2(numbers[0], numbers[1]), _button, clickCount);
        }

        private static void PrintScreen()
        {
            Console.WriteLine("---- screen ----");
            foreach (var text in Engine.ScreenTexts)
            {
                Console.WriteLine(text);
            }

            Console.WriteLine("----------------");
        }
    }
}
