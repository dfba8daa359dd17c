using System;
using System.Collections.Generic;

namespace RecoverDesk {
 /// <summary>
 /// Remembers the hits already reported, so neither a resumed scan nor the carving pass after the
 /// metadata pass lists a file twice. Used from the single scanner thread only.
 /// </summary>
 public sealed class HitIndex {
  readonly bool merge;
  readonly HashSet<Tuple<long,long,string,string,long>> seen=new HashSet<Tuple<long,long,string,string,long>>();
  // Offsets where a named hit whose content lies on the disk (not Inline) starts.
  readonly HashSet<long> named=new HashSet<long>();
  public HitIndex(IEnumerable<Hit> existing,bool merge){
   this.merge=merge;
   foreach(Hit hit in existing)Add(hit);
  }
  /// <summary>
  /// False when the hit is already known. With merge on, an unnamed (carved) hit is also dropped
  /// when a preserved record already gave a named hit at the same offset.
  /// </summary>
  public bool Add(Hit hit){
   bool unnamed=string.IsNullOrEmpty(hit.Name);
   if(merge&&unnamed&&named.Contains(hit.Offset))return false;
   if(!seen.Add(Tuple.Create(hit.Offset,hit.Length,hit.Type,hit.Name,hit.RecordOffset)))return false;
   if(!unnamed&&hit.Inline==null)named.Add(hit.Offset);
   return true;
  }
 }
}
