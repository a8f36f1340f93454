/*
 * Holds the values a journal binds each record to: a canonical operation GUID, an origin, the
 * canonical enrollment request, an optional expected binding and an optional configuration
 * fingerprint, throwing IOException on invalid input.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selnevan.Bridge.ControlLifecycle
{
    internal sealed class EnrollmentContext
    {
        internal readonly string OperationId;
        internal readonly string Origin;
        internal readonly string Enrollment;
        internal readonly string ExpectedBinding;
        internal readonly string ConfigurationFingerprint;
        /// <summary>
        /// Without a configuration fingerprint the journal writes and expects record format 1.
        /// </summary>
        internal EnrollmentContext(string operationId, string origin,
            string enrollment, string expectedBinding)
            : this(operationId, origin, enrollment, expectedBinding, null)
        {
        }
        internal EnrollmentContext(string operationId, string origin,
            string enrollment, string expectedBinding, string configurationFingerprint)
        {
            if (configurationFingerprint != null)
                ValidateConfiguration(configurationFingerprint);
            ConfigurationFingerprint = configurationFingerprint;
            Guid parsed;
            // The GUID must be non-empty and spelled exactly as ToString("D") produces it, which
            // rejects uppercase and braces; origin must be 1 to 2048 characters.
            if (!Guid.TryParseExact(operationId, "D", out parsed) ||
                parsed == Guid.Empty || parsed.ToString("D") != operationId ||
                string.IsNullOrEmpty(origin) || origin.Length > 2048)
                throw new IOException("ENROLLMENT_CONTEXT");
            OperationId = operationId;
            Origin = origin;
            // Canonical returns its input unchanged, so these are the exact strings later written
            // into journal records.
            Enrollment = DurableEnrollmentJournal.Canonical("E1_request", enrollment);
            ExpectedBinding = expectedBinding == null ? null :
                DurableEnrollmentJournal.Canonical("E3_response_200", expectedBinding);
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hexadecimal characters.
        /// </summary>
        internal static void ValidateConfiguration(string value)
        {
            if (value == null || value.Length != 64)
                throw new IOException("CONFIGURATION_FINGERPRINT");
            foreach (char c in value)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    throw new IOException("CONFIGURATION_FINGERPRINT");
            }
        }
    }
}
