using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RecoverDesk
{
  public static class NativeLibs {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibrary(string path);
    static bool prepared;
    // Exe soubor může obsahovat knihovnu PDFium jako vložený prostředek. Při startu se
    // rozbalí do stabilní složky pouze tehdy, pokud tam odpovídající verzi ještě nemá.
    public static bool Embedded { get { return Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("pdfium.dll"); } }
    static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
    // Vrací cestu k souboru ověřené podle SHA-256 a odolné proti současnému spuštění
    // více instancí i proti useknutému nebo podstrčenému souboru ve stejnojmenné složce.
    public static string Extract(byte[] data, string name, string root) {
      string hash;
      using (var sha = SHA256.Create()) hash = Hex(sha.ComputeHash(data));
      // The folder is named after the first 16 hex characters of the hash, so different library
      // builds never share a path.
      string folder = Path.Combine(root, hash.Substring(0, 16));
      string path = Path.Combine(folder, name);
      Directory.CreateDirectory(folder);
      // A file that fails the length or hash check is deleted and written again. If the second
      // attempt also fails, an IOException is thrown.
      for (int attempt = 0; attempt < 2; attempt++) {
        if (File.Exists(path)) {
          var actual = File.ReadAllBytes(path);
          bool ok;
          using (var sha = SHA256.Create()) ok = actual.Length == data.Length && Hex(sha.ComputeHash(actual)) == hash;
          if (ok) return path;
          File.Delete(path);
        }
        // The library is written under a unique temporary name and then moved into place, so
        // another instance never reads a half-written file. If the move fails because another
        // instance got there first, the next pass verifies that instance's file.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(partial, data);
        try { File.Move(partial, path); }
        catch (IOException) { File.Delete(partial); }
      }
      throw new IOException("Vloženou knihovnu " + name + " se nepodařilo rozbalit do " + folder + ".");
    }
    public static void Prepare() {
      // Runs at most once per process, and only on Windows, since LoadLibrary comes from kernel32.
      if (prepared || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
      prepared = true;
      string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdfium.dll");
      if (File.Exists(local)) return; // knihovna vedle programu má přednost
      byte[] data;
      using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("pdfium.dll")) {
        if (source == null) return;
        data = new byte[source.Length];
        // Read may return fewer bytes than requested. A zero return before the buffer is full
        // means the resource is truncated.
        for (int offset = 0; offset < data.Length; ) {
          int n = source.Read(data, offset, data.Length - offset);
          if (n <= 0) throw new IOException("Vložená knihovna pdfium.dll je neúplná.");
          offset += n;
        }
      }
      string path;
      try { path = Extract(data, "pdfium.dll", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Crash.App, "lib")); }
      catch (Exception) { path = Extract(data, "pdfium.dll", Path.Combine(Path.GetTempPath(), Crash.App, "lib")); } // profil bez zapisovatelné složky: fallback v TEMP
      if (LoadLibrary(path) == IntPtr.Zero) throw new DllNotFoundException("Knihovnu pro náhled PDF nelze načíst: " + path + " (chyba Windows " + Marshal.GetLastWin32Error() + ").");
    }
  }
}
