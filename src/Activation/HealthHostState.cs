using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlTransport;
using Selnevan.Bridge.Updates;
using Adm=Selnevan.Bridge.Updates;
namespace Selnevan.Bridge.Activation{
/// <summary>Host health state.</summary>
internal enum HealthHostState{Unconfigured=0,Idle=1,Serving=2,Served=3,Stopped=4,Hold=5,Refused=6}
}
