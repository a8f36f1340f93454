/*
 * Supplies evidence for an image by wrapping it in a new WindowsAppEvidence.
 */
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
internal sealed class WindowsAppEvidenceSource : IAppEvidenceSource {
 public IReadOnlyAppEvidence Open(Image image) {return new WindowsAppEvidence(image);}
}
}
