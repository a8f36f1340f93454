using System;
using System.Threading;

namespace Selnevan.Bridge
{
    interface IAdmittedInstallerPairing
    {
        bool Current();
        /// <summary>
        /// Opening a session requires the pairing to still be Current.
        /// </summary>
        IInstallerPairingSession OpenHelperSession(System.Threading.CancellationToken cancel);
    }
    interface IInstallerPairingPlatform
    {
        IInstallerPairingSession OpenOrResume(System.Threading.CancellationToken cancel);
    }
    interface IInstallerPairingChannel : IDisposable
    {
        byte[] Exchange(byte[] frame);
    }
}
