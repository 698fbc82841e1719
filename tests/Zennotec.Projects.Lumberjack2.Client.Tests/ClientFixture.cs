namespace Zennotec.Projects.Lumberjack2.Client.Tests
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;

    using GalaSoft.MvvmLight.Messaging;

    using ProtoBuf;

    using Xunit;

    using Zennotec.Projects.Lumberjack2.Client.Analysis;
    using Zennotec.Projects.Lumberjack2.Client.Data;
    using Zennotec.Projects.Lumberjack2.Client.Infrastructure;
    using Zennotec.Projects.Lumberjack2.Client.Listener;
    using Zennotec.Projects.Lumberjack2.Client.Model;
    using Zennotec.Projects.Lumberjack2.Shared;
    using Zennotec.Projects.Lumberjack2.Shared.Contracts;

    /// <summary>
    /// The listener holds the port and LiteDB holds Lumberjack.db for the whole process, so one
    /// factory, built as App builds it, serves every test; one shared connection stands for the hook.
    /// </summary>
    public sealed class ClientFixture : IDisposable
    {
        private readonly TcpClient m_Hook;

        public ClientFixture()
        {
            // This assembly exports ExtensionAnalyzer: dropped into Extensions, it is an extension.
            Directory.CreateDirectory("Extensions");
            File.Copy(typeof(ClientFixture).Assembly.Location, Path.Combine("Extensions", "TestExtension.dll"), true);

            Factory = new ObjectFactory();
            Listener = Factory.GetInstance<IWcfEventListener>();
            Repository = Factory.GetInstance<IMessageRepository>();
            Repository.Clear();

            // The listener opens its port on its own thread.
            for (int attempt = 0; m_Hook == null; attempt++)
            {
                try
                {
                    m_Hook = new TcpClient(Globals.DefaultClientHost, Globals.DefaultClientPort);
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        internal IObjectFactory Factory { get; }

        internal IWcfEventListener Listener { get; }

        internal IMessageRepository Repository { get; }

        /// <summary>
        /// Writes one frame as the hook does: a 4-byte little-endian length, then the package.
        /// </summary>
        internal void Send(Package package)
        {
            byte[] frame = Frame(package);
            m_Hook.GetStream().Write(frame, 0, frame.Length);
        }

        internal static byte[] Frame(Package package)
        {
            var body = new MemoryStream();
            Serializer.Serialize(body, package);
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, (int)body.Length);
            body.ToArray().CopyTo(frame, 4);
            return frame;
        }

        internal static Package Package(string source, string url, string request, string response, Dictionary<string, string> metadata = null)
        {
            return new Package { Source = source, Url = url, Request = request, Response = response, TimeStamp = DateTime.UtcNow, Duration = 1234, Metadata = metadata };
        }

        /// <summary>
        /// Sends the frames with the listener collecting and waits until they are stored.
        /// </summary>
        internal Message[] Capture(string source, params Package[] packages)
        {
            Listener.IsCollecting = true;
            try
            {
                Array.ForEach(packages, Send);
                return WaitForStored(source, packages.Length);
            }
            finally
            {
                Listener.IsCollecting = false;
            }
        }

        /// <summary>
        /// Waits until the store holds this many messages of the source.
        /// </summary>
        internal Message[] WaitForStored(string source, int count)
        {
            Message[] stored = null;
            Wait(() => (stored = Repository.QueryBy(new Dictionary<string, string> { ["Source"] = source }, true, true, null, null)).Length >= count);
            return stored;
        }

        internal static void Wait(Func<bool> condition)
        {
            for (int attempt = 0; !condition() && attempt < 100; attempt++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Collects what the messenger sends of one kind of event.
        /// </summary>
        internal static List<TEvent> Listen<TEvent>()
        {
            var seen = new List<TEvent>();
            Messenger.Default.Register<TEvent>(seen, seen.Add, true);
            return seen;
        }

        public void Dispose()
        {
            m_Hook.Dispose();
            Factory.Dispose();
        }
    }

    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }

    /// <summary>
    /// An extension analyzer: marks what it saw so a test can tell it took part.
    /// </summary>
    [Export(typeof(IMessageAspectAnalyzer))]
    public class ExtensionAnalyzer : IMessageAspectAnalyzer
    {
        public bool IsTransient => false;

        public IDictionary<string, string> Analyze(Message message)
        {
            return new Dictionary<string, string> { ["Extension.Seen"] = message.Source };
        }
    }
}
