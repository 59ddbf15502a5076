/*
 * Keeps a one-hour in-memory history of network readings and error markers, and appends each as a
 * semicolon-separated CSV row to hourly files on disk. Add stores every reading but writes it only
 * while recording is on, whereas Mark always writes. A single lock guards all shared state, and
 * Export rebuilds a time-ordered CSV from memory.
 */
using System.Globalization;
using System.Text;

namespace TorlaVio;

public record NetworkReading(DateTimeOffset Timestamp, string AdapterId,string AdapterName,double? RxMbps,double? TxMbps,ProbeReading InternetA,ProbeReading InternetB,ProbeReading Gateway,List<AdapterReading> Adapters,bool Recording,string LogError,string Message,DateTimeOffset? ProbeTimestamp=null,string? ProbeAdapterId=null,string? ProbeAdapterName=null,double? IntervalSeconds=null,long? RxBytes=null,long? TxBytes=null,bool LineTestActive=false);
public record NetworkMarker(DateTimeOffset Timestamp,string Code);
public sealed class NetworkJournal
{
 readonly object gate=new();readonly string folder;
 /// <summary>
 /// Fixed per instance from the local start time and process id, so runs that start in the same
 /// second still get different file names.
 /// </summary>
 readonly string session=DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Environment.ProcessId;
 /// <summary>
 /// Both Row overloads must emit exactly these 24 fields in this order.
 /// </summary>
 const string Header="Type;Horodatage_ISO;Carte;ID_carte;Reception_Mbit_s;Envoi_Mbit_s;Cible_A;Etat_A;Latence_A_ms;Cible_B;Etat_B;Latence_B_ms;Passerelle;Etat_passerelle;Latence_passerelle_ms;Code_erreur;Etat_mesure;Heure_sondes_ISO;Carte_sondes;ID_carte_sondes;Intervalle_s;Octets_recus;Octets_envoyes;Test_ligne_actif\r\n";
 readonly List<NetworkReading> samples=[];readonly List<NetworkMarker> markers=[];bool recording=true;
 public string? Error{get;private set;}
 public bool Recording{get{lock(gate)return recording;}}
 public NetworkJournal(string folder)=>this.folder=folder;
 public void SetRecording(bool enabled){lock(gate)recording=enabled;}
 /// <summary>
 /// Prefixes a leading =, +, -, @, tab or newline with an apostrophe so spreadsheets read it as
 /// text, then doubles quotes and wraps the value; "-5" becomes "'-5" in quotes.
 /// </summary>
 public static string CsvText(string? value){value??="";if(value.Length>0&&"=+-@\t\r\n".Contains(value[0]))value="'"+value;return "\""+value.Replace("\"","\"\"")+"\"";}
 /// <summary>
 /// The French culture gives a comma decimal that does not clash with the semicolon delimiter; 12.5
 /// becomes "12,5", and null gives an empty field.
 /// </summary>
 static string N(double? n)=>n?.ToString("0.######",CultureInfo.GetCultureInfo("fr-FR"))??"";
 static string Row(NetworkReading s)=>string.Join(";",["MESURE",CsvText(s.Timestamp.ToString("O")),CsvText(s.AdapterName),CsvText(s.AdapterId),N(s.RxMbps),N(s.TxMbps),CsvText(s.InternetA.Target),CsvText(s.InternetA.Status),N(s.InternetA.RttMs),CsvText(s.InternetB.Target),CsvText(s.InternetB.Status),N(s.InternetB.RttMs),CsvText(s.Gateway.Target),CsvText(s.Gateway.Status),N(s.Gateway.RttMs),"",CsvText(s.Message),CsvText(s.ProbeTimestamp?.ToString("O")),CsvText(s.ProbeAdapterName),CsvText(s.ProbeAdapterId),N(s.IntervalSeconds),s.RxBytes?.ToString(CultureInfo.InvariantCulture)??"",s.TxBytes?.ToString(CultureInfo.InvariantCulture)??"",s.LineTestActive?"1":"0"]);
 static string Row(NetworkMarker m)=>string.Join(";",["ERREUR_REPEREE",CsvText(m.Timestamp.ToString("O")),"","","","","","","","","","","","","",CsvText(m.Code),"","","","","","","",""]);
 /// <summary>
 /// The cutoff is relative to the incoming reading, so a reading at 10:30 drops any entry before
 /// 9:30.
 /// </summary>
 public void Add(NetworkReading sample){lock(gate){samples.Add(sample);samples.RemoveAll(s=>s.Timestamp<sample.Timestamp.AddHours(-1));markers.RemoveAll(m=>m.Timestamp<sample.Timestamp.AddHours(-1));if(recording)Append(Row(sample),sample.Timestamp);}}
 /// <summary>
 /// Control characters are dropped and the code is cut to 100 characters; if nothing is left, a
 /// default label is used.
 /// </summary>
 public NetworkMarker Mark(DateTimeOffset timestamp,string code){lock(gate){code=new string(code.Where(c=>!char.IsControl(c)).Take(100).ToArray()).Trim();NetworkMarker m=new(timestamp,code.Length==0?"Erreur repérée":code);markers.Add(m);Append(Row(m),timestamp);return m;}}
 /// <summary>
 /// The BOM is written only with the header when the hourly file is created, so later appends add
 /// none. Error is cleared after a successful write.
 /// </summary>
 void Append(string row,DateTimeOffset time){try{Directory.CreateDirectory(folder);string f=Path.Combine(folder,$"TORTELIN-reseau-{session}-{time.LocalDateTime:yyyyMMdd-HH}.csv");if(!File.Exists(f))File.WriteAllText(f,Header,new UTF8Encoding(true));File.AppendAllText(f,row+"\r\n",new UTF8Encoding(false));Error=null;}catch(Exception e) when (e is IOException or UnauthorizedAccessException){Error="Journal non enregistré : "+e.Message;}}
 public object History(){lock(gate)return new{samples=samples.ToArray(),markers=markers.ToArray()};}
 /// <summary>
 /// OrderBy is stable, so a reading and a marker with the same timestamp keep readings first.
 /// </summary>
 public string Export(){lock(gate)return Header+string.Join("\r\n",samples.Select(s=>(s.Timestamp,Row(s))).Concat(markers.Select(m=>(m.Timestamp,Row(m)))).OrderBy(r=>r.Timestamp).Select(r=>r.Item2))+"\r\n";}
}
