/*
 * Disposes an optional object, returning false instead of throwing when Dispose fails; null
 * succeeds.
 */
using System;

namespace Selnevan.Bridge.Updates
{
    internal static class CloseOnly
    {
        internal static bool Try(IDisposable value)
        {
            if (value == null) return true;
            try { value.Dispose(); return true; }
            catch (Exception) { return false; }
        }
    }
}
