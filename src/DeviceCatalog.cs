/*
 * Builds the list of disks and volumes that can be read as a recovery source, and labels each one
 * for display. Read adds items in three groups: 0 for volumes without a drive letter, 1 for
 * physical disks and 2 for lettered drives. On Windows it fills these from WMI, with a disk probe
 * as fallback, then attaches partitions and calls Describe to link drive letters to disks. WMI
 * failures do not abort the read; Warn collects them into the shared static Warning text. Setting
 * Provider replaces the whole read, so the list can be supplied without touching real hardware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
namespace RecoverDesk {
 public static class DeviceCatalog {
  /// <summary>
  /// When set, Read returns this delegate's list and skips every query below, including the reset
  /// of Warning.
  /// </summary>
  public static Func<List<DeviceItem>> Provider;
  static ManagementObjectCollection Get(ManagementObjectSearcher query) {
   // The timeout goes on the searcher's options before Get, so a WMI query that hangs fails after
   // three seconds and its catch block records a warning.
   query.Options.Timeout = TimeSpan.FromSeconds(3);
   return query.Get();
  }
  public static string Warning = "";
  /// <summary>
  /// The first call adds the leading sentence, and later calls append after "; ", so all failed
  /// sources of one Read end up in a single message.
  /// </summary>
  static void Warn(string text) { Warning = string.IsNullOrEmpty(Warning) ? "Část zdrojů nelze vypsat – " + text : Warning + "; " + text; }
  /// <summary>
  /// The order of the checks decides the result. A PNP id containing NVME is reported as NVMe even
  /// when WMI gives the interface type SCSI, because that test runs before the SCSI one. USB wins
  /// over everything else.
  /// </summary>
  static string BusName(string type, string pnp) {
   type = (type ?? "").Trim(); pnp = (pnp ?? "").ToUpperInvariant();
   if (type.Equals("USB", StringComparison.OrdinalIgnoreCase) || pnp.StartsWith("USBSTOR")) return "USB";
   if (pnp.Contains("NVME")) return "NVMe";
   if (pnp.StartsWith("SD\\") || pnp.Contains("SDHC")) return "SD karta";
   if (type.Equals("IDE", StringComparison.OrdinalIgnoreCase)) return "SATA / IDE";
   if (type.Equals("SCSI", StringComparison.OrdinalIgnoreCase)) return "SCSI / SAS / RAID";
   return type;
  }
  static string PartKind(string type) {
   type = type ?? "";
   // A type needs both "System" and "GPT" to count as EFI. The Reserved and Unknown tests only run
   // after that one fails.
   if (type.IndexOf("System", StringComparison.OrdinalIgnoreCase) >= 0 && type.IndexOf("GPT", StringComparison.OrdinalIgnoreCase) >= 0) return "EFI";
   if (type.IndexOf("Reserved", StringComparison.OrdinalIgnoreCase) >= 0) return "MSR";
   if (type.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) >= 0) return "obnovení / jiný";
   return "bez písmene";
  }
  /// <summary>
  /// Each letters value holds one array per extent in the form [disk index, byte offset, byte
  /// size]. ToDictionary throws if two physical items share a disk index, and Read catches that as
  /// a warning.
  /// </summary>
  public static void Describe(List<DeviceItem> items, Dictionary<string, List<long[]>> letters, string windowsLetter) {
   var physical = items.Where(item => item.Group == 1 && item.Disk >= 0).ToDictionary(item => item.Disk);
   foreach (var pair in letters.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)) {
    // Lettered paths end in the letter key: @"\\.\C:" matches "C:".
    var logical = items.FirstOrDefault(item => item.Group == 2 && item.Path.EndsWith(pair.Key, StringComparison.OrdinalIgnoreCase));
    foreach (var extent in pair.Value) {
     DeviceItem disk;
     if (!physical.TryGetValue((int)extent[0], out disk)) continue;
     disk.Letters = string.IsNullOrEmpty(disk.Letters) ? pair.Key : disk.Letters + " " + pair.Key;
     if (string.Equals(pair.Key, windowsLetter, StringComparison.OrdinalIgnoreCase)) disk.HasWindows = true;
     // A partition already listed by WMI at the same offset only gets the letter as its label.
     // Otherwise the extent is added as a new part.
     var part = disk.Parts.FirstOrDefault(candidate => candidate.Offset == extent[1]);
     if (part == null) disk.Parts.Add(new PartInfo { Offset = extent[1], Size = extent[2], Label = pair.Key });
     else part.Label = pair.Key;
     // A drive spanning several disks takes its disk, offset, model and bus only from the first
     // matching extent, because afterwards Disk is no longer negative.
     if (logical != null && logical.Disk < 0) { logical.Disk = disk.Disk; logical.Offset = extent[1]; logical.Model = disk.Model; logical.Bus = disk.Bus; logical.HasWindows = string.Equals(pair.Key, windowsLetter, StringComparison.OrdinalIgnoreCase); }
    }
   }
   foreach (var disk in physical.Values) {
    // Parts with zero size or a negative offset are dropped here, after all letters are merged,
    // and the rest is sorted by position on the disk.
    disk.Parts = disk.Parts.Where(part => part.Size > 0 && part.Offset >= 0).OrderBy(part => part.Offset).ToList();
    var parts = new List<string>();
    if (!string.IsNullOrWhiteSpace(disk.Model)) parts.Add(disk.Model.Trim());
    if (!string.IsNullOrEmpty(disk.Bus)) parts.Add(disk.Bus);
    parts.Add(string.IsNullOrEmpty(disk.Letters) ? "bez písmen jednotek" : disk.Letters);
    if (disk.HasWindows) parts.Add("disk s Windows");
    // Joined text looks like "model · NVMe · C: D: · disk s Windows"; empty model and bus are left
    // out.
    disk.Info = string.Join(" · ", parts);
   }
   foreach (var logical in items.Where(item => item.Group == 2 && item.Disk >= 0)) {
    DeviceItem disk;
    // The lettered item gets the same list object as its disk, not a copy.
    if (physical.TryGetValue(logical.Disk, out disk)) logical.Parts = disk.Parts;
   }
  }
  public static List<DeviceItem> Read() {
   if (Provider != null) return Provider();
   Warning = "";
   var result = new List<DeviceItem>();
   // Only Windows gets the WMI queries and raw probing. Elsewhere only DriveInfo contributes.
   if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
    try {
     using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,Label,Capacity,FileSystem,DriveLetter FROM Win32_Volume"))
     using (var collection = Get(searcher)) foreach (ManagementObject volume in collection) using (volume) {
      // Volumes that have a letter are skipped here because the DriveInfo loop adds them as group
      // 2.
      if (volume["DriveLetter"] != null) continue;
      var path = Convert.ToString(volume["DeviceID"]).TrimEnd('\\');
      if (!Source.ValidRaw(path)) continue;
      result.Add(new DeviceItem { Group = 0, Path = path, Title = string.IsNullOrWhiteSpace(Convert.ToString(volume["Label"])) ? ("Svazek bez písmene") : System.Convert.ToString(volume["Label"]), Size = Convert.ToInt64(volume["Capacity"] ?? 0L), Info = Convert.ToString(volume["FileSystem"]) + " · bez přiřazeného písmene" });
     }
    } catch (Exception exception) { Warn("svazky bez písmene: " + exception.Message); }
    try {
     using (var searcher = new ManagementObjectSearcher("SELECT Index,Model,Size,InterfaceType,PNPDeviceID FROM Win32_DiskDrive"))
     using (var collection = Get(searcher)) foreach (ManagementObject disk in collection) using (disk) {
      var index = Convert.ToInt32(disk["Index"]);
      result.Add(new DeviceItem { Group = 1, Path = @"\\.\PhysicalDrive" + index, Title = "Fyzický disk " + index, Info = Convert.ToString(disk["Model"]), Model=Convert.ToString(disk["Model"]), Bus=BusName(Convert.ToString(disk["InterfaceType"]), Convert.ToString(disk["PNPDeviceID"])), Disk = index, Size = Convert.ToInt64(disk["Size"] ?? 0L) });
     }
    } catch (Exception exception) { Warn("fyzické disky: " + exception.Message); }
    // If WMI returned no physical disks, indices 0 to 31 are probed directly, and only those
    // reporting a positive length are kept.
    if (!result.Any(item => item.Group == 1)) for (int index = 0; index < 32; index++) { var size = Source.ProbeLength(@"\\.\PhysicalDrive" + index); if (size > 0) result.Add(new DeviceItem { Group = 1, Path = @"\\.\PhysicalDrive" + index, Title = "Fyzický disk " + index, Info = "", Model="", Disk=index, Size = size }); }
   }
   foreach (var drive in DriveInfo.GetDrives()) {
    try {
     // Only fixed and removable drives whose name starts with a letter and a colon are listed,
     // such as "D:\".
     if ((drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) || drive.Name.Length < 2 || drive.Name[1] != ':') continue;
     var path = @"\\.\" + drive.Name.Substring(0, 2);
     var kind = drive.DriveType == DriveType.Removable ? "USB / SD  " : "Jednotka  ";
     string info = null; long size = 0;
     if (drive.IsReady) {
      // Free space is shown in GiB: 1073741824 is 2^30.
      try { info = drive.DriveFormat + " · volné " + (drive.AvailableFreeSpace / 1073741824.0).ToString("0.0") + " GB"; size = drive.TotalSize; }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
     }
     // A drive whose file system cannot be read is still listed on Windows if a raw probe gives it
     // a positive length.
     if (info == null) {
      if (Environment.OSVersion.Platform != PlatformID.Win32NT) continue;
      size = Source.ProbeLength(path);
      if (size <= 0) continue;
      info = "Nerozpoznaný nebo poškozený systém souborů (RAW)";
     }
     result.Add(new DeviceItem { Group = 2, Path = path, Title = kind + drive.Name, Info = info, Size = size });
    } catch (IOException) { } catch (UnauthorizedAccessException) { }
   }
   // Duplicates by path, compared without case, keep the first item, so the order of the adds
   // above decides which version survives.
   result = result.GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
   if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
    try {
     using (var searcher = new ManagementObjectSearcher("SELECT DiskIndex,StartingOffset,Size,Type FROM Win32_DiskPartition"))
     using (var collection = Get(searcher)) foreach (ManagementObject partition in collection) using (partition) {
      int diskIndex = Convert.ToInt32(partition["DiskIndex"]);
      var disk = result.FirstOrDefault(candidate => candidate.Group == 1 && candidate.Disk == diskIndex);
      // Partitions of disks that are not in the list are ignored.
      if (disk != null) disk.Parts.Add(new PartInfo { Offset = Convert.ToInt64(partition["StartingOffset"] ?? 0L), Size = Convert.ToInt64(partition["Size"] ?? 0L), Kind = PartKind(Convert.ToString(partition["Type"])) });
     }
    } catch (Exception exception) { Warn("oddíly: " + exception.Message); }
    var letters = new Dictionary<string, List<long[]>>(StringComparer.OrdinalIgnoreCase);
    // The key is the last two characters of the path, for example "C:" from @"\\.\C:". A drive
    // whose extents cannot be read is left out of the map.
    foreach (var item in result.Where(candidate => candidate.Group == 2)) { try { letters[item.Path.Substring(item.Path.Length - 2)] = Source.VolumeExtents(item.Path); } catch (Exception) {} }
    // For a system directory under C:\Windows, the root is "C:\", which gives "C:".
    string windowsLetter = null; try { windowsLetter = Path.GetPathRoot(Environment.SystemDirectory).Substring(0,2); } catch (Exception) {}
    try { Describe(result, letters, windowsLetter); } catch (Exception exception) { Warn("popis disků: " + exception.Message); }
   }
   return result;
  }
 }
}
