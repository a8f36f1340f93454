/*
 * Declares the worker status query delegate, the drain and health-host states, and the client and
 * server contracts for the health and drain endpoints. The drain contracts mirror the health ones
 * member for member. Clients open a connection for an expected image and exchange a challenge
 * under a deadline, while servers accept a connection, read a request and write a reply.
 */
using System;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal delegate WorkerStatusView WorkerStatusQuery(out string code);
}

namespace Selnevan.Bridge.Activation
{
    internal enum DrainState
    { Drained=1, NotDrained=2 }

    /// <summary>
    /// WorkerServiceRuntime checks only Hold, which raises its exit diagnostic to level 2; every
    /// other state logs at level 4.
    /// </summary>
    internal enum HealthHostState
    { Unconfigured=0, Idle=1, Serving=2, Served=3, Stopped=4, Hold=5 }

    internal interface IApplicationHealth
    {
        Updates.Health Probe(Image expected,IOperationGuard guard);
    }
    internal interface IHealthChannel
    {
        IHealthConnection Open(Image expected,IOperationGuard guard);
    }
    internal interface IHealthConnection : IDisposable
    {
        bool Current(Image expected,IOperationGuard guard);
        HealthReply Exchange(byte[] challenge,int deadlineMilliseconds,IOperationGuard guard);
    }
    internal interface IHealthServerAcceptor
    {
        IHealthServerConnection Accept(IOperationGuard guard);
    }
    internal interface IHealthServerConnection : IDisposable
    {
        bool Current(IOperationGuard guard);
        byte[] ReadRequest(IOperationGuard guard);
        void WriteReply(byte[] bytes,IOperationGuard guard);
    }
    internal interface IDrainChannel
    {
        IDrainConnection Open(Image expected,IOperationGuard guard);
    }
    internal interface IDrainConnection : IDisposable
    {
        bool Current(Image expected,IOperationGuard guard);
        DrainReply Exchange(byte[] challenge,int deadlineMilliseconds,IOperationGuard guard);
    }
    internal interface IDrainServerAcceptor
    {
        IDrainServerConnection Accept(IOperationGuard guard);
    }
    internal interface IDrainServerConnection : IDisposable
    {
        bool Current(IOperationGuard guard);
        byte[] ReadRequest(IOperationGuard guard);
        void WriteReply(byte[] bytes,IOperationGuard guard);
    }
}
