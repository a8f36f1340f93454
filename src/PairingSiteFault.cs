using System;

namespace Selnevan.Bridge
{
    /// <summary>
    /// A pairing failure tagged with the opaque name of the site that failed; the site's own
    /// failure is the inner exception.
    /// </summary>
    internal sealed class PairingSiteFault : Exception
    {
        internal readonly string Site;
        private PairingSiteFault(string site, Exception inner) : base(site, inner) { Site = site; }

        /// <summary>
        /// Bounded refusals and holds keep their own type, so they still reach their own replies;
        /// a failure already tagged keeps its first site.
        /// </summary>
        internal static Exception Wrap(string site, Exception e)
        {
            if (e is PairingSiteFault || e is PairingPeerLost || e is InstallerPairingNotConfigured
                || e is LocalInitializeRefused || e is LocalInitializeHold) return e;
            return new PairingSiteFault(site, e);
        }
    }
}
