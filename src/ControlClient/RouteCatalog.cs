/*
 * Declares wire-facing enums whose lowercase and snake_case member names, such as not_configured,
 * are also their ToString text.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlTransport;
namespace Selnevan.Bridge.ControlClient{
public enum ChallengeState{created,presented,approved,expired,cancelled,rotated}
public enum DeviceStatus{active,revoked}
public enum AdapterState{not_configured,configured,reading,error}
/// <summary>
/// This Health, with ok, degraded and down, is distinct from the Updates Health enum.
/// </summary>
public enum Health{ok,degraded,down}
public enum Alg{ES256,RS256}
public enum Arch{x86,x64}
public enum Operation{not_configured,healthy,degraded,offline,blocked}
public enum BlockReason{revoked,consent_revoked,health_required,lease_expired}
public enum Route{E1,E2,E3,E5,O1,O2,D1,D2,M1,M2,M3,D3,DIAG}
}
