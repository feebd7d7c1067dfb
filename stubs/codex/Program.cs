// A stand-in for the Codex app-server (`codex.exe app-server --listen stdio://`), which answers only
// for a signed-in account over the network. It speaks the same JSON lines on stdin/stdout: it answers
// initialize, and answers account/rateLimits/read with the object in rate-limits.json under
// CODEX_HOME, or with an error when that file is missing, as Codex does when not signed in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

internal static class Program {
 static void Main(){
  var json=new JavaScriptSerializer();var file=Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex"),"rate-limits.json");string line;
  // Lines that fail to parse and notices without an id get no answer; stdin closing ends the server.
  while((line=Console.ReadLine())!=null){Dictionary<string,object> m;try{m=json.Deserialize<Dictionary<string,object>>(line);}catch{continue;}object id,method;if(m==null||!m.TryGetValue("id",out id))continue;m.TryGetValue("method",out method);
   object result=null,error=null;
   if(Equals(method,"initialize"))result=new{userAgent="codex stand-in"};
   else if(!Equals(method,"account/rateLimits/read"))error=new{code=-32601,message="Method not found: "+method};
   else if(File.Exists(file))result=json.DeserializeObject(File.ReadAllText(file));
   else error=new{code=-32600,message="Not signed in."};
   Console.WriteLine(json.Serialize(error!=null?(object)new{id,error}:new{id,result}));Console.Out.Flush();}
 }
}
