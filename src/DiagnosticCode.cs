using System;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Low-cardinality error codes from exceptions, so free-text messages never reach a
    /// diagnostic record verbatim.
    /// </summary>
    internal static class DiagnosticCode
    {
        /// <summary>
        /// Only short uppercase codes made of A-Z, 0-9, '_' and ':' count as codes.
        /// </summary>
        internal static bool Is(string m)
        {
            if (m == null || m.Length < 1 || m.Length > 96) return false;
            foreach (char c in m)
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_' && c != ':') return false;
            return true;
        }

        /// <summary>
        /// The innermost exception of the chain starting at e whose message is a code; null if none.
        /// </summary>
        internal static Exception Innermost(Exception e)
        {
            Exception found = null;
            for (Exception cur = e; cur != null; cur = cur.InnerException)
                if (Is(cur.Message)) found = cur;
            return found;
        }

        /// <summary>
        /// The exception type plus the leading run of letters, digits and underscores from the
        /// message, up to 48 characters: "HEALTH_CLIENT: peer gone" gives "IOException:HEALTH_CLIENT".
        /// </summary>
        internal static string Token(Exception e)
        {
            string message = e.Message ?? string.Empty;
            int length = 0;
            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_') break;
                length++;
            }
            return e.GetType().Name + ":" + message.Substring(0, Math.Min(length, 48));
        }

        /// <summary>Our codes verbatim; else the exception type, plus the innermost coded cause.</summary>
        internal static string Of(Exception e)
        {
            if (e == null) return string.Empty;
            string code = e.GetType().Name + (Is(e.Message) ? ":" + e.Message : string.Empty);
            Exception inner = Innermost(e.InnerException);
            // The inner part is added only when its message differs from the outer one, which
            // avoids duplicating a rethrown message.
            if (inner != null && inner.Message != e.Message) code += "/" + inner.GetType().Name + ":" + inner.Message;
            return code;
        }
    }
}
