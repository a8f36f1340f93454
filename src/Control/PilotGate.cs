/*
 * Reports the source-data and update features as switched off, and its route-based request
 * serializer and response parser always throw NotSupportedException with the code
 * CONTRACT_SCHEMA_UNRESOLVED.
 */
using System;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge.Control
{
    public static class PilotGate
    {
        public static bool SourceDataEnabled
        {
            get { return false; }
        }

        public static bool UpdateEnabled
        {
            get { return false; }
        }

        public static byte[] SerializeRequest(string route, object value)
        {
            throw new NotSupportedException("CONTRACT_SCHEMA_UNRESOLVED");
        }

        public static object ParseResponse(string route, byte[] data)
        {
            throw new NotSupportedException("CONTRACT_SCHEMA_UNRESOLVED");
        }
    }
}
