/*
 * Immutable notice of a store change that carries the count, the known metadata keys and one
 * source. SearchCriteria merges the keys and the source into its choice lists.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Model
{
    internal class MessagesInStoreUpdatedEvent
    {
        public MessagesInStoreUpdatedEvent(int messagesInStore, string[] metadataKeys, string source)
        {
            this.MessagesInStore = messagesInStore;
            this.MetadataKeys = metadataKeys;
            this.Source = source;
        }

        public int MessagesInStore
        {
            get;
        }

        public string[] MetadataKeys
        {
            get;
        }

        public string Source
        {
            get;
        }
    }
}
