using System;
using System.IO;
using Selnevan.Bridge.ControlClient;

namespace Selnevan.Bridge {
/// <summary>
/// Holds the source export to its grant: valid only while the pipeline permit holds, the signing
/// authority still holds this exact grant and the control observations allow the grant's scope now.
/// </summary>
internal sealed class SourceAuthorityConstraint : IControlPermit {
 internal readonly SourceSigningAuthority Sources;
 internal readonly SourceGrant Grant;
 private readonly SourcePermission observations;
 private readonly IControlPermit permit;
 private readonly IMonotonicClock clock;
 private readonly SourceContext scope;
 internal SourceAuthorityConstraint(SourceSigningAuthority sources,SourceGrant grant,SourcePermission observations,
 IControlPermit permit,IMonotonicClock clock){
  if (sources==null || grant==null || observations==null || permit==null || clock==null) throw new IOException("SOURCE_CONSTRAINT_REQUIRED");
  Sources=sources;Grant=grant;this.observations=observations;this.permit=permit;this.clock=clock;
  scope=new SourceContext(grant.Device,grant.Generation,checked((int)grant.Consent));
 }
 public bool Valid(){
  try{
   return permit.Valid() && Object.ReferenceEquals(((ISourceAuthority)Sources).Read(),Grant) &&
    observations.Allows(clock.Milliseconds,true,scope) && permit.Valid();
  }catch{
   // Any exception from the authorities counts as an invalid permit.
   return false;
  }
 }
 /// <summary>
 /// The local binding a session opens under must carry the grant's binding, epoch and consent.
 /// </summary>
 internal void Require(Selnevan.Bridge.Updates.Authority binding){
  if (binding==null || binding.Binding!=Grant.Binding || binding.Epoch!=Grant.Epoch || binding.Consent!=Grant.Consent || !Valid())
   throw new IOException("SOURCE_AUTHORITY_SCOPE");
 }
}
/// <summary>
/// Opens one data session per bound loop: the grant's checkpoint, the validated summary adapter and
/// the signed source-data transport, joined in a DataPump that runs under both the loop's permit and
/// the source constraint.
/// </summary>
internal sealed class ProductionDataSessionFactory : IDataSessionFactory {
 private readonly SourceAuthorityConstraint constraint;
 private readonly IValidatedSummaryReader reader;
 private readonly WindowsSourceDataSigner signer;
 private readonly IDataCheckpointFactory checkpoints;
 internal ProductionDataSessionFactory(SourceAuthorityConstraint constraint,IValidatedSummaryReader reader,
 WindowsSourceDataSigner signer,IDataCheckpointFactory checkpoints){
  if (constraint==null || reader==null || signer==null || checkpoints==null) throw new IOException("SOURCE_SESSION_REQUIRED");
  this.constraint=constraint;this.reader=reader;this.signer=signer;this.checkpoints=checkpoints;
 }
 public DataSession Open(Selnevan.Bridge.Updates.Authority binding,IControlPermit permit){
  if (permit==null || !permit.Valid()) throw new IOException("SOURCE_SESSION_PERMIT");
  constraint.Require(binding);
  SourceGrant grant=constraint.Grant;
  IControlPermit joined=new BothPermit(permit,constraint);
  DurableDataCheckpoint checkpoint=checkpoints.Open(grant,joined);
  if (checkpoint==null) throw new IOException("SOURCE_CHECKPOINT_REQUIRED");
  try{
   ValidatedSummaryAdapter adapter=new ValidatedSummaryAdapter(grant,constraint.Sources,reader);
   SourceDataRuntime transport=new SourceDataRuntime(grant.Origin,grant.Device,grant.Generation,grant.Binding,signer);
   return new DataSession(new DataPump(grant.Binding,adapter,transport,transport,checkpoint),checkpoint,joined);
  }catch{
   checkpoint.Dispose();
   throw;
  }
 }
 private sealed class BothPermit : IControlPermit {
  private readonly IControlPermit first,second;
  internal BothPermit(IControlPermit first,IControlPermit second){this.first=first;this.second=second;}
  public bool Valid(){return first.Valid() && second.Valid() && first.Valid();}
 }
}
/// <summary>
/// Opens the grant's durable checkpoint in the pinned ProgramData root. The root, context and
/// checkpoint must already exist: the lease only ever replaces the checkpoint.
/// </summary>
internal sealed class ProductionCheckpointFactory : IDataCheckpointFactory {
 private readonly IDataRootOs os;
 internal ProductionCheckpointFactory(IDataRootOs os){
  if (os==null) throw new ArgumentNullException("os");
  this.os=os;
 }
 internal static ProductionCheckpointFactory Windows(){return new ProductionCheckpointFactory(new NativeDataRootOs());}
 public DurableDataCheckpoint Open(SourceGrant grant,IControlPermit permit){
  if (grant==null || permit==null) throw new IOException("SOURCE_CHECKPOINT_SCOPE");
  WindowsDataRootLease lease=new WindowsDataRootLease(os,grant,permit);
  try{
   return DurableDataCheckpoint.OpenProduction(lease,grant.Origin,grant.Device,grant.Generation,grant.Binding,permit,false,
    grant.Mapping,grant.Consent,grant.Epoch);
  }catch{
   lease.Dispose();
   throw;
  }
 }
}
}
