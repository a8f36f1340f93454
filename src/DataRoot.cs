using System;

namespace Selnevan.Bridge {
/// <summary>
/// One pinned handle of the data root chain (an ancestor folder, the root, the context file or a
/// checkpoint file). The IDataRootOs that opened it is the only one that can use it.
/// </summary>
internal abstract class DataRootHandle : IDisposable {
 public abstract void Dispose();
}
/// <summary>
/// What IDataRootOs.Inspect reports for one handle: the file identity (volume and file index), the
/// directory and reparse flags, the link count, the length and the self-relative security
/// descriptor.
/// </summary>
internal sealed class DataRootFacts {
 internal string Identity;
 internal bool Directory;
 internal bool Reparse;
 internal long Links;
 internal long Length;
 internal byte[] Security;
}
}
