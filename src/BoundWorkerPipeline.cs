/*
 * Builds a Windows worker pipeline only after a control binding and a source grant are shown to
 * agree, and ties the pipeline's lifetime to that binding. Three entry points (a startup context,
 * a plain enrollment context, or an installation lease whose startup context is read back through
 * the helper broker) all lead into OpenWindowsCore. OpenWindowsCore creates the helper channel,
 * broker, heartbeat and signer, then passes them to BuildCore, which forms the BindingLifecycle.
 * The binding is validated again against the live control authority at each stage, and GrantPermit
 * re-checks it on every use, so a binding replaced partway through aborts composition. Locals
 * track ownership so a failed composition closes what it created.
 */
using System;
using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlTransport;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
internal sealed class BoundWorkerPipeline : IDisposable {
 internal readonly BindingLifecycle Lifecycle;
 private readonly WindowsSourceDataSigner signer;
 /// <summary>
 /// Set by the first Dispose call, so any later call returns at once.
 /// </summary>
 private bool closed;
 /// <summary>
 /// Stays null when beacon composition failed, and Dispose allows for that.
 /// </summary>
 private DiagBeacon diag;
 private BoundWorkerPipeline(BindingLifecycle lifecycle,WindowsSourceDataSigner signer){
  Lifecycle=lifecycle;
  this.signer=signer;
 }
 /// <summary>
 /// Points the process-wide WorkerDiagnostic.Beacon hook at this pipeline's beacon. Each report
 /// carries the reason when it is non-empty and the state otherwise. Dispose clears the hook again.
 /// </summary>
 private void AttachBeacon(DiagBeacon beacon){
  diag=beacon;
  WorkerDiagnostic.Beacon=delegate(uint id,string state,string reason,string detail){
   beacon.Report("hold",reason!=null&&reason.Length>0?reason:state,state,detail,"0.2.0-candidate");
  };
 }
 /// <summary>
 /// Reads the current binding once. It requires the source authority to still treat its key as
 /// current for the grant, and requires origin, device, generation, binding, consent and epoch to
 /// match. Any null input or mismatch throws WORKER_BINDING_SOURCE_SCOPE. The returned instance is
 /// the snapshot that is later compared by reference.
 /// </summary>
 private static ControlBindingGrant Validate(IControlBindingAuthority control,SourceSigningAuthority sources,
 SourceGrant grant){
  ControlBindingGrant binding=control==null?null:control.Read();
  if (binding==null || sources==null || grant==null || !sources.Current(binding.Key,grant) ||
   binding.Key.Origin!=grant.Origin || binding.Key.Device!=grant.Device ||
   binding.Key.Generation!=grant.Generation || binding.Binding!=grant.Binding ||
   binding.Consent!=grant.Consent || binding.Epoch!=grant.Epoch)
   throw new IOException("WORKER_BINDING_SOURCE_SCOPE");
  return binding;
 }
 internal static BoundWorkerPipeline RestoreWindows(StartupContext context,InstallationBootstrapLease installation,
 IControlBindingAuthority control,IHeartbeatReportSource reports,SourceSigningAuthority sources,
 SourceGrant grant,IValidatedSummaryReader reader,ProvisioningTrust issuer,ReleaseAuthority release,
 Image current,Image good,Image helper){
  if (context==null || control==null) throw new IOException("STARTUP_CONTEXT_REQUIRED");
  ControlBindingGrant binding=Validate(control,sources,grant);
  context.Require(installation,binding,grant);
  // If control returns a different binding instance after the context check, the start is refused
  // rather than carried on with a stale snapshot.
  if (!Object.ReferenceEquals(control.Read(),binding)) throw new IOException("STARTUP_AUTHORITY_CHANGED");
  // OpenWindows validates again, so the binding is checked both before and after the context
  // requirement.
  return OpenWindows(control,context.Enrollment,reports,sources,grant,reader,issuer,release,current,good,helper);
 }
 internal static BoundWorkerPipeline OpenWindows(IControlBindingAuthority control,EnrollmentContext context,
 IHeartbeatReportSource reports,SourceSigningAuthority sources,SourceGrant grant,IValidatedSummaryReader reader,
 ProvisioningTrust issuer,ReleaseAuthority release,Image current,Image good,Image helper){
  return OpenWindowsCore(control,context,null,reports,sources,grant,reader,issuer,release,current,good,helper);
 }
 /// <summary>
 /// Helper path: the lease is required here, and the startup context is decoded later from bytes
 /// the broker reads.
 /// </summary>
 internal static BoundWorkerPipeline RestoreFromHelperWindows(InstallationBootstrapLease installation,
 IControlBindingAuthority control,IHeartbeatReportSource reports,SourceSigningAuthority sources,
 SourceGrant grant,IValidatedSummaryReader reader,ProvisioningTrust issuer,ReleaseAuthority release,
 Image current,Image good,Image helper){
  if (installation==null) throw new IOException("WORKER_INSTALL_REQUIRED");
  return OpenWindowsCore(control,null,installation,reports,sources,grant,reader,issuer,release,current,good,helper);
 }
 private static BoundWorkerPipeline OpenWindowsCore(IControlBindingAuthority control,EnrollmentContext context,
 InstallationBootstrapLease installation,IHeartbeatReportSource reports,SourceSigningAuthority sources,
 SourceGrant grant,IValidatedSummaryReader reader,ProvisioningTrust issuer,ReleaseAuthority release,
 Image current,Image good,Image helper){
  // Either an enrollment context or an installation lease must be present; every other provider
  // and a non-empty issuer id are required.
  if ((context==null && installation==null) || reports==null || reader==null || issuer==null ||
  issuer.Id==string.Empty || release==null || current==null || good==null || helper==null)
   throw new IOException("WORKER_PROVIDERS_REQUIRED");
  ControlBindingGrant binding=Validate(control,sources,grant);
  // Shared by the helper channel and the broker; it stays valid only while this binding snapshot
  // remains current.
  GrantPermit permit=new GrantPermit(control,binding,sources,grant);
  ServiceClock clock=new ServiceClock();
  // The checked cast throws OverflowException when the grant's consent does not fit in an int.
  SourcePermission observations=new SourcePermission(new SourceContext(grant.Device,grant.Generation,checked((int)grant.Consent)));
  // These locals record what this method still owns. Each is set to null once ownership passes on,
  // so the finally block closes only what remains.
  WindowsAuthorityChannel helperChannel=null;
  BrokerBindingLifecycleSource broker=null;
  EnrollmentHeartbeat heartbeat=null;
  WindowsSourceDataSigner signer=null;
  try{
   helperChannel=new WindowsAuthorityChannel(helper,permit);
   broker=new BrokerBindingLifecycleSource(helperChannel,new WindowsAppEvidenceSource(),current,good,issuer,release,
    permit,delegate(){ return (DateTime.UtcNow.Ticks-621355968000000000L)/10000000L; });
   helperChannel=null;// owned by broker
   if (installation!=null){
    // The stored startup record must match the lease, binding and grant before its enrollment
    // context is used.
    StartupContext restored=StartupContext.Decode(broker.ReadStartupBytes());
    restored.Require(installation,binding,grant);
    context=restored.Enrollment;
   }
   heartbeat=EnrollmentHeartbeat.OpenWindows(control,context,reports,observations,clock);
   signer=new WindowsSourceDataSigner(sources,binding.Key,sources,grant);
   BoundWorkerPipeline pipeline=Build(broker,heartbeat,control,sources,grant,reader,signer,ProductionCheckpointFactory.Windows(),issuer,observations,clock);
   // The pipeline now owns these objects, so the finally block must leave them alone.
   broker=null;heartbeat=null;signer=null;
   // Never fails the worker start if handler or write fails.
   try{
    DiagBeacon beacon=DiagBeacon.Bound(control,binding);
    pipeline.AttachBeacon(beacon);
    bool selftest=DiagBeacon.SelfTestArmed();
    WorkerDiagnostic.Write(350u,4,"beacon","COMPOSED",
     selftest?"SELFTEST_ARMED":"BEACON_READY",null);
    // Only an armed self-test sends the extra reachability report.
    if (selftest){
     beacon.Report("selftest","DIAG_SELFTEST",null,"beacon reachability self-test","0.2.0-candidate");
    }
   }catch(Exception error){
    WorkerDiagnostic.Write(350u,2,"beacon","FAILED",
     "BEACON_COMPOSE_FAIL",DiagnosticCode.Of(error));
   }
   return pipeline;
  }finally{
   // After a successful return every local here is null. A false close result throws
   // WORKER_FACTORY_CLOSE, and an exception thrown from finally replaces any exception already in
   // flight.
   if (signer!=null) signer.RequestStop();
   bool brokerClosed=CloseOnly.Try(broker);
   bool heartbeatClosed=CloseOnly.Try(heartbeat);
   bool helperClosed=CloseOnly.Try(helperChannel);
   if (!brokerClosed || !heartbeatClosed || !helperClosed) throw new IOException("WORKER_FACTORY_CLOSE");
  }
 }
 /// <summary>
 /// Uses the production transport by passing no HTTP handler factory.
 /// </summary>
 internal static BoundWorkerPipeline Build(BrokerBindingLifecycleSource broker,EnrollmentHeartbeat heartbeat,
 IControlBindingAuthority control,SourceSigningAuthority sources,SourceGrant grant,IValidatedSummaryReader reader,
 WindowsSourceDataSigner signer,IDataCheckpointFactory checkpoints,ProvisioningTrust issuer,SourcePermission observations,IMonotonicClock clock){
  return BuildCore(broker,heartbeat,control,sources,grant,reader,signer,checkpoints,issuer,observations,clock,null);
 }
 private static BoundWorkerPipeline BuildCore(BrokerBindingLifecycleSource broker,EnrollmentHeartbeat heartbeat,
 IControlBindingAuthority control,SourceSigningAuthority sources,SourceGrant grant,IValidatedSummaryReader reader,
 WindowsSourceDataSigner signer,IDataCheckpointFactory checkpoints,ProvisioningTrust issuer,SourcePermission observations,IMonotonicClock clock,ControlLifecycle.IHttpHandlerFactory http){
  // Build is callable on its own, so the scope is validated again here.
  ControlBindingGrant binding=Validate(control,sources,grant);
  if (broker==null || heartbeat==null || reader==null || signer==null || checkpoints==null || issuer==null ||
  issuer.Id==string.Empty || observations==null || clock==null) throw new IOException("WORKER_COMPOSITION_REQUIRED");
  // The constraint gets its own GrantPermit over the same snapshot, so data sessions stop being
  // permitted once the binding changes.
  SourceAuthorityConstraint constraint=new SourceAuthorityConstraint(sources,grant,observations,new GrantPermit(control,binding,sources,grant),clock);
  // Any supplied HTTP handler factory is refused.
  if (http!=null) throw new IOException("TEST_TRANSPORT_NOT_PRODUCT");
  ProductionDataSessionFactory connections=new ProductionDataSessionFactory(constraint,reader,signer,checkpoints);
  return new BoundWorkerPipeline(new BindingLifecycle(broker,issuer,heartbeat,clock,0,connections),signer);
 }
 /// <summary>
 /// Clears the shared beacon hook before disposing the beacon, so no report reaches a closed
 /// beacon. Beacon disposal errors are swallowed. The signer is then stopped and the lifecycle
 /// disposed.
 /// </summary>
 public void Dispose(){
  if (closed) return;
  closed=true;
  WorkerDiagnostic.Beacon=null;
  if (diag!=null){
   try{diag.Dispose();
   }catch{
   }
  }
  signer.RequestStop();
  Lifecycle.Dispose();
 }
 private sealed class GrantPermit : IControlPermit,IOperationGuard {
  private readonly IControlBindingAuthority control;
  private readonly ControlBindingGrant binding;
  private readonly SourceSigningAuthority sources;
  private readonly SourceGrant grant;
  internal GrantPermit(IControlBindingAuthority control,ControlBindingGrant binding,
  SourceSigningAuthority sources,SourceGrant grant){this.control=control;this.binding=binding;
   this.sources=sources;this.grant=grant;}
  /// <summary>
  /// Control is read before and after the Current check, so a binding swapped during that check is
  /// also rejected. Any exception counts as not valid.
  /// </summary>
  public bool Valid(){
   try{
    return Object.ReferenceEquals(control.Read(),binding) && sources.Current(binding.Key,grant) &&
     Object.ReferenceEquals(control.Read(),binding);
   }catch{
    return false;
   }
  }
  /// <summary>
  /// Applies the same rule as Valid.
  /// </summary>
  public bool Check(){return Valid();}
 }
}
}
