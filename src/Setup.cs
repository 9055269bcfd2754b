/*
 * Shows the install dialog. It checks that Chrome is present, runs the installation off the UI
 * thread, then starts the installed copy with "/run" and closes.
 */
using System; using System.Drawing; using System.Threading.Tasks; using System.Windows.Forms;
sealed class Setup : Form {
  readonly Button install = new Button(); readonly CheckBox startup = new CheckBox();
  public Setup() {
    Text = "ObvoTra Player Setup"; ClientSize = new Size(520, 360); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10); BackColor = Color.White;
    Controls.Add(new Label { Text = "obvotra.", Font = new Font("Segoe UI", 26, FontStyle.Bold), ForeColor = Color.FromArgb(8, 127, 117), Location = new Point(28, 20), AutoSize = true });
    Controls.Add(new Label { Text = "Turn this computer into an ObvoTra screen", Font = new Font("Segoe UI", 13, FontStyle.Bold), Location = new Point(28, 84), Size = new Size(464, 40) });
    Controls.Add(new Label { Text = "Uses Chrome fullscreen in its own player profile.\nInstall, then pair with the code on screen.\nConnect first to save playback for offline use.\nPress Ctrl+Alt+Q to stop the player.", Location = new Point(28, 130), Size = new Size(464, 86) });
    startup.Text = "Start automatically when I sign in to Windows"; startup.Checked = true; startup.Location = new Point(28, 225); startup.Size = new Size(460, 30); Controls.Add(startup);
    install.Text = "Install and start player"; install.Location = new Point(250, 286); install.Size = new Size(240, 44); install.Click += InstallClick; Controls.Add(install);
  }
  async void InstallClick(object sender, EventArgs e) {
    // Without Chrome it only offers the download page and returns, so clicking Install again
    // repeats the check.
    if (Program.Chrome() == null) { if (MessageBox.Show("Google Chrome is required. Open its official download page, install Chrome, then return here and click Install again?", "Install Chrome", MessageBoxButtons.YesNo) == DialogResult.Yes) Program.Web("https://www.google.com/chrome/"); return; }
    // Disabling the button stops a second click from starting a parallel install while the await
    // is pending.
    install.Enabled = false;
    // The checkbox is read before Task.Run because controls belong to the UI thread. On any
    // failure the error message is shown and the button is re-enabled so the user can retry.
    try { bool run = startup.Checked; await Task.Run(() => Program.Install(run)); Program.Launch(Program.Installed, "/run"); Close(); }
    catch (Exception error) { MessageBox.Show("Setup did not complete: " + error.Message); install.Enabled = true; }
  }
}
