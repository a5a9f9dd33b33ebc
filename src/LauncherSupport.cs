/*
 * Supplies the launcher's custom-painted button and check box, finds and remembers the game client
 * folder, guards the per-language release channel, and picks a startup backdrop image. Find
 * gathers candidate folders from a command-line argument, a saved text file, uninstall registry
 * entries and default paths, and returns the first that passes IsInstallation, while Remember
 * writes a chosen root back to that same text file. LanguageChannel keeps a JSON state file under
 * the client's .mu-launcher folder: Select swaps in a locale profile, Check refuses older or
 * conflicting manifests, and Save runs Check before writing. BackgroundChoice picks an embedded
 * image that differs from the previous run's and records its name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

public class HudButton : Button
{
    /// <summary>
    /// Set by OnMouseEnter and OnMouseLeave, each of which invalidates so OnPaint redraws with the
    /// lighter hover top color.
    /// </summary>
    bool hover;
    /// <summary>
    /// Switches OnPaint to the gold gradient, gold border and dark text instead of the dark blue
    /// scheme.
    /// </summary>
    public bool Gold;
    public HudButton()
    {
        // UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw the whole
        // face in one buffered pass.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        BackColor = Color.FromArgb(23,31,42); ForeColor = Color.FromArgb(205,212,222);
    }
    protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnEnabledChanged(EventArgs e){Invalidate();base.OnEnabledChanged(e);}
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        // Width-1 and Height-1 keep the one-pixel border inside the control, since DrawRectangle
        // covers one pixel past the width and height.
        Rectangle r=new Rectangle(0,0,Width-1,Height-1);
        // Top gradient color; in the dark scheme it moves from (22,31,43) to (35,46,61) on hover.
        Color a=Gold?(hover?Color.FromArgb(255,227,157):Color.FromArgb(235,199,125)):Color.FromArgb(hover?35:22,hover?46:31,hover?61:43);
        Color b=Gold?Color.FromArgb(174,121,45):Color.FromArgb(15,23,34);
        // A disabled button uses one flat color for both ends, so the hover and Gold choices no
        // longer show.
        if(!Enabled){a=Color.FromArgb(21,27,35);b=a;}
        // An angle of 90 runs the gradient from a at the top to b at the bottom.
        using(LinearGradientBrush br=new LinearGradientBrush(r,a,b,90))g.FillRectangle(br,r);
        using(Pen p=new Pen(Gold?Color.FromArgb(249,220,153):Color.FromArgb(74,88,105))) g.DrawRectangle(p,r);
        TextRenderer.DrawText(g,Text,Font,r,Enabled?(Gold?Color.FromArgb(33,25,13):ForeColor):Color.FromArgb(81,92,108),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        // Inset by 4 pixels: a 100x30 button gets a focus rectangle of (4,4,91,21).
        if(Focused)ControlPaint.DrawFocusRectangle(g,new Rectangle(4,4,Width-9,Height-9));
    }
}

public class HudCheckBox : CheckBox
{
    public HudCheckBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor=Color.FromArgb(12,18,27); ForeColor=Color.FromArgb(192,203,218); Font=new Font("Segoe UI",9F); Cursor=Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g=e.Graphics; g.Clear(BackColor); g.SmoothingMode=SmoothingMode.AntiAlias;
        // Centers the 16-pixel box vertically; a Height of 24 gives y = 4.
        int y=(Height-16)/2;
        using(SolidBrush b=new SolidBrush(Color.FromArgb(24,32,44))) g.FillRectangle(b,0,y,16,16);
        using(Pen p=new Pen(Enabled?Color.FromArgb(141,119,76):Color.FromArgb(50,60,73))) g.DrawRectangle(p,0,y,16,16);
        if(Checked)using(Pen p=new Pen(Enabled?Color.FromArgb(234,196,117):Color.FromArgb(80,90,103),2))g.DrawLines(p,new[]{new Point(4,y+8),new Point(7,y+11),new Point(13,y+4)});
        // Text starts at x = 25, clear of the box drawn from x = 0 to 16.
        TextRenderer.DrawText(g,Text,Font,new Rectangle(25,0,Width-25,Height),Enabled?ForeColor:Color.FromArgb(82,94,110),TextFormatFlags.VerticalCenter);
        if(Focused)ControlPaint.DrawFocusRectangle(g,new Rectangle(23,2,Width-25,Height-4));
    }
}

public static class InstallDiscovery
{
    /// <summary>
    /// Uninstall subkeys whose InstallLocation values Find adds as candidates.
    /// </summary>
    public static readonly string[] UninstallKeys=new[]{@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RensaNix-Launcher-Client_is1",@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{EF087FE9-00EB-4D5D-911E-30EB28BC188D}_is1"};
    public static string[] DefaultPaths(string local){return new[]{Path.Combine(local,"Programs","RensaNix"),Path.Combine(local,"Programs","MU-S20.2-3"),Path.Combine(local,"Programs","MuJourney")};}
    /// <summary>
    /// Per-user text file holding one full client path; Find reads it and Remember writes it.
    /// </summary>
    public static string ConfigFile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MuJourney","client-path.txt");}}
    public static bool IsClient(string path)
    {
        // A folder counts as a client only if it is rooted and holds all three named files; any
        // exception from the path checks yields false.
        try{return Path.IsPathRooted(path)&&File.Exists(Core.SafePath(path,"main.exe"))&&File.Exists(Core.SafePath(path,"mu.devs"))&&File.Exists(Core.SafePath(path,"1 - StartGame.exe"));}
        catch{return false;}
    }
    public static bool IsInstallation(string path)
    {
        // Also accepts a rooted folder holding the install-root marker, so a folder without the
        // three client files can still be picked.
        try{return IsClient(path)||(Path.IsPathRooted(path)&&File.Exists(Core.SafePath(path,".mu-launcher/install-root")));}
        catch{return false;}
    }
    public static string FirstClient(IEnumerable<string> candidates)
    {
        // Candidates are tested in list order and the first match is returned as a full path.
        foreach(string c in candidates)if(IsInstallation(c))return Path.GetFullPath(c);
        return null;
    }
    public static string Find(string[] args,string baseDir)
    {
        int i=Array.IndexOf(args,"--client");
        // A rooted path after --client is returned without any IsInstallation check; a relative or
        // missing value falls through to discovery.
        if(i>=0&&i+1<args.Length&&Path.IsPathRooted(args[i+1]))return Path.GetFullPath(args[i+1]);
        // Candidate order: launcher base directory, saved path, registry values (current user
        // before local machine, 32-bit view before 64-bit), then the default folders.
        var candidates=new List<string>{baseDir};
        try{if(File.Exists(ConfigFile))candidates.Add(File.ReadAllText(ConfigFile).Trim());}catch{}
        var hives=new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine};
        var views=new[]{RegistryView.Registry32,RegistryView.Registry64};
        foreach(var hive in hives)foreach(var view in views)foreach(string key in UninstallKeys)
            try{using(var b=RegistryKey.OpenBaseKey(hive,view))using(var k=b.OpenSubKey(key)){if(k!=null){string p=k.GetValue("InstallLocation") as string;if(!string.IsNullOrWhiteSpace(p))candidates.Add(p);}}}catch{}
        string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        candidates.AddRange(DefaultPaths(local));
        // When nothing qualifies, the third default folder is returned without being checked.
        return FirstClient(candidates)??Path.Combine(local,"Programs","MuJourney");
    }
    public static void Remember(string root)
    {
        // Exceptions are swallowed, so Remember never throws.
        try{Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));File.WriteAllText(ConfigFile,Path.GetFullPath(root));}
        catch{}
    }
}
public static class LanguageChannel
{
    /// <summary>
    /// sequence is the highest manifest sequence saved for any locale, selected the current locale,
    /// and releases the last sequence and hash saved per locale.
    /// </summary>
    public class State{public long sequence; public string selected; public Dictionary<string,Core.ReleaseState> releases=new Dictionary<string,Core.ReleaseState>();}
    static string StatePath(string root){return Core.SafePath(root,".mu-launcher/language-state.json");}
    static State Read(string root)
    {
        string p=StatePath(root);
        // A missing file yields an empty State with sequence 0; read or parse errors reach the
        // caller.
        return File.Exists(p)?new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(p)):new State();
    }
    public static string Load(string root)
    {
        // Anything but a stored pt-BR, including a read error, gives en.
        try{var s=Read(root);return s.selected=="pt-BR"?"pt-BR":"en";}catch{return "en";}
    }
    public static Profile Select(Profile profile, string locale)
    {
        if(locale!="en"&&locale!="pt-BR")throw new Exception("Idioma inválido.");
        // A profile without a languages map serves English only and is returned unchanged.
        if(profile.languages==null){if(locale!="en")throw new Exception("Este canal não oferece Português.");return profile;}
        Profile selected;
        if(!profile.languages.TryGetValue(locale,out selected)||string.IsNullOrEmpty(profile.publicKeyXml))throw new Exception("Canal de idioma indisponível.");
        // The locale profile takes the parent's public key and has its manifest hash cleared.
        selected.publicKeyXml=profile.publicKeyXml;
        selected.manifestSha256=null;
        return selected;
    }
    public static void Check(string root,Manifest m,string locale,string hash)
    {
        if(m.language!=locale)throw new Exception("Manifesto de outro idioma recusado.");
        var ch=Read(root);
        // Refuses any manifest older than the highest sequence saved for any locale: with a stored
        // sequence of 12, a manifest of 11 fails.
        if(ch==null||ch.releases==null||m.sequence<ch.sequence)throw new Exception("Versão de idioma antiga recusada.");
        Core.ReleaseState locked;
        // For the same locale, with {5, h1} stored, sequence 5 with h1 passes, 5 with h2 fails and
        // 4 fails.
        if(ch.releases.TryGetValue(locale,out locked)&&(m.sequence<locked.sequence||(m.sequence==locked.sequence&&hash!=locked.hash)))
            throw new Exception("Sequência de idioma reutilizada.");
        string releaseState=Core.SafePath(root,".mu-launcher/release-state.json");
        // Also refuses a sequence below the one in the installed client's release-state.json.
        if(File.Exists(releaseState)){var installed=new JavaScriptSerializer().Deserialize<Core.ReleaseState>(File.ReadAllText(releaseState));if(m.sequence<installed.sequence)throw new Exception("Versão anterior ao cliente instalado.");}
    }
    public static void SetSlotZero(string root)
    {
        string path=Core.SafePath(root,"LauncherOption.if");
        if(!File.Exists(path))return;
        List<string> lines=File.ReadAllLines(path).ToList();
        // Leaves the file untouched when it has exactly one Language line and some line is exactly
        // Language:0.
        if(lines.Count(l=>l.StartsWith("Language:",StringComparison.OrdinalIgnoreCase))==1 && lines.Any(l=>l=="Language:0"))return;
        string backupDir=Core.SafePath(root,".mu-launcher/options-backup");Directory.CreateDirectory(backupDir);
        // A random file name keeps every earlier backup.
        File.Copy(path,Path.Combine(backupDir,"language-"+Guid.NewGuid().ToString("N")+".if"));
        // Removes every Language line in any letter case, then appends a single Language:0.
        lines.RemoveAll(l=>l.StartsWith("Language:",StringComparison.OrdinalIgnoreCase));
        lines.Add("Language:0");
        string tmp=path+".language.tmp";
        // The temp file is written as UTF-8 without a byte order mark and flushed to disk before
        // File.Replace swaps it over the original.
        File.WriteAllLines(tmp,lines,new UTF8Encoding(false));
        using(FileStream fs=new FileStream(tmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))fs.Flush(true);
        File.Replace(tmp,path,null);
    }
    public static void Save(string root,Manifest m,string locale,string hash)
    {
        // Running Check here means Save never records a manifest that Check would refuse.
        Check(root,m,locale,hash);
        var ch=Read(root);
        // Raising the shared sequence makes later manifests for any locale meet this value.
        ch.sequence=m.sequence;ch.selected=locale;
        ch.releases[locale]=new Core.ReleaseState{sequence=m.sequence,hash=hash};
        string p=StatePath(root);Directory.CreateDirectory(Path.GetDirectoryName(p));
        string tmp=p+".tmp";byte[] raw=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(ch));
        using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(raw,0,raw.Length);f.Flush(true);}
        // The flushed temp file replaces the state file in one step instead of rewriting it in
        // place.
        if(File.Exists(p))File.Replace(tmp,p,null);else File.Move(tmp,p);
    }
}

public static class BackgroundChoice
{
    public static string Choose(string[] names,string previous,uint entropy)
    {
        if(names==null||names.Length==0)return null;
        // With names [A,B,C], previous B and entropy 7, the pool is [A,C] and 7 % 2 = 1 picks C; a
        // single name is returned even if it was previous.
        var pool=names.Length>1?names.Where(x=>x!=previous).ToArray():names;
        // If every name equals previous, the full list is used again.
        if(pool.Length==0)pool=names;
        return pool[entropy%(uint)pool.Length];
    }
    public static Image Load(System.Reflection.Assembly assembly)
    {
        try{
            // Ordinal sorting keeps the index-to-name mapping independent of the order the
            // assembly lists its resources.
            string[] all=assembly.GetManifestResourceNames().Where(n=>n.StartsWith("LauncherBackdrop.",StringComparison.Ordinal)).OrderBy(n=>n,StringComparer.Ordinal).ToArray();
            string previousPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MuJourney","last-background.txt");
            string previous=null; try{if(File.Exists(previousPath))previous=File.ReadAllText(previousPath).Trim();}catch{}
            byte[] randomBytes=new byte[4];
            using(var rng=RandomNumberGenerator.Create())rng.GetBytes(randomBytes);
            string chosen=Choose(all,previous,BitConverter.ToUInt32(randomBytes,0));
            var candidates=new List<string>();
            if(chosen!=null)candidates.Add(chosen);
            candidates.AddRange(all.Where(n=>n!=chosen));
            // Tries the chosen image first, then the other prefixed ones, then the plain
            // LauncherBackdrop resource.
            candidates.Add("LauncherBackdrop");
            foreach(string name in candidates)
            {
                try{using(Stream s=assembly.GetManifestResourceStream(name))if(s!=null)using(Image img=Image.FromStream(s))
                {Bitmap clone=new Bitmap(img);
                    // Only prefixed names are recorded, so the plain fallback never becomes the
                    // previous choice.
                    if(name.StartsWith("LauncherBackdrop.",StringComparison.Ordinal))try{Directory.CreateDirectory(Path.GetDirectoryName(previousPath));File.WriteAllText(previousPath,name);}catch{}
                    return clone;}}catch{}
            }
        }catch{}
        // Reached when no candidate loads or resource listing fails.
        return null;
    }
}
