/*
 * Reads closed tickets from a NarPos query and turns them into validated source orders, keeping a
 * newest and a previous checkpoint. The row types reject malformed ids, tickets, timestamps,
 * amounts and quantities when they are constructed. ReadAfter accepts a cursor equal to the newest
 * checkpoint count to read forward, or equal to the previous count to replay the rows between the
 * two id floors. Forward reads advance the checkpoint; replays never do. Budget and permit are
 * re-checked after every query, so a refusal stops the read before the checkpoint moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;

namespace Selnevan.Bridge {
internal sealed class NarPosRow {
 internal readonly long Id;internal readonly string TicketNumber;internal readonly string PaidAtLocal;internal readonly string GrossTotal;
 internal NarPosRow(long id,string ticketNumber,string paidAtLocal,string grossTotal){
  if (id<1) throw new FormatException("NARPOS_ROW_ID");
  if (!Opaque(ticketNumber,64)) throw new FormatException("NARPOS_ROW_TICKET");
  ValidateLocal(paidAtLocal);
  if (!Gross(grossTotal)) throw new FormatException("NARPOS_ROW_GROSS");
  Id=id;TicketNumber=ticketNumber;PaidAtLocal=paidAtLocal;GrossTotal=grossTotal;
 }
 /// <summary>
 /// Accepts 1 to max characters, using only ASCII letters, digits, underscore and hyphen.
 /// </summary>
 private static bool Opaque(string value,int max){
  if (string.IsNullOrEmpty(value) || value.Length>max) return false;
  foreach(char c in value) if (!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_'||c=='-')) return false;return true;}
 /// <summary>
 /// Requires exactly 19 characters in the invariant pattern, with no offset or fraction part.
 /// </summary>
 internal static void ValidateLocal(string value){
  if (value==null || value.Length!=19) throw new FormatException("NARPOS_ROW_TS");
  DateTime parsed;
  if (!DateTime.TryParseExact(value,"yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)) throw new FormatException("NARPOS_ROW_TS");
 }
 private static bool Gross(string value){
  // ^(0|[1-9][0-9]{0,9})\.[0-9]{2}$
  if (string.IsNullOrEmpty(value) || value.Length<4 || value.Length>13) return false;
  // Exactly two digits must follow the dot. "0.50" and "1234567890.99" pass; "05.00" and "1.5"
  // fail.
  int dot=value.Length-3;
  if (value[dot]!='.') return false;
  for(int i=0;i<value.Length;i++) if (i!=dot && (value[i]<'0'||value[i]>'9')) return false;
  return value[0]!='0' || dot==1;
 }
}
internal sealed class NarPosLineRow {
 internal readonly string SourceItemId;
 internal readonly string DisplayName;
 internal readonly string Quantity;
 internal readonly long UnitMinor;
 internal readonly long LineMinor;
 internal NarPosLineRow(long itemId,string name,string quantity,long unitMinor,long lineMinor){
  if (itemId<0) throw new FormatException("NARPOS_LINE_ITEM");
  if (string.IsNullOrEmpty(name) || name.Length>80) throw new FormatException("NARPOS_LINE_NAME");
  foreach(char c in name) if (c<32 || c==127) throw new FormatException("NARPOS_LINE_NAME");
  SourceItemId=itemId.ToString(CultureInfo.InvariantCulture);
  DisplayName=name;
  Quantity=CanonicalQuantity(quantity);
  // Both minor amounts must lie between 0 and 9999999999 inclusive.
  if (unitMinor<0 || lineMinor<0 || unitMinor>9999999999 || lineMinor>9999999999) throw new FormatException("NARPOS_LINE_MINOR");
  UnitMinor=unitMinor;LineMinor=lineMinor;
 }
 internal static string CanonicalQuantity(string raw){
  if (string.IsNullOrEmpty(raw) || raw.Length>24) throw new FormatException("NARPOS_LINE_QTY");
  foreach(char c in raw) if ((c<'0'||c>'9') && c!='.') throw new FormatException("NARPOS_LINE_QTY");
  string t=raw;
  // Trailing fraction zeros and a bare trailing dot are dropped. "2.500" becomes "2.5" and "3.000"
  // becomes "3". "0.000" becomes "0", which then fails the non-zero check.
  if (t.IndexOf('.')>=0){ t=t.TrimEnd('0').TrimEnd('.'); if (t.Length==0) t="0"; }
  int dot=t.IndexOf('.');
  int ip=dot<0?t.Length:dot;
  int fr=dot<0?0:t.Length-dot-1;
  // The integer part must have 1 to 4 digits and the fraction at most 3, so ".5" and "12345" are
  // refused.
  if (ip<1 || ip>4 || fr>3) throw new FormatException("NARPOS_LINE_QTY");
  // "0010" is refused, but "0.25" is allowed.
  if (t[0]=='0' && ip>1) throw new FormatException("NARPOS_LINE_QTY");
  bool any=false;foreach(char c in t) if (c>'0'&&c<='9'){any=true;break;}
  if (!any) throw new FormatException("NARPOS_LINE_QTY");
  return t;
 }
}
internal sealed class NarPosCheckpoint {
 /// <summary>
 /// Count is the cumulative number of accepted orders, and IdFloor the id of the last accepted row,
 /// as set by ReadAfter.
 /// </summary>
 internal readonly long Count;
 internal readonly long IdFloor;
 internal NarPosCheckpoint(long count,long idFloor){
  if (count<0 || idFloor<0) throw new FormatException("NARPOS_CHECKPOINT");
  Count=count;IdFloor=idFloor;
 }
}
internal sealed class NarPosSummaryReader : IValidatedSummaryReader {
 internal const string MappingId="narpos-ticket-v1";
 /// <summary>
 /// Subtracted from local paid times by Utc.
 /// </summary>
 const int SourceOffsetHours=3;
 private readonly INarPosQuery query;
 private readonly INarPosCheckpointStore checkpoints;
 internal NarPosSummaryReader(INarPosQuery query,INarPosCheckpointStore checkpoints){
  if (query==null || checkpoints==null) throw new ArgumentNullException();
  this.query=query;this.checkpoints=checkpoints;
 }
 public void Validate(SourceGrant grant){
  if (grant==null || grant.Mapping!=MappingId) throw new IOException("SOURCE_MAPPING_UNSUPPORTED");
 }
 public IList<SourceOrder> ReadAfter(long cursor,int maxRows,int maxBytes,int timeoutMilliseconds,
  Budget budget,IControlPermit permit){
  if (cursor<0 || maxRows<1 || maxBytes<1 || timeoutMilliseconds<1 || budget==null || permit==null) throw new FormatException("SOURCE_CURSOR");
  budget.Check();
  if (!permit.Valid()) throw new IOException("SOURCE_BOUNDARY_REFUSED");
  NarPosCheckpoint newest=checkpoints.ReadNewest();
  long floor;
  long fence=0;
  bool replay=false;
  if (newest==null){
   // With no checkpoint stored, only cursor 0 is accepted, and reading starts from id 0.
   if (cursor!=0) throw new FormatException("SOURCE_CURSOR");
   floor=0;newest=new NarPosCheckpoint(0,0);
  }else if (cursor==newest.Count){
   floor=newest.IdFloor;
  }else{
   // Replay example: previous (5, 40) and newest (9, 57) with cursor 5 re-read ids 41 to 57.
   NarPosCheckpoint previous=checkpoints.ReadPrevious();
   if (previous==null || cursor!=previous.Count) throw new FormatException("SOURCE_CURSOR");
   floor=previous.IdFloor;
   fence=newest.IdFloor;replay=true;
   if (fence<=floor) throw new FormatException("SOURCE_CURSOR");
  }
  budget.Check();
  if (!permit.Valid()) throw new IOException("SOURCE_BOUNDARY_REFUSED");
  // Replays skip the open-floor query; long.MaxValue lets every row up to the fence through.
  long openFloor=replay?long.MaxValue:query.OpenFloor(timeoutMilliseconds);
  if (openFloor<1) throw new FormatException("NARPOS_OPEN_FLOOR");
  budget.Check();
  if (!permit.Valid()) throw new IOException("SOURCE_BOUNDARY_REFUSED");
  // At most 17 rows are requested, whatever maxRows is.
  int ask=Math.Min(maxRows,17);
  IList<NarPosRow> rows=query.ClosedAfter(floor,ask,timeoutMilliseconds);
  if (rows==null) throw new IOException("NARPOS_ROWS_UNAVAILABLE");
  budget.Check();
  if (!permit.Valid()) throw new IOException("SOURCE_BOUNDARY_REFUSED");
  List<SourceOrder> accepted=new List<SourceOrder>();
  long last=floor;
  long advance=floor;
  // Size units: a header-only order costs 7, and an order with n lines costs 8+6n. 3 plus 17
  // header-only orders totals 122, which fits within 128; a single order with 21 lines needs 134
  // and does not fit.
  int used=3;
  foreach(NarPosRow row in rows){
   // Ids must rise strictly above the floor; a repeated or falling id throws.
   if (row==null || row.Id<=last) throw new FormatException("NARPOS_ROW_ORDER");
   last=row.Id;
   if (replay && row.Id>fence) break;
   // Rows at or above the open floor are left for a later read.
   if (row.Id>=openFloor) break;
   if (accepted.Count==ask) break;
   SourceOrder source=OrderWith(row,timeoutMilliseconds);
   int need=source.Lines==null?7:8+6*source.Lines.Count;
   if (!replay && used+need>128){
    // A forward read whose first order alone exceeds the limit fails rather than returning
    // nothing. Replays ignore the limit.
    if (accepted.Count==0) throw new FormatException("NARPOS_ORDER_BUDGET");
    break;
   }
   used+=need;
   accepted.Add(source);
   advance=row.Id;
  }
  budget.Check();
  if (!permit.Valid()) throw new IOException("SOURCE_BOUNDARY_REFUSED");
  // Example: newest (9, 57) with four orders accepted up to id 70 stores (13, 70).
  if (!replay && accepted.Count>0) checkpoints.Advance(new NarPosCheckpoint(newest.Count+accepted.Count,advance));
  return accepted;
 }
 private SourceOrder OrderWith(NarPosRow row,int timeoutMilliseconds){
  string sourceId="narpos-"+row.Id.ToString(CultureInfo.InvariantCulture);
  IList<SourceLine> lines=null;
  try{
   IList<NarPosLineRow> raw=query.LinesFor(row.Id,timeoutMilliseconds);
   // A null result or more than SourceDataCodec.LinesMax lines sends the order header without lines.
   if (raw!=null && raw.Count<=SourceDataCodec.LinesMax){
    List<SourceLine> mapped=new List<SourceLine>();
    foreach(NarPosLineRow l in raw)
     mapped.Add(new SourceLine(l.SourceItemId,l.DisplayName,l.Quantity,l.UnitMinor,l.LineMinor));
    lines=mapped;
   }
  }catch(FormatException){
   // besleme satiri bozuksa SIPARISi dusurme - basligi tam gonder
   lines=null;
  }
  return new SourceOrder(sourceId,Utc(row.PaidAtLocal),row.GrossTotal,
   "TRY","paid_closed",1,lines);
 }
 /// <summary>
 /// Shifts a validated local time back by SourceOffsetHours and tags it as UTC, so 01:30:00 becomes
 /// 22:30:00Z on the prior day.
 /// </summary>
 private static string Utc(string paidAtLocal){
  NarPosRow.ValidateLocal(paidAtLocal);
  DateTime local=DateTime.ParseExact(paidAtLocal,"yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None);
  DateTime utc=DateTime.SpecifyKind(local.AddHours(-SourceOffsetHours),DateTimeKind.Utc);
  return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture);
 }
}
}
