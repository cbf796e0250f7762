// Stand-in for the ValbeVik Next app's end of the host's per-user pipe: serves one host after another,
// prints each frame it receives and sends every frame after the hello back unchanged.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

internal static class NextApp {
  static void Serve(Stream pipe) {
    BinaryReader reader = new BinaryReader(pipe);
    for (bool hello = true; ; hello = false) {
      byte[] frame = reader.ReadBytes(reader.ReadInt32());
      Console.WriteLine(Encoding.UTF8.GetString(frame));
      if (hello) continue;
      pipe.Write(BitConverter.GetBytes(frame.Length), 0, 4);
      pipe.Write(frame, 0, frame.Length);
    }
  }

  static void Main() {
    string sid = WindowsIdentity.GetCurrent().User.Value;
    byte[] hash;
    using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sid));
    string pipeName = "ValbeVik.Next.BrowserConnector." + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 24);
    Console.WriteLine("listening on pipe://" + pipeName);
    for (;;) {
      using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut)) {
        pipe.WaitForConnection();
        try { Serve(pipe); } catch (IOException) { }
        Console.WriteLine("host disconnected");
      }
    }
  }
}
