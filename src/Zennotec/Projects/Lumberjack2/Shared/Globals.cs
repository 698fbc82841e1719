/*
 * Default host name, port 8082 and loopback binding address for the client.
 */
using System.Net;

namespace Zennotec.Projects.Lumberjack2.Shared
{
    internal static class Globals
    {
        public const string DefaultClientHost = "localhost";
        public const int DefaultClientPort = 8082;
        public static readonly IPAddress DefaultClientBindingAddress = IPAddress.Loopback;
    }
}
