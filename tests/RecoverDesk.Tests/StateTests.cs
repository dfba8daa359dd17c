/*
 * Exercises saved and loaded scan state and the small rule classes against real temporary files:
 * sessions, disk images with their block maps, preferences, recovery policy parsing, the RAM
 * store, the crash log and the extension filter. Disk builds a 3 MiB image with generated PNGs at
 * chosen offsets. Scan runs a scan with name recovery off, and Content reads a hit's bytes back
 * through Metadata.Read, so a test can compare recovered bytes with the PNG it planted. MapLines
 * reads the ".rdmap" file kept beside an image, and Ranges prints extents as "offset:length" pairs
 * so they can be compared as one string. The only shared state is Preferences.TestLocation,
 * XDG_DATA_HOME and Crash.Quiet, which the tests that change them restore in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace RecoverDesk.Tests {
 /// <summary>Sessions, disk images and their maps, preferences, RAM store, crash log and the small rule classes.</summary>
 public class StateTests {
  const int MiB = 1 << 20;

  /// <summary>
  /// The red channel is seed * 70 % 256, so seeds 1 and 2 give 70 and 140. The two images therefore
  /// differ byte for byte, and an assertion can tell which planted PNG a hit returned.
  /// </summary>
  static byte[] Png(int seed) {
   using (var bitmap = new Bitmap(24, 16)) {
    for (int x = 0; x < 24; x++) for (int y = 0; y < 16; y++) bitmap.SetPixel(x, y, Color.FromArgb(seed * 70 % 256, x * 10, y * 15));
    using (var stream = new MemoryStream()) { bitmap.Save(stream, ImageFormat.Png); return stream.ToArray(); }
   }
  }
  /// <summary>A 3 MiB image of seeded noise (or zeros) with a PNG at each given offset.</summary>
  static string Disk(string dir, string name, int noise, params long[] pngs) {
   // Every image is exactly 3 MiB, so offsets such as 0x200000 (2 MiB) stay inside it, and each
   // map test can use 3 * MiB as the image length.
   var data = new byte[3 * MiB];
   // A noise seed of 0 leaves the buffer all zeros. Any other seed gives repeatable random bytes,
   // so two runs build the same image.
   if (noise != 0) new Random(noise).NextBytes(data);
   // The PNG at the i-th offset gets seed i + 1, so the first offset always holds Png(1). CopyTo
   // throws if a PNG would run past the 3 MiB end.
   for (int i = 0; i < pngs.Length; i++) Png(i + 1).CopyTo(data, pngs[i]);
   string path = Path.Combine(dir, name); File.WriteAllBytes(path, data); return path;
  }
  static List<Hit> Scan(Source source, long start = 0, IEnumerable<Hit> existing = null) {
   var hits = new List<Hit>();
   // Found hits arrive one at a time through hits.Add, and both progress callbacks are ignored.
   // existing and start let a resumed scan start at a saved position and skip hits it already
   // holds.
   RecoveryScanner.Run(source, 1, new RecoveryPolicy { Names = false }, CancellationToken.None, hits.Add, (a, b, c) => { }, (a, b, c) => { }, existing ?? new Hit[0], start);
   return hits;
  }
  /// <summary>
  /// Fails unless Metadata.Read fills the whole buffer, so a short read shows up as a test failure
  /// rather than as trailing zeros.
  /// </summary>
  static byte[] Content(Source source, Hit hit) { var b = new byte[hit.Length]; Assert.Equal(b.Length, Metadata.Read(source, hit, 0, b, 0, b.Length)); return b; }
  /// <summary>
  /// FileShare.ReadWrite lets the map be read while the imager still has it open. Splitting on both
  /// '\n' and '\r' with empty entries removed accepts either line ending.
  /// </summary>
  static string[] MapLines(string image) { using (var s = new FileStream(image + ".rdmap", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (var r = new StreamReader(s)) return r.ReadToEnd().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries); }
  static string Ranges(IEnumerable<Extent> ranges) { return string.Join(",", ranges.Select(r => r.Offset + ":" + r.Length)); }

  [Fact]
  public void Session_SavedStoppedScan_LoadsOpensMovedImageAndResumes() {
   // The PNGs sit at 64 KiB and 2 MiB on a zero background. A session saved at position 1 MiB
   // therefore has the first PNG behind it and the second still ahead.
   string dir = Fixtures.TempDir(), img = Disk(dir, "disk.img", 0, 0x10000, 0x200000), rds = Path.Combine(dir, "a.rds");
   List<Hit> first;
   var policy = new RecoveryPolicy { VerifyCopies = false, Names = false, ImageFirst = true, RamMB = 256, MaxHits = 20000 };
   var filter = new ExtensionFilter { All = false, Extensions = ExtensionFilter.Parse("png dwg") };
   using (var source = new Source(img, false)) {
    // Only the first hit is kept, so the saved session holds one hit and the resumed scan must
    // find just the second.
    first = Scan(source).Take(1).ToList();
    first[0].Name = "a.png"; first[0].ModifiedUtc = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
    Session.Save(source, rds, MiB, new HashSet<string> { "png", "jpg" }, first, 2, filter, policy);
    // Saving over an existing session file must throw, and so must saving onto the image itself.
    Assert.Throws<IOException>(() => Session.Save(source, rds, 0, new HashSet<string> { "png" }, first));
    Assert.Throws<IOException>(() => Session.Save(source, img, 0, new HashSet<string> { "png" }, first));
   }
   var s = Session.Load(rds);
   // Types and extensions are sorted before joining, so set order cannot affect the comparison.
   Assert.Equal(new object[] { MiB, 2, "jpg,png", false, "dwg,png" }, new object[] { (int)s.Position, s.Mode, string.Join(",", s.Types.OrderBy(t => t)), s.Filter.All, string.Join(",", s.Filter.Extensions.OrderBy(t => t)) });
   // Merge was never set in the policy, yet it loads as true; the default survives the round trip.
   Assert.Equal(new object[] { false, false, true, true, 256, 20000 }, new object[] { s.Policy.VerifyCopies, s.Policy.Names, s.Policy.Merge, s.Policy.ImageFirst, s.Policy.RamMB, s.Policy.MaxHits });
   var h = Assert.Single(s.Hits);
   Assert.Equal(new object[] { 0x10000L, first[0].Length, "png", first[0].Status, "a.png", first[0].ModifiedUtc }, new object[] { h.Offset, h.Length, h.Type, h.Status, h.Name, h.ModifiedUtc });
   string moved = Path.Combine(dir, "moved.img"); File.Move(img, moved);
   // Open uses the stored path, which no longer exists after the move.
   Assert.Throws<FileNotFoundException>(() => s.Open());
   // The copy differs from the moved image by one byte at offset 5. OpenAt with the check enabled
   // must refuse it, which shows the stored fingerprint catches a single changed byte.
   string other = Path.Combine(dir, "other.img"); File.Copy(moved, other); Fixtures.Put(other, 5, new byte[] { 1 });
   Assert.Throws<IOException>(() => s.OpenAt(other, true));
   // Opening at the moved path succeeds, updates PathName and gives the source a Witness equal to
   // the image's sampled fingerprint.
   using (var source = s.OpenAt(moved, true)) {
    Assert.Equal(moved, s.PathName);
    Assert.Equal(MemoryTools.SampledFingerprint(source), source.Witness);
    Assert.Equal(Png(1), Content(source, h));
    // The resume starts at the saved 1 MiB with the saved hit as existing, so it must report only
    // the PNG at 2 MiB.
    var resumed = Scan(source, s.Position, s.Hits);
    Assert.Equal(new[] { 0x200000L }, resumed.Select(x => x.Offset));
    Assert.Equal(Png(2), Content(source, resumed[0]));
   }
   // Only the file's write time changes, yet Open now throws; the session also checks the image's
   // timestamp.
   File.SetLastWriteTimeUtc(moved, DateTime.UtcNow.AddDays(-3));
   Assert.Throws<IOException>(() => s.Open());
  }

  const string Root = "version=\"5\" mode=\"1\" types=\"png\" position=\"0\"";
  const string Hit1 = "<hit offset=\"0\" length=\"10\" type=\"png\"/>";
  /// <summary>
  /// Every case uses a source length of 1000 and either loads one hit or fails with the given
  /// message. Version 1 without a mode loads, version 6 and mode 3 are refused, and mode 0 with no
  /// types loads. A hit at 991 with length 10 ends at 1001 and is refused, as is a type with a dot.
  /// A hit at 5000 is accepted when ranges carry its data, even one zero range at 9000. Ranges of 9
  /// bytes for a 10-byte hit are incomplete, and a range or guard starting at 995 or 998 runs past
  /// the end. The same inline payload loads for length 3 and is refused for length 4.
  /// </summary>
  [Theory]
  [InlineData(Root, Hit1, null)]
  [InlineData("version=\"1\" types=\"png\" position=\"0\"", Hit1, null)]
  [InlineData("version=\"6\" mode=\"1\" types=\"png\" position=\"0\"", Hit1, "Neplatná relace.")]
  [InlineData("version=\"5\" mode=\"3\" types=\"png\" position=\"0\"", Hit1, "Neplatné parametry relace.")]
  [InlineData("version=\"5\" mode=\"0\" types=\"\" position=\"0\"", Hit1, null)]
  [InlineData(Root, "<hit offset=\"991\" length=\"10\" type=\"png\"/>", "Neplatný rozsah.")]
  [InlineData(Root, "<hit offset=\"0\" length=\"10\" type=\"p.ng\"/>", "Neplatný nález v relaci.")]
  [InlineData(Root, "<hit offset=\"5000\" length=\"10\" type=\"png\"><range offset=\"0\" length=\"4\" zero=\"False\"/><range offset=\"9000\" length=\"8\" zero=\"True\"/></hit>", null)]
  [InlineData(Root, "<hit offset=\"0\" length=\"10\" type=\"png\"><range offset=\"0\" length=\"9\" zero=\"False\"/></hit>", "Neúplná mapa souboru.")]
  [InlineData(Root, "<hit offset=\"0\" length=\"10\" type=\"png\"><range offset=\"995\" length=\"10\" zero=\"False\"/></hit>", "Neplatná mapa souboru.")]
  [InlineData(Root, "<hit offset=\"5000\" length=\"3\" type=\"png\"><inline>AQID</inline></hit>", null)]
  [InlineData(Root, "<hit offset=\"0\" length=\"4\" type=\"png\"><inline>AQID</inline></hit>", "Neplatná rezidentní data.")]
  [InlineData(Root, "<hit offset=\"0\" length=\"10\" type=\"png\"><guard offset=\"998\" mask=\"1\" bytes=\"4\"/></hit>", "Neplatná kontrola alokace.")]
  public void Session_Load_Checks(string root, string hits, string error) {
   string path = Path.Combine(Fixtures.TempDir(), "s.rds");
   // The root element is fixed apart from the attributes under test: source length 1000, stamp 0,
   // and the filter set to all.
   File.WriteAllText(path, "<RecoverDeskSession " + root + " source=\"x.img\" raw=\"False\" length=\"1000\" stamp=\"0\" filterAll=\"True\" extensions=\"\">" + hits + "</RecoverDeskSession>");
   if (error == null) Assert.Single(Session.Load(path).Hits);
   else Assert.Equal(error, Assert.Throws<IOException>(() => Session.Load(path)).Message);
  }

  [Fact]
  public void Session_Load_RefusesOver500000Hits() {
   string path = Path.Combine(Fixtures.TempDir(), "s.rds");
   var text = new StringBuilder("<RecoverDeskSession " + Root + " source=\"x.img\" raw=\"False\" length=\"1000\" stamp=\"0\" filterAll=\"True\" extensions=\"\">");
   // Exactly 500000 hits must load; the file is then rewritten with one more hit, which must be
   // refused with its own message.
   for (int i = 0; i < 500000; i++) text.Append(Hit1);
   File.WriteAllText(path, text + "</RecoverDeskSession>");
   Assert.Equal(500000, Session.Load(path).Hits.Count);
   File.WriteAllText(path, text + Hit1 + "</RecoverDeskSession>");
   Assert.Equal("Příliš mnoho nálezů.", Assert.Throws<IOException>(() => Session.Load(path)).Message);
   // The file with half a million hits is large, so it is removed rather than left in the temp
   // directory.
   File.Delete(path);
  }

  [Fact]
  public void DiskImage_CancelledRunResumes_AlsoAfterSourceReopenedFromSession() {
   // Seeded noise makes every byte non-zero in general, so the final byte-for-byte compare proves
   // the copy really read the whole source.
   string dir = Fixtures.TempDir(), img = Disk(dir, "disk.img", 7), target = Path.Combine(dir, "out"), rds = Path.Combine(dir, "s.rds");
   Directory.CreateDirectory(target);
   string image;
   using (var source = new Source(img, false)) {
    source.Witness = MemoryTools.SampledFingerprint(source);
    var cancel = new CancellationTokenSource();
    // Cancels once progress reaches 1 MiB. The map written so far must hold the header, the base64
    // of the ImageSource identity and the size, and exactly one block, the one at 0.
    Assert.ThrowsAny<OperationCanceledException>(() => ImageWorkflow.Create(source, target, cancel.Token, (p, t, b) => { if (p >= MiB) cancel.Cancel(); }));
    image = Assert.Single(Directory.GetFiles(target, "*.img"));
    Assert.Equal(new[] { "RecoverDeskMap1", Convert.ToBase64String(Encoding.UTF8.GetBytes(new ImageSource(source).Identity)), (3 * MiB).ToString(), "BLOCK 0" }, MapLines(image));
    // As MainForm.MakeImage: the same source object, the same file chosen again.
    cancel = new CancellationTokenSource();
    // Reuses the same source and the same image file, passing true when a map already exists. This
    // run stops at 2 MiB.
    Assert.ThrowsAny<OperationCanceledException>(() => DiskImager.Run(new ImageSource(source), image, File.Exists(image + ".rdmap"), cancel.Token, (p, t, b) => { if (p >= 2 * MiB) cancel.Cancel(); }));
    Session.Save(source, rds, 0, new HashSet<string> { "png" }, new List<Hit>());
   }
   // A source reopened from the saved session has to be matched to the same partial image, so
   // Create returns that path and completes it instead of starting a new file.
   using (var reopened = Session.Load(rds).Open())
    Assert.Equal(image, ImageWorkflow.Create(reopened, target, CancellationToken.None, (p, t, b) => { }));
   Assert.Equal(File.ReadAllBytes(img), File.ReadAllBytes(image));
   // Each 1 MiB block is recorded once and in order across the three runs, so no block was copied
   // twice or skipped.
   Assert.Equal(new[] { "BLOCK 0", "BLOCK 1048576", "BLOCK 2097152" }, MapLines(image).Skip(3));
   Assert.Empty(ImageMap.Missing(image + ".rdmap", 3 * MiB));
  }

  [Fact]
  public void DiskImage_MapMarksRangeUnread_ReadsThrowScanSkipsImagingMarksBad() {
   // The PNGs sit at 64 KiB and at 1 MiB + 4 KiB. The hand-written map marks only the blocks at 0
   // and 2 MiB as read, so the second PNG falls in the unread middle MiB.
   string dir = Fixtures.TempDir(), img = Disk(dir, "partial.img", 0, 0x10000, MiB + 0x1000), target = Path.Combine(dir, "out");
   File.WriteAllText(img + ".rdmap", "RecoverDeskMap1\nx\n" + 3 * MiB + "\nBLOCK 0\nBLOCK 2097152\n");
   Directory.CreateDirectory(target);
   using (var source = new Source(img, false)) {
    var buffer = new byte[16];
    Assert.Equal(16, source.Read(0x10000, buffer, 0, 16));
    // Any read that touches the unread MiB throws. The direct read from 8 bytes before 2 MiB also
    // throws, because its first half lies in that range.
    Assert.Throws<IOException>(() => source.Read(MiB + 0x1000, buffer, 0, 16));
    Assert.Throws<IOException>(() => source.ReadDirect(2 * MiB - 8, buffer, 0, 16));
    Assert.Equal(new[] { 0x10000L }, Scan(source).Select(h => h.Offset));
    // The diagnostics collapse repeats into one counted line. The count, 2048, equals 1 MiB / 512.
    Assert.Equal("2048× Kandidát: Rozsah obsahuje nepřečtený sektor 0x100000" + Environment.NewLine, source.Diagnostics.Report());
    string image = ImageWorkflow.Create(source, target, CancellationToken.None, (p, t, b) => { });
    // Imaging a source that is itself a partial image carries the gap over: the new map still
    // lacks exactly 1 MiB at 1 MiB.
    Assert.Equal(MiB + ":" + MiB, Ranges(ImageMap.Missing(image + ".rdmap", 3 * MiB)));
    var copy = File.ReadAllBytes(image); var original = File.ReadAllBytes(img);
    // The unread MiB is written as zeros while the read blocks match the original, which keeps
    // every later offset in place.
    Assert.True(copy.Skip(MiB).Take(MiB).All(b => b == 0));
    Assert.Equal(original.Take(MiB), copy.Take(MiB));
    Assert.Equal(original.Skip(2 * MiB), copy.Skip(2 * MiB));
   }
  }

  /// <summary>
  /// Each case gives an image length, map lines joined by '|' and the expected missing extents, or
  /// null for a map that must be refused. BLOCK n covers 1 MiB clipped to the length, so two blocks
  /// cover 1.5 MiB. SECTOR without a length covers 512 bytes. In the third case the missing parts
  /// are BAD 1024:512 plus the tail from 2560 to 4096. A later good line clears an earlier BAD, and
  /// a later BAD reopens part of a block. Unknown words, out-of-range offsets and non-numbers are
  /// ignored, while SECTOR 0 0 throws.
  /// </summary>
  [Theory]
  [InlineData(3145728, "BLOCK 0|BLOCK 2097152", "1048576:1048576")]
  [InlineData(1572864, "BLOCK 1048576|BLOCK 0", "")]
  [InlineData(4096, "SECTOR 0 512|SECTOR 512|BAD 1024 512|SECTOR 1536 1024", "1024:512,2560:1536")]
  [InlineData(4096, "BAD 512 512|BLOCK 0", "")]
  [InlineData(4096, "BLOCK 0|BAD 512 100|BAD 512 1024", "512:1024")]
  [InlineData(1024, "BAD 0 512|SECTOR 0 512|SECTOR 512", "")]
  [InlineData(4096, "FOO 0|BLOCK 4096|BLOCK -1|BLOCK x", "0:4096")]
  [InlineData(4096, "SECTOR 0 0", null)]
  public void ImageMap_Missing_Rules(long length, string lines, string expected) {
   string path = Path.Combine(Fixtures.TempDir(), "m.rdmap");
   // Header lines are the format tag, an identity ("id" here) and the image length.
   File.WriteAllText(path, "RecoverDeskMap1\nid\n" + length + "\n" + lines.Replace('|', '\n') + "\n");
   if (expected != null) Assert.Equal(expected, Ranges(ImageMap.Missing(path, length)));
   else Assert.Throws<IOException>(() => ImageMap.Missing(path, length));
  }

  [Fact]
  public void ImageMap_Missing_RejectsWrongHeaderOrSize() {
   string path = Path.Combine(Fixtures.TempDir(), "m.rdmap");
   File.WriteAllText(path, "RecoverDeskMap1\nid\n4096\nBLOCK 0\n");
   // A map written for 4096 bytes is refused when asked about 8192.
   Assert.Equal("Mapa má jinou velikost obrazu.", Assert.Throws<IOException>(() => ImageMap.Missing(path, 8192)).Message);
   // A Source over an image whose map does not fit refuses to open.
   string img = path.Replace(".rdmap", ""); File.WriteAllBytes(img, new byte[8192]);
   // Opening an image whose beside-map has the wrong size fails in the Source constructor.
   Assert.Throws<IOException>(() => new Source(img, false));
   // An unknown format tag on the first line is refused even when the size matches.
   File.WriteAllText(path, "RecoverDeskMap2\nid\n4096\nBLOCK 0\n");
   Assert.Throws<IOException>(() => ImageMap.Missing(path, 4096));
  }

  [Fact]
  public void Preferences_SaveLoadRoundTripAndClamps() {
   string dir = Fixtures.TempDir();
   try {
    // Points preferences at a subdirectory that does not exist yet, so the first Load gives
    // defaults and Save must create the folder.
    Preferences.TestLocation = Path.Combine(dir, "sub", "preferences.xml");
    Assert.Equal(new object[] { 1, 1380, 900, "", true }, Fields(Preferences.Load()));
    var saved = new Preferences { Destination = "/tmp/cíl", Mode = 0, Width = 1500, Height = 1000,
     Policy = new RecoveryPolicy { VerifyCopies = false, Names = false, Merge = false, FreeOnly = true, ImageFirst = true, RamMB = 512, MaxHits = 250000 },
     Filter = new ExtensionFilter { All = false, Extensions = ExtensionFilter.Parse("dwg tar.gz") } };
    // The second Save overwrites the first, so only Mode 2 shows on load.
    saved.Save(); saved.Mode = 2; saved.Save();
    var loaded = Preferences.Load();
    Assert.Equal(new object[] { 2, 1500, 1000, "/tmp/cíl", false }, Fields(loaded));
    Assert.Equal("dwg,tar.gz", string.Join(",", loaded.Filter.Extensions.OrderBy(e => e)));
    Assert.Equal(new object[] { false, false, false, true, true, 512, 250000 }, new object[] { loaded.Policy.VerifyCopies, loaded.Policy.Names, loaded.Policy.Merge, loaded.Policy.FreeOnly, loaded.Policy.ImageFirst, loaded.Policy.RamMB, loaded.Policy.MaxHits });
    // Out-of-range values are clamped: mode 7 to 2, width 100 to 980 and height 9999 to 1600.
    File.WriteAllText(Preferences.TestLocation, "<preferences mode=\"7\" width=\"100\" height=\"9999\" all=\"false\" extensions=\"txt\"/>");
    Assert.Equal(new object[] { 2, 980, 1600, "", true }, Fields(Preferences.Load()));
    // This file loads as full defaults, including width 1380 and mode 1, although it names mode 0
    // and width 1000.
    File.WriteAllText(Preferences.TestLocation, "<preferences mode=\"0\" width=\"1000\" all=\"False\" extensions=\"c#\"/>");
    Assert.Equal(new object[] { 1, 1380, 900, "", true }, Fields(Preferences.Load()));
   } finally { Preferences.TestLocation = null; }
  }
  static object[] Fields(Preferences p) { return new object[] { p.Mode, p.Width, p.Height, p.Destination, p.Filter.All }; }

  /// <summary>
  /// An empty element gives the defaults 128 MB, 100000 hits, names on and free-only off. 4096 and
  /// 5 are clamped to 2048 and 10000, and 1 and 900000 to 16 and 500000. "False" and "True" are
  /// read, while "no" and "yes" leave the defaults. The last three fields keep their defaults in
  /// every case.
  /// </summary>
  [Theory]
  [InlineData("", 128, 100000, true, false)]
  [InlineData("ramMB=\"4096\" maxHits=\"5\" names=\"False\" freeOnly=\"True\"", 2048, 10000, false, true)]
  [InlineData("ramMB=\"1\" maxHits=\"900000\" names=\"no\" freeOnly=\"yes\"", 16, 500000, true, false)]
  public void RecoveryPolicy_Read_ClampsAndDefaults(string attributes, int ram, int max, bool names, bool freeOnly) {
   var doc = new XmlDocument(); doc.LoadXml("<p " + attributes + "/>");
   var p = RecoveryPolicy.Read(doc.DocumentElement);
   Assert.Equal(new object[] { ram, max, names, freeOnly, true, true, false }, new object[] { p.RamMB, p.MaxHits, p.Names, p.FreeOnly, p.VerifyCopies, p.Merge, p.ImageFirst });
  }

  [Fact]
  public void RamStore_KeepsHitsWithinBudgetAndServesThemWithoutSource() {
   string dir = Fixtures.TempDir(), img = Disk(dir, "disk.img", 0, 0x10000, 0x200000);
   var store = new RamStore();
   var source = new Source(img, false);
   var hits = Scan(source);
   long total = hits.Sum(h => h.Length);
   // The budget is exactly the two hits' total length. The repeated Keep of the first hit must not
   // be counted twice, so Used stays at total and Count at 2.
   foreach (var h in hits) store.Keep(source, h, total, CancellationToken.None);
   store.Keep(source, hits[0], total, CancellationToken.None);
   Assert.Equal(new object[] { total, 2 }, new object[] { store.Used, store.Count });
   var extra = new Hit { Offset = 0x20000, Length = 1, Type = "png" };
   // One more byte over the full budget is refused with the RAM budget message.
   Assert.Equal("Soubor se nevejde do rozpočtu RAM.", Assert.Throws<IOException>(() => store.Keep(source, extra, total, CancellationToken.None)).Message);
   var beyond = new Hit { Offset = source.Length - 10, Length = 100, Type = "png" };
   // A hit reaching past the source end fails even with budget to spare. Neither failed hit gets
   // CachedBytes.
   Assert.Throws<IOException>(() => store.Keep(source, beyond, total + 1000, CancellationToken.None));
   Assert.Equal(new object[] { total, 2, null, null }, new object[] { store.Used, store.Count, extra.CachedBytes, beyond.CachedBytes });
   // Closing the source and deleting the image proves the kept bytes come from memory.
   source.Dispose(); File.Delete(img);
   Assert.Equal(Png(1), MemoryTools.Load(source, hits[0]));
   Assert.Equal(Png(2), Content(source, hits[1]));
   store.Clear();
   // Clear resets the totals and also drops CachedBytes from the hits themselves.
   Assert.Equal(new object[] { 0L, 0, null }, new object[] { store.Used, store.Count, hits[0].CachedBytes });
  }

  [Fact]
  public void Crash_ErrorsGoToChybyLogAndProgramGoesOn() {
   // The log location follows XDG_DATA_HOME, so pointing it at a temp folder keeps the real log
   // untouched.
   string data = Fixtures.TempDir(), old = Environment.GetEnvironmentVariable("XDG_DATA_HOME"); bool quiet = Crash.Quiet;
   try {
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    string log = Path.Combine(data, "RecoverDesk", "chyby.log");
    Assert.Equal(log, Crash.ErrorLog);
    Assert.Equal(log, Crash.LogError("Obnova", new IOException("první chyba")));
    // Quiet plus Install makes an unhandled UI-thread exception go to the same log without showing
    // anything.
    Crash.Quiet = true; Crash.Install();
    Application.OnThreadException(new InvalidOperationException("druhá chyba"));
    string text = File.ReadAllText(log);
    // The entry starts with a header line holding two version numbers, a UTC timestamp, an
    // optional hex value and the context name. The exception follows on the next line.
    Assert.Matches(@"RecoverDesk 1\.0\.0 · 1\.0\.0 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ( [0-9a-f]+)? · Obnova\r\nSystem\.IO\.IOException: první chyba", text);
    Assert.Contains("System.InvalidOperationException: druhá chyba", text);
    // Replaces the log directory with a plain file of the same name, so the log cannot be written.
    // LogError must then return null rather than throw.
    File.Delete(log); Directory.Delete(Path.GetDirectoryName(log)); File.WriteAllText(Path.GetDirectoryName(log), "");
    Assert.Null(Crash.LogError(null, new Exception("x")));
   } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); Crash.Quiet = quiet; }
  }

  /// <summary>
  /// Entries may be split by ';', ',', tabs or line breaks, and may start with "*." or ".". They
  /// come out lowercase with duplicates merged, so "TXT" twice gives one "txt". A multi-part name
  /// such as "tar.gz" is kept, an empty input gives an empty set, and "a..b" is refused.
  /// </summary>
  [Theory]
  [InlineData("*.TXT; .dwg,tar.gz\tjpeg\r\nTXT", "dwg,jpeg,tar.gz,txt")]
  [InlineData("", "")]
  [InlineData("a..b", null)]
  public void ExtensionFilter_Parse_AcceptsAndRejects(string input, string expected) {
   if (expected != null) Assert.Equal(expected, string.Join(",", ExtensionFilter.Parse(input).OrderBy(e => e)));
   else Assert.Throws<FormatException>(() => ExtensionFilter.Parse(input));
  }

  [Fact]
  public void ExtensionFilter_LimitAndAccepts() {
   var many = string.Join(";", Enumerable.Range(0, 128).Select(i => "e" + i));
   // 128 distinct names are allowed. "E0" and "e1" repeat existing names case-insensitively, so
   // the count stays 128, while a 129th name is refused.
   Assert.Equal(128, ExtensionFilter.Parse(many + ";E0;e1").Count);
   Assert.Throws<FormatException>(() => ExtensionFilter.Parse(many + ";e128"));
   var filter = new ExtensionFilter { All = false, Extensions = ExtensionFilter.Parse("jpeg txt") };
   // With "jpeg txt", a nameless jpg hit passes and "a.TXT" passes despite type "extra". "a.dat"
   // of type txt fails, because a present name outweighs the type. "foto.jpeg" passes and a
   // nameless png fails. A default filter accepts everything.
   Assert.Equal(new[] { true, true, false, true, false },
    new[] { new Hit { Type = "jpg" }, new Hit { Name = "a.TXT", Type = "extra" }, new Hit { Name = "a.dat", Type = "txt" }, new Hit { Name = "foto.jpeg", Type = "jpg" }, new Hit { Type = "png" } }.Select(filter.Accepts));
   Assert.True(new ExtensionFilter().Accepts(new Hit { Type = "png" }));
  }

 }
}
