/*
 * Bridges a browser's native-messaging stdin/stdout channel to a named pipe owned by the current
 * Windows user. Main validates the launch arguments, derives the pipe name from the user's SID,
 * connects, checks the pipe owner, sends a hello frame and then runs two Pump loops that copy
 * length-prefixed frames in each direction. ReadFrame and WriteFrame share the MaxFrame limit, and
 * each relayed frame must be a UTF-8 JSON object. Receipt records each lifecycle status to a
 * per-process JSON file and log, and sets the receiptPath field that Main's error path checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class BrowserConnectorHost {
  const string ExtensionId = "EXTENSION-ID-PLACEHOLDER";
  const string Label = "ValbeVik.Next.BrowserConnector.Host";
  /// <summary>
  /// Caps both the frame body in bytes and the serializer's JSON length; a larger declared length
  /// is rejected before the body buffer is allocated.
  /// </summary>
  const int MaxFrame = 900000;
  // Chrome normally exits us when it exits. The watchdog covers a cancelled/suspended
  // launcher or a browser exception so an unpackaged native host cannot outlive its session.
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaxFrame };
  static string receiptPath;
  static string logPath;

  static byte[] ReadFrame(Stream stream) {
    byte[] header = new byte[4];
    int read = 0;
    while (read < 4) {
      int count = stream.Read(header, read, 4 - read);
      // End of stream before any header byte returns null, which Pump treats as a normal shutdown;
      // end of stream partway through the header is an error.
      if (count == 0 && read == 0) return null;
      if (count == 0) throw new InvalidDataException("incomplete_header");
      read += count;
    }
    // The prefix is read in machine byte order, so on little-endian Windows the bytes 10 00 00 00
    // give a 16-byte body.
    uint length = BitConverter.ToUInt32(header, 0);
    if (length == 0 || length > MaxFrame) throw new InvalidDataException("message_limit");
    byte[] frame = new byte[length];
    read = 0;
    while (read < frame.Length) {
      int count = stream.Read(frame, read, frame.Length - read);
      if (count == 0) throw new InvalidDataException("incomplete_message");
      read += count;
    }
    // Strict decoding throws on invalid UTF-8, and the parsed value must be a JSON object; the
    // original bytes, not a reserialized copy, are returned and forwarded.
    string text = new UTF8Encoding(false, true).GetString(frame);
    if (!(new JavaScriptSerializer { MaxJsonLength = MaxFrame }.DeserializeObject(text) is Dictionary<string, object>)) throw new InvalidDataException("invalid_message");
    return frame;
  }

  static void WriteFrame(Stream stream, byte[] frame) {
    if (frame.Length == 0 || frame.Length > MaxFrame) throw new InvalidDataException("message_limit");
    byte[] header = BitConverter.GetBytes((uint)frame.Length);
    stream.Write(header, 0, header.Length);
    stream.Write(frame, 0, frame.Length);
    // Flushing after each frame keeps the reader from waiting on a message still sitting in a
    // buffer.
    stream.Flush();
  }

  static void Pump(Stream input, Stream output) {
    for (;;) {
      byte[] frame = ReadFrame(input);
      // Any exception from either stream escapes the loop and faults the task Main waits on.
      if (frame == null) return;
      WriteFrame(output, frame);
    }
  }

  /// <summary>
  /// Writes host-&lt;pid&gt;.json and appends a log line, swallowing every failure so bookkeeping
  /// never stops the relay. receiptPath is assigned only after the directory exists, so Main's
  /// catch writes a final receipt only if this got that far.
  /// </summary>
  static void Receipt(string status, string pipeName, string[] args) {
    try {
      Process self = Process.GetCurrentProcess();
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValbeVik Next", "BrowserConnector");
      Directory.CreateDirectory(dir);
      receiptPath = Path.Combine(dir, "host-" + self.Id + ".json");
      logPath = Path.Combine(dir, "host-" + self.Id + ".log");
      string path = self.MainModule.FileName;
      string hash;
      using (SHA256 sha = SHA256.Create())
      using (FileStream file = File.OpenRead(path))
        hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
      // Stays null if the WMI query fails or exceeds its two-second timeout, and is then
      // serialized as a null parent_pid.
      int? parent = null;
      try {
        string queryText = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId=" + self.Id;
        EnumerationOptions options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(2), ReturnImmediately = false };
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(null, queryText, options))
        foreach (ManagementObject item in searcher.Get()) parent = Convert.ToInt32(item["ParentProcessId"]);
      } catch { }
      File.WriteAllText(receiptPath, Json.Serialize(new {
        label = Label, pid = self.Id, parent_pid = parent, executable = path, command = "\"" + path + "\" " + string.Join(" ", args),
        workspace = Environment.CurrentDirectory, started_at_utc = self.StartTime.ToUniversalTime().ToString("o"), purpose = "Browser native messaging",
        log_path = logPath, pipe = "pipe://" + pipeName, executable_sha256 = hash, status = status
      }), new UTF8Encoding(false));
      File.AppendAllText(logPath, DateTime.UtcNow.ToString("o") + " " + Label + " " + status + Environment.NewLine);
    } catch { }
  }

  static int Main(string[] args) {
    string pipeName = "";
    // Exits the process with code 1 thirty minutes after start, whatever state the relay is in.
    using (Timer parentEscape = new Timer(_ => { Environment.Exit(1); }, null, TimeSpan.FromMinutes(30), Timeout.InfiniteTimeSpan))
    try {
      // Return code 2 means rejected arguments: the first must be the exact extension origin and
      // any others must be --parent-window= followed only by digits.
      if (args.Length == 0 || args[0] != "chrome-extension://" + ExtensionId + "/") return 2;
      for (int i = 1; i < args.Length; i++)
        if (!args[i].StartsWith("--parent-window=", StringComparison.Ordinal) || !Regex.IsMatch(args[i], @"^--parent-window=[0-9]+$")) return 2;
      string sid = WindowsIdentity.GetCurrent().User.Value;
      byte[] hash;
      using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sid));
      // The first 24 hex characters of the SID's SHA-256, 96 bits, give each user a fixed pipe
      // name.
      pipeName = "ValbeVik.Next.BrowserConnector." + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 24);
      Receipt("starting", pipeName, args);
      using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous)) {
        // Waits up to 5000 ms; a timeout throws into the catch and returns 1.
        pipe.Connect(5000);
        // Throws unless the connected pipe is owned by the same SID the host runs as.
        if (pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)).Value != sid) throw new UnauthorizedAccessException("pipe_owner");
        object hello = new { type = "hello", version = 1, extensionId = ExtensionId, browserPrincipal = sid, pid = Process.GetCurrentProcess().Id };
        // Written before either pump starts, so hello is the first frame the pipe server reads
        // from this host.
        WriteFrame(pipe, Encoding.UTF8.GetBytes(Json.Serialize(hello)));
        Receipt("connected", pipeName, args);
        using (Stream input = Console.OpenStandardInput())
        using (Stream output = Console.OpenStandardOutput()) {
          Task inbound = Task.Run(() => Pump(input, pipe));
          Task outbound = Task.Run(() => Pump(pipe, output));
          Task watchdog = Task.Delay(TimeSpan.FromMinutes(30));
          // Blocks until either direction ends or the 30-minute delay elapses.
          Task done = Task.WhenAny(inbound, outbound, watchdog).GetAwaiter().GetResult();
          // Observe the actual terminating transport fault when Chrome disappears.
          if (!ReferenceEquals(done, watchdog)) done.GetAwaiter().GetResult();
          // A faulted pump has already rethrown above into the catch, so reaching here means a
          // clean end of stream or the delay; the pipe is closed before the stopped receipt.
          pipe.Dispose();
          Receipt("stopped", pipeName, args);
        }
      }
      return 0;
    } catch {
      if (receiptPath != null) Receipt("stopped_error", pipeName, args);
      // Any exception after the argument checks, including connect timeout, owner mismatch and
      // transport faults, ends here with code 1.
      return 1;
    }
  }
}
