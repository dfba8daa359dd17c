/*
 * Holds recovery settings, reads them from an XML element's attributes with fallbacks and range
 * clamps, and writes them back as attributes under the same names.
 */
using System;
using System.Xml;

namespace RecoverDesk {
 public sealed class RecoveryPolicy {
  public bool VerifyCopies=true,Names=true,Merge=true,FreeOnly=false,ImageFirst=false;
  public int RamMB=128,MaxHits=100000;
  /// <summary>
  /// Every field is a bool or an int, so the member-wise clone shares nothing with the original.
  /// </summary>
  public RecoveryPolicy Copy(){return (RecoveryPolicy)MemberwiseClone();}
  /// <summary>
  /// A missing attribute, or a value bool.TryParse rejects, gives the fallback; Write emits True or
  /// False, which parse back.
  /// </summary>
  static bool Bool(XmlElement root,string key,bool fallback){bool value;return !root.HasAttribute(key)||!bool.TryParse(root.GetAttribute(key),out value)?fallback:value;}
  public static RecoveryPolicy Read(XmlElement root){
   int ram,max;
   // maxHits is clamped to 10000 through Engine.MaxLimit and ramMB to 16 through 2048, so
   // ramMB="4096" becomes 2048; a missing or non-numeric value gives the unclamped default.
   return new RecoveryPolicy{MaxHits=int.TryParse(root.GetAttribute("maxHits"),out max)?Math.Max(10000,Math.Min(Engine.MaxLimit,max)):100000,VerifyCopies=Bool(root,"verifyCopies",true),Names=Bool(root,"names",true),Merge=Bool(root,"merge",true),FreeOnly=Bool(root,"freeOnly",false),ImageFirst=Bool(root,"imageFirst",false),RamMB=int.TryParse(root.GetAttribute("ramMB"),out ram)?Math.Max(16,Math.Min(2048,ram)):128};
  }
  /// <summary>
  /// Writes only attributes, so the caller must have an element start open on the writer.
  /// </summary>
  public void Write(XmlWriter writer){writer.WriteAttributeString("verifyCopies",VerifyCopies.ToString());writer.WriteAttributeString("names",Names.ToString());writer.WriteAttributeString("merge",Merge.ToString());writer.WriteAttributeString("freeOnly",FreeOnly.ToString());writer.WriteAttributeString("imageFirst",ImageFirst.ToString());writer.WriteAttributeString("ramMB",RamMB.ToString());writer.WriteAttributeString("maxHits",MaxHits.ToString());}
 }
}
