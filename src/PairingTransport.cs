/*
 * Declares the byte-sized pairing message kinds and verbs, an approved-link resolver, progress
 * reporting, and the file-system hooks for forgetting local pairing residue.
 */
namespace Selnevan.Bridge
{
    internal enum PairingKind : byte
    { Request=0, Ok=1, Hold=2, NotConfigured=3 }

    internal enum PairingVerb : byte
    { Hello=1, Read=2, Advance=3, Cancel=4, Commit=5, Probe=6, Reset=7 }

    internal interface IApprovedPairingLink
    {
        string Origin { get; }
        string Resolve(string matchingCode);
    }
    internal interface IPairingProgress
    {
        void Stage(string stage);
        void Authority(bool full,long ms);
    }
    internal interface ILocalPairingForgetOs
    {
        bool Exists(string residue);
        void Delete(string residue);
    }
}
