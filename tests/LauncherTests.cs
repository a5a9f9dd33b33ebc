using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One test a job, through the real Launcher form built for the stand-in channel and the stand-in
/// release server that tests/run starts. Each update test uses a folder of its own; a test that
/// publishes another release puts the sample client back when it ends.
/// </summary>
public static class LauncherTests {
	static int passed,failed;
	static string temp=Path.Combine(Path.GetTempPath(),"mu-launcher-tests-"+Guid.NewGuid().ToString("N"));
	static string stubs=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../stubs"));
	static Label status;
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
	static string Folder(string name){ string p=Path.Combine(temp,name); Directory.CreateDirectory(p); return p; }
	static T Find<T>(Form f,Func<T,bool> which) where T:Control { return f.Controls.OfType<T>().First(which); }
	static void Press(Form f,string text){ Find<Button>(f,x=>x.Text==text).PerformClick(); }
	static void Pump(Func<bool> until,string what){
		var end=DateTime.UtcNow.AddSeconds(60);
		while(!until()){ if(DateTime.UtcNow>end) throw new Exception("timeout: "+what+"; status "+status.Text); Application.DoEvents(); Thread.Sleep(5); }
	}
	/// <summary>
	/// Shows the form as the program does; its Shown handler starts the first update.
	/// </summary>
	static Launcher Show(params string[] args){
		var f=new Launcher(args);
		status=Find<Label>(f,l=>l.Text=="Preparando o jogo automaticamente...");
		f.Show();
		return f;
	}
	static Launcher Open(params string[] args){ var f=Show(args); Settle(f); return f; }
	/// <summary>
	/// Waits for the running update to end and returns its status line.
	/// </summary>
	static string Settle(Form f){
		Pump(()=>Find<Button>(f,b=>b.Text=="REPARAR ARQUIVOS").Enabled&&new[]{"Pronto.","Nao foi","Cancelado."}.Any(status.Text.StartsWith),"update");
		return status.Text;
	}
	static void Close(Form f){ f.Close(); f.Dispose(); }
	static string Pronto(int n){ return "Pronto. "+n+" arquivo(s) reparado(s). mu.devs verificado."; }
	static void Publish(string client,int sequence,string language){
		var p=Process.Start(new ProcessStartInfo(Path.Combine(stubs,"publish"),"\""+client+"\" "+sequence+" "+language){UseShellExecute=false});
		p.WaitForExit(); Check(p.ExitCode==0,"publish");
	}
	/// <summary>
	/// A copy of the sample client with one file of other content.
	/// </summary>
	static string Variant(string name,string rel,byte[] data){
		string dir=Folder(name);
		foreach(string f in Directory.GetFiles(Path.Combine(stubs,"client"),"*",SearchOption.AllDirectories)){ string to=Path.Combine(dir,f.Substring(Path.Combine(stubs,"client").Length+1)); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f,to,true); }
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir,rel))); File.WriteAllBytes(Path.Combine(dir,rel),data);
		return dir;
	}
	static Manifest Served(string language){ var b=File.ReadAllBytes(Path.Combine(stubs,"run/www/"+language+"/manifest.json")); return Core.Parse(b,Core.Hash(b)); }
	/// <summary>
	/// Every file but the launcher's own state, with its hash, to see that a refused update changed nothing.
	/// </summary>
	static string Snapshot(string root){ return string.Join("\n",Directory.GetFiles(root,"*",SearchOption.AllDirectories).Where(p=>!p.Substring(root.Length+1).StartsWith(".mu-launcher")).OrderBy(p=>p).Select(p=>p+" "+Core.FileHash(p))); }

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
	// Jobs 2 and 3: the update on start installs an empty folder, seeds the player files, enables
	// JOGAR and remembers the folder, which a form without --client then finds.
	static void InstallOnStart(){
		string root=Folder("install");
		var f=Open("--client",root);
		Check(status.Text==Pronto(4),status.Text);
		Check(Core.Plan(root,Served("en")).Count==0,"every manifest file matches");
		Check(File.Exists(Path.Combine(root,"Data/Macro.txt"))&&File.ReadAllLines(Path.Combine(root,"LauncherOption.if")).Contains("DevModeIndex:3"),"player files seeded");
		Check(Find<Button>(f,b=>b.Text=="JOGAR").Enabled,"JOGAR enabled");
		for(int i=0;i<20;i++){ Application.DoEvents(); Thread.Sleep(10); }
		using(var shot=new Bitmap(550,3)){
			using(var g=Graphics.FromImage(shot)) g.CopyFromScreen(f.PointToScreen(new Point(54,575)),Point.Empty,shot.Size);
			Check(Enumerable.Range(0,550).All(x=>shot.GetPixel(x,1).ToArgb()!=Color.FromArgb(212,177,107).ToArgb()),"busy bar gone from the screen");
		}
		Close(f);
		using(var again=new Launcher(new string[0])) Check(Find<TextBox>(again,t=>t.AccessibleName=="Pasta do jogo").Text==root,"remembered folder");
	}
	// Job 3: REPARAR ARQUIVOS restores one changed file and counts only it.
	static void Repair(){
		string root=Folder("repair");
		var f=Open("--client",root);
		File.WriteAllText(Path.Combine(root,"mu.devs"),"changed");
		Press(f,"REPARAR ARQUIVOS");
		Check(Settle(f)==Pronto(1),status.Text);
		Check(Core.Plan(root,Served("en")).Count==0,"mu.devs restored");
		Close(f);
	}
	// Job 3: a bad signature, a download that fails its hash and an older sequence are refused and
	// change nothing; so is an empty folder field.
	static void RefusedRelease(){
		string root=Folder("refused");
		var f=Open("--client",root);
		try{
			Publish(Variant("newer","Data/Sample.bmd",Encoding.UTF8.GetBytes("newer")),2,"en");
			string sig=Path.Combine(stubs,"run/www/en/manifest.sig"); byte[] s=File.ReadAllBytes(sig); s[10]^=1; File.WriteAllBytes(sig,s);
			string before=Snapshot(root);
			Press(f,"REPARAR ARQUIVOS");
			Check(Settle(f)=="Nao foi possivel atualizar: Assinatura de release invalida.",status.Text);
			Check(Snapshot(root)==before,"bad signature changed nothing");
			Publish(Path.Combine(temp,"newer"),2,"en");
			File.WriteAllText(Path.Combine(stubs,"run/www/blobs/"+Core.Hash(Encoding.UTF8.GetBytes("newer"))),"NEWER");
			Press(f,"REPARAR ARQUIVOS");
			Check(Settle(f)=="Nao foi possivel atualizar: Arquivo incompleto ou hash incorreto. Tente novamente.",status.Text);
			Check(Snapshot(root)==before,"bad download changed nothing");
			Publish(Path.Combine(temp,"newer"),2,"en");
			Press(f,"REPARAR ARQUIVOS");
			Check(Settle(f)==Pronto(1),status.Text);
			Publish(Path.Combine(stubs,"client"),1,"en");
			before=Snapshot(root);
			Press(f,"REPARAR ARQUIVOS");
			Check(Settle(f)=="Nao foi possivel atualizar: Versão de idioma antiga recusada.",status.Text);
			Check(Snapshot(root)==before&&File.ReadAllText(Path.Combine(root,"Data/Sample.bmd"))=="newer","older sequence changed nothing");
			Find<TextBox>(f,t=>t.AccessibleName=="Pasta do jogo").Text="";
			Press(f,"REPARAR ARQUIVOS");
			Check(Settle(f)=="Nao foi possivel atualizar: Escolha uma pasta absoluta para o MU.",status.Text);
		}finally{ Close(f); Publish(Path.Combine(stubs,"client"),1,"en"); }
	}
	// Job 6: Português installs the pt-BR release, sets Language:0, and the folder keeps the choice.
	static void Language(){
		string root=Folder("language");
		var f=Open("--client",root);
		try{
			Publish(Variant("portugues","Data/Sample.bmd",Encoding.UTF8.GetBytes("pt-BR")),1,"pt-BR");
			string options=Path.Combine(root,"LauncherOption.if");
			File.WriteAllLines(options,File.ReadAllLines(options).Select(l=>l.StartsWith("Language:")?"Language:2":l));
			Find<ComboBox>(f,c=>c.AccessibleName=="Idioma do jogo").SelectedIndex=1;
			Check(Settle(f)==Pronto(1),status.Text);
			Check(File.ReadAllText(Path.Combine(root,"Data/Sample.bmd"))=="pt-BR","pt-BR release installed");
			Check(File.ReadAllLines(options).Count(l=>l.StartsWith("Language:"))==1&&File.ReadAllLines(options).Contains("Language:0"),"Language:0");
			Close(f);
			using(var again=new Launcher(new[]{"--client",root})) Check(Find<ComboBox>(again,c=>c.AccessibleName=="Idioma do jogo").SelectedIndex==1,"Português shown again");
		}finally{ Publish(Path.Combine(stubs,"client"),1,"pt-BR"); }
	}
	// Jobs 7 and 8: JOGAR saves the options set in the form, marks the launch and starts the starter;
	// a new form on the folder reads the options back.
	static void OptionsAndPlay(){
		string root=Folder("play");
		var f=Open("--client",root);
		Find<ComboBox>(f,c=>c.AccessibleName=="Resolução do jogo").SelectedIndex=6;
		Find<CheckBox>(f,c=>c.Text=="Modo janela").Checked=false;
		Find<TextBox>(f,t=>t.AccessibleName=="Nome da conta").Text="Hero_1";
		Press(f,"JOGAR");
		Pump(()=>status.Text=="Cliente iniciado.","play");
		Close(f);
		Check(File.ReadAllLines(Path.Combine(root,"LauncherOption.if")).Take(3).SequenceEqual(new[]{"DevModeIndex:7","WindowMode:0","ID:Hero_1"}),"options written");
		Check(File.Exists(Path.Combine(root,".mu-launcher/launch-pending.txt")),"launch-pending marker");
		string log=Path.Combine(root,"starter-log.txt");
		Pump(()=>File.Exists(log)&&File.ReadAllText(log).Contains("ID:Hero_1"),"starter started");
		using(var again=new Launcher(new[]{"--client",root})){
			Check(Find<ComboBox>(again,c=>c.AccessibleName=="Resolução do jogo").SelectedIndex==6&&!Find<CheckBox>(again,c=>c.Text=="Modo janela").Checked&&Find<TextBox>(again,t=>t.AccessibleName=="Nome da conta").Text=="Hero_1","options read back");
		}
	}
	// Job 4: CANCELAR during a download keeps the partial file, and the next update resumes it with a
	// range request.
	static void Cancel(){
		var big=new byte[24*1024*1024]; new Random(1).NextBytes(big);
		Publish(Variant("big","Data/Big.bmd",big),1,"en");
		string root=Folder("cancel"),part=Path.Combine(root,".mu-launcher/cache/"+Core.Hash(big)+".part");
		var f=Show("--client",root);
		try{
			Pump(()=>status.Text.StartsWith("Data/Big.bmd "),"download");
			Press(f,"CANCELAR");
			Check(Settle(f)=="Cancelado. Downloads parciais preservados.",status.Text);
			Check(File.Exists(part)&&new FileInfo(part).Length>0&&new FileInfo(part).Length<big.Length,"partial kept");
			Press(f,"REPARAR ARQUIVOS");
			Check(Settle(f)==Pronto(5),status.Text);
			Check(File.ReadLines(Path.Combine(stubs,"run/access.log")).Last(l=>l.Contains(Core.Hash(big))).Contains("\" 206 "),"resumed by range");
		}finally{ Close(f); Publish(Path.Combine(stubs,"client"),1,"en"); }
	}
	// Job 1: two loads in a row pick different backdrops.
	static void Backdrop(){
		string last=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MuJourney","last-background.txt");
		var picked=new List<string>();
		for(int i=0;i<2;i++) using(var image=BackgroundChoice.Load(typeof(Launcher).Assembly)){ Check(image!=null,"backdrop loaded"); picked.Add(File.ReadAllText(last)); }
		Check(picked[0]!=picked[1]&&picked.All(n=>n.StartsWith("LauncherBackdrop.")),string.Join(", ",picked));
	}

	[STAThread] public static int Main(){
		Directory.CreateDirectory(temp);
		Test("validate manifest",ValidateManifest);
		Test("install on start",InstallOnStart);
		Test("repair",Repair);
		Test("refused release",RefusedRelease);
		Test("language",Language);
		Test("options and play",OptionsAndPlay);
		Test("cancel and resume",Cancel);
		Test("backdrop",Backdrop);
		Console.WriteLine(passed+" passed, "+failed+" failed");
		return failed==0?0:1;
	}
}
