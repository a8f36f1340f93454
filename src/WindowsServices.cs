/*
 * Manages two Windows services of the bridge, a main worker and a stage helper, by calling the
 * Service Control Manager through P/Invoke. A WindowsServices instance is bound to one role and to
 * one full executable path. Create or OpenOwned hands back a Lease that owns the service handle,
 * and almost every lease operation first re-reads the live configuration, description, policy and
 * security descriptor and checks them through ServiceRoleProof before it acts. On a created lease,
 * SetDword works only after Tag, and Start needs Configure to have finished, because Configure is
 * the only place that sets roleReady. ActivationScm drives the installed main service across fixed
 * image slots: it rewrites the binary path only while the service is stopped, and it poisons
 * itself after any failed step.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
 /// <summary>
 /// Each instance serves one role, chosen by the helper flag. Name, account, start mode, SDDL and
 /// privilege list all derive from that flag, so one object never touches the other role's service.
 /// </summary>
 internal sealed class WindowsServices : IServiceOps {
  private const uint OpenSC=1;
  /// <summary>
  /// Own is the service type given at creation and required later by ActivationScm.Expect. The
  /// Config* values are info levels passed to the ChangeServiceConfig2 and QueryServiceConfig2
  /// family, and SidUnrestricted is the only value SetDword accepts for the SID-info level.
  /// </summary>
  private const uint Own=0x10, ErrorNormal=1, ConfigDescription=1, ConfigServiceSidInfo=5, ConfigDelayed=3, ConfigFailurePolicy=4, ConfigFailureActions=2, ConfigPrivileges=6, SidUnrestricted=1;
  private const int ProcessQueryAccess=0x1000, ProcessTerminate=1, Synchronize=0x00100000;
  private const uint DesiredFull=0xF01FF;
  /// <summary>
  /// These limits are in seconds: 45 to wait for a stop, 10 after a forced terminate, 60 for a
  /// one-shot run, and 20 for the process handle to signal exit.
  /// </summary>
  internal const int StopSeconds=45, TerminateSeconds=10, OneShotSeconds=60, ProcessExitSeconds=20;
  /// <summary>
  /// This mirrors the fixed head of the QueryServiceConfig buffer. The pointer fields point back
  /// into that same unmanaged buffer, so their strings must be copied out before the buffer is
  /// freed.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Config { internal uint type; internal uint start; internal uint error; internal IntPtr path; internal IntPtr group; internal uint tag; internal IntPtr dependencies; internal IntPtr user; internal IntPtr display; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct Description { [MarshalAs(UnmanagedType.LPWStr)] internal string text; }
  /// <summary>
  /// Actions points to Count pairs of 32-bit words (action type, then delay). Both ReadPolicy and
  /// Configure lay this array out as 8 bytes per entry.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] internal struct FailureActions { internal uint Reset; internal IntPtr Reboot; internal IntPtr Command; internal uint Count; internal IntPtr Actions; }
  [StructLayout(LayoutKind.Sequential)] internal struct RequiredPrivileges { internal IntPtr Names; }
  /// <summary>
  /// SetPrivileges and SetFailureActions bind the same entry point with different ref struct types,
  /// so each info level can be marshalled with its own layout.
  /// </summary>
  [DllImport("advapi32.dll", EntryPoint="ChangeServiceConfig2W", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool SetPrivileges(IntPtr s,uint level,ref RequiredPrivileges value);
  [DllImport("advapi32.dll", EntryPoint="ChangeServiceConfig2W", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool SetFailureActions(IntPtr s,uint level,ref FailureActions value);
  /// <summary>
  /// Stopped, Stopping and Running are compared with the state field. Stop is the control code that
  /// goes to ControlService.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Status { internal const uint Stopped=1, Stopping=3, Running=4, Stop=1; internal uint type; internal uint state; internal uint accepted; internal uint winexit; internal uint exit; internal uint checkpoint; internal uint hint; }
  [StructLayout(LayoutKind.Sequential)] private struct ProcessStatus { internal uint type; internal uint state; internal uint accepted; internal uint winexit; internal uint exit; internal uint checkpoint; internal uint hint; internal uint pid; internal uint flags; }
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr OpenSCManager(string host,string db,uint access);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr OpenService(IntPtr scm,string name,uint access);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr CreateService(IntPtr scm,string name,string display,uint access,uint type,uint start,uint error,string path,string group,IntPtr tag,string dependencies,string user,string password);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool CloseServiceHandle(IntPtr handle);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool StartService(IntPtr service,uint count,IntPtr args);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool DeleteService(IntPtr service);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool QueryServiceStatus(IntPtr service,out Status status);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool ControlService(IntPtr service,uint control,out Status status);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool ChangeServiceConfig2(IntPtr service,uint level,ref int value);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool QueryServiceConfig(IntPtr service,IntPtr data,uint size,out uint needed);
  [DllImport("advapi32.dll", EntryPoint="ChangeServiceConfig2W", CharSet=CharSet.Unicode, SetLastError=true, ExactSpelling=true)] private static extern bool SetDescription(IntPtr service,uint level,ref Description description);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool QueryServiceConfig2(IntPtr service,uint level,IntPtr data,uint size,out uint needed);
  /// <summary>
  /// Unlike QueryServiceConfig2, this overload fills a managed byte array. QueryDword uses it so
  /// that callers outside the class never handle unmanaged memory.
  /// </summary>
  [DllImport("advapi32.dll", EntryPoint="QueryServiceConfig2W", CharSet=CharSet.Unicode, SetLastError=true, ExactSpelling=true)] private static extern bool QueryServicePolicy(IntPtr service,uint level,[Out,MarshalAs(UnmanagedType.LPArray,SizeParamIndex=3)]byte[] data,uint size,out uint needed);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool SetServiceObjectSecurity(IntPtr service,uint fields,byte[] descriptor);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool QueryServiceObjectSecurity(IntPtr service,uint fields,byte[] descriptor,uint length,out uint needed);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="StartServiceW")] private static extern bool StartServiceWithArguments(IntPtr service,uint count,IntPtr args);
  [DllImport("advapi32.dll", SetLastError=true)] private static extern bool QueryServiceStatusEx(IntPtr service,int level,ref ProcessStatus status,uint size,out uint needed);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern IntPtr OpenProcess(uint access,bool inherit,uint pid);
  [DllImport("kernel32.dll", EntryPoint="QueryFullProcessImageNameW", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder name,ref uint size);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern bool TerminateProcess(IntPtr process,uint code);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern uint WaitForSingleObject(IntPtr handle,uint milliseconds);
  [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// executable is always a full path. It is compared against the requested install path, and
  /// case-insensitively against a running process's image name.
  /// </summary>
  private readonly string executable; private readonly bool helper;
  internal WindowsServices(string path): this(path,false) {}
  /// <summary>
  /// The file name must match the role exactly under ordinal comparison, so a mismatched role and
  /// payload fail before any SCM call is made.
  /// </summary>
  internal WindowsServices(string path,bool stage) { executable=Path.GetFullPath(path); helper=stage; if(Path.GetFileName(executable)!=(helper?"BridgeStage.exe":"BridgeService.exe")) throw new InvalidOperationException("SERVICE_PAYLOAD_ROLE"); }
  private string Name { get { return helper?"SelnevanBridgeStage":"SelnevanBridge"; } }
  private string Account { get { return ServiceRoleProof.Account(helper); } }
  private uint StartMode { get { return ServiceRoleProof.StartMode(helper); } }
  /// <summary>
  /// Builds the per-service SID from the service name: the upper-cased name is hashed with SHA-1
  /// over its UTF-16 bytes, and the 20-byte digest is read as five little-endian uint
  /// sub-authorities under S-1-5-80.
  /// </summary>
  internal static string ServiceSid(bool helper) { using(var hash=SHA1.Create()){ byte[] raw=hash.ComputeHash(Encoding.Unicode.GetBytes((helper?"SelnevanBridgeStage":"SelnevanBridge").ToUpperInvariant())); string sid="S-1-5-80"; for(int i=0;i<raw.Length;i+=4) sid+="-"+BitConverter.ToUInt32(raw,i).ToString(CultureInfo.InvariantCulture); return sid; } }
  /// <summary>
  /// Both strings are multi-strings: each name ends in a NUL and the list ends with an extra NUL.
  /// The helper asks for one more privilege than the main worker.
  /// </summary>
  internal static string Privileges(bool helper) { return helper?"SeChangeNotifyPrivilege\0SeImpersonatePrivilege\0\0":"SeChangeNotifyPrivilege\0\0"; }
  /// <summary>
  /// Win32 errors come from the last error of the call just made, so Check must run right after the
  /// P/Invoke it wraps.
  /// </summary>
  private static void Check(bool ok) { if(!ok) throw new Win32Exception(Marshal.GetLastWin32Error()); }
  private IntPtr Manager() { IntPtr scm=OpenSCManager(null,null,3); if(scm==IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error()); return scm; }
  /// <summary>
  /// Any doubt counts as installed. Off Windows, when the manager can't be opened, on any error but
  /// 1060, or on any exception, the method answers true; it returns false only when both names fail
  /// with 1060.
  /// </summary>
  internal static bool AnyServiceInstalled() { try{ if(!WindowsAcl.IsWindows) return true; IntPtr scm=OpenSCManager(null,null,OpenSC); if(scm==IntPtr.Zero) return true; try{ foreach(string name in new[]{"SelnevanBridge","SelnevanBridgeStage"}){ IntPtr h=OpenService(scm,name,0x0004); if(h!=IntPtr.Zero){ CloseServiceHandle(h); return true;} if(Marshal.GetLastWin32Error()!=1060) return true; } return false; }finally{CloseServiceHandle(scm);} }catch(Exception){ return true; } }
  /// <summary>
  /// A zero handle means the service is absent (error 1060). Every other failure throws, so callers
  /// can treat zero as "not installed".
  /// </summary>
  private IntPtr Open(IntPtr scm,uint access) { IntPtr h=OpenService(scm,Name,access); if(h==IntPtr.Zero && Marshal.GetLastWin32Error()!=1060) throw new Win32Exception(Marshal.GetLastWin32Error()); return h; }
  private string ServiceSddl { get { return ServiceRoleProof.Sddl(helper); } }
  /// <summary>
  /// This converts the role's SDDL string into the self-relative binary form that
  /// SetServiceObjectSecurity expects.
  /// </summary>
  private byte[] ServiceDescriptor() {
   RawSecurityDescriptor descriptor=new RawSecurityDescriptor(ServiceSddl); byte[] raw=new byte[descriptor.BinaryLength]; descriptor.GetBinaryForm(raw,0); return raw;
  }
  /// <summary>
  /// The short form ties the policy check to provenance, so untagged checks skip both the
  /// description and the policy.
  /// </summary>
  private void Validate(IntPtr s,string token,bool provenance) { Validate(s,token,provenance,provenance); }
  /// <summary>
  /// Checks build on each other: identity is checked first, the description only once provenance is
  /// wanted, policy only when asked for, and the ACL last. Each result goes to
  /// ServiceRoleProof.Require before the next read. When provenance is false, only the identity
  /// check runs.
  /// </summary>
  private void Validate(IntPtr s,string token,bool provenance,bool policy) { OwnedServiceConfig c=new OwnedServiceConfig(); ReadConfig(s,c); ServiceRoleProof.Require(ServiceRoleProof.Identity(c,helper,executable)); if(!provenance)return; ReadDescription(s,c); ServiceRoleProof.Require(ServiceRoleProof.Provenance(c,token)); if(policy){ ReadPolicy(s,c); ServiceRoleProof.Require(ServiceRoleProof.Policy(c,helper)); } ReadSecurity(s,c); ServiceRoleProof.Require(ServiceRoleProof.Acl(c,helper)); }
  /// <summary>
  /// The first call only probes the needed size, and its return value is ignored. A size outside
  /// 1..65536 is refused before any allocation is made. The strings are copied out of the buffer
  /// inside the try, so the finally can free it.
  /// </summary>
  private static void ReadConfig(IntPtr s,OwnedServiceConfig c) { uint needed; QueryServiceConfig(s,IntPtr.Zero,0,out needed); if(needed<1 || needed>65536) throw new InvalidOperationException("SERVICE_CONFIG_INVALID"); IntPtr data=Marshal.AllocHGlobal((int)needed); try{ Check(QueryServiceConfig(s,data,needed,out needed)); Config raw=(Config)Marshal.PtrToStructure(data,typeof(Config)); c.Type=raw.type; c.Start=raw.start; c.ErrorControl=raw.error; c.Path=Marshal.PtrToStringUni(raw.path); c.Account=Marshal.PtrToStringUni(raw.user); c.Group=Marshal.PtrToStringUni(raw.group); c.Dependencies=Marshal.PtrToStringUni(raw.dependencies); } finally { Marshal.FreeHGlobal(data); } }
  /// <summary>
  /// The buffer begins with a pointer to the description text, which lies inside the same buffer,
  /// so that pointer is read and dereferenced before the buffer is freed.
  /// </summary>
  private static void ReadDescription(IntPtr s,OwnedServiceConfig c) { uint needed; QueryServiceConfig2(s,ConfigDescription,IntPtr.Zero,0,out needed); if(needed<1 || needed>4096) throw new InvalidOperationException("SERVICE_PROVENANCE_MISSING"); IntPtr data=Marshal.AllocHGlobal((int)needed); try{ Check(QueryServiceConfig2(s,ConfigDescription,data,needed,out needed)); c.Description=Marshal.PtrToStringUni(Marshal.ReadIntPtr(data)); } finally { Marshal.FreeHGlobal(data); } }
  /// <summary>
  /// Each DWORD level must report exactly 4 bytes. For privileges, the first pointer must land
  /// inside the returned buffer; for example, with needed 64 and the pointer at offset 8, 56 bytes
  /// of multi-string are copied. Failure actions allow at most 8 entries, and the array must sit
  /// after the struct head and end within capacity. Only the presence of the command and reboot
  /// pointers is recorded.
  /// </summary>
  private static void ReadPolicy(IntPtr service,OwnedServiceConfig c) { foreach(uint level in new[]{ConfigDelayed,ConfigFailurePolicy,ConfigServiceSidInfo}) { uint needed; QueryServiceConfig2(service,level,IntPtr.Zero,0,out needed); if(needed!=4)throw new InvalidOperationException("SERVICE_POLICY_SIZE"); IntPtr data=Marshal.AllocHGlobal(4); try { Check(QueryServiceConfig2(service,level,data,4,out needed)); if(level==ConfigDelayed)c.DelayedAuto=Marshal.ReadInt32(data); else if(level==ConfigFailurePolicy)c.FailureNonCrash=Marshal.ReadInt32(data); else c.SidType=Marshal.ReadInt32(data); } finally { Marshal.FreeHGlobal(data); } } uint neededPrivileges; QueryServiceConfig2(service,ConfigPrivileges,IntPtr.Zero,0,out neededPrivileges); if(neededPrivileges<(uint)IntPtr.Size || neededPrivileges>4096)throw new InvalidOperationException("SERVICE_PRIVILEGES_SIZE"); IntPtr privilegeData=Marshal.AllocHGlobal((int)neededPrivileges); try { Check(QueryServiceConfig2(service,ConfigPrivileges,privilegeData,neededPrivileges,out neededPrivileges)); IntPtr stringOffset=Marshal.ReadIntPtr(privilegeData); long relative=stringOffset.ToInt64()-privilegeData.ToInt64(); if(relative<IntPtr.Size || relative>neededPrivileges)throw new InvalidOperationException("SERVICE_PRIVILEGES_INVALID"); byte[] privileges=new byte[neededPrivileges-relative]; Marshal.Copy(stringOffset,privileges,0,privileges.Length); c.Privileges=privileges; } finally { Marshal.FreeHGlobal(privilegeData); } QueryServiceConfig2(service,ConfigFailureActions,IntPtr.Zero,0,out neededPrivileges); if(neededPrivileges<(uint)Marshal.SizeOf(typeof(FailureActions))||neededPrivileges>4096)throw new InvalidOperationException("SERVICE_FAILURE_ACTIONS"); privilegeData=Marshal.AllocHGlobal((int)neededPrivileges); try { uint capacity=neededPrivileges; Check(QueryServiceConfig2(service,ConfigFailureActions,privilegeData,capacity,out neededPrivileges)); FailureActions raw=(FailureActions)Marshal.PtrToStructure(privilegeData,typeof(FailureActions)); if(raw.Count>8)throw new InvalidOperationException("SERVICE_FAILURE_ACTIONS"); uint[] types=new uint[raw.Count],delays=new uint[raw.Count]; if(raw.Count>0) { long offset=raw.Actions.ToInt64()-privilegeData.ToInt64(); if(raw.Actions==IntPtr.Zero||offset<(long)Marshal.SizeOf(typeof(FailureActions))||offset+(long)(8UL*raw.Count)>capacity)throw new InvalidOperationException("SERVICE_FAILURE_ACTIONS"); for(int i=0;i<(int)raw.Count;i++){types[i]=(uint)Marshal.ReadInt32(raw.Actions,i*8);delays[i]=(uint)Marshal.ReadInt32(raw.Actions,i*8+4);} } c.FailureActionsRead=true;c.FailureCount=raw.Count;c.FailureReset=raw.Reset;c.FailureTypes=types;c.FailureDelays=delays;c.FailureCommand=raw.Command!=IntPtr.Zero;c.RebootMessage=raw.Reboot!=IntPtr.Zero; } finally { Marshal.FreeHGlobal(privilegeData); } }
  /// <summary>
  /// The same probe-then-read pattern is used here, with the same 64 KiB cap, and the bytes are
  /// parsed into a RawSecurityDescriptor for the ACL proof.
  /// </summary>
  private static void ReadSecurity(IntPtr s,OwnedServiceConfig c) { uint needed; QueryServiceObjectSecurity(s,5,null,0,out needed); if(needed<1 || needed>65536) throw new InvalidOperationException("SERVICE_ACL_INVALID"); byte[] raw=new byte[needed]; Check(QueryServiceObjectSecurity(s,5,raw,needed,out needed)); c.Security=new RawSecurityDescriptor(raw,0); }
  /// <summary>
  /// Open returns zero only for an absent service, so every other SCM failure surfaces as an
  /// exception instead of false.
  /// </summary>
  public bool Exists() { IntPtr scm=Manager(); try { IntPtr h=Open(scm,OpenSC); if(h==IntPtr.Zero) return false; CloseServiceHandle(h); return true; } finally { CloseServiceHandle(scm); } }
  /// <summary>
  /// The binary path is quoted so that a path with spaces starts the right image. Errors 1073 and
  /// 1078 become ServiceNotAcquiredException. Clearing h after the Lease is built hands ownership
  /// over; if anything throws first, the finally deletes the service it just created.
  /// </summary>
  public IServiceLease Create(string path,string token) { if(Path.GetFullPath(path)!=executable) throw new InvalidOperationException("SERVICE_PATH_REJECTED"); IntPtr scm=Manager(); IntPtr h=IntPtr.Zero; try { h=CreateService(scm,Name,helper?"Selnevan Bridge Stage":"Selnevan Bridge",DesiredFull,Own,StartMode,ErrorNormal,"\""+executable+"\"",null,IntPtr.Zero,null,Account,null); if(h==IntPtr.Zero){ int code=Marshal.GetLastWin32Error(); if(code==1073||code==1078) throw new ServiceNotAcquiredException(); throw new Win32Exception(code); } Lease lease=new Lease(this,h,token,false); h=IntPtr.Zero; return lease; } finally { if(h!=IntPtr.Zero){ DeleteService(h); CloseServiceHandle(h);} CloseServiceHandle(scm); } }
  /// <summary>
  /// The access mask differs by role. An absent service returns null, while an existing one must
  /// pass full provenance and policy validation before a non-fresh, already-tagged lease is
  /// returned.
  /// </summary>
  public IServiceLease OpenOwned(string path,string token) { if(Path.GetFullPath(path)!=executable) throw new InvalidOperationException("SERVICE_PATH_REJECTED"); IntPtr scm=Manager(); IntPtr h=IntPtr.Zero; try { h=Open(scm,helper?0x00030035u:0x00030025u); if(h==IntPtr.Zero) return null; Validate(h,token,true); Lease lease=new Lease(this,h,token,true); h=IntPtr.Zero; return lease; } finally { if(h!=IntPtr.Zero) CloseServiceHandle(h); CloseServiceHandle(scm); } }
  private static void Wait(IntPtr s,uint state) { if(!WaitFor(s,state,15)) throw new InvalidOperationException("SERVICE_TIMEOUT"); }
  private static bool WaitFor(IntPtr s,uint state,int seconds) { Status st; return WaitFor(s,state,seconds,out st); }
  /// <summary>
  /// The status is polled every 100 ms, and at least one query runs even for a zero timeout. status
  /// holds the last state read, which RunOnce uses for the exit code.
  /// </summary>
  private static bool WaitFor(IntPtr s,uint state,int seconds,out Status status) { DateTime until=DateTime.UtcNow.AddSeconds(seconds); do { Check(QueryServiceStatus(s,out status)); if(status.state==state)return true; Thread.Sleep(100); } while(DateTime.UtcNow<until); return false; }
  /// <summary>
  /// A stopped service reports 0 instead of whatever pid field the status carries, and callers
  /// treat 0 as "nothing to kill".
  /// </summary>
  private static uint ServicePid(IntPtr s) { ProcessStatus status=new ProcessStatus(); uint needed; Check(QueryServiceStatusEx(s,0,ref status,(uint)Marshal.SizeOf(typeof(ProcessStatus)),out needed)); return status.state==Status.Stopped?0U:status.pid; }
  private void TerminateOwnedProcess(IntPtr s) {
   // pid 4 is refused outright and reported as a stop timeout.
   uint pid=ServicePid(s); if(pid==0)return; if(pid==4)throw new InvalidOperationException("SERVICE_STOP_TIMEOUT");
   // Debug mode is attempted and failures are ignored. Every exit path below leaves it again,
   // including the failed-open path.
   try{Process.EnterDebugMode();}catch(Exception){} IntPtr process=OpenProcess(ProcessTerminate|ProcessQueryAccess|Synchronize,false,pid);
   if(process==IntPtr.Zero){ int code=Marshal.GetLastWin32Error(); try{Process.LeaveDebugMode();}catch(Exception){} throw new Win32Exception(code); }
   try{
    // The image must equal executable, and the service must still report the same pid after the
    // open, so a recycled pid running another program is not terminated. The exit wait's result is
    // ignored; StopCore re-polls the service state afterwards.
    StringBuilder text=new StringBuilder(1024); uint size=1024; Check(QueryFullProcessImageName(process,0,text,ref size)); if(!string.Equals(text.ToString(),executable,StringComparison.OrdinalIgnoreCase)||ServicePid(s)!=pid)throw new InvalidOperationException("SERVICE_PROCESS_FOREIGN"); Check(TerminateProcess(process,0x20005310u)); WaitForSingleObject(process,TerminateSeconds*1000);
   }finally{CloseHandle(process); try{Process.LeaveDebugMode();}catch(Exception){}}
  }
  /// <summary>
  /// This returns an open query and synchronize handle only when the image path matches and the pid
  /// is still current; in that case the caller owns it and must Release it. On every other path the
  /// owned flag leaves false and the finally closes the handle.
  /// </summary>
  private IntPtr OwnProcess(IntPtr s) { uint pid;try{pid=ServicePid(s);}catch(Win32Exception){return IntPtr.Zero;} if(pid==0||pid==4)return IntPtr.Zero; IntPtr process=OpenProcess(ProcessQueryAccess|Synchronize,false,pid); if(process==IntPtr.Zero){ try{Process.EnterDebugMode(); process=OpenProcess(ProcessQueryAccess|Synchronize,false,pid);}catch(Exception){}finally{try{Process.LeaveDebugMode();}catch(Exception){}} } if(process==IntPtr.Zero)return IntPtr.Zero; bool owned=false; try{StringBuilder text=new StringBuilder(1024); uint size=1024; owned=QueryFullProcessImageName(process,0,text,ref size)&&string.Equals(text.ToString(),executable,StringComparison.OrdinalIgnoreCase)&&ServicePid(s)==pid; return owned?process:IntPtr.Zero;}catch(Win32Exception){owned=false;return IntPtr.Zero;}finally{if(!owned)CloseHandle(process);} }
  /// <summary>
  /// A zero handle counts as already exited. Otherwise the method reports whether the handle
  /// signalled within 20 seconds.
  /// </summary>
  private static bool AwaitExit(IntPtr process) { return process==IntPtr.Zero || WaitForSingleObject(process,ProcessExitSeconds*1000)==0; }
  private static void Release(IntPtr process) { if(process!=IntPtr.Zero) CloseHandle(process); }
  /// <summary>
  /// fresh marks a lease made by Create, and tagged starts true only for OpenOwned leases, whose
  /// provenance was already proven. deleted and a zero handle both close the lease for Live.
  /// </summary>
  private sealed class Lease : IServiceLease, IServiceConfigurationOs, IServiceOneShot, IDisposable { private readonly WindowsServices owner; private readonly string token; private readonly bool fresh; private readonly ServiceSidPolicy policy; private IntPtr handle; private bool tagged; private bool deleted; private bool roleReady; internal Lease(WindowsServices o,IntPtr h,string id,bool provenance) {owner=o;handle=h;token=id;tagged=provenance;fresh=!provenance;policy=new ServiceSidPolicy(fresh,owner.helper);}
   private void Live() { if(handle==IntPtr.Zero || deleted) throw new InvalidOperationException("SERVICE_LEASE_CLOSED"); }
   /// <summary>
   /// Configuration writes are allowed only on services this lease created itself, never on one
   /// found already installed.
   /// </summary>
   private void Fresh() { Live(); if(!fresh) throw new InvalidOperationException("FRESH_SERVICE_CONFIGURATION_REQUIRED"); }
   void IServiceConfigurationOs.ValidateOwned() { Live(); owner.Validate(handle,token,tagged,false); }
   /// <summary>
   /// Validation runs without the policy check, because a fresh service has no policy set yet. The
   /// ACL is then replaced with the role's descriptor.
   /// </summary>
   void IServiceConfigurationOs.SetAcl() { Fresh(); owner.Validate(handle,token,tagged,false); byte[] sd=owner.ServiceDescriptor(); Check(SetServiceObjectSecurity(handle,0x80000007u,sd)); }
   /// <summary>
   /// Once tagged is set, later Validate calls with provenance compare the description against this
   /// token.
   /// </summary>
   void IServiceConfigurationOs.Tag() { Fresh(); owner.Validate(handle,token,tagged,false); Description d=new Description(); d.text=ServiceRoleProof.Tag(token); Check(SetDescription(handle,ConfigDescription,ref d)); tagged=true; }
   /// <summary>
   /// Only two writes pass: the delayed-auto level with 0, or the SID-info level with
   /// SidUnrestricted. For example, level 5 with value 1 is accepted, while level 3 with value 1
   /// throws SERVICE_POLICY_SCOPE.
   /// </summary>
   void IServiceConfigurationOs.SetDword(uint level,int value) { Fresh(); if(!tagged||(level!=ConfigDelayed&&level!=ConfigServiceSidInfo||(level==ConfigServiceSidInfo?value!=SidUnrestricted:value!=0)))throw new InvalidOperationException("SERVICE_POLICY_SCOPE"); owner.Validate(handle,token,true,false); Check(ChangeServiceConfig2(handle,level,ref value)); }
   /// <summary>
   /// The buffer must be either null with size 0 (a size probe) or exactly 4 bytes with size 4.
   /// Failures come back as an error code rather than an exception, so the caller can read the size
   /// probe.
   /// </summary>
   bool IServiceConfigurationOs.QueryDword(uint level,byte[] bytes,uint size,out uint needed,out int error) { Live(); if(!tagged||(level!=ConfigDelayed&&level!=ConfigServiceSidInfo)||(bytes==null?size!=0:bytes.Length!=4||size!=4))throw new InvalidOperationException("SERVICE_POLICY_SCOPE"); owner.Validate(handle,token,true,false); bool ok=QueryServicePolicy(handle,level,bytes,size,out needed); error=ok?0:Marshal.GetLastWin32Error(); return ok; }
   /// <summary>
   /// The steps run in order: SID policy through the lease itself, then the privilege multi-string,
   /// then failure actions packed as 8-byte type and delay pairs. The unmanaged buffers are freed
   /// right after each call. The service is then re-read and must pass full validation, FreshStart
   /// and Failure; roleReady is set only after all three.
   /// </summary>
   public void Configure() { Live(); policy.Configure(this); IntPtr names=Marshal.StringToHGlobalUni(Privileges(owner.helper)); try{ RequiredPrivileges privileges=new RequiredPrivileges(); privileges.Names=names; Check(SetPrivileges(handle,ConfigPrivileges,ref privileges)); } finally { Marshal.FreeHGlobal(names); } FailureActions actions=new FailureActions(); IntPtr data=IntPtr.Zero;try{uint[] types=ServiceRoleProof.RestartTypes(owner.helper),delays=ServiceRoleProof.RestartDelays(owner.helper); data=Marshal.AllocHGlobal(8*types.Length); for(int i=0;i<types.Length;i++){Marshal.WriteInt32(data,i*8,(int)types[i]);Marshal.WriteInt32(data,i*8+4,(int)delays[i]);} actions.Reset=ServiceRoleProof.HelperResetSeconds;actions.Count=(uint)types.Length;actions.Actions=data; Check(SetFailureActions(handle,ConfigFailureActions,ref actions)); }finally{if(data!=IntPtr.Zero)Marshal.FreeHGlobal(data);} owner.Validate(handle,token,true); OwnedServiceConfig config=new OwnedServiceConfig();ReadConfig(handle,config);ServiceRoleProof.Require(ServiceRoleProof.FreshStart(config,owner.helper));OwnedServiceConfig policyRead=new OwnedServiceConfig();ReadPolicy(handle,policyRead);ServiceRoleProof.Require(ServiceRoleProof.Failure(policyRead,owner.helper,false)); roleReady=true; }
   /// <summary>
   /// Start needs roleReady, then ready SID policy and full validation, and waits up to 15 seconds
   /// for Running.
   /// </summary>
   public void Start() { Live(); if(!roleReady)throw new InvalidOperationException("SERVICE_ROLE_POLICY_UNPROVEN"); policy.RequireReady(this); owner.Validate(handle,token,true); Check(StartService(handle,0,IntPtr.Zero)); Wait(handle,Status.Running); }
   /// <summary>
   /// Fresh leases must also prove SID policy before the status is reported.
   /// </summary>
   public bool Running() { Live(); ServiceRoleProof.RequireRole(fresh,roleReady); if(fresh)policy.RequireReady(this); owner.Validate(handle,token,true); Status status; Check(QueryServiceStatus(handle,out status)); return status.state==Status.Running; }
   /// <summary>
   /// The process handle is taken before the stop request, so its real exit can be awaited after
   /// the SCM reports Stopped. Errors 1062 and 1061 are tolerated. After 45 seconds the service is
   /// re-validated and its verified process terminated, with another 10 seconds to reach Stopped.
   /// </summary>
   private void StopCore() { Status status; Check(QueryServiceStatus(handle,out status)); if(status.state==Status.Stopped)return; IntPtr process=owner.OwnProcess(handle); try { if(status.state!=Status.Stopping && !ControlService(handle,Status.Stop,out status)) { int code=Marshal.GetLastWin32Error(); if(code!=1062&&code!=1061)throw new Win32Exception(code); } if(!WaitFor(handle,Status.Stopped,StopSeconds)){ owner.Validate(handle,token,tagged,false); owner.TerminateOwnedProcess(handle); if(!WaitFor(handle,Status.Stopped,TerminateSeconds))throw new InvalidOperationException("SERVICE_STOP_TIMEOUT"); } AwaitExit(process); } finally { Release(process); } }
   /// <summary>
   /// Policy is validated only for leases opened on an existing service, since a fresh one may not
   /// be configured yet.
   /// </summary>
   public void StopOnly() { Live(); owner.Validate(handle,token,tagged,!fresh); StopCore(); }
   /// <summary>
   /// Repeated calls return once deleted is set, and error 1072 counts as success. After this, Live
   /// rejects further use, but the handle stays open until Dispose.
   /// </summary>
   public void StopDelete() { if(deleted)return; owner.Validate(handle,token,tagged,!fresh); StopCore(); if(!DeleteService(handle)){ int code=Marshal.GetLastWin32Error(); if(code!=1072)throw new Win32Exception(code); } deleted=true; }
   /// <summary>
   /// Only the helper may run this, with one fixed argument, and only from Stopped. The argument
   /// vector is a single pointer, freed right after StartService. On a 60-second timeout the
   /// service is stopped and the call throws. The exit code combines the exit status seen at
   /// Stopped with a fresh status read.
   /// </summary>
   public int RunOnce(string argument) { Live(); if(!owner.helper||argument!="SelnevanBridge.ForgetLocalPairing.v1")throw new InvalidOperationException("ONE_SHOT_SCOPE"); if(fresh){if(!roleReady)throw new InvalidOperationException("SERVICE_ROLE_POLICY_UNPROVEN");policy.RequireReady(this);} owner.Validate(handle,token,true); Status current; Check(QueryServiceStatus(handle,out current)); if(current.state!=Status.Stopped)throw new InvalidOperationException("ONE_SHOT_REQUIRES_STOPPED"); IntPtr value=Marshal.StringToHGlobalUni(argument); IntPtr args=Marshal.AllocHGlobal(IntPtr.Size); try{ Marshal.WriteIntPtr(args,value); Check(StartServiceWithArguments(handle,1,args)); }finally{Marshal.FreeHGlobal(args);Marshal.FreeHGlobal(value);} IntPtr process=owner.OwnProcess(handle); Status status; try { if(!WaitFor(handle,Status.Stopped,OneShotSeconds,out status)){ StopCore(); throw new InvalidOperationException("ONE_SHOT_TIMEOUT"); } AwaitExit(process); } finally { Release(process); } Check(QueryServiceStatus(handle,out current)); return HelperForget.OneShotExit(status.winexit,current.state,current.winexit); }
   /// <summary>
   /// This only closes the handle; the service stays installed unless StopDelete ran.
   /// </summary>
   public void Dispose() { if(handle!=IntPtr.Zero){CloseServiceHandle(handle);handle=IntPtr.Zero;} }
  }
  /// <summary>
  /// Works on the installed main service only, whose binary path must point at one of four fixed
  /// slot images. Once poison is set by any failed Stop, Switch or Start, Inspect refuses, so the
  /// instance cannot be used again.
  /// </summary>
  internal sealed class ActivationScm : IScm, IDisposable {
   private readonly string root,token;private readonly WindowsServices[] validators;private IntPtr handle;private bool closed,poison; [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true,ExactSpelling=true)] private static extern bool ChangeServiceConfigW(IntPtr s,uint type,uint start,uint error,string path,string group,IntPtr tag,string dependencies,string account,string password,string display);
   /// <summary>
   /// The ownership token must be 32 hex characters. One validator is built per slot, and each
   /// throws if its image is not named BridgeService.exe. If the opening Inspect fails, Dispose
   /// closes the service handle before the exception propagates, and the manager handle is always
   /// closed.
   /// </summary>
   internal ActivationScm(string ownership){ if(ownership==null||ownership.Length!=32)throw new IOException("OWNERSHIP_REQUIRED"); foreach(char c in ownership) if(!Uri.IsHexDigit(c))throw new IOException("OWNERSHIP_FORMAT"); token=ownership; root=PermanentRoot.Resolve(); validators=new WindowsServices[4]; for(int i=0;i<4;i++)validators[i]=new WindowsServices(ImagePath((Slot)i)); IntPtr scm=OpenSCManager(null,null,OpenSC); if(scm==IntPtr.Zero)throw new IOException("SCM_CONNECT"); try{handle=OpenService(scm,"SelnevanBridge",0x00020037u); if(handle==IntPtr.Zero)throw new IOException("OWNED_WORKER_UNAVAILABLE"); Inspect();}catch{Dispose();throw;}finally{CloseServiceHandle(scm);} }
   private string ImagePath(Slot s){ return FixedImages.PathFor(root,s); }
   /// <summary>
   /// The buffer must hold at least the Config head. The quoted path must equal a slot's quoted
   /// image exactly; -1 stays as the sentinel when nothing matches, and a later slot in the loop
   /// overrides an earlier one.
   /// </summary>
   public ServiceFacts Inspect(){ if(closed||poison||handle==IntPtr.Zero)throw new IOException("SCM_CLOSED"); uint needed;QueryServiceConfig(handle,IntPtr.Zero,0,out needed);if(needed<(uint)Marshal.SizeOf(typeof(Config))||needed>65536)throw new IOException("CONFIG_SIZE");IntPtr raw=Marshal.AllocHGlobal((int)needed);Slot observed=(Slot)(-1);try{Check(QueryServiceConfig(handle,raw,needed,out needed));Config c=(Config)Marshal.PtrToStructure(raw,typeof(Config));string path=Marshal.PtrToStringUni(c.path);foreach(Slot candidate in new[]{Slot.Installed,Slot.A,Slot.B,Slot.C})if(path=="\""+ImagePath(candidate)+"\"")observed=candidate;if((int)observed<0)throw new IOException("FOREIGN_IMAGE_PATH");}finally{Marshal.FreeHGlobal(raw);}
    // The validator of the matched slot checks that this slot's executable owns the service,
    // including policy and ACL.
    validators[(int)observed].Validate(handle,token,true);
    // Account, Sid and Policy are constant values for the main worker here, not read back from the
    // service.
    Status status; Check(QueryServiceStatus(handle,out status)); return new ServiceFacts{Slot=observed,Type=status.type,State=status.state,Account="NT AUTHORITY\\LocalService",Ownership=token,Sid=ServiceSid(false),Policy=true};
   }
   /// <summary>
   /// Besides slot and state, the service must still be its own-process type, as Create set it.
   /// </summary>
   private void Expect(Slot expected,uint allowedState){ ServiceFacts facts=Inspect(); if(facts.Slot!=expected||facts.State!=allowedState||facts.Type!=Own)throw new IOException("SCM_EXPECTATION_CONFLICT"); }
   /// <summary>
   /// Only the stop request is sent; waiting for Stopped is left to the caller, for example through
   /// Pause and Inspect.
   /// </summary>
   public void Stop(Slot expected,IOperationGuard guard){ try{ Expect(expected,Status.Running); UpdateStorage.Admit(guard); Status status; Check(ControlService(handle,Status.Stop,out status)); }catch{poison=true;throw;} }
   /// <summary>
   /// Switching needs a stopped service and a different slot. Reading back through Inspect confirms
   /// that the new path matches the target and still validates.
   /// </summary>
   public void Switch(Slot expected,Slot target,IOperationGuard guard){ try{ string fixedImage="\""+ImagePath(target)+"\""; if(expected==target)throw new IOException("SWITCH_SLOT"); Expect(expected,Status.Stopped); UpdateStorage.Admit(guard); ChangePointer(handle,fixedImage); if(Inspect().Slot!=target)throw new IOException("POINTER_READBACK"); }catch{poison=true;throw;} }
   /// <summary>
   /// The 0xFFFFFFFF values and the null strings leave type, start mode, error control and the
   /// other settings unchanged, so only the binary path is rewritten.
   /// </summary>
   private static void ChangePointer(IntPtr owned,string fixedQuotedImage){ Check(ChangeServiceConfigW(owned,0xFFFFFFFF,0xFFFFFFFF,0xFFFFFFFF,fixedQuotedImage,null,IntPtr.Zero,null,null,null,null)); }
   public void Start(Slot expected,IOperationGuard guard){ try{ Expect(expected,Status.Stopped); UpdateStorage.Admit(guard); Check(StartService(handle,0,IntPtr.Zero)); }catch{poison=true;throw;} }
   /// <summary>
   /// This is a fixed 100 ms delay for callers that poll between steps.
   /// </summary>
   public void Pause(){ Thread.Sleep(100); }
   /// <summary>
   /// closed is set before the handle is closed, so a second call returns at once even if the first
   /// one threw on a failed close.
   /// </summary>
   public void Dispose(){ if(closed)return; closed=true;IntPtr raw=handle;handle=IntPtr.Zero;if(raw!=IntPtr.Zero&&!CloseServiceHandle(raw))throw new IOException("SCM_CLOSE_FAILED"); }
  }
 }
}
