using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class Core {
#if STUB_CHANNEL
 public const string TrustedProfileSha256 = "480e518be91e9d0a5647297c822457483bcb3ae48be202c10ff0bb384b3ffd18";
#else
 public const string TrustedProfileSha256 = "53679d61c475afebfceb1b9a8e0b9069d40add26e0e29e889d1bab1250272ba2";
#endif
 public const string EmbeddedProfileBase64 = "eyJtYW5pZmVzdFVybCI6Imh0dHBzOi8vdGVzdGVtdS5mb3hpdHUuY29tL2Rvd25sb2Fkcy9sYXVuY2hlci9jaGFubmVscy90ZXN0LTIwMjYxMTE2L2VuL21hbmlmZXN0Lmpzb24iLCJzaWduYXR1cmVVcmwiOiJodHRwczovL3Rlc3RlbXUuZm94aXR1LmNvbS9kb3dubG9hZHMvbGF1bmNoZXIvY2hhbm5lbHMvdGVzdC0yMDI2MTExNi9lbi9tYW5pZmVzdC5zaWciLCJjb250ZW50QmFzZVVybCI6Imh0dHBzOi8vdGVzdGVtdS5mb3hpdHUuY29tL2Rvd25sb2Fkcy9sYXVuY2hlci9jaGFubmVscy90ZXN0LTIwMjYxMTE2L2Jsb2JzLyIsInB1YmxpY0tleVhtbCI6IjxSU0FLZXlWYWx1ZT48TW9kdWx1cz50Q3ZGZXRDR3JCSTgzOGIwTnhsQ2FZTEFISHpSdzkxcW55ZTJiQzJvT2prWGo3OVZJSXZwQllVaUMzaURkUlJSSzMrV3N0Tmh0aktXdmEybWpHVkdDbDZkRFhCQXdldkROVU45V29lN0VjMm5hVmxROVI2ektVcDFnYngwR2dFaVhQUEJMTmRwRC9mUDU5eXh4azVXcThMMTM1Yno1b0o2eHJpQld6UW5lbmJtYkRnU0t4SjNILzZuYW5YSXdBS2tpUkJqTHE2QUQyc1hNM1R1aFl1UUE3YmRvdjhDOGp0cFZIUnp5SVNLQklxQUdYSEhRd2d5bktXdWRKSll2MStyRlhZdzQyMlFZOXRyLzdXQ1drWDZYaVlLTDFYVzVKK2JCRnZQM0ZCc1llaVNRT1JxTjMwNUliVGFjV3Rva3FVdnU2Yk1VNzI1SmpKaGZuc2FWNit3OW42bWRQclB6bkFLZ2FqTHUwb1pjNzJ6VnBUbjVrY0Ztb0ZJQzNUL3cwM01MbEhkbmdrVTlZbHVVamRhblUyQzNIVVBLT1F2VzVyZnpObm41eHdJZ2ZPeGhKeGdsOFlhZVBiZXZmRXRUR0VJbGVQazZZR01oLy9MQlRBZGhCM3c0K3VRdTkvYlkzNzdIb3RHWk9PaEh3SXlpYk1rL3lMSVlaM290NmlwSVo2eDwvTW9kdWx1cz48RXhwb25lbnQ+QVFBQjwvRXhwb25lbnQ+PC9SU0FLZXlWYWx1ZT4iLCJsYW5ndWFnZXMiOnsiZW4iOnsibWFuaWZlc3RVcmwiOiJodHRwczovL3Rlc3RlbXUuZm94aXR1LmNvbS9kb3dubG9hZHMvbGF1bmNoZXIvY2hhbm5lbHMvdGVzdC0yMDI2MTExNi9lbi9tYW5pZmVzdC5qc29uIiwic2lnbmF0dXJlVXJsIjoiaHR0cHM6Ly90ZXN0ZW11LmZveGl0dS5jb20vZG93bmxvYWRzL2xhdW5jaGVyL2NoYW5uZWxzL3Rlc3QtMjAyNjExMTYvZW4vbWFuaWZlc3Quc2lnIiwiY29udGVudEJhc2VVcmwiOiJodHRwczovL3Rlc3RlbXUuZm94aXR1LmNvbS9kb3dubG9hZHMvbGF1bmNoZXIvY2hhbm5lbHMvdGVzdC0yMDI2MTExNi9ibG9icy8ifSwicHQtQlIiOnsibWFuaWZlc3RVcmwiOiJodHRwczovL3Rlc3RlbXUuZm94aXR1LmNvbS9kb3dubG9hZHMvbGF1bmNoZXIvY2hhbm5lbHMvdGVzdC0yMDI2MTExNi9wdC1CUi9tYW5pZmVzdC5qc29uIiwic2lnbmF0dXJlVXJsIjoiaHR0cHM6Ly90ZXN0ZW11LmZveGl0dS5jb20vZG93bmxvYWRzL2xhdW5jaGVyL2NoYW5uZWxzL3Rlc3QtMjAyNjExMTYvcHQtQlIvbWFuaWZlc3Quc2lnIiwiY29udGVudEJhc2VVcmwiOiJodHRwczovL3Rlc3RlbXUuZm94aXR1LmNvbS9kb3dubG9hZHMvbGF1bmNoZXIvY2hhbm5lbHMvdGVzdC0yMDI2MTExNi9ibG9icy8ifX19";
 /// <summary>
 /// Drive roots trim to "C:", which is shorter than 4 characters and refused. An existing folder is
 /// accepted if it holds main.exe or the marker, or holds only the listed names.
 /// </summary>
 public static string PrepareRoot(string input) {
  if (String.IsNullOrWhiteSpace(input) || !Path.IsPathRooted(input)) throw new Exception("Escolha uma pasta absoluta para o MU.");
  string root = Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar);
  if (root.Length < 4 || root.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase) || root.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)) throw new Exception("Escolha uma subpasta exclusiva para o MU.");
  // Called only for its checks; the marker path must not pass through a link.
  SafePath(root, ".mu-launcher/install-root");
  if (Directory.Exists(root) && !File.Exists(SafePath(root,"main.exe")) && !File.Exists(SafePath(root,".mu-launcher/install-root"))) {
   foreach (string item in Directory.GetFileSystemEntries(root)) { string n=Path.GetFileName(item); if (!new[]{"ZenteVik.exe","release-profile.json","unins000.exe","unins000.dat"}.Contains(n,StringComparer.OrdinalIgnoreCase)) throw new Exception("Use uma pasta vazia ou um cliente MU existente."); }
  }
  Directory.CreateDirectory(root); Directory.CreateDirectory(SafePath(root,".mu-launcher")); File.WriteAllText(SafePath(root,".mu-launcher/install-root"),"MU launcher installation root"); return root;
 }
 /// <summary>
 /// Lowercase hex without dashes, matching the manifest format.
 /// </summary>
 public static string Hash(byte[] b){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 public static string FileHash(string p){using(SHA256 sha=SHA256.Create()){using(FileStream fs=File.OpenRead(p))return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();}}
 /// <summary>
 /// Rel must be a forward-slash relative path of at most 200 characters. Backslashes, a leading
 /// slash and colons (drive letters, NTFS streams) are refused, as are empty, "." and ".."
 /// segments, names ending in a dot or space, and device names such as "CON" or "com1.txt". The
 /// prefix test appends a separator so root "C:\Game" does not accept "C:\Game2\x". The loop then
 /// checks every existing component from the target up to root, root included, for reparse points.
 /// </summary>
 public static string SafePath(string root,string rel){if(String.IsNullOrEmpty(rel)||rel.Length>200||rel.Contains("\\")||rel.StartsWith("/")||rel.Contains(":"))throw new Exception("Caminho de pacote invalido.");foreach(string part in rel.Split('/')){if(part=="."||part==".."||part.Length==0||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase))throw new Exception("Caminho de pacote invalido.");}string p=Path.GetFullPath(Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar)));string r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!p.StartsWith(r,StringComparison.OrdinalIgnoreCase))throw new Exception("Caminho fora do cliente.");string cur=p;while(!String.IsNullOrEmpty(cur)){if((Directory.Exists(cur)||File.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new Exception("Links nao permitidos na pasta do cliente.");if(cur.TrimEnd('\\').Equals(root.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))break;cur=Path.GetDirectoryName(cur);}return p;}
 /// <summary>
 /// The raw bytes must hash to the pinned lowercase hex value before parsing. Paths are checked for
 /// syntax only, against the temp folder, and duplicates are compared without case. Sizes run from
 /// 0 to 4 GiB inclusive, with a 100 GiB total. Player files and launcher state are refused so an
 /// update never overwrites them.
 /// </summary>
 public static Manifest Parse(byte[] bytes,string pinnedHash){if(!Regex.IsMatch(pinnedHash??"","^[a-f0-9]{64}$") || Hash(bytes)!=pinnedHash)throw new Exception("Manifesto nao corresponde ao release confiavel.");Manifest m=new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Deserialize<Manifest>(Encoding.UTF8.GetString(bytes));if(m==null||m.schema!=1||m.sequence<1||m.files==null||m.files.Length==0||m.files.Length>100000)throw new Exception("Manifesto invalido.");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(var e in m.files){SafePath(Path.GetTempPath(),e.path);if(!seen.Add(e.path)||e.size<0||e.size>4294967296L||!Regex.IsMatch(e.sha256??"","^[a-f0-9]{64}$"))throw new Exception("Entrada invalida.");if(e.path.Equals("Data/Macro.txt",StringComparison.OrdinalIgnoreCase)||e.path.Equals("Data/Sound/Option.ini",StringComparison.OrdinalIgnoreCase)||e.path.EndsWith("/LockPositionData.txt",StringComparison.OrdinalIgnoreCase)||e.path.Equals("LauncherOption.if",StringComparison.OrdinalIgnoreCase)||e.path.StartsWith(".mu-launcher",StringComparison.OrdinalIgnoreCase)||e.path.StartsWith("ScreenShots/",StringComparison.OrdinalIgnoreCase)||e.path.StartsWith("ErrorLog/",StringComparison.OrdinalIgnoreCase))throw new Exception("Arquivo pessoal no manifesto.");total=checked(total+e.size);}if(total>100L*1024*1024*1024 || !seen.Contains("mu.devs") || !seen.Contains("main.exe") || !seen.Contains("1 - StartGame.exe"))throw new Exception("Pacote incompleto: mu.devs e iniciadores obrigatorios.");return m;}
 public static bool Matches(string path,Entry e){return File.Exists(path)&&new FileInfo(path).Length==e.size&&FileHash(path)==e.sha256;}
 public static List<Entry> Plan(string root,Manifest m){return m.files.Where(e=>!Matches(SafePath(root,e.path),e)).ToList();}
 /// <summary>
 /// A pending-launch file blocks until its deadline, or for good if it cannot be parsed. A "main"
 /// process whose module cannot be read counts as running.
 /// </summary>
 public static void RequireStopped(string root){string pending=SafePath(root,".mu-launcher/launch-pending.txt");DateTime deadline;if(File.Exists(pending)&&(!DateTime.TryParse(File.ReadAllText(pending),null,System.Globalization.DateTimeStyles.RoundtripKind,out deadline)||DateTime.UtcNow<deadline))throw new InvalidOperationException("Aguarde o cliente iniciar antes de atualizar ou jogar novamente.");foreach(Process p in Process.GetProcessesByName("main"))using(p){try{if(p.MainModule.FileName.StartsWith(Path.GetFullPath(root).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Feche o jogo antes de atualizar.");}catch(Win32Exception){throw new InvalidOperationException("Nao foi possivel verificar o jogo aberto.");}}}
 /// <summary>
 /// Each distinct hash is downloaded once, less any bytes already in its .part file. Backups need
 /// the current sizes, growth needs the size differences, and the largest file covers one temp
 /// copy. Example: a 100 MB file replacing 40 MB with no partial file gives 100+40+60+100+256 = 556
 /// MB.
 /// </summary>
 public static void RequireSpace(string root,IList<Entry> plan,string cache){if(plan.Count==0)return;long download=0,replace=0,swap=0,buffer=0;foreach(var e in plan.GroupBy(x=>x.sha256).Select(g=>g.First())){string part=SafePath(cache,e.sha256+".part");long have=File.Exists(part)?Math.Min(new FileInfo(part).Length,e.size):0;download=checked(download+e.size-have);}foreach(var e in plan){string p=SafePath(root,e.path);long current=File.Exists(p)?new FileInfo(p).Length:0;replace=checked(replace+current);swap=checked(swap+Math.Max(0,e.size-current));buffer=Math.Max(buffer,e.size);}long need=checked(download+replace+swap+buffer+256L*1024*1024);DriveInfo d=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));if(d.AvailableFreeSpace<need)throw new IOException("Espaco insuficiente. Libere pelo menos "+Math.Ceiling(need/1024.0/1024/1024)+" GB para instalar com seguranca.");}
 /// <summary>
 /// Redirects are off, so only the HTTPS URL given is contacted and a 3xx is rejected. A 200 answer
 /// to a range request restarts from zero. A 206 must match exactly: offset 1000 of 5000 gives
 /// "bytes 1000-4999/5000". A part that fails the final hash is deleted so the next try starts
 /// fresh.
 /// </summary>
 public static void Download(Uri uri,string part,Entry e,CancellationToken ct,Action<string> status){if(uri.Scheme!="https")throw new Exception("Atualizacao exige HTTPS.");Directory.CreateDirectory(Path.GetDirectoryName(part));long offset=File.Exists(part)?new FileInfo(part).Length:0;if(offset>e.size){File.Delete(part);offset=0;}if(offset==e.size && Matches(part,e))return;if(offset==e.size){File.Delete(part);offset=0;}HttpWebRequest req=(HttpWebRequest)WebRequest.Create(uri);req.AllowAutoRedirect=false;req.Timeout=30000;req.ReadWriteTimeout=30000;if(offset>0)req.AddRange(offset);using(ct.Register(()=>req.Abort()))using(var res=(HttpWebResponse)req.GetResponse()){if(offset>0 && res.StatusCode==HttpStatusCode.PartialContent){if(res.Headers["Content-Range"]!="bytes "+offset+"-"+(e.size-1)+"/"+e.size)throw new Exception("Retomada invalida.");}else if(res.StatusCode==HttpStatusCode.OK)offset=0;else throw new Exception("Resposta de download invalida.");using(Stream input=res.GetResponseStream())CopyDownload(input,part,e,offset,ct,status);}if(!Matches(part,e)){File.Delete(part);throw new Exception("Arquivo incompleto ou hash incorreto. Tente novamente.");}}
 /// <summary>
 /// Resuming appends. The running total includes the earlier bytes, so passing the expected size
 /// aborts.
 /// </summary>
 public static void CopyDownload(Stream input,string part,Entry e,long offset,CancellationToken ct,Action<string> status){using(FileStream output=new FileStream(part,offset>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None)){byte[] b=new byte[65536];long got=offset;int n;while((n=input.Read(b,0,b.Length))>0){ct.ThrowIfCancellationRequested();got+=n;if(got>e.size)throw new Exception("Download maior que previsto.");output.Write(b,0,n);status(e.path+" "+got+" / "+e.size);}output.Flush(true);}}
 /// <summary>
 /// Keys under 2048 bits and any exception give false.
 /// </summary>
 public static bool VerifySignature(byte[] manifest,byte[] signature,string publicKey){try{using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(rsa.KeySize<2048)return false;return rsa.VerifyData(manifest,CryptoConfig.MapNameToOID("SHA256"),signature);}}catch{return false;}}
 /// <summary>
 /// Lower sequences are refused, and the same sequence must keep the same hash. With no state file
 /// any release is accepted.
 /// </summary>
 public static void CheckRelease(string root,Manifest m,string hash){string f=SafePath(root,".mu-launcher/release-state.json");if(!File.Exists(f))return;ReleaseState s=new JavaScriptSerializer().Deserialize<ReleaseState>(File.ReadAllText(f));if(s==null||m.sequence<s.sequence||(m.sequence==s.sequence&&hash!=s.hash))throw new Exception("Release antigo ou sequencia reutilizada recusado.");}
 public static void SaveRelease(string root,Manifest m,string hash){string f=SafePath(root,".mu-launcher/release-state.json");Directory.CreateDirectory(Path.GetDirectoryName(f));DurableJson(f,new ReleaseState{sequence=m.sequence,hash=hash});}
 public class ReleaseState{public long sequence;public string hash;}
 /// <summary>
 /// The data is written to a temp file, flushed to disk, then swapped in, so readers see the old or
 /// the new file whole. File.Replace needs an existing target.
 /// </summary>
 private static void DurableJson(string path,object data){string tmp=path+".tmp";byte[] b=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=32*1024*1024}.Serialize(data));using(FileStream fs=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){fs.Write(b,0,b.Length);fs.Flush(true);}if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);} 
 public class JournalItem{public string path;public bool existed;public string oldHash,newHash;}public class Journal{public string backup;public List<JournalItem> items=new List<JournalItem>();}
 /// <summary>
 /// Recover validates the whole journal before changing any file. The backup path must match the
 /// form Apply generates, and each backup must hash to its oldHash. Each current file must be
 /// absent, the new version, or (if it existed before) the old version. Anything else stops
 /// recovery and leaves the files as they are.
 /// </summary>
 public static void Recover(string root){string j=SafePath(root,".mu-launcher/incomplete-update.json");if(!File.Exists(j))return;Journal x=new JavaScriptSerializer{MaxJsonLength=32*1024*1024}.Deserialize<Journal>(File.ReadAllText(j));if(x==null||x.items==null||!Regex.IsMatch(x.backup??"","^\\.mu-launcher/backups/[0-9]+$"))throw new Exception("Journal invalido; recuperacao manual necessaria.");string backup=SafePath(root,x.backup);var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var it in x.items){if(!paths.Add(it.path)||!Regex.IsMatch(it.newHash??"","^[a-f0-9]{64}$"))throw new Exception("Journal invalido.");string p=SafePath(root,it.path);if(it.existed){string b=SafePath(backup,it.path);if(!Regex.IsMatch(it.oldHash??"","^[a-f0-9]{64}$")||!File.Exists(b)||FileHash(b)!=it.oldHash)throw new Exception("Backup invalido; arquivos preservados.");}if(File.Exists(p)){string h=FileHash(p);if(h!=it.newHash&&(!it.existed||h!=it.oldHash))throw new Exception("Arquivo alterado externamente; recuperacao manual necessaria.");}}
  // Undo runs in reverse plan order. Files the update created are deleted, and replaced ones are
  // restored through a flushed temp file swapped in. The journal is deleted last, so an
  // interrupted recovery can run again.
  foreach(JournalItem it in ((IEnumerable<JournalItem>)x.items).Reverse()){string p=SafePath(root,it.path);if(it.existed){string tmp=SafePath(root,".mu-launcher/restore-"+Guid.NewGuid().ToString("N")+".tmp");File.Copy(SafePath(backup,it.path),tmp);using(FileStream s=new FileStream(tmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))s.Flush(true);if(File.Exists(p))File.Replace(tmp,p,null);else File.Move(tmp,p);}else if(File.Exists(p))File.Delete(p);}File.Delete(j);}
 public class SimulatedCrash:Exception{}
 public static void Apply(string root,IList<Entry> plan,string cache,Action<int> inject=null){string journal=SafePath(root,".mu-launcher/incomplete-update.json");if(File.Exists(journal))throw new Exception("Atualizacao anterior interrompida. Use verificar/reparar para recuperar.");Journal x=new Journal{backup=".mu-launcher/backups/"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff")};string backupRoot=SafePath(root,x.backup);Directory.CreateDirectory(backupRoot);
  // Every file is backed up, flushed and re-hashed before anything is replaced. Journal items keep
  // plan order, so x.items[i] pairs with plan entry i. oldHash stays null for new files.
  foreach(var e in plan){string part=SafePath(cache,e.sha256+".part");if(!Matches(part,e))throw new Exception("Cache nao verificado.");string p=SafePath(root,e.path),b=SafePath(backupRoot,e.path);bool exists=File.Exists(p);string oh=null;if(exists){Directory.CreateDirectory(Path.GetDirectoryName(b));oh=FileHash(p);File.Copy(p,b,false);using(FileStream fs=new FileStream(b,FileMode.Open,FileAccess.ReadWrite,FileShare.None))fs.Flush(true);if(FileHash(b)!=oh)throw new Exception("Backup divergente.");}x.items.Add(new JournalItem{path=e.path,existed=exists,oldHash=oh,newHash=e.sha256});}
  // The journal is durable before the first file is replaced, so a crash at any point can be
  // rolled back. Each target must still equal its backup. Temp files sit inside root, so the swap
  // is a rename on the same volume. Any failure rolls back, but SimulatedCrash leaves the journal
  // in place, as a real crash would. inject receives the count of files replaced so far.
  DurableJson(journal,x);try{int i=0;foreach(var e in plan){string p=SafePath(root,e.path);JournalItem it=x.items[i];if(File.Exists(p)!=it.existed||(it.existed&&FileHash(p)!=it.oldHash))throw new Exception("Arquivo mudou apos backup.");Directory.CreateDirectory(Path.GetDirectoryName(p));string tmp=SafePath(root,".mu-launcher/apply-"+Guid.NewGuid().ToString("N")+".tmp");File.Copy(SafePath(cache,e.sha256+".part"),tmp);using(FileStream fs=new FileStream(tmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))fs.Flush(true);if(File.Exists(p))File.Replace(tmp,p,null);else File.Move(tmp,p);if(!Matches(p,e))throw new Exception("Verificacao apos troca falhou.");i++;if(inject!=null)inject(i);}File.Delete(journal);}catch(SimulatedCrash){throw;}catch{Recover(root);throw;}}
 /// <summary>
 /// Defaults are written only when missing. CreateNew never overwrites a file that appears after
 /// the existence check.
 /// </summary>
 public static void SeedDefaults(string root){var defaults=new Dictionary<string,string>{{"Data/Macro.txt","DQoNCg0KDQoNCg0KDQoNCg0KDQo="},{"Data/Sound/Option.ini","DQp7DQoJIkNoYW5uZWxNdXRlcyIgOiBbIGZhbHNlLCBmYWxzZSwgZmFsc2UgXSwNCgkiQ2hhbm5lbFZvbHVtZXMiIDogWyAwLjQwMDAwMDAwNTk2MDQ2NDUsIDEuMCwgMS4wIF0sDQoJIk1hc3Rlck11dGUiIDogZmFsc2UsDQoJIk1hc3RlclZvbHVtZSIgOiAxLjANCn0NCg=="}, {"Data/Interface/GFx/NaviMap/LockPositionData.txt","Ly9hY3Rpb24gKHRhYikgYm1kX25hbWUNCg=="}, {"Data/Interface/LockPositionData.txt","Ly9hY3Rpb24gKHRhYikgYm1kX25hbWUNCg=="}, {"Data/Interface/MacroUI/LockPositionData.txt","Ly9hY3Rpb24gKHRhYikgYm1kX25hbWUNCg=="}, {"Data/Item/Texture/LockPositionData.txt","Ly9hY3Rpb24gKHRhYikgYm1kX25hbWUNCg=="}};
 foreach(KeyValuePair<string,string> kv in defaults){string p=SafePath(root,kv.Key);if(File.Exists(p))continue;Directory.CreateDirectory(Path.GetDirectoryName(p));byte[] b=Convert.FromBase64String(kv.Value);using(FileStream fs=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(b,0,b.Length);fs.Flush(true);}}if(!File.Exists(SafePath(root,"LauncherOption.if")))Options(root,3,true,"");}
 /// <summary>
 /// Resolution must be 1 to 11, and the account up to 10 letters, digits or underscores; an empty
 /// account is allowed. The previous file is copied aside before rewriting.
 /// </summary>
 public static void Options(string root,int resolution,bool window,string account){if(resolution<1||resolution>11||!Regex.IsMatch(account??"","^[A-Za-z0-9_]{0,10}$"))throw new Exception("Nome de conta invalido (ate 10 letras/numeros/_).");string f=SafePath(root,"LauncherOption.if");var lines=File.Exists(f)?File.ReadAllLines(f).ToList():new List<string>();Set(lines,"DevModeIndex",resolution.ToString());Set(lines,"WindowMode",window?"1":"0");Set(lines,"ID",account);if(!lines.Any(l=>l.StartsWith("Language:")))lines.Add("Language:0");if(File.Exists(f)){string backupDir=SafePath(root,".mu-launcher/options-backup");Directory.CreateDirectory(backupDir);File.Copy(f,Path.Combine(backupDir,DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff")+".if"));}
  // The four keys come first in fixed order, using their last value. Other lines keep their order,
  // and the file is written as UTF-8 without a BOM.
  var output=new List<string>();foreach(string key in new[]{"DevModeIndex","WindowMode","ID","Language"})output.Add(lines.Last(l=>l.StartsWith(key+":",StringComparison.OrdinalIgnoreCase)));output.AddRange(lines.Where(l=>!new[]{"DevModeIndex:","WindowMode:","ID:","Language:"}.Any(k=>l.StartsWith(k,StringComparison.OrdinalIgnoreCase))));string tmp=SafePath(root,".mu-launcher/options-"+Guid.NewGuid().ToString("N")+".tmp");Directory.CreateDirectory(Path.GetDirectoryName(tmp));File.WriteAllLines(tmp,output,new UTF8Encoding(false));if(File.Exists(f))File.Replace(tmp,f,null);else File.Move(tmp,f);} 
 /// <summary>
 /// All copies are removed, ignoring case, so the key appears exactly once.
 /// </summary>
 private static void Set(List<string> lines,string key,string val){lines.RemoveAll(l=>l.StartsWith(key+":",StringComparison.OrdinalIgnoreCase));lines.Add(key+":"+val);}
}
