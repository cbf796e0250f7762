// Stand-in for a Windows pipe's owner, which Mono can't read (GetAccessControl throws): wraps Mono's
// client, a Unix socket, and gives the SID of the Unix user at the other end, S-1-22-1-<uid>.
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace System.IO.Pipes {
  internal sealed class NamedPipeClientStream : PipeStream {
    [DllImport("libc")]
    static extern int getsockopt(SafeHandle socket, int level, int name, int[] value, ref int length);

    readonly PipeStream pipe;

    public NamedPipeClientStream(string server, string name, PipeDirection direction, PipeOptions options) : base(direction, 0) {
      pipe = (PipeStream)Activator.CreateInstance(typeof(PipeStream).Assembly.GetType(GetType().FullName), server, name, direction, options);
    }

    public void Connect(int timeout) {
      pipe.GetType().GetMethod("Connect", new[] { typeof(int) }).Invoke(pipe, new object[] { timeout });
      InitializeHandle(pipe.SafePipeHandle, false, true);
      IsConnected = true;
    }

    public new PipeSecurity GetAccessControl() {
      int[] peer = new int[3];
      int length = 12;
      // SOL_SOCKET, SO_PEERCRED: pid, uid, gid
      if (getsockopt(SafePipeHandle, 1, 17, peer, ref length) != 0) throw new IOException("peer_unknown");
      PipeSecurity security = new PipeSecurity();
      // Only the owner is set; the real pipe security also carries access rules.
      security.SetOwner(new SecurityIdentifier("S-1-22-1-" + (uint)peer[1]));
      return security;
    }
  }
}
