/*
 * Holds the search filter fields and the choice lists for metadata keys, sources and status. The
 * constructor reads keys and sources from the repository, puts a placeholder first ("N/A" or
 * "All"), and registers with the default Messenger. Later MessagesInStoreUpdatedEvent notices then
 * grow those lists. Every setter goes through ObservableObject.Set, which raises PropertyChanged
 * only when the value differs. Dispose unregisters from the messenger.
 */
namespace Zennotec.Projects.Lumberjack2.Client.ViewModel
{
    using System;
    using System.Linq;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Messaging;

    using Zennotec.Projects.Lumberjack2.Client.Data;
    using Zennotec.Projects.Lumberjack2.Client.Model;

    internal class SearchCriteria : ObservableObject, IDisposable
    {
        private readonly IMessageRepository m_MessageRepository;

        private string m_Action = string.Empty;

        /// <summary>
        /// "N/A" is the placeholder entry of MetadataKeys, and the re-sort in
        /// OnMessagesInStoreUpdated keeps it first.
        /// </summary>
        private string m_MetadataKey = "N/A";

        private string[] m_MetadataKeys;

        private string m_MetadataValue = string.Empty;

        private string m_Request = string.Empty;

        private string m_Response = string.Empty;

        private string[] m_SourceItems;

        /// <summary>
        /// The starting value matches the first entry of StatusItems.
        /// </summary>
        private string m_Status = "All";

        private string m_Source = "All";

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchCriteria"/> class.
        /// </summary>
        /// <param name="messageRepository">The message repository.</param>
        public SearchCriteria(IMessageRepository messageRepository)
        {
            this.m_MessageRepository = messageRepository;

            // The repository is queried synchronously during construction; its sorted entries
            // follow the placeholder.
            this.m_MetadataKeys = new[] { "N/A" }.Concat(this.m_MessageRepository.GetMetadataKeys()).ToArray();
            this.m_SourceItems = new[] { "All" }.Concat(this.m_MessageRepository.GetSources()).ToArray();

            /*
             * Notes when the messages in store are updated.
             */
            Messenger.Default.Register<MessagesInStoreUpdatedEvent>(this, this.OnMessagesInStoreUpdated);
        }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        public string Action
        {
            get
            {
                return this.m_Action;
            }

            set
            {
                // Set compares old and new values and, only on a change, raises PropertyChanged
                // with the name taken from the expression.
                this.Set(() => this.Action, ref this.m_Action, value);
            }
        }

        public string Request
        {
            get
            {
                return this.m_Request;
            }

            set
            {
                this.Set(() => this.Request, ref this.m_Request, value);
            }
        }

        public string Response
        {
            get
            {
                return this.m_Response;
            }

            set
            {
                this.Set(() => this.Response, ref this.m_Response, value);
            }
        }

        public string Status
        {
            get
            {
                return this.m_Status;
            }

            set
            {
                this.Set(() => this.Status, ref this.m_Status, value);
            }
        }

        public string[] StatusItems
        {
            get
            {
                // A new array is returned on every read; its contents never change.
                return new[] { "All", "Success", "Error" };
            }
        }

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        public string Source
        {
            get
            {
                return this.m_Source;
            }
            set
            {
                this.Set(() => this.Source, ref this.m_Source, value);
            }
        }

        /// <summary>
        /// Gets or sets the source items.
        /// </summary>
        /// <value>The source items.</value>
        public string[] SourceItems
        {
            get
            {
                return this.m_SourceItems;
            }
            set
            {
                // Set compares arrays by reference, so a list must be replaced rather than changed
                // in place for bindings to see it.
                this.Set(() => this.SourceItems, ref this.m_SourceItems, value);
            }
        }

        /// <summary>
        /// Gets or sets the metadata keys.
        /// </summary>
        /// <value>The metadata keys.</value>
        public string[] MetadataKeys
        {
            get
            {
                return this.m_MetadataKeys;
            }

            set
            {
                this.Set(() => this.MetadataKeys, ref this.m_MetadataKeys, value);
            }
        }

        /// <summary>
        /// Gets or sets the name of the selected metadata key.
        /// </summary>
        public string MetadataKey
        {
            get
            {
                return this.m_MetadataKey;
            }

            set
            {
                this.Set(() => this.MetadataKey, ref this.m_MetadataKey, value);
            }
        }

        /// <summary>
        /// Gets or sets the metadata value to filter for (the metadata value must contain this search value).
        /// </summary>
        public string MetadataValue
        {
            get
            {
                return this.m_MetadataValue;
            }

            set
            {
                this.Set(() => this.MetadataValue, ref this.m_MetadataValue, value);
            }
        }

        public void Dispose()
        {
            // Removes every messenger registration made for this instance.
            Messenger.Default.Unregister(this);
        }

        private void OnMessagesInStoreUpdated(MessagesInStoreUpdatedEvent messagesInStoreUpdated)
        {
            // Except also drops duplicates. For example, current ["N/A","a","c"] and event
            // ["b","c"] give missing ["b"], and the list becomes ["N/A","a","b","c"].
            var missingMetadataKeys = messagesInStoreUpdated.MetadataKeys.Except(this.m_MetadataKeys).ToArray();
            if (missingMetadataKeys.Any())
            {
                // Sorting descending on the boolean puts the placeholder, matched
                // case-insensitively, before the keys, which follow in default string order.
                this.MetadataKeys =
                    this.m_MetadataKeys
                        .Concat(missingMetadataKeys)
                        .OrderByDescending(m => m.Equals("N/A", StringComparison.OrdinalIgnoreCase))
                        .ThenBy(m => m)
                        .ToArray();
            }

            // A new source such as "svc" is added, and the list is re-sorted with "All" kept
            // first.
            if (!this.m_SourceItems.Contains(messagesInStoreUpdated.Source))
            {
                this.SourceItems =
                    this.m_SourceItems
                        .Concat(new[] { messagesInStoreUpdated.Source })
                        .OrderByDescending(s => s.Equals("All", StringComparison.OrdinalIgnoreCase))
                        .ThenBy(s => s)
                        .ToArray();
            }
        }
    }
}
