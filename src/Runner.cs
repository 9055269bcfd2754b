/*
 * Runs the player as a tray application. After a startup countdown and update check, a watchdog
 * timer keeps a fullscreen browser open, on top and healthy. Each tick does its work on a thread
 * pool thread under browserLock. A named stop event, the tray's Stop item and the Ctrl+Alt+Q
 * hotkey all lead to ExitThreadCore, which tears everything down once.
 */
using System; using System.Diagnostics; using System.IO; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
sealed class Runner : ApplicationContext {
  const uint EsContinuous = 0x80000000, EsSystemRequired = 0x00000001, EsDisplayRequired = 0x00000002;
  readonly EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset, Program.StopName);
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer(); readonly NotifyIcon tray = new NotifyIcon(); readonly Hotkey hotkey; readonly object browserLock = new object();
  readonly PlayerHealth health = new PlayerHealth(); readonly NetworkReporter network = new NetworkReporter(); readonly Stopwatch uptime = Stopwatch.StartNew();
  readonly NativeUpdates updates = new NativeUpdates();
  bool restartRequested, busy, ending, ready;
  StartupCountdown countdown;
  public Runner() {
    stop.Reset(); hotkey = new Hotkey(() => ExitThread()); tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Text = "ObvoTra Player"; tray.Visible = true;
    var menu = new ContextMenuStrip(); menu.Items.Add("Open dashboard", null, (s,e) => Program.Web("https://obvotra.com/screens")); menu.Items.Add("Restart player", null, (s,e) => { restartRequested = true; Tick(null, EventArgs.Empty); }); menu.Items.Add("Stop player", null, (s,e) => ExitThread()); menu.Items.Add("Uninstall", null, (s,e) => Program.StartUninstall());
    tray.ContextMenuStrip = menu;
    menu.Items.Insert(1, new ToolStripMenuItem("Network status", null, (s,e) => MessageBox.Show(network.Status + "\n\nDiagnostic log: " + Path.Combine(Program.Root, "player.log"), "ObvoTra network status", MessageBoxButtons.OK, MessageBoxIcon.Information)));
    timer.Interval = 250; timer.Tick += Tick; timer.Start();
    // A false result, or a close while ending, exits. True sets ready, keeps the display awake and
    // slows the watchdog from 250 ms to 5 s. The prepare step lets the countdown run only when the
    // update check returns false and the app is not ending.
    countdown = new StartupCountdown(start => {
      if (ending || !start) { if (!ending) ExitThread(); return; }
      ready = true;
      if (Program.SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired) == 0) Program.Log("Could not request display wake lock");
      timer.Interval = 5000; Program.Log("Startup countdown completed"); Tick(null, EventArgs.Empty);
    }, async window => !await updates.PrepareStartupAsync(window.SetStatus) && !ending);
    countdown.Show();
  }
  async void Tick(object sender, EventArgs args) {
    if (stop.WaitOne(0)) { ExitThread(); return; }
    // busy stops ticks from overlapping, since one await can outlast the timer interval. Before
    // ready is set, ticks only watch the stop event.
    if (busy || ending || !ready) return;
    busy = true;
    try {
      await Task.Run(() => {
      if (stop.WaitOne(0)) return;
      string player = Program.Browser(); if (player == null) { Program.Log("Player browser not found; waiting"); return; }
      lock (browserLock) {
        if (stop.WaitOne(0)) return;
        int[] pids = Program.BrowserPids(); bool recovering = false;
        foreach (int id in pids) try { using (var process = Process.GetProcessById(id)) { PlayerWindow.KeepOnTop(process.MainWindowHandle); recovering |= health.Observe(id, process.MainWindowTitle, process.Responding, uptime.Elapsed.TotalSeconds); } } catch (ArgumentException) { }
        // After closing the browser, pids is read again so that the empty case below relaunches it
        // in the same tick.
        if (restartRequested || recovering) { restartRequested = false; Program.CloseBrowser(); health.Reset(); Program.Log(recovering ? "Player heartbeat stalled; reopening" : "Manual player restart"); pids = Program.BrowserPids(); }
        if (pids.Length == 0) {
          // Waits up to 20 × 250 ms = 5 s for a window it can place on top, and gives up early if
          // stop is signalled.
          if (!stop.WaitOne(0)) { Program.Launch(player, Program.BrowserArgs()); Program.Log("Player opened"); for (int i = 0; i < 20 && !stop.WaitOne(250); i++) { bool placed = false; foreach (int id in Program.BrowserPids()) try { using (var process = Process.GetProcessById(id)) placed |= PlayerWindow.KeepOnTop(process.MainWindowHandle); } catch (ArgumentException) { } if (placed) return; } }
        }
      }
      });
    } catch (Exception error) { Program.Log("Watchdog: " + error.GetType().Name); } finally { busy = false; }
  }
  /// <summary>
  /// stop is set first so a running tick bails out, and the browser is closed under browserLock so
  /// the close cannot race a launch in progress. Cancelling the countdown reports false, which the
  /// callback ignores because ending is already true.
  /// </summary>
  protected override void ExitThreadCore() { if (ending) return; ending = true; stop.Set(); timer.Stop(); network.Dispose(); updates.Dispose(); Program.SetThreadExecutionState(EsContinuous); if (countdown != null) { countdown.CancelStartup(); countdown.Dispose(); } lock (browserLock) { try { Program.CloseBrowser(); } catch { } } tray.Visible = false; tray.Dispose(); hotkey.Dispose(); timer.Dispose(); Program.Log("Player stopped"); base.ExitThreadCore(); }
}
