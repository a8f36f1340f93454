/*
 * Builds and checks the JSON request body that uploads a batch of source orders, and checks the
 * acknowledgement and revocation replies to it. EncodeRequest validates each SourceOrder, maps it
 * to ordinal-keyed dictionaries, serializes with StrictJson and then re-parses its own output
 * through ValidateEnvelope, so a body is returned only if it passes the same checks as a stored
 * one. ValidateEnvelope rebuilds SourceOrder and SourceLine objects from parsed JSON and runs them
 * back through ValidateOrder. ParseAck ties a response to its request by recomputing PayloadHash
 * over the request bytes, so it must be given the same byte array that was sent.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Selnevan.Bridge.Control
{
    internal static class SourceDataCodec
    {
        /// <summary>
        /// Upper bound on the lines of one order that carries status and revision; ValidateOrder
        /// enforces it.
        /// </summary>
        internal const int LinesMax = 19;

        /// <summary>
        /// When any order in a batch has a positive revision, the batch may hold at most this many
        /// orders instead of 20; EncodeRequest and ValidateEnvelope both apply it.
        /// </summary>
        internal const int V13RowsMax = 17;

        /// <summary>
        /// Unwrappers for parsed JSON values: each returns the value only if it has the exact CLR
        /// type named and otherwise throws FormatException carrying the field name, so a
        /// wrong-typed field fails the same way as a bad value.
        /// </summary>
        private static string Text(object value, string name)
        {
            var text = value as string;
            if (text == null) throw new FormatException(name);
            return text;
        }

        private static long Integer(object value, string name)
        {
            // A boxed int or double fails this test; only a boxed long is accepted.
            if (!(value is long)) throw new FormatException(name);
            return (long)value;
        }

        private static Dictionary<string, object> Object(object value, string name)
        {
            var dict = value as Dictionary<string, object>;
            if (dict == null) throw new FormatException(name);
            return dict;
        }

        private static List<object> Array(object value, string name)
        {
            var list = value as List<object>;
            if (list == null) throw new FormatException(name);
            return list;
        }

        /// <summary>
        /// Requires exactly the required key set: any count difference, whether extra or too few
        /// keys, reports UNKNOWN_FIELD, and an equal count with a wrong name reports MISSING_FIELD.
        /// For example {id, at} checked against {id, at, gross_total} fails on the count, not on
        /// the missing name.
        /// </summary>
        private static void Keys(Dictionary<string, object> d, string[] required)
        {
            if (d.Count != required.Length) throw new FormatException("UNKNOWN_FIELD");

            for (int i = 0; i < required.Length; i++)
                if (!d.ContainsKey(required[i])) throw new FormatException("MISSING_FIELD");
        }

        /// <summary>
        /// Accepts only the 36-character hyphenated form: the length check rules out braced and
        /// bare-hex forms, and the round trip through Guid.ToString("D") rejects text that parsed
        /// but does not reproduce itself; the comparison ignores case, so upper-case hex passes.
        /// </summary>
        private static void Uuid(string value)
        {
            if (value == null || value.Length != 36) throw new FormatException("uuid");
            Guid parsed;

            try
            {
                parsed = new Guid(value);
            }
            catch (FormatException) { throw new FormatException("uuid"); }

            if (!string.Equals(parsed.ToString("D"), value, StringComparison.OrdinalIgnoreCase))
                throw new FormatException("uuid");
        }

        /// <summary>
        /// Bounds use StrictJson.ScalarLength rather than string.Length, so limits are in whatever
        /// unit that method counts; null always fails.
        /// </summary>
        private static void Scalar(string value, int min, int max, string name)
        {
            if (value == null) throw new FormatException(name);
            int size = StrictJson.ScalarLength(value);
            if (size < min || size > max) throw new FormatException(name);
        }

        /// <summary>
        /// Money text: digits with at most one dot, 1 to 10 whole digits and, when a dot is
        /// present, 1 or 2 fractional digits; no sign. "125.5" passes (whole 3, frac 1), "125."
        /// fails because frac is 0 with a dot, ".5" fails on whole 0, and leading zeros such as
        /// "007" are allowed.
        /// </summary>
        private static void DecimalAmount(string value)
        {
            Scalar(value, 1, 13, "gross_total");
            int dot = -1;

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '.')
                {
                    if (dot >= 0) throw new FormatException("gross_total");
                    dot = i;
                }
                else if (ch < '0' || ch > '9') throw new FormatException("gross_total");
            }

            int whole = dot < 0 ? value.Length : dot;
            int frac = dot < 0 ? 0 : value.Length - dot - 1;
            if (whole < 1 || whole > 10 || (frac < 1 && dot >= 0) || frac > 2)
                throw new FormatException("gross_total");
        }

        /// <summary>
        /// Quantity text: the dot may be neither first nor last, the whole part has 1 to 4 digits,
        /// at most 3 fractional digits, and at least one nonzero digit. "0.250" passes, "0.000"
        /// fails as not positive, and "1234.567" is the 8-character maximum.
        /// </summary>
        internal static void QuantityText(string value)
        {
            Scalar(value, 1, 8, "quantity");
            int dot = -1;

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '.')
                {
                    if (dot >= 0 || i == 0 || i == value.Length - 1) throw new FormatException("quantity");
                    dot = i;
                }
                else if (ch < '0' || ch > '9') throw new FormatException("quantity");
            }

            int whole = dot < 0 ? value.Length : dot;
            int frac = dot < 0 ? 0 : value.Length - dot - 1;
            if (whole < 1 || whole > 4 || frac > 3) throw new FormatException("quantity");
            // whole > 1 lets "0.5" through while rejecting "05" or "01.5".
            if (value[0] == '0' && whole > 1) throw new FormatException("quantity");
            bool positive = false;
            for (int i = 0; i < value.Length; i++) if (value[i] > '0' && value[i] <= '9') { positive = true; break; }
            if (!positive) throw new FormatException("quantity");
        }

        /// <summary>
        /// Minor-unit amounts must fit in ten decimal digits: 0 through 9999999999 inclusive;
        /// negative values fail.
        /// </summary>
        private static void Minor(long value, string name)
        {
            if (value < 0L || value > 9999999999L) throw new FormatException(name);
        }

        /// <summary>
        /// Adds a printable-text rule to Scalar: characters below space and DEL (127) are rejected,
        /// while characters above 127 pass.
        /// </summary>
        private static void Label(string value, int min, int max, string name)
        {
            Scalar(value, min, max, name);

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch < ' ' || ch == 127) throw new FormatException(name);
            }
        }

        /// <summary>
        /// source_item_id may be empty (minimum 0) but display_name needs at least one unit; both
        /// are capped at 80.
        /// </summary>
        internal static void ValidateLine(SourceLine l)
        {
            if (l == null) throw new FormatException("line");
            Label(l.SourceItemId, 0, 80, "source_item_id");
            Label(l.DisplayName, 1, 80, "display_name");
            QuantityText(l.Quantity);
            Minor(l.UnitAmountMinor, "unit_amount_minor");
            Minor(l.LineAmountMinor, "line_amount_minor");
        }

        /// <summary>
        /// Revision 0 marks the plain shape, which must carry neither status nor lines and skips
        /// every later check. Any other revision must be 1 to 1000 with one of three status values,
        /// so negative revisions fail. Lines stay optional, may be an empty list, and are capped at
        /// LinesMax. Currency is null or the literal "TRY".
        /// </summary>
        internal static void ValidateOrder(SourceOrder o)
        {
            if (o == null) throw new FormatException("order");
            Scalar(o.Id, 1, 80, "id");
            PopCodec.ValidateDate(o.At);
            DecimalAmount(o.GrossTotal);
            if (o.Currency != null && o.Currency != "TRY") throw new FormatException("currency");

            if (o.Revision == 0)
            {
                if (o.Status != null || o.Lines != null) throw new FormatException("v13_shape");
                return;
            }

            if (o.Status != "paid_closed" && o.Status != "voided" && o.Status != "refunded") throw new FormatException("status");
            if (o.Revision < 1 || o.Revision > 1000) throw new FormatException("revision");

            if (o.Lines != null)
            {
                if (o.Lines.Count > LinesMax) throw new FormatException("lines");
                for (int i = 0; i < o.Lines.Count; i++) ValidateLine(o.Lines[i]);
            }
        }

        /// <summary>
        /// Writes currency even when null, because ValidateEnvelope demands the currency key on
        /// every order; status, revision and lines appear only for a positive revision, matching
        /// the shape ValidateEnvelope detects by the presence of status.
        /// </summary>
        private static Dictionary<string, object> OrderObject(SourceOrder o)
        {
            ValidateOrder(o);
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d.Add("id", o.Id);
            d.Add("at", o.At);
            d.Add("gross_total", o.GrossTotal);
            d.Add("currency", o.Currency);

            if (o.Revision > 0)
            {
                d.Add("status", o.Status);
                // Stored as long so that the value read back meets Integer, which accepts only a
                // boxed long.
                d.Add("revision", (long)o.Revision);
                if (o.Lines != null)
                {
                    var lines = new List<object>();
                    for (int i = 0; i < o.Lines.Count; i++)
                    {
                        SourceLine l = o.Lines[i];
                        var ld = new Dictionary<string, object>(StringComparer.Ordinal);
                        ld.Add("source_item_id", l.SourceItemId);
                        ld.Add("display_name", l.DisplayName);
                        ld.Add("quantity", l.Quantity);
                        ld.Add("unit_amount_minor", l.UnitAmountMinor);
                        ld.Add("line_amount_minor", l.LineAmountMinor);
                        lines.Add(ld);
                    }
                    d.Add("lines", lines);
                }
            }
            return d;
        }

        /// <summary>
        /// Checks run in order: batch id, cursor, order count 1 to 20, the tighter V13RowsMax
        /// whenever any order has a positive revision, then each order through OrderObject.
        /// Example: 18 orders all at revision 0 pass, but if one has revision 2 the batch fails
        /// with "orders".
        /// </summary>
        internal static byte[] EncodeRequest(string batchId, string cursor, IList<SourceOrder> orders)
        {
            Uuid(batchId);
            if (cursor != null) Scalar(cursor, 1, 200, "cursor");
            if (orders == null || orders.Count < 1 || orders.Count > 20) throw new FormatException("orders");

            bool any_v13 = false;
            for (int i = 0; i < orders.Count; i++) if (orders[i].Revision > 0) { any_v13 = true; break; }
            if (any_v13 && orders.Count > V13RowsMax) throw new FormatException("orders");

            var rows = new List<object>();
            for (int i = 0; i < orders.Count; i++) rows.Add(OrderObject(orders[i]));

            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            d.Add("batch_id", batchId);
            if (cursor != null) d.Add("cursor", cursor);
            d.Add("orders", rows);

            // Re-validating the serialized bytes means any body returned here already passes
            // ValidateEnvelope for the same batch id, cursor and row count.
            byte[] raw = StrictJson.Serialize(d, false);
            ValidateEnvelope(raw, batchId, cursor, orders.Count);
            return raw;
        }

        /// <summary>
        /// Checks a request body: 1 to 16384 bytes, a top-level key set that depends on whether a
        /// cursor is expected, batch_id and cursor ordinally equal to the expected values, and an
        /// orders array whose length equals rows. Each order is rebuilt and passed through
        /// ValidateOrder, so encoding and checking share one rule set.
        /// </summary>
        internal static void ValidateEnvelope(byte[] raw, string batchId, string cursor, int rows)
        {
            if (raw == null || raw.Length < 1 || raw.Length > 16384) throw new FormatException("body");
            if (cursor != null) Scalar(cursor, 1, 200, "cursor");
            Dictionary<string, object> d = Object(StrictJson.Parse(raw, false), "request");
            Keys(d, cursor == null ? new string[] { "batch_id", "orders" } : new string[] { "batch_id", "cursor", "orders" });
            string actual = Text(d["batch_id"], "batch_id");
            Uuid(actual);
            if (actual != batchId) throw new FormatException("batch_id");
            if (cursor != null && Text(d["cursor"], "cursor") != cursor) throw new FormatException("cursor");
            List<object> o = Array(d["orders"], "orders");
            if (o.Count != rows || rows < 1 || rows > 20) throw new FormatException("rows");
            bool any_v13 = false;

            for (int i = 0; i < o.Count; i++)
            {
                Dictionary<string, object> r = Object(o[i], "order");
                bool v13 = r.ContainsKey("status");
                bool hasRev = r.ContainsKey("revision");
                bool hasLines = r.ContainsKey("lines");
                // status and revision must appear together, and lines only alongside them; status
                // without revision, or lines without status, fails as v13_shape.
                if (v13 != hasRev || (hasLines && !v13)) throw new FormatException("v13_shape");

                if (v13)
                {
                    any_v13 = true;
                    Keys(r, hasLines
                        ? new string[] { "id", "at", "gross_total", "currency", "status", "revision", "lines" }
                        : new string[] { "id", "at", "gross_total", "currency", "status", "revision" });
                    // The range is checked here before the checked int cast below, so that cast
                    // cannot overflow.
                    long rv = Integer(r["revision"], "revision");
                    if (rv < 1 || rv > 1000) throw new FormatException("revision");

                    IList<SourceLine> lines = null;
                    if (hasLines)
                    {
                        List<object> lraw = Array(r["lines"], "lines");
                        var ls = new List<SourceLine>();
                        for (int k = 0; k < lraw.Count; k++)
                        {
                            Dictionary<string, object> lr = Object(lraw[k], "line");
                            Keys(lr, new string[] { "source_item_id", "display_name", "quantity", "unit_amount_minor", "line_amount_minor" });
                            ls.Add(new SourceLine(Text(lr["source_item_id"], "source_item_id"),
                                Text(lr["display_name"], "display_name"), Text(lr["quantity"], "quantity"),
                                Integer(lr["unit_amount_minor"], "unit_amount_minor"), Integer(lr["line_amount_minor"], "line_amount_minor")));
                        }
                        lines = ls;
                    }

                    // currency may be null or a string; any other type is rejected before the
                    // cast.
                    object curV13 = r["currency"];
                    if (curV13 != null && !(curV13 is string)) throw new FormatException("currency");
                    ValidateOrder(new SourceOrder(Text(r["id"], "id"), Text(r["at"], "at"), Text(r["gross_total"], "gross_total"), (string)curV13,
                        Text(r["status"], "status"), checked((int)rv), lines));
                    continue;
                }

                // Rows without status must hold exactly the four base keys.
                Keys(r, new string[] { "id", "at", "gross_total", "currency" });
                object cur = r["currency"];
                if (cur != null && !(cur is string)) throw new FormatException("currency");
                ValidateOrder(new SourceOrder(Text(r["id"], "id"), Text(r["at"], "at"), Text(r["gross_total"], "gross_total"), (string)cur));
            }

            // Applied after all rows are read, so 18 rows with one status-bearing order fail here
            // even though each row is valid.
            if (any_v13 && rows > V13RowsMax) throw new FormatException("rows");
        }

        /// <summary>
        /// SHA-256 of the exact request bytes, encoded by PopCodec.Encode; any changed byte,
        /// including key order or whitespace, gives a different value.
        /// </summary>
        internal static string PayloadHash(byte[] request)
        {
            using (var sha = SHA256.Create()) return PopCodec.Encode(sha.ComputeHash(request));
        }

        /// <summary>
        /// Accepts an acknowledgement only if it echoes every expected value: batch id, device id,
        /// binding generation, the hash of this request and the cursor (null on both sides counts
        /// as equal), with accepted and duplicates each 0 to 20 and summing to rows. Example: rows
        /// 5 with accepted 3 and duplicates 2 passes; 3 and 1 fails as ACK_MISMATCH.
        /// </summary>
        internal static SourceAck ParseAck(byte[] response, byte[] request, string batchId, string deviceId, int generation, string cursor, int rows)
        {
            Uuid(batchId);
            Uuid(deviceId);
            if (generation < 1 || rows < 1 || rows > 20) throw new FormatException("expected");
            Dictionary<string, object> d = Object(StrictJson.Parse(response, false), "response");
            Keys(d, new string[] { "batch_id", "device_id", "binding_generation", "payload_sha256", "cursor", "accepted", "duplicates", "server_time" });
            string b = Text(d["batch_id"], "batch_id"), dev = Text(d["device_id"], "device_id"), payload = Text(d["payload_sha256"], "payload_sha256"), server = Text(d["server_time"], "server_time");
            Uuid(b);
            Uuid(dev);
            long gen = Integer(d["binding_generation"], "binding_generation");
            long acc = Integer(d["accepted"], "accepted"), dup = Integer(d["duplicates"], "duplicates");
            object curObj = d["cursor"];
            string echoed = curObj == null ? null : Text(curObj, "cursor");
            if (b != batchId || dev != deviceId || gen != generation || payload != PayloadHash(request) ||
                echoed != cursor || acc < 0 || dup < 0 || acc > 20 || dup > 20 || acc + dup != rows)
                throw new FormatException("ACK_MISMATCH");
            // Runs after the hash comparison; 32 is the byte length of a SHA-256 digest.
            PopCodec.Decode(payload, 32);
            PopCodec.ValidateDate(server);
            // These int casts cannot lose data: gen already equals an int, and acc and dup are at
            // most 20.
            return new SourceAck(b, dev, (int)gen, payload, echoed, (int)acc, (int)dup, server);
        }

        /// <summary>
        /// Recognizes a revocation reply only when revoked and re_enroll are both boolean true,
        /// operation is "blocked" and reason is one of four fixed strings; every other body throws.
        /// </summary>
        internal static SourceRevoked ParseRevoked(byte[] response)
        {
            Dictionary<string, object> d = Object(StrictJson.Parse(response, false), "tombstone");
            Keys(d, new string[] { "revoked", "reason", "operation", "re_enroll" });
            if (!(d["revoked"] is bool) || !(bool)d["revoked"] || !(d["re_enroll"] is bool) || !(bool)d["re_enroll"] || Text(d["operation"], "operation") != "blocked")
                throw new FormatException("tombstone");
            string reason = Text(d["reason"], "reason");
            if (reason != "revoked" && reason != "consent_revoked" && reason != "health_required" && reason != "lease_expired") throw new FormatException("reason");
            return new SourceRevoked(reason);
        }
    }
}
