/*
 * Typed wire records for a control protocol. Each FromObject passes a raw parsed value through
 * V.Object with its wire key names, then reads every field from the returned map through V.Text or
 * V.Bool. Write maps the fields back under the same snake_case keys in an ordinal-keyed
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge.ControlClient
{
    /// <summary>
    /// Elliptic-curve key record with wire keys kty, crv, x and y. The fields are public and are
    /// not rechecked after construction, so Write emits whatever they hold.
    /// </summary>
    public sealed class JwkEc : Jwk
    {
        public string Kty, Crv, X, Y;
        public JwkEc() { }
        /// <summary>
        /// Both key lists passed to V.Object are the same four names. Each field is then read from
        /// the returned map by its wire key. The fixed fourth argument to V.Text differs per field:
        /// "EC" and "P-256" for type and curve, and an empty string for the coordinates.
        /// </summary>
        internal static JwkEc FromObject(object raw) { Dictionary<string, object> p = V.Object(raw, new[] { "kty", "crv", "x", "y" }, new[] { "kty", "crv", "x", "y" }); return new JwkEc { Kty = V.Text(p["kty"], "kty", false, "EC"), Crv = V.Text(p["crv"], "crv", false, "P-256"), X = V.Text(p["x"], "x", false, string.Empty), Y = V.Text(p["y"], "y", false, string.Empty) }; }
        internal override Dictionary<string, object> Write() { return new Dictionary<string, object>(StringComparer.Ordinal) { { "kty", Kty }, { "crv", Crv }, { "x", X }, { "y", Y } }; }
    }
    /// <summary>
    /// RSA key record with wire keys kty, n and e, read and written the same way as JwkEc.
    /// </summary>
    public sealed class JwkRsa : Jwk
    {
        public string Kty, N, E;
        public JwkRsa() { }
        internal static JwkRsa FromObject(object raw) { Dictionary<string, object> p = V.Object(raw, new[] { "kty", "n", "e" }, new[] { "kty", "n", "e" }); return new JwkRsa { Kty = V.Text(p["kty"], "kty", false, "RSA"), N = V.Text(p["n"], "n", false, string.Empty), E = V.Text(p["e"], "e", false, string.Empty) }; }
        internal override Dictionary<string, object> Write() { return new Dictionary<string, object>(StringComparer.Ordinal) { { "kty", Kty }, { "n", N }, { "e", E } }; }
    }
    /// <summary>
    /// Binding scope of business, branch and terminal identifiers. The pairing session compares
    /// these three values to detect a changed binding before committing it.
    /// </summary>
    public sealed class Tenant : Dto
    {
        public string BusinessId, BranchId, TerminalId;
        public Tenant() { }
        internal static Tenant FromObject(object raw) { Dictionary<string, object> p = V.Object(raw, new[] { "business_id", "branch_id", "terminal_id" }, new[] { "business_id", "branch_id", "terminal_id" }); return new Tenant { BusinessId = V.Text(p["business_id"], "business_id", false, string.Empty), BranchId = V.Text(p["branch_id"], "branch_id", false, string.Empty), TerminalId = V.Text(p["terminal_id"], "terminal_id", false, string.Empty) }; }
        internal override Dictionary<string, object> Write() { return new Dictionary<string, object>(StringComparer.Ordinal) { { "business_id", BusinessId }, { "branch_id", BranchId }, { "terminal_id", TerminalId } }; }
    }
    public sealed class Capabilities : Dto
    {
        public bool Background, Autostart, SignedUpdates;
        public Capabilities() { }
        /// <summary>
        /// Each flag is read with V.Bool and a null second argument. Write emits the flags as
        /// booleans under the same keys.
        /// </summary>
        internal static Capabilities FromObject(object raw) { Dictionary<string, object> p = V.Object(raw, new[] { "background", "autostart", "signed_updates" }, new[] { "background", "autostart", "signed_updates" }); return new Capabilities { Background = V.Bool(p["background"], null), Autostart = V.Bool(p["autostart"], null), SignedUpdates = V.Bool(p["signed_updates"], null) }; }
        internal override Dictionary<string, object> Write() { return new Dictionary<string, object>(StringComparer.Ordinal) { { "background", Background }, { "autostart", Autostart }, { "signed_updates", SignedUpdates } }; }
    }
}
