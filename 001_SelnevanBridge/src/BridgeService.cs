using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.Updates;
using Selnevan.Bridge.Activation;
namespace Selnevan.Bridge {
    internal sealed class StartupContext {
        internal readonly EnrollmentContext Enrollment;
        internal readonly string Binding,Mapping,Installation;
        internal readonly long Consent,Epoch;
        internal StartupContext(string installation,EnrollmentContext enrollment,string binding,string mapping,long consent,long epoch){
            // Consent must fit a positive Int32 (1 to 2147483647) and epoch must be at least 1.
            // Mapping is limited to 128 chars here, but Decode allows 512 bytes because UTF-8 can
            // take several bytes per char.
            if(!EvidenceAnchor.Token(installation)||enrollment==null||enrollment.ExpectedBinding==null||!EvidenceAnchor.Token(binding)||string.IsNullOrEmpty(mapping)||mapping.Length>128||consent<1L||consent>2147483647L||epoch<1L) throw new IOException("STARTUP_CONTEXT_REQUIRED");
            // Encoding with throw-on-invalid rejects unpaired surrogates in mapping now, so a
            // built context can always be encoded later.
            EnrollmentContext.ValidateConfiguration(enrollment.ConfigurationFingerprint); new UTF8Encoding(false,true).GetBytes(mapping); Installation=installation; Enrollment=enrollment; Binding=binding; Mapping=mapping; Consent=consent; Epoch=epoch;}
        internal void Require(InstallationBootstrapLease installation,ControlBindingGrant control,SourceGrant source){
            // Every scope field of the control grant and source grant must equal this context. If
            // any one differs, startup is refused rather than partly matched.
            if(installation==null||installation.Facts.Installation!=Installation||control==null||source==null||control.Key.Origin!=Enrollment.Origin||control.Key.Enrollment!=Enrollment.Enrollment||control.BindingJson!=Enrollment.ExpectedBinding||control.Binding!=Binding||control.Consent!=Consent||control.Epoch!=Epoch||source.Origin!=control.Key.Origin||source.Device!=control.Key.Device||source.Generation!=control.Key.Generation||source.Binding!=Binding||source.Consent!=Consent||source.Epoch!=Epoch||source.Mapping!=Mapping) throw new IOException("STARTUP_CONTEXT_SCOPE");}
        /// <summary>
        /// The layout is a domain tag, length-prefixed UTF-8 fields in a fixed order, then the two
        /// Int64 values. Decode reads the same order, so any reordering breaks existing records.
        /// </summary>
        internal byte[] Encode(){using(var ms=new MemoryStream()) using(var w=new BinaryWriter(ms,new UTF8Encoding(false,true))){
            Text(w,"Selnevan.StartupContext.1");Text(w,Installation);Text(w,Enrollment.OperationId);Text(w,Enrollment.Origin);Text(w,Enrollment.Enrollment);Text(w,Enrollment.ExpectedBinding);Text(w,Enrollment.ConfigurationFingerprint);Text(w,Binding);Text(w,Mapping);w.Write(Consent);w.Write(Epoch);w.Flush();return ms.ToArray();}}
        private static void Text(BinaryWriter w,string s){var b=new UTF8Encoding(false,true).GetBytes(s);w.Write(b.Length);w.Write(b);}
        /// <summary>
        /// A zero-length field is rejected, so every decoded string is non-empty. A short read is
        /// treated as truncation, not padded.
        /// </summary>
        private static string Text(BinaryReader r,int cap){int n=r.ReadInt32();if(n<1||n>cap) throw new IOException("STARTUP_TEXT_CAP"); var b=r.ReadBytes(n);if(b.Length!=n) throw new IOException("STARTUP_TRUNCATED"); return new UTF8Encoding(false,true).GetString(b);}
        /// <summary>
        /// The 40000-byte cap bounds the input before any field caps are applied.
        /// </summary>
        internal static StartupContext Decode(byte[] b){if(b==null||b.Length>40000) throw new IOException("STARTUP_CONTEXT_CAP");using(var ms=new MemoryStream(b,false))using(var r=new BinaryReader(ms,new UTF8Encoding(false,true))){if(Text(r,64)!="Selnevan.StartupContext.1") throw new IOException("STARTUP_DOMAIN");
            // Decoding only succeeds when the whole buffer is used and re-encoding gives the same
            // bytes. This rejects trailing data and alternate encodings of the same values, and
            // the constructor checks run again.
            string installation=Text(r,64),operation=Text(r,36),origin=Text(r,2048),enrollment=Text(r,16384),expected=Text(r,16384),config=Text(r,64),binding=Text(r,64),mapping=Text(r,512);long consent=r.ReadInt64(),epoch=r.ReadInt64();var c=new StartupContext(installation,new EnrollmentContext(operation,origin,enrollment,expected,config),binding,mapping,consent,epoch);if(ms.Position!=ms.Length||!AuthorityProtocol.Equal(b,c.Encode())) throw new IOException("STARTUP_CANONICAL");return c;}}
    }
    /// <summary>
    /// Owns the file and the storage root for one encrypted startup record. After any failure it is
    /// held and every later call throws.
    /// </summary>
    internal sealed class PersistedStartupContext:IDisposable{
        private const int Cap=65536;
        private readonly Activation.IJournalOs os;private readonly InstallationBootstrapLease installation;private readonly IOperationGuard guard;private IStorageFile file;
        private string rootId,fileId;private byte[] retained;private string verifiedVersion;private StartupContext verifiedContext;
        private bool held,closed;
        private PersistedStartupContext(Activation.IJournalOs os,InstallationBootstrapLease installation,StartupContext context,IOperationGuard guard,bool fresh){this.os=os;this.installation=installation;this.guard=guard;try{
            // The root and file identities are captured once here. Check compares them on every
            // step, so a swapped root or file is detected.
            if(os==null||installation==null||guard==null) throw new IOException("STARTUP_INPUT");UpdateStorage.Admit(guard);os.Acquire(fresh,guard);rootId=os.Identity;file=os.Open(fresh,guard);fileId=file.Identity;Check();
            // A fresh record needs an empty file, a context for this installation, and at least
            // 1114112 free bytes before anything is written.
            if(fresh){if(context==null||context.Installation!=installation.Facts.Installation||file.Length!=0L||os.FreeBytes<1114112L) throw new IOException("STARTUP_FRESH_REQUIRED");
                // The plaintext binds the root and file identities. A body copied into another
                // file fails the scope check in Read.
                byte[] payload=context.Encode();byte[] plain;using(var ms=new MemoryStream())using(var w=new BinaryWriter(ms,Encoding.UTF8)){w.Write("Selnevan.StartupCustody.1");w.Write(rootId);w.Write(fileId);w.Write(payload.Length);w.Write(payload);w.Flush();plain=ms.ToArray();}
                byte[] body=os.Protect(plain);if(body==null||body.Length<1||body.Length>Cap) throw new IOException("STARTUP_PROTECT_CAP");Check();UpdateStorage.Admit(guard);
                // retained keeps the written ciphertext, so the Read below and later Reads must
                // return exactly these bytes.
                if(file.Write(0L,body,0,body.Length,guard)!=body.Length) throw new IOException("STARTUP_WRITE");file.Flush(guard);Check();retained=body;}
            // held is set before Dispose so a half-built instance can never pass Check.
            Read();}catch{held=true;Dispose();throw;}}
        internal bool UsesInstallation(InstallationBootstrapLease value){return object.ReferenceEquals(installation,value);}
        internal static PersistedStartupContext Fresh(Activation.IJournalOs os,InstallationBootstrapLease installation,StartupContext context,IOperationGuard guard){return new PersistedStartupContext(os,installation,context,guard,true);}
        internal static PersistedStartupContext Open(Activation.IJournalOs os,InstallationBootstrapLease installation,IOperationGuard guard){return new PersistedStartupContext(os,installation,null,guard,false);}
        /// <summary>
        /// The guard is checked both before and after the custody checks, so it is consulted again
        /// after the storage calls.
        /// </summary>
        private void Check(){if(closed||held) throw new IOException("STARTUP_HOLD");UpdateStorage.Admit(guard);if(!installation.Current()) throw new IOException("STARTUP_INSTALL_CUSTODY");os.Validate();file.Validate();if(os.Identity!=rootId||file.Identity!=fileId) throw new IOException("STARTUP_STORAGE_CUSTODY");UpdateStorage.Admit(guard);}
        private string Version(){var v=file as IStorageContentVersion;return v==null?null:v.ContentVersion;}
        /// <summary>
        /// The cache is used only when the file reports a content version equal to the verified
        /// one. Files without a version are always read and checked in full.
        /// </summary>
        internal StartupContext Read(){lock(this){try{Check();string version=Version();if(version!=null&&version==verifiedVersion&&verifiedContext!=null){UpdateStorage.Admit(guard);return verifiedContext;}
            long size=file.Length;if(size<1L||size>Cap) throw new IOException("STARTUP_SIZE");byte[] body=new byte[(int)size];UpdateStorage.ReadExact(file,0L,body);Check();
            // After the first verified read, any change in the stored ciphertext is an error, even
            // if it would still decrypt.
            if(retained!=null&&!AuthorityProtocol.Equal(retained,body)) throw new IOException("STARTUP_CHANGED");byte[] plain=os.Unprotect(body);if(plain==null||plain.Length>Cap) throw new IOException("STARTUP_PLAIN_CAP");
            // The custody header must name the same root and file that were opened. The payload
            // must fill the rest of the plaintext exactly.
            StartupContext context;using(var ms=new MemoryStream(plain,false))using(var r=new BinaryReader(ms,Encoding.UTF8)){if(r.ReadString()!="Selnevan.StartupCustody.1"||r.ReadString()!=rootId||r.ReadString()!=fileId) throw new IOException("STARTUP_STORAGE_SCOPE");int n=r.ReadInt32();if(n<1||n>40000) throw new IOException("STARTUP_PAYLOAD_CAP");context=StartupContext.Decode(r.ReadBytes(n));if(ms.Position!=ms.Length) throw new IOException("STARTUP_TRAILING");}
            // The file is read a second time and compared, and the content version must not have
            // changed. Only then are the body, version and context cached. A mismatch sets held.
            if(context.Installation!=installation.Facts.Installation) throw new IOException("STARTUP_INSTALL_SCOPE");byte[] again=new byte[body.Length];UpdateStorage.ReadExact(file,0L,again);Check();if(file.Length!=body.Length||!AuthorityProtocol.Equal(body,again)) throw new IOException("STARTUP_READBACK");if(Version()!=version) throw new IOException("STARTUP_VERSION_CHANGED");retained=body;verifiedVersion=version;verifiedContext=context;return context;}catch{held=true;throw;}}}
        /// <summary>
        /// Both file and root are closed even if one close fails, and only then the failure is
        /// reported. A second Dispose does nothing.
        /// </summary>
        public void Dispose(){lock(this){if(closed) return;closed=held=true;bool fileClosed=CloseOnly.Try(file);bool rootClosed=CloseOnly.Try(os);file=null;if(!fileClosed||!rootClosed) throw new IOException("STARTUP_CLOSE");}}
    }
    internal sealed class UpdateChannelConfig{
        internal readonly string ReleaseKeyId,ChannelBinding,Channel,OS,Arch;
        internal readonly long Consent,Floor;
        internal UpdateChannelConfig(string releaseKeyId,string channelBinding,long consent,long floor,string channel,string os,string arch){
            // Only the listed channel, OS and architecture tokens are accepted. They must match
            // what OsToken and Platform return.
            if(!EvidenceAnchor.Token(releaseKeyId)||!EvidenceAnchor.Token(channelBinding)||consent<1L||floor<1L||(channel!="internal"&&channel!="pilot"&&channel!="stable")||(os!="win7sp1"&&os!="win10"&&os!="win11")||(arch!="x86"&&arch!="x64")) throw new IOException("UPDATE_CHANNEL_CONFIG");
            ReleaseKeyId=releaseKeyId;ChannelBinding=channelBinding;Consent=consent;Floor=floor;Channel=channel;OS=os;Arch=arch;}
    }
    internal static class UpdateAnchorGenesis{
        private static string Hex(byte[] b){char[] d=new char[b.Length*2];for(int i=0;i<b.Length;i++){d[i*2]="0123456789abcdef"[b[i]>>4];d[i*2+1]="0123456789abcdef"[b[i]&15];}return new string(d);}
        /// <summary>
        /// The trailing NUL separates the domain tag from the installation text inside the hash
        /// input.
        /// </summary>
        private const string OwnerDomain="Selnevan.UpdateAnchor.Owner.1\0";
        private static string OwnerToken(string installation){using(var s=SHA256.Create()){return Hex(s.ComputeHash(Encoding.UTF8.GetBytes(OwnerDomain+installation)));}}
        private static string FreshNonce(){
            var b=new byte[32];using(var r=RandomNumberGenerator.Create()){r.GetBytes(b);}return Hex(b);}
        /// <summary>
        /// Builds the startup context and the first anchor seed from the same config, so their
        /// binding, consent and epoch agree.
        /// </summary>
        internal static void Build(UpdateChannelConfig config,EnrollmentContext enrollment,string installation,string mapping,long epoch,long now,out StartupContext context,out EvidenceAnchor seed){
            if(config==null||enrollment==null||installation==null||mapping==null) throw new IOException("GENESIS_INPUT");
            if(epoch<1L||now<1L) throw new IOException("GENESIS_SCOPE");
            EnrollmentContext.ValidateConfiguration(enrollment.ConfigurationFingerprint);
            context=new StartupContext(installation,enrollment,config.ChannelBinding,mapping,config.Consent,epoch);
            seed=new EvidenceAnchor();
            seed.Owner=OwnerToken(installation);seed.Binding=config.ChannelBinding;seed.Config=enrollment.ConfigurationFingerprint;
            seed.Nonce=FreshNonce();
            // The seed always starts at revision 1 and sequence 0, with the time floor set to the
            // given time.
            seed.Policy=config.ReleaseKeyId;seed.Revision=1L;seed.Epoch=epoch;seed.Consent=config.Consent;seed.Floor=config.Floor;seed.Sequence=0L;seed.TimeFloor=now;
            // This cross-check ties the seed to the context just built. Any mismatch is refused.
            if(!seed.Valid()||seed.Binding!=context.Binding||seed.Config!=enrollment.ConfigurationFingerprint||seed.Consent!=context.Consent||seed.Epoch!=context.Epoch||seed.Revision!=1L) throw new IOException("GENESIS_SEED_SCOPE");
        }
    }
    internal static class UpdatePolicy{internal static readonly bool Enabled=true;}
    internal static class UpdatePins{
        internal const string Channel="pilot";internal const string ChannelBinding="3f1c9a7e5b2d4068c1e7a9f3b5d2048e6c0a1f7b9d3e5c2a8f4b6d1e0c9a7b35";
        internal const long Consent=1L,Floor=1L;
        [DllImport("ntdll.dll",CharSet=CharSet.Unicode)] private static extern int RtlGetVersion(ref OsVersionInfo info);
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        private struct OsVersionInfo{internal uint size,major,minor,build,platform;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]internal string pack;internal ushort spmajor,spminor,suite;internal byte product,reserved;}
        /// <summary>
        /// Returns whole seconds, truncated by integer division.
        /// </summary>
        internal static long Clock(){return (DateTime.UtcNow.Ticks-0x89F7FF5F7B58000L)/10000000L;}
        internal static ReleaseAuthority Release(){
            var rsa=new RSAParameters{Modulus=Convert.FromBase64String("1HCuCRlRbCBkAGGRlGrH/2S/9J+duj4+ywyHobVaGsNrjkNmaGFyeirlqQ7SEzkjDFdAISO00FF1G6BGTDaZwxuYKrwtKQcWZsLidm+idUw0cDP8Qy5eAPj9ThdJGjYLKRDnKTyaKL7G3bWewXLbVLwyEJWy2F+yonMrVGlR5wtZeR9kstSDIc+rXFTJWHN6fiogIROaEvNOm8NVY7Tv4WgCHwU9Po/3d+R6Vz7aYuTXkJLgCRFPwi0RNyUwHlyTe4+WPxCxlDgUQLZHVgJCO8fRKzo5f86V2eeM/PhFMXROASIbOCH39NYyPGgBuxOQO30+nUfnrVTD3xme5TPkcw=="),Exponent=new byte[]{1,0,1}};
            // The computed key id must equal the pinned id before the authority is returned.
            var p=new ReleaseAuthority(rsa);if(p.Id!="988f73712ab6d94897685ca06193958104e169a51093dfbb898f03c4f471c900")throw new IOException("UPDATE_RELEASE_PIN");return p;}
        internal static ProvisioningTrust IssuerTrust(){
            IKeyOs k=new WindowsIssuerCng();
            k.RequireIdentity(false);
            using(var h=k.OpenExisting()){h.Validate();byte[] pub=h.PublicBlob();
                // The blob is parsed before the fixed offsets are used. The copy assumes a 3-byte
                // exponent at offset 24 and a 256-byte modulus at offset 27.
                KeyPublic.Parse(pub);
                var p=new RSAParameters{Exponent=new byte[3],Modulus=new byte[256]};
                Buffer.BlockCopy(pub,24,p.Exponent,0,3);Buffer.BlockCopy(pub,27,p.Modulus,0,256);
                return new ProvisioningTrust(p);}}
        internal static Image Measure(Slot slot,string path){
            // An image whose file major version is 0 is rejected. The version stamp is part of the
            // measured image.
            var b=File.ReadAllBytes(path);var v=FileVersionInfo.GetVersionInfo(path);if(v.FileMajorPart<1)throw new IOException("UPDATE_IMAGE_VERSION_UNSTAMPED");return new Image(slot,Manifest.Digest(b),v.FileMajorPart,1L);}
        internal static Image InstalledWorkerImage(){
            return Measure(Slot.Installed,FixedImages.PathFor(PermanentRoot.Resolve(),Slot.Installed));}
        internal static Image HelperImage(){return Measure(Slot.Installed,PermanentRoot.Resolve()+ "\\BridgeStage.exe");}
        internal static Image RunningWorkerImage(){
            // The running executable must be one of the known slot paths, compared without case.
            // Any other path is refused.
            string path=Process.GetCurrentProcess().MainModule.FileName;string root=PermanentRoot.Resolve();foreach(Slot slot in new[]{Slot.Installed,Slot.A,Slot.B,Slot.C})if(string.Equals(path,FixedImages.PathFor(root,slot),StringComparison.OrdinalIgnoreCase))return Measure(slot,path);throw new IOException("UPDATE_WORKER_PATH_FOREIGN");}
        internal static IOperationGuard ConsentGate(){return new Gate();}
        private sealed class Gate:IOperationGuard{public bool Check(){return UpdatePolicy.Enabled;}}
        internal static readonly Uri FeedRoot=new Uri("https://updates.bridge-feed.example/api/bridge/v1/updates/");
        internal static string OsToken(){if(!WindowsAcl.IsWindows)throw new IOException("UPDATE_OS_UNSUPPORTED");var v=new OsVersionInfo{size=(uint)Marshal.SizeOf(typeof(OsVersionInfo))};if(RtlGetVersion(ref v)!=0)throw new IOException("UPDATE_OS_UNKNOWN");
            // Windows 10 and 11 both report major 10. Build 22000 or higher is taken as win11.
            // Windows 7 needs service pack 1 or later.
            if(v.major==6u&&v.minor==1u&&v.spmajor>=1)return "win7sp1";if(v.major==10u&&v.build>=22000u)return "win11";if(v.major==10u)return "win10";throw new IOException("UPDATE_OS_UNSUPPORTED");}
        internal static UpdateChannelConfig Config(){
            return new UpdateChannelConfig("988f73712ab6d94897685ca06193958104e169a51093dfbb898f03c4f471c900",ChannelBinding,1L,1L,Channel,OsToken(),Platform.Current().Architecture);}
    }
    internal sealed class WorkerDrainSource:IWorkerDrainSource{
        private readonly IWorkerLoop control;private readonly Image image;
        internal WorkerDrainSource(IWorkerLoop control,Image image){if(control==null||image==null)throw new ArgumentNullException();this.control=control;this.image=image;}
        public Image Image{get{return image;}}
        /// <summary>
        /// Any exception from the loop is reported as NotDrained, so a failed attempt never reads
        /// as drained.
        /// </summary>
        public DrainState Attempt(){try{return control.TryCompleteDrain()?DrainState.Drained:DrainState.NotDrained;}catch{return DrainState.NotDrained;}}
    }
    internal static class WorkerDrainComposition{
        internal static DrainServerHost Host(IWorkerLoop control,IOperationGuard permit){
            if(control==null||permit==null)throw new ArgumentNullException();
            return new DrainServerHost(new WindowsDrainAcceptor(new WindowsHealthClientAuthority(UpdatePins.HelperImage())),new WorkerDrainSource(control,UpdatePins.RunningWorkerImage()),permit);
        }
    }
}
namespace Selnevan.Bridge.Activation {
    internal sealed class BoundControlHealthSource:IWorkerHealthSource,IDisposable{
        private readonly BoundControlRuntime control;private readonly Image image;private readonly uint pid;
        private readonly IOperationGuard guard;private IHealthPeerPin pin;
        private WorkerHealthObservation issued;
        private sealed class Alive:IOperationGuard{internal volatile bool Dead;public bool Check(){return !Dead;}}
        internal BoundControlHealthSource(BoundControlRuntime control,Image image,uint pid,IOperationGuard guard,IHealthPeerPin pin){if(control==null||image==null||pid==0u||guard==null||pin==null)throw new ArgumentNullException();this.control=control;this.image=image;this.pid=pid;this.guard=guard;this.pin=pin;}
        /// <summary>
        /// The Alive guard is shared with the peer pin, so Dispose can invalidate the pin by
        /// marking it dead.
        /// </summary>
        internal static BoundControlHealthSource Open(BoundControlRuntime control,Image admittedImage){if(control==null||admittedImage==null)throw new ArgumentNullException();uint identity=(uint)Process.GetCurrentProcess().Id;var alive=new Alive();return new BoundControlHealthSource(control,admittedImage,identity, alive,new WindowsWorkerHealthAuthority().Acquire(identity,admittedImage,alive));}
        /// <summary>
        /// The guard is checked again after pin.Current, so a guard that fails during the pin check
        /// still counts.
        /// </summary>
        private bool Custody(){return pin!=null&&guard.Check()&&pin.Current(pid,image,guard)&&guard.Check();}
        private Health Observe(){return control.Terminal?Health.Terminating:Health.Responsive;}
        public WorkerHealthObservation Read(){lock(this){issued=null; // 손상에 닫힘: 어떤 경로로든 재판독이 실패하면 이전 관측은 더는 유효하지 않다.
            // Custody is checked before and after the observation. A change in between fails the
            // read instead of issuing a stale result.
            if(!Custody())throw new IOException("WORKER_HEALTH_CUSTODY");Health observed=Observe();if(!Custody())throw new IOException("WORKER_HEALTH_CHANGED");issued=new WorkerHealthObservation(image,observed);return issued;}}
        /// <summary>
        /// Only the most recently issued observation object can be current. Equal values from an
        /// older Read return false.
        /// </summary>
        public bool Current(WorkerHealthObservation observation){lock(this){try{if(observation==null||!object.ReferenceEquals(issued,observation)||!Custody())return false;return Observe()==observation.Result&&Custody();}catch{return false;}}}
        /// <summary>
        /// The guard is marked dead before the pin is disposed, so a concurrent custody check fails
        /// instead of using a half-released pin.
        /// </summary>
        public void Dispose(){lock(this){issued=null;var alive=guard as Alive;if(alive!=null)alive.Dead=true;var held=pin;pin=null;if(held!=null)held.Dispose();}}
    }
}
namespace Selnevan.Bridge {
    internal sealed class BeaconBoundControlPlatform:IBoundControlPlatform{private readonly IBoundControlPlatform inner;
        internal BeaconBoundControlPlatform(IBoundControlPlatform inner){if(inner==null)throw new ArgumentNullException();this.inner=inner;}
        public BindingPresence InitialBinding(out string detail){return inner.InitialBinding(out detail);}
        public long UtcSeconds{get{return inner.UtcSeconds;}}
        /// <summary>
        /// Only a BoundEnrollment gets a beacon and a source. Any other enrollment is returned
        /// unchanged.
        /// </summary>
        public IBoundEnrollment Open(out string code){IBoundEnrollment h=inner.Open(out code);var b=h as BoundEnrollment;if(b!=null){try{
                            var custody=DiagBeacon.ControlOnly(new WindowsCng(),b.Grant,new HttpsBoundary());
            b.AttachCustody(custody);
            // When a reason is given it is reported. Otherwise the state is reported in its place.
            WorkerDiagnostic.Beacon=delegate(uint id,string state,string reason,string detail){custody.Report("hold",reason!=null&&reason.Length>0?reason:state,state,detail,"0.2.0-candidate");};
            bool st=DiagBeacon.SelfTestArmed();
            WorkerDiagnostic.Write(350u,(ushort)4,"beacon","COMPOSED",st?"SELFTEST_ARMED":"BEACON_READY",null);
            if(st){custody.Report("selftest","DIAG_SELFTEST",null,"beacon reachability self-test","0.2.0-candidate");}
        }catch(Exception e){WorkerDiagnostic.Write(350u,(ushort)2,"beacon","FAILED","BEACON_COMPOSE_FAIL",DiagnosticCode.Of(e));}
        AttachSource(b);
}return h;}
        private static void AttachSource(BoundEnrollment b){
            var state=NarPosDiscovery.Resolve();
            // Without discovered point-of-sale state the source stays off. This is logged, not
            // raised.
            if(string.IsNullOrEmpty(state)){WorkerDiagnostic.Write(360u,(ushort)4,"source","OFF","SOURCE_NOT_DISCOVERED",null);return;}
            try{
                string cur;try{cur=System.Environment.GetEnvironmentVariable("SELNEVAN_BRIDGE_NARPOS_STATE",System.EnvironmentVariableTarget.Machine);}catch{cur=null;}
                // When the machine variable is unset or unreadable, the cursor goes under the
                // common application data folder. The folder is created when needed.
                if(string.IsNullOrEmpty(cur)){var pd=System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);var dir=Path.Combine(pd,"SelnevanBridge");Directory.CreateDirectory(dir);cur=Path.Combine(dir,"narpos-cursor.v1");}
                var sw=Stopwatch.StartNew();Func<long> _mono=delegate(){return sw.ElapsedMilliseconds;};
                // The checked cast throws if ConsentRevision is larger than Int32. The catch below
                // logs this as a source compose failure.
                var per=new SourcePermission(new SourceContext(b.Grant.Device,b.Grant.Generation,checked((int)b.ConsentRevision)));b.AttachSourceObservation(per,_mono);
                var src=NarPosControlSourceAdapter.Open(b.Grant,b.BindingRecord,b.ConsentRevision,per,_mono,state,cur);
                b.AttachCustody(src);
                // The source is started only after it is attached to the enrollment's custody.
                src.Start();WorkerDiagnostic.Write(360u,(ushort)4,"source","COMPOSED","SOURCE_PUMP_READY",null);
            }catch(Exception e){WorkerDiagnostic.Write(360u,(ushort)2,"source","FAILED","SOURCE_COMPOSE_FAIL",DiagnosticCode.Of(e));}
        }
    }
}
