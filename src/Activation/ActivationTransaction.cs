/*
 * Runs a guarded executable upgrade between numbered slots and the Windows pieces it relies on.
 * Transaction.Apply checks a signed manifest, pins the old and new images, and then alternates
 * Save (persist the intended step) with one worker action. Gate re-admits the whole transaction
 * before and after every step, and a failed health probe drives the same steps back to the last
 * good image. UpdatePoller ticks on a monotonic millisecond clock, opens attempts from a factory
 * and spaces retries apart. WindowsImages pins executables by file identity and periodic rehash,
 * and WindowsDrainChannel binds a named pipe to a verified server process for a single fixed-size
 * exchange.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.ServiceProcess;

namespace Selnevan.Bridge.Activation {
    /// <summary>
    /// Holds one persisted transaction record. The hold flag is only ever set to true, so once any
    /// check fails this instance refuses every later Apply. The busy flag lets only one Apply run
    /// at a time.
    /// </summary>
    internal sealed class Transaction {
        private readonly Updates.IAuthority authority;
        private readonly ITransactionStore store;
        private readonly IImages images;
        private readonly IImageLifetime imageLifetime;
        private readonly IWorker worker;
        private readonly IApplicationHealth health;
        /// <summary>
        /// The manifest and signature exist only while Apply runs and are cleared in its finally
        /// block.
        /// </summary>
        private State state; private Updates.Manifest manifest; private byte[] signature;
        /// <summary>
        /// Zero until the first successful Gate of an Apply. After that Gate requires the same
        /// authority epoch, so an epoch change partway through a transaction holds it.
        /// </summary>
        private long admittedEpoch;
        private int stopped, busy; private bool hold; private IImagePin oldPin, newPin;
        /// <summary>
        /// The stopwatch starts at construction and is never reset, so the 120000 ms limit in Gate
        /// covers the instance's whole life, not each Apply.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
        internal Transaction(Updates.IAuthority a, ITransactionStore s, IImages i, IWorker w, IApplicationHealth h) {
            authority=a; store=s; images=i; imageLifetime=i as IImageLifetime; worker=w; health=h;
            // A stored state that is not terminal (an interrupted transaction) leaves the instance
            // held, as does any read or decode failure.
            try { state=State.Decode(store.Read().Encode()); if(!state.Terminal) hold=true; }
            catch(Exception ) { hold=true; }
        }
        /// <summary>
        /// Stop does not interrupt a call that is in progress. The next Gate check fails, and
        /// Apply's result reports false.
        /// </summary>
        internal void Stop(){Interlocked.Exchange(ref stopped,1);}
        internal bool Held{get{return hold;}}
        /// <summary>
        /// With no lifetime object the images count as live. An exception from the check counts as
        /// not live.
        /// </summary>
        private bool ImagesLive(){
            try{return imageLifetime==null||imageLifetime.CheckLifetime();}
            catch{return false;}
        }
        /// <summary>
        /// Cheap local checks come first, then the authority read. Stop, time and image liveness
        /// are checked again after that read, and only then is the epoch recorded.
        /// </summary>
        private bool Gate(){
            if(hold||Interlocked.CompareExchange(ref stopped,0,0)!=0||elapsed.ElapsedMilliseconds>=120000L||manifest==null||!ImagesLive())return false;
            Updates.Authority a=authority.Read();
            // The authority's Now must not be before the stored time or the issue time, and must
            // be before both expiry values. ValidUntil may be at most 86400 ahead of Now. The
            // epoch may not go backwards, the floor must lie between 1 and the manifest floor, the
            // identity fields must match, and the signature must verify.
            if(a==null||a.Release==null||!a.UpdateAllowed||a.ReleaseRevoked||a.Now<state.Time||a.Now<manifest.Issued||a.Now>=manifest.Expires||a.Now>=a.ValidUntil||a.ValidUntil-a.Now>86400L||a.Epoch<1L||a.Epoch<state.Epoch||(admittedEpoch!=0L&&a.Epoch!=admittedEpoch)||a.Floor<1L||a.Floor>manifest.Floor||a.Consent!=manifest.Consent||a.Binding!=manifest.Binding||a.OS!=manifest.OS||a.Arch!=manifest.Arch||a.Channel!=manifest.Channel||!a.Release.Verify(manifest,signature))return false;
            // The good image, the manifest and its rollback target must all meet the higher of the
            // two floors. For example, with a state floor of 5 and an authority floor of 7, each
            // security value must be at least 7.
            if(state.Good.Security<Math.Max(state.Floor,a.Floor)||manifest.Security<Math.Max(state.Floor,a.Floor)||manifest.RollbackSecurity<Math.Max(state.Floor,a.Floor))return false;
            if(Interlocked.CompareExchange(ref stopped,0,0)!=0||elapsed.ElapsedMilliseconds>=120000L||!ImagesLive())return false;
            admittedEpoch=a.Epoch;
            return true;
        }
        /// <summary>
        /// Turns a gate refusal into an exception, which Apply's catch turns into a hold.
        /// </summary>
        private void Check(){if(!Gate())throw new IOException("ACTIVATION_HOLD");}
        private void Pins(){oldPin.Validate();newPin.Validate();Check();}
        // Validate and persist intention before every effectful action.
        private void Save(Step step){
            // Works on a copy and bumps its revision, refusing to overflow. The copy is validated
            // before the commit, which passes the prior revision. The in-memory state is replaced
            // only after the read-back matches, so an uncertain commit leaves the old state in
            // place and the instance held.
            Check(); State n=state.Copy(); if(n.Revision==long.MaxValue)throw new IOException("REVISION_EXHAUSTED"); n.Revision++;n.Step=step;n.Validate();
            // The guard captures the old revision. That is still current during the commit because
            // state is not replaced until after the read-back.
            using(Guard g=new Guard(this)) if(!store.Commit(state.Revision,n,g))throw new IOException("COMMIT_UNKNOWN");
            State r=store.Read(); if(!n.Same(r))throw new IOException("READBACK_UNKNOWN"); state=n; Check();
        }
        /// <summary>
        /// Each worker action runs between a pin revalidation and a gate check, with a guard the
        /// worker can consult while it runs.
        /// </summary>
        private void StopWorker(Slot s){Pins();using(Guard g=new Guard(this)) worker.Stop(s,g);Check();}
        /// <summary>
        /// After switching, the worker's reported pointer must name the target slot.
        /// </summary>
        private void Switch(Slot from,Slot to){Pins();using(Guard g=new Guard(this)) worker.Switch(from,to,g);Check();if(worker.Pointer()!=to)throw new IOException("POINTER_UNKNOWN");Check();}
        private void StartWorker(Slot s){Pins();using(Guard g=new Guard(this)) worker.Start(s,g);Check();}
        private Updates.Health Probe(Image i){Pins();Updates.Health r;using(var g=new Guard(this))r=health.Probe(i,g);Check();return r;}
        /// <summary>
        /// Returns true only after reaching Complete or RolledBack with no hold and no stop. A
        /// concurrent second call returns false at once and does not set hold.
        /// </summary>
        internal bool Apply(byte[] wire,byte[] sig){
            if(Interlocked.CompareExchange(ref busy,1,0)!=0)return false;
            bool healthy=false;
            try{
                if(hold||state==null||!state.Terminal||sig==null||sig.Length!=256)throw new IOException("NOT_READY");
                // The signature is cloned so the caller cannot change it. Resetting the epoch lets
                // the first Gate admit the current authority epoch.
                manifest=Updates.Manifest.Parse(wire);signature=(byte[])sig.Clone();admittedEpoch=0;Check();
                // Sequence and version must strictly increase and the floor may not fall. The
                // rollback identity must equal the recorded good image, whose security must reach
                // the new floor.
                if(manifest.Sequence<=state.Sequence||manifest.Version<=state.Current.Version||manifest.Floor<state.Floor||manifest.RollbackHash!=state.Good.Hash||manifest.RollbackVersion!=state.Good.Version||manifest.RollbackSecurity!=state.Good.Security||manifest.Floor>state.Good.Security)throw new IOException("MONOTONIC_OR_ROLLBACK_IDENTITY");
                // Takes the lowest slot from 1 to 3 whose bit in Used is clear. For example, Used
                // of 0b0110 gives slot 3. Bits are set and never cleared here, so after three
                // upgrades this throws.
                int slot=1; while(slot<=3&&(state.Used&(1<<slot))!=0)slot++; if(slot>3)throw new IOException("SLOTS_EXHAUSTED");
                // Pin both immutable images; never re-resolve or accept a path/hash substitution.
                Image next=new Image((Slot)slot,manifest.Hash,manifest.Version,manifest.Security);
                oldPin=images.Open(state.Good);newPin=images.Open(next);
                // Each pin must report exactly the image it was asked for.
                if(oldPin==null||newPin==null||!oldPin.Image.Same(state.Good)||!newPin.Image.Same(next))throw new IOException("PIN_SUBSTITUTION");
                Pins();
                // The running worker must be on the recorded current slot before anything is
                // changed.
                if(worker.Pointer()!=state.Current.Slot)throw new IOException("POINTER_FOREIGN");
                Check();
                state.Candidate=next;state.Used|=1<<slot; state.Sequence=manifest.Sequence;state.Floor=manifest.Floor;state.Epoch=admittedEpoch;
                // Recorded time may not go backwards, and the new time becomes the lower bound
                // that Gate uses from now on.
                Updates.Authority current=authority.Read();Check();if(current==null||current.Now<state.Time)throw new IOException("CLOCK");state.Time=current.Now;
                // Each intent is persisted before its action. A crash therefore leaves a
                // non-terminal step naming the action in flight, which the constructor treats as
                // held.
                Save(Step.StopIntent);StopWorker(state.Current.Slot);Save(Step.SwitchIntent);Switch(state.Current.Slot,next.Slot);Save(Step.StartIntent);StartWorker(next.Slot);Save(Step.HealthIntent);
                Updates.Health h=Probe(next);
                // When healthy, the new image becomes both current and good. When failed, the same
                // intent-first steps restore the good image, which must then probe healthy. When
                // unknown, the instance holds with no rollback.
                if(h==Updates.Health.Healthy){state.Current=state.Good=next;Save(Step.Complete);healthy=true;}
                else if(h==Updates.Health.Failed){Save(Step.RollbackStop);StopWorker(next.Slot);Save(Step.RollbackSwitch);Switch(next.Slot,state.Good.Slot);Save(Step.RollbackStart);StartWorker(state.Good.Slot);Save(Step.RollbackHealth);if(Probe(state.Good)!=Updates.Health.Healthy)throw new IOException("ROLLBACK_HEALTH_UNKNOWN");Save(Step.RolledBack);healthy=true;}
                else throw new IOException("HEALTH_UNKNOWN");
            }catch(Exception ex){hold=true; try{AutomaticUpdate.Report("transaction","Hold step="+(state==null?"null":state.Step.ToString())+" "+ex.GetType().Name+" "+ex.Message);}catch{}}
            finally{if(!Updates.CloseOnly.Try(newPin))hold=true;if(!Updates.CloseOnly.Try(oldPin))hold=true;try{if(healthy&&!Gate())hold=true;}catch(Exception){hold=true;}newPin=oldPin=null;signature=null;manifest=null;Interlocked.Exchange(ref busy,0);}
            // Checked after busy is released, so images that lapsed during cleanup still hold the
            // instance.
            if(!ImagesLive())hold=true;
            return healthy&&!hold&&Interlocked.CompareExchange(ref stopped,0,0)==0;
        }
        /// <summary>
        /// Dispose clears the owner, so a guard a callee kept reports false after the call returns.
        /// </summary>
        private sealed class Guard:Updates.IOperationGuard,IDisposable{
            private Transaction owner; private readonly long revision;
            internal Guard(Transaction t){owner=t;revision=t.state.Revision;}
            /// <summary>
            /// Fails once the state revision has moved on from the one captured, or when the gate
            /// refuses.
            /// </summary>
            public bool Check(){var t=owner;return t!=null&&t.state.Revision==revision&&t.Gate();}
            public void Dispose(){owner=null;}
        }
    }
    /// <summary>
    /// The default enum value is treated like Hold in both Tick and Run.
    /// </summary>
    internal sealed class UpdatePoller:IDisposable{
        private readonly IAutomaticUpdateFactory factory;
        private AutomaticUpdate active;
        /// <summary>
        /// The earliest clock value at which a new attempt may open. It starts at 0, so the first
        /// tick opens one.
        /// </summary>
        private long next;
        private int failures,busy,stopped;
        private bool closed;
        /// <summary>
        /// Starts at -1 so a first tick at 0 is accepted.
        /// </summary>
        private long last=-1;
        private AutomaticUpdateState status=AutomaticUpdateState.Idle;
        internal UpdatePoller(IAutomaticUpdateFactory f){factory=f;if(f==null)status=AutomaticUpdateState.Unconfigured;}
        internal AutomaticUpdateState Status{get{return status;}}
        internal long NextDueMilliseconds{get{return next;}}
        /// <summary>
        /// The field is cleared before Dispose, so a throwing Dispose still leaves no active
        /// attempt.
        /// </summary>
        private void CloseAttempt(){AutomaticUpdate old=active;active=null;if(old!=null)old.Dispose();}
        internal void Tick(long milliseconds){
            if(Interlocked.CompareExchange(ref busy,1,0)!=0)return;
            try{
                if(closed||Interlocked.CompareExchange(ref stopped,0,0)!=0||status==AutomaticUpdateState.Hold||status==default(AutomaticUpdateState))return;
                // The clock must be non-negative and non-decreasing. The upper bound is
                // long.MaxValue minus 3600000, so adding the hourly wait cannot overflow.
                if(milliseconds<last||milliseconds<0||milliseconds>9223372036851175807L)throw new InvalidOperationException("UPDATE_CLOCK");
                last=milliseconds;
                if(active==null){
                    // Check the monotonic deadline before asking the factory for
                    // material.  It must acquire no Authority/Id, worker, account
                    // or mutation permit while the retry window is closed.
                    if(milliseconds<next)return;
                    active=factory.Open();
                    if(active==null){status=AutomaticUpdateState.Unconfigured;return;}
                    // A stop that arrives while the factory is opening closes the new attempt
                    // before it stages anything.
                    if(Interlocked.CompareExchange(ref stopped,0,0)!=0){active.RequestStop();CloseAttempt();status=AutomaticUpdateState.Closed;return;}
                    active.FetchAndStage();
                }
                // Staging already made the only decisive safety-window read.
                if(active.Status==AutomaticUpdateState.WaitingForSafeWindow)active.TryActivate();
                status=active.Status;
                // An attempt reporting Closed is unexpected here, and the catch turns it into
                // Hold.
                if(status==AutomaticUpdateState.Closed)throw new InvalidOperationException("UPDATE_FACTORY_CLOSED_ATTEMPT");
                // Backoff comes from RetryDelaySeconds(failures), with the count capped at 6. For
                // example, at t=10000 with failures=2, next is 10000 plus that delay times 1000.
                // Success resets the count and waits 3600000 ms.
                if(status==AutomaticUpdateState.RetryLater){CloseAttempt();next=milliseconds+AutomaticUpdate.RetryDelaySeconds(failures)*1000L;if(failures<6)failures++;}
                else if(status==AutomaticUpdateState.Complete||status==AutomaticUpdateState.RolledBack){CloseAttempt();failures=0;next=milliseconds+3600000L;}
                else if(status==AutomaticUpdateState.Hold||status==default(AutomaticUpdateState))CloseAttempt();
            }catch{status=AutomaticUpdateState.Hold;try{CloseAttempt();}catch{}}
            finally{Interlocked.Exchange(ref busy,0);}
        }
        /// <summary>
        /// Each Run measures from a fresh stopwatch and ticks about once a second. It reports
        /// status changes, exits on Hold, cancellation or stop, and always requests a stop on exit.
        /// </summary>
        internal void Run(CancellationToken cancellation){
            // The registration forwards cancellation to any active attempt at once, instead of at
            // the next one-second wait.
            using(CancellationTokenRegistration reg=cancellation.Register(new Action(RequestStop))){
                try{var c=Stopwatch.StartNew();var lastStatus=status;
                    while(!cancellation.IsCancellationRequested&&Interlocked.CompareExchange(ref stopped,0,0)==0){Tick(c.ElapsedMilliseconds);
                        if(status!=lastStatus){AutomaticUpdate.Report("poller",lastStatus+">"+status+" t="+c.ElapsedMilliseconds);lastStatus=status;}
                        if(status==AutomaticUpdateState.Hold||status==default(AutomaticUpdateState))break;cancellation.WaitHandle.WaitOne(1000);}
                    AutomaticUpdate.Report("poller","exit "+status+" t="+c.ElapsedMilliseconds);
                }
                finally{RequestStop();}
            }
        }
        /// <summary>
        /// Active is read once into a local because Tick may null it concurrently.
        /// </summary>
        internal void RequestStop(){Interlocked.Exchange(ref stopped,1);var a=active;if(a!=null)a.RequestStop();}
        /// <summary>
        /// Throws rather than waits if a Tick is running. The closed flag makes repeated disposal a
        /// no-op.
        /// </summary>
        public void Dispose(){RequestStop();if(Interlocked.CompareExchange(ref busy,1,0)!=0)throw new InvalidOperationException("UPDATE_POLLER_BUSY");try{if(closed)return;closed=true;CloseAttempt();}finally{Interlocked.Exchange(ref busy,0);}}
    }
    internal static class FixedImages{
        internal static string PathFor(string root,Slot slot){
            // Rejects Slot values the enum does not define, such as arbitrary integer casts.
            if(!Enum.IsDefined(typeof(Slot),slot))throw new IOException("SLOT_INVALID");
            // The Installed slot lives at the root, and other slots under Versions. A root of C:\X with slot B
            // gives C:\X\Versions\B\BridgeService.exe.
            return root+(slot==Slot.Installed?string.Empty:(@"\Versions\"+slot.ToString()))+@"\BridgeService.exe";
        }
    }
    /// <summary>
    /// The service root is resolved once per instance. OpenHelper resolves it on each call and pins
    /// only the stage helper, and only for the Installed slot.
    /// </summary>
    internal sealed class WindowsImages:IImages{
        private readonly string root;
        internal WindowsImages(){root=PermanentRoot.Resolve();}
        public IImagePin Open(Image image){return new Pin(root,image,false);}
        internal static IImagePin OpenHelper(Image image){
            if(image==null||image.Slot!=Slot.Installed)throw new IOException("HELPER_IMAGE_SCOPE");
            return new Pin(PermanentRoot.Resolve(),image,true);
        }
        private sealed class Pin:IImagePin{
            private readonly Image image;private readonly string path,id,name;private readonly ITrust trust;
            private WindowsRootAccess access;private IDisposable held;private bool closed;private long rehashedAt=-1;
            private static readonly Stopwatch rehashClock=Stopwatch.StartNew();
            /// <summary>
            /// The helper lives directly at the root. The loop validates each directory from the
            /// file's directory up to the root, so root C:\X with slot B checks C:\X\Versions\B,
            /// C:\X\Versions and C:\X. Any failure disposes whatever was opened and rethrows.
            /// </summary>
            internal Pin(string root,Image value,bool helper){
                image=value;name=helper?"BridgeStage.exe":"BridgeService.exe";path=helper?root+@"\BridgeStage.exe":FixedImages.PathFor(root,image.Slot);
                try{
                    held=WindowsRootAccess.PinExecutable(path);
                    for(string p=Path.GetDirectoryName(path);p.Length>=root.Length;p=Path.GetDirectoryName(p)){
                        WindowsAcl.ValidateRoot(p);if(p==root)break;
                    }
                    access=new WindowsRootAccess(Path.GetDirectoryName(path),false);
                    // The identity is recorded first, then Validate runs with no prior rehash, so
                    // construction always includes a full content check.
                    trust=InstalledTrust.Windows();id=access.FileIdentity(name);Validate();
                }catch{Dispose();throw;}
            }
            public Image Image{get{return image;}}
            public void Validate(){
                if(closed||access==null)throw new IOException("PIN_CLOSED");
                access.Validate();if(access.FileIdentity(name)!=id)throw new IOException("CODE_IDENTITY_CHANGED");
                // A rehash runs on the first call or after 200000 ms. The clock is shared by all
                // pins, but each pin keeps its own timestamp.
                bool rehash=rehashedAt<0||rehashClock.ElapsedMilliseconds-rehashedAt>=200000L;
                if(rehash&&Updates.Manifest.Digest(access.Read(name))!=image.Hash)throw new IOException("CODE_IDENTITY_CHANGED");
                // Trust verification runs only for the Installed slot.
                if(rehash&&image.Slot==Slot.Installed)trust.Verify(path);
                if(rehash){
                    System.Diagnostics.FileVersionInfo fileVersion=System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                    // The file version must be exactly Version.0.0.0, so 12 requires 12.0.0.0.
                    // Versions above 65535 cannot fit the major part and are rejected.
                    if(image.Version>65535L||fileVersion.FileMajorPart!=image.Version||fileVersion.FileMinorPart!=0||fileVersion.FileBuildPart!=0||fileVersion.FilePrivatePart!=0)throw new IOException("SIGNED_FILE_VERSION");
                }
                // The identity is checked again after reading, so a replacement during hashing is
                // caught.
                if(access.FileIdentity(name)!=id)throw new IOException("PIN_REPLACED");
                // Only a just-completed, identity-fresh, content-verified proof may be reused.
                if(rehash)rehashedAt=rehashClock.ElapsedMilliseconds;
            }
            /// <summary>
            /// Tries to close both handles before reporting a failure in either one.
            /// </summary>
            public void Dispose(){if(closed)return;closed=true;bool a=Updates.CloseOnly.Try(access),b=Updates.CloseOnly.Try(held);access=null;held=null;if(!a||!b)throw new IOException("PIN_CLOSE_FAILED");}
        }
    }
    internal sealed class UnconfiguredHealth:IApplicationHealth{
        public UnconfiguredHealth(){}
        /// <summary>
        /// Always reports Unknown after admitting the guard, which makes Apply hold without a
        /// rollback.
        /// </summary>
        public Updates.Health Probe(Image expected,Updates.IOperationGuard guard){Updates.UpdateStorage.Admit(guard);return Updates.Health.Unknown;}
    }
    internal sealed class WindowsDrainChannel:IDrainChannel{
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool WaitNamedPipe(string name,uint timeout);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern SafePipeHandle CreateFile(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
        [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint processId);
        private readonly IHealthPeerAuthority peers;
        internal WindowsDrainChannel(IHealthPeerAuthority authority){peers=authority;}
        /// <summary>
        /// The guard is admitted before and after each blocking step. The pipe and peer are nulled
        /// when handed to the Connection, so the finally block disposes them only on failure.
        /// </summary>
        public IDrainConnection Open(Image expected,Updates.IOperationGuard guard){
            if(peers==null||expected==null)throw new IOException("DRAIN_PEER_AUTHORITY_REQUIRED");
            Updates.UpdateStorage.Admit(guard);NamedPipeClientStream pipe=null;IHealthPeerPin peer=null;
            try{
                const string name=@"\\.\pipe\Selnevan.Bridge.Drain.v1";
                const uint timeoutMilliseconds=3000;
                // Waits up to 3000 ms for a free pipe instance.
                if(!WaitNamedPipe(name,timeoutMilliseconds))throw new IOException("DRAIN_PIPE_UNAVAILABLE");
                Updates.UpdateStorage.Admit(guard);
                const uint pipeAccess=0x0012019BU;
                // The handle is opened with the overlapped flag, matching the asynchronous stream
                // built on it.
                const uint openExisting=3,overlapped=0x40000000U,flags=overlapped|0x00100000U;
                SafePipeHandle handle=CreateFile(name,pipeAccess,0,IntPtr.Zero,openExisting,flags,IntPtr.Zero);
                try{
                    if(handle==null||handle.IsInvalid)throw new IOException("DRAIN_PIPE_OPEN");
                    pipe=new NamedPipeClientStream(PipeDirection.InOut,true,true,handle);
                    handle=null;// The stream now owns and closes the already connected handle.
                }finally{if(handle!=null)handle.Dispose();}
                Updates.UpdateStorage.Admit(guard);
                // Message mode makes IsMessageComplete meaningful in Exchange.
                pipe.ReadMode=PipeTransmissionMode.Message;
                uint processId=ServerPid(pipe);
                // The peer is acquired for the process id just read. That id is read again
                // afterwards, so a server swap between the two reads fails.
                peer=peers.Acquire(processId,expected,guard);
                Updates.UpdateStorage.Admit(guard);
                if(peer==null||!peer.Current(processId,expected,guard)||ServerPid(pipe)!=processId)throw new IOException("DRAIN_PEER_CHANGED");
                var connection=new Connection(pipe,peer,processId,expected);pipe=null;peer=null;return connection;
            }finally{
                try{if(peer!=null)peer.Dispose();}
                finally{if(pipe!=null)pipe.Dispose();}
            }
        }
        private static uint ServerPid(NamedPipeClientStream pipe){
            // A connected pipe that reports zero fails closed.
            uint value;if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out value)||value==0)throw new IOException("DRAIN_PEER_PID");
            return value;
        }
        /// <summary>
        /// A connection allows one Exchange; the used flag rejects a second.
        /// </summary>
        private sealed class Connection:IDrainConnection{
            private NamedPipeClientStream pipe;private IHealthPeerPin pin;private readonly uint pid;private readonly Image image;private int used;
            internal Connection(NamedPipeClientStream p,IHealthPeerPin peerPin,uint process,Image expected){pipe=p;pin=peerPin;pid=process;image=expected;}
            /// <summary>
            /// The server id is checked before and after the peer check, and any exception counts
            /// as not current.
            /// </summary>
            public bool Current(Image expected,Updates.IOperationGuard guard){
                try{
                    Updates.UpdateStorage.Admit(guard);
                    if(pipe==null||pin==null||!image.Same(expected)||ServerPid(pipe)!=pid||!pin.Current(pid,expected,guard))return false;
                    Updates.UpdateStorage.Admit(guard);
                    return ServerPid(pipe)==pid;
                }catch{return false;}
            }
            public DrainReply Exchange(byte[] nonce,int deadlineMilliseconds,Updates.IOperationGuard guard){
                // The deadline must be between 1 and 30000 ms, and the connection must still be
                // current.
                if(Interlocked.CompareExchange(ref used,1,0)!=0||deadlineMilliseconds<1||deadlineMilliseconds>30000||!Current(image,guard))throw new IOException("DRAIN_PIPE_ADMISSION");
                NamedPipeClientStream local=pipe;byte[] request=DrainProtocol.EncodeRequest(new DrainRequest(image,nonce));
                using(PipeDeadline deadline=new PipeDeadline(local,deadlineMilliseconds)){
                    Updates.UpdateStorage.Admit(guard);
                    local.WriteAsync(request,0,request.Length,CancellationToken.None).GetAwaiter().GetResult();
                    Updates.UpdateStorage.Admit(guard);
                    byte[] response=new byte[DrainProtocol.ReplySize];int received=0;
                    while(received<response.Length){
                        int count=local.ReadAsync(response,received,response.Length-received,CancellationToken.None).GetAwaiter().GetResult();
                        Updates.UpdateStorage.Admit(guard);
                        // The deadline is checked after every read, so a late reply is rejected
                        // even if complete.
                        if(deadline.Expired)throw new OperationCanceledException("DRAIN_PIPE_DEADLINE");
                        if(count<1)throw new IOException("DRAIN_PIPE_SHORT");
                        received+=count;
                        // The writer must send one 96-byte message.  A complete
                        // shorter message is a protocol violation.
                        if(local.IsMessageComplete&&received!=response.Length)throw new IOException("DRAIN_PIPE_SHORT_MESSAGE");
                    }
                    // One complete canonical message and no trailing byte.
                    if(!local.IsMessageComplete||!Current(image,guard))throw new IOException("DRAIN_PIPE_EXTRA_OR_CHANGED");
                    // The deadline is checked again after the final liveness recheck, before the
                    // reply is decoded.
                    if(deadline.Expired)throw new OperationCanceledException("DRAIN_PIPE_DEADLINE");
                    return DrainProtocol.DecodeReply(response);
                }
            }
            // Release the peer pin only after the pipe has been closed.
            public void Dispose(){NamedPipeClientStream c=pipe;IHealthPeerPin p=pin;pipe=null;pin=null;try{if(c!=null)c.Dispose();}finally{if(p!=null)p.Dispose();}}
        }
    }
}
