/*
 * Finds a game client folder (one that holds system\L2.exe), reads a small JSON feed describing
 * the current patch, and installs, updates or rolls back that patch in the client. On load,
 * StartAsync reads command-line switches and saved settings, parses the feed into _feed, and calls
 * RefreshState; every folder change and the end of every operation call RefreshState again to set
 * labels and enable buttons. OnInstall downloads the archive, manifest and signature into a fresh
 * temp folder and has an embedded verifier check them. It then extracts the allowed entries,
 * backing up originals and listing files that are new. OnRestore copies that backup back, deletes
 * the listed new files and removes the version marker. The _busy flag lets only one install run at
 * a time, and RefreshState disables the buttons while it is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolroDex
{
    public partial class App : Application { }

    public partial class MainWindow : Window
    {
        private const string FEED = "https://pridaro.com/patch-info.php";
        /// <summary>
        /// Only archive entries whose first path segment is one of these client subfolders are
        /// extracted, compared case-insensitively.
        /// </summary>
        private static readonly string[] PATCH_DIRS = { "system", "animations", "sounds", "systextures", "textures", "staticmeshes" };
        /// <summary>
        /// Backup folder created inside the client's system folder; RefreshState enables the
        /// restore link whenever it exists.
        /// </summary>
        private const string BACKUP_DIR = "PridaRo-backup";
        /// <summary>
        /// Text file in the backup folder listing, as "top/name", each patch file that did not
        /// exist before install, so OnRestore can delete it.
        /// </summary>
        private const string ADDED = "added-files.txt";
        /// <summary>
        /// File in the client's system folder holding the installed release number; OnInstall
        /// writes it only after every entry is extracted.
        /// </summary>
        private const string MARKER = "pridaro.version";
        /// <summary>
        /// Per-user settings stored as key=value lines, read by LoadSetting and rewritten by
        /// SaveSetting.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PridaRo", "installer.txt");

        private readonly HttpClient _http;
        /// <summary>
        /// Flat key-to-string map from the feed; Get returns "" for missing keys, so an unreachable
        /// feed leaves the install button disabled.
        /// </summary>
        private Dictionary<string, string> _feed = new Dictionary<string, string>();
        /// <summary>
        /// True while OnInstall runs; blocks a second install and makes RefreshState disable the
        /// buttons.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by the --install switch, which AskElevation passes on an elevated relaunch so the
        /// install starts without another click.
        /// </summary>
        private bool _autoInstall;

        public MainWindow()
        {
            // Limits the framework networking stack to TLS 1.2 and 1.3, before any request is
            // made.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // The ten-minute timeout also covers the whole patch download, which uses this same
            // client.
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) SolroDex/1.0");
            InitializeComponent();
            // Startup work waits for Loaded so the named controls exist before StartAsync touches
            // them.
            Loaded += async (s, e) => await StartAsync();
        }

        private async Task StartAsync()
        {
            var args = Environment.GetCommandLineArgs();
            string argFolder = null;
            for (int i = 1; i < args.Length; i++)
            {
                // --folder consumes the next argument; a trailing --folder with no value is
                // ignored.
                if (args[i] == "--folder" && i + 1 < args.Length) argFolder = args[++i];
                else if (args[i] == "--reverse") ReverseScroll.IsChecked = true;
                else if (args[i] == "--install") _autoInstall = true;
            }

            // The last folder used, then anything we can detect on the machine.
            FolderBox.Text = argFolder ?? LoadSetting("folder") ?? DetectClient() ?? "";
            // The saved reverse choice applies only when no folder came from the command line,
            // because an elevated relaunch passes --reverse itself.
            if (argFolder == null && LoadSetting("reverse") == "1") ReverseScroll.IsChecked = true;

            try
            {
                string json = await _http.GetStringAsync(FEED);
                // Flat regex parse: group 1 is the key, group 3 the content of a quoted value
                // (escapes kept except \/ becoming /), group 4 a digit value. Example:
                // {"version":"31","size":1024} gives version "31" and size "1024". A later
                // duplicate key overwrites an earlier one.
                foreach (Match m in Regex.Matches(json, "\"(\\w+)\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|(\\d+))"))
                    _feed[m.Groups[1].Value] = m.Groups[3].Success && m.Groups[2].Value.StartsWith("\"")
                        ? m.Groups[3].Value.Replace("\\/", "/") : m.Groups[4].Value;
                PatchInfo.Text = "PridaRo patch  ·  version " + Get("version");
            }
            catch (Exception ex)
            {
                // _feed stays empty here, so Get("patch") is "" and RefreshState keeps the install
                // button disabled.
                PatchInfo.Text = "Could not reach pridaro.com";
                SetStatus("Check your internet connection and reopen the installer. (" + ex.Message + ")", true);
            }

            // Runs after the feed so the button label can compare the installed marker with the
            // feed version.
            RefreshState();
            // Passing null sender and args works because OnInstall uses neither; the auto-install
            // only runs when a valid folder and patch URL enabled the button.
            if (_autoInstall && InstallButton.IsEnabled) OnInstall(null, null);
        }

        private string Get(string key) => _feed.TryGetValue(key, out var v) ? v : "";

        // --- client detection -------------------------------------------------

        private static string DetectClient()
        {
            // Search roots in order: each ready fixed drive and its Games subfolder, then both
            // Program Files folders, the desktop and Downloads. The first root and name pair that
            // IsClient accepts is returned.
            var roots = new List<string>();
            foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                roots.Add(d.Name);
                roots.Add(Path.Combine(d.Name, "Games"));
            }
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

            string[] names = { "Lineage II", "Lineage 2", "Lineage2", "L2", "Lineage II Interlude", "Interlude", "L2 Interlude" };
            // Directory.Exists drops roots that are absent, such as a drive with no Games folder.
            foreach (var root in roots.Where(Directory.Exists))
                foreach (var name in names)
                {
                    string candidate = Path.Combine(root, name);
                    if (IsClient(candidate)) return candidate;
                }
            return null;
        }

        private static bool IsClient(string folder)
        {
            // The catch turns invalid path characters typed into the box into "not a client"
            // instead of an exception inside the text-changed handler.
            try { return !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, "system", "L2.exe")); }
            catch { return false; }
        }

        /// <summary>The folder that holds <c>L2.exe</c>'s <c>system</c> directory.</summary>
        private string ClientFolder()
        {
            // Strips spaces, surrounding quotes and trailing slashes. Example: "C:\Game\system\"
            // with quotes becomes C:\Game\system; the next line then steps up to C:\Game because
            // L2.exe sits directly in that folder.
            string f = (FolderBox.Text ?? "").Trim().Trim('"').TrimEnd('\\', '/');
            if (f.EndsWith("system", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(f, "L2.exe")))
                f = Path.GetDirectoryName(f);
            return f;
        }

        private void OnFolderChanged(object sender, TextChangedEventArgs e) => RefreshState();

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Choose your Lineage II Interlude folder (the one that contains the 'system' folder).";
                dlg.ShowNewFolderButton = false;
                // Setting FolderBox.Text on OK raises OnFolderChanged and so RefreshState.
                if (Directory.Exists(ClientFolder())) dlg.SelectedPath = ClientFolder();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) FolderBox.Text = dlg.SelectedPath;
            }
        }

        private void RefreshState()
        {
            // TextChanged can fire while InitializeComponent is still building the window, before
            // this control is assigned.
            if (FolderStatus == null) return;
            string folder = ClientFolder();
            bool ok = IsClient(folder);

            if (string.IsNullOrWhiteSpace(FolderBox.Text))
            { FolderStatus.Text = "Not found automatically. Click Browse and pick your Lineage II folder."; FolderStatus.Foreground = (Brush)FindResource("Muted"); }
            else if (ok)
            { FolderStatus.Text = "✓  Lineage II client found."; FolderStatus.Foreground = (Brush)FindResource("Ok"); }
            else
            { FolderStatus.Text = "✗  No system\\L2.exe in this folder. Pick the main Lineage II folder."; FolderStatus.Foreground = (Brush)FindResource("Bad"); }

            // The marker is read only for a valid client; null means never installed, or restored
            // since.
            string installed = ok ? ReadMarker(folder) : null;
            InstalledInfo.Text = installed != null ? "Installed on this client: version " + installed
                : ok ? "Not installed on this client yet." : " ";
            // No marker gives Install, a marker equal to the feed version gives Reinstall, and any
            // other marker gives Update; the comparison is a plain string match.
            InstallButton.Content = installed == null ? "Install" : installed == Get("version") ? "Reinstall" : "Update";
            // Needs a valid client, no running job and a non-empty normal patch URL; the reverse
            // URL is not checked here.
            InstallButton.IsEnabled = ok && !_busy && Get("patch").Length > 0;
            // The backup folder survives a restore, because OnRestore never deletes it, so the
            // link stays enabled afterwards.
            RestoreLink.IsEnabled = ok && !_busy && Directory.Exists(Path.Combine(folder, "system", BACKUP_DIR));
        }

        private static string ReadMarker(string folder)
        {
            try
            {
                string f = Path.Combine(folder, "system", MARKER);
                // Trimmed so a trailing newline does not break the version comparison in
                // RefreshState.
                return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Streams a small side file that sits next to the archive into path, throwing once more
        /// than limit bytes would be written.
        /// </summary>
        private async Task DownloadPatchMetadata(Uri archive, string suffix, string path, int limit)
        {
            // Appends suffix to the archive's path and keeps host and query: /files/p.zip becomes
            // /files/p.zip.manifest.json.
            Uri source = new UriBuilder(archive) { Path = archive.AbsolutePath + suffix }.Uri;
            using (var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = File.Create(path))
                {
                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        // Checked before each write, so the file never exceeds limit: with limit
                        // 64, a 60-byte read after 10 bytes written throws (70 > 64). OnInstall
                        // deletes the staging folder afterwards.
                        if (output.Length + read > limit)
                            throw new InvalidDataException("Patch verification metadata is too large.");
                        await output.WriteAsync(buffer, 0, read);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the embedded public key and verifier into staging, runs the verifier on the
        /// archive, manifest and signature, and returns the release number it prints. Throws
        /// InvalidDataException unless the process exits with 0 and prints the expected prefix
        /// followed by a number.
        /// </summary>
        private static ulong VerifyPatch(string staging, string archive, string manifest,
            string signature, bool reverse, ulong minimum)
        {
            Assembly current = typeof(MainWindow).Assembly;
            // CreateNew fails if the file already exists; staging is a new per-install folder, so
            // it starts empty.
            foreach (string name in new[] { "patch-public.key", "wyvern-patch-verifier.exe" })
                using (Stream input = current.GetManifestResourceStream(name))
                using (var output = new FileStream(Path.Combine(staging, name), FileMode.CreateNew))
                    input.CopyTo(output);

            string verifier = Path.Combine(staging, "wyvern-patch-verifier.exe");
            string publicKey = Path.Combine(staging, "patch-public.key");
            string variant = reverse ? "reverse" : "normal";
            // Argument order is key, manifest, signature, archive, variant and lowest accepted
            // release; paths are quoted because the temp path may contain spaces.
            string arguments = $"\"{publicKey}\" \"{manifest}\" \"{signature}\" \"{archive}\" {variant} {minimum}";
            var start = new ProcessStartInfo(verifier, arguments)
            {
                WorkingDirectory = staging,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process verification = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, because waiting first can hang
                // once the verifier fills the redirected pipe.
                string result = verification.StandardOutput.ReadToEnd().Trim();
                verification.WaitForExit();
                ulong version;
                const string prefix = "Verified PridaRo patch release ";
                // After trimming, the output must be exactly the prefix plus digits; any trailing
                // text makes TryParse fail.
                if (verification.ExitCode != 0 || !result.StartsWith(prefix, StringComparison.Ordinal)
                    || !ulong.TryParse(result.Substring(prefix.Length), out version))
                    throw new InvalidDataException("Patch signature or archive verification failed.");
                return version;
            }
        }

        // --- install / update / restore ---------------------------------------

        private async void OnInstall(object sender, RoutedEventArgs e)
        {
            string folder = ClientFolder();
            // Also guards the auto-install path, which calls this without going through the
            // button.
            if (!IsClient(folder) || _busy) return;

            // Refuses while any process named L2 is running, since the files to replace may be in
            // use.
            if (Process.GetProcessesByName("L2").Length > 0)
            {
                SetStatus("Close Lineage II first, then click Install again.", true);
                return;
            }

            bool reverse = ReverseScroll.IsChecked == true;
            // An empty or missing feed value fails the HTTPS check below with a clear message.
            string url = Get(reverse ? "patch_reverse" : "patch");

            // The flag and RefreshState come before any await, so the buttons are disabled for the
            // whole run; finally undoes both.
            _busy = true; DonePanel.Visibility = Visibility.Collapsed; RefreshState();
            // A unique temp folder per run holds the archive, metadata, key and verifier, and
            // finally deletes it.
            string staging = Path.Combine(Path.GetTempPath(), "pridaro-patch-" + Guid.NewGuid().ToString("N"));
            string tmp = Path.Combine(staging, "patch.zip");
            try
            {
                Directory.CreateDirectory(staging);
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri source) || source.Scheme != Uri.UriSchemeHttps)
                    throw new InvalidDataException("An HTTPS patch URL is required.");
                string manifest = Path.Combine(staging, "manifest.json");
                string signature = Path.Combine(staging, "manifest.sig");
                // The manifest is capped at 16 KB and the signature at 64 bytes.
                await DownloadPatchMetadata(source, ".manifest.json", manifest, 16 * 1024);
                await DownloadPatchMetadata(source, ".manifest.sig", signature, 64);
                SetStatus("Downloading the PridaRo patch...", false);
                using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    // Without a Content-Length header, total is 0 and the bar stays still while
                    // the bytes are still written.
                    long total = resp.Content.Headers.ContentLength ?? 0;
                    using (var src = await resp.Content.ReadAsStreamAsync())
                    using (var dst = File.Create(tmp))
                    {
                        byte[] buf = new byte[81920];
                        long done = 0; int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n);
                            done += n;
                            // Download fills 0–70% of the bar; 512 KB of 1024 KB gives 35%.
                            // Extraction fills the rest.
                            if (total > 0) SetProgress(done * 70.0 / total,
                                "Downloading  " + (done / 1024) + " / " + (total / 1024) + " KB");
                        }
                    }
                }

                string system = Path.Combine(folder, "system");
                string backup = Path.Combine(system, BACKUP_DIR);
                // File work runs off the UI thread; progress goes back through Dispatcher.Invoke.
                ulong installedVersion = await Task.Run(() =>
                {
                    // The archive is held open with FileShare.Read from before verification until
                    // extraction ends, so while it is held other opens can only read it.
                    using (var archive = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Lowest release the verifier accepts: 26, or the installed marker's
                        // number if higher. A marker of "30" makes it 30; an unparsable marker
                        // leaves 26.
                        ulong minimumRelease = 26;
                        string installedRelease = Path.Combine(system, MARKER);
                        if (File.Exists(installedRelease) && ulong.TryParse(File.ReadAllText(installedRelease), out ulong previousRelease))
                            minimumRelease = Math.Max(minimumRelease, previousRelease);
                        ulong releaseVersion = VerifyPatch(staging, tmp,
                            manifest, signature, reverse, minimumRelease);

                        // leaveOpen is true, so the outer using closes the stream.
                        using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
                        {
                            // Keeps only files exactly one level inside an allowed folder:
                            // textures/a.utx is kept, while textures/sub/b.utx (three segments),
                            // readme.txt (one segment) and directory entries (empty Name) are
                            // dropped.
                            var files = zip.Entries.Where(x => x.Name.Length > 0 && x.FullName.Split('/').Length == 2 && PATCH_DIRS.Any(d => x.FullName.StartsWith(d + "/", StringComparison.OrdinalIgnoreCase))).ToList();
                            if (files.Count == 0) throw new InvalidDataException("The downloaded patch is empty.");

                            Directory.CreateDirectory(backup);
                            string addedList = Path.Combine(backup, ADDED);
                            // Loads earlier installs' list, case-insensitive, so repeated installs
                            // extend it rather than replace it.
                            var known = new HashSet<string>(File.Exists(addedList) ? File.ReadAllLines(addedList) : new string[0], StringComparer.OrdinalIgnoreCase);

                            for (int i = 0; i < files.Count; i++)
                            {
                                string top = files[i].FullName.Split('/')[0];
                                string name = files[i].Name;
                                string rel = top + "/" + name;
                                string target = Path.Combine(folder, top, name);
                                // System files go to the backup root and others to a subfolder
                                // named after their top folder; OnRestore depends on this layout.
                                string backupFile = top.Equals("system", StringComparison.OrdinalIgnoreCase)
                                    ? Path.Combine(backup, name) : Path.Combine(backup, top, name);
                                // The original is copied only the first time: not when a backup
                                // already exists or an earlier install recorded the file as added,
                                // so an update never overwrites the first original with patched
                                // content.
                                if (File.Exists(target) && !File.Exists(backupFile) && !known.Contains(rel))
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                                    File.Copy(target, backupFile);
                                }
                                else if (!File.Exists(target) && !File.Exists(backupFile))
                                    known.Add(rel);
                                Directory.CreateDirectory(Path.Combine(folder, top));
                                // Invoke is synchronous, so the lambda reads i in the current
                                // iteration; 10 files at i = 5 gives 85%.
                                Dispatcher.Invoke(() => SetProgress(70 + i * 30.0 / files.Count, "Installing  " + name));
                                // Overwrites any existing target.
                                files[i].ExtractToFile(target, true);
                            }

                            File.WriteAllLines(addedList, known);
                            // Written last, so the marker only reflects a completed extraction.
                            File.WriteAllText(Path.Combine(system, MARKER), releaseVersion.ToString());
                            return releaseVersion;
                        }
                    }
                });

                // Saved only on success, so the next start pre-fills this folder and scroll
                // choice.
                SaveSetting("folder", folder);
                SaveSetting("reverse", reverse ? "1" : "0");
                SetProgress(100, "Done. PridaRo patch version " + installedVersion + " is installed.");
                DonePanel.Visibility = Visibility.Visible;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied anywhere in the run leads to an offer to relaunch elevated.
                AskElevation(folder, reverse);
            }
            catch (Exception ex)
            {
                SetStatus("Install failed: " + ex.Message, true);
            }
            finally
            {
                // Cleanup errors are ignored so they cannot replace the outcome already shown;
                // this runs on success and on failure.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                _busy = false; RefreshState();
            }
        }

        private void AskElevation(string folder, bool reverse)
        {
            if (MessageBox.Show(this,
                "Windows needs administrator permission to change files in:\n" + folder +
                "\n\nRestart the installer as administrator?",
                "PridaRo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            { SetStatus("Windows did not allow changes in this folder.", true); return; }

            try
            {
                // The runas verb requests elevation; the arguments carry folder, scroll choice and
                // --install so StartAsync resumes the install.
                var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                    "--folder \"" + folder + "\"" + (reverse ? " --reverse" : "") + " --install")
                { UseShellExecute = true, Verb = "runas" };
                Process.Start(start);
                // Closes only if the start succeeded; declining the elevation prompt throws and
                // lands in the catch.
                Close();
            }
            catch (Exception) { SetStatus("Administrator permission was not given.", true); }
        }

        private void OnRestore(object sender, RoutedEventArgs e)
        {
            string folder = ClientFolder();
            string system = Path.Combine(folder, "system");
            string backup = Path.Combine(system, BACKUP_DIR);
            if (!Directory.Exists(backup)) return;

            if (MessageBox.Show(this, "Put back the original client files? PridaRo's files will be removed from this client.",
                "PridaRo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                // Root-level backup files go back into system; the added-files list itself is
                // skipped.
                foreach (string f in Directory.GetFiles(backup))
                    if (!Path.GetFileName(f).Equals(ADDED, StringComparison.OrdinalIgnoreCase))
                        File.Copy(f, Path.Combine(system, Path.GetFileName(f)), true);
                // Each backup subfolder maps back to the client folder of the same name, one level
                // deep, matching how OnInstall stores them.
                foreach (string f in Directory.GetDirectories(backup))
                    foreach (string c in Directory.GetFiles(f))
                        File.Copy(c, Path.Combine(folder, Path.GetFileName(f), Path.GetFileName(c)), true);

                string added = Path.Combine(backup, ADDED);
                if (File.Exists(added))
                    foreach (string rel in File.ReadAllLines(added))
                    {
                        string f = Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar));
                        // Empty lines and lines containing ".." are skipped.
                        if (rel.Length > 0 && !rel.Contains("..") && File.Exists(f)) File.Delete(f);
                    }
                // File.Delete does not throw when the marker is already gone; without it
                // RefreshState reports not installed.
                File.Delete(Path.Combine(system, MARKER));
                SetProgress(0, "Original files restored.");
            }
            catch (UnauthorizedAccessException) { SetStatus("Windows did not allow it. Run the installer as administrator to restore.", true); }
            catch (Exception ex) { SetStatus("Restore failed: " + ex.Message, true); }
            // Runs after success or failure so the labels match the disk.
            RefreshState();
        }

        private void SetProgress(double value, string text)
        {
            // Clamps to 0–100; the percent text truncates, so 99.9 shows "99 %".
            Progress.Value = Math.Max(0, Math.Min(100, value));
            PercentText.Text = ((int)Progress.Value) + " %";
            SetStatus(text, false);
        }

        private void SetStatus(string text, bool error)
        {
            StatusText.Text = text;
            StatusText.Foreground = (Brush)FindResource(error ? "Bad" : "Muted");
        }

        /// <summary>
        /// Returns the text after the first '=' on the first line whose key matches exactly and
        /// case-sensitively; "folder=C:\Game" yields C:\Game. Returns null for a missing file,
        /// missing key or read error.
        /// </summary>
        private static string LoadSetting(string key)
        {
            try
            {
                if (!File.Exists(SettingsFile)) return null;
                foreach (string line in File.ReadAllLines(SettingsFile))
                {
                    int i = line.IndexOf('=');
                    if (i > 0 && line.Substring(0, i) == key) return line.Substring(i + 1);
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Rewrites the whole file, keeping other keys and replacing or adding this one; lines with
        /// no '=' or a leading '=' are dropped. Errors are swallowed so a failed save does not fail
        /// an install.
        /// </summary>
        private static void SaveSetting(string key, string value)
        {
            try
            {
                var data = new Dictionary<string, string>();
                if (File.Exists(SettingsFile))
                    foreach (string line in File.ReadAllLines(SettingsFile))
                    { int i = line.IndexOf('='); if (i > 0) data[line.Substring(0, i)] = line.Substring(i + 1); }
                data[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllLines(SettingsFile, data.Select(kv => kv.Key + "=" + kv.Value));
            }
            catch {}
        }

        /// <summary>
        /// Opens the address with the shell's default handler; failures are ignored.
        /// </summary>
        private static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch {} }
        /// <summary>
        /// Uses the feed's register address when non-empty, otherwise a fixed one.
        /// </summary>
        private void OnRegister(object sender, RoutedEventArgs e) { Open(Get("register").Length > 0 ? Get("register") : "https://pridaro.com/register.php"); }
        private void OnSite(object sender, RoutedEventArgs e) { Open("https://pridaro.com/"); }

        private void OnPlay(object sender, RoutedEventArgs e)
        {
            string system = Path.Combine(ClientFolder(), "system");
            try
            {
                // Starts with system as the working directory; the window minimizes only if the
                // start succeeded.
                Process.Start(new ProcessStartInfo(Path.Combine(system, "L2.exe")) { WorkingDirectory = system, UseShellExecute = true });
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex) { SetStatus("Could not start the game: " + ex.Message, true); }
        }

        /// <summary>
        /// DragMove throws unless the left button is down, hence the pressed check.
        /// </summary>
        private void OnDrag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void OnMinimize(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }
}
