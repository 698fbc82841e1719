/*
 * Contract that turns a single message into its string representation.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Formatting
{
    interface IMessageFormatter
    {
        string Format(Model.Message message);
    }
}
