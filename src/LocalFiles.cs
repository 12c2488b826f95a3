using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PrireLix {
  /// <summary>
  /// Local, SMB and NFS folders through Windows paths. The folder and each of its parents stay
  /// open while the scan and the deletions run, so none of them can be renamed or replaced
  /// meanwhile, and a junction, symbolic link or mount point on the way is refused.
  /// </summary>
  internal static class LocalFiles {
    const uint ListDirectory = 0x1, Traverse = 0x20, ReadAttributes = 0x80, BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000, ReparsePoint = 0x400;
    [StructLayout(LayoutKind.Sequential)] struct AttributeTagInfo { internal uint Attributes, Tag; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int infoClass, out AttributeTagInfo info, int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, int size, int flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out SafeAccessTokenHandle token);

    /// <summary>
    /// Cloud Files placeholders (0x9000?01A, any value in bits 12 to 15) are plain folders and
    /// files for retention; every other reparse tag is a link or mount point.
    /// </summary>
    internal static bool IsCloudTag(uint tag) { return (tag & 0xFFFF0FFF) == 0x9000001A; }

    static SafeFileHandle Open(string path, uint access, FileShare share) {
      var handle = CreateFile(path, access, share, IntPtr.Zero, FileMode.Open, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
      if (handle.IsInvalid) throw new IOException(path + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
      return handle;
    }
    /// <summary>
    /// True when the open object is a link or mount point rather than a plain file or folder.
    /// </summary>
    static bool Redirects(SafeFileHandle handle) {
      AttributeTagInfo info;
      if (!GetFileInformationByHandleEx(handle, 9, out info, Marshal.SizeOf(typeof(AttributeTagInfo)))) throw new Win32Exception(Marshal.GetLastWin32Error());
      return (info.Attributes & ReparsePoint) != 0 && !IsCloudTag(info.Tag);
    }
    /// <summary>
    /// Opens the root and each parent with traverse rights and the folder itself with list rights,
    /// in that order, without delete sharing, and hands work their paths (the folder last) while
    /// all of them are held.
    /// </summary>
    internal static void WithPinnedDirectories(string folder, Func<bool> stopping, Action<List<string>> work) {
      string root = Path.GetPathRoot(folder); var paths = new List<string> { root };
      foreach (var part in folder.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) paths.Add(Path.Combine(paths[paths.Count - 1], part));
      var handles = new List<SafeFileHandle>();
      try {
        foreach (var path in paths) {
          if (stopping()) throw new OperationCanceledException();
          var handle = Open(path, (path == paths[paths.Count - 1] ? ListDirectory : Traverse) | ReadAttributes, FileShare.Read | FileShare.Write); handles.Add(handle);
          if (Redirects(handle)) throw new IOException("Junctions, symbolic links and mount points are not followed: " + path);
        }
        work(paths);
      } finally { foreach (var handle in handles) handle.Dispose(); }
    }
    static string FinalPath(string folder) {
      using (var handle = Open(folder, ReadAttributes, FileShare.ReadWrite | FileShare.Delete)) {
        var text = new StringBuilder(32768);
        if (GetFinalPathNameByHandle(handle, text, text.Capacity, 0) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        var path = text.ToString();
        return path.StartsWith(@"\\?\UNC\") ? @"\\" + path.Substring(8) : path.StartsWith(@"\\?\") ? path.Substring(4) : path;
      }
    }
    /// <summary>
    /// A set account is logged on and impersonated for the whole scan; a blank one leaves the
    /// service identity in place.
    /// </summary>
    static WindowsIdentity Logon(Login login, string folder) {
      if (login == null || string.IsNullOrEmpty(login.Account)) return null;
      var parts = login.Account.Split(new[] { '\\' }, 2); SafeAccessTokenHandle token;
      // A UNC folder: LOGON32_LOGON_NEW_CREDENTIALS with LOGON32_PROVIDER_WINNT50, the account is
      // used for the share only and may be one its server alone knows. A local folder:
      // LOGON32_LOGON_NETWORK_CLEARTEXT with the default provider, which checks the password and
      // applies to local access.
      bool unc = folder.StartsWith(@"\\");
      if (!LogonUser(parts.Length == 2 ? parts[1] : parts[0], parts.Length == 2 ? parts[0] : ".", login.Password(), unc ? 9 : 8, unc ? 3 : 0, out token)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows refused the stored account " + login.Account + ".");
      using (token) return new WindowsIdentity(token.DangerousGetHandle());
    }
    internal static void Run(Entry entry, Login login, bool live, DateTime cutoff, RunResult result, Func<bool> stopping) {
      using (var identity = Logon(login, entry.Folder))
      using (identity == null ? null : identity.Impersonate())
        WithPinnedDirectories(entry.Folder, stopping, paths => {
          result.ResolvedFolder = FinalPath(entry.Folder);
          FolderProtection.Check(result.ResolvedFolder, result.ProtectedFolders);
          var files = new List<RetentionFile>();
          foreach (var info in new DirectoryInfo(entry.Folder).EnumerateFiles()) {
            if (stopping()) throw new OperationCanceledException();
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) using (var handle = Open(info.FullName, ReadAttributes, FileShare.ReadWrite | FileShare.Delete)) if (Redirects(handle)) continue;
            string exact = info.FullName; DateTime stamp = info.LastWriteTimeUtc; long size = info.Length;
            files.Add(new RetentionFile(info.Name, stamp, size, () => {
              // Refuses when the file's size or time differ from the scan, so a file replaced in
              // the meantime is kept.
              var current = new FileInfo(exact);
              if (!current.Exists || current.LastWriteTimeUtc != stamp || current.Length != size) throw new IOException("A file changed since the scan. Run another preview.");
              if (stopping()) throw new OperationCanceledException();
              if (result.BeforeDelete != null) result.BeforeDelete();
              File.Delete(exact);
            }));
          }
          Retention.Apply(entry, files, live, cutoff, result, stopping);
        });
    }
  }
}
