// The start: boots the scripts, prints the engine log, runs about 30 frames a second and takes console commands.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Host
{
    /// <summary>The console program: settings from HOTUPDATE_* variables or NAME=VALUE arguments.</summary>
    public static class Program
    {
        private const int FramesPerSecond = 30;

        public static int Main(string[] args)
        {
            System.Console.OutputEncoding = Encoding.UTF8;
            Application.logMessageReceived += PrintLog;
            var commands = new ConcurrentQueue<string>();
            // ReadLine blocks, so stdin is read on its own thread and handed over through the
            // concurrent queue, which keeps frames running while no command is typed; the end of
            // input queues "quit" so the loop still exits, and IsBackground lets the process end
            // while ReadLine is still blocked.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) commands.Enqueue(line);
                commands.Enqueue("quit");
            }) { IsBackground = true };
            reader.Start();
            // Ctrl+C is cancelled and turned into a queued "quit", so Main still returns 0 through
            // the loop.
            System.Console.CancelKeyPress += (sender, e) => { e.Cancel = true; commands.Enqueue("quit"); };
            Boot.Start(Boot.Settings(args));
            var clock = Stopwatch.StartNew();
            for (long frame = 1; ; frame++)
            {
                // Queued commands all run before each frame; Run returns null only for "quit".
                while (commands.TryDequeue(out var command))
                {
                    var output = Console.Run(command);
                    if (output == null) return 0;
                    if (output.Length > 0) System.Console.WriteLine(output);
                }
                // An exception from a frame is printed and the loop goes on with the next frame.
                try
                {
                    EngineLoop.RunFrame();
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("[Frame] " + e);
                }
                // Frame N is due N*1000/30 ms after start, e.g. frame 3 at 100 ms; when more than
                // a second behind, frame is reset to the elapsed count (5000 ms gives 150, then
                // 151 is due at 5033 ms) so no burst of unslept catch-up frames runs.
                var wait = frame * 1000 / FramesPerSecond - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                else if (wait < -1000) frame = clock.ElapsedMilliseconds * FramesPerSecond / 1000;
            }
        }

        /// <summary>
        /// Plain Log messages print bare, other types get a [Type] prefix, and only exceptions add
        /// their stack trace.
        /// </summary>
        private static void PrintLog(string condition, string stackTrace, LogType type)
        {
            var line = type == LogType.Log ? condition : "[" + type + "] " + condition;
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) line += "\n" + stackTrace;
            System.Console.WriteLine(line);
        }
    }
}
