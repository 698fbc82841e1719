/*
 * Carries no data; when it is sent, only its type tells receivers anything.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Model
{
    internal class AboutDialogOpeningEvent
    {
    }
}
