// Stand-in for System.Threading.EventWaitHandle off Windows, where Mono keeps a named event inside its
// process: the state is one byte in a file in the temp folder named after the event, so another process
// can open and set it.
using System.Diagnostics; using System.IO;
namespace System.Threading {
  class EventWaitHandle : IDisposable {
    readonly string path; readonly bool autoReset, made;
    EventWaitHandle(string name) { path = Path.Combine(Path.GetTempPath(), name.Replace('\\', '.')); }
    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : this(name) { made = true; autoReset = mode == EventResetMode.AutoReset; if (!File.Exists(path)) Write(initialState); }
    public static EventWaitHandle OpenExisting(string name) { var handle = new EventWaitHandle(name); if (!File.Exists(handle.path)) throw new WaitHandleCannotBeOpenedException(); return handle; }
    FileStream Open() { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete); }
    void Write(bool state) { using (FileStream file = Open()) file.WriteByte(state ? (byte)1 : (byte)0); }
    public bool Set() { Write(true); return true; }
    public bool Reset() { Write(false); return true; }
    public bool WaitOne(int timeout) {
      for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(10)) {
        using (FileStream file = Open()) if (file.ReadByte() == 1) { if (autoReset) { file.Position = 0; file.WriteByte(0); } return true; }
        if (timeout >= 0 && clock.ElapsedMilliseconds >= timeout) return false;
      }
    }
    // The event ends with the handle that made it; opened handles leave it.
    public void Dispose() { if (made) File.Delete(path); }
  }
}
