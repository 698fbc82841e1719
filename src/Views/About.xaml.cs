/*
 * Code-behind for the About window: clicking a hyperlink opens the target stored in its Tag
 * through Process.Start.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Views
{
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Documents;

    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e) 
        {
            // The target comes from the hyperlink's Tag, which must hold a string for the cast to
            // succeed.
            Process.Start((string)((Hyperlink)sender).Tag);
        }
    }
}
