using System;
using System.Globalization;

namespace Selnevan.Bridge {
/// <summary>
/// One open source-data session of a control loop: the pump over one checkpoint, run under the
/// permit the session was opened with. Disposing it closes the checkpoint (and its root lease).
/// </summary>
internal sealed class DataSession : IDisposable {
 private readonly DataPump pump;
 private readonly IDisposable owned;
 private readonly IControlPermit permit;
 private string lastSync="UNKNOWN";
 private bool closed;
 internal DataSession(DataPump pump,IDisposable owned,IControlPermit permit){
  if (pump==null || permit==null) throw new ArgumentNullException();
  this.pump=pump;this.owned=owned;this.permit=permit;
 }
 /// <summary>
 /// The UTC time of the last acknowledged batch, or UNKNOWN when none was acknowledged yet.
 /// </summary>
 internal string LastSync{get{return lastSync;}}
 /// <summary>
 /// Runs one pump cycle. Returns false when the cycle was refused, failed or is held.
 /// </summary>
 internal bool Run(){
  if (closed) return false;
  bool ok=pump.Run(permit);
  if (ok && pump.State=="ACKNOWLEDGED") lastSync=DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture);
  return ok;
 }
 public void Dispose(){
  if (closed) return;
  closed=true;
  if (owned!=null) owned.Dispose();
 }
}
}
