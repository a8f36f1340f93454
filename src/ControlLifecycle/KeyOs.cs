/*
 * Creates, opens and signs with one machine-wide 2048-bit RSA key kept under a fixed name in the
 * Windows CNG software key storage provider. OpenExisting and CreateNew first call
 * RequireIdentity. Creation sets the key's properties, finalizes it, reads them back through
 * Key.Validate, and deletes the key if any later step throws. Handle records a failed free so that
 * disposal can raise it.
 */
namespace Selnevan.Bridge.ControlLifecycle; using System;using System.Diagnostics;using System.Globalization;using System.IO;using System.Runtime.InteropServices;using System.Security;using System.Security.AccessControl;using System.Security.Cryptography;using System.Security.Principal;using System.Text;using System.Threading;using Microsoft.Win32.SafeHandles;
internal sealed class WindowsIssuerCng:IKeyOs{
internal static readonly string WorkerSid=ServiceSid("SelnevanBridge"),HelperSid=ServiceSid("SelnevanBridgeStage");
internal const string Provider="Microsoft Software Key Storage Provider",Name="SelnevanBridge.LocalIssuer.RS256.v1";
/// <summary>
/// Pkcs1 serves both as the Key Usage value and as the NCryptSignHash padding flag, and Machine is
/// also the expected Key Type.
/// </summary>
internal const int Machine=0x20,Silent=0x40,Pkcs1=0x2;
[DllImport("advapi32.dll",SetLastError=true)]
static extern bool CheckTokenMembership(IntPtr token,byte[] sid,out bool member);
[DllImport("ncrypt.dll",CharSet=CharSet.Unicode)]
static extern int NCryptCreatePersistedKey(Handle provider,out Handle key,string algorithm,string name,int legacy,int flags);
[DllImport("ncrypt.dll",CharSet=CharSet.Unicode)]
static extern int NCryptSetProperty(Handle key,string name,byte[] data,int size,int flags);
[DllImport("ncrypt.dll")]
static extern int NCryptFinalizeKey(Handle key,int flags);
[DllImport("ncrypt.dll")]
static extern int NCryptDeleteKey(Handle key,int flags);
[DllImport("ncrypt.dll",CharSet=CharSet.Unicode)]
static extern int NCryptOpenStorageProvider(out Handle provider,string name,int flags);
[DllImport("ncrypt.dll",CharSet=CharSet.Unicode)]
static extern int NCryptOpenKey(Handle provider,out Handle key,string name,int legacy,int flags);
[DllImport("ncrypt.dll",CharSet=CharSet.Unicode)]
static extern int NCryptGetProperty(Handle key,string name,[Out]byte[] data,int size,out int result,int flags);
[DllImport("ncrypt.dll",CharSet=CharSet.Unicode)]
static extern int NCryptExportKey(Handle key,IntPtr exportKey,string type,IntPtr parameters,[Out]byte[] data,int size,out int result,int flags);
[DllImport("ncrypt.dll")]
static extern int NCryptSignHash(Handle key,ref Padding padding,byte[] hash,int hashSize,[Out]byte[] signature,int size,out int result,int flags);
[DllImport("ncrypt.dll")]
static extern int NCryptFreeObject(IntPtr handle);
/// <summary>
/// SHA-1 of the upper-cased UTF-16LE name yields 20 bytes, which are read as five little-endian
/// unsigned 4-byte words and appended after S-1-5-80.
/// </summary>
internal static string ServiceSid(string name){byte[] hash;using(var h=SHA1.Create())hash=h.ComputeHash(Encoding.Unicode.GetBytes(name.ToUpperInvariant()));var result="S-1-5-80";for(int i=0;i<20;i+=4)result+="-"+BitConverter.ToUInt32(hash,i).ToString(CultureInfo.InvariantCulture);return result;}
/// <summary>
/// LocalSystem owns the key and gets generic all, while the protected DACL ignores inheritance and
/// gives the helper service SID read only.
/// </summary>
internal static string Descriptor{get{return "O:SYG:SYD:P(A;;GA;;;SY)(A;;GR;;;"+HelperSid+")";}}
internal static byte[] DescriptorBytes(){var descriptor=new RawSecurityDescriptor(Descriptor);var b=new byte[descriptor.BinaryLength];descriptor.GetBinaryForm(b,0);return b;}
internal static void ValidateDescriptor(byte[] b){CngKeyDescriptor.Validate(b,Descriptor);}
public void RequireIdentity(bool provisioning){
if(Environment.OSVersion.Platform!=PlatformID.Win32NT||Environment.OSVersion.Version.Major<6)throw new InvalidOperationException("WINDOWS_REQUIRED");
// GetCurrent(true) returns null unless the thread impersonates, so any identity here means
// impersonation and is refused.
using(var i=WindowsIdentity.GetCurrent(true))if(i!=null)throw new InvalidOperationException("IMPERSONATION_REFUSED");
using(var i=WindowsIdentity.GetCurrent())if(i.User==null||i.User.Value!="S-1-5-18")throw new InvalidOperationException("KEY_ACCOUNT");
// A zero token makes CheckTokenMembership test the caller's effective token, and member is true
// only when the helper SID is enabled in it.
var sid=new SecurityIdentifier(HelperSid);var binary=new byte[sid.BinaryLength];sid.GetBinaryForm(binary,0);bool member;if(!CheckTokenMembership(IntPtr.Zero,binary,out member)||!member)throw new InvalidOperationException("ENABLED_SERVICE_SID_REQUIRED");}
/// <summary>
/// For example, status -1 becomes CNG_REFUSED_FFFFFFFF.
/// </summary>
private static void Check(int status){if(status!=0)throw new InvalidOperationException("CNG_REFUSED_"+status.ToString("X8",CultureInfo.InvariantCulture));}
static Handle OpenProvider(){Handle provider;Check(NCryptOpenStorageProvider(out provider,Provider,0));if(provider==null||provider.IsInvalid)throw new InvalidOperationException("CNG_HANDLE");return provider;}
/// <summary>
/// The opened key is not run through Validate here.
/// </summary>
public IKeyHandle OpenExisting(){RequireIdentity(false);using(var provider=OpenProvider()){Handle h;Check(NCryptOpenKey(provider,out h,Name,0,Machine|Silent));return new Key(h);}}
public IKeyHandle CreateNew(KeyProvisioner.ProvisioningGuard guard){if(guard==null)throw new InvalidOperationException("PROVISION_SCOPE_REQUIRED");guard.Check();RequireIdentity(true);guard.Check();return CreateNative(guard);}
static IKeyHandle CreateNative(KeyProvisioner.ProvisioningGuard guard){
if(guard==null)throw new InvalidOperationException("PROVISION_SCOPE_REQUIRED");
guard.Check();
using(var provider=OpenProvider()){
// Without descriptor support the access list set below could not be applied, so creation stops
// before any key exists.
if(Number(provider,"Security Descr Support")!=1)throw new InvalidOperationException("CNG_ACL_UNSUPPORTED");
guard.Check();
Handle h=null;bool keep=false,finalized=false;
// Until NCryptFinalizeKey succeeds, the key is not persisted. On any failure, finally deletes a
// finalized key and disposes the handle, so no key is left in the store.
try{Check(NCryptCreatePersistedKey(provider,out h,"RSA",Name,0,Machine));
if(h==null||h.IsInvalid)throw new InvalidOperationException("CNG_HANDLE");
Set(h,"Length",BitConverter.GetBytes(2048),0,guard);
Set(h,"Export Policy",BitConverter.GetBytes(0),0,guard);
Set(h,"Key Usage",BitConverter.GetBytes(Pkcs1),0,guard);
// Flags 4|1|2 apply the DACL, owner and group, matching the D:, O: and G: parts of Descriptor.
Set(h,"Security Descr",DescriptorBytes(),4|1|2,guard);
guard.Check();
Check(NCryptFinalizeKey(h,Silent));finalized=true;
// Disposing the provider here exposes a failed release. keep turns true only after every check, so
// any throw up to this point lets finally delete the finalized key.
var key=new Key(h);key.Validate();provider.Dispose();if(provider.ReleaseFailed)throw new InvalidOperationException("CNG_PROVIDER_CLOSE_FAILED");guard.Check();keep=true;return key;}
finally{try{if(!provider.IsClosed)provider.Dispose();}finally{if(!keep&&h!=null){if(finalized&&!h.IsClosed&&NCryptDeleteKey(h,Silent)==0)h.SetHandleAsInvalid();else h.Dispose();}}}}}
static void Set(Handle k,string name,byte[] data,int flags,KeyProvisioner.ProvisioningGuard guard){guard.Check();Check(NCryptSetProperty(k,name,data,data.Length,flags));}
/// <summary>
/// The first call, with a null buffer, gets the size, which must be between 1 and 8192 bytes; the
/// second call must fill the buffer exactly.
/// </summary>
static byte[] Get(Handle k,string name,int flags){int size;Check(NCryptGetProperty(k,name,null,0,out size,flags));if(size<1||size>8192)throw new InvalidOperationException("CNG_PROPERTY_CAP");var b=new byte[size];int got;Check(NCryptGetProperty(k,name,b,b.Length,out got,flags));if(got!=b.Length)throw new InvalidOperationException("CNG_PROPERTY_SHAPE");return b;}
static int Number(Handle k,string name){var b=Get(k,name,0);if(b.Length!=4)throw new InvalidOperationException("CNG_DWORD");return BitConverter.ToInt32(b,0);}
/// <summary>
/// Expects null-terminated UTF-16LE text: RSA arrives as eight bytes ending in two zeros and
/// decodes to three characters, while invalid UTF-16 and embedded nulls throw.
/// </summary>
static string Text(Handle k,string name){var b=Get(k,name,0);if(b.Length<2||b.Length%2!=0||b[b.Length-1]!=0||b[b.Length-2]!=0)throw new InvalidOperationException("CNG_TEXT");var s=new UnicodeEncoding(false,false,true).GetString(b,0,b.Length-2);if(s.IndexOf('\0')>=0)throw new InvalidOperationException("CNG_TEXT");return s;}
internal sealed class Handle:SafeHandleZeroOrMinusOneIsInvalid{internal bool ReleaseFailed;public Handle():base(true){}
/// <summary>
/// ReleaseFailed keeps NCryptFreeObject's result because SafeHandle disposal does not surface it,
/// so callers check it after Dispose.
/// </summary>
protected override bool ReleaseHandle(){ReleaseFailed=NCryptFreeObject(handle)!=0;return !ReleaseFailed;}}
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
internal struct Padding{[MarshalAs(UnmanagedType.LPWStr)]internal string Algorithm;}
sealed class Key:IKeyHandle,IDisposable{Handle handle;internal Key(Handle h){if(h==null||h.IsInvalid)throw new InvalidOperationException("CNG_HANDLE");handle=h;}
Handle Live(){if(handle==null||handle.IsClosed)throw new InvalidOperationException("KEY_CLOSED");return handle;}
public void Validate(){var h=Live();
if(Number(h,"Length")!=2048||Number(h,"Export Policy")!=0||Number(h,"Key Usage")!=Pkcs1||Number(h,"Key Type")!=Machine||Text(h,"Algorithm Name")!="RSA"||Text(h,"Name")!=Name)throw new InvalidOperationException("KEY_POLICY");
ValidateDescriptor(Get(h,"Security Descr",5));}
public byte[] PublicBlob(){var h=Live();
// A 2048-bit RSAPUBLICBLOB is a 24-byte header, a 3-byte exponent such as 65537 and a 256-byte
// modulus, 283 bytes in all, so any other exponent length fails this check.
int size;Check(NCryptExportKey(h,IntPtr.Zero,"RSAPUBLICBLOB",IntPtr.Zero,null,0,out size,0));if(size!=283)throw new InvalidOperationException("PUBLIC_BLOB_CAP");var b=new byte[size];int n;Check(NCryptExportKey(h,IntPtr.Zero,"RSAPUBLICBLOB",IntPtr.Zero,b,b.Length,out n,0));if(n!=size)throw new InvalidOperationException("PUBLIC_BLOB_SHAPE");KeyPublic.Parse(b);return b;}
public byte[] SignSha256(byte[] hash){
if(hash==null||hash.Length!=32)throw new InvalidOperationException("HASH_SHAPE");
// A 2048-bit key yields exactly 256 signature bytes.
var padding=new Padding();padding.Algorithm="SHA256";var sig=new byte[256];int n;Check(NCryptSignHash(Live(),ref padding,hash,hash.Length,sig,sig.Length,out n,Silent|Pkcs1));if(n!=256)throw new InvalidOperationException("CNG_SIGNATURE_SHAPE");return sig;
}
/// <summary>
/// Exchanging in null makes a second Dispose do nothing, and later Live calls throw KEY_CLOSED.
/// </summary>
public void Dispose(){var h=Interlocked.Exchange(ref handle,null);if(h!=null){h.Dispose();if(h.ReleaseFailed)throw new InvalidOperationException("CNG_CLOSE_FAILED");}}}}
