// Stand-in for Windows' account identity, compiled in only off Windows, where Mono throws
// NotImplementedException for WindowsIdentity.User: the current Unix user gets the SID that
// Samba gives a Unix uid, S-1-22-1-<uid>.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
  internal sealed class WindowsIdentity {
    [DllImport("libc")]
    static extern uint getuid();

    public SecurityIdentifier User => new SecurityIdentifier("S-1-22-1-" + getuid());

    public static WindowsIdentity GetCurrent() => new WindowsIdentity();
  }
}
