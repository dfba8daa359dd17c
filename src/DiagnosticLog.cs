using System.Collections.Generic;
using System.Text;

namespace RecoverDesk {
 /// <summary>
 /// Scanner threads report the same text thousands of times, so each distinct message is kept
 /// once with its count, in first-seen order.
 /// </summary>
 public sealed class DiagnosticLog {
  readonly Dictionary<string,int> counts=new Dictionary<string,int>();
  readonly List<string> order=new List<string>();
  public void Add(string message){
   lock(counts){
    int n;
    if(counts.TryGetValue(message,out n))counts[message]=n+1;
    else{counts[message]=1;order.Add(message);}
   }
  }
  public string Report(){
   lock(counts){
    if(order.Count==0)return "Žádná diagnostická hlášení.";
    StringBuilder text=new StringBuilder();
    foreach(string message in order)text.AppendLine(counts[message]+"× "+message);
    return text.ToString();
   }
  }
 }
}
