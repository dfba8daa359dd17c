using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace RecoverDesk {
/// <summary>
/// Whole disks can only be opened by an administrator, so the program reports its rights and can
/// restart itself elevated. Elevation through "runas" exists only on Windows.
/// </summary>
internal static class Privilege {
    public static string Label() {
        bool elevated;
        if (!TryElevation(out elevated)) return "Oprávnění nelze zjistit – celé disky vyžadují správce";
        return elevated ? "Spuštěno jako správce" : "Bez práv správce – celé disky vyžadují správce";
    }
    /// <summary>
    /// Mono answers this off Windows too (membership in group 0), so the result is taken as given.
    /// </summary>
    public static bool TryElevation(out bool elevated) {
        elevated = false;
        try {
            using (var identity = WindowsIdentity.GetCurrent())
                elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            return true;
        } catch { return false; }
    }
    public static bool Restart(IWin32Window owner) {
        string reason;
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) reason = "Spuštění jako správce je dostupné jen ve Windows. Spusťte program s potřebnými právy ručně.";
        else try {
            // The raw command line keeps the arguments' quoting; only the program path is cut off.
            string line = Environment.CommandLine.TrimStart();
            int end = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
            var info = new ProcessStartInfo(Application.ExecutablePath, end > 0 ? line.Substring(end).Trim() : "") { Verb = "runas", UseShellExecute = true };
            using (Process.Start(info)) return true;
        } catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) {
            reason = "Spuštění jako správce bylo odmítnuto. Program běží dál bez práv správce.";
        } catch (Exception ex) {
            reason = "Program se nepodařilo spustit jako správce: " + ex.Message;
        }
        MainForm.Prompt(owner, reason, "Oprávnění", MessageBoxButtons.OK);
        return false;
    }
    /// <summary>
    /// The elevated copy passes the elevation check, so it never asks again.
    /// </summary>
    public static bool Startup(string[] args) {
        bool elevated;
        if (Environment.OSVersion.Platform != PlatformID.Win32NT || !TryElevation(out elevated) || elevated) return true;
        if (MainForm.Prompt(null, "Celé disky lze číst jen s právy správce. Spustit program znovu jako správce?", "Oprávnění", MessageBoxButtons.YesNo) != DialogResult.Yes) return true;
        return !Restart(null);
    }
}
}
