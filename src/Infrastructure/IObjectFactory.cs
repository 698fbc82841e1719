namespace Zennotec.Projects.Lumberjack2.Client.Infrastructure
{
    using System;

    using CommonServiceLocator;

    /// <summary>
    /// The application's service locator; disposing it disposes the parts it created.
    /// </summary>
    interface IObjectFactory : IServiceLocator, IDisposable
    {
    }
}
