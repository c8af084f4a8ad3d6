using System;
using System.IO;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2.World.Tests
{
    /// <summary>Starts the stand-in engine once for the test run and steps its frames.</summary>
    static class Engine
    {
        static bool _started;
        /// <summary>
        /// The process id keeps test processes that run at the same time out of each other's
        /// folders.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "l2world-tests-" + Environment.ProcessId);

        public static void Start()
        {
            // Later calls return at once, so every test class can call Start in its constructor.
            if (_started) return;
            _started = true;
            Directory.CreateDirectory(Folder);
            PlayerLoop.Init(Folder, new[] { typeof(L2.World.Map.WorldStreamer).Assembly });
            // The folder is deleted when the process exits, and any error from the delete is
            // ignored.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Folder, true); } catch { } };
        }

        public static void Frame() => PlayerLoop.RunFrame();

        /// <summary>Runs frames until the condition holds or about two seconds of real time pass.</summary>
        public static bool FramesUntil(Func<bool> done, float seconds = 2f)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                // The condition is checked before each frame. If it already holds, no frame runs.
                // If time runs out, the result is false and does not throw.
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Frame();
                System.Threading.Thread.Sleep(1);
            }
            return true;
        }
    }

    /// <summary>A ClientData folder of the test's own, deleted afterwards.</summary>
    sealed class TempData : IDisposable
    {
        public readonly string Dir = Path.Combine(Engine.Folder, "ClientData-" + Guid.NewGuid().ToString("N"));

        public TempData() { Directory.CreateDirectory(Dir); }

        public string Write(string rel, string text) => Write(rel, System.Text.Encoding.UTF8.GetBytes(text));

        public string Write(string rel, byte[] bytes)
        {
            // '/' is swapped for the platform separator, so callers can write paths with slashes
            // on any OS.
            string p = Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, bytes);
            return p;
        }

        /// <summary>
        /// Delete errors are ignored, so a leftover file does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
    }
}
