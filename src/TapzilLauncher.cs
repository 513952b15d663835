/*
 * Runs a hidden repair window. It first checks the install folder for the main executable,
 * "flutter_windows.dll" and "data". It then launches the executable and waits for it to write a
 * ready token into a temporary probe file, whose path it passes in an environment variable. If
 * startup succeeds, the window closes without appearing; otherwise it becomes visible, verifies a
 * local zip against a SHA-256 file, restores missing or differing files from it, and checks and
 * launches once more. A background thread does the checking and launching, reaching the UI only
 * through Invoke and BeginInvoke, and every progress line is also appended to a log file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class TapzilLauncher
{
    /// <summary>
    /// The exact text the launched application must write to the probe file; the file's trimmed
    /// content is compared ordinally against it.
    /// </summary>
    private const string Ready = "TAPZIL_FIRST_FRAME_READY";
    private const string RepairArchive = "Tapzil_Repair_Payload.zip";
    /// <summary>
    /// Install folder; every check, launch path, archive path and restore destination is resolved
    /// against it.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string MainExe = "app101.exe";
    /// <summary>
    /// Set once in Main and reused unchanged for the first launch and the launch after repair.
    /// </summary>
    private static string[] LaunchArgs = new string[0];

    [STAThread]
    private static void Main(string[] args)
    {
        // A null array becomes empty, so LaunchAndWait can test Length without a null check.
        LaunchArgs = args ?? new string[0];
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new RepairForm { StartPosition = FormStartPosition.CenterScreen });
    }

    /// <summary>
    /// Wraps one argument in quotes so standard Windows command-line parsing recovers it. A
    /// backslash run is doubled only before a quote or the end: a\"b becomes "a\\\"b" (one
    /// backslash before the quote gives 1*2+1 = 3), and C:\dir\ becomes "C:\dir\\" so the closing
    /// quote is not escaped.
    /// </summary>
    private static string QuoteArgument(string arg)
    {
        StringBuilder sb = new StringBuilder("\"");
        int backslashes = 0;
        // A null argument yields "" rather than being dropped.
        foreach (char c in arg ?? string.Empty)
        {
            if (c == '\\') { backslashes++; continue; }
            if (c == '"') sb.Append('\\', backslashes * 2 + 1);
            else sb.Append('\\', backslashes);
            sb.Append(c);
            backslashes = 0;
        }
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Owns the UI and the worker thread; the worker reads and writes the form's fields and
    /// controls only through marshalled delegates.
    /// </summary>
    private sealed class RepairForm : Form
    {
        private readonly TextBox details = new TextBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Label headline = new Label();
        private readonly Button retry = new Button();
        private readonly Button logs = new Button();
        /// <summary>
        /// Same file for every attempt; entries are appended, never truncated.
        /// </summary>
        private readonly string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tapzil", "logs", "launcher.log");
        /// <summary>
        /// Prevents a second worker; set on the UI thread in BeginCheck and cleared by the worker
        /// in its finally block.
        /// </summary>
        private bool running;

        public RepairForm()
        {
            Text = "Tapzil - Startup Repair";
            Width = 670;
            Height = 425;
            MinimumSize = new Size(510, 320);
            FormBorderStyle = FormBorderStyle.Sizable;
            // Taskbar hiding and zero opacity keep a successful launch invisible; ShowRepair
            // reverses both.
            ShowInTaskbar = false;
            Opacity = 0;

            headline.Text = "Checking Tapzil startup...";
            headline.SetBounds(20, 18, 605, 38);
            headline.Font = new Font("Segoe UI", 14, FontStyle.Bold);

            progress.SetBounds(20, 64, 610, 17);
            progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            details.SetBounds(20, 98, 610, 225);
            details.Multiline = true;
            details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Vertical;
            details.BackColor = Color.White;
            details.Font = new Font("Consolas", 9);
            details.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            retry.Text = "Retry Repair";
            retry.SetBounds(395, 335, 115, 30);
            retry.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Re-enters BeginCheck, which returns at once while a worker is running.
            retry.Click += delegate { BeginCheck(); };
            logs.Text = "Open Logs";
            logs.SetBounds(520, 335, 110, 30);
            logs.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            logs.Click += delegate
            {
                try { Process.Start("notepad.exe", "\"" + logPath + "\""); } catch (Exception ex) { MessageBox.Show(ex.Message); }
            };

            Controls.AddRange(new Control[] { headline, progress, details, retry, logs });
            Shown += delegate
            {
                // Shown fires after the first display, so the form hides itself before any check
                // runs.
                Hide();
                BeginCheck();
            };
        }

        private void ShowRepair()
        {
            // After disposal the worker skips showing and carries on to log.
            if (IsDisposed) return;
            // Setting ShowInTaskbar recreates the window handle, so the worker waits here until
            // that is done: a BeginInvoke from its next Report would otherwise throw meanwhile.
            Invoke(new Action(delegate { Opacity = 1; ShowInTaskbar = true; Show(); BringToFront(); }));
        }

        private void Report(int value, string message)
        {
            try
            {
                // Logging happens before the disposed check, so entries reach the file even after
                // the window is closed; any I/O failure is swallowed so logging cannot stop a
                // repair.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, DateTime.UtcNow.ToString("u") + " " + message + Environment.NewLine);
            }
            catch { }
            if (IsDisposed) return;
            // BeginInvoke does not block the worker; the value is clamped to 0..100 because
            // ProgressBar rejects out-of-range values.
            BeginInvoke(new Action(delegate
            {
                progress.Value = Math.Max(0, Math.Min(100, value));
                details.AppendText(message + Environment.NewLine);
                headline.Text = message;
            }));
        }

        private void BeginCheck()
        {
            if (running) return;
            running = true;
            retry.Enabled = false;
            // Background thread, so an unfinished launch wait does not keep the process alive once
            // the form closes.
            new Thread(delegate()
            {
                try
                {
                    Report(5, "Checking application files...");
                    string error = CheckEssentials();
                    if (error == null)
                    {
                        Report(25, "Launching Tapzil...");
                        error = LaunchAndWait();
                    }
                    if (error == null)
                    {
                        Report(100, "Tapzil window is ready.");
                        // The success path returns before ShowRepair, so the window is never
                        // shown.
                        BeginInvoke(new Action(Close));
                        return;
                    }

                    // ShowRepair and Report both return without invoking anything once the form is
                    // disposed, so a user closing the window mid-repair does not break the worker.
                    ShowRepair();
                    Report(28, "Startup problem: " + error);
                    Report(35, "Checking safe local repair package...");
                    // Throws if the archive or checksum is missing or mismatched; the catch below
                    // shows the message.
                    int restored = RestoreDamagedOrMissingFiles();
                    Report(70, "Verified and restored " + restored + " missing or damaged application files.");
                    error = CheckEssentials();
                    if (error == null)
                    {
                        Report(80, "Retrying Tapzil startup...");
                        error = LaunchAndWait();
                    }
                    if (error == null)
                    {
                        Report(100, "Repair verified. Opening Tapzil...");
                        // Gives the final message a moment on screen before closing.
                        Thread.Sleep(250);
                        BeginInvoke(new Action(Close));
                    }
                    else
                    {
                        Report(100, "Automatic repair could not complete: " + error);
                        // Only database files are excluded from restoring, which is why this
                        // message can be shown.
                        Report(100, "Tapzil data was not modified. Select Retry Repair or Open Logs.");
                    }
                }
                catch (Exception ex)
                {
                    ShowRepair();
                    Report(100, "Repair error: " + ex.Message);
                }
                finally
                {
                    running = false;
                    // The Retry button is enabled again on the UI thread after every outcome,
                    // including exceptions.
                    if (!IsDisposed) BeginInvoke(new Action(delegate { retry.Enabled = true; }));
                }
            }) { IsBackground = true }.Start();
        }

        private string CheckEssentials()
        {
            // Each name may be either a file or a directory; the first absent one is reported.
            string[] required = new string[] { MainExe, "flutter_windows.dll", "data" };
            foreach (string name in required)
            {
                string p = Path.Combine(Root, name);
                if (!File.Exists(p) && !Directory.Exists(p)) return "Missing " + name;
            }
            return null;
        }

        private string LaunchAndWait()
        {
            // A unique name per attempt keeps a stale token from an earlier run from counting.
            string probe = Path.Combine(Path.GetTempPath(), "tapzil_launcher_" + Guid.NewGuid().ToString("N") + ".txt");
            Process p = null;
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Root, MainExe));
                start.WorkingDirectory = Root;
                // Must be false for EnvironmentVariables to be passed to the child.
                start.UseShellExecute = false;
                if (LaunchArgs.Length > 0) start.Arguments = string.Join(" ", LaunchArgs.Select(a => QuoteArgument(a)).ToArray());
                start.EnvironmentVariables["TAPZIL_STARTUP_PROBE_FILE"] = probe;
                p = Process.Start(start);
                if (p == null) return "Windows did not create the Tapzil process";
                Stopwatch sw = Stopwatch.StartNew();
                // Polls every 150 ms for up to 60 seconds, about 400 checks.
                while (sw.ElapsedMilliseconds < 60000)
                {
                    // A partly written or different file does not count. Only the exact token,
                    // after trimming, ends the wait with success. A read that fails while the
                    // application is still writing the file is tried again on the next poll.
                    try { if (File.Exists(probe) && File.ReadAllText(probe).Trim() == Ready) return null; } catch (IOException) { }
                    // Checked after the probe, so a token written just before the process exits
                    // still counts as success.
                    if (p.HasExited) return "Application exited before showing its first window (exit " + p.ExitCode + ")";
                    Thread.Sleep(150);
                }
                // On timeout the still-running process is killed; kill errors are ignored because
                // the timeout message is returned either way.
                if (!p.HasExited) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
                return "No window-ready response after 60 seconds";
            }
            catch (Exception ex) { return "Launch failed: " + ex.Message; }
            finally
            {
                // Runs on every path, including success, so no probe files accumulate in the temp
                // folder.
                try { if (File.Exists(probe)) File.Delete(probe); } catch { }
                if (p != null) p.Dispose();
            }
        }

        private int RestoreDamagedOrMissingFiles()
        {
            string archivePath = Path.Combine(Root, RepairArchive);
            if (!File.Exists(archivePath)) throw new FileNotFoundException("Repair package unavailable. Re-run Tapzil Setup.", archivePath);
            string shaPath = Path.Combine(Root, "Tapzil_Repair_Payload.sha256");
            if (!File.Exists(shaPath)) throw new InvalidDataException("Recovery checksum unavailable. Re-run Tapzil Setup.");
            // Expected hex digest; surrounding whitespace and newlines are removed.
            string expected = File.ReadAllText(shaPath).Trim();
            string actual;
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(archivePath))
                actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Recovery package checksum mismatch. Use a trusted Setup EXE to repair.");

            int restored = 0;
            using (ZipArchive zip = ZipFile.OpenRead(archivePath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Directory entries have an empty Name; folders are created as needed when
                    // files are written.
                    if (entry.Name.Length == 0) continue;
                    string dest = Path.GetFullPath(Path.Combine(Root, entry.FullName));
                    // The trailing separator stops a sibling folder whose name starts with the
                    // root's name from passing the prefix test.
                    string rootPrefix = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!dest.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid path in repair package");
                    // The launcher's own executable is never overwritten.
                    if (string.Equals(Path.GetFileName(dest), "TapzilLauncher.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // Database files are skipped whether present or missing.
                    if (dest.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) || dest.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || dest.EndsWith(".sqlite3", StringComparison.OrdinalIgnoreCase)) continue; // user data
                    bool replace = !File.Exists(dest);
                    if (!replace)
                    {
                        using (SHA256 sha = SHA256.Create())
                        using (Stream es = entry.Open())
                        using (FileStream fs = File.OpenRead(dest))
                        {
                            // ComputeHash reinitializes the instance after each call, so one
                            // SHA256 can hash both streams.
                            byte[] entryHash = sha.ComputeHash(es);
                            byte[] fileHash = sha.ComputeHash(fs);
                            replace = !entryHash.SequenceEqual(fileHash);
                        }
                    }
                    if (!replace) continue;

                    string parent = Path.GetDirectoryName(dest);
                    if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
                    // The temporary file is written in the destination folder, so a failed
                    // extraction leaves the existing file untouched.
                    string temp = dest + ".tapzil_repair_" + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (Stream src = entry.Open())
                        using (FileStream dst = File.Create(temp)) src.CopyTo(dst);
                        // An existing file is overwritten by copying; a new file takes the
                        // temporary file's place by a move.
                        if (File.Exists(dest)) File.Copy(temp, dest, true);
                        else File.Move(temp, dest);
                    }
                    finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
                    // Counts only files actually written; unchanged and skipped entries are not
                    // counted.
                    restored++;
                }
            }
            return restored;
        }
    }
}
