/*
 * Declares checkpoint storage and the source queries. Each query takes an explicit timeout in
 * milliseconds, and ClosedAfter also caps its rows with top.
 */
using System.Collections.Generic;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal interface INarPosCheckpointStore
    {
        NarPosCheckpoint ReadNewest();
        NarPosCheckpoint ReadPrevious();
        void Advance(NarPosCheckpoint newest);
    }
    internal interface INarPosQuery
    {
        IList<NarPosRow> ClosedAfter(long idFloor,int top,int timeoutMilliseconds);
        long OpenFloor(int timeoutMilliseconds);
        IList<NarPosLineRow> LinesFor(long ticketId,int timeoutMilliseconds);
    }
}
