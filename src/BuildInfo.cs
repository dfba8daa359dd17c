using System;
using System.IO;
using System.Reflection;

namespace RecoverDesk
{
  // Verzi a jednoznačné označení sestavení vkládá build právě jednou. V programu a v
  // chybových záznamech je vidět, kterou verzi uživatel skutečně spouští.
  public static class BuildInfo {
    /// <summary>
    /// Cached once set; the fallback text is cached too, so a missing resource is not looked up
    /// again.
    /// </summary>
    static string stamp;
    public static string Version {
      get {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // The revision number is left out.
        return v.Major + "." + v.Minor + "." + v.Build;
      }
    }
    public static string Stamp {
      get {
        if (stamp != null) return stamp;
        try {
          using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("build.txt"))
          if (resource != null) using (var reader = new StreamReader(resource)) {
            string first = (reader.ReadLine() ?? "").Trim();
            // Only the trimmed first line is used, and only if it has 1 to 200 characters.
            if (first.Length > 0 && first.Length <= 200) return stamp = first;
          }
        } catch (Exception) { }
        return stamp = "bez označení sestavení";
      }
    }
    public static string Text { get { return "RecoverDesk " + Version + " · " + Stamp; } }
  }
}
