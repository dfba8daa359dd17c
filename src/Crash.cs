/*
 * Writes unexpected exceptions to a per-user log under local application data, and shows a message
 * box for UI-thread errors unless Quiet is set. Install must run before any window is created,
 * because Windows Forms only accepts SetUnhandledExceptionMode then.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RecoverDesk
{
  static class Crash {
    public const string App = "RecoverDesk";
    const string Note = "Program běží dál, zdroj se nezměnil.";
    public static string ErrorLog { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App, "chyby.log"); } }
    public static bool Quiet;
    // Do chybového záznamu jde výjimka včetně trasování. Vrací cestu k záznamu
    // nebo null.
    public static string LogError(string where, Exception error) {
      try {
        string p = ErrorLog;
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        // Each entry holds a timestamp, the build text, an optional location and the full
        // exception text with its stack trace.
        File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + BuildInfo.Text +
          (string.IsNullOrEmpty(where) ? "" : " · " + where) + "\r\n" + error + "\r\n\r\n");
        return p;
      } catch (Exception) { return null; }
    }
    public static void Report(Exception error) {
      string log = LogError(null, error);
      if (Quiet) return;
      try {
        // Only the first stack-trace line is shown; the full trace is in the log.
        string top = (error.StackTrace ?? "").Split('\n').FirstOrDefault() ?? "";
        MessageBox.Show("V programu došlo k nečekané chybě. " + Note + "\n\n" + error.GetType().Name + ": " + error.Message + "\n" + top.Trim() +
          (log == null ? "" : "\n\nPodrobnosti jsou uložené v souboru:\n" + log), App, MessageBoxButtons.OK, MessageBoxIcon.Error);
      } catch (Exception) { }
    }
    // Chyby z okenního vlákna se zapíšou a ohlásí; ostatní nezachycené chyby se
    // jen zapíšou do záznamu.
    public static void Install() {
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
      Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Report(e.Exception); };
      // ExceptionObject need not be an Exception, so other values are wrapped by their text.
      AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { LogError("mimo okno", e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject))); };
    }
  }
}
