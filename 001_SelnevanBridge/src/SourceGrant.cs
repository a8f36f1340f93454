using System;

namespace Selnevan.Bridge {
/// <summary>
/// The scope one source export is granted under: the control origin, device and key generation of
/// the key grant, the local binding token, the POS mapping id, the consent revision and the epoch.
/// Grants are compared by reference (SourceSigningAuthority.Current), so an equal new grant does not
/// stand in for the held one.
/// </summary>
internal sealed class SourceGrant {
 internal readonly string Origin,Device,Binding,Mapping;
 internal readonly int Generation;
 internal readonly long Consent,Epoch;
 internal SourceGrant(string origin,string device,int generation,string binding,string mapping,long consent,long epoch){
  // The binding is carried in every DataEnvelope (at most 64 chars) and the mapping, consent and
  // epoch go into the checkpoint scope, so the same limits apply here.
  if (string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(device) || generation<1 ||
  string.IsNullOrEmpty(binding) || binding.Length>64 || string.IsNullOrEmpty(mapping) || mapping.Length>128 ||
  consent<1 || epoch<1) throw new FormatException("SOURCE_GRANT");
  Origin=origin;Device=device;Generation=generation;Binding=binding;Mapping=mapping;Consent=consent;Epoch=epoch;
 }
}
}
