/*
 * Turns a volume's FAT or allocation bitmap into free-cluster extents and drives a recovery scan
 * over metadata and carved content. RecoveryScanner.Run routes every hit through one report
 * delegate that filters with keep, drops duplicates via a HitIndex seeded with existing hits,
 * enforces Engine.Limit for metadata hits, optionally inspects the hit, then passes it to found.
 * AllocationMap instances come from the metadata scan and are only needed when carving is limited
 * to free space.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RecoverDesk {
 public sealed class AllocationMap {
  public long DataStart, Count, FatStart;
  public int Cluster;
  public Hit Bitmap;
  public List<Extent> FreeRanges(Source source,CancellationToken token){
   // Rejects cluster sizes under 512 and counts that would not fit between DataStart and the end
   // of the source.
   if(Cluster<512||Count<=0||Count>(source.Length-DataStart)/Cluster)throw new IOException("Neplatná alokační mapa.");
   if(Bitmap!=null&&Bitmap.Length<((Count+7)/8))throw new IOException("Alokační bitmapa je kratší než svazek.");
   List<Extent> free=new List<Extent>();byte[] b=new byte[65536];long run=-1;long done=0;
   while(done<Count){
    // The 64 KiB buffer covers 16384 FAT entries or 524288 bitmap bits per pass.
    token.ThrowIfCancellationRequested();int take=(int)Math.Min(Count-done,Bitmap==null?b.Length/4:b.Length*8);
    int bytes=Bitmap==null?take*4:(take+7)/8;
    // Cluster numbers are offset by two in the FAT, so item 0 reads entry 2; an entry whose low 28
    // bits are zero counts as free.
    if(Bitmap==null){if(source.Read(FatStart+(done+2)*4,b,0,bytes)!=bytes)throw new IOException("Neúplná FAT.");}
    else if(Metadata.Read(source,Bitmap,done/8,b,0,bytes)!=bytes)throw new IOException("Neúplná bitmapa.");
    for(int k=0;k<take;k++){
     bool isFree=Bitmap==null?(BitConverter.ToUInt32(b,k*4)&0x0FFFFFFF)==0:(b[k/8]&(1<<k%8))==0;
     long item=done+k;if(isFree&&run<0)run=item;
     // If clusters 5 to 7 are free and 8 is used, this adds Offset DataStart+5*Cluster with Length
     // 3*Cluster.
     if(!isFree&&run>=0){free.Add(new Extent{Offset=DataStart+run*Cluster,Length=(item-run)*Cluster});run=-1;if(free.Count>=1000000)throw new IOException("Mapa volného místa přesahuje milion rozsahů.");}
    }
    done+=take;
   }
   // A run still open after the last chunk extends up to Count.
   if(run>=0)free.Add(new Extent{Offset=DataStart+run*Cluster,Length=(Count-run)*Cluster});return free;
  }
 }

 public static class RecoveryScanner {
  public static void Run(Source source,int mode,RecoveryPolicy policy,CancellationToken token,Action<Hit> found,Action<long,long,int> progress,Action<long,long,string> phase,IEnumerable<Hit> existing,long start=0,Func<Hit,bool> keep=null){
   HitIndex index=new HitIndex(existing,policy.Merge);int count=0;bool carving=false;
   Action<Hit> report=hit=>{
    token.ThrowIfCancellationRequested();
    if(keep!=null&&!keep(hit))return;
    if(!index.Add(hit))return;
    // Metadata hits count toward the limit only once the list keeps them; carving keeps its own
    // limit in Engine.Scan.
    if(!carving&&count>=Engine.Limit)throw new HitLimitException();
    if(mode==2&&!hit.Partial){long savedStart=source.WindowStart,savedEnd=source.WindowEnd;
     // Inspection needs the whole source, so the carving window is lifted and restored even if
     // Check throws.
     source.WindowStart=0;source.WindowEnd=long.MaxValue;try{hit.Status=Inspector.Check(source,hit,token);}finally{source.WindowStart=savedStart;source.WindowEnd=savedEnd;}}
    count++;found(hit);
   };
   if(mode==0){Metadata.Scan(source,token,report,phase,null);progress(source.Length,source.Length,count);return;}
   List<AllocationMap> maps=new List<AllocationMap>();
   if(policy.Names||policy.FreeOnly){
    phase(0,1,"Načítám zachovaná metadata a mapy alokace");
    // A lost source is rethrown, while other I/O errors are logged and fatal only when free space
    // must be known; without Names, hits are discarded but maps are still collected.
    try{Metadata.Scan(source,token,policy.Names?report:new Action<Hit>(hit=>{}),phase,map=>maps.Add(map));}catch(SourceDisconnectedException){throw;}catch(IOException e){
     source.Diagnostics.Add("Metadata: "+e.Message);
     if(policy.FreeOnly)throw new IOException("Volné místo nelze spolehlivě určit. Vypněte volbu Jen volné místo nebo použijte jiný obraz.",e);
    }
   }
   carving=true;
   if(!policy.FreeOnly){phase(0,1,"Hloubkové hledání podle obsahu");Engine.Scan(source,ExtensionFilter.AllScanTypes(),token,progress,report,start,mode==2,true,-1,keep);return;}
   if(maps.Count==0)throw new IOException("Není dostupná mapa podporovaného svazku.");
   phase(0,1,"Sestavuji rozsahy volných clusterů");
   List<Extent> ranges=maps.SelectMany(map=>map.FreeRanges(source,token)).OrderBy(range=>range.Offset).ToList();
   long total=ranges.Sum(range=>range.Length),done=0;
   foreach(Extent range in ranges){
    token.ThrowIfCancellationRequested();
    // Ranges lying entirely before start are skipped but still counted toward done.
    long s=Math.Max(start,range.Offset),e=range.Offset+range.Length;
    if(s>=e){done+=range.Length;continue;}
    source.WindowStart=range.Offset;source.WindowEnd=e;try{Engine.Scan(source,ExtensionFilter.AllScanTypes(),token,(p,z,n)=>progress(p,source.Length,count),report,s,mode==2,true,e,keep);}finally{source.WindowStart=0;source.WindowEnd=long.MaxValue;}
    done+=range.Length;phase(done,total,"Volné místo: "+done+" / "+total+" B");
   }
   progress(source.Length,source.Length,count);
  }
 }
}
