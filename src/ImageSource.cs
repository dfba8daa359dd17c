using System.IO;

namespace RecoverDesk {
 /// <summary>
 /// Lets DiskImager read a Source directly, bypassing the scan window and the page cache, so an
 /// unreadable range throws and the imager's per-sector fallback can mark bad sectors.
 /// </summary>
 public sealed class ImageSource : IImageReader {
  readonly Source source;
  public ImageSource(Source source){this.source=source;}
  public long Length{get{return source.Length;}}
  public int SectorSize{get{return source.SectorSize;}}
  public int Read(long at,byte[] data,int offset,int count){return source.ReadDirect(at,data,offset,count);}
  /// <summary>
  /// Names the source for the image map, so a resume continues only from the same source. A
  /// device keeps its DeviceIdentity ("UNVERIFIED" without a serial, which DiskImager refuses to
  /// resume); an image file is named by its full path and write time.
  /// </summary>
  public string Identity{get{
   return source.Raw?source.DeviceIdentity+"|"+source.Length+"|"+source.Witness
    :Path.GetFullPath(source.PathName)+"|"+source.Length+"|"+source.Stamp.Ticks+"|"+source.Witness;
  }}
  /// <summary>The source stays open: MainForm still owns it.</summary>
  public void Dispose(){}
 }
}
