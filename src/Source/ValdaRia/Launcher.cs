/*
 * Runs a Windows Forms patcher that, on a background thread, downloads a text manifest of paths,
 * sizes and SHA-256 hashes, replaces itself first if its own entry differs, then downloads every
 * game file that is missing or whose size or hash differs, and finally enables the play button.
 * The worker thread reaches the controls only through Ui, which posts to the UI thread with
 * BeginInvoke. A cache file keyed by local path stores length, write time and hash, so unchanged
 * files are not rehashed on the next run. Starting the game takes a named mutex, held until the
 * form closes twenty seconds later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValdaRia {
    /// <summary>
    /// One manifest entry: a hex SHA-256 compared case-insensitively, the size in bytes and a
    /// forward-slash relative path already checked by DownloadManifest.
    /// </summary>
    internal class Entry { public string Hash; public long Size; public string Path; }

    internal static class Program {
        /// <summary>
        /// When the environment variable is set it replaces the default root; it is joined directly
        /// with manifest.txt and files/, so it needs a trailing slash.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("VALDARIA_PATCH_URL") ?? "https://play.example/patch/";
        public const string WebsiteUrl = "https://play.example/";
        public const string LauncherMutex = "ValdaRiaLauncher";
        public const string GameExe = "main.exe";
        /// <summary>
        /// Matched case-insensitively against manifest paths to find the launcher's own entry,
        /// which drives the self-update and is skipped when game files are checked.
        /// </summary>
        public const string SelfName = "ValdaRia.exe";

        [STAThread]
        static void Main() {
            // Sets the allowed TLS versions for the whole process before any WebClient is created.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }

    internal class LauncherForm : Form {
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button play = new Button();
        private readonly LinkLabel website = new LinkLabel();
        /// <summary>
        /// Install folder under which manifest paths, the cache file and the game executable are
        /// all resolved.
        /// </summary>
        private readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Assigned only in StartGame and released in OnFormClosed.
        /// </summary>
        private Mutex mutex;

        public LauncherForm() {
            Text = "ValdaRia MU";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(512, 330);
            BackColor = Color.Black;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            PictureBox logo = new PictureBox();
            logo.Location = new Point(128, 8);
            logo.Size = new Size(256, 195);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            // The logo is an embedded resource; if it is absent the picture box stays empty rather
            // than failing.
            Stream img = typeof(LauncherForm).Assembly.GetManifestResourceStream("logo.jpg");
            if (img != null) logo.Image = Image.FromStream(img);

            status.SetBounds(16, 214, 480, 22);
            status.ForeColor = Color.FromArgb(235, 205, 140);
            status.Font = new Font("Segoe UI", 9.5f);
            status.Text = "Starting...";
            progress.SetBounds(16, 240, 480, 18);
            play.SetBounds(376, 274, 120, 40);
            play.Text = "PLAY";
            play.Font = new Font("Georgia", 12f, FontStyle.Bold);
            play.Enabled = false;
            play.BackColor = Color.FromArgb(150, 20, 15);
            play.ForeColor = Color.FromArgb(255, 236, 160);
            play.FlatStyle = FlatStyle.Flat;
            play.Click += delegate { StartGame(); };
            website.SetBounds(16, 286, 300, 22);
            website.Text = "play.example";
            website.LinkColor = Color.FromArgb(235, 205, 140);
            website.Font = new Font("Segoe UI", 9.5f);
            website.LinkClicked += delegate {
                try { Process.Start(Program.WebsiteUrl); } catch { }
            };

            Controls.AddRange(new Control[] { logo, status, progress, play, website });
            // The update starts only once the form is shown, so the handle exists and Ui calls are
            // not dropped; as a background thread it does not keep the process alive after the
            // form closes.
            Shown += delegate {
                new Thread(RunUpdate) { IsBackground = true }.Start();
            };
        }

        /// <summary>
        /// Returns without waiting; before the handle exists, the action is discarded.
        /// </summary>
        private void Ui(Action a) { if (IsHandleCreated) BeginInvoke(a); }
        private void Status(string text) { Ui(delegate { status.Text = text; }); }
        /// <summary>
        /// Clamps so Maximum is at least 1 and Value lies within 0..Maximum; for example
        /// Progress(5, 0) gives Maximum 1 and Value 1.
        /// </summary>
        private void Progress(int value, int max) {
            Ui(delegate {
                progress.Maximum = Math.Max(1, max);
                progress.Value = Math.Min(Math.Max(0, value), progress.Maximum);
            });
        }

        private void RunUpdate() {
            try {
                Status("Checking for updates...");
                List<Entry> manifest = DownloadManifest();

                Entry self = manifest.Find(delegate(Entry f) {
                    return string.Equals(f.Path, Program.SelfName, StringComparison.OrdinalIgnoreCase);
                });
                string path = Application.ExecutablePath;
                // The launcher is replaced before any game file is checked; if the manifest has no
                // entry for it, this step is skipped.
                if (self != null && !string.Equals(Sha256(path), self.Hash, StringComparison.OrdinalIgnoreCase)) {
                    Status("Updating the launcher...");
                    // The new copy is written beside the running executable, which Windows keeps
                    // locked while it runs.
                    string fresh = path + ".new";
                    Download(self, fresh);
                    string cmdPath = Path.Combine(Path.GetTempPath(), "valdaria-update.cmd");
                    // The script waits about two seconds with three pings, moves the new file over
                    // the old one, restarts it and deletes itself; percent signs are doubled so
                    // cmd does not expand them as variables.
                    File.WriteAllText(cmdPath,
                        "@echo off\r\nping -n 3 127.0.0.1 >nul\r\n" +
                        "move /y \"" + fresh.Replace("%", "%%") + "\" \"" + path.Replace("%", "%%") + "\" >nul\r\n" +
                        "start \"\" \"" + path.Replace("%", "%%") + "\"\r\n" +
                        "del \"%~f0\"\r\n");
                    Process.Start(new ProcessStartInfo("cmd.exe",
                        "/c \"" + cmdPath + "\"") {
                        WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true
                    });
                    // Closing lets this process exit so the pending move can replace its file.
                    Ui(Close);
                    return;
                }

                Status("Checking game files...");
                Dictionary<string, string> cache = LoadCache();
                List<Entry> todo = new List<Entry>();
                int index = 0;
                foreach (Entry f in manifest) {
                    // Here the bar counts manifest entries, including the skipped self entry.
                    Progress(++index, manifest.Count);
                    if (string.Equals(f.Path, Program.SelfName, StringComparison.OrdinalIgnoreCase)) continue;
                    string local = LocalPath(f.Path);
                    // Short-circuit order means a hash is computed only for files that exist with
                    // the expected size.
                    if (!File.Exists(local) || new FileInfo(local).Length != f.Size ||
                        !string.Equals(CachedHash(local, cache), f.Hash, StringComparison.OrdinalIgnoreCase))
                        todo.Add(f);
                }

                long totalSize = 0, doneSize = 0;
                foreach (Entry f in todo) totalSize += f.Size;
                for (int i = 0; i < todo.Count; i++) {
                    Entry f = todo[i];
                    Status("Downloading " + (i + 1) + "/" + todo.Count + ": " + f.Path);
                    string local = LocalPath(f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    // Each file lands in a .download temp file and replaces the old one only after
                    // Download has verified its hash, so a failure leaves the previous copy in
                    // place.
                    string temp = local + ".download";
                    Download(f, temp);
                    if (File.Exists(local)) File.Delete(local);
                    File.Move(temp, local);
                    // The old entry is dropped; the new file is hashed and cached on the next run.
                    cache.Remove(local);
                    doneSize += f.Size;
                    // Progress is counted in KiB so large totals fit the int range of the bar; 3
                    // MiB done of 10 MiB gives 3072 of 10240.
                    Progress((int)(doneSize / 1024), (int)(totalSize / 1024));
                }
                // Reached only when every download succeeded; an exception skips it, and the
                // hashes computed in this run are not saved.
                SaveCache(cache);

                Progress(1, 1);
                Status(todo.Count == 0 ? "The game is up to date."
                    : "Updated " + todo.Count + " file(s). The game is up to date.");
                Ui(delegate { play.Enabled = true; play.Focus(); });
            } catch (Exception ex) {
                Status("Update failed: " + ex.Message);
                // After a failure, play stays usable whenever the game executable exists, so the
                // current install can still be started.
                Ui(delegate { play.Enabled = File.Exists(Path.Combine(dir, Program.GameExe)); });
            }
        }

        private List<Entry> DownloadManifest() {
            string text;
            using (WebClient wc = new WebClient()) {
                wc.Headers[HttpRequestHeader.UserAgent] = "ValdaRiaLauncher/1.0";
                // Cache-buster so a CDN or proxy cannot pin an older list.
                text = Encoding.UTF8.GetString(wc.DownloadData(
                    Program.BaseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks));
            }
            List<Entry> list = new List<Entry>();
            foreach (string raw in text.Split('\n')) {
                string line = raw.Trim();
                // Only lines of the form "file hash size path" count; the split limit of four
                // keeps any spaces inside the path.
                if (!line.StartsWith("file ")) continue;
                string[] p = line.Split(new char[] { ' ' }, 4);
                if (p.Length < 4) continue;
                string rel = p[3].Replace('\\', '/');
                // Entries containing "..", rooted paths or a leading slash abort the whole update,
                // which keeps LocalPath under the install folder.
                if (rel.Contains("..") || Path.IsPathRooted(rel) || rel.StartsWith("/"))
                    throw new Exception("bad path in manifest: " + rel);
                // A size that does not parse throws and likewise ends the update with an error
                // status.
                list.Add(new Entry { Hash = p[1], Size = long.Parse(p[2]), Path = rel });
            }
            if (list.Count == 0) throw new Exception("the file list is empty");
            return list;
        }

        /// <summary>
        /// Each path segment is escaped on its own, so slashes stay separators while spaces and
        /// other characters are encoded.
        /// </summary>
        private void Download(Entry f, string target) {
            // The hash in the query string makes every revision a new URL, so
            // the CDN edge and clients can never hand back a stale copy.
            string url = Program.BaseUrl + "files/" +
                string.Join("/", Array.ConvertAll(f.Path.Split('/'), Uri.EscapeDataString)) +
                "?h=" + f.Hash.Substring(0, 16);
            // Up to three attempts with pauses of 1.5 s and then 3 s; a checksum mismatch counts
            // as a failure, the partial file is deleted each time, and the third failure is
            // rethrown.
            for (int attempt = 1; ; attempt++) {
                try {
                    using (WebClient wc = new WebClient()) {
                        wc.Headers[HttpRequestHeader.UserAgent] = "ValdaRiaLauncher/1.0";
                        wc.DownloadFile(url, target);
                    }
                    if (!string.Equals(Sha256(target), f.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("checksum mismatch: " + f.Path);
                    return;
                } catch {
                    if (File.Exists(target)) File.Delete(target);
                    if (attempt >= 3) throw;
                    Thread.Sleep(1500 * attempt);
                }
            }
        }

        private string LocalPath(string rel) {
            return Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Produces lowercase hex without dashes, the same format the manifest hashes are compared
        /// against.
        /// </summary>
        private static string Sha256(string file) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private Dictionary<string, string> LoadCache() {
            // Case-insensitive keys match Windows paths that differ only in letter case.
            Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                // Each line is path|length|ticks|hash; splitting at the first bar gives the path
                // as key and the rest as stamp plus hash. A missing or unreadable file yields an
                // empty cache.
                foreach (string line in File.ReadAllLines(Path.Combine(dir, "launcher.cache"))) {
                    int i = line.IndexOf('|');
                    if (i > 0) cache[line.Substring(0, i)] = line.Substring(i + 1);
                }
            } catch { }
            return cache;
        }

        private void SaveCache(Dictionary<string, string> cache) {
            // Write errors are ignored; the next run simply rehashes.
            try {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in cache) lines.Add(kv.Key + "|" + kv.Value);
                File.WriteAllLines(Path.Combine(dir, "launcher.cache"), lines);
            } catch { }
        }

        private static string CachedHash(string file, Dictionary<string, string> cache) {
            FileInfo fi = new FileInfo(file);
            // A 1024-byte file written at ticks 638000000000000000 gives the stamp
            // "1024|638000000000000000|", which must prefix the cached value.
            string stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|";
            string entry;
            // A hit needs both length and write time to match; any change forces a fresh hash that
            // overwrites the entry.
            if (cache.TryGetValue(file, out entry) && entry.StartsWith(stamp))
                return entry.Substring(stamp.Length);
            string hash = Sha256(file);
            cache[file] = stamp + hash;
            return hash;
        }

        private void StartGame() {
            string exe = Path.Combine(dir, Program.GameExe);
            if (!File.Exists(exe)) {
                MessageBox.Show("main.exe was not found next to the launcher.", Text);
                return;
            }
            bool created;
            // The UI thread owns this named mutex until the form closes, so other processes can
            // open it by name while the launcher remains.
            mutex = new Mutex(true, Program.LauncherMutex, out created);
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir });
            play.Enabled = false;
            Status("Starting the game...");
            // This UI timer closes the launcher twenty seconds after the game starts, which
            // releases the mutex.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 20000;
            t.Tick += delegate { t.Stop(); Close(); };
            t.Start();
            WindowState = FormWindowState.Minimized;
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            if (mutex != null) {
                // ReleaseMutex must run on the owning thread; this runs on the UI thread, which
                // took the mutex in StartGame.
                try { mutex.ReleaseMutex(); } catch { }
                mutex.Dispose();
            }
            base.OnFormClosed(e);
        }
    }
}
