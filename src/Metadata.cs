/*
 * Finds supported volumes on a source and lists deleted files from their NTFS, exFAT or FAT32
 * metadata. Volumes finds volume starts from a bare boot sector, MBR/EBR chains or GPT tables, and
 * LostVolumes finds candidates by testing every 512-byte sector. Scan walks each volume's MFT or
 * directory tree and hands each deleted file to a callback as a Hit with extents and guards.
 * Guards name the allocation bitmap bytes or FAT entries that must still read as free; Verify
 * rechecks them, and Read serves a hit's bytes. Errors in one record or directory go to the
 * source's Diagnostics, but SourceDisconnectedException is always rethrown.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
namespace RecoverDesk {
public static class Metadata {
 /// <summary>
 /// Size cap of 16 GiB (16 &lt;&lt; 30 = 17179869184 bytes), used for emitted hits and NTFS
 /// streams.
 /// </summary>
 static long Max { get { return 16L<<30; } }
 static ushort U16(byte[] b,int p){return BitConverter.ToUInt16(b,p);} static uint U32(byte[] b,int p){return BitConverter.ToUInt32(b,p);} static ulong U64(byte[] b,int p){return BitConverter.ToUInt64(b,p);}
 /// <summary>
 /// Reads a little-endian 64-bit field and throws rather than letting a value above long.MaxValue
 /// wrap to a negative size.
 /// </summary>
 static long L64(byte[] b,int p){ulong v=U64(b,p);if(v>(ulong)long.MaxValue)throw new IOException("Neplatná velikost FS.");return (long)v;}
 /// <summary>
 /// Copies up to count bytes of the hit's content starting at position and returns how many were
 /// copied. The sources are tried in a fixed order: cached snapshot, NTFS compression, inline
 /// resident data, one contiguous run at Offset, then the extent list.
 /// </summary>
 public static int Read(Source s,Hit h,long position,byte[] buffer,int offset,int count) {
   if(h.CachedBytes!=null){
    // position may equal the length, which yields a zero-byte read. The snapshot must be exactly
    // Length bytes long.
    if(position<0||position>h.CachedBytes.Length||h.CachedBytes.LongLength!=h.Length)throw new IOException("Neplatný snímek RAM.");
    int n=(int)Math.Min(count,h.Length-position);Buffer.BlockCopy(h.CachedBytes,(int)position,buffer,offset,n);return n;
   }
   // Compressed streams go to NtfsCompression before the bounds checks below are reached.
   if(h.CompressionUnit>0)return NtfsCompression.Read(s,h,position,buffer,offset,count);
   if(position<0||position>h.Length)throw new IOException("Neplatná pozice souboru.");
   // c is clipped to the bytes left, e.g. Length 5000, position 4000, count 4096 gives c = 1000.
   int c=(int)Math.Min(count,h.Length-position);if(h.Inline!=null){Buffer.BlockCopy(h.Inline,(int)position,buffer,offset,c);return c;}
   // Without extents the file is one run, and a short read from the source is returned as is.
   if(h.Extents==null)return s.Read(h.Offset+position,buffer,offset,c);
   long cursor=0;int done=0;
   foreach(var e in h.Extents){
    // Skips extents that end at or before position. With extents of 4096 and 8192 bytes and
    // position 5000, the first is skipped and reading starts 904 bytes into the second.
    if(position>=cursor+e.Length){cursor+=e.Length;continue;}
    long local=position-cursor;int want=(int)Math.Min(c-done,e.Length-local);
    // Zero extents are sparse runs and are filled with zeros instead of being read. A short read
    // of a real extent is an error, not a partial result.
    if(e.Zero)System.Array.Clear(buffer,offset+done,want);else if(s.Read(e.Offset+local,buffer,offset+done,want)!=want)throw new IOException("Neúplný rozsah souboru.");
    // Advancing position makes local zero for every later extent, so it is read from its start.
    done+=want;position+=want;cursor+=e.Length;if(done==c)return done;
   }
   // Reached when the extents together are shorter than the requested range.
   if(done!=c)throw new IOException("Chybí část mapy souboru.");return done;
 }
 /// <summary>
 /// Whole-buffer read that turns any short read into EndOfStreamException.
 /// </summary>
 static byte[] Bytes(Source s,Hit h,long p,int n){var b=new byte[n];if(Read(s,h,p,b,0,n)!=n)throw new EndOfStreamException();return b;}
 /// <summary>
 /// Maps offset p inside a hit's content to an absolute source offset by walking its extents. A
 /// sparse extent has no disk location and throws. It is used for bitmap bytes and MFT record
 /// positions.
 /// </summary>
 static long Physical(Hit h,long p){
   if(h.Extents==null)return h.Offset+p;
   foreach(var e in h.Extents){if(p<e.Length){if(e.Zero)throw new IOException("Chybí alokační bitmapa.");return e.Offset+p;}p-=e.Length;}
   throw new IOException("Bitmapa mimo rozsah.");
 }
 /// <summary>
 /// Snapshot hits and hits without guards pass unchecked. Otherwise the source cache is reset, then
 /// the guards are checked in order, and the first one that finds an allocated bit throws.
 /// </summary>
 public static void Verify(Source s,Hit h){
   if(h.CachedBytes!=null)return;
   if(h.Guards==null)return;
   s.ResetCache();foreach(var g in h.Guards)CheckGuard(s,g);
 }
 /// <summary>
 /// A guard covers Count units of Bytes bytes each (1 for bitmap bytes, 4 for FAT32 entries) at
 /// Offset, and every unit ANDed with Mask must be zero. Chunks of 65536 bytes are a multiple of
 /// both unit sizes, so a unit never spans two reads. Example: Bytes 4, Count 3 reads 12 bytes as
 /// three masked FAT entries.
 /// </summary>
 static void CheckGuard(Source s,FreeGuard g){
   if((g.Bytes!=1&&g.Bytes!=4)||g.Count<1)throw new IOException("Neplatná kontrola alokace.");
   long total=(long)g.Bytes*g.Count,done=0;var b=new byte[(int)Math.Min(65536,total)];
   while(done<total){int n=(int)Math.Min(b.Length,total-done);if(s.Read(g.Offset+done,b,0,n)!=n)throw new EndOfStreamException();
     for(int i=0;i<n;i+=g.Bytes){uint v=g.Bytes==1?b[i]:U32(b,i);if((v&g.Mask)!=0)throw new IOException("Některé clustery souboru jsou nyní obsazené. Obnova byla odmítnuta.");}done+=n;}
 }
 /// <summary>
 /// Builds guards for a list of volume-relative cluster numbers from a bitmap stream where cluster
 /// c is bit c%8 of byte c/8. It throws at once if any cluster is already marked used. Masks for
 /// the same physical byte are ORed together. The last byte read is kept, so consecutive clusters
 /// in one byte cost one read.
 /// </summary>
 static List<FreeGuard> BitmapGuards(Source s,Hit bitmap,IEnumerable<long> clusters){
   var masks=new Dictionary<long,uint>();long current=-1;byte value=0;
   foreach(long c in clusters){long p=c/8;if(p<0||p>=bitmap.Length)throw new IOException("Cluster mimo bitmapu.");
     long q=Physical(bitmap,p);uint bit=(uint)(1<<(int)(c%8));if(q!=current){value=s.Byte(q);current=q;}if((value&bit)!=0)throw new IOException("Cluster již obsazený.");
     uint old;masks.TryGetValue(q,out old);masks[q]=old|bit;}
   var r=new List<FreeGuard>();
   // Guards are sorted by physical offset. Fully covered bytes (mask 0xFF) that follow each other
   // on disk are merged into one guard with a larger Count, e.g. clusters 16..31 become one guard
   // over 2 bytes when those bytes are adjacent.
   foreach(var pair in masks.OrderBy(pair=>pair.Key)){var last=r.Count>0?r[r.Count-1]:null;
     if(last!=null&&pair.Value==0xFF&&last.Mask==0xFF&&last.Offset+last.Count==pair.Key&&last.Count<int.MaxValue)last.Count++;else r.Add(new FreeGuard{Offset=pair.Key,Mask=pair.Value,Bytes=1});}
   return r;
 }
 /// <summary>
 /// The lower-case extension becomes the type if it has 1 to 12 letters or digits; "Report.PDF"
 /// gives "pdf", "a.tar.gz" gives "gz", and a name without one gives "bin".
 /// </summary>
 static string TypeName(string name){
   string ext=Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
   return ext.Length>0&&ext.Length<=12&&ext.All(char.IsLetterOrDigit)?ext:"bin";
 }
 /// <summary>
 /// Returns byte offsets of recognized boot sectors, without duplicates. If sector 0 is itself a
 /// volume boot sector the disk is treated as unpartitioned. Otherwise MBR and GPT are read under
 /// both 512- and 4096-byte sector sizes, and each offset is kept only if Recognize accepts its
 /// sector.
 /// </summary>
 public static List<long> Volumes(Source s){
   var result=new List<long>();if(s.Length<512)return result;var mbr=s.Bytes(0,512);
   if(Recognize(mbr)!=null){result.Add(0);return result;}
   Action<long> add=at=>{if(at>=0&&at<=s.Length-512&&Recognize(s.Bytes(at,512))!=null)result.Add(at);};
   foreach(int sector in new[]{512,4096}){
   // The four MBR entries start at byte 446, 16 bytes each, with the starting sector at +8; empty
   // entries have start 0.
   if(mbr[510]==0x55&&mbr[511]==0xAA)for(int i=0;i<4;i++){int e=446+i*16;uint start=U32(mbr,e+8);if(start==0)continue;
     add(start*sector);
     // Types 5, 15 and 0x85 are extended partitions whose EBR chain is followed. seen and the cap
     // of 4096 stop looping chains.
     if(mbr[e+4]==5||mbr[e+4]==15||mbr[e+4]==0x85){long link=start;var seen=new HashSet<long>();
       while(link>0&&link<=s.Length/sector-1&&seen.Add(link)&&seen.Count<4096){var ebr=s.Bytes(link*sector,512);
         // In each EBR the logical partition start (454) is relative to that EBR, while the
         // next-EBR link (470) is relative to the extended partition start.
         if(ebr[510]!=0x55||ebr[511]!=0xAA)break;add((link+U32(ebr,454))*sector);uint next=U32(ebr,470);if(next==0)break;link=(long)start+next;}}}
   // The primary GPT header is tried at sector 1 and the backup header at the last sector.
   foreach(long offset in new[]{(long)sector,s.Length-sector}){if(offset<0||offset>s.Length-512)continue;byte[] h=s.Bytes(offset,512);
     if(Encoding.ASCII.GetString(h,0,8)!="EFI PART")continue;uint headerSize=U32(h,12),headerCrc=U32(h,16);
     // The header checksum is computed over headerSize bytes with its own CRC field (bytes 16-19)
     // zeroed, then compared with the stored value.
     if(headerSize<92||headerSize>sector){s.Diagnostics.Add("Neplatná velikost hlavičky GPT");continue;}byte[] copy=s.Bytes(offset,(int)headerSize);Array.Clear(copy,16,4);
     // Header fields: entry array LBA at 72, entry count at 80, entry size at 84, entry array
     // checksum at 88.
     if(CompressedFormats.Checksum(copy)!=headerCrc){s.Diagnostics.Add("Nesouhlasí CRC hlavičky GPT");continue;}long entries=checked(L64(h,72)*sector);uint count=U32(h,80),size=U32(h,84);
     if(count>4096||size<128||size>4096||entries<0||entries>s.Length-(long)count*size){s.Diagnostics.Add("Neplatná GPT tabulka");continue;}
     if(CompressedFormats.Checksum(s.Bytes(entries,(int)(count*size)))!=U32(h,88)){s.Diagnostics.Add("Nesouhlasí CRC položek GPT");continue;}
     // An entry whose first 16 bytes (type GUID) are all zero is unused. The starting LBA is at
     // +32.
     for(uint i=0;i<count;i++){var ent=s.Bytes(entries+i*size,(int)size);if(ent.Take(16).All(x=>x==0))continue;long start=L64(ent,32);if(start>s.Length/sector)continue;add(start*sector);}}
   }
   return result.Distinct().ToList();
 }
 /// <summary>
 /// Deep search for boot sectors: reads the source in 1 MiB blocks and tests every 512-aligned
 /// sector with the 0x55AA signature. It reports progress after each block and throws once 4096
 /// candidates are found. The block size is a multiple of 512, so no sector spans two blocks.
 /// </summary>
 public static List<long> LostVolumes(Source s,CancellationToken token,Action<long,long,int> progress) {
   var result=new List<long>();var buffer=new byte[1<<20];
   for(long pos=0;pos<s.Length;){token.ThrowIfCancellationRequested();int n=s.Read(pos,buffer,0,(int)Math.Min(buffer.Length,s.Length-pos));
     for(int i=0;i+512<=n;i+=512)if(buffer[i+510]==0x55&&buffer[i+511]==0xAA){var sector=new byte[512];Buffer.BlockCopy(buffer,i,sector,0,512);if(Recognize(sector)!=null)result.Add(pos+i);if(result.Count>=4096)throw new IOException("Limit kandidátů ztracených oddílů.");}
     progress(pos+n,s.Length,result.Count);pos+=buffer.Length;}return result;
 }
 /// <summary>
 /// A sector is recognized only with the 0x55AA signature at 510. NTFS and exFAT are identified by
 /// the 8-byte OEM name at offset 3, FAT32 by the type string at offset 82; anything else gives
 /// null.
 /// </summary>
 static string Recognize(byte[] b) {
   if(b.Length<512||b[510]!=0x55||b[511]!=0xAA)return null;
   string oem=Encoding.ASCII.GetString(b,3,8);
   if(oem=="NTFS    ")return "NTFS";if(oem=="EXFAT   ")return "exFAT";if(Encoding.ASCII.GetString(b,82,8)=="FAT32   ")return "FAT32";
   return null;
 }
/// <summary>
/// Quick scan over the volumes found by Volumes. Each volume is dispatched to NTFS or FAT, and
/// every hit passes through emit. That wrapper checks for cancellation, filters the hit, sets its
/// Type from the name, and then calls found.
/// </summary>
public static void Scan(Source s,CancellationToken token,Action<Hit> found,Action<long,long,string> progress,Action<AllocationMap> allocation=null){
 var volumes=Volumes(s);if(volumes.Count==0)throw new IOException("Rychlý režim nenašel podporovaný NTFS/FAT32/exFAT svazek. Vyberte hloubkový režim.");
 Action<Hit> emit=h=>{token.ThrowIfCancellationRequested();
  // Oversized hits and names with control characters are dropped silently. The hit limit is left
  // to the caller, which counts only the hits that its list keeps.
  if(h.Length<0||h.Length>Max)return;if((h.Name??"").Any(c=>char.IsControl(c)))return;
  h.Type=TypeName(h.Name??"");found(h);};
 foreach(var origin in volumes){token.ThrowIfCancellationRequested();string fs=Recognize(s.Bytes(origin,512));
  // Volumes only keeps recognized offsets, so anything that is not NTFS is FAT32 or exFAT here.
  if(fs=="NTFS")NTFS(s,origin,token,emit,progress,allocation);else FAT(s,origin,fs=="exFAT",token,emit,progress,allocation);}
 progress(1,1,"Metadata dokončena");
}
 /// <summary>
 /// Applies the NTFS update sequence array in place. The array sits at the offset in bytes 4-5,
 /// with its entry count in bytes 6-7, and must end before the first attribute (offset at 20). The
 /// stride is fixed at 512 whatever sector is passed, so count must equal record/512 + 1; a
 /// 1024-byte record needs 3. Each stride's last two bytes must equal the sequence number and are
 /// replaced by the saved originals.
 /// </summary>
 static byte[] Fix(byte[] b,int sector){
  if(b.Length<48||Encoding.ASCII.GetString(b,0,4)!="FILE")throw new IOException("Neplatný MFT záznam.");int seqPos=U16(b,4),count=U16(b,6);sector=512;
  if(seqPos<42||seqPos+2*count>U16(b,20)||seqPos+2*count>b.Length||count!=b.Length/sector+1)throw new IOException("Neplatný MFT fixup.");
  ushort seq=U16(b,seqPos);
  for(int i=1;i<count;i++){int at=i*sector-2;if(U16(b,at)!=seq)throw new IOException("Poškozený MFT fixup.");b[at]=b[seqPos+2*i];b[at+1]=b[seqPos+2*i+1];}return b;
 }
 /// <summary>
 /// Turns one $DATA attribute into a Hit. Encrypted attributes (flag 0x4000) are refused. Resident
 /// values are copied as Inline. Non-resident runlists become extents. When segment is false the
 /// attribute must start at VCN 0, be fully initialized (56 &gt;= size at 48) and cover its size.
 /// Segment parts skip these checks, which MergeData does for the whole stream.
 /// </summary>
 static Hit Data(byte[] attr,long origin,int cluster,bool segment=false){
  if((U16(attr,12)&0x4000)!=0)throw new IOException("Šifrovaný atribut vyžaduje klíč EFS.");
  if(attr[8]==0){int n=(int)U32(attr,16),o=U16(attr,20);if(n<0||o<24||o>attr.Length||n>attr.Length-o)throw new IOException("Neplatná rezidentní data.");
   var data=new byte[n];Buffer.BlockCopy(attr,o,data,0,n);return new Hit{Length=n,Inline=data};}
  if(attr.Length<64||(!segment&&L64(attr,16)!=0))throw new IOException("Rozšířený datový atribut není podporován.");
  long size=L64(attr,48);if(!segment&&L64(attr,56)<size)throw new IOException("Neúplně inicializovaný stream.");
  int p=U16(attr,32);if(p<64||p>=attr.Length)throw new IOException("Neplatný runlist.");long lcn=0,covered=0;var extents=new List<Extent>();
  while(p<attr.Length&&attr[p]!=0){int h=attr[p++],lb=h&15,ob=h>>4;
    if(lb<1||lb>8||ob>8||p+lb+ob>attr.Length)throw new IOException("Neplatný runlist.");
    ulong rawlen=0;for(int i=0;i<lb;i++)rawlen|=(ulong)attr[p+i]<<(8*i);p+=lb;
    if(rawlen==0||rawlen>(ulong)(long.MaxValue/cluster))throw new IOException("Neplatná délka runu.");long delta=0;
    // The offset is a signed delta from the previous run's LCN, sign-extended from its top byte,
    // so a single byte 0xF0 moves back 16 clusters. A run with no offset bytes is sparse and
    // becomes a Zero extent without changing lcn.
    if(ob>0){for(int i=0;i<ob;i++)delta|=(long)attr[p+i]<<(8*i);if(ob<8&&(attr[p+ob-1]&0x80)!=0)delta|=-1L<<(8*ob);lcn=checked(lcn+delta);}p+=ob;
    long len=(long)rawlen*cluster;if(lcn<0||extents.Count>=65536)throw new IOException("Neplatný LCN.");extents.Add(new Extent{Offset=ob==0?0:checked(origin+lcn*cluster),Length=len,Zero=ob==0});covered=checked(covered+len);}
  if(!segment&&covered<size)throw new IOException("Neúplný runlist.");int unit=0;
  // Compressed attributes (flag 1) use a unit of cluster << shift from offset 34, limited to 16
  // MiB. A shift of 4 with 4096-byte clusters gives 65536 bytes.
  if((U16(attr,12)&1)!=0){int shift=U16(attr,34);if(shift<1||shift>8||(long)cluster*(1<<shift)>16L<<20)throw new IOException("Nepodporovaná kompresní jednotka NTFS");unit=cluster*(1<<shift);}
  return new Hit{CompressionUnit=unit,Offset=extents.Count>0?extents[0].Offset:origin,Length=size,Extents=extents};
 }
 /// <summary>
 /// Follows an $ATTRIBUTE_LIST (type 0x20) to collect unnamed $DATA segments stored in extension
 /// records. Segments already present are keyed "resident" or by their starting VCN. Each list
 /// entry holds its length at +4, name length at +6, starting VCN at +8, file reference at +16 and
 /// attribute id at +24. Entries that refer to the base record itself are skipped.
 /// </summary>
 static List<byte[]> ExtendedAttributes(Source s,Hit mft,byte[] recordData,List<byte[]> attrs,long id,int record,int sector,long origin,int cluster) {
  var list=attrs.FirstOrDefault(a=>U32(a,0)==0x20);if(list==null)return attrs;var data=Data(list,origin,cluster);if(data.Length>1<<20)throw new IOException("NTFS ATTRIBUTE_LIST přes 1 MB");var bytesList=Bytes(s,data,0,(int)data.Length);
  var merged=new List<byte[]>(attrs);var primary=new HashSet<string>();foreach(var a in attrs.Where(a=>U32(a,0)==0x80&&a[9]==0))primary.Add(a[8]==0?"resident":L64(a,16).ToString());
  for(int o=0;o+26<=bytesList.Length;){uint type=U32(bytesList,o);int len=U16(bytesList,o+4);if(len<26||o+len>bytesList.Length)throw new IOException("Poškozený seznam atributů NTFS");
    if(type==0x80&&bytesList[o+6]==0){ulong file=U64(bytesList,o+16);long sref=(long)file&0xFFFFFFFFFFFF;long vcn=L64(bytesList,o+8);
      if(sref!=id&&!primary.Contains(vcn.ToString())){if(sref>mft.Length/record-1)throw new IOException("Rozšířený MFT záznam mimo MFT");
        // The extension record must match the reference's sequence number. Its base reference at
        // 32 must point back to this record, with this record's own sequence number in the top 16
        // bits.
        var b=Fix(Bytes(s,mft,sref*record,record),sector);if(U16(b,16)!=(ushort)(file>>48)||((long)U64(b,32)&0xFFFFFFFFFFFFL)!=id||(U64(b,32)>>48)!=U16(recordData,16))throw new IOException("Neshodná sekvence rozšířeného MFT záznamu");
        ushort attrId=U16(bytesList,o+24);var match=Attributes(b).FirstOrDefault(a=>U32(a,0)==0x80&&a[9]==0&&U16(a,14)==attrId&&a[8]!=0&&L64(a,16)==vcn);if(match==null)throw new IOException("Rozšířený datový atribut nenalezen");merged.Add(match);primary.Add(vcn.ToString());}}
    o+=len;}return merged;
 }
 /// <summary>
 /// Joins unnamed $DATA attributes into one stream, ordered by starting VCN. Each segment must
 /// start where the previous ones ended in clusters; a first segment covering 100 clusters requires
 /// the next to start at VCN 100. Size, initialized size and compression unit come from the first
 /// segment.
 /// </summary>
 static Hit MergeData(List<byte[]> attrs,long origin,int cluster) {
  var data=attrs.Where(a=>U32(a,0)==0x80&&a[9]==0).OrderBy(a=>a[8]==0?0:L64(a,16)).ToList();if(data.Count==0)throw new IOException("Chybí datový atribut");
  if(data.Count==1)return Data(data[0],origin,cluster);if(data.Any(a=>a[8]==0))throw new IOException("Neslučitelné rezidentní atributy");
  long size=L64(data[0],48);long expected=0;var extents=new List<Extent>();
  foreach(var a in data){if(L64(a,16)!=expected)throw new IOException("Mezera v rozšířených atributech");var part=Data(a,origin,cluster,true);long count=part.Extents.Sum(e=>e.Length);expected+=count/cluster;extents.AddRange(part.Extents);}
  if(expected*cluster<size||L64(data[0],56)<size)throw new IOException("Neúplný rozšířený stream");
  return new Hit{CompressionUnit=Data(data[0],origin,cluster,true).CompressionUnit,Length=size,Offset=extents[0].Offset,Extents=extents};
 }
 static void NTFS(Source s,long origin,CancellationToken token,Action<Hit> emit,Action<long,long,string> progress,Action<AllocationMap> allocation=null) {
  // NTFS boot sector: bytes per sector at 11, sectors per cluster at 13 (a power of two), MFT
  // cluster number at 48, total sectors at 40.
  var bs=s.Bytes(origin,512);int sector=U16(bs,11),spc=bs[13];if(sector<512||sector>4096||spc<1||(spc&(spc-1))!=0)throw new IOException("Neplatná NTFS geometrie.");int cluster=sector*spc;
  // Byte 64 is clusters per record, or if negative the record size is 2^-value bytes, so 0xF6
  // (-10) gives 1024.
  int record=(sbyte)bs[64]<0?1<<-(sbyte)bs[64]:bs[64]*cluster;if(record<512||record>65536)throw new IOException("Nepodporovaná velikost MFT.");
  // Record 0 describes the MFT itself, and its unnamed $DATA gives the extents used to read every
  // other record.
  long mftOffset=checked(origin+L64(bs,48)*cluster);var rec0=Fix(s.Bytes(mftOffset,record),sector);var mftData=Attributes(rec0).FirstOrDefault(a=>U32(a,0)==0x80&&a[9]==0);
  if(mftData==null)throw new IOException("MFT data nenalezena.");var mft=Data(mftData,origin,cluster);if(mft.Inline!=null)throw new IOException("Neplatná MFT.");
  // Record 6 holds the volume cluster bitmap, which the guards of every NTFS hit are built from.
  var bitmap=Fix(Bytes(s,mft,6L*record,record),sector);var bitmapData=Attributes(bitmap).FirstOrDefault(a=>U32(a,0)==0x80&&a[9]==0);if(bitmapData==null)throw new IOException("NTFS bitmapa nenalezena.");var bitmapStream=Data(bitmapData,origin,cluster);if(bitmapStream.Inline!=null)throw new IOException("Rezidentní bitmapa není podporována.");
  if(allocation!=null)allocation(new AllocationMap{DataStart=origin,Cluster=cluster,Count=Math.Min(L64(bs,40)/spc,(s.Length-origin)/cluster),Bitmap=bitmapStream});
  long records=mft.Length/record;var pathCache=new Dictionary<ulong,string>();Func<ulong,HashSet<long>,string> parentPath=null;
  // Builds "dir/dir/" for a parent reference by climbing $FILE_NAME parents, with results cached
  // per full reference. It stops with "" at the root (record 5), record 0, out-of-range ids, 64
  // levels or a repeated id. A missing or broken ancestor therefore shortens the path instead of
  // dropping the file.
  parentPath=(reference,seen)=>{
    long id=(long)reference&0xFFFFFFFFFFFF;
    if(id==5||id==0||id>=records||seen.Count>=64||!seen.Add(id))return "";
    string cached;if(pathCache.TryGetValue(reference,out cached))return cached;
    try{
      var buffer=Fix(Bytes(s,mft,id*record,record),sector);
      // The parent record must have the directory flag (bit 2 at offset 22), and when the
      // reference carries a sequence number the record's sequence at 16 must match it.
      if((U16(buffer,22)&2)==0||(reference>>48!=0&&U16(buffer,16)!=(ushort)(reference>>48)))return "";
      string best=null;ulong parentReference=0;
      // In $FILE_NAME the parent reference is at value offset 0, the name length at 64 and the
      // namespace at 65. The first name is taken, and any later non-DOS name (namespace other than
      // 2) replaces it, so a DOS 8.3 name only remains when no other exists.
      foreach(var attr in Attributes(buffer).Where(a=>U32(a,0)==0x30&&a[8]==0)){int o=U16(attr,20);if(o+66>attr.Length||o+66+2*attr[o+64]>attr.Length)continue;if(best==null||attr[o+65]!=2){best=Encoding.Unicode.GetString(attr,o+66,2*attr[o+64]);parentReference=U64(attr,o);}}
      if(string.IsNullOrWhiteSpace(best)||best.Any(char.IsControl))return "";
      string path=parentPath(parentReference,seen)+best+"/";pathCache[reference]=path;return path;
    }catch(IOException ex){if(ex is SourceDisconnectedException)throw;return "";}
  };
  var timer=Stopwatch.StartNew();
  for(long i=0;i<records;i++){token.ThrowIfCancellationRequested();if(timer.ElapsedMilliseconds>=150){progress(i,records,"NTFS MFT "+i+" / "+records);timer.Restart();}
  // Only deleted file records are kept: all-zero records, records still in use or marked as
  // directories (flags 1 and 2 at 22), and extension records (non-zero base reference at 32) are
  // skipped.
  try{byte[] rawRecord=Bytes(s,mft,i*record,record);if(rawRecord.All(value=>value==0))continue;var buf=Fix(rawRecord,sector);if((U16(buf,22)&3)!=0||L64(buf,32)!=0)continue;
    var attrs=Attributes(buf).ToList();attrs=ExtendedAttributes(s,mft,buf,attrs,i,record,sector,origin,cluster);
    string name=null;ulong parent=0;
    foreach(var x in attrs.Where(a=>U32(a,0)==0x30&&a[8]==0)){
      int o=U16(x,20);if(o+66<=x.Length){int n=x[o+64];
        if(o+66+n*2<=x.Length){string candidate=Encoding.Unicode.GetString(x,o+66,n*2);
          if(name==null||x[o+65]!=2){name=candidate;parent=U64(x,o);}}}}
    var data=attrs.FirstOrDefault(a=>U32(a,0)==0x80&&a[9]==0);if(data==null||string.IsNullOrWhiteSpace(name))continue;
    var h=MergeData(attrs,origin,cluster);
    if(h.Length>Max){s.Diagnostics.Add("Soubor přesahuje 16 GB");continue;}
    // Lists the clusters that hold the file's real bytes. take stops at Length, so with 4096-byte
    // clusters, Length 5000 and one 8192-byte extent, 2 clusters are listed. Sparse extents are
    // skipped. Cluster numbers are relative to the volume start, matching bit positions in the
    // NTFS bitmap.
    if(h.Extents!=null){var clusters=new List<long>();long left=h.Length;foreach(var e in h.Extents){long take=Math.Min(e.Length,left);left-=take;if(e.Zero)continue;if(e.Offset<origin||e.Offset>s.Length-e.Length)throw new IOException("Rozsah mimo disk.");if(take<=0)break;for(long c=0;c<(take+cluster-1)/cluster;c++)clusters.Add((e.Offset-origin)/cluster+c);}
      h.Guards=BitmapGuards(s,bitmapStream,clusters);
    }
    // RecordOffset is the absolute disk offset of the MFT record, found through the MFT's extents.
    h.ModifiedUtc=NtfsDate(attrs);h.Name=parentPath(parent,new HashSet<long>())+name;h.Method="NTFS metadata";h.RecordOffset=Physical(mft,i*record);h.Status="Smazaný MFT záznam; volné clustery; obsah ověřte";emit(h);
  }catch(IOException ex){if(ex is SourceDisconnectedException)throw;s.Diagnostics.Add(ex.Message);}catch(OverflowException){s.Diagnostics.Add("Přetečení hodnot v metadatech");}catch(ArgumentException){s.Diagnostics.Add("Poškozený záznam MFT byl přeskočen");}catch(IndexOutOfRangeException){s.Diagnostics.Add("Poškozený záznam MFT byl přeskočen");}
  }
 }
 /// <summary>
 /// Reads the timestamp at value offset 16 of the first resident $FILE_NAME as a FILETIME. Zero, a
 /// short attribute or a value DateTime cannot hold gives DateTime.MinValue.
 /// </summary>
 static DateTime NtfsDate(List<byte[]> attrs){
  try{var a=attrs.FirstOrDefault(x=>U32(x,0)==0x30&&x[8]==0);if(a==null)return DateTime.MinValue;int o=U16(a,20);return o+24<=a.Length&&L64(a,o+16)>0?DateTime.FromFileTimeUtc(L64(a,o+16)):DateTime.MinValue;}catch(ArgumentOutOfRangeException){return DateTime.MinValue;}
 }
 /// <summary>
 /// Decodes DOS date and time bit fields (year from 1980, month, day; hour, minute, seconds/2) as
 /// local time and converts to UTC. A seconds field of 15 means 30 seconds. Impossible values such
 /// as month 0 give DateTime.MinValue.
 /// </summary>
 static DateTime FatDate(ushort date,ushort time){
  try{return new DateTime(1980+(date>>9),(date>>5)&15,date&31,time>>11,(time>>5)&63,(time&31)*2,DateTimeKind.Local).ToUniversalTime();}catch(ArgumentOutOfRangeException){return DateTime.MinValue;}
 }
 /// <summary>
 /// Rebuilds a long name by walking backwards from the short entry over long-name entries
 /// (attribute 0x0F, type 0, cluster 0). Every entry must carry the same checksum byte at 13. Each
 /// entry supplies 13 UTF-16 characters at fixed offsets, skipping 0 and 0xFFFF padding. Deleted
 /// entries have 0xE5 over the sequence byte, so the 0x40 last-entry flag cannot be read and the
 /// walk runs until a non-long-name entry or 20 entries.
 /// </summary>
 static string FatLongName(byte[] dir,int at){
  var parts=new StringBuilder();int sum=-1;
  for(int p=at-32,n=0;p>=0&&n<20;p-=32,n++){if(dir[p+11]!=0x0F||dir[p+12]!=0||U16(dir,p+26)!=0)break;
    if(sum<0)sum=dir[p+13];if(sum!=dir[p+13])return null;
    foreach(int i in new[]{1,3,5,7,9,14,16,18,20,22,24,28,30}){ushort c=U16(dir,p+i);if(c==0||c==0xFFFF)continue;parts.Append((char)c);}
    if(dir[p]!=0xE5&&(dir[p]&0x40)!=0)break;}
  string value=parts.ToString();return value.Length>0&&!value.Any(c=>char.IsControl(c)||c=='/'||c=='\\')?value:null;
 }
 static void FAT(Source s,long origin,bool ex,CancellationToken token,Action<Hit> emit,Action<long,long,string> progress,Action<AllocationMap> allocation=null) {
  var b=s.Bytes(origin,512);int bytes,spc;uint root,flags=0;
  long fatStart,dataStart,total;
  // exFAT fields: sector and cluster shifts at 108/109, FAT offset 80, heap offset 88, cluster
  // count 92, root cluster 96. Bit 0 of the flags at 106 picks the active FAT, which is the second
  // copy only when there are two FATs.
  if(ex){if(b[108]<9||b[108]>12||b[109]>16)throw new IOException("Neplatná exFAT geometrie.");bytes=1<<b[108];spc=1<<b[109];fatStart=origin+U32(b,80)*bytes;dataStart=origin+U32(b,88)*bytes;total=U32(b,92);root=U32(b,96);flags=(uint)(U16(b,106)&1);if(b[110]>1)fatStart+=flags*U32(b,84)*bytes;}
  else{bytes=U16(b,11);spc=b[13];fatStart=origin+U16(b,14)*bytes;uint fats=b[16],sectors=U32(b,36);if(fats<1||fats>2||sectors==0)throw new IOException("Neplatná FAT32.");dataStart=fatStart+fats*sectors*bytes;ulong allSectors=U32(b,32);total=(long)((allSectors-(ulong)((dataStart-origin)/Math.Max(1,bytes)))/(ulong)Math.Max(1,spc));root=U32(b,44);uint extFlags=U16(b,40);if((extFlags&0x80)!=0)fatStart+=(extFlags&0xF)*sectors*bytes;}
  if(bytes<512||bytes>4096||spc<1||spc>65536||(spc&(spc-1))!=0||total<1||total>0xFFFFFFFDL)throw new IOException("Nepodporovaná FAT geometrie.");
  int cluster=checked(bytes*spc);
  if(cluster>32<<20||dataStart<0||dataStart>s.Length-total*cluster)throw new IOException("FAT data mimo zdroj.");
  // Reads one FAT entry for cluster c. FAT32 keeps only the low 28 bits.
  Func<uint,uint> next=c=>U32(s.Bytes(fatStart+4L*c,4),0)&(ex?0xFFFFFFFF:0xFFFFFFF);
  // Cluster 2 is the first data cluster, so cluster 5 starts at dataStart + 3 * cluster.
  Func<uint,long> at=c=>dataStart+(c-2L)*cluster;
  // Builds a Hit for a file. A contiguous file is one extent of length bytes. Otherwise the FAT
  // chain is followed cluster by cluster, and clusters that are adjacent on disk are merged into
  // the previous extent.
  Func<uint,long,bool,Hit> file=(first,length,contiguous)=>{if(first<2||first>=total+2)throw new IOException("Neplatný první cluster.");var extents=new List<Extent>();long need=(length+cluster-1)/cluster;
    if(contiguous){if(first-2L+need>total)throw new IOException("Neplatný řetězec clusterů.");if(length>0)extents.Add(new Extent{Offset=at(first),Length=length});}
    else{uint c=first;long left=length;while(left>0){token.ThrowIfCancellationRequested();if(c<2||c>=total+2)throw new IOException("Neplatný řetězec clusterů.");long bytesIn=Math.Min((long)cluster,left);long disk=at(c);if(extents.Count>0&&extents[extents.Count-1].Offset+extents[extents.Count-1].Length==disk)extents[extents.Count-1].Length+=bytesIn;else{if(extents.Count>=65536)throw new IOException("Soubor má příliš mnoho fragmentů.");extents.Add(new Extent{Offset=disk,Length=bytesIn});}left-=bytesIn;if(left>0)c=next(c);}}
    return new Hit{Offset=at(first),Length=length,Extents=extents};};
  // Lists a directory's clusters up to the end-of-chain marker (0xFFFFFFF8 and up for exFAT,
  // 0x0FFFFFF8 and up for FAT32). An out-of-range cluster, a loop or 65536 clusters ends the loop
  // without the marker and throws.
  Func<uint,List<uint>> chain=first=>{var r=new List<uint>();var seen=new HashSet<uint>();for(uint c=first;c>=2&&c<total+2&&seen.Add(c)&&r.Count<65536;){token.ThrowIfCancellationRequested();r.Add(c);uint n=next(c);if(n>=(ex?0xFFFFFFF8UL:0xFFFFFF8UL))return r;c=n;}throw new IOException("Poškozený adresářový řetězec.");};
  Hit bitmap=null;
  // exFAT needs its allocation bitmap (root entry type 0x81 whose flag bit 0 matches the active
  // FAT), with its first cluster at 20 and length at 24. Every exFAT hit's guards are built from
  // it. FAT32 has none and leaves bitmap null.
  if(ex){foreach(var c in chain(root)){byte[]raw=s.Bytes(at(c),cluster);for(int o=0;o+32<=raw.Length;o+=32){if(raw[o]==0)break;if(raw[o]==0x81&&(raw[o+1]&1)==flags){bitmap=file(U32(raw,o+20),L64(raw,o+24),false);break;}}if(bitmap!=null)break;}if(bitmap==null)throw new IOException("exFAT alokační bitmapa nenalezena.");}
  if(allocation!=null)allocation(new AllocationMap{DataStart=dataStart,Count=total,Cluster=cluster,Bitmap=bitmap,FatStart=fatStart});
  // Each item holds first cluster, length, contiguous flag and path prefix. visited stops a
  // directory from being read twice.
  var dirs=new Queue<Tuple<uint,long,bool,string>>();dirs.Enqueue(Tuple.Create(root,0L,false,""));var visited=new HashSet<uint>();long scanned=0;
  while(dirs.Count>0){token.ThrowIfCancellationRequested();var work=dirs.Dequeue();if(!visited.Add(work.Item1))continue;if(visited.Count>100000)throw new IOException("Limit 100000 adresářů; průchod není úplný.");progress(++scanned,Math.Max(scanned,scanned+dirs.Count),(ex?"exFAT adresáře ":"FAT32 adresáře ")+scanned);try{var clusters=work.Item3?Enumerable.Range(0,(int)((work.Item2+cluster-1)/cluster)).Select(v=>work.Item1+(uint)v).ToList():chain(work.Item1);if((long)clusters.Count*cluster>32<<20){s.Diagnostics.Add("Adresář nad 32 MB byl přeskočen");continue;}byte[] d=new byte[clusters.Count*cluster];for(int i=0;i<clusters.Count;i++)s.Read(at(clusters[i]),d,i*cluster,cluster);
    // An exFAT File entry (type 5, bit 0x80 clear when deleted) is followed by n secondary
    // entries. The set checksum rotates right and adds every byte except bytes 2-3. Deleted
    // entries have their type byte summed with 0x80 set again, so 0x05 counts as 0x85 and the
    // stored value still matches. After a recognized set, p skips the n secondaries. Live
    // directories are queued; deleted files with 1..Max bytes and full valid data become hits.
    for(int p=0;p+32<=d.Length;p+=32){token.ThrowIfCancellationRequested();byte type=d[p];if(type==0)break;if(ex){if((type&0x7F)==0x05){bool deleted=(type&0x80)==0;int n=d[p+1];if(n>=2&&n<=18&&p+(n+1)*32<=d.Length){ushort sum=0;for(int i=0;i<(n+1)*32;i++)if(i!=2&&i!=3){byte bv=d[p+i];if(deleted&&i%32==0)bv|=0x80;sum=(ushort)(((sum>>1)|((sum&1)<<15))+bv);}if(sum==U16(d,p+2)){int q=p+32;if((d[q]&0x7F)==0x40){int nameLen=d[q+3];long valid=L64(d,q+8),length=L64(d,q+24);uint first=U32(d,q+20);bool contiguous=(d[q+1]&2)!=0;var nameBuilder=new StringBuilder();for(int i=2;i<=n;i++){int e=p+i*32;if((d[e]&0x7F)==0x41)nameBuilder.Append(Encoding.Unicode.GetString(d,e+2,30));}string name=nameBuilder.ToString();if(nameLen>=1&&nameLen<=name.Length){name=name.Substring(0,nameLen);bool isDir=(U16(d,p+4)&0x10)!=0;if(!deleted&&isDir)dirs.Enqueue(Tuple.Create(first,length,contiguous,work.Item4+name+"/"));else if(deleted&&!isDir&&length<=Max&&length>=1&&valid>=length){try{var h=file(first,length,contiguous);h.Guards=BitmapGuards(s,bitmap,ClusterIndexes(h.Extents,dataStart,cluster));h.ModifiedUtc=FatDate(U16(d,p+14),U16(d,p+12));h.Name=work.Item4+name;h.Method="exFAT metadata";h.RecordOffset=at(clusters[p/cluster])+p%cluster;h.Status="Smazaný exFAT záznam; volná alokace; obsah ověřte";emit(h);}catch(IOException error){if(error is SourceDisconnectedException)throw;s.Diagnostics.Add(error.Message);}p+=n*32;}}}}}}}
      else if(d[p+11]!=0x0F&&(d[p+11]&8)==0){bool dir=(d[p+11]&0x10)!=0;uint firstCluster=((uint)U16(d,p+20)<<16)|U16(d,p+26);string longName=FatLongName(d,p);string raw=Encoding.ASCII.GetString(d,p,8).TrimEnd();string ext=Encoding.ASCII.GetString(d,p+8,3).TrimEnd();if(raw=="."||raw=="..")continue;bool deleted=type==0xE5;
       // Live subdirectories are queued with length 0 so their cluster chain is followed. Deleted
       // directories are not descended into.
       if(!deleted&&dir)dirs.Enqueue(Tuple.Create(firstCluster,0L,false,work.Item4+(longName??raw)+"/"));
       else if(deleted&&!dir){long size=U32(d,p+28);if(size>=1&&size<=Max){try{var h=file(firstCluster,size,true);h.Guards=new List<FreeGuard>{new FreeGuard{Offset=fatStart+4L*firstCluster,Mask=0x0FFFFFFF,Bytes=4,Count=(int)((size+cluster-1)/cluster)}};try{CheckGuard(s,h.Guards[0]);}catch(EndOfStreamException){throw new IOException("Tabulka FAT je mimo zdroj.");}h.ModifiedUtc=FatDate(U16(d,p+24),U16(d,p+22));h.Name=work.Item4+(longName??("_"+raw.Substring(1)+(ext.Length>0?"."+ext:"")));h.Method="FAT32 odhad";h.RecordOffset=at(clusters[p/cluster])+p%cluster;h.Status="Smazaný krátký název; SOUVISLÉ ULOŽENÍ ODHADNUTO; fragmenty nelze potvrdit";emit(h);}catch(IOException error){if(error is SourceDisconnectedException)throw;s.Diagnostics.Add(error.Message);}}
       }}}}catch(IOException error){if(error is SourceDisconnectedException)throw;s.Diagnostics.Add(error.Message);}catch(ArgumentException){s.Diagnostics.Add("Poškozený adresář byl přeskočen");}catch(IndexOutOfRangeException){s.Diagnostics.Add("Poškozený adresář byl přeskočen");}catch(OverflowException){s.Diagnostics.Add("Poškozený adresář byl přeskočen");}
   }
 }
 /// <summary>
 /// Turns extents into cluster indexes counted from the start of the data region, so cluster 2 is
 /// index 0, matching the exFAT bitmap. An extent at dataStart + 3 * cluster that is 1.5 clusters
 /// long gives 3 and 4.
 /// </summary>
 static IEnumerable<long> ClusterIndexes(List<Extent> extents,long dataStart,int cluster){foreach(var e in extents)if(!e.Zero)for(long c=(e.Offset-dataStart)/cluster,n=(e.Length+cluster-1)/cluster,i=0;i<n;i++)yield return c+i;}
 /// <summary>
 /// Lazily yields a copy of each attribute in a fixed-up MFT record. It starts at the
 /// first-attribute offset (20) and runs up to the used size (24). It stops at the 0xFFFFFFFF end
 /// marker, at a length under 24 or past the used size, or after 128 attributes.
 /// </summary>
 static IEnumerable<byte[]> Attributes(byte[] b) {
  int used=U16(b,20);uint limit=U32(b,24);if(limit>b.Length)yield break;
  for(int pos=used,count=0;pos+16<=limit&&count<128;count++){uint type=U32(b,pos);if(type==0xFFFFFFFF)yield break;uint len=U32(b,pos+4);
   if(len<24||len>limit-pos)yield break;var attr=new byte[(int)len];Buffer.BlockCopy(b,pos,attr,0,(int)len);yield return attr;pos+=(int)len;}
 }
}
}
