// Stand-in for System.Management off Windows, where Mono has no WMI: the processes of a
// "... WHERE Name='x'" query, read from /proc, with their ProcessId and CommandLine.
using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.RegularExpressions;
namespace System.Management {
  sealed class ManagementObjectSearcher : IDisposable {
    readonly string name;
    public ManagementObjectSearcher(string query) { name = Regex.Match(query, "Name='([^']*)'").Groups[1].Value; }
    public ManagementObjectCollection Get() {
      var rows = new ManagementObjectCollection(); int pid;
      foreach (string dir in Directory.GetDirectories("/proc")) if (int.TryParse(Path.GetFileName(dir), out pid)) try {
        string[] argv = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Split('\0');
        // Linux keeps only the argument vector, so the command line is written back as BrowserArgs writes it.
        if (Path.GetFileName(argv[0]) == name) rows.Add(new ManagementObject { ["ProcessId"] = pid, ["CommandLine"] = string.Join(" ", argv.Select(a => Regex.Replace(a, "^(--[^=]+=)(.*)$", "$1\"$2\""))) });
      } catch (IOException) { } catch (UnauthorizedAccessException) { }
      return rows;
    }
    public void Dispose() { }
  }
  sealed class ManagementObjectCollection : List<ManagementObject>, IDisposable { public void Dispose() { } }
  sealed class ManagementObject : Dictionary<string, object> { }
}
