/*
 * Holds the data for the installer pairing screen and opens a pairing session through a helper
 * admission gate. InstallerPairingView is an immutable snapshot of a pairing phase, and its
 * business, branch and terminal display names pass through PairingDisplayText.Clean when it is
 * built. WindowsInstallerPairingPlatform hands out a session only while its admission object
 * reports Current, both before and after the helper session opens. Missing or stale admission
 * raises InstallerPairingNotConfigured with a reason code.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Selnevan.Bridge.ControlTransport;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Fields are readonly, so any change to the pairing state means building a new view.
    /// </summary>
    internal sealed class InstallerPairingView
    {
        internal readonly InstallerPairingPhase Phase;
        internal readonly string Code, ApprovalLink, MatchingCode, Business, Branch, Terminal;
        internal readonly long Expires, NextPoll;
        internal readonly int Consent;
        internal readonly string BusinessName, BranchName, TerminalLabel;
        internal const string ResumeOpening = "RESUME_OPENING";
        internal const string ResetDone = "RESET_DONE";
        internal const string ResetRefused = "RESET_REFUSED";
        internal const string ResumedNoCode = "RESUMED_NO_NEW_QR";
        internal const string Retry = "RETRY";
        internal const string ClockAhead = "CLOCK_AHEAD_";
        internal const string ClockBehind = "CLOCK_BEHIND_";
        /// <summary>
        /// Leaves the three display names null, because Clean maps null to null.
        /// </summary>
        internal InstallerPairingView(InstallerPairingPhase phase, string code, string link, string matching, string business, string branch, string terminal, long expires, long nextPoll, int consent)
            : this(phase, code, link, matching, business, branch, terminal, expires, nextPoll, consent, null, null, null) { }
        internal InstallerPairingView(InstallerPairingPhase phase, string code, string link, string matching, string business, string branch, string terminal, long expires, long nextPoll, int consent, string businessName, string branchName, string terminalLabel)
        {
            Phase=phase; Code=code; ApprovalLink=link; MatchingCode=matching; Business=business; Branch=branch; Terminal=terminal; Expires=expires; NextPoll=nextPoll; Consent=consent;
            BusinessName=PairingDisplayText.Clean(businessName, PairingDisplayText.NameMax);
            BranchName=PairingDisplayText.Clean(branchName, PairingDisplayText.NameMax);
            TerminalLabel=PairingDisplayText.Clean(terminalLabel, PairingDisplayText.LabelMax);
        }
        /// <summary>
        /// Builds a view that carries only a phase and a code: links and ids are null, and Expires,
        /// NextPoll and Consent are zero.
        /// </summary>
        internal static InstallerPairingView Status(InstallerPairingPhase phase,string code){return new InstallerPairingView(phase,code,null,null,null,null,null,0,0,0);}
    }

    internal static class PairingDisplayText
    {
        internal const int NameMax = 120;
        internal const int LabelMax = 60;
        /// <summary>
        /// Here max caps kept units, not chars: a surrogate pair counts once and an inserted space
        /// counts once. For example, "ab cd" with max 3 keeps a, b and a space, stops, then trims
        /// to "ab".
        /// </summary>
        internal static string Clean(string s,int max)
        {
            if(max<1||s==null)return null;
            StringBuilder b=new StringBuilder();
            int kept=0;
            bool pendingSpace=false;
            for(int i=0;i<s.Length&&kept<max;i++)
            {
                char ch=s[i];
                if(char.IsHighSurrogate(ch))
                {
                    // A high surrogate with no low surrogate after it is dropped.
                    if(i+1>=s.Length||!char.IsLowSurrogate(s[i+1]))continue;
                    UnicodeCategory cat=char.GetUnicodeCategory(s, i);
                    // A format or private-use pair is skipped whole by stepping past both halves.
                    if(cat==UnicodeCategory.Format||cat==UnicodeCategory.PrivateUse){i++;continue;}
                    // A whitespace run becomes one space, and only between kept chars, so leading
                    // whitespace never produces a space.
                    if(pendingSpace&&b.Length>0){b.Append(' ');kept++;if(kept>=max)break;}
                    pendingSpace=false;
                    b.Append(ch).Append(s[i+1]); i++; kept++;
                    continue;
                }
                // A lone low surrogate is dropped, because a valid one was already taken with its
                // high surrogate.
                if(char.IsLowSurrogate(ch))continue;
                UnicodeCategory category=char.GetUnicodeCategory(ch);
                if(char.IsWhiteSpace(ch)||category==UnicodeCategory.LineSeparator||category==UnicodeCategory.ParagraphSeparator||ch=='\t'||ch=='\r'||ch=='\n'){pendingSpace=true;continue;}
                // Also drops unassigned chars from U+FFF0 up.
                if(category==UnicodeCategory.Control||category==UnicodeCategory.Format||category==UnicodeCategory.PrivateUse||category==UnicodeCategory.Surrogate||(category==UnicodeCategory.OtherNotAssigned&&ch>='\uFFF0'))continue;
                if(pendingSpace&&b.Length>0){b.Append(' ');kept++;if(kept>=max)break;}
                pendingSpace=false;b.Append(ch);kept++;
            }
            string cleaned=b.ToString().Trim();
            // An input with nothing printable left, such as all whitespace or controls, gives null
            // rather than an empty string.
            return cleaned.Length==0?null:cleaned;
        }
    }

    /// <summary>
    /// Reason repeats the exception message, and Server defaults to false when only a reason is
    /// given.
    /// </summary>
    internal sealed class InstallerPairingNotConfigured : System.IO.IOException { internal readonly string Reason; internal readonly bool Server; internal InstallerPairingNotConfigured(string reason):this(reason,false){} internal InstallerPairingNotConfigured(string reason,bool server):base(reason){Reason=reason;Server=server;} }

    internal sealed class WindowsInstallerPairingPlatform : IInstallerPairingPlatform
    {
        /// <summary>
        /// Null when the parameterless constructor is used, and then every OpenOrResume call
        /// throws.
        /// </summary>
        private readonly IAdmittedInstallerPairing admitted;
        internal WindowsInstallerPairingPlatform() : this(null) { }
        internal WindowsInstallerPairingPlatform(IAdmittedInstallerPairing admitted) { this.admitted=admitted; }
        public IInstallerPairingSession OpenOrResume(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if(admitted==null)throw new InstallerPairingNotConfigured("LOCAL_INITIALIZE_POLICY_REQUIRED");
            if(!admitted.Current())throw new InstallerPairingNotConfigured("LOCAL_INITIALIZE_POLICY_NOT_CURRENT");
            IInstallerPairingSession admittedSession=admitted.OpenHelperSession(cancel);
            try
            {
                cancel.ThrowIfCancellationRequested();
                // Current is checked again because admission can lapse while the helper session
                // opens.
                if(admittedSession==null||!admitted.Current())throw new System.IO.IOException("HELPER_ADMISSION_LOST");
                return admittedSession;
            }
            catch { if(admittedSession!=null)admittedSession.Dispose(); throw; }
        }
    }
}
