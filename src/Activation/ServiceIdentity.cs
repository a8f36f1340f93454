/*
 * Declares the contracts for service control, image pinning and health-peer identity checks, with
 * no implementation here. Most calls take an IOperationGuard, the permit type whose Check method
 * WorkerServiceRuntime answers. The pin and authority results are IDisposable, so callers own and
 * must dispose what Open and Acquire return.
 */
using System;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Activation
{
    internal interface IScm : IDisposable
    {
        ServiceFacts Inspect();
        void Stop(Slot expected,IOperationGuard guard);
        void Switch(Slot expected,Slot target,IOperationGuard guard);
        void Start(Slot expected,IOperationGuard guard);
        void Pause();
    }
    internal interface IImageLifetime
    {
        bool CheckLifetime();
    }
    internal interface IImagePin : IDisposable
    {
        Image Image { get; }
        void Validate();
    }
    internal interface IImages
    {
        IImagePin Open(Image image);
    }
    internal interface IHealthClientAuthority
    {
        IDisposable Acquire(uint processId,IOperationGuard guard);
        /// <summary>
        /// Current gets back the exact object Acquire returned, along with the same process id, so
        /// each check is tied to that one acquisition.
        /// </summary>
        bool Current(IDisposable pin,uint processId,IOperationGuard guard);
    }
    internal interface IHealthPeerAuthority
    {
        IHealthPeerPin Acquire(uint processId,Image expected,IOperationGuard guard);
    }
    internal interface IHealthPeerPin : IDisposable
    {
        bool Current(uint processId,Image expected,IOperationGuard guard);
    }
}
