/*
 * Interfaces for creating handler objects and opening requests within a budget.
 */
namespace Selnevan.Bridge.ControlTransport;

internal interface IHttpHandlerFactory
{
    object Create();
}

internal interface IHttpBoundary
{
    WireResponse Open(Request request, Budget budget);
}
