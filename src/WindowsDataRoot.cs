/*
 * Keeps a data root under ProgramData open as a chain of pinned handles and serves one checkpoint
 * file through it. WindowsDataRootLease has NativeDataRootOs open each ancestor directory, the
 * root directory, a context file and the checkpoint, and it records each one's file identity.
 * Validate, ValidateContext, Read and Replace re-check the worker account, the permits and every
 * recorded identity under one lock, and a failure in any of them poisons the lease for good.
 * NativeDataRootOs opens the root and its files by name relative to a parent handle, and it
 * renames or deletes through handles rather than path strings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge { internal sealed class WindowsDataRootLease : ValidatedDataRootLease { const uint DirectoryAccess=0x1200ABU, ReadAccess=0x120089U, TempAccess=0x13019FU; const string ContextName="context.bin", TargetName="checkpoint.bin", TempName="checkpoint.next"; const int MaxBytes=65536;
 /// <summary>
 /// After the constructor, dataId changes only when Replace renames a new temp file into place.
 /// Once poison is set it is never cleared, and gate serializes Validate, ValidateContext, Read,
 /// Replace and Dispose.
 /// </summary>
 readonly IDataRootOs os; readonly SourceGrant grant; readonly IControlPermit lifetime; DataRootHandle root,context,data; string rootId,contextId,dataId; byte[] contextBytes; bool closed,poison; readonly object gate=new object();
 /// <summary>
 /// One pinned handle per path prefix, with its identity at the same index in ancestorIds, so Live
 /// can compare them pairwise.
 /// </summary>
 readonly System.Collections.Generic.List<DataRootHandle> ancestors=new System.Collections.Generic.List<DataRootHandle>(); readonly System.Collections.Generic.List<string> ancestorIds=new System.Collections.Generic.List<string>();
 /// <summary>
 /// The budget and permit are checked before the worker check and between most later steps. On any
 /// failure the catch closes the handles opened so far before rethrowing.
 /// </summary>
 internal WindowsDataRootLease(IDataRootOs os,SourceGrant grant,IControlPermit permit){if(os==null||grant==null||permit==null)throw new ArgumentNullException();this.os=os;this.grant=grant;lifetime=permit;try{var budget=Budget.DataCycle();DataRootPolicy.Check(budget,permit);os.RequireWorker();DataRootPolicy.Check(budget,permit);
 // Substring(0,3) is the drive root, e.g. "C:\" for "C:\ProgramData", and it must be a fixed NTFS
 // volume with persistent ACLs.
 string path=os.ProgramData(); if(!DataRootPolicy.LocalPath(path)||os.DriveType(path.Substring(0,3))!=3)throw new IOException("ROOT_LOCAL_PROGRAMDATA_REQUIRED");
 // Collects every prefix that ends before a backslash, plus the drive root and the full path:
 // "C:\A\B" gives "C:\", "C:\A" and "C:\A\B". The last entry is therefore ProgramData itself.
 var paths=new System.Collections.Generic.List<string>();paths.Add(path.Substring(0,3));for(int i=3;i<path.Length;i++)if(path[i]=='\\')paths.Add(path.Substring(0,i));paths.Add(path);
 foreach(string p in paths){DataRootPolicy.Check(budget,permit);var h=os.OpenAncestor(p);ancestors.Add(h);ancestorIds.Add(Facts(h,DataRootKind.Ancestor).Identity);} DataRootPolicy.Check(budget,permit);
 // The root directory is opened by name under the last pinned ancestor with create false, so this
 // lease never makes it.
 root=os.Open(ancestors[ancestors.Count-1],"SelnevanBridgeSourceData",true,false,DirectoryAccess,0,null,budget,permit);rootId=Facts(root,DataRootKind.Root).Identity;
 context=os.Open(root,ContextName,false,false,ReadAccess,0,null,budget,permit);contextId=Facts(context,DataRootKind.Context).Identity;
 // The context file must have exactly the length of, and the same bytes as, what DataRootPolicy
 // derives from the grant, which binds this root to that grant.
 contextBytes=DataRootPolicy.Context(grant);DataRootFacts cf=Facts(context,DataRootKind.Context);if(cf.Length!=contextBytes.Length||!DataRootPolicy.Equal(contextBytes,os.Read(context,contextBytes.Length,budget,permit)))throw new IOException("ROOT_CONTEXT_MISMATCH");
 // A temp file left over from an earlier Replace makes RequireAbsent throw. The final Validate
 // runs the full Live check before the lease is handed out.
 data=os.Open(root,TargetName,false,false,ReadAccess,5,null,budget,permit);dataId=Facts(data,DataRootKind.Data).Identity;os.RequireAbsent(root,TempName,budget,permit);Validate();DataRootPolicy.Check(budget,permit);}catch{Dispose();throw;}
}
 /// <summary>
 /// Root and Ancestor must be directories, and Context and Data must be files with exactly one
 /// link. None may be a reparse point, the identity must be 1 to 100 characters, and the descriptor
 /// must pass DescriptorValid for the kind.
 /// </summary>
 DataRootFacts Facts(DataRootHandle h,DataRootKind kind){var f=os.Inspect(h);bool dir=kind==DataRootKind.Root||kind==DataRootKind.Ancestor;if(f==null||string.IsNullOrEmpty(f.Identity)||f.Identity.Length>100||f.Reparse||f.Directory!=dir||(!dir&&f.Links!=1)||f.Length<0)throw new IOException("ROOT_HANDLE_TYPE_IDENTITY");DataRootPolicy.DescriptorValid(f.Security,kind);return f;}
 /// <summary>
 /// Re-inspects through the handle and fails if it no longer reports the identity recorded at open.
 /// </summary>
 void Same(DataRootHandle h,DataRootKind kind,string id){if(Facts(h,kind).Identity!=id)throw new IOException("ROOT_HANDLE_REPLACED");}
 /// <summary>
 /// The lifetime permit is checked first and again last, so permission lost during the identity
 /// checks still fails the call. Every pinned handle is compared, from the outermost ancestor to
 /// the checkpoint.
 /// </summary>
 void Live(){if(closed||poison)throw new IOException("ROOT_CLOSED_OR_POISONED");if(!lifetime.Valid())throw new IOException("ROOT_LIFETIME_PERMISSION_LOST");os.RequireWorker();for(int i=0;i<ancestors.Count;i++)Same(ancestors[i],DataRootKind.Ancestor,ancestorIds[i]);Same(root,DataRootKind.Root,rootId);Same(context,DataRootKind.Context,contextId);Same(data,DataRootKind.Data,dataId);if(!lifetime.Valid())throw new IOException("ROOT_LIFETIME_PERMISSION_LOST");}
 /// <summary>
 /// Poisoning on failure makes this check and every later Live check throw.
 /// </summary>
 internal override void Validate(){lock(gate){try{Live();}catch{poison=true;throw;}}}
 /// <summary>
 /// The caller's origin, device, generation and binding must all equal the grant the lease was
 /// built from.
 /// </summary>
 internal override void ValidateContext(string origin,string device,int generation,string binding){lock(gate){try{Live();if(origin!=grant.Origin||device!=grant.Device||generation!=grant.Generation||binding!=grant.Binding)throw new IOException("ROOT_CONTEXT_SCOPE");}catch{poison=true;throw;}}}
 /// <summary>
 /// Opening checkpoint.bin by name again and comparing it with dataId catches the name now pointing
 /// at another file, which the pinned handle alone cannot show. The extra handle is closed at once.
 /// </summary>
 void Named(Budget budget,IControlPermit permit){using(var named=os.Open(root,TargetName,false,false,ReadAccess,7,null,budget,permit))Same(named,DataRootKind.Data,dataId);DataRootPolicy.Check(budget,permit);}
 /// <summary>
 /// The JoinedPermit makes every check also need the lifetime permit and an open, unpoisoned lease.
 /// The size comes from the pinned handle and must be 1 to 65536. Afterwards Live, Named and the
 /// length are checked again, so a change during the read fails the call.
 /// </summary>
 internal override byte[] Read(Budget budget,IControlPermit permit){lock(gate){permit=new JoinedPermit(this,permit);try{Live();DataRootPolicy.Check(budget,permit);Named(budget,permit);long size=Facts(data,DataRootKind.Data).Length;if(size<1||size>MaxBytes)throw new IOException("ROOT_DATA_CAP");byte[] item=os.Read(data,(int)size,budget,permit);Live();Named(budget,permit);DataRootPolicy.Check(budget,permit);if(item==null||item.Length!=size||Facts(data,DataRootKind.Data).Length!=size)throw new IOException("ROOT_SHORT_READ");return item;}catch{poison=true;throw;}}}
 /// <summary>
 /// Only replaces an existing checkpoint; initialize, empty or oversized input is refused. The
 /// steps run in order: create the temp file, write it, flush, re-read and compare, close the
 /// pinned checkpoint handle (a rename that replaces a file is refused while a handle to it is open),
 /// rename the temp over the target by handle, pin it and read back once more. Any failure poisons
 /// the lease, and the finally block deletes an unrenamed temp file and closes its handle, so the
 /// next lease does not find it left over.
 /// </summary>
 internal override void Replace(byte[] bytes,bool initialize,Budget budget,IControlPermit permit){lock(gate){permit=new JoinedPermit(this,permit);DataRootHandle temp=null;try{Live();DataRootPolicy.Check(budget,permit);if(initialize||bytes==null||bytes.Length<1||bytes.Length>MaxBytes)throw new IOException("ROOT_EXISTING_REPLACE_ONLY");Named(budget,permit);temp=os.Open(root,TempName,false,true,TempAccess,5,DataRootPolicy.Descriptor(DataRootKind.Data),budget,permit);string id=Facts(temp,DataRootKind.Data).Identity;Live();DataRootPolicy.Check(budget,permit);os.WriteFlush(temp,(byte[])bytes.Clone(),budget,permit);Live();Same(temp,DataRootKind.Data,id);DataRootFacts after=Facts(temp,DataRootKind.Data);if(after.Length!=bytes.Length||!DataRootPolicy.Equal(bytes,os.Read(temp,bytes.Length,budget,permit)))throw new IOException("ROOT_TEMP_READBACK");Live();DataRootPolicy.Check(budget,permit);Named(budget,permit);data.Dispose();os.Replace(temp,root,TargetName,budget,permit);data=temp;temp=null;dataId=id;Live();Named(budget,permit);DataRootPolicy.Check(budget,permit);if(!DataRootPolicy.Equal(bytes,os.Read(data,bytes.Length,budget,permit)))throw new IOException("ROOT_REPLACE_READBACK");}catch{poison=true;throw;}finally{if(temp!=null)try{os.Discard(temp);}catch{}finally{temp.Dispose();}}}}
 /// <summary>
 /// Runs once. Closes data, context and root, then the ancestors deepest first. Every close is
 /// tried even after one throws, and a single ROOT_CLOSE_FAILED is raised at the end.
 /// </summary>
 public override void Dispose(){lock(gate){if(closed)return;closed=true;bool failed=false;var values=new DataRootHandle[]{data,context,root};root=context=data=null;foreach(DataRootHandle h in values)try{if(h!=null)h.Dispose();}catch{failed=true;}for(int i=ancestors.Count-1;i>=0;i--)try{ancestors[i].Dispose();}catch{failed=true;}ancestors.Clear();if(failed)throw new IOException("ROOT_CLOSE_FAILED");}}
 /// <summary>
 /// Valid is true only while the lease is open and unpoisoned and both permits hold, with lifetime
 /// checked before and after the operation permit. A false permit or an exception sets poisoned,
 /// and from then on this permit stays invalid.
 /// </summary>
 sealed class JoinedPermit:IControlPermit{readonly WindowsDataRootLease owner;readonly IControlPermit lifetime,operation;bool poisoned;internal JoinedPermit(WindowsDataRootLease root,IControlPermit o){owner=root;lifetime=root.lifetime;operation=o;}public bool Valid(){if(poisoned||owner.closed||owner.poison)return false;try{if(lifetime==null||operation==null||!lifetime.Valid()||!operation.Valid()||!lifetime.Valid()||owner.closed||owner.poison)throw new IOException("ROOT_COMBINED_PERMISSION");return true;}catch{poisoned=true;return false;}}}
}
/// <summary>
/// Names resolved under a handle are limited to four constants, and native reads and writes are
/// capped at 65536 bytes, the same cap as the lease.
/// </summary>
internal sealed class NativeDataRootOs:IDataRootOs { const uint FixedDrive=3, PersistentAcls=8, ReadAccess=0x120089U; const int MaxBytes=65536, NameNotFound=unchecked((int)0xC0000034); const string RootName="SelnevanBridgeSourceData", ContextName="context.bin", TargetName="checkpoint.bin", TempName="checkpoint.next";
 [DllImport("shell32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] static extern int SHGetKnownFolderPath(ref Guid id,uint flags,IntPtr token,out IntPtr path);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,ExactSpelling=true)] static extern uint GetDriveTypeW(string root);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetVolumeInformationW(string root,StringBuilder label,uint labelSize,out uint serial,out uint maxComponent,out uint flags,StringBuilder filesystem,uint fsSize);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFileW(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 [DllImport("ntdll.dll",ExactSpelling=true)] static extern int NtCreateFile(out IntPtr handle,uint access,ref Attributes attributes,out IoStatus status,IntPtr allocation,uint fileAttributes,uint share,uint disposition,uint options,IntPtr ea,uint eaLength);
 [DllImport("ntdll.dll",ExactSpelling=true)] static extern int NtSetInformationFile(SafeFileHandle handle,out IoStatus status,IntPtr information,uint size,int kind);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle h,out Info info);
 [DllImport("advapi32.dll",SetLastError=true)] static extern uint GetSecurityInfo(SafeFileHandle h,int type,uint security,out IntPtr owner,out IntPtr group,out IntPtr dacl,out IntPtr sacl,out IntPtr descriptor);
 [DllImport("advapi32.dll")] static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string s,uint revision,out IntPtr descriptor,out uint size);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool CheckTokenMembership(IntPtr token,byte[] sid,out bool member);[DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr p);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetFilePointerEx(SafeFileHandle h,long move,out long result,uint method);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool ReadFile(SafeFileHandle h,byte[] b,uint count,out uint read,IntPtr overlapped);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool WriteFile(SafeFileHandle h,byte[] b,uint count,out uint written,IntPtr overlapped);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool FlushFileBuffers(SafeFileHandle h);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern uint GetFinalPathNameByHandleW(SafeFileHandle h,StringBuilder path,uint size,uint flags);
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct Attributes{internal uint length;internal IntPtr root,name;internal uint flags;internal IntPtr security,qos;}
 [StructLayout(LayoutKind.Sequential)] struct Info{internal uint attributes;internal System.Runtime.InteropServices.ComTypes.FILETIME created,accessed,written;internal uint volume,sizeHi,sizeLo,links,indexHi,indexLo;}
 [StructLayout(LayoutKind.Sequential)] struct IoStatus{internal IntPtr status;internal UIntPtr information;}
 [StructLayout(LayoutKind.Sequential)] struct UnicodeName{internal ushort length,maximum;internal IntPtr buffer;}
 sealed class Handle:DataRootHandle{internal readonly SafeFileHandle File;internal Handle(SafeFileHandle file){File=file;}public override void Dispose(){File.Dispose();}}
 /// <summary>
 /// Rejects handles not made by this class, or already invalid or closed, before their native value
 /// is used.
 /// </summary>
 static SafeFileHandle File(DataRootHandle handle){Handle value=handle as Handle;if(value==null||value.File.IsInvalid||value.File.IsClosed)throw new IOException("NATIVE_ROOT_HANDLE");return value.File;}
 static IOException Error(string operation){return new IOException(operation+" refused win32="+Marshal.GetLastWin32Error());}
 /// <summary>
 /// Requires Windows NT 6 or later, no impersonation on the thread (GetCurrent(true) returns null
 /// then), the LocalService user SID, and enabled membership of DataRootPolicy.WorkerSid in the
 /// current token.
 /// </summary>
 public void RequireWorker(){if(Environment.OSVersion.Platform!=PlatformID.Win32NT||Environment.OSVersion.Version.Major<6)throw new IOException("WINDOWS_REQUIRED");using(WindowsIdentity impersonation=WindowsIdentity.GetCurrent(true))if(impersonation!=null)throw new IOException("IMPERSONATION_REFUSED");using(WindowsIdentity id=WindowsIdentity.GetCurrent())if(id.User==null||id.User.Value!="S-1-5-19")throw new IOException("LOCALSERVICE_REQUIRED");var sid=new SecurityIdentifier(DataRootPolicy.WorkerSid);byte[] bytes=new byte[sid.BinaryLength];sid.GetBinaryForm(bytes,0);bool member;if(!CheckTokenMembership(IntPtr.Zero,bytes,out member)||!member)throw new IOException("ENABLED_WORKER_SERVICE_SID_REQUIRED");}
 /// <summary>
 /// The shell's answer is accepted only if it passes LocalPath and equals, ignoring case, the
 /// CommonApplicationData path from .NET. The shell buffer is freed in either case.
 /// </summary>
 public string ProgramData(){Guid id=new Guid("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97");IntPtr p=IntPtr.Zero;try{if(SHGetKnownFolderPath(ref id,0,IntPtr.Zero,out p)!=0||p==IntPtr.Zero)throw new IOException("KNOWN_FOLDER_REQUIRED");string value=Marshal.PtrToStringUni(p);if(!DataRootPolicy.LocalPath(value)||!string.Equals(value,Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),StringComparison.OrdinalIgnoreCase))throw new IOException("KNOWN_FOLDER_MISMATCH");return value;}finally{if(p!=IntPtr.Zero)Marshal.FreeCoTaskMem(p);}}
 /// <summary>
 /// drive is a root such as "C:\". Another drive type, a failed volume query, a non-NTFS file
 /// system or a missing persistent-ACL flag throws, so FixedDrive is the only value returned.
 /// </summary>
 public uint DriveType(string drive){uint serial,max,flags;var fs=new StringBuilder(32);if(GetDriveTypeW(drive)!=FixedDrive||!GetVolumeInformationW(drive,null,0,out serial,out max,out flags,fs,32)||fs.ToString()!="NTFS"||(flags&PersistentAcls)==0)throw new IOException("FIXED_NTFS_PERSISTENT_ACLS_REQUIRED");return FixedDrive;}
 public DataRootHandle OpenAncestor(string path){var h=CreateFileW(path,0x20081U,3,IntPtr.Zero,3,0x2200000U,IntPtr.Zero);if(h==null||h.IsInvalid){if(h!=null)h.Dispose();throw Error("pin ancestor");}return new Handle(h);}
 /// <summary>
 /// Any other name, including one with a separator, is refused before anything is opened.
 /// </summary>
 static void Leaf(string leaf){if(leaf!=RootName&&leaf!=ContextName&&leaf!=TargetName&&leaf!=TempName)throw new IOException("ROOT_LEAF_ALLOWLIST");}
 /// <summary>
 /// A negative status becomes an exception with its hex code, e.g. ROOT_NT_OPEN_C0000034 when the
 /// name is not found.
 /// </summary>
 public DataRootHandle Open(DataRootHandle parent,string leaf,bool directory,bool create,uint access,uint share,string descriptor,Budget budget,IControlPermit permit){int status;DataRootHandle value=OpenCore(parent,leaf,directory,create,access,share,descriptor,budget,permit,out status);if(status<0)throw new IOException("ROOT_NT_OPEN_"+status.ToString("X8",CultureInfo.InvariantCulture));return value;}
 /// <summary>
 /// Creation is allowed only for the temp file, as a file, with exactly the data descriptor.
 /// DangerousAddRef keeps the parent open while its raw value sits in attrs.root. Lengths are in
 /// bytes: "checkpoint.bin" gives length 28 and maximum 30.
 /// </summary>
 DataRootHandle OpenCore(DataRootHandle parent,string leaf,bool directory,bool create,uint access,uint share,string descriptor,Budget budget,IControlPermit permit,out int status){Leaf(leaf);if(create&&(leaf!=TempName||directory||descriptor!=DataRootPolicy.Descriptor(DataRootKind.Data)))throw new IOException("ROOT_CREATE_POLICY");SafeFileHandle parentFile=File(parent);bool added=false;IntPtr sd=IntPtr.Zero,name=IntPtr.Zero,unicodeName=IntPtr.Zero;status=-1;try{parentFile.DangerousAddRef(ref added);if(descriptor!=null){uint size;if(!ConvertStringSecurityDescriptorToSecurityDescriptorW(descriptor,1,out sd,out size))throw Error("root SDDL");}name=Marshal.StringToHGlobalUni(leaf);unicodeName=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));Marshal.StructureToPtr(new UnicodeName{length=(ushort)(leaf.Length*2),maximum=(ushort)((leaf.Length+1)*2),buffer=name},unicodeName,false);
 // On a negative status, null is returned so the caller can judge the status. Otherwise
 // io.information must be 2 when creating and 1 when opening; if not, the new handle is closed and
 // the call throws.
 Attributes attrs=new Attributes{length=(uint)Marshal.SizeOf(typeof(Attributes)),root=parentFile.DangerousGetHandle(),name=unicodeName,flags=0x40,security=sd};DataRootPolicy.Check(budget,permit);IntPtr raw;IoStatus io;status=NtCreateFile(out raw,access,ref attrs,out io,IntPtr.Zero,create?0x80U:0U,share,create?2U:1U,(directory?0x200021U:0x200060U)|(create?2U:0U),IntPtr.Zero,0);if(status<0)return null;SafeFileHandle file=new SafeFileHandle(raw,true);try{if(file.IsInvalid||io.information.ToUInt64()!=(create?2UL:1UL))throw new IOException("ROOT_OPEN_DISPOSITION");DataRootPolicy.Check(budget,permit);return new Handle(file);}catch{file.Dispose();throw;}}finally{if(unicodeName!=IntPtr.Zero)Marshal.FreeHGlobal(unicodeName);if(name!=IntPtr.Zero)Marshal.FreeHGlobal(name);if(sd!=IntPtr.Zero)LocalFree(sd);if(added)parentFile.DangerousRelease();}}
 /// <summary>
 /// Only the exact name-not-found status proves absence. An existing file is closed and refused,
 /// and any other failure is refused too, since it leaves the question open.
 /// </summary>
 public void RequireAbsent(DataRootHandle root,string leaf,Budget budget,IControlPermit permit){int status;var value=OpenCore(root,leaf,false,false,ReadAccess,7,null,budget,permit,out status);if(value!=null){value.Dispose();throw new IOException("ROOT_UNCERTAIN_TEMP");}if(status!=NameNotFound)throw new IOException("ROOT_ABSENCE_UNPROVEN");DataRootPolicy.Check(budget,permit);}
 /// <summary>
 /// Identity is the volume serial plus the 64-bit file index in hex: volume 0x1A2B with index 0:5
 /// gives "00001a2b:0000000000000005". Length joins the halves, so sizeHi 1 and sizeLo 16 give
 /// 4294967312. The descriptor must be 20 to 65536 bytes; a copy is returned.
 /// </summary>
 public DataRootFacts Inspect(DataRootHandle handle){SafeFileHandle h=File(handle);Info info;if(!GetFileInformationByHandle(h,out info))throw Error("root identity");IntPtr owner,group,dacl,sacl,descriptor;if(GetSecurityInfo(h,1,7,out owner,out group,out dacl,out sacl,out descriptor)!=0)throw Error("root descriptor");try{uint size=GetSecurityDescriptorLength(descriptor);if(size<20||size>65536)throw new IOException("ROOT_NATIVE_ACL_CAP");byte[] bytes=new byte[size];Marshal.Copy(descriptor,bytes,0,(int)size);return new DataRootFacts{Identity=info.volume.ToString("x8")+":"+info.indexHi.ToString("x8")+info.indexLo.ToString("x8"),Directory=(info.attributes&0x10)!=0,Reparse=(info.attributes&0x400)!=0,Links=info.links,Length=((long)info.sizeHi<<32)|info.sizeLo,Security=bytes};}finally{LocalFree(descriptor);}}
 /// <summary>
 /// Every read and write starts from offset 0, whatever earlier calls did to the handle's position.
 /// </summary>
 static void Position(SafeFileHandle h){long pos;if(!SetFilePointerEx(h,0,out pos,0)||pos!=0)throw Error("root seek");}
 /// <summary>
 /// A single ReadFile must return exactly count bytes; a short read throws instead of looping.
 /// </summary>
 public byte[] Read(DataRootHandle handle,int count,Budget budget,IControlPermit permit){if(count<1||count>MaxBytes)throw new IOException("ROOT_NATIVE_READ_CAP");SafeFileHandle h=File(handle);Position(h);byte[] b=new byte[count];DataRootPolicy.Check(budget,permit);uint read;if(!ReadFile(h,b,(uint)count,out read,IntPtr.Zero)||read!=count)throw Error("root read");DataRootPolicy.Check(budget,permit);return b;}
 /// <summary>
 /// The whole buffer is written from offset 0 in one call and flushed before returning; a partial
 /// write throws.
 /// </summary>
 public void WriteFlush(DataRootHandle handle,byte[] bytes,Budget budget,IControlPermit permit){if(bytes==null||bytes.Length<1||bytes.Length>MaxBytes)throw new IOException("ROOT_NATIVE_WRITE_CAP");SafeFileHandle h=File(handle);Position(h);DataRootPolicy.Check(budget,permit);uint wrote;if(!WriteFile(h,bytes,(uint)bytes.Length,out wrote,IntPtr.Zero)||wrote!=bytes.Length)throw Error("root write");DataRootPolicy.Check(budget,permit);if(!FlushFileBuffers(h))throw Error("root flush");DataRootPolicy.Check(budget,permit);}
 /// <summary>
 /// The slot at pointerSize is left for Replace to fill with the parent handle. The name's byte
 /// length goes at 2×pointerSize and the UTF-16 name 4 bytes later. With 8-byte pointers,
 /// "checkpoint.bin" puts 28 at offset 16 and the name at 20, 48 bytes in all; with 4-byte
 /// pointers, the figures are 8, 12 and 40.
 /// </summary>
 internal static byte[] RenameBuffer(int pointerSize,string leaf){if(pointerSize!=4&&pointerSize!=8)throw new IOException("POINTER_SIZE");if(leaf!=TargetName)throw new IOException("RENAME_LEAF");int lengthOffset=pointerSize*2,nameOffset=lengthOffset+4;byte[] value=Encoding.Unicode.GetBytes(leaf);byte[] result=new byte[nameOffset+value.Length];result[0]=1;Buffer.BlockCopy(BitConverter.GetBytes(value.Length),0,result,lengthOffset,4);Buffer.BlockCopy(value,0,result,nameOffset,value.Length);return result;}
 /// <summary>
 /// Renames the temp file, through its own handle, to checkpoint.bin under the root handle. The
 /// root's raw value is written into the buffer, and the handle is add-ref'd until the call ends. A
 /// negative status throws with its hex code, and the renamed file is flushed afterward.
 /// </summary>
 public void Replace(DataRootHandle temporary,DataRootHandle root,string leaf,Budget budget,IControlPermit permit){SafeFileHandle parent=File(root),source=File(temporary);bool added=false;IntPtr buffer=IntPtr.Zero;try{parent.DangerousAddRef(ref added);byte[] bytes=RenameBuffer(IntPtr.Size,leaf);buffer=Marshal.AllocHGlobal(bytes.Length);Marshal.Copy(bytes,0,buffer,bytes.Length);Marshal.WriteIntPtr(buffer,IntPtr.Size,parent.DangerousGetHandle());DataRootPolicy.Check(budget,permit);IoStatus status;int result=NtSetInformationFile(source,out status,buffer,(uint)bytes.Length,10);if(result<0)throw new IOException("ROOT_RENAME_"+result.ToString("X8",CultureInfo.InvariantCulture));DataRootPolicy.Check(budget,permit);if(!FlushFileBuffers(source))throw Error("root renamed flush");DataRootPolicy.Check(budget,permit);}finally{if(buffer!=IntPtr.Zero)Marshal.FreeHGlobal(buffer);if(added)parent.DangerousRelease();}}
 /// <summary>
 /// Marks the temp file for deletion when its last handle closes, but only while it still stands
 /// under the temp name: once renamed it is the checkpoint and stays.
 /// </summary>
 public void Discard(DataRootHandle temporary){SafeFileHandle h=File(temporary);var path=new StringBuilder(1024);uint n=GetFinalPathNameByHandleW(h,path,1024,4);if(n==0||n>=1024)throw Error("root temp name");if(!path.ToString().EndsWith("\\"+TempName,StringComparison.OrdinalIgnoreCase))return;IntPtr flag=Marshal.AllocHGlobal(1);try{Marshal.WriteByte(flag,1);IoStatus status;int result=NtSetInformationFile(h,out status,flag,1,13);if(result<0)throw new IOException("ROOT_TEMP_DELETE_"+result.ToString("X8",CultureInfo.InvariantCulture));}finally{Marshal.FreeHGlobal(flag);}}
}
}
