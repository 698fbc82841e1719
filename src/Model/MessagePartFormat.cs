/*
 * Unknown is listed first, so it is the enum's default zero value.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Model
{
    public enum MessagePartFormat
    {
        Unknown,
        Empty,
        Xml,
        Json
    }
}
