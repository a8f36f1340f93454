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
 // DELETE, WRITE_DAC, WRITE_OWNER, FILE_DELETE_CHILD, GENERIC_ALL, GENERIC_WRITE, MAXIMUM_ALLOWED:
 // any of these lets the holder rename, replace or re-permission a pinned folder.
 const int AncestorUnsafe=0x10000|0x40000|0x80000|0x40|0x10000000|0x40000000|0x02000000;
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
 /// Only drive-letter absolute paths of 4 to 220 characters, such as "C:\ProgramData", pass. Empty,
 /// "." and ".." segments, trailing dots or spaces and reserved characters fail.
 /// </summary>
 internal static bool LocalPath(string p){
  if (string.IsNullOrEmpty(p) || p.Length<4 || p.Length>220 || !char.IsLetter(p[0]) || p[0]>127 || p[1]!=':' || p[2]!='\\') return false;
  foreach (string part in p.Substring(3).Split('\\')){
   if (part.Length==0 || part=="." || part==".." || part.EndsWith(".") || part.EndsWith(" ")) return false;
   foreach (char c in part) if (c<32 || "/:\"*?<>|".IndexOf(c)>=0) return false;
  }
  return true;
 }
 /// <summary>
 /// The exact bytes context.bin holds for a grant: a domain string and every scope value of the
 /// grant, so a root written under one grant is refused under any other.
 /// </summary>
 internal static byte[] Context(SourceGrant grant){
  if (grant==null) throw new IOException("ROOT_CONTEXT_GRANT");
  using (var ms=new MemoryStream()) using (var w=new BinaryWriter(ms,new UTF8Encoding(false,true))){
   w.Write("Selnevan.SourceData.Context.1");w.Write(grant.Origin);w.Write(grant.Device);w.Write(grant.Generation);
   w.Write(grant.Binding);w.Write(grant.Mapping);w.Write(grant.Consent);w.Write(grant.Epoch);w.Flush();
   return ms.ToArray();
  }
 }
 /// <summary>
 /// Compares every byte, whatever the first difference, so the time does not tell where two
 /// values part.
 /// </summary>
 internal static bool Equal(byte[] a,byte[] b){
  if (a==null || b==null || a.Length!=b.Length) return false;
  int diff=0;
  for (int i=0;i<a.Length;i++) diff|=a[i]^b[i];
  return diff==0;
 }
 /// <summary>
 /// The SDDL a new object of the kind is created with: a protected DACL giving SYSTEM and the
 /// administrators full access and the worker service only what it opens that kind with.
 /// </summary>
 internal static string Descriptor(DataRootKind kind){
  int mask=kind==DataRootKind.Data?DataAccess:kind==DataRootKind.Context?ContextAccess:kind==DataRootKind.Root?RootAccess:0;
  if (mask==0) throw new IOException("ROOT_DESCRIPTOR_KIND");
  return "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x"+mask.ToString("x",CultureInfo.InvariantCulture)+";;;"+WorkerSid+")";
 }
 static bool Trusted(SecurityIdentifier sid){
  return sid!=null && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
   sid.Value=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
 }
 /// <summary>
 /// Ancestors need a trusted owner and no entry that lets an untrusted principal delete,
 /// re-permission or take the folder. The root, context and checkpoint need a trusted owner (the
 /// checkpoint may also be owned by the worker, which writes it) and may grant nothing beyond
 /// trusted principals and the worker service, the worker no more than that kind's access.
 /// Inherit-only entries do not apply to the object and are skipped.
 /// </summary>
 internal static void DescriptorValid(byte[] security,DataRootKind kind){
  RawSecurityDescriptor d;
  try{d=new RawSecurityDescriptor(security,0);
  }catch(Exception){throw new IOException("ROOT_DESCRIPTOR_FORMAT");}
  bool worker=d.Owner!=null && (d.Owner.Value==WorkerSid || d.Owner.IsWellKnown(WellKnownSidType.LocalServiceSid));
  if (!Trusted(d.Owner) && !(kind==DataRootKind.Data && worker)) throw new IOException("ROOT_DESCRIPTOR_OWNER");
  if (d.DiscretionaryAcl==null) throw new IOException("ROOT_DESCRIPTOR_DACL");
  int allowed=kind==DataRootKind.Data?DataAccess:kind==DataRootKind.Context?ContextAccess:RootAccess;
  foreach (GenericAce item in d.DiscretionaryAcl){
   CommonAce ace=item as CommonAce;
   if (ace==null || ace.IsCallback) throw new IOException("ROOT_DESCRIPTOR_ACE");
   if ((ace.AceFlags&AceFlags.InheritOnly)!=0 || ace.AceQualifier!=AceQualifier.AccessAllowed || Trusted(ace.SecurityIdentifier)) continue;
   if (kind==DataRootKind.Ancestor){
    if ((ace.AccessMask&AncestorUnsafe)!=0) throw new IOException("ROOT_DESCRIPTOR_ANCESTOR");
    continue;
   }
   if (ace.SecurityIdentifier.Value!=WorkerSid || (ace.AccessMask&~allowed)!=0) throw new IOException("ROOT_DESCRIPTOR_GRANT");
  }
 }
}
}
