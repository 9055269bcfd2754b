// Stand-in for System.Windows.Forms.NativeWindow off Windows: Mono's X11 driver throws
// InvalidCastException when a plain NativeWindow destroys its handle, so the window here is a
// hidden Control whose messages go to WndProc.
namespace System.Windows.Forms {
  class NativeWindow {
    sealed class Window : Control {
      internal NativeWindow Owner;
      protected override void WndProc(ref Message m) { Owner.WndProc(ref m); }
      internal void Default(ref Message m) { base.WndProc(ref m); }
    }
    Window window;
    public IntPtr Handle { get { return window == null ? IntPtr.Zero : window.Handle; } }
    public void CreateHandle(CreateParams cp) { window = new Window { Owner = this, Text = cp.Caption, Visible = false }; window.CreateControl(); }
    public void DestroyHandle() { if (window != null) window.Dispose(); window = null; }
    protected virtual void WndProc(ref Message m) { window.Default(ref m); }
  }
}
