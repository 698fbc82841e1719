/*
 * Queues incoming packages and processes them on one background thread. Each package becomes a
 * Message, is analyzed and stored in the repository. A MessagesInStoreUpdatedEvent carrying the
 * new store count, the message's metadata keys and its source is then sent through the default
 * messenger. Persist only enqueues, so callers on listener threads never wait on analysis or
 * storage. Shared creation gives one persister per container.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Zennotec.Projects.Lumberjack2.Client.Analysis;
using Zennotec.Projects.Lumberjack2.Client.Data;
using Zennotec.Projects.Lumberjack2.Client.Model;
using Zennotec.Projects.Lumberjack2.Shared.Contracts;

namespace Zennotec.Projects.Lumberjack2.Client.Listener
{
    using System;
    using System.ComponentModel.Composition;
    using System.Linq;

    [Export(typeof(IPackagePersister))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class PackagePersister : IPackagePersister, IDisposable
    {
        private readonly IMessageRepository m_MessageRepository;
        private readonly IMessageAnalyzer m_MessageAnalyzer;
        /// <summary>
        /// A concurrent queue lets client tasks enqueue while the worker dequeues, without explicit
        /// locks.
        /// </summary>
        private readonly ConcurrentQueue<Package> m_Queue;
        private readonly Thread m_WorkerThread;
        private readonly CancellationTokenSource m_CancellationTokenSource;

        [ImportingConstructor]
        public PackagePersister(IMessageRepository messageRepository, IMessageAnalyzer messageAnalyzer)
        {
            m_MessageRepository = messageRepository;
            m_MessageAnalyzer = messageAnalyzer;
            m_Queue = new ConcurrentQueue<Package>();
            m_CancellationTokenSource = new CancellationTokenSource();
            
            // As a background thread it does not keep the process alive if Dispose is never
            // called.
            m_WorkerThread = new Thread(HandleQueue)
            {
                IsBackground = true,
            };
            m_WorkerThread.Start(m_CancellationTokenSource.Token);
        }
        public void Dispose()
        {
            // Cancelling first wakes the worker from its one-second wait; Join then waits for the
            // worker loop to end.
            m_CancellationTokenSource.Cancel();
            m_CancellationTokenSource.Dispose();
            m_WorkerThread.Join();
        }

        public void Persist(Package package)
        {
            m_Queue.Enqueue(package);
        }

        private void HandleQueue(object cancellation)
        {
            CancellationToken cancellationToken = (CancellationToken)cancellation;

            // Packages are handled one at a time in arrival order; when the queue is empty the
            // thread waits up to one second before polling again.
            while (!m_CancellationTokenSource.IsCancellationRequested)
            {
                if (m_Queue.TryDequeue(out Package package))
                {
                    Message message = new Message(package);

                    m_MessageAnalyzer.Analyze(message);
                    m_MessageRepository.Add(message);

                    int messagesInStore = m_MessageRepository.GetCount();
                    Messenger.Default.Send(
                        new MessagesInStoreUpdatedEvent(messagesInStore, message.Metadata.Keys.ToArray(), message.Source));
                }
                else
                {
                    // Cancellation during the wait throws OperationCanceledException, which is
                    // swallowed so the loop condition can end the thread.
                    try
                    {
                        Task.Delay(1000).Wait(cancellationToken);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
    }
}
