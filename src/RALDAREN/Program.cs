/*
 * Main picks one of two modes. With "sync", the program fetches JSON manifests and MP3 files from
 * a fixed panel URL. It checks every field against fixed ranges, patterns and SHA-256 hashes, then
 * rewrites ini files in the server's addons configs folder. Without "sync", it installs: it
 * elevates, copies the plugin binaries and itself into an install folder, records the cstrike
 * path, registers a task that runs "sync" every minute, and runs one sync at once. Every target
 * path passes through Inside, and downloaded or generated files go through Atomic. The shared
 * state is Here, where Sync reads cstrike-path.txt and writes its log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;

internal class Program {
    private const string BaseUrl = "https://config-panel.example";
    /// <summary>
    /// Install reassigns this field during its first sync; BaseDirectory normally ends with a
    /// separator, and Install keeps that shape when it swaps the value.
    /// </summary>
    private static string Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Wraps a path in quotes for the schtasks command line; a quote or line break inside could end
    /// the argument early, so such paths are rejected.
    /// </summary>
    private static string Quote(string s) { if (s.Contains("\"") || s.Contains("\r") || s.Contains("\n")) throw new Exception("Caminho invalido."); return "\"" + s + "\""; }
    /// <summary>
    /// Resolves the path fully so ".." segments collapse, then requires the root plus a separator
    /// as prefix. Example: with root C:\srv\cstrike, "..\x" becomes C:\srv\x and throws; the
    /// separator also rejects a sibling like C:\srv\cstrike2.
    /// </summary>
    private static string Inside(string root, string relative) { string p=Path.GetFullPath(Path.Combine(root,relative.Replace('\\',Path.DirectorySeparatorChar))); if(!p.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("Caminho fora da pasta do servidor."); return p; }
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form the manifests' sha256 fields must match.
    /// </summary>
    private static string Hash(byte[] data) { using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
    private static byte[] Download(string path, int limit) {
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(BaseUrl+path); r.Timeout=120000; r.ReadWriteTimeout=120000; r.UserAgent="RALDAREN-Sync/2.0";
        // Reads in 64 KiB chunks and throws as soon as the total would pass the limit, so an
        // oversized response is never fully buffered.
        using(HttpWebResponse resp=(HttpWebResponse)r.GetResponse()) using(Stream s=resp.GetResponseStream()) using(MemoryStream ms=new MemoryStream()){byte[] b=new byte[65536];int n;while((n=s.Read(b,0,b.Length))>0){if(ms.Length+n>limit)throw new Exception("Download maior que o limite.");ms.Write(b,0,n);}return ms.ToArray();}
    }
    /// <summary>
    /// Manifests are capped at 64 KiB; the result is untyped, so a missing key or a field of the
    /// wrong type throws at the caller's cast.
    /// </summary>
    private static Dictionary<string,object> Json(string path) { byte[] b=Download(path,65536); return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(b)); }
    /// <summary>
    /// Returns early when the content is unchanged, so the file keeps its timestamp. Otherwise it
    /// writes a .new file and then replaces or moves it, so a reader sees either the old or the new
    /// file whole.
    /// </summary>
    private static void Atomic(string path,byte[] data) { if(File.Exists(path)&&Hash(File.ReadAllBytes(path))==Hash(data)) return; string tmp=path+".new"; File.WriteAllBytes(tmp,data); if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); }
    /// <summary>
    /// Reads the cstrike path saved by Install from Here and refuses to go on unless the configs
    /// folder exists under it.
    /// </summary>
    private static string Root() { string r=Path.GetFullPath(File.ReadAllText(Path.Combine(Here,"cstrike-path.txt")).Trim()).TrimEnd('\\'); if(!Directory.Exists(Inside(r,"addons\\amxmodx\\configs"))) throw new Exception("Pasta AMX Mod X nao encontrada."); return r; }
	/// <summary>
	/// Writes the sounds ini: enabled flag, cooldown of 5 to 120, then one "trigger path" line per
	/// rule, with at most 20 rules. A trigger is a slash command of 1 to 24 lowercase letters,
	/// digits or underscores, or one fixed event name. A local MP3 with a matching hash is reused;
	/// otherwise one is fetched under a 2 MiB cap and checked for length and hash. Any bad rule
	/// throws before the ini is written, so the previous ini remains.
	/// </summary>
	private static void SyncSounds(string root) { var dict=Json("/sounds-manifest.json"); int cooldown=Convert.ToInt32(dict["cooldown"]); if(cooldown<5||cooldown>120) throw new Exception("Intervalo de sons invalido."); var lines=new List<string>(); lines.Add((bool)dict["enabled"]?"1":"0"); lines.Add(cooldown.ToString()); int count=0; foreach(object o in (System.Collections.IEnumerable)dict["rules"]){var d=(Dictionary<string,object>)o; string trigger=(string)d["trigger"],version=(string)d["version"],sha=(string)d["sha256"]; int len=Convert.ToInt32(d["bytes"]); if(++count>20||!Regex.IsMatch(trigger,"^(?:/[a-z0-9_]{1,24}|kill|headshot|knife|grenade|bomb_planted|bomb_defused|bomb_exploded|ct_win|t_win|round_win|round_loss|he_throw|flash_throw|smoke_throw)$")||!Regex.IsMatch(version,"^[a-f0-9]{32}$")||!Regex.IsMatch(sha,"^[a-f0-9]{64}$")||len<128||len>2097152) throw new Exception("Som invalido."); string rel="sound/raldaren/welcome_"+version+".mp3"; string local=Inside(root,rel.Replace('/','\\')); Directory.CreateDirectory(Path.GetDirectoryName(local)); if(!File.Exists(local)||Hash(File.ReadAllBytes(local))!=sha){var b=Download("/music/"+version+".mp3",2097152); if(b.Length!=len||Hash(b)!=sha) throw new Exception("Som nao passou na verificacao."); Atomic(local,b);} lines.Add(trigger+" "+rel);} Atomic(Inside(root,"addons\\amxmodx\\configs\\raldaren_sounds.ini"),Encoding.ASCII.GetBytes(string.Join("\n",lines.ToArray())+"\n")); }
	/// <summary>
	/// Runs in order: messages ini, music ini, sounds, log. Messages number at most 10, each up to
	/// 160 characters with no control characters, which would break the line-based ini. When music
	/// is disabled, the key stays empty and the music ini holds only a newline. For a local MP3,
	/// the length is checked before hashing. The log line is written only when every step before it
	/// succeeded.
	/// </summary>
	private static void Sync() { string root=Root(); var messages=Json("/messages-manifest.json"); int interval=Convert.ToInt32(messages["interval"]); string mode=(string)messages["mode"]; if(interval<15||interval>600||(mode!="hud"&&mode!="chat")) throw new Exception("Configuracao de mensagens invalida."); var lines=new List<string>(); lines.Add((bool)messages["enabled"]?"1":"0"); lines.Add(interval.ToString()); lines.Add(mode); int count=0; foreach(object o in (System.Collections.IEnumerable)messages["messages"]){ string m=o as string; if(m==null||m.Length>160||Regex.IsMatch(m,"[\\x00-\\x1f\\x7f]")||++count>10) throw new Exception("Mensagem invalida."); lines.Add(m);} Atomic(Inside(root,"addons\\amxmodx\\configs\\raldaren_messages.ini"),new UTF8Encoding(false).GetBytes(string.Join("\n",lines.ToArray())+"\n")); var music=Json("/music-manifest.json"); string key=""; if((bool)music["enabled"]){ string v=(string)music["version"],h=(string)music["sha256"]; int size=Convert.ToInt32(music["bytes"]); if(!Regex.IsMatch(v,"^[a-f0-9]{32}$")||!Regex.IsMatch(h,"^[a-f0-9]{64}$")||size<128||size>15728640) throw new Exception("Configuracao de musica invalida."); key="sound/raldaren/welcome_"+v+".mp3"; string local=Inside(root,key.Replace('/','\\')); Directory.CreateDirectory(Path.GetDirectoryName(local)); if(!File.Exists(local)||new FileInfo(local).Length!=size||Hash(File.ReadAllBytes(local))!=h){byte[] data=Download("/music/"+v+".mp3",15728640); if(data.Length!=size||Hash(data)!=h) throw new Exception("MP3 nao passou na verificacao."); Atomic(local,data);} } Atomic(Inside(root,"addons\\amxmodx\\configs\\raldaren_music.ini"),Encoding.ASCII.GetBytes(key+"\n")); SyncSounds(root); File.WriteAllText(Path.Combine(Here,"ultima-sincronizacao.txt"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" - OK\r\n",Encoding.UTF8); }
	private static void Install() {
    // Without admin rights, the program relaunches itself with runas and "install", waits, and
    // returns; this unelevated copy then still shows Main's ENTER prompt.
    if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)){var p=new ProcessStartInfo(Path.Combine(Here,"RALDAREN.exe"),"install");p.UseShellExecute=true;p.Verb="runas";p.WorkingDirectory=Here;var elevated=Process.Start(p);elevated.WaitForExit();return;}
    Console.WriteLine("RALDAREN - Instalador para Windows com .NET 4.8");
    Console.WriteLine("Requer AMX Mod X 1.8.2 ou superior ja instalado. Nao depende do PowerShell.");
    Console.Write("Caminho completo da pasta cstrike: ");
    // Quotes are stripped because paths copied from Explorer often carry them; the trailing
    // backslash is removed so the prefix test in Inside works.
    string root=Path.GetFullPath(Console.ReadLine().Trim().Trim('"')).TrimEnd('\\');
    string amx=Inside(root,"addons\\amxmodx"),plugins=Inside(root,"addons\\amxmodx\\configs\\plugins.ini");
    if(!File.Exists(Inside(amx,"dlls\\amxmodx_mm.dll"))||!File.Exists(plugins)) throw new Exception("AMX Mod X nao encontrado. Confira a pasta cstrike e instale AMX Mod X 1.8.2 ou superior se necessario.");
    string installDir=Inside(root,"addons\\amxmodx\\configs\\raldaren-sync");Directory.CreateDirectory(installDir);
    // Milliseconds keep backup names unique across quick reinstalls; File.Copy without overwrite
    // would throw on a clash.
    string stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
    File.Copy(plugins,plugins+".raldaren-"+stamp+".bak"); string existing=Inside(amx,"plugins\\raldaren.amxx"); if(File.Exists(existing)) File.Copy(existing,existing+"."+stamp+".bak"); File.Copy(Path.Combine(Here,"raldaren.amxx"),existing,true);
    string existingSounds=Inside(amx,"plugins\\raldaren_sounds.amxx"); if(File.Exists(existingSounds)) File.Copy(existingSounds,existingSounds+"."+stamp+".bak"); File.Copy(Path.Combine(Here,"raldaren_sounds.amxx"),existingSounds,true);
    // Matches a line that starts with the plugin name, optionally indented, followed by whitespace
    // or the line end; the plugin line is appended only when missing, so a reinstall does not
    // duplicate it.
    if(!Regex.IsMatch(File.ReadAllText(plugins),"(?m)^\\s*raldaren_sounds\\.amxx(?:\\s|$)")) File.AppendAllText(plugins,"\r\nraldaren_sounds.amxx\r\n",Encoding.ASCII);
    string exe=Path.Combine(installDir,"RALDAREN.exe");
    // Skips the copy when already running from the install folder, since the running executable
    // cannot be overwritten.
    if(!string.Equals(Path.GetFullPath(exe),Path.Combine(Here,"RALDAREN.exe"),StringComparison.OrdinalIgnoreCase)) File.Copy(Path.Combine(Here,"RALDAREN.exe"),exe,true);
    File.Copy(Path.Combine(Here,"RALDAREN.exe.config"),Path.Combine(installDir,"RALDAREN.exe.config"),true);
    File.WriteAllText(Path.Combine(installDir,"cstrike-path.txt"),root,Encoding.UTF8);
    if(!Regex.IsMatch(File.ReadAllText(plugins),"(?m)^\\s*raldaren\\.amxx(?:\\s|$)")) File.AppendAllText(plugins,"\r\nraldaren.amxx\r\n",Encoding.ASCII);
    // The first 12 hex characters of the root's hash give each cstrike folder its own task name; a
    // reinstall on the same path reuses that name, and /F overwrites the task.
    string task="RALDAREN-Sync-"+Hash(Encoding.UTF8.GetBytes(root)).Substring(0,12).ToUpperInvariant();
    // The task starts one minute from now, repeats every minute with no end, skips a run while one
    // is active, and stops each run after 5 minutes. The command is set through the DOM so the
    // path is XML-escaped.
    XmlDocument doc=new XmlDocument();doc.LoadXml("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers><TimeTrigger><Repetition><Interval>PT1M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition><StartBoundary>"+DateTime.Now.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss")+"</StartBoundary><Enabled>true</Enabled></TimeTrigger></Triggers><Principals><Principal id=\"Author\"><UserId>S-1-5-19</UserId><RunLevel>LeastPrivilege</RunLevel></Principal></Principals><Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT5M</ExecutionTimeLimit></Settings><Actions Context=\"Author\"><Exec><Command></Command><Arguments>sync</Arguments></Exec></Actions></Task>");XmlNamespaceManager ns=new XmlNamespaceManager(doc.NameTable);ns.AddNamespace("t",doc.DocumentElement.NamespaceURI);doc.SelectSingleNode("//t:Command",ns).InnerText=exe;
    string xml=Path.Combine(installDir,"tarefa.xml");doc.Save(xml);
    ProcessStartInfo psi=new ProcessStartInfo("schtasks.exe","/Create /TN "+Quote(task)+" /XML "+Quote(xml)+" /F");psi.UseShellExecute=false;psi.CreateNoWindow=true;Process pr=Process.Start(psi);pr.WaitForExit();if(pr.ExitCode!=0) throw new Exception("Nao foi possivel registrar a tarefa de sincronizacao.");
    Console.WriteLine("Buscando configuracao do painel...");
    // Sync reads cstrike-path.txt from Here, so Here points at installDir for this first run and
    // is restored even if the run throws.
    string old=Here;Here=installDir+Path.DirectorySeparatorChar;try{Sync();}finally{Here=old;}
Console.WriteLine("INSTALADO. Troque de mapa ou reinicie o servidor para carregar o plugin.");
    Console.WriteLine("Musica nova: proxima troca de mapa. Mensagens: sincronizacao a cada minuto.");
    Console.WriteLine("Se usa FastDL, copie tambem os MP3 de sound/raldaren para a hospedagem FastDL.");
    Console.WriteLine("Registro: "+Path.Combine(installDir,"ultima-sincronizacao.txt"));
    }
    private static int Main(string[] args) {
    // Any first argument other than "sync", or no argument at all, runs Install.
    bool sync=args.Length>0 && args[0]=="sync";
    // TLS 1.2 is forced before the first request.
    try { ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; if(sync) Sync(); else Install(); return 0; }
    catch(Exception e){Console.WriteLine("ERRO: "+e.Message);try{File.WriteAllText(Path.Combine(Here,"erro-raldaren.txt"),DateTime.Now+"\r\n"+e);}catch{} return 1;}
    finally{ if(!sync){Console.WriteLine("Pressione ENTER para fechar.");Console.ReadLine();}}
    }
}
