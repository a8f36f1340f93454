using System;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    // Entry-to-composition only. No sibling, pipe, launch, move, or decision is handled here.
    internal sealed class BridgeService : ServiceBase
    {
        readonly WorkerServiceRuntime runtime;

        internal BridgeService() : this(WorkerServiceRuntime.Default())
        {
        }

        internal BridgeService(WorkerServiceRuntime runtime)
        {
            if (runtime==null)
                throw new ArgumentNullException();
            this.runtime=runtime;
            ServiceName="SelnevanBridge";
            CanStop=true;
            AutoLog=false;
        }

        protected override void OnStart(string[] args)
        {
            // Any startup argument is refused, which faults the start.
            if (args.Length!=0) throw new InvalidOperationException("SERVICE_ARGUMENTS");
            // The process runs at Idle priority.
            Process.GetCurrentProcess().PriorityClass=ProcessPriorityClass.Idle;
            try { runtime.Start(); }
            catch
            {
                // On a failed start, all threads are stopped within the full budget before the
                // fault reaches SCM.
                runtime.Stop(35000);
                throw;
            }
        }

        protected override void OnStop()
        {
            // The extra time asked of SCM matches the stop budget that Stop enforces.
            RequestAdditionalTime(35000);
            if (runtime.Stop(35000))
                return;
            // SCM observes a faulted stop and no stopped status is claimed.
            throw new InvalidOperationException("WORKER_DRAIN_UNCONFIRMED");
        }

        static int Main(string[] args)
        {
            // Exit codes 2, 19 and 3 separate the three refusals before the dispatcher runs. Code
            // 0 is returned only after the dispatcher returns.
            if (!WindowsAcl.IsWindows || args.Length!=0) return 2;
            WindowsAcl.HardenLoader();
            // Runtime health is checked before the service dispatcher starts.
            if (RuntimeHealth.Run()!=0) return 19;
            // Only the expected stage peer may start the worker.
            if (!StageIdentity.Worker(WindowsStagePipe.CurrentPeer())) return 3;
            ServiceIsolation.Harden(false);
            ServiceBase.Run(new BridgeService());
            return 0;
        }
    }
}
