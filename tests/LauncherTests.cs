/*
 * Runs the built launcher under mono as a black-box program, each test in a private copy of the
 * out folder, and checks what it does through the installed files, its standard output and the log
 * it writes. Install copies out/ into a fresh temp folder, starts the launcher with the data
 * folder and PATH pointed into that copy, captures output on a background thread, and deletes
 * everything on Dispose. Until polls a condition every 100 ms for up to 30 seconds, so log checks
 * wait for lines the launcher writes later. Repair tests break the install first, then check the
 * log, the restored bytes and, through xdotool clicks, the window's buttons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The tests look the repair window up by its title, so only one launcher may run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// BaseDirectory is the test build's output folder; the path goes four levels up from it and
    /// then into out, where the built launcher, app101.exe and the repair package are expected.
    /// </summary>
    private static readonly string Out = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "out"));

    [Fact]
    public void LaunchPassesArgumentsOnAndExits()
    {
        using (Install install = new Install())
        {
            // The last argument is empty, and only the first three output lines are compared
            // below, so the lines after "two words" are not checked.
            install.Start("a\"b", "C:\\dir\\", "two words", "");
            install.WaitForExit();
            Assert.Equal(new[] { "a\"b", "C:\\dir\\", "two words" }, install.Output.Split('\n').Take(3));
            Assert.EndsWith("Tapzil window is ready.", install.LogLines.Last());
        }
    }

    [Fact]
    public void MissingEssentialIsReported()
    {
        using (Install install = new Install())
        {
            File.Delete(install.File("flutter_windows.dll"));
            install.Start();
            install.WaitForLog(l => l.EndsWith("Startup problem: Missing flutter_windows.dll"));
        }
    }

    [Fact]
    public void RepairRestoresDamagedFilesAndStartsAgain()
    {
        using (Install install = new Install())
        {
            byte[] app = File.ReadAllBytes(Path.Combine(Out, "app101.exe"));
            byte[] launcher = File.ReadAllBytes(install.File("TapzilLauncher.exe"));
            // Keeping only the first 2000 bytes leaves app101.exe present but damaged, so a
            // verified repair has to notice the changed content and not only a missing file.
            File.WriteAllBytes(install.File("app101.exe"), app.Take(2000).ToArray());
            // The package also holds user.db and TapzilLauncher.exe entries; the asserts at the
            // end require that repair creates no user.db and leaves the running launcher's bytes
            // as they were.
            install.WritePackage(
                Tuple.Create("app101.exe", app),
                Tuple.Create("flutter_windows.dll", new byte[0]),
                Tuple.Create("data/placeholder.txt", new byte[0]),
                Tuple.Create("user.db", new byte[] { 1 }),
                Tuple.Create("TapzilLauncher.exe", new byte[] { 2 }));
            install.Start();
            install.WaitForExit();
            Assert.Contains(install.LogLines, l => l.EndsWith("Application exited before showing its first window (exit 2)"));
            Assert.Contains(install.LogLines, l => l.EndsWith("Verified and restored 1 missing or damaged application files."));
            Assert.EndsWith("Repair verified. Opening Tapzil...", install.LogLines.Last());
            Assert.Equal(app, File.ReadAllBytes(install.File("app101.exe")));
            Assert.False(File.Exists(install.File("user.db")));
            Assert.Equal(launcher, File.ReadAllBytes(install.File("TapzilLauncher.exe")));
        }
    }

    [Fact]
    public void RepairRefusesAnUntrustedPackage()
    {
        Refuses("Repair package unavailable", i => File.Delete(i.File("Tapzil_Repair_Payload.zip")));
        Refuses("Recovery checksum unavailable", i => File.Delete(i.File("Tapzil_Repair_Payload.sha256")));
        // "00" is a valid hex string that cannot match the package's SHA-256, so the refusal comes
        // from the comparison, not from a missing file.
        Refuses("Recovery package checksum mismatch", i => File.WriteAllText(i.File("Tapzil_Repair_Payload.sha256"), "00"));
        // The entry resolves to Root/install/../outside.txt, that is Root/outside.txt, which
        // Refuses checks was never written.
        Refuses("Invalid path in repair package", i => i.WritePackage(Tuple.Create("../outside.txt", new byte[] { 1 })));
    }

    private static void Refuses(string error, Action<Install> spoil)
    {
        using (Install install = new Install())
        {
            // Without app101.exe the launcher goes into repair, which is where each spoiled input
            // gets checked.
            File.Delete(install.File("app101.exe"));
            spoil(install);
            install.Start();
            install.WaitForLog(l => l.Contains("Repair error: "));
            Assert.Contains("Repair error: " + error, install.LogLines.Last());
            Assert.False(File.Exists(Path.Combine(install.Root, "outside.txt")));
            // After a refused repair the launcher must still be running, with its window left
            // open.
            Assert.False(install.Launcher.HasExited);
        }
    }

    [Fact]
    public void RetryRepairRunsTheRepairAgain()
    {
        using (Install install = new Install())
        {
            File.Delete(install.File("app101.exe"));
            File.WriteAllText(install.File("Tapzil_Repair_Payload.sha256"), "00");
            install.Start();
            install.WaitForLog(l => l.Contains("Repair error: "));
            // The correct checksum is put back before the click, so the second repair run can pass
            // and start the application.
            File.Copy(Path.Combine(Out, "Tapzil_Repair_Payload.sha256"), install.File("Tapzil_Repair_Payload.sha256"), true);
            install.Click(395, 335, 115, 30);
            install.WaitForExit();
            Assert.True(File.Exists(install.File("app101.exe")));
        }
    }

    [Fact]
    public void OpenLogsShowsTheLog()
    {
        using (Install install = new Install())
        {
            File.Delete(install.File("app101.exe"));
            File.Delete(install.File("Tapzil_Repair_Payload.zip"));
            install.Start();
            install.WaitForLog(l => l.Contains("Repair error: "));
            install.Click(520, 335, 110, 30);
            // Each log line read at that moment must appear somewhere in the captured standard
            // output.
            Until(() => install.LogLines.All(install.Output.Contains), "the log in Notepad's output");
        }
    }

    private static void Until(Func<bool> done, string what)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("Waited in vain for " + what);
            Thread.Sleep(100);
        }
    }

    private static string Run(string file, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        using (Process p = Process.Start(start))
        {
            // All output is read before WaitForExit, so a full pipe cannot block the child while
            // the test waits for it.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    // A copy of out/ in a fresh temp folder, started as a user starts it, with its own log folder.
    private sealed class Install : IDisposable
    {
        /// <summary>
        /// Every Install gets its own temp folder, so tests share no files or logs.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("tapzil_test_").FullName;
        public Process Launcher;
        private readonly StringBuilder output = new StringBuilder();

        public Install()
        {
            foreach (string source in Directory.GetFiles(Out, "*", SearchOption.AllDirectories))
            {
                // Relative paths are kept, so subfolders of out/ are recreated under Root/install.
                string dest = File(Path.GetRelativePath(Out, source));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                System.IO.File.Copy(source, dest);
            }
        }

        public string File(string name) { return Path.Combine(Root, "install", name); }

        /// <summary>
        /// Output lines arrive on a thread-pool thread, so reads and appends lock the same builder.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public string[] LogLines
        {
            get
            {
                string log = Path.Combine(Root, "data", "Tapzil", "logs", "launcher.log");
                // Until the launcher has written its log, this returns no lines, and WaitForLog
                // keeps polling.
                return System.IO.File.Exists(log) ? System.IO.File.ReadAllLines(log) : new string[0];
            }
        }

        public void Start(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", new[] { "TapzilLauncher.exe" }.Concat(args));
            // File("") is Root/install, so the relative name TapzilLauncher.exe resolves inside
            // the copy.
            start.WorkingDirectory = File("");
            start.RedirectStandardOutput = true;
            // The launcher's log is expected under this folder, which is where LogLines reads it.
            start.Environment["XDG_DATA_HOME"] = Path.Combine(Root, "data");
            // The stubs folder goes first in the colon-separated PATH, so programs the launcher
            // starts by name are looked up there first.
            start.Environment["PATH"] = Path.GetFullPath(Path.Combine(Out, "..", "stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
            Launcher = Process.Start(start);
            // A null Data marks the end of the stream and is not added as a line.
            Launcher.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
            Launcher.BeginOutputReadLine();
        }

        public void WaitForExit()
        {
            Assert.True(Launcher.WaitForExit(30000), "the launcher did not exit");
            // The parameterless WaitForExit also waits for the asynchronous output handler to
            // finish, so Output is complete afterwards.
            Launcher.WaitForExit();
            Assert.Equal(0, Launcher.ExitCode);
        }

        public void WaitForLog(Func<string, bool> line)
        {
            Until(() => LogLines.Any(line), "a log line");
        }

        public void WritePackage(params Tuple<string, byte[]>[] entries)
        {
            // Create mode needs a file that does not exist yet, so the old package is removed
            // first.
            System.IO.File.Delete(File("Tapzil_Repair_Payload.zip"));
            using (ZipArchive zip = ZipFile.Open(File("Tapzil_Repair_Payload.zip"), ZipArchiveMode.Create))
                foreach (Tuple<string, byte[]> entry in entries)
                    using (Stream s = zip.CreateEntry(entry.Item1).Open()) s.Write(entry.Item2);
            byte[] hash = SHA256.HashData(System.IO.File.ReadAllBytes(File("Tapzil_Repair_Payload.zip")));
            // The checksum is the uppercase hex SHA-256 of the whole zip file, written with no
            // newline.
            System.IO.File.WriteAllText(File("Tapzil_Repair_Payload.sha256"), Convert.ToHexString(hash));
        }

        // Clicks the middle of a button, given by its bounds in the repair window.
        public void Click(int x, int y, int width, int height)
        {
            string window = Run("xdotool", "search", "--name", "Tapzil - Startup Repair").Split('\n')[0];
            // The point is relative to the window; for bounds 395, 335, 115, 30 it is 452, 350.
            Run("xdotool", "mousemove", "--window", window, (x + width / 2).ToString(), (y + height / 2).ToString(), "click", "1");
        }

        public void Dispose()
        {
            // A launcher still running is killed first, so the folder it may hold open can be
            // deleted.
            if (Launcher != null && !Launcher.HasExited) Launcher.Kill();
            Directory.Delete(Root, true);
        }
    }
}
