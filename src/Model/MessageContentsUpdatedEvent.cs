/*
 * Immutable notice carrying one contents string, which is set once in the constructor.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Model
{
    internal class MessageContentsUpdatedEvent
    {
        public MessageContentsUpdatedEvent(string messageContents)
        {
            this.MessageContents = messageContents;
        }

        public string MessageContents
        {
            get;
        }
    }
}
