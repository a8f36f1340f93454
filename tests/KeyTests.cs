using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// Device-key and provisioning tests against in-memory key stores.
    /// </summary>
    public class KeyTests
    {
        const string Origin = "https://control.example";
        const string Challenges = "/api/bridge/v1/enrollment/challenges";
        /// <summary>
        /// Shared by all tests; Other is a distinct key, so a swap between them can be detected.
        /// </summary>
        static readonly RSA Key = NewKey(), Other = NewKey();

        /// <summary>
        /// PersistKeyInCsp = false keeps these generated keys out of any persistent key container.
        /// </summary>
        static RSA NewKey() { var k = new RSACryptoServiceProvider(2048); k.PersistKeyInCsp = false; return k; }

        internal static string Modulus(RSA key) { return PopCodec.Encode(key.ExportParameters(false).Modulus); }

        internal static E1Request Enrollment(RSA key)
        {
            return new E1Request
            {
                Alg = Alg.RS256,
                DevicePubkey = new JwkRsa { Kty = "RSA", N = Modulus(key), E = "AQAB" },
                ClientInfo = new E1RequestClientInfo { AppVersion = "0.2.0", Os = "Windows", Arch = Arch.x64 },
                CreateFingerprint = PopCodec.Encode(new byte[32])
            };
        }

        static string Body(RSA key) { return Encoding.UTF8.GetString(TypedCodec.Serialize("E1_request", Enrollment(key))); }

        // Fails the exchange, as a lost connection would.
        sealed class Capture : ControlLifecycle.IHttpBoundary
        {
            /// <summary>
            /// Any request that reaches the boundary fails, so Refused and Cancelled outcomes show
            /// the refusal came before the exchange.
            /// </summary>
            public WireResponse Open(Request request, ControlLifecycle.Budget budget) { throw new IOException("TEST_CAPTURED"); }
        }

        [Fact]
        public void DeviceKeyRefusesSubstitutedKeyAndStoppedKeyOrAuthority()
        {
            // The key store holds Other while the authority's E1 body names Key, so reading the
            // public JSON throws.
            var substituted = new DeviceKey(new MemoryKeyOs(Other), new GenesisKeyAuthority(Origin, Body(Key)));
            Assert.Equal("KEY_SUBSTITUTION", Assert.Throws<InvalidOperationException>(() => substituted.PublicEnrollmentJson).Message);

            var os = new MemoryKeyOs(Key);
            var keys = new GenesisKeyAuthority(Origin, Body(Key));
            var device = new DeviceKey(os, keys);
            var client = new Client(new Engine(new Policy(Origin), device, new Freshness(), new Capture()), 0, null);
            // With the authority stopped, Read returns null and the request is refused; once the
            // device stops too, it is cancelled. Signed stays 0, so neither path signs anything.
            keys.Stop();
            Assert.Null(keys.Read());
            Assert.Equal(Outcome.Refused, client.Execute(Route.E1, "POST", Challenges, Enrollment(Key), CancellationToken.None).Outcome);
            device.Stop();
            Assert.Equal(Outcome.Cancelled, client.Execute(Route.E1, "POST", Challenges, Enrollment(Key), CancellationToken.None).Outcome);
            Assert.Equal(0, os.Signed);
        }

        sealed class Intent : IProvisionIntent
        {
            internal bool Claimable = true, Live = true;
            internal string Jwk, Thumbprint;
            /// <summary>
            /// Claim succeeds once; every later call returns false.
            /// </summary>
            public bool Claim() { bool c = Claimable; Claimable = false; return c; }
            public bool Current() { return Live; }
            public void Commit(string publicJwk, string thumbprint) { Jwk = publicJwk; Thumbprint = thumbprint; }
        }

        [Fact]
        public void ProvisionerCommitsThumbprintOnceAndStopsOnRefusedGuard()
        {
            var os = new MemoryKeyOs(Key, false);
            var intent = new Intent();
            new KeyProvisioner(os, intent).Provision();
            Assert.Equal(1, os.Created);
            // The thumbprint is computed over the test key's modulus and the exponent AQAB.
            Assert.Equal(PopCodec.RsaThumbprint(Modulus(Key), "AQAB"), intent.Thumbprint);
            // The modulus member comes last in the committed JWK.
            Assert.EndsWith("\"n\":\"" + Modulus(Key) + "\"}", intent.Jwk);
            // A second provision cannot claim the intent again.
            Assert.Equal("PROVISION_CLAIM_REFUSED", Assert.Throws<InvalidOperationException>(() => new KeyProvisioner(os, intent).Provision()).Message);

            var refused = new MemoryKeyOs(Key, false);
            // A withdrawn intent cancels provisioning; no key is left behind and nothing is
            // committed.
            var withdrawn = new Intent { Live = false };
            Assert.Throws<OperationCanceledException>(() => new KeyProvisioner(refused, withdrawn).Provision());
            Assert.False(refused.Exists);
            Assert.Null(withdrawn.Thumbprint);
        }
    }
}
