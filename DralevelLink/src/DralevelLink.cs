/*
 * Hands a "dralevel:" link to a Dralevel window in the caller's session, or starts Dralevel.exe
 * from this program's folder with the link if no such window exists. A running instance gets the
 * link as a text file in a shared links folder, and its window is then brought forward. Exit code
 * 1 means a rejected argument and 2 a failed launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

internal static class DralevelLink
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);

    [STAThread]
    private static int Main(string[] args)
    {
        // Only the first argument is read; the scheme prefix is matched ignoring case.
        if (args.Length < 1 || args[0].Length > 2000 || !args[0].StartsWith("dralevel:", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        string link = args[0];
        int session = Process.GetCurrentProcess().SessionId;
        Process best = null;
        foreach (Process p in Process.GetProcessesByName("Dralevel"))
        {
            try
            {
                // Instances in other sessions or without a main window are skipped; an exception
                // while querying a process skips only that process.
                if (p.SessionId != session || p.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }
                // Among several instances, the most recently started one is kept.
                if (best == null || p.StartTime > best.StartTime)
                {
                    best = p;
                }
            }
            catch {}
        }
        if (best == null)
        {
            string app = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Dralevel.exe");
            // Inner double quotes become %22, so the link stays one quoted argument.
            ProcessStartInfo si = new ProcessStartInfo(app, "\"" + link.Replace("\"", "%22") + "\"");
            si.UseShellExecute = true;
            try
            {
                Process.Start(si);
            }
            catch
            {
                return 2;
            }
            return 0;
        }
        string inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dralevel", "links");
        Directory.CreateDirectory(inbox);
        // The GUID keeps names unique when several links are handed off at once.
        string baseName = session + "-" + best.Id + "-" + Guid.NewGuid().ToString("N");
        string tmp = Path.Combine(inbox, baseName + ".tmp");
        // A .txt file appears only after its contents are fully written, because the text goes to
        // .tmp first and is then renamed.
        File.WriteAllText(tmp, link);
        File.Move(tmp, Path.Combine(inbox, baseName + ".txt"));
        // This lets the target process bring itself to the foreground too.
        AllowSetForegroundWindow(best.Id);
        if (IsIconic(best.MainWindowHandle))
        {
            ShowWindow(best.MainWindowHandle, 9); // SW_RESTORE
        }
        SetForegroundWindow(best.MainWindowHandle);
        return 0;
    }
}
