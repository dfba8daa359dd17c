/*
 * Recognizes compound-document, TIFF, ID3-tagged MP3, gzip and RAR signatures at position i of an
 * already-read buffer and measures how many bytes the file starting at source offset at spans.
 * Probe checks the signatures in order and hands off to a walker here or in CompressedFormats,
 * returning 0 when nothing matches or validation fails. Each walker reads the source itself, polls
 * the token inside its loops and sets type, which structure found later can refine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace RecoverDesk {
 public static class AdditionalFormats {
  public static long Probe(Source s, long at, byte[] peek, int i, int count, CancellationToken token,out string type){
   type=null;
   if(i+8>count)return 0;
   if(peek[i]==208&&peek[i+1]==207&&peek[i+2]==17&&peek[i+3]==224&&peek[i+4]==161&&peek[i+5]==177&&peek[i+6]==26&&peek[i+7]==225)return Ole(s,at,token,out type);
   if(peek[i]==73&&peek[i+1]==73&&peek[i+2]==42&&peek[i+3]==0||peek[i]==77&&peek[i+1]==77&&peek[i+2]==0&&peek[i+3]==42)return Tiff(s,at,token,out type);
   if(peek[i]==73&&peek[i+1]==68&&peek[i+2]==51)return Mp3(s,at,token,out type);
   if(peek[i]==31&&peek[i+1]==139&&peek[i+2]==8){type="gz"; return CompressedFormats.Gzip(s,at,token);}
   if(peek[i]==82&&peek[i+1]==97&&peek[i+2]==114&&peek[i+3]==33&&peek[i+4]==26&&peek[i+5]==7&&peek[i+6]==1&&peek[i+7]==0){type="rar";return CompressedFormats.Rar5(s,at,token);}
   if(peek[i]==82&&peek[i+1]==97&&peek[i+2]==114&&peek[i+3]==33&&peek[i+4]==26&&peek[i+5]==7&&peek[i+6]==0){type="rar";return CompressedFormats.Rar4(s,at,token);}
   return 0;
  }
  static long Ole(Source s,long at,CancellationToken token,out string type){
   type="ole";
   byte[] h=s.Bytes(at,512);
   // Sector shift 9 or 12 gives 512- or 4096-byte sectors; the value at offset 28 must also equal
   // 0xFFFE.
   int order=BitConverter.ToUInt16(h,30); if((order!=9&&order!=12)||BitConverter.ToUInt16(h,28)!=0xFFFE)return 0;
   int sector=1<<order; uint fatSectors=BitConverter.ToUInt32(h,44); uint directoryStart=BitConverter.ToUInt32(h,48);
   // The header has room for 109 FAT sector numbers, from offset 76 up to 76+4*109=512.
   if(fatSectors<1||fatSectors>109)return 0;
   List<uint> fat=new List<uint>(); long end=0;
   // Sector r starts at at+(r+1)*sector because the header takes the first slot; with 512-byte
   // sectors, sector 3 starts at at+2048.
   for(int i=0;i<fatSectors;i++){token.ThrowIfCancellationRequested(); uint r=BitConverter.ToUInt32(h,76+4*i); long o=at+(r+1L)*sector;if(o<at||o>s.Length-sector)return 0; end=Math.Max(end,r+1L); byte[] fs=s.Bytes(o,sector); for(int j=0;j<fs.Length;j+=4)fat.Add(BitConverter.ToUInt32(fs,j));}
   for(int i=0;i<fat.Count;i++) if(fat[i]!=0xFFFFFFFF) end=Math.Max(end,i+1L);
   HashSet<uint> seen=new HashSet<uint>(); uint c=directoryStart;
   // Follows the chain from directoryStart through the FAT; the seen set stops cycles, and values from
   // 0xFFFFFFFA up end the chain.
   while(c<0xFFFFFFFA&&seen.Add(c)){
    token.ThrowIfCancellationRequested();
    if(c>=fat.Count||seen.Count>65536)return 0;
    long o=at+(c+1L)*sector;
    if(o>s.Length-sector)return 0;
    byte[] ds=s.Bytes(o,sector);
    // Entries are 128 bytes; the length at +64 counts the UTF-16 name plus its terminator, which
    // nameLength-2 drops.
    for(int i=0;i+128<=ds.Length;i+=128){int nameLength=BitConverter.ToUInt16(ds,i+64);
     if(nameLength>=2&&nameLength<=64&&nameLength%2==0){string name=Encoding.Unicode.GetString(ds,i,nameLength-2);
      if(name=="WordDocument")type="doc"; if(name=="Workbook"||name=="Book")type="xls"; if(name=="PowerPoint Document")type="ppt";}}
    c=fat[(int)c];
   }
   // end covers the highest FAT sector and the highest used FAT index; one more sector adds the
   // header, so end 10 with 512-byte sectors gives 5632 bytes.
   long len=(end+1L)*sector; if(len>16L*1024*1024*1024||at>s.Length-len)return 0; return len;
  }
  delegate uint ReadU32(byte[] data,int position);
  delegate ushort ReadU16(byte[] data,int position);
  static long Tiff(Source s,long at,CancellationToken token,out string type){
   type="tif";
   bool little=s.Byte(at)==0x49;
   ReadU32 u32=(b,p)=>little?BitConverter.ToUInt32(b,p):(uint)(b[p]<<24|(b[p+1]<<16)|(b[p+2]<<8)|b[p+3]);
   ReadU16 u16=(b,p)=>little?BitConverter.ToUInt16(b,p):(ushort)((b[p]<<8)|b[p+1]);
   // Lengths are relative to at and start past the 8-byte header; the queue is seeded with the
   // first directory offset from header byte 4.
   long end=8;
   Queue<uint> pending=new Queue<uint>();pending.Enqueue(u32(s.Bytes(at+4,4),0));
   HashSet<uint> visited=new HashSet<uint>();bool proven=false;
   while(pending.Count>0){
    token.ThrowIfCancellationRequested();uint offset=pending.Dequeue();
    if(offset==0||!visited.Add(offset))continue;
    if(visited.Count>1024||at+offset>s.Length-2)return 0;
    int n=u16(s.Bytes(at+offset,2),0);
    if(n>4096||at+offset+2+12L*n+4>s.Length)return 0;
    byte[] entries=s.Bytes(at+offset+2,n*12+4);
    end=Math.Max(end,offset+2+12L*n+4);
    uint[] strips=null,counts=null;
    for(int i=0;i<n;i++){
     int p=i*12;ushort tag=u16(entries,p),kind=u16(entries,p+2);uint count=u32(entries,p+4);int tsize=(kind==1||kind==2||kind==6||kind==7)?1:(kind==3||kind==8)?2:(kind==4||kind==9||kind==11)?4:(kind==5||kind==10||kind==12)?8:0;
     if(tsize==0||count>1000000)return 0;long valueSize=tsize*(long)count;uint vo=u32(entries,p+8);
     // Values over four bytes live at offset vo and extend end; smaller ones sit inline in the
     // entry's last four bytes.
     if(valueSize>4){if(at+vo>s.Length-valueSize)return 0;end=Math.Max(end,vo+valueSize);}
     if(tag==50706)type="dng";
     if((tag==273||tag==324||tag==279||tag==325||tag==330||tag==34665||tag==34853)&&(kind==3||kind==4)){
      byte[] raw=valueSize<=4?entries.Skip(p+8).Take(4).ToArray():s.Bytes(at+vo,(int)valueSize);
      uint[] list=new uint[(int)count];
      for(int k=0;k<count;k++)list[k]=kind==3?u16(raw,k*2):u32(raw,k*4);
      // Tags 273 and 324 fill strips and 279 and 325 fill counts; the other listed tags are queued
      // as further directory offsets.
      if(tag==273||tag==324)strips=list;else if(tag==279||tag==325)counts=list;
      else foreach(uint x in list)pending.Enqueue(x);
     }
    }
    if(strips!=null&&counts!=null&&strips.Length==counts.Length){
     // A strip at 1000 with count 500 pushes end to at least 1500; a non-zero count is needed for
     // the result to be accepted.
     for(int k=0;k<strips.Length;k++){end=Math.Max(end,strips[k]+(long)counts[k]);proven|=counts[k]>0;}
    }
    pending.Enqueue(u32(entries,n*12));
   }
   if(!proven||end>16L*1024*1024*1024||at>s.Length-end)return 0;
   return end;
  }
  static long Mp3(Source s,long at,CancellationToken token,out string type){
   type="mp3";byte[] h=s.Bytes(at,10);
   if(h[3]<2||h[3]>4||h.Skip(6).Any(v=>v>127))return 0;
   // Each tag-size byte contributes seven bits, which is why bytes over 127 were rejected; flag
   // bit 0x10 adds a 10-byte footer.
   long position=at+10+(((long)h[6]<<21)|((long)h[7]<<14)|((long)h[8]<<7)|h[9])+((h[5]&0x10)!=0?10:0);
   int frames=0;
   int[] mpeg1={0,32,40,48,56,64,80,96,112,128,160,192,224,256,320},mpeg2={0,8,16,24,32,40,48,56,64,80,96,112,128,144,160};
   while(position+4<=s.Length&&position-at<16L*1024*1024*1024){
    token.ThrowIfCancellationRequested();byte[] f=s.Bytes(position,4);if(f[0]!=0xFF||(f[1]&0xE0)!=0xE0)break;
    int version=(f[1]>>3)&3,layer=(f[1]>>1)&3,bitrate=f[2]>>4,rate=(f[2]>>2)&3;if(version==1||layer!=1||bitrate==0||bitrate==15||rate==3)break;
    int sample=new[]{44100,48000,32000}[rate]/(version==3?1:version==2?2:4),kbps=(version==3?mpeg1:mpeg2)[bitrate]*1000;
    // MPEG-1 at 128 kbps and 44100 Hz gives 144*128000/44100 = 417 bytes, plus one when the
    // padding bit is set.
    int size=(version==3?144:72)*kbps/sample+((f[2]>>1)&1);
    if(position+size>s.Length)break;position+=size;frames++;
   }
   if(frames<3)return 0;
   // A trailing 128-byte block starting with TAG is counted in the length.
   if(position+128<=s.Length&&Encoding.ASCII.GetString(s.Bytes(position,3))=="TAG")position+=128;
   return position-at;
  }
 }
}
