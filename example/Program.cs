// Starts the app as the Android player would, inside its parent app, and runs the commands read from
// the file given as argument, or from standard input (frames run while it waits for a line).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ExampleFolder").Value;
            Host.Reset();
            var app = ExampleApp.Start(Path.Combine(folder, "run"), Path.Combine(folder, "StreamingAssets"));
            var commands = new Commands(app);
            if (args.Length > 0)
            {
                foreach (var line in File.ReadLines(args[0])) Run(commands, line);
            }
            else
            {
                Console.WriteLine(Commands.Help);
                var lines = new BlockingCollection<string>();
                new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
                while (!lines.IsCompleted)
                {
                    if (lines.TryTake(out var line)) Run(commands, line);
                    else Host.Frame();
                }
            }
            Application.Quit();
            return 0;
        }

        static void Run(Commands commands, string line)
        {
            if (line.Trim().Length > 0) Console.WriteLine("> " + line);
            try { commands.Run(line); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
    }
}
