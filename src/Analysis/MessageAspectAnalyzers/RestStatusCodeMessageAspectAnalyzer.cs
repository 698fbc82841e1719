/*
 * Persistently flags a message as an error when its HTTP response code metadata starts with a
 * digit above 3, which leads MessageAnalyzer to set IsError.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using MetadataKeys = Zennotec.Projects.Lumberjack2.Shared.MetadataKeys;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis.MessageAspectAnalyzers
{
    [Export(typeof(IMessageAspectAnalyzer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class RestStatusCodeMessageAspectAnalyzer : IMessageAspectAnalyzer
    {
        public bool IsTransient
        {
            get { return false; }
        }

        public IDictionary<string, string> Analyze(Model.Message message)
        {
            var analysis = new Dictionary<string, string>();
            // flag http errors as errors
            if (message.Metadata.ContainsKey(MetadataKeys.HttpResponseCode) &&
                message.Metadata[MetadataKeys.HttpResponseCode][0] > '3')
            {
                // Only the first character is compared: "404" or "500" set the flag, while "302"
                // or "200" do not. An empty code string throws, and MessageAnalyzer then skips
                // this analyzer.
                analysis[MetadataKeys.IsError] = "true";
            }
            return analysis;
        }
    }
}
