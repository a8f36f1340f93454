using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge {
/// <summary>
/// Turns one validated summary read into the signed-transport envelope: the orders after the cursor
/// become one source-data request body, and the envelope cursor is the read cursor plus the row
/// count. Reads only while the grant it was built with is still the one the authority holds.
/// </summary>
internal sealed class ValidatedSummaryAdapter : IReadOnlyPosAdapter {
 // Orders carry a revision, so a batch is capped at SourceDataCodec.V13RowsMax rows; the body cap is
 // the DataEnvelope cap. The SQL side rounds any timeout below 5 s up to 5 s.
 const int MaxRows=SourceDataCodec.V13RowsMax;
 const int MaxBytes=16384;
 const int TimeoutMs=5000;
 const string Placeholder="00000000-0000-0000-0000-000000000000";
 private readonly SourceGrant grant;
 private readonly ISourceAuthority authority;
 private readonly IValidatedSummaryReader reader;
 internal ValidatedSummaryAdapter(SourceGrant grant,SourceSigningAuthority authority,IValidatedSummaryReader reader){
  if (grant==null || authority==null || reader==null) throw new ArgumentNullException();
  this.grant=grant;this.authority=authority;this.reader=reader;
  // The reader must support the grant's mapping before anything is read.
  reader.Validate(grant);
  Current();
 }
 private void Current(){
  if (!Object.ReferenceEquals(authority.Read(),grant)) throw new IOException("SOURCE_GRANT_LOST");
 }
 private void Check(Budget budget,IControlPermit permit){
  budget.Check();
  if (!permit.Valid()) throw new IOException("SOURCE_BOUNDARY_REFUSED");
  Current();
 }
 /// <summary>
 /// Returns null when nothing new was read. The batch id is derived from the binding, the new
 /// cursor, the row count and the body encoded with a zero id, so a replay of the same rows gets the
 /// same id and the server can count it as a duplicate.
 /// </summary>
 public DataEnvelope ReadAfter(long cursor,Budget budget,IControlPermit permit){
  if (cursor<0 || budget==null || permit==null) throw new FormatException("SOURCE_CURSOR");
  Check(budget,permit);
  IList<SourceOrder> orders=reader.ReadAfter(cursor,MaxRows,MaxBytes,TimeoutMs,budget,permit);
  Check(budget,permit);
  if (orders==null || orders.Count==0) return null;
  long next=checked(cursor+orders.Count);
  string text=next.ToString(CultureInfo.InvariantCulture);
  string id=DataEnvelope.StableId(grant.Binding,next,orders.Count,SourceDataCodec.EncodeRequest(Placeholder,text,orders));
  byte[] body=SourceDataCodec.EncodeRequest(id,text,orders);
  Check(budget,permit);
  return new DataEnvelope(id,grant.Binding,next,orders.Count,body);
 }
}
}
