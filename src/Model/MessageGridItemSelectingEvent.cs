namespace Zennotec.Projects.Lumberjack2.Client.Model
{
    /// <summary>
    /// Sent before a grid row becomes selected. Index is a row position, not a message Id.
    /// </summary>
    internal class MessageGridItemSelectingEvent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageGridItemSelectingEvent"/> class.
        /// </summary>
        /// <param name="index">The index of the row that is about to be selected.</param>
        public MessageGridItemSelectingEvent(int index)
        {
            this.Index = index;
        }

        /// <summary>
        /// Gets the index of the row that is about to be selected.
        /// </summary>
        public int Index
        {
            get;
        }
    }
}
