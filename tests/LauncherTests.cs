using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

public static class LauncherTests {
	static int passed,failed;
	static string temp=Path.Combine(Path.GetTempPath(),"mu-launcher-tests-"+Guid.NewGuid().ToString("N"));
	static void Check(bool v,string msg){ if(!v) throw new Exception("FAIL "+msg); }
	static void Reject(Action a,string msg){
		bool b=false;
		try{ a(); }catch{ b=true; }
		Check(b,msg);
	}
	static void Test(string name,Action a){
		try{ a(); passed++; Console.WriteLine("ok   "+name); }
		catch(Exception e){ failed++; Console.WriteLine("FAIL "+name+": "+e); }
	}
	static Entry E(string p,string data){ return new Entry{path=p,size=Encoding.UTF8.GetByteCount(data),sha256=Core.Hash(Encoding.UTF8.GetBytes(data))}; }
	static string Write(string name,string text){ string p=Path.Combine(temp,name); File.WriteAllText(p,text); return p; }

	// --validate-manifest through Launcher.Main: a good manifest is counted, one without mu.devs is refused.
	static void ValidateManifest(){
		var m=new Manifest{schema=1,sequence=5,release="t",files=new[]{E("mu.devs","r"),E("main.exe","c"),E("1 - StartGame.exe","s")}};
		string good=Write("good.json",new JavaScriptSerializer().Serialize(m));
		m.files[0].path="Data/mu.devs";
		string bad=Write("bad.json",new JavaScriptSerializer().Serialize(m));
		var output=new StringWriter(); var console=Console.Out; Console.SetOut(output);
		try{ Check(Launcher.Main(new[]{"--validate-manifest",good})==0,"exit code"); }finally{ Console.SetOut(console); }
		Check(output.ToString().Trim()=="Validated 3 files; sequence 5","printed "+output);
		Reject(()=>Launcher.Main(new[]{"--validate-manifest",bad}),"manifest without mu.devs");
	}

	[STAThread] public static int Main(){
		Directory.CreateDirectory(temp);
		Test("validate manifest",ValidateManifest);
		Console.WriteLine(passed+" passed, "+failed+" failed");
		return failed==0?0:1;
	}
}
