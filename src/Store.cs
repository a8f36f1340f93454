/*
 * Keeps custody of an installation root directory and checks a Windows service configuration
 * against fixed expectations. RootJournal creates a transaction file on a fresh root and tracks
 * each payload written through WriteNew by file identity and hash. Seal writes a protected owner
 * record, State moves the transaction through its stages, and RemovePayloads and ReleaseRoot take
 * the root apart. Every step can call Validate, which re-proves identities and periodically
 * re-hashes payloads. ServiceRoleProof validates an existing service snapshot, ServiceSidPolicy
 * configures a fresh service by readback, and OwnResidue clears an unsealed root that has no owner
 * record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace Selnevan.Bridge {
 /// <summary>
 /// Disposes the given stream once, after the timeout, unless Dispose runs first. Expired tells the
 /// caller whether the timeout fired. The timer is one-shot because its period is -1.
 /// </summary>
 internal sealed class PipeDeadline:IDisposable{
  private IDisposable target;
  private Timer timer;
  private bool expired,done,closing;
  private readonly object gate=new object();
  internal PipeDeadline(IDisposable stream,int milliseconds){if(stream==null||milliseconds<1){throw new ArgumentException("PIPE_DEADLINE");}target=stream;timer=new Timer(Fire,null,milliseconds,-1);}
  internal bool Expired{get{lock(gate){return expired;}}}
  private void Fire(object state){
   IDisposable current;
   // Clearing target under the lock means Fire disposes the stream at most once, and never after
   // Dispose has set done.
   lock(gate){if(done||target==null){return;}expired=true;closing=true;current=target;target=null;}
   // Errors from disposing the stream are swallowed. The finally block always clears closing and
   // wakes any Dispose that is waiting.
   try{current.Dispose();}catch(Exception){}finally{lock(gate){closing=false;Monitor.PulseAll(gate);}}
  }
  public void Dispose(){
   Timer current;
   // done is set first, so a timer callback that is queued but has not yet taken the lock returns
   // without touching the stream.
   lock(gate){if(done){return;}done=true;target=null;current=timer;timer=null;}
   if(current!=null){current.Dispose();}
   // Timer.Dispose does not wait for a running callback, so this waits until an in-flight Fire has
   // finished disposing the stream.
   lock(gate){while(closing){Monitor.Wait(gate);}}
  }
 }
 /// <summary>
 /// Applies the SID and delayed-start settings to a freshly created service once, then proves them
 /// by reading them back.
 /// </summary>
 internal sealed class ServiceSidPolicy{
  internal const uint DelayedStart=3,ServiceSidInfo=5;internal const int WorkerSidType=1;
  private readonly bool fresh;private readonly int delayed;private bool attempted,ready;
  internal ServiceSidPolicy(bool fresh):this(fresh,false){}
  private readonly object gate=new object();
  internal ServiceSidPolicy(bool fresh,bool helper){this.fresh=fresh;delayed=ServiceRoleProof.Delayed(helper);}
  /// <summary>
  /// Only the two known levels are accepted. The first query passes no buffer and must fail with
  /// 122 and a required size of 4. Only then is the 4-byte value read, with ownership re-validated
  /// around each OS call.
  /// </summary>
  internal static int Read(IServiceConfigurationOs os,uint level){
   if(level!=DelayedStart&&level!=ServiceSidInfo){throw new IOException("SERVICE_POLICY_LEVEL");}
   os.ValidateOwned();uint value;int error;
   bool size=os.QueryDword(level,null,0,out value,out error);
   if(size||error!=122||value!=4){throw new IOException("SERVICE_POLICY_PROBE");}
   byte[] bytes=new byte[4];os.ValidateOwned();
   if(!os.QueryDword(level,bytes,4,out value,out error)){throw new IOException("SERVICE_POLICY_READBACK");}
   os.ValidateOwned();
   // The result comes from the buffer bytes, not from the out value, which the probe step used as
   // the required size.
   return BitConverter.ToInt32(bytes,0);
  }
  internal void Configure(IServiceConfigurationOs os){
   lock(gate){
    // attempted is set before any OS call, so a failed attempt cannot be retried on this instance.
    // A non-fresh policy always refuses.
    if(!fresh||attempted){throw new IOException("FRESH_SERVICE_CONFIGURATION_REQUIRED");}
    attempted=true;
    // Order: ACL, then ownership tag, then delayed start, then SID type, with an ownership check
    // before each change. ready is set only after Verify's readback matches.
    os.ValidateOwned();os.SetAcl();os.ValidateOwned();os.Tag();os.ValidateOwned();os.SetDword(DelayedStart,delayed);
    os.ValidateOwned();os.SetDword(ServiceSidInfo,WorkerSidType);
    Verify(os);
    ready=true;
   }
  }
  private void Verify(IServiceConfigurationOs os){
   os.ValidateOwned();if(Read(os,ServiceSidInfo)!=WorkerSidType||Read(os,DelayedStart)!=delayed){throw new IOException("SERVICE_SID_OR_DELAY_MISMATCH");}os.ValidateOwned();
  }
  /// <summary>
  /// Re-reads both values on every call. Any mismatch clears ready, and because Configure cannot
  /// run again, every later call fails.
  /// </summary>
  internal void RequireReady(IServiceConfigurationOs os){
   lock(gate){
   if(!fresh||!ready){throw new IOException("SERVICE_CONFIGURATION_UNPROVEN");}
   try{Verify(os);}catch{ready=false;throw;}
  }}
 }
 /// <summary>
 /// Snapshot of an existing service's configuration. DelayedAuto, SidType and FailureNonCrash start
 /// at -1, which always fails Policy and Failure unless a real value was read.
 /// </summary>
 internal sealed class OwnedServiceConfig{
  internal uint Type;internal uint Start;internal uint ErrorControl;internal string Path;
  internal string Account;internal string Group;internal string Dependencies;internal byte[] Privileges;
  internal string Description;internal int DelayedAuto=-1;internal int SidType=-1;
  internal bool FailureActionsRead;internal bool FailureCommand;internal bool RebootMessage;
  internal uint FailureCount;internal uint FailureReset;
  internal uint[] FailureTypes;internal uint[] FailureDelays;
  internal int FailureNonCrash=-1;internal RawSecurityDescriptor Security;
 }
 /// <summary>
 /// Each check returns an empty string on success or an error code otherwise. Prove turns the first
 /// non-empty code into an exception.
 /// </summary>
 internal static class ServiceRoleProof{
  internal const uint OwnProcess=0x00000010,ErrorNormal=1,LegacyHelperStart=3,HelperResetSeconds=86400;
  internal const int LegacyWorkerDelayed=1;
  /// <summary>
  /// Both roles get start mode 2, and Delayed returns 0 for both.
  /// </summary>
  internal static uint StartMode(bool helper){return 2;}
  internal static string FreshStart(OwnedServiceConfig c,bool helper){return c!=null&&c.Start==StartMode(helper)?string.Empty:"SERVICE_START_MODE_INVALID";}
  internal static string Account(bool helper){return helper?"LocalSystem":@"NT AUTHORITY\LocalService";}
  internal static int Delayed(bool helper){return 0;}
  /// <summary>
  /// Owner and group are BA, and the DACL is protected with three allow grants: SY, BA, and the
  /// role's service SID with a narrower mask. Acl compares against this same string.
  /// </summary>
  internal static string Sddl(bool helper){return "O:BAG:BAD:P(A;;0xF01FF;;;SY)(A;;0xF01FF;;;BA)(A;;0x20085;;;"+WindowsServices.ServiceSid(helper)+")";}
  internal static string Tag(string token){return "SelnevanBridgeOwnership2:"+token;}
  internal static string Identity(OwnedServiceConfig c,bool helper,string executable){
   if(c==null){return "SERVICE_CONFIG_INVALID";}
   // The service must have no group or dependencies, the own-process type, normal error control
   // and the expected account (case-insensitive). The image path must be the executable in double
   // quotes, e.g. C:\B\BridgeService.exe must appear as "C:\B\BridgeService.exe". The start mode
   // must be 2, and a helper may also have 3.
   if(!string.IsNullOrEmpty(c.Group)||!string.IsNullOrEmpty(c.Dependencies)||c.Type!=OwnProcess||((c.Start!=StartMode(helper)&&(!helper||c.Start!=LegacyHelperStart))||c.ErrorControl!=ErrorNormal||c.Path!="\""+executable+"\""||!string.Equals(c.Account,Account(helper),StringComparison.OrdinalIgnoreCase))){return "FOREIGN_SERVICE_REJECTED";}
   return string.Empty;
  }
  internal static string Provenance(OwnedServiceConfig c,string token){return c.Description==Tag(token)?string.Empty:"SERVICE_PROVENANCE_MISMATCH";}
  internal static string Policy(OwnedServiceConfig c,bool helper){
   // The SID type must be 1. Delayed start must be 0, and a worker may also have 1.
   if(c.SidType!=ServiceSidPolicy.WorkerSidType||(c.DelayedAuto!=Delayed(helper)&&(helper||c.DelayedAuto!=LegacyWorkerDelayed))){return "SERVICE_SID_OR_DELAY";}
   var expected=Encoding.Unicode.GetBytes(WindowsServices.Privileges(helper));
   // Only a prefix match is checked, so extra bytes after the expected UTF-16 privilege list are
   // accepted.
   if(c.Privileges==null||c.Privileges.Length<expected.Length){return "SERVICE_PRIVILEGES_INVALID";}
   for(var i=0;i<expected.Length;i++){if(c.Privileges[i]!=expected[i]){return "SERVICE_PRIVILEGES_INVALID";}}
   // legacy=true lets a service with no failure actions pass.
   return Failure(c,helper,true);
  }
  /// <summary>
  /// Each getter returns a new array, so callers cannot change the reference values.
  /// </summary>
  internal static uint[] HelperRestartTypes{get{return new uint[]{1,1,0};}}
  internal static uint[] WorkerRestartTypes{get{return new uint[]{1,1,1};}}
  internal static uint[] WorkerRestartDelays{get{return new uint[]{5000,30000,60000};}}
  internal static uint[] RestartTypes(bool helper){return helper?HelperRestartTypes:WorkerRestartTypes;}
  internal static uint[] RestartDelays(bool helper){return helper?HelperRestartDelays:WorkerRestartDelays;}
  internal static uint[] HelperRestartDelays{get{return new uint[]{5000,30000,0};}}
  private static bool Same(uint[] a,uint[] b){if(a==null||b==null||a.Length!=b.Length){return false;}for(var i=0;i<a.Length;i++){if(a[i]!=b[i]){return false;}}return true;}
  internal static string Failure(OwnedServiceConfig c,bool helper,bool legacy){
   // Failure actions must have been read, with no command, no reboot message and the non-crash
   // flag at 0.
   if(c==null||!c.FailureActionsRead||c.FailureCommand||c.RebootMessage||c.FailureNonCrash!=0){return "SERVICE_REARM_FORBIDDEN";}
   // A worker needs exactly three actions of type 1, with delays of 5000, 30000 and 60000 ms and a
   // reset period of 86400 seconds. No actions at all is allowed only when legacy is true.
   if(!helper){if(c.FailureCount==0){return legacy?string.Empty:"SERVICE_WORKER_RESTART_INVALID";}if(c.FailureCount!=3||c.FailureReset!=HelperResetSeconds||!Same(c.FailureTypes,WorkerRestartTypes)||!Same(c.FailureDelays,WorkerRestartDelays)){return "SERVICE_WORKER_RESTART_INVALID";}return string.Empty;}
   if(c.FailureCount==0){return legacy?string.Empty:"SERVICE_HELPER_RESTART_INVALID";}
   // A helper needs types 1, 1, 0 with delays of 5000, 30000 and 0, and the same reset period.
   if(c.FailureCount!=3||c.FailureReset!=HelperResetSeconds||!Same(c.FailureTypes,HelperRestartTypes)||!Same(c.FailureDelays,HelperRestartDelays)){return "SERVICE_HELPER_RESTART_INVALID";}
   return string.Empty;
  }
  // This is the exact three-grant GenericAce identity also used by the fresh SDDL.
  internal static string Acl(OwnedServiceConfig c,bool helper){
   // The owner must be BA or SY, and the DACL must exist and be protected. The ACEs are then
   // compared index by index, so the order matters and any ACE that is not a CommonAce fails.
   if(c.Security==null||c.Security.Owner==null||((!c.Security.Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)&&!c.Security.Owner.IsWellKnown(WellKnownSidType.LocalSystemSid))||c.Security.DiscretionaryAcl==null||(c.Security.ControlFlags&ControlFlags.DiscretionaryAclProtected)==0)){return "SERVICE_ACL_INVALID";}
   var expected=new RawSecurityDescriptor(Sddl(helper));
   if(c.Security.DiscretionaryAcl.Count!=3){return "SERVICE_ACL_INVALID";}
   for(var i=0;i<3;i++){var actual=c.Security.DiscretionaryAcl[i] as CommonAce;var wanted=expected.DiscretionaryAcl[i] as CommonAce;if(actual==null||actual.AceFlags!=wanted.AceFlags||actual.AceQualifier!=wanted.AceQualifier||actual.AccessMask!=wanted.AccessMask||actual.SecurityIdentifier!=wanted.SecurityIdentifier){return "SERVICE_ACL_INVALID";}}
   return string.Empty;
  }
  /// <summary>
  /// Any code other than the empty string, including null, is thrown as the message.
  /// </summary>
  internal static void Require(string code){if(code!=string.Empty){throw new System.InvalidOperationException(code);}}
  /// <summary>
  /// Checks run in the order identity, provenance, policy, ACL, and stop at the first failure.
  /// </summary>
  internal static void Prove(OwnedServiceConfig c,bool helper,string executable,string token){Require(Identity(c,helper,executable));Require(Provenance(c,token));Require(Policy(c,helper));Require(Acl(c,helper));}
  internal static void RequireRole(bool fresh,bool configured){if(fresh&&!configured){throw new System.InvalidOperationException("SERVICE_ROLE_POLICY_UNPROVEN");}}
 }
 /// <summary>
 /// Abstract root directory used by the journal and residue cleaner. The defaults report no
 /// read-only pin and refuse root removal and listing. RootJournal.WriteNew reads CreatedFiles
 /// after Create, even when Create throws.
 /// </summary>
 internal abstract class RootAccess:IDisposable{
  internal readonly Dictionary<string,string> CreatedFiles=new Dictionary<string,string>();
  internal abstract string Path{get;}internal abstract string Identity{get;}internal abstract void Validate();internal abstract bool Exists(string name);
  internal abstract void Create(string name,byte[] data);internal abstract byte[] Read(string name);internal abstract void Rewrite(string name,byte[] data);
  internal abstract string FileIdentity(string name);internal abstract void Delete(string name,string identity);
  internal abstract byte[] Protect(byte[] value);internal abstract byte[] Unprotect(byte[] value);public abstract void Dispose();
  internal virtual string ReadOnlyPinToken(string name){return string.Empty;}
  internal virtual void ReleaseMutablePins(){}
  internal virtual bool RemoveEmptyRoot(){throw new NotSupportedException("ROOT_RELEASE_UNSUPPORTED");}
  internal virtual string[] Entries(){throw new NotSupportedException("ROOT_ENTRIES_UNSUPPORTED");}
  internal virtual bool DeletePending(string name){return false;}
 }
 internal static class OwnResidue{
  internal const string Pending="DELETE_PENDING";
  internal static readonly string[] Payloads=new[]{"BridgeService.exe","BridgeStage.exe","BridgeStatus.exe","BridgePackageSet.v1"};
  internal static readonly string[] States=new[]{"STAGING","REGISTERING","STARTING","INSTALLED_UNCONFIGURED","REMOVING","SERVICE_REMOVED","DUAL_STAGING","DUAL_REGISTERING","DUAL_STARTING","DUAL_INSTALLED_UNCONFIGURED","DUAL_REMOVING","DUAL_WORKER_REMOVED","DUAL_HELPER_REMOVED","DUAL_FORGETTING","DUAL_SERVICES_REMOVED","REMOVED_WITH_RESIDUE"};
  /// <summary>
  /// Removes what is left of an unsealed install. Returns null on full success, Pending when a
  /// deletion is still outstanding, or an error code that leaves everything in place.
  /// </summary>
  internal static string Clear(RootAccess fs,ICollection<string> payloadHashes){
   fs.Validate();string[] names=fs.Entries();
   if(names.Length>16){return "TOO_MANY_ENTRIES";}
   var identities=new Dictionary<string,string>();bool known=false,payloadsKnown=true,pending=false;
   foreach(var name in names){
    // Only the transaction file, the owner file and the four payload names are allowed. Any other
    // entry stops the cleanup.
    if(name!="transaction"&&name!="owner"&&Array.IndexOf(Payloads,name)<0){return "UNKNOWN_ENTRY";}
    if(!fs.Exists(name)){
     // An entry that is not a live file is tolerated only when it is pending deletion. The root is
     // then kept, and the result is Pending.
     if(fs.DeletePending(name)){pending=true;continue;}
     return "NOT_A_FILE";
    }
    // A live owner record means the root is sealed, so the cleanup is refused.
    if(name=="owner"){return "OWNER_PRESENT";}
    identities[name]=fs.FileIdentity(name);var bytes=fs.Read(name);
    // The transaction file must be at most 64 ASCII bytes and match one of the known States
    // exactly.
    if(name=="transaction"){if(bytes.Length>64){return "TRANSACTION_UNKNOWN";}var value=Encoding.ASCII.GetString(bytes);if(Array.IndexOf(States,value)<0){return "TRANSACTION_UNKNOWN";}known=true;}
    else if(payloadHashes==null||!payloadHashes.Contains(Product.Hash(bytes))){payloadsKnown=false;}
   }
   // Cleanup goes ahead if the transaction is known or if every payload's hash is in
   // payloadHashes. For example, "STAGING" plus an unrecognised BridgeService.exe is still
   // cleared.
   if(!known&&!payloadsKnown){return "PAYLOAD_UNKNOWN";}
   // Payloads are deleted before the transaction file, each by the identity read during the scan.
   foreach(var name in Payloads){if(identities.ContainsKey(name)){fs.Delete(name,identities[name]);}}
   if(identities.ContainsKey("transaction")){fs.Delete("transaction",identities["transaction"]);}
   if(pending){return OwnResidue.Pending;}
   return fs.RemoveEmptyRoot()?null:"ROOT_NOT_EMPTY";
  }
 }
 internal sealed class PayloadDeleteException:IOException{
  internal readonly string Detail;
  internal PayloadDeleteException(string code,string detail):base(code){Detail=detail;}
 }
 /// <summary>
 /// Run makes up to 11 attempts: the first, plus one after each of the 10 Backoff pauses, which
 /// total 9650 ms. It returns the attempt count. A non-retryable error throws PAYLOAD_DELETE_FAILED
 /// at once, and running out of retries throws PAYLOAD_DELETE_LOCKED.
 /// </summary>
 internal static class LockedDelete{
  internal const int AccessDenied=5,SharingViolation=32,LockViolation=33,DeletePending=303;
  internal static readonly int[] Backoff=new[]{50,100,200,300,500,800,1200,1500,2000,3000};
  internal static bool Retryable(int error){return error==SharingViolation||error==LockViolation||error==AccessDenied||error==DeletePending;}
  internal delegate int Attempt(int number,out string step);internal delegate void Pause(int milliseconds);
  internal static void Sleep(int milliseconds){System.Threading.Thread.Sleep(milliseconds);}
  internal static int Run(string name,Attempt attempt,Pause pause){
   for(var retry=0;;retry++){
    string step;var error=attempt(retry+1,out step);
    if(error==0){return retry+1;}
    // Detail reads e.g. "file=BridgeService.exe+step=open+win32=32+attempts=11".
    if(!Retryable(error)||retry>=Backoff.Length){throw new PayloadDeleteException(Retryable(error)?"PAYLOAD_DELETE_LOCKED":"PAYLOAD_DELETE_FAILED","file="+name+"+step="+step+"+win32="+error+"+attempts="+(retry+1));}
    pause(Backoff[retry]);
   }
  }
 }
 /// <summary>
 /// ids maps each owned name to its file identity, and hashes maps it to a content hash. The
 /// transaction file has an empty hash.
 /// </summary>
 internal sealed class RootJournal:IRootLease,IDualEvidence,IInstallationBootstrapRoot,IRootRelease,IMutablePinRelease{
  private readonly RootAccess fs;private readonly string token;private bool sealedRecord;private bool dual;private const string ReleasingState="DUAL_ROOT_RELEASING";
  private string ownerId;private bool releasing,released;
  private readonly Dictionary<string,string> ids=new Dictionary<string,string>(),hashes=new Dictionary<string,string>();
  // A full read and second pin proof populate custody at most every 200 seconds.
  private readonly Dictionary<string,string> verifiedPins=new Dictionary<string,string>();static readonly Stopwatch rehashClock=Stopwatch.StartNew();
  /// <summary>
  /// rehashedAt of -1 means no scan yet, so the first Validate always scans.
  /// </summary>
  internal static long RehashWindowMs=200000;long rehashedAt=-1;
  internal RootJournal(RootAccess access,bool fresh){
   fs=access;
   // A fresh root gets a 32-hex token and a STAGING transaction file. No owner record exists until
   // Seal.
   if(fresh){token=Guid.NewGuid().ToString("N");fs.Create("transaction",Encoding.ASCII.GetBytes("STAGING"));ids.Add("transaction",fs.FileIdentity("transaction"));return;}
   var record=Encoding.UTF8.GetString(fs.Unprotect(fs.Read("owner")));var lines=record.Split('\n');var helperDual=lines.Length==8&&lines[0]=="BRIDGE-OWNERSHIP-3-DUAL";var legacyDual=lines.Length==7&&lines[0]=="BRIDGE-OWNERSHIP-3-DUAL";dual=legacyDual||helperDual;if(!dual&&(lines.Length!=6||lines[0]!="BRIDGE-OWNERSHIP-2")||lines[1]!=fs.Identity||lines[2].Length!=32){throw new InvalidOperationException("OWNERSHIP_UNPROVEN");}token=lines[2];foreach(var c in token){if(!Uri.IsHexDigit(c)){throw new InvalidOperationException("OWNERSHIP_UNPROVEN");}}
   var names=helperDual?new[]{"transaction","BridgeService.exe","BridgeStatus.exe","BridgeStage.exe","BridgePackageSet.v1"}:dual?new[]{"transaction","BridgeService.exe","BridgeStatus.exe","BridgeStage.exe"}:new[]{"transaction","BridgeService.exe","BridgeStatus.exe"};ownerId=fs.FileIdentity("owner");
   // Entries follow the fixed order Seal writes, as name|identity|hash. The identity is 1 to 100
   // characters, the transaction hash is empty, and payload hashes are 64 hex characters.
   for(var i=0;i<names.Length;i++){var part=lines[i+3].Split('|');if(part.Length!=3||part[0]!=names[i]||part[1].Length<1||part[1].Length>100){throw new InvalidOperationException("OWNERSHIP_UNPROVEN");}if(i==0&&part[2]!=string.Empty){throw new InvalidOperationException("OWNERSHIP_UNPROVEN");}if(i>0){if(part[2].Length!=64){throw new InvalidOperationException("OWNERSHIP_UNPROVEN");}foreach(var c in part[2]){if(!Uri.IsHexDigit(c)){throw new InvalidOperationException("OWNERSHIP_UNPROVEN");}}}ids.Add(part[0],part[1]);hashes.Add(part[0],part[2]);}
   // A dual record without a transaction file means ReleaseRoot was interrupted. It is resumed
   // only if no payload remains, and ReadState then reports DUAL_ROOT_RELEASING.
   if(dual&&!fs.Exists("transaction")){foreach(var name in names){if(name!="transaction"&&fs.Exists(name)){throw new InvalidOperationException("OWNERSHIP_UNPROVEN");}}releasing=true;}
   sealedRecord=true;Validate();
  }
  public bool Dual{get{return dual;}}
  public void ReleaseMutablePins(){fs.ReleaseMutablePins();}
  /// <summary>
  /// Returns empty unless all three executables have a non-empty pin equal to one Validate recorded
  /// after a hash check. Otherwise it returns the root identity followed by "|name|pin" for each
  /// executable.
  /// </summary>
  public string SignatureCustodyProof(){
   Validate();if(!sealedRecord||!dual){return string.Empty;}var value=fs.Identity;
   foreach(var name in new[]{"BridgeService.exe","BridgeStage.exe","BridgeStatus.exe"}){
    var pin=fs.ReadOnlyPinToken(name);string proven;
    if(pin==string.Empty||!verifiedPins.TryGetValue(name,out proven)||pin!=proven){return string.Empty;}
    value+="|"+name+"|"+pin;
   }
   return value;
  }
  public InstallationBootstrap ReadBootstrap(){
   if(!sealedRecord||!dual){throw new IOException("BOOTSTRAP_DUAL_OWNERSHIP_REQUIRED");}Validate();
   // Only the DUAL_INSTALLED_UNCONFIGURED state yields a bootstrap, and the root is validated
   // before and after it is built.
   if(ReadState()!="DUAL_INSTALLED_UNCONFIGURED"){throw new IOException("BOOTSTRAP_INSTALL_INCOMPLETE");}
   var value=new InstallationBootstrap(fs.Identity,token,ids["BridgeService.exe"],ids["BridgeStage.exe"],hashes["BridgeService.exe"],hashes["BridgeStage.exe"],hashes["BridgeStatus.exe"]);Validate();return value;
  }
  public byte[] ReadPackageSet(){
   if(!sealedRecord||!dual){throw new IOException("BOOTSTRAP_DUAL_OWNERSHIP_REQUIRED");}Validate();
   // Returns null when no package set was recorded. Otherwise the content is hashed again on every
   // read.
   if(!ids.ContainsKey("BridgePackageSet.v1")){return null;}
   var bytes=fs.Read("BridgePackageSet.v1");if(Product.Hash(bytes)!=hashes["BridgePackageSet.v1"]){throw new IOException("PACKAGE_SET_CHANGED");}
   Validate();return bytes;
  }
  public string Path{get{return fs.Path;}}public string Transaction{get{return token;}}
  public void WriteNew(string name,byte[] bytes){
   if(name!="BridgeService.exe"&&name!="BridgeStage.exe"&&name!="BridgeStatus.exe"&&name!="BridgePackageSet.v1"){throw new InvalidOperationException("PAYLOAD_NAME");}
   // The limit is 8 MiB, i.e. 8388608 bytes.
   if(bytes==null||bytes.Length>8*1024*1024){throw new InvalidOperationException("PAYLOAD_SIZE");}
   fs.Validate();
   try{fs.Create(name,bytes);}
   finally{string identity;if(fs.CreatedFiles.TryGetValue(name,out identity)){ids.Add(name,identity);hashes.Add(name,Product.Hash(bytes));}}
  }
  /// <summary>
  /// BridgeService.exe and BridgeStatus.exe must have been written, or the dictionary lookups
  /// throw. The line order matches what the constructor parses.
  /// </summary>
  public void Seal(){
   Validate();
   var record="BRIDGE-OWNERSHIP-2"+"\n"+fs.Identity+"\n"+token+"\n"+"transaction"+"|"+ids["transaction"]+"|\n"+"BridgeService.exe"+"|"+ids["BridgeService.exe"]+"|"+hashes["BridgeService.exe"]+"\n"+"BridgeStatus.exe"+"|"+ids["BridgeStatus.exe"]+"|"+hashes["BridgeStatus.exe"];
   // A root becomes dual when BridgeStage.exe was written, and only a dual root may carry a
   // package set.
   dual=ids.ContainsKey("BridgeStage.exe");
   if(dual){
    record=record.Replace("BRIDGE-OWNERSHIP-2"+"\n","BRIDGE-OWNERSHIP-3-DUAL"+"\n")+"\n"+"BridgeStage.exe"+"|"+ids["BridgeStage.exe"]+"|"+hashes["BridgeStage.exe"];
   }
   if(ids.ContainsKey("BridgePackageSet.v1")){
    if(!dual){throw new InvalidOperationException("PACKAGE_SET_REQUIRES_DUAL");}
    record+="\n"+"BridgePackageSet.v1"+"|"+ids["BridgePackageSet.v1"]+"|"+hashes["BridgePackageSet.v1"];
   }
   // Once sealed, Validate also re-hashes payloads against the recorded hashes.
   fs.Create("owner",fs.Protect(Encoding.UTF8.GetBytes(record)));ownerId=fs.FileIdentity("owner");sealedRecord=true;
  }
  public void Validate(){
   if(released){throw new InvalidOperationException("ROOT_RELEASED");}fs.Validate();var state=ReadState();
   // In terminal states, payloads may be missing. The transaction file may be missing only while
   // releasing.
   bool terminal=state=="SERVICE_REMOVED"||state=="DUAL_SERVICES_REMOVED"||state=="REMOVED_WITH_RESIDUE"||state==ReleasingState;
   // unchecked keeps the difference from throwing. E.g. with the 200000 ms window, a scan at 0 s
   // skips hashing at 150 s and rescans at 200 s.
   var rescanRequired=rehashedAt<0||unchecked(rehashClock.ElapsedMilliseconds-rehashedAt)>=RehashWindowMs;
   foreach(var pair in ids){
    if(!fs.Exists(pair.Key)){
     if(terminal&&(pair.Key!="transaction"||releasing)){continue;}
     throw new InvalidOperationException("OWNED_FILE_MISSING");
    }if(fs.FileIdentity(pair.Key)!=pair.Value){throw new InvalidOperationException("FILE_IDENTITY_CHANGED");}
    if(sealedRecord&&pair.Key!="transaction"&&rescanRequired){
     // A file whose current pin equals its verified pin skips the full read.
     var pin=fs.ReadOnlyPinToken(pair.Key);string proven;bool pinned=pin!=string.Empty&&verifiedPins.TryGetValue(pair.Key,out proven)&&proven==pin;
     if(!pinned){
      // Otherwise the content is hashed, and the pin must read the same after hashing as before,
      // so the hash covers an unchanged file. Only a non-empty pin is remembered.
      if(Product.Hash(fs.Read(pair.Key))!=hashes[pair.Key]){throw new InvalidOperationException("PAYLOAD_CHANGED");}
      var second=fs.ReadOnlyPinToken(pair.Key);
      if(second!=pin){throw new InvalidOperationException("PAYLOAD_PIN_CHANGED");}
      if(pin!=string.Empty){verifiedPins[pair.Key]=pin;}
     }
    }
   }
   // The scan time moves only after every file has passed.
   if(rescanRequired){rehashedAt=rehashClock.ElapsedMilliseconds;}
  }
  public void State(string state){
   if(releasing||released){throw new InvalidOperationException("JOURNAL_RELEASED");}
   // A replaced transaction file is refused by comparing its identity before rewriting it.
   fs.Validate();if(fs.FileIdentity("transaction")!=ids["transaction"]){throw new InvalidOperationException("JOURNAL_REPLACED");}fs.Rewrite("transaction",Encoding.ASCII.GetBytes(state));
  }
  public string ReadState(){
   if(releasing){return ReleasingState;}
   // The 64-byte cap matches the limit OwnResidue applies.
   var data=fs.Read("transaction");if(data.Length>64){throw new InvalidOperationException("JOURNAL_INVALID");}return Encoding.ASCII.GetString(data);
  }
  public void RemovePayloads(){
   fs.Validate();
   foreach(var name in new[]{"BridgeService.exe","BridgeStage.exe","BridgeStatus.exe","BridgePackageSet.v1"}){
    // Only recorded files that still exist are deleted, each by its recorded identity.
    if(ids.ContainsKey(name)&&fs.Exists(name)){fs.Delete(name,ids[name]);}
   }
   var versions=System.IO.Path.Combine(fs.Path,"Versions");
   // Failures while deleting the Versions directory are ignored.
   if(Directory.Exists(versions)){try{Directory.Delete(versions,true);}catch(Exception){}}
  }
  public bool ReleaseRoot(){
   Validate();var state=ReadState();
   // Only a sealed dual root in REMOVED_WITH_RESIDUE, or one resuming a release, can be released,
   // and no payload may remain.
   if(!dual||!sealedRecord||(state!="REMOVED_WITH_RESIDUE"&&state!=ReleasingState)){throw new InvalidOperationException("ROOT_RELEASE_STATE");}
   foreach(var pair in ids){if(pair.Key!="transaction"&&fs.Exists(pair.Key)){throw new InvalidOperationException("ROOT_RELEASE_PAYLOAD_PRESENT");}}
   // The transaction file goes first. If the process stops before the owner record is deleted, the
   // constructor sees the missing transaction and resumes releasing.
   if(!releasing){fs.Delete("transaction",ids["transaction"]);releasing=true;}
   // The result is whatever RemoveEmptyRoot reports.
   fs.Delete("owner",ownerId);released=true;return fs.RemoveEmptyRoot();
  }
  public void Dispose(){fs.Dispose();}
 }
 internal sealed class WindowsRootStore:IRootStore,IRootResidueStore{
  #region IRootStore Members
  /// <summary>
  /// Acquire starts a fresh root and Open reads an existing sealed one. ClearOwnResidue disposes
  /// its access when it finishes.
  /// </summary>
  public IRootLease Acquire(string path){return OpenCore(path,true);}
  public string ClearOwnResidue(string path,ICollection<string> payloadHashes){using(var access=new WindowsRootAccess(path,false)){return OwnResidue.Clear(access,payloadHashes);}}
  public IRootLease Open(string path){return OpenCore(path,false);}
  #endregion
  /// <summary>
  /// If building the journal throws, the access is disposed here. On success the journal owns it
  /// and disposes it through its own Dispose.
  /// </summary>
  static IRootLease OpenCore(string path,bool fresh){var access=new WindowsRootAccess(path,fresh);try{return new RootJournal(access,fresh);}catch{access.Dispose();throw;}}
 }
}
