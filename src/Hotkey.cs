/*
 * Calls a given action once per press of Ctrl+Alt+Q through two paths: a registered system hotkey
 * delivered to a hidden message window, and a 50 ms timer that polls the keys' current state. Both
 * paths go through CheckKeys, whose held flag keeps one press from firing twice, and Dispose can
 * be called more than once.
 */
using System; using System.Runtime.InteropServices; using System.Windows.Forms;
sealed class Hotkey : NativeWindow, IDisposable {
  internal const uint Modifiers = 0x4003, Key = 0x51; // no-repeat + ctrl + alt, Q
  readonly Action stop; readonly Timer fallback = new Timer(); bool held, disposed;
  [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
  [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
  public Hotkey(Action action) {
    stop = action; CreateHandle(new CreateParams { Caption = "" });
    // On failure the timer and the window are released before throwing, so a caller that catches
    // the exception leaves nothing running.
    if (!RegisterHotKey(Handle, 1, Modifiers, Key)) { fallback.Dispose(); DestroyHandle(); throw new InvalidOperationException("Ctrl+Alt+Q could not be registered. Close any other application using this shortcut, then start ObvoTra again."); }
    fallback.Interval = 50; fallback.Tick += (s,e) => CheckKeys((GetAsyncKeyState(0x11)&0x8000)!=0,(GetAsyncKeyState(0x12)&0x8000)!=0,(GetAsyncKeyState((int)Key)&0x8000)!=0);
    fallback.Start();
  }
  /// <summary>
  /// Edge-triggered: held resets only when a poll sees any of the three keys up, so a WM_HOTKEY
  /// message followed by polls of the same press calls stop once.
  /// </summary>
  internal void CheckKeys(bool control, bool alt, bool q) { if (disposed) return; if (!control || !alt || !q) { held = false; return; } if (held) return; held = true; stop(); }
  internal void HandleMessage(int message, IntPtr id) { if (!disposed && message == 0x0312 && id == new IntPtr(1)) CheckKeys(true, true, true); }
  protected override void WndProc(ref Message m) { if (m.Msg == 0x0312) { HandleMessage(m.Msg, m.WParam); return; } base.WndProc(ref m); }
  public void Dispose() { if (disposed) return; disposed = true; fallback.Stop(); fallback.Dispose(); UnregisterHotKey(Handle, 1); DestroyHandle(); }
}
