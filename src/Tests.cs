/*
 * Runs a fixed series of checks on WindowUsage, Snapshot and Json parsing, grouped as missing
 * values, bucket selection, clamps, reset expiry, durations, unknown buckets and malformed values.
 * Small helpers let each case be written as a single-quoted JSON literal. D converts the literal
 * and parses it, W turns the result into a window, and In builds a window whose reset lies a given
 * number of seconds from now.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The built-in self-test behind --test FILE. It throws on the first failed check.
/// </summary>
internal static class Tests {
 /// <summary>
 /// A false condition throws at once, so none of the later checks run.
 /// </summary>
 static void Check(bool ok,string what){if(!ok)throw new Exception("Self-test failed: "+what);}
 /// <summary>
 /// Passes only when the action throws, and any exception type counts. If the action returns
 /// normally, control falls through to the failure throw.
 /// </summary>
 static void Throws(Action a,string what){try{a();}catch{return;}throw new Exception("Self-test failed: "+what);}
 /// <summary>
 /// Every single quote becomes a double quote, so the test literals cannot hold an apostrophe
 /// inside a value.
 /// </summary>
 static Dictionary<string,object> D(string json){return Json.Parse(json.Replace('\'','"'));}
 static WindowUsage W(string json){return WindowUsage.Parse(D(json));}
 /// <summary>
 /// Only Reset is set, so Remaining and Minutes stay null. A negative argument puts the reset in
 /// the past.
 /// </summary>
 static WindowUsage In(long seconds){return new WindowUsage{Reset=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+seconds};}
 public static void Run(){
  // Missing values.
  var w=WindowUsage.Parse(null);Check(w.Remaining==null&&w.Minutes==null&&w.Reset==null&&!w.Expired,"missing window");
  Check(w.ResetText()=="Reset time unavailable"&&w.Label("WINDOW 1")=="WINDOW 1","missing window text");
  // Here no bucket carries a limitId or limitName, and Bucket comes out as "Codex".
  var s=Snapshot.Parse(D("{'rateLimits':{}}"));Check(s.Primary.Remaining==null&&s.Secondary.Remaining==null&&s.Plan==null&&s.Bucket=="Codex","missing snapshot values");
  Throws(()=>Snapshot.Parse(null),"missing reply");Throws(()=>Snapshot.Parse(D("{'rateLimits':5}")),"rateLimits not an object");
  // Bucket selection.
  s=Snapshot.Parse(D("{'rateLimits':{'limitId':'flat'},'rateLimitsByLimitId':{'other':{'limitId':'other'},'codex':{'limitId':'codex','limitName':'Codex Pro','planType':'pro','primary':{'usedPercent':40}}}}"));
  // The codex entry wins over both the other entry and the flat rateLimits. Its limitName becomes
  // Bucket, and usedPercent 40 gives Remaining 60.
  Check(s.Bucket=="Codex Pro"&&s.Plan=="pro"&&s.Primary.Remaining==60,"codex bucket preferred");
  Check(Snapshot.Parse(D("{'rateLimits':{'limitId':'flat'},'rateLimitsByLimitId':{}}")).Bucket=="flat","empty buckets fall back to rateLimits");
  // Clamps.
  Check(W("{'usedPercent':130}").Remaining==0&&W("{'usedPercent':-5}").Remaining==100&&W("{'usedPercent':25.5}").Remaining==74.5,"remaining clamps");
  // resetsAt must be positive and below 253402300799. Zero, negatives and that bound come back as
  // null, while one less is kept.
  Check(W("{'resetsAt':0}").Reset==null&&W("{'resetsAt':-3}").Reset==null&&W("{'resetsAt':253402300799}").Reset==null&&W("{'resetsAt':253402300798}").Reset==253402300798,"reset clamps");
  // Reset expiry.
  Check(In(-1).Expired&&In(-1).ResetText()=="Reset due - awaiting update"&&In(0).Expired&&!In(60).Expired,"reset expiry");
  // Durations.
  Check(In(30).ResetText()=="Resets in 1m"&&In(630).ResetText()=="Resets in 11m"&&In(5*3600+7*60+30).ResetText()=="Resets in 5h 7m"&&In(2*86400+3*3600+30).ResetText()=="Resets in 2d 3h","reset texts");
  // Expected labels: 10080 minutes gives WEEKLY, 2880 gives 2 DAY, 300 gives 5 HOUR and 45 gives
  // 45 MIN.
  Check(W("{'windowDurationMins':10080}").Label("W")=="WEEKLY"&&W("{'windowDurationMins':2880}").Label("W")=="2 DAY"&&W("{'windowDurationMins':300}").Label("W")=="5 HOUR"&&W("{'windowDurationMins':45}").Label("W")=="45 MIN","window labels");
  Check(W("{'windowDurationMins':0}").Label("W")=="W"&&W("{'windowDurationMins':-60}").Label("W")=="W","non-positive length uses the fallback");
  // Unknown buckets.
  s=Snapshot.Parse(D("{'rateLimitsByLimitId':{'team':{'limitId':'team','secondary':{'usedPercent':10}},'other':{}}}"));Check(s.Bucket=="team"&&s.Secondary.Remaining==90,"first unknown bucket");
  // A bucket that is not an object makes the parse throw rather than being skipped.
  Throws(()=>Snapshot.Parse(D("{'rateLimitsByLimitId':{'team':5}}")),"bucket not an object");
  // Malformed values.
  Check(Json.Number(true)==null&&Json.Number("abc")==null&&Json.Number(double.NaN)==null&&Json.Number(double.PositiveInfinity)==null&&Json.Number(double.NegativeInfinity)==null&&Json.Number("12")==12,"malformed numbers");
  w=W("{'usedPercent':'x','resetsAt':true,'windowDurationMins':'NaN'}");Check(w.Remaining==null&&w.Reset==null&&w.Minutes==null,"malformed window");
  // An argument that is not a dictionary parses as an all-null window instead of throwing.
  Check(WindowUsage.Parse("text").Remaining==null,"window not an object");
 }
}
