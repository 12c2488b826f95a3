/*
 * Self-test harness that drives the retention engine, schedule windows, state store, worker,
 * journal recovery, licensing, policy export and import, worker replacement and folder permissions
 * against throwaway fixtures under a unique temp directory. Each assertion goes through Expect,
 * which logs a PASS line or throws, so the first failing check ends the run and Run turns that
 * exception into a FAIL line and exit code 1. Run calls PolicyChecks first, then its own store
 * sequence, CheckUpdateAndAccess, two retention stress cases and CheckJournal. Within Run the
 * order matters: later checks rely on the entries, Free binding and licence token that earlier
 * steps left in the shared store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace PrireLix {
  internal static class Checks {
    /// <summary>
    /// The description doubles as the exception message, so Run's FAIL line names the failed check;
    /// the log holds only the passes before it.
    /// </summary>
    static void Expect(bool result, string description, List<string> log){ if(!result) throw new InvalidOperationException(description); log.Add("PASS  " + description); }
    /// <summary>
    /// Sums the Allow rights for one SID across explicit and inherited rules, skipping InheritOnly
    /// rules because they do not apply to the object itself. The seed FullControl^FullControl is
    /// zero, so an identity with no matching rule yields 0, and Deny rules never reduce the mask.
    /// </summary>
    static FileSystemRights Rights(FileSystemSecurity acl,SecurityIdentifier id){ return acl.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Where(rule=>rule.IdentityReference.Equals(id)&&rule.AccessControlType==AccessControlType.Allow&&(rule.PropagationFlags&PropagationFlags.InheritOnly)==0).Aggregate(FileSystemRights.FullControl^FileSystemRights.FullControl,(mask,rule)=>mask|rule.FileSystemRights); }
    /// <summary>
    /// The loop varies bits 12 to 15, so 0x9000001A, 0x9000101A and so on up to 0x9000F01A must all
    /// be accepted, while 0x9000601B, which differs only in the low bits, must be rejected.
    /// </summary>
    static void CheckUpdateAndAccess(string temp,List<string> log){ Expect(Enumerable.Range(0,16).All(i=>LocalFiles.IsCloudTag(0x9000001A|((uint)i<<12))) && !LocalFiles.IsCloudTag(0xA000000C) && !LocalFiles.IsCloudTag(0xA0000003) && !LocalFiles.IsCloudTag(0x9000601B),"Cloud Files tags accepted; symbolic link, mount point and unknown tags rejected",log);
      // starts counts calls to the start callback passed to ReplaceWorker.
      var installed=Path.Combine(temp,"installed.bin"); var next=Path.Combine(temp,"new.bin"); File.WriteAllText(installed,"old"); File.WriteAllText(next,"new"); int starts=0;
      // The first start throws, so ReplaceWorker is expected to restore the old image, start it
      // again and then raise InvalidOperationException; any other exception type escapes and fails
      // the whole run.
      bool restored=false; try { Installer.ReplaceWorker(next,installed,true,()=>{},()=>{ if(++starts==1) throw new IOException("Injected startup failure"); }); } catch(InvalidOperationException){ restored=true; }
      // starts==2 proves exactly one restart after the failed start, and "old" proves the previous
      // image was put back.
      Expect(restored && starts==2 && File.ReadAllText(installed)=="old","Failed service update restores and restarts the previous worker",log);
      Installer.ReplaceWorker(next,installed,true,()=>{},()=>{}); Expect(File.ReadAllText(installed)=="new","Update installs the new worker image",log);
      // The SID is built from a literal string, and Rights compares SIDs directly, so the check
      // needs no account lookup.
      var folder=Directory.CreateDirectory(Path.Combine(temp,"permission-test")).FullName; var child=Directory.CreateDirectory(Path.Combine(folder,"subfolder")).FullName; var direct=Path.Combine(folder,"direct.cfg"); File.WriteAllText(direct,"fixture"); var account=new SecurityIdentifier("S-1-5-21-100-200-300-400");
      FolderAccess.GrantDirectory(folder,account,false); var folderRights=Rights(File.GetAccessControl(direct),account); var childRights=Rights(Directory.GetAccessControl(child),account);
      // Preview must give ReadAttributes on the direct file but neither ReadData nor Delete, and
      // nothing on the subfolder, so the grant may reach files only and not child containers.
      Expect((folderRights&FileSystemRights.ReadAttributes)!=0 && (folderRights&(FileSystemRights.ReadData|FileSystemRights.Delete))==0 && childRights==0,"Preview grant supplies direct-file metadata access and excludes subfolders",log);
      // Applied twice on purpose: the second call must not throw or change the result checked
      // next.
      FolderAccess.GrantDirectory(folder,account,true); FolderAccess.GrantDirectory(folder,account,true);
      Expect((Rights(File.GetAccessControl(direct),account)&FileSystemRights.Delete)!=0 && Rights(Directory.GetAccessControl(child),account)==0,"Live grant allows direct-file deletion and can be reapplied",log);
    }
    /// <summary>
    /// Treats any exception as a rejection, so checks built on it pass whatever the failure type.
    /// </summary>
    static bool Rejects(Action action){ try { action(); return false; } catch(Exception){ return true; } }
    /// <summary>
    /// A fixed UTC clock keeps file ages and month boundaries the same on every run; deleted
    /// records which delete callbacks fired.
    /// </summary>
    static void PolicyChecks(string temp,List<string> log){ var now=new DateTime(2026,3,10,12,0,0,DateTimeKind.Utc); var deleted=new List<string>();
      // Every file is 17 bytes and dated age days before now.
      Func<string,int,RetentionFile> make=(name,age)=>new RetentionFile(name,now.AddDays(-age),17L,()=>deleted.Add(name));
      // Ages are 2, 35, 65, 66 and 77 days; fresh.BAK has an upper-case extension and notes.txt
      // matches no include pattern.
      var files=new[]{make("fresh.BAK",2),make("older.bak",35),make("oldest.bak",65),make("hold1.bak",66),make("notes.txt",77)};
      var entry=new Entry { Include="*.bak;*.zip", Exclude="hold?.bak", Minimum=2 };
      // Each call clears deleted and uses a cutoff 30 days before now, so a file must be over 30
      // days old to be eligible; preview runs set Estimate.
      Func<bool,RunResult> apply=live=>{deleted.Clear(); var r=new RunResult { Estimate=!live }; Retention.Apply(entry,files,live,now.AddDays(-30),r,()=>false); return r;};
      // Worked trace: the includes keep fresh.BAK, older, oldest and hold1; the exclude drops
      // hold1; Minimum 2 protects the two newest, fresh.BAK and older; only oldest (65 days)
      // remains, giving 1 file and 17 bytes. This passes only if fresh.BAK matches *.bak despite
      // its case.
      var preview=apply(false); Expect(preview.Eligible==1 && preview.PreviewBytes==17 && deleted.Count==0 && preview.Details.ToString().Contains("oldest.bak"),"Manual preview estimates logical bytes after filters and minimum protection",log);
      Expect(apply(true).DeletedBytes==17 && deleted.SequenceEqual(new[]{"oldest.bak"}),"Exclusions win and the newest matching files survive",log);
      // With Minimum 0 both older and oldest are eligible; two exceeds MaxDelete 1, so the batch
      // is refused outright, not trimmed to one, and the preview estimate is 0.
      entry.Minimum=0; entry.MaxDelete=1; Expect(apply(true).Alert && deleted.Count==0 && apply(false).PreviewBytes==0,"Deletion cap blocks the entire batch and estimates zero",log);
      // The newest matching file is 2 days old, past StaleDays 1, so the run alerts and deletes
      // nothing.
      entry.MaxDelete=0; entry.StaleDays=1; Expect(apply(true).Alert && deleted.Count==0,"Stale matching backups prevent deletion",log);
      entry.StaleDays=0; entry.AlertEmpty=true; entry.Include="*.none"; Expect(apply(true).Alert && deleted.Count==0,"No matching backups raises an optional empty alert",log);
      // oldest.bak is the only match and is deleted, leaving no matching file, which must still
      // raise the empty alert.
      entry.Include="oldest.bak"; Expect(apply(true).Alert && deleted.Count==1,"Empty alert also fires when the run removes the final matching file",log);
      entry.Include="*.bak"; entry.Gfs=true; entry.Daily=entry.Weekly=entry.Yearly=0; entry.Monthly=2;
      // Dates: fresh.BAK is March 8, older.bak February 3, oldest.bak January 4. Keeping two
      // populated months protects fresh and older, so only oldest is deleted.
      Expect(apply(true).Deleted==1 && deleted.Single()=="oldest.bak","Monthly GFS keeps the newest file in each retained populated month",log); entry.Monthly=0;
      entry.Yearly=1; entry.Weekly=2; entry.Daily=1;
      // Yearly, weekly and daily tiers overlap on fresh.BAK; their union still leaves only
      // oldest.bak unprotected, so exactly one file goes.
      Expect(apply(true).Deleted==1 && deleted.Single()=="oldest.bak","Overlapping GFS tiers protect their union",log); entry.Gfs=false;
      // The hook throws once anything has been deleted, standing in for a protection change after
      // the first delete.
      var interrupted=new RunResult { BeforeDelete=()=>{ if(deleted.Count>0) throw new InvalidOperationException("paused"); } };
      // Two files are eligible; the first delete succeeds, the hook throws before the second, the
      // exception escapes Apply, and the result must keep Deleted at 1.
      deleted.Clear(); Expect(Rejects(()=>Retention.Apply(entry,files,true,now.AddDays(-30),interrupted,()=>false)) && interrupted.Deleted==1 && deleted.Count==1,"A mid-run protection change stops further deletes and preserves partial counts",log);
      // The window opens at 23:00 and closes at 03:00 the next day.
      var window=new Entry { Frequency="Weekly", Weekdays=2, Time="23:00", WindowEnd="03:00" };
      // March 9, 2026 is a Monday. At 01:00 Tuesday the run is due under Monday's date; at 03:00
      // the window has closed; from March 10 noon the next run is March 16 at 23:00.
      var monday=new DateTime(2026,3,9,23,0,0,DateTimeKind.Utc); Expect(window.Due(monday.AddHours(2))==monday.ToString("yyyy-MM-dd") && window.Due(monday.AddHours(4))=="" && window.NextRun(now)==monday.AddDays(7),"Monday schedule honours an overnight window and next occurrence",log);
      window.Frequency="Monthly"; window.MonthDay=31; window.WindowEnd=""; window.CatchUp=false; var month=new DateTime(2026,2,28,23,0,0,DateTimeKind.Utc);
      // 2026 is not a leap year, so day 31 clamps to February 28. With CatchUp off, 30 seconds
      // late is still due, one minute late is not, and the next run lands on March 31.
      Expect(window.Due(month.AddSeconds(30))=="2026-02-28" && window.Due(month.AddMinutes(1))=="" && window.NextRun(month.AddMinutes(1))==new DateTime(2026,3,31,23,0,0,DateTimeKind.Utc),"Month-end clamps and missed-run opt-out skips late starts",log);
      window.Frequency="Manual"; Expect(window.NextRun(now)==null && window.Due(now)=="","Manual-only locations have no automatic run",log);
      // Covers a bare share root that Validate must reject, and FolderProtection.Check refusing a
      // path inside a protected root in both drive-path and URL form.
      Expect(Rejects(()=>new Entry{Name="root",Protocol="SMB",Folder=@"\\server\share"}.Validate()) && Rejects(()=>FolderProtection.Check(@"D:\safe\child",@"D:\safe")) && Rejects(()=>FolderProtection.Check("https://example.com/bucket/safe/child","https://example.com/bucket/safe")),"Share roots and custom filesystem or object storage subtrees are protected",log);
      // A sibling sharing the string prefix must pass; an exception here would fail the run, so
      // matching has to follow path segments.
      FolderProtection.Check(@"D:\safest",@"D:\safe");
      // Runs once with the legacy share entry still stored (edit) and once without it (re-add),
      // each in a fresh store.
      foreach(var removed in new[]{false,true}){ var legacy=new Store(Directory.CreateDirectory(Path.Combine(temp,"legacy-"+removed)).FullName); var share=new Entry { Name="legacy", Protocol="SMB", Folder=@"\\server\share", Pending="run" };
        // The legacy binding points at the share root; narrowing to a subfolder is refused while
        // the entry is live and accepted in preview mode.
        legacy.Change(s=>{s.FreeFolder=share.Folder;s.FreeProtocol=share.Protocol;if(!removed)s.Entries.Add(share);}); share.Folder=@"\\server\share\backups"; share.Live=true; Expect(Rejects(()=>legacy.Save(share)),"Legacy share migration requires preview mode",log); share.Live=false; legacy.Save(share);
        // After narrowing, the binding follows the new folder and the stored pending run is
        // cleared; a further move to a sibling folder is refused.
        var migrated=legacy.Read(); Expect(migrated.FreeFolder==share.Folder && migrated.Entries.Single().Pending=="","Free share narrowing clears pending runs on "+(removed?"re-add":"edit"),log); share.Folder=@"\\server\share\other"; Expect(Rejects(()=>legacy.Save(share)),"Narrowed Free binding cannot move again",log); }
      var db=new Store(Directory.CreateDirectory(Path.Combine(temp,"policy-state")).FullName);
      // The folder is not created yet, so the first scheduled run fails; Retries 1 with
      // RetryMinutes 5 sets the retry delay checked below.
      var protectedEntry=new Entry { Name="Policy test", Folder=Path.Combine(temp,"policy-files"), Live=true, AlertEmpty=true, Retries=1, RetryMinutes=5 };
      // Clearing ScheduledSlot is what lets the first Tick run this entry, whereas Run shows a
      // freshly saved entry waiting for its slot; reports collects each mail body.
      db.Save(protectedEntry); db.Change(s=>{s.Entries.Single().ScheduledSlot=""; s.MailReports.Enabled=true; s.MailReports.FailuresOnly=true;}); var reports=new List<string>(); var worker=new Worker(db,(settings,subject,body)=>reports.Add(body));
      // At +4 minutes the 5-minute retry delay has not passed, so Tick must do nothing.
      worker.Tick(now,()=>false); var failed=db.Read().Entries.Single(); Expect(failed.Failed && failed.RetryAt>0 && !worker.Tick(now.AddMinutes(4),()=>false),"Scheduled failure waits for the configured retry delay",log);
      Directory.CreateDirectory(protectedEntry.Folder); worker.Tick(now.AddMinutes(6),()=>false); var recovered=db.Read().Entries.Single();
      // Two reports: the failure, then the empty-folder alert, which is sent even with
      // FailuresOnly set.
      Expect(!recovered.Failed && recovered.Alert && recovered.RetryAt==0 && reports.Count==2 && reports.Last().Contains("No matching files"),"Successful retry clears the failure and sends empty alerts even in failures-only mode",log);
      // After the rejected live queue and the idle tick, an explicit preview is queued and run
      // while still paused.
      db.SetPaused(true); Expect(Rejects(()=>db.Queue(recovered,false)) && !worker.Tick(now.AddDays(1),()=>false),"Global pause blocks manual and scheduled live jobs",log); db.Queue(recovered,true); worker.Tick(now,()=>false);
      // PreviewBytes is 0 because the folder is empty.
      Expect(db.Read().Entries.Single().PreviewBytes==0,"Explicit preview remains available during pause",log); db.SetPaused(false); db.SetPaused(recovered,true); recovered=db.Read().Entries.Single(); Expect(recovered.Paused && Rejects(()=>db.Queue(recovered,false)),"Per-location pause blocks manual runs",log); db.SetPaused(recovered,false); recovered=db.Read().Entries.Single();
      // The entry's own folder becomes a protected folder, so even a preview can no longer be
      // queued.
      db.SetProtectedFolders(protectedEntry.Folder); Expect(Rejects(()=>db.Queue(recovered,true)),"Custom protection applies to existing destinations",log);
      // A new Store over the same root reads history back from disk, so these records had to be
      // persisted.
      var history=new Store(db.Root).History(); Expect(history.Any(h=>h.Kind=="Run" && h.Status=="Failed") && history.Any(h=>h.Status=="Warning" && h.PreviewBytes==-1) && history.Any(h=>h.Kind=="Audit" && h.Action=="Paused" && h.Actor.Length>0),"Run history and attributed configuration audit survive reopening",log);
    }
    static void CheckJournal(string temp,List<string> log){ var dir=Directory.CreateDirectory(Path.Combine(temp,"journal-test")).FullName; var store=new Store(dir);
      // Saves one location whose folder exists, for the journal runs below.
      var entry=new Entry { Name="Recovery", Folder=Directory.CreateDirectory(Path.Combine(temp,"journal-files")).FullName }; store.Save(entry);
      // A fresh HistoryItem is built for each journal start.
      Func<HistoryItem> item=()=>new HistoryItem { Kind="Run", Name=entry.Name, EntryId=entry.Id, Time=DateTime.UtcNow.Ticks, Action="Test deletion" };
      var confirmed=new RetentionFile("confirmed.bak",DateTime.UtcNow.AddDays(-60),17,()=>{}); var uncertain=new RetentionFile("uncertain.bak",DateTime.UtcNow.AddDays(-60),23,()=>{});
      // confirmed gets an intent and a confirmation; uncertain gets only an intent, as after a
      // crash between recording a delete and confirming it.
      store.Change(s=>s.Entries.Single().Running=true); var journal=RunJournal.Start(store,item()); journal.Intent(confirmed); journal.Confirm(); journal.Intent(uncertain);
      // Simulate a torn, unsynchronized append after confirmed metadata. Recovery must ignore the unterminated line.
      File.AppendAllText(Directory.GetFiles(store.JournalDir,"*.wal").Single(),"D 123");
      // A new Store and Worker over the same directory stand in for a restart.
      new Worker(new Store(dir),null).Recover(); var recovered=store.Read().Entries.Single(); var history=store.History().Single(h=>h.Kind=="Run");
      // Only the confirmed file counts (1 file, 17 bytes); the uncertain one is listed as
      // UNCONFIRMED, and the location is paused and failed with Running cleared.
      Expect(recovered.Paused && recovered.Failed && !recovered.Running && recovered.Deleted==1 && recovered.DeletedBytes==17 && history.Details.Contains("confirmed.bak") && history.Details.Contains("UNCONFIRMED") && history.Details.Contains("uncertain.bak"),"Restart recovers confirmed counts, rejects torn confirmation and pauses uncertain location",log);
      new Worker(store,null).Recover(); Expect(store.History().Count(h=>h.Kind=="Run")==1,"Repeated recovery does not duplicate history",log);
      // Simulate a crash after History has been committed but before WAL removal. Recovery must complete
      // without appending a second history entry.
      store.Change(s=>s.Entries.Single().Running=true); journal=RunJournal.Start(store,item()); journal.Intent(confirmed); journal.Confirm();
      var committed=item(); committed.Status="Success"; committed.Deleted=1; committed.DeletedBytes=17; committed.Message="Committed before crash";
      // The history event is committed under the journal's id while its WAL file is left in place.
      store.CommitEvent(journal.Id,committed);
      // Two run records in all (the first recovery plus this one), and the entry message comes
      // from the committed event, not a rebuilt one.
      new Worker(store,null).Recover(); Expect(store.History().Count(h=>h.Kind=="Run")==2 && store.Read().Entries.Single().Message==committed.Message,"Crash after history commit reuses the original completed event",log);
      // The WAL is held open with FileShare.None so journal writes fail. The 60-day-old file is
      // eligible under a default Entry, and Apply must throw IOException before the delete
      // callback sets deleted.
      journal=RunJournal.Start(store,item()); var deleted=false; bool blocked=false; using(File.Open(Directory.GetFiles(store.JournalDir,"*.wal").Single(),FileMode.Open,FileAccess.Read,FileShare.None)) try { Retention.Apply(new Entry(),new[]{new RetentionFile("blocked",confirmed.Stamp,1,()=>deleted=true)},true,DateTime.UtcNow.AddDays(-30),new RunResult { Journal=journal },()=>false); } catch(IOException){ blocked=true; } Expect(blocked && !deleted,"Unavailable journal prevents the delete callback",log);
      // Ends this journal so the next Start leaves a single WAL file for the checks that follow.
      journal.Finish();
      // Simulate a restart with an unfinished journal while the history storage cannot be written.
      journal=RunJournal.Start(store,item()); journal.Intent(confirmed); store.Change(s=>s.Entries.Single().Running=true);
      // Replacing the History directory with a plain file makes history writes fail with
      // IOException.
      var historyDir=Path.Combine(dir,"History"); Directory.Move(historyDir,historyDir+"-saved"); File.WriteAllText(historyDir,"fixture");
      bool ioProtected=false; try { new Worker(store,null).Recover(); } catch(IOException){ ioProtected=true; }
      // The WAL and the Running flag must survive the failed recovery so a later Recover can
      // finish.
      Expect(ioProtected && Directory.GetFiles(store.JournalDir,"*.wal").Length==1 && store.Read().Entries.Single().Running,"History write failure preserves journal and unfinished state",log);
      // Restores the directory, then recovers again.
      File.Delete(historyDir); Directory.Move(historyDir+"-saved",historyDir); new Worker(store,null).Recover();
      Expect(!store.Read().Entries.Single().Running && store.Read().Entries.Single().Paused && !Directory.GetFiles(store.JournalDir,"*.wal").Any(),"Recovery succeeds after storage is writable again",log);
    }
    /// <summary>
    /// Writes the log to report if given, otherwise to the console; returns 0 on success and 1 on
    /// the first failure.
    /// </summary>
    internal static int Run(string report){
      // The GUID suffix isolates concurrent runs; the prefix is what the finally block checks
      // before deleting.
      var log=new List<string>(); var temp=Path.Combine(Path.GetTempPath(),"dradetec-selftest-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
      try{
        PolicyChecks(temp,log);
        var folder=Directory.CreateDirectory(Path.Combine(temp,"backups")).FullName; var dataDir=Directory.CreateDirectory(Path.Combine(temp,"state")).FullName; var db=new Store(dataDir); var worker=new Worker(db,null);
        // The expired file is 31 days old, just past the 30-day retention.
        var now=DateTime.UtcNow; var old=Path.Combine(folder,"expired.cfg"); File.WriteAllText(old,"expired"); File.SetLastWriteTimeUtc(old,now.AddDays(-31));
        var fresh=Path.Combine(folder,"fresh.cfg"); File.WriteAllText(fresh,"fresh"); File.SetLastWriteTimeUtc(fresh,now.AddDays(-1));
        // boundary sits exactly at 30 days and is expected to survive.
        var boundary=Path.Combine(folder,"boundary.cfg"); File.WriteAllText(boundary,"boundary"); File.SetLastWriteTimeUtc(boundary,now.AddDays(-30));
        // nested is 60 days old but lives in a subfolder, which the run must not touch.
        var nested=Directory.CreateDirectory(Path.Combine(folder,"nested")).FullName; var nestedFile=Path.Combine(nested,"nested.cfg"); File.WriteAllText(nestedFile,"nested"); File.SetLastWriteTimeUtc(nestedFile,now.AddDays(-60));
        // Re-reading yields the stored copy, which later Save calls need for the stale-edit check.
        var entry=new Entry(); entry.Name="Core configurations"; entry.Folder=folder; entry.Days=30; db.Save(entry); entry=db.Read().Entries.Single();
        Expect(entry.Override==null && entry.Days==30 && !entry.Live,"New entry persists with inheritance, 30 days and preview mode",log);
        Expect(!worker.Tick(now,()=>false),"New entry waits for its next daily slot",log);
        // Queue with true requests a preview; an "Error:" message is thrown so the real error text
        // reaches the log.
        db.Queue(entry,true); worker.Tick(now,()=>false); entry=db.Read().Entries.Single(); if(entry.Message.StartsWith("Error:")) throw new IOException(entry.Message);
        Expect(entry.LastRun!=0 && entry.Eligible==1 && entry.Deleted==0 && File.Exists(old),"Manual preview inventories one expired file and preserves it",log);
        // fresh is the newest top-level file, so its timestamp is the expected Latest.
        Expect(entry.Latest==File.GetLastWriteTimeUtc(fresh).Ticks,"Last backup reports the latest file modification time",log);
        // Queue with false requests a live run now that the entry is live.
        entry.Live=true; db.Save(entry); entry=db.Read().Entries.Single(); db.Queue(entry,false); worker.Tick(now,()=>false); entry=db.Read().Entries.Single(); if(entry.Message.StartsWith("Error:")) throw new IOException(entry.Message);
        Expect(entry.Message.StartsWith("Deletion run. 1 deleted") && entry.PreviewBytes<0,"Live run replaces the previous preview result and clears its estimate",log);
        Expect(entry.Deleted==1 && !File.Exists(old) && File.Exists(fresh) && File.Exists(boundary) && File.Exists(nestedFile),"Exact file deletion preserves recent, boundary and nested files",log);
        Expect(db.History().Any(h=>h.Kind=="Run" && h.Deleted==1 && h.Details.Contains("Deleted |") && h.Details.Contains("expired.cfg")),"Completed deletion has a persisted file-level history record",log);
        // The same tick time finds the day's slot already used.
        Expect(!worker.Tick(now,()=>false),"Repeated scheduler tick does not repeat the daily run",log);
        File.WriteAllText(old,"expired again"); File.SetLastWriteTimeUtc(old,now.AddDays(-60));
        // Moving ScheduledSlot two days back makes the entry overdue, so the next tick runs at
        // once.
        db.Change(s=>s.Entries[0].ScheduledSlot=Entry.Slot(now.AddDays(-2)));
        Expect(worker.Tick(now,()=>false) && !File.Exists(old),"Service catches up after an overdue daily slot",log);
        // Both copies come from the same stored state; saving stale first makes concurrent out of
        // date.
        var stale=db.Read().Entries.Single(); var concurrent=db.Read().Entries.Single(); stale.Days=90; db.Save(stale);
        bool concurrentSaveWasRejected=false;
        try { db.Save(concurrent); } catch(Exception){ concurrentSaveWasRejected=true; }
        Expect(concurrentSaveWasRejected && db.Read().Entries.Single().Days==90,"Stale edits cannot replace a newer retention policy",log);
        // Version 0 is passed for the first global credential; a reopened store must still recover
        // the password while workspace.xml holds no plaintext copy.
        var global=Login.From("demo-global","sample-fixture-only",null); db.Global(global,0); var persisted=new Store(dataDir).Read();
        Expect(persisted.Global.Password()=="sample-fixture-only" && !File.ReadAllText(Path.Combine(dataDir,"workspace.xml")).Contains("sample-fixture-only"),"Global credential survives reopening without a plaintext password in the settings file",log);
        entry=persisted.Entries.Single(); entry.Override=Login.From("demo-override","sample-override",null); db.Save(entry); Expect(db.Read().Entries.Single().Override.Account=="demo-override","Per-entry account override persists",log);
        entry=db.Read().Entries.Single(); entry.Override=null; db.Save(entry); Expect(db.Read().Entries.Single().Override==null,"Entry can return to inherited credentials",log);
        // Clears the global credential using the current version.
        db.Global(new Login(),db.Read().GlobalVersion);
        // A separate store whose folder was never created.
        var missingDb=new Store(Directory.CreateDirectory(Path.Combine(temp,"missing-state")).FullName); missingDb.Save(new Entry{Name="Missing",Folder=Path.Combine(temp,"missing")});
        missingDb.Queue(missingDb.Read().Entries.Single(),true); new Worker(missingDb,null).Tick(now,()=>false);
        Expect(missingDb.Read().Entries.Single().Message.StartsWith("Error:"),"A missing folder produces a per-entry error",log);
        bool rejected=false; try { new Entry{Name="Bad",Folder=folder,Days=0}.Validate(); } catch(Exception){ rejected=true; }
        Expect(rejected,"Zero-day retention rejected",log);
        using(var manager=new Manager(db))
        using(var dialog=new EntryDialog(db,null,global,0,false))
        using(var globalDialog=new CredentialDialog(db,db.Read()))
          Expect(manager.Text=="PrireLix" && dialog.Text=="Add backup" && globalDialog.Text=="Global credential","Native manager and editors construct successfully",log);
        entry=db.Read().Entries.Single();

        // Back to preview, and LastRun is reset to 0 so the poll below can see when the background
        // loop finishes.
        entry.Live=false; db.Save(entry); db.Change(s=>s.Entries.Single().LastRun=0);
        using(var independentStop=new ManualResetEvent(false)) {
          var independent=new Worker(new Store(dataDir),null);
          // A separate Store instance on the same directory stands in for the service process;
          // background threading keeps it from holding the process open.
          Thread service=new Thread(()=>independent.RunLoop(independentStop,40)) { IsBackground=true };
          service.Start();
          try {
            // The request is queued through the store while a Manager is open, then the Manager
            // closes before the loop has to pick it up.
            using(var manager=new Manager(db)) { db.Queue(db.Read().Entries.Single(),true); manager.Close(); }
            var deadline=DateTime.UtcNow.AddSeconds(8);
            while(DateTime.UtcNow<deadline && db.Read().Entries.Single().LastRun==0) Thread.Sleep(35);
            var completed=new Store(dataDir).Read().Entries.Single();
            if(completed.LastRun==0) throw new Exception("Background service loop did not process the request.");
            Expect(completed.Pending=="" && !completed.Running && completed.Message.StartsWith("Preview."),"Background service loop completes a queued preview after the manager closes",log);
          } finally { independentStop.Set(); if(!service.Join(5000)) throw new Exception("The service loop failed to stop promptly."); }
        }

        using(var licensingDialog=new LicensingDialog(db)) Expect(licensingDialog.Text.Contains("Licensing"),"Licensing dialog opens",log);
        var second=new Entry { Name="Second", Folder=nested, Live=true, Pending="run" };
        // Only InvalidOperationException counts as the Free block.
        bool blocked=false; try { db.Save(second); } catch(InvalidOperationException){ blocked=true; }
        Expect(blocked,"Free blocks a second save",log);
        // Change bypasses the Save checks, putting a live, pending entry at another destination
        // into state; the worker must still skip it.
        db.Change(s=>s.Entries.Add(second)); Expect(!worker.Tick(now,()=>false),"Worker skips queued jobs at a different destination",log);
        var migratedDir=Directory.CreateDirectory(Path.Combine(temp,"migration")).FullName; Installer.ImportWorkspace(dataDir,migratedDir);
        var migrated=new Store(migratedDir).Read();
        // Both entries come across, including the one added directly, with pending jobs cleared.
        Expect(migrated.Entries.Count==2 && migrated.Entries.All(x=>x.Pending==""),"Migration preserves locations and clears pending jobs",log);
        bool cannotSwitch=false; try { db.ChooseFree(second); } catch(InvalidOperationException){ cannotSwitch=true; }
        Expect(cannotSwitch,"Free selection cannot switch destinations",log);
        var currentEntry=db.Read().Entries.First(); currentEntry.Folder=nested; bool cannotMove=false;
        try { db.Save(currentEntry); } catch(InvalidOperationException){ cannotMove=true; } Expect(cannotMove,"Free cannot edit an entry to a different destination",log);
        var freeState=db.Read(); Expect(!Licence.Current(freeState).Allows(freeState,Store.Find(freeState,second.Id)),"Unselected location remains paused",log);
        bool cannotQueue=false; try { db.Queue(second,true); } catch(InvalidOperationException){ cannotQueue=true; }
        Expect(cannotQueue,"Paused location rejects manual preview",log);
        var licenceFile=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Development.lic");
        // Licence checks run only when a Development.lic file sits beside the executable.
        if(File.Exists(licenceFile)) {
          string token=File.ReadAllText(licenceFile).Trim();
          Expect(Licence.Check(token,DateTime.UtcNow).Pro,"Signed machine licence accepted",log);
          Expect(!Licence.Check(token,DateTime.UtcNow.AddDays(15)).Pro,"Offline expiry enforced",log);
          // Altering the first character must break the signature.
          Expect(!Licence.Check("A"+token.Substring(1),DateTime.UtcNow).Pro,"Tampered licence rejected",log);
          // Deleted and saved again with the token set, so it goes through Save's licence check
          // with Pending cleared.
          db.Delete(second); db.Change(s=>s.Token=token); second.Pending=""; db.Save(second); Expect(db.Read().Entries.Count==2,"Professional permits additional locations",log);
        }
        // Deletes whichever second entry exists, then the last one; fresh still exists, so
        // removing an entry leaves its files alone.
        db.Delete(second); db.Delete(db.Read().Entries.Single()); Expect(db.Read().Entries.Count==0 && File.Exists(fresh),"Removing an entry preserves backup files",log);
        // Without the token, a reopened store still refuses an entry at another folder, so the
        // Free binding outlives deleting every entry.
        db.Change(s=>s.Token=""); bool redirected=false; try { new Store(dataDir).Save(new Entry { Name="Redirected", Folder=nested }); } catch(InvalidOperationException){ redirected=true; }
        Expect(redirected,"Removing entries and dropping Professional cannot reset the Free binding",log);
        // Saving at the originally bound folder is allowed again.
        db.Save(new Entry { Name="Restored", Folder=folder }); var freeRestored=db.Read(); Expect(Licence.Current(freeRestored).Allows(freeRestored,freeRestored.Entries.Single()),"Restored destination can run in Free",log);
        CheckUpdateAndAccess(temp,log);
        using(var policy=new MemoryStream()) {
          // Marker strings in the key and the override account must not appear in the exported
          // bytes.
          var exported=db.Read(); exported.OnlineKey="secret-marker"; exported.Entries.Single().Live=true; exported.Entries.Single().Override=new Login { Account="secret-marker" };
          LaunchSupport.Export(exported,policy); Expect(!Encoding.UTF8.GetString(policy.ToArray()).Contains("secret-marker"),"Portable policies omit credentials and keys",log);
          // Rewinds the stream before importing into a fresh store.
          var restoredStore=new Store(Directory.CreateDirectory(Path.Combine(temp,"import")).FullName); policy.Position=0; LaunchSupport.Import(restoredStore,policy);
          var restored=restoredStore.Read().Entries.Single(); Expect(restored.Paused && !restored.Live && restored.Override==null,"Restored policy starts paused without deletion",log);
          bool imported=false; try { restoredStore.Queue(restored,true); } catch(InvalidOperationException){ imported=true; }
          Expect(imported,"Imported destination cannot receive inherited credentials through a queued preview before review",log);
          // The probe with an empty login must report a positive result and leave fresh in place.
          Expect(LaunchSupport.Probe(restored,new Login())>0 && File.Exists(fresh),"Connection probe reads temporary storage without deletion",log);
        }
        var performance=new RunResult { Estimate=true }; var timer=Stopwatch.StartNew();
        // 100000 files, all 60 days old at 1024 bytes; Minimum 5 protects five, and any delete
        // callback throws, so a preview that deleted anything would fail.
        Retention.Apply(new Entry { Minimum=5 },Enumerable.Range(0,100000).Select(i=>new RetentionFile("backup-"+i,now.AddDays(-60),1024,()=>{throw new Exception("Unexpected delete");})),false,now.AddDays(-30),performance,()=>false);
        // 99995 eligible gives 99995 × 1024 = 102,394,880 bytes; the details text must stay under
        // 270000 characters, and the elapsed time is only reported.
        Expect(performance.Eligible==99995 && performance.PreviewBytes==99995L*1024 && performance.Details.Length<270000,"100000 synthetic files, bounded preview details and exact totals in "+timer.ElapsedMilliseconds+" ms",log);
        // The newest file is dated 2 days ahead; the check expects an alert and no deletion, so a
        // future timestamp must not count as a fresh backup.
        var future=new RunResult(); Retention.Apply(new Entry { Days=30, StaleDays=5 },new[]{new RetentionFile("future",now.AddDays(2),1,null),new RetentionFile("expired",now.AddDays(-60),1,null)},true,now.AddDays(-30),future,()=>false);
        Expect(future.Alert && future.Deleted==0,"Future timestamps cannot defeat stale protection",log);
        CheckJournal(temp,log);
        // The temp directory is deleted only if it sits directly under the system temp path and
        // has the self-test prefix; IO and access errors on delete are ignored, and the log is
        // written whether the run passed or failed.
        log.Add("All checks passed."); return 0;
      } catch(Exception ex) { log.Add("FAIL  "+ex); return 1; }
      finally { var parent=Path.GetDirectoryName(temp).TrimEnd('\\'); if(parent.Equals(Path.GetTempPath().TrimEnd('\\'),StringComparison.OrdinalIgnoreCase) && Path.GetFileName(temp).StartsWith("dradetec-selftest-")) { try{ Directory.Delete(temp,true); } catch(IOException){} catch(UnauthorizedAccessException){} } if(report!=null) File.WriteAllLines(report,log.ToArray()); else Console.WriteLine(string.Join(Environment.NewLine,log)); }
    }
  }
}
