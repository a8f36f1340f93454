/*
 * Entry point of the bridge setup program. Main calls WindowsAcl.HardenLoader first, then handles
 * a few single-flag diagnostics and headless pairing. On Windows it checks runtime health, then
 * either runs one of four install commands or opens the onboarding window. An install command runs
 * in Elevated when the process is already administrator; otherwise ElevateCode relaunches this
 * same executable with the runas verb and returns the child's exit code. Elevated verifies the
 * executable inside a PinExecutable scope, takes a machine-wide mutex, drives DualInstaller, maps
 * the resulting proof string to an exit code with SetupOutcome and logs it through SetupLog.
 */
using System; using System.ComponentModel; using System.Diagnostics; using System.Reflection; using System.Globalization;
using System.IO; using System.Net; using System.Runtime.InteropServices; using System.Security.Authentication; using System.Security.Cryptography.X509Certificates; using System.Threading;
using System.Net.Security;
using System.Net.Sockets; using System.Text;
using System.Windows.Forms;
namespace Selnevan.Bridge {
  static class Bootstrap {
    internal static string Root { get { return PermanentRoot.Resolve(); } }
    internal static void Elevate(string command) { if (ElevateCode(command)!=0) throw new InvalidOperationException("INSTALLATION_FAILED"); }
    /// <summary>
    /// Accepts only the four install commands. The executable is verified and relaunched inside the
    /// PinExecutable scope, and the call blocks until the elevated child exits; Elevate turns a
    /// non-zero child code into an exception.
    /// </summary>
    internal static int ElevateCode(string command) {
      if (command!="--install-unconfigured" && command!="--uninstall" && command!="--recover"
        && command!="--force-clean") throw new InvalidOperationException("COMMAND_REJECTED");
      // Only a target whose state is exactly TARGET_UNVERIFIED gets through; Elevated repeats this
      // check in the elevated child.
      if (Platform.Current().State!="TARGET_UNVERIFIED") throw new InvalidOperationException("UNSUPPORTED_TARGET");
      var current=Assembly.GetExecutingAssembly().Location;
      using (WindowsRootAccess.PinExecutable(current))
      { SetupTrust.VerifySelf(current); var start=new ProcessStartInfo(current,command); start.UseShellExecute=true; start.Verb="runas";
        using (var child=Process.Start(start)) {
          child.WaitForExit();
          return child.ExitCode; } }
    }
    /// <summary>
    /// Reads an embedded resource in full. A missing resource or one over 8 MiB (8*1024*1024 bytes)
    /// is rejected. Stream.Read may return fewer bytes than asked, so the loop repeats until the
    /// buffer is full or the stream ends, and a short total throws PAYLOAD_TRUNCATED.
    /// </summary>
    static byte[] Resource(string name) { using (var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
      if (stream==null || stream.Length>8L*1024*1024) throw new InvalidOperationException("PAYLOAD_MISSING");
      var bytes=new byte[(int)stream.Length]; int offset=0; int read;
      while (offset<bytes.Length && (read=stream.Read(bytes,offset,bytes.Length-offset))>0) offset+=read;
      if (offset!=bytes.Length) throw new InvalidOperationException("PAYLOAD_TRUNCATED");
      return bytes; } }
    /// <summary>
    /// Hashes the five embedded component executables in this fixed order, then the signed carrier
    /// when one exists; a missing or oversized resource throws from Resource.
    /// </summary>
    internal static System.Collections.Generic.List<string> OwnPayloadHashes() {
      var hashes=new System.Collections.Generic.List<string>();
      foreach (string componentName in new[]{"BridgeService.x86.exe","BridgeService.x64.exe",
        "BridgeStage.x86.exe","BridgeStage.x64.exe","BridgeStatus.exe"}) hashes.Add(Product.Hash(Resource(componentName)));
      var signedCarrier=SetupCarrier.SignedWire(); if (signedCarrier!=null) hashes.Add(Product.Hash(signedCarrier));
      return hashes; }
    /// <summary>
    /// Exit codes: 5 when not administrator, 6 for the wrong target state, 7 when another installer
    /// holds the mutex; otherwise the code SetupOutcome.Exit derives from the proof string.
    /// </summary>
    internal static int Elevated(string command) { if (!WindowsAcl.Administrator()) return 5;
      using (WindowsRootAccess.PinExecutable(Assembly.GetExecutingAssembly().Location))
      { SetupTrust.VerifySelf(Assembly.GetExecutingAssembly().Location);
      var target=Platform.Current(); if (target.State!="TARGET_UNVERIFIED") return 6;
      var root=Root;
      // The mutex DACL is protected, with no inherited entries, and grants full control only to
      // Administrators and LocalSystem.
      var mutexSecurity=new System.Security.AccessControl.MutexSecurity();
      mutexSecurity.SetAccessRuleProtection(true,false);
      foreach (var sid in new[]{System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
        System.Security.Principal.WellKnownSidType.LocalSystemSid})
        mutexSecurity.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
          new System.Security.Principal.SecurityIdentifier(sid,null),
          System.Security.AccessControl.MutexRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
      bool created;
      // Named in the Global namespace so it spans sessions. created is false when the mutex
      // already exists; this process then does not own it and returns 7 before the try, so only
      // the owner reaches ReleaseMutex.
      using (var installerMutex=new Mutex(true,@"Global\SelnevanBridgeCandidateInstaller",out created,mutexSecurity)) {
      if (!created) return 7;
      string proof;
      string detail=string.Empty;
      SetupLog.RegisterSources();
      try {
        // Any exception from the installer becomes the proof via SetupLog.Reason, plus
        // SetupLog.Detail, so a failure still yields a mapped and logged exit code.
        var installer=new DualInstaller(root,new WindowsServices(System.IO.Path.Combine(root,"BridgeService.exe"),false),
          new WindowsServices(System.IO.Path.Combine(root,"BridgeStage.exe"),true),
          SetupTrust.Payloads(),new WindowsRootStore(),true);
        installer.OwnPayloadHashes=OwnPayloadHashes();
        // The three unconfigured component resources are passed in the order 0, 2, 1, not list
        // order; keep that when changing Components.
        if (command=="--install-unconfigured") { var components=target.Components("unconfigured");
          proof=installer.InstallOrPreserve(Resource(components[0]),Resource(components[2]),Resource(components[1]),
            SetupCarrier.SignedWire()); }
        else if (command=="--uninstall") proof=installer.Uninstall();
        else if (command=="--recover") proof=installer.Recover();
        else if (command=="--force-clean") proof=installer.ForceClean();
        else return 2; } catch (Exception failure) { proof=SetupLog.Reason(failure); detail=SetupLog.Detail(failure); }
      finally { installerMutex.ReleaseMutex(); }
      // The mutex is already released by the finally above, so mapping and logging run outside the
      // exclusive section.
      int result=SetupOutcome.Exit(proof);
      SetupLog.Write(command,result,proof,detail);
      return result; } } }
    /// <summary>
    /// STA is needed for the window. If HardenLoader throws the exit code is 11. Diagnostics and
    /// --pair skip the runtime health check; install commands and the window require it on Windows,
    /// with 19 on failure.
    /// </summary>
    [STAThread]
    static int Main(string[] args) { try { WindowsAcl.HardenLoader(); } catch (Exception) { return 11; }
      if (args.Length==1 && args[0]=="--runtime-health") return RuntimeHealth.Run();
      if (args.Length==1 && args[0]=="--helper-status") return HelperStatusReport.Print(Console.Out);
      if (args.Length==1 && args[0]=="--net-check") return NetCheck.Run(Console.Out,"api.selnevan.example");
      if (args.Length==1 && args[0]=="--pairing-probe") return PairingProbe.Run(Console.Out);
      // --pair needs exactly the accept-scope argument; anything else is usage error 2.
      if (args.Length>=1 && args[0]=="--pair")
        return args.Length==2 && args[1]=="accept-scope" ? HeadlessPair.Run(Console.Out) : 2;
      if (WindowsAcl.IsWindows && RuntimeHealth.Run()!=0) return 19;
      if (args.Length==1) { if (args[0]!="--install-unconfigured" && args[0]!="--uninstall" && args[0]!="--recover" && args[0]!="--force-clean") return 2;
        // Administrators run the command in-process and others relaunch elevated; any exception
        // here becomes exit 10.
        try { return WindowsAcl.Administrator()?Elevated(args[0]):ElevateCode(args[0]); } catch (Exception) { return 10; } }
      if (args.Length!=0) return 2;
      try { return OnboardingWpf.Run(); } catch (Exception windowFailure) { Crash(windowFailure); return 12; } }
    /// <summary>
    /// Builds a one-line site from the innermost exception: its type name plus the first stack
    /// frame after " at ", cut at the first line break and trimmed, so a trace starting "   at
    /// A.B()" gives "TypeName · A.B()". Each step swallows its own errors so reporting a crash
    /// cannot throw again.
    /// </summary>
    private static void Crash(Exception e) { string site=string.Empty;
      try { var root=e; while (root.InnerException!=null) root=root.InnerException; site=root.GetType().Name;
        if (root.StackTrace!=null) { int at=root.StackTrace.IndexOf(" at "); var line=at>=0?root.StackTrace.Substring(at+4):root.StackTrace; int newline=line.IndexOf('\n');
          site+=" · "+(newline>0?line.Substring(0,newline):line).Trim(); } } catch (Exception) {}
      try { SetupLog.Write("window",12,"WINDOW_CRASH",site); } catch (Exception) {}
      try { MessageBox.Show("Uygulama penceresi beklenmeyen bir hatayla kapandı.\n\n"+site+
          "\n\nLütfen bu ekranın fotoğrafını Selnevan destek ekibine iletin.",
          "Selnevan kasa uygulaması",MessageBoxButtons.OK,MessageBoxIcon.Error); } catch (Exception) {} }
  }
}
