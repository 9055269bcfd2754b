// Stand-in for System.Security.Principal.WindowsIdentity off Windows, where Mono's GetCurrent().User
// throws: the user's SID in the form Windows gives a Unix user, S-1-22-1-<uid>.
using System.Runtime.InteropServices;
namespace System.Security.Principal {
  sealed class WindowsIdentity {
    [DllImport("libc")] static extern uint getuid();
    public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
    public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-" + getuid()); } }
  }
}
