/*
 * Contract for checking, installing and removing a WCF behavior, including a check for GAC
 * registration.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Configuration
{
    internal interface IWcfBehaviorInstaller
    {
        bool IsAssemblyRegisteredInGAC();

        bool IsInstalled { get; }

        void Install();

        void Uninstall();
    }
}
