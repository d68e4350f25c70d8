/*
 * Delegate matching an assembly-resolve handler, returning the Assembly requested through
 * ResolveEventArgs.
 */
using System.Reflection;

namespace zenlera.ASyncWorker.Shared
{
  public delegate Assembly AssemblyResolverDelegate(object _Sender, System.ResolveEventArgs _Args);
}
