/*
 * Builds small but structurally complete samples of many file formats in memory, lays them out in
 * a temporary disk image, and checks what RecoveryScanner.Run and Engine.Restore make of them.
 * Every builder goes through Bytes, so integers are little-endian unless wrapped in Be. Disk
 * records where each sample starts, so expected offsets come from Disk.At instead of being written
 * out. Mode 1 must report each sample with its exact type, offset and length and nothing else,
 * while mode 2 also carves inside containers and reports a checked status. Broken supplies one
 * damaged variant per format, and the restore tests check naming, read-back verification and
 * partial hits on the same layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace RecoverDesk.Tests {
 public class CarvingTests {
  // Little-endian parts: string = ASCII, int/short/long/byte as such, byte[] raw.
  static byte[] Bytes(params object[] parts) {
   var m = new MemoryStream();
   foreach (var p in parts) {
    // Unsuffixed numeric literals box as int, so they always take four bytes; (short), (byte) or
    // an L suffix picks two, one or eight. Any other part must be a byte[] or the cast throws. For
    // example, Bytes("PK", (short)20) yields 50 4B 14 00.
    byte[] b = p is string s ? Encoding.ASCII.GetBytes(s) : p is int i ? BitConverter.GetBytes(i) : p is short h ? BitConverter.GetBytes(h)
     : p is long l ? BitConverter.GetBytes(l) : p is byte y ? new[] { y } : (byte[])p;
    m.Write(b, 0, b.Length);
   }
   return m.ToArray();
  }
  /// <summary>
  /// Big-endian counterpart of an int part, used for MP4 box sizes: Be(20) gives 00 00 00 14.
  /// </summary>
  static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
  /// <summary>
  /// Overwrites b in place from offset at and returns the same array, so calls can be chained or
  /// passed straight to Bytes; parts running past the end of b throw.
  /// </summary>
  static byte[] Set(byte[] b, int at, params object[] parts) { var d = Bytes(parts); Buffer.BlockCopy(d, 0, b, at, d.Length); return b; }
  /// <summary>
  /// + binds tighter than |, so each byte is (i * 7 + seed) | 1, which is odd and therefore never
  /// zero. With seed 1 the bytes start 1, 9, 15, 23.
  /// </summary>
  static byte[] Fill(int n, byte seed = 1) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + seed | 1)).ToArray();
  /// <summary>
  /// Cast to int so that Bytes writes four bytes; Rar4Block keeps only the low 16 bits.
  /// </summary>
  static int Crc(byte[] b) => (int)CompressedFormats.Checksum(b);
  /// <summary>
  /// First offset of what in b, or -1; the damage offsets in Broken are computed from it.
  /// </summary>
  static int Find(byte[] b, byte[] what) { for (int i = 0; i + what.Length <= b.Length; i++) if (b.Skip(i).Take(what.Length).SequenceEqual(what)) return i; return -1; }

  /// <summary>
  /// The gradient keeps every channel within 0..255, and the 24 × 16 size reappears in the
  /// detailed-scan status.
  /// </summary>
  static byte[] Picture(ImageFormat format) {
   using (var bitmap = new Bitmap(24, 16)) {
    for (int x = 0; x < 24; x++) for (int y = 0; y < 16; y++) bitmap.SetPixel(x, y, Color.FromArgb(x * 10, y * 15, x * y % 256));
    using (var stream = new MemoryStream()) { bitmap.Save(stream, format); return stream.ToArray(); }
   }
  }
  /// <summary>
  /// leaveOpen is true and ToArray runs only after the archive is disposed, because the central
  /// directory and end record are written on dispose.
  /// </summary>
  static byte[] Zip(params (string Name, byte[] Data)[] entries) {
   using (var stream = new MemoryStream()) {
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
     foreach (var e in entries) using (var s = zip.CreateEntry(e.Name).Open()) s.Write(e.Data, 0, e.Data.Length);
    return stream.ToArray();
   }
  }
  /// <summary>
  /// Writes local headers with their uncompressed data, then the central directory, then an end
  /// record giving entry counts, central size and central offset (the total local length).
  /// </summary>
  static byte[] Stored(params (string Name, byte[] Data)[] entries) {
   var local = new MemoryStream(); var central = new MemoryStream();
   foreach (var (name, data) in entries) {
    // local.Length is read before this entry's local header is written below, so the central
    // record holds that header's own offset. Each plain 0 fills two adjacent 16-bit zero fields.
    byte[] n = Encoding.UTF8.GetBytes(name), c = Bytes(0x02014b50, (short)20, (short)20, 0, 0, Crc(data), data.Length, data.Length, (short)n.Length, 0, 0, 0, (int)local.Length, n),
     l = Bytes(0x04034b50, (short)20, 0, 0, Crc(data), data.Length, data.Length, (short)n.Length, (short)0, n, data);
    central.Write(c, 0, c.Length); local.Write(l, 0, l.Length);
   }
   return Bytes(local.ToArray(), central.ToArray(), 0x06054b50, 0, (short)entries.Length, (short)entries.Length, (int)central.Length, (int)local.Length, (short)0);
  }
  /// <summary>
  /// Sets the end record's comment length to 4, so the caller must append exactly four bytes; the
  /// deep-scan test appends "note" and expects them in the carved length.
  /// </summary>
  static byte[] Commented(byte[] zip) { zip[zip.Length - 2] = 4; return zip; }
  /// <summary>
  /// A 40-byte stored entry whose central record has an all-ones local offset and a 12-byte ZIP64
  /// extra field (id 1, declared size extra, offset 0). The ZIP64 end record, a locator naming
  /// disks disks, and a classic end record with all-ones counts and sizes follow it. Broken uses
  /// extra 4 and disks 2.
  /// </summary>
  static byte[] Zip64(short extra = 8, int disks = 1) {
   byte[] data = Fill(40), name = Encoding.ASCII.GetBytes("big.bin");
   var local = Bytes(0x04034b50, (short)45, (short)0, (short)0, 0, Crc(data), data.Length, data.Length, (short)name.Length, (short)0, name, data);
   var central = Bytes(0x02014b50, (short)45, (short)45, (short)0, (short)0, 0, Crc(data), data.Length, data.Length, (short)name.Length, (short)12, (short)0, (short)0, (short)0, 0, -1, name, (short)1, extra, 0L);
   // Offset of the ZIP64 end record, which the locator must point at.
   long record = local.Length + central.Length;
   return Bytes(local, central, 0x06064b50, 44L, (short)45, (short)45, 0, 0, 1L, 1L, (long)central.Length, (long)local.Length,
    0x07064b50, 0, record, disks, 0x06054b50, (short)0, (short)0, (short)-1, (short)-1, -1, -1, (short)0);
  }
  /// <summary>
  /// Each offset is text.Length just before the object is appended, so every 20-byte xref line
  /// points at its object. shift changes only the startxref value. The output ends right after
  /// %%EOF with no newline.
  /// </summary>
  static byte[] Pdf(int shift = 0) {
   var text = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
   foreach (var o in new[] { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>", "<</Type/Page/Parent 2 0 R/MediaBox[0 0 72 72]>>" }) { offsets.Add(text.Length); text.Append(offsets.Count + " 0 obj" + o + "endobj\n"); }
   int xref = text.Length;
   text.Append("xref\n0 4\n0000000000 65535 f \n");
   foreach (int o in offsets) text.Append(o.ToString("D10") + " 00000 n \n");
   return Encoding.ASCII.GetBytes(text + "trailer<</Size 4/Root 1 0 R>>\nstartxref\n" + (xref + shift) + "\n%%EOF");
  }
  /// <summary>
  /// The RIFF size of 136 covers "WAVE" (4), the fmt chunk (8 + 16) and the data chunk (8 + 100),
  /// making a 144-byte sample; extra inflates only the declared size.
  /// </summary>
  static byte[] Wav(int extra = 0) => Bytes("RIFF", 36 + 100 + extra, "WAVE", "fmt ", 16, (short)1, (short)1, 8000, 8000, (short)1, (short)8, "data", 100, Fill(100));
  static byte[] Tar() {
   byte[] data = Fill(700), h = new byte[512];
   // Mode, uid, gid, size (700 is octal 1274, padded to eleven digits) and mtime; then eight
   // spaces fill the checksum field, followed by typeflag '0'.
   Set(h, 0, "notes.txt"); Set(h, 100, "0000644\0", "0000000\0", "0000000\0", Convert.ToString(data.Length, 8).PadLeft(11, '0') + "\0", "00000000000\0", "        0");
   Set(h, 257, "ustar\0", "00");
   // The sum is taken while the checksum field still holds spaces, as tar requires, and is written
   // as six octal digits, NUL and space.
   Set(h, 148, Convert.ToString(h.Sum(b => b), 8).PadLeft(6, '0') + "\0 ");
   // Pads the data to 1024, the next 512 multiple above 700, then adds 1024 zero bytes to end the
   // archive, giving 2560 bytes in all.
   return Bytes(h, data, new byte[1024 - 700 + 1024]);
  }
  static byte[] Gz() {
   // The GZipStream is disposed before ToArray so that its trailer (CRC-32 then size, the last
   // eight bytes) is present; "gz-crc" flips the first CRC byte.
   using (var m = new MemoryStream()) { using (var g = new GZipStream(m, CompressionMode.Compress)) g.Write(Fill(3000), 0, 3000); return m.ToArray(); }
  }
  static byte[] SevenZip() {
   // Start header: next-header offset 11 (the length of "packed data"), size and CRC. Its own CRC
   // sits at offset 8, the byte "7z-crc" flips.
   byte[] header = { 1, 4, 6, 0, 0, 0, 0 }, next = Bytes(11L, (long)header.Length, Crc(header));
   return Bytes(new byte[] { 55, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4 }, Crc(next), next, "packed data", header);
  }
  /// <summary>
  /// The 36-byte header declares 100 bytes, exactly itself plus 64 filler bytes, with minor version
  /// 3 at offset 24 and major version 1 at offset 25.
  /// </summary>
  static byte[] Cab() => Bytes("MSCF", 0, 100, 0, 44, 0, (byte)3, (byte)1, (short)1, (short)1, (short)0, (short)0, (short)0, Fill(64));
  /// <summary>
  /// Each page is 58 bytes: a 27-byte header, one lacing value and 30 data bytes. Flag 2 marks the
  /// first page and 4 the last, so "ogg-no-bos" starts without flag 2.
  /// </summary>
  static byte[] OggPage(byte flags, int seq) => Bytes("OggS", (byte)0, flags, 0L, 1234, seq, 0, (byte)1, (byte)30, Fill(30));
  /// <summary>
  /// Three big-endian boxes totalling 52 bytes: ftyp (20), mdat (16), and a final 16-byte box named
  /// last.
  /// </summary>
  static byte[] Mp4(string major = "isom", string last = "moov") => Bytes(Be(20), "ftyp" + major, Be(0), major, Be(16), "mdat", "media da", Be(16), last, "metadata");
  static byte[] Exe(bool dll) {
   // e_lfanew at 60 is 64, which puts the PE signature at 64 and the optional header at 88.
   // Characteristics 0x2102 add the DLL bit 0x2000 to 0x102.
   var b = Fill(1024); Set(b, 0, "MZ", new byte[58], 64, "PE\0\0", (short)0x14c, (short)1, new byte[12], (short)224, (short)(dll ? 0x2102 : 0x102), (short)0x10b);
   // SizeOfHeaders becomes 512 and the data directories are cleared. The single section entry at
   // 312 (88 + 224) places 512 raw bytes at 512, so the image ends exactly at the sample's 1024
   // bytes.
   Set(b, 88 + 60, 512); Set(b, 88 + 96, new byte[128]); Set(b, 312, ".text\0\0\0", 0, 0, 512, 512);
   return b;
  }
  /// <summary>
  /// Each frame is 417 bytes (a four-byte header plus 413); three frames are carved, but two are
  /// rejected in Broken.
  /// </summary>
  static byte[] Mp3(int frames) => Bytes("ID3", (byte)3, (byte)0, (byte)0, 0, Enumerable.Range(0, frames).Select(i => Bytes(new byte[] { 0xFF, 0xFB, 0x90, 0 }, Fill(413))).SelectMany(f => f).ToArray());
  /// <summary>
  /// Each header is a length byte and a body, preceded by a four-byte CRC over them, so flipping
  /// byte 8 (just past the signature) breaks the first CRC.
  /// </summary>
  static byte[] Rar5Header(params byte[] body) { var h = Bytes((byte)body.Length, body); return Bytes(Crc(h), h); }
  static byte[] Rar5() => Bytes("Rar!\x1A\x07\x01\x00", Rar5Header(1, 0, 0), Rar5Header(5, 0, 0));
  static byte[] Rar4Block(params byte[] rest) => Bytes((short)Crc(rest), rest);
  /// <summary>
  /// The marker is 7 bytes and the archive block 13, so Take(20) keeps both and drops only the
  /// closing 0x7b block.
  /// </summary>
  static byte[] Rar4() => Bytes("Rar!\x1A\x07\x00", Rar4Block(0x73, 0, 0, 13, 0, 0, 0, 0, 0, 0, 0), Rar4Block(0x7b, 0, 0x40, 7, 0));
  static byte[] Ole(short order = -2) {
   // Signature, zero CLSID, versions 0x3E and 3, byte order (-2 unless Broken passes -1), a sector
   // shift of 9 for 512-byte sectors, and a mini shift of 6.
   var b = Fill(2048); Set(b, 0, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, new byte[16], (short)0x3E, (short)3, order, (short)9, (short)6);
   // One FAT sector, a directory starting at sector 1, and a first DIFAT slot pointing at sector
   // 0.
   Set(b, 44, 1, 1); Set(b, 76, 0);
   // Sector 0 (file offset 512) is the FAT: entry 0 marks itself as FAT, entries 1 and 2 end their
   // chains, and the rest are free.
   Set(b, 512, -3, -2, -2); for (int i = 3; i < 128; i++) Set(b, 512 + 4 * i, -1);
   // Sector 1 (offset 1024) is the directory; the name lengths 22 and 26 count UTF-16 bytes
   // including the terminator, and the second entry starts 128 bytes later.
   Set(b, 1024, new byte[512]); Set(b, 1024, Encoding.Unicode.GetBytes("Root Entry")); Set(b, 1024 + 64, (short)22);
   Set(b, 1152, Encoding.Unicode.GetBytes("WordDocument")); Set(b, 1152 + 64, (short)26);
   return b;
  }

  /// <summary>
  /// Each next offset adds the sample length rounded up to 4096, plus one more 4096-byte gap, so a
  /// 100-byte sample at 4096 puts the next one at 12288. A zero page follows the last sample.
  /// </summary>
  sealed class Disk : IDisposable {
   public readonly string Dir = Fixtures.TempDir(), File;
   public readonly List<long> At = new List<long>();
   public Disk(params byte[][] files) {
    File = Path.Combine(Dir, "disk.img"); long p = 4096;
    foreach (var f in files) { At.Add(p); Fixtures.Put(File, p, f); p += (f.Length + 8191) / 4096 * 4096; }
    Fixtures.Put(File, p, new byte[4096]);
   }
   public Source Open() => new Source(File, false);
   /// <summary>
   /// IOException during deletion is ignored.
   /// </summary>
   public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
  }
  /// <summary>
  /// Collects hits through the hit callback, ignores both progress callbacks, and passes existing
  /// as the already-known hits.
  /// </summary>
  static List<Hit> Scan(Source source, int mode, RecoveryPolicy policy = null, IEnumerable<Hit> existing = null) {
   var hits = new List<Hit>();
   RecoveryScanner.Run(source, mode, policy ?? new RecoveryPolicy(), CancellationToken.None, hits.Add, (a, b, c) => { }, (a, b, c) => { }, existing ?? new Hit[0]);
   return hits;
  }

  /// <summary>
  /// Sorted mode 1 hits must match the samples one to one, so reporting the JPEG inside the docx
  /// would fail; the first zip's length includes its comment.
  /// </summary>
  [Fact]
  public void DeepScanCarvesEveryFormatWithTypeOffsetAndLength() {
   var samples = new (string Type, byte[] Data)[] {
    ("png", Picture(ImageFormat.Png)), ("jpg", Picture(ImageFormat.Jpeg)), ("bmp", Picture(ImageFormat.Bmp)), ("gif", Picture(ImageFormat.Gif)), ("tif", Picture(ImageFormat.Tiff)),
    ("zip", Bytes(Commented(Zip(("a.txt", Fill(300)), ("b.txt", Fill(200, 5)))), "note")), ("docx", Stored(("[Content_Types].xml", Fill(50)), ("word/document.xml", Fill(80)), ("word/media/image1.jpeg", Picture(ImageFormat.Jpeg)))),
    ("zip", Zip64()), ("pdf", Pdf()), ("wav", Wav()), ("7z", SevenZip()), ("cab", Cab()), ("ogg", Bytes(OggPage(2, 0), OggPage(0, 1), OggPage(4, 2))),
    ("mp4", Mp4()), ("heic", Mp4("heic", "meta")), ("exe", Exe(false)), ("dll", Exe(true)), ("tar", Tar()), ("rtf", Encoding.ASCII.GetBytes("{\\rtf1\\ansi Hello {\\b bold} \\} x}")),
    ("doc", Ole()), ("mp3", Mp3(3)), ("gz", Gz()), ("rar", Rar5()), ("rar", Rar4()) };
   using (var disk = new Disk(samples.Select(s => s.Data).ToArray()))
   using (var source = disk.Open()) {
    var expected = samples.Select((s, i) => s.Type + "@" + disk.At[i] + "+" + s.Data.Length);
    var hits = Scan(source, 1);
    Assert.Equal(expected, hits.OrderBy(h => h.Offset).Select(h => h.Type + "@" + h.Offset + "+" + h.Length));
    Assert.All(hits, h => Assert.False(h.Partial));
   }
  }
  [Fact]
  public void DetailedScanCarvesInsideHitsAndChecksContent() {
   // The docx stores the photo uncompressed, so its bytes appear inside the docx at Find(docx,
   // photo).
   byte[] photo = Picture(ImageFormat.Jpeg), text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("recover me ", 40)));
   byte[] docx = Stored(("[Content_Types].xml", text), ("word/media/image1.jpeg", photo)), broken = Stored(("a.txt", text));
   // XOR with 0x20 changes one letter 100 bytes into the stored text, keeping the ZIP structure
   // but breaking its CRC.
   broken[Find(broken, text) + 100] ^= 0x20;
   // The mode 2 PDF check renders pages through the native pdfium library.
   Fixtures.LoadNative("libpdfium.so");
   using (var disk = new Disk(docx, broken, Pdf()))
   using (var source = disk.Open()) {
    var hits = Scan(source, 2);
    // Single throws unless exactly one hit has that offset and type.
    string Status(long at, string type) => hits.Single(h => h.Offset == at && h.Type == type).Status;
    Assert.Equal("ZIP: všech 2 položek rozbaleno, CRC souhlasí", Status(disk.At[0], "docx"));
    Assert.StartsWith("Obrázek dekódován: 24 × 16", Status(disk.At[0] + Find(docx, photo), "jpg"));
    Assert.StartsWith("Kontrola neprošla: ZIP: obsah nesouhlasí", Status(disk.At[1], "zip"));
    Assert.Equal("PDF: 1 stránek; vykresleno 1", Status(disk.At[2], "pdf"));
    Assert.DoesNotContain(Scan(source, 1), h => h.Type == "jpg");
   }
  }

  /// <summary>
  /// Each case changes one structural detail of a valid sample; any unlisted name falls through to
  /// the OLE byte-order case.
  /// </summary>
  static byte[] Broken(string name) {
   byte[] b;
   switch (name) {
    // The data starts 4 bytes after the "IDAT" type, so +6 is the third data byte: the CRC fails,
    // but the chunk lengths still chain to IEND.
    case "png-crc": b = Picture(ImageFormat.Png); b[Find(b, Encoding.ASCII.GetBytes("IDAT")) + 6] ^= 1; return b;
    // Drops the 12-byte IEND chunk.
    case "png-no-iend": b = Picture(ImageFormat.Png); return b.Take(b.Length - 12).ToArray();
    case "jpg-no-eoi": b = Picture(ImageFormat.Jpeg); return b.Take(b.Length - 2).ToArray();
    // Byte 3 of the central signature 50 4B 01 02 becomes 9.
    case "zip-central": b = Stored(("a.txt", Fill(300))); b[Find(b, new byte[] { 80, 75, 1, 2 }) + 3] = 9; return b;
    case "zip64-locator": return Zip64(disks: 2);
    case "zip64-extra": return Zip64(extra: 4);
    case "pdf-startxref": return Pdf(shift: 3);
    // The declared file size at offset 2 becomes 4097 bytes larger than the bitmap.
    case "bmp-slack": b = Picture(ImageFormat.Bmp); return Set(b, 2, b.Length + 4097);
    case "gif-no-trailer": b = Picture(ImageFormat.Gif); return b.Take(b.Length - 1).ToArray();
    case "wav-chunks": return Wav(extra: 2);
    // Flipping a bit of the name leaves the stored checksum stale.
    case "tar-checksum": b = Tar(); b[0] ^= 2; return b;
    case "rtf-open": return Encoding.ASCII.GetBytes("{\\rtf1 {\\b x}");
    case "gz-crc": b = Gz(); b[b.Length - 8] ^= 1; return b;
    case "7z-crc": b = SevenZip(); b[8] ^= 1; return b;
    case "cab-version": b = Cab(); b[24] = 4; return b;
    case "ogg-no-bos": return Bytes(OggPage(0, 0), OggPage(4, 1));
    case "mp4-no-moov": return Mp4(last: "junk");
    // Byte 65 is the E of the PE signature.
    case "exe-signature": b = Exe(false); b[65] = (byte)'X'; return b;
    case "mp3-two-frames": return Mp3(2);
    case "rar5-crc": b = Rar5(); b[8] ^= 1; return b;
    case "rar4-no-end": return Rar4().Take(20).ToArray();
    // The first IFD offset at 4 points far past the end of the sample.
    case "tif-ifd": return Set(Picture(ImageFormat.Tiff), 4, 0x7FFFFFF0);
    default: return Ole(order: -1);
   }
  }
  [Theory]
  [InlineData("png-crc")] [InlineData("png-no-iend")] [InlineData("jpg-no-eoi")] [InlineData("zip-central")] [InlineData("zip64-locator")] [InlineData("zip64-extra")]
  [InlineData("pdf-startxref")] [InlineData("bmp-slack")] [InlineData("gif-no-trailer")] [InlineData("wav-chunks")] [InlineData("tar-checksum")] [InlineData("rtf-open")]
  [InlineData("gz-crc")] [InlineData("7z-crc")] [InlineData("cab-version")] [InlineData("ogg-no-bos")] [InlineData("mp4-no-moov")] [InlineData("exe-signature")]
  [InlineData("mp3-two-frames")] [InlineData("rar5-crc")] [InlineData("rar4-no-end")] [InlineData("tif-ifd")] [InlineData("doc-byte-order")]
  public void CarverRejectsDamagedStructure(string damage) {
   byte[] sample = Broken(damage);
   using (var disk = new Disk(sample))
   using (var source = disk.Open()) {
    // Only hits at the sample's own offset are checked.
    var hits = Scan(source, 1).Where(h => h.Offset == disk.At[0]).ToList();
    // Only a PNG whose chunks still chain up to IEND comes back, as a partial hit.
    if (damage == "png-crc") Assert.True(hits.Single().Partial && hits[0].Length == sample.Length && hits[0].Status.StartsWith("ČÁSTEČNÝ PNG"));
    else Assert.Empty(hits);
   }
  }

  [Theory]
  [InlineData(true)] [InlineData(false)]
  public void PdfLengthIncludesOnlyUpdatesChainedByPrev(bool chained) {
   // The digits after "startxref" and its newline give the offset of the original xref table.
   byte[] pdf = Pdf(); string text = Encoding.ASCII.GetString(pdf), xref = text.Substring(text.LastIndexOf("startxref") + 10).Split('\n')[0];
   // The update starts with a newline, so object 4 begins at pdf.Length + 1, and its 30-byte line
   // "4 0 obj<</Producer(x)>>endobj\n" puts the new xref at obj + 30.
   int obj = pdf.Length + 1, table = obj + 30;
   // Unless chained, /Prev names offset 9, where there is no xref table, and the reported length
   // must stop at the original %%EOF.
   string update = "\n4 0 obj<</Producer(x)>>endobj\nxref\n0 1\n0000000000 65535 f \n4 1\n" + obj.ToString("D10") + " 00000 n \ntrailer<</Size 5/Root 1 0 R/Prev " + (chained ? xref : "9") + ">>\nstartxref\n" + table + "\n%%EOF";
   using (var disk = new Disk(Bytes(pdf, update)))
   using (var source = disk.Open())
    Assert.Equal(chained ? pdf.Length + update.Length : pdf.Length, Scan(source, 1).Single(h => h.Type == "pdf").Length);
  }

  /// <summary>
  /// A merged known hit suppresses the new one, with or without a name and differing length;
  /// without Merge, or when the known hit has Inline data, the PNG is reported.
  /// </summary>
  [Theory]
  [InlineData(true, null, false, 0)]
  [InlineData(true, "foto.png", false, 0)]
  [InlineData(false, "foto.png", false, 1)]
  [InlineData(true, "foto.png", true, 1)]
  public void ScanReportsHitsNotAlreadyKnown(bool merge, string name, bool inline, int reported) {
   byte[] png = Picture(ImageFormat.Png);
   using (var disk = new Disk(png))
   using (var source = disk.Open()) {
    var known = new Hit { Offset = disk.At[0], Length = name == null ? png.Length : 999, Type = "png", Name = name, Inline = inline ? new byte[999] : null };
    Assert.Equal(reported, Scan(source, 1, new RecoveryPolicy { Merge = merge }, new[] { known }).Count);
   }
  }

  /// <summary>
  /// Uppercase hex without dashes, the form compared with CopyHash.
  /// </summary>
  static string Hex(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

  [Fact]
  public void RestoreWritesVerifiedCopiesUnderDistinctNames() {
   byte[] png = Picture(ImageFormat.Png), jpg = Picture(ImageFormat.Jpeg);
   using (var disk = new Disk(png, jpg, jpg))
   using (var source = disk.Open()) {
    string target = Path.Combine(disk.Dir, "out"); Directory.CreateDirectory(target);
    var hits = new[] { new Hit { Offset = disk.At[0], Length = png.Length, Type = "png" }, new Hit { Offset = disk.At[1], Length = jpg.Length, Type = "jpg", Name = "DCIM\\foto.jpg" },
     new Hit { Offset = disk.At[2], Length = jpg.Length, Type = "jpg", Name = "foto.jpg" } };
    int cached = CopyVerification.CachedReadBacks;
    var paths = hits.Select(h => Engine.Restore(source, h, target, CancellationToken.None, verifyCopy: true)).ToList();
    // An unnamed hit gets nalezeny_ plus its offset as 16 hex digits (4096 gives
    // 0000000000001000). A named hit keeps only its last path component, and a second foto.jpg
    // gets _0x plus its hex offset.
    Assert.Equal(new[] { "nalezeny_0000000000001000.png", "foto.jpg", "foto_0x" + disk.At[2].ToString("X") + ".jpg" }, paths.Select(Path.GetFileName));
    Assert.Equal(new[] { png, jpg, jpg }, paths.Select(File.ReadAllBytes));
    Assert.All(hits, h => Assert.True(h.CopyVerified));
    Assert.Equal(new[] { Hex(png), Hex(jpg), Hex(jpg) }, hits.Select(h => h.CopyHash));
    // Each of the three verified copies adds one.
    Assert.Equal(cached + 3, CopyVerification.CachedReadBacks);
   }
  }

  [Fact]
  public void RestoreDeletesCopyThatFailsReadBack() {
   byte[] png = Picture(ImageFormat.Png);
   using (var disk = new Disk(png))
   using (var source = disk.Open()) {
    string target = Path.Combine(disk.Dir, "out"); Directory.CreateDirectory(target);
    var hit = new Hit { Offset = disk.At[0], Length = png.Length, Type = "png" };
    // The hook corrupts byte 40 before read-back; it is static, so finally resets it for other
    // tests.
    CopyVerification.BeforeReadBack = path => { var b = File.ReadAllBytes(path); b[40] ^= 1; File.WriteAllBytes(path, b); };
    try { Assert.Throws<IOException>(() => Engine.Restore(source, hit, target, CancellationToken.None, verifyCopy: true)); }
    finally { CopyVerification.BeforeReadBack = null; }
    Assert.False(hit.CopyVerified);
    // The failed copy is removed.
    Assert.Empty(Directory.GetFileSystemEntries(target));
   }
  }

  [Fact]
  public void RestoreRefusesPartialHitUnlessAllowed() {
   byte[] png = Picture(ImageFormat.Png);
   using (var disk = new Disk(png))
   using (var source = disk.Open()) {
    string target = Path.Combine(disk.Dir, "out"); Directory.CreateDirectory(target);
    var hit = new Hit { Offset = disk.At[0], Length = png.Length, Type = "png", Partial = true };
    // Without allowPartial a partial hit throws and writes nothing; with it, the copy gets the
    // CASTECNY_ prefix.
    Assert.Throws<IOException>(() => Engine.Restore(source, hit, target, CancellationToken.None));
    Assert.Empty(Directory.GetFileSystemEntries(target));
    string path = Engine.Restore(source, hit, target, CancellationToken.None, allowPartial: true);
    Assert.Equal("CASTECNY_nalezeny_0000000000001000.png", Path.GetFileName(path));
    Assert.Equal(png, File.ReadAllBytes(path));
   }
  }

  /// <summary>
  /// Path components are dropped, an empty result becomes soubor, CON gets a leading underscore,
  /// and &lt; &gt; : ? tab | each become _ with trailing dots and spaces trimmed.
  /// </summary>
  [Theory]
  [InlineData("..\\..\\x", "x")]
  [InlineData("..", "soubor")]
  [InlineData("CON", "_CON")]
  [InlineData("a<b>:c?\t|.txt. ", "a_b__c___.txt")]
  public void RestoreKeepsHostileNamesInsideTarget(string name, string expected) {
   using (var disk = new Disk(Fill(100)))
   using (var source = disk.Open()) {
    string target = Path.Combine(disk.Dir, "out"); Directory.CreateDirectory(target);
    string path = Engine.Restore(source, new Hit { Offset = disk.At[0], Length = 100, Type = "bin", Name = name }, target, CancellationToken.None);
    Assert.Equal(Path.Combine(target, expected), path);
    Assert.Equal(Fill(100), File.ReadAllBytes(path));
   }
  }

 }
}
