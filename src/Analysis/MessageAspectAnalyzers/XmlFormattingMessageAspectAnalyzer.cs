/*
 * Reformats XML request and response bodies into indented, syntax-colored HTML for the transient
 * pass. It mirrors the JSON formatter but uses XDocument and ColorCode's XML grammar.
 */
using ColorCode;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net;
using System.Xml.Linq;
using Zennotec.Projects.Lumberjack2.Client.Model;
using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis.MessageAspectAnalyzers
{
    [Export(typeof(IMessageAspectAnalyzer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class XmlFormattingMessageAspectAnalyzer : IMessageAspectAnalyzer
    {
        public bool IsTransient
        {
            get { return true; }
        }

        public IDictionary<string, string> Analyze(Model.Message message)
        {
            var analysis = new Dictionary<string, string>();
            if (message.RequestFormat == MessagePartFormat.Xml)
            {
                analysis.Add(MetadataKeys.FormattedRequest, Format(message.Request));
            }
            if (message.ResponseFormat == MessagePartFormat.Xml)
            {
                analysis.Add(MetadataKeys.FormattedResponse, Format(message.Response));
            }
            return analysis;
        }

        /// <summary>
        /// Shared across calls, since the part itself is created once under CreationPolicy.Shared.
        /// </summary>
        private readonly HtmlFormatter m_Colorizer = new HtmlFormatter();

        private string Format(string raw)
        {
            try
            {
                // XDocument.ToString re-indents the document and leaves out the XML declaration if
                // one is present.
                XDocument doc = XDocument.Parse(raw);
                return m_Colorizer
                    .GetHtmlString(doc.ToString(), Languages.Xml)
                    .Replace("background-color:#FFFFFF;", string.Empty);
            }
            catch
            {
                // Reached if parsing or coloring throws; the body then shows as encoded plain
                // text.
                return "<pre>" + WebUtility.HtmlEncode(raw) + "</pre>";
            }
        }
    }
}
