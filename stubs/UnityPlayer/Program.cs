// Stand-in for the Unity engine's player: loads the game's assemblies (L2.*.dll next to this
// program), gives them the folder named on the command line as persistentDataPath, runs frames
// at a steady rate and applies the commands typed on standard input between frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: UnityPlayer <folder>");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);

            var lines = new ConcurrentQueue<string>();
            bool eof = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
                Volatile.Write(ref eof, true);
            }) { IsBackground = true, Name = "stdin" };

            Console.CancelKeyPress += (s, e) => { e.Cancel = true; lines.Enqueue("quit"); };

            PlayerLoop.Init(folder, LoadGameAssemblies());
            reader.Start();
            PlayerLoop.RunPacedFrame();   // the first frame comes before the first command

            while (!PlayerLoop.QuitRequested)
            {
                if (lines.TryDequeue(out var cmd))
                {
                    string answer = PlayerLoop.Command(cmd);
                    if (answer.Length > 0) { Console.Out.WriteLine(answer.TrimEnd('\n')); Console.Out.Flush(); }
                    continue;
                }
                if (Volatile.Read(ref eof) && lines.IsEmpty) break;
                PlayerLoop.RunPacedFrame();
            }
            PlayerLoop.Shutdown();
            Console.Out.Flush();
            return 0;
        }

        // every L2.*.dll next to the player, in name order
        static List<Assembly> LoadGameAssemblies()
        {
            var list = new List<Assembly>();
            var files = Directory.GetFiles(AppContext.BaseDirectory, "L2.*.dll");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var path in files)
            {
                try
                {
                    Assembly asm;
                    try { asm = Assembly.Load(AssemblyName.GetAssemblyName(path)); }
                    catch (FileNotFoundException) { asm = Assembly.LoadFrom(path); }
                    list.Add(asm);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("cannot load " + Path.GetFileName(path) + ": " + e.Message);
                }
            }
            return list;
        }
    }
}
