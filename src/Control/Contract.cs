/*
 * Holds read-only records for orders with their lines, for acknowledgements and for a revocation
 * reason. SourceLine and both SourceOrder constructors set every field first and then pass the
 * finished instance to SourceDataCodec, so any check there sees complete values. SourceAck and
 * SourceRevoked only store what they are given.
 */
using System.Collections.Generic;

namespace Selnevan.Bridge.Control
{
    internal sealed class SourceLine
    {
        internal readonly string SourceItemId;
        internal readonly string DisplayName;
        internal readonly string Quantity;
        internal readonly long UnitAmountMinor;
        internal readonly long LineAmountMinor;
        /// <summary>
        /// Validation runs last, after all five fields are set; moving the call above an assignment
        /// would hand the codec a field still at null or zero.
        /// </summary>
        internal SourceLine(string sourceItemId, string displayName, string quantity, long unitAmountMinor,
            long lineAmountMinor)
        {
            SourceItemId = sourceItemId;
            DisplayName = displayName;
            Quantity = quantity;
            UnitAmountMinor = unitAmountMinor;
            LineAmountMinor = lineAmountMinor;
            SourceDataCodec.ValidateLine(this);
        }
    }

    internal sealed class SourceOrder
    {
        internal readonly string Id;
        internal readonly string At;
        internal readonly string GrossTotal;
        internal readonly string Currency;
        internal readonly string Status;
        internal readonly int Revision;
        internal readonly IList<SourceLine> Lines;
        /// <summary>
        /// In this shorter form Status stays null, Revision 0 and Lines null, and ValidateOrder
        /// still receives the instance in that state.
        /// </summary>
        internal SourceOrder(string id, string at, string grossTotal, string currency)
        {
            Id = id;
            At = at;
            GrossTotal = grossTotal;
            Currency = currency;
            SourceDataCodec.ValidateOrder(this);
        }

        internal SourceOrder(string id, string at, string grossTotal, string currency,
            string status, int revision, IList<SourceLine> lines)
        {
            Id = id;
            At = at;
            GrossTotal = grossTotal;
            Currency = currency;
            Status = status;
            Revision = revision;
            Lines = lines;
            SourceDataCodec.ValidateOrder(this);
        }
    }

    internal sealed class SourceAck
    {
        internal readonly string BatchId;
        internal readonly string DeviceId;
        internal readonly int Generation;
        internal readonly string PayloadHash;
        internal readonly string Cursor;
        internal readonly int Accepted;
        internal readonly int Duplicates;
        internal readonly string ServerTime;
        /// <summary>
        /// No check runs here, so the counts, cursor and strings are stored exactly as the caller
        /// passes them.
        /// </summary>
        internal SourceAck(string batch, string device, int generation, string hash, string cursor,
            int accepted, int duplicates, string serverTime)
        {
            BatchId = batch;
            DeviceId = device;
            Generation = generation;
            PayloadHash = hash;
            Cursor = cursor;
            Accepted = accepted;
            Duplicates = duplicates;
            ServerTime = serverTime;
        }
    }

    internal sealed class SourceRevoked
    {
        internal readonly string Reason;
        internal SourceRevoked(string reason)
        {
            Reason = reason;
        }
    }
}
