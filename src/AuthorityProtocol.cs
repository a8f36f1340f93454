namespace Selnevan.Bridge
{
    internal static class AuthorityProtocol
    {
        /// <summary>
        /// Examines every byte regardless of where a difference occurs, so the time depends only
        /// on the length; arrays of different length differ at once.
        /// </summary>
        internal static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }
    }
}
