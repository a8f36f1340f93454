/*
 * Holds one immutable enrollment snapshot: a revision, a phase, the enrollment, challenge and
 * binding strings, the Time and Expires longs, and the Consent and Sequence ints. The constructor
 * copies each argument into its same-named readonly field without checks, so nulls pass through.
 */
namespace Selnevan.Bridge.ControlLifecycle; using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.IO.MemoryMappedFiles;using System.Net;using System.Security.AccessControl;using System.Security.Principal;using System.Text;using System.Text.RegularExpressions;
sealed class EnrollmentCheckpoint{
internal readonly long Revision,Time,Expires;internal readonly int Consent,Sequence;internal readonly EnrollmentPhase Phase;internal readonly string Enrollment,Challenge,Binding;internal EnrollmentCheckpoint(long revision,EnrollmentPhase phase,string enrollment,string challenge,string binding,long time,long expires,int consent,int sequence){Revision=revision;Phase=phase;Enrollment=enrollment;Challenge=challenge;Binding=binding;Time=time;Expires=expires;Consent=consent;Sequence=sequence;}
}
