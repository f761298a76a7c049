/*
 * Integration tests run the built ValdaRia.exe under mono in a temporary game folder, against an
 * HttpListener patch server on loopback, and judge the result by the files left in that folder and
 * the request paths the server recorded. PatchServer builds the manifest from Files on each
 * request, so tests fill Files before Game.Start and change it only after Stop. Each test waits
 * with Game.Until and then asserts. The game is disposed before the server because it is the inner
 * using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace ValdaRia.Tests {
    // A patch server on 127.0.0.1: manifest.txt lists Files, files/<path> serves them
    // (with one byte more for the paths in Corrupt); every request path is recorded.
    internal sealed class PatchServer : IDisposable {
        /// <summary>
        /// Read by the serving thread without a lock, so it is only changed while no launcher is
        /// running.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly HashSet<string> Corrupt = new HashSet<string>();
        /// <summary>
        /// Appended on the serving thread and read by Count; both lock on the list itself.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor, so the prefix is set when Prefixes.Add
        /// runs; the trailing "/" is required for an HttpListener prefix.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        private readonly HttpListener listener = new HttpListener();

        public PatchServer() {
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread, so it does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free loopback port, which Stop releases for the
        /// caller to use.
        /// </summary>
        public static int FreePort() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public int Count(string path) {
            // Matches whole unescaped paths, for example "/files/My Data/b.bin".
            lock (Requests) return Requests.FindAll(delegate(string r) { return r == path; }).Count;
        }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext c;
                // An HttpListenerException from GetContext ends the thread.
                try { c = listener.GetContext(); } catch (HttpListenerException) { return; }
                // Unescaping turns "My%20Data" into "My Data", so recorded paths compare directly
                // with Files keys.
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                lock (Requests) Requests.Add(path);
                // Any path other than the manifest has "/files/" cut off and the rest is looked up
                // in Files.
                byte[] body = path == "/manifest.txt" ? Manifest() : Body(path.Substring("/files/".Length));
                if (body == null) c.Response.StatusCode = 404;
                else c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        private byte[] Manifest() {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, byte[]> f in Files)
                text.Append("file " + Convert.ToHexString(SHA256.HashData(f.Value)) + " " + f.Value.Length + " " + f.Key + "\n");
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        private byte[] Body(string rel) {
            byte[] bytes;
            if (!Files.TryGetValue(rel, out bytes)) return null;
            // The extra byte makes the body differ from the length and hash listed in the
            // manifest.
            return Corrupt.Contains(rel) ? [.. bytes, 1] : bytes;
        }

        public void Dispose() { listener.Close(); }
    }

    // A game folder holding a copy of the built ValdaRia.exe; Start runs it there
    // with mono, as a user does, and Dispose ends every process started from it.
    internal sealed class Game : IDisposable {
        /// <summary>
        /// Ends with a separator, so the "../" string concatenation in Start forms a valid path.
        /// </summary>
        public static readonly string Built = AppContext.BaseDirectory;
        public readonly string Dir = Directory.CreateTempSubdirectory("valdaria").FullName;

        public Game() { File.Copy(Path.Combine(Built, "ValdaRia.exe"), Local("ValdaRia.exe")); }

        public string Local(string rel) { return Path.Combine(Dir, rel); }

        public void Start(string url) {
            // The path is quoted so that it survives spaces.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Local("ValdaRia.exe") + "\"");
            start.Environment["VALDARIA_PATCH_URL"] = url;
            // Puts the stubs folder, five levels above the build output, before the inherited
            // PATH, with ":" as the separator.
            start.Environment["PATH"] = Path.GetFullPath(Built + "../../../../../stubs") + ":" +
                Environment.GetEnvironmentVariable("PATH");
            Process.Start(start);
        }

        /// <summary>
        /// Tries up to 300 times at 100 ms, about 30 seconds, and returns false on timeout so that
        /// Assert.True fails.
        /// </summary>
        public static bool Until(Func<bool> done) {
            for (int i = 0; i < 300; i++) {
                if (done()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// pkill -f matches any command line that contains Dir. Waiting lets those processes end
        /// before the next Start or the delete.
        /// </summary>
        public void Stop() { Process.Start("pkill", "-f " + Dir).WaitForExit(); }

        public void Dispose() {
            Stop();
            Directory.Delete(Dir, true);
        }
    }

    public class LauncherTests {
        [Fact]
        public void UpdateFetchesMissingAndChangedFiles() {
            using (PatchServer server = new PatchServer())
            using (Game game = new Game()) {
                server.Files["a.txt"] = Encoding.UTF8.GetBytes("first");
                server.Files["My Data/b.bin"] = new byte[] { 0, 1, 2, 3 };
                game.Start(server.Url);
                // launcher.cache appearing shows that the first update run has finished.
                Assert.True(Game.Until(delegate { return File.Exists(game.Local("launcher.cache")); }));
                Assert.Equal(server.Files["a.txt"], File.ReadAllBytes(game.Local("a.txt")));
                Assert.Equal(server.Files["My Data/b.bin"], File.ReadAllBytes(game.Local("My Data/b.bin")));
                // No temporary .download files remain anywhere in the folder.
                Assert.Empty(Directory.GetFiles(game.Dir, "*.download", SearchOption.AllDirectories));

                game.Stop();
                server.Files["a.txt"] = Encoding.UTF8.GetBytes("second");
                game.Start(server.Url);
                Assert.True(Game.Until(delegate { return File.ReadAllText(game.Local("launcher.cache")).Contains("b.bin"); }));
                Assert.Equal("second", File.ReadAllText(game.Local("a.txt")));
                // Across both runs a.txt was fetched twice and b.bin once, so the unchanged file
                // was not fetched again.
                Assert.Equal(2, server.Count("/files/a.txt"));
                Assert.Equal(1, server.Count("/files/My Data/b.bin"));
            }
        }

        [Fact]
        public void UpdateRejectsBadPathsAndBadChecksums() {
            using (PatchServer server = new PatchServer())
            using (Game game = new Game()) {
                server.Files["good.txt"] = Encoding.UTF8.GetBytes("good");
                // With an entry that leaves the folder, nothing at all may be written, not even
                // good.txt.
                server.Files["../evil.txt"] = Encoding.UTF8.GetBytes("evil");
                game.Start(server.Url);
                Assert.True(Game.Until(delegate { return server.Count("/manifest.txt") == 1; }));
                // Gives the launcher time to act after it fetches the manifest.
                Thread.Sleep(3000);
                Assert.Equal(new string[] { game.Local("ValdaRia.exe") }, Directory.GetFileSystemEntries(game.Dir));
                Assert.False(File.Exists(game.Local("../evil.txt")));

                game.Stop();
                server.Files.Remove("../evil.txt");
                server.Corrupt.Add("good.txt");
                game.Start(server.Url);
                // Waits until good.txt has been requested three times in total; after that,
                // neither the file nor its .download may remain.
                Assert.True(Game.Until(delegate { return server.Count("/files/good.txt") == 3; }));
                Thread.Sleep(2000);
                Assert.False(File.Exists(game.Local("good.txt")));
                Assert.False(File.Exists(game.Local("good.txt.download")));
            }
        }

        [Fact]
        public void LauncherReplacesItselfAndComesBack() {
            using (PatchServer server = new PatchServer())
            using (Game game = new Game()) {
                // The local executable plus one byte differs from the installed one, so the
                // launcher must fetch it.
                server.Files["ValdaRia.exe"] = [.. File.ReadAllBytes(game.Local("ValdaRia.exe")), 0];
                server.Files["data.txt"] = Encoding.UTF8.GetBytes("data");
                game.Start(server.Url);
                Assert.True(Game.Until(delegate { return File.Exists(game.Local("data.txt")); }));
                // data.txt arrives and the executable matches the served copy, so the launcher
                // replaced itself and then carried on updating.
                Assert.Equal(server.Files["ValdaRia.exe"], File.ReadAllBytes(game.Local("ValdaRia.exe")));
            }
        }

        [Fact]
        public void PlayStartsTheGameAfterAFailedUpdate() {
            using (Game game = new Game()) {
                File.Copy(Path.Combine(Game.Built, "main.exe"), game.Local("main.exe"));
                // Nothing listens on this fresh port, so the update fails.
                game.Start("http://127.0.0.1:" + PatchServer.FreePort() + "/");
                Assert.True(Game.Until(delegate {
                    // Clicks at 436,294 in the window titled "ValdaRia MU" on every poll until
                    // main.log appears.
                    Process.Start("xdotool", "search --name \"ValdaRia MU\" mousemove --window %1 436 294 click 1").WaitForExit();
                    return File.Exists(game.Local("main.log"));
                }));
            }
        }
    }
}
