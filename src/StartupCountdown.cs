/*
 * Shows a topmost window that can run a preparation step first, then counts down 15 seconds before
 * reporting whether the player should start. The completed callback is called once, through
 * Finish: true when the countdown reaches zero, false on cancel, on window close or when
 * preparation returns false. A 100 ms timer drives UpdateCountdown from a stopwatch, so the
 * display follows real elapsed time rather than a count of ticks.
 */
using System; using System.Diagnostics; using System.Drawing; using System.Threading.Tasks; using System.Windows.Forms;
sealed class StartupCountdown : Form {
  readonly Label seconds = new Label(); readonly Panel progress = new Panel(), track = new Panel(); readonly Stopwatch elapsed = new Stopwatch();
  readonly Timer clock = new Timer(); readonly Action<bool> completed; readonly Func<StartupCountdown, Task<bool>> prepare; bool countdownStarted, finished;
  public StartupCountdown(Action<bool> onComplete, Func<StartupCountdown, Task<bool>> beforeCountdown = null) {
    prepare = beforeCountdown; countdownStarted = prepare == null; completed = onComplete; Text = "ObvoTra Player"; ClientSize = new Size(560, 338); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; TopMost = true; AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10); BackColor = Color.White; ForeColor = Color.FromArgb(18, 44, 57);
    Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    var header = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.FromArgb(18, 44, 57) };
    header.Controls.Add(new Label { Text = "obvotra.", Font = new Font("Segoe UI", 24, FontStyle.Bold), ForeColor = Color.FromArgb(73, 211, 185), Location = new Point(28, 20), AutoSize = true });
    header.Controls.Add(new Label { Text = "WINDOWS PLAYER", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(183, 207, 216), Location = new Point(350, 34), Size = new Size(180, 22), TextAlign = ContentAlignment.MiddleRight });
    Controls.Add(header);
    Controls.Add(new Label { Text = "Your screen is about to start", Font = new Font("Segoe UI", 19, FontStyle.Bold), Location = new Point(28, 112), Size = new Size(504, 38) });
    Controls.Add(new Label { Text = "ObvoTra will open fullscreen automatically.", ForeColor = Color.FromArgb(96, 116, 127), Location = new Point(30, 158), Size = new Size(502, 25) });
    seconds.Text = "Starting in 15 seconds"; seconds.Font = new Font("Segoe UI", 10, FontStyle.Bold); seconds.Location = new Point(30, 201); seconds.Size = new Size(500, 24); Controls.Add(seconds);
    track.Location = new Point(30, 234); track.Size = new Size(500, 4); track.BackColor = Color.FromArgb(230, 239, 241); progress.Dock = DockStyle.Left; progress.Width = 0; progress.BackColor = Color.FromArgb(0, 128, 120); track.Controls.Add(progress); Controls.Add(track);
    Controls.Add(new Label { Text = "Ctrl + Alt + Q to cancel", ForeColor = Color.FromArgb(96, 116, 127), Location = new Point(30, 276), Size = new Size(290, 26), TextAlign = ContentAlignment.MiddleLeft });
    var cancel = new Button { Text = "Cancel startup", Location = new Point(372, 268), Size = new Size(158, 42), BackColor = Color.FromArgb(245, 248, 249), ForeColor = Color.FromArgb(18, 44, 57), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false, TabIndex = 0 };
    cancel.FlatAppearance.BorderColor = Color.FromArgb(210, 224, 229); cancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 241, 240);
    cancel.Click += (sender, args) => CancelStartup(); Controls.Add(cancel); CancelButton = cancel;
    clock.Interval = 100; clock.Tick += (sender, args) => UpdateCountdown(elapsed.Elapsed);
    if (prepare != null) SetStatus("Checking for player updates...");
    Shown += async (sender,args) => await PrepareAsync();
    // Closing the window by any means cancels startup. closeWindow is false here because the form
    // is already closing, and a Close issued by Finish itself finds finished already set.
    FormClosing += (sender, args) => Finish(false, false);
  }
  /// <summary>
  /// Lets the preparation step post progress text into the countdown label until the form finishes.
  /// </summary>
  internal void SetStatus(string text) { if (!finished && !IsDisposed) seconds.Text = text; }
  internal async Task PrepareAsync() {
    bool proceed = true;
    // An exception from the preparation step is logged and proceed stays true, so the countdown
    // still runs.
    try { if (prepare != null) proceed = await prepare(this); }
    catch (Exception error) { Program.Log("Startup check deferred: " + error.GetType().Name); }
    // The form may have been cancelled or closed during the await, and continuing would start the
    // timer on a finished form.
    if (finished || IsDisposed) return;
    if (proceed) { countdownStarted = true; seconds.Text = "Starting in 15 seconds"; elapsed.Restart(); clock.Start(); } else Finish(false);
  }
  /// <summary>
  /// Example: at 14.2 s, remaining is ceil(0.8) = 1, shown as "1 second". At 7.5 s on a 500-pixel
  /// track, the bar is 250 pixels wide. At 15 s or later, remaining is 0 and Finish(true) runs.
  /// Ticks before the countdown starts are ignored.
  /// </summary>
  internal void UpdateCountdown(TimeSpan time) { if (finished || !countdownStarted) return; int remaining = Math.Max(0, (int)Math.Ceiling(15 - time.TotalSeconds)); seconds.Text = "Starting in " + remaining + " second" + (remaining == 1 ? "" : "s"); progress.Width = (int)(track.ClientSize.Width * Math.Min(1, Math.Max(0, time.TotalSeconds / 15))); if (remaining == 0) Finish(true); }
  internal void CancelStartup() { Finish(false); }
  /// <summary>
  /// The finished guard turns later calls into no-ops, and the window is hidden before the callback
  /// runs.
  /// </summary>
  void Finish(bool start, bool closeWindow = true) { if (finished) return; finished = true; clock.Stop(); elapsed.Stop(); Hide(); if (closeWindow) Close(); completed(start); }
  /// <summary>
  /// The timer belongs to the form and is released with it.
  /// </summary>
  protected override void Dispose(bool disposing) { if (disposing) clock.Dispose(); base.Dispose(disposing); }
}
