/*
 * Gives XAML access to view models. Creating an instance points the CommonServiceLocator at
 * ObjectFactory.Instance, and Main resolves a MainViewModel through it.
 */
namespace Zennotec.Projects.Lumberjack2.Client.ViewModel
{
    using CommonServiceLocator;

    using Zennotec.Projects.Lumberjack2.Client.Infrastructure;

    internal class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // This must run before Main is read, because ServiceLocator.Current uses this
            // provider.
            ServiceLocator.SetLocatorProvider(() => ObjectFactory.Instance);
        }

        /// <summary>
        /// Gets the main.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Cleans up.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
