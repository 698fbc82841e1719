/*
 * Main window code-behind that reacts to view-model messages from the default messenger. It
 * displays formatted message contents, selects a grid row by index, and opens the About dialog as
 * an owned modal window. It removes these registrations when the window closes.
 */
using Zennotec.Projects.Lumberjack2.Client.Model;
using System;

namespace Zennotec.Projects.Lumberjack2.Client.Views
{
    using System.Windows;
    using GalaSoft.MvvmLight.Messaging;

    partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            Messenger.Default.Register<MessageContentsUpdatedEvent>(this, UpdateMessageContents);
            Messenger.Default.Register<MessageGridItemSelectingEvent>(this, GridItemSelecting);
            Messenger.Default.Register<AboutDialogOpeningEvent>(this, AboutDialogOpening);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregistering stops these handlers from running for this window after it has closed.
            Messenger.Default.Unregister(this);
            base.OnClosed(e);
        }

        private void UpdateMessageContents(MessageContentsUpdatedEvent messageContentsUpdatedEvent)
        {
            MessageDisplay.NavigateToString(messageContentsUpdatedEvent.MessageContents);
        }

        private void GridItemSelecting(MessageGridItemSelectingEvent gridItemSelectingEvent)
        {
            Messages.SelectedIndex = gridItemSelectingEvent.Index;
        }

        private void AboutDialogOpening(AboutDialogOpeningEvent aboutDialogOpeningEvent)
        {
            new About
            {
                // Owner ties the dialog to this window, and ShowDialog blocks the handler until
                // the dialog closes.
                Owner = this,
            }.ShowDialog();
        }
    }
}
