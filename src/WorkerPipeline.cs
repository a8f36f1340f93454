/*
 * Declares the worker pipeline contracts: validated source reads, source signing, binding and
 * enrollment sources, lease issuers, and the authority broker channel. Two permit styles appear,
 * IControlPermit with Valid and IOperationGuard with Check. WorkerServiceRuntime's Permit class
 * wraps BindingLifecycle.Valid as an IOperationGuard.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal interface IValidatedSummaryReader
    {
        void Validate(SourceGrant grant);
        /// <summary>
        /// ReadAfter is bounded several ways: a cursor to start after, a row cap, a byte cap and a
        /// timeout, plus a budget and a permit.
        /// </summary>
        IList<Selnevan.Bridge.Control.SourceOrder> ReadAfter(long cursor,int maxRows,int maxBytes,
            int timeoutMilliseconds,Budget budget,IControlPermit permit);
    }
    internal interface ISourceDataSigner
    {
        string KeyId { get; }
        byte[] SignSourceData(SourceDataPurpose purpose,IControlPermit permit);
    }
    internal interface ISourceAuthority { SourceGrant Read(); }
    internal interface IControlPermit { bool Valid(); }

    internal interface IBoundControlPlatform
    {
        /// <summary>
        /// InitialBinding and Open both return extra detail through an out string alongside their
        /// main result.
        /// </summary>
        BindingPresence InitialBinding(out string detail);
        IBoundEnrollment Open(out string code);
        long UtcSeconds { get; }
    }
    internal interface IControlBindingAuthority { ControlBindingGrant Read(); }
    internal interface IBoundEnrollment
    {
        EnrollmentPhase Phase { get; }
        /// <summary>
        /// Reconcile and Heartbeat both take the current time as a number and return the resulting
        /// phase.
        /// </summary>
        EnrollmentPhase Reconcile(long now,System.Threading.CancellationToken cancel);
        EnrollmentPhase Heartbeat(long now,System.Threading.CancellationToken cancel,
            ControlClient.D1RequestReported reported);
        long HeartbeatSequence { get; }
        int HeartbeatIntervalSeconds { get; }
        string LastOutcome { get; }
        void RequestStop();
        void Close();
    }

    internal interface IBindingSource { VerifiedBinding Acquire(); }
    internal interface IBindingLifecycleSource
    {
        EvidenceLease Enroll();
        BindingReplacement Replace(EvidenceAnchor previous,IControlPermit cancellation);
    }
    internal interface ILocalLeaseIssuer
    {
        EvidenceLease Issue(LocalAnchorJournal journal,IOperationGuard guard);
    }

    internal enum ReplacementStatus
    { Replaced=0, Revoked=1, Unknown=2 }

    internal enum AuthorityVerb : byte
    { Enroll=1, Observe=2, Release=3, Replace=4, Startup=5 }

    internal interface IAuthorityBrokerChannel : IDisposable
    {
        bool Current(IOperationGuard guard);
        /// <summary>
        /// Exchange sends and receives raw byte arrays, so request encoding is left to the caller.
        /// </summary>
        byte[] Exchange(byte[] request,IOperationGuard guard);
    }
}

namespace Selnevan.Bridge.Activation
{
    internal interface ILocalReceiptSigner
    {
        string KeyId { get; }
        byte[] Sign(LocalReceiptPurpose purpose,IOperationGuard guard);
    }
}
