// Stand-in for Windows' Service Control Manager behind System.ServiceProcess.ServiceController,
// compiled into PrireLix.exe only off Windows (Mono's own class throws NotImplementedException on
// Linux). A service is registered when the sc.exe stand-in has written its key
// HKLM\SYSTEM\CurrentControlSet\Services\NAME to Mono's registry files; the files are read
// directly, because Mono caches registry values per process. Start runs the key's ImagePath under
// Debian's mono-service in the caller's working directory; the service is Running while the lock
// file that mono-service writes names a live mono-service process; Stop sends SIGTERM, so OnStop runs.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        internal const string Services = "/etc/mono/registry/LocalMachine/system/currentcontrolset/services/";
        readonly string name;
        [DllImport("libc", SetLastError = true)] static extern int kill(int pid, int signal);
        public ServiceController(string name) { this.name = name; }
        string Lock { get { return Path.Combine(Path.GetTempPath(), "scm-" + name.ToLowerInvariant() + ".lock"); } }
        string ImagePath
        {
            get
            {
                string values = Services + name.ToLowerInvariant() + "/values.xml";
                if (!File.Exists(values)) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.", new Win32Exception(1060));
                XmlDocument doc = new XmlDocument(); doc.Load(values);
                XmlNode image = doc.SelectSingleNode("/values/value[@name='ImagePath']");
                return image == null ? "" : image.InnerText;
            }
        }
        int Pid
        {
            get
            {
                int pid;
                try { return int.TryParse(File.ReadAllText(Lock).Trim(), out pid) && pid > 0 && File.ReadAllText("/proc/" + pid + "/cmdline").Contains("mono-service") ? pid : 0; }
                catch (IOException) { return 0; }
            }
        }
        public ServiceControllerStatus Status { get { return ImagePath != null && Pid > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; } }
        public void Start()
        {
            string image = ImagePath.Trim(), exe = image, args = "";
            if (image.StartsWith("\"")) { int end = image.IndexOf('"', 1); exe = image.Substring(1, end - 1); args = image.Substring(end + 1).Trim(); }
            if (Pid > 0) throw new InvalidOperationException("An instance of the service is already running.");
            File.Delete(Lock);
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:\"" + Lock + "\" -d:\"" + Environment.CurrentDirectory + "\" \"" + Path.GetFullPath(exe) + "\" " + args) { UseShellExecute = false };
            using (Process host = Process.Start(start)) host.WaitForExit(30000);
        }
        public void Stop()
        {
            int pid = Pid;
            if (pid > 0 && kill(pid, 15) != 0) throw new InvalidOperationException("Cannot stop service " + name + ".", new Win32Exception(Marshal.GetLastWin32Error()));
        }
        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow >= until) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(100);
            }
        }
        public void Dispose() { }
    }
}
