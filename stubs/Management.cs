// Stand-in for WMI (System.Management), compiled in only off Windows, where Mono throws
// NotImplementedException for ManagementObjectSearcher. It answers the host's one query,
// SELECT ParentProcessId FROM Win32_Process WHERE ProcessId=N, from the PPid line of /proc/N/status.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management {
  internal sealed class EnumerationOptions {
    public TimeSpan Timeout { get; set; }
    public bool ReturnImmediately { get; set; }
  }

  internal sealed class ManagementObject {
    readonly uint parentProcessId;

    internal ManagementObject(uint parentProcessId) { this.parentProcessId = parentProcessId; }

    public object this[string name] => name == "ParentProcessId" ? (object)parentProcessId : throw new ArgumentException("not_found: " + name);
  }

  internal sealed class ManagementObjectSearcher : IDisposable {
    readonly string query;

    public ManagementObjectSearcher(string scope, string query, EnumerationOptions options) { this.query = query; }

    public IEnumerable<ManagementObject> Get() {
      Match match = Regex.Match(query, @"^SELECT ParentProcessId FROM Win32_Process WHERE ProcessId=([0-9]+)$");
      if (!match.Success) throw new NotSupportedException(query);
      string status = "/proc/" + match.Groups[1].Value + "/status";
      if (!File.Exists(status)) yield break;
      foreach (string line in File.ReadLines(status))
        if (line.StartsWith("PPid:", StringComparison.Ordinal)) yield return new ManagementObject(uint.Parse(line.Substring(5).Trim()));
    }

    public void Dispose() { }
  }
}
