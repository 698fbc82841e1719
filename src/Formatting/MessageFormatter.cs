/*
 * Renders one message as HTML through a Handlebars template stored as an embedded resource and
 * compiled once in the constructor. Format asks the analyzer for a transient analysis of the
 * message. It splits the metadata into HTTP request, HTTP response and other groups, then passes
 * these with the two formatted bodies and the analyzed message to the template. A null message
 * gets the static no-message page instead.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Formatting
{
    using System;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using HandlebarsDotNet;

    using Zennotec.Projects.Lumberjack2.Client.Analysis;
    using Zennotec.Projects.Lumberjack2.Client.Model;

    using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

    [Export(typeof(IMessageFormatter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class MessageFormatter : IMessageFormatter
    {
        private readonly IMessageAnalyzer m_MessageAnalyzer;

        private readonly Func<object, string> m_Template;

        [ImportingConstructor]
        public MessageFormatter(IMessageAnalyzer messageAnalyzer)
        {
            this.m_MessageAnalyzer = messageAnalyzer;
            // If the resource is missing, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            this.m_Template = Handlebars.Compile(this.GetResource("MessageTemplate.html"));
        }

        public string Format(Message message)
        {
            // No message.
            if (message == null)
            {
                // This page is read from the resource again on every call; it is not cached.
                return this.GetResource("NoMessageTemplate.html");
            }

            var analyzed = this.m_MessageAnalyzer.AnalyzeTransient(message);

            var requestMetadata =
                analyzed.Metadata
                    .Where(d => d.Key.StartsWith(MetadataKeys.HttpRequestPrefix))
                    .ToDictionary(d => d.Key, d => d.Value);
            var responseMetadata =
                analyzed.Metadata
                    .Where(d => d.Key.StartsWith(MetadataKeys.HttpResponsePrefix))
                    .ToDictionary(d => d.Key, d => d.Value);
            var otherMetadata =
                analyzed.Metadata
                    .Where(d => this.IsOtherMetadata(d.Key))
                    .ToDictionary(d => d.Key, d => d.Value);

            // The indexer throws KeyNotFoundException unless AnalyzeTransient has set both
            // formatted keys.
            var formattedRequest = analyzed.Metadata[MetadataKeys.FormattedRequest];
            var formattedResponse = analyzed.Metadata[MetadataKeys.FormattedResponse];

            return this.m_Template(new
            {
                RequestMetadata = requestMetadata,
                ResponseMetadata = responseMetadata,
                OtherMetadata = otherMetadata,
                FormattedRequest = formattedRequest,
                FormattedResponse = formattedResponse,
                Message = analyzed
            });
        }

        private string GetResource(string resourceName)
        {
            // The resource name is scoped by this type's namespace, so it resolves to
            // "{namespace}.MessageTemplate.html".
            using (var reader = new StreamReader(this.GetType().Assembly.GetManifestResourceStream(this.GetType(), resourceName)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Leaves out the header-prefixed keys and the two formatted bodies, which the template
        /// shows in their own sections.
        /// </summary>
        private bool IsOtherMetadata(string key)
        {
            return key != MetadataKeys.FormattedRequest &&
                   key != MetadataKeys.FormattedResponse &&
                   !key.StartsWith(MetadataKeys.HttpRequestPrefix) &&
                   !key.StartsWith(MetadataKeys.HttpResponsePrefix);
        }
    }
}
