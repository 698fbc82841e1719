/*
 * Accepts TCP connections on the client binding address and port from the shared globals. It reads
 * length-prefixed, protobuf-serialized Package objects from each connection and hands them to the
 * package persister while collecting is on. One background thread runs the accept loop, and each
 * accepted client is served on its own task. Packages are decoded even when collecting is off and
 * then dropped, so the stream framing stays aligned. Dispose cancels the accept loop and waits up
 * to ten seconds for it to stop.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Listener
{
    using System;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    using ProtoBuf;

    using Shared;
    using Shared.Contracts;

    [Export(typeof(IWcfEventListener))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class WcfEventListener : IWcfEventListener
    {
        private readonly Thread m_ListenerThread;
        private readonly CancellationTokenSource m_CancellationTokenSource;
        private readonly IPackagePersister m_PackagePersister;
        
        [ImportingConstructor]
        public WcfEventListener(IPackagePersister packagePersister)
        {
            m_PackagePersister = packagePersister;
            m_CancellationTokenSource = new CancellationTokenSource();
            m_ListenerThread = new Thread(this.Listen)
                               {
                                   IsBackground = true
                               };
            m_ListenerThread.Start(m_CancellationTokenSource.Token);
        }

        public void Dispose()
        {
            m_CancellationTokenSource.Cancel();
            m_CancellationTokenSource.Dispose();
            m_ListenerThread.Join(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Set from the main view model's collect toggle; the private getter means only this class
        /// reads it.
        /// </summary>
        public bool IsCollecting { private get; set; }

        private void Listen(object cancellation)
        {
            CancellationToken cancellationToken = (CancellationToken)cancellation;

            TcpListener tcpListener = new TcpListener(Globals.DefaultClientBindingAddress, Globals.DefaultClientPort);
            tcpListener.Start();

            while (!cancellationToken.IsCancellationRequested)
            {
                // Waiting on the accept with the token lets Dispose end the loop even when no
                // client is connecting; the cancellation exception is caught and the loop
                // condition then exits.
                Task<TcpClient> client = tcpListener.AcceptTcpClientAsync();

                try
                {
                    client.Wait(cancellationToken);
                    // Each client gets its own task, so the accept loop can take the next
                    // connection right away.
                    Task.Factory.StartNew(
                        () =>
                        {
                            HandleClient(client.Result);
                        });
                }
                catch (OperationCanceledException)
                {
                    // NOP
                }
            }

            tcpListener.Stop();
        }

        private void HandleClient(TcpClient client)
        {
            using (NetworkStream networkStream = client.GetStream())
            {
                // Reads a frame when bytes are waiting, stops when the socket is readable with
                // zero bytes available, and otherwise sleeps a second.
                while (client.Connected)
                {
                    if (networkStream.DataAvailable)
                    {
                        try
                        {
                            // A frame is a 4-byte length followed by that many payload bytes; the
                            // loop repeats because Read may return fewer bytes than requested.
                            byte[] lengthBuffer = new byte[4];
                            int lengthRead = 0;
                            while (lengthRead < lengthBuffer.Length)
                            {
                                int read = networkStream.Read(lengthBuffer, lengthRead, lengthBuffer.Length - lengthRead);
                                if (read == 0)
                                {
                                    throw new EndOfStreamException();
                                }
                                lengthRead += read;
                            }
                            // BitConverter uses machine byte order, so on a little-endian host the
                            // bytes 0A 00 00 00 give a payload length of 10.
                            int length = BitConverter.ToInt32(lengthBuffer, 0);
                            if (length < 0)
                            {
                                throw new InvalidDataException("Invalid package length.");
                            }

                            // The payload is copied in chunks of at most 8192 bytes, never asking
                            // for more than remains. A length of 20000 is read as 8192, 8192 and
                            // 3616, or in more calls if Read returns less. A zero length skips the
                            // loop.
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                byte[] buffer = new byte[8192];
                                int remaining = length;
                                while (remaining > 0)
                                {
                                    int read = networkStream.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                                    if (read == 0)
                                    {
                                        break;
                                    }
                                    memoryStream.Write(buffer, 0, read);
                                    remaining -= read;
                                }

                                // Rewinds so the protobuf deserializer reads from the start of the
                                // copied payload.
                                memoryStream.Seek(0, SeekOrigin.Begin);
                                Package package = Serializer.Deserialize<Package>(memoryStream);
                                
                                if (IsCollecting)
                                {
                                    m_PackagePersister.Persist(package);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // The framing can no longer be trusted, so the connection is dropped.
                            break;
                        }
                    }
                    else if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
                    {
                        // Readable with nothing to read: the sender closed its side.
                        break;
                    }
                    else
                    {
                        // With no data waiting and the peer still open, the loop checks again
                        // after a second, so a frame can wait up to that long before being read.
                        Thread.Sleep(1000);
                    }
                }
            }
        }
    }
}
