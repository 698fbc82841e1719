/*
 * Starts the WPF application by building the MEF-backed object factory and resolving the WCF event
 * listener. If the WCF hook assembly is not found in the GAC, it shows a message and shuts down
 * with exit code 1. On exit, the factory's container is disposed.
 */
namespace Zennotec.Projects.Lumberjack2.Client
{
    using System.Windows;
    using Zennotec.Projects.Lumberjack2.Client.Configuration;
    using Zennotec.Projects.Lumberjack2.Client.Infrastructure;
    using Zennotec.Projects.Lumberjack2.Client.Listener;

    public partial class App : Application
    {
        private IObjectFactory m_ObjectFactory;
        private IWcfEventListener m_Listener;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            m_ObjectFactory = new ObjectFactory();
            // Resolving the listener constructs it, and its constructor starts the background
            // listening thread.
            m_Listener = m_ObjectFactory.GetInstance<IWcfEventListener>();

            if (!m_ObjectFactory.GetInstance<IWcfBehaviorInstaller>().IsAssemblyRegisteredInGAC())
            {
                MessageBox.Show("The required WCF hook is currently not installed in the GAC.\nRun install-wcfhook.ps1 with administrative privileges to install.", "Installation required", MessageBoxButton.OK);
                this.Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            m_ObjectFactory.Dispose();
        }
    }
}
