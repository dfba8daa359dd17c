/*
 * Decides whether a ZIP or ZIP64 archive starts at a given offset of a Source, and returns its
 * length in bytes (0 when it cannot be confirmed) together with a type guessed from the entry
 * names. Validate looks at the first signature. An end record or ZIP64 end record is checked in
 * place. A local header is first walked by Walk. If that does not reach an end record, end records
 * found by a forward scan in Extend are cached in a per-Source Index and tried in turn. Every path
 * ends in Check, which cross-verifies the end record, any ZIP64 locator and record, each central
 * entry and its local header.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace RecoverDesk
{
  // ZIP64 obaluje kontejnery od 4 GB. Zjišťuje, zda je v okně konec archivu ZIP64,
  // i to, kde leží hlavičky a centrální adresář, lze-li to ověřit a přitom
  // jména uvnitř odpovídají typu obalu.
  public static class Archive64 {
    /// <summary>
    /// WindowStart and WindowEnd record which Source window the cache was built for. From is the
    /// lowest archive start it may record and To is how far the scan has reached. Starts maps each
    /// computed archive start to the end-record positions whose directory points back to it.
    /// </summary>
    private sealed class Index { public long WindowStart, WindowEnd, From = -1, To = -1; public readonly Dictionary<long, List<long>> Starts = new Dictionary<long, List<long>>(); }
    /// <summary>
    /// Keyed weakly by Source, so a cached index lives no longer than its Source and each Source
    /// gets its own.
    /// </summary>
    static readonly ConditionalWeakTable<Source, Index> indexes = new ConditionalWeakTable<Source, Index>();
    /// <summary>
    /// Values above long.MaxValue throw IOException, so all later offset arithmetic in long stays
    /// non-negative.
    /// </summary>
    static long U64(byte[] b, int p) {
      ulong v = BitConverter.ToUInt64(b, p);
      if (v > long.MaxValue) throw new System.IO.IOException("ZIP64: velikost mimo rozsah.");
      return (long)v;
    }
    /// <summary>
    /// Returns the span from at through the end record and its comment, or 0. For example, at = 0
    /// with the end record at 1000 and a 10-byte comment gives 1000 + 22 + 10 = 1032.
    /// </summary>
    static long Check(Source s, long at, long endRecord, long limit, CancellationToken token, out string type) {
      type = "zip";
      if (endRecord + 22 > limit) return 0;
      var e = s.Bytes(endRecord, 22);
      // Both disk-number fields must be zero, so multi-disk archives are rejected.
      if (BitConverter.ToUInt16(e, 4) != 0 || BitConverter.ToUInt16(e, 6) != 0) return 0;
      long count = BitConverter.ToUInt16(e, 10), size = BitConverter.ToUInt32(e, 12);
      long start = BitConverter.ToUInt32(e, 16), end = endRecord;
      long coveredEnd = endRecord + 22 + BitConverter.ToUInt16(e, 20);
      if (coveredEnd > limit) return 0;
      // Any saturated field means the real values live in the ZIP64 record, reached through the
      // 20-byte locator just before the end record.
      if (count == 0xffff || size == 0xffffffff || start == 0xffffffff) {
        if (endRecord < at + 20) return 0;
        var loc = s.Bytes(endRecord - 20, 20);
        // The locator must name disk 0 and a total of exactly one disk.
        if (BitConverter.ToUInt32(loc, 0) != 0x07064b50 || BitConverter.ToUInt32(loc, 4) != 0 ||
          BitConverter.ToUInt32(loc, 16) != 1) return 0;
        // The stored offset is taken relative to at, so an archive embedded anywhere in the source
        // still resolves.
        long record = at + U64(loc, 8);
        if (record < at || record > endRecord - 56) return 0;
        var z = s.Bytes(record, 56);
        // The size field counts bytes after the first 12, so record + 12 + size must land exactly
        // on the locator. This leaves no gap and no overlap.
        if (BitConverter.ToUInt32(z, 0) != 0x06064b50 || U64(z, 4) < 44 ||
          record + 12 + U64(z, 4) != endRecord - 20 ||
          BitConverter.ToUInt32(z, 16) != 0 || BitConverter.ToUInt32(z, 20) != 0) return 0;
        count = U64(z, 32);
        if (U64(z, 24) != count) return 0;
        size = U64(z, 40); start = U64(z, 48); end = record;
      }
      // Entries are capped at one million, and the directory must fit inside limit. It must also
      // end exactly where the end record, or the ZIP64 record, begins. For example, at = 0, start
      // = 500 and size = 200 require end = 700.
      if (count > 1000000 || start < 0 || size < 0 || start > limit - at || size > limit - at - start ||
        at + start + size != end) return 0;
      long p = at + start;
      bool ok = true;
      string found = null;
      bool hasMacros = false;
      for (long i = 0; i < count; i++) {
        token.ThrowIfCancellationRequested();
        // Each central header needs its 46-byte fixed part before end, and its name, extra field
        // and comment must also fit.
        if (p > end - 46) { ok = false; break; }
        var h = s.Bytes(p, 46);
        if (BitConverter.ToUInt32(h, 0) != 0x02014b50) { ok = false; break; }
        int name = BitConverter.ToUInt16(h, 28), extra = BitConverter.ToUInt16(h, 30),
          comment = BitConverter.ToUInt16(h, 32);
        if (p + 46 + name + extra + comment > end) { ok = false; break; }
        long compressed = BitConverter.ToUInt32(h, 20), uncompressed = BitConverter.ToUInt32(h, 24);
        long local = BitConverter.ToUInt32(h, 42);
        var extraBytes = s.Bytes(p + 46 + name, extra);
        int q = 0;
        while (q + 4 <= extraBytes.Length) {
          int id = BitConverter.ToUInt16(extraBytes, q), len = BitConverter.ToUInt16(extraBytes, q + 2);
          q += 4;
          if (q + len > extraBytes.Length) { ok = false; break; }
          // In the ZIP64 extra field, 8-byte values appear only for fields saturated in the fixed
          // header, in the order uncompressed, compressed, local offset. Each read is bounded by
          // this field's own length.
          if (id == 0x0001) { int r = q; if (uncompressed == 0xffffffff) { if (r + 8 > q + len) { ok = false; break; } uncompressed = U64(extraBytes, r); r += 8; }
            if (compressed == 0xffffffff) { if (r + 8 > q + len) { ok = false; break; } compressed = U64(extraBytes, r); r += 8; }
            if (local == 0xffffffff) { if (r + 8 > q + len) { ok = false; break; } local = U64(extraBytes, r); }
          }
          q += len;
        }
        // A break inside the extra-field loop only leaves that loop, so ok is checked again here.
        // The local header's 30 fixed bytes and its compressed data must lie before the central
        // directory.
        if (!ok || local < 0 || local > start - 30 || compressed < 0 || compressed > start - local - 30) { ok = false; break; }
        var l = s.Bytes(at + local, 30);
        if (BitConverter.ToUInt32(l, 0) != 0x04034b50 ||
          local + 30 + BitConverter.ToUInt16(l, 26) + (long)BitConverter.ToUInt16(l, 28) + compressed > start) { ok = false; break; }
        // The name is decoded as UTF-8 whatever the entry's flags say. Only the prefix checks
        // below use it.
        string fileName = Encoding.UTF8.GetString(s.Bytes(p + 46, name));
        // When several entries match, the last matching name decides the type.
        if (fileName.StartsWith("word/")) found = "doc";
        else if (fileName.StartsWith("xl/")) found = "xls";
        else if (fileName.StartsWith("ppt/")) found = "ppt";
        hasMacros |= fileName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase);
        p += 46 + name + extra + comment;
      }
      // After exactly count entries, p must sit on end; leftover bytes make the archive invalid.
      if (!ok || p != end) return 0;
      // For example, found = "xls" with a vbaProject.bin entry gives "xlsm". Without an Office
      // prefix the type stays "zip".
      type = found == null ? "zip" : found + (hasMacros ? "m" : "x");
      return coveredEnd - at;
    }
    // Přeskakuje místní hlavičky a centrální adresář; vrací polohu koncového záznamu,
    // -1 u poškozeného archivu a 0, nelze-li konec dohledat procházením.
    static long Walk(Source s, long at, long limit, CancellationToken token) {
      long p = at;
      for (int n = 0; n < 1000000; n++) {
        token.ThrowIfCancellationRequested();
        if (p > limit - 30) return -1;
        var h = s.Bytes(p, 30);
        uint sig = BitConverter.ToUInt32(h, 0);
        if (sig == 0x04034b50) {
          uint size = BitConverter.ToUInt32(h, 18);
          // Bit 3 means the sizes follow the data in a descriptor, and a saturated size needs
          // ZIP64. Either way the data cannot be skipped, so the walk gives up with 0.
          if ((BitConverter.ToUInt16(h, 6) & 8) != 0 || size == 0xffffffff) return 0;
          p += 30 + BitConverter.ToUInt16(h, 26) + (long)BitConverter.ToUInt16(h, 28) + size;
        } else if (sig == 0x02014b50 && n > 0) {
          for (int m = 0; m < 1000000; m++) {
            token.ThrowIfCancellationRequested();
            if (p > limit - 22) return -1;
            h = s.Bytes(p, 22);
            sig = BitConverter.ToUInt32(h, 0);
            if (sig == 0x06054b50) return p;
            // Validate treats 0 and -1 alike and falls back to the index scan, so a ZIP64 ending
            // is handled there.
            if (sig == 0x06064b50) return 0;
            if (sig != 0x02014b50 || p > limit - 46) return -1;
            h = s.Bytes(p, 46);
            p += 46 + BitConverter.ToUInt16(h, 28) + (long)BitConverter.ToUInt16(h, 30) + BitConverter.ToUInt16(h, 32);
          }
          return -1;
        } else {
          return n == 0 ? 0 : -1;
        }
      }
      return -1;
    }
    // Ke každému možnému začátku archivu si pamatuje nejvýše 16 koncových záznamů.
    static void Note(Index index, long start, long endRecord) {
      List<long> values;
      if (!index.Starts.TryGetValue(start, out values)) index.Starts[start] = values = new List<long>();
      // Ending positions beyond the sixteenth for the same start are dropped without notice.
      if (values.Count < 16) values.Add(endRecord);
    }
    static void Extend(Source s, Index index, long limit, CancellationToken token) {
      // Each chunk overlaps the next by 3 bytes (p advances by n - 3), so a 4-byte signature split
      // across chunks is still found.
      const int size = 65536 + 4;
      var buffer = new byte[size];
      long p = index.To;
      while (p < limit) {
        token.ThrowIfCancellationRequested();
        int n = s.Read(p, buffer, 0, (int)Math.Min(size, limit - p));
        if (n < 4) break;
        for (int i = 0; i + 4 <= n; i++) if (buffer[i] == 0x50 && buffer[i + 1] == 0x4b && buffer[i + 2] == 0x05 && buffer[i + 3] == 0x06) {
          // In file order, these four bytes are the end-of-central-directory signature.
          long end = p + i; if (end + 22 > s.Length) continue;
          try {
            var f = s.Bytes(end, 22);
            if (BitConverter.ToUInt16(f, 4) != 0 || BitConverter.ToUInt16(f, 6) != 0) continue;
            long directorySize = BitConverter.ToUInt32(f, 12), start = BitConverter.ToUInt32(f, 16), record = end;
            if (BitConverter.ToUInt16(f, 10) == 0xffff || directorySize == 0xffffffff || start == 0xffffffff) {
              // The 20-byte locator and a 56-byte ZIP64 record must both lie at or after From.
              if (end < index.From + 76) continue;
              var z = s.Bytes(end - 20, 20);
              if (BitConverter.ToUInt32(z, 0) != 0x07064b50) continue;
              // Only a ZIP64 record of size 44 placed directly before the locator is recognised
              // here.
              long zip64End = end - 20 - 56;
              var f64 = s.Bytes(zip64End, 56);
              if (BitConverter.ToUInt32(f64, 0) != 0x06064b50 || U64(f64, 4) != 44) continue;
              directorySize = U64(f64, 40); start = U64(f64, 48); record = zip64End;
            }
            // The archive start equals the directory start minus its stored offset. For example,
            // record = 10000, directorySize = 300 and start = 9000 give a = 700.
            long a = record - directorySize - start;
            if (directorySize >= 0 && start >= 0 && a >= index.From && a < record) Note(index, a, end);
          } catch (System.IO.IOException ex) { if (ex is SourceDisconnectedException) throw; }
        }
        p += n - 3; index.To = p;
      }
      // Even when a read returns fewer than 4 bytes, the whole range up to limit counts as
      // scanned.
      index.To = Math.Max(index.To, limit);
    }
    public static long Validate(Source s, long at, CancellationToken token, out string type) {
      type = "zip";
      // The search is bounded by the source length, the window end and 16 GiB past at.
      long limit = Math.Min(Math.Min(s.Length, s.WindowEnd), at + (1L << 34));
      if (at > limit - 22) return 0;
      uint sig = BitConverter.ToUInt32(s.Bytes(at, 4), 0);
      // With endRecord = at, Check needs a zero-size directory at offset 0, so only an empty
      // archive passes.
      if (sig == 0x06054b50) return Check(s, at, at, limit, token, out type);
      if (sig == 0x06064b50) {
        if (at > limit - 56) return 0;
        long size = U64(s.Bytes(at, 12), 4);
        if (size < 44 || size > 65536 || at + 12 + size + 20 > limit - 22) return 0;
        // The end record follows the ZIP64 record and the 20-byte locator. For example, size 44
        // places it at at + 76.
        return Check(s, at, at + 12 + size + 20, limit, token, out type);
      }
      if (sig != 0x04034b50) return 0;
      long endRecord = Walk(s, at, limit, token);
      if (endRecord > 0) return Check(s, at, endRecord, limit, token, out type);
      var index = indexes.GetOrCreateValue(s);
      // The lock serialises scanning and checking for each Source.
      lock (index) {
        // The cache is rebuilt when at lies outside [From, To] or the Source window has moved.
        if (index.From < 0 || at < index.From || at > index.To || index.WindowStart != s.WindowStart ||
          index.WindowEnd != s.WindowEnd) {
          index.From = index.To = at; index.WindowStart = s.WindowStart; index.WindowEnd = s.WindowEnd;
          index.Starts.Clear();
        }
        if (index.To < limit) Extend(s, index, limit, token);
        List<long> endings;
        // Recorded endings are tried in the order they were found, and the first one that passes
        // Check wins.
        if (index.Starts.TryGetValue(at, out endings)) foreach (var e in endings) {
          long result = Check(s, at, e, limit, token, out type);
          if (result > 0) return result;
        }
        type = "zip"; return 0;
      }
    }
  }
}
