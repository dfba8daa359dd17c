/*
 * Reads data from compression units: Read maps each unit of the requested range onto the hit's
 * extents, then zero-fills it, copies it as stored, or passes its packed bytes to Decode. Decode
 * expands LZNT1 chunks, each into at most 4096 output bytes.
 */
using System;
using System.IO;

namespace RecoverDesk {
public static class NtfsCompression {
    public static byte[] Decode(byte[] packed, int wanted){ byte[] output=new byte[wanted]; int input=0,pos=0;
      while(input+2<=packed.Length && pos<wanted){ int header=packed[input]|(packed[input+1]<<8); input+=2; if(header==0)break; if((header&0x7000)!=0x3000)throw new IOException("LZNT1: neplatná hlavička"); int size=(header&0x0FFF)+1,end=input+size,unitStart=pos,unitEnd=Math.Min(wanted,unitStart+4096);
        if(end>packed.Length)throw new IOException("LZNT1: neúplný blok");
        if((header&0x8000)==0){ if(size>unitEnd-pos)throw new IOException("LZNT1: dlouhý nekomprimovaný blok"); Buffer.BlockCopy(packed,input,output,pos,size); pos+=size; input=end; }
        else { while(input<end && pos<unitEnd){ int flags=packed[input++]; for(int bit=0;bit<8 && input<end && pos<unitEnd;bit++){ if((flags&(1<<bit))==0){output[pos++]=packed[input++];continue;} if(input+2>end)throw new IOException("LZNT1: neúplný token"); int token=packed[input]|(packed[input+1]<<8); input+=2; int displaceMask=0x0FFF, displaceShift=12, i=pos-unitStart-1; while(i>=0x10){displaceMask>>=1;displaceShift--;i>>=1;} int length=(token&displaceMask)+3, displace=(token>>displaceShift)+1; if(displace>pos-unitStart || length>unitEnd-pos)throw new IOException("LZNT1: neplatný odkaz"); for(int j=0;j<length;j++){output[pos]=output[pos-displace];pos++;} } }
        if(input!=end)throw new IOException("LZNT1: nadbytečná komprimovaná data"); }
        if(pos<unitEnd && input<packed.Length && packed[input]!=0)throw new IOException("LZNT1: neúplná jednotka");
      }
      return output; }
    public static int Read(Source s,Hit h,long position,byte[] buffer,int offset,int count){ if(position<0||position>h.Length)throw new IOException("Pozice mimo komprimovaný soubor"); int total=(int)Math.Min(count,h.Length-position); int done=0,unit=h.CompressionUnit;
      while(done<total){ long start=(position/unit)*unit; int skip=(int)(position-start),amount=Math.Min(total-done,unit-skip);
        // Counts the data bytes of the extents overlapping this unit; a zero extent must not come
        // before data.
        long cur=0,data=0; bool sparse=false; foreach(var e in h.Extents){ long a=Math.Max(start,cur),b=Math.Min(start+unit,cur+e.Length); if(b>a){ if(e.Zero)sparse=true; else{ if(sparse)throw new IOException("Nepodporované uspořádání komprimované jednotky"); data+=b-a; } } cur+=e.Length; if(cur>=start+unit)break; }
        // No data means zeros and a full unit means stored bytes; e.g. 20000 data bytes in a
        // 65536-byte unit are decoded to 65536.
        byte[] unitBytes; if(data==0)unitBytes=new byte[unit]; else { var compressed=new Hit{Length=h.ExtentsTotal(),Extents=h.Extents}; var packed=new byte[(int)data]; Metadata.Read(s,compressed,start,packed,0,packed.Length); unitBytes=(data==unit)?packed:Decode(packed,unit); }
        Buffer.BlockCopy(unitBytes,skip,buffer,offset+done,amount); done+=amount; position+=amount; }
      return done; }
    static long ExtentsTotal(this Hit h){long n=0;foreach(Extent x in h.Extents)n=checked(n+x.Length);return n;}
  }
}
