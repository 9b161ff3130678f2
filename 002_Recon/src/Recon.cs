/*
 * Keeps local records of game screenshots as evidence, their text-reading results, match stats and
 * play sessions in one JSON state file. Util detects the running game, finds Steam screenshot
 * folders, and groups text-reading words into rows to suggest stat values for a named player.
 * Store loads the state when constructed, falling back to a backup if the main file cannot be
 * parsed, and closes any sessions left open. Save writes through a temporary file so the previous
 * state becomes the backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Recon {
public class Settings {
public bool Consent;
public string PlayerName="";
public string ScreenshotFolder="";
public bool AutomaticTextReading=true;
public int EvidenceLimitMB=500;
}
public class Word {
public string Text;public double X,Y,W,H;
}
public class OcrResult {
public bool Ok;public string Error,Text,Language;
public List<Word> Words=new List<Word>();
}
public class Evidence {
public string Id,Hash,FileName,OriginalName,AddedUtc,SessionId,Status,MatchId;
public OcrResult Ocr;
}
public class GameSession {
public string Id,StartedUtc,LastSeenUtc,EndedUtc,EndReason;
}
public class MatchRecord {
public string Id,Label,Player,Map,Server,ServerType,Result,RecordedUtc,EvidenceId,SessionId,Notes;
public int? Kills,Deaths,Assists,Score,Revives;
public bool Partial;
public string Provenance="client_recorded_user_reviewed";
}
public class State {
public int Schema=1;
public Settings Settings=new Settings();
public List<Evidence> Evidence=new List<Evidence>();
public List<MatchRecord> Matches=new List<MatchRecord>();
public List<GameSession> Sessions=new List<GameSession>();
}

public static class Util {
public const string Version="0.3.0";
public const string GameProcess="WardogsClient-Win64-Shipping";
public const string AppId="1867240";
public static string Utc(){return DateTime.UtcNow.ToString("o");}
public static string Id(){return Guid.NewGuid().ToString("N");}
/// <summary>
/// Lowercases the text and removes every character that is not a letter or digit, with null treated
/// as empty; for example "Dog_1!" becomes "dog1".
/// </summary>
public static string Normalize(string s){return Regex.Replace((s??"").ToLowerInvariant(),@"[^\p{L}\p{N}]","");}
public static string When(string s){DateTime d;if(!DateTime.TryParse(s,null,System.Globalization.DateTimeStyles.RoundtripKind,out d))return "";return d.ToLocalTime().ToString("MMM d  h:mm tt");}
public static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
public static bool GameRunning(){
 // Tries three process names in turn and disposes each returned Process before deciding.
 foreach(string name in new string[]{GameProcess,"WardogsClient","Wardogs"}){
  Process[] p=Process.GetProcessesByName(name);bool any=p.Length>0;foreach(Process x in p)x.Dispose();if(any)return true;
 }
 return false;
}
public static string SteamRoot(){
 // Steam stores the path with forward slashes, so they are converted; without a registry value the
 // Program Files (x86) Steam folder is assumed.
 using(RegistryKey k=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) if(k!=null){string p=k.GetValue("SteamPath") as string; if(!String.IsNullOrEmpty(p))return p.Replace('/','\\');}
 return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Steam");
}
public static List<string> ScreenshotFolders(){
 var list=new List<string>();string u=Path.Combine(SteamRoot(),"userdata");if(!Directory.Exists(u))return list;
 foreach(string dir in Directory.GetDirectories(u)){string p=Path.Combine(dir,"760","remote",AppId,"screenshots");if(Directory.Exists(p))list.Add(p);}
 // Folders from every Steam user are returned most recently written first.
 return list.OrderByDescending(p=>Directory.GetLastWriteTimeUtc(p)).ToList();
}
public static List<List<Word>> Rows(List<Word> words){
 var rows=new List<List<Word>>();
 foreach(var w in (words??new List<Word>()).OrderBy(w=>w.Y+w.H/2).ThenBy(w=>w.X)){
  var row=rows.LastOrDefault();
  // A word joins the last row when its vertical center is within max(5, 0.65 × the smaller of the
  // row's average height and its own height) of the row's average center; with row center 100 and
  // heights 20 and 18 the limit is 11.7, so a word centered at 110 joins and one at 113 starts a
  // new row.
  if(row==null||Math.Abs(row.Average(q=>q.Y+q.H/2)-(w.Y+w.H/2))>Math.Max(5,Math.Min(row.Average(q=>q.H),w.H)*.65)){row=new List<Word>();rows.Add(row);}
  row.Add(w);
 }
 foreach(var r in rows)r.Sort((a,b)=>a.X.CompareTo(b.X));return rows;
}
public static bool HasPlayer(List<Word> row,string name){
 string q=Normalize(name);if(q.Length<2)return false;
 // Joins the normalized text of up to 8 consecutive words from each start position, so a name
 // split into "Big" and "Dog" still matches "bigdog"; names shorter than 2 normalized characters
 // never match.
 for(int i=0;i<row.Count;i++){var b=new System.Text.StringBuilder();for(int j=i;j<Math.Min(i+8,row.Count);j++){b.Append(Normalize(row[j].Text));if(b.ToString()==q)return true;if(b.Length>q.Length)break;}}
 return false;
}
public static Dictionary<string,int> Suggest(OcrResult ocr,string name){
 var result=new Dictionary<string,int>();if(ocr==null||!ocr.Ok)return result;
 // Suggestions are given only when exactly one row contains the player; none or several rows give
 // an empty result.
 var hits=Rows(ocr.Words).Where(r=>HasPlayer(r,name)).ToList();if(hits.Count!=1)return result;
 var row=hits[0];double y=row.Average(w=>w.Y+w.H/2);
 foreach(string key in new string[]{"Kills","Deaths","Assists","Score","Revives"}){
  // The header is a word equal to the lowercased stat name lying wholly above the row and at most
  // 1600 units above its center, taking the nearest one.
  var header=ocr.Words.Where(w=>Normalize(w.Text)==key.ToLowerInvariant()&&w.Y+w.H<y&&y-w.Y<1600).OrderByDescending(w=>w.Y).FirstOrDefault();
  if(header==null)continue;double x=header.X+header.W/2;
  // A value is kept only if exactly one row word is centered within max(35, 0.8 × header width) of
  // the header center and it is 1 to 7 digits.
  var cells=row.Where(w=>Math.Abs(w.X+w.W/2-x)<Math.Max(35,header.W*.8)).ToList();
  int v;if(cells.Count==1&&Regex.IsMatch(cells[0].Text,@"^\d{1,7}$")&&Int32.TryParse(cells[0].Text,out v)&&v>=0)result[key]=v;
 }
 return result;
}
}

public sealed class Store {
public readonly string Root,EvidencePath,StatePath;
public State Data;
public string RecoveryWarning="";
public Store(string root){Root=root;EvidencePath=Path.Combine(root,"evidence");StatePath=Path.Combine(root,"state.json");Directory.CreateDirectory(root);Directory.CreateDirectory(EvidencePath);Data=new State();
 // A file that fails to parse is copied aside with a timestamp; the .bak is loaded with a warning,
 // or loading stops with an error if no backup exists.
 if(File.Exists(StatePath)){try{Data=ReadState(StatePath);}catch(Exception e){File.Copy(StatePath,StatePath+".corrupt-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss"),true);if(File.Exists(StatePath+".bak")){Data=ReadState(StatePath+".bak");RecoveryWarning="Recovered the previous backup. Inspect recent records. "+e.Message;}else throw new InvalidDataException("Saved data is unreadable. It was preserved, not overwritten. "+e.Message);}}
 // Open sessions are closed at their last observation, or their start if never observed again.
 foreach(var s in Data.Sessions.Where(s=>String.IsNullOrEmpty(s.EndedUtc))){s.EndedUtc=s.LastSeenUtc??s.StartedUtc;s.EndReason="Interrupted; end time is last observation";}
}
/// <summary>
/// Rejects any schema other than 1 and any missing list or settings.
/// </summary>
private static State ReadState(string path){var s=Json().Deserialize<State>(File.ReadAllText(path));if(s==null||s.Schema!=1||s.Settings==null||s.Evidence==null||s.Matches==null||s.Sessions==null)throw new InvalidDataException("Unsupported or invalid data file.");return s;}
public static JavaScriptSerializer Json(){var j=new JavaScriptSerializer();j.MaxJsonLength=64*1024*1024;return j;}
/// <summary>
/// File.Replace moves the current state to .bak while installing the new file, written as UTF-8
/// without a byte-order mark.
/// </summary>
public void Save(){string tmp=StatePath+".tmp";File.WriteAllText(tmp,Json().Serialize(Data),new UTF8Encoding(false));if(File.Exists(StatePath))File.Replace(tmp,StatePath,StatePath+".bak");else File.Move(tmp,StatePath);}
/// <summary>
/// Logging failures are ignored so diagnostics never interrupt the caller.
/// </summary>
public void Log(string s){try{File.AppendAllText(Path.Combine(Root,"diagnostics.log"),Util.Utc()+" "+s+Environment.NewLine);}catch{}}
/// <summary>
/// Counts only files directly in the evidence folder, not subfolders.
/// </summary>
public long EvidenceBytes(){return new DirectoryInfo(EvidencePath).GetFiles().Sum(f=>f.Length);}
}
}
