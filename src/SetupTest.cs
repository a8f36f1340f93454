/*
 * Checks a bounded worker-thread shutdown and manages the bootstrap facts of an installed root.
 * InstallationBootstrap validates raw facts and derives installation, worker and helper identities
 * as domain-separated hashes. InstallationBootstrapLease opens a root, captures its bootstrap
 * after verifying the payload signatures, and recaptures on demand. Once a capture fails or
 * differs, the lease stays held and Facts throws. Windows and Installed combine the store, path
 * and trust for an installed root.
 */
namespace Selnevan.Bridge {
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;

internal static class WorkerShutdown {
	internal static bool Complete(Thread worker, Action requestStop, Func<bool> drained, int timeoutMilliseconds) {
		// The timeout must lie between 1 and 35000 milliseconds, and both callbacks are required.
		if(requestStop == null || drained == null || timeoutMilliseconds < 1 || timeoutMilliseconds > 35000) return false;
		try {
			requestStop();
			if(worker != null) {
				// A null thread skips the join, and joining the calling thread itself is refused
				// because it cannot finish; any exception yields false.
				if(ReferenceEquals(worker, Thread.CurrentThread) || !worker.Join(timeoutMilliseconds)) return false;
			}
			return drained();
		} catch { return false; }
	}
}

internal sealed class InstallationBootstrap {
	internal readonly string Installation;
	internal readonly string Transaction;
	internal readonly string RootIdentity;
	internal readonly string WorkerIdentity;
	internal readonly string HelperIdentity;
	internal readonly string WorkerHash;
	internal readonly string HelperHash;
	internal readonly string StatusHash;
	internal InstallationBootstrap(
		string root,
		string transaction,
		string workerId,
		string helperId,
		string workerHash,
		string helperHash,
		string statusHash
	) {
		// Names must be 1 to 100 characters, the transaction exactly 32 hex digits and each hash
		// exactly 64 hex digits; anything else throws BOOTSTRAP_FACTS.
		if(string.IsNullOrEmpty(root) || root.Length > 100 ||
			string.IsNullOrEmpty(workerId) || workerId.Length > 100 ||
			string.IsNullOrEmpty(helperId) || helperId.Length > 100 ||
			!Hex(transaction, 32) || !Hex(workerHash, 64) ||
			!Hex(helperHash, 64) || !Hex(statusHash, 64))
			throw new IOException("BOOTSTRAP_FACTS");
		RootIdentity = root;
		Transaction = transaction;
		WorkerHash = workerHash;
		HelperHash = helperHash;
		StatusHash = statusHash;
		Installation = Digest("Selnevan.Installation.1", root, transaction);
		WorkerIdentity = Digest("Selnevan.InstalledWorker.1", root, workerId);
		HelperIdentity = Digest("Selnevan.InstalledHelper.1", root, helperId);
	}
	private static bool Hex(string s, int n) {
		if(s == null || s.Length != n) return false;
		foreach(char c in s) if(!Uri.IsHexDigit(c)) return false;
		return true;
	}
	/// <summary>
	/// BinaryWriter prefixes each string with its length, so ("ab", "c") and ("a", "bc") hash
	/// differently, and the domain string separates the three identity kinds for the same root.
	/// </summary>
	private static string Digest(string domain, string a, string b) {
		using(MemoryStream stream = new MemoryStream())
		using(BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
			writer.Write(domain);
			writer.Write(a);
			writer.Write(b);
			writer.Flush();
			return Product.Hash(stream.ToArray());
		}
	}
	/// <summary>
	/// Null counts as different, and all eight fields must match.
	/// </summary>
	internal bool Same(InstallationBootstrap value) {
		return value != null && Installation == value.Installation && Transaction == value.Transaction &&
			RootIdentity == value.RootIdentity && WorkerIdentity == value.WorkerIdentity &&
			HelperIdentity == value.HelperIdentity && WorkerHash == value.WorkerHash &&
			HelperHash == value.HelperHash && StatusHash == value.StatusHash;
	}
}
internal sealed class InstallationBootstrapLease : IDisposable {
	private IRootLease root;
	private readonly ITrust trust;
	private readonly InstallationBootstrap facts;
	private static readonly Stopwatch captureClock = Stopwatch.StartNew();
	private bool closed;
	private bool held;
	/// <summary>
	/// Empty until the first signature check, which forces verification on the first capture.
	/// </summary>
	private string verifiedSignatureCustody = string.Empty;
	private long capturedAt = -1;
	/// <summary>
	/// Captures once, then calls Current, which captures again because capturedAt is still -1; any
	/// failure disposes the root lease before rethrowing.
	/// </summary>
	private InstallationBootstrapLease(IRootLease owned, ITrust trust) {
		root = owned;
		this.trust = trust;
		try {
			facts = Capture();
			if(Current() == false) throw new IOException("BOOTSTRAP_CHANGED");
		} catch {
			Dispose();
			throw;
		}
	}
	internal static InstallationBootstrapLease Open(
		IRootStore store,
		string path,
		ITrust trust
	) {
		if(store == null || trust == null) throw new ArgumentNullException();
		IRootLease owned = store.Open(path);
		return new InstallationBootstrapLease(owned, trust);
	}
	/// <summary>
	/// Mutable pins are released whether or not capture succeeds, and errors from releasing them
	/// are ignored.
	/// </summary>
	private InstallationBootstrap Capture() {
		IRootLease owned = root;
		try {
			return CaptureOnce();
		} finally {
			IMutablePinRelease mutable = owned as IMutablePinRelease;
			if(mutable != null) { try { mutable.ReleaseMutablePins(); } catch {} }
		}
	}
	private InstallationBootstrap CaptureOnce() {
		if(closed || held || root == null) throw new IOException("BOOTSTRAP_CLOSED");
		root.Validate();
		if(root.ReadState() != "DUAL_INSTALLED_UNCONFIGURED")
			throw new IOException("BOOTSTRAP_NOT_INSTALLED");
		IInstallationBootstrapRoot roots = root as IInstallationBootstrapRoot;
		if(roots == null) throw new IOException("BOOTSTRAP_ROOT_REQUIRED");
		InstallationBootstrap before = roots.ReadBootstrap();
		string signatureCustody = roots.SignatureCustodyProof();
		// The three files are re-verified only when the custody proof is empty or differs from the
		// last verified one, and the proof must not change during the check.
		if(signatureCustody == string.Empty || signatureCustody != verifiedSignatureCustody) {
			string[] files = {"BridgeService.exe", "BridgeStage.exe", "BridgeStatus.exe"};
			foreach(string file in files) {
				root.Validate();
				trust.Verify(SafePaths.Child(root.Path, file));
				root.Validate();
			}
		}
		if(roots.SignatureCustodyProof() != signatureCustody)
			throw new IOException("BOOTSTRAP_SIGNATURE_CUSTODY_CHANGED");
		verifiedSignatureCustody = signatureCustody;
		InstallationBootstrap after = roots.ReadBootstrap();
		// The bootstrap must read the same before and after, the state must still be installed,
		// and its transaction must equal the lease's.
		if(root.ReadState() != "DUAL_INSTALLED_UNCONFIGURED" ||
			before == null || before.Same(after) == false ||
			before.Transaction != root.Transaction
		) throw new IOException("BOOTSTRAP_CUSTODY_CHANGED");
		return after;
	}
	internal InstallationBootstrap Facts {
		get {
			if(!Current()) throw new IOException("BOOTSTRAP_HOLD");
			return facts;
		}
	}
	/// <summary>
	/// A hold is permanent: after any mismatch or exception, Current returns false and Facts throws
	/// BOOTSTRAP_HOLD. Within RehashWindowMs of the last good capture, the root is not reread.
	/// </summary>
	internal bool Current() {
		if(closed || held) return false;
		try {
			if(capturedAt >= 0 && captureClock.ElapsedMilliseconds - capturedAt < RootJournal.RehashWindowMs)
				return !held;
			if(!facts.Same(Capture()))
				held = true;
			else
				capturedAt = captureClock.ElapsedMilliseconds;
			return !held;
		} catch {
			held = true;
			return false;
		}
	}
	/// <summary>
	/// Repeated calls do nothing; the field is cleared first, so later captures report a closed
	/// lease.
	/// </summary>
	public void Dispose() {
		if(closed) return;
		closed = true;
		IRootLease owned = root;
		root = null;
		if(owned != null) owned.Dispose();
	}
	internal static InstallationBootstrapLease Windows() {
		return Installed(
			new WindowsRootStore(),
			PermanentRoot.Resolve(),
			LocalInitializeAuthority.Production(),
			Platform.Current().Architecture
		);
	}
	/// <summary>
	/// A configured publisher trust takes precedence over trust recorded in the root; if choosing
	/// trust fails, the opened lease is disposed before rethrowing.
	/// </summary>
	internal static InstallationBootstrapLease Installed(
		IRootStore store,
		string path,
		LocalInitializeAuthority authority,
		string arch
	) {
		if(store == null) throw new ArgumentNullException("store");
		IRootLease owned = store.Open(path);
		ITrust trust;
		try { trust = ReleaseTrust.PublisherConfigured ? new ReleaseTrust() :
			InstalledTrust.Select(InstalledTrust.Recorded(owned), authority, arch); }
		catch { owned.Dispose(); throw; }
		return new InstallationBootstrapLease(owned, trust);
	}
}
}
