/*
 * Holds one captured request/response exchange, which the repository stores. It is built from a
 * Package contract or set property by property. Clone copies every stored property into a new
 * instance with its own metadata dictionary. DisplayTimestamp and DisplayDuration derive text from
 * Timestamp and Duration.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Zennotec.Projects.Lumberjack2.Shared.Contracts;

    public class Message : ICloneable
    {
        /// <summary>
        /// RequestFormat, ResponseFormat, HttpVerb and IsError keep their defaults here. The
        /// metadata is copied, so later changes do not reach the package.
        /// </summary>
        public Message(Package package)
        {
            this.Request = package.Request;
            this.Response = package.Response;
            this.Timestamp = package.TimeStamp;
            this.Duration = package.Duration;
            this.UrlOrAction = package.Url;
            this.Source = package.Source;
            this.Metadata = this.GetMetadata(package.Metadata);
        }

        /// <summary>
        /// This leaves Metadata null, so AddMetadata throws until Metadata is set.
        /// </summary>
        public Message()
        {
        }

        /// <summary>
        /// By LiteDB convention a property named Id becomes the document's _id, which QueryBy scans
        /// when no filter is given.
        /// </summary>
        public int Id
        {
            get;
            set;
        }

        public string Request
        {
            get;
            set;
        }

        public MessagePartFormat RequestFormat
        {
            get;
            set;
        }

        public string Response
        {
            get;
            set;
        }

        public MessagePartFormat ResponseFormat
        {
            get;
            set;
        }

        public DateTime Timestamp
        {
            get;
            set;
        }

        public string DisplayTimestamp
        {
            get
            {
                // Uses the 24-hour clock with four fraction digits, cut rather than rounded; for
                // example, 14:05:09.123456 becomes "14:05:09.1234".
                return this.Timestamp.ToString("HH:mm:ss.ffff");
            }
        }

        public long Duration
        {
            get;
            set;
        }

        public string DisplayDuration
        {
            get
            {
                // Uses invariant grouping, so 1234567 gives "1,234,567" and 0 gives "0".
                return this.Duration.ToString("#,##0", CultureInfo.InvariantCulture);
            }
        }

        public string HttpVerb
        {
            get;
            set;
        }

        public string UrlOrAction
        {
            get;
            set;
        }

        public string Source
        {
            get;
            set;
        }

        public bool IsError
        {
            get;
            set;
        }

        public Dictionary<string, string> Metadata
        {
            get;
            set;
        }

        /// <summary>
        /// Later values overwrite existing keys, and a null argument is ignored.
        /// </summary>
        public void AddMetadata(IDictionary<string, string> metadata)
        {
            if (metadata != null)
            {
                foreach (var data in metadata)
                {
                    this.Metadata[data.Key] = data.Value;
                }
            }
        }

        public object Clone()
        {
            // Only the dictionary is new; the strings are shared, and Id is copied unchanged.
            return new Message
            {
                Duration = this.Duration,
                HttpVerb = this.HttpVerb,
                Id = this.Id,
                Metadata = new Dictionary<string, string>(this.Metadata),
                Request = this.Request,
                RequestFormat = this.RequestFormat,
                Response = this.Response,
                ResponseFormat = this.ResponseFormat,
                Source = this.Source,
                Timestamp = this.Timestamp,
                UrlOrAction = this.UrlOrAction,
                IsError = this.IsError
            };
        }

        /// <summary>
        /// Returns an empty dictionary for null, so Metadata is never null after the Package
        /// constructor.
        /// </summary>
        private Dictionary<string, string> GetMetadata(Dictionary<string, string> packageMetadata)
        {
            if (packageMetadata == null)
            {
                return new Dictionary<string, string>();
            }

            return packageMetadata.ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }
}
