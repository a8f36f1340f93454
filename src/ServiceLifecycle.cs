/*
 * Declares contracts for leased file roots, root release and residue cleanup, plus the activation
 * journal and slot-file access. IRootStore hands out IRootLease objects that expose a path and a
 * transaction name and must be disposed by the caller. IJournalOs is also disposable, offers
 * Protect and Unprotect for byte arrays, and reports free space.
 */
using System;
using System.Collections.Generic;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal interface IRootLease : IDisposable
    {
        string Path { get; }
        string Transaction { get; }
        void WriteNew(string name,byte[] bytes);
        void Seal();
        void Validate();
        void State(string state);
        string ReadState();
        void RemovePayloads();
    }
    internal interface IRootStore
    {
        IRootLease Acquire(string path);
        IRootLease Open(string path);
    }
    internal interface IRootRelease
    {
        bool ReleaseRoot();
    }
    internal interface IRootResidueStore
    {
        string ClearOwnResidue(string path,ICollection<string> payloadHashes);
    }
    internal interface IMutablePinRelease
    {
        void ReleaseMutablePins();
    }
}

namespace Selnevan.Bridge.Activation
{
    internal interface IJournalOs : IDisposable
    {
        void Acquire(bool create,IOperationGuard guard);
        string Identity { get; }
        long FreeBytes { get; }
        void Validate();
        IStorageFile Open(bool create,IOperationGuard guard);
        byte[] Protect(byte[] b);
        byte[] Unprotect(byte[] b);
    }
    internal interface IJournalSource
    {
        JournalPolicy Read();
        State InstalledSeed();
    }
    internal interface ISlotFile : IStorageFile,IDisposable
    {
        /// <summary>
        /// ReadGuarded follows the Stream.Read shape of buffer, offset and count, and adds an
        /// explicit file position and a guard.
        /// </summary>
        int ReadGuarded(long at,byte[] b,int offset,int count,IOperationGuard guard);
    }
}
