/*
 * Main window view model, composed by MEF as one shared instance from the behavior installer,
 * event listener, message repository and formatter. It owns the search criteria, installation
 * status and results sub-models. It exposes relay commands for the hook installation, collection,
 * querying, resetting, rendering a selected message, clearing the store and opening About. It
 * talks to the views only through the default messenger, and receives store counts as
 * MessagesInStoreUpdatedEvent from the persister. Dispose releases the criteria and the messenger
 * registration.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Zennotec.Projects.Lumberjack2.Client.Data;
using Zennotec.Projects.Lumberjack2.Client.Formatting;
using Zennotec.Projects.Lumberjack2.Client.Listener;
using Zennotec.Projects.Lumberjack2.Client.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Zennotec.Projects.Lumberjack2.Client.ViewModel
{
    [Export(typeof(MainViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainViewModel : ViewModelBase, IDisposable
    {
        private readonly IMessageRepository m_MessageRepository;
        private readonly IMessageFormatter m_MessageFormatter;
        private readonly IWcfEventListener m_WcfEventListener;
        private int m_MessagesInStore;

        private bool m_IsCollecting;

        [ImportingConstructor]
        public MainViewModel(
            [Import] Configuration.IWcfBehaviorInstaller wcfBehaviorInstaller,
            [Import] IWcfEventListener wcfEventListener,
            [Import] IMessageRepository messageRepository,
            [Import] IMessageFormatter messageFormatter)
        {
            m_MessageRepository = messageRepository;
            m_MessageFormatter = messageFormatter;
            m_WcfEventListener = wcfEventListener;

            Criteria = new SearchCriteria(messageRepository);
            InstallationStatus = new InstallationStatus(wcfBehaviorInstaller);
            Results = new Results();

            // Seeds the counter from the repository so already stored messages are counted before
            // any new event arrives.
            m_MessagesInStore = m_MessageRepository.GetCount();

            RaisePropertyChanged(() => Criteria);
            RaisePropertyChanged(() => InstallationStatus);
            RaisePropertyChanged(() => Results);
            RaisePropertyChanged(() => MessagesInStore);

            ToggleInstallationCommand = new RelayCommand(this.ToggleInstallation);
            ToggleIsCollectingCommand = new RelayCommand(this.ToggleIsCollecting);
            SubmitQueryCommand = new RelayCommand(this.SubmitQuery);
            ResetQueryCommand = new RelayCommand(this.ResetQuery);
            SelectedItemChangedCommand = new RelayCommand<Message>(this.RenderMessage);
            ClearDatabaseCommand = new RelayCommand(this.ClearDatabase);
            AboutCommand = new RelayCommand(this.About);

            Messenger.Default.Register<MessagesInStoreUpdatedEvent>(this, this.OnMessagesInStoreUpdated);

            // The 10 ms delay runs on the thread pool, so this empty-array assignment and its
            // Messages notification come from a background thread after the constructor has
            // returned.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(10);

                this.Results.Messages = new Model.Message[0];
            });
        }

        #region IDisposable implementation.

        public void Dispose()
        {
            Criteria.Dispose();
            Messenger.Default.Unregister(this);
        }

        #endregion

        #region Public properties.

        public SearchCriteria Criteria { get; private set; }

        /// <summary>
        /// Unlike the other sub-models this has a public setter, but the commands only replace
        /// Messages inside the existing Results object.
        /// </summary>
        public Results Results { get; set; }

        public InstallationStatus InstallationStatus { get; private set; }

        public int MessagesInStore
        {
            get { return m_MessagesInStore; }
            set
            {
                m_MessagesInStore = value;
                RaisePropertyChanged(nameof(MessagesInStore));
            }
        }

        /// <summary>
        /// Local toggle state; ToggleIsCollecting copies it to the listener, whose flag is what
        /// decides whether packages are persisted.
        /// </summary>
        public bool IsCollecting
        {
            get { return m_IsCollecting; }
            set { Set(nameof(IsCollecting), ref m_IsCollecting, value); }
        }

        #endregion

        #region Public comands.

        public ICommand ToggleInstallationCommand { get; private set; }

        public ICommand SubmitQueryCommand { get; private set; }

        public ICommand ResetQueryCommand { get; private set; }

        public ICommand SelectedItemChangedCommand { get; private set; }

        public ICommand ClearDatabaseCommand { get; private set; }

        public ICommand AboutCommand { get; private set; }

        public ICommand ToggleIsCollectingCommand { get; private set; }

        #endregion

        #region Private methods.

        private void ToggleInstallation()
        {
            this.InstallationStatus.IsInstalled = !this.InstallationStatus.IsInstalled;
        }

        private void ToggleIsCollecting()
        {
            // The flag flips here and is then pushed to the listener so both agree; assigning
            // IsCollecting alone would not reach the listener.
            IsCollecting = !IsCollecting;
            m_WcfEventListener.IsCollecting = IsCollecting;
        }

        private void SubmitQuery()
        {
            // Only non-blank fields become criteria, trimmed, under the keys UrlOrAction, Request,
            // Response and Source; a Source of "All" adds no source filter.
            Dictionary<string, string> criteria = new Dictionary<string, string>();

            AddCriterion(criteria, "UrlOrAction", this.Criteria.Action);
            AddCriterion(criteria, "Request", this.Criteria.Request);
            AddCriterion(criteria, "Response", this.Criteria.Response);

            if (this.Criteria.Source != "All")
            {
                AddCriterion(criteria, "Source", this.Criteria.Source);
            }

            // Status maps to two flags: "All" includes successes and errors, "Success" only
            // successes, "Error" only errors, and any other value sets both to false. A metadata
            // key of "N/A" is passed as null, while the metadata value is passed as is, even when
            // empty.
            Results.Messages = m_MessageRepository.QueryBy(
                criteria,
                this.Criteria.Status == "All" || this.Criteria.Status == "Success",
                this.Criteria.Status == "All" || this.Criteria.Status == "Error",
                this.Criteria.MetadataKey == "N/A" ? null : this.Criteria.MetadataKey,
                this.Criteria.MetadataValue);

            // The event makes MainWindow set the grid's SelectedIndex to the first row.
            if (Results.Messages.Length > 0)
            {
                Messenger.Default.Send(new MessageGridItemSelectingEvent(0));
            }
        }

        private void ResetQuery()
        {
            // Restores the values SubmitQuery treats as no filter: blank text fields, "All" for
            // status and source, and "N/A" for the key.
            this.Criteria.Action = string.Empty;
            this.Criteria.Request = string.Empty;
            this.Criteria.Response = string.Empty;
            this.Criteria.Status = "All";
            this.Criteria.Source = "All";
            this.Criteria.MetadataKey = "N/A";
            this.Criteria.MetadataValue = string.Empty;
        }

        private void AddCriterion(Dictionary<string, string> criteria, string name, string value)
        {
            // Null, empty or whitespace-only values add nothing; names must be unique per
            // dictionary, because Add throws on a duplicate key.
            if (!string.IsNullOrWhiteSpace(value))
            {
                criteria.Add(name, value.Trim());
            }
        }

        private void RenderMessage(Message message)
        {
            string messageContents = this.m_MessageFormatter.Format(message);
            // MainWindow receives this event and passes the text to
            // MessageDisplay.NavigateToString.
            Messenger.Default.Send(new MessageContentsUpdatedEvent(messageContents));
        }

        private void ClearDatabase()
        {
            // The count is set to zero here directly, because the count event is only sent by the
            // persister after it adds a message.
            m_MessageRepository.Clear();
            Results.Messages = new Message[0];
            MessagesInStore = 0;
        }

        private void OnMessagesInStoreUpdated(MessagesInStoreUpdatedEvent messagesInStoreUpdated)
        {
            // Sent by the persister after each stored message, from its worker thread.
            MessagesInStore = messagesInStoreUpdated.MessagesInStore;
        }

        private void About()
        {
            Messenger.Default.Send(new AboutDialogOpeningEvent());
        }

        #endregion
    }

    class Results : ObservableObject
    {
        private Message[] m_Messages;

        /// <summary>
        /// Starts with an empty array rather than null, so the Length check in SubmitQuery and any
        /// bindings see zero items.
        /// </summary>
        public Results()
        {
            Messages = new Message[0];
        }

        public Model.Message[] Messages
        {
            get
            {
                return m_Messages;
            }
            set
            {
                m_Messages = value;
                RaisePropertyChanged(nameof(Messages));
            }
        }
    }
}
