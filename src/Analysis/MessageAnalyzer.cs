/*
 * Runs every imported aspect analyzer over a message, split into two passes by IsTransient.
 * Analyze first sets the request and response formats. It then merges each persistent analyzer's
 * metadata into the message and turns the SOAP action and error keys into real properties.
 * AnalyzeTransient clones the message and adds the transient analyzers' output to the clone only.
 * The transient formatters read the formats that Analyze sets, so Analyze has to run on a message
 * before AnalyzeTransient gives useful output.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;
using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis
{
    [Export(typeof(IMessageAnalyzer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class MessageAnalyzer : IMessageAnalyzer
    {
        private readonly IMessageAspectAnalyzer[] m_PersistentMessageAspectAnalyzers;
        private readonly IMessageAspectAnalyzer[] m_TransientMessageAspectAnalyzers;

        [ImportingConstructor]
        public MessageAnalyzer([ImportMany]IMessageAspectAnalyzer[] messageAspectAnalyzers)
        {
            // IsTransient is read once here, so each analyzer lands in exactly one of the two
            // arrays.
            m_PersistentMessageAspectAnalyzers =
                messageAspectAnalyzers.Where(a => !a.IsTransient).ToArray();
            m_TransientMessageAspectAnalyzers =
                messageAspectAnalyzers.Where(a => a.IsTransient).ToArray();
        }

        public void Analyze(Model.Message message)
        {
            // Formats must be set before the loop because SoapMessageAspectAnalyzer only looks at
            // requests whose format is Xml.
            message.RequestFormat = GetFormat(message.Request);
            message.ResponseFormat = GetFormat(message.Response);
            foreach (IMessageAspectAnalyzer analyzer in m_PersistentMessageAspectAnalyzers)
            {
                // A throwing analyzer is skipped, and metadata from the other analyzers is still
                // merged.
                try
                {
                    message.AddMetadata(analyzer.Analyze(message));
                }
                catch
                {
                    // sometimes analyzers fail
                }
            }
            // if we got a soap action, move it into the message
            if (message.Metadata.ContainsKey(MetadataKeys.SoapAction) &&
                string.IsNullOrEmpty(message.UrlOrAction))
            {
                // This happens only when no URL or action is set; otherwise the SOAP action key
                // stays in Metadata.
                message.UrlOrAction = message.Metadata[MetadataKeys.SoapAction];
                message.Metadata.Remove(MetadataKeys.SoapAction);
            }
            // if any part of the message analysis indicates an error
            // then take that across to the message
            if (message.Metadata.ContainsKey(MetadataKeys.IsError))
            {
                message.IsError = true;
                // The key is removed once it has been turned into IsError, so the marker does not
                // remain in Metadata.
                message.Metadata.Remove(MetadataKeys.IsError);
            }
        }

        public Model.Message AnalyzeTransient(Model.Message message)
        {
            // Transient results go onto this clone and not onto the message passed in.
            Model.Message analyzed = (Model.Message)message.Clone();
            foreach (IMessageAspectAnalyzer analyzer in m_TransientMessageAspectAnalyzers)
            {
                try
                {
                    // Each analyzer reads the original message, so one transient analyzer's output
                    // is not visible to the next.
                    analyzed.AddMetadata(analyzer.Analyze(message));
                }
                catch
                {
                    // sometimes analyzers fail
                }
            }
            return analyzed;
        }

        private Model.MessagePartFormat GetFormat(string contents)
        {
            // Null or whitespace-only contents count as Empty before any parsing is tried.
            if (string.IsNullOrWhiteSpace(contents))
            {
                return Model.MessagePartFormat.Empty;
            }
            // XML is tested before JSON. For example, "42" fails XDocument.Parse, then parses as
            // JSON and yields Json, while "hello" fails both and yields Unknown.
            if (IsXml(contents))
            {
                return Model.MessagePartFormat.Xml;
            }
            if (IsJson(contents))
            {
                return Model.MessagePartFormat.Json;
            }
            return Model.MessagePartFormat.Unknown;
        }

        /// <summary>
        /// Any parse exception means the contents are not XML.
        /// </summary>
        private bool IsXml(string contents)
        {
            try
            {
                XDocument.Parse(contents);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool IsJson(string contents)
        {
            try
            {
                JsonConvert.DeserializeObject(contents);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
