/*
 * Pretty-prints and syntax-colors JSON request and response bodies as HTML for the transient pass.
 * Format parses the JSON and re-serializes it with indentation, then hands it to ColorCode using
 * its JavaScript grammar.
 */
using ColorCode;
using Newtonsoft.Json;
using Zennotec.Projects.Lumberjack2.Client.Model;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net;
using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis.MessageAspectAnalyzers
{
    [Export(typeof(IMessageAspectAnalyzer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class JsonFormattingMessageAspectAnalyzer : IMessageAspectAnalyzer
    {
        public bool IsTransient
        {
            get { return true; }
        }

        public IDictionary<string, string> Analyze(Model.Message message)
        {
            var analysis = new Dictionary<string, string>();
            if (message.RequestFormat == Model.MessagePartFormat.Json)
            {
                analysis.Add(MetadataKeys.FormattedRequest, Format(message.Request));
            }
            if (message.ResponseFormat == Model.MessagePartFormat.Json)
            {
                analysis.Add(MetadataKeys.FormattedResponse, Format(message.Response));
            }
            return analysis;
        }

        /// <summary>
        /// One formatter instance is reused for every call on this shared part.
        /// </summary>
        private readonly HtmlFormatter m_Colorizer = new HtmlFormatter();

        private string Format(string raw)
        {
            try
            {
                // Round-tripping normalizes layout: {"a":1} becomes an indented block with "a": 1
                // on its own line.
                string formatted = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(raw), Newtonsoft.Json.Formatting.Indented);
                // The white background style that ColorCode writes is stripped from the generated
                // HTML.
                return m_Colorizer
                    .GetHtmlString(formatted, Languages.JavaScript)
                    .Replace("background-color:#FFFFFF;", string.Empty);
            }
            catch
            {
                // On any failure the raw text is HTML-encoded inside pre, which matches the
                // Unknown formatter's output.
                return "<pre>" + WebUtility.HtmlEncode(raw) + "</pre>";
            }
        }
    }
}
