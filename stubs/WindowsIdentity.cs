// Stand-in for Windows' account identity (Mono throws NotImplementedException for
// WindowsIdentity.User): the Unix user gets the SID Samba gives a uid, S-1-22-1-<uid>.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
  internal sealed class WindowsIdentity {
    [DllImport("libc")]
    static extern uint getuid();

    public SecurityIdentifier User => new SecurityIdentifier("S-1-22-1-" + getuid());

    public static WindowsIdentity GetCurrent() => new WindowsIdentity();
  }
}
