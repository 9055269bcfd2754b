/*
 * Forces a player window to cover its whole monitor and stay above other windows.
 */
using System; using System.Drawing; using System.Runtime.InteropServices; using System.Windows.Forms;
static class PlayerWindow {
  [DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
  [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
  [DllImport("user32.dll")] internal static extern int GetWindowLong(IntPtr window, int index);
  internal static bool KeepOnTop(IntPtr window) {
    if (window == IntPtr.Zero) return false;
    Rectangle bounds = Screen.FromHandle(window).Bounds;
    // A minimized window is first restored (SW_RESTORE). The -1 is HWND_TOPMOST, and the flags
    // make the move asynchronous without activating the window. The result is whether SetWindowPos
    // succeeded, or false for a zero handle.
    if (IsIconic(window)) ShowWindowAsync(window, 9);
    return SetWindowPos(window, new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x4000 | 0x0200 | 0x0010);
  }
}
