/*
 * Builds real FAT32, exFAT and NTFS images with the platform tools called through Fixtures.Run,
 * then deletes files or patches their records by hand. A mode 0 scan must then name each deleted
 * file, type it, date it, and return its exact bytes through Metadata.Read. The FAT tests vary
 * where the volume sits (raw, MBR with 512- or 4096-byte sectors, an EBR chain, GPT), and the
 * exFAT and NTFS tests vary how data lies (contiguous, FAT chain, runs out of order, resident).
 * Other tests call NtfsCompression through Metadata.Read, check that FreeOnly depends on a volume
 * map, that Engine.Limit counts only kept hits, and that LostVolumes lists signed boot sectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RecoverDesk.Tests {
 /// <summary>Job 3 (quick scan of NTFS, FAT32 and exFAT records in MBR/EBR/GPT volumes), FreeOnly carving, lost volumes and the hit limit.</summary>
 public class QuickScanTests {
  /// <summary>
  /// FAT stores local times at two-second resolution, so an even second count lets the expected UTC
  /// value match exactly.
  /// </summary>
  static readonly DateTime Stamp = new DateTime(2021, 6, 15, 10, 20, 30, DateTimeKind.Local);
  // SOI, SOF0, SOS, entropy data, EOI: the smallest JPEG the carver accepts.
  static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 1, 0, 1, 1, 1, 0x11, 0, 0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 0x3F, 0, 0x12, 0x34, 0xFF, 0xD9 };

  static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
  static byte[] Slice(byte[] b, int at, int n) { var r = new byte[n]; Buffer.BlockCopy(b, at, r, 0, n); return r; }
  /// <summary>
  /// Bitwise CRC-32 with the reflected polynomial; -(int)(c &amp; 1) is all ones only when the low
  /// bit is set, so the polynomial is XORed in only then.
  /// </summary>
  static uint Crc(byte[] b) { uint c = 0xFFFFFFFF; foreach (byte x in b) { c ^= x; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1)); } return ~c; }
  static string Image(string dir, long size) { string img = Path.Combine(dir, "disk.img"); using (var f = File.Create(img)) f.SetLength(size); return img; }

  /// <summary>
  /// Uses the caller's list when one is given, so hits collected before a HitLimitException stay
  /// visible.
  /// </summary>
  static List<Hit> Run(string img, int mode, RecoveryPolicy policy, List<Hit> hits = null, IEnumerable<Hit> existing = null) {
   hits = hits ?? new List<Hit>();
   using (var s = new Source(img, false)) RecoveryScanner.Run(s, mode, policy, CancellationToken.None, hits.Add, (p, t, n) => { }, (p, t, m) => { }, existing ?? new Hit[0]);
   return hits;
  }
  /// <summary>Mode 0 scan; each hit by name with the bytes Metadata.Read gives for it.</summary>
  static Dictionary<string, Tuple<Hit, byte[]>> Quick(string img) {
   var hits = new List<Hit>();
   using (var s = new Source(img, false)) {
    RecoveryScanner.Run(s, 0, new RecoveryPolicy(), CancellationToken.None, hits.Add, (p, t, n) => { }, (p, t, m) => { }, new Hit[0]);
    // ToDictionary throws on duplicate names, and every hit must read back in full from offset 0.
    return hits.ToDictionary(h => h.Name, h => { var b = new byte[h.Length]; Assert.Equal(b.Length, Metadata.Read(s, h, 0, b, 0, b.Length)); return Tuple.Create(h, b); });
   }
  }

  /// <summary>A FAT32 volume (mkfs.fat, mtools) behind the given partition table, holding two deleted files.</summary>
  static string Fat(string layout, out byte[] big, out byte[] notes) {
   string dir = Fixtures.TempDir();
   // Byte offset of the volume: plain 0; mbr4k LBA 8 in 4096-byte sectors (32768); ebr 328 sectors
   // (third EBR 264 plus relative start 64); mbr and gpt LBA 64.
   long at = layout == "plain" ? 0 : layout == "mbr4k" ? 8 * 4096 : layout == "ebr" ? 328 * 512 : 64 * 512;
   string img = Image(dir, at + (35L << 20));
   // --offset counts 512-byte sectors and the block count KiB, so the volume is 34 MiB inside 35
   // MiB of space.
   Fixtures.Run("mkfs.fat", "-F 32 -s 1 -S 512 --offset " + at / 512 + " \"" + img + "\" 34816");
   Func<byte[]> sector = () => { var b = new byte[512]; b[510] = 0x55; b[511] = 0xAA; return b; };
   // Partition entry i starts at 446 + 16 * i, with the type byte at +4 and the 32-bit start LBA
   // at +8.
   Action<byte[], int, byte, long> entry = (t, i, type, start) => { t[450 + 16 * i] = type; BitConverter.GetBytes((uint)start).CopyTo(t, 454 + 16 * i); };
   var mbr = sector();
   if (layout == "mbr") entry(mbr, 1, 0x0C, 64);
   // LBA 8 matches the volume only when sectors are read as 4096 bytes.
   if (layout == "mbr4k") entry(mbr, 0, 0x0C, 8);
   if (layout == "ebr") {
    // Extended partition at LBA 64; EBRs at 64, 164 and 264 (links relative to LBA 64), each logical relative to its EBR; only the third holds the volume.
    var e1 = sector(); var e2 = sector(); var e3 = sector(); entry(mbr, 0, 0x05, 64);
    entry(e1, 0, 0x0C, 8); entry(e1, 1, 0x05, 100); entry(e2, 0, 0x0C, 8); entry(e2, 1, 0x05, 200); entry(e3, 0, 0x0C, 64);
    Fixtures.Put(img, 64 * 512, e1); Fixtures.Put(img, 164 * 512, e2); Fixtures.Put(img, 264 * 512, e3);
   }
   if (layout == "gpt") {
    // Protective 0xEE entry; the header at LBA 1 has revision 1.0, size 92, entries from LBA 2,
    // and four 128-byte entries, one used (non-zero type byte) starting at LBA 64.
    entry(mbr, 0, 0xEE, 1);
    var h = new byte[512]; var table = new byte[512]; table[0] = 0xAF; BitConverter.GetBytes(64L).CopyTo(table, 32);
    Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0); h[10] = 1; h[12] = 92; BitConverter.GetBytes(2L).CopyTo(h, 72); h[80] = 4; h[84] = 128;
    // The table CRC is stored first because the header CRC, computed with its own field still
    // zero, covers it.
    BitConverter.GetBytes(Crc(table)).CopyTo(h, 88); BitConverter.GetBytes(Crc(Slice(h, 0, 92))).CopyTo(h, 16);
    Fixtures.Put(img, 512, h); Fixtures.Put(img, 1024, table);
   }
   if (layout != "plain") Fixtures.Put(img, 0, mbr);
   big = new byte[5000]; new Random(7).NextBytes(big); notes = Encoding.ASCII.GetBytes("poznamky k obnove");
   string b1 = Path.Combine(dir, "big.bin"), n1 = Path.Combine(dir, "notes.txt");
   File.WriteAllBytes(b1, big); File.WriteAllBytes(n1, notes); File.SetLastWriteTime(b1, Stamp); File.SetLastWriteTime(n1, Stamp);
   // img@@offset addresses the volume by byte offset, and mcopy -m keeps the Stamp times.
   string i = "-i \"" + img + "@@" + at + "\" ";
   Fixtures.Run("mmd", i + "::/Docs");
   Fixtures.Run("mcopy", i + "-m \"" + b1 + "\" \"::/Docs/Long Name File.bin\"");
   Fixtures.Run("mcopy", i + "-m \"" + n1 + "\" ::/notes.txt");
   Fixtures.Run("mdel", i + "\"::/Docs/Long Name File.bin\" ::/notes.txt");
   return img;
  }

  [Theory]
  [InlineData("plain")] [InlineData("mbr")] [InlineData("mbr4k")] [InlineData("ebr")] [InlineData("gpt")]
  public void QuickScanFindsDeletedFat32FilesInEachPartitionLayout(string layout) {
   byte[] big, notes;
   var hits = Quick(Fat(layout, out big, out notes));
   // The long name comes back whole under Docs/, while notes.txt comes back only as a short name
   // whose first character is replaced by _.
   Assert.Equal(new[] { "Docs/Long Name File.bin", "_OTES.TXT" }, hits.Keys.OrderBy(k => k, StringComparer.Ordinal));
   Assert.Equal(big, hits["Docs/Long Name File.bin"].Item2);
   Assert.Equal(notes, hits["_OTES.TXT"].Item2);
   Assert.Equal(new[] { "bin", "txt" }, hits.Values.Select(v => v.Item1.Type).OrderBy(t => t));
   Assert.All(hits.Values, v => Assert.Equal(Stamp.ToUniversalTime(), v.Item1.ModifiedUtc));
  }

  /// <summary>An exFAT entry set, its checksum taken while in use; a deleted set then has the in-use bits cleared.</summary>
  static byte[] ExfatSet(string name, bool dir, bool deleted, uint first, long length, bool contiguous, uint stamp) {
   // One name entry per 15 UTF-16 units: "Docs" gives three 32-byte entries, and the 24-character
   // fragmented name gives four.
   int parts = (name.Length + 14) / 15; var e = new byte[32 * (2 + parts)];
   // File entry 0x85, secondary count, attributes 0x10 (directory) or 0x20, and the modification
   // timestamp at 12.
   e[0] = 0x85; e[1] = (byte)(1 + parts); e[4] = (byte)(dir ? 0x10 : 0x20); BitConverter.GetBytes(stamp).CopyTo(e, 12);
   // Stream extension 0xC0; flags 3 add NoFatChain to the allocation bit, while 1 means the
   // clusters follow the FAT.
   e[32] = 0xC0; e[33] = (byte)(contiguous ? 3 : 1); e[35] = (byte)name.Length;
   // Valid data length, first cluster and data length at offsets 8, 20 and 24 of the stream entry.
   BitConverter.GetBytes(length).CopyTo(e, 40); BitConverter.GetBytes(first).CopyTo(e, 52); BitConverter.GetBytes(length).CopyTo(e, 56);
   for (int i = 0; i < parts; i++) { e[64 + 32 * i] = 0xC1; Encoding.Unicode.GetBytes(name.Substring(15 * i, Math.Min(15, name.Length - 15 * i))).CopyTo(e, 66 + 32 * i); }
   // Rotates right by one bit and adds each byte, skipping bytes 2 and 3 where the sum is stored.
   ushort sum = 0; for (int i = 0; i < e.Length; i++) if (i != 2 && i != 3) sum = (ushort)(((sum & 1) << 15) + (sum >> 1) + e[i]);
   BitConverter.GetBytes(sum).CopyTo(e, 2);
   // Clearing bit 7 turns 0x85, 0xC0 and 0xC1 into 0x05, 0x40 and 0x41.
   if (deleted) for (int i = 0; i < e.Length; i += 32) e[i] &= 0x7F;
   return e;
  }

  [Fact]
  public void QuickScanFindsDeletedExfatEntrySetsContiguousAndChained() {
   string img = Image(Fixtures.TempDir(), 4 << 20);
   Fixtures.Run("mkfs.exfat", "\"" + img + "\"");
   byte[] boot = File.ReadAllBytes(img).Take(512).ToArray();
   // The FAT and heap offsets are in 512-byte sectors, and the cluster size is 512 shifted by the
   // sectors-per-cluster shift, so 512-byte sectors are assumed.
   long fat = U32(boot, 80) * 512L, heap = U32(boot, 88) * 512L; int cluster = 512 << boot[109]; uint root = U32(boot, 96);
   // The heap starts with cluster 2.
   Func<uint, long> at = c => heap + (c - 2L) * cluster;
   var chained = new byte[cluster + 300]; new Random(3).NextBytes(chained);
   var report = Encoding.UTF8.GetBytes("Zpráva o obnově dat");
   var live = Encoding.ASCII.GetBytes("still here");
   // Year field 42, month 3, day 4, hour 5, minute 6, and 4 two-second units (8 seconds): the
   // values the final assertion expects.
   uint stamp = (42u << 25) | (3u << 21) | (4u << 16) | (5u << 11) | (6u << 5) | 4u;
   // Root: in-use folder "Docs" (cluster 100), a deleted file chained 200 -> 202 in the FAT, an in-use file; Docs: a deleted contiguous file at 300.
   var rootEntries = ExfatSet("Docs", true, false, 100, cluster, true, stamp)
    .Concat(ExfatSet("Fragmentovaný soubor.bin", false, true, 200, chained.Length, false, stamp))
    .Concat(ExfatSet("live.txt", false, false, 310, live.Length, true, stamp)).ToArray();
   // Starts 96 bytes in, so the first three entries mkfs.exfat wrote stay as they are.
   Fixtures.Put(img, at(root) + 96, rootEntries);
   Fixtures.Put(img, at(100), ExfatSet("Zpráva o obnově.txt", false, true, 300, report.Length, true, stamp));
   // The 4-byte FAT entries link 200 to 202 and end there, skipping 201, so only a read that
   // follows the chain yields chained.
   Fixtures.Put(img, fat + 4 * 200, BitConverter.GetBytes(202u)); Fixtures.Put(img, fat + 4 * 202, BitConverter.GetBytes(0xFFFFFFFFu));
   Fixtures.Put(img, at(200), Slice(chained, 0, cluster)); Fixtures.Put(img, at(202), Slice(chained, cluster, 300));
   Fixtures.Put(img, at(300), report); Fixtures.Put(img, at(310), live);
   var hits = Quick(img);
   // The in-use Docs folder and live.txt are not reported; the deleted child is named by its
   // parent's path.
   Assert.Equal(new[] { "Docs/Zpráva o obnově.txt", "Fragmentovaný soubor.bin" }, hits.Keys.OrderBy(k => k, StringComparer.Ordinal));
   Assert.Equal(chained, hits["Fragmentovaný soubor.bin"].Item2);
   Assert.Equal(report, hits["Docs/Zpráva o obnově.txt"].Item2);
   Assert.All(hits.Values, v => Assert.Equal(new DateTime(2022, 3, 4, 5, 6, 8, DateTimeKind.Local).ToUniversalTime(), v.Item1.ModifiedUtc));
  }

  [Fact]
  public void QuickScanFindsDeletedNtfsRecordsResidentAndFragmented() {
   string dir = Fixtures.TempDir(), img = Image(dir, 4 << 20);
   Fixtures.Run("mkntfs", "-F -Q \"" + img + "\"");
   var big = new byte[5000]; new Random(5).NextBytes(big); var tiny = Encoding.ASCII.GetBytes("tiny resident text");
   string tinyName = new string('t', 146) + ".txt"; // its $FILE_NAME spans the fixup at record byte 510
   File.WriteAllBytes(Path.Combine(dir, "big.bin"), big); File.WriteAllBytes(Path.Combine(dir, tinyName), tiny);
   // Copies the file into the image root, then parses its MFT record number from the ntfsinfo
   // output.
   Func<string, long> inode = name => {
    Fixtures.Run("ntfscp", "\"" + img + "\" " + name + " " + name, dir);
    return long.Parse(Regex.Match(Fixtures.Run("ntfsinfo", "-F /" + name + " \"" + img + "\""), @"Dumping Inode (\d+)").Groups[1].Value);
   };
   long bigId = inode("big.bin"), tinyId = inode(tinyName);
   // Bytes per sector (offset 11) times sectors per cluster (13); the MFT cluster is at 48, and
   // records are taken as 1024 bytes.
   byte[] image = File.ReadAllBytes(img); int cluster = BitConverter.ToUInt16(image, 11) * image[13];
   long mft = BitConverter.ToInt64(image, 48) * cluster;
   // Saved before truncation so that they can be written back with their original runs.
   byte[] bigRecord = Slice(image, (int)(mft + bigId * 1024), 1024), tinyRecord = Slice(image, (int)(mft + tinyId * 1024), 1024);
   // Truncating frees the clusters in $Bitmap; the saved record is then put back with the in-use flag cleared.
   Fixtures.Run("ntfstruncate", "\"" + img + "\" " + bigId + " 0x80 0");
   // The first attribute offset is at record byte 20, and each attribute's length at +4 leads to
   // the next, until type 0x80 is reached.
   int p = BitConverter.ToUInt16(bigRecord, 20); while (U32(bigRecord, p) != 0x80) p += (int)U32(bigRecord, p + 4);
   // The run list starts at the offset stored at attribute byte 32; the assertion requires a
   // single run with a one-byte length and a two-byte LCN.
   int runs = p + BitConverter.ToUInt16(bigRecord, p + 32);
   Assert.Equal(0x21, bigRecord[runs]);
   int lcn = BitConverter.ToUInt16(bigRecord, runs + 2);
   // Two one-cluster runs: LCN lcn+4, then a delta of -4 back to lcn.
   new byte[] { 0x21, 1, (byte)(lcn + 4), (byte)((lcn + 4) >> 8), 0x11, 1, 0xFC, 0 }.CopyTo(bigRecord, runs);
   // Byte 22 holds the record flags; zero clears the in-use bit.
   bigRecord[22] = 0; tinyRecord[22] = 0;
   Fixtures.Put(img, mft + bigId * 1024, bigRecord); Fixtures.Put(img, mft + tinyId * 1024, tinyRecord);
   // The first cluster goes to lcn + 4 and the rest to lcn, so only a read that follows the
   // rewritten runs in order returns big.
   Fixtures.Put(img, (lcn + 4L) * cluster, Slice(big, 0, cluster)); Fixtures.Put(img, (long)lcn * cluster, Slice(big, cluster, big.Length - cluster));
   var hits = Quick(img);
   Assert.Equal(new[] { "big.bin", tinyName }, hits.Keys.OrderBy(k => k, StringComparer.Ordinal));
   Assert.Equal(big, hits["big.bin"].Item2);
   Assert.Equal(tiny, hits[tinyName].Item2);
   // NTFS stamped the times when ntfscp ran.
   Assert.All(hits.Values, v => Assert.InRange(v.Item1.ModifiedUtc, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1)));
  }

  [Fact]
  public void NtfsCompressedUnitsDecodeLznt1StoredAndSparse() {
   const int unit = 8192;
   // One LZNT1 chunk: "abc", back-reference (displacement 3, length 30; 12-bit split), "X", back-reference at position 34 (displacement 34, length 10; 10-bit split).
   byte[] chunk = { 0x08, 0xB0, 0x28, (byte)'a', (byte)'b', (byte)'c', 0x1B, 0x20, (byte)'X', 0x07, 0x84 };
   string file = Path.Combine(Fixtures.TempDir(), "c.bin");
   var stored = new byte[unit]; new Random(9).NextBytes(stored);
   Fixtures.Put(file, 0, chunk); Fixtures.Put(file, 512, stored);
   // Unit 0 has 512 stored bytes followed by a zero extent, so it is decoded as compressed; unit 1
   // holds a full 8192 bytes and is copied as is; unit 2 is all zero.
   var hit = new Hit { CompressionUnit = unit, Length = 3 * unit, Extents = new List<Extent> {
    new Extent { Offset = 0, Length = 512 }, new Extent { Zero = true, Length = unit - 512 }, new Extent { Offset = 512, Length = unit }, new Extent { Zero = true, Length = unit } } };
   var expected = new byte[3 * unit];
   // 33 bytes of "abc", X at 33, and ten copied bytes from 34; the rest of the unit is zero.
   Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("abc", 11)) + "X" + "abcabcabca").CopyTo(expected, 0);
   stored.CopyTo(expected, unit);
   var actual = new byte[3 * unit];
   using (var s = new Source(file, false)) Assert.Equal(actual.Length, Metadata.Read(s, hit, 0, actual, 0, actual.Length));
   Assert.Equal(expected, actual);
   // A back-reference reaching before the chunk start is refused.
   Assert.Throws<IOException>(() => NtfsCompression.Decode(new byte[] { 0x03, 0xB0, 0x02, (byte)'a', 0x00, 0x10 }, unit));
  }

  [Fact]
  public void FreeOnlyCarvesOnlyFreeClustersAndNeedsAVolumeMap() {
   byte[] big, notes; string img = Fat("plain", out big, out notes);
   string jpg = Path.Combine(Path.GetDirectoryName(img), "kept.jpg"); File.WriteAllBytes(jpg, Jpeg);
   // kept.jpg takes allocated clusters, while the raw copy at 30 MiB lies in unused space inside
   // the 34 MiB volume.
   Fixtures.Run("mcopy", "-i \"" + img + "\" \"" + jpg + "\" ::/kept.jpg");
   Fixtures.Put(img, 30L << 20, Jpeg);
   Func<string, bool, List<long>> jpegs = (path, freeOnly) => Run(path, 1, new RecoveryPolicy { Names = false, FreeOnly = freeOnly }).Where(h => h.Type == "jpg").Select(h => h.Offset).ToList();
   Assert.Equal(2, jpegs(img, false).Count);
   Assert.Equal(new[] { 30L << 20 }, jpegs(img, true));
   string empty = Path.Combine(Path.GetDirectoryName(img), "empty.img"); File.WriteAllBytes(empty, new byte[1 << 20]);
   // A zero image has no volume map, so FreeOnly throws instead of carving everything.
   Assert.Equal("Volné místo nelze spolehlivě určit. Vypněte volbu Jen volné místo nebo použijte jiný obraz.", Assert.Throws<IOException>(() => jpegs(empty, true)).Message);
   Assert.StartsWith("Rychlý režim nenašel podporovaný", Assert.Throws<IOException>(() => Quick(empty)).Message);
  }

  [Fact]
  public void HitLimitEndsMetadataScansCountingOnlyTheHitsTheListKeeps() {
   byte[] big, notes; string img = Fat("plain", out big, out notes);
   // Engine.Limit is static, so the old value is restored in finally.
   int old = Engine.Limit; Engine.Limit = 1;
   var quick = new List<Hit>(); var names = new List<Hit>(); List<Hit> resumed;
   try {
    Assert.Throws<HitLimitException>(() => Run(img, 0, new RecoveryPolicy(), quick));
    Assert.Throws<HitLimitException>(() => Run(img, 1, new RecoveryPolicy { Names = true, FreeOnly = true }, names));
    // The record already listed and the records that FreeOnly without names discards count nothing.
    resumed = Run(img, 0, new RecoveryPolicy(), null, quick);
    Run(img, 1, new RecoveryPolicy { Names = false, FreeOnly = true });
   } finally { Engine.Limit = old; }
   // Each limited run kept exactly one hit, and the resumed quick scan reports the other deleted
   // file.
   Assert.Single(quick); Assert.Single(names);
   Assert.NotEqual(quick[0].Name, Assert.Single(resumed).Name);
  }

  [Fact]
  public void LostVolumesListsBootSectorsAnywhereInTheSource() {
   string img = Image(Fixtures.TempDir(), 3 << 20);
   // A 512-byte sector with text at the given offset and the 55 AA signature.
   Func<int, string, byte[]> boot = (at, text) => { var b = new byte[512]; Encoding.ASCII.GetBytes(text).CopyTo(b, at); b[510] = 0x55; b[511] = 0xAA; return b; };
   Fixtures.Put(img, 1536, boot(3, "NTFS    "));
   // Only an OEM name, with no FAT32 string at 82, so this sector is not listed.
   Fixtures.Put(img, 4096, boot(3, "MSDOS5.0"));
   // Without its signature, this sector is not listed either.
   var unsigned = boot(3, "EXFAT   "); unsigned[510] = 0; Fixtures.Put(img, 8192, unsigned);
   // FAT32 is recognised by the type string at offset 82.
   Fixtures.Put(img, (1 << 20) + 2560, boot(82, "FAT32   "));
   Fixtures.Put(img, (2 << 20) + 512, boot(3, "EXFAT   "));
   var progress = new List<long>();
   using (var s = new Source(img, false))
    Assert.Equal(new[] { 1536L, (1 << 20) + 2560, (2 << 20) + 512 }, Metadata.LostVolumes(s, CancellationToken.None, (done, total, n) => progress.Add(done)));
   // The last progress value equals the full 3 MiB size.
   Assert.Equal(3L << 20, progress.Last());
   // More than 4096 candidates end the search with an error.
   string many = Path.Combine(Path.GetDirectoryName(img), "many.img");
   // 4097 signed NTFS sectors back to back.
   File.WriteAllBytes(many, Enumerable.Range(0, 4097).SelectMany(i => boot(3, "NTFS    ")).ToArray());
   using (var s = new Source(many, false)) Assert.Throws<IOException>(() => Metadata.LostVolumes(s, CancellationToken.None, (a, b, c) => { }));
  }
 }
}
