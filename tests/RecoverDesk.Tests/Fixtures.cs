using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// Tests share static state (Engine.Limit, CopyVerification hooks, Preferences.TestLocation), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecoverDesk.Tests {
 /// <summary>Temporary folders, byte-level image building and the Debian tools that make file systems.</summary>
 static class Fixtures {
  public static string TempDir() {
   string dir = Path.Combine(Path.GetTempPath(), "rd-tests", Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(dir); return dir;
  }
  /// <summary>Writes data into file at offset, growing the file as needed.</summary>
  public static void Put(string file, long offset, byte[] data) {
   using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write)) { stream.Position = offset; stream.Write(data, 0, data.Length); }
  }
  [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);
  /// <summary>
  /// xunit runs shadow copies of the assemblies, without the native libraries the build puts beside
  /// them; loading one from the build folder lets Mono's DllImport find it by its soname.
  /// </summary>
  public static void LoadNative(string file) {
   string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Fixtures).Assembly.CodeBase).LocalPath), file);
   if (dlopen(path, 2) == IntPtr.Zero) throw new DllNotFoundException(path);
  }
  /// <summary>Runs a tool and fails the test with its output when it exits non-zero.</summary>
  public static string Run(string tool, string arguments, string directory = null) {
   var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory ?? Path.GetTempPath() };
   info.EnvironmentVariables["MTOOLS_SKIP_CHECK"] = "1";
   using (var process = Process.Start(info)) {
    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
    process.WaitForExit();
    if (process.ExitCode != 0) throw new InvalidOperationException(tool + " " + arguments + " failed: " + output);
    return output;
   }
  }
 }
}
