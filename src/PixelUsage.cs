/*
 * Reads Codex rate-limit usage by starting the Codex executable as a stdio app server and parsing
 * its JSON reply. Depending on the arguments, it writes that reading to a file, runs tests, or
 * shows a single-instance Widget window. Reader finds codex.exe, starts it, and Exchange performs
 * an initialize handshake before asking for rate limits. The reply's result goes to
 * Snapshot.Parse, which picks one bucket and passes its primary and secondary windows to
 * WindowUsage.Parse. Json wraps JavaScriptSerializer with accessors that turn missing or malformed
 * fields into null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
 [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
 [STAThread] static void Main(string[] args) {
  // --check runs one read synchronously and writes the snapshot, or an error object with exit code
  // 1, to the file named by the second argument.
  if (args.Length == 2 && args[0] == "--check") { try { var d = Reader.Read().GetAwaiter().GetResult(); File.WriteAllText(args[1], Json.Write(d)); } catch (Exception e) { File.WriteAllText(args[1], Json.Write(new { error = e.Message })); Environment.ExitCode = 1; } return; }
  if (args.Length == 2 && args[0] == "--test") { try { Tests.Run(); File.WriteAllText(args[1], "PASS: missing values, bucket selection, clamps, reset expiry, durations, unknown buckets, malformed values."); } catch (Exception e) { File.WriteAllText(args[1], e.ToString()); Environment.ExitCode = 1; } return; }
  // The named mutex is held for the whole message loop, so a second copy sees first as false and
  // exits. The DPI call is skipped where user32 lacks that entry point.
  bool first; using (var m = new Mutex(true, "Local\\PixelUsageWidget", out first)) { if(!first){ MessageBox.Show("Pixel Usage is already running. Look for its window on your taskbar.","Pixel Usage"); return; } try{SetProcessDPIAware();}catch(EntryPointNotFoundException){} Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Widget()); }
 }
}

internal static class Json {
 public static string Write(object value){return new JavaScriptSerializer().Serialize(value);}
 public static Dictionary<string,object> Parse(string value){return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(value);}
 public static object Get(Dictionary<string,object> d,string key){object v;return d!=null&&d.TryGetValue(key,out v)?v:null;}
 public static Dictionary<string,object> Obj(object value){return value as Dictionary<string,object>;}
 public static string Str(object value){return value==null?null:Convert.ToString(value);}
 /// <summary>
 /// Booleans, text that fails to parse, NaN and infinity all read as missing.
 /// </summary>
 public static double? Number(object value){double n;return value==null||value is bool||!double.TryParse(Convert.ToString(value),out n)||double.IsNaN(n)||double.IsInfinity(n)?null:(double?)n;}
}

internal sealed class WindowUsage {
 public double? Remaining,Minutes;public long? Reset;
 /// <summary>
 /// Remaining is 100 minus usedPercent, clamped to 0..100, so used 30 gives 70 and used 130 gives
 /// 0. A reset time is kept only when it is positive and below the fixed upper bound; otherwise it
 /// is null.
 /// </summary>
 public static WindowUsage Parse(object value){var d=Json.Obj(value);var u=Json.Number(Json.Get(d,"usedPercent"));var e=Json.Number(Json.Get(d,"resetsAt"));return new WindowUsage{Remaining=u==null?(double?)null:Math.Max(0,Math.Min(100,100-u.Value)),Minutes=Json.Number(Json.Get(d,"windowDurationMins")),Reset=e!=null&&e>0&&e<253402300799?(long?)e.Value:null};}
 public bool Expired{get{return Reset.HasValue&&Reset.Value<=DateTimeOffset.UtcNow.ToUnixTimeSeconds();}}
 /// <summary>
 /// The countdown shows the two largest units: 90061 seconds gives "Resets in 1d 1h" and 3700 gives
 /// "1h 1m". Thirty seconds rounds up to "1m", so it never reads 0m.
 /// </summary>
 public string ResetText(){if(!Reset.HasValue)return "Reset time unavailable";var t=TimeSpan.FromSeconds(Reset.Value-DateTimeOffset.UtcNow.ToUnixTimeSeconds());if(t.TotalSeconds<=0)return "Reset due - awaiting update";return "Resets in "+(t.Days>0?t.Days+"d "+t.Hours+"h":t.Hours>0?t.Hours+"h "+t.Minutes+"m":Math.Max(1,(int)Math.Ceiling(t.TotalMinutes))+"m");}
 /// <summary>
 /// Units are checked from largest down: 10080 gives WEEKLY, 2880 gives "2 DAY", 300 gives "5 HOUR"
 /// and 90 gives "90 MIN". A null or non-positive duration uses the caller's fallback.
 /// </summary>
 public string Label(string fallback){if(Minutes==null||Minutes<=0)return fallback;if(Minutes==10080)return "WEEKLY";if(Minutes.Value%1440==0)return (Minutes/1440).Value.ToString("0")+" DAY";if(Minutes.Value%60==0)return (Minutes/60).Value.ToString("0")+" HOUR";return Minutes.Value.ToString("0")+" MIN";}
}

internal sealed class Snapshot { public WindowUsage Primary,Secondary;public string Plan,Bucket;
 /// <summary>
 /// When rateLimitsByLimitId has entries, the "codex" bucket is preferred, then the first entry.
 /// Only when that map is absent or empty is top-level rateLimits used. The name falls back from
 /// limitName to limitId to "Codex".
 /// </summary>
 public static Snapshot Parse(Dictionary<string,object> d){var buckets=Json.Obj(Json.Get(d,"rateLimitsByLimitId"));var limits=buckets!=null&&buckets.Count>0?Json.Obj(Json.Get(buckets,"codex"))??Json.Obj(buckets.First().Value):Json.Obj(Json.Get(d,"rateLimits"));if(limits==null)throw new Exception("No usage data. Sign in to Codex, then refresh.");return new Snapshot{Primary=WindowUsage.Parse(Json.Get(limits,"primary")),Secondary=WindowUsage.Parse(Json.Get(limits,"secondary")),Plan=Json.Str(Json.Get(limits,"planType")),Bucket=Json.Str(Json.Get(limits,"limitName"))??Json.Str(Json.Get(limits,"limitId"))??"Codex"};}
}

internal static class Reader {
 /// <summary>
 /// PATH entries are tried first with surrounding quotes stripped, and any entry that makes
 /// Path.Combine throw is skipped.
 /// </summary>
 static string FindCodex(){foreach(var folder in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator)){try{var p=Path.Combine(folder.Trim('"'),"codex.exe");if(File.Exists(p))return p;}catch{}}
  // Otherwise, the most recently written codex.exe anywhere under the local app-data install
  // folder is used.
  var pkg=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OpenAI","Codex","bin");if(Directory.Exists(pkg)){var e=Directory.GetFiles(pkg,"codex.exe",SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();if(e!=null)return e;}
  throw new Exception("Codex not found. Install or open Codex, then refresh.");
 }
 public static async Task<Snapshot> Read(){
  // Stderr is redirected and read asynchronously into an empty handler, which keeps that pipe
  // drained so the child does not block on it.
  using(var p=new Process()){p.StartInfo=new ProcessStartInfo(FindCodex(),"app-server --listen stdio://"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};p.ErrorDataReceived+=delegate{};p.Start();p.BeginErrorReadLine();
   // If 20 seconds pass first, a continuation observes the abandoned task's exception so it is not
   // left unobserved, and a timeout error is thrown.
   try{var task=Exchange(p);if(await Task.WhenAny(task,Task.Delay(20000))!=task){task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);throw new Exception("Connection timed out. Open Codex and retry.");}return await task;}
   finally{try{p.StandardInput.Close();if(!p.HasExited&&!p.WaitForExit(300))p.Kill();}catch{}}
  }
 }
 static async Task<Snapshot> Exchange(Process p){
  p.StandardInput.WriteLine(Json.Write(new{id=1,method="initialize",@params=new{clientInfo=new{name="pixel_usage",title="Pixel Usage",version="1.0.0"}}}));p.StandardInput.Flush();
  // Lines that are not JSON, or that carry other ids, are skipped. The reply to id 1 triggers the
  // initialized notification and the id 2 rate-limit request, and the id 2 reply's result is
  // parsed. An error on either id, or the end of output, throws.
  while(true){var line=await p.StandardOutput.ReadLineAsync();if(line==null)throw new Exception("Connection closed. Open Codex and retry.");Dictionary<string,object> m;try{m=Json.Parse(line);}catch{continue;}var id=Json.Number(Json.Get(m,"id"));if(id!=1&&id!=2)continue;if(Json.Get(m,"error")!=null)throw new Exception("Usage unavailable. Check your Codex sign-in.");if(id==1){p.StandardInput.WriteLine("{\"method\":\"initialized\"}");p.StandardInput.WriteLine("{\"id\":2,\"method\":\"account/rateLimits/read\"}");p.StandardInput.Flush();continue;}return Snapshot.Parse(Json.Obj(Json.Get(m,"result")));}
 }
}

/// <summary>
/// A flat Consolas button with fixed colours. Tag keeps a copy of its starting bounds.
/// </summary>
internal sealed class RetroButton : Button { public RetroButton(string label,Rectangle bounds){Text=label;Bounds=bounds;Tag=bounds;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=1;FlatAppearance.BorderColor=Color.FromArgb(83,83,125);BackColor=Color.FromArgb(27,29,51);ForeColor=Color.FromArgb(203,211,238);Font=new Font("Consolas",9F);Cursor=Cursors.Hand;AccessibleName=label;UseVisualStyleBackColor=false;}}
