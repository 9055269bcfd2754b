using System; using System.IO; using System.Runtime.CompilerServices;
namespace System.Runtime.CompilerServices { sealed class ModuleInitializerAttribute : Attribute { } }
/// <summary>
/// Runs before any test touches Program, so its Root, log and network key land in a temporary
/// LocalApplicationData, the user's own folders are left alone, and the address probe stays on this machine.
/// </summary>
static class Sandbox {
  internal static readonly string Data = Path.Combine(Path.GetTempPath(), "ObvoTra.Tests");
  [ModuleInitializer] internal static void Start() { if (Directory.Exists(Data)) Directory.Delete(Data, true); Directory.CreateDirectory(Data); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); Environment.SetEnvironmentVariable("OBVOTRA_PROBE", "127.0.0.1"); }
}
