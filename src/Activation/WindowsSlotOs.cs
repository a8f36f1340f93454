/*
 * Holds a lease on the Versions directory under the resolved application root, and writes, seals,
 * publishes and checks one service image per slot through handles rather than paths. Acquire pins
 * each ancestor directory from the drive root down, then opens Versions exclusively and records
 * its identity. Validate rechecks those pins, the root identity and the ACLs of every opened slot
 * directory, and most operations call it first. A caller creates a slot file, writes it, seals it
 * with SealAndReopen, and then Publish grants the worker access; OpenKnown pins images in other
 * slots for hash and version checks.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Selnevan.Bridge.Updates;
namespace Selnevan.Bridge.Activation {
// Slot-owned Windows lease. Ancestor directories are pinned before the slot
// root is opened; parent/root identity and ACLs are revalidated between
// payload operations.
internal sealed class WindowsSlotOs : ISlotOs, IDisposable {
 [DllImport("shell32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)]
 static extern int SHGetKnownFolderPath(ref Guid id,uint flags,IntPtr token,out IntPtr path);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)]
 static extern uint GetDriveTypeW(string root);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
 static extern SafeFileHandle CreateFileW(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 [StructLayout(LayoutKind.Sequential)] struct Attributes { internal uint length; internal IntPtr root; internal IntPtr name; internal uint flags; internal IntPtr security; internal IntPtr qos; }
 [StructLayout(LayoutKind.Sequential)] struct IoStatus { internal IntPtr status; internal UIntPtr information; }
 [DllImport("ntdll.dll")] static extern int NtCreateFile(out IntPtr handle,uint access,ref Attributes attributes,out IoStatus status,IntPtr allocation,uint fileAttributes,uint share,uint disposition,uint options,IntPtr ea,uint eaLength);
 [StructLayout(LayoutKind.Sequential)] struct UnicodeName { internal ushort length; internal ushort maximum; internal IntPtr buffer; }
 [StructLayout(LayoutKind.Sequential)]
 struct Info { internal uint attributes; internal System.Runtime.InteropServices.ComTypes.FILETIME created; internal System.Runtime.InteropServices.ComTypes.FILETIME accessed; internal System.Runtime.InteropServices.ComTypes.FILETIME written; internal uint volume,sizeHi,sizeLo,links,indexHi,indexLo; }
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle h,out Info info);
 [DllImport("advapi32.dll",SetLastError=true)]
 static extern uint GetSecurityInfo(SafeFileHandle h,int type,uint security,out IntPtr owner,out IntPtr group,out IntPtr dacl,out IntPtr sacl,out IntPtr descriptor);
 [DllImport("advapi32.dll",SetLastError=true)]
 static extern uint SetSecurityInfo(SafeFileHandle h,int type,uint security,IntPtr owner,IntPtr group,IntPtr dacl,IntPtr sacl);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool GetSecurityDescriptorDacl(IntPtr descriptor,out bool present,out IntPtr dacl,out bool defaulted);
 [DllImport("advapi32.dll")] static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
 static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string s,uint revision,out IntPtr descriptor,out uint size);
 [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr p);
 /// <summary>
 /// Selects owner, group and DACL when reading security info; the SACL is never requested.
 /// </summary>
 internal const uint OwnerGroupDacl=0x7;
 /// <summary>
 /// Published layout: owner and group SYSTEM, a protected DACL (the P flag) giving full access to
 /// SYSTEM and the helper SID, and a narrower mask to the worker SID. ValidatePrivate compares ACEs
 /// against this string in order.
 /// </summary>
 internal static readonly string Sddl="O:SYG:SYD:"
   +"P(A;;FA;;;SY)(A;;FA;;;"+StageIdentity.HelperSid+")(A;;0x1200a9;;;"+StageIdentity.WorkerSid+")";
 /// <summary>
 /// Expected descriptor for slot content that has not been published yet.
 /// </summary>
 internal static readonly string PrivateSddl=WindowsJournalOs.Sddl;
 /// <summary>
 /// Appends the thread's last Win32 error, so it is only meaningful right after a P/Invoke declared
 /// with SetLastError.
 /// </summary>
 static IOException Error(string operation)=> new IOException(operation+" failed; win32="+Marshal.GetLastWin32Error());
 static bool Trusted(SecurityIdentifier sid){
  return sid!=null&&(sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
   ||sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
   ||sid.Value=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
 }
 /// <summary>
 /// Requires an exact match with Sddl: the same owner and group, a protected DACL, and exactly
 /// three non-callback ACEs whose flags, qualifier, mask and SID agree position by position. Any
 /// extra, missing or reordered ACE throws.
 /// </summary>
 internal static void ValidatePrivate(System.Security.AccessControl.RawSecurityDescriptor descriptor){
  var expected=new System.Security.AccessControl.RawSecurityDescriptor(Sddl);
  if(descriptor.Owner!=expected.Owner||descriptor.Group!=expected.Group
   ||descriptor.DiscretionaryAcl==null||
   (descriptor.ControlFlags&System.Security.AccessControl.ControlFlags.DiscretionaryAclProtected)==0||
   descriptor.DiscretionaryAcl.Count!=3) throw new IOException("slot private ACL");
  for(int i=0;i<3;i++){
   var actual=descriptor.DiscretionaryAcl[i] as System.Security.AccessControl.CommonAce;
   var wanted=expected.DiscretionaryAcl[i] as System.Security.AccessControl.CommonAce;
   if(actual==null||actual.IsCallback||actual.AceFlags!=wanted.AceFlags||
     actual.AceQualifier!=wanted.AceQualifier||actual.AccessMask!=wanted.AccessMask||
     actual.SecurityIdentifier!=wanted.SecurityIdentifier) throw new IOException("slot private ACE");
  }
 }
 static void Acl(SafeFileHandle h,bool strict){ Acl(h,strict,true); }
 static void Acl(SafeFileHandle h,bool strict,bool published){
  IntPtr owner,group,dacl,sacl,descriptor;
  // The value 1 selects a file object. The returned descriptor is allocated by the system and
  // released with LocalFree in the finally block.
  uint status=GetSecurityInfo(h,1,OwnerGroupDacl,out owner,out group,out dacl,out sacl,out descriptor);
  if(status!=0)throw new IOException("handle ACL unavailable");
  try{
   uint n=GetSecurityDescriptorLength(descriptor);
   // Caps the copy at 64 KiB before allocating the managed buffer.
   if(n==0||n>65536)throw new IOException("ACL size");
   byte[] b=new byte[n];Marshal.Copy(descriptor,b,0,(int)n);
   var d=new System.Security.AccessControl.RawSecurityDescriptor(b,0);
   // Non-strict calls are rejected here. Published content is checked against Sddl and private
   // content against the journal rules.
   if(strict) {
    if(published)ValidatePrivate(d); else WindowsJournalOs.ValidatePrivate(d);
   } else throw new IOException("ancestor ACL requires position");
  }finally{LocalFree(descriptor);}
 }
 static void Ancestor(SafeFileHandle h,bool parent){
  IntPtr owner,group,dacl,sacl,descriptor;
  uint status=GetSecurityInfo(h,1,OwnerGroupDacl,out owner,out group,out dacl,out sacl,out descriptor);
  if(status!=0)throw new IOException("handle ACL unavailable");
  try{
   uint n=GetSecurityDescriptorLength(descriptor);
   if(n==0||n>65536)throw new IOException("ACL size");
   byte[] b=new byte[n];Marshal.Copy(descriptor,b,0,(int)n);
   var d=new System.Security.AccessControl.RawSecurityDescriptor(b,0);
   // A non-null result names the reason the ancestor is refused. The parent flag is true only for
   // the directory directly above the leaf being checked.
   var deny=WindowsJournalOs.AncestorDenial(d,parent);
   if(deny!=null)throw new IOException("untrusted ancestor ACL "+deny);
  }finally{LocalFree(descriptor);}
 }
 static Info Inspect(SafeFileHandle h,bool file){
  Info i;
  if(h==null||h.IsClosed||h.IsInvalid||!GetFileInformationByHandle(h,out i))throw Error("identity");
  // 0x400 marks a reparse point and 0x10 a directory. A file must not be a directory and must have
  // exactly one link, so hard-linked copies are refused; a directory request refuses anything that
  // is not a directory.
  if((i.attributes&0x400)!=0||
   (file?((i.attributes&0x10)!=0||i.links!=1):(i.attributes&0x10)==0))throw new IOException("reparse/type/hardlink");
  return i;
 }
 /// <summary>
 /// Builds identity from the volume serial and the 64-bit file index, e.g. volume 0x1234 with index
 /// 0:5 gives "00001234:0000000000000005". Comparing this string detects a swapped object behind
 /// the same name.
 /// </summary>
 static string Id(SafeFileHandle h,bool file){Info i=Inspect(h,file);return i.volume.ToString("x8")+":"+i.indexHi.ToString("x8")+i.indexLo.ToString("x8");}
 internal static bool LocalPath(string p){
  // Accepts only drive-rooted paths such as "C:\Apps\Bridge", 4 to 220 characters long, with an
  // ASCII drive letter.
  if(string.IsNullOrEmpty(p)||p.Length<4||p.Length>220||!char.IsLetter(p[0])||p[0]>127||p[1]!=':'||p[2]!='\\')return false;
  // An empty segment rejects both "C:\A\" and "C:\A\\B". Segments that are dots or end in a dot or
  // a space are refused as well.
  foreach(var a in p.Substring(3).Split('\\')){if(a.Length==0||a=="."||a==".."||a.EndsWith(".")||a.EndsWith(" "))return false;
   foreach(var c in a)if(c<' '||"/:\"*?<>|".IndexOf(c)>=0)return false;}
  return true;
 }
 public void Acquire(IOperationGuard guard){
  // A lease can be acquired at most once. A failed attempt cannot be retried on the same instance.
  if(attempted||closed)throw new IOException("lease already attempted");
  attempted=true;
  try{
  if(!StageIdentity.Helper(WindowsStagePipe.CurrentPeer()))throw new IOException("helper SYSTEM plus enabled SID required");
  app=PermanentRoot.Resolve();
  volume=app.Substring(0,3);
  var chain=new List<string>();
  // For "C:\A\B" this builds ["C:\", "C:\A", "C:\A\B"]. GetDirectoryName returns null past the
  // drive root.
  for(string p=app;p!=null;p=Path.GetDirectoryName(p))chain.Insert(0,p);
  for(int i=0;i<chain.Count;i++){
   UpdateStorage.Admit(guard);
   // Share mode 3 allows readers and writers but not deleters, so a pinned ancestor cannot be
   // renamed or removed while it is held. Disposition 3 opens only an existing object.
   SafeFileHandle h=CreateFileW(chain[i],0x00020081,3,IntPtr.Zero,3,0x02200000,IntPtr.Zero);
   // The handle is added to pins before it is checked, so the catch block's Dispose closes it even
   // when CreateFileW returned an invalid handle or Inspect throws.
   pins.Add(h);Inspect(h,false);Ancestor(h,i==chain.Count-1);}
  UpdateStorage.Admit(guard);
  // Share mode 0 opens Versions exclusively. It is checked as a parent like the last ancestor, and
  // its identity is recorded for later Validate calls.
  root=CreateFileW(app+"\\Versions",0x00120087,0,IntPtr.Zero,3,0x02200000,IntPtr.Zero);
  Inspect(root,false);Ancestor(root,true);identity=Id(root,false);Validate();UpdateStorage.Admit(guard);
  }catch{Dispose();throw;}
 }
 static SafeFileHandle OpenLeaf(SafeFileHandle parent,string leaf,bool directory,bool create,bool writable,bool published,IOperationGuard guard){
  IntPtr security;uint size;
  // The descriptor is applied only when NtCreateFile creates the object. For an existing object
  // the Acl check after the open enforces it.
  if(!ConvertStringSecurityDescriptorToSecurityDescriptorW(published?Sddl:PrivateSddl,1,out security,out size))throw Error("SDDL");
  IntPtr name=Marshal.StringToHGlobalUni(leaf);
  IntPtr objectName=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
  try{
   // The UNICODE_STRING length is in bytes and excludes the terminator; for "A" the length is 2
   // and the maximum is 4.
   Marshal.StructureToPtr(new UnicodeName{length=(ushort)(leaf.Length*2),maximum=(ushort)((leaf.Length+1)*2),buffer=name},objectName,false);
   // Resolving the name relative to the parent handle keeps the open inside the pinned directory.
   // A path that was later replaced cannot redirect it.
   Attributes a=new Attributes{length=(uint)Marshal.SizeOf(typeof(Attributes)),root=parent.DangerousGetHandle(),name=objectName,flags=0x40,security=security};
   UpdateStorage.Admit(guard);
   uint access=directory?(writable?0x160087u:0x120081u):(writable?0x16019Fu:0x160089u);
   uint options=(directory?0x200021u:0x200060u);
   IntPtr raw;IoStatus io;
   // A writable open shares nothing; a read-only open shares reading only. Disposition 2 creates
   // and fails if the name exists, and 1 opens only an existing object.
   int status=NtCreateFile(out raw,access,ref a,out io,IntPtr.Zero,0x80,
    (uint)(writable?0:1),create?2u:1u,options,IntPtr.Zero,0);
   if(status<0)throw new IOException("exclusive slot open/create refused NT="+status);
   var f=new SafeFileHandle(raw,true);
   // The information field reports the result: 2 for created and 1 for opened. It must match the
   // requested disposition.
   try{if(io.information.ToUInt64()!=(create?2u:1u))throw new IOException("unexpected open/create disposition");
    Inspect(f,!directory);Acl(f,true,published);return f;}catch{f.Dispose();throw;}
  }finally{Marshal.FreeHGlobal(objectName);Marshal.FreeHGlobal(name);LocalFree(security);}
 }
 public string Identity{get{Validate();return identity;}}
 public void Validate(){
  if(closed||root==null)throw new IOException("lease unavailable");
  // Only the innermost pin is checked with the parent rules.
  for(int i=0;i<pins.Count;i++){Inspect(pins[i],false);Ancestor(pins[i],i==pins.Count-1);}
  if(Id(root,false)!=identity)throw new IOException("root replacement");
  Ancestor(root,true);
  // The slot directory is checked against the published or the private ACL, depending on whether
  // Publish has already run.
  if(slotRoot!=null){Inspect(slotRoot,false);Acl(slotRoot,true,publishedDirectory);}
  foreach(var d in knownDirs){Inspect(d,false);Acl(d,true);}
 }
 public long FreeBytes{get{
  Validate();ulong avail,total,free;
  // Rejects a value above long.MaxValue rather than wrapping it to a negative number.
  if(!GetDiskFreeSpaceExW(volume,out avail,out total,out free)||avail>long.MaxValue)throw Error("free space");return (long)avail;
 }}
 public ISlotFile Create(Slot target,IOperationGuard guard){
  // Only one slot per lease, limited to A through C. Creating the directory fails if it already
  // exists.
  Validate();if(slotRoot!=null||target<Slot.A||target>Slot.C)throw new IOException("one fresh fixed slot");
  slot=target;slotRoot=OpenLeaf(root,target.ToString(),true,true,true,false,guard);
  SafeFileHandle h=OpenLeaf(slotRoot,"BridgeService.exe",false,true,true,false,guard);
  try{return new NativeFile(this,h,true,false);}catch{h.Dispose();throw;}
 }
 public ISlotFile SealAndReopen(ISlotFile writer,Image image,IOperationGuard guard){
  var native=writer as NativeFile;
  if(native==null||native.Owner!=this||!native.Writable||image.Slot!=slot)throw new IOException("foreign writer");
  // Captures the writer's identity before closing it. The read-only reopen must match this
  // identity, so a file swapped in between is detected.
  string expected=native.Identity;native.Validate();UpdateStorage.Admit(guard);native.Dispose();
  SafeFileHandle h=OpenLeaf(slotRoot,"BridgeService.exe",false,false,false,false,guard);
  try{var f=new NativeFile(this,h,false,false);if(f.Identity!=expected)throw new IOException("seal replacement");return f;}
   catch{h.Dispose();throw;}
 }
 static void GrantWorker(SafeFileHandle h,IOperationGuard guard){
  IntPtr descriptor;uint size;
  if(!ConvertStringSecurityDescriptorToSecurityDescriptorW(Sddl,1,out descriptor,out size))throw Error("seal descriptor");
  try{
   bool present,defaulted;IntPtr dacl;
   if(!GetSecurityDescriptorDacl(descriptor,out present,out dacl,out defaulted)||!present||dacl==IntPtr.Zero)throw Error("seal DACL");
   UpdateStorage.Admit(guard);
   // The flags set the DACL from Sddl and mark it protected, so inherited entries are not merged
   // in.
   uint status=SetSecurityInfo(h,1,0x80000000u|0x00000004u,IntPtr.Zero,IntPtr.Zero,dacl,IntPtr.Zero);
   if(status!=0)throw new IOException("seal ACL unknown");
  }finally{LocalFree(descriptor);}
 }
 public void Publish(ISlotFile file,IOperationGuard guard){
  var native=file as NativeFile;
  // Publishes a sealed file at most once per lease.
  if(native==null||native.Owner!=this||native.Writable||native.Published||publishedDirectory)throw new IOException("publish scope");
  native.Validate();
  GrantWorker(slotRoot,guard);
  // The flag is set before Acl so later Validate calls expect the published directory ACL.
  publishedDirectory=true;Acl(slotRoot,true);
  // Published is set only after the file's ACL is changed, so the following Validate checks the
  // new descriptor.
  GrantWorker(native.handle,guard);native.Published=true;native.Validate();UpdateStorage.Admit(guard);
 }
 public void VerifySigned(ISlotFile file,Image image,IOperationGuard guard){ var native=file as NativeFile;
  if(native==null||native.Owner!=this||native.Writable||image.Slot!=slot)throw new IOException("signed custody");
  native.Validate();UpdateStorage.Admit(guard);
  // Runs between two handle validations, so the path-based check is bracketed by identity and ACL
  // checks on the held handle.
  Trust(FixedImages.PathFor(app,image.Slot),image);
  native.Validate();UpdateStorage.Admit(guard);
 }
 static void Trust(string path,Image image){
  if(image.Slot==Slot.Installed)InstalledTrust.Windows().Verify(path);
  else if(Manifest.Digest(File.ReadAllBytes(path))!=image.Hash)throw new IOException("signed hash");
  var version=FileVersionInfo.GetVersionInfo(path);
  // The file version's major part is 16 bits, so versions above 65535 cannot match. For example,
  // Version 7 requires 7.0.0.0.
  if(image.Version>65535||version.FileMajorPart!=image.Version||version.FileMinorPart!=0||version.FileBuildPart!=0||version.FilePrivatePart!=0)throw new IOException("signed version");
 }
 public IImagePin OpenKnown(Image image,IOperationGuard guard){
  Validate();
  if(image.Slot==Slot.Installed){UpdateStorage.Admit(guard);return new WindowsImages().Open(image);}
  // Refuses the slot this lease is creating; that slot is reached only through Create.
  if(image.Slot<Slot.A||image.Slot>Slot.C||image.Slot==slot)throw new IOException("known slot");
  SafeFileHandle dir=OpenLeaf(root,image.Slot.ToString(),true,false,false,true,guard);
  // Added before the file open, so a failed file open still leaves the directory for Validate and
  // Dispose to handle.
  knownDirs.Add(dir);
  SafeFileHandle file=OpenLeaf(dir,"BridgeService.exe",false,false,false,true,guard);
  try{return new KnownPin(this,new NativeFile(this,file,false,true),image);}catch{file.Dispose();throw;}
 }
 sealed class KnownPin:IImagePin,IDisposable{
  readonly WindowsSlotOs owner; readonly NativeFile file; readonly Image image; bool closed;
  /// <summary>
  /// Validates on construction, so a pin whose hash, size or version does not match is never
  /// returned.
  /// </summary>
  internal KnownPin(WindowsSlotOs o,NativeFile f,Image i){owner=o;file=f;image=i;Validate();}
  public Image Image{get{return image;}}
  public void Validate(){
   if(closed)throw new IOException("known closed");file.Validate();long len=file.Length;
   // Size must be from 1 byte to 8 MiB.
   if(len<1||len>8388608)throw new IOException("known size");byte[] buffer=new byte[65536];
   long at=0;using(var hash=SHA256.Create()){while(at<len){
    // Hashes in 64 KiB chunks; a 100000-byte file reads 65536 and then 34464 bytes. A zero-byte
    // read before the end throws.
    int got=file.Read(at,buffer,0,(int)Math.Min(buffer.Length,len-at));if(got<1)throw new IOException("known short");
    hash.TransformBlock(buffer,0,got,buffer,0);
    at+=got;}
    hash.TransformFinalBlock(new byte[0],0,0);
    // The digest is compared as lowercase hex with the dashes removed.
    if(BitConverter.ToString(hash.Hash).Replace("-",string.Empty).ToLowerInvariant()!=image.Hash)throw new IOException("known hash");}
   WindowsSlotOs.Trust(FixedImages.PathFor(owner.app,image.Slot),image);file.Validate();
  }
  public void Dispose(){if(closed)return;closed=true;file.Dispose();}
 }
 public void Dispose(){
  if(closed)return;closed=true;
  // Closes the slot directory, then known directories, then Versions, then the pins innermost
  // first. Closing continues after a failure and throws once at the end.
  bool ok=CloseOnly.Try(slotRoot);
  slotRoot=null;
  foreach(var d in knownDirs)if(!CloseOnly.Try(d))ok=false;
  knownDirs.Clear();
  if(!CloseOnly.Try(root))ok=false;
  root=null;for(int i=pins.Count-1;i>=0;i--)if(!CloseOnly.Try(pins[i]))ok=false;pins.Clear();
  if(!ok)throw new IOException("slot handle close");
 }
 sealed class NativeFile:ISlotFile,IStorageFile,IDisposable{
  readonly WindowsSlotOs owner;internal readonly SafeFileHandle handle;readonly string id;
  internal bool Published;internal readonly bool Writable;
  /// <summary>
  /// The identity is taken with file rules, so directories and multi-link files fail here.
  /// </summary>
  internal NativeFile(WindowsSlotOs o,SafeFileHandle h,bool writable,bool published){owner=o;handle=h;Writable=writable;Published=published;id=Id(h,true);}
  internal WindowsSlotOs Owner{get{return owner;}}
  public string Identity{get{Validate();return id;}}
  /// <summary>
  /// Combines the two 32-bit halves, e.g. sizeHi 1 and sizeLo 0 give 4294967296.
  /// </summary>
  public long Length{get{Validate();Info i=Inspect(handle,true);return ((long)i.sizeHi<<32)|i.sizeLo;}}
  public void Validate(){owner.Validate();if(Id(handle,true)!=id)throw new IOException("file identity changed");Acl(handle,true,Published);}
  /// <summary>
  /// Each seek revalidates the whole lease, so every read and write follows a fresh identity and
  /// ACL check.
  /// </summary>
  void Position(long at){Validate();long actual;if(at<0||!SetFilePointerEx(handle,at,out actual,0)||actual!=at)throw Error("seek");}
  /// <summary>
  /// Limits a single transfer to 64 KiB and keeps offset plus count within the buffer.
  /// </summary>
  static void Bounds(byte[] b,int o,int n){if(b==null||o<0||n<0||n>65536||o>b.Length-n)throw new IOException("IO bounds");}
  public int Read(long at,byte[] b,int o,int n){
   // Reads into a private buffer and copies out only the bytes actually read.
   Bounds(b,o,n);byte[] local=new byte[n];Position(at);uint got;
   if(!ReadFile(handle,local,(uint)n,out got,IntPtr.Zero)||got>n)throw Error("read");
   Buffer.BlockCopy(local,0,b,o,(int)got);return (int)got;
  }
  public int ReadGuarded(long at,byte[] b,int o,int n,IOperationGuard guard){
   Bounds(b,o,n);byte[] local=new byte[n];Position(at);UpdateStorage.Admit(guard);uint got;
   if(!ReadFile(handle,local,(uint)n,out got,IntPtr.Zero)||got>n)throw Error("read");
   Buffer.BlockCopy(local,0,b,o,(int)got);return (int)got;
  }
  public int Write(long at,byte[] b,int o,int n,IOperationGuard guard){
   // Copies the caller's data before seeking, so later changes to the caller's array do not affect
   // the write.
   if(!Writable)throw new IOException("sealed readonly");Bounds(b,o,n);byte[] local=new byte[n];Buffer.BlockCopy(b,o,local,0,n);
   Position(at);UpdateStorage.Admit(guard);uint got;
   if(!WriteFile(handle,local,(uint)n,out got,IntPtr.Zero)||got>n)throw Error("write");return (int)got;
  }
  public void Flush(IOperationGuard guard){if(!Writable)throw new IOException("sealed readonly");Validate();UpdateStorage.Admit(guard);if(!FlushFileBuffers(handle))throw Error("flush");}
  public void Dispose(){handle.Dispose();}
 }
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetFilePointerEx(SafeFileHandle h,long move,out long result,uint method);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool ReadFile(SafeFileHandle h,byte[] b,uint count,out uint read,IntPtr overlapped);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool WriteFile(SafeFileHandle h,byte[] b,uint count,out uint written,IntPtr overlapped);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
 static extern bool GetDiskFreeSpaceExW(string path,out ulong available,out ulong total,out ulong free);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool FlushFileBuffers(SafeFileHandle h);
 /// <summary>
 /// Lease state. publishedDirectory switches the slot directory ACL check, identity holds Id of
 /// Versions, volume is the drive root for free-space queries, and slot is the slot being created.
 /// </summary>
 bool publishedDirectory;SafeFileHandle root;SafeFileHandle slotRoot;string identity;string volume;string app;Slot slot;bool attempted;bool closed;
 /// <summary>
 /// pins run from the drive root to the application directory. knownDirs holds directories opened
 /// by OpenKnown.
 /// </summary>
 readonly List<SafeFileHandle> pins=new List<SafeFileHandle>();readonly List<SafeFileHandle> knownDirs=new List<SafeFileHandle>();
}
}
