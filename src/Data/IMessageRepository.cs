/*
 * Contract for storing messages and querying them by predicates, by success or error inclusion and
 * by a metadata key and value. It also provides counts, metadata keys, sources and clearing.
 */
using System;
using System.Collections.Generic;

namespace Zennotec.Projects.Lumberjack2.Client.Data
{
    interface IMessageRepository : IDisposable
    {
        void Add(Model.Message message);

        Model.Message[] QueryBy(IDictionary<string, string> predicates,
            bool includeSuccess, bool includeError, string metadataKey, string metadataValue);

        int GetCount();

        string[] GetMetadataKeys();

        string[] GetSources();

        void Clear();
    }
}
