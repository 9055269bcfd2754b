// Stand-in for System.Threading.Mutex off Windows, where Mono keeps a named mutex inside its process:
// owning it is an exclusive lock on a file in the temp folder named after it, which the OS drops when
// its process ends.
using System.IO;
namespace System.Threading {
  sealed class Mutex : IDisposable {
    readonly FileStream file;
    public Mutex(bool initiallyOwned, string name, out bool createdNew) {
      file = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '.')), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
      createdNew = TryLock(); if (createdNew && !initiallyOwned) ReleaseMutex();
    }
    public Mutex(bool initiallyOwned, string name) : this(initiallyOwned, name, out bool createdNew) { }
    bool TryLock() { try { file.Lock(0, 1); return true; } catch (IOException) { return false; } }
    public bool WaitOne(TimeSpan timeout) {
      for (DateTime end = DateTime.UtcNow + timeout; !TryLock(); Thread.Sleep(50)) if (DateTime.UtcNow >= end) return false;
      return true;
    }
    public void ReleaseMutex() { file.Unlock(0, 1); }
    public void Dispose() { file.Dispose(); }
  }
}
