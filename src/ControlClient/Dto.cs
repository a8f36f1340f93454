using System;
using System.Collections.Generic;

namespace Selnevan.Bridge.ControlClient {
    /// <summary>
    /// Base of every wire body. Write returns the closed key map that StrictJson serializes with
    /// ordinal key order; each DTO parses back through its own FromObject.
    /// </summary>
    public abstract class Dto {
        internal abstract Dictionary<string, object> Write();
    }

    /// <summary>
    /// A device public key in JWK form. The kty member picks the shape; any other kty fails.
    /// </summary>
    public abstract class Jwk : Dto {
        internal static Jwk DecodeKey(object raw) {
            var o = raw as Dictionary<string, object>;
            if (o == null) throw new FormatException("INVALID_JWK");
            object kty;
            if (!o.TryGetValue("kty", out kty)) throw new FormatException("INVALID_JWK");
            if (kty as string == "RSA") return JwkRsa.FromObject(raw);
            if (kty as string == "EC") return JwkEc.FromObject(raw);
            throw new FormatException("INVALID_JWK");
        }
    }

    /// <summary>
    /// Value checks for the generated DTOs. Input is what StrictJson.Parse yields: maps, lists,
    /// strings, bools, null, long and double. Every failure is a FormatException.
    /// </summary>
    internal static class V {
        /// <summary>
        /// The key set is closed: a key outside allowed or a missing required key fails.
        /// </summary>
        internal static Dictionary<string, object> Object(object raw, string[] allowed, string[] required) {
            var o = raw as Dictionary<string, object>;
            if (o == null) throw new FormatException("OBJECT");
            foreach (string key in o.Keys)
                if (Array.IndexOf(allowed, key) < 0) throw new FormatException("UNKNOWN_FIELD");
            foreach (string key in required)
                if (!o.ContainsKey(key)) throw new FormatException("MISSING_FIELD");
            return o;
        }

        /// <summary>
        /// Null passes only when nullable. A non-empty constOrEmpty is the one value accepted.
        /// </summary>
        internal static string Text(object raw, string name, bool nullable, string constOrEmpty) {
            if (raw == null) {
                if (nullable) return null;
                throw new FormatException(name);
            }
            var s = raw as string;
            if (s == null) throw new FormatException(name);
            if (!string.IsNullOrEmpty(constOrEmpty) && s != constOrEmpty) throw new FormatException(name);
            return s;
        }

        internal static int Int(object raw) {
            return Int(raw, int.MinValue, int.MaxValue);
        }

        /// <summary>
        /// Only a JSON integer within min..max passes; a fraction or exponent form parses as
        /// double and fails.
        /// </summary>
        internal static int Int(object raw, int min, int max) {
            if (!(raw is long)) throw new FormatException("INTEGER");
            long v = (long)raw;
            if (v < min || v > max) throw new FormatException("INTEGER_RANGE");
            return (int)v;
        }

        internal static bool Bool(object raw) {
            return Bool(raw, null);
        }

        /// <summary>
        /// With a constant given, the value must equal it.
        /// </summary>
        internal static bool Bool(object raw, bool? constant) {
            if (!(raw is bool)) throw new FormatException("BOOLEAN");
            bool v = (bool)raw;
            if (constant.HasValue && v != constant.Value) throw new FormatException("BOOLEAN_CONST");
            return v;
        }

        /// <summary>
        /// Returns the position of the text in names, which is the enum value.
        /// </summary>
        internal static int Enum(object raw, params string[] names) {
            var s = raw as string;
            int i = s == null ? -1 : Array.IndexOf(names, s);
            if (i < 0) throw new FormatException("ENUM");
            return i;
        }

        internal static string EnumText(int value, params string[] names) {
            if (value < 0 || value >= names.Length) throw new FormatException("ENUM");
            return names[value];
        }
    }
}
