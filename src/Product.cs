/*
 * Gates and runs a local bridge service: it classifies the host OS, steps a setup wizard, reads
 * batches under time and CPU budgets into a capped on-disk outbox, deletes local pairing residues,
 * and installs or removes the service through a recorded state journal. Worker.Tick builds a
 * Budget, passes the outbox cursor to the reader, checks the budget, then commits the batch, so
 * the cursor moves only after the outbox file is rewritten. Installer records STAGING,
 * REGISTERING, STARTING and INSTALLED_UNCONFIGURED, and on failure or removal SERVICE_REMOVED then
 * REMOVED_WITH_RESIDUE; Remove reads that state back and resumes from it. SetupOutcome turns
 * outcome strings into process exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Selnevan.Bridge
{
 internal static class Product
 {
  internal const string ServiceName="SelnevanBridge";internal const string Version="0.2.0-candidate";internal const string Unconfigured="UNCONFIGURED: enrollment, scoped consent and POS mapping not verified";
  /// <summary>
  /// Produces the SHA-256 digest as 64 lowercase hex characters with no separators.
  /// </summary>
  internal static string Hash(byte[] bytes){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-",string.Empty).ToLowerInvariant();}
 }
 internal sealed class Target
 {
  internal readonly string Architecture,State;
  /// <summary>
  /// A host passes only as a workstation on 6.1 build 7601 or later, or 10.0 build 14393 or later,
  /// on x86 or x64, and builds 22000 and up must be x64; e.g. 10.0.22000 x86 is UNSUPPORTED while
  /// 10.0.19045 x86 passes. Even a passing host is only marked TARGET_UNVERIFIED.
  /// </summary>
  internal Target(int major,int minor,int build,string arch,bool workstation){Architecture=arch;bool supportedVersion=(major==6&&minor==1&&build>=7601)||(major==10&&minor==0&&build>=14393);bool supported=arch=="x86"||arch=="x64";State=workstation&&supportedVersion&&supported&&!(major==10&&build>=22000&&arch!="x64")?"TARGET_UNVERIFIED":"UNSUPPORTED";}
  /// <summary>
  /// The official-api route needs no components, the unconfigured route yields three executable
  /// names with the architecture added to the service and stage names, and any other route throws.
  /// </summary>
  internal string[]Components(string route){if(State!="TARGET_UNVERIFIED")throw new InvalidOperationException("UNSUPPORTED_TARGET");if(route=="official-api")return new string[0];if(route!="unconfigured")throw new InvalidOperationException("MAPPING_UNVERIFIED");return new [] {"BridgeService."+Architecture+".exe","BridgeStatus.exe","BridgeStage."+Architecture+".exe"};}
 }
 internal sealed class WizardState
 {
  /// <summary>
  /// Step runs from 1 to 4.
  /// </summary>
  internal bool DiscoveryConsent;internal int Step=1;
  /// <summary>
  /// Only leaving step 2 needs consent; Next at step 4 stays at 4 without error.
  /// </summary>
  internal void Next(){if(Step==2&&!DiscoveryConsent)throw new InvalidOperationException("DISCOVERY_CONSENT_REQUIRED");if(Step<4)Step++;}
  internal void Back(){if(Step>1)Step--;}
  internal string Binding{get{return "UNCONFIGURED";}}internal string LastConfirmedSync{get{return "UNKNOWN";}}
 }
 internal sealed class Budget
 {
  /// <summary>
  /// Default budget is 500 ms wall and 50 ms CPU, the data cycle 30000 and 3000. A batch holds at
  /// most 32 rows and 65536 bytes; the outbox at most 128 records and 1048576 bytes.
  /// </summary>
  internal const int Rows=32,Bytes=65536,QueryMilliseconds=200,CycleMilliseconds=500,CpuMilliseconds=50,DataCycleMilliseconds=30000,DataCpuMilliseconds=3000,QueueRecords=128,QueueBytes=1048576;
  private readonly System.Diagnostics.Stopwatch wall=Stopwatch.StartNew();
  /// <summary>
  /// CPU baseline is taken at construction, so Check counts CPU used by the whole process since
  /// then, not just this work.
  /// </summary>
  private readonly TimeSpan cpu=Process.GetCurrentProcess().TotalProcessorTime;
  private readonly int wallLimit,cpuLimit;
  internal Budget():this(CycleMilliseconds,CpuMilliseconds){}
  internal static Budget DataCycle(){return new Budget(DataCycleMilliseconds,DataCpuMilliseconds);}
  private Budget(int wallMilliseconds,int cpuMilliseconds){if(wallMilliseconds<1||cpuMilliseconds<1)throw new ArgumentException("BUDGET_LIMIT");wallLimit=wallMilliseconds;cpuLimit=cpuMilliseconds;}
  /// <summary>
  /// Check only throws once a limit is strictly exceeded (501 ms fails, 500 ms passes) and must be
  /// called by the caller; it does not stop running work.
  /// </summary>
  internal void Check(){if(wall.ElapsedMilliseconds>wallLimit||(Process.GetCurrentProcess().TotalProcessorTime-cpu).TotalMilliseconds>cpuLimit)throw new InvalidOperationException("BUDGET_DEFERRED");}
 }
 internal sealed class Batch
 {
  /// <summary>
  /// Cursor is where reading resumes after this batch; the outbox requires it to grow strictly.
  /// </summary>
  internal readonly byte[]Data;internal readonly long Cursor;internal readonly int Rows;
  internal Batch(byte[] data,long cursor,int rows){Data=data;Cursor=cursor;Rows=rows;}
 }
 internal sealed class UnconfiguredReader : IReader
 {
  public UnconfiguredReader(){}
  /// <summary>
  /// Always throws, so a worker using this reader always falls into backoff.
  /// </summary>
  public Batch Read(long cursor,Budget budget){throw new InvalidOperationException("UNCONFIGURED: enrollment, scoped consent and POS mapping not verified");}
 }
 internal sealed class BoundedOutbox : IOutbox
 {
  /// <summary>
  /// records and bytes mirror the file's records; cursor is the last committed batch cursor, 0 when
  /// no file exists.
  /// </summary>
  private long cursor;private int bytes;private readonly string path;private readonly System.Collections.Generic.List<byte[]>records=new System.Collections.Generic.List<byte[]>();
  /// <summary>
  /// The file layout is an int32 marker, an int64 cursor, an int32 count and count length-prefixed
  /// records. A bad marker, negative cursor, too many or oversized records, a short read or
  /// trailing bytes all throw QUEUE_CORRUPT.
  /// </summary>
  internal BoundedOutbox(string root){SafePaths.Check(root);path=Path.Combine(root,"outbox.bin");if(File.Exists(path)){SafePaths.Check(path);var info=new FileInfo(path);if(info.Length>1052672L)throw new InvalidOperationException("QUEUE_CORRUPT");using(var reader=new BinaryReader(File.OpenRead(path))){if(reader.ReadInt32()!=0x53425131)throw new InvalidOperationException("QUEUE_CORRUPT");cursor=reader.ReadInt64();int count=reader.ReadInt32();if(cursor<0||count<0||count>Budget.QueueRecords)throw new InvalidOperationException("QUEUE_CORRUPT");for(int i=0;i<count;i++){int length=reader.ReadInt32();if(length<1||length>Budget.Bytes||bytes+length>Budget.QueueBytes)throw new InvalidOperationException("QUEUE_CORRUPT");var data=reader.ReadBytes(length);if(data.Length!=length)throw new InvalidOperationException("QUEUE_CORRUPT");records.Add(data);bytes+=length;}if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidOperationException("QUEUE_CORRUPT");}}}
  public long Cursor{get{return cursor;}}
  /// <summary>
  /// The whole queue plus the new record is written to outbox.bin.new, which CreateNew refuses if
  /// it already exists, then swapped in by Replace or Move. In-memory state and cursor change only
  /// after the swap, so any failure leaves the cursor where it was. A full queue rejects the batch
  /// rather than dropping records, and the stored data is a copy.
  /// </summary>
  public void Commit(Batch b){if(b==null||b.Data==null||b.Data.Length<1||b.Data.Length>Budget.Bytes||b.Rows<1||b.Rows>Budget.Rows||b.Cursor<=cursor)throw new InvalidOperationException("BATCH_REJECTED");if(records.Count>=Budget.QueueRecords||bytes+b.Data.Length>Budget.QueueBytes)throw new InvalidOperationException("QUEUE_FULL_NO_CURSOR_ADVANCE");string temp=path+".new";SafePaths.Check(path);SafePaths.Check(temp);using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var writer=new BinaryWriter(stream)){writer.Write(0x53425131);writer.Write(b.Cursor);writer.Write(records.Count+1);foreach(var item in records){writer.Write(item.Length);writer.Write(item);}writer.Write(b.Data.Length);writer.Write(b.Data);writer.Flush();stream.Flush();}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);records.Add((byte[])b.Data.Clone());bytes+=b.Data.Length;cursor=b.Cursor;}
 }
 internal sealed class Worker
 {
  /// <summary>
  /// active makes a reentrant Tick return OVERLAP_DEFERRED; failures counts consecutive errors,
  /// capped at 7.
  /// </summary>
  private readonly IReader reader;private readonly IOutbox queue;private int failures;private bool active;
  internal string State="UNCONFIGURED: enrollment, scoped consent and POS mapping not verified";
  internal int DelaySeconds=120;
  internal Worker(IReader r,IOutbox q){reader=r;queue=q;}
  /// <summary>
  /// Unauthorized waits 300 s and leaves failures as is; success resets to a 30 s delay. Each error
  /// doubles the delay as 30 × 2^failures, capped at 3600: 60, 120, 240, 480, 960, 1920, then 3600
  /// for the sixth and seventh. A read that overruns its budget is dropped before commit.
  /// </summary>
  internal void Tick(bool authorized){if(active){State="OVERLAP_DEFERRED";return;}active=true;try{if(!authorized){State="UNCONFIGURED: enrollment, scoped consent and POS mapping not verified";DelaySeconds=300;return;}var budget=new Budget();var batch=reader.Read(queue.Cursor,budget);budget.Check();queue.Commit(batch);failures=0;DelaySeconds=30;State="QUEUED_NOT_CONFIRMED";}catch(Exception){failures=Math.Min(failures+1,7);DelaySeconds=Math.Min(3600,30*(1<<failures));State="BLOCKED_OR_BACKOFF_NO_ACK";}finally{active=false;}}
 }
 internal static class SafePaths
 {
  /// <summary>
  /// Walks from the full path up through every ancestor until GetDirectoryName gives null at the
  /// root, throwing if any existing component is a reparse point; missing components are skipped,
  /// so a path can be checked before it is created.
  /// </summary>
  internal static void Check(string path){string full=Path.GetFullPath(path);for(string current=full;current!=null&&current.Length>0;current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("REPARSE_POINT_REJECTED");}
  /// <summary>
  /// Only six fixed names pass, and both the root and the combined path are checked.
  /// </summary>
  internal static string Child(string root,string name){if(name!="BridgeService.exe"&&name!="BridgeStage.exe"&&name!="BridgeStatus.exe"&&name!="transaction"&&name!="owner"&&name!="BridgePackageSet.v1")throw new InvalidOperationException("PATH_NOT_ALLOWLISTED");Check(root);string p=Path.Combine(root,name);Check(p);return p;}
 }
 internal static class HelperForget
 {
  internal const string Argument="SelnevanBridge.ForgetLocalPairing.v1";
  internal const int Forgotten=0x20005300,Failed=0x20005301,IdentityRefused=0x20005302,UnknownResidue=0x20005303,DeleteUnverified=0x20005304,ResetBound=0x20005305,DrainUnconfirmed=0x20005310,RuntimeFaulted=0x20005311;
  /// <summary>
  /// Accepts only when the state read after exit is 1 and the exit code has not changed; the
  /// unchecked cast turns codes of 0x80000000 and above into negative ints.
  /// </summary>
  internal static int OneShotExit(uint stoppedExit,uint stateAfterExit,uint exitAfterExit){if(stateAfterExit!=1u||exitAfterExit!=stoppedExit)throw new InvalidOperationException("ONE_SHOT_RESTARTED");return unchecked((int)stoppedExit);}
 }
 internal sealed class HelperForgetFailedException : System.IO.IOException
 {
  internal readonly int Code;
  internal HelperForgetFailedException(int code):base("HELPER_FORGET_FAILED"){Code=code;}
 }
 internal sealed class ForgetResidueException : System.IO.IOException
 {
  internal readonly int Code;
  internal ForgetResidueException(int code,string reason):base(reason){Code=code;}
 }
 internal static class LocalPairingForget
 {
  /// <summary>
  /// Residues is the bound list followed by the unbound list, and deletion follows this order.
  /// </summary>
  internal static readonly string[] Residues={"InitialBinding","StartupContext","PublishedHead","LocalAnchor","ActivationJournal","EnrollmentStore","DeviceKey","LocalInitialize"};
  internal static readonly string[] BoundResidues={"InitialBinding","StartupContext","PublishedHead","LocalAnchor","ActivationJournal"};
  internal static readonly string[] UnboundResidues={"EnrollmentStore","DeviceKey","LocalInitialize"};
  internal static int Run(ILocalPairingForgetOs os,out string reason){return Delete(os,Residues,out reason);}
  /// <summary>
  /// Refuses with ResetBound, before deleting anything, if any bound residue exists; only then
  /// deletes the unbound ones.
  /// </summary>
  internal static int ResetUnbound(ILocalPairingForgetOs os,out string reason)
  {
   reason="FORGOTTEN";
   if(os==null){reason="FORGET_OS_MISSING";return HelperForget.Failed;}
   foreach(var name in BoundResidues)
   {
    try{if(os.Exists(name)){reason="RESET_BOUND_RESIDUE:"+name;return HelperForget.ResetBound;}}
    catch(ForgetResidueException e){reason=e.Message+":"+name;return e.Code;}
    catch(Exception e){reason="FORGET_FAILED:"+name+":"+e.GetType().Name;return HelperForget.Failed;}
   }
   return Delete(os,UnboundResidues,out reason);
  }
  /// <summary>
  /// Each existing name is deleted and checked again; the first failure stops the loop while
  /// earlier deletions remain, and names already gone are skipped, so a rerun picks up where it
  /// stopped. A residue exception keeps its own code and message; any other error returns Failed
  /// with its type name.
  /// </summary>
  private static int Delete(ILocalPairingForgetOs os,string[]residues,out string reason)
  {
   reason="FORGOTTEN";
   if(os==null){reason="FORGET_OS_MISSING";return HelperForget.Failed;}
   foreach(var name in residues){
    try{
     if(!os.Exists(name))continue;
     os.Delete(name);
     if(os.Exists(name)){reason="FORGET_DELETE_UNVERIFIED:"+name;return HelperForget.DeleteUnverified;}
    }
    catch(ForgetResidueException e){reason=e.Message+":"+name;return e.Code;}
    catch(Exception e){reason="FORGET_FAILED:"+name+":"+e.GetType().Name;return HelperForget.Failed;}
   }
   return HelperForget.Forgotten;
  }
 }
 internal sealed class Installer
 {
  private readonly string root;private readonly IServiceOps service;private readonly ITrust trust;private readonly IRootStore roots;
  internal Installer(string r,IServiceOps s,ITrust t):this(r,s,t,new WindowsRootStore()){}
  internal Installer(string r,IServiceOps s,ITrust t,IRootStore files)
  {
   if(!AbsoluteArgument(r,WindowsAcl.IsWindows))throw new InvalidOperationException("ABSOLUTE_ROOT_REQUIRED");
   root=Path.GetFullPath(r);service=s;trust=t;roots=files;
  }
  /// <summary>
  /// On Windows only a drive-letter path such as C:\B is accepted; C:\ alone (length 3), relative
  /// and UNC paths fail. Elsewhere any rooted path passes.
  /// </summary>
  internal static bool AbsoluteArgument(string path,bool windows)
  {
   if(string.IsNullOrEmpty(path))return false;
   if(!windows)return Path.IsPathRooted(path);
   return path.Length>=4&&((path[0]>='A'&&path[0]<='Z')||(path[0]>='a'&&path[0]<='z'))&&path[1]==':'&&path[2]=='\\';
  }
  internal void Install(byte[] serviceBytes,byte[] uiBytes)
  {
   // Install runs only on a clean machine: no root folder and no existing service.
   if(Directory.Exists(root)||service.Exists())throw new InvalidOperationException("EXISTING_INSTALL_REQUIRES_REVIEWED_REPAIR");
   using(var txn=roots.Acquire(root))
   {
    IServiceLease owned=null;
    try
    {
     txn.State("STAGING");
     txn.WriteNew("BridgeService.exe",serviceBytes);txn.WriteNew("BridgeStatus.exe",uiBytes);
     // Payloads are written, validated and trust-checked before sealing, so registration only ever
     // points at verified files.
     txn.Validate();trust.Verify(SafePaths.Child(root,"BridgeService.exe"));trust.Verify(SafePaths.Child(root,"BridgeStatus.exe"));txn.Seal();
     txn.State("REGISTERING");
     // Each State call is recorded before its step, so Remove can tell how far a crashed install
     // got.
     owned=service.Create(SafePaths.Child(root,"BridgeService.exe"),txn.Transaction);txn.Validate();owned.Configure();txn.State("STARTING");owned.Start();if(!owned.Running())throw new InvalidOperationException("SERVICE_HEALTH_FAILED");
     txn.State("INSTALLED_UNCONFIGURED");
    }
    catch
    {
     // On any failure the created service is stopped and deleted, payloads removed, the journal
     // set to REMOVED_WITH_RESIDUE and the first exception rethrown; an error during cleanup
     // replaces it.
     txn.Validate();
     if(owned!=null)owned.StopDelete();
     txn.State("SERVICE_REMOVED");
     txn.RemovePayloads();
     txn.State("REMOVED_WITH_RESIDUE");
     throw;
    }
    finally{if(owned!=null)owned.Dispose();}
   }
  }
  internal void Recover(){Remove(true);}
  internal void Uninstall(){Remove(false);}
  /// <summary>
  /// Resumes from the journal: a finished removal does nothing, SERVICE_REMOVED only removes
  /// payloads, and recovery leaves a completed install alone. STAGING or any unknown state throws
  /// JOURNAL_INVALID. REMOVING is recorded before the stop so an interrupted run can retry, and a
  /// null lease skips the stop.
  /// </summary>
  private void Remove(bool recovery)
  {
   using(var txn=roots.Open(root))
   {
    txn.Validate();
    string state=txn.ReadState();
    if(state=="REMOVED_WITH_RESIDUE")return;
    if(state=="SERVICE_REMOVED"){txn.RemovePayloads();txn.State("REMOVED_WITH_RESIDUE");return;}
    if(recovery&&state=="INSTALLED_UNCONFIGURED")return;
    if(state!="REGISTERING"&&state!="STARTING"&&state!="INSTALLED_UNCONFIGURED"&&state!="REMOVING")throw new InvalidOperationException("JOURNAL_INVALID");
    trust.Verify(SafePaths.Child(root,"BridgeService.exe"));trust.Verify(SafePaths.Child(root,"BridgeStatus.exe"));
    using(IServiceLease owned=service.OpenOwned(SafePaths.Child(root,"BridgeService.exe"),txn.Transaction))
    {
     txn.State("REMOVING");
     if(owned!=null)owned.StopDelete();
     txn.State("SERVICE_REMOVED");
     txn.Validate();txn.RemovePayloads();txn.State("REMOVED_WITH_RESIDUE");
    }
   }
  }
 }
 internal sealed class ServiceNotAcquiredException:System.IO.IOException{internal ServiceNotAcquiredException():base("SERVICE_NOT_ACQUIRED"){}}
 internal static class SetupOutcome
 {
  internal const string Installed="INSTALLED_UNCONFIGURED",Preserved="INSTALLED_UNCONFIGURED_UNCHANGED",Removed="REMOVED",NotInstalled="NOT_INSTALLED",PairingRetained="REMOVED_PAIRING_RESIDUE_RETAINED",ForeignResidue="ROOT_FOREIGN_RESIDUE",ResidueDeletePending="ROOT_RESIDUE_DELETE_PENDING";
  /// <summary>
  /// Success outcomes give 0, known holds and failures 20 to 28, and any other string 10; several
  /// outcomes share a code, e.g. SERVICE_STOP_TIMEOUT and ResidueDeletePending both give 23.
  /// PairingRetained and ForeignResidue are not 0.
  /// </summary>
  internal static int Exit(string code)
  {
   switch(code)
   {
    case Installed:case Preserved:case Removed:case NotInstalled:return 0;
    case "RERUN_PAYLOAD_CHANGE_REQUIRES_UPDATE":return 20;
    case "RERUN_INCOMPLETE_INSTALL_HOLD":return 21;
    case "RERUN_SERVICE_MISSING_HOLD":case "RERUN_SERVICE_NOT_RUNNING_HOLD":case "RERUN_CUSTODY_CHANGED":return 22;
    case "DUAL_SERVICE_REMOVAL_UNCERTAIN":case "SERVICE_STOP_TIMEOUT":case "PAYLOAD_DELETE_LOCKED":case "FILE_SHARING_VIOLATION":case "PAYLOAD_DELETE_FAILED":case ResidueDeletePending:return 23;
    case "HELPER_FORGET_FAILED":return 24;
    case PairingRetained:return 25;
    case ForeignResidue:return 26;
    case "INSTALL_POSTCONDITION_FAILED":return 27;
    case "ORPHAN_SERVICE_REQUIRES_REVIEW":case "EXISTING_INSTALL_REQUIRES_REVIEWED_REPAIR":return 28;
    default:return 10;
   }
  }
 }
}
