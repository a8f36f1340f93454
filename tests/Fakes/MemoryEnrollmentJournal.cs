using System;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// An in-memory enrollment journal. Commits follow the durable journal's own transition rules
    /// and succeed only from the checkpoint last read.
    /// </summary>
    internal sealed class MemoryEnrollmentJournal : IEnrollmentJournal
    {
        internal EnrollmentCheckpoint Current;
        internal MemoryEnrollmentJournal(EnrollmentCheckpoint first) { DurableEnrollmentJournal.Valid(first); Current = first; }
        public EnrollmentCheckpoint Read() { return Current; }
        public void Commit(EnrollmentCheckpoint expected, EnrollmentCheckpoint next)
        {
            if (!ReferenceEquals(expected, Current)) throw new InvalidOperationException("JOURNAL_CHANGED");
            DurableEnrollmentJournal.Transition(expected, next);
            Current = next;
        }
        public void Dispose() { }
    }
}
