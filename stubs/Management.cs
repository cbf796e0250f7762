// Stand-in for WMI (Mono throws NotImplementedException for ManagementObjectSearcher): answers the
// host's one query, the ParentProcessId of process N, from the PPid line of /proc/N/status.
using System.Collections.Generic;
using System.IO;

namespace System.Management {
  internal sealed class EnumerationOptions {
    public TimeSpan Timeout;
    public bool ReturnImmediately;
  }

  internal sealed class ManagementObject : Dictionary<string, object> { }

  internal sealed class ManagementObjectSearcher : IDisposable {
    readonly string query;

    public ManagementObjectSearcher(string scope, string query, EnumerationOptions options) { this.query = query; }

    public IEnumerable<ManagementObject> Get() {
      // Only the number after the query's last '=' is read; WMI evaluates the whole query.
      string status = "/proc/" + query.Substring(query.LastIndexOf('=') + 1) + "/status";
      if (!File.Exists(status)) yield break;
      foreach (string line in File.ReadLines(status))
        if (line.StartsWith("PPid:", StringComparison.Ordinal)) yield return new ManagementObject { ["ParentProcessId"] = uint.Parse(line.Substring(5).Trim()) };
    }

    public void Dispose() { }
  }
}
