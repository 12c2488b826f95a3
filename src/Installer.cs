/*
 * Installs, updates, migrates and removes the Windows service that runs this executable with
 * --service, driving sc.exe, the service controller and folder ACLs. Install creates the folders
 * and, when no service exists yet, imports legacy settings once, copies the executable and creates
 * the service. It then reapplies service access, auto-start and the description, and starts the
 * service. Update holds an "upgrade" store lease and swaps the executable through ReplaceWorker,
 * which keeps a backup for rollback. Status returns null for an unregistered service, and Install,
 * Remove and the GUI use that null to mean "not installed".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

namespace PrireLix {
static class Installer {
 internal const string Name="PrireLix";
 const string Legacy="PelbedorRetain";
 internal static readonly string LegacyDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Pelbedor Retain");
 internal static string InstalledExe{get{return Path.Combine(Store.InstallDir,Name+".exe");}}
 /// <summary>
 /// Only the does-not-exist error becomes null; every other controller failure is rethrown.
 /// </summary>
 internal static ServiceControllerStatus? Status(){
  using(var s=new ServiceController(Name)){
   try{return s.Status;}
   catch(InvalidOperationException ex){
    var n=ex.InnerException as System.ComponentModel.Win32Exception;
    if(n!=null&&n.NativeErrorCode==1060)return null; // ERROR_SERVICE_DOES_NOT_EXIST
    throw;
   }
  }
 }
 /// <summary>
 /// Standard output is read to the end before WaitForExit so a full pipe cannot block the child. A
 /// nonzero exit code throws, with the captured output in the message.
 /// </summary>
 static void Sc(string args){
  var p=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"),args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true};
  using(var proc=Process.Start(p)){var o=proc.StandardOutput.ReadToEnd();proc.WaitForExit();if(proc.ExitCode!=0)throw new Exception("Service configuration failed ("+proc.ExitCode+"). "+o.Trim());}
 }
 /// <summary>
 /// Start is issued only from Stopped, so a pending state is just awaited; if Running is not
 /// reached within 30 seconds, WaitForStatus throws.
 /// </summary>
 internal static void Start(){using(var s=new ServiceController(Name)){if(s.Status==ServiceControllerStatus.Stopped)s.Start();s.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}}
 static SecurityIdentifier Sid(WellKnownSidType type){return new SecurityIdentifier(type,null);}
 /// <summary>
 /// Both folders are created first, then rejected if they are reparse points, so files and ACLs
 /// land in real directories rather than through a junction or link.
 /// </summary>
 static void EnsurePaths(){
  Directory.CreateDirectory(Store.InstallDir);
  if((File.GetAttributes(Store.InstallDir)&FileAttributes.ReparsePoint)!=0)throw new IOException("The installation directory must be a regular folder.");
  Directory.CreateDirectory(Store.Production);
  if((File.GetAttributes(Store.Production)&FileAttributes.ReparsePoint)!=0)throw new IOException("The data directory must be a regular folder.");
 }
 /// <summary>
 /// The protected ACL drops all inherited rules: Administrators and SYSTEM get full control and the
 /// service SID gets Modify, inherited by subfolders and files.
 /// </summary>
 static void SetDataPermissions(){
  var s=new DirectorySecurity();s.SetAccessRuleProtection(true,false);
  var f=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit;
  foreach(var sid in new[]{Sid(WellKnownSidType.BuiltinAdministratorsSid),Sid(WellKnownSidType.LocalSystemSid)})
   s.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,f,PropagationFlags.None,AccessControlType.Allow));
  s.AddAccessRule(new FileSystemAccessRule(new NTAccount("NT SERVICE\\PrireLix"),FileSystemRights.Modify,f,PropagationFlags.None,AccessControlType.Allow));
  Directory.SetAccessControl(Store.Production,s);
 }
 internal static void ConfigureServiceAccess(){
  // The per-service SID is enabled before the data folder grants Modify to NT SERVICE\PrireLix.
  EnsurePaths();Sc("sidtype PrireLix unrestricted");SetDataPermissions();
  // Sets three restart actions with delays of 60000, 60000 and 300000 ms; the failure count resets
  // after 86400 seconds.
  Sc("failure PrireLix reset= 86400 actions= restart/60000/restart/60000/restart/300000");
 }
 /// <summary>
 /// True only when this process runs from a path other than the installed one, and the installed
 /// copy is missing or has a lower assembly version. Example: a 2.1 copy in Downloads with 2.0
 /// installed gives true; the installed copy itself always gives false.
 /// </summary>
 internal static bool NeedsUpdate(){
  var current=Assembly.GetExecutingAssembly().Location;
  return !string.Equals(current,InstalledExe,StringComparison.OrdinalIgnoreCase)&&(!File.Exists(InstalledExe)||AssemblyName.GetAssemblyName(InstalledExe).Version<Assembly.GetExecutingAssembly().GetName().Version);
 }
 internal static void Update(){
  using(var safety=new Store(Store.Production).Lease("upgrade",1000)){
   // Rechecked under the lease, so a second concurrent updater finds nothing left to do.
   if(!NeedsUpdate())return;
   var path=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\PrireLix","ImagePath",null) as string;
   // ImagePath must match exactly the quoted path plus --service that Install writes; any other
   // registered command line blocks the swap.
   if(!string.Equals((path??"").Trim(),"\""+InstalledExe+"\" --service",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The installed service uses a custom executable path. Update it using its original deployment method.");
   // Any status other than Stopped, including pending states, counts as running, so rollback
   // restarts the service.
   var wasRunning=Status()!=ServiceControllerStatus.Stopped;
   ReplaceWorker(Assembly.GetExecutingAssembly().Location,InstalledExe,wasRunning,Stop,Start);
  }
 }
 /// <summary>
 /// The new copy is staged under a random name in the install folder, so File.Replace works within
 /// one volume. The sequence is: stop, swap with a backup, start. On failure after the swap, the
 /// backup is restored and the service restarted if it was running; the staged file is always
 /// removed.
 /// </summary>
 internal static void ReplaceWorker(string source,string installed,bool running,System.Action stop,System.Action start){
  var next=Path.Combine(Path.GetDirectoryName(installed),Guid.NewGuid().ToString("N")+".new");
  var backup=next+".previous";
  bool replaced=false;
  try{
   File.Copy(source,next);
   stop.Invoke();
   if(File.Exists(installed))File.Replace(next,installed,backup);else File.Move(next,installed);
   replaced=true;
   start.Invoke();
  }catch(Exception ex){
   try{
    if(replaced&&File.Exists(backup)){stop.Invoke();File.Replace(backup,installed,null);}
    if(running)start.Invoke();
   }catch(Exception rollback)
   {throw new InvalidOperationException("Update failed: "+ex.Message+" Recovery also failed: "+rollback.Message+". Previous executable, if available: "+backup);}
   throw new InvalidOperationException("Update failed. Close any older Retain manager and retry. "+ex.Message);
  }finally{if(File.Exists(next))File.Delete(next);}
  // Reached only on success, because every failure path above throws.
  if(File.Exists(backup))File.Delete(backup);
 }
 /// <summary>
 /// A stop already in progress is not reissued; the wait allows 60 seconds.
 /// </summary>
 static void Stop(){
  using(var s=new ServiceController(Name)){if(s.Status==ServiceControllerStatus.Stopped)return;if(s.Status!=ServiceControllerStatus.StopPending)s.Stop();s.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(60));}
 }
 /// <summary>
 /// The legacy service counts as present whenever its registry ImagePath value exists.
 /// </summary>
 static bool OldService(){return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\"+Legacy,"ImagePath",null)!=null;}
 internal static bool HasLegacy(){return Directory.Exists(LegacyDir)||OldService();}
 /// <summary>
 /// Does nothing when the source has no workspace.xml. Pending and Running are cleared on imported
 /// entries, so no run looks in progress after import.
 /// </summary>
 internal static void ImportWorkspace(string source,string target){
  if(!File.Exists(Path.Combine(source,"workspace.xml")))return;
  // Never overwrite a live PrireLix database.
  if(File.Exists(Path.Combine(target,"workspace.xml")))throw new IOException("Both installations contain settings. Existing settings were preserved.");
  var old=new Store(source).Read();
  foreach(var e in old.Entries){e.Pending="";e.Running=false;}
  new Store(target).Change(s=>{s.Global=old.Global;s.GlobalVersion=old.GlobalVersion;s.Entries=old.Entries;});
 }
 /// <summary>
 /// Runs at most once, guarded by the marker file. It disables and stops the legacy service, resets
 /// the data ACL to Administrators and SYSTEM, imports settings and writes the marker. Install
 /// later reapplies the service grant through ConfigureServiceAccess.
 /// </summary>
 static void Migrate(){
  var marker=Path.Combine(Store.Production,"migration.complete");
  if(!HasLegacy()||File.Exists(marker))return;
  if(OldService()){
   Sc("config "+Legacy+" start= disabled");
   using(var s=new ServiceController(Legacy)){if(s.Status!=ServiceControllerStatus.Stopped&&s.Status!=ServiceControllerStatus.StopPending)s.Stop();s.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(60));}
  }
  // Retain only normal administrative and system access; discard old grants.
  var sec=new DirectorySecurity();sec.SetAccessRuleProtection(true,false);
  foreach(var sid in new[]{Sid(WellKnownSidType.BuiltinAdministratorsSid),Sid(WellKnownSidType.LocalSystemSid)})
   sec.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  Directory.SetAccessControl(Store.Production,sec);
  ImportWorkspace(Path.Combine(LegacyDir,"Data"),Store.Production);
  File.WriteAllText(marker,"Imported");
 }
 internal static void Install(){
  EnsurePaths();
  var current=Assembly.GetExecutingAssembly().Location;
  // An existing service with an older installed version is handed to Update; Update leaves the
  // service's configuration untouched.
  var existing=Status();if(existing!=null&&NeedsUpdate()){Update();return;}
  if(existing==null){
   Migrate();
   if(!string.Equals(current,InstalledExe,StringComparison.OrdinalIgnoreCase))File.Copy(current,InstalledExe,true);
   // The escaped quotes register the ImagePath that Update later compares; the service starts on
   // demand as NetworkService until set to auto below.
   Sc("create "+Name+" binPath= \"\\\""+InstalledExe+"\\\" --service\" start= demand obj= \"NT AUTHORITY\\NetworkService\" DisplayName= \"PrireLix\"");
  }
  ConfigureServiceAccess();Sc("config "+Name+" start= auto");Sc("description "+Name+" \"Daily backup retention and inventory for PrireLix.\"");
  Start();
 }
 internal static void Remove(){
  // Does nothing when the service is not registered; the service is stopped before deletion.
  if(Status()==null)return;Stop();Sc("delete "+Name);
 }
 /// <summary>
 /// Under UAC, a filtered token fails this check until the process is elevated.
 /// </summary>
 internal static bool Admin(){using(var id=WindowsIdentity.GetCurrent())return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);}
}
}
