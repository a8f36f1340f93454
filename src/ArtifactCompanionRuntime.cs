/*
 * Declares three small sources: evidence opened for an image, raw startup bytes, and a flag for
 * dual evidence.
 */
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    internal interface IAppEvidenceSource
    {
        IReadOnlyAppEvidence Open(Image image);
    }
    internal interface IStartupContextSource
    {
        byte[] ReadStartupBytes();
    }
    internal interface IDualEvidence
    {
        bool Dual { get; }
    }
}
