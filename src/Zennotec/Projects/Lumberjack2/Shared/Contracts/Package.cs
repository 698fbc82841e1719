/*
 * Protobuf-net wire contract that carries one exchange: bodies, timestamp, duration, source, URL
 * and metadata.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Zennotec.Projects.Lumberjack2.Shared.Contracts
{
    [ProtoContract]
    public class Package
    {
        /// <summary>
        /// Tag numbers, not property names, identify fields in serialized data, so changing a
        /// number breaks reading of payloads written with the old one.
        /// </summary>
        [ProtoMember(1)]
        public string Request { get; set; }
        [ProtoMember(2)]
        public string Response { get; set; }
        [ProtoMember(3)]
        public DateTime TimeStamp { get; set; }
        [ProtoMember(4)]
        public long Duration { get; set; }
        [ProtoMember(5)]
        public string Source { get; set; }
        [ProtoMember(7)]
        public string Url { get; set; }
        [ProtoMember(8)]
        public Dictionary<string, string> Metadata { get; set; }
    }
}
