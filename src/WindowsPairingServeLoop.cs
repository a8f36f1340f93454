/*
 * Runs the pairing pipe server for the helper's serve loop: each ServeOnce call serves one pipe
 * connection with the stored host under the caller's permit. PairingPeerRefused carries a refusal
 * reason plus detail.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
    internal sealed class WindowsPairingServeLoop : IHelperServeLoop {
        private readonly IInstallerPairingHost host;
        internal WindowsPairingServeLoop(IInstallerPairingHost host) {
            if (host == null) throw new ArgumentNullException();
            this.host = host;
        }
        public void ServeOnce(IOperationGuard permit) {
            WindowsInstallerPairingServer.Serve(host, permit);
        }
    }
    internal sealed class PairingPeerRefused : IOException {
        internal readonly string Detail;
        internal PairingPeerRefused(string reason, string detail)
            : base(reason) {
            // A null detail becomes empty so FailureRecord can test Detail.Length without a null
            // check.
            Detail = detail ?? string.Empty;
        }
    }
}
