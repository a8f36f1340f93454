/*
 * Runs a local initialization that can resume after a stop. It admits a carrier, provisions a
 * device key, records an enrollment request and provisions an enrollment store. Each completed
 * step is written to a small protected journal, so a later run resumes where the last one stopped,
 * or holds when an outcome is unknown. LocalInitializeGenesis.Open runs the steps in order and
 * appends one journal record per step. On reopen it skips finished work and recomputes derived
 * values to compare them with the journal. Any unreadable, reordered or unverifiable state throws
 * LocalInitializeHold and marks its owner held, and HostedPairingSession adds a reset to a
 * forwarded pairing session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;
using P=Selnevan.Bridge.Activation;
namespace Selnevan.Bridge{
    /// <summary>
    /// Append-only journal stored as fixed 4096-byte frames. Each frame holds a 4-byte length, that
    /// many bytes from os.Protect, then zero padding. The protected plaintext repeats the scope
    /// (magic, root and file identities, installation, carrier) and chains to the SHA-256 of the
    /// whole preceding frame, or 32 zero bytes for frame 0. prefix mirrors the exact file bytes and
    /// is compared with the file before and after each append.
    /// </summary>
    internal sealed class LocalInitializeJournal:IDisposable
    {
        /// <summary>
        /// ReadAll allows up to 8 × 4096 = 32768 bytes, but Load and Append cap the record count at
        /// MaxFrames - 2, which is six records.
        /// </summary>
        internal const int Frame=4096;internal const int MaxFrames=8;const string Magic="Selnevan.LocalInitialize.1";
        /// <summary>
        /// rootId and fileId are captured at open, and Live compares them on each operation to
        /// detect a swapped store or file. held is set by failures and makes Live refuse. prefix
        /// starts empty for a fresh file.
        /// </summary>
        readonly P.IJournalOs os;readonly IOperationGuard guard;IStorageFile file;string rootId;string fileId;internal string Installation;internal string Carrier;bool held;bool closed;byte[] prefix=new byte[0];
        /// <summary>
        /// Text writes a null A or B as an empty string, so after a reload a null field comes back
        /// as empty. Load caps A at 1024 bytes and B at 16384 bytes.
        /// </summary>
        internal sealed class Record{internal GenesisStep Step;internal long Time;internal long Revision;internal long Epoch;internal string A;internal string B;}
        readonly List<Record> records=new List<Record>();
        LocalInitializeJournal(P.IJournalOs os,IOperationGuard guard){this.os=os;this.guard=guard;}
        /// <summary>
        /// Acquire and Open with false attach to an existing journal, and Load validates every
        /// frame before the object is returned. On failure the partial journal is marked held,
        /// closed through CloseOnly.Try, and the cause is wrapped under one hold reason.
        /// </summary>
        internal static LocalInitializeJournal OpenExisting(P.IJournalOs os,IOperationGuard guard){LocalInitializeJournal j=new LocalInitializeJournal(os,guard);try{os.Acquire(false,guard);j.rootId=os.Identity;j.file=os.Open(false,guard);j.fileId=j.file.Identity;j.Load();return j;}catch(Exception e){j.held=true;CloseOnly.Try(j);throw new LocalInitializeHold("GENESIS_JOURNAL_UNREADABLE",e);}}
        /// <summary>
        /// A fresh journal must be zero-length and the volume must report at least 1048576 bytes
        /// free. No record is written here, so prefix stays empty and the first Append chains to a
        /// zero hash.
        /// </summary>
        internal static LocalInitializeJournal CreateFresh(P.IJournalOs os,IOperationGuard guard,string installation,string carrier){LocalInitializeJournal j=new LocalInitializeJournal(os,guard);try{os.Acquire(true,guard);j.rootId=os.Identity;j.file=os.Open(true,guard);j.fileId=j.file.Identity;if(j.file.Length!=0||os.FreeBytes<1048576)throw new IOException("GENESIS_NOT_FRESH");j.Installation=installation;j.Carrier=carrier;return j;}catch(Exception e){j.held=true;CloseOnly.Try(j);throw new LocalInitializeHold("GENESIS_JOURNAL_CREATE_UNCERTAIN",e);}}
        /// <summary>
        /// Steps are numbered by position (record i has step i + 1), so the last record holds the
        /// furthest step reached. An empty journal reports Start.
        /// </summary>
        internal GenesisStep Last{get{return records.Count==0?GenesisStep.Start:records[records.Count-1].Step;}}
        internal Record Find(GenesisStep step){foreach(Record r in records)if(r.Step==step)return r;return null;}
        /// <summary>
        /// Highest time, revision and epoch over all records, handed to admission so a new run is
        /// checked against values already journaled. An empty journal yields all zeros.
        /// </summary>
        internal LocalInitializeFloors Floors{get{long t=0,rev=0,ep=0;foreach(Record r in records){t=Math.Max(t,r.Time);rev=Math.Max(rev,r.Revision);ep=Math.Max(ep,r.Epoch);}return new LocalInitializeFloors(t,rev,ep);}}
        /// <summary>
        /// Writes a 4-byte byte count, then the UTF-8 bytes. The strict encoder throws on invalid
        /// surrogates instead of substituting.
        /// </summary>
        static void Text(BinaryWriter w,string s){byte[] b=new UTF8Encoding(false,true).GetBytes(s??string.Empty);w.Write(b.Length);w.Write(b);}
        /// <summary>
        /// A negative or over-cap length is rejected before allocating, and a short read counts as
        /// truncation. cap counts bytes, not characters.
        /// </summary>
        static string Text(BinaryReader r,int cap){int n=r.ReadInt32();if(n<0||n>cap)throw new IOException("GENESIS_TEXT");byte[] b=r.ReadBytes(n);if(b.Length!=n)throw new IOException("GENESIS_TRUNCATED");return new UTF8Encoding(false,true).GetString(b);}
        /// <summary>
        /// Field order must match the read order in Load exactly. previous is written raw with no
        /// length, so it must be 32 bytes.
        /// </summary>
        byte[] Encode(Record x,int index,byte[] previous){using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms,Encoding.UTF8)){Text(w,Magic);Text(w,rootId);Text(w,fileId);Text(w,Installation);Text(w,Carrier);w.Write(index);w.Write((int)x.Step);w.Write(previous);w.Write(x.Time);w.Write(x.Revision);w.Write(x.Epoch);Text(w,x.A);Text(w,x.B);w.Flush();return ms.ToArray();}}}
        /// <summary>
        /// Runs before each read and write. It refuses after a hold or close, re-admits the guard,
        /// revalidates both handles and confirms neither identity changed since open.
        /// </summary>
        void Live(){if(held||closed)throw new IOException("GENESIS_HELD");UpdateStorage.Admit(guard);os.Validate();file.Validate();if(os.Identity!=rootId||file.Identity!=fileId)throw new IOException("GENESIS_CUSTODY");}
        /// <summary>
        /// Only whole frames are accepted: a length of 8192 gives two frames, while 8000 or 36864
        /// throws.
        /// </summary>
        byte[] ReadAll(){long n=file.Length;if(n<0||n>Frame*MaxFrames||n%Frame!=0)throw new IOException("GENESIS_LENGTH");byte[] all=new byte[(int)n];UpdateStorage.ReadExact(file,0,all);return all;}
        /// <summary>
        /// Frames are checked in turn. The length n must be 1..4092, the bytes after 4 + n must be
        /// zero, and the plaintext must carry the same scope, index frame, step frame + 1 and the
        /// hash of the previous raw frame. Frame 0 fixes installation and carrier for all later
        /// frames. Times may not decrease, and leftover plaintext bytes fail the record. prefix
        /// takes the file bytes only after every frame passes.
        /// </summary>
        void Load(){Live();byte[] all=ReadAll();if(all.Length==0)throw new IOException("GENESIS_EMPTY");byte[] previousExpected=new byte[32];for(int frame=0;frame*Frame<all.Length;frame++){byte[] row=new byte[Frame];Buffer.BlockCopy(all,frame*Frame,row,0,Frame);int n=BitConverter.ToInt32(row,0);if(n<1||n>Frame-4)throw new IOException("GENESIS_FRAME");for(int i=4+n;i<Frame;i++)if(row[i]!=0)throw new IOException("GENESIS_PADDING");byte[] protectedBytes=new byte[n];Buffer.BlockCopy(row,4,protectedBytes,0,n);byte[] plain=os.Unprotect(protectedBytes);using(MemoryStream ms=new MemoryStream(plain,false))using(BinaryReader r=new BinaryReader(ms,Encoding.UTF8)){if(Text(r,64)!=Magic||Text(r,256)!=rootId||Text(r,256)!=fileId)throw new IOException("GENESIS_SCOPE");string inst=Text(r,64),car=Text(r,64);if(frame==0){Installation=inst;Carrier=car;}else if(inst!=Installation||car!=Carrier)throw new IOException("GENESIS_SCOPE");if(r.ReadInt32()!=frame||r.ReadInt32()!=frame+1||!InstallerPairingProtocol.Equal(r.ReadBytes(32),previousExpected))throw new IOException("GENESIS_CHAIN");Record rec=new Record();rec.Step=(GenesisStep)(frame+1);rec.Time=r.ReadInt64();rec.Revision=r.ReadInt64();rec.Epoch=r.ReadInt64();rec.A=Text(r,1024);rec.B=Text(r,16384);if(ms.Position!=ms.Length||rec.Time<0||rec.Revision<0||rec.Epoch<0||(frame>0&&rec.Time<records[frame-1].Time))throw new IOException("GENESIS_RECORD");records.Add(rec);}previousExpected=DurableHash(row);}if(Installation==null||Installation.Length!=64||Carrier==null||Carrier.Length!=64||records.Count>MaxFrames-2)throw new IOException("GENESIS_SCOPE");prefix=all;}
        /// <summary>
        /// Hashes the full frame, padding included, so any change to the previous frame breaks the
        /// chain.
        /// </summary>
        static byte[] DurableHash(byte[] b){using(SHA256 sha=SHA256.Create())return sha.ComputeHash(b);}
        /// <summary>
        /// The step must be the next position: with three records only step 4 is accepted. The file
        /// must still equal prefix before writing. The frame is written at offset prefix.Length and
        /// flushed, then the whole file is read back and compared with prefix plus the frame.
        /// prefix and records change only after that readback, and any failure holds the journal
        /// because the write's outcome is then unknown.
        /// </summary>
        internal void Append(GenesisStep step,long time,long revision,long epoch,string a,string b){lock(this){try{Live();if((int)step!=records.Count+1||records.Count>=MaxFrames-2||(records.Count>0&&time<records[records.Count-1].Time))throw new IOException("GENESIS_ORDER");if(!InstallerPairingProtocol.Equal(ReadAll(),prefix))throw new IOException("GENESIS_PREFIX_CHANGED");Record r=new Record();r.Step=step;r.Time=time;r.Revision=revision;r.Epoch=epoch;r.A=a;r.B=b;byte[] previous=prefix.Length==0?new byte[32]:DurableHash(Tail());byte[] protectedBytes=os.Protect(Encode(r,records.Count,previous));if(protectedBytes==null||protectedBytes.Length<1||protectedBytes.Length>Frame-4)throw new IOException("GENESIS_PROTECTED_CAP");byte[] row=new byte[Frame];Buffer.BlockCopy(BitConverter.GetBytes(protectedBytes.Length),0,row,0,4);Buffer.BlockCopy(protectedBytes,0,row,4,protectedBytes.Length);UpdateStorage.Admit(guard);if(file.Write(prefix.Length,row,0,Frame,guard)!=Frame)throw new IOException("GENESIS_SHORT_WRITE");file.Flush(guard);byte[] next=new byte[prefix.Length+Frame];Buffer.BlockCopy(prefix,0,next,0,prefix.Length);Buffer.BlockCopy(row,0,next,prefix.Length,Frame);Live();if(!InstallerPairingProtocol.Equal(ReadAll(),next))throw new IOException("GENESIS_READBACK");prefix=next;records.Add(r);}catch(Exception e){held=true;throw new LocalInitializeHold("GENESIS_JOURNAL_UNCERTAIN",e);}}}
        /// <summary>
        /// Returns the last frame of prefix, which the new frame chains to. It is only called when
        /// prefix is non-empty.
        /// </summary>
        byte[] Tail(){byte[] row=new byte[Frame];Buffer.BlockCopy(prefix,prefix.Length-Frame,row,0,Frame);return row;}
        /// <summary>
        /// Tries to close both the file and the OS handle even if one fails, and throws afterwards
        /// if either failed. A repeat Dispose does nothing.
        /// </summary>
        internal bool Held{get{return held;}}public void Dispose(){if(closed)return;closed=true;bool f=CloseOnly.Try(file),o=CloseOnly.Try(os);file=null;if(!f||!o)throw new IOException("GENESIS_CLOSE");}
    }
    /// <summary>
    /// Runs or resumes initialization from the journal's last step. Site names the phase in
    /// progress, so a failure leaving Open is reported against it.
    /// </summary>
    internal sealed class LocalInitializeGenesis:IDisposable
    {
        internal const string AppVersion="0.2.0";internal const string ClientOs="Windows";
        readonly ILocalInitializePlatform platform;readonly IOperationGuard admission;LocalInitializeJournal journal;bool held,closed;
        internal ControlLifecycle.UntrustedEnrollmentPolicy Policy;internal EnrollmentContext Context;internal GenesisKeyAuthority Keys;internal LocalInitializeCarrier Carrier;internal string Site="GENESIS_START";
        LocalInitializeGenesis(ILocalInitializePlatform platform,IOperationGuard admission){this.platform=platform;this.admission=admission;}
        internal GenesisStep Step{get{return journal==null?GenesisStep.Start:journal.Last;}}
        /// <summary>
        /// BinaryWriter.Write(string) prefixes each string with its length, so parts stay
        /// delimited: ("ab","c") and ("a","bc") hash differently. The domain string keeps each
        /// use's hashes apart.
        /// </summary>
        static byte[] Digest(string domain,params string[] parts){using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms,Encoding.UTF8)){w.Write(domain);foreach(string s in parts)w.Write(s);w.Flush();using(SHA256 sha=SHA256.Create())return sha.ComputeHash(ms.ToArray());}}}
        /// <summary>
        /// Takes the first 16 hash bytes and sets the version nibble to 4 and the variant bits to
        /// 10, so an installation and carrier always map to the same id. In Guid's byte layout b[7]
        /// is the high byte of the third group, which therefore starts with 4.
        /// </summary>
        internal static string OperationId(string installation,string carrier){byte[] h=Digest("Selnevan.Bridge.EnrollmentOperation.v1",installation,carrier);byte[] b=new byte[16];Buffer.BlockCopy(h,0,b,0,16);b[7]=(byte)((b[7]&0x0f)|0x40);b[8]=(byte)((b[8]&0x3f)|0x80);return new Guid(b).ToString("D");}
        /// <summary>
        /// Uses exponent AQAB (65537), and any arch other than "x64" is reported as x86. The
        /// profile check must return the committed thumbprint, tying the body to the journaled key.
        /// Run rebuilds this body on resume and compares it with the journal, so equal arguments
        /// must give an equal body.
        /// </summary>
        internal static string Enrollment(string modulus,string installation,string carrier,string kid,string arch){E1Request req=new E1Request();req.Alg=Alg.RS256;JwkRsa jwk=new JwkRsa();jwk.Kty="RSA";jwk.N=modulus;jwk.E="AQAB";req.DevicePubkey=jwk;req.CreateFingerprint=PopCodec.Encode(Digest("Selnevan.Bridge.CreateFingerprint.v1",installation,carrier,kid));E1RequestClientInfo ci=new E1RequestClientInfo();ci.AppVersion=AppVersion;ci.Os=ClientOs;ci.Arch=arch=="x64"?Arch.x64:Arch.x86;req.ClientInfo=ci;string body=Encoding.UTF8.GetString(TypedCodec.Serialize("E1_request",req));if(PublicKeyProfile.Validate(req)!=kid)throw new IOException("GENESIS_KEY_PROFILE");return body;}
        /// <summary>
        /// Both overloads mark the genesis held before throwing, so Current, Intent.Current and the
        /// store guard then report failure.
        /// </summary>
        void Hold(string reason){held=true;throw new LocalInitializeHold(reason);}void Hold(string reason,Exception cause){held=true;throw new LocalInitializeHold(reason,cause);}
        /// <summary>
        /// After a failure the genesis is held and closed. If Wrap returns the same exception, it
        /// is rethrown with throw; to keep its stack.
        /// </summary>
        internal static LocalInitializeGenesis Open(ILocalInitializePlatform platform,LocalInitializeCarrier carrier,LocalInitializeAuthority authority,InstallationBootstrapLease installation,long now,IOperationGuard admission){if(platform==null||carrier==null||authority==null||installation==null||admission==null)throw new ArgumentNullException();LocalInitializeGenesis g=new LocalInitializeGenesis(platform,admission);g.Carrier=carrier;try{g.Run(carrier,authority,installation,now);return g;}catch(Exception e){g.held=true;CloseOnly.Try(g);Exception s=PairingSiteFault.Wrap(g.Site,e);if(ReferenceEquals(s,e))throw;throw s;}}
        /// <summary>
        /// The journal is opened before admission because admission needs its floors. An existing
        /// journal must match this installation (else hold) and this carrier (else refused as
        /// already used). With no journal, an enrollment store or initial binding is residue and
        /// holds. Otherwise a fresh journal gets CarrierAdmitted with the key id in A.
        /// </summary>
        void Run(LocalInitializeCarrier carrier,LocalInitializeAuthority authority,InstallationBootstrapLease installation,long now){Site="GENESIS_ADMIT";UpdateStorage.Admit(admission);Site="GENESIS_PROBE_JOURNAL";bool had=platform.GenesisExists();if(had)journal=LocalInitializeJournal.OpenExisting(platform.GenesisJournal(),admission);Site="GENESIS_ADMISSION";Policy=LocalInitializeAdmission.Admit(carrier,authority,now,journal==null?new LocalInitializeFloors(0,0,0):journal.Floors);Site="GENESIS_INSTALLED_FACTS";InstallationBootstrap ins=installation.Facts;PackageSet set=carrier.PackageSet;string arch=platform.Architecture;if(ins.WorkerHash!=set.Expected(PackageSet.Artifact("BridgeService.exe",arch))||ins.HelperHash!=set.Expected(PackageSet.Artifact("BridgeStage.exe",arch))||ins.StatusHash!=set.Expected(PackageSet.Artifact("BridgeStatus.exe",arch)))throw new LocalInitializeRefused("LOCAL_INITIALIZE_INSTALLED_PACKAGE_MISMATCH");if(journal!=null){if(journal.Installation!=ins.Installation)Hold("GENESIS_FOREIGN_INSTALLATION");if(journal.Carrier!=carrier.Hash)throw new LocalInitializeRefused("LOCAL_INITIALIZE_ALREADY_USED");}else{Site="GENESIS_PROBE_ENROLLMENT";bool store=platform.EnrollmentStoreExists();if(!store){Site="GENESIS_PROBE_BINDING";store=platform.InitialBindingExists();}if(store)Hold("GENESIS_RESIDUE");Site="GENESIS_JOURNAL";journal=LocalInitializeJournal.CreateFresh(platform.GenesisJournal(),admission,ins.Installation,carrier.Hash);journal.Append(GenesisStep.CarrierAdmitted,now,Policy.Revision,Policy.TrustEpoch,Policy.KeyId,null);}
            // True only if this run wrote EnrollmentIntent. A journal that already ended there
            // means an earlier run may have begun creating the store.
            bool intentAppended=false;
            // Intent.Claim journals KeyClaimed and Commit journals KeyCommitted, so success leaves
            // KeyCommitted last. Anything else holds, because whether a key exists is unknown.
            if(journal.Last==GenesisStep.CarrierAdmitted){var intent=new Intent(this,now);try{new KeyProvisioner(platform.Keys(),intent).Provision();}catch(LocalInitializeHold){throw;}catch(Exception e){Hold("GENESIS_KEY_OUTCOME_UNKNOWN",e);}if(journal.Last!=GenesisStep.KeyCommitted)Hold("GENESIS_KEY_OUTCOME_UNKNOWN");}
            else if(journal.Last==GenesisStep.KeyClaimed)Hold("GENESIS_KEY_OUTCOME_UNKNOWN");
            // The committed record supplies the thumbprint in A and the modulus in B.
            LocalInitializeJournal.Record commit=journal.Find(GenesisStep.KeyCommitted);if(commit==null)Hold("GENESIS_KEY_OUTCOME_UNKNOWN");
            // The request is journaled before any store is touched, with the operation id in A and
            // the body in B.
            Site="GENESIS_ENROLLMENT_REQUEST";if(journal.Last==GenesisStep.KeyCommitted){string body=Enrollment(commit.B,journal.Installation,journal.Carrier,commit.A,arch);journal.Append(GenesisStep.EnrollmentIntent,now,Policy.Revision,Policy.TrustEpoch,OperationId(journal.Installation,journal.Carrier),body);intentAppended=true;}
            // On resume the id and body are recomputed and must match exactly, so a changed
            // architecture or key holds instead of sending a different request.
            LocalInitializeJournal.Record intentRecord=journal.Find(GenesisStep.EnrollmentIntent);if(intentRecord==null)Hold("GENESIS_INTENT_MISSING");if(intentRecord.A!=OperationId(journal.Installation,journal.Carrier)||intentRecord.B!=Enrollment(commit.B,journal.Installation,journal.Carrier,commit.A,arch))Hold("GENESIS_INTENT_MISMATCH");
            Site="GENESIS_CONTEXT";Context=new EnrollmentContext(intentRecord.A,Policy.Origin,intentRecord.B,null,Policy.ConfigurationHash);
            // Only the run that wrote the intent may create the store. The guard fails
            // provisioning once the genesis is held or closed, or admission lapses. The store is
            // disposed even on failure and re-read by Verify before EnrollmentProvisioned is
            // journaled.
            if(journal.Last==GenesisStep.EnrollmentIntent){if(!intentAppended)Hold("GENESIS_STORE_OUTCOME_UNKNOWN");Site="GENESIS_PROBE_ENROLLMENT_CREATE";if(platform.EnrollmentStoreExists())Hold("GENESIS_RESIDUE");var guard=new OperationGuard(CancellationToken.None,null,()=>{if(held||closed||!admission.Check())throw new IOException("GENESIS_ADMISSION_LOST");});try{IProvisionableEnrollmentStore store=platform.CreateEnrollmentStore();try{DurableEnrollmentJournal.Provision(store,Context,guard);}finally{store.Dispose();}}catch(LocalInitializeHold){throw;}catch(Exception e){Hold("GENESIS_STORE_OUTCOME_UNKNOWN",e);}Verify();journal.Append(GenesisStep.EnrollmentProvisioned,now,Policy.Revision,Policy.TrustEpoch,null,null);}
            // A run resumed at EnrollmentProvisioned re-verifies the store before journaling
            // Complete.
            if(journal.Last==GenesisStep.EnrollmentProvisioned){Verify();journal.Append(GenesisStep.Complete,now,Policy.Revision,Policy.TrustEpoch,null,null);}
            if(journal.Last!=GenesisStep.Complete)Hold("GENESIS_INCOMPLETE");Site="GENESIS_KEY_AUTHORITY";Keys=new GenesisKeyAuthority(Policy.Origin,Context.Enrollment);}
        /// <summary>
        /// Requires the reopened store to hold this context's enrollment. Any error other than a
        /// hold becomes GENESIS_STORE_UNVERIFIED.
        /// </summary>
        void Verify(){try{using(DurableEnrollmentJournal j=new DurableEnrollmentJournal(platform.OpenEnrollmentStore(),Context)){var c=j.Read();if(c==null||c.Enrollment!=Context.Enrollment)throw new IOException("GENESIS_STORE_SCOPE");}}catch(LocalInitializeHold){throw;}catch(Exception e){Hold("GENESIS_STORE_UNVERIFIED",e);}}
        /// <summary>
        /// Current only when nothing is held or closed, the journal is Complete and admission still
        /// passes. An exception from the check counts as not current.
        /// </summary>
        internal bool Current(){try{return !held&&!closed&&journal!=null&&!journal.Held&&journal.Last==GenesisStep.Complete&&admission.Check();}catch{return false;}}
        /// <summary>
        /// Claim succeeds once per intent. Commit needs "n" as the last JWK member: for
        /// {"kty":"RSA","n":"XYZ"} the substring runs from after "n":" to before the closing "},
        /// giving XYZ. The modulus must be 342 base64url characters (256 bytes) and the thumbprint
        /// 43 (32 bytes). Thumbprint and Modulus are set only after the journal append succeeds.
        /// </summary>
        sealed class Intent:IProvisionIntent{readonly LocalInitializeGenesis owner;readonly long now;bool claimed;internal string Thumbprint,Modulus;internal Intent(LocalInitializeGenesis owner,long now){this.owner=owner;this.now=now;}public bool Claim(){if(claimed)return false;claimed=true;owner.journal.Append(GenesisStep.KeyClaimed,now,owner.Policy.Revision,owner.Policy.TrustEpoch,null,null);return true;}public bool Current(){try{return !owner.held&&!owner.closed&&!owner.journal.Held&&owner.admission.Check();}catch{return false;}}public void Commit(string jwk,string thumbprint){int ni=jwk==null?-1:jwk.IndexOf("\"n\":\"",StringComparison.Ordinal);if(ni<0||!jwk.EndsWith("\"}",StringComparison.Ordinal))throw new IOException("GENESIS_PUBLIC_KEY");string n=jwk.Substring(ni+5,jwk.Length-ni-7);if(n.Length!=342||thumbprint==null||thumbprint.Length!=43)throw new IOException("GENESIS_PUBLIC_KEY");foreach(char c in n+thumbprint)if(!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'||c=='_'))throw new IOException("GENESIS_PUBLIC_KEY");owner.journal.Append(GenesisStep.KeyCommitted,now,owner.Policy.Revision,owner.Policy.TrustEpoch,thumbprint,n);Thumbprint=thumbprint;Modulus=n;}}
        /// <summary>
        /// Stops the key authority before closing the journal, and throws if the journal close
        /// fails.
        /// </summary>
        public void Dispose(){if(closed)return;closed=true;if(Keys!=null)Keys.Stop();if(!CloseOnly.Try(journal))throw new IOException("GENESIS_CLOSE");}
    }
    /// <summary>
    /// Forwards pairing calls to inner and closes the owned disposables with it. Forget must be set
    /// for Reset to work. Reset disposes this session before forgetting, so later Reset calls
    /// throw.
    /// </summary>
    internal sealed class HostedPairingSession:IInstallerPairingSession,IResettableInstallerPairingSession,IDisposable{readonly IInstallerPairingSession inner;readonly IDisposable[] owned;bool closed;internal Func<ILocalPairingForgetOs> Forget;internal HostedPairingSession(IInstallerPairingSession inner,params IDisposable[] owned){this.inner=inner;this.owned=owned;}
        /// <summary>
        /// A reset is allowed only from a renewable phase and when the coordinator gives no
        /// refusal. The host is disposed before the forget runs, so the session's handles are
        /// released first. Only HelperForget.Forgotten counts as success, and HelperForget.ResetBound is
        /// reported as bound residue.
        /// </summary>
        public InstallerPairingView Reset(long now,CancellationToken cancel){if(closed)throw new IOException("PAIRING_HELPER_AUTHORITY_LOST");CoordinatorInstallerPairingSession fsm=inner as CoordinatorInstallerPairingSession;Func<ILocalPairingForgetOs> forget=Forget;if(fsm==null||forget==null)throw new IOException("PAIRING_RESET_UNSUPPORTED");InstallerPairingView state=fsm.Read(now);if(!InstallerPairingController.Renewable(state.Phase))return InstallerPairingView.Status(state.Phase,"RESET_REFUSED:NOT_TERMINAL");string refusal=fsm.ResetRefusal(now,cancel);if(refusal!=null){HelperDiagnostic.Reset("RESET_REFUSED:"+refusal,false);return InstallerPairingView.Status(state.Phase,"RESET_REFUSED:"+refusal);}cancel.ThrowIfCancellationRequested();Dispose();string diagnostic;int result=LocalPairingForget.ResetUnbound(forget(),out diagnostic);HelperDiagnostic.Reset(diagnostic,result==HelperForget.Forgotten);if(result!=HelperForget.Forgotten)throw new IOException(result==HelperForget.ResetBound?"PAIRING_RESET_BOUND_RESIDUE":"PAIRING_RESET_FAILED");return InstallerPairingView.Status(InstallerPairingPhase.Ready,"RESET_DONE");}
        /// <summary>
        /// Pass straight through to inner with no checks of their own.
        /// </summary>
        public InstallerPairingView Read(long now){return inner.Read(now);}public void Advance(long now,CancellationToken cancel){inner.Advance(now,cancel);}public void Cancel(long now,CancellationToken cancel){inner.Cancel(now,cancel);}public void Commit(InstallerPairingView scope,long now,CancellationToken cancel){inner.Commit(scope,now,cancel);}
        /// <summary>
        /// Closes inner, then each owned disposable, continuing past failures, and throws once at
        /// the end if any close failed.
        /// </summary>
        public void Dispose(){if(closed)return;closed=true;bool ok=CloseOnly.Try(inner);foreach(IDisposable d in owned)if(!CloseOnly.Try(d))ok=false;if(!ok)throw new IOException("PAIRING_HOST_CLOSE");}
    }
}
