/*
 * Runs BrowserConnector.exe as a child process with XDG_DATA_HOME pointed at a fresh temporary
 * folder, and plays the app by serving the per-user pipe itself. Both channels carry frames made
 * of a 4-byte length followed by UTF-8 JSON. Each test then checks the exit code and the run's
 * receipt, the file host-<pid>.json under that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class HostTests {
  const string Origin = "chrome-extension://EXTENSION-ID-PLACEHOLDER/";
  static readonly string Sid = WindowsIdentity.GetCurrent().User.Value;
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// Each test instance gets its own folder, so receipts and logs from different runs never mix.
  /// </summary>
  readonly string dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

  /// <summary>
  /// Must derive the same name as the host: the first 24 hex characters (12 bytes) of the SHA-256
  /// of the user's SID. Otherwise the host finds no pipe.
  /// </summary>
  static string PipeName() {
    using (SHA256 sha = SHA256.Create())
      return "ValbeVik.Next.BrowserConnector." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Sid))).Replace("-", "").ToLowerInvariant().Substring(0, 24);
  }

  Process Start(string args) {
    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserConnector.exe"), args) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
    };
    info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
    return Process.Start(info);
  }

  /// <summary>
  /// Example: {"to":"app"} is 12 bytes, so it goes out as a length of 12 followed by those 12
  /// bytes. Flush makes sure the host is not left waiting on buffered bytes.
  /// </summary>
  static void Write(Stream stream, string json) {
    byte[] frame = Encoding.UTF8.GetBytes(json);
    stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
    stream.Write(frame, 0, frame.Length);
    stream.Flush();
  }

  static Dictionary<string, object> Read(Stream stream) {
    BinaryReader reader = new BinaryReader(stream);
    return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
  }

  Dictionary<string, object> Receipt(Process host) {
    return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dataHome, "ValbeVik Next", "BrowserConnector", "host-" + host.Id + ".json")));
  }

  [Fact]
  public void RelaysBothWaysAfterHelloAndRecordsTheRun() {
    // The pipe server exists before the host starts, so the host's connect finds it.
    using (NamedPipeServerStream app = new NamedPipeServerStream(PipeName(), PipeDirection.InOut))
    using (Process host = Start(Origin + " --parent-window=7")) {
      app.WaitForConnection();
      Dictionary<string, object> hello = Read(app);
      Assert.Equal("hello", hello["type"]);
      Assert.Equal(Sid, hello["browserPrincipal"]);
      Write(host.StandardInput.BaseStream, "{\"to\":\"app\"}");
      Assert.Equal("app", Read(app)["to"]);
      Write(app, "{\"to\":\"browser\"}");
      Assert.Equal("browser", Read(host.StandardOutput.BaseStream)["to"]);
      // Closing stdin ends the browser side, which should lead to exit code 0 and the status
      // "stopped".
      host.StandardInput.Close();
      Assert.True(host.WaitForExit(10000));
      Assert.Equal(0, host.ExitCode);
      Dictionary<string, object> receipt = Receipt(host);
      Assert.Equal("stopped", receipt["status"]);
      // The test process started the host, so it is the host's parent.
      Assert.Equal(Process.GetCurrentProcess().Id, receipt["parent_pid"]);
      Assert.Equal(64, ((string)receipt["executable_sha256"]).Length);
      Assert.Matches("starting\n.*connected\n.*stopped\n$", File.ReadAllText((string)receipt["log_path"]).Replace("\r", ""));
    }
  }

  /// <summary>
  /// A foreign extension origin and a non-numeric parent window must both give exit code 2, before
  /// any data folder is created.
  /// </summary>
  [Theory]
  [InlineData("chrome-extension://another-extension/")]
  [InlineData(Origin + " --parent-window=abc")]
  public void RefusesAStartThatIsNotTheExtensions(string args) {
    using (Process host = Start(args)) {
      Assert.True(host.WaitForExit(10000));
      Assert.Equal(2, host.ExitCode);
      Assert.False(Directory.Exists(dataHome));
    }
  }

  [Fact]
  public void AFrameThatIsNotAJsonObjectStopsTheHostWithAnError() {
    using (NamedPipeServerStream app = new NamedPipeServerStream(PipeName(), PipeDirection.InOut))
    using (Process host = Start(Origin)) {
      app.WaitForConnection();
      Read(app);
      // This is valid JSON, but an array rather than an object.
      Write(host.StandardInput.BaseStream, "[1,2]");
      Assert.True(host.WaitForExit(10000));
      Assert.Equal(1, host.ExitCode);
      Assert.Equal("stopped_error", Receipt(host)["status"]);
    }
  }
}
