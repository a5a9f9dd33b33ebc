/*
 * A borderless WinForms launcher that installs, repairs and starts a game client from a chosen
 * folder. The constructor builds the form, fills in the saved options and starts a repair on
 * Shown. UpdateClient checks a release profile, fetches the manifest on a worker thread under an
 * exclusive lock file, downloads the planned files in parallel into a cache and applies them. Play
 * runs only after a successful pass has set verified. The busy and verified fields are shared by
 * every handler to decide which buttons are enabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
public class Launcher:Form {
 TextBox folder=new TextBox(),account=new TextBox();ComboBox resolution=new ComboBox(),language=new ComboBox();bool loadingLanguage;CheckBox window=new HudCheckBox(),remember=new HudCheckBox();Button update=new HudButton(),play=new HudButton{Gold=true},cancel=new HudButton(),browse=new HudButton();Label status=new Label();
 /// <summary>
 /// busy is true for the whole of one UpdateClient pass. verified becomes true only when that pass
 /// succeeds, and a folder or language change clears it. lastStatus holds the UTC ticks of the last
 /// status shown, which Tell uses to throttle updates.
 /// </summary>
 CancellationTokenSource cancellation;bool busy,verified;long lastStatus;
 Image art = BackgroundChoice.Load(Assembly.GetExecutingAssembly());System.Windows.Forms.Timer motion=new System.Windows.Forms.Timer();float phase;bool dragging;Point dragOffset;
 /// <summary>
 /// The size is fixed at 960×600 and scaling is off because OnPaint and every SetBounds use
 /// hard-coded pixel coordinates.
 /// </summary>
 public Launcher(string[] args){Text="Mu Journey | Launcher";ClientSize=new Size(960,600);BackColor=Color.FromArgb(9,12,17);ForeColor=Color.FromArgb(225,228,232);Font=new Font("Segoe UI",10);FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;MaximizeBox=false;DoubleBuffered=true;AutoScaleMode=AutoScaleMode.None;
  AddSkinLabel("MU JOURNEY",54,29,28,Color.FromArgb(235,199,122),true,"Georgia");AddSkinLabel("SEASON 20   /   LAUNCHER",57,78,9,Color.FromArgb(158,163,169),false,"Segoe UI");var close=new HudButton{Text="×"};close.SetBounds(904,19,34,30);close.Font=new Font("Segoe UI",15);close.TabStop=false;close.Click+=(s,e)=>Close();Controls.Add(close);var min=new HudButton{Text="−"};min.SetBounds(863,19,34,30);min.Font=new Font("Segoe UI",15);min.TabStop=false;min.Click+=(s,e)=>WindowState=FormWindowState.Minimized;Controls.Add(min);
  // The resolution list has 11 entries. LoadOptions maps DevModeIndex 1–11 to indexes 0–10, and
  // Play writes SelectedIndex+1 back. After a new folder is picked, its saved options are loaded
  // before the repair starts.
  AddSkinLabel("CONFIGURAÇÕES DO JOGO",54,134,9,Color.FromArgb(211,181,123),true,"Segoe UI");AddSkinLabel("RESOLUÇÃO",54,223,8,Color.FromArgb(149,158,171),true,"Segoe UI");resolution.SetBounds(57,245,176,28);resolution.Font=new Font("Segoe UI",10);resolution.BackColor=Color.FromArgb(24,31,40);resolution.ForeColor=Color.FromArgb(235,238,241);resolution.FlatStyle=FlatStyle.Flat;resolution.DropDownStyle=ComboBoxStyle.DropDownList;resolution.Items.AddRange(new object[]{"800 × 600","832 × 624","1024 × 768","1152 × 864","1280 × 720","1280 × 800","1440 × 900","1600 × 900","1680 × 1050","1760 × 990","1920 × 1080"});resolution.SelectedIndex=2;resolution.AccessibleName="Resolução do jogo";Controls.Add(resolution);window.Text="Modo janela";window.Checked=true;window.SetBounds(252,244,136,30);Controls.Add(window);AddSkinLabel("NOME DA CONTA",54,284,8,Color.FromArgb(149,158,171),true,"Segoe UI");StyleInput(account);account.SetBounds(64,309,302,24);account.MaxLength=10;account.AccessibleName="Nome da conta";Controls.Add(account);remember.Text="Lembrar minha conta";remember.SetBounds(54,337,300,24);remember.Checked=true;Controls.Add(remember);AddSkinLabel("PASTA DO JOGO",54,369,8,Color.FromArgb(149,158,171),true,"Segoe UI");StyleInput(folder);folder.Font=new Font("Segoe UI",9);folder.SetBounds(64,396,233,23);folder.AccessibleName="Pasta do jogo";Controls.Add(folder);browse.Text="PASTA";browse.Font=new Font("Segoe UI",8,FontStyle.Bold);browse.SetBounds(311,388,66,36);browse.Click+=async(s,e)=>{using(var d=new FolderBrowserDialog()){d.Description="Escolha a pasta do Mu Journey";if(d.ShowDialog()==DialogResult.OK){folder.Text=d.SelectedPath;LoadOptions();await UpdateClient();}}};Controls.Add(browse);update.Text="INSTALAR / REPARAR";update.Font=new Font("Segoe UI",9,FontStyle.Bold);update.SetBounds(54,434,211,36);update.Click+=async(s,e)=>await UpdateClient();Controls.Add(update);cancel.Text="CANCELAR";cancel.Font=new Font("Segoe UI",8,FontStyle.Bold);cancel.SetBounds(274,434,103,36);cancel.Enabled=false;cancel.Click+=(s,e)=>{if(cancellation!=null)cancellation.Cancel();};Controls.Add(cancel);
  AddSkinLabel("FORJE SUA LENDA.",449,403,25,Color.FromArgb(238,210,153),true,"Georgia");AddSkinLabel("UM NOVO CAPÍTULO. O MESMO ESPÍRITO.",453,446,9,Color.FromArgb(198,202,207),false,"Segoe UI");
  // Every click runs a full UpdateClient first, so the game never starts from an unverified
  // folder.
  AddSkinLabel("O PRÓXIMO DESAFIO COMEÇA AQUI",54,502,9,Color.FromArgb(214,185,126),true,"Segoe UI");status.SetBounds(54,526,550,41);status.Font=new Font("Segoe UI",10);status.ForeColor=Color.FromArgb(170,181,194);status.BackColor=Color.Transparent;status.Text="Preparando o jogo automaticamente...";Controls.Add(status);play.Text="JOGAR";play.Font=new Font("Segoe UI",21,FontStyle.Bold);play.SetBounds(650,501,278,65);play.Click+=async(s,e)=>{if(await UpdateClient())Play();};Controls.Add(play);
  // The folder is filled before the TextChanged handler below is attached, so this first
  // assignment does not clear verified.
  AddSkinLabel("IDIOMA DO JOGO",54,160,9,Color.FromArgb(244,213,145),true,"Segoe UI");language.SetBounds(57,185,317,28);language.Font=new Font("Segoe UI",10,FontStyle.Bold);language.DropDownStyle=ComboBoxStyle.DropDownList;language.BackColor=Color.FromArgb(24,31,40);language.ForeColor=Color.White;language.Items.AddRange(new object[]{"English","Português (parcial)"});language.SelectedIndex=0;language.AccessibleName="Idioma do jogo";Controls.Add(language);folder.Text=InstallDiscovery.Find(args,AppDomain.CurrentDomain.BaseDirectory);LoadOptions();RefreshPrimary();
  // loadingLanguage stops the SelectedIndex change made inside LoadOptions from starting a second
  // repair.
  folder.TextChanged += (s,e) => { verified=false; RefreshPrimary(); };language.SelectedIndexChanged += async(s,e)=>{if(loadingLanguage)return;verified=false;RefreshPrimary();await UpdateClient();};
  // Closing while busy is refused and only requests cancellation. The user has to close again once
  // the pass has ended.
  Shown+=async(s,e)=>await UpdateClient();FormClosing+=(s,e)=>{if(busy){e.Cancel=true;if(cancellation!=null)cancellation.Cancel();}};MouseDown+=DragStart;MouseMove+=DragMove;MouseUp+=(s,e)=>dragging=false;
  // Each 40 ms tick adds 0.015 to phase, so the moving bar crosses once in about 67 ticks, roughly
  // 2.7 s. Only the strip under the bar is repainted.
  motion.Interval=40;motion.Tick+=(s,e)=>{if(busy){phase=(phase+.015f)%1;Invalidate(new Rectangle(54,575,550,4));}};motion.Start();
 }
 /// <summary>
 /// dragOffset is the cursor's position relative to the window's top-left, so DragMove keeps that
 /// same grip point under the cursor.
 /// </summary>
 void DragStart(object sender,MouseEventArgs e){if(e.Button==MouseButtons.Left){dragging=true;dragOffset=new Point(Cursor.Position.X-Left,Cursor.Position.Y-Top);}}
 void DragMove(object sender,MouseEventArgs e){if(dragging)Location=new Point(Cursor.Position.X-dragOffset.X,Cursor.Position.Y-dragOffset.Y);}
 void StyleInput(TextBox t){t.BorderStyle=BorderStyle.None;t.BackColor=Color.FromArgb(24,31,40);t.ForeColor=Color.FromArgb(237,239,242);t.Font=new Font("Segoe UI",11);} 
 void AddSkinLabel(string text,int x,int y,int size,Color color,bool bold,string face){var l=new Label{Text=text,AutoSize=true,BackColor=Color.Transparent,ForeColor=color,Font=new Font(face,size,bold?FontStyle.Bold:FontStyle.Regular),Location=new Point(x,y)};
  // Only labels placed above y=100 (the title lines) forward mouse events, so the window can be
  // dragged by its title as well as its background.
  if(y<100){l.MouseDown+=DragStart;l.MouseMove+=DragMove;l.MouseUp+=(s,e)=>dragging=false;}Controls.Add(l);
 }
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
  // r is the larger of the two scale factors, so the image covers the whole form and is aligned to
  // the right edge. Example: a 1920×1080 image gives r≈0.556, drawn 1067×600 at x≈−107, which
  // crops its left side.
  if(art!=null){float r=Math.Max(960f/art.Width,600f/art.Height),w=art.Width*r,h=art.Height*r;g.DrawImage(art,960f-w,(600f-h)/2,w,h);}
  using(var fog=new LinearGradientBrush(new Rectangle(0,0,740,600),Color.FromArgb(252,7,11,17),Color.FromArgb(0,7,11,17),.0f))g.FillRectangle(fog,0,0,740,600);
  using(var top=new LinearGradientBrush(new Rectangle(0,0,960,115),Color.FromArgb(180,5,9,14),Color.Transparent,90f))g.FillRectangle(top,0,0,960,115);using(var panel=new SolidBrush(Color.FromArgb(224,12,18,27)))g.FillRectangle(panel,32,115,368,355);using(var edge=new Pen(Color.FromArgb(73,173,140,83)))g.DrawRectangle(edge,32,115,368,355);
  // These boxes sit behind the resolution, account, folder and language inputs and act as their
  // painted frames.
  foreach(var r in new[]{new Rectangle(54,180,323,38),new Rectangle(54,240,183,36),new Rectangle(54,302,323,36),new Rectangle(54,388,251,36)}){using(var brush=new SolidBrush(Color.FromArgb(24,31,40)))g.FillRectangle(brush,r);using(var pen=new Pen(Color.FromArgb(57,69,83)))g.DrawRectangle(pen,r);}
  using(var bottom=new LinearGradientBrush(new Rectangle(0,472,960,128),Color.FromArgb(230,6,10,16),Color.FromArgb(255,6,10,16),90f))g.FillRectangle(bottom,0,472,960,128);using(var mutedLine=new Pen(Color.FromArgb(70,196,163,103)))g.DrawLine(mutedLine,32,472,928,472);using(var gold=new Pen(Color.FromArgb(108,185,150,88)))g.DrawRectangle(gold,0,0,959,599);using(var accent=new SolidBrush(Color.FromArgb(225,191,119)))g.FillRectangle(accent,32,31,3,65);
  // The bar starts at x=54 plus phase×420, and its width is 130. At phase near 1 it ends at 604,
  // which is the right end of the 550-wide track.
  if(busy){using(var track=new SolidBrush(Color.FromArgb(37,47,62)))g.FillRectangle(track,54,575,550,3);using(var p=new SolidBrush(Color.FromArgb(212,177,107)))g.FillRectangle(p,54+(int)(phase*420),575,130,3);}
 }
 protected override void OnFormClosed(FormClosedEventArgs e){motion.Stop();motion.Dispose();if(art!=null)art.Dispose();base.OnFormClosed(e);}
 /// <summary>
 /// Any exception, such as one from Core.SafePath on an unusable folder text, counts as not ready.
 /// </summary>
 bool ClientReady(){try{return File.Exists(Core.SafePath(folder.Text,"main.exe"))&& File.Exists(Core.SafePath(folder.Text,"mu.devs"))&& File.Exists(Core.SafePath(folder.Text,"1 - StartGame.exe"));}catch{return false;}}
 /// <summary>
 /// Play is enabled only when idle, after a successful UpdateClient, and when all three client
 /// files are present.
 /// </summary>
 void RefreshPrimary(){play.Text="JOGAR";play.Enabled=!busy&&verified&&ClientReady();update.Text="REPARAR ARQUIVOS";}
 void AddLabel(string t,int x,int y,int size){Label l=new Label{Text=t,Font=new Font("Segoe UI",size),AutoSize=true};l.Location=new Point(x,y);Controls.Add(l);}
 /// <summary>
 /// Calls come from the download threads, so the timestamp is read and written through Interlocked
 /// and the label is set through BeginInvoke. Messages less than 2,000,000 ticks (0.2 s) after the
 /// last one are dropped. The exception is messages starting "Pronto." or "Aplicando", so the final
 /// status is never lost.
 /// </summary>
 void Tell(string s){long t=DateTime.UtcNow.Ticks;if(!s.StartsWith("Pronto.")&&!s.StartsWith("Aplicando")&&t-Interlocked.Read(ref lastStatus)<2000000)return;Interlocked.Exchange(ref lastStatus,t);if(IsHandleCreated&&!IsDisposed)BeginInvoke((Action)(()=>status.Text=s));}
 /// <summary>
 /// The language is set under loadingLanguage so that no repair starts. Option lines are matched by
 /// prefix, and a DevModeIndex outside 1–11 is ignored. A missing or unreadable options file leaves
 /// the current values in place.
 /// </summary>
 void LoadOptions(){loadingLanguage=true;try{language.SelectedIndex=LanguageChannel.Load(folder.Text)=="pt-BR"?1:0;}finally{loadingLanguage=false;}try{string[] lines=File.ReadAllLines(Core.SafePath(folder.Text,"LauncherOption.if"));for(int i=0;i<lines.Length;i++){string l=lines[i];if(l.StartsWith("ID:"))account.Text=l.Substring(3);int rv;if(l.StartsWith("DevModeIndex:")&&Int32.TryParse(l.Substring(13),out rv)&&rv>=1&&rv<=11)resolution.SelectedIndex=rv-1;if(l.StartsWith("WindowMode:"))window.Checked=l.Substring(11)=="1";}}catch{}}
 /// <summary>
 /// The progress strip is invalidated so the bar appears or disappears at once. Clearing busy
 /// re-runs RefreshPrimary so Play reflects the new verified state.
 /// </summary>
 void Busy(bool b){busy=b;update.Enabled=play.Enabled=language.Enabled=folder.Enabled=account.Enabled=resolution.Enabled=window.Enabled=remember.Enabled=browse.Enabled=!b;cancel.Enabled=b;if(!b)RefreshPrimary();Invalidate(new Rectangle(54,575,550,4));}
 /// <summary>
 /// The profile is read from release-profile.json next to the executable, or from the embedded copy
 /// if that file is absent. Its hash must match Core.TrustedProfileSha256. The manifest and content
 /// URLs must be https on the same host. The network and file work runs on a worker thread.
 /// RequireStopped is called both before and after the exclusive .mu-launcher.lock stream is taken.
 /// Redirects are off, and cancelling aborts the request. The manifest is capped at 16,777,216
 /// bytes (16 MiB) and the signature at 4096 bytes.
 /// </summary>
 async Task<bool> UpdateClient(){if(busy)return false;verified=false;Busy(true);status.Text="Verificando atualizacoes...";cancellation=new CancellationTokenSource();var root=folder.Text;var locale=language.SelectedIndex==1?"pt-BR":"en";try{string profilePath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"release-profile.json");byte[] profileBytes=File.Exists(profilePath)?File.ReadAllBytes(profilePath):Convert.FromBase64String(Core.EmbeddedProfileBase64);if(string.IsNullOrEmpty(Core.TrustedProfileSha256)||Core.Hash(profileBytes)!=Core.TrustedProfileSha256)throw new Exception("Perfil de atualizacao nao autorizado para esta versao do launcher.");Profile p=new JavaScriptSerializer().Deserialize<Profile>(Encoding.UTF8.GetString(profileBytes));bool localized=p.languages!=null;p=LanguageChannel.Select(p,locale);Uri manifestUri=new Uri(p.manifestUrl),content=new Uri(p.contentBaseUrl);if(manifestUri.Scheme!="https"||content.Scheme!="https"||manifestUri.Host!=content.Host)throw new Exception("Perfil de release invalido.");root=Core.PrepareRoot(root);await Task.Run(()=>{Core.RequireStopped(root);using(var hold=new FileStream(Core.SafePath(root,".mu-launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){Core.RequireStopped(root);Core.Recover(root);var req=(HttpWebRequest)WebRequest.Create(manifestUri);req.AllowAutoRedirect=false;req.Timeout=30000;req.ReadWriteTimeout=30000;byte[] bytes;using(cancellation.Token.Register(req.Abort))using(var resp=req.GetResponse())using(var raw=resp.GetResponseStream())using(var ms=new MemoryStream()){byte[] b=new byte[65536];int k;while((k=raw.Read(b,0,b.Length))>0){if(ms.Length+k>16777216)throw new Exception("Manifesto muito grande.");ms.Write(b,0,k);}bytes=ms.ToArray();}if(!string.IsNullOrEmpty(p.publicKeyXml)){Uri s=new Uri(p.signatureUrl);if(s.Scheme!="https"||s.Host!=manifestUri.Host)throw new Exception("Origem de assinatura invalida.");var sreq=(HttpWebRequest)WebRequest.Create(s);sreq.AllowAutoRedirect=false;sreq.Timeout=30000;sreq.ReadWriteTimeout=30000;using(cancellation.Token.Register(()=>sreq.Abort()))using(var sr=sreq.GetResponse())using(var ss=sr.GetResponseStream())using(var sm=new MemoryStream()){byte[] sb=new byte[4096];int sk;while((sk=ss.Read(sb,0,sb.Length))>0){if(sm.Length+sk>4096)throw new Exception("Assinatura invalida.");sm.Write(sb,0,sk);}if(!Core.VerifySignature(bytes,sm.ToArray(),p.publicKeyXml))throw new Exception("Assinatura de release invalida.");}
 // Once the signature has been checked, the hash of the downloaded bytes replaces the profile's
 // value, so Core.Parse checks against what was signed. With no public key, the profile's own
 // manifestSha256 is used. A profile with a languages list is checked and saved through
 // LanguageChannel, and one without is checked through Core.
 p.manifestSha256=Core.Hash(bytes);}Manifest m=Core.Parse(bytes,p.manifestSha256);if(localized)LanguageChannel.Check(root,m,locale,p.manifestSha256);else Core.CheckRelease(root,m,p.manifestSha256);var plan=Core.Plan(root,m);
  string cache=Core.SafePath(root,".mu-launcher/cache");Directory.CreateDirectory(cache);Core.RequireSpace(root,plan,cache);
  // Plan entries are deduplicated by sha256, so a shared content blob is downloaded once. Each
  // blob's URL is the content base plus its hash, with at most 4 downloads at a time.
  // Parallel.ForEach wraps failures in AggregateException, so the message shown is the inner
  // exception's. verified and the remembered folder are set only after the whole task has
  // succeeded. The finally block always re-enables the controls and drops the token source.
  var distinct=plan.GroupBy(e=>e.sha256).Select(g=>g.First());Parallel.ForEach(distinct,new ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=cancellation.Token},entry=>{var download=new Uri(content,entry.sha256);if(download.Host!=content.Host)throw new Exception("Origem invalida.");Core.Download(download,Core.SafePath(cache,entry.sha256+".part"),entry,cancellation.Token,Tell);});cancellation.Token.ThrowIfCancellationRequested();Core.RequireStopped(root);Tell("Aplicando arquivos verificados; nao feche o launcher.");Core.Apply(root,plan,cache,i=>Tell("Instalando "+i+" / "+plan.Count+" arquivos"));Core.SeedDefaults(root);if(localized){LanguageChannel.SetSlotZero(root);LanguageChannel.Save(root,m,locale,p.manifestSha256);}else Core.SaveRelease(root,m,p.manifestSha256);Tell("Pronto. "+plan.Count+" arquivo(s) reparado(s). mu.devs verificado.");}},cancellation.Token);verified=true;InstallDiscovery.Remember(root);}catch(Exception ex){status.Text=cancellation.IsCancellationRequested?"Cancelado. Downloads parciais preservados.":"Nao foi possivel atualizar: "+(ex is AggregateException?ex.InnerException:ex).Message;}finally{Busy(false);cancellation.Dispose();cancellation=null;}return verified;}
 /// <summary>
 /// The lock file is held while the client is checked and started. An incomplete-update marker or a
 /// missing mu.devs or starter blocks the launch. The account name is saved only when remember is
 /// checked, and an empty string is saved otherwise.
 /// </summary>
 void Play(){if(busy||!verified)return;try{if(string.IsNullOrWhiteSpace(folder.Text))throw new Exception("Escolha a pasta do cliente.");string root=Path.GetFullPath(folder.Text);using(var hold=new FileStream(Core.SafePath(root,".mu-launcher.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){Core.RequireStopped(root);if(File.Exists(Core.SafePath(root,".mu-launcher/incomplete-update.json")))throw new Exception("Atualizacao interrompida. Use verificar/reparar antes de jogar.");if(!File.Exists(Core.SafePath(root,"mu.devs")))throw new Exception("mu.devs ausente. Repare o cliente.");string starter=Core.SafePath(root,"1 - StartGame.exe");if(!File.Exists(starter))throw new Exception("Iniciador oficial ausente.");Core.Options(root,resolution.SelectedIndex+1,window.Checked,remember.Checked?account.Text:"");
 // A launch-pending timestamp two minutes ahead is written in round-trip ("O") format. It is
 // deleted if Process.Start throws, so a failed start leaves no pending marker. Every error is
 // shown in a warning dialog rather than in the status line.
 string pending=Core.SafePath(root,".mu-launcher/launch-pending.txt");Directory.CreateDirectory(Path.GetDirectoryName(pending));File.WriteAllText(pending,DateTime.UtcNow.AddMinutes(2).ToString("O"));try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(starter){WorkingDirectory=root,UseShellExecute=true});}catch{File.Delete(pending);throw;}status.Text="Cliente iniciado.";}}catch(Exception ex){MessageBox.Show(ex.Message,"Mu Journey",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
 [STAThread]public static int Main(string[] args){
  // The manifest is checked against its own computed hash, so only its structure is validated here
  // and not its origin.
  if(args.Length==2&&args[0]=="--validate-manifest"){var bytes=File.ReadAllBytes(args[1]);var m=Core.Parse(bytes,Core.Hash(bytes));Console.WriteLine("Validated "+m.files.Length+" files; sequence "+m.sequence);return 0;}
  // The connection limit of 4 matches the 4 parallel downloads in UpdateClient.
  if(args.Contains("--self-test"))return Tests.Run();if(args.Contains("--network-test"))return NetworkTests.Run();ServicePointManager.DefaultConnectionLimit=4;Application.EnableVisualStyles();Application.Run(new Launcher(args));return 0;}
}
