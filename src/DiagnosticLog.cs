using System.Collections.Generic;
using System.Text;

namespace RecoverDesk {
 /// <summary>
 /// Scanner threads report the same text thousands of times, so each distinct message is kept
 /// once with its count, in first-seen order. The number of distinct messages is capped so a long
 /// scan cannot grow the log without end.
 /// </summary>
 public sealed class DiagnosticLog {
  const int MaxMessages=200;
  readonly Dictionary<string,int> counts=new Dictionary<string,int>();
  readonly List<string> order=new List<string>();
  int dropped;
  public void Add(string message){
   lock(counts){
    int n;
    if(counts.TryGetValue(message,out n))counts[message]=n+1;
    else if(order.Count<MaxMessages){counts[message]=1;order.Add(message);}
    else dropped++;
   }
  }
  public string Report(){
   lock(counts){
    if(order.Count==0)return "Žádná diagnostická hlášení.";
    StringBuilder text=new StringBuilder();
    foreach(string message in order)text.AppendLine(counts[message]+"× "+message);
    if(dropped>0)text.AppendLine("Vynechaná hlášení nad limit "+MaxMessages+" různých zpráv: "+dropped);
    return text.ToString();
   }
  }
 }
}
