using System;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
/// <summary>
/// The rules the source-data root lease holds every handle to: the ProgramData path form, the
/// context bytes a grant must find in context.bin, and the security descriptor each kind of object
/// may carry.
/// </summary>
internal static class DataRootPolicy {
 const int RootAccess=0x1200AB, ContextAccess=0x120089, DataAccess=0x13019F;
 internal static readonly string WorkerSid=StageIdentity.WorkerSid;
 /// <summary>
 /// Refuses when the budget ran out or the permit no longer holds.
 /// </summary>
 internal static void Check(Budget budget,IControlPermit permit){
  if (budget==null || permit==null) throw new IOException("ROOT_PERMIT_REQUIRED");
  budget.Check();
  if (!permit.Valid()) throw new IOException("ROOT_PERMIT_LOST");
 }
 /// <summary>
 /// The path rule of the update storage root (WindowsStorageOs.LocalPath).
 /// </summary>
 internal static bool LocalPath(string p){return WindowsStorageOs.LocalPath(p);}
 /// <summary>
 /// The exact bytes context.bin holds for a grant: the ASCII text of the grant's authorization
 /// scope, the one the checkpoint is bound to (DurableDataCheckpoint.Scope), so a root written
 /// under one grant is refused under any other.
 /// </summary>
 internal static byte[] Context(SourceGrant grant){
  if (grant==null) throw new IOException("ROOT_CONTEXT_GRANT");
  return Encoding.ASCII.GetBytes(DurableDataCheckpoint.Scope(grant.Origin,grant.Device,grant.Generation,grant.Binding,grant.Mapping,grant.Consent,grant.Epoch));
 }
 internal static bool Equal(byte[] a,byte[] b){return a!=null && b!=null && AuthorityProtocol.Equal(a,b);}
 /// <summary>
 /// The SDDL the checkpoint's temporary file is created with: a protected DACL giving SYSTEM and
 /// the administrators full access and the worker service only what it opens that file with.
 /// </summary>
 internal static string Descriptor(DataRootKind kind){
  if (kind!=DataRootKind.Data) throw new IOException("ROOT_DESCRIPTOR_KIND");
  return "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x"+DataAccess.ToString("x",CultureInfo.InvariantCulture)+";;;"+WorkerSid+")";
 }
 static bool Trusted(SecurityIdentifier sid){
  return sid!=null && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
   sid.Value=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
 }
 /// <summary>
 /// Ancestors (the drive root and ProgramData) are held to the rule of the enrollment store, which
 /// pins the same chain (WindowsEnrollmentStore.AncestorDenial). The root, context and checkpoint
 /// need a trusted owner (the checkpoint may also be owned by the worker, which writes it) and may
 /// grant nothing beyond trusted principals and the worker service, the worker no more than that
 /// kind's access.
 /// Inherit-only entries do not apply to the object and are skipped.
 /// </summary>
 internal static void DescriptorValid(byte[] security,DataRootKind kind){
  RawSecurityDescriptor d;
  try{d=new RawSecurityDescriptor(security,0);
  }catch(Exception){throw new IOException("ROOT_DESCRIPTOR_FORMAT");}
  if (kind==DataRootKind.Ancestor){
   if (ControlLifecycle.WindowsEnrollmentStore.AncestorDenial(d)!=null) throw new IOException("ROOT_DESCRIPTOR_ANCESTOR");
   return;
  }
  bool worker=d.Owner!=null && (d.Owner.Value==WorkerSid || d.Owner.IsWellKnown(WellKnownSidType.LocalServiceSid));
  if (!Trusted(d.Owner) && !(kind==DataRootKind.Data && worker)) throw new IOException("ROOT_DESCRIPTOR_OWNER");
  if (d.DiscretionaryAcl==null) throw new IOException("ROOT_DESCRIPTOR_DACL");
  int allowed=kind==DataRootKind.Data?DataAccess:kind==DataRootKind.Context?ContextAccess:RootAccess;
  foreach (GenericAce item in d.DiscretionaryAcl){
   CommonAce ace=item as CommonAce;
   if (ace==null || ace.IsCallback) throw new IOException("ROOT_DESCRIPTOR_ACE");
   if ((ace.AceFlags&AceFlags.InheritOnly)!=0 || ace.AceQualifier!=AceQualifier.AccessAllowed || Trusted(ace.SecurityIdentifier)) continue;
   if (ace.SecurityIdentifier.Value!=WorkerSid || (ace.AccessMask&~allowed)!=0) throw new IOException("ROOT_DESCRIPTOR_GRANT");
  }
 }
}
}
