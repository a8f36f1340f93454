/*
 * Diagnoses the path to a host on port 443 in stages and prints one line per result: DNS lookup, a
 * TCP connect limited to 8 seconds, a raw TLS 1.2 handshake, a plain HTTPS POST, and the same POST
 * with certificate revocation checking on. A DNS failure returns 30 and a TCP failure returns 31.
 * After that every stage runs, and the exit code depends only on the handshake: 0 if it succeeded,
 * 32 if not. The two HTTPS stages only print results.
 */
using System; using System.ComponentModel; using System.Diagnostics; using System.Reflection; using System.Globalization;
using System.IO; using System.Net; using System.Runtime.InteropServices; using System.Security.Authentication; using System.Security.Cryptography.X509Certificates; using System.Threading;
using System.Net.Security;
using System.Net.Sockets; using System.Text;
namespace Selnevan.Bridge {
  internal static class NetCheck {
    private static RemoteCertificateValidationCallback dangerousCallback;
    internal static int Run(TextWriter o,string host) {
      o.WriteLine("NETCHECK host="+host+" port=443");
      IPAddress[] addresses=null;
      // Prints the address count and the first address; the TCP stage below connects by host name,
      // not to that address.
      try { addresses=Dns.GetHostAddresses(host); o.WriteLine("dns=ok "+addresses.Length+" address(es) first="+(addresses.Length>0?addresses[0].ToString():"-")); }
      catch (Exception dnsFailure) { o.WriteLine("dns=FAIL "+dnsFailure.GetType().Name+": "+dnsFailure.Message); return 30; }
      bool tlsHandshakeOk=false;
      try {
        using (var tcp=new System.Net.Sockets.TcpClient()) {
          // BeginConnect with WaitOne bounds the connect to 8000 ms; on timeout the using block
          // disposes the client.
          var pend=tcp.BeginConnect(host,443,null,null);
          if (!pend.AsyncWaitHandle.WaitOne(8000)) { o.WriteLine("tcp=FAIL timeout(8s) — port 443 blocked (firewall/proxy?)"); return 31; }
          tcp.EndConnect(pend); o.WriteLine("tcp=ok");
          // Diagnostic only: accept any certificate, so a validation failure is reported separately from
          // a protocol failure.
          using (var ssl=new SslStream(tcp.GetStream(),false,(a,b,c,d)=>true)) {
            // A handshake failure is printed with every inner cause but does not return, so the
            // HTTP stages still run.
            try { ssl.AuthenticateAsClient(host,null,SslProtocols.Tls12,false); tlsHandshakeOk=true;
              o.WriteLine("tls12=ok proto="+ssl.SslProtocol+" cipher="+ssl.CipherAlgorithm+"/"+ssl.CipherStrength+"bit"); }
            catch (Exception sslFailure) { o.WriteLine("tls12=FAIL "+sslFailure.GetType().Name+": "+Flat(sslFailure.Message));
              for (Exception inner=sslFailure.InnerException; inner!=null; inner=inner.InnerException) o.WriteLine("  cause "+inner.GetType().Name+": "+Flat(inner.Message));
              o.WriteLine("=> TLS 1.2 handshake rejected. Enable Schannel TLS 1.2 (regkeys) + REBOOT."); } } } }
      catch (Exception tcpFailure) { o.WriteLine("tcp=FAIL "+tcpFailure.GetType().Name+": "+Flat(tcpFailure.Message)); return 31; }
        // Second stage: a real request, through System.Net.
        try { System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
          // Setting SecurityProtocol to Tls12 is process-wide and stays set after this method. The
          // POST body is the two bytes "{}". Any HTTP status counts as reached, because only a
          // missing response means the transport failed.
          var httpsRequest=(HttpWebRequest)WebRequest.Create("https://"+host+"/api/bridge/v1/enrollment/challenges");
          httpsRequest.Method="POST"; httpsRequest.ContentType="application/json"; httpsRequest.Timeout=10000;
          using (var body=httpsRequest.GetRequestStream()) body.Write(new byte[]{(byte)'{',(byte)'}'},0,2);
          using (var answer=(HttpWebResponse)httpsRequest.GetResponse()) o.WriteLine("https=ok status="+(int)answer.StatusCode); }
        catch (WebException webFailure) { var http=webFailure.Response as HttpWebResponse;
          if (http!=null) { o.WriteLine("https=reached status="+(int)http.StatusCode+" ("+webFailure.Status+") — SERVER ANSWERED, transport is fine"); try{http.Close();}catch{} }
          else { o.WriteLine("https=FAIL "+webFailure.Status+" "+Flat(webFailure.Message)); for (Exception inner=webFailure.InnerException;inner!=null;inner=inner.InnerException) o.WriteLine("  cause "+inner.GetType().Name+": "+Flat(inner.Message)); } }
        catch (Exception httpsFailure) { o.WriteLine("https=FAIL "+httpsFailure.GetType().Name+": "+Flat(httpsFailure.Message)); }
        // Third stage: the strict configuration — CRL check on.
        try { System.Net.ServicePointManager.CheckCertificateRevocationList=true;
          // Revocation checking is a process-wide ServicePointManager setting; the finally below
          // switches it back off even when the request throws.
          var strictRequest=(HttpWebRequest)WebRequest.Create("https://"+host+"/api/bridge/v1/enrollment/challenges");
          strictRequest.Method="POST"; strictRequest.ContentType="application/json"; strictRequest.Timeout=15000;
          // KeepAlive off and a connection group named with Environment.TickCount keep this
          // request off the pooled connection from the previous stage, so the revocation check
          // runs on a fresh handshake.
          strictRequest.KeepAlive=false; strictRequest.ConnectionGroupName="netcheck-crl-"+Environment.TickCount;
          using (var body=strictRequest.GetRequestStream()) body.Write(new byte[]{(byte)'{',(byte)'}'},0,2);
          using (var answer=(HttpWebResponse)strictRequest.GetResponse()) o.WriteLine("https+crl=reached status="+(int)answer.StatusCode+" (strict revocation check PASSED in user context — CRL is NOT the blocker here)"); }
        catch (WebException webFailure) { var http=webFailure.Response as HttpWebResponse;
          if (http!=null) { o.WriteLine("https+crl=reached status="+(int)http.StatusCode+" (strict revocation check PASSED)"); try{http.Close();}catch{} }
          else { o.WriteLine("https+crl=FAIL "+webFailure.Status+" "+Flat(webFailure.Message)+" (the strict revocation check; code below names the cause)");
            // For each inner cause, prints its HResult and, for a Win32Exception, the native error
            // code as eight hex digits, which the legend on the next line interprets.
            for (Exception inner=webFailure.InnerException;inner!=null;inner=inner.InnerException) { var tag=" hr=0x"+inner.HResult.ToString("x8"); var nativeInner=inner as Win32Exception; if (nativeInner!=null) tag+=" win32=0x"+nativeInner.NativeErrorCode.ToString("x8"); o.WriteLine("  cause "+inner.GetType().Name+tag+": "+Flat(inner.Message)); }
            o.WriteLine("  (0x80092013/0x80092012=revocation offline => CRL confirmed; 0x800b0109=untrusted root; 0x800b0101=expired; 0x800b010f=name mismatch)"); } }
        catch (Exception httpsFailure) { o.WriteLine("https+crl=FAIL "+httpsFailure.GetType().Name+" hr=0x"+httpsFailure.HResult.ToString("x8")+": "+Flat(httpsFailure.Message)); }
        finally { try { System.Net.ServicePointManager.CheckCertificateRevocationList=false; } catch (Exception) {} }
      o.WriteLine("NETCHECK done tls12="+(tlsHandshakeOk?"ok":"FAIL")); return tlsHandshakeOk?0:32;
    }
    /// <summary>
    /// Replaces CR and LF with spaces so an exception message stays on one output line; null
    /// becomes empty.
    /// </summary>
    private static string Flat(string value) { if (value==null) return string.Empty;
      var flat=new System.Text.StringBuilder();
      foreach (var valueCharacter in value) flat.Append(valueCharacter=='\n'||valueCharacter=='\r'?' ':valueCharacter);
      return flat.ToString(); } }
}
