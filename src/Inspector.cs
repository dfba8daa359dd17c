/*
 * Reads a hit's bytes into memory, runs read-only format checks on them, and provides the byte
 * helpers those checks and other callers rely on. Inspector.Check loads the hit through
 * MemoryTools.Load and then picks a check by the hit's type. Images are decoded with
 * System.Drawing. ZIP-based formats are walked through the central directory, and each entry is
 * inflated and CRC-checked. PDFs have their leading pages rendered. MemoryTools also offers hex
 * formatting and parsing, a create-only file writer, and SHA-256 identity hashes of a source and
 * of its .rdmap and .rdsource sidecar files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace RecoverDesk
{
    /// <summary>
    /// Returns a human-readable status string for every outcome except cancellation, so a damaged
    /// file yields a verdict instead of an exception.
    /// </summary>
    public static class Inspector
    {
        /// <summary>Read-only deep validation. It does not write to the source or to a recovery target.</summary>
        public static string Check(Source source, Hit hit, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A hit longer than RamLimit (67,108,864 bytes) is reported as found without being
            // loaded.
            if (hit.Length > MemoryTools.RamLimit)
                return "Rozsah nalezen; úplná kontrola překračuje limit RAM 64 MB";
            // Any error inside the try becomes a failure message. OperationCanceledException is
            // the exception: it is rethrown so that cancellation still reaches the caller.
            try
            {
                // Load hands back an array of its own (a clone when the hit has cached bytes), so
                // nothing here can alter the hit's cache.
                byte[] data = MemoryTools.Load(source, hit);
                token.ThrowIfCancellationRequested();
                if (new[] { "jpg", "png", "gif", "bmp" }.Contains(hit.Type))
                    using (var stream = new MemoryStream(data, false))
                    using (var img = Image.FromStream(stream, true, true))
                    {
                        // The limit is 16,777,216 pixels: 4096 × 4096 passes, but 4097 × 4096 does
                        // not. The long cast keeps the product from overflowing int when header
                        // dimensions are huge.
                        if ((long)img.Width * img.Height > 16777216)
                            return "Obrázek: hlavička načtena; rozměry nad limitem kontroly";
                        // Copying into a new Bitmap draws the whole image, so pixel data that
                        // cannot be decoded raises an exception, which the catch turns into a
                        // failure message.
                        using (var pixels = new Bitmap(img))
                            pixels.GetPixel(pixels.Width / 2, pixels.Height / 2);
                        return "Obrázek dekódován: " + img.Width + " × " + img.Height + "; úplnost všech pixelů není zaručena";
                    }
                // The Office Open XML extensions are ZIP packages, so they go through the same
                // entry-by-entry check.
                if (new[] { "zip", "docx", "xlsx", "pptx", "docm", "xlsm", "pptm" }.Contains(hit.Type))
                {
                    long total = 0; int count = 0;
                    foreach (var item in MemoryTools.Zip(data))
                    {
                        token.ThrowIfCancellationRequested();
                        // Sizes come from the central directory, before any inflating. An entry
                        // over PageSize * 128 (8,388,608 bytes), or a running total over RamLimit,
                        // ends the check early and reports how many entries passed. For example,
                        // with 6 MiB entries, ten pass (60 MiB) and the eleventh would reach 66
                        // MiB, so it reports 10.
                        if (item.Size > MemoryTools.PageSize * 128 || total + item.Size > MemoryTools.RamLimit)
                            return "ZIP: " + count + " CRC ověřeno; další položky nad limitem";
                        // Only the absence of an exception matters here: Unpack throws on a size
                        // or CRC mismatch, and the bytes it returns are dropped.
                        MemoryTools.Unpack(data, item, MemoryTools.PageSize * 128);
                        total += item.Size; count++;
                    }
                    return "ZIP: všech " + count + " položek rozbaleno, CRC souhlasí";
                }
                if (hit.Type == "pdf")
                {
                    using (var document = new PdfDocument(data))
                    {
                        // At most the first 20 pages are rendered, and each result is disposed at
                        // once. The message notes when the document has more pages.
                        for (int i = 0; i < Math.Min(document.Pages, 20); i++)
                        {
                            token.ThrowIfCancellationRequested();
                            using (var preview = document.Render(i, 600)) { }
                        }
                        return "PDF: " + document.Pages + " stránek; vykresleno " + Math.Min(document.Pages, 20) + (document.Pages > 20 ? " (limit kontroly)" : "");
                    }
                }
                // Types without a content validator fall back to the status already stored on the
                // hit.
                return hit.Status + "; úplný obsahový validátor tohoto typu není dostupný";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return "Kontrola neprošla: " + ex.Message; }
        }
    }

    /// <summary>
    /// RamLimit (64 MiB) bounds whole-hit loads and ZIP totals. PageSize (64 KiB) sets hash block
    /// sizes and read buffers and scales the ZIP entry limit.
    /// </summary>
    public static class MemoryTools
    {
        public const int RamLimit = 67108864;
        public const int PageSize = 65536;

        /// <summary>
        /// Holds one central-directory entry as read by Zip. Offset points at the entry's local
        /// header, and Packed, Size and Crc are the compressed size, uncompressed size and checksum
        /// that Unpack checks against.
        /// </summary>
        public sealed class ZipItem
        {
            public string Name; public uint Packed, Size, Offset, Crc;
            public ushort Method, Flags;
            public override string ToString() { return Name + "   (" + Size + " B)"; }
        }

        /// <summary>
        /// Returns the hit's whole content as a new array. Cached bytes are cloned; otherwise the
        /// range is read from the source through Metadata.Read.
        /// </summary>
        public static byte[] Load(Source s, Hit h)
        {
            if (h.CachedBytes != null)
            {
                if (h.CachedBytes.Length > RamLimit) throw new IOException("Pro velký snímek RAM použijte HEX po stránkách.");
                return (byte[])h.CachedBytes.Clone();
            }
            // Only a hit with neither Extents nor Inline must lie wholly inside the source. For
            // example, Offset 900 with Length 200 fails on a 1,000-byte source.
            if (h.Length < 0 || h.Length > RamLimit || h.Offset < 0 || (h.Extents == null && h.Inline == null && h.Offset > s.Length - h.Length))
                throw new IOException("Náhled v RAM podporuje nejvýše 64 MB. U většího souboru otevřete vybraný rozsah.");
            // The source is refreshed and the hit verified before the buffer is allocated, so a
            // failure there throws before any read.
            s.Fresh();
            Metadata.Verify(s, h);
            s.ResetCache();
            var bytes = new byte[h.Length];
            // A short read throws instead of returning a partly filled buffer.
            if (Metadata.Read(s, h, 0, bytes, 0, bytes.Length) != bytes.Length) throw new IOException("Neúplné čtení souboru.");
            return bytes;
        }

        /// <summary>
        /// Formats count bytes starting at offset as two uppercase hex digits each,
        /// space-separated, 16 per line. For example, 18 bytes give one full line of 16, a CRLF,
        /// then a line of 2. The caller must keep offset + count within the array.
        /// </summary>
        public static string Hex(byte[] b, int offset, int count)
        {
            var sb = new System.Text.StringBuilder(count * 3);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(i % 16 == 0 ? "\r\n" : " ");
                sb.Append(b[offset + i].ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reverses Hex. Whitespace anywhere is ignored, and digits of either case pair up into
        /// bytes, high nibble first. For example, "4 1\r\n6f" gives 0x41, 0x6F.
        /// </summary>
        public static byte[] ParseHex(string text)
        {
            var bytes = new System.Collections.Generic.List<byte>();
            int high = -1;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c)) continue;
                int n = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
                if (n < 0) throw new FormatException("Neplatný HEX znak: " + c);
                if (high < 0) high = n; else { bytes.Add((byte)((high << 4) | n)); high = -1; }
            }
            // A leftover digit means the count was odd, as in "ABC"; it is rejected, not padded.
            if (high >= 0) throw new FormatException("HEX bajt musí mít dvě číslice.");
            return bytes.ToArray();
        }

        /// <summary>
        /// Writes a copy only after the source has accepted the destination directory.
        /// FileMode.CreateNew throws if the path already exists, so an existing file is never
        /// overwritten.
        /// </summary>
        public static void SaveCopy(Source source, string path, byte[] b)
        {
            source.CheckDestination(Path.GetDirectoryName(Path.GetFullPath(path)));
            // created stays false if opening fails, so the cleanup deletes only a file this call
            // made and never a pre-existing one at the same path.
            bool created = false;
            try {
                using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created = true; f.Write(b, 0, b.Length); }
            } catch { if (created) { try { File.Delete(path); } catch { } } throw; }
        }

        static uint CRC(byte[] b)
        {
            return CompressedFormats.Checksum(b);
        }
        /// <summary>
        /// Parses the central directory into ZipItems without touching entry data.
        /// </summary>
        public static System.Collections.Generic.List<ZipItem> Zip(byte[] b)
        {
            // Scans backwards for the end-of-central-directory signature. The scan starts 22 bytes
            // before the end, the latest place the record can begin, and stops 65,557 bytes before
            // the end, which leaves room for the largest comment. A match counts only if its
            // comment length makes the record end exactly at the buffer end. A buffer under 22
            // bytes matches nothing and throws.
            int end = -1; for (int i = b.Length - 22; i >= Math.Max(0, b.Length - 65557); i--)
                if (BitConverter.ToUInt32(b, i) == 0x06054b50 && i + 22 + BitConverter.ToUInt16(b, i + 20) == b.Length) { end = i; break; }
            if (end < 0) throw new IOException("ZIP: konec archivu nenalezen.");
            // The entry count (offset 10) and the directory start (offset 16) come from the end
            // record, and every header must lie before that record.
            int count = BitConverter.ToUInt16(b, end + 10); long p = BitConverter.ToUInt32(b, end + 16);
            var r = new System.Collections.Generic.List<ZipItem>();
            for (int i = 0; i < count; i++)
            {
                if (p < 0 || p + 46 > end || BitConverter.ToUInt32(b, (int)p) != 0x02014b50) throw new IOException("ZIP: poškozený adresář.");
                // The name, extra and comment lengths at offsets 28, 30 and 32 size the variable
                // part, and the next header follows right after it. For example, a 10-byte name
                // with no extra field or comment advances p by 56.
                int h = (int)p, n = BitConverter.ToUInt16(b, h + 28), x = BitConverter.ToUInt16(b, h + 30), m = BitConverter.ToUInt16(b, h + 32);
                if (p + 46 + n + x + m > end) throw new IOException("ZIP: neplatná délka.");
                // Names are decoded as UTF-8 whatever the flags say.
                r.Add(new ZipItem { Name = System.Text.Encoding.UTF8.GetString(b, h + 46, n), Flags = BitConverter.ToUInt16(b, h + 8), Method = BitConverter.ToUInt16(b, h + 10), Crc = BitConverter.ToUInt32(b, h + 16), Packed = BitConverter.ToUInt32(b, h + 20), Size = BitConverter.ToUInt32(b, h + 24), Offset = BitConverter.ToUInt32(b, h + 42) });
                p += 46 + n + x + m;
            }
            return r;
        }
        /// <summary>
        /// Extracts one entry. Only stored (method 0) and deflated (method 8) data are accepted,
        /// and the bytes are returned only if their length and CRC match the directory.
        /// </summary>
        public static byte[] Unpack(byte[] b, ZipItem item, int limit)
        {
            // Flag bit 0 marks encryption, which is refused.
            if ((item.Flags & 1) != 0) throw new IOException("Šifrovaná položka není podporována.");
            if (item.Size > limit || item.Packed > RamLimit) throw new IOException("Položka přesahuje limit náhledu.");
            // The data start is computed from the local header's own name and extra lengths
            // (offsets 26 and 28), not from the central copy.
            long o = item.Offset; if (o + 30 > b.Length || BitConverter.ToUInt32(b, (int)o) != 0x04034b50) throw new IOException("ZIP: neplatná lokální hlavička.");
            int start = (int)(o + 30 + BitConverter.ToUInt16(b, (int)o + 26) + BitConverter.ToUInt16(b, (int)o + 28));
            if (start < 0 || start + item.Packed > b.Length) throw new IOException("ZIP: data mimo archiv.");
            byte[] bytes;
            // For method 0 the packed stream is read as it is. An unknown method leaves s null;
            // the using statement accepts null, and the next line then rejects it.
            using (var packed = new MemoryStream(b, start, (int)item.Packed, false))
            using (var output = new MemoryStream())
            using (var s = item.Method == 0 ? (Stream)packed : item.Method == 8 ? (Stream)new System.IO.Compression.DeflateStream(packed, System.IO.Compression.CompressionMode.Decompress, true) : null)
            {
                if (s == null) throw new IOException("Nepodporovaná komprese ZIP: " + item.Method);
                var a = new byte[MemoryTools.PageSize / 8]; int n;
                // Output is read in 8,192-byte chunks (PageSize / 8). Reading stops with an error
                // once output would pass either the limit or the declared Size, so an entry cannot
                // inflate beyond its stated size.
                while ((n = s.Read(a, 0, a.Length)) > 0)
                { if (output.Length + n > limit || output.Length + n > item.Size) throw new IOException("ZIP překročil deklarovanou velikost."); output.Write(a, 0, n); }
                bytes = output.ToArray();
            }
            // A result shorter than Size, or one whose CRC differs, fails as well.
            if (bytes.Length != item.Size || CRC(bytes) != item.Crc) throw new IOException("ZIP: obsah nesouhlasí s velikostí nebo CRC.");
            return bytes;
        }

        /// <summary>
        /// Reads count bytes at offset for identity hashing. An image source is read through its
        /// own FileStream, and each chunk is added to BytesRead with Interlocked. A raw source has
        /// its window widened to the whole device for the call, and the finally restores the old
        /// bounds even when Bytes throws.
        /// </summary>
        static byte[] IdentityBytes(Source source, long offset, int count)
        {
            if (!source.Raw) {
                var buffer = new byte[count];
                using (var f = new FileStream(source.PathName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    f.Position = offset; int done = 0;
                    while (done < count) {
                        int n = f.Read(buffer, done, count - done);
                        if (n == 0) throw new IOException("Neúplný identifikační vzorek obrazu.");
                        done += n; System.Threading.Interlocked.Add(ref source.BytesRead, n);
                    }
                }
                return buffer;
            }
            long oldStart = source.WindowStart, oldEnd = source.WindowEnd;
            source.WindowStart = 0; source.WindowEnd = long.MaxValue;
            try { return source.Bytes(offset, count); }
            finally { source.WindowStart = oldStart; source.WindowEnd = oldEnd; }
        }
        /// <summary>
        /// Hashes the .rdmap and .rdsource files next to path. Each file contributes a tag such as
        /// ".rdmap:True" before its contents, so a missing file and an empty file hash differently.
        /// </summary>
        public static string Sidecars(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                foreach (var ext in new[] { ".rdmap", ".rdsource" }) {
                    var file = path + ext;
                    var tag = System.Text.Encoding.UTF8.GetBytes(ext + ":" + File.Exists(file));
                    sha.TransformBlock(tag, 0, tag.Length, tag, 0);
                    if (File.Exists(file)) {
                        using (var stream = File.OpenRead(file)) {
                            var buffer = new byte[PageSize];
                            int count;
                            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) sha.TransformBlock(buffer, 0, count, buffer, 0);
                        }
                    }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
        /// <summary>
        /// Hashes 16 blocks spread across the source, then the length. The step is (Length - block)
        /// / 15: for a 1,048,576-byte source the blocks start at 0, 65,536, … 983,040, and the last
        /// one ends at the end. On other lengths, integer division can leave the last block short
        /// of the end. A source of at most PageSize bytes is hashed whole 16 times.
        /// </summary>
        public static string SampledFingerprint(Source s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                for (int i = 0; i < 16; i++) {
                    int block = (int)Math.Min(PageSize, s.Length);
                    long offset = (s.Length - block) / 15 * i;
                    var b = IdentityBytes(s, offset, block);
                    sha.TransformBlock(b, 0, b.Length, b, 0);
                }
                var len = BitConverter.GetBytes(s.Length);
                sha.TransformFinalBlock(len, 0, len.Length);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
        /// <summary>
        /// Hashes the first and last blocks plus the length bytes in a single SHA-256 pass. On a
        /// source no larger than PageSize, both blocks are the whole content.
        /// </summary>
        public static string Fingerprint(Source s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                int block = (int)Math.Min(PageSize, s.Length);
                var first = IdentityBytes(s, 0, block);
                var last = IdentityBytes(s, Math.Max(0, s.Length - block), block);
                var len = BitConverter.GetBytes(s.Length);
                return BitConverter.ToString(sha.ComputeHash(first.Concat(last).Concat(len).ToArray())).Replace("-", "");
            }
        }
    }
}
