/*
 * Carves files out of a raw byte Source. Scan reads the source in 1 MiB blocks and screens each
 * offset by its first byte. It hands plausible signatures to a per-format walker that returns the
 * candidate's byte length, or 0 to reject it, and accepted candidates become Hit records whose
 * later offsets are skipped unless detailed scanning is requested. Restore copies a hit's bytes
 * into a new file and can hash the stream with SHA-256 to compare it with a re-read of the written
 * file. Both entry points set the shared static Source.Lenient flag around reads and reset it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RecoverDesk
{
    public static class Engine
    {
        /// <summary>
        /// Maximum number of hits Scan collects before it stops early with a diagnostic; it is
        /// public and mutable, so callers may change it between scans.
        /// </summary>
        public static int Limit = DefaultLimit;
        public const int DefaultLimit = 100000;
        public const int MaxLimit = 500000;
        /// <summary>
        /// Eight-byte PNG file signature that Scan compares against a candidate before PNG walks
        /// its chunks.
        /// </summary>
        static readonly byte[] Png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Captures the decimal startxref offset only when it is the last token in the text,
        /// trailing whitespace allowed, so PdfReference must pass text that ends at an end marker.
        /// </summary>
        static readonly Regex PdfStart = new Regex("startxref\\s+(\\d+)\\s*$");
        /// <summary>
        /// Accepts the text at a cross-reference offset if it starts with an xref keyword or an
        /// indirect object header such as "12 0 obj".
        /// </summary>
        static readonly Regex PdfTarget = new Regex("^\\s*(xref\\b|\\d+\\s+\\d+\\s+obj\\b)");
        /// <summary>
        /// Upper bound on any carved length and on how far a walker may travel from its start: 16
        /// &lt;&lt; 30 = 17,179,869,184 bytes (16 GiB).
        /// </summary>
        static long Max { get { return 16L << 30; } }
        /// <summary>
        /// Reads four bytes starting at p as a big-endian unsigned integer; bytes 00 00 00 0D give
        /// 13.
        /// </summary>
        static uint BE(byte[] b, int p) { return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3]; }
        static uint LE(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
        static uint Crc(uint value, byte[] b, int start, int count)
        {
            return CompressedFormats.Update(value, b, start, count);
        }
        /// <summary>
        /// Returns false instead of throwing when the signature would run past the end of the
        /// array.
        /// </summary>
        static bool Match(byte[] b, int p, byte[] signature)
        {
            if (p + signature.Length > b.Length) return false;
            for (int i = 0; i < signature.Length; i++) if (b[p + i] != signature[i]) return false;
            return true;
        }
        /// <summary>
        /// Walks PNG chunks (4-byte big-endian length, 4-byte type, data, 4-byte check value) from
        /// just after the signature and returns the byte count through IEND, or 0 on any structural
        /// failure. The first chunk must be a 13-byte IHDR with nonzero width and height, an IDAT
        /// must appear before IEND, and every chunk's stored value must match the computed one.
        /// </summary>
        static long PNG(Source s, long pos, CancellationToken token)
        {
            long p = pos + 8; bool seenHeader=false, seenData=false; byte[] buffer=new byte[65536];
            while (p + 12 <= s.Length && p - pos < Max)
            {
                token.ThrowIfCancellationRequested();
                byte[] head = s.Bytes(p, 8); uint len = BE(head, 0); string type = Encoding.ASCII.GetString(head, 4, 4);
                // The 12 bytes are the length, type and trailing check fields around the data; a
                // declared length that runs past the source or past Max rejects the candidate
                // before any data is read.
                if (len > Max || p + 12 + len > s.Length || p + 12 + len - pos > Max) return 0;
                if (!seenHeader)
                {
                    if (type != "IHDR" || len != 13) return 0;
                    // Bounded full header read and simple dimension validation.
                    byte[] ihdr = s.Bytes(p + 8, 13);
                    if (BE(ihdr, 0) == 0 || BE(ihdr, 4) == 0) return 0;
                    seenHeader=true;
                }
                // The running value covers the four type bytes first and then the data; it is
                // seeded with 0xffffffff and inverted before comparison with the stored big-endian
                // field.
                uint crc = Crc(0xffffffff, head, 4, 4);
                long data = p + 8; long left = len;
                // Data is streamed through the 64 KiB buffer, so a chunk of any length up to Max
                // is checked without being held in memory whole.
                while (left > 0)
                {
                    token.ThrowIfCancellationRequested();
                    int n = (int)Math.Min(left, buffer.Length);
                    s.Read(data, buffer, 0, n);
                    crc = Crc(crc, buffer, 0, n);
                    data += n; left -= n;
                }
                if (((crc ^ 0xffffffff) != BE(s.Bytes(data, 4), 0))) return 0;
                if (type == "IDAT") seenData = true;
                // Skips the 4-byte stored value that follows the data.
                p = data + 4;
                if (type=="IEND")
                {
                    if (len!=0 || !seenData) return 0;
                    return p - pos;
                }
            }
            return 0;
        }
        /// <summary>
        /// Walks JPEG markers from just after the two-byte start marker and returns the length
        /// through the end-of-image marker 0xD9. That marker counts only after a frame header and a
        /// start-of-scan segment were seen. Length-bearing segments are skipped by their big-endian
        /// length, and inside scan data bytes other than 0xFF are passed over.
        /// </summary>
        static long JPEG(Source s, long pos, CancellationToken token)
        {
            long p = pos + 2;
            bool seenFrame = false, seenScan = false, inScan = false;
            int work = 0;
            while (p < s.Length && p - pos < Max)
            {
                // Cancellation is polled once every 4096 iterations because inside scan data this
                // loop runs once per byte.
                if (((++work) & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                byte b = s.Byte(p++);
                if (inScan && b != 0xFF) continue;
                if (b != 0xFF) return 0;
                byte marker;
                // Any run of 0xFF fill bytes before a marker is consumed here, so FF FF D9 is read
                // as marker 0xD9.
                do
                {
                    if (p >= s.Length) return 0;
                    marker = s.Byte(p++);
                } while (marker == 0xFF);
                // Inside scan data 0xFF 0x00 is a stuffed byte, not a marker, so scanning
                // continues in the entropy-coded data.
                if (inScan && marker == 0)
                {
                    continue;
                }
                if (marker >= 0xD0 && marker <= 0xD7)
                {
                    continue;
                }
                if (marker == 0xD9)
                {
                    if (!seenFrame || !seenScan) return 0;
                    return p - pos;
                }
                // Every marker that reaches this point ends any scan data; a nested start marker
                // or the reserved values 0x00 and 0x01 reject the stream.
                inScan = false;
                if (marker == 0xD8 || marker == 0x00 || marker == 0x01) return 0;
                byte[] len = s.Bytes(p, 2);
                int segment = (len[0] << 8) | len[1];
                // The segment length counts its own two bytes, so p + segment lands on the next
                // marker: for bytes 00 11 the segment is 17 bytes and p advances by 17. A length
                // below 2 cannot hold itself and is rejected.
                if (segment < 2 || p + segment > s.Length || p + segment - pos > Max) return 0;
                // Restart markers 0xFFD0..0xFFD7 were handled
                // above. SOF0..SOF3, SOF5..SOF7, SOF9..SOF11 and
                // SOF13..SOF15 are JPEG frame headers; neither DHT (0xFFC4)
                // nor DAC (0xFFCC) is a frame header.
                if ((marker >= 0xC0 && marker <= 0xC3) || (marker >= 0xC5 && marker <= 0xC7) || (marker >= 0xC9 && marker <= 0xCB) || (marker >= 0xCD && marker <= 0xCF))
                {
                    // A frame header is at least 8 bytes including the length field; shorter ones
                    // reject the stream.
                    if (segment < 8) return 0;
                    seenFrame = true;
                }
                if (marker == 0xDA)
                {
                    if (!seenFrame) return 0;
                    seenScan = true;
                    inScan = true;
                }
                p += segment;
            }
            return 0;
        }

        /// <summary>
        /// Returns the absolute offset of the first occurrence of signature in [start, end), or -1.
        /// Each pass advances by n - signature.Length + 1, leaving an overlap so a match straddling
        /// two reads is still found; with n = 65552 and a 4-byte signature the next read starts
        /// 65549 bytes later.
        /// </summary>
        static long Find(Source s, long start, long end, byte[] signature, CancellationToken token)
        {
            byte[] b = new byte[65536 + 16];
            long p = start;
            while (p < end)
            {
                token.ThrowIfCancellationRequested();
                int n = s.Read(p, b, 0, (int)Math.Min(b.Length, end - p));
                for (int i = 0; i + signature.Length <= n; i++) if (Match(b, i, signature)) return p + i;
                // A read no longer than the signature cannot yield a further match, and without
                // this break the advance below would be zero or negative.
                if (n <= signature.Length) break;
                p += n - signature.Length + 1;
            }
            return -1;
        }
        /// <summary>
        /// Finds an end-of-central-directory record after pos and accepts it only when it describes
        /// one single-disk archive. Its central directory must end exactly at the record, and every
        /// entry must point at a local header before that directory. Returns the length through the
        /// trailing comment; type becomes docx, xlsx or pptx when an entry name has the matching
        /// prefix and otherwise stays zip.
        /// </summary>
        static long ZIP(Source s, long pos, CancellationToken token, out string type)
        {
            type = "zip"; long p=pos+4; long max=Math.Min(s.Length,pos+Max);
            while (p < max)
            {
                // Each rejected record leads to p++ and a new search from the next byte.
                p=Find(s,p,max,new byte[]{80,75,5,6},token); if(p<0)return 0;
                if (p + 22 > max) return 0;
                byte[] e = s.Bytes(p, 22);
                int count = BitConverter.ToUInt16(e, 10);
                int comment = BitConverter.ToUInt16(e, 20);
                uint centralSize = LE(e, 12), central = LE(e, 16);
                // The record is 22 fixed bytes followed by a comment whose 16-bit length sits at
                // offset 20.
                long containerEnd = p + 22 + comment;
                // Disk numbers at 4 and 6 must be zero, the per-disk entry count at 8 must equal
                // the total at 10 (0xFFFF is excluded), and the central directory offset at 16
                // plus its size at 12, both relative to pos, must land exactly on the record.
                if (BitConverter.ToUInt16(e,4) == 0 && BitConverter.ToUInt16(e,6) == 0 &&
                    count > 0 && count != 0xFFFF && BitConverter.ToUInt16(e,8) == count &&
                    pos + central + centralSize == p && containerEnd <= max)
                {
                    long entry = pos + central; bool valid = true;
                    for (int i=0;i<count;i++)
                    {
                        token.ThrowIfCancellationRequested();
                        if(entry + 46 > p) { valid = false; break; }
                        byte[] c = s.Bytes(entry, 46);
                        if (LE(c, 0) != 0x02014b50) { valid = false; break; }
                        int nameLength = BitConverter.ToUInt16(c, 28);
                        int extraLength = BitConverter.ToUInt16(c, 30);
                        int commentLength = BitConverter.ToUInt16(c, 32);
                        uint local = LE(c, 42), compressed = LE(c, 20);
                        // Each 46-byte central entry is followed by its name, extra field and
                        // comment, which must all end before the record; the local header it
                        // references must start before the central directory.
                        if (entry + 46 + nameLength + extraLength + commentLength > p || pos + local + 30 > pos + central) { valid = false; break; }
                        byte[] h = s.Bytes(pos + local, 30);
                        if (LE(h, 0) != 0x04034b50 || pos + local + 30 + BitConverter.ToUInt16(h, 26) + BitConverter.ToUInt16(h, 28) + compressed > pos + central) { valid = false; break; }
                        string name = Encoding.UTF8.GetString(s.Bytes(entry + 46, nameLength));
                        // A later matching name overwrites an earlier one, so the type follows the
                        // last entry with one of these prefixes.
                        if (name.StartsWith("word/")) type = "docx"; else if (name.StartsWith("xl/")) type = "xlsx"; else if (name.StartsWith("ppt/")) type = "pptx";
                        entry += 46 + nameLength + extraLength + commentLength;
                    }
                    // entry == p confirms the entries exactly fill the declared central directory.
                    if (valid && entry == p) return containerEnd - pos;
                }
                p++;
            }
            return 0;
        }
        /// <summary>
        /// Validates the format chosen by kind and returns its byte length or 0; type may be
        /// refined (riff into wav, avi or webp; mp4 into heic or avif; pe into exe or dll). Lengths
        /// come from a declared total size where the format has one, otherwise from walking records
        /// to a terminator.
        /// </summary>
        static long Extra(Source s, long pos, string kind, CancellationToken token, out string type)
        {
            type = kind; long p = pos; byte[] b;
            if (kind == "bmp")
            {
                // Fields are read little-endian from the 54-byte header: file size at 2, pixel
                // offset at 10, DIB header size at 14, width and height at 18 and 22.
                b = s.Bytes(pos, 54); uint size = LE(b, 2), off = LE(b, 10), dib = LE(b, 14); int width = BitConverter.ToInt32(b, 18), height = BitConverter.ToInt32(b, 22);
                if (size < 54 || size > Max || pos + size > s.Length || off < 14 + dib || off >= size || width <= 0 || height == 0 || BitConverter.ToUInt16(b, 26) != 1) return 0;
                int bits = BitConverter.ToUInt16(b, 28); uint comp = LE(b, 30);
                // A negative height marks a top-down bitmap, so its magnitude is used for the row
                // count.
                long h = Math.Abs((long)height);
                if (LE(b, 6) != 0 || !(new uint[]{40, 52, 56, 108, 124}).Contains(dib) || !(new int[]{1, 4, 8, 16, 24, 32}).Contains(bits) || comp > 6 || width > 65535 || h > 65535) return 0;
                // Rows are padded to a 4-byte multiple: width 3 at 24 bits gives (72 + 31) / 32 *
                // 4 = 12 bytes per row. For uncompressed (0) and bitfield (3) data the declared
                // size must cover off + need with at most 4096 extra bytes; other compression may
                // be smaller but not larger.
                long rowBytes = ((long)width * bits + 31) / 32 * 4, need = rowBytes * h;
                if ((comp == 0 || comp == 3) && (size < off + need || size > off + need + 4096)) return 0;
                if (comp != 0 && comp != 3 && size > off + need + 4096) return 0;
                return size;
            }
            if (kind == "riff")
            {
                b = s.Bytes(pos, 12); string form = Encoding.ASCII.GetString(b, 8, 4);
                type = form == "WAVE" ? "wav" : form == "AVI " ? "avi" : form == "WEBP" ? "webp" : null;
                // The RIFF size field at 4 excludes the 8-byte header, hence the +8; form types
                // other than the three listed reject the candidate.
                long size = (long)LE(b, 4) + 8; if (type == null || size < 12 || size > Max || pos + size > s.Length) return 0;
                p = pos + 12;
                while (p + 8 <= pos + size)
                {
                    token.ThrowIfCancellationRequested();
                    b = s.Bytes(p, 8);
                    long n = LE(b, 4);
                    // Chunks are padded to even length: a chunk declaring 5 bytes advances p by 8
                    // + 5 + 1 = 14. The walk must end exactly at the declared size.
                    p += 8 + n + (n & 1);
                    if (p > pos + size) return 0;
                }
                if (p != pos + size) return 0;
                return size;
            }
            if (kind == "gif")
            {
                b = s.Bytes(pos, 13);
                if (BitConverter.ToUInt16(b, 6) == 0 || BitConverter.ToUInt16(b, 8) == 0) return 0;
                p = pos + 13;
                // A global color table follows when bit 0x80 is set, sized 3 * 2^(N+1) bytes from
                // the low three bits; N = 7 gives 768 bytes.
                if ((b[10] & 0x80) != 0) p += 3L * (1 << ((b[10] & 7) + 1));
                bool seenImage = false;
                // Blocks are read until the 0x3B trailer, which counts only after at least one
                // image descriptor; an extension (0x21) skips its label byte, and any other
                // introducer rejects the file.
                while (p < s.Length && p - pos < Max)
                {
                    token.ThrowIfCancellationRequested();
                    int code = s.Byte(p++);
                    if (code == 0x3B)
                    {
                        if (!seenImage) return 0;
                        return p - pos;
                    }
                    if (code == 0x21) { p++; }
                    else if (code == 0x2C)
                    {
                        b = s.Bytes(p, 9); p += 9;
                        // A local color table on an image descriptor is sized the same way from
                        // its own packed byte.
                        if ((b[8] & 0x80) != 0) p += 3L * (1 << ((b[8] & 7) + 1));
                        int lzwSize = s.Byte(p++);
                        if (lzwSize < 2 || lzwSize > 8) return 0;
                        seenImage = true;
                    }
                    else return 0;
                    // Extensions and image data both continue as length-prefixed sub-blocks ending
                    // in a zero-length one.
                    while (p < s.Length && p - pos < Max)
                    {
                        token.ThrowIfCancellationRequested();
                        int n = s.Byte(p++);
                        if (n == 0) break;
                        p += n;
                    }
                    if (p > s.Length || p - pos > Max) return 0;
                }
                return 0;
            }
            // The start header's value at 8 covers the 20 bytes from offset 12 (next-header
            // offset, size and check value). The next header is then streamed and compared with
            // the value at 28, and the result length is 32 + offset + size.
            if (kind == "7z") { b=s.Bytes(pos,32); if ((Crc(0xffffffff,b,12,20) ^ 0xffffffff) != LE(b,8)) return 0; ulong nextOffset=BitConverter.ToUInt64(b,12),nextSize=BitConverter.ToUInt64(b,20); if(nextOffset>(ulong)Max||nextSize>(ulong)Max||nextOffset+nextSize+32>(ulong)Max) return 0; long end=pos+32+(long)nextOffset+(long)nextSize; if(end>s.Length) return 0; uint crc=0xffffffff; byte[] tmp=new byte[65536]; p=pos+32+(long)nextOffset; while(p<end){token.ThrowIfCancellationRequested(); int n=(int)Math.Min(tmp.Length,end-p); s.Read(p,tmp,0,n); crc=Crc(crc,tmp,0,n);p+=n;} if((crc^0xffffffff)!=LE(b,28))return 0; return end-pos; }
            // The declared size at 8 and the first-file offset at 16 must fit in the source, the
            // fields at 4, 12 and 20 must be zero, bytes 24 and 25 must be 3 and 1, and the 16-bit
            // counts at 26 and 28 must be nonzero; no contents are checked.
            if (kind == "cab") { b=s.Bytes(pos,36); uint size=LE(b,8), first=LE(b,16); if(size<36||size>Max||pos+size>s.Length||first<36||first>=size||LE(b,4)!=0||LE(b,12)!=0||LE(b,20)!=0||b[24]!=3||b[25]!=1||BitConverter.ToUInt16(b,26)==0||BitConverter.ToUInt16(b,28)==0)return 0; return size; }
            // Follows the pages of a single logical stream: the first page must carry flag 2 and
            // fixes the serial number at 14, later pages must share it, and the page with flag 4
            // ends the stream.
            if (kind == "ogg")
            {
                bool seenFirst = false;
                uint serial = 0;
                while (p + 27 <= s.Length && p - pos < Max)
                {
                    token.ThrowIfCancellationRequested();
                    b = s.Bytes(p, 27);
                    if (Encoding.ASCII.GetString(b, 0, 4) != "OggS" || b[4] != 0) return 0;
                    if (!seenFirst) { if ((b[5] & 2) == 0) return 0; serial = LE(b, 14); }
                    else if (LE(b, 14) != serial) return 0;
                    int segments = b[26];
                    int total = 0;
                    byte[] lacing = s.Bytes(p + 27, segments);
                    foreach (byte v in lacing) total += v;
                    // A page is 27 header bytes plus one lacing byte per segment plus the sum of
                    // those lacing values; 3 segments of 255, 255 and 10 give 27 + 3 + 520 = 550
                    // bytes.
                    p += 27 + segments + total;
                    if (p > s.Length || p - pos > Max) return 0;
                    seenFirst = true;
                    if ((b[5] & 4) != 0) return p - pos;
                }
                return 0;
            }
            // Walks top-level boxes while the type is one of the known names. An unknown type, a
            // size under the header size (including 0) or an overrun ends the walk, and the length
            // so far is returned only if ftyp, mdat and either meta or moov were seen.
            if (kind == "mp4")
            {
                bool ftyp=false, media=false, metadata=false;
                while (p + 8 <= s.Length && p - pos < Max)
                {
                    token.ThrowIfCancellationRequested();
                    b = s.Bytes(p, 8);
                    long size = BE(b, 0);
                    string boxType = Encoding.ASCII.GetString(b, 4, 4);
                    if (!new[]{"meta","ftyp","mdat","moov","free","skip","wide","uuid","pdin","moof","mfra","sidx","styp"}.Contains(boxType)) break;
                    int header = 8;
                    // A 32-bit size of 1 means a 64-bit size follows the type, making the header
                    // 16 bytes.
                    if (size == 1)
                    {
                        ulong extended = ((ulong)BE(s.Bytes(p + 8, 8), 0) << 32) | BE(s.Bytes(p + 8, 8), 4);
                        if (extended > (ulong)Max) return 0;
                        size = (long)extended;
                        header = 16;
                    }
                    if (size < header || p + size > s.Length || p + size - pos > Max) break;
                    if (boxType == "ftyp")
                    {
                        if (ftyp || size < 16) return 0;
                        ftyp = true;
                        string major = Encoding.ASCII.GetString(s.Bytes(p + 8, 4));
                        // The major brand just after the ftyp header refines the type; any other
                        // brand leaves it as the kind passed in.
                        if (new[]{"heic","heix","hevc","hevx","mif1","msf1"}.Contains(major)) type = "heic";
                        if (major == "avif" || major == "avis") type = "avif";
                    }
                    if (boxType == "meta") metadata = true;
                    if (boxType == "mdat") media = true;
                    if (boxType == "moov") metadata = true;
                    p += size;
                }
                if (!ftyp || !media || !metadata) return 0;
                return p - pos;
            }
            // Sizes a PE image as the greatest of three ends: the header size at optional-header
            // offset 60, the end of each section's raw data, and the end of the certificate table.
            // The result must fit within Max and the source.
            if (kind == "pe")
            {
                b = s.Bytes(pos, 64);
                // The offset of the PE header is stored at 60 in the 64-byte DOS header and is
                // limited to 1 MiB.
                uint peOffset = LE(b, 60);
                if (peOffset < 64 || peOffset > 1048576 || pos + peOffset + 24 > s.Length) return 0;
                b = s.Bytes(pos + peOffset, 24);
                if (LE(b, 0) != 0x00004550) return 0;
                int sections = BitConverter.ToUInt16(b, 6), optionalSize = BitConverter.ToUInt16(b, 20), characteristics = BitConverter.ToUInt16(b, 22);
                if (sections < 1 || sections > 96 || optionalSize < 96 || optionalSize > 4096) return 0;
                byte[] opt = s.Bytes(pos + peOffset + 24, optionalSize);
                int magic = BitConverter.ToUInt16(opt, 0);
                if (magic != 0x010b && magic != 0x020b) return 0;
                // Section headers, 40 bytes each, start right after the optional header; the
                // header size must cover them, and so must every raw data offset.
                long end = LE(opt, 60), sectionBase = peOffset + 24L + optionalSize;
                if (end < sectionBase + 40L * sections) return 0;
                for (int i=0;i<sections;i++)
                {
                    token.ThrowIfCancellationRequested();
                    byte[] sec=s.Bytes(pos+sectionBase+40L*i,40);
                    long raw=LE(sec,16), rawOffset=LE(sec,20);
                    if (raw > 0)
                    {
                        if (rawOffset < sectionBase + 40L*sections || rawOffset + raw > Max) return 0;
                        end = Math.Max(end, rawOffset + raw);
                    }
                }
                // The data directory begins at 96 in the 32-bit optional header and at 112 in the
                // 64-bit one; the entry at +32 is the fifth 8-byte entry, and its offset is a file
                // position.
                int directories = magic == 0x010b ? 96 : 112;
                if (optionalSize >= directories + 40)
                {
                    long certificateOffset = LE(opt, directories + 32), certificateSize = LE(opt, directories + 36);
                    if (certificateOffset > 0) end = Math.Max(end, certificateOffset + certificateSize);
                }
                // Characteristics flag 0x2000 marks a DLL.
                type = (characteristics&0x2000)!=0?"dll":"exe";
                if (end <= 0 || end > Max || pos + end > s.Length) return 0;
                return end;
            }
            // Walks 512-byte headers, verifying each checksum and skipping the entry's data
            // rounded up to 512 bytes; the archive ends at two consecutive zero blocks after at
            // least one entry.
            if (kind == "tar")
            {
                p = pos; int entries = 0;
                while (p + 512 <= s.Length && p - pos < Max)
                {
                    token.ThrowIfCancellationRequested();
                    b=s.Bytes(p,512);
                    if (b.All(c=>c==0))
                    {
                        if(p+1024<=s.Length && entries>0 && s.Bytes(p+512,512).All(c=>c==0)) return p+1024-pos;
                        return 0;
                    }
                    long sum=0;
                    // The checksum is the byte sum of the header with its own 8-byte field counted
                    // as spaces (8 * 32 = 256).
                    for(int i=0;i<512;i++)sum += (i>=148&&i<156) ? 32 : b[i];
                    long read; long size;
                    // Checksum and size are octal text padded with spaces or NULs; any parse
                    // failure rejects the candidate, and an empty size field counts as 0.
                    try{string checksumText=Encoding.ASCII.GetString(b,148,8).Trim(' ', '\0');read=Convert.ToInt64(checksumText,8); string sizeText=Encoding.ASCII.GetString(b,124,12).Trim(' ', '\0');size=sizeText.Length==0?0:Convert.ToInt64(sizeText,8);}catch{return 0;}
                    if(sum!=read || size<0 || size>Max)return 0;
                    // Data occupies whole blocks: size 1000 rounds to 1024, so p moves 1536 bytes
                    // past the header start.
                    p += 512 + ((size + 511) / 512) * 512; entries++;
                }
                return 0;
            }
            // Counts brace depth from the opening brace and returns the length through the brace
            // that brings depth back to zero. A backslash causes the next byte to be ignored, so
            // escaped braces do not count, and scanning stops after 16 MiB.
            if (kind == "rtf")
            {
                int depth=0; bool skip=false;
                while(p<s.Length && p-pos<16L<<20){if(((p-pos) & 4095) == 0) token.ThrowIfCancellationRequested(); int c=s.Byte(p++); if(skip){skip=false;continue;} if(c=='\\'){skip=true;continue;} if(c=='{')depth++; if(c=='}' && --depth==0)return p-pos;} return 0;
            }
            return 0;
        }

        /// <summary>
        /// Searches [start, end) for a percent sign that starts one of two five-byte tokens and
        /// returns its absolute offset. Kind 1 is the token PDF treats as an end marker and kind 2
        /// the token that makes PDF stop. Reads overlap by 4 bytes so a token across a read
        /// boundary is still found.
        /// </summary>
        static long PdfToken(Source s, long start, long end, CancellationToken token, out int kind)
        {
            kind = 0;
            byte[] b = new byte[65536 + 8]; long p = start;
            while (p < end)
            {
                token.ThrowIfCancellationRequested();
                int n = s.Read(p, b, 0, (int)Math.Min(b.Length, end - p));
                for (int i = 0; i + 5 <= n; i++)
                {
                    if (b[i]!=37) continue;
                    if (b[i+1]==37 && b[i+2]==69 && b[i+3]==79 && b[i+4]==70) { kind=1; return p+i; }
                    if (b[i+1]==80 && b[i+2]==68 && b[i+3]==70 && b[i+4]==45) { kind=2; return p+i; }
                }
                if (n <= 5) break;
                p += n - 4;
            }
            return -1;
        }

        /// <summary>
        /// Reads up to 2048 bytes ending at eof, but never before at, and returns the startxref
        /// number found there as text, or null. The number is an offset from at; it must be
        /// positive, lie before eof and point at text that PdfTarget accepts.
        /// </summary>
        static string PdfReference(Source source, long at, long eof)
        {
            long left = Math.Max(at, eof - 2048);
            string tail = Encoding.ASCII.GetString(source.Bytes(left, (int)(eof - left)));
            Match m = PdfStart.Match(tail);
            long value;
            if (!m.Success || !Int64.TryParse(m.Groups[1].Value, out value) || value <= 0 || value >= eof - at) return null;
            // At most 64 bytes at the target are decoded, fewer when the target is close to eof.
            int length = (int)Math.Min(64L, eof - at - value);
            if (!PdfTarget.IsMatch(Encoding.ASCII.GetString(source.Bytes(at + value, length)))) return null;
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Returns the length of the PDF starting at at, or 0. A linearized file whose declared
        /// length ends with an end marker is accepted directly. Otherwise the first end marker with
        /// a valid startxref is taken, and up to 32 following incremental updates are added if each
        /// trailer names the previous startxref through /Prev.
        /// </summary>
        static long PDF(Source source, long at, CancellationToken token)
        {
            long max = Math.Min(source.Length, at + Max);
            int head = (int)Math.Min(2048L, max - at);
            string text = Encoding.ASCII.GetString(source.Bytes(at, head));
            // The linearization dictionary must appear in the first 2048 bytes; its /L value is
            // taken as the whole length when above 64 and within range, and the last 1024 bytes
            // before it must end with %%EOF and optional whitespace.
            Match linearized = Regex.Match(text, "/Linearized\\b[^>]*?/L\\s+(\\d+)");
            long length;
            if (linearized.Success && Int64.TryParse(linearized.Groups[1].Value, out length) && length > 64 && length <= max - at)
            {
                long tailStart = Math.Max(at, at + length - 1024);
                string primary = Encoding.ASCII.GetString(source.Bytes(tailStart, (int)(at + length - tailStart)));
                if (Regex.IsMatch(primary, "%%EOF\\s*$")) return length;
            }
            long last = -1, body = at + 5; string next = null; int kind;
            while (body < max)
            {
                long eof = PdfToken(source, body, max, token, out kind);
                // Reaching a second header before any valid end marker means this candidate has no
                // trailer of its own.
                if (eof < 0 || kind == 2) return 0;
                next = PdfReference(source, at, eof);
                if (next != null) { last = eof; break; }
                body = eof + 5;
            }
            if (last < 0) return 0;
            // The end marker is five bytes long, so off points just past it; with the marker at at
            // + 1000 the result is 1005.
            long off = last + 5;
            for (int depth = 0; depth < 32; depth++)
            {
                token.ThrowIfCancellationRequested(); long p = off;
                while (p < max && p-off < 1024 && new byte[] { 9, 10, 12, 13, 32 }.Contains(source.Byte(p))) p++;
                if (p >= max) break;
                string afterEof = Encoding.ASCII.GetString(source.Bytes(p, (int)Math.Min(100, max - p)));
                // An update must begin with an object, an xref keyword or a comment; the class
                // excludes P and % so that a new header or another end marker is not taken as
                // content.
                if (!Regex.IsMatch(afterEof, @"^(\d+\s+\d+\s+obj\b|xref\b|%[^P%])")) break;
                // Each update's end marker is searched no farther than 64 MiB ahead.
                long eof = PdfToken(source, p, Math.Min(max, p+64L*1024*1024), token, out kind);
                if (eof < 0 || kind != 1) break;
                long left = Math.Max(p, eof - 65536);
                string tail = Encoding.ASCII.GetString(source.Bytes(left, (int)(eof - left)));
                string parent = PdfReference(source, at, eof);
                // The new trailer's tail, up to 64 KiB, must contain /Prev followed by the
                // previous startxref value; otherwise the chain stops at the last accepted marker.
                if (parent == null || !Regex.IsMatch(tail, @"/Prev\s+" + next + "\\b")) break;
                next = parent;
                last = eof; off = last + 5;
            }
            return off - at;
        }

        /// <summary>
        /// Fallback for PNGs that failed full validation. It needs at least 33 bytes (signature
        /// plus a 25-byte IHDR chunk), then follows chunk lengths without checking stored values
        /// for at most DefaultLimit chunks, returning the length through IEND.
        /// </summary>
        static long PartialPng(Source s, long at, CancellationToken token)
        {
            if (at > s.Length - 33) return 0;
            byte[] h=s.Bytes(at + 8, 8);
            if (BE(h,0) != 13 || Encoding.ASCII.GetString(h,4,4) != "IHDR") return 0;
            long p=at+8;
            // p + 12 > s.Length - n is the same test as p + 12 + n > s.Length.
            for(int i=0;i<DefaultLimit && p+12<=s.Length;i++){ token.ThrowIfCancellationRequested(); byte[] b=s.Bytes(p,8); long n=BE(b,0); if(n>Max || p+12>s.Length-n)return 0; p+=12+n; if(Encoding.ASCII.GetString(b,4,4)=="IEND"){if(n!=0)return 0; return p-at;}} return 0;
        }

        /// <summary>
        /// Scans [startOffset, endOffset) for the requested types, reporting each kept hit through
        /// onFound and progress through progress(position, source length, hit count); an endOffset
        /// below zero means the end of the source.
        /// </summary>
        public static List<Hit> Scan(Source source, HashSet<string> types, CancellationToken token, Action<long, long, int> progress, Action<Hit> onFound = null, long startOffset = 0, bool detailed = false, bool includePartial=false, long endOffset = -1, Func<Hit,bool> keep = null)
        {
            long end = endOffset < 0 ? source.Length : Math.Min(source.Length, endOffset);
            List<Hit> found = new List<Hit>();
            // Reads are up to 32 bytes longer than the 1 MiB visited per block, so header tests
            // near the block end (rel + 8 <= count) can see bytes of the next block and buf[rel +
            // 4] stays inside the array.
            byte[] buf = new byte[1048576 + 32];
            if (startOffset < 0 || startOffset > source.Length) throw new IOException("Neplatný začátek skenu.");
            long off = startOffset, nextAllowed = startOffset;
            // lead marks first bytes worth testing; with "extra" enabled, every position whose
            // fifth byte is 'f' (for ftyp) and every 512-aligned offset (for tar) is tested as
            // well.
            bool others = types.Contains("extra"); bool[] lead = new bool[256];
            lead[137] = types.Contains("png"); lead[255] = types.Contains("jpg"); lead[80] = types.Contains("zip");
            lead[37]=types.Contains("pdf");
            if (others) foreach (int x in new int[]{66,82,71,55,77,79,123,208,73,31}) lead[x] = true;
            Stopwatch watch = Stopwatch.StartNew();
            while (off < end)
            {
                token.ThrowIfCancellationRequested();
                // Block reads run with Source.Lenient set; the previous value is restored in both
                // the catch and the finally.
                bool lenient = Source.Lenient; Source.Lenient = true;
                int count;
                try { count = source.Read(off, buf, 0, (int)Math.Min(buf.Length, end - off)); }
                catch (IOException ex)
                {
                    Source.Lenient = lenient;
                    // A disconnected source ends the scan; other read errors are logged and the
                    // whole 1 MiB block is skipped.
                    if (ex is SourceDisconnectedException) throw;
                    source.Diagnostics.Add("Přeskočený blok skenu: " + ex.Message);
                    off = Math.Min(end, off + 1048576L);
                    progress(off, source.Length, found.Count);
                    continue;
                }
                finally { Source.Lenient = lenient; }
                int visitLimit = (int)Math.Min(1048576L, end - off);
                for (int rel = 0; rel < visitLimit; rel++)
                {
                    if ((rel & 16383) == 0) token.ThrowIfCancellationRequested();
                    long candidateOffset = off + rel;
                    // Positions inside the previous hit are passed in one step: if nextAllowed is
                    // 5000 bytes ahead, rel grows by 4999 and the loop increment lands on
                    // nextAllowed.
                    if (candidateOffset < nextAllowed) { int allowed=(int)Math.Min(nextAllowed-candidateOffset,visitLimit-rel)-1; if(allowed>0)rel+=allowed; continue; }
                    if (!(lead[buf[rel]] || (others && (buf[rel + 4] == 102 || (candidateOffset & 511) == 0))))
                        continue;
                    // Default status text; the pdf and extra branches replace it, and partial PNG
                    // recovery sets its own.
                    string kind = null, status = "Struktura ověřena; obsah nepotvrzen";
                    long length=0;
                    try
                    {
                        // Each branch checks the first byte, that the type is enabled and that the
                        // signature lies within the bytes read before it calls its walker; only
                        // the first matching branch runs.
                        if (buf[rel]==137&&types.Contains("png")&&rel+8<=count&&Match(buf,rel,Png)){kind="png";length=PNG(source,candidateOffset,token);}
                        else if (buf[rel]==255&&types.Contains("jpg")&&rel+3<=count&&buf[rel+1]==0xD8&&buf[rel+2]==0xFF)
                        {kind="jpg";length=JPEG(source,candidateOffset,token);}
                        else if (buf[rel]==80&&types.Contains("zip")&&rel+4<=count&&(Match(buf,rel,new byte[]{80,75,3,4})||Match(buf,rel,new byte[]{80,75,5,6})||Match(buf,rel,new byte[]{80,75,6,6})))
                        {length = Archive64.Validate(source, candidateOffset, token, out kind);}
                        else if (buf[rel]==37&&types.Contains("pdf")&&rel+5<=count&&Match(buf,rel,System.Text.Encoding.ASCII.GetBytes("%PDF-")))
                        {kind="pdf"; length=PDF(source,candidateOffset,token); status="PDF: konec včetně rozpoznaných inkrementálních revizí; ověřte náhledem";}
                        else if (others)
                        {
                            string special = null;
                            // Formats are tried in order; a 512-aligned tar candidate is confirmed
                            // by five bytes read from the source 257 bytes past the candidate.
                            if (buf[rel]==66 && rel+2<=count && buf[rel+1]==77) special="bmp";
                            else if (buf[rel]==82 && rel+4<=count && Match(buf,rel,Encoding.ASCII.GetBytes("RIFF"))) special="riff";
                            else if (buf[rel]==71 && rel+6<=count && (Match(buf,rel,Encoding.ASCII.GetBytes("GIF87a")) || Match(buf,rel,Encoding.ASCII.GetBytes("GIF89a")))) special="gif";
                            else if (buf[rel]==55 && rel+6<=count && Match(buf,rel,new byte[]{55,0x7A,0xBC,0xAF,0x27,0x1C})) special="7z";
                            else if (buf[rel]==77 && rel+4<=count && Match(buf,rel,Encoding.ASCII.GetBytes("MSCF"))) special="cab";
                            else if (buf[rel]==79 && rel+4<=count && Match(buf,rel,Encoding.ASCII.GetBytes("OggS"))) special="ogg";
                            else if (rel+8<=count && buf[rel+4]==102 && Match(buf,rel+4,Encoding.ASCII.GetBytes("ftyp"))) special="mp4";
                            else if (buf[rel]==77 && rel+2<=count && buf[rel+1]==90) special="pe";
                            else if (((candidateOffset & 511) == 0) && candidateOffset+512<=source.Length && Match(source.Bytes(candidateOffset+257,5),0,Encoding.ASCII.GetBytes("ustar"))) special="tar";
                            else if (buf[rel]==123 && rel+5<=count && Match(buf,rel,Encoding.ASCII.GetBytes("{\\rtf"))) special="rtf";
                            if(special!=null)
                            {
                                length=Extra(source,candidateOffset,special,token,out kind); status="Kandidát podle struktury; ověřte náhledem";
                            }
                            // Offsets that match none of these signatures go to
                            // AdditionalFormats.Probe, which also sets kind.
                            if(special==null)length=AdditionalFormats.Probe(source,candidateOffset,buf,rel,count,token,out kind);
                        }
                    }
                    catch(EndOfStreamException)
                    {
                        // A walker running past the end of the source only rejects the candidate;
                        // the cases below also log a diagnostic.
                        length=0;
                    }
                    catch(IOException ex)
                    {
                        if (ex is SourceDisconnectedException) throw;
                        source.Diagnostics.Add("Kandidát: "+ex.Message);
                        length=0;
                    }
                    catch(ArgumentException)
                    {
                        source.Diagnostics.Add("Kandidát: neplatná struktura");
                        length=0;
                    }
                    catch(IndexOutOfRangeException)
                    {
                        source.Diagnostics.Add("Kandidát: neplatná struktura");
                        length=0;
                    }
                    catch(OverflowException)
                    {
                        source.Diagnostics.Add("Kandidát: neplatná struktura");
                        length=0;
                    }
                    bool isPartial = false;
                    // Partial recovery runs only when kind is png; read errors other than a
                    // disconnect simply reject the candidate.
                    if (length==0 && includePartial && kind=="png")
                    { try { length = PartialPng(source, candidateOffset, token); } catch(IOException ex) { if (ex is SourceDisconnectedException) throw; length=0; } isPartial = length>0; status="ČÁSTEČNÝ PNG: neprošel kontrolou CRC/úplnosti; obsah nepotvrzen"; }
                    if (length > 0)
                    {
                        Hit hit = new Hit { Offset = candidateOffset, Length = length, Type = kind, Status = status, Partial = isPartial };
                        // nextAllowed is set before the keep filter, so a rejected hit still hides
                        // its range; when detailed is true only the start byte is hidden and the
                        // next byte is tested.
                        nextAllowed = detailed ? candidateOffset + 1 : candidateOffset + length;
                        if (keep != null && !keep(hit)) continue;
                        found.Add(hit);
                        if (onFound != null) onFound(hit);
                        // Reaching Limit returns the hits found so far after recording a
                        // diagnostic.
                        if (found.Count >= Limit) { source.Diagnostics.Add("Limit nálezů; sken není úplný"); progress(candidateOffset, source.Length, found.Count); return found; }
                    }
                    // Progress is reported at most every 250 ms inside a block and again after
                    // each block.
                    if (watch.ElapsedMilliseconds >= 250) { progress(candidateOffset, source.Length, found.Count); watch.Restart(); }
                }
                off += visitLimit;
                progress(off, source.Length, found.Count);
            }
            source.Fresh();
            return found;
        }

        /// <summary>
        /// Copies the hit's bytes into a new file in directory and returns its path. With
        /// verifyCopy the written bytes are hashed with SHA-256 and compared with a hash of the
        /// file read back. With allowPartial, unreadable source regions may be zero-filled, and
        /// such output gets a CASTECNY_ prefix. Any failure deletes a file this call created and
        /// rethrows.
        /// </summary>
        public static string Restore(Source source, Hit hit, string directory, CancellationToken token, bool allowPartial = false, bool verifyCopy = false, Action<string> stage = null)
        {
            if (hit.Partial && !allowPartial) throw new IOException("Částečný nález: použijte samostatnou obnovu částečných souborů.");
            // Result fields are reset first, so a failed restore leaves no result from an earlier
            // attempt.
            hit.CopyVerified = false; hit.CopyHash = null; hit.ZeroFilled = 0;
            // Source.LenientBytes is zeroed here and copied into hit.ZeroFilled after the copy, so
            // it counts only the zero-filled bytes of this restore.
            Source.LenientBytes = 0;
            if (hit.CachedBytes == null) source.Fresh(); // Fresh physical bytes are authoritative during restoration.
            source.CheckDestination(directory);
            // The range must lie within the source only when the hit has no cached bytes, extents
            // or inline data; the length is capped at Max in every case.
            if (hit.Offset < 0 || hit.Length < 0 || hit.Length > Max || (hit.CachedBytes==null && hit.Extents==null && hit.Inline==null && hit.Offset > source.Length - hit.Length))
                throw new IOException("Neplatný rozsah souboru.");
            Metadata.Verify(source, hit);
            // Only the last segment of a stored name is kept after converting backslashes:
            // a\b/c.txt becomes c.txt. Without a name the offset is written as 16 hex digits, so
            // offset 0x1234 gives nalezeny_0000000000001234 plus the type extension.
            string original = string.IsNullOrWhiteSpace(hit.Name) ? null : hit.Name.Replace('\\', '/').Split('/').Last();
            string name = original ?? "nalezeny_" + hit.Offset.ToString("X16") + "." + hit.Type;
            if (hit.Partial) name = "CASTECNY_" + name;
            string target = SafeOutput.PathFor(directory, hit, name);
            bool created=false;
            try
            {
                using (SHA256 hash = SHA256.Create())
                {
                    // CreateNew fails if the path already exists, so no existing file is
                    // overwritten; created is set only after the open succeeds, so the cleanup
                    // never deletes a file this call did not make.
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        created=true;
                        if (stage != null) stage("Obnovuji " + name);
                        byte[] b = new byte[1048576]; long position = 0, left = hit.Length;
                        while (left > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            int n = (int)Math.Min(b.Length, left);
                            // Standard restore fails on damaged extents; only a
                            // deliberate partial recovery may scope zeros to those.
                            Source.Lenient = allowPartial && hit.CachedBytes == null;
                            int read;
                            try { read = Metadata.Read(source, hit, position, b, 0, n); }
                            finally { Source.Lenient = false; }
                            // A short read fails the restore rather than leaving a truncated file.
                            if (read != n) throw new IOException("Neúplné čtení.");
                            // The hash covers exactly the bytes passed to the file, in the same
                            // order.
                            if (verifyCopy) hash.TransformBlock(b, 0, n, b, 0);
                            output.Write(b, 0, n); position += n; left -= n;
                        }
                        if (hit.CachedBytes == null) source.Fresh(); // Leave the authoritative verifier reading the physical source, not this cached hit.
                        // Flush(true) pushes the written data to disk before the file is closed
                        // and read back.
                        if (verifyCopy) output.Flush(true);
                    }
                    if (verifyCopy)
                    {
                        // TransformFinalBlock with an empty block completes the hash over all the
                        // streamed blocks.
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        if (stage != null) stage("Ověřuji zapsanou kopii SHA-256: " + name);
                        if (CopyVerification.BeforeReadBack != null) CopyVerification.BeforeReadBack(target);
                        byte[] actual = CopyVerification.HashFile(target, token);
                        // On a match, the digest is stored on the hit as hex without dashes.
                        if (!hash.Hash.SequenceEqual(actual)) throw new IOException("Kontrola SHA-256 zapsané kopie nesouhlasí.");
                        hit.CopyHash = BitConverter.ToString(actual).Replace("-", ""); hit.CopyVerified = true;
                    }
                }
                hit.ZeroFilled = Source.LenientBytes;
                // The prefix is added only if the written file's name lacks it.
                if (hit.ZeroFilled > 0 && !Path.GetFileName(target).StartsWith("CASTECNY_"))
                {
                    // Partial recoveries must be visually distinct even when
                    // the inode/internal metadata remains intact.
                    string zeroName="CASTECNY_"+name; string visible=SafeOutput.PathFor(directory,hit,zeroName); File.Move(target,visible); target=visible;
                }
                // Failures to set the timestamp are ignored, and the restored file is kept.
                if (hit.ModifiedUtc != DateTime.MinValue) { try{File.SetLastWriteTimeUtc(target, hit.ModifiedUtc);}catch(IOException){}catch(ArgumentException){}catch(UnauthorizedAccessException){}}
                return target;
            }
            catch { if(created) try { File.Delete(target); } catch {} throw; }
        }
    }
}
