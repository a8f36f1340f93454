/*
 * Declares the installer pairing phases, the session a pairing runs through, and the handoff that
 * commits a confirmed binding. Session calls take the current time as a number instead of reading
 * a clock, and the calls that change state also take a CancellationToken.
 */
using System;
using System.Threading;

namespace Selnevan.Bridge
{
    internal enum InstallerPairingPhase
    {
        NotConfigured=0, Ready=1, Pending=2, Approved=3, Bound=4,
        Committing=5, Completed=6, Expired=7, Cancelled=8, Hold=9
    }

    internal interface IInstallerPairingSession : IDisposable
    {
        InstallerPairingView Read(long now);
        void Advance(long now,CancellationToken cancel);
        void Cancel(long now,CancellationToken cancel);
        void Commit(InstallerPairingView exactConfirmedScope,long now,CancellationToken cancel);
    }
    internal interface IResettableInstallerPairingSession
    {
        InstallerPairingView Reset(long now,CancellationToken cancel);
    }
    internal interface IInitialBindingHandoff
    {
        bool Current();
        bool IsCommitted(string canonicalBinding,int consent);
        void CommitConfirmedBinding(string canonicalBinding,int consent,CancellationToken cancel);
    }
}
