/*
 * Keeps an enrollment directory under the machine's common application data folder with three
 * files: a journal, a witness and a 40-byte anchor. Over these it offers positional reads, appends
 * checked against the current length, a compare-and-swap on the anchor, and DPAPI protection.
 * Construction opens each ancestor folder from the drive root down and keeps those handles open as
 * pins. It then opens or creates the leaf directory and its files relative to the last pin through
 * NtCreateFile, checking attributes and ACLs on each. The volume and file-index identity of the
 * four leaf handles is recorded once, and Validate recomputes it before each public read, write,
 * anchor update or DPAPI call. ProviderDiag separately decides which diagnostic code strings are
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
namespace Selnevan.Bridge.ControlLifecycle {
/// <summary>
/// After Dispose sets closed, Validate throws ENROLLMENT_LEASE_CLOSED, so every member that
/// validates first refuses further use.
/// </summary>
internal sealed class WindowsEnrollmentStore : IProvisionableEnrollmentStore, IEnrollmentStore, IDisposable {
internal const uint DescriptorInformation = 7;
/// <summary>
/// root is the leaf directory; data, witness and anchor are opened relative to root's handle, and
/// no path string is resolved again after construction.
/// </summary>
private SafeFileHandle root;private SafeFileHandle data;private SafeFileHandle witness;private SafeFileHandle anchor;
/// <summary>
/// identity is computed once in the constructor, and Validate compares it against a fresh
/// computation.
/// </summary>
private string identity;private bool closed;
[DllImport("shell32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]private static extern int SHGetKnownFolderPath(ref Guid id,uint flags,IntPtr token,out IntPtr path);
[DllImport("kernel32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]private static extern uint GetDriveTypeW(string root);
[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]private static extern SafeFileHandle CreateFileW(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
[DllImport("ntdll.dll", ExactSpelling=true)]private static extern int NtCreateFile(out IntPtr handle,uint access,ref Attributes attributes,out IoStatus status,IntPtr allocation,uint fileAttributes,uint share,uint disposition,uint options,IntPtr ea,uint eaLength);
[DllImport("kernel32.dll", SetLastError=true)]private static extern bool GetFileInformationByHandle(SafeFileHandle h,out Info info);
[DllImport("advapi32.dll", SetLastError=true)]private static extern uint GetSecurityInfo(SafeFileHandle h,int type,uint security,out IntPtr owner,out IntPtr group,out IntPtr dacl,out IntPtr sacl,out IntPtr descriptor);
[DllImport("advapi32.dll")]private static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
[DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string s,uint revision,out IntPtr descriptor,out uint size);
[DllImport("kernel32.dll")]private static extern IntPtr LocalFree(IntPtr p);
[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]private static extern bool GetDiskFreeSpaceExW(string path,out ulong available,out ulong total,out ulong free);
[DllImport("kernel32.dll", SetLastError=true)]private static extern bool SetFilePointerEx(SafeFileHandle h,long move,out long result,uint method);
[DllImport("kernel32.dll", SetLastError=true)]private static extern bool ReadFile(SafeFileHandle h,byte[] b,uint count,out uint read,IntPtr overlapped);
[DllImport("kernel32.dll", SetLastError=true)]private static extern bool WriteFile(SafeFileHandle h,byte[] b,uint count,out uint written,IntPtr overlapped);
[DllImport("kernel32.dll", SetLastError=true)]private static extern bool FlushFileBuffers(SafeFileHandle h);
internal WindowsEnrollmentStore() : this(false,false) { }
internal WindowsEnrollmentStore(bool helperPairing) : this(helperPairing,false) { }
/// <summary>
/// Ancestor handles in order from the drive root down, held open for the store's lifetime so
/// Validate can recheck them; the last entry is the parent of the leaf directory.
/// </summary>
private readonly List<SafeFileHandle> pins=new List<SafeFileHandle>();
/// <summary>
/// fresh is set only by the private create path; InitializeAnchor requires it, and
/// anchorInitialized limits that method to one attempt per instance.
/// </summary>
private readonly bool helperPairing;private readonly bool fresh;private bool anchorInitialized;
private WindowsEnrollmentStore(bool helperPairing,bool create){
this.helperPairing=helperPairing;fresh=create;
// Any failure disposes whatever handles were opened so far, then rethrows; Dispose tolerates the
// null fields that are not yet assigned.
try{
// Creation needs helperPairing; within this class only ProvisionFresh passes create as true, and
// it also passes helperPairing.
if(create && !helperPairing) throw new IOException("PROVISION_ROLE");
var provider=new WindowsCng(helperPairing);provider.RequireIdentity(create);
foreach(var ancestor in Ancestors()){
// Each handle joins pins before it is checked, so a failed Inspect or Acl still leaves it for
// Dispose to close; each ancestor must be a directory and pass the non-strict ACL check.
var p=CreateFileW(ancestor,0x20081,3,IntPtr.Zero,3,0x2200000,IntPtr.Zero);pins.Add(p);Inspect(p,false);Acl(p,false);
}
// The last pin is the common data folder itself, so the leaf is opened by name relative to that
// handle, and the three files are opened relative to root.
root=Open(pins[pins.Count-1],Leaf,true,create);
data=Open(root,"journal.bin",false,create);
witness=Open(root,"witness.bin",false,create);
anchor=Open(root,"anchor.bin",false,create);
// Each part is volume serial, a colon, then the high and low file index as eight hex digits each,
// e.g. "0000abcd:0000000100000002"; the parts are joined by slashes and end with the worker SID.
identity=Id(root,false)+"/"+Id(data,true)+"/"+Id(witness,true)+"/"+Id(anchor,true)+"/"+WindowsCng.WorkerSid;
Validate();
}catch{Dispose();throw;}
}
/// <summary>
/// An untrusted allow ACE on an ancestor may only grant bits inside this mask: 0x1200A9 lies wholly
/// inside it and passes, while 0x1200E9 adds 0x40 and is refused.
/// </summary>
internal const int AncestorMask=0x1201BF;
private const string Leaf="SelnevanBridgeEnrollment";
/// <summary>
/// Builds SDDL with SYSTEM as owner and group and a protected DACL of exactly two ACEs: full access
/// for SYSTEM, then the worker SID with a mask chosen by whether the object is a directory.
/// </summary>
internal static string Descriptor(bool directory)
{
return "O:SYG:SYD:P(A;;FA;;;SY)(A;;"+(directory?"0x001200a9":"0x0012019f")+";;;"+WindowsCng.WorkerSid+")";
}
private static IOException Error(string code){return Win32(code,Marshal.GetLastWin32Error());}
/// <summary>
/// Wraps a Win32 code as an HRESULT in the 0x8007xxxx form, e.g. 5 becomes 0x80070005; a zero code
/// gives an exception with only the message.
/// </summary>
internal static IOException Win32(string code,int win32)
{
return win32==0?new IOException(code):new IOException(code,unchecked((int)0x80070000)|(win32&0xffff));
}
/// <summary>
/// ORs 0x10000000 into the NTSTATUS, so 0xC0000001 becomes 0xD0000001.
/// </summary>
internal static IOException Nt(string code,int status)
{
return new IOException(code,status|0x10000000);
}
/// <summary>
/// Accepts Administrators, LocalSystem, or one fixed SID string compared by its value; null is not
/// trusted.
/// </summary>
private static bool Trusted(SecurityIdentifier sid)
{
return sid!=null && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
 || sid.Value=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
}
/// <summary>
/// Returns null when acceptable, otherwise an error code. The owner must be trusted and a DACL
/// present. Every ACE must be a non-callback CommonAce. Inherit-only and non-allow ACEs are
/// skipped, and untrusted allow ACEs are limited to AncestorMask.
/// </summary>
internal static string AncestorDenial(RawSecurityDescriptor descriptor)
{
if(descriptor==null || !Trusted(descriptor.Owner) || descriptor.DiscretionaryAcl==null) return "ENROLLMENT_ANCESTOR_OWNER";
foreach(GenericAce g in descriptor.DiscretionaryAcl){
CommonAce ace=g as CommonAce;
if(ace==null || ace.IsCallback) return "ENROLLMENT_ANCESTOR_ACE_UNSUPPORTED";
if((ace.AceFlags&AceFlags.InheritOnly)!=0) continue;
if(ace.AceQualifier!=AceQualifier.AccessAllowed) continue;
if(!Trusted(ace.SecurityIdentifier) && (ace.AccessMask & ~AncestorMask)!=0) return "ENROLLMENT_ANCESTOR_ACL";
}
return null;
}
/// <summary>
/// Reads the handle's security descriptor, caps its length at 65536, copies and parses it, and
/// frees the native buffer in finally whichever check fails.
/// </summary>
private static void Acl(SafeFileHandle h,bool strict)
{
IntPtr owner,group,dacl,sacl,descriptor;
uint status=GetSecurityInfo(h,1,DescriptorInformation,out owner,out group,out dacl,out sacl,out descriptor);
if(status!=0) throw Win32("ENROLLMENT_ACL_UNAVAILABLE",(int)status);
try{
uint count=GetSecurityDescriptorLength(descriptor);
if(count==0 || count>65536) throw new IOException("ENROLLMENT_ACL_SIZE");
byte[] bytes=new byte[count];Marshal.Copy(descriptor,bytes,0,(int)count);
RawSecurityDescriptor parsed=new RawSecurityDescriptor(bytes,0);
// The non-strict mode used for ancestors only applies AncestorDenial and returns.
if(!strict){
string denial=AncestorDenial(parsed);
if(denial!=null) throw new IOException(denial);
return;
}
// Strict mode is for the leaf directory and files: the owner must be trusted and the DACL
// protected. ValidateDescriptor then requires the exact two-ACE layout for a directory or a file,
// using attribute bit 0x10.
if(!Trusted(parsed.Owner) || parsed.DiscretionaryAcl==null || (parsed.ControlFlags & ControlFlags.DiscretionaryAclProtected)==0)
 throw new IOException("ENROLLMENT_ACL_OWNER");
ValidateDescriptor(bytes,(RawInfo(h).attributes&0x10)!=0);
}finally{LocalFree(descriptor);}
}
/// <summary>
/// Compares the descriptor ACE by ACE against the one Descriptor builds. Owner and group must both
/// be S-1-5-18, the DACL protected, and the count exactly two. Each ACE must carry no flags, so
/// inherited or inheritable entries fail even when SID and mask match.
/// </summary>
internal static void ValidateDescriptor(byte[] bytes,bool directory)
{
if(bytes==null || bytes.Length>65536) throw new IOException("ACL cap");
RawSecurityDescriptor actual=new RawSecurityDescriptor(bytes,0);
RawSecurityDescriptor expected=new RawSecurityDescriptor(Descriptor(directory));
if(actual.Owner==null || actual.Owner.Value!="S-1-5-18" || actual.Group==null || actual.Group.Value!="S-1-5-18"
 || actual.DiscretionaryAcl==null || (actual.ControlFlags & ControlFlags.DiscretionaryAclProtected)==0
 || actual.DiscretionaryAcl.Count!=2) throw new IOException("ENROLLMENT_LEAF_ACL");
for(int index=0;index<2;index++){
CommonAce a=actual.DiscretionaryAcl[index] as CommonAce,e=expected.DiscretionaryAcl[index] as CommonAce;
if(a==null || a.IsCallback || a.AceFlags!=AceFlags.None || a.AceQualifier!=AceQualifier.AccessAllowed || a.SecurityIdentifier!=e.SecurityIdentifier || a.AccessMask!=e.AccessMask)
 throw new IOException("ENROLLMENT_LEAF_ACL");
}
}
/// <summary>
/// Fails if the handle is unusable or attribute bit 0x400 is set. A file must have bit 0x10 clear
/// and exactly one link; a directory must have bit 0x10 set.
/// </summary>
private static Info Inspect(SafeFileHandle h,bool file)
{
Info info;
if(h==null || h.IsClosed || h.IsInvalid || !GetFileInformationByHandle(h,out info)) throw Error("ENROLLMENT_IDENTITY");
if((info.attributes&0x400)!=0 || (file?((info.attributes&0x10)!=0 || info.links!=1):(info.attributes&0x10)==0))
 throw new IOException("ENROLLMENT_REPARSE_TYPE_LINK");
return info;
}
/// <summary>
/// Runs Inspect first, so an identity is only produced for an object of the expected type and link
/// count.
/// </summary>
private static string Id(SafeFileHandle h,bool file){Info info=Inspect(h,file);return info.volume.ToString("x8")+":"+info.indexHi.ToString("x8")+info.indexLo.ToString("x8");}
/// <summary>
/// Accepts only "X:\" drive paths of 4 to 220 characters with an ASCII drive letter. It rejects
/// empty, "." or ".." segments, segments ending in a dot or space, and control or reserved
/// characters, so "C:\ProgramData" passes while "C:\a\..\b" and "C:\" fail.
/// </summary>
internal static bool LocalPath(string p)
{
if(string.IsNullOrEmpty(p) || p.Length<4 || p.Length>220 || !char.IsLetter(p[0]) || p[0]>127 || p[1]!=':' || p[2]!='\\') return false;
foreach(string part in p.Substring(3).Split('\\')){
if(part.Length==0 || part=="." || part=="..") return false;
if(part.EndsWith(".") || part.EndsWith(" ")) return false;
foreach(char c in part) if(c<32 || "/:\"*?<>|".IndexOf(c)>=0) return false;
}
return true;
}
/// <summary>
/// Unlike Inspect, this only reads attributes without checking them; Acl uses it to pick the
/// directory or file layout.
/// </summary>
private static Info RawInfo(SafeFileHandle h)
{Info info;if(!GetFileInformationByHandle(h,out info))throw Error("ENROLLMENT_IDENTITY");return info;}
internal static WindowsEnrollmentStore ProvisionFresh()
{
return new WindowsEnrollmentStore(true,true);
}
/// <summary>
/// The known-folder result must also be a LocalPath, equal the .NET CommonApplicationData path
/// ignoring case, and sit on a drive whose type is 3.
/// </summary>
private static List<string> Ancestors(){
Guid id=new Guid("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97");IntPtr pointer=IntPtr.Zero;string value;
// The returned buffer is freed in finally even when the path check below fails.
try{if(SHGetKnownFolderPath(ref id,0,IntPtr.Zero,out pointer)!=0 || pointer==IntPtr.Zero) throw new IOException("ENROLLMENT_PROGRAMDATA_UNAVAILABLE");value=Marshal.PtrToStringUni(pointer);}
finally{if(pointer!=IntPtr.Zero)Marshal.FreeCoTaskMem(pointer);}
if(!LocalPath(value) || !string.Equals(value,Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),StringComparison.OrdinalIgnoreCase)
 || GetDriveTypeW(value.Substring(0,3))!=3) throw new IOException("ENROLLMENT_PROGRAMDATA_AUTHORITY");
// Walks up with GetDirectoryName until null, inserting at the front: "C:\ProgramData" gives
// ["C:\", "C:\ProgramData"].
var result=new List<string>();for(string current=value;current!=null;current=Path.GetDirectoryName(current))result.Insert(0,current);return result;
}
/// <summary>
/// Probes for the leaf directory without creating it, pinning and checking ancestors the same way
/// the constructor does; the pins are closed in reverse order on every exit.
/// </summary>
internal static bool Exists(bool helperPairing)
{
new WindowsCng(helperPairing).RequireIdentity(false);
var pins=new List<SafeFileHandle>();
try{
foreach(string ancestor in Ancestors()){
var h=CreateFileW(ancestor,0x20081,3,IntPtr.Zero,3,0x2200000,IntPtr.Zero);pins.Add(h);Inspect(h,false);Acl(h,false);
}
IntPtr name=Marshal.StringToHGlobalUni(Leaf);
IntPtr unicode=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
try{
// Lengths are in bytes: the 24-character leaf name gives length 48, and maximum 50 counts the
// terminator.
Marshal.StructureToPtr(new UnicodeName{length=(ushort)(Leaf.Length*2),maximum=(ushort)((Leaf.Length+1)*2),buffer=name},unicode,false);
Attributes attributes=new Attributes();attributes.length=(uint)Marshal.SizeOf(typeof(Attributes));
attributes.root=pins[pins.Count-1].DangerousGetHandle();attributes.name=unicode;attributes.flags=0x40;
IntPtr handle;IoStatus status;
int result=NtCreateFile(out handle,0x100080,ref attributes,out status,IntPtr.Zero,0,7,1,0x200021,IntPtr.Zero,0);
// This one status means the leaf is absent and returns false; any other failure status throws, and
// success returns true only after the handle passes Inspect as a directory.
if(result==unchecked((int)0xc0000034))return false;
if(result<0)throw Nt("ENROLLMENT_RESIDUE_PROBE_REFUSED",result);
using(var h=new SafeFileHandle(handle,true))Inspect(h,false);
return true;
}finally{Marshal.FreeHGlobal(unicode);Marshal.FreeHGlobal(name);}
}finally{for(int index=pins.Count-1;index>=0;index--)pins[index].Dispose();}
}
/// <summary>
/// Opens or creates one child of parent by relative name. The descriptor from Descriptor is
/// attached only when creating, and the native name and descriptor buffers are freed in finally.
/// </summary>
private static SafeFileHandle Open(SafeFileHandle parent,string leaf,bool directory,bool create)
{
IntPtr name=Marshal.StringToHGlobalUni(leaf);
IntPtr unicode=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
try{
Marshal.StructureToPtr(new UnicodeName{length=(ushort)(leaf.Length*2),maximum=(ushort)((leaf.Length+1)*2),buffer=name},unicode,false);
IntPtr sd=IntPtr.Zero;uint sdLength;
if(create && !ConvertStringSecurityDescriptorToSecurityDescriptorW(Descriptor(directory),1,out sd,out sdLength)) throw Error("ENROLLMENT_SDDL");
try{
Attributes attributes=new Attributes();
attributes.length=(uint)Marshal.SizeOf(typeof(Attributes));attributes.root=parent.DangerousGetHandle();attributes.name=unicode;attributes.flags=0x40;attributes.security=sd;
IntPtr handle;IoStatus status;
int result=NtCreateFile(out handle,(uint)(directory?(create?0x1200AF:0x1200A9):0x12019F),ref attributes,out status,IntPtr.Zero,(uint)(create?0x80:0),0,(uint)(create?2:1),(uint)(directory?0x200021:0x200060),IntPtr.Zero,0);
if(result<0) throw Nt(create?"ENROLLMENT_CREATE_REFUSED":"ENROLLMENT_OPEN_REFUSED",result);
// The raw handle is wrapped at once so any later check disposes it.
SafeFileHandle h=new SafeFileHandle(handle,true);
try{
// The status information must be 2 after a create and 1 after an open, so a create that finds an
// existing object fails with ENROLLMENT_NOT_FRESH.
if(status.information.ToUInt64()!=(uint)(create?2:1)) throw new IOException(create?"ENROLLMENT_NOT_FRESH":"ENROLLMENT_NOT_EXISTING");
Inspect(h,!directory);Acl(h,true);
return h;
}catch{h.Dispose();throw;}
}
finally{if(sd!=IntPtr.Zero)LocalFree(sd);}
}
finally{Marshal.FreeHGlobal(unicode);Marshal.FreeHGlobal(name);}
}
/// <summary>
/// Sequential layouts match the native structures these calls fill in, so field order must not
/// change.
/// </summary>
[StructLayout(LayoutKind.Sequential)]private struct Attributes{internal uint length;internal IntPtr root;internal IntPtr name;internal uint flags;internal IntPtr security;internal IntPtr qos;}
[StructLayout(LayoutKind.Sequential)]private struct Info{internal uint attributes;internal System.Runtime.InteropServices.ComTypes.FILETIME created;internal System.Runtime.InteropServices.ComTypes.FILETIME accessed;internal System.Runtime.InteropServices.ComTypes.FILETIME written;internal uint volume;internal uint sizeHi;internal uint sizeLo;internal uint links;internal uint indexHi;internal uint indexLo;}
[StructLayout(LayoutKind.Sequential)]private struct IoStatus{internal IntPtr status;internal UIntPtr information;}
[StructLayout(LayoutKind.Sequential)]private struct UnicodeName{internal ushort length;internal ushort maximum;internal IntPtr buffer;}
/// <summary>
/// Each read revalidates the store before returning the stored identity.
/// </summary>
public string Identity
{
get{Validate();return identity;}
}
/// <summary>
/// Repeats the construction checks against the open handles. Ancestors get the non-strict ACL
/// check, the leaf objects the strict one, and a changed volume or file index fails the identity
/// comparison.
/// </summary>
public void Validate()
{
if(closed || root==null || data==null || witness==null || anchor==null) throw new IOException("ENROLLMENT_LEASE_CLOSED");
new WindowsCng(helperPairing).RequireIdentity(false);
foreach(SafeFileHandle p in pins){Inspect(p,false);Acl(p,false);}
Acl(root,true);Acl(data,true);Acl(witness,true);Acl(anchor,true);
if(identity!=Id(root,false)+"/"+Id(data,true)+"/"+Id(witness,true)+"/"+Id(anchor,true)+"/"+WindowsCng.WorkerSid) throw new IOException("ENROLLMENT_LEASE_IDENTITY");
}
/// <summary>
/// true selects the witness file, false the journal, after validating.
/// </summary>
private SafeFileHandle File(bool w){Validate();return w?witness:data;}
public byte[] ReadAnchor(){return ReadAnchor(null);}
/// <summary>
/// The guard is checked between steps, and the anchor must be exactly 40 bytes before the read.
/// </summary>
public byte[] ReadAnchor(OperationGuard guard){
if(guard!=null)guard.Check();
Validate();
if(guard!=null)guard.Check();
Info info=Inspect(anchor,true);if(guard!=null)guard.Check();
if(info.sizeHi!=0 || info.sizeLo!=40)throw new IOException("ENROLLMENT_ANCHOR_SIZE");
return ReadPrepared(anchor,0L,40,guard);
}
/// <summary>
/// Seeks, then requires a full read of count bytes; a short read throws.
/// </summary>
private static byte[] ReadPrepared(SafeFileHandle h,long at,int count,OperationGuard guard)
{
if(guard!=null)guard.Check();
Position(h,at);
byte[] result=new byte[count];
if(guard!=null)guard.Check();
uint read;if(!ReadFile(h,result,(uint)count,out read,IntPtr.Zero) || read!=(uint)count) throw Error("ENROLLMENT_READ");
if(guard!=null)guard.Check();
return result;
}
/// <summary>
/// Writes the first anchor value into a freshly created, empty anchor file, flushes it, and reads
/// it back to compare.
/// </summary>
public void InitializeAnchor(byte[] first,OperationGuard guard)
{
if(!fresh || anchorInitialized || first==null || first.Length!=40) throw new IOException("ENROLLMENT_ANCHOR_GENESIS_SCOPE");
// Set before the remaining checks, so a failed attempt cannot be retried on the same instance.
anchorInitialized=true;
if(guard!=null)guard.Check();
Validate();
Info info=Inspect(anchor,true);
if(info.sizeHi!=0 || info.sizeLo!=0)throw new IOException("ENROLLMENT_ANCHOR_NOT_FRESH");
Position(anchor,0L);if(guard!=null)guard.Check();
uint written;
if(!WriteFile(anchor,first,40,out written,IntPtr.Zero) || written!=40) throw Error("ENROLLMENT_ANCHOR_WRITE");
if(!FlushFileBuffers(anchor)) throw Error("ENROLLMENT_ANCHOR_FLUSH");
if(!KeyPublic.Equal(ReadAnchor(guard),first))throw new IOException("ENROLLMENT_ANCHOR_READBACK");
}
/// <summary>
/// Compare-and-swap: the current anchor must equal expected before next overwrites all 40 bytes. It
/// is then flushed and read back to confirm.
/// </summary>
public void AdvanceAnchor(byte[] expected,byte[] next,OperationGuard guard)
{
if(next==null || next.Length!=40 || !KeyPublic.Equal(ReadAnchor(guard),expected)) throw new IOException("ENROLLMENT_ANCHOR_CAS");
Position(anchor,0L);if(guard!=null)guard.Check();
uint written;
if(!WriteFile(anchor,next,40,out written,IntPtr.Zero) || written!=40) throw Error("ENROLLMENT_ANCHOR_WRITE");
if(guard!=null)guard.Check();
if(!FlushFileBuffers(anchor)) throw Error("ENROLLMENT_ANCHOR_FLUSH");
if(!KeyPublic.Equal(ReadAnchor(guard),next))throw new IOException("ENROLLMENT_ANCHOR_READBACK");
}
/// <summary>
/// Combines the size halves: sizeHi 1 and sizeLo 16 give 4294967312.
/// </summary>
public long Length(bool w){Info info=Inspect(File(w),true);return ((long)info.sizeHi<<32)|info.sizeLo;}
/// <summary>
/// Seeks from the file start and requires the resulting position to equal at; a negative at fails.
/// </summary>
private static void Position(SafeFileHandle h,long at){long result;if(at<0 || !SetFilePointerEx(h,at,out result,0) || result!=at) throw Error("ENROLLMENT_SEEK");}
public byte[] Read(bool w,long at,int count){return Read(w,at,count,null);}
/// <summary>
/// count is limited to 0 through 8388608 bytes.
/// </summary>
public byte[] Read(bool w,long at,int count,OperationGuard guard){
if(guard!=null)guard.Check();
if(count<0 || count>8388608) throw new IOException("ENROLLMENT_READ_CAP");
SafeFileHandle h=File(w);
if(guard!=null)guard.Check();
return ReadPrepared(h,at,count,guard);
}
/// <summary>
/// Appends only when at equals the current length, so a stale offset fails with
/// ENROLLMENT_APPEND_CAS; blocks are capped at 65536 bytes.
/// </summary>
public int Append(bool w,long at,byte[] b,OperationGuard guard)
{
if(b==null || b.Length>65536 || Length(w)!=at) throw new IOException("ENROLLMENT_APPEND_CAS");
SafeFileHandle h=File(w);Position(h,at);
if(guard!=null)guard.Check();
// A short write is returned as a smaller count rather than thrown, so callers must compare it with
// b.Length.
uint written;if(!WriteFile(h,b,(uint)b.Length,out written,IntPtr.Zero) || written>b.Length) throw Error("ENROLLMENT_WRITE");
return (int)written;
}
/// <summary>
/// Data is only durable after this flush; Append does not flush.
/// </summary>
public void Flush(bool w,OperationGuard guard){
SafeFileHandle h=File(w);if(guard!=null)guard.Check();
if(!FlushFileBuffers(h)) throw Error("ENROLLMENT_FLUSH");
}
/// <summary>
/// Binds DPAPI output to the current Identity, so data protected under one set of file identities
/// does not unprotect under another.
/// </summary>
private byte[] Entropy(){return System.Text.Encoding.UTF8.GetBytes("Selnevan.Enrollment.1/"+Identity);}
/// <summary>
/// LocalMachine scope; the input size cap matches the append cap.
/// </summary>
public byte[] Protect(byte[] b){Validate();if(b==null||b.Length>65536)throw new IOException("ENROLLMENT_CRYPTO_CAP");return ProtectedData.Protect(b,Entropy(),DataProtectionScope.LocalMachine);}
public byte[] Unprotect(byte[] b){Validate();if(b==null||b.Length>65536)throw new IOException("ENROLLMENT_CRYPTO_CAP");return ProtectedData.Unprotect(b,Entropy(),DataProtectionScope.LocalMachine);}
/// <summary>
/// Marks closed first so repeat calls do nothing, closes handles in the reverse of their opening
/// order, and continues past individual failures before reporting any of them.
/// </summary>
public void Dispose()
{
if(closed)return;closed=true;bool fail=false;
try{if(anchor!=null)anchor.Dispose();}catch{fail=true;}
try{if(witness!=null)witness.Dispose();}catch{fail=true;}
try{if(data!=null)data.Dispose();}catch{fail=true;}
try{if(root!=null)root.Dispose();}catch{fail=true;}
for(int index=pins.Count-1;index>=0;index--){try{pins[index].Dispose();}catch{fail=true;}}
pins.Clear();
if(fail)throw new IOException("ENROLLMENT_CLOSE_FAILURE");
}
}
/// <summary>
/// Filters diagnostic strings against a pattern and a fixed list of codes.
/// </summary>
internal static class ProviderDiag {
/// <summary>
/// Returns false for null.
/// </summary>
internal static bool Allowed(string m) {
if (m == null) return false;
// Pattern: "CNG_", at least one uppercase letter, digit or underscore, then "_" and eight
// uppercase hex digits, with 14 to 56 characters in total. "CNG_OPEN_0000ABCD" passes;
// "CNG_OPEN_0000abcd" fails the hex check.
if (m.Length >= 14 && m.Length <= 56 && m.StartsWith("CNG_", StringComparison.Ordinal) && m[m.Length - 9] == '_') {
bool suffix = true;
for (int i = m.Length - 8; i < m.Length; i++) { char c = m[i]; if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) { suffix = false; break; } }
for (int i = 4; suffix && i < m.Length - 9; i++) { char c = m[i]; if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) suffix = false; }
if (suffix) return true;
}
// Strings that do not match the pattern are accepted only by exact, case-sensitive match with an
// entry in Codes.
foreach (string code in Codes) if (code == m) return true;
return false;
}
private static readonly string[] Codes = new string[] {"CNG_ACL_UNSUPPORTED","CNG_CLOSE_FAILED","CNG_DWORD","CNG_HANDLE",
"CNG_PROPERTY_CAP","CNG_PROPERTY_SHAPE","CNG_PROVIDER_CLOSE_FAILED","CNG_SIGNATURE_SHAPE","CNG_TEXT","ENABLED_SERVICE_SID_REQUIRED",
"HASH_SHAPE","IMPERSONATION_REFUSED","KEY_ACCOUNT","KEY_CLOSED","KEY_POLICY","PROVISION_SCOPE_REQUIRED","PUBLIC_BLOB_CAP","PUBLIC_BLOB_SHAPE",
"WINDOWS_REQUIRED"};
}
}
