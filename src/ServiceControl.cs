/*
 * Declares Windows service configuration, a lease over a created or owned service, and a one-shot
 * runner. Create and OpenOwned both return an IServiceLease that the caller must dispose.
 */
using System;

namespace Selnevan.Bridge
{
    internal interface IServiceConfigurationOs
    {
        void ValidateOwned();
        void SetAcl();
        void Tag();
        void SetDword(uint level,int value);
        /// <summary>
        /// QueryDword reports the needed size and an error code through out parameters.
        /// </summary>
        bool QueryDword(uint level,byte[] buffer,uint size,out uint needed,out int error);
    }
    internal interface IServiceLease : IDisposable
    {
        void Configure();
        void Start();
        bool Running();
        void StopDelete();
    }
    internal interface IServiceOps
    {
        bool Exists();
        IServiceLease Create(string executable,string transaction);
        IServiceLease OpenOwned(string executable,string transaction);
    }
    internal interface IServiceOneShot
    {
        void StopOnly();
        int RunOnce(string argument);
    }
}
