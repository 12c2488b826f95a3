// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll), with only what PrireLix's RemoteFiles
// calls: SFTP is handed on to SSH.NET and FTP to FluentFTP. WinSCP.exe beside it is a placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentFTP;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace WinSCP
{
    public enum Protocol { Sftp, Scp, Ftp }

    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
        public string SshHostKeyFingerprint { get; set; }
    }

    /// <summary>
    /// FileType is '-' for a regular file, 'd' for a folder, 'l' for a link and '?' otherwise.
    /// LastWriteTime is UTC.
    /// </summary>
    public sealed class RemoteFileInfo
    {
        public string Name { get; internal set; }
        public char FileType { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
        public long Length { get; internal set; }
    }

    public sealed class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; internal set; }
    }

    public sealed class SessionRemoteException : Exception
    {
        public SessionRemoteException(string message, Exception inner = null) : base(message, inner) { }
    }

    public sealed class Session : IDisposable
    {
        public string ExecutablePath { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1);
        SftpClient sftp;
        FtpClient ftp;

        /// <summary>
        /// Accepts "ssh-ed25519 255 BASE64", "SHA256:BASE64" or the bare Base64 SHA-256 of the host
        /// key, with or without padding, and compares it with the key the server presents.
        /// </summary>
        static bool Matches(string expected, string algorithm, string sha256)
        {
            // Only SHA-256 fingerprints can match here, while WinSCP also accepts MD5 fingerprints
            // in colon-separated hex.
            var parts = (expected ?? "").Trim().Split(' ');
            if (parts.Length == 3 && parts[0] != algorithm) return false;
            var fingerprint = parts[parts.Length - 1];
            if (fingerprint.StartsWith("SHA256:", StringComparison.Ordinal)) fingerprint = fingerprint.Substring(7);
            return fingerprint.TrimEnd('=') == sha256.TrimEnd('=');
        }

        /// <summary>
        /// This stub throws unless ExecutablePath names an existing file, while WinSCP searches its
        /// default locations when the path is unset. It also refuses SCP, which WinSCP supports.
        /// </summary>
        public void Open(SessionOptions options)
        {
            if (!File.Exists(ExecutablePath)) throw new SessionRemoteException("The winscp.exe executable was not found at " + ExecutablePath + ".");
            if (options.Protocol == Protocol.Sftp)
            {
                var connection = new ConnectionInfo(options.HostName, options.PortNumber, options.UserName, new PasswordAuthenticationMethod(options.UserName, options.Password ?? "")) { Timeout = options.Timeout };
                sftp = new SftpClient(connection) { OperationTimeout = Timeout };
                string presented = null; bool refused = false;
                sftp.HostKeyReceived += (s, e) => { presented = e.HostKeyName + " " + e.FingerPrintSHA256; e.CanTrust = Matches(options.SshHostKeyFingerprint, e.HostKeyName, e.FingerPrintSHA256); refused = !e.CanTrust; };
                try { sftp.Connect(); }
                catch (Exception) when (refused)
                {
                    throw new SessionRemoteException("Host key does not match the configured fingerprint " + options.SshHostKeyFingerprint + ". The server presented " + presented + ".");
                }
                catch (Exception ex) { throw new SessionRemoteException("Connection failed. " + ex.Message, ex); }
            }
            else if (options.Protocol == Protocol.Ftp)
            {
                ftp = new FtpClient(options.HostName, options.UserName, options.Password, options.PortNumber);
                ftp.Config.ConnectTimeout = ftp.Config.ReadTimeout = ftp.Config.DataConnectionConnectTimeout = ftp.Config.DataConnectionReadTimeout = (int)options.Timeout.TotalMilliseconds;
                ftp.Config.TimeConversion = FtpDate.UTC;
                try { ftp.Connect(); }
                catch (Exception ex) { throw new SessionRemoteException("Connection failed. " + ex.Message, ex); }
            }
            else throw new NotSupportedException("The stand-in supports SFTP and FTP only.");
        }

        static RemoteFileInfo Info(ISftpFile file)
        {
            return new RemoteFileInfo { Name = file.Name, FileType = file.IsRegularFile ? '-' : file.IsDirectory ? 'd' : file.IsSymbolicLink ? 'l' : '?', LastWriteTime = file.LastWriteTimeUtc, Length = file.Length };
        }
        static RemoteFileInfo Info(FtpListItem item)
        {
            return new RemoteFileInfo { Name = item.Name, FileType = item.Type == FtpObjectType.File ? '-' : item.Type == FtpObjectType.Directory ? 'd' : item.Type == FtpObjectType.Link ? 'l' : '?', LastWriteTime = DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc), Length = item.Size };
        }
        List<RemoteFileInfo> FtpListing(string path)
        {
            return ftp.GetListing(path, FtpListOption.Modify | FtpListOption.Size).Select(Info).ToList();
        }
        T Remote<T>(Func<T> work)
        {
            if (sftp == null && ftp == null) throw new InvalidOperationException("Session is not opened.");
            try { return work(); }
            catch (Exception ex) when (!(ex is SessionRemoteException)) { throw new SessionRemoteException(ex.Message, ex); }
        }

        public RemoteDirectoryInfo ListDirectory(string path)
        {
            return Remote(() => new RemoteDirectoryInfo { Files = sftp != null ? sftp.ListDirectory(path).Select(Info).ToList() : FtpListing(path) });
        }
        /// <summary>
        /// FTP reads the entry from its folder's listing, so its time has the listing's precision.
        /// </summary>
        public RemoteFileInfo GetFileInfo(string path)
        {
            return Remote(() => {
                if (sftp != null) return Info(sftp.Get(path));
                var name = path.Substring(path.LastIndexOf('/') + 1);
                var found = FtpListing(path.Substring(0, path.LastIndexOf('/') + 1)).FirstOrDefault(f => f.Name == name);
                if (found == null) throw new SessionRemoteException("File " + path + " does not exist.");
                return found;
            });
        }
        public void RemoveFile(string path)
        {
            Remote(() => { if (sftp != null) sftp.DeleteFile(path); else ftp.DeleteFile(path); return true; });
        }
        public void Dispose()
        {
            if (sftp != null) sftp.Dispose();
            if (ftp != null) ftp.Dispose();
        }
    }
}
