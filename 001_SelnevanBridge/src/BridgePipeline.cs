using System.Collections.Generic;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal enum DataRootKind
    { Ancestor=0, Root=1, Context=2, Data=3 }

    /// <summary>
    /// The cursor is the position already read, and a read returns the batch after it.
    /// </summary>
    internal interface IReader
    {
        Batch Read(long cursor,Budget budget);
    }
    internal interface IOutbox
    {
        long Cursor { get; }
        void Commit(Batch batch);
    }
    internal interface IReadOnlyPosAdapter
    {
        DataEnvelope ReadAfter(long cursor,Budget budget,IControlPermit permit);
    }
    internal interface IDataIngest
    {
        IngestReceipt Send(DataEnvelope value,Budget budget,IControlPermit permit);
    }
    internal interface IReceiptVerifier
    {
        bool Verify(IngestReceipt receipt,DataEnvelope value,IControlPermit permit);
    }
    /// <summary>
    /// A value is first staged as Pending, then committed, which advances Cursor. A pending value
    /// can therefore be recovered after a restart.
    /// </summary>
    internal interface IAckCheckpoint
    {
        long Cursor { get; }
        DataEnvelope Pending { get; }
        void Stage(DataEnvelope value,Budget budget,IControlPermit permit);
        void Commit(DataEnvelope value,Budget budget,IControlPermit permit);
    }
    internal interface ITerminalDataCheckpoint
    {
        bool IsTerminal { get; }
        string TerminalReason { get; }
        /// <summary>
        /// Once terminal, the reason is kept and IsTerminal reports true.
        /// </summary>
        void HoldTerminal(string reason,Budget budget,IControlPermit permit);
    }
    internal interface IDataCheckpointFactory
    {
        DurableDataCheckpoint Open(SourceGrant grant,IControlPermit permit);
    }
    internal interface IDataSessionFactory
    {
        DataSession Open(Authority binding,IControlPermit permit);
    }
    internal interface IDataProtector
    {
        byte[] Protect(byte[] bytes);
        byte[] Unprotect(byte[] bytes);
    }
    internal interface IDataRootSource
    {
        ValidatedDataRootLease Acquire(SourceGrant grant,IControlPermit permit);
    }
    internal interface IDataRootOs
    {
        void RequireWorker();
        string ProgramData();
        uint DriveType(string drive);
        DataRootHandle OpenAncestor(string path);
        /// <summary>
        /// Each call opens a leaf relative to a parent handle that is already open, not by a full
        /// path.
        /// </summary>
        DataRootHandle Open(DataRootHandle parent,string leaf,bool directory,bool create,
            uint access,uint share,string descriptor,Budget budget,IControlPermit permit);
        void RequireAbsent(DataRootHandle root,string leaf,Budget budget,IControlPermit permit);
        DataRootFacts Inspect(DataRootHandle handle);
        byte[] Read(DataRootHandle handle,int count,Budget budget,IControlPermit permit);
        void WriteFlush(DataRootHandle handle,byte[] bytes,Budget budget,IControlPermit permit);
        /// <summary>
        /// Swaps a flushed temporary into the leaf under the root.
        /// </summary>
        void Replace(DataRootHandle temporary,DataRootHandle root,string leaf,Budget budget,
            IControlPermit permit);
    }
    /// <summary>
    /// Keeps the newest and the previous checkpoint, so one step back is always available.
    /// </summary>
    internal interface INarPosCheckpointStore
    {
        NarPosCheckpoint ReadNewest();
        NarPosCheckpoint ReadPrevious();
        void Advance(NarPosCheckpoint newest);
    }
    internal interface INarPosQuery
    {
        /// <summary>
        /// Returns at most top closed rows with an id above the floor.
        /// </summary>
        IList<NarPosRow> ClosedAfter(long idFloor,int top,int timeoutMilliseconds);
        long OpenFloor(int timeoutMilliseconds);
        IList<NarPosLineRow> LinesFor(long ticketId,int timeoutMilliseconds);
    }
}
