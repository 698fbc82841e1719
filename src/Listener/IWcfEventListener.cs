/*
 * Disposable listener whose collecting can be switched on or off through a write-only property.
 */
using System;

namespace Zennotec.Projects.Lumberjack2.Client.Listener
{
    interface IWcfEventListener : IDisposable
    {
        bool IsCollecting { set; }
    }
}
