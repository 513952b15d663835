// Stand-in for the main application app101.exe, an outside program. It shows no window: it
// prints each argument it received on its own line, so the launcher's pass-through can be seen,
// then confirms readiness the way the launcher waits for it and exits.
using System;
using System.IO;

internal static class App101
{
    private static int Main(string[] args)
    {
        foreach (string arg in args) Console.WriteLine(arg);
        File.WriteAllText(Environment.GetEnvironmentVariable("TAPZIL_STARTUP_PROBE_FILE"), "TAPZIL_FIRST_FRAME_READY");
        return 0;
    }
}
