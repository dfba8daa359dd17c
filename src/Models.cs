/*
 * Holds the record for a single recovery hit and the two exceptions the program raises for a
 * disconnected source and for the hit limit. A hit's location takes one of three forms: inline
 * bytes at RecordOffset, a list of extents, or a plain Offset and Length.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.IO.Ports;
namespace RecoverDesk {
 public sealed class Hit {
  public long Offset; public long Length; public bool Partial; public int CompressionUnit; public DateTime ModifiedUtc;
  public string Type; public string Status; public string Name; public string Method;
  public long RecordOffset; public byte[] Inline;
  public List<Extent> Extents; public List<FreeGuard> Guards;
  public byte[] CachedBytes; public string CachedHash; public string CopyHash; public long ZeroFilled; public bool CopyVerified;
  public override string ToString() { return Type + " @ " + Offset + " / " + Length; }
 }
 /// <summary>
 /// Because this derives from IOException, handlers that catch IOException also catch a
 /// disconnected source.
 /// </summary>
 public sealed class SourceDisconnectedException : IOException { public SourceDisconnectedException() : base("Zdrojové zařízení bylo odpojeno nebo není dostupné.") {} }
 public sealed class HitLimitException : Exception { public HitLimitException() : base("Dosažen limit nálezů.") {} }
}
