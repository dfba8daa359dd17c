/*
 * Reads bytes from a physical disk, a volume or a disk-image file, and decides whether a recovery
 * folder may be written without touching the source's physical disks. The constructor opens the
 * source and records its length and sector size; for images it also loads unreadable ranges from a
 * ".rdmap" sidecar. Reads go through a cache of 1 MiB pages holding at most 8 pages. A page that
 * fails to read is salvaged in smaller pieces, and the pieces that still fail are zeroed and
 * recorded as unreadable. CheckAvailable and MissingBytes consult a sorted snapshot of those
 * ranges either to refuse a read or, in lenient mode, to count the missing bytes. The io lock
 * serialises stream and cache access, and the readErrors lock guards both error collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RecoverDesk
{
public sealed class Source : IDisposable
{
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool GetVolumeNameForVolumeMountPoint(string mount, StringBuilder name, uint size);
    const uint GenericRead=0x80000000, FileShareRead=1, FileShareWrite=2, OpenExisting=3;
    const uint DiskExtentsControl=0x00560000;
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool GetVolumePathName(string path, StringBuilder result, uint size);

    /// <summary>
    /// The constructor sets these three fields, and they never change afterwards.
    /// </summary>
    public readonly string PathName;
    public readonly bool Raw;
    public readonly long Length;
    FileStream stream;
    /// <summary>
    /// The current page; its length also fixes the 1 MiB block alignment that ReadLocked uses.
    /// </summary>
    byte[] cache=new byte[1024*1024];
    /// <summary>
    /// cacheAt is -1 when no page is selected; cacheLength is shorter than the page only for the
    /// final block of the source.
    /// </summary>
    long cacheAt=-1; int cacheLength;
    public readonly DateTime Stamp;
    public long BytesRead;
    public int SectorSize=512;
    public string DeviceIdentity="UNVERIFIED";
    public readonly DiagnosticLog Diagnostics=new DiagnosticLog();
    readonly Action connectionProbe;
    readonly List<Extent> readErrors=new List<Extent>();
    readonly object io=new object();
    /// <summary>
    /// Maps the start offset of an unreadable range to its byte length; each length fits in an int,
    /// so longer ranges are split into several entries.
    /// </summary>
    readonly Dictionary<long,int> unreadable=new Dictionary<long,int>();
    readonly Dictionary<long,byte[]> pages=new Dictionary<long,byte[]>();
    /// <summary>
    /// Insertion order of pages, used for first-in-first-out eviction once more than 8 are held.
    /// </summary>
    readonly Queue<long> pageOrder=new Queue<long>();
    /// <summary>
    /// Sorted copy of the keys of unreadable, searched by binary search; it must be rebuilt
    /// whenever unreadable gains entries.
    /// </summary>
    long[] missingOffsets=new long[0];
    /// <summary>
    /// ReadLocked is limited to the half-open range [WindowStart, WindowEnd); ReadDirect ignores
    /// it.
    /// </summary>
    public long WindowStart;
    public long WindowEnd=long.MaxValue;
    public int[] ProtectedDisks=new int[0];
    public string SidecarSignature;
    public ProtectionInfo Protection;
    public string Witness;
    /// <summary>
    /// Per-thread state: setting Lenient affects only reads made on the calling thread, and
    /// LenientBytes totals the missing bytes those reads passed over.
    /// </summary>
    [ThreadStatic] static bool lenient;
    [ThreadStatic] static long lenientBytes;
    public static bool Lenient{get{return lenient;}set{lenient=value;}}
    public static long LenientBytes{get{return lenientBytes;}set{lenientBytes=value;}}
    /// <summary>
    /// A loaded ProtectionInfo takes priority; otherwise the known protected disk numbers are used,
    /// and if there are none the source path is resolved to disks again in CheckTarget.
    /// </summary>
    public void CheckDestination(string directory)
    {
        if (Protection!=null) Protection.Check(directory);
        else if (ProtectedDisks.Length==0) CheckTarget(PathName,Raw,directory);
        else CheckProtectedTarget(ProtectedDisks,directory);
    }
    /// <summary>
    /// Resolves a folder to its mount root, then to a volume name, and returns the physical disk
    /// numbers under that volume. If no volume name is found, it falls back to the drive letter,
    /// which works only for roots of the form "X:\".
    /// </summary>
    public static int[] TargetDisks(string target)
    {
        if (!Directory.Exists(target)) throw new IOException("Cílová složka neexistuje.");
        StringBuilder mount=new StringBuilder(1024);
        if (!GetVolumePathName(Path.GetFullPath(target),mount,1024u)) throw new IOException("Nelze určit cílový svazek.");
        StringBuilder volume=new StringBuilder(1024);
        if (!GetVolumeNameForVolumeMountPoint(mount.ToString(),volume,1024u))
        {
            string drive=mount.ToString();
            if (drive.Length!=3 || drive[1]!=':') throw new IOException("Nelze určit fyzické disky cíle.");
            return Disks(@"\\.\"+drive.Substring(0,2));
        }
        // The trailing backslash is removed before the volume name is opened as a device.
        return Disks(volume.ToString().TrimEnd('\\'));
    }
    static void CheckProtectedTarget(int[] numbers,string target) { if (numbers.Intersect(TargetDisks(target)).Any()) throw new IOException("Cíl leží na chráněném původním zdrojovém disku."); }
    /// <summary>
    /// Accepts "\\?\Volume{guid}" (Substring(10) keeps the braces for Guid.TryParse), "\\.\X:"
    /// (exactly 6 characters) and "\\.\PhysicalDriveN" with N from 0 to 255 (the prefix is 17
    /// characters).
    /// </summary>
    public static bool ValidRaw(string path)
    {
        if (path==null) return false;
        if (path.StartsWith(@"\\?\Volume{") && path.EndsWith("}")) { Guid id; return Guid.TryParse(path.Substring(10),out id); }
        if (path.Length==6 && path.StartsWith(@"\\.\") && char.IsLetter(path[4]) && path[5]==':') return true;
        int index;
        return path.StartsWith(@"\\.\PhysicalDrive",StringComparison.OrdinalIgnoreCase) && int.TryParse(path.Substring(17),out index) && index>=0 && index<256;
    }
    /// <summary>
    /// Returns one {disk number, start, length} triple per extent, read from 24-byte records that
    /// follow an 8-byte header. It returns an empty list rather than throwing when the device
    /// cannot be opened or queried.
    /// </summary>
    public static List<long[]> VolumeExtents(string volume)
    {
        var result=new List<long[]>();
        using (SafeFileHandle h=CreateFile(volume,0,FileShareRead|FileShareWrite,IntPtr.Zero,OpenExisting,0,IntPtr.Zero))
        {
            if (h.IsInvalid) return result;
            byte[] data=new byte[4096]; uint returned;
            if (!DeviceIoControl(h,DiskExtentsControl,IntPtr.Zero,0,data,(uint)data.Length,out returned,IntPtr.Zero)) return result;
            int count=BitConverter.ToInt32(data,0);
            // The count must be between 1 and 100, and every record must lie within the returned
            // bytes; for example, 2 extents need 8+48=56 bytes.
            if (count<1 || count>100 || 8+24*count>returned) return result;
            for (int i=0;i<count;i++) result.Add(new long[]{BitConverter.ToInt32(data,8+24*i),BitConverter.ToInt64(data,16+24*i),BitConverter.ToInt64(data,24+24*i)});
        }
        return result;
    }
    /// <summary>
    /// A "\\.\PhysicalDriveN" path is taken at its word; any other path is opened and its extents
    /// are queried, and any failure throws.
    /// </summary>
    public static int[] Disks(string volume)
    {
        int explicitNumber;
        if (volume.StartsWith(@"\\.\PhysicalDrive",StringComparison.OrdinalIgnoreCase) && int.TryParse(volume.Substring(17),out explicitNumber)) return new[]{explicitNumber};
        using (SafeFileHandle h=CreateFile(volume,0,FileShareRead|FileShareWrite,IntPtr.Zero,OpenExisting,0,IntPtr.Zero))
        {
            if (h.IsInvalid) throw new IOException("Nelze ověřit fyzický disk cíle/zdroje.");
            byte[] data=new byte[4096]; uint returned;
            if (!DeviceIoControl(h,DiskExtentsControl,IntPtr.Zero,0,data,(uint)data.Length,out returned,IntPtr.Zero))
                throw new IOException("Nelze určit fyzický disk. Použijte jiný místní disk nebo obraz disku.");
            int count=BitConverter.ToInt32(data,0);
            if (count<1 || count>100 || 8+24*count>returned) throw new IOException("Neplatná mapa diskových oddílů.");
            // A volume can have several extents on one disk, so the disk numbers are
            // de-duplicated.
            return Enumerable.Range(0,count).Select(i=>BitConverter.ToInt32(data,8+24*i)).Distinct().ToArray();
        }
    }
    /// <summary>
    /// An image source only needs the target folder to exist. A raw source also needs the target on
    /// a lettered drive root whose physical disks share none with the source, so spanned volumes
    /// are compared across all their disks.
    /// </summary>
    public static void CheckTarget(string source,bool raw,string target)
    {
        string full=Path.GetFullPath(target);
        if (!Directory.Exists(full)) throw new IOException("Cílová složka neexistuje.");
        if (!raw) return;
        StringBuilder root=new StringBuilder(1024);
        if (!GetVolumePathName(full,root,1024u)) throw new IOException("Nelze určit cílový svazek.");
        string drive=root.ToString();
        if (drive.Length!=3 || drive[1]!=':') throw new IOException("Pro obnovu vyberte místní jednotku s písmenem na jiném fyzickém disku.");
        if (Disks(source).Intersect(Disks(@"\\.\"+drive.Substring(0,2))).Any())
            throw new IOException("Cíl leží na stejném fyzickém disku jako zdroj. Vyberte jiný disk, nikoli pouze jiný oddíl.");
    }
    /// <summary>
    /// Combines ranges that failed during reads with every unreadable range, whether loaded from
    /// the sidecar or found by salvage, all read under the same lock MarkBad uses.
    /// </summary>
    public Extent[] ErrorRanges()
    {
        lock (readErrors)
            return readErrors.Select(range=>new Extent{Offset=range.Offset,Length=range.Length})
                .Concat(unreadable.ToArray().Select(pair=>new Extent{Offset=pair.Key,Length=pair.Value})).ToArray();
    }
    /// <summary>
    /// Keeps at most 4096 entries. The offset is clamped to 0 or more, and the length to at least 1
    /// and at most the bytes left before Length.
    /// </summary>
    void RecordError(long at,int length)
    {
        lock (readErrors) if (readErrors.Count<4096)
            readErrors.Add(new Extent{Offset=Math.Max(0,at),Length=Math.Max(1,Math.Min(length,Length-Math.Max(0,at)))});
    }
    /// <summary>
    /// If any step fails, the handle or stream is disposed before the exception propagates.
    /// </summary>
    public Source(string path,bool raw,Action connectionProbe=null)
    {
        this.connectionProbe=connectionProbe; PathName=path; Raw=raw;
        if (raw)
        {
            var handle=CreateFile(path,GenericRead,FileShareRead|FileShareWrite,IntPtr.Zero,OpenExisting,0,IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Disk nelze otevřít pro čtení. Spusťte nástroj jako správce. Chyba "+Marshal.GetLastWin32Error()); }
            try
            {
                byte[] data=new byte[8]; uint returned;
                // The 8-byte length query is required; a failure aborts construction.
                if (!DeviceIoControl(handle,0x0007405C,IntPtr.Zero,0,data,8,out returned,IntPtr.Zero) || returned<8) throw new IOException("Nelze zjistit velikost disku.");
                Length=BitConverter.ToInt64(data,0);
                byte[] geometry=new byte[32]; int bytes;
                // The 32-byte answer is optional; its Int32 at offset 20 replaces the default of
                // 512 only when it is 512 or 4096.
                if (DeviceIoControl(handle,0x70000u,IntPtr.Zero,0,geometry,32,out returned,IntPtr.Zero) && returned>=24)
                {
                    bytes=BitConverter.ToInt32(geometry,20);
                    if (bytes==512 || bytes==4096) SectorSize=bytes;
                }
                // A zeroed 12-byte query is sent. The Int32 at offset 24 of the answer locates a
                // NUL-terminated ASCII string that becomes DeviceIdentity when it is not blank.
                IntPtr query=Marshal.AllocHGlobal(12);
                try
                {
                    for (int i=0;i<12;i++) Marshal.WriteByte(query,i,0);
                    byte[] descriptor=new byte[4096];
                    if (DeviceIoControl(handle,0x2D1400u,query,12,descriptor,4096,out returned,IntPtr.Zero) && returned>=36)
                    {
                        int offset=BitConverter.ToInt32(descriptor,24);
                        if (offset>=36 && offset<returned)
                        {
                            int end=offset; while (end<returned && descriptor[end]!=0) end++;
                            string identity=Encoding.ASCII.GetString(descriptor,offset,end-offset).Trim();
                            if (identity.Length>0) DeviceIdentity=identity;
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(query); }
                // A buffer size of 1 turns off FileStream buffering, so each read goes straight to
                // the device.
                stream=new FileStream(handle,FileAccess.Read,1,false);
            }
            catch { handle.Dispose(); throw; }
        }
        else { Stamp=File.GetLastWriteTimeUtc(path); stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); Length=stream.Length; }
        // If the disks cannot be resolved, ProtectedDisks stays empty and CheckDestination
        // resolves them again in CheckTarget.
        if (Raw) { try { ProtectedDisks=Disks(path); } catch (IOException) {} }
        if (Length<=0) { Dispose(); throw new IOException("Zdroj je prázdný."); }
        if (!Raw && File.Exists(path+".rdmap"))
        {
            // Splits each missing range into chunks of at most int.MaxValue bytes, because
            // unreadable stores int lengths.
            try { foreach(var range in ImageMap.Missing(path+".rdmap",Length)){long at=range.Offset;long s=range.Length;while(s>0){int n=(int)Math.Min(int.MaxValue,s);unreadable[at]=n;at+=n;s-=n;}} }
            catch { Dispose(); throw; }
        }
        missingOffsets=unreadable.Keys.OrderBy(at=>at).ToArray();
        if (!Raw) { Protection=ProtectionInfo.Load(path); SidecarSignature=MemoryTools.Sidecars(path); }
    }
    /// <summary>
    /// Throws if [offset, offset+count) touches any unreadable range. For example, with a range at
    /// 0x1000 of 512 bytes, a read at 0x1100 gets i=1, and 0x1000+512 &gt; 0x1100 reports 0x1000.
    /// </summary>
    void CheckAvailable(long offset,int count)
    {
        if (count<=0 || missingOffsets.Length==0) return;
        int i=Array.BinarySearch(missingOffsets,offset);
        if (i<0) i=~i;
        long found=-1;
        if (i>0 && missingOffsets[i-1]+unreadable[missingOffsets[i-1]]>offset) found=missingOffsets[i-1];
        else if (i<missingOffsets.Length && missingOffsets[i]<offset+count) found=missingOffsets[i];
        if (found>=0) throw new IOException("Rozsah obsahuje nepřečtený sektor 0x"+found.ToString("X"));
    }
    /// <summary>
    /// Counts the overlap with unreadable ranges, starting from the range just before offset. For
    /// example, with a range at 1000 of 512 bytes, a read of 400 bytes at 1200 counts
    /// 1512-1200=312.
    /// </summary>
    long MissingBytes(long offset,int count)
    {
        if (count<=0 || missingOffsets.Length==0) return 0;
        int i=Array.BinarySearch(missingOffsets,offset);
        if (i<0) i=Math.Max(0,~i-1);
        long total=0,end=offset+count;
        for (;i<missingOffsets.Length && missingOffsets[i]<end;i++)
        {
            long lower=Math.Max(offset,missingOffsets[i]), upper=Math.Min(end,missingOffsets[i]+unreadable[missingOffsets[i]]);
            if (upper>lower) total+=upper-lower;
        }
        return total;
    }
    long lastBad=-1;
    /// <summary>
    /// Extends the most recent bad range when the new one starts exactly at its end, up to 1 GiB in
    /// total; otherwise it starts a new entry. missingOffsets is not updated here.
    /// </summary>
    void MarkBad(long at,int size)
    {
        lock (readErrors)
        {
            int old;
            if (lastBad>=0 && unreadable.TryGetValue(lastBad,out old) && lastBad+old==at && old<=1073741824-size)
                unreadable[lastBad]=old+size;
            else { unreadable[at]=size; lastBad=at; }
        }
    }
    /// <summary>
    /// Reads exactly count bytes from position, and treats a zero-byte read as premature end of
    /// data.
    /// </summary>
    void Fill(long position,byte[] buffer,int offset,int count)
    {
        stream.Position=position;
        int total=0;
        while(total<count)
        {
            int n=ReadStream(buffer,offset+total,count-total);
            if (n==0) throw new IOException("Neočekávaný konec čtení na "+(position+total)+".");
            total+=n;
            Interlocked.Add(ref BytesRead,n);
        }
    }
    /// <summary>
    /// Retries the block in 64 KiB chunks, and then in sector-sized pieces (at least 512 bytes)
    /// inside each chunk that fails. A piece that still fails is zeroed and marked bad, and the
    /// connection is probed. A disconnect is rethrown so it is not recorded as a bad sector.
    /// </summary>
    void Salvage(long block,byte[] buffer,int want)
    {
        int sector=Math.Max(512,SectorSize);
        for (int index=0;index<want;index+=64*1024)
        {
            int count=Math.Min(64*1024,want-index);
            try { Fill(block+index,buffer,index,count); continue; }
            catch (SourceDisconnectedException) { throw; }
            catch (IOException) {}
            for (int part=index;part<index+count;part+=sector)
            {
                int length=Math.Min(sector,index+count-part);
                try { Fill(block+part,buffer,part,length); }
                catch (SourceDisconnectedException) { throw; }
                catch (IOException) { Array.Clear(buffer,part,length); MarkBad(block+part,length); CheckConnection(); }
            }
        }
        // Rebuilds the sorted snapshot so that the ranges just marked are visible to
        // CheckAvailable and MissingBytes.
        lock (readErrors) missingOffsets=unreadable.Keys.OrderBy(key=>key).ToArray();
        Diagnostics.Add("Blok s vadnými sektory byl přečten po částech; nečitelné sektory jsou vynechány");
    }
    /// <summary>
    /// Compares the low 16 bits of HResult with a fixed set of codes that are treated as the device
    /// having gone away.
    /// </summary>
    static bool Gone(IOException error)
    {
        int code=error.HResult & 0xffff;
        return code==21 || code==1167 || code==55 || code==6 || code==2;
    }
    /// <summary>
    /// On raw sources a "gone" error becomes SourceDisconnectedException; any other error is
    /// recorded at the current position before it is rethrown.
    /// </summary>
    int ReadStream(byte[] buffer,int offset,int count)
    {
        try { return stream.Read(buffer,offset,count); }
        catch (IOException error) { if (Raw && Gone(error)) throw new SourceDisconnectedException(); RecordError(stream.Position,count); throw; }
    }
    /// <summary>
    /// The optional external probe runs first. For raw devices the length query is then reissued,
    /// and a failure counts as a disconnect.
    /// </summary>
    void CheckConnection()
    {
        if (connectionProbe!=null) connectionProbe();
        if (!Raw) return;
        byte[] data=new byte[8]; uint returned;
        if (stream==null || !DeviceIoControl(stream.SafeFileHandle,0x0007405C,IntPtr.Zero,0,data,8,out returned,IntPtr.Zero) || returned<8) throw new SourceDisconnectedException();
    }
    /// <summary>
    /// Reads uncached and ignores the window. The read always fails on unreadable ranges,
    /// regardless of lenient mode, and a short result throws rather than being returned.
    /// </summary>
    public int ReadDirect(long offset,byte[] buffer,int start,int count)
    {
        if (offset<0 || count<0 || offset>Length-count) throw new IOException("Rozsah mimo zdroj.");
        lock (io)
        {
            CheckAvailable(offset,count);
            CheckConnection(); stream.Position=offset;
            int total=0;
            while(total<count)
            {
                int n=ReadStream(buffer,start+total,count-total);
                if (n==0) throw new IOException("Neúplné čtení.");
                total+=n;
                Interlocked.Add(ref BytesRead,n);
            }
            return total;
        }
    }
    public int Read(long offset,byte[] buffer,int start,int count)
    {
        lock(io) return ReadLocked(offset,buffer,start,count);
    }
    /// <summary>
    /// Clamps the request to the window, then copies from 1 MiB pages, loading or salvaging each
    /// page it needs. It returns fewer bytes than requested only at WindowEnd or at the end of the
    /// source.
    /// </summary>
    int ReadLocked(long offset,byte[] buffer,int start,int count)
    {
        if (offset<WindowStart) throw new EndOfStreamException();
        if (offset>=WindowEnd) return 0;
        count=(int)Math.Min(count,WindowEnd-offset);
        // In strict mode a request that overlaps known unreadable bytes is refused before any I/O.
        if (!lenient) CheckAvailable(offset,count);
        if (offset<0) throw new IOException("Neplatný offset.");
        long requested=offset; int wanted=count;
        bool salvaged=false;
        int total=0;
        while(total<count && offset<Length)
        {
            // The block is aligned down to the page size; for example, offset 0x180000 uses block
            // 0x100000 at inside offset 0x80000.
            long block=offset/cache.Length*cache.Length;
            if (cacheAt!=block)
            {
                // The connection is probed on every page switch, including switches to a page that
                // is already held.
                CheckConnection();
                byte[] page;
                if (pages.TryGetValue(block,out page))
                {
                    cache=page; cacheLength=(int)Math.Min(cache.Length,Length-block); cacheAt=block;
                }
                else
                {
                // The page is invalidated before loading, so a failed load leaves no page marked
                // valid.
                cacheAt=-1; cacheLength=0;
                byte[] fresh=new byte[1024*1024];
                int n=(int)Math.Min(fresh.Length,Length-block);
                try { Fill(block,fresh,0,n); }
                catch (SourceDisconnectedException) { throw; }
                catch (IOException) { Salvage(block,fresh,n); salvaged=true; }
                cache=fresh; cacheLength=n; cacheAt=block;
                pages[block]=cache; pageOrder.Enqueue(block); while(pageOrder.Count>8) pages.Remove(pageOrder.Dequeue());
                }
            }
            int inside=(int)(offset-block);
            int take=Math.Min(count-total,cacheLength-inside);
            // A request starting past the data in a short final page copies nothing, which ends
            // the loop.
            if (take<=0) break;
            Buffer.BlockCopy(cache,inside,buffer,start+total,take);
            total+=take; offset+=take;
        }
        // Lenient reads count the zeroed bytes they returned. A strict read that salvaged a page
        // is checked again, so that it fails when it overlapped newly found bad sectors; the
        // zeroed page stays cached.
        if (lenient) lenientBytes+=MissingBytes(requested,total);
        else if (salvaged) CheckAvailable(requested,wanted);
        return total;
    }
    /// <summary>
    /// Returns the device length from the same 8-byte query, or -1 on any failure.
    /// </summary>
    public static long ProbeLength(string path)
    {
        try
        {
            using (var h=CreateFile(path,GenericRead,FileShareRead|FileShareWrite,IntPtr.Zero,OpenExisting,0,IntPtr.Zero))
            {
                if (h.IsInvalid) return -1;
                byte[] data=new byte[8]; uint returned;
                return DeviceIoControl(h,0x0007405C,IntPtr.Zero,0,data,8,out returned,IntPtr.Zero) && returned>=8 ? BitConverter.ToInt64(data,0) : -1;
            }
        } catch (Exception) { return -1; }
    }
    byte[] single=new byte[1];
    /// <summary>
    /// The shared one-byte buffer is used only while io is held.
    /// </summary>
    public byte Byte(long p) { lock(io) { if (ReadLocked(p,single,0,1)!=1) throw new EndOfStreamException(); return single[0]; } }
    /// <summary>
    /// Drops every page and forces the next read to reload from the source; unreadable ranges are
    /// kept.
    /// </summary>
    public void ResetCache() { lock(io) { cacheAt=-1; pages.Clear(); pageOrder.Clear(); } }
    public byte[] Bytes(long p,int n)
    {
        // Throws when fewer than n bytes are available, for example near WindowEnd or the end of
        // the source.
        var b=new byte[n]; if (Read(p,b,0,n)!=n) throw new EndOfStreamException(); return b;
    }
    /// <summary>
    /// For images, compares the current write time and size with those recorded at open and throws
    /// if either differs; raw sources are not checked.
    /// </summary>
    public void Fresh()
    {
        if (Raw) return;
        if (File.GetLastWriteTimeUtc(PathName)!=Stamp || new FileInfo(PathName).Length!=Length)
            throw new IOException("Obraz disku se změnil. Proveďte nový sken.");
    }
    /// <summary>
    /// Takes io so that the stream is not closed during a read in progress.
    /// </summary>
    public void Dispose() { lock (io) { if (stream!=null) stream.Dispose(); } }
}
}
