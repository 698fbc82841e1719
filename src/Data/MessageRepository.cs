/*
 * Stores captured messages in a LiteDB file named Lumberjack.db, resolved against the working
 * directory, in the "Messages" collection. Every collection access is made under m_Lock. QueryBy
 * turns the status flag and the ordinary field predicates into one LiteDB query. It sorts the hits
 * by timestamp and then filters them in memory by Request, Response and metadata. Clear drops the
 * collection and recreates it with a timestamp index.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Data
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;

    using LiteDB;

    using Zennotec.Projects.Lumberjack2.Client.Model;

    [Export(typeof(IMessageRepository))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class MessageRepository : IMessageRepository, IDisposable
    {
        private readonly LiteDatabase m_Database;

        private readonly object m_Lock = new object();

        /// <summary>
        /// Predicates on these keys stay out of the database query and are applied in memory to the
        /// text instead.
        /// </summary>
        private readonly HashSet<string> m_ExcludeFromIndex = new HashSet<string> { "Request", "Response" };

        public MessageRepository()
        {
            this.m_Database = new LiteDatabase("Lumberjack.db");
            // The collection is not kept; every method fetches it again by name.
            this.m_Database.GetCollection<Message>("Messages");
        }

        public void Add(Message message)
        {
            lock (this.m_Lock)
            {
                var messages = this.m_Database.GetCollection<Message>("Messages");
                messages.Insert(message);
            }
        }

        /// <summary>
        /// The status filter works like this: success only gives IsError == false, error only gives
        /// IsError == true, and both flags false also gives IsError == false, because includeError
        /// is the compared value.
        /// </summary>
        public Message[] QueryBy(IDictionary<string, string> predicates, bool includeSuccess, bool includeError, string metadataKey, string metadataValue)
        {
            BsonExpression query = null;
            if (!includeError || !includeSuccess)
            {
                query = Query.EQ("IsError", includeError);
            }

            if (predicates.Any())
            {
                foreach (var predicate in predicates.Where(p => !this.m_ExcludeFromIndex.Contains(p.Key)))
                {
                    // The predicate key is used directly as the document field name.
                    var current = Query.Contains(predicate.Key, predicate.Value);
                    if (query == null)
                    {
                        query = current;
                    }
                    else
                    {
                        // Each further predicate is ANDed in, so IsError plus two fields gives
                        // And(And(EQ, Contains), Contains).
                        query = Query.And(query, current);
                    }
                }
            }

            // No filter at all means a full scan of the _id index.
            if (query == null)
            {
                query = Query.GTE("_id", BsonValue.MinValue);
            }

            lock (this.m_Lock)
            {
                var messages = this.m_Database.GetCollection<Message>("Messages");
                // Sorting happens in memory after Find, and ToArray materializes the hits while
                // the lock is held.
                IEnumerable<Message> result = messages.Find(query).OrderBy(msg => msg.Timestamp).ToArray();

                // Add additional predicates that are not supported by the query. An empty part is
                // stored as null and matches no text.
                if (predicates.ContainsKey("Request"))
                {
                    // The match is a case-insensitive substring test. The filter value is looked
                    // up in the dictionary when the deferred Where runs at the final ToArray.
                    result = result.Where(m => m.Request?.IndexOf(predicates["Request"], StringComparison.OrdinalIgnoreCase) >= 0);
                }

                if (predicates.ContainsKey("Response"))
                {
                    result = result.Where(m => m.Response?.IndexOf(predicates["Response"], StringComparison.OrdinalIgnoreCase) >= 0);
                }

                if (!string.IsNullOrEmpty(metadataKey))
                {
                    // Applies only when a key is chosen. The value test uses ordinal,
                    // case-sensitive string.Contains, so an empty metadataValue matches every
                    // message that has the key.
                    result =
                        result.Where(
                            m =>
                                m.Metadata.ContainsKey(metadataKey) && m.Metadata[metadataKey].Contains(metadataValue));
                }

                // All deferred in-memory filters run here, still inside the lock.
                return result.ToArray();
            }
        }

        public int GetCount()
        {
            lock (this.m_Lock)
            {
                var messages = this.m_Database.GetCollection<Message>("Messages");
                return messages.Count();
            }
        }

        public string[] GetMetadataKeys()
        {
            lock (this.m_Lock)
            {
                var messages = this.m_Database.GetCollection<Message>("Messages");
                // Every document is loaded to collect the distinct keys, which are returned
                // sorted.
                return
                    messages.FindAll()
                        .SelectMany(m => m.Metadata)
                        .Select(m => m.Key)
                        .Distinct()
                        .OrderBy(m => m)
                        .ToArray();
            }
        }

        public string[] GetSources()
        {
            lock (this.m_Lock)
            {
                var messages = this.m_Database.GetCollection<Message>("Messages");
                return
                    messages.FindAll()
                        .Select(m => m.Source)
                        .Distinct()
                        .OrderBy(s => s)
                        .ToArray();
            }
        }

        public void Clear()
        {
            lock (this.m_Lock)
            {
                // Dropping the collection deletes its indexes too, so the non-unique Timestamp
                // index is recreated straight away.
                this.m_Database.DropCollection("Messages");

                var messages = this.m_Database.GetCollection<Message>("Messages");
                messages.EnsureIndex(m => m.Timestamp, false);
            }
        }

        public void Dispose()
        {
            // Disposing does not take m_Lock.
            this.m_Database.Dispose();
        }
    }
}
