/*
 * Supplies the display text for request or response bodies that MessageAnalyzer classified as
 * Empty, using a fixed italic HTML placeholder. It is transient, so the result lands only on the
 * copy made by AnalyzeTransient.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Zennotec.Projects.Lumberjack2.Client.Model;
using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis.MessageAspectAnalyzers
{
    [Export(typeof(IMessageAspectAnalyzer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class EmptyFormattingMessageAspectAnalyzer : IMessageAspectAnalyzer
    {
        public bool IsTransient
        {
            get { return true; }
        }

        public IDictionary<string, string> Analyze(Model.Message message)
        {
            var analysis = new Dictionary<string, string>();
            // Each part is checked independently, so the dictionary may hold zero, one or both
            // keys.
            if (message.RequestFormat == Model.MessagePartFormat.Empty)
            {
                analysis.Add(MetadataKeys.FormattedRequest, "<i>Empty</i>");
            }
            if (message.ResponseFormat == Model.MessagePartFormat.Empty)
            {
                analysis.Add(MetadataKeys.FormattedResponse, "<i>Empty</i>");
            }
            return analysis;
        }
    }
}
