/*
 * Runs an installer pairing flow against a platform session and lets only one user or scheduled
 * action run at a time. Each action goes through Run, which marks the controller busy and turns
 * failures into a NotConfigured or Hold view with a diagnostic. Inside an action, Observe re-reads
 * the session and stores the view with a monotonic tick and the caller's clock value; the action
 * then advances, cancels, resets, commits or finishes based on the phase it just read. NeedsPoll
 * and NeedsFinishRetry tell a timer when Poll or RetryFinish is due. Dispose cancels the shared
 * token, and if work is running it leaves session release to that work's finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Selnevan.Bridge {
    internal sealed class InstallerPairingController : IDisposable {
        private readonly IInstallerPairingPlatform platform;
        /// <summary>
        /// Guards every mutable field below. Platform and session calls such as OpenOrResume, Read
        /// and Advance run outside it, so Dispose and Release can still take the lock while a call
        /// blocks.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Passed to every session call and checked when Run starts; only Dispose cancels it, so
        /// after close every later action returns false.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// The starting Ready view means the first Begin advances right away unless the resumed
        /// session reports another phase.
        /// </summary>
        private InstallerPairingView view = InstallerPairingView.Status(InstallerPairingPhase.Ready, "READY");
        private IInstallerPairingSession session;
        /// <summary>
        /// Set once by the first Begin and never cleared, so later Begin calls reuse or skip the
        /// session instead of opening another one; Renew and NeedsFinishRetry require it.
        /// </summary>
        private bool opened;
        private bool busy;
        private bool closed;
        /// <summary>
        /// An empty value means no failure is pending; NeedsFinishRetry treats a non-empty value in
        /// the Completed phase as the signal to retry.
        /// </summary>
        private string diagnostic = string.Empty;
        private string stage = string.Empty;
        // Monotonic deadlines so a wall-clock step cannot stall or duplicate operator-visible
        // finish recovery.
        internal Func<int> Ticks;               // test seam; null = Environment.TickCount
        /// <summary>
        /// Written together with observedAt in Observe, so PollDue can measure the server's poll
        /// delay (NextPoll - observedAt seconds) from this tick.
        /// </summary>
        private int observedTick;
        private long observedAt;
        // Server-authored future bias cannot pin status polling; honor it only up to ten minutes
        // past the monotonic observation instant.
        internal const long MaxPollDelaySeconds = 600L;

        internal InstallerPairingController(IInstallerPairingPlatform platform) {
            if (platform == null) throw new ArgumentNullException();
            this.platform = platform;
        }

        /// <summary>
        /// Uses the pairing admitted by setup when there is one, and otherwise the default Windows
        /// platform.
        /// </summary>
        internal static InstallerPairingController Windows() {
            IAdmittedInstallerPairing admitted = WindowsAdmittedInstallerPairing.FromSetup();
            return new InstallerPairingController(admitted == null
                ? new WindowsInstallerPairingPlatform() : new WindowsInstallerPairingPlatform(admitted));
        }
        internal InstallerPairingView View { get { lock (gate) { return view; } } }
        internal bool Busy { get { lock (gate) { return busy; } } }
        /// <summary>
        /// True only while a scheduled Poll or RetryFinish run is in flight, not during
        /// user-started actions.
        /// </summary>
        internal bool Checking { get { lock (gate) { return busy && background; } } }
        internal string Diagnostic { get { lock (gate) { return diagnostic; } } }

        /// <summary>
        /// Expires of 0 means no expiry; otherwise reaching it makes polling due. For example,
        /// Expires=1000 and now=1000 gives !(1000&lt;1000), so it is due even if NextPoll lies
        /// ahead.
        /// </summary>
        internal bool NeedsPoll(long now) {
            lock (gate) {
                return !closed && !busy && session != null && (view.Phase == InstallerPairingPhase.Pending
                    || view.Phase == InstallerPairingPhase.Approved)
                    && (PollDue(now) || view.Expires > 0 && !(now < view.Expires));
            }
        }
        private int TickNow() { Func<int> t = Ticks; return t != null ? t() : Environment.TickCount; }
        /// <summary>
        /// The int subtraction wraps, so a TickCount rollover still yields the true gap:
        /// since=int.MaxValue-500 and nowTick=int.MinValue+499 give 1000 ms. A delay of 0 or less
        /// is due at once.
        /// </summary>
        private static bool Elapsed(int since, int nowTick, long seconds) {
            if (seconds <= 0) return true;
            if (seconds > MaxPollDelaySeconds) seconds = MaxPollDelaySeconds;
            return unchecked((long)(nowTick - since)) >= seconds * 1000L;
        }
        // holds gate. First observation and backward clock step hold back.
        private bool PollDue(long now) {
            // Either the caller's clock has reached NextPoll, or enough monotonic time has passed.
            // Example: observedAt=100 and NextPoll=130 need 30000 ms of ticks, which still fire if
            // the wall clock steps back to 50. NextPoll at or before observedAt is due at once.
            return now >= view.NextPoll || Elapsed(observedTick, TickNow(), view.NextPoll - observedAt);
        }

        /// <summary>
        /// The first call opens or resumes a session, and it advances once only when the session
        /// reads Ready or Bound. Later calls reuse the existing session and advance only from
        /// Ready. Only the first-open path can set finished on reaching Completed.
        /// </summary>
        internal bool Begin(long now) {
            return Run(delegate {
                if (opened) {
                    // A session dropped by Release or a failed open is not reopened here; Renew is
                    // the path that reconnects.
                    if (session == null) return;
                    Stage("read");
                    Observe(now);
                    if (view.Phase != InstallerPairingPhase.Ready) return;
                    Stage("advance");
                    session.Advance(now, stop.Token);
                    Stage("read");
                    Observe(now);
                    return;
                }
                // Set before OpenOrResume, so a failing open still counts as opened; Run then
                // shows Hold, which Renew accepts.
                opened = true;
                Stage("hello");
                session = platform.OpenOrResume(stop.Token);
                Stage("read");
                Observe(now);
                if (view.Phase == InstallerPairingPhase.Ready || view.Phase == InstallerPairingPhase.Bound) {
                    Stage("advance");
                    session.Advance(now, stop.Token);
                    Stage("read");
                    Observe(now);
                    if (view.Phase == InstallerPairingPhase.Completed) lock (gate) { finished = true; }
                }
            });
        }
        private void Stage(string name) { lock (gate) { stage = name; } }
        internal string InFlight { get { lock (gate) { return busy ? stage : string.Empty; } } }
        internal long BusyMilliseconds {
            // Measured from busySince by the same wrapping tick subtraction and floored at 0; it
            // is 0 whenever nothing is running.
            get { lock (gate) { return busy ? Math.Max(0L, (long)(Environment.TickCount - (int)busySince)) : 0L; } }
        }

        /// <summary>
        /// Scheduled run. It re-reads first, because the fresh view can carry a new phase, NextPoll
        /// or Expires, and then repeats the NeedsPoll due test before it advances.
        /// </summary>
        internal bool Poll(long now) {
            return Run(delegate {
                if (session == null) return;
                Stage("poll");
                Observe(now);
                if (view.Phase != InstallerPairingPhase.Pending && view.Phase != InstallerPairingPhase.Approved) return;
                bool due;
                lock (gate) { due = PollDue(now) || view.Expires > 0 && !(now < view.Expires); }
                if (!due) return;
                session.Advance(now, stop.Token);
                Observe(now);
            }, true);
        }

        /// <summary>
        /// These are the phases from which Renew throws the session away and starts a fresh one.
        /// </summary>
        internal static bool Renewable(InstallerPairingPhase phase) {
            return phase == InstallerPairingPhase.Expired || phase == InstallerPairingPhase.Cancelled
                || phase == InstallerPairingPhase.Hold;
        }
        /// <summary>
        /// A resumed Pending session that has no matching code is marked by this Code prefix; Renew
        /// cancels it first so that it becomes renewable.
        /// </summary>
        internal static bool ResumedWithoutCode(InstallerPairingView v) {
            return v != null && v.Phase == InstallerPairingPhase.Pending && string.IsNullOrEmpty(v.MatchingCode)
                && v.Code != null && v.Code.StartsWith("RESUMED_NO_NEW_QR:", StringComparison.Ordinal);
        }
        internal bool Renew(long now) {
            return Run(delegate {
                if (!opened) return;
                // After this cancel, the re-read view decides whether the rest of the renewal
                // proceeds.
                if (ResumedWithoutCode(view)) {
                    if (session == null) return;
                    Stage("cancel");
                    session.Cancel(now, stop.Token);
                    Observe(now);
                }
                if (!Renewable(view.Phase)) return;
                // Disposes the current session and opens a fresh one, and the fresh session is
                // read before any reset is considered.
                Reconnect();
                Stage("read");
                Observe(now);
                if (Renewable(view.Phase)) {
                    // A still-renewable state is cleared only by an explicit session reset; a session
                    // without reset support or a reset that is not done leaves the state in place.
                    var resettable = session as IResettableInstallerPairingSession;
                    if (resettable == null) throw new IOException("PAIRING_RESET_UNSUPPORTED");
                    Stage("reset");
                    var reset = resettable.Reset(now, stop.Token);
                    if (reset == null) throw new IOException("PAIRING_OBSERVATION_MISSING");
                    // A reset that did not report RESET_DONE is shown as-is, with its code as the
                    // diagnostic, and no reconnect follows.
                    if (reset.Code != "RESET_DONE") {
                        lock (gate) { view = reset; diagnostic = reset.Code; }
                        return;
                    }
                    lock (gate) { diagnostic = string.Empty; }
                    Reconnect();
                    Stage("read");
                    Observe(now);
                }
                // Both a fresh session and a reset one are advanced once from Ready or Bound, as
                // in Begin.
                if (view.Phase == InstallerPairingPhase.Ready || view.Phase == InstallerPairingPhase.Bound) {
                    Stage("advance");
                    session.Advance(now, stop.Token);
                    Stage("read");
                    Observe(now);
                }
            });
        }
        // holds gate to keep it; replacing requires a live transport, obtained outside the lock first
        // (open may block on the queue while cancel/close must stay able to win).
        private void Reconnect() {
            IInstallerPairingSession old;
            // The field is cleared under the lock before disposal, so Release or Dispose cannot
            // dispose the same session a second time.
            lock (gate) { old = session; session = null; }
            if (old != null) try { old.Dispose(); } catch (Exception) {}
            Stage("hello");
            IInstallerPairingSession replacement = platform.OpenOrResume(stop.Token);
            bool keep;
            // If Dispose ran while the open was blocked, the new session is released here and
            // cancellation is thrown, which Run reports as false.
            lock (gate) { keep = !closed; if (keep) session = replacement; }
            if (!keep) { replacement.Dispose(); throw new OperationCanceledException(); }
        }

        // Callable from the UI thread on window close: only when nothing is in flight. Running work
        // owns its session outside the gate and is aborted by Dispose.
        internal bool Release() {
            // Returns false while busy or after close. A true result leaves session null, so
            // Begin, Poll and Cancel do nothing until Renew reconnects.
            IInstallerPairingSession s;
            lock (gate) {
                if (busy || closed) return false;
                s = session;
                session = null;
            }
            if (s != null) try { s.Dispose(); } catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Cancels only when a fresh read still shows Pending or Approved, so a flow that has
        /// already moved on is left alone.
        /// </summary>
        internal bool Cancel(long now) {
            return Run(delegate {
                if (session == null) return;
                Stage("cancel");
                Observe(now);
                if (view.Phase != InstallerPairingPhase.Pending && view.Phase != InstallerPairingPhase.Approved) return;
                session.Cancel(now, stop.Token);
                Observe(now);
            });
        }

        // Retry must not open a new session: completion without a usable session is a fail-closed
        // uncertainty.
        internal bool Finish(long now) {
            return Run(delegate { FinishBody(now); });
        }
        /// <summary>
        /// Requires Completed both before and after the Advance call; only then are finished and a
        /// cleared diagnostic recorded.
        /// </summary>
        private void FinishBody(long now) {
            Stage("finish");
            if (session == null || view.Phase != InstallerPairingPhase.Completed) throw new IOException("PAIRING_NOT_COMMITTED");
            session.Advance(now, stop.Token);
            Observe(now);
            if (view.Phase != InstallerPairingPhase.Completed) throw new IOException("PAIRING_FINISH_NOT_CURRENT");
            lock (gate) { finished = true; diagnostic = string.Empty; }
        }

        internal bool Confirm(InstallerPairingView displayed, bool consent, long now) {
            return Run(delegate { ConfirmBody(displayed, consent, now); });
        }
        /// <summary>
        /// Requires consent, a session and a displayed Bound view. A fresh read must then match
        /// that view on phase, scope and consent, with non-empty scope and consent of at least 1.
        /// </summary>
        private void ConfirmBody(InstallerPairingView displayed, bool consent, long now) {
            Stage("commit");
            if (!consent || session == null || displayed == null
                || displayed.Phase != InstallerPairingPhase.Bound) throw new IOException("CONFIRMED_SCOPE_REQUIRED");
            Observe(now);
            // Freshen-and-compare: the helper must return the same confirmed scope in the same bundle.
            if (!Same(displayed, view) || view.Phase != InstallerPairingPhase.Bound || view.Consent < 1
                || string.IsNullOrEmpty(view.Business) || string.IsNullOrEmpty(view.Branch)
                || string.IsNullOrEmpty(view.Terminal)) throw new IOException("CONFIRMED_SCOPE_CHANGED");
            // The freshly read view is committed rather than the displayed one; the two were just
            // compared field by field.
            session.Commit(view, now, stop.Token);
            Observe(now);
            if (view.Phase != InstallerPairingPhase.Completed) throw new IOException("HELPER_COMMIT_UNCONFIRMED");
        }

        // Once committed, a completed flow must not make the window impossible to close.
        internal bool Finished { get { lock (gate) { return finished; } } }
        internal int FinishRetries { get { lock (gate) { return finishRetries; } } }

        /// <summary>
        /// Confirm and finish run inside one Run, so no other action can interleave between commit
        /// and finish.
        /// </summary>
        internal bool Connect(InstallerPairingView displayed, bool consent, long now) {
            return Run(delegate {
                ConfirmBody(displayed, consent, now);
                // A recoverable post-commit finish failure is retried in the background.
                TolerantFinish(now);
            });
        }
        // Tolerate only a durable completion; otherwise the finish failure is reported as such.
        private void TolerantFinish(long now) {
            try { FinishBody(now); }
            catch (OperationCanceledException) { throw; }
            catch (InstallerPairingNotConfigured) { throw; }
            catch (Exception cause) {
                // The report is built before the view is checked, so it describes the original
                // failure.
                string report = PairingClientDiagnostic.Report(cause);
                InstallerPairingView current;
                lock (gate) { current = view; }
                // If the view left Completed, the failure propagates and Run shows Hold; otherwise
                // the diagnostic and failure times below arm NeedsFinishRetry.
                if (current.Phase != InstallerPairingPhase.Completed) throw;
                lock (gate) {
                    diagnostic = report;
                    finishFailedAt = now;
                    finishFailedTick = TickNow();
                }
            }
        }

        // Bounded background convergence. Attempts are Run-serialized against every user action and
        // monotonic-clock driven; post-commit work stays owned outside Release/Cancel.
        internal const int FinishRetrySeconds = 15;
        /// <summary>
        /// Together with FinishRetrySeconds this allows up to 8 background attempts, each at least
        /// 15 seconds after the last recorded failure.
        /// </summary>
        internal const int MaxFinishRetries = 8;
        private bool finished;
        private int finishRetries;
        private long finishFailedAt;
        private int finishFailedTick;
        /// <summary>
        /// Example: a failure recorded at now=200 becomes due at now&gt;=215, or after 15000 ms of
        /// ticks if the wall clock moved backward.
        /// </summary>
        internal bool NeedsFinishRetry(long now) {
            lock (gate) {
                return !closed && !busy && !finished && opened && view.Phase == InstallerPairingPhase.Completed
                    && diagnostic.Length > 0 && finishRetries < MaxFinishRetries
                    && (now >= finishFailedAt + FinishRetrySeconds || Elapsed(finishFailedTick, TickNow(), FinishRetrySeconds));
            }
        }
        internal bool RetryFinish(long now) {
            return Run(delegate {
                InstallerPairingView current;
                // The attempt is counted before any work, so a failing or cancelled attempt still
                // uses up one of the eight.
                lock (gate) { finishRetries += 1; current = view; }
                if (current.Phase != InstallerPairingPhase.Completed) return;
                try {
                    // Unlike Finish, each retry reconnects first, because the earlier session may
                    // be unusable after the failed finish.
                    Reconnect();
                    Stage("read");
                    Observe(now);
                    if (view.Phase == InstallerPairingPhase.Bound || view.Phase == InstallerPairingPhase.Completed) {
                        Stage("finish");
                        session.Advance(now, stop.Token);
                        Stage("read");
                        Observe(now);
                    }
                    if (view.Phase == InstallerPairingPhase.Completed) {
                        lock (gate) { finished = true; diagnostic = string.Empty; }
                    } else if (view.Phase == InstallerPairingPhase.Bound) {
                        // server regressed to pre-adoption: keep the completed QR, never re-enter.
                        lock (gate) { view = current; diagnostic = "PAIRING_FINISH_NOT_RECONCILED"; finishFailedAt = now; finishFailedTick = TickNow(); }
                    }
                } catch (OperationCanceledException) {
                    // Restores the Completed view, so cancellation does not leave a partly read
                    // state on screen.
                    lock (gate) { view = current; }
                    throw;
                } catch (InstallerPairingNotConfigured) {
                    throw;
                } catch (Exception cause) {
                    string report = PairingClientDiagnostic.Report(cause);
                    InstallerPairingView observed;
                    lock (gate) { observed = view; }
                    // Only a read that ended in Completed or Bound is tolerated; any other phase
                    // propagates and Run shows Hold.
                    if (observed.Phase != InstallerPairingPhase.Completed && observed.Phase != InstallerPairingPhase.Bound) throw;
                    lock (gate) { view = current; diagnostic = report; finishFailedAt = now; finishFailedTick = TickNow(); }
                }
            }, true);
        }

        /// <summary>
        /// Compares phase, business, branch, terminal and consent only; codes and poll times may
        /// differ.
        /// </summary>
        private static bool Same(InstallerPairingView a, InstallerPairingView b) {
            return a.Phase == b.Phase && a.Business == b.Business && a.Branch == b.Branch
                && a.Terminal == b.Terminal && a.Consent == b.Consent;
        }

        private void Observe(long now) {
            // Read runs outside the lock; the tick is taken after it returns, so poll delays count
            // from when the view arrived.
            InstallerPairingView seen = session.Read(now);
            if (seen == null) throw new IOException("PAIRING_OBSERVATION_MISSING");
            int tick = TickNow();
            lock (gate) { view = seen; observedTick = tick; observedAt = now; }
        }

        private bool Run(Action action) { return Run(action, false); }
        private bool background;

        /// <summary>
        /// Returns false without running when closed or already busy. It returns true only if the
        /// action completes; every caught failure returns false after updating the view as below.
        /// </summary>
        private bool Run(Action action, bool scheduled) {
            lock (gate) {
                if (closed || busy) return false;
                busy = true;
                background = scheduled;
                stage = "start";
                busySince = Environment.TickCount;
            }
            try {
                // Catches a Dispose that happened between taking busy and starting the work.
                stop.Token.ThrowIfCancellationRequested();
                action();
                return true;
            } catch (InstallerPairingNotConfigured e) {
                string report = PairingClientDiagnostic.Report(e);
                lock (gate) {
                    view = InstallerPairingView.Status(InstallerPairingPhase.NotConfigured, e.Reason);
                    diagnostic = report;
                }
                return false;
            } catch (OperationCanceledException) {
                // Cancellation leaves the last view and diagnostic untouched.
                return false;
            } catch (Exception cause) {
                string report = PairingClientDiagnostic.Report(cause);
                lock (gate) {
                    // Hold is renewable, so after any unexpected failure the user can start over
                    // through Renew.
                    view = InstallerPairingView.Status(InstallerPairingPhase.Hold, "PAIRING_OR_COMMIT_UNCERTAIN");
                    diagnostic = report;
                }
                return false;
            } finally {
                IInstallerPairingSession ownedForClose = null;
                lock (gate) {
                    busy = false;
                    background = false;
                    // Close observed busy and marked closed; the transport this thread owns is
                    // surrendered here, releasing its connection.
                    if (closed) { ownedForClose = session; session = null; }
                }
                // A failing disposal is shown as Hold with a close-uncertain code, not thrown.
                if (ownedForClose != null) try { ownedForClose.Dispose(); } catch {
                    lock (gate) { view = InstallerPairingView.Status(InstallerPairingPhase.Hold, "PAIRING_CLOSE_UNCERTAIN"); }
                }
            }
        }

        // Busy-time instrumentation so an abandoned in-flight window yields a diagnosable record.
        // Milliseconds.
        private long busySince;
        /// <summary>
        /// Builds a record holding the stage name and the busy time as invariant-culture
        /// "ms=&lt;value&gt;".
        /// </summary>
        internal static string ClosedBusyRecord(string stage, long ms) {
            return PairingClientDiagnostic.Record("pairing-client", stage, "PAIRING_WINDOW_CLOSED_WHILE_BUSY",
                0, 0, "ms=" + ms.ToString(CultureInfo.InvariantCulture));
        }

        public void Dispose() {
            IInstallerPairingSession toRelease = null;
            string abandoned = null;
            long busyFor = 0L;
            lock (gate) {
                // A repeated call returns at once.
                if (closed) return;
                closed = true;
                if (busy) {
                    abandoned = stage;
                    busyFor = Math.Max(0L, (long)(Environment.TickCount - (int)busySince));
                }
                // The token is cancelled under the lock, so a Reconnect that checks closed
                // afterward discards its new session.
                stop.Cancel();
                if (!busy) {
                    toRelease = session;
                    session = null;
                }
            }
            // Recorded only when Dispose found work in flight, using the stage and busy time
            // captured under the lock.
            if (abandoned != null) PairingClientDiagnostic.Write(2,
                PairingClientDiagnostic.ClientFailure, ClosedBusyRecord(abandoned, busyFor));
            if (toRelease != null) try { toRelease.Dispose(); } catch {
                lock (gate) { view = InstallerPairingView.Status(InstallerPairingPhase.Hold, "PAIRING_CLOSE_UNCERTAIN"); }
            }
        }
    }
}
