/*
 * Installs, starts, updates and removes the program as a real service inside a temporary working
 * directory. The constructor switches the current directory to a fresh folder and removes any
 * registration already present. Install writes the executable, registers it through sc.exe and
 * starts it. Dispose removes the service before restoring and deleting the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace PrireLix.Tests
{
    /// <summary>
    /// Parallel runs are turned off because each test changes the process-wide current directory
    /// and registers a service under the same name.
    /// </summary>
    [CollectionDefinition("Installed service", DisableParallelization = true)]
    public class InstalledServiceCollection { }

    /// <summary>
    /// Lays out an installed copy in a fresh working directory and registers it through the sc
    /// stand-in as Installer.Install does; the service runs under mono-service.
    /// </summary>
    [Collection("Installed service")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Store.Production is later resolved through Path.GetFullPath against the current
        /// directory, so switching to this folder keeps the installed store inside it.
        /// </summary>
        readonly string previous = Environment.CurrentDirectory, work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prirelix-install-" + Guid.NewGuid().ToString("N"))).FullName;
        static readonly string Built = typeof(Manager).Assembly.Location;
        public ServiceTests() { Environment.CurrentDirectory = work; Directory.CreateDirectory(Store.Production); Installer.Remove(); }
        /// <summary>
        /// The finally restores the directory and deletes the folder even when Remove throws.
        /// </summary>
        public void Dispose() { try { Installer.Remove(); } finally { Environment.CurrentDirectory = previous; Directory.Delete(work, true); } }

        static int Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) { p.WaitForExit(); return p.ExitCode; }
        }
        void Install(byte[] image)
        {
            File.WriteAllBytes(Installer.InstalledExe, image);
            // Escaped quotes keep the executable path as one token inside binPath, with --service
            // following it, and the exit code must be 0.
            Assert.Equal(0, Run("sc.exe", "create PrireLix binPath= \"\\\"" + Installer.InstalledExe + "\\\" --service\" start= demand obj= \"NT AUTHORITY\\NetworkService\" DisplayName= \"PrireLix\""));
            Installer.Start();
            Assert.Equal(ServiceControllerStatus.Running, Installer.Status());
        }
        /// <summary>
        /// The test expects the running service's process id in this lock file in the temp folder.
        /// </summary>
        static int ServicePid() { return int.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "scm-prirelix.lock")).Trim()); }

        [Fact]
        public void ServiceCompletesAQueuedPreviewAndUninstallRemovesIt()
        {
            Install(File.ReadAllBytes(Built));
            var store = new Store(Path.GetFullPath(Store.Production));
            store.Save(TempStore.Unreachable("Remote copies")); store.Queue(store.Read().Entries.Single(), true);
            // Polls for up to 30 seconds until a Run history item appears. The unreachable
            // endpoint refuses connections, so the run ends with a failure instead of waiting.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline && !store.History().Any(h => h.Kind == "Run")) Thread.Sleep(100);
            var entry = store.Read().Entries.Single();
            Assert.StartsWith("Error: S3 GET failed", entry.Message);
            Assert.Contains(store.History(), h => h.Kind == "Run" && h.Action == "Manual preview" && h.Status == "Failed");
            // Uninstalling through the built program's own command line must exit 0 and leave no
            // service registered.
            Assert.Equal(0, Run("mono", "\"" + Built + "\" --uninstall"));
            Assert.Null(Installer.Status());
        }

        [Fact]
        public void RemoteLocationWithoutTheAdapterGivesItsOwnMessage()
        {
            var error = Assert.Throws<InvalidOperationException>(() => LaunchSupport.Probe(new Entry { Protocol = "FTP", Folder = "ftp://127.0.0.1:2121/backups" }, new Login { Account = "someone" }));
            // Probe is expected to fail and name the adapter folder under PrireLix.
            Assert.StartsWith("Install the WinSCP .NET automation pair in " + Path.Combine("PrireLix", "WinSCP"), error.Message);
        }

        [Fact]
        public void UpdateReplacesAnOlderInstalledCopyAndRestartsTheService()
        {
            // The same program marked one major version older: the AssemblyDef row's version
            // follows its hash algorithm id 0x8004.
            var image = File.ReadAllBytes(Built); var version = typeof(Manager).Assembly.GetName().Version;
            // The row is the four-byte prefix followed by Major, Minor, Build and Revision as
            // 16-bit values from BitConverter. On a little-endian machine at + 4 is the low byte
            // of Major, so decrementing it lowers the major version by one.
            var row = new byte[] { 4, 0x80, 0, 0 }.Concat(new[] { version.Major, version.Minor, version.Build, version.Revision }.SelectMany(v => BitConverter.GetBytes((ushort)v))).ToArray();
            // Scans byte by byte for the first place the whole row occurs in the image.
            var at = Enumerable.Range(0, image.Length - row.Length).First(i => image.Skip(i).Take(row.Length).SequenceEqual(row));
            image[at + 4]--;
            Install(image);
            // The process id taken before Update lets the test show that the service restarted as
            // a new process.
            var oldPid = ServicePid();
            Assert.True(Installer.NeedsUpdate());
            Installer.Update();
            Assert.Equal(version, AssemblyName.GetAssemblyName(Installer.InstalledExe).Version);
            Assert.False(Installer.NeedsUpdate());
            Assert.Equal(ServiceControllerStatus.Running, Installer.Status());
            Assert.NotEqual(oldPid, ServicePid());
        }
    }
}
