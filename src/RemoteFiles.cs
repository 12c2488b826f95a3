/*
 * Lists regular files in a remote FTP or SFTP folder through a WinSCP .NET assembly loaded at run
 * time, and passes them to Retention.Apply. Each file carries a delete callback that checks it
 * again before removing it, so the session must stay open until Retention.Apply returns.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection;
namespace PrireLix {
 internal static class RemoteFiles {
  internal static string AdapterDir => Path.Combine(Store.InstallDir, "WinSCP");
  internal static bool Available =>
   File.Exists(Path.Combine(AdapterDir, "WinSCPnet.dll")) &&
   File.Exists(Path.Combine(AdapterDir, "WinSCP.exe"));
  internal static void Run(Entry entry, Login login, bool live,
   DateTime cutoff, RunResult result, Func<bool> stopping) {
   if (!Available) throw new InvalidOperationException(
    "Install the WinSCP .NET automation pair in " + AdapterDir + ". See the quick start.");
   if (string.IsNullOrWhiteSpace(login.Account)) throw new InvalidOperationException(
    "Configure an account and password for this remote folder.");
   // Types are looked up by name in the loaded assembly and used through dynamic, so member names
   // must match at run time.
   var asm = Assembly.LoadFrom(Path.Combine(AdapterDir, "WinSCPnet.dll"));
   dynamic options = Activator.CreateInstance(asm.GetType("WinSCP.SessionOptions", true));
   var uri = new Uri(entry.Folder);
   options.Protocol = (dynamic)Enum.Parse(asm.GetType("WinSCP.Protocol", true),
    entry.Protocol == "SFTP" ? "Sftp" : "Ftp");
   options.HostName = uri.Host;
   options.PortNumber = uri.Port > 0 ? uri.Port : entry.Protocol == "SFTP" ? 22 : 21;
   options.UserName = login.Account;
   options.Password = login.Password();
   options.Timeout = TimeSpan.FromSeconds(20);
   if (entry.Protocol == "SFTP") options.SshHostKeyFingerprint = entry.HostKey;
   dynamic session = Activator.CreateInstance(asm.GetType("WinSCP.Session", true));
   using ((IDisposable)session) {
    session.ExecutablePath = Path.Combine(AdapterDir, "WinSCP.exe");
    session.Timeout = TimeSpan.FromSeconds(35);
    session.Open(options);
    string directory = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
    var files = new List<RetentionFile>();
    foreach (dynamic item in session.ListDirectory(directory).Files) {
     if (stopping()) throw new OperationCanceledException();
     string name = (string)item.Name;
     // Only regular files ('-') are kept, and only if their names cannot point outside the listed
     // directory.
     if ((char)item.FileType != '-' || name.Length == 0 || name == "." || name == ".." ||
      name.Contains("/") || name.Contains("\\") || name.Any(char.IsControl)) continue;
     // Kept in UTC so the callback compares it with a value fetched the same way.
     DateTime stamp = ((DateTime)item.LastWriteTime).ToUniversalTime();
     string exact = directory + "/" + name;
     long size = (long)item.Length;
     files.Add(new RetentionFile(name, stamp, size, () => {
      dynamic current = session.GetFileInfo(exact);
      // A change in type, time or size since the scan stops this deletion.
      if ((char)current.FileType != '-' ||
       ((DateTime)current.LastWriteTime).ToUniversalTime() != stamp ||
       (long)current.Length != size) throw new IOException(
       "A remote file changed since the scan. Run another preview.");
      if (stopping()) throw new OperationCanceledException();
      if (result.BeforeDelete != null) result.BeforeDelete();
      session.RemoveFile(exact);
     }));
    }
    // Stays inside the using block because the delete callbacks use the open session.
    Retention.Apply(entry, files, live, cutoff, result, stopping);
   }
  }
 }
}
