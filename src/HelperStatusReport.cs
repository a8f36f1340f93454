/*
 * Prints recent diagnostic records that the three bridge event sources wrote to the Windows
 * Application log, newest first. Only messages starting with the SBDIAG1 prefix that
 * SetupLog.Record produces are shown, after Safe masks them.
 */
using System; using System.Diagnostics.Eventing.Reader; using System.Globalization; using System.IO; using System.Text;
namespace Selnevan.Bridge {
  internal static class HelperStatusReport {
    internal const string Query="*[System[Provider[@Name='SelnevanBridgeStage' or @Name='SelnevanBridgeSetup' or @Name='SelnevanBridge']]]";
    /// <summary>
    /// Returns null unless the text starts with "SBDIAG1 ". Otherwise it keeps at most 512
    /// characters and replaces anything outside printable ASCII (space to tilde) with an
    /// underscore.
    /// </summary>
    internal static string Safe(string first) {
      if (first == null || !first.StartsWith("SBDIAG1 ", StringComparison.Ordinal)) return null;
      var output=new StringBuilder();
      foreach (var valueCharacter in first) { if (output.Length >= 512) break;
        output.Append(valueCharacter>=' '&&valueCharacter<127?valueCharacter:'_'); }
      return output.ToString(); }
    internal static int Print(TextWriter output) { if (!WindowsAcl.IsWindows) return 14;
      return Read(output); }
    // Keeps the event-log API out of Print so non-Windows runs never JIT it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int Read(TextWriter output) { try {
      var printed=0;
      var query=new EventLogQuery("Application",PathType.LogName,Query){ReverseDirection=true};
      // Inspects at most 200 events and prints at most 20. Exit codes are 0 when something was
      // printed, 3 when nothing matched and 13 on a reader error.
      using (var reader=new EventLogReader(query)) for (int inspected=0; inspected<200 && printed<20; inspected++) {
        using (var helperEvent=reader.ReadEvent()) { if (helperEvent==null) break;
          // Only the first event property is examined.
          var first=helperEvent.Properties.Count>0?helperEvent.Properties[0].Value as string:null;
          var safe=Safe(first); if (safe==null) continue;
          output.WriteLine((helperEvent.TimeCreated.HasValue?
            helperEvent.TimeCreated.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture):"-")+" id="+helperEvent.Id+" "+safe);
          printed++; } }
      if (printed==0) output.WriteLine("SBDIAG1 none: no SelnevanBridgeStage/SelnevanBridgeSetup records in the Application log");
      output.Flush(); return printed>0?0:3; } catch (Exception readFailure) { try { output.WriteLine("SBDIAG1 reader-error "+readFailure.GetType().Name); output.Flush(); } catch {}
      return 13; } } }
}
