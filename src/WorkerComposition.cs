using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.Updates;
using Selnevan.Bridge.Activation;
namespace Selnevan.Bridge {
    internal sealed class WorkerDrainSource:IWorkerDrainSource{
        private readonly IWorkerLoop control;private readonly Image image;
        internal WorkerDrainSource(IWorkerLoop control,Image image){if(control==null||image==null)throw new ArgumentNullException();this.control=control;this.image=image;}
        public Image Image{get{return image;}}
        /// <summary>
        /// Any exception from the loop is reported as NotDrained, so a failed attempt never reads
        /// as drained.
        /// </summary>
        public DrainState Attempt(){try{return control.TryCompleteDrain()?DrainState.Drained:DrainState.NotDrained;}catch{return DrainState.NotDrained;}}
    }
    internal static class WorkerDrainComposition{
        internal static DrainServerHost Host(IWorkerLoop control,IOperationGuard permit){
            if(control==null||permit==null)throw new ArgumentNullException();
            return new DrainServerHost(new WindowsDrainAcceptor(new WindowsHealthClientAuthority(UpdatePins.HelperImage())),new WorkerDrainSource(control,UpdatePins.RunningWorkerImage()),permit);
        }
    }
}
namespace Selnevan.Bridge.Activation {
    internal sealed class BoundControlHealthSource:IWorkerHealthSource,IDisposable{
        private readonly BoundControlRuntime control;private readonly Image image;private readonly uint pid;
        private readonly IOperationGuard guard;private IHealthPeerPin pin;
        private WorkerHealthObservation issued;
        private sealed class Alive:IOperationGuard{internal volatile bool Dead;public bool Check(){return !Dead;}}
        internal BoundControlHealthSource(BoundControlRuntime control,Image image,uint pid,IOperationGuard guard,IHealthPeerPin pin){if(control==null||image==null||pid==0u||guard==null||pin==null)throw new ArgumentNullException();this.control=control;this.image=image;this.pid=pid;this.guard=guard;this.pin=pin;}
        /// <summary>
        /// The Alive guard is shared with the peer pin, so Dispose can invalidate the pin by
        /// marking it dead.
        /// </summary>
        internal static BoundControlHealthSource Open(BoundControlRuntime control,Image admittedImage){if(control==null||admittedImage==null)throw new ArgumentNullException();uint identity=(uint)Process.GetCurrentProcess().Id;var alive=new Alive();return new BoundControlHealthSource(control,admittedImage,identity, alive,new WindowsWorkerHealthAuthority().Acquire(identity,admittedImage,alive));}
        /// <summary>
        /// The guard is checked again after pin.Current, so a guard that fails during the pin check
        /// still counts.
        /// </summary>
        private bool Custody(){return pin!=null&&guard.Check()&&pin.Current(pid,image,guard)&&guard.Check();}
        private Updates.Health Observe(){return control.Terminal?Updates.Health.Failed:Updates.Health.Healthy;}
        public WorkerHealthObservation Read(){lock(this){issued=null; // 손상에 닫힘: 어떤 경로로든 재판독이 실패하면 이전 관측은 더는 유효하지 않다.
            // Custody is checked before and after the observation. A change in between fails the
            // read instead of issuing a stale result.
            if(!Custody())throw new IOException("WORKER_HEALTH_CUSTODY");Updates.Health observed=Observe();if(!Custody())throw new IOException("WORKER_HEALTH_CHANGED");issued=new WorkerHealthObservation(image,observed);return issued;}}
        /// <summary>
        /// Only the most recently issued observation object can be current. Equal values from an
        /// older Read return false.
        /// </summary>
        public bool Current(WorkerHealthObservation observation){lock(this){try{if(observation==null||!object.ReferenceEquals(issued,observation)||!Custody())return false;return Observe()==observation.Result&&Custody();}catch{return false;}}}
        /// <summary>
        /// The guard is marked dead before the pin is disposed, so a concurrent custody check fails
        /// instead of using a half-released pin.
        /// </summary>
        public void Dispose(){lock(this){issued=null;var alive=guard as Alive;if(alive!=null)alive.Dead=true;var held=pin;pin=null;if(held!=null)held.Dispose();}}
    }
}
namespace Selnevan.Bridge {
    internal sealed class BeaconBoundControlPlatform:IBoundControlPlatform{private readonly IBoundControlPlatform inner;
        internal BeaconBoundControlPlatform(IBoundControlPlatform inner){if(inner==null)throw new ArgumentNullException();this.inner=inner;}
        public BindingPresence InitialBinding(out string detail){return inner.InitialBinding(out detail);}
        public long UtcSeconds{get{return inner.UtcSeconds;}}
        /// <summary>
        /// Only a BoundEnrollment gets a beacon and a source. Any other enrollment is returned
        /// unchanged.
        /// </summary>
        public IBoundEnrollment Open(out string code){IBoundEnrollment h=inner.Open(out code);var b=h as BoundEnrollment;if(b!=null){try{
                            var custody=DiagBeacon.ControlOnly(new WindowsCng(),b.Grant,new HttpsBoundary());
            b.AttachCustody(custody);
            // When a reason is given it is reported. Otherwise the state is reported in its place.
            WorkerDiagnostic.Beacon=delegate(uint id,string state,string reason,string detail){custody.Report("hold",reason!=null&&reason.Length>0?reason:state,state,detail,"0.2.0-candidate");};
            bool selfTestArmed=DiagBeacon.SelfTestArmed();
            WorkerDiagnostic.Write(WorkerDiagnostic.BeaconState,4,"beacon","COMPOSED",selfTestArmed?"SELFTEST_ARMED":"BEACON_READY",null);
            if(selfTestArmed){custody.Report("selftest","DIAG_SELFTEST",null,"beacon reachability self-test","0.2.0-candidate");}
        }catch(Exception e){WorkerDiagnostic.Write(WorkerDiagnostic.BeaconState,2,"beacon","FAILED","BEACON_COMPOSE_FAIL",DiagnosticCode.Of(e));}
        AttachSource(b);
}return h;}
        private static void AttachSource(BoundEnrollment b){
            var connection=NarPosDiscovery.Resolve();
            // Without discovered point-of-sale state the source stays off. This is logged, not
            // raised.
            if(string.IsNullOrEmpty(connection)){WorkerDiagnostic.Write(WorkerDiagnostic.SourceState,4,"source","OFF","SOURCE_NOT_DISCOVERED",null);return;}
            try{
                string statePath;try{statePath=System.Environment.GetEnvironmentVariable("SELNEVAN_BRIDGE_NARPOS_STATE",System.EnvironmentVariableTarget.Machine);}catch{statePath=null;}
                // When the machine variable is unset or unreadable, the cursor goes under the
                // common application data folder. The folder is created when needed.
                if(string.IsNullOrEmpty(statePath)){var programData=System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);var dir=Path.Combine(programData,"SelnevanBridge");Directory.CreateDirectory(dir);statePath=Path.Combine(dir,"narpos-cursor.v1");}
                var sw=Stopwatch.StartNew();Func<long> monotonicMs=delegate(){return sw.ElapsedMilliseconds;};
                // The checked cast throws if ConsentRevision is larger than Int32. The catch below
                // logs this as a source compose failure.
                var permission=new SourcePermission(new SourceContext(b.Grant.Device,b.Grant.Generation,checked((int)b.ConsentRevision)));b.AttachSourceObservation(permission,monotonicMs);
                var src=NarPosControlSourceAdapter.Open(b.Grant,b.BindingRecord,b.ConsentRevision,permission,monotonicMs,connection,statePath);
                b.AttachCustody(src);
                // The source is started only after it is attached to the enrollment's custody.
                src.Start();WorkerDiagnostic.Write(WorkerDiagnostic.SourceState,4,"source","COMPOSED","SOURCE_PUMP_READY",null);
            }catch(Exception e){WorkerDiagnostic.Write(WorkerDiagnostic.SourceState,2,"source","FAILED","SOURCE_COMPOSE_FAIL",DiagnosticCode.Of(e));}
        }
    }
}
