/*
 * Confirms gzip, RAR4 and RAR5 data starting at an offset of a Source and returns its byte length,
 * or 0. All three share a table-driven reflected CRC-32 with polynomial 0xEDB88320. Gzip passes
 * the Source one byte at a time through Input into DeflateStream, then compares the CRC and size
 * in the trailer. The RAR readers hop from header to header by the declared sizes, check each
 * header CRC, and succeed only on an end-of-archive header.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RecoverDesk
{
  public static class CompressedFormats {
    static readonly uint[] table = MakeTable();
    static uint[] MakeTable() {
      var result = new uint[256];
      for (uint n = 0; n < 256; n++) {
        uint v = n;
        for (int i = 0; i < 8; i++) v = (v & 1) != 0 ? 0xedb88320u ^ (v >> 1) : v >> 1;
        result[n] = v;
      }
      return result;
    }
    /// <summary>
    /// Checksum applies the all-ones start value and the final inversion. Update applies neither,
    /// so its caller carries the running value.
    /// </summary>
    public static uint Checksum(byte[] b) { return Crc(0xffffffffu, b, b.Length) ^ 0xffffffffu; }
    public static uint Update(uint crc, byte[] b, int start, int count) {
      for (int i = start; i < start + count; i++) crc = (crc >> 8) ^ table[(crc ^ b[i]) & 0xff];
      return crc;
    }
    static uint Crc(uint crc, byte[] b, int n) {
      for (int i = 0; i < n; i++) crc = (crc >> 8) ^ table[(crc ^ b[i]) & 0xff];
      return crc;
    }
    sealed class Input : Stream {
      readonly Source source; readonly CancellationToken token; public long At;
      public Input(Source s, long p, CancellationToken ct) { source = s; At = p; token = ct; }
      /// <summary>
      /// Each call hands over exactly one byte, so At counts the bytes given to the decompressor.
      /// Gzip later uses At as the trailer position.
      /// </summary>
      public override int Read(byte[] b, int off, int count) {
        token.ThrowIfCancellationRequested();
        if (At >= source.Length || count == 0) return 0;
        b[off] = source.Byte(At++); return 1;
      }
      public override bool CanRead { get { return true; } }
      public override bool CanWrite { get { return false; } }
      public override bool CanSeek { get { return false; } }
      public override long Length { get { throw new NotSupportedException(); } }
      public override long Position { get { return At; } set { throw new NotSupportedException(); } }
      public override void Flush() { }
      public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
      public override void SetLength(long n) { throw new NotSupportedException(); }
      public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
    }
    // Gzip se za hlavičkou rozbalí jako DEFLATE a ověří se koncovým součtem CRC-32
    // a délkou. Zkrácený konec se proto nepřijme.
    public static long Gzip(Source s, long at, CancellationToken token) {
      var head = s.Bytes(at, 10);
      // The method byte must be 8 (deflate) and the reserved flag bits must be clear; the magic
      // bytes are not checked here.
      if (head[2] != 8 || (head[3] & 0xe0) != 0) return 0;
      int flags = head[3]; long p = at + 10;
      // FEXTRA is skipped using its 2-byte length.
      if ((flags & 4) != 0) { int n = BitConverter.ToUInt16(s.Bytes(p, 2), 0); p += 2 + n; }
      // FNAME (8) and FCOMMENT (16) are zero-terminated. Each is limited to 65536 bytes so a
      // missing terminator cannot run on without bound.
      foreach (int bit in new[] { 8, 16 }) if ((flags & bit) != 0) { int n = 0; while (p < s.Length && s.Byte(p++) != 0) if (++n > 65536) return 0; }
      // The FHCRC header checksum is skipped without being checked.
      if ((flags & 2) != 0) p += 2;
      if (p >= s.Length) return 0;
      var input = new Input(s, p, token); uint crc = 0xffffffffu; long size = 0;
      try {
        using (var deflate = new DeflateStream(input, CompressionMode.Decompress, true)) {
          var temp = new byte[65536]; int n;
          while ((n = deflate.Read(temp, 0, temp.Length)) > 0) {
            token.ThrowIfCancellationRequested();
            // Output is capped at 512 MiB.
            size += n; if (size > 512L << 20) return 0;
            crc = Crc(crc, temp, n);
          }
        }
        if (input.At > s.Length - 8) return 0;
        var end = s.Bytes(input.At, 8);
        // The trailer holds CRC-32 and then the size modulo 2^32. The result runs from at through
        // those 8 bytes.
        return BitConverter.ToUInt32(end, 0) == (crc ^ 0xffffffffu) && BitConverter.ToUInt32(end, 4) == (uint)size
          ? input.At + 8 - at : 0;
      } catch (InvalidDataException) { return 0; }
    }
    // RAR4 se prochází podle délek hlaviček a připojených dat od hlavičky archivu.
    // Bez koncového bloku se archiv nepřijme.
    public static long Rar4(Source s, long at, CancellationToken token) {
      // The first 7 bytes are the marker block; each block header is CRC16, type, flags and size.
      long p = at + 7; bool seen = false; int n = 0;
      while (p <= s.Length - 7 && p - at < 1L << 34) {
        token.ThrowIfCancellationRequested();
        if (++n > 1000000) return 0;
        var h = s.Bytes(p, 7); int type = h[2]; int flags = BitConverter.ToUInt16(h, 3); int size = BitConverter.ToUInt16(h, 5);
        if (size < 7 || size > 65535 || p > s.Length - size) return 0;
        var block = s.Bytes(p, size);
        // The stored CRC16 is the low 16 bits of a CRC-32 over the header from byte 2 onward.
        uint crc = Crc(0xffffffffu, Slice(block, 2), size - 2) ^ 0xffffffffu;
        if ((crc & 0xffff) != BitConverter.ToUInt16(h, 0)) return 0;
        long data = 0;
        // Flag 0x8000 adds a 4-byte data size at offset 7. For a file header, flag 0x100 adds the
        // high 32 bits at offset 32.
        if ((flags & 0x8000) != 0) { if (size < 11) return 0; data = BitConverter.ToUInt32(block, 7); }
        if (type == 0x74 && (flags & 0x100) != 0) { if (size < 40) return 0; data |= (long)BitConverter.ToUInt32(block, 32) << 32; }
        // The first block must be the main header (0x73); one with flag 0x80 is rejected.
        if (!seen) { if (type != 0x73) return 0; seen = true; if ((flags & 0x80) != 0) return 0; }
        // Block type 0x7b ends the archive, and the returned length includes it.
        if (type == 0x7b) return p + size - at;
        if (data < 0 || data > 1L << 34 || p > s.Length - size - data) return 0;
        p += size + data;
      }
      return 0;
    }
    /// <summary>
    /// Each byte carries 7 bits, least significant group first, with the high bit meaning more
    /// follow. For example, 0x81 0x01 gives 1 + (1 &lt;&lt; 7) = 129. The tenth byte may only be 0
    /// or 1.
    /// </summary>
    static ulong Vint(byte[] b, ref int p) {
      ulong r = 0; for (int s = 0; s < 64; s += 7) {
        if (p >= b.Length) throw new InvalidDataException("RAR5: chybí celé číslo");
        byte v = b[p++]; if (s == 63 && v > 1) throw new InvalidDataException("RAR5: přetečení");
        r |= (ulong)(v & 0x7f) << s; if (v < 0x80) return r;
      }
      throw new InvalidDataException("RAR5: přetečení");
    }
    public static long Rar5(Source s, long at, CancellationToken token) {
      long p = at + 8; bool seen = false;
      for (int n = 0; n < 1000000 && p <= s.Length - 7; n++) {
        token.ThrowIfCancellationRequested();
        // Up to 14 bytes are peeked: the 4-byte CRC plus a size varint of up to 10 bytes.
        var peek = s.Bytes(p, (int)Math.Min(14, s.Length - p)); int q = 4;
        ulong header = Vint(peek, ref q); if (header > 1048576 || header < 2 || p + q > s.Length - (long)header) return 0;
        var h = s.Bytes(p, q + (int)header);
        // The CRC-32 covers the size field and the header, and excludes the stored CRC itself.
        uint crc = Crc(0xffffffffu, Slice(h, 4), h.Length - 4) ^ 0xffffffffu;
        if (crc != BitConverter.ToUInt32(h, 0)) return 0;
        ulong type = Vint(h, ref q), flags = Vint(h, ref q);
        // The extra-area size is read only to step past it; data size comes next if flag 2 is set.
        if ((flags & 1) != 0) Vint(h, ref q);
        ulong data = (flags & 2) != 0 ? Vint(h, ref q) : 0;
        if (!seen) { if (type != 1) return 0; seen = true; }
        // Type 5 ends the archive and type 4 stops validation; the first header must be type 1.
        if (type == 5) return p + h.Length - at;
        if (type == 4) return 0;
        if (data > 1UL << 34 || p + h.Length > s.Length - (long)data) return 0;
        p += h.Length + (long)data; if (p - at > 1L << 34) return 0;
      }
      return 0;
    }
    static byte[] Slice(byte[] b, int at) { var r = new byte[b.Length - at]; Buffer.BlockCopy(b, at, r, 0, r.Length); return r; }
  }
}
