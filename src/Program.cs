/*
 * Starts a per-user kiosk player that opens Google Chrome full screen on a fixed page, and
 * installs or removes it for the current user. Main registers the Velopack update hooks first,
 * then chooses a path from the command-line switches: a built-in test, stopping, removal,
 * uninstall, the player run, or the setup form. The run path and SignalStop share names built from
 * the user's SID, so each user gets their own run mutex and stop event. Chrome processes are
 * counted as the player's only when their command line carries the player's own profile directory.
 * Install and Remove are mirror images over the same Run value, uninstall registry key and
 * shortcuts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    internal const string Url = "https://obvotra.example/player";
    internal const string ProductName = "ObvoTra Player";
    internal const string MenuName = "ObvoTra";
    internal const string StopShortcut = "Stop ObvoTra";
    internal const string UninstallShortcut = "Uninstall ObvoTra";
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvoTra", "Player");
    internal static readonly string Profile = Path.Combine(Root, "BrowserProfile");
    internal static readonly string Installed = Application.ExecutablePath;
    internal static readonly string Sid = WindowsIdentity.GetCurrent().User.Value;
    /// <summary>
    /// A "Local\" name lives in the current session's namespace, and the SID suffix keeps users who
    /// share a session apart.
    /// </summary>
    internal static readonly string StopName = @"Local\ObvoTra.Stop." + Sid;
    internal static readonly string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" +
        ProductName.Replace(" ", "");
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("kernel32.dll")] internal static extern uint SetThreadExecutionState(uint flags);

    [STAThread]
    static int Main(string[] args)
    {
        // Update hooks are registered before any switch is read. With auto-apply off, a pending
        // update is not applied during this start.
        Velopack.VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnFirstRun(version => NativeUpdates.ConfigureInstall())
            .OnBeforeUninstallFastCallback(version => NativeUpdates.RemoveStartup())
            .Run();
        if (args.Contains("/self-test")) return SelfTest();
        if (args.Length == 2 && args[0] == "/update-feed-test") return NativeUpdateTests.FeedTest(args[1]);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            if (args.Contains("/stop")) { SignalStop(); return 0; }
            if (args.Contains("/remove")) { Remove(); return 0; }
            if (args.Contains("/uninstall")) { StartUninstall(); return 0; }
            // With no arguments, the player runs. Any other argument that matches no switch falls
            // through to the setup form.
            if (args.Length == 0) args = new[] { "/run" };
            if (args.Contains("/run"))
            {
                bool created;
                // The mutex is requested already owned. When another instance of this user already
                // holds it, created is false and this process does not own it, which is why it
                // returns before the finally block that releases it.
                using (var once = new Mutex(true, @"Local\ObvoTra.Run." + Sid, out created))
                {
                    if (!created) return 0;
                    try
                    {
                        if (Chrome() == null)
                        {
                            if (MessageBox.Show("ObvoTra needs Google Chrome. Open the Chrome download page?",
                                ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                                Web("https://www.google.com/chrome/");
                            return 1;
                        }
                        Application.Run(new Runner());
                    }
                    finally { once.ReleaseMutex(); }
                }
                return 0;
            }
            Application.Run(new Setup());
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the log. The message appears in the dialog
            // alone.
            Log("Application error: " + ex.GetType().Name);
            MessageBox.Show("ObvoTra could not complete this action. " + ex.Message, MenuName,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Wraps a path in double quotes for a command line. A quote, CR or LF inside the value could
    /// end the argument early, so these throw instead. For example, C:\A B\chrome.exe becomes "C:\A
    /// B\chrome.exe".
    /// </summary>
    internal static string Quote(string value)
    {
        if (value.Contains("\"") || value.Contains("\r") || value.Contains("\n"))
            throw new ArgumentException("Invalid path");
        return "\"" + value + "\"";
    }

    internal static string BrowserArgs()
    {
        // The version goes in the query string. The network key goes after '#', and browsers do
        // not send a URL fragment to the server.
        string url = Url + "?desktop=1&native_version=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + "#network_key=" + NetworkReporter.Key;
        // IsOwned looks for this exact --user-data-dir=quoted-profile text, so changing how the
        // profile is written here also changes which processes are found.
        return "--kiosk " + url + " --user-data-dir=" + Quote(Profile) +
            " --no-first-run --no-default-browser-check --disable-session-crashed-bubble " +
            "--autoplay-policy=no-user-gesture-required";
    }

    internal static string Browser()
    {
        return Chrome();
    }

    internal static string Chrome()
    {
        // Looks in the machine-wide Program Files folders and then in the per-user local app data
        // folder. The first chrome.exe found wins, and null means Chrome is absent.
        foreach (string root in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            if (string.IsNullOrEmpty(root)) continue;
            string path = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
            if (File.Exists(path)) return path;
        }
        return null;
    }

    internal static void Launch(string path, string args)
    {
        Process.Start(new ProcessStartInfo(path, args) {
            UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
    }

    internal static void Web(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    internal static void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(Root);
            string path = Path.Combine(Root, "player.log");
            // Once the log grows past 128 * 1024 = 131072 bytes it is deleted and started fresh,
            // so it never grows far beyond that size.
            if (File.Exists(path) && new FileInfo(path).Length > 128 * 1024) File.Delete(path);
            // Each line starts with a sortable UTC timestamp such as 2000-01-01T00:00:00Z.
            File.AppendAllText(path, DateTime.UtcNow.ToString("s") + "Z " + text + Environment.NewLine);
        }
        catch { }
    }

    internal static void SignalStop()
    {
        try
        {
            // When no player is running the event does not exist, and the resulting exception just
            // means there is nothing to stop.
            using (EventWaitHandle h = EventWaitHandle.OpenExisting(StopName)) h.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    internal static bool IsOwned(string command)
    {
        // Chrome's child processes repeat the parent's flags but add --type=, so excluding them
        // leaves only the top-level browser process. A null command line, which WMI gives for
        // processes it cannot read, never matches.
        return command != null && command.Contains("--user-data-dir=" + Quote(Profile)) && !command.Contains("--type=");
    }

    internal static int[] BrowserPids()
    {
        using (var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='chrome.exe'"))
        using (var rows = s.Get())
            return rows.Cast<ManagementObject>().Where(r => IsOwned(r["CommandLine"] as string))
                .Select(r => Convert.ToInt32(r["ProcessId"])).ToArray();
    }

    internal static void CloseBrowser()
    {
        foreach (int pid in BrowserPids())
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    // Asks the window to close first, waits 3000 ms, and kills the process only if
                    // it is still alive.
                    p.CloseMainWindow();
                    if (!p.WaitForExit(3000)) p.Kill();
                }
            }
            catch (ArgumentException) { }
        }
    }

    internal static void Shortcut(string path, string argument)
    {
        // Shortcuts are built late-bound through the WScript.Shell COM object. Both COM objects
        // are released explicitly once the .lnk is saved.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic item = shell.CreateShortcut(path);
        item.TargetPath = Installed;
        item.Arguments = argument;
        item.WorkingDirectory = Root;
        item.Description = MenuName + " screen player";
        item.IconLocation = Installed + ",0";
        item.Save();
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(item);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }

    internal static void Install(bool startup)
    {
        Directory.CreateDirectory(Root);
        SignalStop();
        if (!string.Equals(Application.ExecutablePath, Installed, StringComparison.OrdinalIgnoreCase))
            for (int i = 0; ; i++)
            {
                try { File.Copy(Application.ExecutablePath, Installed, true); break; }
                catch (IOException) { if (i >= 20) throw; Thread.Sleep(500); }
            }
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // The second argument, false, lets DeleteValue pass quietly when startup was never
            // enabled.
            if (startup) run.SetValue(ProductName, Quote(Installed) + " /run");
            else run.DeleteValue(ProductName, false);
        }
        // The Start menu folder is named after MenuName. Remove deletes the same three shortcut
        // names from it.
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), MenuName);
        Directory.CreateDirectory(menu);
        Shortcut(Path.Combine(menu, "ObvoTra Player.lnk"), "/run");
        Shortcut(Path.Combine(menu, StopShortcut + ".lnk"), "/stop");
        Shortcut(Path.Combine(menu, UninstallShortcut + ".lnk"), "/uninstall");
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "ObvoTra Player.lnk"), "/run");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", ProductName);
            k.SetValue("DisplayVersion", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            k.SetValue("Publisher", MenuName);
            k.SetValue("DisplayIcon", Installed);
            k.SetValue("UninstallString", Quote(Installed) + " /uninstall");
            k.SetValue("NoModify", 1);
            k.SetValue("NoRepair", 1);
        }
        Log("Installed for current user");
    }

    internal static void StartUninstall()
    {
        NativeUpdates.Uninstall();
    }

    internal static void Remove()
    {
        // The running player is stopped before its registration and files are removed.
        SignalStop();
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            run.DeleteValue(ProductName, false);
        // Passing false means an uninstall key that is already gone does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), MenuName);
        foreach (string name in new[] { "ObvoTra Player.lnk", StopShortcut + ".lnk", UninstallShortcut + ".lnk" })
            File.Delete(Path.Combine(menu, name));
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "ObvoTra Player.lnk"));
        // The menu folder is deleted only when it is empty, so anything else left in it survives.
        if (Directory.Exists(menu) && Directory.GetFileSystemEntries(menu).Length == 0)
            Directory.Delete(menu);
        // A sharing violation (IOException) is retried up to 31 times, 500 ms apart, about 15
        // seconds in all, and the last failure is rethrown.
        for (int i = 0; ; i++)
        {
            try { File.Delete(Installed); break; }
            catch (IOException) { if (i >= 30) throw; Thread.Sleep(500); }
            // Windows refuses to delete a running image, and this process runs from Installed, so a
            // hidden PowerShell waits for it to exit and then deletes the executable, retried the same way.
            catch (UnauthorizedAccessException)
            {
                var delete = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command Wait-Process -Id " +
                    Process.GetCurrentProcess().Id + " -ErrorAction Ignore; for ($i = 0; $i -le 30 -and (Test-Path -LiteralPath $env:OBVOTRA_INSTALLED); $i++) " +
                    "{ Remove-Item -LiteralPath $env:OBVOTRA_INSTALLED -Force -ErrorAction Ignore; Start-Sleep -Milliseconds 500 }") {
                    UseShellExecute = false, CreateNoWindow = true };
                // The path travels in an environment variable instead of the script text, so it is
                // never parsed as PowerShell.
                delete.EnvironmentVariables["OBVOTRA_INSTALLED"] = Installed;
                Process.Start(delete);
                break;
            }
        }
        // Everything under Root, including the browser profile and log, is kept.
        MessageBox.Show(ProductName + " has been uninstalled. Saved pairing data remains in " + Root, MenuName);
    }

    /// <summary>
    /// Returns 0 when every check passes. Any other value names the first failed check, and some
    /// numbers are unused.
    /// </summary>
    static int SelfTest()
    {
        if (Quote(@"C:\A B\chrome.exe") != "\"C:\\A B\\chrome.exe\"") return 1;
        if (!IsOwned("chrome.exe " + BrowserArgs())) return 2;
        if (IsOwned("chrome.exe --user-data-dir=\"C:\\Other\"")) return 3;
        if (IsOwned("chrome.exe " + BrowserArgs() + " --type=renderer -contentproc")) return 4;
        if (BrowserArgs().Contains("incognito") || BrowserArgs().Contains("disable-web-security")) return 5;
        try { Quote("bad\"path"); return 7; } catch (ArgumentException) { }
        // A unique temporary name keeps runs from colliding, and the finally block removes the
        // file even when the check fails.
        string shortcut = Path.Combine(Path.GetTempPath(),
            "ObvoTra-Test-" + Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            Shortcut(shortcut, "/run");
            if (!File.Exists(shortcut)) return 8;
        }
        finally { File.Delete(shortcut); }

        int launches = 0;
        int cancels = 0;
        Action<bool> count = start => { if (start) launches++; else cancels++; };
        // The countdown launches at exactly 15 s but not at 14.99 s, and a later tick at 16 s does
        // not launch a second time.
        using (var countdown = new StartupCountdown(count, null))
        {
            countdown.UpdateCountdown(TimeSpan.FromSeconds(14.99));
            if (launches != 0) return 9;
            countdown.UpdateCountdown(TimeSpan.FromSeconds(15));
            countdown.UpdateCountdown(TimeSpan.FromSeconds(16));
            if (launches != 1 || cancels != 0) return 10;
        }
        using (var countdown = new StartupCountdown(count, null))
        {
            // Cancelling before the deadline records one cancel, and even 20 s later no launch
            // follows.
            countdown.CancelStartup();
            countdown.UpdateCountdown(TimeSpan.FromSeconds(20));
            if (launches != 1 || cancels != 1) return 11;
        }
        var originalContext = SynchronizationContext.Current;
        try
        {
            // With no synchronization context, the awaits inside PrepareAsync continue on the
            // thread pool, so blocking here with GetResult needs no message loop.
            SynchronizationContext.SetSynchronizationContext(null);
            var gate = new TaskCompletionSource<bool>();
            int gatedLaunches = 0;
            int gatedCancels = 0;
            using (var countdown = new StartupCountdown(start => { if (start) gatedLaunches++; else gatedCancels++; },
                window => gate.Task))
            {
                // While the prepare task is still pending, even 99 s must not launch. A cancel
                // made during that wait must stand after the gate opens.
                var prepare = countdown.PrepareAsync();
                countdown.UpdateCountdown(TimeSpan.FromSeconds(99));
                if (gatedLaunches != 0 || prepare.IsCompleted) return 31;
                countdown.CancelStartup();
                gate.SetResult(true);
                prepare.GetAwaiter().GetResult();
                countdown.UpdateCountdown(TimeSpan.FromSeconds(99));
                if (gatedLaunches != 0 || gatedCancels != 1) return 32;
            }
            using (var countdown = new StartupCountdown(start => { if (start) gatedLaunches++; },
                window => Task.FromResult(true)))
            {
                // Once the gate returns true, the normal 15 s threshold applies.
                countdown.PrepareAsync().GetAwaiter().GetResult();
                countdown.UpdateCountdown(TimeSpan.FromSeconds(14.99));
                if (gatedLaunches != 0) return 33;
                countdown.UpdateCountdown(TimeSpan.FromSeconds(15));
                if (gatedLaunches != 1) return 34;
            }
            using (var countdown = new StartupCountdown(start => { if (start) gatedLaunches++; },
                window => Task.FromResult(false)))
            {
                // A gate that returns false stops the launch at any elapsed time. The count stays
                // at the 1 left by the previous block.
                countdown.PrepareAsync().GetAwaiter().GetResult();
                countdown.UpdateCountdown(TimeSpan.FromSeconds(99));
                if (gatedLaunches != 1) return 35;
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(originalContext); }

        var health = new PlayerHealth();
        // PlayerHealth expectations: with the same title, 219 does not report but 220 does. After
        // Reset a new title is not reported at 500 but is by 820.
        if (health.Observe(1, "ObvoTra [AP:1]", true, 0)) return 12;
        if (health.Observe(1, "ObvoTra [AP:2]", true, 100)) return 13;
        if (health.Observe(1, "ObvoTra [AP:2]", true, 219)) return 14;
        if (!health.Observe(1, "ObvoTra [AP:2]", true, 220)) return 15;
        health.Reset();
        if (health.Observe(2, "ObvoTra [AP:3]", true, 221)) return 16;
        if (health.Observe(2, "ObvoTra [AP:3]", true, 500)) return 17;
        if (!health.Observe(2, "ObvoTra [AP:3]", true, 820)) return 18;
        health = new PlayerHealth();
        // For a title without the bracketed marker, nothing is reported while the third argument
        // is true. Once it turns false at 901, a report is expected at 1021.
        if (health.Observe(3, "Older offline player", true, 0) || health.Observe(3, "Older offline player", true, 900)) return 19;
        if (health.Observe(3, "Older offline player", false, 901) || !health.Observe(3, "Older offline player", false, 1021)) return 20;
        health = new PlayerHealth();
        // A different first argument at 300 must not carry state over from the earlier one.
        if (health.Observe(4, "ObvoTra [AP:4]", true, 0) || health.Observe(5, "ObvoTra [AP:4]", true, 300)) return 21;
        if (!BrowserArgs().Contains("--autoplay-policy=no-user-gesture-required")) return 22;
        // Failure text must include the WebException status name but must not repeat the text of
        // other exceptions.
        if (!NetworkReporter.FailureStatus(new WebException("test", WebExceptionStatus.TrustFailure))
            .Contains("TrustFailure")) return 38;
        if (!NetworkReporter.FailureStatus(new WebException("test", WebExceptionStatus.SecureChannelFailure))
            .Contains("SecureChannelFailure")) return 39;
        if (NetworkReporter.FailureStatus(new Exception("private-key-must-not-appear"))
            .Contains("private-key")) return 40;

        using (var form = new Form())
        {
            IntPtr handle = form.Handle;
            // A real form handle is needed here. Besides KeepOnTop returning true, the test checks
            // one extended-style bit and expects the form to fill its screen's bounds.
            if (!PlayerWindow.KeepOnTop(handle)) return 23;
            if ((PlayerWindow.GetWindowLong(handle, -20) & 0x8) == 0) return 24;
            Rectangle bounds = Screen.FromHandle(handle).Bounds;
            if (form.Bounds != bounds) return 25;
        }

        int stops = 0;
        using (var hotkey = new Hotkey(() => stops++))
        {
            // Only hotkey id 1 triggers stop, and id 2 is ignored. A registered hotkey message
            // still fires after CheckKeys reports the keys released.
            hotkey.HandleMessage(0x0312, new IntPtr(2));
            if (stops != 0) return 26;
            hotkey.HandleMessage(0x0312, new IntPtr(1));
            if (stops != 1) return 27;
            hotkey.CheckKeys(false, false, false);
            hotkey.HandleMessage(0x0312, new IntPtr(1));
            if (stops != 2) return 28;
            // A second Hotkey while one is alive must throw InvalidOperationException. After
            // disposal a new one can be created.
            try { using (new Hotkey(() => { })) { } return 29; }
            catch (InvalidOperationException) { }
        }
        using (new Hotkey(() => { })) { }

        int fallbackStops = 0;
        using (var hotkey = new Hotkey(() => fallbackStops++))
        {
            // The key-polling fallback fires only when all three flags are true, and only once per
            // press until all are released. Whichever of polling or the hotkey message sees a
            // press first counts it, and the other adds nothing.
            hotkey.CheckKeys(true, false, true);
            hotkey.CheckKeys(false, true, true);
            hotkey.CheckKeys(true, true, false);
            if (fallbackStops != 0) return 41;
            hotkey.CheckKeys(true, true, true);
            hotkey.CheckKeys(true, true, true);
            if (fallbackStops != 1) return 42;
            hotkey.CheckKeys(false, false, false);
            hotkey.CheckKeys(true, true, true);
            if (fallbackStops != 2) return 43;
            hotkey.CheckKeys(false, false, false);
            hotkey.HandleMessage(0x0312, new IntPtr(1));
            hotkey.CheckKeys(true, true, true);
            if (fallbackStops != 3) return 44;
            hotkey.CheckKeys(false, false, false);
            hotkey.CheckKeys(true, true, true);
            hotkey.HandleMessage(0x0312, new IntPtr(1));
            if (fallbackStops != 4) return 45;
        }

        // The update checks run last, and any failure there is reported as 30.
        if (NativeUpdateTests.Run() != 0) return 30;
        return 0;
    }
}
