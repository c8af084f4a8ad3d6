using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The stand-in engine's loop and the settings file are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2.Content.Tests
{
    /// <summary>
    /// The player's folder (测试设定.txt, ClientData, 下载暂存) and a content server for the site
    /// folder: stubs/ContentServer's http-server, started as a child process on a free loopback
    /// port and stopped on Dispose.
    /// </summary>
    public sealed class ContentSite : IDisposable
    {
        /// <summary>
        /// The process id keeps two test processes from sharing a folder; every other path hangs
        /// off Root.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "l2content-tests-" + Environment.ProcessId);
        public string Site => Path.Combine(Root, "site");
        public string ClientData => Path.Combine(Root, "ClientData");
        public string Staging => Path.Combine(Root, "下载暂存");
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port + "/";

        readonly Process _server;
        readonly MonoBehaviour _host;

        public ContentSite()
        {
            string bin = Path.Combine(RepoRoot(), "stubs", "ContentServer", "node_modules", "http-server", "bin", "http-server");
            if (!File.Exists(bin))
                throw new InvalidOperationException("The content server is not installed (" + bin + " is missing): run `npm ci --prefix stubs/ContentServer` first.");
            Directory.CreateDirectory(Site);
            Port = FreePort();
            var psi = new ProcessStartInfo("node") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // For http-server, -c-1 turns off caching and -s silences its logging, so each request
            // sees the files as they are now.
            foreach (var a in new[] { bin, Site, "-a", "127.0.0.1", "-p", Port.ToString(), "-c-1", "-s" }) psi.ArgumentList.Add(a);
            _server = Process.Start(psi);
            // Both pipes are redirected and drained by empty handlers so the child never blocks
            // writing to a full pipe.
            _server.OutputDataReceived += (s, e) => { };
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            // The caller never receives a half-built object to dispose, so a failed start kills
            // the server and removes the folder here before rethrowing.
            try { WaitListening(); } catch { Dispose(); throw; }

            // The player's folder is the settings root; ClientData defaults to Root/ClientData.
            PlayerLoop.Init(Root, new Assembly[0]);
            _host = new GameObject("资料测试").AddComponent<Host>();
        }

        static string RepoRoot([CallerFilePath] string here = "")
            => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", ".."));

        static int FreePort()
        {
            // Binding port 0 makes the OS pick a free port; it is released at once, so it is only
            // likely to stay free until http-server binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        void WaitListening()
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // Polls by connecting: it returns on the first accepted connection, fails at once
                // if node has exited, and gives up after 15 seconds.
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Port); return; } }
                catch (SocketException)
                {
                    if (_server.HasExited) throw new InvalidOperationException("The content server exited with code " + _server.ExitCode);
                    if (sw.Elapsed.TotalSeconds > 15) throw new TimeoutException("The content server did not start listening on port " + Port);
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>Starts over: no settings, nothing downloaded, an empty site.</summary>
        public void Reset(string content)
        {
            foreach (var d in new[] { Site, ClientData, Staging })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(Path.Combine(Site, "packs"));
            // The settings file holds only the content value given, so each test starts without
            // leftover settings.
            File.WriteAllText(Path.Combine(Root, "测试设定.txt"), "# 资料测试\ncontent=" + content + "\n");
        }

        /// <summary>A zip of the given files (path → text); its bytes.</summary>
        public static byte[] Zip(params (string path, string text)[] files)
        {
            var m = new MemoryStream();
            // leaveOpen keeps the MemoryStream readable after the archive is disposed, which is
            // what writes the central directory that ToArray then captures.
            using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
                foreach (var (path, text) in files)
                {
                    var e = z.CreateEntry(path);
                    // The entry is created but never opened, so it carries no data.
                    if (text == null) continue;   // 目录项
                    using (var s = e.Open()) { var b = Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); }
                }
            return m.ToArray();
        }

        public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

        public void Serve(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(Site, "packs", name), bytes);

        /// <summary>One manifest entry, as the README says to write it.</summary>
        public static string Entry(string name, byte[] bytes, bool isBase, params string[] files)
        {
            // JSON is built by concatenation without escaping, so names and paths must contain no
            // quotes or backslashes; for example Entry("a.zip", b, true, "x.txt") gives
            // {"name":"a.zip","sha256":…,"size":…,"base":true,"files":["x.txt"]}.
            var sb = new StringBuilder("{\"name\":\"" + name + "\",\"sha256\":\"" + Sha(bytes) + "\",\"size\":" + bytes.Length + ",\"base\":" + (isBase ? "true" : "false") + ",\"files\":[");
            for (int i = 0; i < files.Length; i++) sb.Append(i > 0 ? "," : "").Append('"').Append(files[i]).Append('"');
            return sb.Append("]}").ToString();
        }

        /// <summary>
        /// server is inserted as a raw JSON value, so a string must arrive already quoted; null
        /// leaves the key out.
        /// </summary>
        public void Manifest(string server, params string[] entries)
            => File.WriteAllText(Path.Combine(Site, "manifest.json"), "{" + (server != null ? "\"server\":" + server + "," : "") + "\"packs\":[" + string.Join(",", entries) + "]}");

        public string Read(string rel) => File.ReadAllText(Path.Combine(ClientData, rel));

        public void Start(IEnumerator routine) => _host.StartCoroutine(routine);

        /// <summary>Runs engine frames until the condition holds; false after the time limit.</summary>
        public bool FramesUntil(Func<bool> done, double seconds = 15)
        {
            var sw = Stopwatch.StartNew();
            // The condition is checked before each frame, so it returns true without running a
            // frame if it already holds.
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                PlayerLoop.RunFrame();
                Thread.Sleep(2);
            }
            return true;
        }

        public void Dispose()
        {
            // Kill(true) also ends the child's descendants, and an already-gone process is
            // ignored.
            try { if (!_server.HasExited) _server.Kill(true); _server.WaitForExit(5000); } catch (InvalidOperationException) { }
            _server.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Has no behaviour of its own; it only owns the coroutines that Start begins.
        /// </summary>
        sealed class Host : MonoBehaviour { }
    }
}
