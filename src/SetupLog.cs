/*
 * Formats setup outcomes as single SBDIAG1 lines and sends them to the console and the Windows
 * Application event log. Reason turns an exception into a short code, and Detail turns it into a
 * plus-joined chain of causes and throw sites. Record sanitises the fields into the line that
 * Write emits. RegisterSources writes the three sources' HKLM registration so their events resolve
 * against the .NET message file.
 */
using System; using System.ComponentModel; using System.Diagnostics; using System.Reflection; using System.Globalization;
using System.IO; using System.Net; using System.Runtime.InteropServices; using System.Security.Authentication; using System.Security.Cryptography.X509Certificates; using System.Threading;
using System.Net.Security;
using System.Net.Sockets; using System.Text;
using Microsoft.Win32;
namespace Selnevan.Bridge {
internal static class SetupLog {
  internal const string Source="SelnevanBridgeSetup";
  internal static readonly string[] Sources={"SelnevanBridgeSetup","SelnevanBridgeStage","SelnevanBridge"};
  internal const string SourcesKey=@"SYSTEM\CurrentControlSet\Services\EventLog\Application\";
  internal const string MessageFile=@"%SystemRoot%\Microsoft.NET\Framework\v4.0.30319\EventLogMessages.dll";
  /// <summary>
  /// Registry bitmask for the error, warning and information event types (1|2|4).
  /// </summary>
  internal const int TypesSupported=7;
  [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern IntPtr RegisterEventSourceW(string server,string source);
  [DllImport("advapi32.dll",SetLastError=true)] private static extern bool DeregisterEventSource(IntPtr handle);
  [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool ReportEventW(IntPtr handle,ushort type,ushort category,uint id,IntPtr sid,ushort count,uint size,string[] strings,IntPtr data);
  private static string Clean(string value) { if (value==null) return string.Empty; var clean=new StringBuilder();
    foreach (var valueCharacter in value) { if (clean.Length==160) break;
      bool safe=(valueCharacter>='A'&&valueCharacter<='Z')||(valueCharacter>='a'&&valueCharacter<='z')||(valueCharacter>='0'&&valueCharacter<='9')
        ||"_.:=/*+-".IndexOf(valueCharacter)>=0; clean.Append(safe?valueCharacter:'_'); } return clean.ToString(); }
  /// <summary>
  /// A message counts as a product code when it is 1 to 64 characters of A–Z, 0–9 and underscore.
  /// "PAYLOAD_MISSING" is returned as is, while a message like "Access denied" yields the
  /// exception's type name.
  /// </summary>
  internal static string Reason(Exception failure) { if (failure is HelperForgetFailedException) return "HELPER_FORGET_FAILED";
    if (failure is Win32Exception) return "WIN32_ERROR";
    return ProductCode(failure)?failure.Message:failure.GetType().Name; }
  private static bool ProductCode(Exception failure) { var text=failure.Message??string.Empty;
    bool result=text.Length>0&&text.Length<=64;
    foreach (var valueCharacter in text) { if (!((valueCharacter>='A'&&valueCharacter<='Z')||(valueCharacter>='0'&&valueCharacter<='9')||valueCharacter=='_')) result=false; }
    return result; }
  /// <summary>
  /// Walks the outer exception and at most three inner ones. Inner levels add their Reason, and
  /// each level may add a delete detail, a Win32 code with its site, or a site when its message is
  /// not a product code. An InvalidOperationException("X") wrapping Win32Exception 5 gives
  /// "WIN32_ERROR+win32=5+at=Type.Method". An empty list falls back to the outer site.
  /// </summary>
  internal static string Detail(Exception failure) { if (failure==null) return string.Empty;
    if (failure is HelperForgetFailedException) return "helper_exit=0x"+((HelperForgetFailedException)failure).Code.ToString("x8");
    var causes=new System.Collections.Generic.List<string>(); int depth=0;
    for (Exception current=failure; current!=null && depth<4; current=current.InnerException, depth++) {
      if (!ReferenceEquals(current,failure)) causes.Add(Reason(current));
      var deleteFailure=current as PayloadDeleteException; var native=current as Win32Exception;
      if (deleteFailure!=null) causes.Add(deleteFailure.Detail);
      else if (native!=null) causes.Add("win32="+native.NativeErrorCode.ToString(CultureInfo.InvariantCulture)+"+at="+Site(native));
      else if (!ProductCode(current) && !(current is HelperForgetFailedException)) causes.Add("at="+Site(current)); }
    string result=string.Join("+",causes.ToArray());
    return result.Length>0?result:"at="+Site(failure); }
  /// <summary>
  /// Returns Type.Method for the first stack frame that has a declaring type and a method not named
  /// Check, or "unknown".
  /// </summary>
  internal static string Site(Exception failure) { try { var trace=new StackTrace(failure,false);
    for (int index=0; index<trace.FrameCount; index++) { var method=trace.GetFrame(index).GetMethod();
      if (method==null || method.Name=="Check" || method.DeclaringType==null) continue;
      return method.DeclaringType.Name+"."+method.Name; } } catch (Exception) {}
    return "unknown"; }
  /// <summary>
  /// Requires the message file to exist. For each source it creates the HKLM key and rewrites
  /// EventMessageFile (as an unexpanded ExpandString) and TypesSupported only when they differ. An
  /// error on one source is swallowed and the next source is tried.
  /// </summary>
  internal static void RegisterSources() { if (!WindowsAcl.IsWindows) return;
    try { if (!File.Exists(Environment.ExpandEnvironmentVariables(MessageFile))) return; } catch { return; }
    foreach (var sourceName in Sources) { try {
    using (var key=Registry.LocalMachine.CreateSubKey(SourcesKey+sourceName)) { if (key==null) continue;
      if (Array.IndexOf(key.GetValueNames(),"EventMessageFile")<0
        || key.GetValueKind("EventMessageFile")!=RegistryValueKind.ExpandString
        || key.GetValue("EventMessageFile",null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string!=MessageFile)
        key.SetValue("EventMessageFile",MessageFile,RegistryValueKind.ExpandString);
      var previousTypes=key.GetValue("TypesSupported");
      if (!(previousTypes is int) || (int)previousTypes!=TypesSupported) key.SetValue("TypesSupported",TypesSupported,RegistryValueKind.DWord); } } catch {} } }
  internal static string Record(string command,int exit,string reason,string detail) {
    return "SBDIAG1 kind=setup command="+Clean(command)+" exit="+exit+" reason="+Clean(reason)+" detail="+Clean(detail); }
  /// <summary>
  /// Writes to the console first, then to the event log on Windows: exit 0 is reported as
  /// information with event id 200, anything else as an error with id 201. Every failure is
  /// swallowed, so logging never changes the caller's exit code.
  /// </summary>
  internal static void Write(string command,int exit,string reason,string detail) { var record=Record(command,exit,reason,detail);
    try { Console.Out.WriteLine(record); Console.Out.Flush(); } catch {}
    try { if (!WindowsAcl.IsWindows) return;
      var handle=RegisterEventSourceW(null,Source); if (handle==IntPtr.Zero) return;
      try { ReportEventW(handle,exit==0?(ushort)4:(ushort)1,0,exit==0? 200u:201u,IntPtr.Zero,1,0,new[]{record},IntPtr.Zero); }
      finally { DeregisterEventSource(handle); } } catch {} }
}
}
