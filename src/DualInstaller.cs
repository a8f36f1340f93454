/*
 * Installs, preserves, recovers and removes a pair of services, a worker and a helper, together
 * with their executable payloads under one root directory. Each step is journaled through the root
 * lease's State, so Remove can read the last recorded state and resume from it. InstallOrPreserve
 * is the entry point. It first clears an interrupted install or unowned residue. It then either
 * installs fresh and checks the result, or confirms that an existing install still matches the
 * supplied payloads. Teardown removes the worker before the helper, then the payloads, then
 * releases the root.
 */
namespace Selnevan.Bridge {
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class DualInstaller {
	private readonly string root;
	private readonly IServiceOps worker;
	private readonly IServiceOps helper;
	private readonly ITrust trust;
	private readonly IRootStore roots;
	private readonly bool forget;
	/// <summary>
	/// Convenience constructor that disables forgetting the local pairing.
	/// </summary>
	internal DualInstaller(string r, IServiceOps w, IServiceOps h, ITrust t, IRootStore files)
		: this(r, w, h, t, files, false) {}
	internal DualInstaller(
		string r,
		IServiceOps w,
		IServiceOps h,
		ITrust t,
		IRootStore files,
		bool forgetPairing
	) {
		// The root must be an absolute path, and worker and helper must be two distinct non-null
		// instances; any violation throws the same ArgumentException.
		if(Installer.AbsoluteArgument(r, WindowsAcl.IsWindows) == false ||
			w == null || h == null || ReferenceEquals(w, h) || t == null || files == null
		)throw new ArgumentException("DUAL_INSTALLER_ARGUMENT");
		// Stored as a full path so every child path and existence check uses one normalized root.
		root = Path.GetFullPath(r);
		worker = w;
		helper = h;
		trust = t;
		roots = files;
		forget = forgetPairing;
	}
	private string PathFor(bool h) {
		return SafePaths.Child(root, h ? "BridgeStage.exe" : "BridgeService.exe");
	}
	/// <summary>
	/// Rejects any lease that does not expose IDualEvidence reporting Dual.
	/// </summary>
	private static void Dual(IRootLease owned) {
		IDualEvidence e = owned as IDualEvidence;
		if(e == null || !e.Dual)
			throw new InvalidOperationException("DUAL_OWNERSHIP_REQUIRED");
	}
	/// <summary>
	/// Validates the lease both before and after checking the three executables, so a change during
	/// the trust checks is caught by the second call.
	/// </summary>
	private void Verify(IRootLease owned) {
		owned.Validate();
		Dual(owned);
		string[] files = {"BridgeService.exe","BridgeStage.exe","BridgeStatus.exe"};
		foreach(string f in files)
			trust.Verify(SafePaths.Child(root, f));
		owned.Validate();
	}
	/// <summary>
	/// Journal states that mean an install stopped before reaching DUAL_INSTALLED_UNCONFIGURED;
	/// InstallOrPreserve removes such a root before installing again.
	/// </summary>
	internal static readonly string[] InterruptedInstall = {
		"DUAL_STAGING", "DUAL_REGISTERING", "DUAL_STARTING"
	};
	/// <summary>
	/// Entry names an owned root may contain; InterruptedInstallState and ForceClean refuse a root
	/// holding anything else.
	/// </summary>
	private static readonly string[] OwnedNames = {
		"transaction", "owner", "BridgeService.exe", "BridgeStage.exe",
		"BridgeStatus.exe", "BridgePackageSet.v1", "Versions"
	};
	private static void Close(IServiceLease value) {
		if(value != null) value.Dispose();
	}
	/// <summary>
	/// Maps which services are gone to a journal state; for example, Removed(true, false) yields
	/// DUAL_WORKER_REMOVED and Removed(false, false) yields DUAL_REMOVING.
	/// </summary>
	private static string Removed(bool w, bool h) {
		return w ? h ? "DUAL_SERVICES_REMOVED" : "DUAL_WORKER_REMOVED" :
			h ? "DUAL_HELPER_REMOVED" : "DUAL_REMOVING";
	}
	private bool EmptyRoot() {
		SafePaths.Check(root);
		return Directory.GetFileSystemEntries(root).Length == 0;
	}
	private void RemoveEmptyRoot() {
		SafePaths.Check(root);
		Directory.Delete(root, false);
	}
	private bool OwnerRecord() {
		SafePaths.Check(root);
		return File.Exists(SafePaths.Child(root, "owner"));
	}
	/// <summary>
	/// Sweeps a root that has entries but no owner record, refusing while either service exists or
	/// the store cannot sweep. A PayloadDeleteException passes through unchanged and other failures
	/// become ROOT_FOREIGN_RESIDUE. A null result means success, DELETE_PENDING has its own error,
	/// and any other result is wrapped with a RESIDUE_ prefix.
	/// </summary>
	private void ClearOwnResidue() {
		if(worker.Exists() || helper.Exists())
			throw new IOException(
				"ROOT_FOREIGN_RESIDUE",
				new IOException("RESIDUE_SERVICE_PRESENT")
			);
		IRootResidueStore residue = roots as IRootResidueStore;
		if(residue == null)
			throw new IOException(
				"ROOT_FOREIGN_RESIDUE",
				new IOException("RESIDUE_SWEEP_UNSUPPORTED")
			);
		string result;
		try {
			result = residue.ClearOwnResidue(root, OwnPayloadHashes);
		} catch(PayloadDeleteException) {
			throw;
		} catch(Exception e) {
			throw new IOException("ROOT_FOREIGN_RESIDUE", e);
		}
		if(result == "DELETE_PENDING")
			throw new IOException("ROOT_RESIDUE_DELETE_PENDING");
		if(result != null)
			throw new IOException("ROOT_FOREIGN_RESIDUE", new IOException("RESIDUE_" + result));
	}
	/// <summary>
	/// Handed to the residue sweep together with the root; it stays null unless a caller sets it.
	/// </summary>
	internal ICollection<string> OwnPayloadHashes;
	/// <summary>
	/// Stops the helper without deleting it, journals DUAL_FORGETTING, then runs the pairing-forget
	/// command once. Returns true only for the exit code HelperForget.Forgotten. A helper without
	/// IServiceOneShot, or any exception, yields false, so a failed forget never blocks removal.
	/// </summary>
	private static bool Forget(IRootLease owned, IServiceLease h) {
		IServiceOneShot once = h as IServiceOneShot;
		if(once == null) return false;
		try {
			once.StopOnly();
			owned.State("DUAL_FORGETTING");
			return once.RunOnce("SelnevanBridge.ForgetLocalPairing.v1") == HelperForget.Forgotten;
		} catch(Exception) {
			return false;
		}
	}
	/// <summary>
	/// workerGone and helperGone mean the worker or helper is already gone. The worker is removed
	/// first, and each success is journaled at once so a crash resumes from the right state.
	/// </summary>
	private static bool RemoveOwned(
		IRootLease owned,
		IServiceLease w,
		IServiceLease h,
		bool workerGone,
		bool helperGone,
		bool forgetFirst
	) {
		// Failures are collected rather than thrown at once, so the helper is still attempted
		// after a worker failure; only the first exception is kept as the cause.
		bool failed = false;
		bool forgotten = false;
		Exception first = null;
		if(workerGone == false) {
			try {
				if(w == null) throw new InvalidOperationException("WORKER_ACQUISITION_UNCERTAIN");
				w.StopDelete();
				workerGone = true;
			} catch(Exception e) {
				failed = true;
				if(first == null) first = e;
			}
			// Journals right after the worker goes, before the helper is touched.
			if(workerGone) owned.State(Removed(workerGone, helperGone));
		}
		// When forgetting is requested, a worker that could not be removed stops the run before
		// the helper is stopped or asked to forget.
		if(forgetFirst && failed) { throw new InvalidOperationException("DUAL_SERVICE_REMOVAL_UNCERTAIN", first); }
		// Forgetting runs on the live helper before its deletion, and its outcome only affects the
		// return value.
		if(helperGone == false && forgetFirst && h != null) forgotten = Forget(owned, h);
		if(helperGone == false) {
			try {
				if(h == null) throw new InvalidOperationException("HELPER_ACQUISITION_UNCERTAIN");
				h.StopDelete();
				helperGone = true;
			} catch(Exception e) {
				failed = true;
				if(first == null) first = e;
			}
			if(helperGone) owned.State(Removed(workerGone, helperGone));
		}
		// Payloads are removed only after both services are confirmed gone; otherwise the root is
		// left as it is and the first failure is reported.
		if(failed || !workerGone || !helperGone)
			throw new InvalidOperationException("DUAL_SERVICE_REMOVAL_UNCERTAIN", first);
		owned.Validate();
		// Journaled before payload removal, so a crash between these steps resumes in Remove's
		// DUAL_SERVICES_REMOVED branch, which repeats RemovePayloads.
		owned.State("DUAL_SERVICES_REMOVED");
		owned.RemovePayloads();
		owned.State("REMOVED_WITH_RESIDUE");
		return forgotten;
	}
	/// <summary>
	/// Requires IRootRelease on the lease; Remove turns the returned flag into REMOVED or
	/// ROOT_FOREIGN_RESIDUE.
	/// </summary>
	private static bool Release(IRootLease owned) {
		IRootRelease r = owned as IRootRelease;
		if(r == null) throw new InvalidOperationException("ROOT_RELEASE_UNSUPPORTED");
		return r.ReleaseRoot();
	}
	private static void Matches(
		IRootLease owned,
		byte[] w,
		byte[] h,
		byte[] status,
		byte[] signedPackages,
		string mismatch
	) {
		// The package set must be present on both sides or absent on both; for example, a root
		// holding a package set fails when checked with signedPackages null.
		IInstallationBootstrapRoot bootstrapRoot = owned as IInstallationBootstrapRoot;
		if(bootstrapRoot == null) throw new IOException("RERUN_BOOTSTRAP_REQUIRED");
		InstallationBootstrap bootstrap = bootstrapRoot.ReadBootstrap();
		// Recorded bootstrap hashes are compared with Product.Hash of each supplied payload, and
		// any difference throws the caller's mismatch code.
		if(w == null || h == null || status == null || bootstrap == null ||
			bootstrap.WorkerHash != Product.Hash(w) ||
			bootstrap.HelperHash != Product.Hash(h) ||
			bootstrap.StatusHash != Product.Hash(status)
		) throw new IOException(mismatch);
		byte[] actualPackages = bootstrapRoot.ReadPackageSet();
		if((actualPackages == null) != (signedPackages == null) ||
			(actualPackages != null && Product.Hash(actualPackages) != Product.Hash(signedPackages))
		) throw new IOException(mismatch);
	}
	/// <summary>
	/// Requires both services to open under the root's transaction and run, the executables to
	/// still verify, and the bootstrap and journal state to be unchanged since entry; each failure
	/// throws the matching caller-supplied code.
	/// </summary>
	private void ServicesCurrent(
		IRootLease owned,
		string missing,
		string stopped,
		string changed
	) {
		IInstallationBootstrapRoot bootstrapRoot = (IInstallationBootstrapRoot)owned;
		InstallationBootstrap expected = bootstrapRoot.ReadBootstrap();
		IServiceLease worker = null;
		IServiceLease helper = null;
		try {
			worker = this.worker.OpenOwned(PathFor(false), owned.Transaction);
			helper = this.helper.OpenOwned(PathFor(true), owned.Transaction);
			if(worker == null || helper == null) throw new IOException(missing);
			owned.Validate();
			if(!worker.Running() || !helper.Running()) throw new IOException(stopped);
			Verify(owned);
			if(!expected.Same(bootstrapRoot.ReadBootstrap()) ||
				owned.ReadState() != "DUAL_INSTALLED_UNCONFIGURED") throw new IOException(changed);
		} finally {
			// The nested finally still closes the worker if closing the helper throws.
			try { Close(helper); } finally { Close(worker); }
		}
	}
	internal string InstallOrPreserve(byte[] w, byte[] h, byte[] status) {
		return InstallOrPreserve(w, h, status, null);
	}
	internal string InstallOrPreserve(
		byte[] w,
		byte[] h,
		byte[] status,
		byte[] signedPackages
	) {
		return InstallOrPreserve(w, h, status, signedPackages, true);
	}
	/// <summary>
	/// Returns the journal state only for a root with an owner record, nothing outside OwnedNames,
	/// and an InterruptedInstall state; otherwise it returns null and the root takes the normal
	/// path.
	/// </summary>
	private string InterruptedInstallState() {
		if(Directory.Exists(root) == false || OwnerRecord() == false) return null;
		foreach(string entry in Directory.GetFileSystemEntries(root)) {
			if(Array.IndexOf(OwnedNames, Path.GetFileName(entry)) < 0) return null;
		}
		using(IRootLease owned = roots.Open(root)) {
			owned.Validate();
			Dual(owned);
			string state = owned.ReadState();
			return Array.IndexOf(InterruptedInstall, state) >= 0 ? state : null;
		}
	}
	private string InstallOrPreserve(
		byte[] w,
		byte[] h,
		byte[] status,
		byte[] signedPackages,
		bool recoverInterrupted
	) {
		// Recovery runs at most once, because the recursive call passes false; any Remove result
		// other than REMOVED is returned without installing.
		if(recoverInterrupted && InterruptedInstallState() != null) {
			string recovery = Remove(true);
			if(recovery != "REMOVED") return recovery;
			return InstallOrPreserve(w, h, status, signedPackages, false);
		}
		if(Directory.Exists(root)) {
			// A root without an owner record is swept as residue or, when empty with no service
			// registered, deleted.
			if(OwnerRecord() == false) {
				if(EmptyRoot() == false) ClearOwnResidue();
				else {
					if(worker.Exists() || helper.Exists()) throw new IOException("ORPHAN_SERVICE_REQUIRES_REVIEW");
					RemoveEmptyRoot();
				}
			}
		}
		if(Directory.Exists(root) == false) {
			// A registered service with no root is left for review rather than replaced.
			if(worker.Exists() || helper.Exists()) throw new IOException("ORPHAN_SERVICE_REQUIRES_REVIEW");
			Install(w, h, status, signedPackages);
			// Reopens the root after Install to check state, payload hashes and running services.
			// Every failure surfaces as INSTALL_POSTCONDITION_FAILED, wrapping the original
			// exception unless it already carried that code.
			try {
				using(IRootLease owned = roots.Open(root)) {
					owned.Validate();
					Dual(owned);
					if(owned.ReadState() != "DUAL_INSTALLED_UNCONFIGURED")
						throw new IOException("INSTALL_POSTCONDITION_FAILED");
					Matches(
						owned,
						w,
						h,
						status,
						signedPackages,
						"INSTALL_POSTCONDITION_FAILED"
					);
					ServicesCurrent(
						owned,
						"INSTALL_POSTCONDITION_FAILED",
						"INSTALL_POSTCONDITION_FAILED",
						"INSTALL_POSTCONDITION_FAILED"
					);
				}
			} catch(Exception e) {
				if(e.Message == "INSTALL_POSTCONDITION_FAILED") throw;
				throw new IOException("INSTALL_POSTCONDITION_FAILED", e);
			}
			return "INSTALLED_UNCONFIGURED";
		}
		// An existing owned root is kept only when fully installed with identical payloads;
		// different payloads call for an update instead.
		using(IRootLease owned = roots.Open(root)) {
			owned.Validate();
			Dual(owned);
			if(owned.ReadState() != "DUAL_INSTALLED_UNCONFIGURED") {
				throw new IOException("RERUN_INCOMPLETE_INSTALL_HOLD");
			}
			Matches(
				owned,
				w,
				h,
				status,
				signedPackages,
				"RERUN_PAYLOAD_CHANGE_REQUIRES_UPDATE"
			);
			Verify(owned);
			ServicesCurrent(
				owned,
				"RERUN_SERVICE_MISSING_HOLD",
				"RERUN_SERVICE_NOT_RUNNING_HOLD",
				"RERUN_CUSTODY_CHANGED"
			);
		}
		return "INSTALLED_UNCONFIGURED_UNCHANGED";
	}
	internal void Install(byte[] w, byte[] h, byte[] status) {
		Install(w, h, status, null);
	}
	internal void Install(byte[] w, byte[] h, byte[] status, byte[] signedPackages) {
		// A supplied package set must hold 1 to 65536 bytes; null writes none.
		if(signedPackages != null) {
			if(signedPackages.Length < 1 || signedPackages.Length > 65536)
				throw new ArgumentException("PACKAGE_SET_SIZE");
		}
		// Installs only when there is no root and neither service is registered.
		if(Directory.Exists(root) || worker.Exists() || helper.Exists())
			throw new InvalidOperationException("EXISTING_INSTALL_REQUIRES_REVIEWED_REPAIR");
		using(IRootLease owned = roots.Acquire(root)) {
			IServiceLease createdWorker = null;
			IServiceLease createdHelper = null;
			bool condemnWorker = false;
			bool condemnHelper = false;
			try {
				// Staging, registering and starting are journaled in order, so a crash leaves a
				// state InterruptedInstallState recognizes.
				owned.State("DUAL_STAGING");
				owned.WriteNew("BridgeService.exe", w);
				owned.WriteNew("BridgeStage.exe", h);
				owned.WriteNew("BridgeStatus.exe", status);
				if(signedPackages != null) owned.WriteNew("BridgePackageSet.v1", signedPackages);
				owned.Seal();
				Verify(owned);
				string versionsPath = Path.Combine(root, "Versions");
				Directory.CreateDirectory(versionsPath);
				WindowsAcl.ProtectIfWindows(versionsPath);
				owned.State("DUAL_REGISTERING");
				// The condemn flag is set before Create because a throw from Create may still
				// leave a service behind; only ServiceNotAcquiredException clears it, so cleanup
				// skips that service.
				condemnWorker = true;
				try {
					createdWorker = this.worker.Create(PathFor(false), owned.Transaction);
				} catch(ServiceNotAcquiredException) {
					condemnWorker = false;
					throw;
				}
				if(createdWorker == null) throw new InvalidOperationException("WORKER_ACQUIRE_UNKNOWN");
				condemnHelper = true;
				try {
					createdHelper = this.helper.Create(PathFor(true), owned.Transaction);
				} catch(ServiceNotAcquiredException) {
					condemnHelper = false;
					throw;
				}
				if(createdHelper == null) throw new InvalidOperationException("HELPER_ACQUIRE_UNKNOWN");
				owned.Validate();
				createdWorker.Configure();
				createdHelper.Configure();
				owned.State("DUAL_STARTING");
				// With forgetting enabled, the helper runs the pairing-forget command once before
				// either service starts, and any exit code other than Forgotten aborts the
				// install.
				if(forget) {
					IServiceOneShot once = createdHelper as IServiceOneShot;
					if(once == null)
						throw new HelperForgetFailedException(HelperForget.Failed);
					int exitCode = once.RunOnce("SelnevanBridge.ForgetLocalPairing.v1");
					if(exitCode != HelperForget.Forgotten)
						throw new HelperForgetFailedException(exitCode);
					owned.Validate();
				}
				// The helper is started and confirmed running before the worker starts.
				createdHelper.Start();
				if(createdHelper.Running() == false) throw new InvalidOperationException("HELPER_START_UNVERIFIED");
				createdWorker.Start();
				if(createdWorker.Running() == false) throw new InvalidOperationException("WORKER_START_UNVERIFIED");
				owned.State("DUAL_INSTALLED_UNCONFIGURED");
			} catch {
				owned.Validate();
				bool dual = owned is IDualEvidence && ((IDualEvidence)owned).Dual;
				RemoveOwned(owned, createdWorker, createdHelper, !condemnWorker, !condemnHelper, false);
				if(dual) {
					try { Release(owned); }
					catch(Exception) {}
				}
				throw;
			} finally {
				try { Close(createdHelper); } finally { Close(createdWorker); }
			}
		}
	}
	/// <summary>
	/// Recover leaves an installed-unconfigured root alone and never forgets the pairing; Uninstall
	/// removes it and forgets when enabled.
	/// </summary>
	internal string Recover() { return Remove(true); }
	internal string Uninstall() { return Remove(false); }
	/// <summary>
	/// Deletes the root tree without journaling, but only when neither service is registered and
	/// every entry is an owned name; a root that survives the deletion is reported as pending.
	/// </summary>
	internal string ForceClean() {
		if(Directory.Exists(root) == false) {
			if(worker.Exists() || helper.Exists()) throw new IOException("ORPHAN_SERVICE_REQUIRES_REVIEW");
			return "NOT_INSTALLED";
		}
		if(worker.Exists() || helper.Exists())
			throw new IOException(
				"ROOT_FOREIGN_RESIDUE",
				new IOException("FORCE_SERVICE_PRESENT")
			);
		SafePaths.Check(root);
		foreach(string entry in Directory.GetFileSystemEntries(root)) {
			string name = Path.GetFileName(entry);
			if(Array.IndexOf(OwnedNames, name) < 0 && name != "Versions")
				throw new IOException(
					"ROOT_FOREIGN_RESIDUE",
					new IOException("FORCE_FOREIGN_ENTRY")
				);
		}
		WindowsAcl.ForceDeleteTree(root);
		if(Directory.Exists(root)) throw new IOException("ROOT_RESIDUE_DELETE_PENDING");
		return "REMOVED";
	}
	private string Remove(bool recovery) {
		if(Directory.Exists(root) == false) {
			if(worker.Exists() || helper.Exists()) throw new IOException("ORPHAN_SERVICE_REQUIRES_REVIEW");
			return "NOT_INSTALLED";
		}
		if(OwnerRecord() == false) {
			if(EmptyRoot() == false) {
				ClearOwnResidue();
				return "REMOVED";
			}
			if(worker.Exists() || helper.Exists()) throw new IOException("ORPHAN_SERVICE_REQUIRES_REVIEW");
			RemoveEmptyRoot();
			return "REMOVED";
		}
		using(IRootLease owned = roots.Open(root)) {
			owned.Validate();
			Dual(owned);
			string state = owned.ReadState();
			// Services and payloads are already gone in these states, so only the root release
			// remains.
			if(state == "REMOVED_WITH_RESIDUE" || state == "DUAL_ROOT_RELEASING")
				return Release(owned) ? "REMOVED" : "ROOT_FOREIGN_RESIDUE";
			if(state == "DUAL_SERVICES_REMOVED") {
				owned.RemovePayloads();
				owned.State("REMOVED_WITH_RESIDUE");
				return Release(owned) ? "REMOVED" : "ROOT_FOREIGN_RESIDUE";
			}
			if(recovery && state == "DUAL_INSTALLED_UNCONFIGURED")
				return "INSTALLED_UNCONFIGURED_UNCHANGED";
			// Any state outside the known install and removal states is refused.
			if(state != "DUAL_STAGING" && state != "DUAL_REGISTERING" && state != "DUAL_STARTING" &&
				state != "DUAL_INSTALLED_UNCONFIGURED" && state != "DUAL_REMOVING" &&
				state != "DUAL_WORKER_REMOVED" && state != "DUAL_HELPER_REMOVED" &&
				state != "DUAL_FORGETTING"
			) throw new InvalidOperationException("DUAL_JOURNAL_INVALID");
			owned.Validate();
			// DUAL_FORGETTING is journaled only after the worker is gone, so it counts as worker
			// removed while the helper still needs deleting.
			bool workerGone = state == "DUAL_WORKER_REMOVED" || state == "DUAL_FORGETTING";
			bool helperGone = state == "DUAL_HELPER_REMOVED";
			IServiceLease acquiredWorker = null;
			IServiceLease acquiredHelper = null;
			bool shouldForget = forget && !recovery;
			bool forgotten;
			try {
				if(workerGone == false) {
					acquiredWorker = worker.OpenOwned(PathFor(false), owned.Transaction);
					// A service that cannot be opened under the root's transaction is treated as
					// already gone.
					workerGone = acquiredWorker == null;
				}
				if(helperGone == false) {
					acquiredHelper = helper.OpenOwned(PathFor(true), owned.Transaction);
					helperGone = acquiredHelper == null;
				}
				owned.Validate();
				// Records what was found before removal; for example, a missing worker with a
				// present helper journals DUAL_WORKER_REMOVED.
				owned.State(Removed(workerGone, helperGone));
				forgotten = RemoveOwned(
					owned,
					acquiredWorker,
					acquiredHelper,
					workerGone,
					helperGone,
					shouldForget && !helperGone
				);
			} finally {
				try { Close(acquiredHelper); } finally { Close(acquiredWorker); }
			}
			if(!Release(owned)) return "ROOT_FOREIGN_RESIDUE";
			// When forgetting was due but did not succeed, including when the helper was already
			// gone, the result reports the retained pairing.
			return shouldForget && !forgotten ? "REMOVED_PAIRING_RESIDUE_RETAINED" : "REMOVED";
		}
	}
}
}
