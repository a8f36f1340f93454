using System;
using System.Runtime.InteropServices;

namespace Selnevan.Bridge
{
 /// <summary>
 /// The machine this program runs on, as a Target. The version comes from RtlGetVersion, which
 /// is not subject to the manifest-based version lie of GetVersionEx. Off Windows there is no
 /// Windows version, so the target is version 0.0.0, not a workstation, and UNSUPPORTED.
 /// </summary>
 internal static class Platform
 {
  [DllImport("ntdll.dll",CharSet=CharSet.Unicode)]
  private static extern int RtlGetVersion(ref OsVersionInfo info);
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
  private struct OsVersionInfo{internal uint size,major,minor,build,platform;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]internal string pack;internal ushort spmajor,spminor,suite;internal byte product,reserved;}
  private const byte Workstation=1;
  internal static Target Current(){
   string arch=Architecture();
   if(!WindowsAcl.IsWindows)return new Target(0,0,0,arch,false);
   OsVersionInfo i=new OsVersionInfo();i.size=(uint)Marshal.SizeOf(typeof(OsVersionInfo));
   // An unreadable version gives an UNSUPPORTED target rather than a guess.
   if(RtlGetVersion(ref i)!=0)return new Target(0,0,0,arch,false);
   return new Target((int)i.major,(int)i.minor,(int)i.build,arch,i.product==Workstation);
  }
  /// <summary>
  /// The operating system's own architecture (not this process's, which may run under WOW64):
  /// "x86", "x64", or the lower-case name of any other, which no Target supports.
  /// </summary>
  private static string Architecture(){
   switch(RuntimeInformation.OSArchitecture){
    case System.Runtime.InteropServices.Architecture.X86:return "x86";
    case System.Runtime.InteropServices.Architecture.X64:return "x64";
    default:return RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
   }
  }
 }
}
