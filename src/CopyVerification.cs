using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RecoverDesk {
 /// <summary>
 /// SHA-256 helpers for checking a written copy against the bytes that were meant to be written.
 /// </summary>
 public static class CopyVerification {
  /// <summary>Read-backs that had to go through the OS cache; incremented from worker threads.</summary>
  public static int CachedReadBacks;
  /// <summary>Called with the target path just before the read-back.</summary>
  public static Action<string> BeforeReadBack;
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
  static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint mode,uint flags,IntPtr template);
  [DllImport("kernel32.dll",SetLastError=true)]
  static extern bool ReadFile(SafeFileHandle handle,IntPtr buffer,int count,out int read,IntPtr overlapped);
  const int Block=1<<20;
  public static string Digest(byte[] data){
   using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();
  }
  /// <summary>
  /// A hash of the file as read back from the medium. A cached read could return the bytes still
  /// held in memory rather than what reached the disk, so on Windows the cache is bypassed; where
  /// the platform or the target refuses that, the cached read is counted in CachedReadBacks.
  /// </summary>
  public static byte[] HashFile(string path,CancellationToken token){
   if(Environment.OSVersion.Platform==PlatformID.Win32NT){
    // GENERIC_READ, FILE_SHARE_READ, OPEN_EXISTING, FILE_FLAG_NO_BUFFERING.
    using(SafeFileHandle handle=CreateFile(path,0x80000000,1,IntPtr.Zero,3,0x20000000,IntPtr.Zero))
     if(!handle.IsInvalid){
      // Unbuffered reads need a sector-aligned buffer address, which a managed array does not
      // guarantee; 4096 covers the usual sector sizes. The final partial sector comes back short.
      IntPtr raw=Marshal.AllocHGlobal(Block+4096);
      try{
       IntPtr aligned=new IntPtr((raw.ToInt64()+4095)&~4095L);
       return Hash(token,buffer=>{
        int read;if(!ReadFile(handle,aligned,Block,out read,IntPtr.Zero))throw new IOException("Zapsanou kopii nelze přečíst zpět. Chyba "+Marshal.GetLastWin32Error());
        Marshal.Copy(aligned,buffer,0,read);return read;
       });
      }finally{Marshal.FreeHGlobal(raw);}
     }
   }
   Interlocked.Increment(ref CachedReadBacks);
   using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1))
    return Hash(token,buffer=>stream.Read(buffer,0,Block));
  }
  static byte[] Hash(CancellationToken token,Func<byte[],int> read){
   using(SHA256 sha=SHA256.Create()){
    byte[] buffer=new byte[Block];int n;
    while(true){token.ThrowIfCancellationRequested();if((n=read(buffer))==0)break;sha.TransformBlock(buffer,0,n,null,0);}
    sha.TransformFinalBlock(buffer,0,0);return sha.Hash;
   }
  }
 }
}
