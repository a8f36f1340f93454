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
  Origin=origin;Device=device;Generation=generation;Binding=binding;Mapping=mapping;Consent=consent;Epoch=epoch;
 }
}
}
