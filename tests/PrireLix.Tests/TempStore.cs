using System;
using System.IO;

namespace PrireLix.Tests
{
    /// <summary>
    /// A Store in a fresh temporary folder, removed again after the test.
    /// </summary>
    public class TempStore : IDisposable
    {
        internal readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prirelix-test-" + Guid.NewGuid().ToString("N"))).FullName;
        internal readonly Store Db;
        public TempStore() { Db = new Store(Root); }
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
        internal static Entry Ftp(string name, string folder = "ftp://127.0.0.1/backups/configs") { return new Entry { Name = name, Protocol = "FTP", Folder = folder }; }
        /// <summary>
        /// An S3 location whose endpoint refuses connections, so every run ends with its own error.
        /// </summary>
        internal static Entry Unreachable(string name) { return new Entry { Name = name, Protocol = "S3", Folder = "https://127.0.0.1:1/bucket/backups/", Override = Login.From("AKIDTEST", "secret", null) }; }
    }
}
