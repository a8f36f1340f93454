/*
 * Hosts the worker loop and its side endpoints on separate threads and owns their shutdown.
 * Default runs a BoundControlRuntime with a status server and, when update policy allows, drain
 * and health hosts. Configured runs a BindingLifecycle with a health host, and its pipeline
 * overload adds a drain host and pipeline custody. Start launches each composed thread once, and
 * any worker exit stops the control-side endpoints. Stop joins every thread within one shared time
 * budget and then disposes hosts and custody.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    // The service host owns process parameters only. Configured pipeline and health
    // composition enters through Configured. Default composes the bound control plus
    // the status endpoint and, when updates are enabled, the drain and health endpoints.
    internal sealed class WorkerServiceRuntime
    {
        /// <summary>
        /// Guard for the health host built by ComposeHealth. Check turns false once any stop path
        /// sets stopping or Stop marks the runtime closed. CompareExchange with equal arguments
        /// serves as an atomic read.
        /// </summary>
        class StopPermit : IOperationGuard
        {
            readonly WorkerServiceRuntime owner;
            internal StopPermit(WorkerServiceRuntime value) { owner=value; }
            public bool Check()
            {
                return Interlocked.CompareExchange(ref owner.stopping,0,0)==0 && owner.closed==false;
            }
        }
        /// <summary>
        /// Guard for the drain host. It watches drainStopping, which only RequestStop sets, so
        /// drain operations stay permitted after the worker exits on its own.
        /// </summary>
        class DrainPermit : IOperationGuard
        {
            readonly WorkerServiceRuntime owner;
            internal DrainPermit(WorkerServiceRuntime value) { owner=value; }
            public bool Check()
            {
                return Interlocked.CompareExchange(ref owner.drainStopping,0,0)==0 && owner.closed==false;
            }
        }
        /// <summary>
        /// Guard for the Configured health host; it answers from BindingLifecycle.Valid, not from
        /// the runtime's stop flags.
        /// </summary>
        class Permit : IOperationGuard
        {
            readonly BindingLifecycle control;
            internal Permit(BindingLifecycle value) { control=value; }
            public bool Check() { return control.Valid(); }
        }
        IDisposable pipelineCustody;
        readonly IWorkerLoop control;
        HealthServerHost health;
        /// <summary>
        /// The constructor requires this to be present exactly when health is; Stop disposes it
        /// after the hosts.
        /// </summary>
        IDisposable healthCustody;
        readonly WorkerStatusServer status;
        DrainServerHost drain;
        /// <summary>
        /// True only after ComposeHealth succeeds. It picks ServeHealth, which only logs when the
        /// host exits, over Listen, which turns a health exit into a full stop.
        /// </summary>
        bool healthIsolated;
        int drainStopping;
        /// <summary>
        /// stop cancels the control-side hosts and drainStop cancels the drain host, so the two can
        /// end at different times.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly CancellationTokenSource drainStop = new CancellationTokenSource();
        /// <summary>
        /// Serializes Start and Stop, so Stop cannot join threads while Start is still creating
        /// them.
        /// </summary>
        readonly object gate = new object();
        Thread worker;
        Thread listener;
        Thread statusThread;
        Thread drainThread;

        bool started;
        bool closed;
        bool closeFailed;
        /// <summary>
        /// Set to 1 by the first stop request and never reset; Start refuses once it is set.
        /// </summary>
        int stopping;

        internal WorkerServiceRuntime(BindingLifecycle control,HealthServerHost health,
            IDisposable custody)
        {
            // This binds as (health==null)!=(custody==null), so it refuses a pair where exactly
            // one is null; Unconfigured passes null for both.
            if (control==null || health==null!=(custody==null))
                throw new ArgumentException("SERVICE_COMPOSITION");
            this.control=control;
            this.health=health;
            healthCustody=custody;
        }

        internal WorkerServiceRuntime(BoundControlRuntime control,WorkerStatusServer status)
        {
            if (control==null)
                throw new ArgumentException("SERVICE_COMPOSITION");
            this.control=control;
            this.status=status;
        }

        void ComposeDrain()
        {
            if (!UpdatePolicy.Enabled)
            {
                WorkerDiagnostic.Write(WorkerDiagnostic.Composition,
                    4,"drain-composition","DISABLED","UPDATE_POLICY_OFF",string.Empty);
                return;
            }
            try
            {
                drain=WorkerDrainComposition.Host(control,new DrainPermit(this));
                WorkerDiagnostic.Write(WorkerDiagnostic.Composition,
                    4,"drain-composition","COMPOSED","DRAIN_ENDPOINT_READY",string.Empty);
            }
            catch (Exception fault)
            {
                // On failure drain stays null, so Start creates no drain thread and the runtime
                // runs without that endpoint.
                WorkerDiagnostic.Write(321u,2,"drain","UNCONFIGURED",
                    "DRAIN_COMPOSE_FAILED",DiagnosticCode.Of(fault));
            }
        }

        void ComposeHealth(BoundControlRuntime bound)
        {
            if (!UpdatePolicy.Enabled)
            {
                WorkerDiagnostic.Write(WorkerDiagnostic.Composition,
                    4,"health-composition","DISABLED","UPDATE_POLICY_OFF",string.Empty);
                return;
            }
            BoundControlHealthSource source=null;
            try
            {
                // Client authority and the running worker image are bound before the
                // endpoint is created. Refusal leaves this worker without a health endpoint.
                WindowsHealthAcceptor acceptor=new WindowsHealthAcceptor(
                    new WindowsHealthClientAuthority(UpdatePins.HelperImage()));
                // If this call or the host constructor throws, the catch below disposes any source
                // that was opened.
                source=BoundControlHealthSource.Open(bound,UpdatePins.RunningWorkerImage());
                health=new HealthServerHost(acceptor,source,new StopPermit(this));
                healthCustody=source;
                healthIsolated=true;
                WorkerDiagnostic.Write(WorkerDiagnostic.Composition,
                    4,"health-composition","COMPOSED","HEALTH_ENDPOINT_READY",string.Empty);
            }
            catch (Exception fault)
            {
                // Fail closed: the worker keeps running without a health endpoint.
                if (source!=null)
                {
                    try { source.Dispose(); }
                    catch { }
                }
                // All three fields are reset together, so Start sees no host and Stop has no
                // custody to dispose.
                health=null;
                healthCustody=null;
                healthIsolated=false;
                WorkerDiagnostic.Write(321u,2,"health","UNCONFIGURED",
                    "HEALTH_COMPOSE_FAILED",DiagnosticCode.Of(fault));
            }
        }

        // Startup-safe composition: unconfigured binding and no health endpoint.
        internal static WorkerServiceRuntime Unconfigured()
        {
            return new WorkerServiceRuntime(
                BindingLifecycle.Production(),null,null);
        }

        internal static WorkerServiceRuntime Default()
        {
            // The same control object is the worker loop, the status source and the health source.
            BoundControlRuntime control=new BoundControlRuntime(
                new BeaconBoundControlPlatform(new WindowsBoundControlPlatform()),
                new ControlOnlyHeartbeatReports(),new ServiceClock());
            WorkerServiceRuntime result=new WorkerServiceRuntime(
                control,new WorkerStatusServer(delegate
                {
                    return control.Status;
                }));
            // Both compose steps catch their own failures, so Default still returns a runtime when
            // drain or health cannot be built.
            result.ComposeDrain();
            result.ComposeHealth(control);
            return result;
        }

        internal static WorkerServiceRuntime Configured(BoundWorkerPipeline pipeline,
            Image workerImage,Image helperImage)
        {
            if (pipeline==null)
                throw new ArgumentNullException();
            try
            {
                // If this overload or drain composition throws, the pipeline is disposed before
                // the exception is rethrown.
                WorkerServiceRuntime result=Configured(pipeline.Lifecycle,workerImage,
                    helperImage);
                result.pipelineCustody=pipeline;
                result.ComposeDrain();
                return result;
            }
            catch
            {
                pipeline.Dispose();
                throw;
            }
        }

        // Lifecycle-only composition; the pipeline overload above adds pipeline custody
        // and the drain endpoint.
        internal static WorkerServiceRuntime Configured(BindingLifecycle control,
            Image workerImage,Image helperImage)
        {
            if (control==null)
                throw new ArgumentNullException();
            // The helper image decides which health clients are accepted, and the worker image is
            // bound to the source.
            WindowsHealthAcceptor acceptor=new WindowsHealthAcceptor(
                new WindowsHealthClientAuthority(helperImage));
            LifecycleHealthSource source=LifecycleHealthSource.Open(control,workerImage);
            try
            {
                return new WorkerServiceRuntime(control,new HealthServerHost(
                    acceptor,source,new Permit(control)),source);
            }
            catch
            {
                // Only the source is owned here. Once the constructor succeeds it becomes
                // healthCustody, and Stop disposes it.
                source.Dispose();
                throw;
            }
        }

        internal void Start()
        {
            lock (gate)
            {
                // Start works once only: a runtime that was started, closed or already asked to
                // stop throws, even if an earlier Start failed partway.
                if (started || closed || Interlocked.CompareExchange(ref stopping,0,0)!=0)
                    throw new IOException("SERVICE_START_ONCE");
                started=true;
                // All threads are created before any starts. Each is a background thread, so none
                // keeps the process alive.
                worker=new Thread(Work);
                worker.IsBackground=true;
                worker.Priority=ThreadPriority.Lowest;
                if (health!=null)
                {
                    listener=new Thread(healthIsolated ? ServeHealth : Listen);
                    listener.IsBackground=true;
                }
                if (status!=null)
                {
                    statusThread=new Thread(ServeStatus);
                    statusThread.IsBackground=true;
                }
                if (drain!=null)
                {
                    drainThread=new Thread(ServeDrain);
                    drainThread.IsBackground=true;
                }
                try
                {
                    // If any Start throws, RequestStop signals the threads already running and the
                    // exception propagates; started stays true.
                    worker.Start();
                    if (listener!=null) listener.Start();
                    if (statusThread!=null) statusThread.Start();
                    if (drainThread!=null) drainThread.Start();
                }
                catch
                {
                    RequestStop();
                    throw;
                }
            }
        }

        void Work()
        {
            try { control.Run(); }
            finally
            {
                // Any worker exit stops the control endpoints without waiting for a
                // service stop command.
                StopControlOnly();
            }
        }

        void Listen()
        {
            // Whether health.Run throws or returns, the whole runtime, drain included, is asked to
            // stop. The second RequestStop call only repeats the stop requests.
            try { health.Run(stop.Token); }
            catch { RequestStop(); }
            finally { RequestStop(); }
        }

        void ServeHealth()
        {
            string fault=string.Empty;
            try
            {
                WorkerDiagnostic.Write(330u,4,"health",
                    "SERVING","HEALTH_HOST_STARTED",string.Empty);
                health.Run(stop.Token);
            }
            catch (Exception caught)
            {
                fault=DiagnosticCode.Of(caught);
            }
            finally
            {
                // Hold maps to the Hold code at level 2 and any other state to Stop at level 4.
                // The detail joins the host's fault and any caught code with a plus sign.
                WorkerDiagnostic.Write((health.State==HealthHostState.Hold ? WorkerDiagnostic.Hold : WorkerDiagnostic.Stop),
                    health.State==HealthHostState.Hold ? (ushort)2 : (ushort)4,"health",
                    health.State.ToString().ToUpperInvariant(),"HEALTH_HOST_EXIT",
                    health.LastFault+"+"+fault);
            }
        }

        void ServeStatus()
        {
            // Status faults never stop the worker.
            try { status.Run(); }
            catch { }
        }

        void ServeDrain()
        {
            string fault=string.Empty;
            try
            {
                WorkerDiagnostic.Write(330u,4,"drain",
                    "SERVING","DRAIN_HOST_STARTED",string.Empty);
                // This loop runs on drainStop, so a worker exit that cancels only stop leaves it
                // serving.
                drain.Run(drainStop.Token);
            }
            catch (Exception caught)
            {
                fault=DiagnosticCode.Of(caught);
            }
            finally
            {
                WorkerDiagnostic.Write(drain.State==HealthHostState.Hold ? WorkerDiagnostic.Hold : WorkerDiagnostic.Stop,
                    drain.State==HealthHostState.Hold ? (ushort)2 : (ushort)4,"drain",
                    drain.State.ToString().ToUpperInvariant(),"DRAIN_HOST_EXIT",
                    drain.LastFault+"+"+fault);
            }
        }

        void StopControlOnly()
        {
            // Only the first caller logs its stack trace, flattened to one line and cut to 220
            // characters. A logging failure is swallowed so the stop still proceeds.
            if (Interlocked.Exchange(ref stopping,1)==0)
            {
                try
                {
                    string caller=new StackTrace().ToString().Replace("\r"," ").Replace("\n"," ");
                    if (caller.Length>220) caller=caller.Substring(0,220);
                    WorkerDiagnostic.Write(WorkerDiagnostic.Stop,4,
                        "worker-stop-caller","REQUESTED","WORKER_STOP_REQUESTED",caller);
                }
                catch { }
            }
            // These stop requests are repeated on every call, not only the first.
            control.RequestStop();
            if (health!=null) health.RequestStop();
            if (status!=null) status.RequestStop();
            // Cancel can throw an AggregateException from registered callbacks. That is recorded
            // in closeFailed, so Stop reports failure.
            try { stop.Cancel(); }
            catch { closeFailed=true; }
        }

        internal void RequestStop()
        {
            StopControlOnly();
            // Setting the flag first makes DrainPermit refuse before the drain host is told to
            // stop.
            Interlocked.Exchange(ref drainStopping,1);
            if (drain!=null) drain.RequestStop();
            try { drainStop.Cancel(); }
            catch { closeFailed=true; }
        }

        static bool Join(Thread thread,Stopwatch elapsed,int budget)
        {
            // A null or never-started thread counts as joined.
            if (thread==null || (thread.ThreadState & System.Threading.ThreadState.Unstarted)!=0)
                return true;
            // A thread cannot join itself, so Stop called from one of these threads reports
            // failure.
            if (ReferenceEquals(thread,Thread.CurrentThread)) return false;
            // The budget is shared by all four joins. With 35000 ms and 34990 ms elapsed, 10 ms
            // remain; past 35000 ms the Min caps elapsed at the budget, so 0 remains and the join
            // fails at once.
            int remaining=budget-(int)Math.Min((long)budget,elapsed.ElapsedMilliseconds);
            return remaining>0 && thread.Join(remaining);
        }

        internal bool Stop(int milliseconds)
        {
            // Outside 1 to 35000 the call returns false without requesting a stop; 35000 matches
            // the extra time BridgeService.OnStop requests.
            if (milliseconds<1 || milliseconds>35000) return false;
            // The stop is requested before taking the gate, so threads are signalled even while
            // another Stop holds it.
            RequestStop();
            Stopwatch elapsed=Stopwatch.StartNew();
            lock (gate)
            {
                // A repeated Stop returns the stored outcome without joining or disposing again.
                if (closed) return !closeFailed;
                // The joins short-circuit in order. If any thread outlives the budget, nothing is
                // disposed and closed stays false, so a later Stop can retry.
                if (!Join(worker,elapsed,milliseconds) || !Join(listener,elapsed,milliseconds) ||
                    !Join(statusThread,elapsed,milliseconds) || !Join(drainThread,elapsed,milliseconds))
                    return false;
                // A drain that is not confirmed marks failure, but disposal still runs. Each
                // dispose below also records its failure and moves on, so one failure never skips
                // the rest.
                if (control.TryCompleteDrain()==false) closeFailed=true;
                if (health!=null)
                {
                    try { health.Dispose(); }
                    catch { closeFailed=true; }
                }
                if (drain!=null)
                {
                    try { drain.Dispose(); }
                    catch { closeFailed=true; }
                }
                if (healthCustody!=null)
                {
                    try { healthCustody.Dispose(); }
                    catch { closeFailed=true; }
                }
                if (pipelineCustody!=null)
                {
                    try { pipelineCustody.Dispose(); }
                    catch { closeFailed=true; }
                }
                // Once closed is set, StopPermit and DrainPermit refuse from then on.
                closed=true;
                return !closeFailed;
            }
        }
    }
}
