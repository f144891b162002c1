/*
 * Applies a game update from the command line, given a mode, a root folder, an id and a parent
 * process id. Headless mode calls Run directly with a no-op reporter and prints a marker line. The
 * other mode shows a dialog that runs the same work on a pool thread and then starts the launcher
 * from root. Run waits for the parent launcher to exit, takes a per-root named mutex and passes
 * the id and progress callback to PatchCore.Apply. The trailing classes are plain data shapes for
 * the manifest, signed envelope and journal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal sealed class UpdateForm : Form
{
    private readonly Label label=new Label(); private readonly ProgressBar bar=new ProgressBar();
    private readonly string root,id; private readonly int parent;
    /// <summary>
    /// The launcher is restarted only when Work finishes without throwing. Any failure shows its
    /// message and closes the dialog instead, and with ControlBox off the window cannot be closed
    /// mid-update.
    /// </summary>
    public UpdateForm(string r,string s,int p){root=r;id=s;parent=p;Text="Iron Arena — Güncelleme";ClientSize=new Size(590,170);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;ControlBox=false;BackColor=Color.FromArgb(15,23,33);label.SetBounds(25,30,540,60);label.ForeColor=Color.WhiteSmoke;label.Font=new Font("Segoe UI",11f);label.Text="Oyun dosyaları güncelleniyor…";bar.SetBounds(25,115,540,16);Controls.Add(label);Controls.Add(bar);Shown+=async(sender,args)=>{try{await System.Threading.Tasks.Task.Run(new Action(Work));var info=new ProcessStartInfo(Path.Combine(root,"IronArenaLauncher.exe"));info.WorkingDirectory=root;info.UseShellExecute=true;Process.Start(info);Close();}catch(Exception x){MessageBox.Show(x.Message+"\nGüncelleme tamamlanmadı. Yeniden launcher'ı açın.","Iron Arena",MessageBoxButtons.OK,MessageBoxIcon.Error);Close();}};}
    /// <summary>
    /// Run executes on a pool thread, so each progress report is marshalled to the UI thread with
    /// BeginInvoke before it touches the label and bar.
    /// </summary>
    private void Work(){Updater.Run(root,id,parent,(m,n)=>BeginInvoke(new Action(()=>{label.Text=m;bar.Value=n;})));}
}
internal static class Updater
{
 /// <summary>
 /// Exit code 1 covers bad arguments, a non-numeric parent id and any failure in headless mode. In
 /// windowed mode the form handles failures itself, so Main returns 0.
 /// </summary>
 [STAThread]static int Main(string[] a){try{if(a.Length!=4||(a[0]!="--apply"&&a[0]!="--apply-headless"))throw new ArgumentException("Güncelleyiciyi launcher üzerinden açın.");string root=Path.GetFullPath(a[1]);int p=int.Parse(a[3]);if(a[0]=="--apply-headless"){Run(root,a[2],p,delegate{});Console.WriteLine("UPDATE_APPLIED");}else{Application.EnableVisualStyles();Application.Run(new UpdateForm(root,a[2],p));}return 0;}catch(Exception x){Console.Error.WriteLine(x);return 1;}}
 internal static void Run(string root,string id,int parent,Action<string,int> report)
 {
  PatchCore.CheckLinks(root);
  // Only a live parent is checked: GetProcessById throws ArgumentException when no process has
  // that id, and that case is swallowed so a launcher that already exited does not block the
  // update; so is a parent that exits before its module is read. A running parent must be the
  // launcher inside root, and it gets 30 seconds to exit before the update is refused.
  if(parent>0){try{using(var oldProcess=Process.GetProcessById(parent)){string parentPath=null;try{parentPath=oldProcess.MainModule.FileName;}catch(Exception)when(oldProcess.HasExited){}if(parentPath!=null&&!string.Equals(parentPath,Path.Combine(root,"IronArenaLauncher.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("Başlatıcı kimliği doğrulanamadı.");if(!oldProcess.WaitForExit(30000))throw new IOException("Launcher kapanmadı.");}}catch(ArgumentException){}}
  // WaitOne(0) does not wait, so a second updater on the same root fails at once. An abandoned
  // mutex still grants ownership, and only an owned mutex is released.
  using(var mutex=new Mutex(false,PatchCore.MutexName(root))){bool held=false;try{try{held=mutex.WaitOne(0);}catch(AbandonedMutexException){held=true;}if(!held)throw new IOException("Başka güncelleme çalışıyor.");PatchCore.Apply(root,id,report,-1);}finally{if(held)mutex.ReleaseMutex();}}
 }
}
internal sealed class PatchFile{public string path,sha256;public long size;}
internal sealed class PatchManifest{public string app;public int release,protocol;public string created,expires,notes;public List<PatchFile> files;}
internal sealed class PatchEnvelope{public string payload,signature;}
internal sealed class JournalEntry{public string path,oldHash,newHash;public bool existed,prepared;}
internal sealed class PatchJournal{public string id,oldManifest;public bool completed;public List<JournalEntry> entries=new List<JournalEntry>();}
