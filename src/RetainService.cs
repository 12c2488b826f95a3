/*
 * Hosts retention as a Windows service. Start-up builds the production store and a worker, runs
 * its Recover step, then starts RunLoop on a background thread that watches a shared stop event.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace PrireLix {
  internal sealed class RetainService : ServiceBase {
    private Thread runner;
    private readonly ManualResetEvent stop = new ManualResetEvent(false);
    internal RetainService() { ServiceName = "PrireLix"; CanStop = true; CanShutdown = true; AutoLog = false; }
    protected override void OnStart(string[] args) {
      Store store = new Store(Store.Production);
      Worker worker = new Worker(store, null);
      worker.Recover();
      stop.Reset(); runner = new Thread(() => worker.RunLoop(stop, 4000)); runner.IsBackground = true; runner.Name = "Retention worker"; runner.Start();
    }
    /// <summary>
    /// Signals the event, asks for 45 extra seconds and waits up to 40 for the worker to finish.
    /// </summary>
    protected override void OnStop() { stop.Set(); if (runner != null && runner.IsAlive) { RequestAdditionalTime(45000); runner.Join(40000); } }
    protected override void OnShutdown() { OnStop(); }
  }
}
