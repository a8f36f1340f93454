/*
 * Declares byte-backed pairing verb and reply-kind enumerations, plus a query delegate returning a
 * status view and an optional nullable code.
 */
#nullable enable
using System.IO.Pipes;

namespace Selnevan.Bridge;

enum PairingVerb : byte
{
    Hello = 1,
    Read = 2,
    Advance = 3,
    Cancel = 4,
    Commit = 5,
    Probe = 6,
    Reset = 7,
}

enum PairingKind : byte
{
    Request = 0, Ok = 1, Hold = 2, NotConfigured = 3,
}

delegate WorkerStatusView WorkerStatusQuery(out string? code);
