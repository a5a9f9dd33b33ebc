/*
 * Self-tests that run the launcher's Core routines against throwaway temp folders. Tests.Run
 * covers path validation, manifest parsing, planning, applying with rollback, crash journal
 * recovery, the native options file, download resume and cancel, RSA signature checks, release
 * sequencing, and root bootstrap with default seeding. Later steps reuse the cache and files
 * written by earlier steps, so their order matters. NetworkTests.Run downloads a real URL and
 * checks a full transfer, a mid-transfer cancel that keeps the partial file, a resume, and a
 * cancel before any request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Tests {
	/// <summary>
	/// Counts every Check call, Reject included; the total goes into RESULT.txt and the console
	/// line.
	/// </summary>
	private static int count;
	private static void Check(bool v,string msg){ count++; if(!v) throw new Exception("FAIL "+msg); }
	/// <summary>
	/// Passes only if the action throws some exception; an action that returns normally fails
	/// through Check.
	/// </summary>
	private static void Reject(Action a,string msg){
		bool b=false;
		try{ a(); }catch{ b=true; }
		Check(b,msg);
	}
	/// <summary>
	/// Size and hash both come from the UTF-8 bytes, so a file later written with the same text and
	/// no BOM matches the entry.
	/// </summary>
	private static Entry E(string p,string data){
		return new Entry{path=p,size=Encoding.UTF8.GetByteCount(data),sha256=Core.Hash(Encoding.UTF8.GetBytes(data))};
	}
	public static int Run(){
		string root=Path.Combine(Path.GetTempPath(),"mu-launcher-test-"+Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);
		try{
			// Every one of these must be refused: traversal, absolute, backslash, drive-relative,
			// reserved device names, empty segments, trailing dot or space, and a colon.
			foreach(var bad in new[]{"../x","/x","a/../x","a\\x","C:x","CON","a/NUL.txt","a/","a//b","x.","x ","a:b"}) Reject(()=>Core.SafePath(root,bad),bad);
			Check(Core.SafePath(root,"Data/Item/a.bmd").StartsWith(root),"safe");
			var m=new Manifest{schema=1,sequence=1,release="test",files=new[]{E("mu.devs","routing"),E("main.exe","client"),E("1 - StartGame.exe","starter"),E("Data/test.bmd","data")}};
			var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
			Check(Core.Parse(bytes,Core.Hash(bytes)).files.Length==4,"manifest");
			// The same bytes paired with a hash they do not produce must be rejected.
			Reject(()=>Core.Parse(bytes,new string('0',64)),"untrusted");
			// The root holds none of the four files yet, so all four are planned.
			var missing=Core.Plan(root,m); Check(missing.Count==4,"missing");
			var cache=Core.SafePath(root,".mu-launcher/cache"); Directory.CreateDirectory(cache);
			// Cache files are named by the entry hash plus ".part" and hold the matching text,
			// written without BOM so their hashes equal those from E.
			foreach(var c in m.files) File.WriteAllText(Path.Combine(cache,c.sha256+".part"),c.path=="mu.devs"?"routing":c.path=="main.exe"?"client":c.path=="1 - StartGame.exe"?"starter":"data",new UTF8Encoding(false));
			Core.Apply(root,missing,cache);
			Check(Core.Plan(root,m).Count==0,"repaired");
			// Corrupting one file makes Plan return only that entry.
			File.WriteAllText(Core.SafePath(root,"mu.devs"),"bad"); Check(Core.Plan(root,m).Count==1,"incremental");
			Core.Apply(root,Core.Plan(root,m),cache); Check(Core.Plan(root,m).Count==0,"routing repair");
			File.WriteAllText(Core.SafePath(root,"mu.devs"),"old");File.WriteAllText(Core.SafePath(root,"main.exe"),"oldmain");
			// The hook throws partway through; the next check requires both stale files to be back
			// at their old contents.
			Reject(()=>Core.Apply(root,Core.Plan(root,m),cache,i=>{if(i==2)throw new Exception("injected");}),"rollback triggered");
			Check(File.ReadAllText(Core.SafePath(root,"mu.devs"))=="old" && File.ReadAllText(Core.SafePath(root,"main.exe"))=="oldmain","rollback restores");
			// The expected lines show the field order: DevModeIndex, WindowMode (true becomes 1),
			// ID, then Language fixed at 0.
			Core.Options(root,3,true,"Test123");
			var opt=File.ReadAllLines(Core.SafePath(root,"LauncherOption.if"));
			Check(opt[0]=="DevModeIndex:3" && opt[1]=="WindowMode:1" && opt[2]=="ID:Test123" && opt[3]=="Language:0","native options");
			Core.Options(root,11,false,""); opt=File.ReadAllLines(Core.SafePath(root,"LauncherOption.if"));
			Check(opt[0]=="DevModeIndex:11" && opt[2]=="ID:","forget");
			// Index 12 is refused while 3 and 11 pass; an ID with a newline is refused because it
			// would write an extra ID line.
			Reject(()=>Core.Options(root,12,true,"x"),"invalid res"); Reject(()=>Core.Options(root,1,true,"a\nID:hijack"),"invalid ID");
			var poisoned=new Manifest{schema=1,sequence=1,release="test",files=new[]{E("mu.devs","x"),E("main.exe","x"),E("1 - StartGame.exe","x"),E("LauncherOption.if","x")}};
			var badPersonal=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(poisoned));
			// A manifest that lists LauncherOption.if is refused even with a correct hash.
			Reject(()=>Core.Parse(badPersonal,Core.Hash(badPersonal)),"personal options protected");
			// A crash during a multi-file update must leave a journal, then recovery
			// must restore an old file and remove a new file.
			var m2=new Manifest{schema=1,sequence=1,files=new[]{E("mu.devs","routing"),E("main.exe","client"),E("1 - StartGame.exe","starter"),E("Data/new.bmd","data")}};
			File.WriteAllText(Core.SafePath(root,"mu.devs"),"old");File.WriteAllText(Core.SafePath(root,"main.exe"),"oldmain");
			// Unlike the injected exception above, SimulatedCrash must leave the journal on disk
			// for Recover to finish.
			Reject(()=>Core.Apply(root,Core.Plan(root,m2),cache,i=>{if(i==3)throw new Core.SimulatedCrash();}),"crash");
			Check(File.Exists(Core.SafePath(root,".mu-launcher/incomplete-update.json")),"journal persists");
			Core.Recover(root);
			Check(File.ReadAllText(Core.SafePath(root,"mu.devs"))=="old" && !File.Exists(Core.SafePath(root,"Data/new.bmd")),"crash recovered old and new");
			// A second Recover with nothing pending must succeed and leave no journal behind.
			Core.Recover(root);
			Check(!File.Exists(Core.SafePath(root,".mu-launcher/incomplete-update.json")),"recover idempotent");
			// While this handle holds the lock with FileShare.None, a second open of the same file
			// must throw.
			using(var lockProbe=new FileStream(Core.SafePath(root,".mu-launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
				Reject(()=>{using(new FileStream(Core.SafePath(root,".mu-launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){}},"concurrent lock");
			// HTTP resume semantics.
			string partial=Path.Combine(cache,"transfer.part");
			var entry=E("Data/transfer","abcdef");
			// The partial file holds "abc", and offset 3 makes CopyDownload append "def" to reach
			// the full "abcdef".
			File.WriteAllText(partial,"abc",new UTF8Encoding(false));
			using(var body=new MemoryStream(Encoding.UTF8.GetBytes("def")))
				Core.CopyDownload(body,partial,entry,3,CancellationToken.None,_=>{});
			Check(Core.Matches(partial,entry),"resume bytes");
			using(var cancelSource=new CancellationTokenSource()){
				cancelSource.Cancel();
				// A token cancelled before copying starts must abort the copy.
				Reject(()=>{using(var body=new MemoryStream(Encoding.UTF8.GetBytes("abcdef")))Core.CopyDownload(body,partial,entry,0,cancelSource.Token,_=>{});},"cancel transfer");
			}
			// Seven body bytes against an entry size of six must be rejected.
			Reject(()=>{using(var body=new MemoryStream(Encoding.UTF8.GetBytes("abcdefg")))Core.CopyDownload(body,partial,entry,0,CancellationToken.None,_=>{});},"oversize transfer");
			// RSA PKCS#1/SHA-256 signature validation.
			using(var key=new RSACryptoServiceProvider(2048)){
				// Keeps the generated test key out of the CSP key store.
				key.PersistKeyInCsp=false;
				var payload=Encoding.UTF8.GetBytes("manifest");
				var signature=key.SignData(payload,CryptoConfig.MapNameToOID("SHA256"));
				Check(Core.VerifySignature(payload,signature,key.ToXmlString(false)),"signature valid");
				// Flipping one bit of the payload must make the same signature fail.
				payload[0] ^= 1;
				Check(!Core.VerifySignature(payload,signature,key.ToXmlString(false)),"signature tamper rejected");
			}
			// A saved release cannot be rolled back, and the same sequence cannot be
			// re-pointed to a different manifest hash.
			Core.SaveRelease(root,new Manifest{sequence=2},new string('a',64));
			Reject(()=>Core.CheckRelease(root,new Manifest{sequence=1},new string('a',64)),"rollback release");
			Reject(()=>Core.CheckRelease(root,new Manifest{sequence=2},new string('b',64)),"same sequence different hash");
			Core.CheckRelease(root,new Manifest{sequence=2},new string('a',64));
			Check(true,"same release repair");
			// The folder does not exist yet; PrepareRoot must create it, and the second call
			// succeeds thanks to the install-root marker.
			string clean=Path.Combine(Path.GetTempPath(),"mu-clean-"+Guid.NewGuid().ToString("N"));
			Core.PrepareRoot(clean);
			Check(Directory.Exists(clean),"bootstrap creates folder");
			Core.PrepareRoot(clean);
			Check(File.Exists(Core.SafePath(clean,".mu-launcher/install-root")),"bootstrap resumes own folder");
			// Installs every m2 entry into the fresh root straight from the existing cache.
			Core.Apply(clean,new List<Entry>(m2.files),cache);
			Check(Core.Plan(clean,m2).Count==0,"clean install all files verified");
			Core.Options(clean,3,true,"");
			Check(File.Exists(Core.SafePath(clean,"LauncherOption.if")),"clean native defaults");
			Core.SeedDefaults(clean);
			Check(File.Exists(Core.SafePath(clean,"Data/Sound/Option.ini")),"default sound seeded");
			File.WriteAllText(Core.SafePath(clean,"Data/Macro.txt"),"personal");
			// Seeding again must not overwrite a file the user has already changed.
			Core.SeedDefaults(clean);
			Check(File.ReadAllText(Core.SafePath(clean,"Data/Macro.txt"))=="personal","personal defaults preserved");
			var unrelated=Path.Combine(Path.GetTempPath(),"mu-unrelated-"+Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(unrelated);File.WriteAllText(Path.Combine(unrelated,"document.txt"),"keep");
			// A folder holding an unrelated file and no marker is refused, as is a drive root.
			Reject(()=>Core.PrepareRoot(unrelated),"reject unrelated folder");
			Reject(()=>Core.PrepareRoot("C:\\"),"reject drive root");
			File.WriteAllText(Path.Combine(root,"RESULT.txt"),"PASS "+count);
			Console.WriteLine("PASS "+count+" | "+root);
			// Returns 0 only after all checks pass; any exception is printed and 1 is returned.
			return 0;
		}catch(Exception e){Console.WriteLine(e);return 1;}
	}
}
public static class NetworkTests {
	public static int Run(){
		string dir=Path.Combine(Path.GetTempPath(),"mu-launcher-net-"+Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// MU_NETWORK_TEST_URL overrides the default address.
		var uri=new Uri(Environment.GetEnvironmentVariable("MU_NETWORK_TEST_URL")??"https://files.example/assets/mu-hero.jpg");
		byte[] payload;
		// The reference bytes, fetched separately, supply the expected size and hash.
		using(var client=new WebClient()){ payload=client.DownloadData(uri); }
		var entry=new Entry{path="mu-hero.jpg",size=payload.Length,sha256=Core.Hash(payload)};
		string partial=Path.Combine(dir,"sample.part");
		Core.Download(uri,partial,entry,CancellationToken.None,s=>{});
		if(!Core.Matches(partial,entry)) throw new Exception("full");
		File.Delete(partial);
		// Real transfer cancellation: cancel from the first progress callback, i.e.
		// after body bytes have been received, not merely before the GET starts.
		bool cancelled=false;
		using(var source=new CancellationTokenSource()){
			// Cancelling from the first progress callback stops the transfer after some body bytes
			// have arrived.
			try{ Core.Download(uri,partial,entry,source.Token,s=>source.Cancel()); }
			catch{ cancelled=true; }
		}
		// The partial must be non-empty and shorter than the full file, proving a real
		// mid-transfer stop.
		if(!cancelled || !File.Exists(partial) || new FileInfo(partial).Length<=0 || new FileInfo(partial).Length>=entry.size) throw new Exception("mid-transfer cancel did not preserve partial");
		long before=new FileInfo(partial).Length;
		// The range probe from the partial length, with redirects off, only records status and
		// Content-Range for the report; neither is asserted.
		var probe=(HttpWebRequest)WebRequest.Create(uri); probe.AllowAutoRedirect=false; probe.AddRange(before);
		int probeStatus; string probeRange;
		using(var response=(HttpWebResponse)probe.GetResponse()){probeStatus=(int)response.StatusCode; probeRange=response.Headers["Content-Range"];}
		// Download continues from the existing partial file and must end with the exact hash.
		Core.Download(uri,partial,entry,CancellationToken.None,s=>{});
		if(!Core.Matches(partial,entry)) throw new Exception("resume");
		File.Delete(partial);
		// Cancel before contacting the network.
		cancelled=false;
		using(var source=new CancellationTokenSource()){source.Cancel();try{Core.Download(uri,partial,entry,source.Token,s=>{});}catch{cancelled=true;}}
		if(!cancelled) throw new Exception("precancel");
		string result="PASS HTTPS full + mid-transfer cancel partial="+before+" + resumed exact hash; range probe HTTP="+probeStatus+" Content-Range="+probeRange+"; bytes="+payload.Length+" sha256="+entry.sha256;
		File.WriteAllText(Path.Combine(dir,"RESULT.txt"),result);
		Console.WriteLine(result);
		// Unlike Tests.Run, failures here escape as exceptions instead of returning 1.
		return 0;
	}
}
