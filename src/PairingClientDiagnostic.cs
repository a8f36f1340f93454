/*
 * Turns pairing-client failures into short, sanitized Windows event log records, and runs the
 * controller side of a named-pipe connection to a local helper. WindowsAdmittedInstallerPairing
 * must have Current succeed before OpenHelperSession. OpenHelperSession calls the connect
 * delegate, which is Pipe in production: Pipe selects payload trust and builds a
 * WindowsInstallerPairingChannel. The channel constructor checks the pipe server's owner, session,
 * process, image, signature and token in order, and updates Step as it goes. Exchange then swaps
 * one fixed-size request frame for one fixed-size reply, rechecking the server between stages.
 * Failures are raised as PairingClientFailure with step, reason, Win32 code and detail, and
 * Classify and Report turn these into records.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Bounded NT event encoding of pairing outcomes: short sanitized fields only,
    /// a fixed per-process budget, and the last record kept for display.
    /// </summary>
    internal static class PairingClientDiagnostic
    {
        /// <summary>
        /// Event source name registered on every call to Write.
        /// </summary>
        internal const string Source = "SelnevanBridgeSetup";
        /// <summary>
        /// Marker that begins each record built by Record, followed by space-separated key=value
        /// fields.
        /// </summary>
        internal const string Prefix = "SBDIAG1 ";
        /// <summary>
        /// Message prefixes Classify looks for when no PairingClientFailure is in the chain; a hold
        /// whose remainder starts with ServerFailed is reported as SERVER_FAILED, any other as
        /// SERVER_HOLD.
        /// </summary>
        internal const string ServerHold = "PAIRING_HELPER_HOLD:";
        internal const string ServerFailed = "PAIRING_SERVER_FAILED:";
        /// <summary>
        /// Event ids passed to ReportEventW; Report uses ClientFailure.
        /// </summary>
        internal const uint ClientFailure = 210u;
        internal const uint ProbeResult = 211u;
        /// <summary>
        /// At most this many events are written per process; records after that still update
        /// LastRecord.
        /// </summary>
        internal const int Budget = 32;
        /// <summary>
        /// Clean cuts every field to this many characters.
        /// </summary>
        internal const int FieldCap = 160;
        /// <summary>
        /// Guards both written and last.
        /// </summary>
        static readonly object gate = new object();
        static int written;
        static string last;

        /// <summary>
        /// Event log API; each handle from RegisterEventSourceW is released with
        /// DeregisterEventSource in Write's finally block.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr RegisterEventSourceW(string server, string source);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeregisterEventSource(IntPtr handle);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ReportEventW(IntPtr handle, ushort type, ushort category, uint id,
            IntPtr sid, ushort count, uint size, string[] strings, IntPtr data);

        /// <summary>
        /// Most recent record passed to Write, kept even once the budget is spent; null until the
        /// first Write.
        /// </summary>
        internal static string LastRecord { get { lock (gate) { return last; } } }

        internal static string Clean(string value)
        {
            if (value == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                // The length check comes before the append, so the output never exceeds FieldCap.
                if (sb.Length >= FieldCap) break;
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                          (c >= '0' && c <= '9') || "_.:=/*+-".IndexOf(c) >= 0;
                sb.Append(ok ? c : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Classify uses this to decide whether an exception message may stand verbatim as the
        /// reason.
        /// </summary>
        internal static bool Constant(string m)
        {
            return DiagnosticCode.Is(m);
        }

        /// <summary>Low-cardinality code: our constants verbatim; else exception type, plus the innermost cause.</summary>
        internal static string Code(Exception e)
        {
            return DiagnosticCode.Of(e);
        }

        /// <summary>
        /// Walks the chain from the outermost exception and returns the first match. A match is a
        /// nonzero PairingClientFailure.Win32, a Win32Exception's native code, 5 for
        /// UnauthorizedAccessException, or the low 16 bits of an HRESULT in 0x8007xxxx form.
        /// Example: HResult 0x80070002 gives 2. Returns 0 if nothing matches.
        /// </summary>
        internal static int Win32Of(Exception e)
        {
            for (Exception cur = e; cur != null; cur = cur.InnerException)
            {
                PairingClientFailure failure = cur as PairingClientFailure;
                // A failure whose Win32 is 0 does not end the walk, so its inner exceptions are
                // still inspected.
                if (failure != null && failure.Win32 != 0) return failure.Win32;
                Win32Exception w = cur as Win32Exception;
                if (w != null) return w.NativeErrorCode;
                if (cur is UnauthorizedAccessException) return 5;
                int code = cur.HResult;
                // The mask keeps the top 16 bits; 0x8007 is an error HRESULT with the Win32
                // facility, so the low word is the Win32 code.
                if ((code & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)) return code & 0xFFFF;
            }
            return 0;
        }

        /// <summary>
        /// Yields "-" off Windows, "1" or "0" from the administrator check, and "?" if that check
        /// throws, so building a record never fails here.
        /// </summary>
        internal static string Elevated()
        {
            try
            {
                if (!WindowsAcl.IsWindows) return "-";
                return WindowsAcl.Administrator() ? "1" : "0";
            }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// Precedence: the first PairingClientFailure anywhere in the chain wins outright. Next
        /// comes InstallerPairingNotConfigured, but only as the outermost exception, then a
        /// helper-hold message prefix, then the generic path. Defaults are step "controller" and
        /// the exception's type name as reason, or PAIRING_UNCERTAIN for null.
        /// </summary>
        internal static void Classify(Exception e, out string step, out string reason, out int win32,
            out string detail, out string display)
        {
            step = "controller"; reason = e == null ? "PAIRING_UNCERTAIN" : e.GetType().Name;
            win32 = 0; detail = string.Empty;
            for (Exception cur = e; cur != null; cur = cur.InnerException)
            {
                PairingClientFailure failure = cur as PairingClientFailure;
                if (failure != null)
                {
                    step = failure.Step; reason = failure.Reason; win32 = failure.Win32; detail = failure.Detail;
                    // An empty detail is filled with the code of the failure's own inner cause.
                    if (detail.Length == 0 && failure.InnerException != null) detail = Code(failure.InnerException);
                    display = failure.Display;
                    return;
                }
            }
            InstallerPairingNotConfigured refusal = e as InstallerPairingNotConfigured;
            // Server-side refusals become step "reply" with a SERVER_NOT_CONFIGURED: prefix, local
            // ones step "admission". Win32 stays 0 and display equals reason.
            if (refusal != null) { step = refusal.Server ? "reply" : "admission"; reason = refusal.Server ? ("SERVER_NOT_CONFIGURED:" + refusal.Reason) : refusal.Reason; display = reason; return; }
            string message = e == null ? string.Empty : e.Message ?? string.Empty;
            if (message.StartsWith(ServerHold, StringComparison.Ordinal))
            {
                step = "reply";
                string rest = message.Substring(ServerHold.Length);
                // Example: "PAIRING_HELPER_HOLD:PAIRING_SERVER_FAILED:X" gives "SERVER_FAILED:X",
                // while "PAIRING_HELPER_HOLD:busy" gives "SERVER_HOLD:busy".
                reason = rest.StartsWith(ServerFailed, StringComparison.Ordinal) ? "SERVER_FAILED:" + rest.Substring(ServerFailed.Length) : "SERVER_HOLD:" + rest;
                display = reason;
                return;
            }
            // The message replaces the type-name reason only when DiagnosticCode recognizes it.
            if (Constant(message)) reason = message;
            if (e != null) { detail = "type=" + Code(e); win32 = Win32Of(e); }
            // Example: reason "IOException" with Win32 32 gives the display "IOException/32".
            display = win32 != 0 ? reason + "/" + win32.ToString(CultureInfo.InvariantCulture) : reason;
        }

        /// <summary>
        /// Field order is fixed. Text fields pass through Clean, hr is eight lowercase hex digits
        /// of the two's-complement value (-2147024891 gives 0x80070005), and ptr is 32 or 64 for
        /// the process bitness.
        /// </summary>
        internal static string Record(string kind, string step, string reason, int win32, int hresult,
            string detail)
        {
            return "SBDIAG1 kind=" + Clean(kind) + " step=" + Clean(step) + " reason=" + Clean(reason) +
                   " win32=" + win32.ToString(CultureInfo.InvariantCulture) + " hr=0x" + hresult.ToString("x8") +
                   " ptr=" + (IntPtr.Size * 8) + " elevated=" + Elevated() + " detail=" + Clean(detail);
        }

        /// <summary>Emit one NT event and expose the record for display. Best effort, bounded.</summary>
        internal static string Report(Exception e)
        {
            string step, reason, detail, display; int win32;
            Classify(e, out step, out reason, out win32, out detail, out display);
            // Type 2 is the warning event type. A null exception yields hr 0 and reason
            // PAIRING_UNCERTAIN.
            Write(2, ClientFailure, Record("pairing-client", step, reason, win32,
                e == null ? 0 : e.HResult, detail));
            // The display text is cleaned too, so it shares the record's character set.
            return Clean(display);
        }

        /// <summary>
        /// The record and the budget count are updated under the lock before any event log call. A
        /// record therefore counts against the budget even off Windows or when registration fails.
        /// Event log calls run outside the lock, and every exception is swallowed.
        /// </summary>
        internal static void Write(ushort type, uint id, string record)
        {
            lock (gate)
            {
                last = record;
                if (written >= Budget) return;
                written++;
            }
            try
            {
                if (!WindowsAcl.IsWindows) return;
                IntPtr handle = RegisterEventSourceW(null, Source);
                if (handle == IntPtr.Zero) return;
                // One insertion string, category 0, no user SID and no binary data.
                try { ReportEventW(handle, type, 0, id, IntPtr.Zero, 1, 0, new string[] { record }, IntPtr.Zero); }
                finally { DeregisterEventSource(handle); }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Controller side of the private setup helper pipe: verifies the local initialize
    /// carrier and opens helper sessions through an authenticated pairing channel.
    /// </summary>
    internal sealed class WindowsAdmittedInstallerPairing : IAdmittedInstallerPairing
    {
        /// <summary>
        /// Cloned in the constructor so later changes to the caller's array do not affect
        /// verification or the session.
        /// </summary>
        readonly byte[] wire;
        readonly LocalInitializeAuthority authority;
        /// <summary>
        /// When non-null, this instance came from a setup failure, and Current throws this reason
        /// on every call.
        /// </summary>
        readonly string refusal;
        /// <summary>
        /// Builds a channel from the verified carrier; null in refusing instances, which
        /// OpenHelperSession rejects.
        /// </summary>
        readonly Converter<LocalInitializeCarrier, IInstallerPairingChannel> connect;
        /// <summary>
        /// Set by a successful Current and cleared when the carrier is refused; OpenHelperSession
        /// requires it.
        /// </summary>
        LocalInitializeCarrier verified;

        internal WindowsAdmittedInstallerPairing(byte[] wire, LocalInitializeAuthority authority,
            Converter<LocalInitializeCarrier, IInstallerPairingChannel> connect)
            : this(wire, authority, connect, null) { }

        WindowsAdmittedInstallerPairing(byte[] wire, LocalInitializeAuthority authority,
            Converter<LocalInitializeCarrier, IInstallerPairingChannel> connect, string refusal)
        {
            this.wire = wire == null ? null : (byte[])wire.Clone();
            this.authority = authority;
            this.connect = connect;
            this.refusal = refusal;
        }

        /// <summary>
        /// Selects the payload trust for the helper image (the carrier's package set unless a
        /// release publisher is configured) and opens an authenticated pipe channel.
        /// </summary>
        internal static IInstallerPairingChannel Pipe(LocalInitializeCarrier carrier)
        {
            ITrust trust;
            try
            {
                trust = ProductTrust.Payloads(
                    ReleaseTrust.PublisherConfigured ? null : carrier.PackageSet,
                    Platform.Current().Architecture);
            }
            catch (Exception e) { throw new PairingClientFailure("trust-select", "CLIENT_TRUST_SELECT", PairingClientDiagnostic.Win32Of(e), PairingClientDiagnostic.Code(e), e); }
            return new WindowsInstallerPairingChannel(trust);
        }

        /// <summary>
        /// Returns null when setup has no carrier. It returns a refusing instance when reading the
        /// carrier or building the authority throws, deferring that error to Current; otherwise it
        /// returns a live instance wired to Pipe.
        /// </summary>
        internal static IAdmittedInstallerPairing FromSetup()
        {
            byte[] wire;
            try { wire = SetupCarrier.Wire(); }
            catch (Exception) { return new WindowsAdmittedInstallerPairing(null, null,
                null, "LOCAL_INITIALIZE_CARRIER_INVALID"); }
            if (wire == null) return null;
            LocalInitializeAuthority authority;
            try { authority = LocalInitializeAuthority.Production(); }
            catch (Exception) { return new WindowsAdmittedInstallerPairing(null, null,
                null, "LOCAL_INITIALIZE_TRUST_UNCONFIGURED"); }
            return new WindowsAdmittedInstallerPairing(wire, authority, Pipe);
        }

        /// <summary>
        /// Returns true or throws; it never returns false. Exceptions other than
        /// LocalInitializeRefused propagate and leave verified as it was.
        /// </summary>
        public bool Current()
        {
            if (refusal != null) throw new InstallerPairingNotConfigured(refusal);
            try { verified = LocalInitializeCarrier.Verify(wire, authority); return true; }
            catch (LocalInitializeRefused e) { verified = null; throw new InstallerPairingNotConfigured(e.Reason); }
        }

        /// <summary>
        /// Cancellation is checked first. Failures that are already classified are rethrown
        /// unchanged so their step survives; anything else becomes
        /// connect/PAIRING_HELPER_UNAVAILABLE.
        /// </summary>
        public IInstallerPairingSession OpenHelperSession(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (verified == null || connect == null) throw new InstallerPairingNotConfigured("LOCAL_INITIALIZE_POLICY_NOT_CURRENT");
            IInstallerPairingChannel channel;
            try { channel = connect(verified); }
            catch (InstallerPairingNotConfigured) { throw; }
            catch (PairingClientFailure) { throw; }
            catch (Exception e) { throw new PairingClientFailure("connect", "PAIRING_HELPER_UNAVAILABLE", PairingClientDiagnostic.Win32Of(e), PairingClientDiagnostic.Code(e), e); }
            return new RemoteInstallerPairingSession(channel, wire, cancel);
        }
    }

    /// <summary>
    /// Named pipe client to the helper. The server's owner, session, process image,
    /// signature and token are authenticated before any request byte is sent.
    /// </summary>
    internal sealed class WindowsInstallerPairingChannel : IInstallerPairingChannel, IDisposable
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerSessionId(SafePipeHandle pipe, out uint session);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern uint GetSecurityInfo(SafePipeHandle handle, int type, uint info,
            out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr p);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeWaitHandle OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(SafeWaitHandle process, uint milliseconds);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(SafeWaitHandle process, uint flags,
            StringBuilder path, ref uint size);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(SafeWaitHandle process, uint access,
            out SafeAccessTokenHandle token);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr token, int info, IntPtr data, int size, out int needed);

        /// <summary>
        /// SidAttributes mirrors SID_AND_ATTRIBUTES. GroupsStart mirrors the head of TOKEN_GROUPS
        /// and is used only for the offset of First, so padding after Count on 64-bit is counted.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SidAttributes { internal IntPtr Sid; internal uint Attributes; }

        [StructLayout(LayoutKind.Sequential)]
        struct GroupsStart { internal uint Count; internal SidAttributes First; }

        /// <summary>
        /// Exchange deadline is two minutes; Connect waits three seconds for a pipe instance.
        /// </summary>
        internal const int ExchangeMilliseconds = 120000;
        internal const int ConnectMilliseconds = 3000;

        /// <summary>
        /// Expected full path of the helper executable under the permanent root.
        /// </summary>
        readonly string image;
        NamedPipeClientStream pipe;
        SafeWaitHandle process;
        /// <summary>
        /// Held from the server-pin step until unpin; null after a successful construction.
        /// </summary>
        IDisposable pin;
        /// <summary>
        /// Identity taken from the pin; Current compares the executable's identity against it.
        /// </summary>
        string imageId;
        /// <summary>
        /// Captured once at connect; Current compares it to detect a replaced server.
        /// </summary>
        uint pid;
        /// <summary>
        /// Set by Dispose; from then on Current returns false.
        /// </summary>
        bool closed;
        /// <summary>
        /// Set only when HelperToken finishes its checks, so it stays false when opening the token
        /// was denied.
        /// </summary>
        internal bool TokenVerified;
        /// <summary>
        /// Last stage entered: "authenticated" after success, or the failing stage after a throw.
        /// </summary>
        internal string Step = "init";

        internal WindowsInstallerPairingChannel(ITrust trust)
        {
            try
            {
                Step = "platform";
                // A null trust fails here before any connection is attempted.
                if (trust == null || !WindowsAcl.IsWindows) throw new PairingClientFailure(Step, "CLIENT_WINDOWS_REQUIRED", 0);

                Step = "root";
                try { image = PermanentRoot.Resolve() + "\\BridgeStage.exe"; }
                catch (Exception e) { throw Fail(Step, "CLIENT_ROOT", e); }

                Step = "connect";
                SafePipeHandle connected;
                try
                {
                    // Anonymous impersonation stops the server from identifying or impersonating
                    // the client. ReadPermissions allows the owner query, and WriteAttributes
                    // allows switching to message read mode.
                    pipe = new NamedPipeClientStream(".", "Selnevan.Bridge.Pairing.v1",
                        PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                        PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                        PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                        PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                        PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous, HandleInheritability.None);
                    // A TimeoutException here means no instance became available in time, reported
                    // as busy_or_absent.
                    pipe.Connect(ConnectMilliseconds);
                    connected = pipe.SafePipeHandle;
                }
                catch (TimeoutException e) { throw new PairingClientFailure(Step, "CLIENT_CONNECT_TIMEOUT", 0, "busy_or_absent", e); }
                catch (UnauthorizedAccessException e) { throw new PairingClientFailure(Step, "CLIENT_CONNECT_DENIED", 5, string.Empty, e); }
                catch (Exception e) { throw Fail(Step, "CLIENT_CONNECT", e); }

                Step = "read-mode";
                // Message mode lets Exchange use IsMessageComplete to find reply frame boundaries.
                try { pipe.ReadMode = PipeTransmissionMode.Message; }
                catch (Exception e) { throw Fail(Step, "CLIENT_READ_MODE", e); }

                Step = "server-owner";
                string owner = Owner();
                // The owner must be LocalSystem; detail carries only the SID class, never the SID.
                if (owner != "S-1-5-18") throw new PairingClientFailure(Step, "CLIENT_SERVER_OWNER", 0,
                    "owner=" + SidClass(owner), null);

                Step = "server-session";
                uint session;
                if (!GetNamedPipeServerSessionId(connected, out session)) throw new PairingClientFailure(Step, "CLIENT_SERVER_SESSION_QUERY", Marshal.GetLastWin32Error());
                // Only a server in session 0 is accepted.
                if (session != 0) throw new PairingClientFailure(Step, "CLIENT_SERVER_SESSION", 0,
                    "session=" + session.ToString(CultureInfo.InvariantCulture), null);

                Step = "server-pid";
                pid = ServerPid();
                Step = "server-process";
                // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION
                process = OpenProcess(0x00101000u, false, pid);
                if (process == null || process.IsInvalid) throw new PairingClientFailure(Step, "CLIENT_SERVER_PROCESS", Marshal.GetLastWin32Error());

                Step = "server-image";
                string actual = ImagePath();
                // Compared case-insensitively; on a mismatch PathShape describes the difference
                // without either path.
                if (!string.Equals(actual, image, StringComparison.OrdinalIgnoreCase)) throw new PairingClientFailure(Step, "CLIENT_SERVER_IMAGE", 0,
                    PathShape(actual, image), null);

                // Pin the image before any request byte is sent.
                Step = "server-pin";
                try { pin = WindowsRootAccess.PinExecutable(image); }
                catch (Exception e) { throw Fail(Step, "CLIENT_SERVER_PIN", e); }
                Step = "server-trust";
                // The trust chosen by Pipe checks the image file; any throw becomes
                // CLIENT_SERVER_TRUST.
                try { trust.Verify(image); } catch (Exception e) { throw Fail(Step, "CLIENT_SERVER_TRUST", e); }

                Step = "server-token";
                // May return without checking when opening the token is denied; TokenVerified then
                // stays false.
                HelperToken();

                Step = "server-identity";
                try { imageId = WindowsRootAccess.PinnedIdentity(pin); }
                catch (Exception e) { throw Fail(Step, "CLIENT_SERVER_PIN", e); }
                Step = "recheck";
                // A full Current recheck after all checks catches a server that exited or whose
                // pid or image changed during authentication.
                if (!Current()) throw new PairingClientFailure(Step, "CLIENT_SERVER_CHANGED", 0);
                Step = "unpin";
                // The field is cleared before closing, so the catch block's Dispose cannot close
                // the pin a second time.
                IDisposable unpin = pin;
                pin = null;
                if (!RemoteInstallerPairingSession.TryClose(unpin)) throw new PairingClientFailure(Step, "CLIENT_SERVER_UNPIN", 0);
                Step = "authenticated";
            }
            catch
            {
                // Release granted resources before reporting the initialize failure. A close
                // failure during error handling must not replace the original failure path.
                try { Dispose(); } catch (Exception) { }
                throw;
            }
        }

        internal bool PinHeld { get { return pin != null; } }

        /// <summary>
        /// Wraps a cause with its Win32 code and diagnostic code for a given step and reason.
        /// </summary>
        static PairingClientFailure Fail(string step, string reason, Exception e)
        {
            return new PairingClientFailure(step, reason, PairingClientDiagnostic.Win32Of(e), PairingClientDiagnostic.Code(e), e);
        }

        /// <summary>Describes how actual differs from expected without revealing either path.</summary>
        internal static string PathShape(string actual, string expected)
        {
            actual = actual ?? string.Empty; expected = expected ?? string.Empty;
            int common = 0;
            while (common < actual.Length && common < expected.Length &&
                   char.ToUpperInvariant(actual[common]) == char.ToUpperInvariant(expected[common])) common++;
            return "len=" + actual.Length + "/" + expected.Length + "+common=" + common +
                   "+device=" + (actual.StartsWith("\\", StringComparison.Ordinal) ? 1 : 0) +
                   "+x86=" + (actual.IndexOf("(x86)", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0) +
                   "/" + (expected.IndexOf("(x86)", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0);
        }

        /// <summary>
        /// Maps well-known SIDs (LocalSystem, Administrators, LocalService, NetworkService) and the
        /// service and account prefixes to short labels, so records never carry a full SID.
        /// </summary>
        internal static string SidClass(string sid)
        {
            if (sid == null) return "none";
            if (sid == "S-1-5-18") return "SY"; if (sid == "S-1-5-32-544") return "BA";
            if (sid == "S-1-5-19") return "LS"; if (sid == "S-1-5-20") return "NS";
            if (sid.StartsWith("S-1-5-80-", StringComparison.Ordinal)) return "service";
            if (sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) return "account";
            return "other";
        }

        /// <summary>
        /// Reads the owner of the pipe's kernel object. The owner pointer lies inside the returned
        /// descriptor, so it is converted before LocalFree. The descriptor is also freed on
        /// failure, and the status is a Win32 error.
        /// </summary>
        string Owner()
        {
            const int SeKernelObject = 6; const uint OwnerInfo = 0x00000001;
            IntPtr owner, group, dacl, sacl, descriptor;
            uint status = GetSecurityInfo(pipe.SafePipeHandle, SeKernelObject, OwnerInfo, out owner,
                out group, out dacl, out sacl, out descriptor);
            if (status != 0 || owner == IntPtr.Zero)
            {
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
                throw new PairingClientFailure("server-owner", "CLIENT_SERVER_OWNER_QUERY", unchecked((int)status));
            }
            try { return new SecurityIdentifier(owner).Value; }
            finally { LocalFree(descriptor); }
        }

        /// <summary>
        /// A zero pid counts as failure. Current calls this too, so a throw there becomes a false
        /// result.
        /// </summary>
        uint ServerPid()
        {
            if (pipe == null)
                throw new PairingClientFailure("server-pid", "CLIENT_SERVER_PID", 0);
            uint result;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out result))
                throw new PairingClientFailure("server-pid", "CLIENT_SERVER_PID", Marshal.GetLastWin32Error());
            if (result == 0)
                throw new PairingClientFailure("server-pid", "CLIENT_SERVER_PID", 0);
            return result;
        }

        /// <summary>
        /// A 32768-character buffer covers long paths. Flag 0 asks for a Win32-format path, not a
        /// native device path.
        /// </summary>
        string ImagePath()
        {
            StringBuilder value = new StringBuilder(32768);
            uint capacity = (uint)value.Capacity;
            if (!QueryFullProcessImageName(process, 0, value, ref capacity))
                throw new PairingClientFailure("server-image", "CLIENT_SERVER_IMAGE_QUERY", Marshal.GetLastWin32Error());
            return value.ToString();
        }

        /// <summary>
        /// Opens the token with TOKEN_QUERY. TokenUser (class 1) must be LocalSystem, and
        /// TokenGroups (class 2) must contain the helper SID as enabled and not deny-only. Each
        /// query first reads the needed size with an empty buffer, then bounds it to 1..65536
        /// before allocating.
        /// </summary>
        void HelperToken()
        {
            SafeAccessTokenHandle token;
            if (!OpenProcessToken(process, 0x0008u, out token))
            {
                int error = Marshal.GetLastWin32Error();
                // Access denied on opening the token is tolerated; any other failure fails closed.
                if (error == 5) return;
                throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN_OPEN", error);
            }
            using (token)
            {
                IntPtr handle = token.DangerousGetHandle();
                int needed;
                GetTokenInformation(handle, 1, IntPtr.Zero, 0, out needed);
                if (needed < 1 || needed > 65536) throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN", 0, "user-size", null);
                IntPtr buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!GetTokenInformation(handle, 1, buffer, needed, out needed))
                        throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN", Marshal.GetLastWin32Error(), "user", null);
                    // TOKEN_USER begins with a SID_AND_ATTRIBUTES whose first field is the SID
                    // pointer.
                    string sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
                    if (sid != "S-1-5-18") throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN", 0, "user=" + SidClass(sid), null);
                }
                finally { Marshal.FreeHGlobal(buffer); }

                GetTokenInformation(handle, 2, IntPtr.Zero, 0, out needed);
                if (needed < 1 || needed > 65536) throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN", 0, "groups-size", null);
                buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    // Kept because the second call overwrites needed, and the bounds check must
                    // use the real allocation size.
                    int allocated = needed;
                    if (!GetTokenInformation(handle, 2, buffer, allocated, out needed))
                        throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN", Marshal.GetLastWin32Error(), "groups", null);
                    int count = Marshal.ReadInt32(buffer);
                    int offset = (int)Marshal.OffsetOf(typeof(GroupsStart), "First");
                    int size = Marshal.SizeOf(typeof(SidAttributes));
                    // Rejects negative or huge counts and any entry past the buffer. Example on
                    // 64-bit: offset 8, entry size 16, and three groups need 56 bytes.
                    if (count < 0 || count >= 1024 || offset + (long)count * size > allocated)
                        throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN", 0, "groups-bounds", null);
                    string helper = WindowsServices.ServiceSid(true);
                    bool found = false;
                    for (int i = 0; i < count; i++)
                    {
                        SidAttributes group = (SidAttributes)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + offset + i * (long)size), typeof(SidAttributes));
                        // 0x4 is SE_GROUP_ENABLED and 0x10 is SE_GROUP_USE_FOR_DENY_ONLY.
                        if ((group.Attributes & 0x00000004u) != 0 && (group.Attributes & 0x00000010u) == 0 &&
                            new SecurityIdentifier(group.Sid).Value == helper) found = true;
                    }
                    if (!found) throw new PairingClientFailure("server-token", "CLIENT_SERVER_TOKEN", 0, "helper-sid-absent", null);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            TokenVerified = true;
        }

        /// <summary>
        /// All checks must hold: not closed, process still running (0x102 is WAIT_TIMEOUT for a
        /// zero wait), the same pid, the same image path, the same file identity, and the pid again
        /// after the identity read. Any exception yields false, so each caller picks its own
        /// reason.
        /// </summary>
        bool Current()
        {
            try
            {
                return !closed && pipe != null && imageId != null && process != null &&
                    WaitForSingleObject(process, 0) == 0x102 && ServerPid() == pid &&
                    string.Equals(ImagePath(), image, StringComparison.OrdinalIgnoreCase) &&
                    WindowsRootAccess.ExecutableIdentity(image) == imageId && ServerPid() == pid;
            }
            catch { return false; }
        }

        /// <summary>
        /// The lock serializes exchanges. The frame must be exactly FrameBytes. Any failure
        /// disposes the channel, so every later call fails the Current check as
        /// CLIENT_SERVER_CHANGED.
        /// </summary>
        public byte[] Exchange(byte[] frame)
        {
            lock (this)
            {
                try
                {
                    if (frame == null || frame.Length != InstallerPairingProtocol.FrameBytes)
                        throw new PairingClientFailure("exchange", "PAIRING_REQUEST", 0);
                    if (!Current()) throw new PairingClientFailure("exchange", "CLIENT_SERVER_CHANGED", 0);
                    NamedPipeClientStream channel = pipe;
                    // deadline.Expired selects CLIENT_EXCHANGE_TIMEOUT over the pipe error reasons
                    // when a write or read fails.
                    using (PipeDeadline deadline = new PipeDeadline(channel, ExchangeMilliseconds))
                    {
                        try
                        {
                            pipe.WriteAsync(frame, 0, frame.Length, CancellationToken.None).GetAwaiter().GetResult();
                            pipe.Flush();
                        }
                        catch (Exception e) { throw Fail("exchange-write", deadline.Expired ? "CLIENT_EXCHANGE_TIMEOUT" : "CLIENT_PIPE_WRITE", e); }
                        // After the write, a changed server leaves the request's effect unknown,
                        // which the reason reports.
                        if (!Current()) throw new PairingClientFailure("exchange-write", "PAIRING_WRITE_UNKNOWN", 0);
                        byte[] reply = new byte[InstallerPairingProtocol.FrameBytes];
                        int total = 0;
                        // A zero-byte read means the server closed: SERVER_CLOSED_NO_REPLY if
                        // nothing arrived yet, otherwise a short reply. A message that ends before
                        // the buffer is full is a frame error.
                        while (total < reply.Length)
                        {
                            int read;
                            try { read = pipe.ReadAsync(reply, total, reply.Length - total, CancellationToken.None).GetAwaiter().GetResult(); }
                            catch (Exception e) { throw Fail("exchange-read", deadline.Expired ? "CLIENT_EXCHANGE_TIMEOUT" :
                                    (total == 0 ? "SERVER_CLOSED_NO_REPLY" : "CLIENT_PIPE_READ"), e); }
                            if (read < 1) throw new PairingClientFailure("exchange-read",
                                total == 0 ? "SERVER_CLOSED_NO_REPLY" : "PAIRING_REPLY_SHORT", 0);
                            total += read;
                            if (!Current() || (pipe.IsMessageComplete && total != reply.Length))
                                throw new PairingClientFailure("exchange-read", "PAIRING_REPLY_FRAME", 0);
                        }
                        // With the buffer full, the message must also be complete; leftover bytes
                        // mean the reply was longer than a frame.
                        if (!pipe.IsMessageComplete || !Current())
                            throw new PairingClientFailure("exchange-read", "PAIRING_REPLY_EXTRA", 0);
                        return reply;
                    }
                }
                catch
                {
                    // Release granted resources before reporting the pairing failure.
                    // A close failure during error handling must not replace it.
                    try { Dispose(); } catch (Exception) { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns at once after the first call. Fields are nulled first, then all three resources
        /// are closed even if one fails, and a single IOException reports any failure afterwards.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            NamedPipeClientStream connected = pipe;
            IDisposable stableProof = pin;
            SafeWaitHandle connectedProcess = process;
            pipe = null; pin = null; process = null;
            // Release every acquired resource and surface any close failure; a failure inside
            // an inner dispose must not suppress the rest of the release.
            bool stream = RemoteInstallerPairingSession.TryClose(connected);
            bool proof = RemoteInstallerPairingSession.TryClose(stableProof);
            bool handle = RemoteInstallerPairingSession.TryClose(connectedProcess);
            if (!stream || !proof || !handle) throw new IOException("PAIRING_CHANNEL_CLOSE");
        }
    }
}
