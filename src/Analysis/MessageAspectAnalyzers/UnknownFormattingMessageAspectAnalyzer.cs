/*
 * Renders bodies that MessageAnalyzer could not classify as XML, JSON or empty as HTML-encoded
 * preformatted text for the transient pass.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net;
using Zennotec.Projects.Lumberjack2.Client.Model;
using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis.MessageAspectAnalyzers
{
    [Export(typeof(IMessageAspectAnalyzer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class UnknownFormattingMessageAspectAnalyzer : IMessageAspectAnalyzer
    {
        public bool IsTransient
        {
            get { return true; }
        }

        public IDictionary<string, string> Analyze(Model.Message message)
        {
            var analysis = new Dictionary<string, string>();
            // Request and response are handled separately, so a JSON request with a plain-text
            // response only gets FormattedResponse from here.
            if (message.RequestFormat == MessagePartFormat.Unknown)
            {
                analysis.Add(MetadataKeys.FormattedRequest, Format(message.Request));
            }
            if (message.ResponseFormat == MessagePartFormat.Unknown)
            {
                analysis.Add(MetadataKeys.FormattedResponse, Format(message.Response));
            }
            return analysis;
        }

        private string Format(string raw)
        {
            // HtmlEncode escapes markup characters, so a<b becomes a&lt;b and raw bodies display
            // as text.
            return "<pre>" + WebUtility.HtmlEncode(raw) + "</pre>";
        }
    }
}
