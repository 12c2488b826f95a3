/*
 * Main dispatches on the command line: --service runs the worker, --configure-msi-service
 * reapplies access for the installed copy, the test switches run checks, and otherwise the GUI
 * path elevates, installs, updates or removes the service and opens the manager. RunJournal is a
 * per-run write-ahead log for deletions. Start writes a header, Intent and Confirm bracket each
 * deletion, and Finish deletes the file. Recover turns leftover journals into failed history items
 * and pauses locations whose last deletion has no confirmation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace PrireLix {
 static class Program {
  internal const string Title="PrireLix";
  /// <summary>
  /// Returns 0 on success or when the user declines a prompt, and 1 on any failure.
  /// </summary>
  [STAThread]static int Main(string[] args){
   if(args.Length==1&&args[0]=="--service"){ServiceBase.Run(new RetainService());return 0;}
   if(args.Length==1&&args[0]=="--configure-msi-service"){
    try{
     // Returns 1 without changes unless the process is elevated and runs from the installed path.
     if(!Installer.Admin()||!string.Equals(Assembly.GetExecutingAssembly().Location,Installer.InstalledExe,StringComparison.OrdinalIgnoreCase))return 1;
     Installer.ConfigureServiceAccess();return 0;
    }catch(Exception ex){Console.Error.WriteLine(ex.GetBaseException().Message);return 1;}
   }
   if(args.Length==2&&args[0]=="--licensing-self-test")return OnlineLicenceChecks.Run(args[1]);
   if(args.Length>=1&&args[0]=="--self-test")return Checks.Run(args.Length>1?args[1]:null);
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   try{
    // The GUI path accepts no arguments or exactly one of --install or --uninstall; anything else
    // is reported as an error.
    if(args.Length>1||(args.Length==1&&args[0]!="--install"&&args[0]!="--uninstall"))throw new ArgumentException("Supported switches: --install, --uninstall, --self-test.");
    if(!Installer.Admin()){
     // Relaunches elevated with the same arguments. With a switch, it waits and forwards the
     // child's exit code; without one, it returns 0 at once and the elevated copy shows the UI.
     var p=Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,string.Join(" ",args)){UseShellExecute=true,Verb="runas"});
     using(p){if(args.Length>0){p.WaitForExit();return p.ExitCode;}}
     return 0;
    }
    if(args.Contains("--uninstall")){Installer.Remove();return 0;}
    if(args.Contains("--install")){Installer.Install();return 0;}
    if(Installer.Status()==null){
     if(!Ui.Confirm(null,"Install PrireLix?",Installer.HasLegacy()?"Close the old manager first. This disables the previous service and imports its settings. Reapply folder grants and reinstall any WinSCP adapter. Free pauses multiple locations until you choose one in Settings > Licensing. A single location may resume scheduled deletion.":"The service starts automatically with Windows. Free includes one backup location.","Install service"))return 0;
     Installer.Install();
    }else if(Installer.NeedsUpdate()){
     if(!Ui.Confirm(null,"Update PrireLix?","Version "+Assembly.GetExecutingAssembly().GetName().Version.ToString(3)+" will replace the installed service. The update briefly stops the worker and keeps your entries and credentials.","Update service"))return 0;
     Installer.Update();
    }
    Application.Run(new Manager(new Store(Store.Production)));return 0;
   }catch(System.ComponentModel.Win32Exception ex){if(ex.NativeErrorCode==1223)return 1;Ui.Error(ex.Message);return 1;}
   catch(Exception ex){Ui.Error(ex.GetBaseException().Message);return 1;}
  }
 }
 // Interrupted-run recovery and explicit deletion confirmations.
 internal sealed class RunJournal {
  /// <summary>
  /// Uncertain is true from an Intent until its Confirm; Header gathers the deletion totals rebuilt
  /// by Read.
  /// </summary>
  readonly string path; internal readonly string Id; internal HistoryItem Header; internal bool Uncertain;
  RunJournal(string file){path=file;Id=Path.GetFileNameWithoutExtension(file);}
  /// <summary>
  /// Each record is one LF-terminated ASCII line, flushed to disk before returning, so it is
  /// durable before the caller acts on it.
  /// </summary>
  static void Append(string file,string line,FileMode mode){var b=System.Text.Encoding.ASCII.GetBytes(line+"\n");using(var f=new FileStream(file,mode,FileAccess.Write,FileShare.Read)){f.Write(b,0,b.Length);f.Flush(true);}}
  internal static RunJournal Start(Store db,HistoryItem header){
   // Ids are 19-digit zero-padded UTC ticks plus a GUID, so they sort by start time as strings.
   // Example: ticks 638000000000000000 become "0638000000000000000-…".
   Directory.CreateDirectory(db.JournalDir);var id=DateTime.UtcNow.Ticks.ToString("D19",System.Globalization.CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N");
   var j=new RunJournal(Path.Combine(db.JournalDir,id+".wal"));j.Header=header;
   // Encode the immutable run header before the journal becomes visible.
   Append(j.path+".tmp",Store.EncodeEvent(header),FileMode.CreateNew);File.Move(j.path+".tmp",j.path);return j;
  }
  /// <summary>
  /// Reverts to the process identity for the write. A second intent before Confirm throws. The
  /// record has five space-separated fields; the name is Base64-encoded UTF-8, so spaces and
  /// newlines cannot split it.
  /// </summary>
  internal void Intent(RetentionFile file){
   using(WindowsIdentity.Impersonate(IntPtr.Zero)){
    if(Uncertain)throw new IOException("Previous deletion has no durable outcome.");
    Uncertain=true;
    Append(path,"I "+DateTime.UtcNow.Ticks+" "+file.Size+" "+file.Stamp.Ticks+" "+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(file.Name)),FileMode.Append);
   }
  }
  internal void Confirm(){using(WindowsIdentity.Impersonate(IntPtr.Zero)){Append(path,"D "+DateTime.UtcNow.Ticks,FileMode.Append);Uncertain=false;}}
  internal void Finish(){File.Delete(path);}  // Missing means fully committed.
  static string Stamp(string ticks){return new DateTime(long.Parse(ticks,System.Globalization.CultureInfo.InvariantCulture)).ToString("u");}
  internal static RunJournal Read(string path){
   var journal=new RunJournal(path);string pending=null;long pendingSize=0;
   var details=new System.Text.StringBuilder();bool torn=false;string line;
   using(var sr=new StreamReader(path,System.Text.Encoding.ASCII)){
    using(var h=new MemoryStream(Convert.FromBase64String(sr.ReadLine())))journal.Header=Store.ReadEvent(h);
    while((line=sr.ReadLine())!=null){
     // A final line without its LF may never have been committed.
     if(sr.Peek()<0){using(var fs=File.OpenRead(path)){fs.Seek(-1,SeekOrigin.End);if(fs.ReadByte()!=10){torn=true;break;}}}
     var p=line.Split(' ');
     if(p.Length==5&&p[0]=="I"&&pending==null){
      pendingSize=long.Parse(p[2],System.Globalization.CultureInfo.InvariantCulture);
      // CR and LF are escaped so each details line holds one record.
      var name=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(p[4])).Replace("\r","\\r").Replace("\n","\\n");
      pending=Stamp(p[1])+" | "+pendingSize+" B | modified "+Stamp(p[3])+" | "+name;
     }else if(p.Length==2&&p[0]=="D"&&pending!=null){
      details.AppendLine("Deleted | "+pending+" | confirmed "+Stamp(p[1]));
      // Checked arithmetic throws on overflow instead of wrapping the totals.
      journal.Header.Deleted=checked(journal.Header.Deleted+1);journal.Header.DeletedBytes=checked(journal.Header.DeletedBytes+pendingSize);
      pending=null;
     }else throw new InvalidDataException("Invalid deletion journal. Preserve the file for investigation.");
    }
   }
   journal.Uncertain=pending!=null||torn;
   if(pending!=null)details.AppendLine("UNCONFIRMED | "+pending);
   if(torn)details.AppendLine("Incomplete final journal record.");
   // Every recovered run is recorded as Failed, even when all deletions were confirmed.
   journal.Header.Status="Failed";
   journal.Header.Details+="\r\n"+details;
   journal.Header.Message="Interrupted run. "+journal.Header.Deleted+" confirmed deletions. "+(journal.Uncertain?"Uncertain outcome. Location paused. Check storage and Job history before resuming.":"No unresolved deletion recorded.");
   return journal;
  }
  /// <summary>
  /// Each journal's header is read first to get its entry id, which must be a GUID in N format or
  /// recovery throws. Under that entry's lease, the run is committed as a history event and the
  /// entry updated. The journal is deleted only after both steps.
  /// </summary>
  internal static void Recover(Store db){
   Directory.CreateDirectory(db.JournalDir);
   foreach(var file in Directory.GetFiles(db.JournalDir,"*.wal")){
    HistoryItem header;
    using(var sr=File.OpenText(file))
    using(var h=new MemoryStream(Convert.FromBase64String(sr.ReadLine())))header=Store.ReadEvent(h);
    Guid.ParseExact(header.EntryId,"N");
    using(var l=db.Lease(header.EntryId,1000)){
     var j=Read(file);var item=db.CommitEvent(j.Id,j.Header);
     db.Change(s=>{
      var e=s.Entries.FirstOrDefault(x=>x.Id==item.EntryId);
      // Entry state is left alone when the entry no longer exists, or when it is not running and
      // the outcome is certain.
      if(e==null||(!e.Running&&!j.Uncertain))return;
      e.Running=false;e.Failed=item.Status=="Failed";e.Alert=item.Status!="Success";e.LastRun=item.Time;e.Message=item.Message;
      e.Deleted=item.Deleted;e.DeletedBytes=item.DeletedBytes;e.Scanned=item.Scanned;e.Eligible=item.Eligible;e.PreviewBytes=item.PreviewBytes;
      // An uncertain outcome pauses the location, clears pending work and the retry time, and
      // increments Version.
      if(j.Uncertain){e.Paused=true;e.Pending="";e.RetryAt=0;e.Version=checked(e.Version+1);}
     });j.Finish();
    }
   }
  }
 }
}
