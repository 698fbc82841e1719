/*
 * Bindable wrapper over the WCF behavior installer: reading IsInstalled asks the installer, and
 * setting it installs or uninstalls and then raises a change notification.
 */
namespace Zennotec.Projects.Lumberjack2.Client.ViewModel
{
    using Zennotec.Projects.Lumberjack2.Client.Configuration;

    using GalaSoft.MvvmLight;

    class InstallationStatus : ObservableObject
    {
        private readonly IWcfBehaviorInstaller m_WcfBehaviorInstaller;

        public InstallationStatus(IWcfBehaviorInstaller wcfBehaviorInstaller)
        {
            m_WcfBehaviorInstaller = wcfBehaviorInstaller;
        }

        public bool IsInstalled
        {
            get
            {
                return m_WcfBehaviorInstaller.IsInstalled;
            }
            set
            {
                if (value)
                {
                    m_WcfBehaviorInstaller.Install();
                }
                else
                {
                    m_WcfBehaviorInstaller.Uninstall();
                }

                // Raised after either action so bindings re-query the installer, even when the
                // assigned value equals the current one.
                RaisePropertyChanged(nameof(IsInstalled));
            }
        }
    }
}
