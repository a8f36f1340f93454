/*
 * Validates a grant that ties a local binding token to a device key and its canonical binding
 * response, and supplies a fixed degraded heartbeat report with no adapter configured.
 */
using System;
using System.Text;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.Updates;
using Selnevan.Bridge.ControlLifecycle;
namespace Selnevan.Bridge {
/// <summary>
/// The binding JSON must re-serialize to identical bytes, match the key's device and generation,
/// carry a consent revision no higher than consent, and name that device's status endpoint.
/// </summary>
internal sealed class ControlBindingGrant{internal readonly KeyGrant Key;internal readonly string Binding,BindingJson;internal readonly long Epoch,Consent;internal ControlBindingGrant(KeyGrant key,string localBinding,long epoch,long consent,string bindingJson){if(key==null||key.Generation<1||!EvidenceAnchor.Token(localBinding)||epoch<1||consent<1||consent>int.MaxValue)throw new FormatException("CONTROL_GRANT");byte[] raw=Encoding.UTF8.GetBytes(bindingJson);var b=(E3Response200)TypedCodec.Parse("E3_response_200",raw);if(!KeyPublic.Equal(raw,TypedCodec.Serialize("E3_response_200",b))||b.DeviceId!=key.Device||b.BindingGeneration!=key.Generation||b.ConsentRevision>consent||b.StatusEndpoint!="/api/bridge/v1/devices/"+key.Device+"/status")throw new FormatException("CONTROL_BINDING_SCOPE");Key=key;Binding=localBinding;Epoch=epoch;Consent=consent;BindingJson=bindingJson;}}
/// <summary>
/// AppVersion keeps the text before the first hyphen, here "0.2.0".
/// </summary>
internal sealed class ControlOnlyHeartbeatReports:IHeartbeatReportSource{public D1RequestReported Read(){return new D1RequestReported{AdapterState=AdapterState.not_configured,Health=ControlClient.Health.degraded,AppVersion="0.2.0-candidate".Split('-')[0],QueueAgeS=0};}}
}
