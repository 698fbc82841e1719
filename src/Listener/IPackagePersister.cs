/*
 * Disposable contract for persisting Package instances one at a time.
 */
using Zennotec.Projects.Lumberjack2.Shared.Contracts;
using System;

namespace Zennotec.Projects.Lumberjack2.Client.Listener
{
    interface IPackagePersister : IDisposable
    {
        void Persist(Package package);
    }
}
